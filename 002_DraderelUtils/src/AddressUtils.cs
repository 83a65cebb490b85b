/*
 * Splits a one-line address into street and house number and returns them under the keys "Straße"
 * and "Hausnummer". A regex first takes the last whitespace-separated token as the number, and a
 * copy of that number at the end of the street is then trimmed off. If the number found has no
 * digits, everything from the first digit onward moves into the number. When no split works, the
 * whole input comes back as the street with an empty number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace Draderel.Utils {
    public static class AddressUtils {
        public static Dictionary<string, string> trenneStrasseHausnummer(string input) {
            string strAdresse = string.Empty;
            string strAdresszusatz = string.Empty;
            // Input without any digit skips the regex and comes back unchanged as the street.
            // Input must not be null, because Any throws on a null source.
            if (input.Any(c => char.IsDigit(c))) {
                // Lazy group 1 is the shortest prefix before one whitespace. Group 2 must reach
                // the end and is either one alphanumeric token, optionally a range like 12-14, or
                // digit pairs like 1 23 45. Example: "Hauptstraße 12a" gives "Hauptstraße" and
                // "12a".
                var match = Regex.Match(input, @"^(.+?)\s((?:[\da-z]+(?:\s*-\s*[\da-z]+)?|\d{1,2}(?:\s*\d{2})+))$", RegexOptions.IgnoreCase);
                if (match.Success) {
                    strAdresse = match.Groups[1].Value;
                    strAdresszusatz = match.Groups[2].Value;
                }
                if (!strAdresszusatz.HasContent()) {
                    int index1 = -1;
                    int index2 = -1;
                    for (int i = strAdresse.Length - 1; i >= 0; i--) {
                        if (char.IsDigit(strAdresse[i]) && index2 < 0) {
                            index2 = i;
                        }
                        if (!char.IsDigit(strAdresse[i]) && index2 >= 0) {
                            index1 = i + 1;
                            break;
                        }
                    }
                    if (index2 >= 0 && index1 < 0 && char.IsDigit(strAdresse[0])) {
                        index1 = 0;
                    }
                    if (index1 >= 0 && index2 >= 0) {
                        for (int i = index1; i <= (index1 > 0 ? strAdresse.Length - 1 : index2); i++) {
                            strAdresszusatz += strAdresse[i].ToString();
                        }
                    }
                    if (strAdresszusatz.HasContent()) {
                        strAdresse = strAdresse.ReplaceLastOccurrence(strAdresszusatz, string.Empty);
                    }
                }
            }
            if (strAdresse.HasContent()) {
                strAdresse = strAdresse.Trim();
            }
            if (strAdresszusatz.HasContent()) {
                strAdresszusatz = strAdresszusatz.Trim();
            }
            // If either part is missing there is no usable split, so the input is restored as the
            // street; this is also the state after an unmatched regex.
            if (!strAdresse.HasContent() || !strAdresszusatz.HasContent()) {
                strAdresse = input;
                strAdresszusatz = string.Empty;
            }
            try {
                // Removes a repeat of the number from the street's end. Example: "Weg 7 7" matches
                // as "Weg 7" plus "7", and the street becomes "Weg".
                if (strAdresse.HasContent() && strAdresszusatz.HasContent()) {
                    if (strAdresse.Contains(strAdresszusatz)) {
                        if (strAdresse.Length > strAdresszusatz.Length) {
                            if (strAdresse.Substring(strAdresse.Length - strAdresszusatz.Length).Equals(strAdresszusatz)) {
                                strAdresse = strAdresse.Substring(0, strAdresse.Length - strAdresszusatz.Length).Trim();
                            }
                        }
                    }
                }
            } catch {
            }

            // Example: "Hauptstr.12" has no space, so the regex fails. The first digit is at index
            // 9, the number becomes "12", and Replace removes every "12" from the street, leaving
            // "Hauptstr.".
            if (!strAdresszusatz.HasContent() || !strAdresszusatz.ContainsDigits()) {
                if (strAdresse.Any(c => char.IsDigit(c))) {
                    string temp1 = strAdresszusatz;
                    int i = strAdresse.IndexOfAny("1234567890".ToCharArray());
                    // A digit at index 0 leaves both parts unchanged, so "12 Main St" stays street
                    // "12 Main" with number "St".
                    if (i > 0) {
                        strAdresszusatz = strAdresse.Substring(i).Trim();
                        if (strAdresszusatz.HasContent()) {
                            strAdresse = strAdresse.Replace(strAdresszusatz, string.Empty);
                        }
                        if (temp1.HasContent()) {
                            // The earlier non-numeric token follows the moved digits: "Weg 5
                            // Hinterhaus" ends with number "5 Hinterhaus".
                            strAdresszusatz = strAdresszusatz + (strAdresszusatz.HasContent() ? " " : string.Empty) + temp1;
                        }
                    }
                }
            }
            return new Dictionary<string, string> {
                { "Straße", strAdresse },
                { "Hausnummer", strAdresszusatz }
            };
        }
    }
}
