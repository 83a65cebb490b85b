using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Draderel.Utils {
    public static class MathUtils {
        public static bool IsApproximatelyEqual(double a, double b, double epsilon = 0.0001) {
            return Math.Abs(a - b) <= epsilon;
        }

        public static bool IsApproximatelyEqual(decimal a, decimal b, decimal epsilon = 0.0001m) {
            return Math.Abs(a - b) <= epsilon;
        }

        /// <summary>
        /// The smallest value above zero, zero when there is none (a price of 0 counts as unset).
        /// </summary>
        public static T MinGreaterZero<T>(params T[] values) where T : struct, IComparable<T> {
            return values.Where(v => v.CompareTo(default(T)) > 0).DefaultIfEmpty(default(T)).Min();
        }

        /// <summary>
        /// The number without trailing zeros, with a dot ("1.500" gives "1.5", "2.00" gives "2").
        /// </summary>
        public static string ShrinkDecimalToString(this double value) {
            return value.ToString("0.############################", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value when it is above zero, otherwise 1.
        /// </summary>
        public static int GreaterZero(this int value) {
            return value > 0 ? value : 1;
        }
    }
}
