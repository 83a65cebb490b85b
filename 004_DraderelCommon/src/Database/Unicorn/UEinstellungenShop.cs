/*
 * Shop-scoped settings rows in tEinstellungenShop. GetRows selects the rows whose kShopId equals
 * the shop's Id, and the inherited ToMappings and SaveMappings turn those rows into nested
 * dictionaries and write changes back. SetMappings gives SaveMappings the current rows together
 * with a factory for new rows, so every row it adds is already bound to the shop.
 */
using System.Collections.Generic;
using Draderel.Interface;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// Settings of one shop.
    /// </summary>
    public sealed class UEinstellungenShop : UEinstellungenBase
    {
        /// <summary>
        /// The numbers are the column indexes that RegisterColumns maps to column names and that
        /// the row indexer uses, so the two must stay in step.
        /// </summary>
        public enum Columns
        {
            ID = 0,
            Group = 1,
            Key = 2,
            Value = 3,
            User = 4,
            Changed = 5,
            ShopId = 6,
        }

        public UEinstellungenShop()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tEinstellungenShop";

        /// <summary>
        /// Write-only. Index 6 is Columns.ShopId, and only the row factory in SetMappings sets it.
        /// </summary>
        private long ShopId
        {
            set { this[6] = value; }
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
        }

        /// <summary>
        /// Returns every settings row of this shop. An empty list means the shop has no stored
        /// settings.
        /// </summary>
        private static List<UEinstellungenShop> GetRows(DatabaseConnector unicorn, UShop shop)
        {
            return unicorn.Select<UEinstellungenShop>()
                .Where(Columns.ShopId, shop.Id)
                .Execute();
        }

        public static Dictionary<string, Dictionary<string, string>> GetMappings(DatabaseConnector unicorn, UShop shop)
        {
            return ToMappings(GetRows(unicorn, shop));
        }

        public static void SetMappings(DatabaseConnector unicorn, string user, UShop shop, Dictionary<string, Dictionary<string, string>> mappings, bool delete, bool forceRefresh)
        {
            // The delete and forceRefresh flags go to SaveMappings unchanged, and the lambda runs
            // once for each row SaveMappings has to create.
            SaveMappings(unicorn, user, GetRows(unicorn, shop), mappings, delete, forceRefresh,
                () => new UEinstellungenShop { ShopId = shop.Id });
        }
    }
}
