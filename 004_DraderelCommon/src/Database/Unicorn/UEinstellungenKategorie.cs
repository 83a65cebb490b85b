/*
 * Stores settings rows for one shop and one category in tEinstellungenKategorie and exposes them
 * as nested string dictionaries. GetRows selects the rows that match both the shop Id and the
 * category WawiId. GetMappings passes those rows to the base ToMappings. SetMappings passes them,
 * with the new mappings, to the base SaveMappings, together with a factory for rows already keyed
 * to that shop and category.
 */
using System.Collections.Generic;
using Draderel.Interface;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// Settings of one category in one shop.
    /// </summary>
    public sealed class UEinstellungenKategorie : UEinstellungenBase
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
            WawiKatId = 7,
        }

        public UEinstellungenKategorie()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tEinstellungenKategorie";

        /// <summary>
        /// Private and write-only, set only through the factory's object initializer; index 6 must
        /// match Columns.ShopId.
        /// </summary>
        private long ShopId
        {
            set { this[6] = value; }
        }

        /// <summary>
        /// Index 7 must match Columns.WawiKatId, or new rows carry the category id in the wrong
        /// column.
        /// </summary>
        private long WawiKatId
        {
            set { this[7] = value; }
        }

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.Group, "cGroup");
            RegisterColumn((int)Columns.Key, "cKey");
            RegisterColumn((int)Columns.Value, "cValue");
            RegisterColumn((int)Columns.User, "cUser");
            RegisterColumn((int)Columns.Changed, "dChanged");
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.WawiKatId, "kWawiKatId");
        }

        /// <summary>
        /// Both Where calls apply, so only rows for this exact shop and category are read and later
        /// handed to ToMappings or SaveMappings.
        /// </summary>
        private static List<UEinstellungenKategorie> GetRows(DatabaseConnector unicorn, UShop shop, Kategorie kategorie)
        {
            return unicorn.Select<UEinstellungenKategorie>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.WawiKatId, kategorie.WawiId)
                .Execute();
        }

        public static Dictionary<string, Dictionary<string, string>> GetMappings(DatabaseConnector unicorn, UShop shop, Kategorie kategorie)
        {
            return ToMappings(GetRows(unicorn, shop, kategorie));
        }

        public static void SetMappings(DatabaseConnector unicorn, string user, UShop shop, Kategorie kategorie, Dictionary<string, Dictionary<string, string>> mappings, bool forceRefresh)
        {
            SaveMappings(unicorn, user, GetRows(unicorn, shop, kategorie), mappings, false, forceRefresh,
                () => new UEinstellungenKategorie { ShopId = shop.Id, WawiKatId = kategorie.WawiId });
        }
    }
}
