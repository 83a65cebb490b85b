using System;
using System.Collections.Generic;
using System.Linq;

namespace Draderel.Utils {
    public static class CollectionUtils {
        private static readonly Random random = new Random();

        public static string Implode<T>(this IEnumerable<T> items, string separator) {
            return string.Join(separator, items);
        }

        public static List<TResult> Map<TSource, TResult>(this IEnumerable<TSource> items, Func<TSource, TResult> mapper) {
            return items.Select(mapper).ToList();
        }

        /// <summary>
        /// The items by the key each gives; of items with the same key the last one is kept.
        /// </summary>
        public static Dictionary<TKey, T> Assoc<TKey, T>(this IEnumerable<T> items, Func<T, TKey> key) {
            var result = new Dictionary<TKey, T>();
            foreach (var item in items) {
                result[key(item)] = item;
            }
            return result;
        }

        /// <summary>
        /// The value stored under key, or defaultValue when the key is missing (or null).
        /// </summary>
        public static TValue Get<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue) {
            TValue value;
            return key != null && dictionary.TryGetValue(key, out value) ? value : defaultValue;
        }

        public static TValue Get<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) {
            return Get(dictionary, key, default(TValue));
        }

        /// <summary>
        /// The value stored under key as an option, None when the key is missing.
        /// </summary>
        public static Option<TValue> GetOption<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) {
            TValue value;
            return key != null && dictionary.TryGetValue(key, out value) ? Option<TValue>.Create(value) : new None<TValue>();
        }

        /// <summary>
        /// The value stored under key; when the key is missing, the value create gives is stored
        /// under it and returned.
        /// </summary>
        public static TValue GetOrCreateValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> create) {
            TValue value;
            if (!dictionary.TryGetValue(key, out value)) {
                value = create();
                dictionary[key] = value;
            }
            return value;
        }

        /// <summary>
        /// Applies the change to the set and returns it, so it can be assigned back in one line.
        /// </summary>
        public static HashSet<T> Update<T>(this HashSet<T> set, Action<HashSet<T>> change) {
            change(set);
            return set;
        }

        /// <summary>
        /// The items in consecutive chunks of at most size items, in order.
        /// </summary>
        public static List<List<T>> Split<T>(this IEnumerable<T> items, int size) {
            var chunks = new List<List<T>>();
            foreach (var item in items) {
                if (chunks.Count == 0 || chunks[chunks.Count - 1].Count >= size)
                    chunks.Add(new List<T>(size));
                chunks[chunks.Count - 1].Add(item);
            }
            return chunks;
        }

        /// <summary>
        /// Puts the list into random order, in place (Fisher-Yates).
        /// </summary>
        public static void Shuffle<T>(this IList<T> list) {
            lock (random) {
                for (int i = list.Count - 1; i > 0; i--) {
                    int j = random.Next(i + 1);
                    T item = list[i];
                    list[i] = list[j];
                    list[j] = item;
                }
            }
        }

        /// <summary>
        /// An optional array as a sequence of options: empty for None, one Some per element.
        /// </summary>
        public static IEnumerable<Option<T>> Unflatten<T>(this Option<T[]> option) {
            return option.GetOrDefault(new T[0]).Select(Option<T>.Create);
        }

        /// <summary>
        /// The values of the options that are not empty.
        /// </summary>
        public static IEnumerable<T> Flatten<T>(this IEnumerable<Option<T>> options) {
            return options.Where(o => !o.IsEmpty).Select(o => o.Get());
        }

        /// <summary>
        /// Each value read as a name (or number) of TEnum; what is not a defined value becomes None.
        /// </summary>
        public static IEnumerable<Option<TEnum>> ParseEnum<TSource, TEnum>(this IEnumerable<Option<TSource>> options) where TEnum : struct {
            return options.Select(o => {
                TEnum value;
                return !o.IsEmpty && Enum.TryParse(Convert.ToString(o.Get()).Trim(), out value) && Enum.IsDefined(typeof(TEnum), value)
                    ? Option<TEnum>.Create(value) : new None<TEnum>();
            });
        }

        /// <summary>
        /// Every day from the date of from to the date of to, both included.
        /// </summary>
        public static IEnumerable<DateTime> EachDay(this DateTime from, DateTime to) {
            for (var day = from.Date; day <= to.Date; day = day.AddDays(1)) {
                yield return day;
            }
        }

        /// <summary>
        /// The first day of every month from the month of from to the month of to, both included.
        /// </summary>
        public static IEnumerable<DateTime> EachMonth(this DateTime from, DateTime to) {
            var last = new DateTime(to.Year, to.Month, 1);
            for (var month = new DateTime(from.Year, from.Month, 1); month <= last; month = month.AddMonths(1)) {
                yield return month;
            }
        }

        /// <summary>
        /// How many combinations CartesianProduct gives: the product of the list sizes.
        /// </summary>
        public static long Combinations<T>(this IEnumerable<IEnumerable<T>> lists) {
            return lists.Aggregate(1L, (count, list) => count * list.LongCount());
        }

        /// <summary>
        /// Every combination taking one item from each list, in list order; the last list varies
        /// fastest ([a, b] x [1, 2] gives a1, a2, b1, b2).
        /// </summary>
        public static IEnumerable<List<T>> CartesianProduct<T>(this IEnumerable<IEnumerable<T>> lists) {
            IEnumerable<List<T>> result = new[] { new List<T>() };
            foreach (var list in lists) {
                var items = list.ToList();
                result = result.SelectMany(combination => items.Select(item => new List<T>(combination) { item })).ToList();
            }
            return result;
        }
    }
}
