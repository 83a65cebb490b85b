using System.Text.RegularExpressions;

namespace Draderel.Utils {
    /// <summary>
    /// Cleans text that the vendor's servers store: SQL statements, function calls and comment
    /// marks are taken out, the rest of the text stays.
    /// </summary>
    public static class SQLUtils {
        private static readonly Regex BadFunctions = new Regex(
            @"\b(drop\s+(table|database|view|procedure|function)|truncate\s+table|delete\s+from|insert\s+into|update\s+\w+\s+set|union(\s+all)?\s+select|select\s+.+?\s+from|alter\s+table|create\s+(table|database|view|procedure|function)|exec(ute)?\s*\(?|(xp|sp)_\w+|(char|nchar|cast|convert|concat|benchmark|sleep|waitfor)\s*\()|--|/\*|\*/|;",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string DeleteBadFunctions(string text) {
            return text == null ? null : BadFunctions.Replace(text, string.Empty);
        }
    }
}
