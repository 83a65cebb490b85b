using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Draderel.Common.Utils
{
	/// <summary>
	/// The states a Windows service reports, and NotFound for a service that is not installed.
	/// </summary>
	public enum ServiceState
	{
		Unknown = -1,
		NotFound = 0,
		Stopped = 1,
		StartPending = 2,
		StopPending = 3,
		Running = 4,
		ContinuePending = 5,
		PausePending = 6,
		Paused = 7
	}

	/// <summary>
	/// Installs, removes and controls Windows services through the service control manager.
	/// </summary>
	public static class ServiceInstaller
	{
		private const uint ScManagerAllAccess = 0xF003F;
		private const uint ServiceAllAccess = 0xF01FF;
		private const uint ServiceWin32OwnProcess = 0x10;
		private const uint ServiceAutoStart = 0x2;
		private const uint ServiceErrorNormal = 0x1;

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern IntPtr CreateService(IntPtr scManager, string serviceName, string displayName, uint desiredAccess,
			uint serviceType, uint startType, uint errorControl, string binaryPathName, string loadOrderGroup, IntPtr tagId,
			string dependencies, string serviceStartName, string password);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool DeleteService(IntPtr service);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool CloseServiceHandle(IntPtr handle);

		public static bool ServiceIsInstalled(string serviceName)
		{
			return GetServiceStatus(serviceName) != ServiceState.NotFound;
		}

		/// <summary>
		/// Installs the program at path as an automatically starting service, unless a service of
		/// that name exists already, and starts it.
		/// </summary>
		public static void InstallAndStart(string serviceName, string displayName, string path)
		{
			if (!ServiceIsInstalled(serviceName))
			{
				IntPtr manager = OpenManager();
				try
				{
					IntPtr service = CreateService(manager, serviceName, displayName, ServiceAllAccess, ServiceWin32OwnProcess,
						ServiceAutoStart, ServiceErrorNormal, "\"" + path + "\"", null, IntPtr.Zero, null, null, null);
					if (service == IntPtr.Zero)
						throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not install service " + serviceName);
					CloseServiceHandle(service);
				}
				finally
				{
					CloseServiceHandle(manager);
				}
			}
			StartService(serviceName);
		}

		/// <summary>
		/// Stops the service when it runs and removes it; a missing service is left alone.
		/// </summary>
		public static void Uninstall(string serviceName)
		{
			if (!ServiceIsInstalled(serviceName))
				return;
			StopService(serviceName);
			IntPtr manager = OpenManager();
			try
			{
				IntPtr service = OpenService(manager, serviceName, ServiceAllAccess);
				if (service == IntPtr.Zero)
					throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not open service " + serviceName);
				try
				{
					if (!DeleteService(service))
						throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not uninstall service " + serviceName);
				}
				finally
				{
					CloseServiceHandle(service);
				}
			}
			finally
			{
				CloseServiceHandle(manager);
			}
		}

		public static ServiceState GetServiceStatus(string serviceName)
		{
			try
			{
				using (var controller = new ServiceController(serviceName))
				{
					return (ServiceState)(int)controller.Status;
				}
			}
			catch (InvalidOperationException)
			{
				return ServiceState.NotFound;
			}
			catch (NotImplementedException)
			{
				// Mono has no service control manager, so no service is found.
				return ServiceState.NotFound;
			}
		}

		/// <summary>
		/// Starts the service unless it runs or is starting already, and waits up to 30 seconds
		/// for it to run.
		/// </summary>
		public static void StartService(string serviceName)
		{
			using (var controller = new ServiceController(serviceName))
			{
				if (controller.Status == ServiceControllerStatus.Running || controller.Status == ServiceControllerStatus.StartPending)
					return;
				controller.Start();
				controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
			}
		}

		/// <summary>
		/// Stops the service unless it is stopped or stopping already, and waits up to 30 seconds
		/// for it to stop.
		/// </summary>
		public static void StopService(string serviceName)
		{
			using (var controller = new ServiceController(serviceName))
			{
				if (controller.Status == ServiceControllerStatus.Stopped || controller.Status == ServiceControllerStatus.StopPending)
					return;
				controller.Stop();
				controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
			}
		}

		private static IntPtr OpenManager()
		{
			IntPtr manager = OpenSCManager(null, null, ScManagerAllAccess);
			if (manager == IntPtr.Zero)
				throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not open the service control manager");
			return manager;
		}
	}
}
