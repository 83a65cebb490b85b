using System;
using System.Diagnostics;
using System.Threading;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;

namespace Draderel.Common.Utils
{
    /// <summary>
    /// The bounds of the resource limits in the application settings (the core eases a limit
    /// only while it stays inside its bound) and the CPU throttling the sync loops call per item.
    /// </summary>
    public static class ProcessUtilsSettings
    {
        public const int MaxCpuUsagePercentAllowedMinPossible = 30;
        public const int MaxCpuUsagePercentAllowedDecreaseThreadsMinPossible = 20;
        public const int MinRamUsagePercentShouldMinPossible = 5;
        public const int ShutdownRamUsageAbsolutMinPossible = 500;
        public const int ShutdownRamUsagePercentMaxPossible = 95;

        private const int MaxThrottleSeconds = 10;

        private static readonly object Locker = new object();
        private static DateTime lastCheck = DateTime.MinValue;
        private static DateTime lastSettingsLoad = DateTime.MinValue;
        private static int maxCpuUsagePercentAllowed = 90;
        private static int shutdownRamUsagePercent = 90;
        private static PerformanceCounter cpuCounter;
        private static PerformanceCounter ramCounter;

        /// <summary>
        /// The CPU usage (percent) last seen above the allowed limit, 0 when it never was.
        /// </summary>
        public static double CpuOnCoreShutdown { get; private set; }

        /// <summary>
        /// The memory usage (percent) last seen above the shutdown limit, 0 when it never was.
        /// </summary>
        public static double RamOnCoreShutdown { get; private set; }

        /// <summary>
        /// At most once a second: while the CPU usage of the system is above MaxCpuUsagePercentAllowed
        /// the calling thread waits a second, for at most ten seconds. The limits are read from
        /// the settings at most once a minute; a usage that cannot be measured throttles nothing.
        /// </summary>
        public static void CheckAndThrottleCPU()
        {
            lock (Locker)
            {
                if (lastCheck > DateTime.Now.AddSeconds(-1))
                {
                    return;
                }
                lastCheck = DateTime.Now;
                LoadLimits();
            }

            float ram = Measure(ref ramCounter, "Memory", "% Committed Bytes In Use", null);
            if (ram > shutdownRamUsagePercent)
            {
                RamOnCoreShutdown = ram;
            }

            for (int i = 0; i < MaxThrottleSeconds; i++)
            {
                float cpu = Measure(ref cpuCounter, "Processor", "% Processor Time", "_Total");
                if (cpu <= maxCpuUsagePercentAllowed)
                {
                    return;
                }
                CpuOnCoreShutdown = cpu;
                Thread.Sleep(1000);
            }
        }

        private static void LoadLimits()
        {
            if (lastSettingsLoad > DateTime.Now.AddMinutes(-1))
            {
                return;
            }
            lastSettingsLoad = DateTime.Now;
            ExceptionUtils.DoCatched(() => DatabaseConnector.DoWithUnicorn(unicorn =>
            {
                ApplicationSettings settings = unicorn.LoadSettings();
                if (settings != null)
                {
                    maxCpuUsagePercentAllowed = settings.MaxCpuUsagePercentAllowed;
                    shutdownRamUsagePercent = settings.ShutdownRamUsagePercent;
                }
            }));
        }

        private static float Measure(ref PerformanceCounter counter, string category, string name, string instance)
        {
            try
            {
                if (counter == null)
                {
                    counter = instance == null ? new PerformanceCounter(category, name, true) : new PerformanceCounter(category, name, instance, true);
                    counter.NextValue();
                }
                return counter.NextValue();
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
