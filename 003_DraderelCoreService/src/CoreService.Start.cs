using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Scheduler.Executor;
using Draderel.Utils;
using Draderel.Wawi.JTL.Table;

namespace Draderel.Core.Service
{
    /// <summary>
    /// Members the start path (OnStart, StartTimers) calls that no file of the tree holds.
    /// </summary>
    public partial class CoreService
    {
        /// <summary>
        /// True when the given executors are busy beyond the percentage: the share of their
        /// worker threads alive against the threads the core may run (CoreServiceProxy.ThreadCount).
        /// </summary>
        private static bool CheckCPUWorkload(int percentageToSkip, params TaskExecutor[] executors)
        {
            var threads = Math.Max(1, CoreServiceProxy.ThreadCount);
            var working = executors.Where(e => e != null).Sum(e => e.WorkerCount);
            var workload = working * 100 / threads;
            Log.Verbose("Core workload {0}% ({1} of {2} threads)", workload, working, threads);
            return workload > percentageToSkip;
        }

        /// <summary>
        /// With UseShopInsteadOfTrigger switched on, shops that name no Wawi shop of their own
        /// take the application's ShopInsteadOfTrigger.
        /// </summary>
        private void CheckUseShopInsteadOfTrigger()
        {
            DatabaseConnector.DoWithUnicorn(unicorn =>
            {
                var appSettings = SettingsConnector.LoadSettings(unicorn);
                if (!appSettings.UseShopInsteadOfTrigger || appSettings.ShopInsteadOfTrigger <= 0)
                {
                    return;
                }
                foreach (var shop in unicorn.Select<UShop>().Execute())
                {
                    var shopSettings = SettingsConnector.LoadSettings(unicorn, shop, false);
                    if (shopSettings.ShopInsteadOfTrigger <= 0)
                    {
                        shopSettings.ShopInsteadOfTrigger = appSettings.ShopInsteadOfTrigger;
                        SettingsConnector.SaveSettings(unicorn, "Core", shop, shopSettings, false);
                    }
                }
            });
        }

        /// <summary>
        /// Ends other processes running this same program, so one core runs per machine.
        /// </summary>
        private void GenerateThreadCloseDuplicateApplications()
        {
            try
            {
                threadCloseDuplicateApplications = new Thread(() =>
                {
                    Log.Info("Started close duplicate applications");
                    // The program's own name (CoreService), so a host process (mono, a test runner)
                    // never matches.
                    var name = Path.GetFileNameWithoutExtension(typeof(CoreService).Assembly.Location);
                    var current = Process.GetCurrentProcess().Id;
                    foreach (var process in Process.GetProcessesByName(name).Where(p => p.Id != current))
                    {
                        ExceptionUtils.DoCatched(() =>
                        {
                            Log.Warning("Closing duplicate application {0}", process.Id);
                            process.Kill();
                        });
                    }
                });
            }
            catch (Exception e)
            {
                Log.Warning("Could not generate close duplicate applications thread");
                Log.Warning(e);
            }
        }

        /// <summary>
        /// Clears the task table of finished entries on the ClearOldEntriesIntervall, as the
        /// clear uTask thread does, while the core runs.
        /// </summary>
        private void GenerateThreadOptimizeDatabase()
        {
            try
            {
                threadOptimizeDatabase = new Thread(() =>
                {
                    Log.Info("Started optimize database");
                    AddTimer(coreParameter.ClearOldEntriesIntervall, () =>
                    {
                        if (awaitingStop)
                            threadOptimizeDatabase.Abort();
                        try
                        {
                            DatabaseConnector.DoWith(unicorn => { UTask.Clear(unicorn); }, new UnicornLogin());
                        }
                        catch (Exception e)
                        {
                            Log.Warning(e);
                        }
                    }, false);
                });
            }
            catch (Exception e)
            {
                Log.Warning("Could not generate optimize database thread");
                Log.Warning(e);
            }
        }
            /// <summary>
        /// Runs the SQL file "execute.sql" that support drops into the environment folder (beside the
        /// manual update marker) on the Unicorn database, one statement per ';'-separated part, and
        /// deletes it afterwards so it runs once.
        /// </summary>
        private static void ExecuteSqlFile()
        {
            var path = Path.Combine(UnicornEnvironment.EnvironmentPath, "execute.sql");
            if (!File.Exists(path))
            {
                return;
            }
            Log.Info("Execute sql file {0}", path);
            var sql = File.ReadAllText(path);
            DatabaseConnector.DoWithUnicorn(unicorn =>
            {
                foreach (var statement in sql.Split(';').Select(q => q.Trim()).Where(q => q.Length > 0))
                {
                    ExceptionUtils.DoCatched(() => unicorn.Execute(statement));
                }
            });
            File.Delete(path);
        }

