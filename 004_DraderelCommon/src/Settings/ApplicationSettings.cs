/*
 * Exposes the service-wide settings as typed properties grouped by concern: service control and
 * resource limits, logging, sync, mail warnings, backup and update. Each getter reads through a
 * SettingsBase helper chosen by type, and its argument, where one is given, is its fallback value.
 * Setters write back through the matching helper. SetGuiNotification is the only member that
 * reaches the database itself: it loads the settings, changes one value and saves them inside one
 * callback. BestandsstaffelungStep is the element type of the BestandsstaffelungSteps list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Utils;

namespace Draderel.Common.Settings
{
    /// <summary>
    /// Settings of the service as a whole (rows of tEinstellungen).
    /// </summary>
    public class ApplicationSettings : SettingsBase
    {
        /// <summary>
        /// Passes "Application" as the group name to SettingsBase, just as ShopSettings passes
        /// "Shop".
        /// </summary>
        public ApplicationSettings()
            : base("Application")
        {
        }

        /// <summary>
        /// Stores a message for the GUI in the application settings; a failure is only logged.
        /// </summary>
        public static void SetGuiNotification(string notification)
        {
            try
            {
                // Loading, changing and saving all run inside one DoWithUnicorn callback on the
                // same connector. Only GuiNotification is changed before the settings are written
                // back under the user name "GUI".
                DatabaseConnector.DoWithUnicorn(unicorn =>
                {
                    var settings = SettingsConnector.LoadSettings(unicorn);
                    settings.GuiNotification = notification;
                    SettingsConnector.SaveSettingsWithoutDelete(unicorn, "GUI", settings, true);
                });
            }
            catch (Exception exception)
            {
                // Any exception from connecting, loading or saving is logged as a warning and
                // swallowed. Callers therefore get no sign that the notification was not stored.
                Log.Warning(exception);
            }
        }

        public string GuiNotification { get => GetString(); set => SetString(value); }

        #region Service
        /// <summary>
        /// Both run flags fall back to true, so running is allowed until a stored value says
        /// otherwise.
        /// </summary>
        public bool CoreAllowedToRun { get => GetBool(true); set => Set(value); }
        public bool OtherServicesAllowedToRun { get => GetBool(true); set => Set(value); }
        public string Token { get => GetString(); set => SetString(value); }
        public Version Version { get => GetVersion(); set => Set(value); }
        /// <summary>
        /// Falls back to 8 worker threads and, below, to 3 upload threads and a check interval of
        /// 15 seconds.
        /// </summary>
        public int ThreadCount { get => GetInt(8); set => Set(value); }
        /// <summary>
        /// Falls back to ThrottleType.None when nothing is stored.
        /// </summary>
        public Draderel.Scheduler.Executor.ThrottleType ThrottleAction { get => GetEnum(Draderel.Scheduler.Executor.ThrottleType.None); set => SetEnum(value); }
        public int UploadThreadCount { get => GetInt(3); set => Set(value); }
        public int CheckProcessIntervallInSeconds { get => GetInt(15); set => Set(value); }
        public int AutoRestartCoreIntervall { get => GetInt(); set => Set(value); }
        public bool CheckForDuplicateApplications { get => GetBool(true); set => Set(value); }
        /// <summary>
        /// Falls back to -1 rather than 0, unlike the counters around it.
        /// </summary>
        public int CoreWorkloadPercentageToSkip { get => GetInt(-1); set => Set(value); }
        public int CoreShutdownCounter { get => GetInt(); set => Set(value); }
        public DateTime LastCoreShutdown { get => GetDate(); set => Set(value); }
        public DateTime LastRessourcesCheck { get => GetDate(); set => Set(value); }
        public int PingProblemCounter { get => GetInt(); set => Set(value); }
        public int FirewallProblemCounter { get => GetInt(); set => Set(value); }
        public long ClrProblemCounter { get => GetLong(); set => Set(value); }
        /// <summary>
        /// Whole-number percentage limits with fallbacks of 90, 80, 90 and 10.
        /// ShutdownRamUsageAbsolut falls back to 1500 and ShutdownRamUsagePercent to 90.
        /// </summary>
        public int MaxCpuUsagePercentAllowed { get => GetInt(90); set => Set(value); }
        public int MaxCpuUsagePercentAllowedDecreaseThreads { get => GetInt(80); set => Set(value); }
        public int MaxRamUsagePercentAllowed { get => GetInt(90); set => Set(value); }
        public int MinRamUsagePercentShould { get => GetInt(10); set => Set(value); }
        public int ShutdownRamUsageAbsolut { get => GetInt(1500); set => Set(value); }
        public int ShutdownRamUsagePercent { get => GetInt(90); set => Set(value); }
        public int IncreaseThreadCountRequestLimit { get => GetInt(); set => Set(value); }
        public int IncreaseUploadThreadCountRequestLimit { get => GetInt(); set => Set(value); }
        /// <summary>
        /// Only the proxy address is stored, as a string.
        /// </summary>
        public IWebProxy Proxy
        {
            // Each read builds a new WebProxy from the stored address when HasContent accepts it;
            // otherwise the result is null.
            get { var address = GetString(); return address.HasContent() ? new WebProxy(address) : null; }
            // Only a WebProxy keeps its address. Any other IWebProxy implementation, or null,
            // stores null. Credentials or bypass entries set on the proxy are not stored.
            set { SetString((value as WebProxy)?.Address?.ToString()); }
        }
        public long UpSpeed { get => GetLong(); set => Set(value); }
        public bool SlowUpstream { get => GetBool(); set => Set(value); }
        /// <summary>
        /// These four fall back to the ApiRequest values named ...Original, so an unset entry keeps
        /// those values.
        /// </summary>
        public int Timeout { get => GetInt(ApiRequest.TimeoutOriginal); set => Set(value); }
        public int ParallelConnection { get => GetInt(ApiRequest.ParallelConnectionLimitOriginal); set => Set(value); }
        public bool UseNagleAlgorithm { get => GetBool(ApiRequest.UseNagleAlgorithmOriginal); set => Set(value); }
        public bool Expect100Continue { get => GetBool(ApiRequest.Expect100ContinueOriginal); set => Set(value); }
        #endregion

        #region Logging
        /// <summary>
        /// The fallback is the common application data folder, looked up again on each read.
        /// </summary>
        public string LogPath { get => GetString(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)); set => SetString(value); }
        public bool LiveLogging { get => GetBool(); set => Set(value); }
        public int LogTruncationLimit { get => GetInt(); set => Set(value); }
        #endregion

        #region Sync
        /// <summary>
        /// These two are long values in the Application group; ShopSettings has its own entries of
        /// the same names in the Shop group.
        /// </summary>
        public long ArticleSyncActive { get => GetLong(); set => Set(value); }
        public long OrderSyncActive { get => GetLong(); set => Set(value); }
        public DateTime LastLazySyncAdd { get => GetDate(); set => Set(value); }
        public DateTime LastLazySyncMod { get => GetDate(); set => Set(value); }
        public bool DetectUntrackedArtikel { get => GetBool(); set => Set(value); }
        public string UntrackedTimeSpans { get => GetString(); set => SetString(value); }
        public bool DetectDeletedArtikel { get => GetBool(); set => Set(value); }
        public string DeletedTimeSpans { get => GetString(); set => SetString(value); }
        public bool ReSheduleOnUpdate { get => GetBool(); set => Set(value); }
        public bool UseShopInsteadOfTrigger { get => GetBool(); set => Set(value); }
        public long ShopInsteadOfTrigger { get => GetLong(); set => Set(value); }
        public bool SortImages { get => GetBool(); set => Set(value); }
        public string SortValue { get => GetString(); set => SetString(value); }
        public string MerchantNumber { get => GetString(); set => SetString(value); }
        public bool RemoveTransparency { get => GetBool(); set => Set(value); }
        public int GlobalPuffer { get => GetInt(); set => Set(value); }
        public bool BestandsstaffelungActive { get => GetBool(); set => Set(value); }
        /// <summary>
        /// Both collections fall back to a new empty instance, so an unset entry reads as empty.
        /// </summary>
        public List<BestandsstaffelungStep> BestandsstaffelungSteps { get => GetObject(new List<BestandsstaffelungStep>()); set => SetObject(value); }
        public Dictionary<string, long> Lieferzeit { get => GetObject(new Dictionary<string, long>()); set => SetObject(value); }
        public bool IncreaseDeliveryTimeOnLowStock { get => GetBool(); set => Set(value); }
        public long LowStockIncreaseThreshold { get => GetLong(); set => Set(value); }
        public bool CheckArticleReleaseDate { get => GetBool(); set => Set(value); }
        #endregion

        #region Mail
        public bool MailWarningActive { get => GetBool(); set => Set(value); }
        public string MailWarningMail { get => GetString(); set => SetString(value); }
        /// <summary>
        /// The warning threshold falls back to 10.
        /// </summary>
        public long MailWarningTreshold { get => GetLong(10); set => Set(value); }
        public DateTime MailLastSent { get => GetDate(); set => Set(value); }
        #endregion

        #region Backup
        public bool AutoBackupAktiv { get => GetBool(); set => Set(value); }
        /// <summary>
        /// Falls back to 24.
        /// </summary>
        public long AutoBackupInterval { get => GetLong(24); set => Set(value); }
        public DateTime LastAutoBackup { get => GetDate(); set => Set(value); }
        #endregion

        #region Update
        public bool UpdateDatabases { get => GetBool(); set => Set(value); }
        public bool InitialUpdateDone { get => GetBool(); set => Set(value); }
        public bool UpdateAvailable { get => GetBool(); set => Set(value); }
        public bool StartRemoteUpdate { get => GetBool(); set => Set(value); }
        public DateTime LastUpdateSearch { get => GetDate(); set => Set(value); }
        public DateTime LastUpdateInstall { get => GetDate(); set => Set(value); }
        public DateTime SuppressUpdateUntil { get => GetDate(); set => Set(value); }
        /// <summary>
        /// Only the major channel falls back to true; the minor and nightly channels fall back to
        /// false.
        /// </summary>
        public bool UpdateChannelMajor { get => GetBool(true); set => Set(value); }
        public bool UpdateChannelMinor { get => GetBool(); set => Set(value); }
        public bool UpdateChannelNightlyBuild { get => GetBool(); set => Set(value); }
        /// <summary>
        /// Read without a fallback value, unlike the other lists in this class.
        /// </summary>
        public List<Version> UpdatesToSkip { get => GetObject<List<Version>>(); set => SetObject(value); }
        /// <summary>
        /// Falls back to 3.
        /// </summary>
        public int MaxUpdateRollupPoints { get => GetInt(3); set => Set(value); }
        /// <summary>
        /// These three lists fall back to new empty lists.
        /// </summary>
        public List<string> FinishedVersionQueriesUnicorn { get => GetObject(new List<string>()); set => SetObject(value); }
        public List<string> FinishedVersionQueriesWawi { get => GetObject(new List<string>()); set => SetObject(value); }
        public List<string> FinishedVersionSchedules { get => GetObject(new List<string>()); set => SetObject(value); }
        public Version MinWawiVersion { get => GetVersion(); set => Set(value); }
        public Version ExceedingWawiVersion { get => GetVersion(); set => Set(value); }
        public Version MaxWawiVersion { get => GetVersion(); set => Set(value); }
        #endregion
    }

    /// <summary>
    /// One stock tier: a stock up to UpTo is listed as Stock.
    /// </summary>
    public class BestandsstaffelungStep
    {
        public long UpTo { get; set; }

        public long Stock { get; set; }
    }
}
