using System;
using Draderel.Common.Utils;

namespace Draderel.Updater
{
	/// <summary>
	/// The installed version as the updater sees it: the registry value "Version" of the instance
	/// that VersionUtils keeps (0.0.0.0 when none is stored).
	/// </summary>
	public static class VersionManager
	{
		public static Version Version
		{
			get { return VersionUtils.Version; }
			set { VersionUtils.Version = value; }
		}
	}
}
