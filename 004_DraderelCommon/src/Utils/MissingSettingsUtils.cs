using System;
using System.Linq;
using System.Reflection;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;

namespace Draderel.Common.Utils
{
    /// <summary>
    /// Settings that have no row yet (e.g. added by an update) only exist as defaults in the code;
    /// Check writes those defaults, so every setting can be seen and changed where the settings
    /// are edited.
    /// </summary>
    public static class MissingSettingsUtils
    {
        public static void Check()
        {
            DatabaseConnector.DoWithUnicorn(unicorn =>
            {
                ApplicationSettings settings = unicorn.LoadSettings();
                if (settings != null)
                {
                    FillDefaults(settings);
                    SettingsConnector.SaveSettingsWithoutDelete(unicorn, "MissingSettingsUtils", settings);
                }
                foreach (UShop shop in unicorn.Select<UShop>().Execute())
                {
                    ShopSettings shopSettings = unicorn.LoadSettings(shop);
                    if (shopSettings != null)
                    {
                        FillDefaults(shopSettings);
                        SettingsConnector.SaveSettingsWithoutDelete(unicorn, "MissingSettingsUtils", shop, shopSettings);
                    }
                }
            });
        }

        /// <summary>
        /// Sets every read- and writable setting to the value it reads, which is its default when
        /// it has no value.
        /// </summary>
        private static void FillDefaults(SettingsBase settings)
        {
            foreach (PropertyInfo property in settings.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                try
                {
                    property.SetValue(settings, property.GetValue(settings));
                }
                catch (Exception e)
                {
                    Log.Verbose("Setting {0}: {1}", property.Name, e.Message);
                }
            }
        }
    }
}
