/*
 * Runs an updater that first restarts itself in a temp environment, loads application settings
 * from the database and asks an updateSystem.Net updateController for new packages. When an update
 * is found and not on the skip list, it waits a random load-control delay, downloads the packages
 * and hands them to ExecuteUpdate on a separate thread. ExecuteUpdate checks the installed
 * version, the suppression date and each shop's wawi version range, zips the environment as a
 * rollup point, stops services, kills processes, applies the update and restarts services. Every
 * finished path ends in Exit, which clears the update flags, starts services and terminates the
 * process. Meanwhile SearchUpdates keeps the main thread alive by sleeping until a shared end time
 * passes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using ICSharpCode.SharpZipLib.Zip;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Licence;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Licence;
using Draderel.Utils;
using Draderel.Wawi.JTL.Table;
using updateSystemDotNet;
using updateSystemDotNet.appEventArgs;
using updateSystemDotNet.appExceptions;
using updateSystemDotNet.Core.Types;
using ProgressChangedEventArgs = System.ComponentModel.ProgressChangedEventArgs;
using Timer = System.Timers.Timer;

namespace Draderel.Updater
{
	public static class Program
	{
		/// <summary>
		/// Copied from the loaded settings in Main. When true, updateFound adds a random 0–4 minute
		/// delay before downloading; when false, the download starts almost at once.
		/// </summary>
		private static bool InitialUpdateDone = false;

		/// <summary>
		/// Loaded once in Main and reused by the event handlers. It stays null if loading failed,
		/// and the handlers that touch it catch the resulting exceptions.
		/// </summary>
		private static ApplicationSettings applicationSettings;
		/// <summary>
		/// Overwritten in ExecuteUpdate with the newest package version accepted by
		/// VersionComparer, then passed to Update.
		/// </summary>
		private static Version UpdateVersion = VersionUtils.Standardversion;

		/// <summary>
		/// Runs in two launches. Outside the temp environment it only starts a copy of Updater.exe
		/// there and exits. Inside it, it loads settings and then blocks in SearchUpdates.
		/// </summary>
		static void Main(string[] args)
		{
			if (!UnicornEnvironment.IsTempEnvironment)
			{
				Log.Info(@"Start updater in temp environment ...");
				// Environment.Exit ends the process right away, so nothing after this call runs in
				// the first launch.
				UnicornEnvironment.RunLocalTemp(true, "Updater.exe");
				Environment.Exit(0);
				return;
			}

			// Registered before any database or update work, so a crash on any thread after this
			// point is reported through Raygun.
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

			Log.Info(@"  ");
			Log.Info(@"  ============================");
			Log.Info(@"   STARTING UNICORN 2 UPDATER ");
			Log.Info(@"  ============================");
			Log.Info(@"  ");
			Log.Info(@"  by telmevik software");
			Log.Info(@"  Copyright 2012 - {0}", DateTime.Now.Year);
			Log.Info(@"  ");
			try
			{
				// A failure here only logs a warning. applicationSettings then stays null and
				// SearchUpdates falls back to its default release channels and an empty skip list.
				DatabaseConnector.DoWith(unicorn =>
				{
					applicationSettings = SettingsConnector.LoadSettings(unicorn);
					ProxyUtils.DefaultProxy = applicationSettings.Proxy;
					InitialUpdateDone = applicationSettings.InitialUpdateDone;
				}, new UnicornLogin());
				if (ProxyUtils.Host != null)
					Log.Info("Using proxy {0}:{1}", ProxyUtils.Host, ProxyUtils.Port);
			}
			catch (Exception ex)
			{
				Log.Warning(ex);
			}

			try
			{
				// Any exception from the settings check is swallowed so the update search still
				// runs.
				MissingSettingsUtils.Check();
			}
			catch (Exception ex)
			{
			}

			// Blocks until the end time in SearchUpdates passes, or until one of its handlers
			// calls Exit.
			SearchUpdates();
		}

		/// <summary>
		/// Attaches licence details (email, company, owner, customer number, licence) to the Raygun
		/// client when the licence has an email, then sends the exception. A failure in the licence
		/// lookup is ignored, so the report is still sent without user info.
		/// </summary>
		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			try
			{
				DatabaseConnector.DoWith(licence =>
				{
					if (Lic.GetEMail(licence).HasContent())
					{
						Raygun.Client.UserInfo = new Mindscape.Raygun4Net.Messages.RaygunIdentifierMessage(
							Lic.GetEMail(licence));
						Raygun.Client.UserInfo.IsAnonymous = false;
						Raygun.Client.UserInfo.FullName = string.Format("{0} ({1}), KdNr: {2}",
							Lic.GetFirma(licence), Lic.GetInhaber(licence), Lic.GetKdNr(licence));
						Raygun.Client.UserInfo.Identifier = Lic.GetLicence(licence);
						Raygun.Client.UserInfo.Email = Lic.GetEMail(licence);
					}
				}, new LicenceLogin());
			}
			catch
			{
			}

			ExceptionUtils.DoCatched(() => { Raygun.Client.Send(e.ExceptionObject as Exception); }, false,
				Log.LogLevel.Debug);
		}

		/// <summary>
		/// Configures the updateController, wires its events and starts an asynchronous update
		/// check. The main thread then polls every second until end passes. end starts 10 minutes
		/// ahead; the "no update" and download-error handlers set it to now, and updateFound sets
		/// it to DateTime.MaxValue, so only Exit ends the process once an update is in progress.
		/// </summary>
		private static void SearchUpdates()
		{
			Log.Method();

			DateTime end = DateTime.Now.AddMinutes(10);
			// Set before anything else happens. Every exit path clears it again through
			// RemoveUpdateFlags.
			RegistryFlags.UpdateInProgress = true;

			DirectoryUtils.CreateIfNotExists(UnicornEnvironment.EnvironmentPath, true);

			string updateServer1 = "http://update1.example/";
			string updateServer2 = "http://update2.example/";
			string updateServer3 = "http://update3.example/";

			string updateServer = updateServer1;
			int updateServerNumber = 1;

			Random rnd = new Random();
			// Random.Next(1, 3) returns 1 or 2. The chosen number is logged and also written into
			// the changelog.
			switch (rnd.Next(1, 3))
			{
				case 1:
					updateServer = updateServer1;
					updateServerNumber = 1;
					break;
				case 2:
					updateServer = updateServer2;
					updateServerNumber = 2;
					break;
				case 3:
					updateServer = updateServer3;
					updateServerNumber = 3;
					break;
			}

			// Defaults used when no settings could be loaded: final and beta releases are
			// accepted, alpha releases are not.
			bool checkForFinal = true;
			bool checkForBeta = true;
			bool checkForAlpha = false;

			List<Version> updatesToSkip = new List<Version>();

			if (applicationSettings != null)
			{
				try
				{
					checkForFinal = applicationSettings.UpdateChannelMajor;
					checkForBeta = applicationSettings.UpdateChannelMinor;
					checkForAlpha = applicationSettings.UpdateChannelNightlyBuild;
					// A null skip list from the settings becomes an empty list, so the foreach in
					// updateFound never sees null.
					updatesToSkip = applicationSettings.UpdatesToSkip ?? new List<Version>();
				}
				catch (Exception ex)
				{
					Log.Warning(ex);
				}
			}

			updateController controller = new updateController
			{
				updateUrl = updateServer,
				projectId = "PROJECT_ID_PLACEHOLDER",
				publicKey =
					"<RSAKeyValue><Modulus>PUBLIC_KEY_MODULUS_PLACEHOLDER</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
				releaseFilter =
				{
					checkForFinal = checkForFinal,
					checkForBeta = checkForBeta,
					checkForAlpha = checkForAlpha
				},
				autoCloseHostApplication = false,
				autoCloseUpdateInstaller = true,
				showDialogsInTaskbar = false,
				enableLogging = true,
				disableCancel = true,
				applicationLocation = UnicornEnvironment.EnvironmentPath
			};
			// Tells the controller which version is installed, so the packages it reports are
			// relative to this version.
			controller.releaseInfo.Version = VersionManager.Version.ToString();

			Log.Info(@"Current installed Version: {0}", VersionManager.Version);

			// One flag per 10% step, so each threshold is logged only once even though the
			// progress event fires many times.
			bool step10printed = false;
			bool step20printed = false;
			bool step30printed = false;
			bool step40printed = false;
			bool step50printed = false;
			bool step60printed = false;
			bool step70printed = false;
			bool step80printed = false;
			bool step90printed = false;
			bool step100printed = false;

			object locker = new object();

			
			
			controller.downloadUpdatesProgressChanged += (o, eventArgs) =>
			{
				// Progress events can arrive on other threads. The lock keeps the check-then-set
				// of each flag atomic, so no percentage is logged twice.
				lock (locker)
				{
					// The checks are not exclusive, so one event can log several steps. For
					// example, a first event at 35% logs 10%, 20% and 30% together.
					if (eventArgs.ProgressPercentage >= 10 && step10printed == false)
					{
						Log.Info(@"10%");
						step10printed = true;
					}

					if (eventArgs.ProgressPercentage >= 20 && step20printed == false)
					{
						Log.Info(@"20%");
						step20printed = true;
					}

					if (eventArgs.ProgressPercentage >= 30 && step30printed == false)
					{
						Log.Info(@"30%");
						step30printed = true;
					}

					if (eventArgs.ProgressPercentage >= 40 && step40printed == false)
					{
						Log.Info(@"40%");
						step40printed = true;
					}

					if (eventArgs.ProgressPercentage >= 50 && step50printed == false)
					{
						Log.Info(@"50%");
						step50printed = true;
					}

					if (eventArgs.ProgressPercentage >= 60 && step60printed == false)
					{
						Log.Info(@"60%");
						step60printed = true;
					}

					if (eventArgs.ProgressPercentage >= 70 && step70printed == false)
					{
						Log.Info(@"70%");
						step70printed = true;
					}

					if (eventArgs.ProgressPercentage >= 80 && step80printed == false)
					{
						Log.Info(@"80%");
						step80printed = true;
					}

					if (eventArgs.ProgressPercentage >= 90 && step90printed == false)
					{
						Log.Info(@"90%");
						step90printed = true;
					}

					if (eventArgs.ProgressPercentage >= 100 && step100printed == false)
					{
						Log.Info(@"100%");
						step100printed = true;
					}
				}
			};

			// On error, clears the flags, deletes the updateSystem.Net log folder in TEMP and
			// exits. On success, ExecuteUpdate runs on a new named thread inside its own database
			// scope, leaving the controller's event thread free.
			controller.downloadUpdatesCompleted += (o, eventArgs) =>
			{
				if (eventArgs.Error != null)
				{
					Log.Error(@"Error on download update {0}", eventArgs.Error);
					RemoveUpdateFlags();
					try
					{
						DirectoryUtils.CreateIfNotExists(Environment.GetEnvironmentVariable("TEMP"), true);
						string updateLogs = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "updateSystem.Net.Logs");
						if (Directory.Exists(updateLogs))
						{
							// Each file is deleted before the folder itself, and any failure only
							// logs a warning.
							foreach (var file in Directory.GetFiles(updateLogs))
							{
								string filename = Path.GetFileName(file);
								File.Delete(Path.Combine(updateLogs, filename));
							}

							Directory.Delete(updateLogs, true);
						}
					}
					catch (Exception ex)
					{
						Log.Warning(ex);
					}

					try
					{
						// Ends the main thread's wait loop, although Exit below ends the process
						// anyway.
						end = DateTime.Now;

					}
					catch (Exception ex)
					{
						Log.Warning(ex);
					}

					Exit();
				}
				else
				{
					Log.Info(@"Download update complete");

					Thread t =
						new Thread(() => DatabaseConnector.DoWith(unicorn => ExecuteUpdate(unicorn, controller),
							new UnicornLogin()))
						{Name = "Updater.ExecuteUpdate"};
					t.Start();
				}
			};

			// Records the search time in the settings first; a failure there, including null
			// settings, is ignored. A false result means no update, which triggers the same
			// cleanup and exit as a failed download. An error with a true result is only logged.
			controller.checkForUpdatesCompleted += (sender, args) =>
			{
				try
				{
					applicationSettings.LastUpdateSearch = DateTime.Now;
					DatabaseConnector.DoWithUnicorn(unicorn => { SettingsConnector.SaveSettings(unicorn, "Updater", applicationSettings, true); });
				}
				catch
				{
					
				}
				
				Log.Info(@"Check for updates complete");

				if (args.Error != null)
				{
					Log.Error(@"Error on looking for an update: {0}", args.Error);
				}

				if (args.Result == false)
				{
					Log.Info(@"No update found");
					RemoveUpdateFlags();

					try
					{
						DirectoryUtils.CreateIfNotExists(Environment.GetEnvironmentVariable("TEMP"), true);
						string updateLogs = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "updateSystem.Net.Logs");
						if (Directory.Exists(updateLogs))
						{
							foreach (var file in Directory.GetFiles(updateLogs))
							{
								string filename = Path.GetFileName(file);
								File.Delete(Path.Combine(updateLogs, filename));
							}

							Directory.Delete(updateLogs, true);
						}
					}
					catch (Exception ex)
					{
						Log.Warning(ex);
					}

					try
					{
						end = DateTime.Now;

					}
					catch (Exception ex)
					{
						Log.Warning(ex);
					}

					Exit();
				}

			};

			// Handles a found update. It saves the search time, takes the last entry of
			// newUpdatePackages as the highest version, and exits if that version is on the skip
			// list. Otherwise it appends a changelog and starts a one-shot timer that downloads
			// the packages after the load-control delay.
			controller.updateFound += (sender, args) =>
			{
				// An update is being handled, so the wait loop keeps running until Exit ends the
				// process.
				end = DateTime.MaxValue;
				try
				{
					applicationSettings.LastUpdateSearch = DateTime.Now;
					DatabaseConnector.DoWithUnicorn(unicorn => { SettingsConnector.SaveSettings(unicorn, "Updater", applicationSettings, true); });
				}
				catch
				{
					
				}
				
				Random random = new Random();
				int waitMinutes = 0;
				if (InitialUpdateDone)
					waitMinutes = random.Next(0, 5);
				DateTime downloadTime = DateTime.Now.AddMinutes(waitMinutes);

				Version newHighestUpdateVersion = new Version(args.Result.newUpdatePackages[args.Result.newUpdatePackages.Count - 1].releaseInfo.Version);

				Log.Info(@"Update found, version {0}", newHighestUpdateVersion);
				Log.Info(@"Update found on updateserver: {0}", updateServerNumber.ToString());

				bool skip = false;
				foreach (Version updateToSkip in updatesToSkip)
				{
					// Version.Equals compares every component, so a skip entry of 1.2.0 does not
					// match 1.2.0.0.
					if (updateToSkip.Equals(newHighestUpdateVersion))
						skip = true;
				}

				if (skip)
				{
					Log.Info(@"Update skipped, because of rollup for this version already done!", newHighestUpdateVersion);
					try
					{
						DatabaseConnector.DoWith(unicorn =>
						{
							SetAvailable(unicorn, false);
						}, new UnicornLogin());
					}
					catch
					{
					}
					ExceptionUtils.DoCatched(RemoveUpdateFlags, false, Log.LogLevel.Debug);
					// Exit terminates the process, so the changelog and timer below run only for
					// versions that are not skipped.
					Exit();
				}

				StringBuilder sbChangelog = new StringBuilder();
				// Writes one block per package: version, release type (with the step number for
				// alpha and beta), release, found and download times, size, server number, a
				// service-pack marker, description and German changelog.
				foreach (updatePackage updatePackage in args.Result.newUpdatePackages)
				{
					sbChangelog.AppendLine("-----------------------------------------");
					sbChangelog.AppendLine("unicorn 2 Update");
					sbChangelog.AppendLine(string.Format("Version: {0}", updatePackage.releaseInfo.Version));
					sbChangelog.AppendLine(string.Format("Status: {0} {1}", updatePackage.releaseInfo.Type,
						((updatePackage.releaseInfo.Type == releaseTypes.Alpha ||
						  updatePackage.releaseInfo.Type == releaseTypes.Beta)
							? updatePackage.releaseInfo.Step.ToString()
							: string.Empty)));
					try
					{
						sbChangelog.AppendLine(string.Format("Erschienen am {0} um {1} Uhr",
							Convert.ToDateTime(updatePackage.ReleaseDate).ToString("dd.MM.yyyy"),
							Convert.ToDateTime(updatePackage.ReleaseDate).ToString("HH:mm:ss")));
						sbChangelog.AppendLine(string.Format("Gefunden am {0} um {1} Uhr", DateTime.Now.ToString("dd.MM.yyyy"),
							DateTime.Now.ToString("HH:mm:ss")));
						sbChangelog.AppendLine(string.Format("Download am {0} um {1} Uhr", downloadTime.ToString("dd.MM.yyyy"),
							downloadTime.ToString("HH:mm:ss")));
						// packageSize is in bytes and is divided by 1048576 to give MiB. For
						// example, 5767168 bytes formats as 5.5 with the "##.##" pattern.
						sbChangelog.AppendLine(string.Format("Größe: {0} MB",
							(updatePackage.packageSize/1048576.00).ToString("##.##")));
					}
					catch (Exception pex)
					{
						Log.Warning(pex);
					}

					ExceptionUtils.DoCatched(() => { sbChangelog.AppendLine(string.Format("Updateserver: {0}", updateServerNumber)); }, false,
								Log.LogLevel.Debug);

					sbChangelog.AppendLine();
					if (updatePackage.isServicePack)
					{
						sbChangelog.AppendLine("SERVICEPACK");
						sbChangelog.AppendLine();
					}

					sbChangelog.AppendLine();
					sbChangelog.AppendLine(updatePackage.Description);
					sbChangelog.AppendLine();
					sbChangelog.AppendLine("Changelog:");
					sbChangelog.AppendLine();
					sbChangelog.AppendLine(controller.currentUpdateResult.Changelogs[updatePackage].germanChanges);
					sbChangelog.AppendLine();
				}

				string pathConfigLog = Path.Combine(UnicornEnvironment.EnvironmentPath, "Changelog.txt");
				string logConfigLog = sbChangelog.ToString();
				try
				{
					// Appends rather than overwrites, so Changelog.txt keeps a block for every
					// update found. Encoding.Default is the system ANSI code page.
					File.AppendAllText(pathConfigLog, logConfigLog, Encoding.Default);
				}
				catch (Exception ex)
				{
					Log.Warning(@"Error on writing changelog: {0}", ex.Message);
				}
				Log.Info(@"See changelog at {0}", pathConfigLog);

				Log.Info(@"Wait for download {0} minutes (load control) (= {1})", waitMinutes, downloadTime);
				// System.Timers.Timer needs an interval greater than zero, so a 0-minute wait
				// becomes 1 ms. A 3-minute wait becomes 180000 ms. AutoReset false makes the timer
				// fire once.
				Timer t = new Timer(waitMinutes*60*1000 > 0 ? waitMinutes*60*1000 : 1) {AutoReset = false};
				// Runs on a thread-pool thread. Before downloading it recomputes the highest
				// package version and exits if the running version or the version stored in the
				// database already reaches it. It then starts the download and stops and disposes
				// its own timer.
				t.Elapsed += (s, a) =>
				{
					Timer father = s as Timer;
					try
					{
						DatabaseConnector.DoWith(unicorn =>
						{
							Version highest = new Version("0.0.0.0");
							foreach (updatePackage package in controller.currentUpdateResult.newUpdatePackages)
							{
								try
								{
									if (new Version(package.releaseInfo.Version) > highest)
										highest = new Version(package.releaseInfo.Version);
								}
								catch (Exception ex)
								{
									Log.Warning(ex);
								}
							}

							if (highest > new Version("0.0.0.0") && VersionManager.Version >= highest)
							{
								Log.Info(
									"Update already installed, not needet to install update again, quit updater now.");
								SetAvailable(unicorn, false);
								RemoveUpdateFlags();
								// Exit ends the process, so the download below is never reached on
								// this path.
								Exit();
							}

							ApplicationSettings settings = null;
							try
							{
								settings = SettingsConnector.LoadSettings(unicorn);
								if (settings != null && settings.Version >= highest)
								{
									Log.Info(
										"Update already installed, not needet to install update again, quit updater now.");
									SetAvailable(unicorn, false);
									RemoveUpdateFlags();
									Exit();
								}
							}
							catch (Exception ex)
							{
								Log.Warning(ex);
							}
						}, new UnicornLogin());
					}
					catch (Exception ex)
					{
						Log.Warning(ex);
					}

					Log.Info(@"Download update now");
					// Completion is reported through downloadUpdatesCompleted, which starts
					// ExecuteUpdate or exits.
					controller.downloadUpdates();

					ExceptionUtils.DoCatched(() => father.Stop(), false, Log.LogLevel.Debug);
					ExceptionUtils.DoCatched(() => father.Close(), false, Log.LogLevel.Debug);
					ExceptionUtils.DoCatched(() => father.Dispose(), false, Log.LogLevel.Debug);
				};
				t.Start();
			};

			Log.Info(@"Updatecontroller is looking for an update");
			try
			{
				// The check runs asynchronously and its results arrive through the handlers above,
				// while this thread only waits.
				controller.checkForUpdatesAsync();
				while (DateTime.Now < end)
				{
					Thread.Sleep(1000);
				}
			}
			catch (Exception ex)
			{
				Log.Error(@"Updatecontroller crashes on looking for an update: {0}", ex.Message);
			}
		}

		/// <summary>
		/// Writes the version both to the stored settings and to VersionManager. Each write is
		/// tried on its own and failures are ignored, so one can succeed while the other fails.
		/// </summary>
		public static void SetVersion(Version version)
		{
			try
			{
				DatabaseConnector.DoWith(unicorn =>
				{
					var settings = SettingsConnector.LoadSettings(unicorn);
					settings.Version = version;

					SettingsConnector.SaveSettingsWithoutDelete(unicorn, "Updater", settings, true);
				}, new UnicornLogin());
			}
			catch (Exception ex)
			{
			}

			try
			{
				VersionManager.Version = version;
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Stores the token both in the database settings and in the registry. IsLocal later
		/// compares these two values, so they must be written together to match. Failures of either
		/// write are ignored.
		/// </summary>
		public static void SetToken(string token)
		{
			try
			{
				DatabaseConnector.DoWith(unicorn =>
				{
					var settings = SettingsConnector.LoadSettings(unicorn);
					settings.Token = token;

					SettingsConnector.SaveSettingsWithoutDelete(unicorn, "Updater", settings, true);
				}, new UnicornLogin());
			}
			catch (Exception ex)
			{
			}

			try
			{
				RegistryFlags.Token = token;
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Clears the database flags UpdateAvailable and StartRemoteUpdate, then the registry
		/// flags. It is called on every exit path, sometimes twice in a row, and swallows all
		/// errors, so repeated calls are harmless.
		/// </summary>
		public static void RemoveUpdateFlags()
		{
			try
			{
				DatabaseConnector.DoWith(unicorn =>
				{
					SetAvailable(unicorn, false);
					SetStartRemoteUpdate(unicorn, false);
				}, new UnicornLogin());
			}
			catch (Exception ex)
			{
			}

			try
			{
				RegistryFlags.UpdateInProgress = false;
				RegistryFlags.UpdateInProgressValid = null;
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Environment.Exit ends the whole process from any thread, so code after an Exit call
		/// never runs. StartServices(true) here also tries to start the core service, whatever the
		/// caller's isLocal value was.
		/// </summary>
		private static void Exit()
		{
			RemoveUpdateFlags();
			StartServices(true);

			Environment.Exit(0);
		}

		/// <summary>
		/// Runs on its own thread after a successful download. It exits early if the update is
		/// already installed, then marks it available and checks suppression and wawi versions.
		/// Next it builds a rollup zip, stops services and, 30 seconds later, kills processes and
		/// applies the update. A further 60 seconds after that it copies the logs, restarts
		/// services and exits.
		/// </summary>
		private static void ExecuteUpdate(DatabaseConnector unicorn, updateController controller)
		{
			try
			{
				// Packages whose version string fails to parse are logged and skipped in this max
				// search.
				Version highest = new Version("0.0.0.0");
				foreach (updatePackage package in controller.currentUpdateResult.newUpdatePackages)
				{
					try
					{
						if (new Version(package.releaseInfo.Version) > highest)
							highest = new Version(package.releaseInfo.Version);
					}
					catch (Exception ex)
					{
						Log.Warning(ex);
					}
				}

				if (highest > new Version("0.0.0.0"))
				{
					if (VersionManager.Version >= highest)
					{
						Log.Info(
							"Update already installed, not needet to install update again, quit updater now.");
						SetAvailable(unicorn, false);
						RemoveUpdateFlags();
						Exit();
					}
				}


				// A second check against the version stored in the database, which can differ from
				// VersionManager.Version.
				ApplicationSettings settings = null;
				try
				{
					settings = SettingsConnector.LoadSettings(unicorn);
					if (settings != null)
					{
						if (settings.Version >= highest)
						{
							Log.Info(
								"Update already installed, not needet to install update again, quit updater now.");
							SetAvailable(unicorn, false);
							RemoveUpdateFlags();
							Exit();
						}
					}
				}
				catch (Exception ex)
				{
					Log.Warning(ex);
				}
			}
			catch (Exception ex)
			{
				Log.Warning(ex);
			}

			Log.Info(@"Setting available");
			// Runs even when the checks above threw, because their exceptions are only logged.
			SetAvailable(unicorn, true);
			Log.Info(@"Available set");

			try
			{
				ApplicationSettings settings = SettingsConnector.LoadSettings(unicorn);
				// Decides whether the core service is stopped and started. It is evaluated before
				// the suppression check and reused in the later timers.
				bool isLocal = IsLocal(settings);

				Log.Info(@"Check update suppressing");
				try
				{
					settings = SettingsConnector.LoadSettings(unicorn);
					// Updates are postponed while SuppressUpdateUntil lies in the future; the else
					// branch clears the flags and exits.
					if (settings.SuppressUpdateUntil <= DateTime.Now)
					{
						// Each bound starts from the stored settings and is raised to the highest
						// value found in any package's custom fields. For example, stored min 1.0,
						// package A min 1.1 and package B min 1.3 give a min of 1.3. Unparsable
						// field values are ignored.
						Version neededMinWawiVersion = settings.MinWawiVersion;
						Version neededExceedingWawiVersion = settings.ExceedingWawiVersion;
						Version neededMaxWawiVersion = settings.MaxWawiVersion;
						foreach (updatePackage updatePackage in controller.currentUpdateResult.newUpdatePackages)
						{
							if (updatePackage.customFields.ContainsKey("MinWawiVersion"))
							{
								try
								{
									var updateMinWawiVersion = new Version(updatePackage.customFields["MinWawiVersion"]);
									if (updateMinWawiVersion > neededMinWawiVersion)
										neededMinWawiVersion = updateMinWawiVersion;
								}
								catch
								{
								}
							}
							if (updatePackage.customFields.ContainsKey("ExceedingWawiVersion"))
							{
								try
								{
									var updateExceedingWawiVersion = new Version(updatePackage.customFields["ExceedingWawiVersion"]);
									if (updateExceedingWawiVersion > neededExceedingWawiVersion)
										neededExceedingWawiVersion = updateExceedingWawiVersion;
								}
								catch
								{
								}
							}
							if (updatePackage.customFields.ContainsKey("MaxWawiVersion"))
							{
								try
								{
									var updateMaxWawiVersion = new Version(updatePackage.customFields["MaxWawiVersion"]);
									if (updateMaxWawiVersion > neededMaxWawiVersion)
										neededMaxWawiVersion = updateMaxWawiVersion;
								}
								catch
								{
								}
							}
						}
						Log.Info("MinWawiVersion in update is {0}", neededMinWawiVersion);
						Log.Info("MaxWawiVersion in update is {0}", neededMaxWawiVersion);
						if (neededExceedingWawiVersion != null)
						{
							Log.Info("ExceedingWawiVersion in update is {0}", neededExceedingWawiVersion);
						}

						Log.Info("Check wawi version for all shops");
						bool uptodate = false;

						try
						{
							foreach (var shop in unicorn.Select<UShop>().Execute())
							{
								try
								{
									var shopSettings = SettingsConnector.LoadSettings(unicorn, shop, false);
									try
									{
										var jtlSearchNew = shopSettings.SearchNewArtikel;
										shopSettings.SearchNewArtikel = jtlSearchNew;

										SettingsConnector.SaveSettingsWithoutDelete(unicorn, "Updater", shop,
											shopSettings, false);
									}
									catch
									{
									}

									Version actualWawiVersion = new Version("0.0.0.0");
									DatabaseConnector.DoWith(wawi =>
									{
										TVersion verTable = wawi.Select<TVersion>().ExecuteFirst();
										actualWawiVersion = verTable == null ? new Version("0.0.0.0") : new Version(verTable.Version);
									}, shopSettings.JtlAccess);
									
									// A shop running exactly the exceeding version is exempt from
									// both bounds. With min 1.3 and max 1.8, a shop on 1.2 or 1.9
									// sets the flag, while one on 1.5 passes.
									if (actualWawiVersion != neededExceedingWawiVersion &&
										actualWawiVersion < neededMinWawiVersion)
									{
										uptodate = true;
										Log.Info(
											"{0} Shop {1} does not achieve minimum wawi version of update (shop is: {2}, update needs at least: {3})",
											shop.Marketplace, shop.Name, actualWawiVersion, neededMinWawiVersion);
									}

									if (actualWawiVersion != neededExceedingWawiVersion &&
										actualWawiVersion > neededMaxWawiVersion)
									{
										uptodate = true;
										Log.Info(
											"{0} Shop {1} does not achieve maximum wawi version of update (shop is: {2}, update needs at most: {3})",
											shop.Marketplace, shop.Name, actualWawiVersion, neededMaxWawiVersion);
									}
								}
								catch
								{
								}
							}
						}
						catch
						{
						}

						// Set when at least one shop lies outside the range. The update is then
						// cancelled before any services are stopped.
						if (uptodate)
						{
							Log.Info("Found at least 1 shop that does not achieve the minimum or maximum wawi version of the update");
							Log.Info("Cancel unicorn update now");
							Log.Info(string.Format("Please update all your wawis connected with unicorn to a version between {0} or {1}", neededMinWawiVersion, neededMaxWawiVersion));

							SetAvailable(unicorn, false);
							RemoveUpdateFlags();
							StartServices(isLocal);
							Exit();
						}

						try
						{
							Log.Info(string.Format("Create update-rollup-point: {0}", VersionUtils.Version));
							if (!Directory.Exists(UnicornEnvironment.RollupPath))
							{
								Directory.CreateDirectory(UnicornEnvironment.RollupPath);
							}
							ExceptionUtils.DoCatched(() =>{ DirectoryUtils.GrantFullAccessToEveryone(UnicornEnvironment.RollupPath);}, false, Log.LogLevel.Debug);

							// The rollup zip is named after the currently running version, inside
							// RollupPath.
							string pathZip = Path.Combine(UnicornEnvironment.RollupPath, string.Format("{0}.zip", VersionUtils.Version));

							try
							{
								bool step10 = false;
								bool step20 = false;
								bool step30 = false;
								bool step40 = false;
								bool step50 = false;
								bool step60 = false;
								bool step70 = false;
								bool step80 = false;
								bool step90 = false;
								bool step100 = false;

								ZipOutputStream zip = Zip.Create(pathZip);
								int allFilesCount = 0;
								try
								{
									// The total counts all files, including those excluded below.
									// The percentages are therefore measured against every file in
									// the folder.
									allFilesCount = Directory.EnumerateFiles(UnicornEnvironment.EnvironmentPath, "*.*",
										SearchOption.AllDirectories).Count();
								}
								catch
								{
								}
								int actFilesCount = 0;
								foreach (string file in Directory.EnumerateFiles(UnicornEnvironment.EnvironmentPath,
									"*.*", SearchOption.AllDirectories))
								{
									var fileName = Path.GetFileNameWithoutExtension(file);
									var extension = Path.GetExtension(file);
									// Excludes paths containing dbserver, sql extensions, and
									// paths containing temp or rollup, which keeps the rollup
									// folder out of its own zip.
									if (TextUtils.Contains(fileName, false, "dbserver") == false &&
										TextUtils.Contains(extension, false, "sql") == false &&
										TextUtils.Contains(file, false, "temp") == false &&
										TextUtils.Contains(file, false, "rollup") == false)
									{
										Zip.AddFile(zip, file, UnicornEnvironment.EnvironmentPath);
										actFilesCount++;

										if (step10 == false && allFilesCount > 0 &&
											((double) actFilesCount/(double) allFilesCount*100.0) >= 10)
										{
											Log.Info(@"10%");
											step10 = true;
										}

										if (step20 == false && allFilesCount > 0 &&
											((double) actFilesCount/(double) allFilesCount*100.0) >= 20)
										{
											Log.Info(@"20%");
											step20 = true;
										}

										if (step30 == false && allFilesCount > 0 &&
											((double) actFilesCount/(double) allFilesCount*100.0) >= 30)
										{
											Log.Info(@"30%");
											step30 = true;
										}

										if (step40 == false && allFilesCount > 0 &&
											((double) actFilesCount/(double) allFilesCount*100.0) >= 40)
										{
											Log.Info(@"40%");
											step40 = true;
										}

										if (step50 == false && allFilesCount > 0 &&
											((double) actFilesCount/(double) allFilesCount*100.0) >= 50)
										{
											Log.Info(@"50%");
											step50 = true;
										}

										if (step60 == false && allFilesCount > 0 &&
											((double) actFilesCount/(double) allFilesCount*100.0) >= 60)
										{
											Log.Info(@"60%");
											step60 = true;
										}

										if (step70 == false && allFilesCount > 0 &&
											((double) actFilesCount/(double) allFilesCount*100.0) >= 70)
										{
											Log.Info(@"70%");
											step70 = true;
										}

										if (step80 == false && allFilesCount > 0 &&
											((double) actFilesCount/(double) allFilesCount*100.0) >= 80)
										{
											Log.Info(@"80%");
											step80 = true;
										}

										if (step90 == false && allFilesCount > 0 &&
											((double) actFilesCount/(double) allFilesCount*100.0) >= 90)
										{
											Log.Info(@"90%");
											step90 = true;
										}

										// The 100% step only needs the count within 5 of the total
										// after 90% was reached, since excluded files can keep
										// actFilesCount below allFilesCount.
										if (step100 == false && step90 && actFilesCount >= allFilesCount - 5)
										{
											Log.Info(@"100%");
											step100 = true;
										}
									}
								}
								Zip.Close(zip);
							}
							catch (Exception ex)
							{
								Log.Error(ex);
							}

							string[] rollupPoints = Directory.GetFiles(UnicornEnvironment.RollupPath);
							// Keeps MaxUpdateRollupPoints + 1 files. For example, 8 files with a
							// maximum of 5 remove 8 - 5 - 1 = 2 files, the first two in sorted
							// name order.
							if (rollupPoints != null && ((rollupPoints.LongLength - applicationSettings.MaxUpdateRollupPoints - 1) > 0))
							{
								// Array.Sort orders the full paths by string comparison, not by
								// parsed version.
								Array.Sort(rollupPoints);
								List<string> pointsToRemove = new List<string>();
								for (int i = 0; i < (rollupPoints.LongLength - applicationSettings.MaxUpdateRollupPoints - 1); i++)
								{
									// The lambda runs at once inside DoCatched, so it reads the
									// current i before the loop moves on.
									ExceptionUtils.DoCatched(() =>
									{
										pointsToRemove.Add(rollupPoints[i]);
									}, false, Log.LogLevel.Debug);
								}

								foreach (var pointToRemove in pointsToRemove)
								{
									try
									{
										ExceptionUtils.DoCatched(() =>
										{
											Log.Info(string.Format("Clear old update-rollup-point: {0}", Path.GetFileName(pointToRemove).ToLower().Replace(".zip", "")));
										}, false, Log.LogLevel.Debug);
										File.Delete(pointToRemove);
									}
									catch (Exception ex)
									{
										Log.Warning(ex);
									}
								}
							}
						}
						catch (Exception ex)
						{
							Log.Verbose(ex);
						}

						Log.Info(@"Environment is {0}local", (isLocal ? string.Empty : "not "));

						Log.Info(@"Stopping services");
						// Any exception from a status query in StopServices is not caught there.
						// It reaches the outer catch here, which clears the flags and exits.
						StopServices(isLocal);
						Log.Info(@"Services stopped");
						int waittime = 30;
						DateTime until = DateTime.Now.AddSeconds(waittime);
						Log.Info(@"Wait {0} seconds", waittime);
						// A one-shot 30 second timer gives the services time to stop before
						// processes are killed. This method then returns while the timer carries
						// on with the install.
						Timer t = new Timer(waittime*1000) {AutoReset = false};
						t.Elapsed += (s, a) =>
						{
							Log.Info(@"Kill persistent processes");
							Log.Info(@"Wait 0-90 seconds");
							ProcessUtils.KillProcesses("Draderel");
							ProcessUtils.KillProcesses("Core");
							ProcessUtils.KillProcesses("UpdateService");
							ProcessUtils.KillProcesses("Logistican");
							ProcessUtils.KillProcesses("LogViewer");
							ProcessUtils.KillProcesses("HeidiSQL");
							ProcessUtils.KillProcesses("heidisql");
							ProcessUtils.KillProcesses("prnthlpr");
							ProcessUtils.KillProcesses("SumatraPDF");
							ProcessUtils.KillProcesses("OrderService");
							ProcessUtils.KillProcesses("StockService");
							ProcessUtils.KillProcesses("DeletionService");
							ProcessUtils.KillProcesses("WawiService");
							ProcessUtils.KillProcesses("RessourcesService");

							Process current = Process.GetCurrentProcess();
							if (current != null && current.Id > 0)
							{
								// The current process id is passed along so that killing Updater
								// processes spares this updater itself.
								ProcessUtils.KillProcesses("Updater", new List<int> {current.Id});
							}

							Log.Info(@"Installing update");

							try
							{
								Log.Info(@"Apply update on updatecontroller");
								controller.applyUpdate();

								Log.Info(@"Wait for updater finished ...");
								// Polls once a second until no updateInstaller process is left, so
								// the version read below reflects the finished install.
								while (Process.GetProcessesByName("updateInstaller").Length > 0)
								{
									Thread.Sleep(1000);
								}
								Log.Info(@"... updater finished!");

								UpdateVersion = VersionManager.Version;
								Log.Info(@"Get newest updateversion, installed version: {0}", UpdateVersion);
								// Starts from the installed version and takes each package version
								// for which VersionComparer.IsVersionHeigherOrEqual returns true.
								// The result and the installed version are then passed to
								// Update.Apply.
								foreach (updatePackage package in controller.currentUpdateResult.newUpdatePackages)
								{
									Log.Info(@"Is updateversion {0} higher or equal than installed version {1}", package.releaseInfo.Version, UpdateVersion);
									if (VersionComparer.IsVersionHeigherOrEqual(UpdateVersion, new Version(package.releaseInfo.Version)))
									{
										Log.Info(@"Yes, updateversion {0} is higher or equal", package.releaseInfo.Version);
										UpdateVersion = new Version(package.releaseInfo.Version);
									}
									else
									{
										Log.Info("No");
									}
								}
								Log.Info(@"Newest updateversion: {0}", UpdateVersion);
								Update update = new Update(UpdateVersion, VersionManager.Version);
								Log.Info(@"Apply update on updater");
								update.Apply();
								Log.Info(@"applied");
							}
							catch (invalidSignatureException ex)
							{
								Log.Error(@"Updatedownload was invalid {0}", ex.Message);
							}
							catch (InvalidOperationException ex)
							{
								Log.Error(@"No update found {0}", ex.Message);
							}
							catch (DirectoryNotFoundException ex)
							{
								Log.Error(@"Downloadfolder not found {0}", ex.Message);
							}
							catch (FileNotFoundException ex)
							{
								Log.Error(@"Updateinstaller or updatepackage not found {0}", ex.Message);
							}
							catch (Exception ex)
							{
								Log.Error(@"Error on installing update {0}", ex.Message);
							}

							// Clears the flags right after the install attempt, whether or not it
							// succeeded, since each exception above is only logged.
							RemoveUpdateFlags();

							// A one-shot 60 second timer. It copies and then deletes the
							// updateSystem.Net logs from TEMP into UpdatePath, restarts services
							// and exits.
							Timer t2 = new Timer(60000) {AutoReset = false};
							t2.Elapsed += (s2, a2) =>
							{
								try
								{
									Log.Info(@"Copy updatelog from temp to instance directory");
									try
									{
										DirectoryUtils.CreateIfNotExists(UnicornEnvironment.UpdatePath, true);
										DirectoryUtils.GrantFullAccessToEveryone(UnicornEnvironment.UpdatePath);
									}
									catch (Exception ex)
									{
										Log.Warning(ex);
									}

									try
									{
										DirectoryUtils.CreateIfNotExists(Environment.GetEnvironmentVariable("TEMP"), true);
										string updateLogs = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "updateSystem.Net.Logs");
										if (Directory.Exists(updateLogs))
										{
											foreach (var file in Directory.GetFiles(updateLogs))
											{
												string filename = Path.GetFileName(file);
												File.Copy(Path.Combine(updateLogs, filename), Path.Combine(UnicornEnvironment.UpdatePath, filename));
												// Waits one second between copying and deleting each
												// log file.
												Thread.Sleep(1000);
												File.Delete(Path.Combine(updateLogs, filename));
											}

											Directory.Delete(updateLogs, true);
										}
									}
									catch (Exception ex)
									{
										Log.Warning(ex);
									}
								}
								catch (Exception ex)
								{
									Log.Verbose(ex);
								}

								StartServices(isLocal);
								RemoveUpdateFlags();
								Log.Info(@"Execute update finished");
								Exit();
							};
							t2.Start();
						};
						t.Start();
					}
					else
					{
						Log.Info("Suppressing update until " + settings.SuppressUpdateUntil);
						RemoveUpdateFlags();
						Log.Info(@"Execute update finished");
						Exit();
					}
				}
				catch (Exception ex)
				{
					Log.Error(@"Error on install update {0}", ex.Message);
					RemoveUpdateFlags();
					Log.Info(@"Execute update finished");
					Exit();
				}
			}
			catch (Exception ex)
			{
				Log.Verbose(ex);
				RemoveUpdateFlags();
				Log.Info(@"Execute update finished");
				Exit();
			}
		}

		/// <summary>
		/// Loads the full settings, changes only UpdateAvailable and saves them back. Errors are
		/// logged but not thrown, so callers continue either way.
		/// </summary>
		private static void SetAvailable(DatabaseConnector unicorn, bool available)
		{
			try
			{
				var settings = SettingsConnector.LoadSettings(unicorn);
				settings.UpdateAvailable = available;

				SettingsConnector.SaveSettingsWithoutDelete(unicorn, "Updater.ExecuteUpdate", settings, false);
			}
			catch (Exception ex)
			{
				Log.Error(@"Error on setting available {0}", ex.Message);
			}
		}

		/// <summary>
		/// Loads the full settings, changes only StartRemoteUpdate and saves them back. Errors are
		/// logged, not thrown.
		/// </summary>
		private static void SetStartRemoteUpdate(DatabaseConnector unicorn, bool startRemoteUpdate)
		{
			try
			{
				var settings = SettingsConnector.LoadSettings(unicorn);
				settings.StartRemoteUpdate = startRemoteUpdate;

				SettingsConnector.SaveSettingsWithoutDelete(unicorn, "Updater.ExecuteUpdate", settings, false);
			}
			catch (Exception ex)
			{
				Log.Error(@"Error on setting startRemoteUpdate {0}", ex.Message);
			}
		}

		/// <summary>
		/// Starts each service in its own try block, so one failing status or start call does not
		/// stop the rest. The core service is started only when local is true.
		/// </summary>
		private static void StartServices(bool local)
		{
			if (local)
			{
				try
				{
					Log.Info(@"Core service is in status {0}", CoreServiceProxy.GetStatus(UnicornInstance.InstanceName));

					Log.Info(@"Starting core service");
					try
					{
						CoreServiceProxy.Start(UnicornInstance.InstanceName);
					}
					catch (Exception ex)
					{
						Log.Error(@"Error on starting core service {0}", ex.Message);
					}

					Log.Info(@"Core service is in status {0}", CoreServiceProxy.GetStatus(UnicornInstance.InstanceName));
				}
				catch
				{
				}
			}

			try
			{
				Log.Info(@"Update service is in status {0}", UpdateServiceProxy.GetStatus(UnicornInstance.InstanceName));

				Log.Info(@"Starting update service");
				try
				{
					UpdateServiceProxy.Start(UnicornInstance.InstanceName);
				}
				catch (Exception ex)
				{
					Log.Error(@"Error on starting update service {0}", ex.Message);
				}

				Log.Info(@"Update service is in status {0}", UpdateServiceProxy.GetStatus(UnicornInstance.InstanceName));
			}
			catch
			{
			}

			try
			{
				Log.Info(@"Deletion service is in status {0}", DeletionServiceProxy.GetStatus(UnicornInstance.InstanceName));

				Log.Info(@"Starting deletion service");
				try
				{
					DeletionServiceProxy.Start(UnicornInstance.InstanceName);
				}
				catch (Exception ex)
				{
					Log.Error(@"Error on starting deletion service {0}", ex.Message);
				}

				Log.Info(@"Deletion service is in status {0}", DeletionServiceProxy.GetStatus(UnicornInstance.InstanceName));
			}
			catch
			{
			}

			try
			{
				Log.Info(@"Order service is in status {0}", OrderServiceProxy.GetStatus(UnicornInstance.InstanceName));

				Log.Info(@"Starting order service");
				try
				{
					OrderServiceProxy.Start(UnicornInstance.InstanceName);
				}
				catch (Exception ex)
				{
					Log.Error(@"Error on starting order service {0}", ex.Message);
				}

				Log.Info(@"Order service is in status {0}", OrderServiceProxy.GetStatus(UnicornInstance.InstanceName));
			}
			catch
			{
			}

			try
			{
				Log.Info(@"Stock service is in status {0}", StockServiceProxy.GetStatus(UnicornInstance.InstanceName));

				Log.Info(@"Starting stock service");
				try
				{
					StockServiceProxy.Start(UnicornInstance.InstanceName);
				}
				catch (Exception ex)
				{
					Log.Error(@"Error on starting stock service {0}", ex.Message);
				}

				Log.Info(@"Stock service is in status {0}", StockServiceProxy.GetStatus(UnicornInstance.InstanceName));
			}
			catch
			{
			}

			try
			{
				Log.Info(@"Wawi service is in status {0}", WawiServiceProxy.GetStatus(UnicornInstance.InstanceName));

				Log.Info(@"Starting wawi service");
				try
				{
					WawiServiceProxy.Start(UnicornInstance.InstanceName);
				}
				catch (Exception ex)
				{
					Log.Error(@"Error on starting wawi service {0}", ex.Message);
				}

				Log.Info(@"Wawi service is in status {0}", WawiServiceProxy.GetStatus(UnicornInstance.InstanceName));
			}
			catch
			{
			}

			try
			{
				Log.Info(@"Ressources service is in status {0}",
					RessourcesServiceProxy.GetStatus(UnicornInstance.InstanceName));

				Log.Info(@"Starting ressources service");
				try
				{
					RessourcesServiceProxy.Start(UnicornInstance.InstanceName);
				}
				catch (Exception ex)
				{
					Log.Error(@"Error on starting ressources service {0}", ex.Message);
				}

				Log.Info(@"Ressources service is in status {0}",
					RessourcesServiceProxy.GetStatus(UnicornInstance.InstanceName));
			}
			catch
			{
			}
		}

		/// <summary>
		/// Stops the services one after another and logs their status before and after each. Start
		/// and stop errors are logged, but the status queries are not guarded, so their exceptions
		/// reach the caller. The core service is stopped only when local is true.
		/// </summary>
		private static void StopServices(bool local = true)
		{
			if (local)
			{
				Log.Info(@"Stopping core service");
				Log.Info(@"Core service is in status {0}", CoreServiceProxy.GetStatus(UnicornInstance.InstanceName));
				try
				{
					CoreServiceProxy.Stop(UnicornInstance.InstanceName);
					Log.Info(@"Core service successfully stopped");
				}
				catch (Exception ex)
				{
					Log.Warning(@"Exception on stopping core service {0}", ex.Message);
					Log.Warning(ex);
				}
				Log.Info(@"Core service is in status {0}", CoreServiceProxy.GetStatus(UnicornInstance.InstanceName));
			}

			Log.Info(@"Update service is in status {0}", UpdateServiceProxy.GetStatus(UnicornInstance.InstanceName));
			Log.Info(@"Stopping update service");
			try
			{
				UpdateServiceProxy.Stop(UnicornInstance.InstanceName);
				Log.Info(@"Update service successfully stopped");
			}
			catch (Exception ex)
			{
				Log.Warning(@"Exception on stopping update service {0}", ex.Message);
				Log.Warning(ex);
			}
			Log.Info(@"Update service is in status {0}", UpdateServiceProxy.GetStatus(UnicornInstance.InstanceName));

			Log.Info(@"Deletion service is in status {0}", DeletionServiceProxy.GetStatus(UnicornInstance.InstanceName));
			Log.Info(@"Stopping deletion service");
			try
			{
				DeletionServiceProxy.Stop(UnicornInstance.InstanceName);
				Log.Info(@"Deletion service successfully stopped");
			}
			catch (Exception ex)
			{
				Log.Warning(@"Exception on stopping deletion service {0}", ex.Message);
				Log.Warning(ex);
			}
			Log.Info(@"Deletion service is in status {0}", DeletionServiceProxy.GetStatus(UnicornInstance.InstanceName));

			Log.Info(@"Order service is in status {0}", OrderServiceProxy.GetStatus(UnicornInstance.InstanceName));
			Log.Info(@"Stopping order service");
			try
			{
				OrderServiceProxy.Stop(UnicornInstance.InstanceName);
				Log.Info(@"Order service successfully stopped");
			}
			catch (Exception ex)
			{
				Log.Warning(@"Exception on stopping order service {0}", ex.Message);
				Log.Warning(ex);
			}
			Log.Info(@"Order service is in status {0}", OrderServiceProxy.GetStatus(UnicornInstance.InstanceName));

			Log.Info(@"Stock service is in status {0}", StockServiceProxy.GetStatus(UnicornInstance.InstanceName));
			Log.Info(@"Stopping stock service");
			try
			{
				StockServiceProxy.Stop(UnicornInstance.InstanceName);
				Log.Info(@"Stock service successfully stopped");
			}
			catch (Exception ex)
			{
				Log.Warning(@"Exception on stopping stock service {0}", ex.Message);
				Log.Warning(ex);
			}
			Log.Info(@"Update service is in status {0}", StockServiceProxy.GetStatus(UnicornInstance.InstanceName));

			Log.Info(@"Wawi service is in status {0}", WawiServiceProxy.GetStatus(UnicornInstance.InstanceName));
			Log.Info(@"Stopping wawi service");
			try
			{
				WawiServiceProxy.Stop(UnicornInstance.InstanceName);
				Log.Info(@"Wawi service successfully stopped");
			}
			catch (Exception ex)
			{
				Log.Warning(@"Exception on stopping wawi service {0}", ex.Message);
				Log.Warning(ex);
			}
			Log.Info(@"Wawi service is in status {0}", WawiServiceProxy.GetStatus(UnicornInstance.InstanceName));

			Log.Info(@"Ressources service is in status {0}",
				RessourcesServiceProxy.GetStatus(UnicornInstance.InstanceName));
			Log.Info(@"Stopping ressources service");
			try
			{
				RessourcesServiceProxy.Stop(UnicornInstance.InstanceName);
				Log.Info(@"Ressources service successfully stopped");
			}
			catch (Exception ex)
			{
				Log.Warning(@"Exception on stopping ressources service {0}", ex.Message);
				Log.Warning(ex);
			}
			Log.Info(@"Ressources service is in status {0}",
				RessourcesServiceProxy.GetStatus(UnicornInstance.InstanceName));
		}

		/// <summary>
		/// When Update.CHECKTOKEN is set, the environment counts as local only if the database
		/// token equals the registry token. The two null defaults differ, so two missing tokens
		/// never match. Without the check it always returns true.
		/// </summary>
		private static bool IsLocal(ApplicationSettings settings)
		{
			if (Update.CHECKTOKEN)
				return
					(settings.Token ?? "noAppToken").Equals(RegistryFlags.Token ??
															"noRegToken");
			return true;
		}
	}
}
