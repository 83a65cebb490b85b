using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using Newtonsoft.Json;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Upload;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Marketplace;
using Draderel.Scheduler.Executor;
using Draderel.Scheduler.Tasks;
using Draderel.Scheduler.Tasks.Tasks;
using Draderel.Updater;
using Draderel.Utils;
using Draderel.Wawi.JTL;
using Draderel.Wawi.JTL.NewTable;
using Draderel.Wawi.JTL.Table;
using Task = Draderel.Scheduler.Executor.Task;
using Timer = System.Timers.Timer;

namespace Draderel.Core.Service
{
    public partial class CoreService : ServiceExpander
    {
        /// <summary>
        /// Modulo for the quick-prio pass per shop, derived in the constructor from the article
        /// count. Every stored value is at least 1.
        /// </summary>
        private readonly Dictionary<UShop, int> quickPrioShopModulo = new Dictionary<UShop, int>();

        /// <summary>
        /// Modulo for the quick pass per shop. The lazy timer compares ActiveEveryXTask against it
        /// for categories and orders. Every stored value is at least 1.
        /// </summary>
        private readonly Dictionary<UShop, int> quickShopModulo = new Dictionary<UShop, int>();

        /// <summary>
        /// Modulo for the lazy pass per shop. The lazy timer compares ActiveEveryXTask against it
        /// for articles and stock. Every stored value is at least 1.
        /// </summary>
        private readonly Dictionary<UShop, int> lazyShopModulo = new Dictionary<UShop, int>();

        /// <summary>
        /// Every timer registered by AddTimer is kept here. Additions and starts happen under a
        /// lock on this list.
        /// </summary>
        private volatile List<Timer> timers = new List<Timer>();

