using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Draderel.Utils {
    /// <summary>
    /// A CSV text with a header line. The separator is the one of tab, ';' and ',' that the
    /// header holds most often; fields may be quoted with "" for a quote inside.
    /// </summary>
    public class Csv {
        private readonly Dictionary<string, int> columns;

        public string[] Header { get; private set; }

        /// <summary>
        /// The data rows, without the header.
        /// </summary>
        public string[][] Values { get; private set; }

        private Csv(string[] header, string[][] values) {
            Header = header;
            Values = values;
            columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < header.Length; i++) {
                if (!columns.ContainsKey(header[i])) columns[header[i]] = i;
            }
        }

        /// <summary>
        /// The field of the row in the named column, null when the column or field is missing.
        /// </summary>
        public string this[int row, string column] {
            get {
                int index;
                return columns.TryGetValue(column, out index) && index < Values[row].Length ? Values[row][index] : null;
            }
        }

        public static Csv Parse(string text) {
            text = text ?? string.Empty;
            string firstLine = text.Split('\n')[0];
            char separator = new[] { '\t', ';', ',' }.OrderByDescending(c => firstLine.Count(x => x == c)).First();

            var rows = new List<string[]>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if (quoted) {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') {
                        field.Append('"');
                        i++;
                    } else if (c == '"') {
                        quoted = false;
                    } else {
                        field.Append(c);
                    }
                } else if (c == '"') {
                    quoted = true;
                } else if (c == separator) {
                    row.Add(field.ToString());
                    field.Clear();
                } else if (c == '\n' || c == '\r') {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(field.ToString());
                    field.Clear();
                    if (row.Count > 1 || row[0].Length > 0) rows.Add(row.ToArray());
                    row = new List<string>();
                } else {
                    field.Append(c);
                }
            }
            row.Add(field.ToString());
            if (row.Count > 1 || row[0].Length > 0) rows.Add(row.ToArray());

            return rows.Count == 0
                ? new Csv(new string[0], new string[0][])
                : new Csv(rows[0].Select(h => h.Trim()).ToArray(), rows.Skip(1).ToArray());
        }
    }
}
