using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Newtonsoft.Json;
using Draderel.Addon.Benachrichtigungen;
using Draderel.Addon.Katalogdaten;
using Draderel.Addon.Katalogdaten.unicornEAN;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Database.Unicorn.Procedures;
using Draderel.Common.Database.Views;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Scheduler.Executor;
using Draderel.Scheduler.Tasks;
using Draderel.Utils;
using Draderel.Wawi.JTL;

namespace Draderel.Core.Service
{
	public partial class CoreService : ServiceExpander
	{
		private static DateTime lastSetArtikelModForOtherType = DateTime.Now.AddHours(-6);

		/// <summary>
		/// volatile covers only the reference to the dictionary, not reads or writes of its
		/// contents.
		/// </summary>
		private static volatile Dictionary<UShop, Dictionary<Features, bool>> supportedFeatures = new Dictionary<UShop, Dictionary<Features, bool>>();
		private static readonly List<TaskExecutor> Executors = new List<TaskExecutor>();
		private static readonly List<TaskExecutor> SyncExecutors = new List<TaskExecutor>();
		public static object alreadyRunningLocker = new object();
		public static Dictionary<long, DateTime> alreadyRunningForEachShops = new Dictionary<long, DateTime>();
		public static DateTime? alreadyRunningLastClear = null;

		private static int threadCount = 12;

		private static ThrottleType throttleAction = ThrottleType.None;

		private static bool coreAllowedToRun = true;

		private static object locker = new object();
		private static object lockerWawiVersion = new object();

		private void GenerateThreadExit()
		{
			try
			{
				threadExit = new Thread(() =>
				{
					Log.Info("Started shutdown countdown");
					// stopped is cleared at the start so that an earlier stop does not end this
					// countdown at once.
					stopped = false;
					var restartTime = DateTime.Now.AddSeconds(10);
					while (!stopped)
					{
						Thread.Sleep(100);
						// The loop polls every 100 ms. The restart is launched only once 10
						// seconds have passed and a restart was requested.
						if (DateTime.Now < restartTime || !awaitingRestart) continue;
						Log.Info("Restart core service ({0})...", UnicornInstance.InstanceName);
						// The batch file is created on first use if it does not exist yet.
						if (!File.Exists(ServiceUtils.RestartServicesPath))
							ServiceUtils.CreateRestartServicesBatch();
						new Process
						{
							StartInfo = new ProcessStartInfo
							{
								CreateNoWindow = false,
								FileName = ServiceUtils.RestartServicesPath,
								LoadUserProfile = false,
								UseShellExecute = false,
								WindowStyle = ProcessWindowStyle.Hidden,
								Verb = "runas"
							}
						}.Start();
						break;
					}
				});
			}
			catch (Exception e)
			{
				Log.Warning("Could not generate shutdown thread");
				Log.Warning(e);
			}
		}

