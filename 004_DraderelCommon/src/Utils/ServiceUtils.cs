using System.IO;
using System.Text;
using Draderel.Utils;

namespace Draderel.Common.Utils
{
	public static class ServiceUtils
	{
		/// <summary>
		/// The batch file that restarts the core service of this instance, in the program folder.
		/// </summary>
		public static string RestartServicesPath
		{
			get { return Path.Combine(UnicornEnvironment.LocalPath, "RestartServices.bat"); }
		}

		/// <summary>
		/// Writes the batch: it waits for the core service of this instance to stop (stopping it
		/// if needed) and starts it again.
		/// </summary>
		public static void CreateRestartServicesBatch()
		{
			string service = string.Format("{0} {1}", CoreServiceProxy.ServiceName, UnicornInstance.InstanceName);
			var batch = new StringBuilder();
			batch.AppendLine("@echo off");
			batch.AppendLine("timeout /t 10 /nobreak > nul");
			batch.AppendLine(string.Format("net stop \"{0}\"", service));
			batch.AppendLine(string.Format("net start \"{0}\"", service));
			File.WriteAllText(RestartServicesPath, batch.ToString(), Encoding.Default);
		}
	}
}
