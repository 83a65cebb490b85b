using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;

namespace Draderel.Common.Utils
{
    /// <summary>
    /// Finds the times the core was down: the monitor writes a row per active shop every monitor
    /// interval (5 minutes by default), so a longer gap between rows is a possible crash.
    /// </summary>
    public static class CrashDetector
    {
        private static readonly TimeSpan MaxGap = TimeSpan.FromMinutes(15);

        /// <summary>
        /// The gaps since the date between monitor rows longer than three monitor intervals, as
        /// "from - to".
        /// </summary>
        public static IEnumerable<string> GetTimespans(DatabaseConnector unicorn, DateTime since)
        {
            List<DateTime> times = unicorn.Select<UMonitor>()
                .Where(UMonitor.Columns.Datetime, ">=", since)
                .OrderBy(UMonitor.Columns.Datetime)
                .Execute()
                .Select(row => Convert.ToDateTime(row[UMonitor.Columns.Datetime]))
                .ToList();
            for (int i = 1; i < times.Count; i++)
            {
                if (times[i] - times[i - 1] > MaxGap)
                {
                    yield return string.Format("{0:dd.MM.yyyy HH:mm} - {1:dd.MM.yyyy HH:mm}", times[i - 1], times[i]);
                }
            }
        }
    }
}
