using System;
using System.Globalization;
using System.Linq;

namespace Draderel.Utils {
    public static class TimeUtils {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC.
        /// </summary>
        public static long CurrentTimeMillis {
            get { return (long)(DateTime.UtcNow - Epoch).TotalMilliseconds; }
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC (a local time is converted to UTC first).
        /// </summary>
        public static long ToUnixTime(this DateTime date) {
            return (long)(date.ToUniversalTime() - Epoch).TotalSeconds;
        }

        public static double MinutesSince(DateTime time) {
            return (DateTime.Now - time).TotalMinutes;
        }

        public static double SecondsSince(DateTime time) {
            return (DateTime.Now - time).TotalSeconds;
        }

        /// <summary>
        /// Whether now lies in one of the time spans, written "HH:mm-HH:mm" and separated by ';'
        /// or ',' (e.g. "22:00-06:00;12:00-13:00"; a span may pass midnight). No spans means
        /// always; a span that cannot be read is skipped.
        /// </summary>
        public static bool IsInRange(string timeSpans) {
            return IsInRange(timeSpans, DateTime.Now.TimeOfDay);
        }

        public static bool IsInRange(string timeSpans, TimeSpan now) {
            if (!timeSpans.HasContent(true)) return true;
            var spans = timeSpans.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split('-')).Where(p => p.Length == 2).ToList();
            foreach (var span in spans) {
                TimeSpan from, to;
                if (!TimeSpan.TryParseExact(span[0].Trim(), @"h\:mm", CultureInfo.InvariantCulture, out from)
                    || !TimeSpan.TryParseExact(span[1].Trim(), @"h\:mm", CultureInfo.InvariantCulture, out to)) continue;
                if (from <= to ? now >= from && now <= to : now >= from || now <= to) return true;
            }
            return false;
        }
    }
}
