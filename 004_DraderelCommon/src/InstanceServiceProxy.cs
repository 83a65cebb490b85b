/*
 * Thin wrappers around ServiceInstaller for the Windows services kept once per instance.
 * InstanceServiceProxy builds the service name from a base name and an instance folder.
 * IsInstalled, IsRunning and Install always use the current instance,
 * UnicornInstance.InstanceName, while GetStatus, Start and Stop take the folder as an argument.
 * Each small class below fixes one base name and adds parameterless forms for the current
 * instance, and only UpdateServiceProxy can install its service.
 */
using System;

namespace Draderel.Common
{
    using Utils;
    using Draderel.Utils;

    /// <summary>
    /// Controls one companion Windows service per instance, in the same way as
    /// RessourcesServiceProxy: the service name is the base name, a space and the instance folder.
    /// </summary>
    public static class InstanceServiceProxy
    {
        /// <summary>
        /// The base name, a space, then the folder. For example, "draderelwawi" with folder
        /// "Default" gives "draderelwawi Default".
        /// </summary>
        static String GetServiceName(String serviceName, String instanceFolder) { return String.Format("{0} {1}", serviceName, instanceFolder); }

        public static bool IsInstalled(String serviceName)
        {
            return ServiceInstaller.ServiceIsInstalled(GetServiceName(serviceName, UnicornInstance.InstanceName));
        }

        /// <summary>
        /// The display name is built the same way, and the executable path is the file name under
        /// UnicornEnvironment.LocalPath. For the update service and folder "Default", this gives
        /// the display name "unicorn 2 update Default" and the file UpdateService.exe in LocalPath.
        /// </summary>
        public static void Install(String serviceName, String displayName, String fileName)
        {
            ServiceInstaller.InstallAndStart(GetServiceName(serviceName, UnicornInstance.InstanceName), GetServiceName(displayName, UnicornInstance.InstanceName),
                System.IO.Path.Combine(UnicornEnvironment.LocalPath, fileName));
        }

        public static ServiceState GetStatus(String serviceName, String instanceFolder)
        {
            return ServiceInstaller.GetServiceStatus(GetServiceName(serviceName, instanceFolder));
        }

        /// <summary>
        /// The pending start and pending continue states count as running, so a service that is
        /// still coming up is reported as running. Every other state gives false.
        /// </summary>
        public static bool IsRunning(String serviceName)
        {
            switch (GetStatus(serviceName, UnicornInstance.InstanceName))
            {
                case ServiceState.Running:
                case ServiceState.StartPending:
                case ServiceState.ContinuePending:
                    return true;
                default:
                    return false;
            }
        }

        public static void Start(String serviceName, String instanceFolder)
        {
            ServiceInstaller.StartService(GetServiceName(serviceName, instanceFolder));
        }

        public static void Stop(String serviceName, String instanceFolder)
        {
            ServiceInstaller.StopService(GetServiceName(serviceName, instanceFolder));
        }
    }

    /// <summary>
    /// Wrapper for the draderelwawi service. The parameterless Start and Stop act on the current
    /// instance, and GetStatus always needs a folder.
    /// </summary>
    public static class WawiServiceProxy
    {
        public const String ServiceName = "draderelwawi";
        public static bool IsInstalled() { return InstanceServiceProxy.IsInstalled(ServiceName); }
        public static ServiceState GetStatus(String instanceFolder) { return InstanceServiceProxy.GetStatus(ServiceName, instanceFolder); }
        public static bool IsRunning() { return InstanceServiceProxy.IsRunning(ServiceName); }
        public static void Start() { Start(UnicornInstance.InstanceName); }
        public static void Start(String instanceFolder) { InstanceServiceProxy.Start(ServiceName, instanceFolder); }
        public static void Stop() { Stop(UnicornInstance.InstanceName); }
        public static void Stop(String instanceFolder) { InstanceServiceProxy.Stop(ServiceName, instanceFolder); }
    }