        /// <summary>
        /// Runs the version queries (UpdateQueries) on the Unicorn database and on each shop's Wawi,
        /// and the version reschedules (UpdateScheduler), once per version; the finished versions
        /// are kept in the application settings.
        /// </summary>
        private void ExecuteUpdateQueriesAndSchedules()
        {
            DatabaseConnector.DoWithUnicorn(unicorn =>
            {
                var appSettings = SettingsConnector.LoadSettings(unicorn);
                UpdateQueries.CheckUnicorn(appSettings, unicorn);
                var wawis = new HashSet<string>();
                foreach (var shop in UShop.GetShops(unicorn, false))
                {
                    var jtlAccess = SettingsConnector.LoadSettings(unicorn, shop, false).JtlAccess;
                    // Shops on the same Wawi run its queries once; the finished list is shared.
                    if (wawis.Add(jtlAccess.Instance + "/" + jtlAccess.Database))
                    {
                        ExceptionUtils.DoCatched(() => DatabaseConnector.DoWith(wawi => UpdateQueries.CheckWawi(appSettings, wawi), jtlAccess));
                    }
                }
                UpdateScheduler.CheckUnicorn(appSettings, unicorn);
                SettingsConnector.SaveSettings(unicorn, "Core", appSettings, false);
            });
        }

