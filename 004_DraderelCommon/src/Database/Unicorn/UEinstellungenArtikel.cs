/*
 * Stores settings rows for one shop and one article in tEinstellungenArtikel and exposes them as
 * nested string dictionaries. GetRows selects the rows that match both the shop Id and the article
 * WawiId. GetMappings passes those rows to the base ToMappings. SetMappings passes them, with the
 * new mappings, to the base SaveMappings, along with a factory that creates rows already keyed to
 * that shop and article.
 */
using System.Collections.Generic;
using Draderel.Interface;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// Settings of one article in one shop.
    /// </summary>
    public sealed class UEinstellungenArtikel : UEinstellungenBase
    {
        public enum Columns
        {
            ID = 0,
            Group = 1,
            Key = 2,
            Value = 3,
            User = 4,
            Changed = 5,
            ShopId = 6,
            WawiArtId = 7,
        }

        public UEinstellungenArtikel()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tEinstellungenArtikel";

        /// <summary>
        /// Private and write-only, so only the factory's object initializer in SetMappings fills
        /// it; index 6 must stay equal to Columns.ShopId.
        /// </summary>
        private long ShopId
        {
            set { this[6] = value; }
        }

        /// <summary>
        /// Index 7 must stay equal to Columns.WawiArtId, or new rows store the article id in the
        /// wrong column.
        /// </summary>
        private long WawiArtId
        {
            set { this[7] = value; }
        }

        /// <summary>
        /// Binds each Columns value to its database column name; the enum numbers are the indexes
        /// that this[...] uses.
        /// </summary>
        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.Group, "cGroup");
            RegisterColumn((int)Columns.Key, "cKey");
            RegisterColumn((int)Columns.Value, "cValue");
            RegisterColumn((int)Columns.User, "cUser");
            RegisterColumn((int)Columns.Changed, "dChanged");
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.WawiArtId, "kWawiArtId");
        }

        private static List<UEinstellungenArtikel> GetRows(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            return unicorn.Select<UEinstellungenArtikel>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Execute();
        }

        public static Dictionary<string, Dictionary<string, string>> GetMappings(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            return ToMappings(GetRows(unicorn, shop, artikel));
        }

        public static void SetMappings(DatabaseConnector unicorn, string user, UShop shop, Artikel artikel, Dictionary<string, Dictionary<string, string>> mappings, bool forceRefresh)
        {
            SaveMappings(unicorn, user, GetRows(unicorn, shop, artikel), mappings, false, forceRefresh,
                () => new UEinstellungenArtikel { ShopId = shop.Id, WawiArtId = artikel.WawiId });
        }
    }
}