        /// <summary>
        /// Order matters here. Parameters are loaded before the thread counts are set, and settings
        /// before the modulos. The upload manager is started last with the speed read from
        /// settings.
        /// </summary>
        public CoreService()
        {
            Log.Method();

            Log.Info("Creating core service");

            ServiceName = "draderelcore";

            long speed = 0;

            CoreParameterFile coreParameterFile = null;

            try
            {
                var assemblyPath = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(assemblyPath))
                {
                    var assemblyDirectory = Path.GetDirectoryName(assemblyPath);
                    if (!string.IsNullOrEmpty(assemblyDirectory))
                    {
                        var parameterFile = Path.Combine(assemblyDirectory, "parameters.json");

                        if (File.Exists(parameterFile))
                        {
                            // A missing or unreadable file leaves coreParameterFile null, and
                            // CoreParameter is still built from it.
                            coreParameterFile = JsonConvert.DeserializeObject<CoreParameterFile>(new StreamReader(parameterFile).ReadToEnd());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning("Could not load parameter file: {0}", e.Message);
                Log.Warning(e);
            }

            coreParameter = new CoreParameter(coreParameterFile);

            // Set from the loaded parameters before anything else runs. The connectors created
            // later in the credential timers read these values.
            CoreServiceProxy.MinThreadCount = coreParameter.MinThreadCount;
            CoreServiceProxy.MaxThreadCount = coreParameter.MaxThreadCount;

            try
            {
                var assemblyPath = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(assemblyPath))
                {
                    var assemblyDirectory = Path.GetDirectoryName(assemblyPath);
                    if (!string.IsNullOrEmpty(assemblyDirectory))
                    {
                        // Deleted on every start and written again only when Dump is set. A
                        // dump.json present on disk therefore always comes from the current start.
                        var dump = Path.Combine(assemblyDirectory, "dump.json");

                        if (File.Exists(dump)) File.Delete(dump);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning("Could not delete parameter file: {0}", e.Message);
                Log.Warning(e);
            }

            if (coreParameter.Dump)
            {
                try
                {
                    var assemblyPath = Assembly.GetExecutingAssembly().Location;
                    if (!string.IsNullOrEmpty(assemblyPath))
                    {
                        var assemblyDirectory = Path.GetDirectoryName(assemblyPath);
                        if (!string.IsNullOrEmpty(assemblyDirectory))
                        {
                            var dump = Path.Combine(assemblyDirectory, "dump.json");

                            // Serialises the effective CoreParameter, not the raw file, so values
                            // that came from CoreParameter itself also appear in the dump.
                            var dumpParams = JsonConvert.SerializeObject(coreParameter, Formatting.Indented);
                            var sw = new StreamWriter(dump);
                            sw.Write(dumpParams);
                            sw.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Warning("Could not dump parameter file: {0}", e.Message);
                    Log.Warning(e);
                }
            }

            // Slave mode is only logged here. This constructor does not change its behaviour based
            // on it.
            if (coreParameter.SlaveCore)
            {
                Log.Info("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                Log.Info("This core runs in slave mode (by parameter-file).");
                Log.Info("If your using a multi-core-environment, be sure, you have 1 (and only 1) core in master mode!");
                Log.Info("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
            }
            else
            {
                Log.Info("This core runs in master mode");
            }

            try
            {
                Draderel.Common.Database.DatabaseConnector.DoWithUnicorn(unicorn =>
                {
                    // The task table is emptied before any shop is read or any timer exists.
                    UTask.Clear(unicorn);

                    var appSettings = SettingsConnector.LoadSettings(unicorn);

                    // A failing proxy assignment is ignored, and requests then run with whatever
                    // proxy was set before.
                    try
                    {
                        ProxyUtils.DefaultProxy = appSettings.Proxy;
                        if (ProxyUtils.Host != null)
                        {
                            Log.Info("Using proxy {0}:{1}", ProxyUtils.Host, ProxyUtils.Port);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    speed = appSettings.UpSpeed;

                    // Both counters are written as 0 by the SaveSettings call at the end of this
                    // block. That save only happens if nothing before it throws past the per-shop
                    // catch.
                    appSettings.ArticleSyncActive = 0;
                    appSettings.OrderSyncActive = 0;

                    // Each setting is guarded on its own, so a Timeout that cannot be converted to
                    // an int does not stop the others from being applied.
                    ExceptionUtils.DoCatched(() => { ApiRequest.Timeout = Convert.ToInt32(appSettings.Timeout); });
                    ExceptionUtils.DoCatched(() => { ApiRequest.ParallelConnectionLimit = Convert.ToInt32(appSettings.ParallelConnection); });
                    ExceptionUtils.DoCatched(() => { ApiRequest.UseNagleAlgorithm = appSettings.UseNagleAlgorithm; });
                    ExceptionUtils.DoCatched(() => { ApiRequest.Expect100Continue = appSettings.Expect100Continue; });

                    // A shop whose settings or article count fail here gets no entry in the three
                    // modulo maps. The lazy timer reads these maps for each shop that has a sync
                    // flag set, taking 1 for a shop without an entry.
                    foreach (var shop in UShop.GetShops(unicorn, false))
                    {
                        try
                        {
                            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop, false);

                            DatabaseConnector.DoWith(wawi =>
                            {
                                // The starting 1000 is always overwritten by one of the two
                                // branches. If the count query throws, the exception leaves this
                                // lambda and the modulos are not set.
                                long count = 1000;

                                // The article count comes from one of two places. When the
                                // shop-instead-of-trigger option is on and the shop names a shop
                                // id above 0, only that shop's articles are counted. Otherwise all
                                // articles with kVaterArtikel 0 are counted, which means parent or
                                // standalone articles only.
                                if (appSettings.UseShopInsteadOfTrigger && shopSettings != null && shopSettings.ShopInsteadOfTrigger > 0)
                                {
                                    count = TArtikelShop.GetArtikelCount(wawi, new WawiShop(shopSettings.ShopInsteadOfTrigger));
                                }
                                else
                                {
                                    count = wawi.AggregateFunction<TArtikel>().Count().Where(TArtikel.Columns.VaterArtikel, 0).Count(TArtikel.Columns.ID).ExecuteInt64();
                                }

                                // Works out how many lazy passes one shop's catalogue is spread
                                // over. For example, 5000 articles at 1000 per task gives 5.
                                // Math.Round rounds halves to even, so 2500 / 1000 gives 2. A
                                // result of 0 is stored as 1, so every stored modulo is at least
                                // 1.
                                var quickPrioModulo = (int)Math.Round(count / coreParameter[shop.Marketplace].QuickPrioArtikelPerTask);
                                var quickModulo = (int)Math.Round(count / coreParameter[shop.Marketplace].QuickArtikelPerTask);
                                var lazyModulo = (int)Math.Round(count / coreParameter[shop.Marketplace].LazyArtikelPerTask);

                                quickPrioShopModulo[shop] = quickPrioModulo > 0 ? quickPrioModulo : 1;
                                quickShopModulo[shop] = quickModulo > 0 ? quickModulo : 1;
                                lazyShopModulo[shop] = lazyModulo > 0 ? lazyModulo : 1;
                            }, shopSettings.JtlAccess);
                        }
                        catch (Exception e)
                        {
                            Log.Warning(e);
                        }
                    }

                    SettingsConnector.SaveSettings(unicorn, "Core service", appSettings, false);
                });
            }
            catch (KeyNotFoundException)
            {
                Log.Error("No registry data found");
            }
            catch (DatabaseException e)
            {
                Log.Error("Could not read upspeed setting / could not set modulos");
                Log.Error(e);
            }

            // Called even when the settings could not be read, in which case speed is 0.
            UploadManager.Init(CoreServiceProxy.UploadThreadCount, speed);

            Log.Info("Created core service");
        }

        /// <summary>
        /// Runs the normal start path outside the service control manager with no arguments.
        /// </summary>
        public void TestStart()
        {
            OnStart(new string[0]);
        }

        public void TestStop()
        {
            OnStop();
        }

        protected override void OnStart(string[] args)
        {
            Log.Method(args.Select(s => (object)s).ToArray());

            Log.Info("Starting core service");

            // Cleared first so that a service stopped earlier can be started again.
            awaitingStop = false;

            ApplicationSettings appSettings = null;

            try
            {
                // Every start-up step below has its own try/catch, so one failing step never keeps
                // the later steps from running.
                base.OnStart(args);

                try
                {
                    UpdateDatabases();
                }
                catch
                {
                }

                try
                {
                    ExecuteSqlFile();
                }
                catch
                {
                }

                try
                {
                    ExecuteUpdateQueriesAndSchedules();
                }
                catch
                {
                }

                try
                {
                    CheckUseShopInsteadOfTrigger();
                }
                catch
                {
                }

                try
                {
                    ReSchedule();
                }
                catch
                {
                }

                try
                {
                    DeleteOldLabels();
                }
                catch
                {
                }

                try
                {
                    DeleteDuplicateStorageEntries();
                }
                catch
                {
                }

                try
                {
                    CreateCheckUpdatesTask();
                }
                catch
                {
                }

                try
                {
                    GetHighestWawiVersion();
                }
                catch
                {
                }

                try
                {
                    DatabaseConnector.DoWithUnicorn(unicorn => { appSettings = SettingsConnector.LoadSettings(unicorn); });
                }
                catch
                {
                }

                try
                {
                    // On failure, the core and the other services are both stored as not allowed
                    // to run. After that, OnStop is called.
                    LicenceActive = CheckLicenceActive(this);
                    LicenceMail = GetLicenceMail();
                }
                catch (Exception e)
                {
                    LicenceActive = false;

                    Log.Error("Could not validate licence, initiate core shutdown.");
                    Log.Error(e);

                    try
                    {
                        DatabaseConnector.DoWithUnicorn(unicorn =>
                        {
                            appSettings = SettingsConnector.LoadSettings(unicorn);

                            if (appSettings != null)
                            {
                                appSettings.OtherServicesAllowedToRun = false;
                                appSettings.CoreAllowedToRun = false;
                                appSettings.LastRessourcesCheck = DateTime.Now;

                                // A failed save is swallowed here, so the flags may stay unchanged
                                // in the database.
                                ExceptionUtils.DoCatched(() => { SettingsConnector.SaveSettings(unicorn, "ProcessUtils", appSettings); });
                            }
                        });
                    }
                    catch
                    {
                    }

                    OnStop();
                }

                MissingSettingsUtils.Check();

                StartTimers();

                Log.Info("Started core service");
            }
            catch (ThreadAbortException)
            {
                Thread.ResetAbort();

                return;
            }
            catch (DatabaseException e)
            {
                Log.Error(e);

                throw;
            }
            catch (Exception e)
            {
                Log.Wtf(e);

                throw;
            }

            Log.Info("Set SearchNewArtikel: True");

            // Each shop that syncs articles gets a fresh new-article search on start, but only
            // when the current time lies in its LazyTimeSpans. Shops outside the window keep their
            // old flag.
            try
            {
                DatabaseConnector.DoWith(unicorn =>
                {
                    foreach (var shop in unicorn.Select<UShop>().Execute())
                    {
                        try
                        {
                            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop, false);

                            if (shopSettings.SyncArtikel)
                            {
                                if (!TimeUtils.IsInRange(shopSettings.LazyTimeSpans))
                                {
                                    Log.Verbose("SearchNewArticle was suppressed for shop {0}, because of runtime settings", shop.Name);

                                    continue;
                                }

                                shopSettings.SearchNewArtikel = true;
                                shopSettings.LastSearchNewArtikel = DateTime.Now;

                                SettingsConnector.SaveSettings(unicorn, "Core", shop, shopSettings, false);
                            }
                        }
                        catch
                        {
                        }
                    }
                }, new UnicornLogin());
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            // When settings could not be loaded, the duplicate-application check runs by default.
            if (appSettings == null || appSettings.CheckForDuplicateApplications)
            {
                GenerateThreadCloseDuplicateApplications();

                if (threadCloseDuplicateApplications != null)
                {
                    Log.Info("Starting close duplicate applications");
                    threadCloseDuplicateApplications.Start();
                }
            }

            GenerateThreadClearUTask();

            if (threadClearUTask != null)
            {
                Log.Info("Starting clear uTask");
                threadClearUTask.Start();
            }

            GenerateThreadOptimizeDatabase();

            if (threadOptimizeDatabase != null)
            {
                Log.Info("Starting optimize database");
                threadOptimizeDatabase.Start();
            }

            GenerateThreadWatchdog();

            if (threadWatchdog != null)
            {
                Log.Info("Starting watchdog");
                threadWatchdog.Start();
            }

            GenerateThreadMonitorActivity();

            if (threadMonitorActivity != null)
            {
                Log.Info("Starting monitor activity");
                threadMonitorActivity.Start();
            }

            Log.Info("Start other unicorn 2 services");

            try
            {
                // Companion services are started on a separate thread, so OnStart does not wait
                // for them. Each start has its own catch, so one failure does not keep the others
                // from starting.
                new Thread(() =>
                {
                    try
                    {
                        if (!UpdateServiceProxy.IsRunning())
                        {
                            UpdateServiceProxy.Start();
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        if (!WawiServiceProxy.IsRunning())
                        {
                            WawiServiceProxy.Start();
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        if (!RessourcesServiceProxy.IsRunning())
                        {
                            RessourcesServiceProxy.Start();
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        if (!OrderServiceProxy.IsRunning())
                        {
                            OrderServiceProxy.Start();
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        if (!StockServiceProxy.IsRunning())
                        {
                            StockServiceProxy.Start();
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        if (!DeletionServiceProxy.IsRunning())
                        {
                            DeletionServiceProxy.Start();
                        }
                    }
                    catch
                    {
                    }
                }).Start();
            }
            catch (Exception e)
            {
                Log.Warning(e);
            }
        }

        /// <summary>
        /// Runs on its own thread without being awaited, so OnStart and the timers may run before
        /// rescheduling has finished. The order is articles, then categories, then variants. An
        /// error in one of them skips the ones after it.
        /// </summary>
        private void ReSchedule()
        {
            try
            {
                new Thread(() =>
                {
                    try
                    {
                        DatabaseConnector.DoWith(unicorn =>
                        {
                            try
                            {
                                UArtikel.ReSchedule(unicorn);
                                UKategorie.ReSchedule(unicorn);
                                UVariant.ReSchedule(unicorn);

                                Log.Info("Successfully rescheduled items");
                            }
                            catch (Exception e)
                            {
                                Log.Error("Error rescheduling");
                                Log.Error(e);
                            }
                        }, new UnicornLogin());
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                    }
                }).Start();
            }
            catch (Exception e)
            {
                Log.Warning(e);
            }
        }

        /// <summary>
        /// Runs on its own thread without being awaited. Failures are only logged.
        /// </summary>
        private void DeleteDuplicateStorageEntries()
        {
            try
            {
                new Thread(() =>
                {
                    try
                    {
                        DatabaseConnector.DoWith(unicorn =>
                        {
                            try
                            {
                                UStorage.DeleteDuplicates(unicorn);

                                Log.Info("Successfully deleted storage duplicates");
                            }
                            catch (Exception e)
                            {
                                Log.Error("Error deleting storage duplicates");
                                Log.Error(e);
                            }
                        }, new UnicornLogin());
                    }
                    catch (Exception e)
                    {
                        Log.Warning(e);
                    }
                }).Start();
            }
            catch (Exception e)
            {
                Log.Warning(e);
            }
        }

        /// <summary>
        /// Runs on its own thread without being awaited. Failures are only logged.
        /// </summary>
        private void DeleteOldLabels()
        {
            try
            {
                new Thread(() =>
                {
                    try
                    {
                        DatabaseConnector.DoWith(unicorn =>
                        {
                            try
                            {
                                ULabel.DeleteOldLabels(unicorn);

                                Log.Info("Successfully deleted old labels");
                            }
                            catch (Exception e)
                            {
                                Log.Error("Error deleting old labels");
                                Log.Error(e);
                            }
                        }, new UnicornLogin());
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                    }
                }).Start();
            }
            catch (Exception e)
            {
                Log.Warning(e);
            }
        }

        /// <summary>
        /// Creates the executors and registers every recurring job. Intervals come from
        /// CoreParameter in milliseconds, and a value of 0 or less disables that job.
        /// </summary>
        private void StartTimers()
        {
            Log.Method();

            var autoCoreRestartIntervall = coreParameter.ServicesRestartIntervall;

            // Loaded once here and captured by every timer closure below, and it is never
            // reloaded. The workload threshold, the detect flags, the time spans and the
            // LastLazySync timestamps used by the timers all keep the values read at start. When
            // loading fails it stays null, and every check that tests it for null is then skipped
            // or falls back.
            ApplicationSettings appSettings = null;

            try
            {
                DatabaseConnector.DoWith(unicorn =>
                {
                    appSettings = SettingsConnector.LoadSettings(unicorn);
                }, new UnicornLogin());
            }
            catch (KeyNotFoundException)
            {
                Log.Error("No registry data found");
            }
            catch (DatabaseException e)
            {
                Log.Error("Could not read shops");
                Log.Error(e);
            }
            catch (Exception e)
            {
                Log.Error("Error on adding task to TaskExecutor");
                Log.Error(e);
            }

            var executorParallel = new TaskExecutor("ExecutorParallel", CoreServiceProxy.ThreadCount, false);
            Executors.Add(executorParallel);
            executorParallel.StartUp();
            var executorAddSerial = new TaskExecutor("ExecutorAddSerial", 1, true);
            Executors.Add(executorAddSerial);
            executorAddSerial.StartUp();
            // ThreadCount / 3 is integer division done before the double conversion. For example,
            // a ThreadCount of 10 gives 3 threads and 8 gives 2.
            var executorAddParallel = new TaskExecutor("ExecutorAddParallel", Convert.ToInt32(Convert.ToDouble(CoreServiceProxy.ThreadCount / 3)), false);
            Executors.Add(executorAddParallel);
            // Only the add/set parallel and the two quick executors are put in SyncExecutors.
            SyncExecutors.Add(executorAddParallel);
            executorAddParallel.StartUp();
            var executorSetParallel = new TaskExecutor("ExecutorSetParallel", Convert.ToInt32(Convert.ToDouble(CoreServiceProxy.ThreadCount / 3)), false);
            Executors.Add(executorSetParallel);
            SyncExecutors.Add(executorSetParallel);
            executorSetParallel.StartUp();
            var executorSetSerial = new TaskExecutor("ExecutorSetSerial", 1, true);
            Executors.Add(executorSetSerial);
            executorSetSerial.StartUp();
            // Integer division again: a ThreadCount of 10 gives 5 threads and 7 gives 3.
            var executorQuickPrio = new TaskExecutor("ExecutorQuickPrio", Convert.ToInt32(Convert.ToDouble(CoreServiceProxy.ThreadCount / 2)), false);
            Executors.Add(executorQuickPrio);
            SyncExecutors.Add(executorQuickPrio);
            executorQuickPrio.StartUp();
            var executorQuick = new TaskExecutor("ExecutorQuick", Convert.ToInt32(Convert.ToDouble(CoreServiceProxy.ThreadCount / 2)), false);
            Executors.Add(executorQuick);
            SyncExecutors.Add(executorQuick);
            executorQuick.StartUp();
            var executorDetectUntrackedArtikel = new TaskExecutor("ExecutorDetectUntrackedArtikel", 1, true);
            Executors.Add(executorDetectUntrackedArtikel);
            executorDetectUntrackedArtikel.StartUp();
            var executorDetectDeletedArtikel = new TaskExecutor("ExecutorDetectDeletedArtikel", 1, true);
            Executors.Add(executorDetectDeletedArtikel);
            executorDetectDeletedArtikel.StartUp();
            var executorDetectChangeCache = new TaskExecutor("ExecutorDetectChangeCache", 1, true);
            Executors.Add(executorDetectChangeCache);
            executorDetectChangeCache.StartUp();
            var executorDetectStatus = new TaskExecutor("ExecutorDetectStatus", 1, true);
            Executors.Add(executorDetectStatus);
            executorDetectStatus.StartUp();
            var executorUploadEan = new TaskExecutor("ExecutorUploadEan", 1, false);
            Executors.Add(executorUploadEan);
            executorUploadEan.StartUp();
            var executorUploadReport = new TaskExecutor("ExecutorUploadReport", 1, false);
            Executors.Add(executorUploadReport);
            executorUploadReport.StartUp();

            // The restart check is registered only for a positive interval.
            if (autoCoreRestartIntervall > 0)
            {
                AddTimer(autoCoreRestartIntervall, CheckServicesTasks.StartOrRestartServicesIfNeeded);
            }

            // The value is in seconds in the settings and is converted to milliseconds. For
            // example, 30 becomes 30000. Without settings it falls back to 15000 ms.
            AddTimer(Convert.ToInt32(appSettings != null ? appSettings.CheckProcessIntervallInSeconds * 1000 : 15000), CheckServicesTasks.CheckServices);

            // Unsettled settings are checked once right away, not only after the first interval.
            AddTimer(coreParameter.CheckSettingsIntervall, CheckSettingsTasks.CheckForUnsettles, true);
            // A shop's root category that the Wawi no longer holds is reset on the same interval.
            AddTimer(coreParameter.CheckSettingsIntervall, CheckRootKategorie);
            AddTimer(coreParameter.SearchNewArtiklesCheckIntervall, () => CheckSettingsTasks.CheckNewArtikel(coreParameter.SearchNewArtiklesCheckIntervall));

            // These four lists are declared outside the lazy timer, so every tick adds to the same
            // instances. They are emptied at the end of each tick, after being handed to the
            // executors.
            var serialAddTasks = new List<Task>();
            var parallelAddTasks = new List<Task>();
            var parallelModTasks = new List<Task>();
            var serialModTasks = new List<Task>();

            AddTimer(coreParameter.LazyIntervall, () =>
            {
                try
                {
                    DatabaseConnector.DoWithUnicorn(unicorn =>
                    {
                        // The running article and order tasks are counted in the application
                        // settings, shared by all workers; the gates below read them per shop.
                        var counters = SettingsConnector.LoadSettings(unicorn);
                        foreach (var shop in unicorn.Select<UShop>().Execute())
                        {
                            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);
                            shopSettings.ArticleSyncActive = counters.ArticleSyncActive;
                            shopSettings.OrderSyncActive = counters.OrderSyncActive;

                            // Shops with no sync of any kind enabled are skipped before the
                            // workload and modulo checks.
                            if (!(shopSettings.SyncArtikel || shopSettings.SyncStock || shopSettings.SyncCategorie || shopSettings.SyncVariation || shopSettings.SyncShippingCosts || shopSettings.SyncArtikelSpecifics))
                            {
                                continue;
                            }

                            // A negative CoreWorkloadPercentageToSkip turns the CPU check off. The
                            // check applies only to shops with SyncPrio set. The six executors are
                            // passed so their load can be weighed.
                            if (shopSettings.SyncPrio && appSettings != null && appSettings.CoreWorkloadPercentageToSkip >= 0 && CheckCPUWorkload(appSettings.CoreWorkloadPercentageToSkip, executorAddParallel, executorAddSerial, executorSetParallel, executorSetSerial, executorQuickPrio, executorQuick))
                            {
                                Log.Warning("Skipped lazy sync for shop {0} (cpu workload > {1}%)", shop.Name, appSettings.CoreWorkloadPercentageToSkip);
                                continue;
                            }

                            // Counts the shop's lazy passes (read by the modulo checks below) up to its
                            // lazy modulo, then starts again at 1.
                            shopSettings.ActiveEveryXTask = shopSettings.ActiveEveryXTask >= lazyShopModulo.Get(shop, 1) ? 1 : shopSettings.ActiveEveryXTask + 1;
                            SettingsConnector.SaveSettings(unicorn, "Core", shop, shopSettings, false);

                            if (shopSettings.SyncArtikel && shopSettings.ArticleSyncActive <= 0)
                            {
                                if (!TimeUtils.IsInRange(shopSettings.LazyTimeSpans))
                                {
                                    continue;
                                }

                                // A shop whose last full sync is at least LazyInactive minutes old
                                // is skipped. This applies while its ActiveEveryXTask counter is
                                // still below the shop's lazy modulo, so large catalogues are
                                // touched only on every n-th pass.
                                if (TimeUtils.MinutesSince(shopSettings.LastFullSync) >= shopSettings.LazyInactive && shopSettings.ActiveEveryXTask < lazyShopModulo.Get(shop, 1))
                                {
                                    continue;
                                }
                            }

                            if (shopSettings.SyncArtikel && shopSettings.ArticleSyncActive <= 0)
                            {
                                Log.Verbose("Starting lazy sync for shop {0}", shop.Name);

                                parallelAddTasks.Add(new TaskSyncArtikel(SyncType.LazyAdd, shop, shopSettings, appSettings));
                                parallelModTasks.Add(new TaskSyncArtikel(SyncType.LazyRest, shop, shopSettings, appSettings));
                                // A quick delete collides with every other article pass of the shop in one
                                // executor, so it goes to the serial one.
                                serialModTasks.Add(new TaskSyncArtikel(SyncType.QuickDelete, shop, shopSettings, appSettings));

                                // Specifics run when none are active. They also run when the last
                                // specifics sync is more than 120 minutes old, so a stuck active
                                // counter cannot block them forever.
#if OTHER_TASK_GENERATION // specifics tasks of the other generation: no present class
                                if ((shopSettings.SyncArtikelSpecifics || shopSettings.SyncVariation || shopSettings.SyncShippingCosts || shopSettings.AddAttributesToVariationChildren) && (shopSettings.ArtikelSpecificsActive <= 0 || DateTime.Now.Subtract(shopSettings.LastSpecificsSync).TotalMinutes > 120))
                                {
                                    var tasksArtikel = CreateArtikelSpecificTask.GetTasks(unicorn, shop);
                                    var tasksDelete = DeleteArtikelSpecificTask.GetTasks(unicorn, shop);

                                    parallelAddTasks.AddRange(tasksArtikel);
                                    // DeleteArtikelSpecificTask returns tasks of mixed types. Only
                                    // the create-marker tasks go to the add executor and only the
                                    // delete-marker tasks go to the set executor. Any other type
                                    // it returns is not queued.
                                    parallelAddTasks.AddRange(tasksDelete.Where(task => task is CreateArtikelIgnoreMarkerSpecificTask));

                                    parallelModTasks.AddRange(tasksDelete.Where(task => task is DeleteArtikelIgnoreMarkerSpecificTask));
                                }
#endif
                            }

                            // Stock sync needs three things: the stock interval has elapsed, no
                            // stock sync is active, and ActiveEveryXTask has reached the lazy
                            // modulo. Categories at 811 and orders at 827 use the quick modulo
                            // instead.
                            if (shopSettings.SyncStock && TimeUtils.MinutesSince(shopSettings.LastStockSync) >= shopSettings.StockSyncIntervalInMinutes && shopSettings.StockSyncActive <= 0 && shopSettings.ActiveEveryXTask >= lazyShopModulo.Get(shop, 1))
                            {
                                Log.Verbose("Starting stock sync for shop {0}", shop.Name);

                                parallelModTasks.Add(new TaskSyncArtikel(SyncType.QuickRest, shop, shopSettings, appSettings));
                                // The quick changes at low stock (QuickPrio) go in a pass of their own.
                                parallelModTasks.Add(new TaskSyncArtikel(SyncType.QuickRestPrio, shop, shopSettings, appSettings));
                            }

                            if (shopSettings.ActiveEveryXTask >= quickShopModulo.Get(shop, 1) && shopSettings.SyncCategorie && shopSettings.CategorieSyncActive <= 0)
                            {
                                Log.Verbose("Starting categorie sync for shop {0}", shop.Name);

                                serialAddTasks.Add(new TaskSyncArtikel(SyncType.Normal, shop, shopSettings, appSettings));
                            }

                            // Attribute tasks are built only when Unicorn.LastChangeCacheInsert is
                            // 0 or less and the marketplace is not async.
#if OTHER_TASK_GENERATION // attribute tasks of the other generation: no present class
                            if (Unicorn.LastChangeCacheInsert <= 0 && !MarketplacesExtension.IsAsync(shop.Marketplace))
                            {
                                serialModTasks.AddRange(CreateAttributeTask.GetTasks(unicorn, shop));
                                parallelModTasks.AddRange(UpdateAttributeTask.GetTasks(unicorn, shop));
                                serialModTasks.AddRange(CreateAttributeValueTask.GetTasks(unicorn, shop));
                                parallelModTasks.AddRange(UpdateAttributeValueTask.GetTasks(unicorn, shop));
                            }
#endif

                            if (shopSettings.ActiveEveryXTask >= quickShopModulo.Get(shop, 1) && shopSettings.SyncOrder && shopSettings.OrderSyncActive <= 0)
                            {
                                Log.Verbose("Starting order sync for shop {0}", shop.Name);

                                parallelAddTasks.Add(new TaskSyncBestellungGet(shop, shopSettings));
                                parallelAddTasks.Add(new TaskSyncBestellungRest(shop, shopSettings));
                                parallelAddTasks.Add(new TaskSyncBestellungSent(shop, shopSettings));
                                parallelAddTasks.Add(new TaskSyncLogistiker(shop, shopSettings));
                            }
                        }
                    });

                    // Add tasks are queued only when appSettings was loaded and at least 30
                    // seconds have passed since the stored LastLazySyncAdd. Otherwise the
                    // collected add tasks are thrown away by the Clear calls below. Parallel mod
                    // tasks at 843, by contrast, are always queued.
                    if (appSettings != null && TimeUtils.SecondsSince(appSettings.LastLazySyncAdd) >= 30)
                    {
                        executorAddParallel.AddTasks(parallelAddTasks);
                        executorAddSerial.AddTasks(serialAddTasks);
                    }

                    executorSetParallel.AddTasks(parallelModTasks);

                    // Serial mod tasks use the same 30-second rule against LastLazySyncMod. When
                    // appSettings is null they are never queued.
                    if (appSettings != null && TimeUtils.SecondsSince(appSettings.LastLazySyncMod) >= 30)
                    {
                        executorSetSerial.AddTasks(serialModTasks);
                    }

                    // Emptied on every tick, whether or not the tasks above were queued.
                    parallelAddTasks.Clear();
                    parallelModTasks.Clear();
                    serialAddTasks.Clear();
                    serialModTasks.Clear();

                    try
                    {
                        // Each detector has its own catch, so one failing detector does not block
                        // the ones after it.
                        if (appSettings != null && appSettings.DetectUntrackedArtikel && TimeUtils.IsInRange(appSettings.UntrackedTimeSpans))
                        {
                            executorDetectUntrackedArtikel.AddTask(new TaskDetectUntrackedArtikel(0, 1, appSettings.UseShopInsteadOfTrigger));

                            Log.Verbose("Starting detect untracked artikel");
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        if (appSettings != null && appSettings.DetectDeletedArtikel && TimeUtils.IsInRange(appSettings.DeletedTimeSpans))
                        {
                            executorDetectDeletedArtikel.AddTask(new TaskDetectDeletions());

                            Log.Verbose("Starting detect deleted artikel");
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        executorDetectChangeCache.AddTask(new TaskDetectChangeCache(false, false));
                    }
                    catch
                    {
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }, false);

            // Queues one batch of DetectStatusTask for the order databases found on each tick.
            AddTimer(coreParameter.DetectStatusIntervall, () =>
            {
                Log.Verbose("Check for detect order state changes");

                try
                {
                    DatabaseConnector.DoWithUnicorn(unicorn =>
                    {
                        var orderDatababases = UOrderDatabase.GetAll(unicorn);

                        executorDetectStatus.AddTask(new TaskDetectStatus());
                    });
                }
                catch (KeyNotFoundException)
                {
                    Log.Error("No registry data found");
                }
                catch (DatabaseException e)
                {
                    Log.Error("Could not read shops");
                    Log.Error(e);
                }
                catch (Exception e)
                {
                    Log.Error("Error on adding task to TaskExecutor");
                    Log.Error(e);
                }
            }, false);

            AddTimer(coreParameter.UploadEanIntervall, () =>
            {
                try
                {
                    DatabaseConnector.DoWithUnicorn(unicorn =>
                    {
                        foreach (var shop in unicorn.Select<UShop>().Execute())
                        {
                            // Shops on the VariationsMatching marketplace are excluded from EAN
                            // upload. Only shops with article sync get a task.
#if OTHER_TASK_GENERATION // VariationsMatching exists nowhere
                            if (shop.Marketplace == VariationsMatching.Marketplace) continue;
#endif

                            if (ShopSettings.Singelton(unicorn, shop, false).SyncArtikel)
                            {
                                executorUploadEan.AddTask(new TaskUploadEan());
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }, true);

            AddTimer(coreParameter.SendReportIntervall, () =>
            {
                try
                {
                    DatabaseConnector.DoWithUnicorn(unicorn =>
                    {
                        foreach (var shop in unicorn.Select<UShop>().Execute())
                        {
                            // The report upload uses the same exclusion and article-sync rule as
                            // the EAN upload.
#if OTHER_TASK_GENERATION // VariationsMatching exists nowhere
                            if (shop.Marketplace == VariationsMatching.Marketplace) continue;
#endif

                            if (ShopSettings.Singelton(unicorn, shop, false).SyncArtikel)
                            {
                                executorUploadReport.AddTask(new TaskSendReport());
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }, true);

            AddTimer(coreParameter.LizenzIntervall, () =>
            {
                try
                {
                    // The licence is checked first. Its result is stored as
                    // OtherServicesAllowedToRun before any service is stopped or started.
                    var active = CheckLicenceActive(this);

                    DatabaseConnector.DoWithUnicorn(unicorn =>
                    {
                        var appSettings2 = SettingsConnector.LoadSettings(unicorn);

                        if (appSettings2 != null)
                        {
                            appSettings2.OtherServicesAllowedToRun = active;
                            appSettings2.LastRessourcesCheck = DateTime.Now;

                            ExceptionUtils.DoCatched(() => { SettingsConnector.SaveSettings(unicorn, "ProcessUtils", appSettings2); });
                        }
                    });

                    if (!active)
                    {
                        List<ServiceController> services = null;

                        try
                        {
                            services = ProcessUtils.GetServices();
                        }
                        catch (Exception e)
                        {
                            Log.Warning(e);
                        }

                        // Each service is stopped only if a service with that name is installed.
                        // Each stop has its own catch.
                        if (services != null)
                        {
                            try
                            {

                                if (services.Any(s => string.Equals(s.ServiceName, WawiServiceProxy.ServiceName)))
                                {
                                    WawiServiceProxy.Stop();
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e);
                            }

                            try
                            {

                                if (services.Any(s => string.Equals(s.ServiceName, UpdateServiceProxy.ServiceName)))
                                {
                                    UpdateServiceProxy.Stop();
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e);
                            }

                            try
                            {

                                if (services.Any(s => string.Equals(s.ServiceName, RessourcesServiceProxy.ServiceName)))
                                {
                                    RessourcesServiceProxy.Stop();
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e);
                            }

                            try
                            {

                                if (services.Any(s => string.Equals(s.ServiceName, OrderServiceProxy.ServiceName)))
                                {
                                    OrderServiceProxy.Stop();
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e);
                            }

                            try
                            {

                                if (services.Any(s => string.Equals(s.ServiceName, StockServiceProxy.ServiceName)))
                                {
                                    StockServiceProxy.Stop();
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e);
                            }

                            try
                            {

                                if (services.Any(s => string.Equals(s.ServiceName, DeletionServiceProxy.ServiceName)))
                                {
                                    DeletionServiceProxy.Stop();
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e);
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            if (!UpdateServiceProxy.IsRunning())
                            {
                                UpdateServiceProxy.Start();
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (!WawiServiceProxy.IsRunning())
                            {
                                WawiServiceProxy.Start();
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (!RessourcesServiceProxy.IsRunning())
                            {
                                RessourcesServiceProxy.Start();
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (!OrderServiceProxy.IsRunning())
                            {
                                OrderServiceProxy.Start();
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (!StockServiceProxy.IsRunning())
                            {
                                StockServiceProxy.Start();
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (!DeletionServiceProxy.IsRunning())
                            {
                                DeletionServiceProxy.Start();
                            }
                        }
                        catch
                        {
                        }

                        try
                        {

                            if (!RessourcesServiceProxy.IsRunning())
                            {
                                RessourcesServiceProxy.Start();
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception e)
                {
                    // If the check or the save throws, LicenceActive becomes false. No service is
                    // stopped or started in this case.
                    LicenceActive = false;

                    Log.Error(e);
                }
            }, true);

            AddTimer(coreParameter.BackupIntervall, () =>
            {
                try
                {
                    executorParallel.AddTask(new TaskBackup());
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            });

            AddTimer(coreParameter.DetectGhostsIntervall, () =>
            {
                Log.Verbose("Check for detect ghost resources");

                try
                {
                    DatabaseConnector.DoWithUnicorn(unicorn =>
                    {
                        var shops = unicorn.Select<UShop>().Execute().ToList();

                        executorAddSerial.AddTask(new TaskDetectGhosts());
                    });
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            });

            AddTimer(coreParameter.SMSIntervall, () =>
            {
                try
                {
                    if (SmsEnabled)
                    {
                        DatabaseConnector.DoWithUnicorn(unicorn =>
                        {
                            try
                            {
                                // The window reaches SmsIntervall hours back. An SMS goes out only
                                // if there are errors since then and the task log count for the
                                // window is above 0.
                                var date = DateTime.Now.Subtract(TimeSpan.FromHours(SmsIntervall));

                                if (UTaskLog.HasSomeErrorsSinceDate(unicorn, date))
                                {
                                    if (UTaskLog.Count(unicorn, date) > 0)
                                    {
                                        Sms.SendSms(SmsPhone, SmsText);

                                        Log.Warning("Shop has some errors");
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error(e);
                            }
                        });
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }, true);

            // Parcel notifications to the buyers go out on the same interval.
            AddTimer(coreParameter.SMSIntervall, SendNotifications);

            AddTimer(coreParameter.EANPortalUploadIntervall, () =>
            {
                Log.Verbose("Check for upload eanlist");

                try
                {
                    DatabaseConnector.DoWithUnicorn(unicorn =>
                    {
                        foreach (var shop in unicorn.Select<UShop>().Execute())
                        {
                            executorAddSerial.AddTask(new TaskPortalCollector(shop, SettingsConnector.LoadSettings(unicorn, shop, false)));
                        }
                    });
                }
                catch (KeyNotFoundException)
                {
                    Log.Error("No registry data found");
                }
                catch (DatabaseException e)
                {
                    Log.Error("Could not read shops");
                    Log.Error(e);
                }
                catch (Exception e)
                {
                    Log.Error("Error on adding task to TaskExecutor");
                    Log.Error(e);
                }
            }, false);

            AddTimer(coreParameter.ErrorIntervall, () =>
            {
                try
                {
                    if (ErrorEnabled)
                    {
                        // The tick time is logged before the error window is built.
                        Log.Warning(DateTime.Now.ToString("dd/MM/yy HH:mm:ss"));

                        DatabaseConnector.DoWithUnicorn(unicorn =>
                        {
                            try
                            {
                                // The window reaches ErrorIntervall minutes back. Shop errors and
                                // possible crash spans are sent as separate SMS, so one tick may
                                // send two.
                                var date = DateTime.Now.Subtract(TimeSpan.FromMinutes(ErrorIntervall));

                                var errors = new List<Exception>();

                                foreach (var shop in unicorn.Select<UShop>().Execute().ToList())
                                {
                                    try
                                    {
                                        // A failure for one shop is logged and the other shops are
                                        // still read.
                                        UShopErrors.GetRecentErrors(unicorn, shop, date, ref errors);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Warning(e);
                                    }
                                }

                                if (errors.Count > 0)
                                {
                                    var s = string.Empty;

                                    foreach (var exception in errors)
                                    {
                                        // One error message per line.
                                        s += exception.Message + "\n";
                                    }

                                    Sms.SendSms(SmsPhone, string.Format("{0}", s));

                                    Log.Warning("Shop has some error since {0}", date);
                                }

                                var possibleCrashes = CrashDetector.GetTimespans(unicorn, date).ToList();

                                if (possibleCrashes.Any())
                                {
                                    var s = possibleCrashes.Aggregate(string.Empty, (current, possibleCrash) => current + possibleCrash + "\n");

                                    Sms.SendSms(SmsPhone, string.Format("Shop was online. Possible Crash in {0}", s));

                                    Log.Warning("Shop has some error since {0}", date);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e);
                            }
                        });
                    }
                }
                catch (Exception e)
                {
                    Log.Warning(e);
                }
            }, true);

            AddTimer(coreParameter.TruncateLogFilesIntervall, () =>
            {
                try
                {
                    Log.Info("Delete old log files");

                    string location = null;

                    try
                    {
                        // The entry assembly may be null, in which case no log files are deleted
                        // on this tick.
                        location = Assembly.GetEntryAssembly()?.Location;
                        if (location != null) location = Path.GetDirectoryName(location);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                    }

                    if (location != null)
                    {
                        var dir = new DirectoryInfo(location);

                        var maxDayDelta = coreParameter.TruncateLogFilesIntervall / (24 * 60 * 60 * 1000);

                        var folders = new[]
                        {
                            dir,
                            Log.GetDefaultDirectory(),
                            Log.GetDefaultDirectory(UnicornServices.CoreServiceName),
                            Log.GetDefaultDirectory(UnicornServices.UpdateServiceName),
                            Log.GetDefaultDirectory(UnicornServices.WawiServiceName),
                            Log.GetDefaultDirectory(UnicornServices.RessourcesServiceName),
                            Log.GetDefaultDirectory(UnicornServices.OrderServiceName),
                            Log.GetDefaultDirectory(UnicornServices.StockServiceName),
                            Log.GetDefaultDirectory(UnicornServices.DeletionServiceName)
                        };

                        var amount = 0;

                        // Any exception, including a missing folder, ends the whole pass. Folders
                        // after the failing one are not visited on that tick.
                        foreach (var di in folders)
                        {
                            Log.Verbose("Delete in folder {0}", di);

                            var fileInfos = di.GetFiles();

                            foreach (var fl in fileInfos)
                            {
                                // The comparison is ordinal and case-sensitive, so only the exact
                                // extension ".log" is removed.
                                if (!string.Equals(fl.Extension, ".log")) continue;

                                var delta = DateTime.Now.Subtract(fl.LastWriteTime);
                                // Age is measured from the last write time. With maxDayDelta 7, a
                                // file last written 7 days and 1 hour ago is deleted.
                                if (delta.TotalDays >= maxDayDelta)
                                {
                                    Log.Verbose("Delete file {0}", fl.Name);

                                    fl.Delete();

                                    ++amount;
                                }
                            }
                        }

                        Log.Info("Deleted in total {0} files", amount);
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    Log.Error("Cant access to file {0}", e.Message);
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }, true);

#if OTHER_TASK_GENERATION // UArtikel columns LastFullSync/Shop/Marketplace exist nowhere
            AddTimer(coreParameter.RescheduleOldArtikelIntervall, () =>
            {
                try
                {
                    Log.Info("Reschedule old artikel");

                    DatabaseConnector.DoWithUnicorn(unicorn =>
                    {
                        foreach (var shop in unicorn.Select<UShop>().Execute())
                        {
                            try
                            {
                                var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

                                if (shopSettings != null && shopSettings.SyncArtikel)
                                {
                                    var date = TimeUtils.CurrentTimeMillis / 1000 - shopSettings.RreshcheduleArtikelAfterSecondsWithoutUpdate;

                                    unicorn.Update<UArtikel>()
                                           .Set(UArtikel.Columns.LastFullSync.FullName, 0.ToString())
                                           .Where(UArtikel.Columns.Shop, shop)
                                           .Where(UArtikel.Columns.Marketplace, shop.Marketplace)
                                           .Where(UArtikel.Columns.LastFullSync, date, "<").Execute();
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error(e);
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }, false);
#else
            AddTimer(coreParameter.RescheduleOldArtikelIntervall, RescheduleOldArtikel, false);
#endif

            // Same logic as the start-up block in OnStart, but gated by CompleteUpdateTimeSpans
            // instead of LazyTimeSpans.
            AddTimer(coreParameter.CompleteUpdateIntervall, () =>
            {
                Log.Info("Set SearchNewArtikel: True");

                try
                {
                    DatabaseConnector.DoWith(unicorn =>
                    {
                        foreach (var shop in unicorn.Select<UShop>().Execute())
                        {
                            try
                            {
                                var shopSettings = SettingsConnector.LoadSettings(unicorn, shop, false);

                                if (shopSettings.SyncArtikel)
                                {
                                    if (!TimeUtils.IsInRange(shopSettings.CompleteUpdateTimeSpans))
                                    {
                                        Log.Verbose("SearchNewArticle was suppressed for shop {0}, because of runtime settings", shop.Name);

                                        continue;
                                    }

                                    shopSettings.SearchNewArtikel = true;
                                    shopSettings.LastSearchNewArtikel = DateTime.Now;

                                    SettingsConnector.SaveSettings(unicorn, "Core", shop, shopSettings, false);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }, new UnicornLogin());
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }, true);

            // Two timers share the CheckCredentials interval. This one tests logins, and the next
            // one tests the Wawi version.
            AddTimer(coreParameter.CheckCredentials, () =>
            {
                try
                {
                    DatabaseConnector.DoWith(unicorn =>
                    {
                        var errors = new List<Exception>();

                        // A separate connector is opened for the shop loop. The outer connector is
                        // not used in this job.
                        using (var draderel = new UnicornConnector(CoreServiceProxy.MinThreadCount, CoreServiceProxy.MaxThreadCount))
                        {
                            foreach (var shop in draderel.Select<UShop>().Execute())
                            {
                                try
                                {
                                    var shopSettings = SettingsConnector.LoadSettings(draderel, shop, false);

                                    if (!CheckWawiCredentials(shopSettings))
                                    {
                                        Log.Warning("Could not login to jtl wawi");

                                        // The Wawi login is tested for every shop. The marketplace
                                        // login is tested only for shops that sync articles.
                                        SmsUtils.Send(string.Format("Shop '{0}' problem at jtl-desktop logon ({1}), restart jtl-desktop.", shop.Name, shopSettings.JtlAccess.Username));
                                    }

                                    if (ShopSettings.Singelton(draderel, shop, false).SyncArtikel && !CheckMarketCredentials(shop, shopSettings))
                                    {
                                        Log.Warning("Could not login to shop {0}", shop.Name);

                                        SmsUtils.Send(string.Format("Shop '{0}' problem at online-portal logon ({1}).", shop.Name, shopSettings.Username));
                                    }
                                }
                                catch (Exception e)
                                {
                                    errors.Add(e);
                                }
                            }
                        }

                        // Per-shop failures are gathered so that every shop is still checked. They
                        // are then raised once, wrapped in an AggregateException, and logged by
                        // the DatabaseException handler below.
                        if (errors.Any())
                        {
                            throw new DatabaseException("Test", new AggregateException(errors));
                        }
                    });
                }
                catch (KeyNotFoundException)
                {
                    Log.Error("No registry data found");
                }
                catch (DatabaseException e)
                {
                    Log.Error("Could not read shops");
                    Log.Error(e);
                }
                catch (Exception e)
                {
                    Log.Error("Error on adding task to TaskExecutor");
                    Log.Error(e);
                }
            }, true);

            AddTimer(coreParameter.CheckCredentials, () =>
            {
                try
                {
                    DatabaseConnector.DoWith(unicorn =>
                    {
                        var errors = new List<Exception>();

                        using (var draderel = new UnicornConnector(CoreServiceProxy.MinThreadCount, CoreServiceProxy.MaxThreadCount))
                        {
                            foreach (var shop in draderel.Select<UShop>().Execute())
                            {
                                try
                                {
                                    var shopSettings = SettingsConnector.LoadSettings(draderel, shop, false);

                                    // The outer connector is passed on to the version check.
                                    if (ShopSettings.Singelton(draderel, shop, false).SyncArtikel && !CheckWawiVersion(unicorn, shopSettings))
                                    {
                                        Log.Warning("Could not login to jtl wawi");

                                        SmsUtils.Send(string.Format("Shop '{0}' problem at jtl-desktop version check, restart jtl-desktop.", shop.Name));
                                    }
                                }
                                catch (Exception e)
                                {
                                    errors.Add(e);
                                }
                            }
                        }

                        if (errors.Any())
                        {
                            throw new DatabaseException("Test", new AggregateException(errors));
                        }
                    });
                }
                catch (KeyNotFoundException)
                {
                    Log.Error("No registry data found");
                }
                catch (DatabaseException e)
                {
                    Log.Error("Could not read shops");
                    Log.Error(e);
                }
                catch (Exception e)
                {
                    Log.Error("Error on adding task to TaskExecutor");
                    Log.Error(e);
                }
            }, true);

            AddTimer(coreParameter.CheckWawiUpdates, () =>
            {
                try
                {
                    using (var updater = new WawiUpdater())
                    {
                        var hasUpdates = updater.CheckForUpdates();

                        DatabaseConnector.DoWithUnicorn(unicorn =>
                        {
                            // The highest known version is saved on every run, whether or not
                            // updates were found.
                            UVersion.KvKey = WindowsUpdateApi.HighestWawiVersion;
                            UVersion.Save(unicorn);

                            if (hasUpdates)
                            {
                                Log.Info("There are new windows updates");

                                SmsUtils.Send("Wawi has installed updates, please restart server.");
                            }
                            else
                            {
                                Log.Verbose("There are no new windows updates");
                            }
                        });
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }, true);

            AddTimer(coreParameter.CheckVersion, () =>
            {
                try
                {
                    DatabaseConnector.DoWithUnicorn(unicorn =>
                    {
                        var currentVersion = UVersion.KpKey;
                        var highestVersion = UVersion.KvKey;

                        // An update runs only when both versions are known, meaning above 0, and
                        // the current one is lower. For example, current 100 and highest 102
                        // triggers it.
                        if (currentVersion > 0 && highestVersion > 0 && currentVersion < highestVersion)
                        {
                            Log.Info("Wawi update needed");
                            using (var updater = new WawiUpdater())
                            {
                                updater.UpdateWawi();
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }, true);

#if OTHER_TASK_GENERATION // ShopwareSchedule block: UShopProvider, ArticleStore, Plattform, UArtikel status columns exist nowhere
            AddTimer(coreParameter.InactiveScheduleIntervall, () =>
            {
                try
                {
                    var date = DateTime.Now.Subtract(TimeSpan.FromMinutes(coreParameter.InactiveScheduleIntervall / (60 * 1000)));

                    DatabaseConnector.DoWithUnicorn(unicorn =>
                    {
                        // Only shops with the ShopwareSchedule provider type are scanned.
                        // Limit(100) caps how many matching articles are read per shop on each
                        // tick.
                        foreach (var shop in unicorn.Select<UShop>().Where(UShop.Columns.ProviderType, UShopProvider.ShopwareSchedule).Execute())
                        {
                            var store = new ArticleStore(unicorn);

                            var articles = unicorn.Select<UArtikel>().Where(UArtikel.Columns.Shop, shop.KShop)
                                                  .Where(UArtikel.Columns.LastPush, 0, "<")
                                                  .Where(UArtikel.Columns.StatusCreate, UArtikelCreateStatus.Created)
                                                  .Where(UArtikel.Columns.StatusPush, UArtikelPushStatus.OnShop).Limit(100)
                                                  .Where(UArtikel.Columns.StatusFetch, UArtikelFetchStatus.Deleted)
                                                  .Where(UArtikel.Columns.StatusDelete, UArtikelDeleteStatus.InWawi)
                                                  .Where(UArtikel.Columns.LastFetch, date.ToUnixTime(), "<").Execute().ToList();

                            var oldDataCount = articles.Count;

                            if (oldDataCount > 0)
                            {
                                Log.Info("Shopware inactive article detection. Count artikel in arr: {0}", oldDataCount);
                            }

                            foreach (var article in articles)
                            {
                                // The lock key is built from the shop and article ids, so
                                // concurrent runs share one lock per article.
                                using (var locket = SingletonLocker.Lock("CoreService.AddTimer.UArtikel.Delete" + shop.KShop + "." + article.KArtikel))
                                {
                                    // The article is marked InDeletion before its data is fetched
                                    // from the platform.
                                    unicorn.Update<UArtikel>().Set(UArtikel.Columns.StatusPush, UArtikelPushStatus.InDeletion).Where(UArtikel.Columns.KArtikel, article.KArtikel).Execute();

                                    var shopSettings = SettingsConnector.LoadSettings(unicorn, shop, false);

                                    var plattform = Plattform.Create(unicorn, shop);

                                    store.FetchData(new WawiShop(shopSettings.ShopInsteadOfTrigger), plattform, shop, shopSettings, Enumerable.Empty<Task>().ToList());

                                    if ((article.ChangedName & (article.ChangedBarcode | article.ChangedStock | article.ChangedShippingCosts | article.ChangedPrice)) > 0)
                                    {
                                        locket.Dispose();

                                        Log.Warning("Article {0} ({1}) got deleted", article.KArtikel, article.Marketplace);

                                        plattform.Dispose();

                                        continue;
                                    }

                                    var plattform2 = Plattform.Create(unicorn, shop);

                                    store.ProcessDataAsync(new WawiShop(shopSettings.ShopInsteadOfTrigger), plattform2, shop, shopSettings, new List<Task>(), onlyOne: true, taskExecutor: null);

                                    Log.Warning("Article {0} ({1}) got inactive", article.KArtikel, article.Marketplace);

                                    plattform.Dispose();
                                    plattform2.Dispose();
                                }
                            }

                            if (oldDataCount > 0)
                            {
                                Log.Info("Removing hacked articles finished");
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }, true);
#else
            AddTimer(coreParameter.InactiveScheduleIntervall, InactiveSchedule, true);
#endif

            Log.Info("Started Timers");
        }

        /// <summary>
        /// Tests the Wawi login by opening a plain SQL connection with SQL Server authentication.
        /// Any exception returns false, so a wrong password, an unreachable instance and a timeout
        /// all look the same.
        /// </summary>
        private static bool CheckWawiCredentials(ShopSettings shopSettings)
        {
            var builder = new SqlConnectionStringBuilder
            {
                UserID = $"{shopSettings.JtlAccess.User}",
                Password = $"{shopSettings.JtlAccess.Password}",
                DataSource = $"{shopSettings.JtlAccess.Instance}",
                IntegratedSecurity = false
            };

            var conn = new SqlConnection(builder.ConnectionString);

            try
            {
                conn.Open();

                conn.Close();

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when no connector exists for the shop's marketplace. A failing OnCreate is
        /// ignored and the validation still runs.
        /// </summary>
        private static bool CheckMarketCredentials(UShop shop, ShopSettings shopSettings)
        {
            var marketplace = MarketplaceConnectors.Create(shop);

            if (marketplace != null)
            {
                ExceptionUtils.DoCatched(marketplace.OnCreate);
                return marketplace.ValidateCredentials(shopSettings);
            }

            return true;
        }

        /// <summary>
        /// Any exception while connecting or comparing leaves the result false.
        /// </summary>
        private static bool CheckWawiVersion(DatabaseConnector unicorn, ShopSettings shopSettings)
        {
            var wawiVersionCheckPassed = false;

            ExceptionUtils.DoCatched(() =>
            {
                DatabaseConnector.DoWith(wawi =>
                {
                    wawiVersionCheckPassed = TVersion.CheckWawiVersion(unicorn, wawi);
                }, shopSettings.JtlAccess);
            });

            return wawiVersionCheckPassed;
        }

        /// <summary>
        /// Registers a repeating timer with an interval in milliseconds. An interval of 0 or less
        /// registers nothing, and the action is then never run, even with executeNow set. With
        /// executeNow, the action also runs once at once on its own thread, in addition to the
        /// timer ticks.
        /// </summary>
        private void AddTimer(int intervall, System.Action action, bool executeNow = false)
        {
            if (intervall > 0)
            {
                var timer = new Timer(intervall)
                {
                    AutoReset = true
                };

                // System.Timers.Timer raises Elapsed on a thread-pool thread. With AutoReset true
                // it keeps firing every interval even while an earlier run is still busy, so a
                // slow action can overlap with itself.
                timer.Elapsed += (sender, args) => action();

                if (timers == null)
                {
                    timers = new List<Timer>();
                }

                lock (timers)
                {
                    timers.Add(timer);
                    timer.Start();
                }

                // The immediate run is not synchronised with the first timer tick. A short
                // interval can therefore start both runs at the same time.
                if (executeNow) new Thread(() => action()).Start();
            }
        }
    }
}