        /// <summary>
        /// Registers the Updater as a Windows scheduled task that checks for updates every hour.
        /// Where there is no Task Scheduler (not Windows), nothing is registered.
        /// </summary>
        private void CreateCheckUpdatesTask()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                Log.Info("No task scheduler, check updates task not created");
                return;
            }
            var updater = Path.Combine(UnicornEnvironment.LocalPath, "Updater.exe");
            var info = new ProcessStartInfo("schtasks", string.Format("/Create /F /SC HOURLY /RU SYSTEM /TN \"unicorn 2 check updates\" /TR \"\\\"{0}\\\"\"", updater))
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = Process.Start(info))
            {
                process.WaitForExit(30000);
            }
            Log.Info("Check updates task created");
        }

        /// <summary>
        /// Reads the Wawi version of every shop's Wawi and keeps the highest as
        /// WindowsUpdateApi.HighestWawiVersion, which the CheckWawiUpdates timer stores.
        /// </summary>
        private void GetHighestWawiVersion()
        {
            DatabaseConnector.DoWithUnicorn(unicorn =>
            {
                foreach (var shop in UShop.GetShops(unicorn, false))
                {
                    ExceptionUtils.DoCatched(() => DatabaseConnector.DoWith(wawi =>
                    {
                        var version = WindowsUpdateApi.ToNumber(TVersion.GetVersion(wawi, shop));
                        if (version > WindowsUpdateApi.HighestWawiVersion)
                        {
                            WindowsUpdateApi.HighestWawiVersion = version;
                        }
                    }, SettingsConnector.LoadSettings(unicorn, shop, false).JtlAccess));
                }
            });
            Log.Info("Highest Wawi version {0}", WindowsUpdateApi.HighestWawiVersion);
        }

        #region SMS and error notification

        // Read from the program's appSettings, where SmsUtils reads SmsPhone.
        private static bool SmsEnabled => ReadSetting("SmsEnabled", false);
        private static string SmsPhone => ConfigurationManager.AppSettings["SmsPhone"];
        private static string SmsText => ConfigurationManager.AppSettings["SmsText"] ?? "unicorn 2: shop has some errors";
        private static bool ErrorEnabled => ReadSetting("ErrorEnabled", false);

        /// <summary>
        /// Hours the SMS check looks back; by default the SMS timer's own interval.
        /// </summary>
        private double SmsIntervall => ReadSetting("SmsIntervall", coreParameter.SMSIntervall / 3600000.0);

        /// <summary>
        /// Minutes the error check looks back; by default the error timer's own interval.
        /// </summary>
        private double ErrorIntervall => ReadSetting("ErrorIntervall", coreParameter.ErrorIntervall / 60000.0);

        private static T ReadSetting<T>(string key, T fallback)
        {
            var value = ConfigurationManager.AppSettings[key];
            if (!value.HasContent())
            {
                return fallback;
            }
            try
            {
                return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        private static class Sms
        {
            /// <summary>
            /// The phone is SmsPhone, which SmsUtils sends to.
            /// </summary>
            public static void SendSms(string phone, string text)
            {
                SmsUtils.Send(text);
            }
        }

        #endregion

        /// <summary>
        /// Names of the unicorn 2 services, as their proxies name them.
        /// </summary>
        private static class UnicornServices
        {
            public const string CoreServiceName = CoreServiceProxy.ServiceName;
            public const string UpdateServiceName = UpdateServiceProxy.ServiceName;
            public const string WawiServiceName = WawiServiceProxy.ServiceName;
            public const string RessourcesServiceName = RessourcesServiceProxy.ServiceName;
            public const string OrderServiceName = OrderServiceProxy.ServiceName;
            public const string StockServiceName = StockServiceProxy.ServiceName;
            public const string DeletionServiceName = DeletionServiceProxy.ServiceName;
        }

        /// <summary>
        /// The companion services, checked by the core's timers.
        /// </summary>
        private static class CheckServicesTasks
        {
            private static IEnumerable<Tuple<string, Func<bool>, Func<bool>, System.Action, System.Action>> Services()
            {
                yield return Tuple.Create<string, Func<bool>, Func<bool>, System.Action, System.Action>(UpdateServiceProxy.ServiceName, UpdateServiceProxy.IsInstalled, UpdateServiceProxy.IsRunning, UpdateServiceProxy.Start, UpdateServiceProxy.Stop);
                yield return Tuple.Create<string, Func<bool>, Func<bool>, System.Action, System.Action>(WawiServiceProxy.ServiceName, WawiServiceProxy.IsInstalled, WawiServiceProxy.IsRunning, WawiServiceProxy.Start, WawiServiceProxy.Stop);
                yield return Tuple.Create<string, Func<bool>, Func<bool>, System.Action, System.Action>(RessourcesServiceProxy.ServiceName, RessourcesServiceProxy.IsInstalled, RessourcesServiceProxy.IsRunning, RessourcesServiceProxy.Start, RessourcesServiceProxy.Stop);
                yield return Tuple.Create<string, Func<bool>, Func<bool>, System.Action, System.Action>(OrderServiceProxy.ServiceName, OrderServiceProxy.IsInstalled, OrderServiceProxy.IsRunning, OrderServiceProxy.Start, OrderServiceProxy.Stop);
                yield return Tuple.Create<string, Func<bool>, Func<bool>, System.Action, System.Action>(StockServiceProxy.ServiceName, StockServiceProxy.IsInstalled, StockServiceProxy.IsRunning, StockServiceProxy.Start, StockServiceProxy.Stop);
                yield return Tuple.Create<string, Func<bool>, Func<bool>, System.Action, System.Action>(DeletionServiceProxy.ServiceName, DeletionServiceProxy.IsInstalled, DeletionServiceProxy.IsRunning, DeletionServiceProxy.Start, DeletionServiceProxy.Stop);
            }

            /// <summary>
            /// Starts each installed companion service that is not running.
            /// </summary>
            public static void CheckServices()
            {
                foreach (var service in Services())
                {
                    ExceptionUtils.DoCatched(() =>
                    {
                        if (service.Item2() && !service.Item3())
                        {
                            Log.Warning("Service {0} is not running, starting it", service.Item1);
                            service.Item4();
                        }
                    });
                }
            }

            /// <summary>
            /// On the ServicesRestartIntervall: restarts each installed companion service, starting
            /// those that are not running.
            /// </summary>
            public static void StartOrRestartServicesIfNeeded()
            {
                foreach (var service in Services())
                {
                    ExceptionUtils.DoCatched(() =>
                    {
                        if (!service.Item2())
                        {
                            return;
                        }
                        if (service.Item3())
                        {
                            Log.Info("Restarting service {0}", service.Item1);
                            service.Item5();
                        }
                        service.Item4();
                    });
                }
            }
        }

        private static class CheckSettingsTasks
        {
            /// <summary>
            /// Logs the settings still unset (MissingSettingsUtils), as OnStart does.
            /// </summary>
            public static void CheckForUnsettles()
            {
                MissingSettingsUtils.Check();
            }

            /// <summary>
            /// As OnStart does once: each shop syncing articles, inside its LazyTimeSpans, whose last
            /// search for new articles is older than the check interval, searches again.
            /// </summary>
            public static void CheckNewArtikel(int interval)
            {
                DatabaseConnector.DoWithUnicorn(unicorn =>
                {
                    foreach (var shop in unicorn.Select<UShop>().Execute())
                    {
                        ExceptionUtils.DoCatched(() =>
                        {
                            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop, false);
                            if (!shopSettings.SyncArtikel || shopSettings.SearchNewArtikel || !TimeUtils.IsInRange(shopSettings.LazyTimeSpans))
                            {
                                return;
                            }
                            if (DateTime.Now.Subtract(shopSettings.LastSearchNewArtikel).TotalMilliseconds < interval)
                            {
                                return;
                            }
                            shopSettings.SearchNewArtikel = true;
                            shopSettings.LastSearchNewArtikel = DateTime.Now;
                            SettingsConnector.SaveSettings(unicorn, "Core", shop, shopSettings, false);
                        });
                    }
                });
            }
        }
    }
}
