/*
 * Catalogue data connector whose Apply does nothing, so running it leaves the article and both
 * databases unchanged.
 */
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Interface;

namespace Draderel.Addon.Katalogdaten.worldSync
{
    public class WorldSyncConnector : KatalogDatenConnector
    {
        /// <summary>
        /// No Name is set here, so instances keep the base name "KatalogDatenConnector".
        /// </summary>
        public WorldSyncConnector(UShop shop, ShopSettings shopSettings) : base(shop, shopSettings)
        {
        }

        public override void Apply(DatabaseConnector wawi, DatabaseConnector unicorn, Artikel artikel)
        {
        }
    }
}
