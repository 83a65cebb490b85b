using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Licence;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Scheduler.Executor;
using Draderel.Scheduler.Tasks;
using Draderel.Utils;
using Timer = System.Timers.Timer;

#if INCLUDE_EVO_WORKERS
using Draderel.Release.Core.Worker.Evo;
#endif

namespace Draderel.Core.Service {
    public partial class CoreService : ServiceExpander {

        private void ForEachShop(string type, Action<DatabaseConnector, UShop, ShopSettings> onShop, bool stopOnInactive = true) {
            if (awaitingStop) {
                Log.Verbose("Core service awaiting stop, aborted {0} Task", type);
                return;
            }

            Log.Verbose("{0} Timer elapsed", type);

            try {
                DatabaseConnector.DoWith(unicorn => {
                    try {
                        var shops = unicorn.Select<UShop>().Execute();
                        Log.Info("{0} Shops found", shops.Count);
                        var shopsToUse = new List<UShop>();
                        var shopSettings = new Dictionary<UShop, ShopSettings>();
                        foreach (var _shop in shops) {
                            if (awaitingStop) {
                                Log.Verbose("Core service awaiting stop, aborted {0} Task", type);
                                break;
                            }
                            
                            var settings = SettingsConnector.LoadSettings(unicorn, _shop, false);
                            
                            // No need to run worker if database is shutting down
                            try {
                                if (ProcessUtils.GetDatabaseShutdown(settings.JtlAccess.Instance)) {
                                    Log.Verbose("Skip shop {0}, database was shutting down", _shop.Name);
                                    continue;
                                }
                            } catch (Exception ex) {
                                Log.Warning(ex);
                            }
                            
                            lock (shopSettings) {
                                if (!shopSettings.ContainsKey(_shop)) {
                                    shopSettings[_shop] = settings;
                                }
                            }
                            
                            if (stopOnInactive && !settings.ShopAktiv) {
                                Log.Info("{0} is not active", _shop);
                                continue;
                            }

                            shopsToUse.Add(_shop);
                        }

                        foreach (var shop in shopsToUse) {
                            Log.Verbose("Adding Tasks for {0}", shop);
                            if (awaitingStop) {
                                Log.Verbose("Core service awaiting stop, aborted {0} Task", type);
                                break;
                            }
                            
                            // No need to run worker if database is shutting down
                            try {
                                if (ProcessUtils.GetDatabaseShutdown(shopSettings.Get(shop, new ShopSettings()).JtlAccess.Instance)) {
                                    Log.Verbose("Skip shop {0}, database was shutting down", shop.Name);
                                    continue;
                                }
                            } catch (Exception ex) {
                                Log.Warning(ex);
                            }
                            
                            // Execute every shop in a different thread
                            new Thread(() => {
                                ExceptionUtils.DoCatched(() => {
                                    // The listing's connection is closed by now: each shop's thread opens its own.
                                    DatabaseConnector.DoWithUnicorn(shopUnicorn => onShop(shopUnicorn, shop, shopSettings.Get(shop, new ShopSettings())));
                                });
                            }).Start();
                        }
                    } catch (DatabaseException e) {
                        Log.Error(e);
                    } catch (Exception e) {
                        Log.Wtf(e);
                    }
                }, new UnicornLogin());
            } catch (KeyNotFoundException) {
                Log.Error("No registry data found");
            } catch (DatabaseException dex) {
                Log.Error("Could not read shops");
                Log.Error(dex);
            } catch (Exception e) {
                Log.Error("Error on adding task to TaskExecutor");
                Log.Error(e);
            }
        }

