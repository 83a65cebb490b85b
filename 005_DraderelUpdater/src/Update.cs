using System;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;

namespace Draderel.Updater
{
	/// <summary>
	/// Records an installed update once its files are in place: the new version goes to the
	/// settings and the registry (Program.SetVersion), and the settings ask the core service to
	/// update the databases on its next start.
	/// </summary>
	public class Update
	{
		/// <summary>
		/// Whether the updater treats the install as local only when the settings' token equals the
		/// registry's (Program.IsLocal).
		/// </summary>
		public const bool CHECKTOKEN = true;

		private readonly Version newVersion;
		private readonly Version oldVersion;

		public Update(Version newVersion, Version oldVersion)
		{
			this.newVersion = newVersion;
			this.oldVersion = oldVersion;
		}

		public void Apply()
		{
			Program.SetVersion(newVersion);
			DatabaseConnector.DoWith(unicorn =>
			{
				ApplicationSettings settings = SettingsConnector.LoadSettings(unicorn);
				settings.UpdateDatabases = true;
				settings.InitialUpdateDone = true;
				settings.LastUpdateInstall = DateTime.Now;
				SettingsConnector.SaveSettingsWithoutDelete(unicorn, "Updater", settings, true);
			}, new UnicornLogin());
			Log.Update("Successfully updated from version {0} to version {1}", oldVersion, newVersion);
		}
	}
}
