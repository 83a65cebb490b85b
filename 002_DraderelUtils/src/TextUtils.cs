using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Draderel.Utils {
    public static class TextUtils {
        public static bool HasContent(this string value, bool trim = false) {
            return !string.IsNullOrEmpty(trim ? value?.Trim() : value);
        }

        public static bool HasContent(this Option<string> value) {
            return value.Map(s => s.HasContent()).GetOrDefault(false);
        }

        /// <summary>
        /// For values other than strings: null and a value type holding its default (0, the
        /// first enum value) have no content.
        /// </summary>
        public static bool HasContent(this object value) {
            if (value == null) return false;
            var text = value as string;
            if (text != null) return HasContent(text);
            Type type = value.GetType();
            return !type.IsValueType || !value.Equals(Activator.CreateInstance(type));
        }

        public static bool Contains(string text, bool caseSensitive, params string[] values) {
            return text != null && values.Any(v => text.IndexOf(v, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Case-sensitive: true when text contains any of the values.
        /// </summary>
        public static bool Contains(string text, params string[] values) {
            return Contains(text, true, values);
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

        public static bool DecodeBool(this object value, bool defaultValue = false) {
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

        /// <summary>
        /// Shortens text to at most length characters; the points the Points value names are
        /// placed inside that length, so the result always fits a column or field limit. Text
        /// that already fits is returned as it is (trimmed first when trim is set); null stays null.
        /// </summary>
        public static string Cut(this string text, int length, Points points = Points.Null, bool trim = false) {
            if (text == null) return null;
            if (trim) text = text.Trim();
            if (length <= 0) return string.Empty;
            if (text.Length <= length) return text;

            string suffix = PointsText(points);
            if (suffix.Length >= length) suffix = string.Empty;
            int end = length - suffix.Length;

            if (points == Points.Wort) {
                // the cut falls on the last whitespace at or before the limit; one long word is cut hard
                int space = text.LastIndexOfAny(new[] { ' ', '\t', '\r', '\n' }, end);
                if (space > 0) end = space;
            }

            string head = text.Substring(0, end);
            if (trim || points == Points.Wort) head = head.TrimEnd();
            return head + suffix;
        }

        private static string PointsText(Points points) {
            switch (points) {
                case Points.Append:
                    return "...";
                case Points.ElipeseReplacement:
                    return "\u2026";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Parses value with parse; a null value or any exception of the parser gives fallback.
        /// </summary>
        public static T CatchParseErrors<T>(this string value, Func<string, T> parse, T fallback) {
            try {
                return value == null ? fallback : parse(value);
            } catch (Exception) {
                return fallback;
            }
        }

        public static T CatchParseErrors<T>(this object value, Func<object, T> parse, T fallback) {
            try {
                return value == null ? fallback : parse(value);
            } catch (Exception) {
                return fallback;
            }
        }

        public static Option<int> ParseInt32(this Option<string> value) {
            return value.CatchMap(s => int.Parse(s.Trim(), CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The text as a decimal number, with a dot or a comma as decimal separator ("15,50" and
        /// "15.50" give 15.5); None when it is not a number.
        /// </summary>
        public static Option<decimal> ParseDecimal(this Option<string> value) {
            return value.CatchMap(s => decimal.Parse(s.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// ä, ö, ü and ß written as ae, oe, ue and ss (capitals as Ae, Oe, Ue).
        /// </summary>
        public static string ConvertUmlaute(this string text) {
            if (text == null) return null;
            return text.Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue")
                .Replace("Ä", "Ae").Replace("Ö", "Oe").Replace("Ü", "Ue").Replace("ß", "ss");
        }

        public static string Fmt(this string format, params object[] args) {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// The date in the exact format, or null for null, empty or unparsable text.
        /// </summary>
        public static DateTime? ParseDate(this string value, string format) {
            DateTime date;
            if (value.HasContent(true) && DateTime.TryParseExact(value.Trim(), format, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) {
                return date;
            }
            return null;
        }

        public static string RemoveNewLines(string text) {
            return text?.Replace("\r", string.Empty).Replace("\n", string.Empty);
        }

        /// <summary>
        /// The last character as a string, empty for null or empty text.
        /// </summary>
        public static string LastChar(this string text) {
            return string.IsNullOrEmpty(text) ? string.Empty : text.Substring(text.Length - 1);
        }

        public static string RemoveLastChar(this string text) {
            return string.IsNullOrEmpty(text) ? text : text.Substring(0, text.Length - 1);
        }

        /// <summary>
        /// Removes every occurrence of each value.
        /// </summary>
        public static string Remove(string text, params string[] values) {
            if (text == null) return null;
            foreach (var value in values.Where(v => !string.IsNullOrEmpty(v))) {
                text = text.Replace(value, string.Empty);
            }
            return text;
        }

        /// <summary>
        /// The enum value named by text (case-insensitive, also its number); default(T) otherwise.
        /// </summary>
        public static T DecodeEnum<T>(string text) where T : struct {
            T value;
            return text != null && Enum.TryParse(text.Trim(), true, out value) ? value : default(T);
        }

        /// <summary>
        /// Only the digits of the text, in order ("a1b23" gives "123").
        /// </summary>
        public static string ExtractNumbers(this string text) {
            return text == null ? null : new string(text.Where(c => c >= '0' && c <= '9').ToArray());
        }

        /// <summary>
        /// The digits of the text as a number, 0 without digits; more than 18 digits (as in a
        /// hash) are limited to the first 18, so the number always fits.
        /// </summary>
        public static long ExtractDigitsToInt(this string text) {
            string digits = ExtractNumbers(text) ?? string.Empty;
            if (digits.Length > 18) digits = digits.Substring(0, 18);
            return digits.Length == 0 ? 0 : long.Parse(digits, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whitespace written as '+', as a URL query value expects it.
        /// </summary>
        public static string EncodeWhitespaces(this string text) {
            return text == null ? null : new string(text.Select(c => char.IsWhiteSpace(c) ? '+' : c).ToArray());
        }

        /// <summary>
        /// The text without any whitespace ("DE 123 456" gives "DE123456").
        /// </summary>
        public static string ExceptBlanks(this string text) {
            return text == null ? null : new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>
        /// Repairs UTF-8 text that was read as Windows-1252 ("MÃ¼ller" gives "Müller"); text that
        /// does not decode cleanly is returned unchanged.
        /// </summary>
        public static string FixEncoding(this string text) {
            if (text == null || !text.Any(c => c == '\u00C3' || c == '\u00C2')) return text;
            try {
                var latin = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
                var utf8 = new UTF8Encoding(false, true);
                return utf8.GetString(latin.GetBytes(text));
            } catch (Exception) {
                return text;
            }
        }

        /// <summary>
        /// The text as UTF-8 can carry it: unpaired surrogates become U+FFFD.
        /// </summary>
        public static string ToUTF8(this string text) {
            return text == null ? null : Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(text));
        }
    }
}
