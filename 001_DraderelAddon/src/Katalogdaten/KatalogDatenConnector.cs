/*
 * Shared base for catalog-data add-on connectors, built from a shop and its settings;
 * GetAllKatalogDaten returns what the base GetAll lookup yields for this type, and subclasses call
 * LinkHersteller for articles.
 */
using System.Collections.Generic;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Utils;
using Draderel.Wawi.JTL.NewTable;
using THersteller = Draderel.Wawi.JTL.Table.THersteller;

namespace Draderel.Addon.Katalogdaten
{
    public abstract class KatalogDatenConnector : AddonConnector
    {
        protected KatalogDatenConnector(UShop shop, ShopSettings shopSettings) : base(shop, shopSettings)
        {
            // Every subclass gets this same name unless its own constructor sets another.
            Name = "KatalogDatenConnector";
        }

        public static List<KatalogDatenConnector> GetAllKatalogDaten(UShop shop, ShopSettings shopSettings)
        {
            return GetAll<KatalogDatenConnector>(shop, shopSettings);
        }

        /// <summary>
        /// Links a Wawi article that has no manufacturer to the named one found or created for it.
        /// </summary>
        protected static void LinkHersteller(DatabaseConnector wawi, TArtikel tArtikel, THersteller tHersteller)
        {
            // Nothing happens unless the article's manufacturer is still 0 and the manufacturer
            // has a name, so an existing link is never overwritten.
            if (tArtikel != null && tArtikel.Hersteller == 0 && tHersteller != null && TextUtils.HasContent(tHersteller.Name))
            {
                tArtikel.Hersteller = (int)tHersteller.Id;
                // The save runs only when a link was set, so repeated calls write nothing more.
                wawi.Save(tArtikel);
            }
        }
    }
}
