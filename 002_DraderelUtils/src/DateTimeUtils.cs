using System;

namespace Draderel.Utils {
    public static class DateTimeUtils {
        /// <summary>
        /// Midnight of the next given weekday strictly after date (a Saturday gives the Saturday
        /// a week later).
        /// </summary>
        public static DateTime Next(DateTime date, DayOfWeek day) {
            int days = ((int)day - (int)date.DayOfWeek + 7) % 7;
            return date.Date.AddDays(days == 0 ? 7 : days);
        }

        /// <summary>
        /// The first day of the month after date.
        /// </summary>
        public static DateTime NextMonth(DateTime date) {
            return new DateTime(date.Year, date.Month, 1).AddMonths(1);
        }

        /// <summary>
        /// The first day of the quarter after date (January, April, July or October).
        /// </summary>
        public static DateTime NextQuarter(DateTime date) {
            return new DateTime(date.Year, (date.Month - 1) / 3 * 3 + 1, 1).AddMonths(3);
        }
    }
}
