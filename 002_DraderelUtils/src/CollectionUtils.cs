using System.Collections.Generic;

namespace Draderel.Utils {
    public static class CollectionUtils {
        public static string Implode<T>(this IEnumerable<T> items, string separator) {
            return string.Join(separator, items);
        }
    }
}