    /// <summary>
    /// The same wrapper for the draderelorder service.
    /// </summary>
    public static class OrderServiceProxy
    {
        public const String ServiceName = "draderelorder";
        public static bool IsInstalled() { return InstanceServiceProxy.IsInstalled(ServiceName); }
        public static ServiceState GetStatus(String instanceFolder) { return InstanceServiceProxy.GetStatus(ServiceName, instanceFolder); }
        public static bool IsRunning() { return InstanceServiceProxy.IsRunning(ServiceName); }
        public static void Start() { Start(UnicornInstance.InstanceName); }
        public static void Start(String instanceFolder) { InstanceServiceProxy.Start(ServiceName, instanceFolder); }
        public static void Stop() { Stop(UnicornInstance.InstanceName); }
        public static void Stop(String instanceFolder) { InstanceServiceProxy.Stop(ServiceName, instanceFolder); }
    }

    /// <summary>
    /// The same wrapper for the draderelstock service.
    /// </summary>
    public static class StockServiceProxy
    {
        public const String ServiceName = "draderelstock";
        public static bool IsInstalled() { return InstanceServiceProxy.IsInstalled(ServiceName); }
        public static ServiceState GetStatus(String instanceFolder) { return InstanceServiceProxy.GetStatus(ServiceName, instanceFolder); }
        public static bool IsRunning() { return InstanceServiceProxy.IsRunning(ServiceName); }
        public static void Start() { Start(UnicornInstance.InstanceName); }
        public static void Start(String instanceFolder) { InstanceServiceProxy.Start(ServiceName, instanceFolder); }
        public static void Stop() { Stop(UnicornInstance.InstanceName); }
        public static void Stop(String instanceFolder) { InstanceServiceProxy.Stop(ServiceName, instanceFolder); }
    }

    /// <summary>
    /// The same wrapper for the dradereldeletion service.
    /// </summary>
    public static class DeletionServiceProxy
    {
        public const String ServiceName = "dradereldeletion";
        public static bool IsInstalled() { return InstanceServiceProxy.IsInstalled(ServiceName); }
        public static ServiceState GetStatus(String instanceFolder) { return InstanceServiceProxy.GetStatus(ServiceName, instanceFolder); }
        public static bool IsRunning() { return InstanceServiceProxy.IsRunning(ServiceName); }
        public static void Start() { Start(UnicornInstance.InstanceName); }
        public static void Start(String instanceFolder) { InstanceServiceProxy.Start(ServiceName, instanceFolder); }
        public static void Stop() { Stop(UnicornInstance.InstanceName); }
        public static void Stop(String instanceFolder) { InstanceServiceProxy.Stop(ServiceName, instanceFolder); }
    }

    /// <summary>
    /// The same wrapper for the draderelupdate service, plus Install. Install registers and starts
    /// the service under the display name "unicorn 2 update", using UpdateService.exe from the
    /// local path.
    /// </summary>
    public static class UpdateServiceProxy
    {
        public const String ServiceName = "draderelupdate";
        public static void Install() { InstanceServiceProxy.Install(ServiceName, "unicorn 2 update", "UpdateService.exe"); }
        public static bool IsInstalled() { return InstanceServiceProxy.IsInstalled(ServiceName); }
        public static ServiceState GetStatus(String instanceFolder) { return InstanceServiceProxy.GetStatus(ServiceName, instanceFolder); }
        public static bool IsRunning() { return InstanceServiceProxy.IsRunning(ServiceName); }
        public static void Start() { Start(UnicornInstance.InstanceName); }
        public static void Start(String instanceFolder) { InstanceServiceProxy.Start(ServiceName, instanceFolder); }
        public static void Stop() { Stop(UnicornInstance.InstanceName); }
        public static void Stop(String instanceFolder) { InstanceServiceProxy.Stop(ServiceName, instanceFolder); }
    }
}
