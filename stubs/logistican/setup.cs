// STAND-IN setup for the README run of the Logistican (stubs/logistican/run.sh), compiled by mcs
// together with stubs/updater/setup.cs against the built Draderel.dll and run beside it with the
// Logistican's .config: writes what that setup writes (the Mono registry values of "Instanz 1" and
// one shop whose Wawi is the stand-in's eazybusiness), then makes the shop active with DHL among
// its allowed carriers (LogisticanAllowedLogistiker), so that the Logistican takes its shipments.
using System.Collections.Generic;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;

namespace Draderel.Stubs
{
	public static class LogisticanSetup
	{
		public static void Main()
		{
			UpdaterSetup.Main();
			DatabaseConnector.DoWithUnicorn(unicorn => {
			    var shop = unicorn.Select<UShop>().ExecuteFirst();
			    var shopSettings = unicorn.LoadSettings(shop);
			    shopSettings.ShopAktiv = true;
			    shopSettings.LogisticanAllowedLogistiker = new List<string> { "DHL" };
			    SettingsConnector.SaveSettings(unicorn, "stubs/logistican", shop, shopSettings);
			});
		}
	}
}
