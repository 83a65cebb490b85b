/*
 * Abstract base for catalogue data add-ons: every instance gets the name "KatalogDatenConnector",
 * and all connectors of this type are gathered through the AddonConnector base.
 */
using System.Collections.Generic;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;

namespace Draderel.Addon.Katalogdaten
{
    public abstract class KatalogDatenConnector : AddonConnector
    {
        protected KatalogDatenConnector(UShop shop, ShopSettings shopSettings) : base(shop, shopSettings)
        {
            Name = "KatalogDatenConnector";
        }

        /// <summary>
        /// Delegates to the generic base GetAll, typed to this class.
        /// </summary>
        public static List<KatalogDatenConnector> GetAllKatalogDaten(UShop shop, ShopSettings shopSettings)
        {
            return GetAll<KatalogDatenConnector>(shop, shopSettings);
        }
    }
}
