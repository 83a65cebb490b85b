using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

namespace Draderel.Common.Utils
{
	public static class ProcessUtils
	{
		public static List<ServiceController> GetServices()
		{
			return ServiceController.GetServices().ToList();
		}

		/// <summary>
		/// Whether the SQL Server service of the instance ("server\NAME", or the server alone for
		/// the default instance) is stopping or stopped. Only a server on this machine can be
		/// checked; for any other server the answer is false.
		/// </summary>
		public static bool GetDatabaseShutdown(string instance)
		{
			if (string.IsNullOrEmpty(instance))
				return false;
			string[] parts = instance.Split(new[] { '\\' }, 2);
			string server = parts[0].Split(',')[0].Trim().ToLowerInvariant();
			bool local = server == "." || server == "(local)" || server == "localhost" || server == "127.0.0.1"
				|| server == Environment.MachineName.ToLowerInvariant();
			if (!local)
				return false;

			string name = parts.Length > 1 ? parts[1].Trim() : string.Empty;
			string serviceName = name.Length == 0 || name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "MSSQLSERVER" : "MSSQL$" + name;
			ServiceController service = GetServices().FirstOrDefault(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
			return service != null && (service.Status == ServiceControllerStatus.StopPending || service.Status == ServiceControllerStatus.Stopped);
		}

		/// <summary>
		/// Kills every process of that name (without ".exe") except the given process ids; a
		/// process that cannot be killed (gone already, no rights) is skipped.
		/// </summary>
		public static void KillProcesses(string name, List<int> except = null)
		{
			foreach (Process process in Process.GetProcessesByName(name))
			{
				try
				{
					if (except == null || !except.Contains(process.Id))
						process.Kill();
				}
				catch (Exception)
				{
				}
				finally
				{
					process.Dispose();
				}
			}
		}
	}
}
