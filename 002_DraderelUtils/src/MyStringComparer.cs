using System;

namespace Draderel.Utils {
    /// <summary>
    /// How alike two texts are: IsEqual gives 1 for equal texts and 0 for texts with nothing in
    /// common (1 less the edit distance per character of the longer text).
    /// </summary>
    public class MyStringComparer {
        public bool IgnoreCase { get; set; }

        public float IsEqual(string first, string second) {
            first = first ?? string.Empty;
            second = second ?? string.Empty;
            if (IgnoreCase) {
                first = first.ToLowerInvariant();
                second = second.ToLowerInvariant();
            }
            int longer = Math.Max(first.Length, second.Length);
            if (longer == 0) {
                return 1f;
            }
            return 1f - (float)Distance(first, second) / longer;
        }

        /// <summary>
        /// Levenshtein distance: the fewest single-character inserts, deletes and replacements.
        /// </summary>
        private static int Distance(string first, string second) {
            var previous = new int[second.Length + 1];
            var current = new int[second.Length + 1];
            for (int j = 0; j <= second.Length; j++) {
                previous[j] = j;
            }
            for (int i = 1; i <= first.Length; i++) {
                current[0] = i;
                for (int j = 1; j <= second.Length; j++) {
                    int cost = first[i - 1] == second[j - 1] ? 0 : 1;
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                }
                int[] swap = previous;
                previous = current;
                current = swap;
            }
            return previous[second.Length];
        }
    }
}