		private void GenerateThreadWatchdog()
		{
			try
			{
				threadWatchdog = new Thread(() =>
				{
					Log.Info("Started watchdog");
					AddTimer(coreParameter.WatchdogIntervall, () =>
					{
						if (awaitingStop)
							threadWatchdog.Abort();
						try
						{
							var serviceName = UnicornInstance.InstanceName;
							Log.Info("Watchdog is monitoring update service: {0}", serviceName);
							// The update service is not touched while an update flag is set, so
							// the watchdog cannot interfere with a running update.
							if (!RegistryFlags.UpdateInProgress)
							{
								try
								{
									if (!UpdateServiceProxy.IsInstalled())
									{
										Log.Warning("Update service is not installed!");
										// Installation is tried only with administrator rights.
										// Without them, only the warning is logged.
										if (AdminUtils.IsAdministrator())
										{
											Log.Info("Try install update service now");
											UpdateServiceProxy.Install();
										}
									}
								}
								catch (Exception e)
								{
									Log.Warning(e);
								}
								DatabaseConnector.DoWith(unicorn =>
								{
									var appSettings = unicorn.LoadSettings();
									// Remote or pending updates also pause the watchdog.
									if (!appSettings.StartRemoteUpdate && !appSettings.UpdateAvailable)
									{
										try
										{

											switch (UpdateServiceProxy.GetStatus(serviceName))
											{
												case ServiceState.NotFound:
													Log.Warning("Update service not found");
													if (AdminUtils.IsAdministrator())
													{
														Log.Info("Try install update service now");
														ExceptionUtils.DoCatched(UpdateServiceProxy.Install);
														
													}
													break;
												// Only stopped, paused or pending states trigger a
												// start. A running service and any other state are
												// left alone.
												case ServiceState.Stopped:
												case ServiceState.Paused:
												case ServiceState.PausePending:
												case ServiceState.StopPending:
													Log.Info("Update service was not running, start update service now");
													UpdateServiceProxy.Start(serviceName);
													
													break;
											}
										}
										catch (Exception e)
										{
											Log.Warning(e);
										}
									}
									else
									{
										Log.Info("Watchdog is pausing, because an update is in progress");
									}
								}, new UnicornLogin());
							}
							else
							{
								Log.Info("Update in progress");
							}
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
				Log.Warning("Could not generate watchdog thread");
				Log.Warning(e);
			}
		}

		private void GenerateThreadClearUTask()
		{
			try
			{
				threadClearUTask = new Thread(() =>
				{
					Log.Info("Started clear old uTask");
					AddTimer(coreParameter.ClearOldEntriesIntervall, () =>
					{
						if (awaitingStop)
							threadClearUTask.Abort();
						try
						{
							DatabaseConnector.DoWith(unicorn =>
							{
								UTask.Clear(unicorn);
							}, new UnicornLogin());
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
				Log.Warning("Could not generate clear old uTask thread");
				Log.Warning(e);
			}
		}

		private void GenerateThreadMonitorActivity()
		{
			try
			{
				threadMonitorActivity = new Thread(() =>
				{
					Log.Info("Started monitoring");
					AddTimer(coreParameter.MonitorIntervall, () =>
					{
						if (awaitingStop)
							threadMonitorActivity.Abort();
						try
						{

							DatabaseConnector.DoWith(unicorn =>
							{

								try
								{
									foreach (var shop in unicorn.Select<UShop>().Execute())
									{
										// Checked once per shop, so a pending stop ends the pass
										// early.
										if (awaitingStop)
										{
											Log.Verbose("Core service awaiting stop, aborted monitoring");
											break;
										}
										if (unicorn.LoadSettings(shop, false).ShopAktiv)
										{
											try
											{
												// A failure for one shop is ignored so that the
												// other shops are still monitored.
												Unicorn.MonitorActvity(unicorn, shop.Id);
											}
											catch
											{ }
										}
									}
								}
								catch (Exception e)
								{
									Log.Warning(e);
								}
							}, new UnicornLogin());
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
				Log.Warning("Could not generate monitor thread");
				Log.Warning(e);
			}
		}

		private void RestartAutomatically()
		{
			// Returning early when a stop is pending makes repeated calls do nothing.
			if (awaitingStop)
				return;
			if (!coreParameter.NoShutdown)
			{
				try
				{
					Log.Info("Automatically restart core service in max. 60 seconds");
					awaitingStop = true;
					// awaitingRestart has to be set before OnStop. Without it, the exit thread
					// counts down but never launches the restart batch.
					awaitingRestart = true;
					OnStop();
				}
				catch
				{ //ignored
				}
			}
			else
			{
				Log.Warning("Tried to automatically restart core, but wasn't allowed to shutdown.");
			}
		}

		private void cb()
		{
			if (awaitingStop)
				return;
			try
			{
				try
				{
					ModifyWorkerCount();
				}
				catch (ThreadAbortException)
				{
					Thread.ResetAbort();
				}
			}
			catch (Exception e)
			{
				Log.Error("Error on adding task to TaskExecutor");
				Log.Error(e);
			}
			// The service shuts down only when it is not allowed to run and NoShutdown is off.
			if (!coreAllowedToRun && !coreParameter.NoShutdown)
			{
				ApplicationSettings appSettingsTemp = null;
				ExceptionUtils.DoCatched(() =>
				{
					DatabaseConnector.DoWith(unicorn =>
					{
						appSettingsTemp = unicorn.LoadSettings();
					}, new UnicornLogin());
				});

				if (appSettingsTemp != null)
				{
					// The one-day window is measured from the previous shutdown, so a chain of
					// shutdowns can stretch over more than a day.
					if (appSettingsTemp.LastCoreShutdown >= DateTime.Now.AddDays(-1))
					{
						if (appSettingsTemp.CoreShutdownCounter >= 3)
						{
							// This message is shown only on the fourth shutdown in a row where
							// each came within a day of the previous one. The counter runs 1, 2,
							// 3, then resets to 0 here.
							var s = @"Der Core-Dienst wurde sicherheitshalber beendet,
da die Ressourcenauslastung des Systems
das definierte Limit überschritten haben.

Wenn dies wiederholt auftritt,
setzen Sie die Limits in den unicorn 2 Einstellungen hoch,
bzw. erhöhen Sie die Ressourcen (CPU, Arbeitsspeicher) Ihres PC / Servers.

Bitte aktivieren Sie ebenfalls die automatische Dienste-Neustartung in den unicorn 2 Einstellungen.";

							// ReSharper disable CompareOfFloatsByEqualityOperator
							if (ProcessUtilsSettings.CpuOnCoreShutdown > 0 || ProcessUtilsSettings.RamOnCoreShutdown > 0)
								// ReSharper restore CompareOfFloatsByEqualityOperator
							{
								s += Environment.NewLine;
								// ReSharper disable CompareOfFloatsByEqualityOperator
								if (ProcessUtilsSettings.CpuOnCoreShutdown > 0)
									// ReSharper restore CompareOfFloatsByEqualityOperator
								{
									// These lines are added only when a recorded value is above
									// zero. "F1" gives one decimal, so 93.456 prints as 93.5.
									s += string.Format("{0}CPU: {1}%", Environment.NewLine, ProcessUtilsSettings.CpuOnCoreShutdown.ToString("F1"));
								}
								// ReSharper disable CompareOfFloatsByEqualityOperator
								if (ProcessUtilsSettings.RamOnCoreShutdown > 0)
									// ReSharper restore CompareOfFloatsByEqualityOperator
								{
									s += string.Format("{0}RAM: {1}%", Environment.NewLine, ProcessUtilsSettings.RamOnCoreShutdown.ToString("F1"));
								}
							}
							ApplicationSettings.SetGuiNotification(s);

							appSettingsTemp.CoreShutdownCounter = 0;
							try
							{
								// Each limit is eased one step at a time and only while it stays
								// inside its bound. For example, with a minimum of 30, a value of
								// 35 becomes 30 and a value of 34 is left as it is.
								if (appSettingsTemp.MaxCpuUsagePercentAllowed > ProcessUtilsSettings.MaxCpuUsagePercentAllowedMinPossible + 4)
									appSettingsTemp.MaxCpuUsagePercentAllowed -= 5;
								if (appSettingsTemp.MaxCpuUsagePercentAllowedDecreaseThreads > ProcessUtilsSettings.MaxCpuUsagePercentAllowedDecreaseThreadsMinPossible + 4)
									appSettingsTemp.MaxCpuUsagePercentAllowedDecreaseThreads -= 5;
								// Request limits rise by 1 per notification and stop at 20.
								if (appSettingsTemp.IncreaseThreadCountRequestLimit < 20)
									appSettingsTemp.IncreaseThreadCountRequestLimit += 1;
								if (appSettingsTemp.MinRamUsagePercentShould > ProcessUtilsSettings.MinRamUsagePercentShouldMinPossible + 4)
								{
									appSettingsTemp.MinRamUsagePercentShould -= 5;
									// The maximum is lowered together with the minimum, so the gap
									// between the two stays the same.
									appSettingsTemp.MaxRamUsagePercentAllowed -= 5;
								}
								// The absolute RAM shutdown limit drops in steps of 50. The
								// percentage limit rises by 1 up to its maximum.
								if (appSettingsTemp.ShutdownRamUsageAbsolut > ProcessUtilsSettings.ShutdownRamUsageAbsolutMinPossible + 50)
									appSettingsTemp.ShutdownRamUsageAbsolut -= 50;
								if (appSettingsTemp.ShutdownRamUsagePercent < ProcessUtilsSettings.ShutdownRamUsagePercentMaxPossible)
									appSettingsTemp.ShutdownRamUsagePercent += 1;

								if (appSettingsTemp.IncreaseUploadThreadCountRequestLimit < 20)
									appSettingsTemp.IncreaseUploadThreadCountRequestLimit += 1;
							}
							catch (Exception e)
							{
								Log.Warning(e);
							}
						}
						else
						{
							appSettingsTemp.CoreShutdownCounter++;
						}
					}
					else
					{
						// A shutdown more than a day after the previous one starts a new chain at
						// 1.
						appSettingsTemp.CoreShutdownCounter = 1;
					}

					// Failures here are ignored, so the shutdown below still runs even if the
					// settings cannot be saved.
					ExceptionUtils.DoCatched(() =>
					{
						appSettingsTemp.LastCoreShutdown = DateTime.Now;
					});
					ExceptionUtils.DoCatched(() =>
					{
						DatabaseConnector.DoWith(unicorn =>
						{
							unicorn.SaveSettings("CoreService", appSettingsTemp);
						}, new UnicornLogin());
					});

				}
				try
				{
					try
					{
						var logPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
						try
						{
							DatabaseConnector.DoWith(unicorn =>
							{
								var appSettings = unicorn.LoadSettings();
								if (appSettings != null)
								{
									logPath = appSettings.LogPath;
								}
							}, new UnicornLogin());
						}
						catch { }
					}
					catch (Exception)
					{
					}

					Log.Warning("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
					Log.Warning("!!!           CORE SHUTDOWN           !!!");
					Log.Warning("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
					awaitingStop = true;
					OnStop();
				}
				catch
				{ }
			}
		}

		private void CheckRootKategorie()
		{
			ForEachShop("Settings", (unicorn, shop, shopSettings) =>
			{
				if (LicenceActive)
				{
					// This check runs only for shops that sync articles and have a root category
					// set.
					if (shopSettings.SyncArtikel && shopSettings.RootKategorie > 0)
					{
						try
						{
							DatabaseConnector.DoWith(wawi =>
							{
								// A root category that no longer exists in the merchandise system
								// is reset to 0, so it is not used again.
								if (!JtlConnector.CategoryExists(wawi, shop, new UKategorie { WawiKatId = shopSettings.RootKategorie }))
								{
									shopSettings.RootKategorie = 0;
									unicorn.SaveSettings("CoreService", shop, shopSettings);
								}
							}, shopSettings.JtlAccess);

						}
						catch (Exception e)
						{
							Log.Warning(e);
						}
					}
				}
			});
		}

		private void RequestSearchNewArtikel()
		{
			if (LicenceActive)
			{
				try
				{
					DatabaseConnector.DoWith(unicorn =>
					{
						foreach (var shop in unicorn.Select<UShop>().Execute())
						{
							try
							{
								var shopSettings = unicorn.LoadSettings(shop, false);
								if (shopSettings.SyncArtikel)
								{
									// Shops outside their configured time spans are skipped for
									// this pass. They are checked again on the next run.
									if (!TimeUtils.IsInRange(shopSettings.LazyTimeSpans))
									{
										Log.Verbose("SearchNewArticle was suppressed for shop {0}, because of runtime settings", shop.Name);
										continue;
									}
									// A new-article search is requested at most once every 7 days
									// per shop. The timestamp is saved together with the flag.
									if (shopSettings.LastSearchNewArtikel <= DateTime.Now.AddDays(-7))
									{
										shopSettings.SearchNewArtikel = true;
										shopSettings.LastSearchNewArtikel = DateTime.Now;

										unicorn.SaveSettings("Core", shop, shopSettings, false);
									}
								}
							}
							catch { }
						}
					}, new UnicornLogin());
				}
				catch (Exception e)
				{
					Log.Error(e);
				}
			}
		}

		private void SendNotifications()
		{
			if (LicenceActive)
			{
				try
				{
					DatabaseConnector.DoWith(unicorn =>
					{
						foreach (var shop in unicorn.Select<UShop>().Execute())
						{
							try
							{
								// A failure for one shop is logged, and the remaining shops are
								// still processed.
								Benachrichtigung.sendNotifications(shop);
							}
							catch (Exception e)
							{
								Log.Warning(e);
							}
						}
					}, new UnicornLogin());
				}
				catch (KeyNotFoundException)
				{
					Log.Error("No registry data found");
				}
				catch (Exception e)
				{
					Log.Error("Error on adding task to TaskExecutor");
					Log.Error(e);
				}
			}
		}

#if OTHER_TASK_GENERATION // UploadEanPortal/SendMostErrorsStatistic: EanPortalUploader and VMostErrors exist nowhere; nothing calls them
		private void UploadEanPortal()
		{
			if (LicenceActive)
			{
				try
				{
					DatabaseConnector.DoWith(unicorn =>
					{
						foreach (var shop in unicorn.Select<UShop>().Execute())
						{
							try
							{
								// A failure for one shop is logged, and the remaining shops are
								// still processed.
								var eanPortalUploader = new EanPortalUploader(shop);
								eanPortalUploader.Handle();
							}
							catch (Exception e)
							{
								Log.Warning(e);
							}
						}
					}, new UnicornLogin());
				}
				catch (KeyNotFoundException)
				{
					Log.Error("No registry data found");
				}
				catch (Exception e)
				{
					Log.Error("Error on adding task to TaskExecutor");
					Log.Error(e);
				}
			}
		}

		private void SendMostErrorsStatistic()
		{
			if (LicenceActive)
			{
				try
				{
					DatabaseConnector.DoWith(unicorn =>
					{
						foreach (VMostErrors error in unicorn.Select<VMostErrors>().Execute())
						{
							try
							{
								// Only errors with at least 5 records are sent. Errors whose shop
								// no longer exists are skipped.
								if (error.Records >= 5)
								{
									var shop = unicorn.Select<UShop>().Where(UShop.Columns.ID, error.ShopId).ExecuteFirst();
									if (shop != null)
									{
										Statistic.SendError(shop.Marketplace.ToString(), error.Message);
									}
								}
							}
							catch (Exception e)
							{
								Log.Warning(e);
							}
						}
					}, new UnicornLogin());
				}
				catch (KeyNotFoundException)
				{
					Log.Error("No registry data found");
				}
				catch (Exception e)
				{
					Log.Error("Error on adding task to TaskExecutor");
					Log.Error(e);
				}
			}
		}

#endif
		private void RescheduleOldArtikel()
		{
			if (LicenceActive)
			{
				try
				{
					DatabaseConnector.DoWith(unicorn =>
					{
						try
						{
							// Both calls share one try block, so a failure on articles also skips
							// the variants.
							UArtikel.ReScheduleOld(unicorn);
							UVariant.ReScheduleOld(unicorn);
							Log.Info("Successfully rescheduled old items");
						}
						catch (Exception e)
						{
							Log.Error("Error rescheduling");
							Log.Error(e);
						}
					}, new UnicornLogin());
				}
				catch (KeyNotFoundException)
				{
					Log.Error("No registry data found");
				}
				catch (Exception e)
				{
					Log.Error("Error on adding task to TaskExecutor");
					Log.Error(e);
				}
			}
		}

		private void InactiveSchedule()
		{
			if (LicenceActive)
			{
				ForEachShop("InactiveSchedule", (unicorn, shop, shopSettings) =>
				{
					if (shopSettings.SyncArtikel)
					{
						try
						{
							// Separate try blocks let the variants be rescheduled even if the
							// articles fail.
							UArtikel.ReScheduleFalseInactive(unicorn, shop, ActionValue.SetArtikel, "CoreService.InactiveSchedule");
						}
						catch (Exception e)
						{
							Log.Warning(e);
						}
						try
						{
							UVariant.ReScheduleFalseInactive(unicorn, shop, ActionValue.SetArtikel, "CoreService.InactiveSchedule");
						}
						catch (Exception e)
						{
                            Log.Warning(e);
						}
					}
				});
			}
		}
	}
}
