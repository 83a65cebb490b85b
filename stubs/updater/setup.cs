// STAND-IN setup for the README run of the Updater (stubs/updater/run.sh), compiled by mcs
// against the built Draderel.dll and run beside it with the Updater's .config: writes what the Updater's logins read (the Mono
// registry values of "Instanz 1": the SQL Server instance and sa password of UnicornLogin), the
// installed version 2.1.0.31, and one shop whose Wawi is the stand-in's eazybusiness. The
// settings MinWawiVersion/MaxWawiVersion get 0.0.0.0 as the start values the feed's bounds raise.
using System;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Utils;
using Draderel.Interface;


namespace Draderel.Stubs
{
	public static class UpdaterSetup
	{
		public static void Main()
		{
			string saPassword = Environment.GetEnvironmentVariable("MARIADB_SA_PASSWORD") ?? "Draderel-Stub-1";
			new UnicornLogin("Instanz 1", true) { Instance = "127.0.0.1", Password = saPassword };
			VersionUtils.Version = new Version("2.1.0.31");
			DatabaseConnector.DoWithUnicorn(unicorn => {
			    var settings = unicorn.LoadSettings();
			    settings.MinWawiVersion = new Version("0.0.0.0");
			    settings.MaxWawiVersion = new Version("0.0.0.0");
			    settings.UpdatesToSkip = new System.Collections.Generic.List<Version>();
			    SettingsConnector.SaveSettings(unicorn, "stubs/updater", settings);
			    var shop = new UShop { Name = "Stand-in shop", Marketplace = Marketplaces.Real };
			    unicorn.Insert(shop);
			    var shopSettings = unicorn.LoadSettings(shop);
			    shopSettings.JtlAccess.Instance = "127.0.0.1";
			    shopSettings.JtlAccess.Database = "eazybusiness";
			    shopSettings.JtlAccess.User = "sa";
			    shopSettings.JtlAccess.Password = saPassword;
			    SettingsConnector.SaveSettings(unicorn, "stubs/updater", shop, shopSettings);
			});
		}
	}
}