        public static string GetHashFromShopModulo(Dictionary<UShop, int> shopModulos) {
            return shopModulos.Aggregate(string.Empty, (current, shopModulo) => current + "|" + shopModulo.Key.Id + "-" + shopModulo.Value + "|");
        }

#if OTHER_TASK_GENERATION // needs the Release workers (WorkerCoreThreadsWorker, TypeConstants, ...) that exist nowhere; only CoreService.LazySync calls it
        private void ForEachShop(string type, Dictionary<UShop, int> shopModulo, ActionValue action, Action<int, DatabaseConnector, UShop, ShopSettings> onShop, Action<object> onFinished) {
            if (awaitingStop) {
                Log.Verbose("Core service awaiting stop, aborted {0} Task", type);
                return;
            }

            Log.Verbose("{0} Timer fired", type);
            var onShopWorking = 0;
            var time = DateTime.Now;

            var checkHashInt = (type + action + GetHashFromShopModulo(shopModulo)).CalculateMd5Hash().ExtractDigitsToInt();

            lock (alreadyRunningLocker) {
                try {
                    if (!alreadyRunningLastClear.HasValue || alreadyRunningLastClear.Value < DateTime.Now.AddMinutes(-10)) {
                        alreadyRunningForEachShops.Clear();
                        alreadyRunningLastClear = DateTime.Now;
                    }
                } catch (Exception) {
                    
                }
                
                if (alreadyRunningForEachShops.ContainsKey(checkHashInt)) {
                    if (alreadyRunningForEachShops[checkHashInt] > DateTime.Now.AddMinutes(-5)) {
                        Log.ReleaseVerbose("ForEachShop for type: {0} and action {1} is already running!", type, action);
                        return;
                    }
                    // Set time to be an error if thread still runs
                    ExceptionUtils.DoCatched(() => {
                        alreadyRunningForEachShops[checkHashInt] = DateTime.Now.AddHours(-1);
                    });
                }
                try {
                    alreadyRunningForEachShops.Add(checkHashInt, DateTime.Now);
                } catch (Exception) {
                    // Set time to be an error if thread still runs
                    ExceptionUtils.DoCatched(() => {
                        alreadyRunningForEachShops[checkHashInt] = DateTime.Now.AddHours(-1);
                    });
                }
            }

            try {
                DatabaseConnector.DoWith(unicorn => {
                    try {
                        DatabaseConnector.DoWith(licence => {
                            try {
                                var applicationSettings = licence.Select<ULicence>().ExecuteFirst();
#if !EVO_HOST
                                if (applicationSettings != null && applicationSettings.LicenceType != LicenceType.None &&
                                    applicationSettings.LicenceType != LicenceType.Trial &&
                                    applicationSettings.LicenceType != LicenceType.Premium &&
                                    applicationSettings.LicenceType != LicenceType.Enterprise) {
                                    Log.Method("Selected wrong product, please select: " + LicenceType.Premium);
                                    Log.ReleaseVerbose("Current Licence {0}", applicationSettings.LicenceType);
                                    ExitEnvironment(LicenceUtils.GetExitMessage(applicationSettings));
                                    return;
                                }
#endif
                            } catch (Exception ex) {
                                Log.Warning(ex);
                            }
                        }, new LicenceLogin());
                        
                        var applicationSettings2 = SettingsConnector.LoadSettings(unicorn);
                        if (typeof(Core.WorkerCoreThreadsWorker).IsAssignableFrom(onShop.Target.GetType())) {
                            if (applicationSettings2.CoreAllowedToRun && ((type == TypeConstants.System.ArticleSychronisation && action == ConfigArticleActions.Unknown) || (type == TypeConstants.Core.ThreadsConfigSychronisation && action == ConfigThreadActions.ConfigThreadsMain))
                               ) {
                                
                            } else {
                                return;
                            }
                        }
                        
                        var shops = unicorn.Select<UShop>().Execute();
                        Log.Info("{0} Shops found", shops.Count);
                        var shopsToUse = new List<UShop>();
                        var shopSettings = new Dictionary<UShop, ShopSettings>();
                        foreach (var _shop in shops) {
                            if (awaitingStop) {
                                Log.Verbose("Core service awaiting stop, aborted {0} Task", type);
                                break;
                            }

                            var setting = SettingsConnector.LoadSettings(unicorn, _shop, false);

                            // No need to run worker if database is shutting down
                            try {
                                if (ProcessUtils.GetDatabaseShutdown(setting.JtlAccess.Instance)) {
                                    Log.Verbose("Skip shop {0}, database was shutting down", _shop.Name);
                                    continue;
                                }
                            } catch (Exception ex) {
                                Log.Warning(ex);
                            }
                            
                            lock (shopSettings) {
                                if (!shopSettings.ContainsKey(_shop)) {
                                    shopSettings[_shop] = setting;
                                }
                            }
                            
                            if (type == TypeConstants.Buyer.SetOrderPaid || (type == TypeConstants.Core.AdjustProductStock && action == ActionValue.ArticleStock)) {
                                if (!setting.ShopAktiv) {
                                    Log.Info("{0} is not active", _shop);
                                    continue;
                                }

                                shopsToUse.Add(_shop);
                                continue;
                            }
                            
                            var ignoreOrderShop = false;
                            foreach (var shop in shops) {
                                var otherSetting = SettingsConnector.LoadSettings(unicorn, shop, false);
                                if (!otherSetting.UseWarenwirtschaft && !otherSetting.ApiMode) {
                                    Log.ReleaseVerbose("Ignore shop {0}, because shop {1} is selling offline!", shop.Id, otherSetting);
                                    ignoreOrderShop = true;
                                    break;
                                }
                            }
                            if (ignoreOrderShop) {
                                continue;
                            }

                            var useWaWiInventory = (type == TypeConstants.System.SyncSortiment && shopModulo.ContainsKey(_shop) && shopModulo[_shop] == 0) || shopModulo.Keys.Count == 1 || Core.WorkersUsingBulk.Contains(type);
                            if (action != ActionValue.InventoryArticle || useWaWiInventory) {
                                if (!setting.ShopAktiv) {
                                    Log.Warning("{0} is not active", _shop);
                                    continue;
                                }
                                if (!setting.UseWarenwirtschaft) {
                                    Log.Verbose("{0} is not using warenwirtschaft", _shop);
                                    continue;
                                }
                                shopsToUse.Add(_shop);
                            }
                        }

                        for (var i = 0; i < shopsToUse.Count; i++) {
                            Log.Verbose("Adding Tasks for {0}", shopsToUse[i]);
                            if (awaitingStop) {
                                Log.Verbose("Core service awaiting stop, aborted {0} Task", type);
                                break;
                            }
                            
                            // No need to run worker if database is shutting down
                            try {
                                if (ProcessUtils.GetDatabaseShutdown(shopSettings.Get(shopsToUse[i], new ShopSettings()).JtlAccess.Instance)) {
                                    Log.Verbose("Skip shop {0}, database was shutting down", shopsToUse[i].Name);
                                    continue;
                                }
                            } catch (Exception ex) {
                                Log.Warning(ex);
                            }
                            
                            var x = i;
                            Interlocked.Increment(ref onShopWorking);
                            new Thread(() => {
                                try {
                                    ExceptionUtils.DoCatched(() => {
                                        onShop(x, unicorn, shopsToUse[x], shopSettings.Get(shopsToUse[x], new ShopSettings()));
                                    });
                                } finally {
                                    Interlocked.Decrement(ref onShopWorking);
                                }
                            }).Start();
                        }
                    } catch (DatabaseException e) {
                        Log.Error(e);
                    } catch (Exception e) {
                        Log.Wtf(e);
                    }
                }, new UnicornLogin());
            } catch (KeyNotFoundException) {
                Log.Error("No registry data found");
            } catch (DatabaseException dex) {
                Log.Error("Could not read shops");
                Log.Error(dex);
            } catch (Exception e) {
                Log.Error("Error on adding task to TaskExecutor");
                Log.Error(e);
            }

            while (Volatile.Read(ref onShopWorking) > 0 && DateTime.Now < time.AddMinutes(1)) {
                Thread.Sleep(ShutdownCountdown);
            }
            
            onFinished(null);

            
            lock (alreadyRunningLocker) {
                try {
                    if (alreadyRunningForEachShops.ContainsKey(checkHashInt)) {
                        alreadyRunningForEachShops[checkHashInt] = DateTime.Now.AddHours(-1);
                    }
                    alreadyRunningForEachShops.Remove(checkHashInt);
                } catch (Exception ex) {
                    Log.Warning(ex);
                }
            }
        }

#endif

