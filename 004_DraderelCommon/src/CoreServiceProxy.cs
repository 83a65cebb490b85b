/*
 * Controls the core service for an installation instance and serves thread-count settings from the
 * database. Each service operation builds a per-instance name from ServiceName and an instance
 * folder and hands it to ServiceInstaller; parameterless overloads use
 * UnicornInstance.InstanceName. ThreadCount and UploadThreadCount cache their values in static
 * fields. They reload from ApplicationSettings at most once every five seconds and keep the last
 * value when loading fails.
 */
using System;
using System.Threading;

namespace Draderel.Common
{
    using Database;
    using Utils;
    using Draderel.Utils;
    using Common.Database.Unicorn;
    using Common.Settings;

    public static class CoreServiceProxy
    {
        /// <summary>
        /// Starts at DateTime.MinValue, so the first ThreadCount read triggers a load.
        /// </summary>
        static DateTime threadCountLastCheck;
        /// <summary>
        /// Returned until a load succeeds. It is kept when settings are null or when loading or
        /// conversion throws.
        /// </summary>
        static int threadCountIntern = 8;
        public static int ThreadCount
        {
            get
            {
                const int deltaTimeInSeconds = 5;
                // For example, a last check at 10:00:00 means reads up to 10:00:05 return the
                // cached value without a database call.
                if (threadCountLastCheck.AddSeconds(deltaTimeInSeconds) < DateTime.Now)
                {
                    try
                    {
						DatabaseConnector.DoWithUnicorn(unicorn =>
						{
							ApplicationSettings settings = SettingsConnector.LoadSettings(unicorn);

							if (settings != null)
								threadCountIntern = Convert.ToInt32(settings.ThreadCount);
						});
                    }
                    catch { }
                    finally
                    {
                        // Set in finally, so a failed load also waits five seconds before the next
                        // attempt rather than retrying on every read.
                        threadCountLastCheck = DateTime.Now;
                    }
                }

                return threadCountIntern;
            }
        }

        /// <summary>
        /// Public mutable defaults read by CoreParameter.MinThreadCount and MaxThreadCount.
        /// </summary>
        public static int MinThreadCount = 6;
        public static int MaxThreadCount = 50;

        public const String ServiceName = "draderelcore";
        public const String DisplayName = "unicorn 2 core";
        public const String FileName = "Core.exe";

        static DateTime uploadThreadCountLastCheck;
        /// <summary>
        /// Uses the same caching scheme as ThreadCount with its own timestamp, starting at 3 until
        /// a load succeeds.
        /// </summary>
        static int uploadThreadCountIntern = 3;
        public static int UploadThreadCount
        {
            get
            {
                const int deltaTimeInSeconds = 5;
                if (uploadThreadCountLastCheck.AddSeconds(deltaTimeInSeconds) < DateTime.Now)
                {
                    try
                    {
                        DatabaseConnector.DoWithUnicorn(
							unicorn =>
							{
								ApplicationSettings settings = SettingsConnector.LoadSettings(unicorn);

								if (settings != null)
									uploadThreadCountIntern = Convert.ToInt32(settings.UploadThreadCount);
							});
                    }
                    catch { }
                    finally
                    {
                        uploadThreadCountLastCheck = DateTime.Now;
                    }
                }

                return uploadThreadCountIntern;
            }
        }

		/// <summary>
		/// Mutable statics; nothing in this class clamps UploadThreadCount to them.
		/// </summary>
		public static int MinUploadThreadCount = 1;
		public static int MaxUploadThreadCount = 20;

		public static bool IsInstalled()
        {
            return IsInstalled(UnicornInstance.InstanceName);
        }

        public static bool IsInstalled(String instanceFolder)
        {
            return ServiceInstaller.ServiceIsInstalled(GetServiceName(instanceFolder));
        }

        public static void Install()
        {
            // Installs Core.exe from UnicornEnvironment.LocalPath under the current instance's
            // name and starts it.
            Install(System.IO.Path.Combine(UnicornEnvironment.LocalPath, FileName), UnicornInstance.InstanceName);
        }

        public static void Install(String path, String instanceFolder)
        {
            ServiceInstaller.InstallAndStart(GetServiceName(instanceFolder), GetDisplayName(instanceFolder), path);
        }

        public static bool IsRunning()
        {
            return IsRunning(UnicornInstance.InstanceName);
        }

        public static bool IsRunning(String instanceFolder)
        {
            var serviceStatus = GetStatus(instanceFolder);

            // Running, StartPending and ContinuePending count as running; StopPending and every
            // other state count as not running.
            switch (serviceStatus)
            {
                case ServiceState.Running:
                case ServiceState.StartPending:
                case ServiceState.ContinuePending:
                    return true;

                default:
                case ServiceState.StopPending:
                    return false;
            }
        }

        public static ServiceState GetStatus()
        {
            return GetStatus(UnicornInstance.InstanceName);
        }

        public static ServiceState GetStatus(String instanceFolder)
        {
            return ServiceInstaller.GetServiceStatus(GetServiceName(instanceFolder));
        }

        public static void Start()
        {
            Start(UnicornInstance.InstanceName);
        }

        public static void Stop()
        {
            Stop(UnicornInstance.InstanceName);
        }

        public static void Start(String instanceFolder)
        {
            ServiceInstaller.StartService(GetServiceName(instanceFolder));
        }

        public static void Stop(String instanceFolder)
        {
            ServiceInstaller.StopService(GetServiceName(instanceFolder));
        }

        /// <summary>
        /// Blocks the calling thread for 60 seconds between stop and start. There is no
        /// parameterless overload for the current instance.
        /// </summary>
        public static void Restart(String instanceFolder)
        {
            Stop(instanceFolder);
            Thread.Sleep(60 * 1000);
            Start(instanceFolder);
        }

        public static void Deinstall(String instanceFolder)
        {
            ServiceInstaller.Uninstall(GetServiceName(instanceFolder));
        }

        /// <summary>
        /// The service name is ServiceName, a space and the instance folder, e.g. "draderelcore X"
        /// for folder X; install, query and removal must use the same name.
        /// </summary>
        static String GetServiceName(String instanceFolder) { return String.Format("{0} {1}", ServiceName, instanceFolder); }
        /// <summary>
        /// The display name follows the same pattern, e.g. "unicorn 2 core X".
        /// </summary>
        static String GetDisplayName(String instanceFolder) { return String.Format("{0} {1}", DisplayName, instanceFolder); }
    }
}
