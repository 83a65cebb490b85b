/*
 * Extension methods on DatabaseConnector move settings between the database mapping tables and
 * typed settings objects. Each load reads mappings from the matching UEinstellungen* table for the
 * application, a marketplace, a shop, an article or a category, and hands them to SetData on a new
 * settings object. Each save takes GetData from the object and passes it to that table's
 * SetMappings, together with the user name and the forceRefresh flag.
 */
using Draderel.Common.Logging;
using Draderel.Interface;

namespace Draderel.Common.Database.Unicorn
{
    public static class SettingsConnector
    {
        #region Laden
        public static Settings.ApplicationSettings LoadSettings(this DatabaseConnector unicorn)
        {
            var Data = UEinstellungen.GetMappings(unicorn);
            var settings = new Settings.ApplicationSettings();
            settings.SetData(Data);

            return settings;
        }

        /// <summary>
        /// Marketplace settings are keyed only by the marketplace, with no shop involved.
        /// </summary>
        public static Settings.MarketplaceSettings LoadSettings(this DatabaseConnector unicorn, Marketplaces marketplace)
        {
            var Data = UEinstellungenMarketplace.GetMappings(unicorn, marketplace);
            var settings = new Settings.MarketplaceSettings();
            settings.SetData(Data);

            return settings;
        }

        /// <summary>
        /// When setPoolingFalse is true, pooling on CylatroAccess is switched off after the stored
        /// data is applied, overriding whatever the mappings held.
        /// </summary>
        public static Settings.ShopSettings LoadSettings(this DatabaseConnector unicorn, UShop shop, bool setPoolingFalse = false)
        {
            var Data = UEinstellungenShop.GetMappings(unicorn, shop);
            var settings = new Settings.ShopSettings();
            settings.SetData(Data);
            if (setPoolingFalse)
            {
                settings.CylatroAccess.Pooling = false;
            }
            return settings;
        }
        /// <summary>
        /// For a VakoArtikel with a Parent, the parent's settings win. The article's own mappings
        /// are read only when the parent returns null or zero entries. Any other article, or a
        /// VakoArtikel without a Parent, uses its own mappings. For example, a variant whose parent
        /// has 3 stored entries gets those 3 and never reads its own.
        /// </summary>
        public static Settings.ArtikelSettings LoadSettings(this DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            var settings = new Settings.ArtikelSettings();
            if (artikel is VakoArtikel && ((VakoArtikel)artikel).Parent != null)
            {
                var dataParent = UEinstellungenArtikel.GetMappings(unicorn, shop, ((VakoArtikel)artikel).Parent);
                if (dataParent != null && dataParent.Count > 0)
                {
                    settings.SetData(dataParent);
                }
                else
                {
                    var data = UEinstellungenArtikel.GetMappings(unicorn, shop, artikel);
                    settings.SetData(data);
                }
            }
            else
            {
                var data = UEinstellungenArtikel.GetMappings(unicorn, shop, artikel);
                settings.SetData(data);
            }


            return settings;
        }

        public static Settings.KategorieSettings LoadSettings(this DatabaseConnector unicorn, UShop shop, Kategorie kategorie)
        {
            var Data = UEinstellungenKategorie.GetMappings(unicorn, shop, kategorie);
            var settings = new Settings.KategorieSettings();
            settings.SetData(Data);

            return settings;
        }
        #endregion

        #region Speichern
        /// <summary>
        /// Application and shop saves pass a fourth argument of false to SetMappings. Marketplace,
        /// article and category saves call SetMappings without it.
        /// </summary>
        public static void SaveSettings(this DatabaseConnector unicorn, string user, Settings.ApplicationSettings settings, bool forceRefresh = false)
        {
            UEinstellungen.SetMappings(unicorn, user, settings.GetData(), false, forceRefresh);
        }

        /// <summary>
        /// This is a plain static method, not an extension, so it is called as
        /// SettingsConnector.SaveSettingsWithoutDelete(unicorn, ...).
        /// </summary>
        public static void SaveSettingsWithoutDelete(DatabaseConnector unicorn, string user, Settings.ApplicationSettings settings, bool forceRefresh = false)
        {
            UEinstellungen.SetMappings(unicorn, user, settings.GetData(), false, forceRefresh);
        }

        public static void SaveSettings(this DatabaseConnector unicorn, string user, Marketplaces marketplace, Settings.MarketplaceSettings settings, bool forceRefresh = false)
        {
            UEinstellungenMarketplace.SetMappings(unicorn, user, marketplace, settings.GetData(), forceRefresh);
        }

        public static void SaveSettings(this DatabaseConnector unicorn, string user, UShop shop, Settings.ShopSettings settings, bool forceRefresh = false)
        {
            UEinstellungenShop.SetMappings(unicorn, user, shop, settings.GetData(), false, forceRefresh);
        }

        /// <summary>
        /// This is also plain static, and it forwards to UEinstellungenShop.SetMappings with the
        /// arguments the shop SaveSettings overload uses.
        /// </summary>
        public static void SaveSettingsWithoutDelete(DatabaseConnector unicorn, string user, UShop shop, Settings.ShopSettings settings, bool forceRefresh = false)
        {
            UEinstellungenShop.SetMappings(unicorn, user, shop, settings.GetData(), false, forceRefresh);
        }

        public static void SaveSettings(this DatabaseConnector unicorn, string user, UShop shop, Artikel artikel, Settings.ArtikelSettings settings, bool forceRefresh = false)
        {
            UEinstellungenArtikel.SetMappings(unicorn, user, shop, artikel, settings.GetData(), forceRefresh);
        }

        public static void SaveSettings(this DatabaseConnector unicorn, string user, UShop shop, Kategorie kategorie, Settings.KategorieSettings settings, bool forceRefresh = false)
        {
            UEinstellungenKategorie.SetMappings(unicorn, user, shop, kategorie, settings.GetData(), forceRefresh);
        }
        #endregion
    }
}
