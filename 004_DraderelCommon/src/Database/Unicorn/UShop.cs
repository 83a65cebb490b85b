using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Settings;
using Draderel.Interface;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// A shop: one marketplace account synced with the Wawi. The settings tables are keyed by its
    /// Id; whether it is active is a shop setting (ShopAktiv). Two rows are the same shop when
    /// their Ids are equal, so shops read at different times serve as the same dictionary key.
    /// </summary>
    public sealed class UShop : UnicornTable
    {
        public enum Columns
        {
            ID = 0,
            Name,
            Marketplace,
        }

        public UShop()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tShop";

        public string Name
        {
            get { return (string)this[(int)Columns.Name]; }
            set { this[(int)Columns.Name] = value; }
        }

        public Marketplaces Marketplace
        {
            get { return GetEnum<Marketplaces>(Columns.Marketplace); }
            set { SetEnum(Columns.Marketplace, value); }
        }

        /// <summary>
        /// Minutes a freshly created item is held back before updates; the marketplace connector
        /// sets it (not stored).
        /// </summary>
        public int SuppressMinutes { get; set; }

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.Name, "cName");
            RegisterColumn((int)Columns.Marketplace, "cMarketplace");
        }

        /// <summary>
        /// The shop as the orders and binaries of the domain model carry it.
        /// </summary>
        public Shop Convert()
        {
            return new Shop { Id = Id, Marketplace = Marketplace };
        }

        public override bool Equals(object obj)
        {
            return obj is UShop other && other.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0} ({1}, {2})", Name, Marketplace, Id);
        }

        #region static

        /// <summary>
        /// All shops by Id; the Dummy shops (placeholders without a marketplace) only when
        /// includeDummy is set.
        /// </summary>
        public static List<UShop> GetShops(DatabaseConnector unicorn, bool includeDummy = true)
        {
            return unicorn.Select<UShop>().OrderBy(Columns.ID).Execute()
                .Where(shop => includeDummy || shop.Marketplace != Marketplaces.Dummy).ToList();
        }

        public static List<UShop> GetShops(DatabaseConnector unicorn, Marketplaces marketplace)
        {
            return unicorn.Select<UShop>().Where(Columns.Marketplace, marketplace.ToString()).OrderBy(Columns.ID).Execute();
        }

        /// <summary>
        /// The shops whose setting ShopAktiv is set.
        /// </summary>
        public static List<UShop> GetActiveShops(DatabaseConnector unicorn, bool includeDummy = true)
        {
            return GetShops(unicorn, includeDummy).Where(shop => unicorn.LoadSettings(shop).ShopAktiv).ToList();
        }

        /// <summary>
        /// The active shops that hand shipments to logistics partners (at least one allowed
        /// Logistiker set).
        /// </summary>
        public static List<UShop> GetActiveLogistican(DatabaseConnector unicorn)
        {
            return GetShops(unicorn, false).Where(shop =>
            {
                ShopSettings settings = unicorn.LoadSettings(shop);
                return settings.ShopAktiv && settings.LogisticanAllowedLogistiker != null && settings.LogisticanAllowedLogistiker.Count > 0;
            }).ToList();
        }

        /// <summary>
        /// The shop with the Id; null when there is none.
        /// </summary>
        public static UShop GetShop(DatabaseConnector unicorn, long id)
        {
            return unicorn.Select<UShop>().Where(Columns.ID, id).ExecuteFirst();
        }

        #endregion static
    }
}
