/*
 * Stores marketplace-wide settings rows in tEinstellungenMarketplace, keyed by the marketplace
 * enum's name rather than by a shop. Reads go through GetRows into the base ToMappings. Writes
 * pass the current rows and the new mappings to the base SaveMappings, with a factory for rows
 * tagged with that marketplace.
 */
using System.Collections.Generic;
using Draderel.Interface;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// Settings of one marketplace, shared by its shops.
    /// </summary>
    public sealed class UEinstellungenMarketplace : UEinstellungenBase
    {
        public enum Columns
        {
            ID = 0,
            Group = 1,
            Key = 2,
            Value = 3,
            User = 4,
            Changed = 5,
            Marketplace = 6,
        }

        public UEinstellungenMarketplace()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tEinstellungenMarketplace";

        /// <summary>
        /// Holds the enum name as text and is set only by the SetMappings factory; index 6 must
        /// match Columns.Marketplace.
        /// </summary>
        private string Marketplace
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
            // The kMarketplaceId column receives the name string, not a number.
            RegisterColumn((int)Columns.Marketplace, "kMarketplaceId");
        }

        private static List<UEinstellungenMarketplace> GetRows(DatabaseConnector unicorn, Marketplaces marketplace)
        {
            return unicorn.Select<UEinstellungenMarketplace>()
                .Where(Columns.Marketplace, marketplace.ToString())
                .Execute();
        }

        public static Dictionary<string, Dictionary<string, string>> GetMappings(DatabaseConnector unicorn, Marketplaces marketplace)
        {
            return ToMappings(GetRows(unicorn, marketplace));
        }

        public static void SetMappings(DatabaseConnector unicorn, string user, Marketplaces marketplace, Dictionary<string, Dictionary<string, string>> mappings, bool forceRefresh)
        {
            SaveMappings(unicorn, user, GetRows(unicorn, marketplace), mappings, false, forceRefresh,
                () => new UEinstellungenMarketplace { Marketplace = marketplace.ToString() });
        }
    }
}
