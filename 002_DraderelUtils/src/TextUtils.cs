using System;
using System.Globalization;
using System.Linq;

namespace Draderel.Utils {
    public static class TextUtils {
        public static bool HasContent(this string value) {
            return !string.IsNullOrEmpty(value);
        }

        public static bool HasContent(this Option<string> value) {
            return value.Map(HasContent).GetOrDefault(false);
        }

        public static bool ContainsDigits(this string value) {
            return value != null && value.Any(char.IsDigit);
        }

        public static string ReplaceLastOccurrence(this string value, string find, string replace) {
            int index = value.LastIndexOf(find, StringComparison.Ordinal);
            return index < 0 ? value : value.Remove(index, find.Length).Insert(index, replace);
        }

        public static string ToString(object value) {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public static bool DecodeBool(object value, bool defaultValue = false) {
            switch (ToString(value).Trim().ToLowerInvariant()) {
                case "1":
                case "true":
                case "y":
                case "yes":
                case "j":
                case "ja":
                    return true;
                case "0":
                case "false":
                case "n":
                case "no":
                case "nein":
                    return false;
                default:
                    return defaultValue;
            }
        }
    }
}