        #region Exit Environment

        public static void ExitEnvironment(CoreService core, int exitCode = 0) {
            core.ExitCode = exitCode;
            ExitEnvironment(exitCode);
        }

        public static void ExitEnvironment(int exitCode = 0) {
            Environment.Exit(exitCode);
        }

        public static void ExitEnvironment(string exitMessage) {
            Environment.FailFast(exitMessage);
        }

        #endregion

        protected override void OnStop() {
            Log.Info("Stopping core service");
            Log.Method();

            Log.Info("Set awaiting stop");
            awaitingStop = true;

            GenerateThreadExit();
            if (threadExit != null) {
                try {
                    threadExit.Start();
                } catch (Exception ex) {
                    Log.Warning(ex);
                }
            }

            try {
                try {
                    Log.Info("Stopping timers");
                    if (timers != null) {
                        lock (timers) {
                            foreach (var timer in timers) {
                                ExceptionUtils.DoCatched(() => { timer.Stop(); });
                                ExceptionUtils.DoCatched(() => { timer.Close(); });
                                ExceptionUtils.DoCatched(() => { timer.Dispose(); });
                            }
                        }
                    }
                } catch (Exception ex) {
                    Log.Warning(ex);
                }

                try {
                    Log.Info("Stopping base");
                    base.OnStop();
                    new Thread(() => {
                        if (Executors != null) {
                            foreach (var taskExecutor in Executors) {
                                try {
                                    taskExecutor.Shutdown();
                                } catch (Exception ) {
                                }
                            }
                        }
                    }).Start();
                } catch (Exception e) {
                    Log.Warning(e);
                }

                ExceptionUtils.DoCatched(() => {
                    DatabaseConnector.DoWith(UTask.Clear, new UnicornLogin());
                });

                try {
                    Log.Info("Set Article Sync Active = 0");
                    Log.Info("Set Order Sync Active = 0");
                    DatabaseConnector.DoWith(unicorn => {
                        var _settings = SettingsConnector.LoadSettings(unicorn);
                        if (_settings != null) {
                            _settings.ArticleSyncActive = 0;
                            _settings.OrderSyncActive = 0;
                            SettingsConnector.SaveSettings(unicorn, "Core service", _settings);
                        }
                    }, new UnicornLogin());
                } catch (KeyNotFoundException) {
                    Log.Error("No registry data found");
                } catch (DatabaseException dex) {
                    Log.Error(dex);
                }

                try {
                    Log.Info("Abort sleeping/blocking threads");

                    try {
                        new Thread(() => {
                            if (Executors != null) {
                                foreach (var taskExecutor in Executors) {
                                    try {
                                        taskExecutor.Abort();
                                    } catch (ThreadAbortException) {
                                        Thread.ResetAbort();
                                    }
                                }
                            }
                        }).Start();
                    } catch (Exception e) {
                        Log.Warning(e);
                    }
                } catch (ThreadAbortException) {
                    
                    ExceptionUtils.DoCatched(() => {
                        DatabaseConnector.DoWith(UTask.Clear, new UnicornLogin());
                    });
                    Thread.ResetAbort();
                    Log.Info("Stopped core service");
                    return;
                } catch (Exception e) {
                    Log.Warning(e);
                }
            } catch (Exception e) {
                Log.Warning(e);
            }

            ExceptionUtils.DoCatched(() => {
                DatabaseConnector.DoWith(UTask.Clear, new UnicornLogin());
            });

            Log.Info("Stopped core service");

            stopped = true;

            if (awaitingRestart) {
                try {
                    Log.Info("Restart core service ({0})...", UnicornInstance.InstanceName);

                    if (!File.Exists(ServiceUtils.RestartServicesPath)) {
                        ExceptionUtils.DoCatched(ServiceUtils.CreateRestartServicesBatch);
                    }

                    var p = new Process();
                    var info = new ProcessStartInfo {
                        CreateNoWindow = false,
                        FileName = ServiceUtils.RestartServicesPath,
                        LoadUserProfile = false,
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden, Verb = "runas"
                    };

                    p.StartInfo = info;
                    p.Start();
                } catch (Exception) {
                }
            }
        }

