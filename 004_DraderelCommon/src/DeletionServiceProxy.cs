using System;

namespace Draderel.Common
{
    using Utils;
    using Draderel.Utils;

    /// <summary>
    /// Controls the deletion Windows service per instance, in the same way as CoreServiceProxy.
    /// </summary>
    public static class DeletionServiceProxy
    {
        public const String ServiceName = "dradereldeletion";
        public const String DisplayName = "unicorn 2 deletion";
        public const String FileName = "DeletionService.exe";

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
            Install(System.IO.Path.Combine(UnicornEnvironment.LocalPath, FileName), UnicornInstance.InstanceName);
        }

        public static void Install(String path, String instanceFolder)
        {
            // Installs under the per-instance service name, so several instances can sit side by
            // side on one machine.
            ServiceInstaller.InstallAndStart(GetServiceName(instanceFolder), GetDisplayName(instanceFolder), path);
        }

        public static bool IsRunning()
        {
            return IsRunning(UnicornInstance.InstanceName);
        }

        public static bool IsRunning(String instanceFolder)
        {
            var serviceStatus = GetStatus(instanceFolder);

            switch (serviceStatus)
            {
                case ServiceState.Running:
                case ServiceState.StartPending:
                case ServiceState.ContinuePending:
                    return true;

                // Every state not listed, stopped included, counts as not running.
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

        public static void Deinstall(String instanceFolder)
        {
            ServiceInstaller.Uninstall(GetServiceName(instanceFolder));
        }

        /// <summary>
        /// The service name is ServiceName, a space and the instance folder; install, query and
        /// removal must use the same name.
        /// </summary>
        static String GetServiceName(String instanceFolder) { return String.Format("{0} {1}", ServiceName, instanceFolder); }
        static String GetDisplayName(String instanceFolder) { return String.Format("{0} {1}", DisplayName, instanceFolder); }
    }
}
