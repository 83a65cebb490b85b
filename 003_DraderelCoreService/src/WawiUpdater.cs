using System;
using Draderel.Common.Logging;
using Draderel.Common.Utils;
using Draderel.Common.Database.Unicorn;

namespace Draderel.Core.Service
{
    /// <summary>
    /// The machine's Windows Update, read through the Windows Update Agent (COM
    /// "Microsoft.Update.Session"), and the highest Wawi version the core has seen.
    /// </summary>
    public static class WindowsUpdateApi
    {
        /// <summary>
        /// The highest Wawi version of the shops' Wawis, as a number (see ToNumber); set by the core
        /// at start.
        /// </summary>
        public static long HighestWawiVersion { get; set; }

        /// <summary>
        /// A version as one comparable number: 1.0.12.3 gives 1_000_012_003 (three digits a part
        /// after the major).
        /// </summary>
        public static long ToNumber(Version version)
        {
            return ((version.Major * 1000L + Math.Max(0, version.Minor)) * 1000L + Math.Max(0, version.Build)) * 1000L + Math.Max(0, version.Revision);
        }

        /// <summary>
        /// The number of updates Windows Update has installed and that wait on a restart, or -1
        /// when the Windows Update Agent is not there (not Windows).
        /// </summary>
        public static int PendingRestartUpdates()
        {
            var sessionType = Environment.OSVersion.Platform == PlatformID.Win32NT ? Type.GetTypeFromProgID("Microsoft.Update.Session") : null;
            if (sessionType == null)
            {
                return -1;
            }
            dynamic session = Activator.CreateInstance(sessionType);
            dynamic searcher = session.CreateUpdateSearcher();
            dynamic result = searcher.Search("IsInstalled=1 and RebootRequired=1");
            return (int)result.Updates.Count;
        }
    }

    /// <summary>
    /// Checks for Windows updates installed on the Wawi's machine and, when a Wawi is older than
    /// the highest seen, tells that the Wawi needs its update.
    /// </summary>
    public sealed class WawiUpdater : IDisposable
    {
        /// <summary>
        /// True when Windows has installed updates that wait on a restart.
        /// </summary>
        public bool CheckForUpdates()
        {
            var pending = WindowsUpdateApi.PendingRestartUpdates();
            if (pending < 0)
            {
                Log.Verbose("No Windows Update Agent on this machine");
            }
            return pending > 0;
        }

        /// <summary>
        /// The Wawi is updated by its own setup on the Wawi's machine; the core tells it by SMS.
        /// </summary>
        public void UpdateWawi()
        {
            Log.Warning("Wawi version {0} is below the highest version {1}", UVersion.KpKey, UVersion.KvKey);
            SmsUtils.Send("Wawi needs an update, please update JTL-Wawi.");
        }

        public void Dispose()
        {
        }
    }
}
