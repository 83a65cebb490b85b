using System.Security.Principal;

namespace Draderel.Common.Utils
{
	public static class AdminUtils
	{
		/// <summary>
		/// Whether the current user runs with administrator rights.
		/// </summary>
		public static bool IsAdministrator()
		{
			using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
			{
				return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
			}
		}
	}
}