        public static void ModifyWorkerCount() {
            try {
                if (SyncExecutors != null && SyncExecutors.Count > 0) {
                    if (lastModifyWorkerCountLoad < DateTime.Now.AddSeconds(-5)) {
                        try {
                            DatabaseConnector.DoWithUnicorn(unicorn => {
                                var applicationSettings = SettingsConnector.LoadSettings(unicorn);
                                if (applicationSettings != null) {
                                    threadCount = Convert.ToInt32(applicationSettings.ThreadCount);
                                    throttleAction = applicationSettings.ThrottleAction;
                                    coreAllowedToRun = applicationSettings.CoreAllowedToRun;
                                }
                            });
                        } catch {
                        }
                        lastModifyWorkerCountLoad = DateTime.Now;
                    }
                    
                }

                // Kind of thread max
                var ti = Convert.ToInt32(Convert.ToDouble(threadCount) / Convert.ToDouble(SyncExecutors.Count));
                if (ti < 1) {
                    ti = 1;
                }

                SyncExecutors.ForEach(s => {
                    try {
                        s.KillHangingThreads();
                    } catch (Exception ex) {
                        Log.Warning(ex);
                    }

                    try {
                        s.ModifyWorkerCount(ti, throttleAction);
                    } catch (Exception ex) {
                        Log.Warning(ex);
                    }
                });
            } catch (Exception e) {
                Log.Warning(e);
            }
        }

        private static string GetLicenceMail() {
            string mail = string.Empty;
            try {
                DatabaseConnector.DoWith(unicorn => {
                    DatabaseConnector.DoWith(licence => {
                        try {
                            var applicationSettings = licence.Select<ULicence>().ExecuteFirst();
                            if (applicationSettings != null) {
                                mail = Crypter.Decrypt(applicationSettings.EMail);
                            }
                        } catch (Exception) {
                            mail = string.Empty;
                        }
                    }, new LicenceLogin());
                }, new UnicornLogin());

            } catch (ThreadAbortException) {
                Thread.ResetAbort();
            } catch (DatabaseException) {
                mail = string.Empty;
            } catch (Exception) {
                mail = string.Empty;
            }

            return mail;
        }
    }
}
