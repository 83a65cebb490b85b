/*
 * Records which shipments have been reported for a shop's order and checks whether a given
 * shipment is already recorded. Add writes one row per shipment, and Contains looks for a row with
 * the same shop, Wawi order id, Wawi shipment id and tracking number. Both methods turn the order
 * id and the tracking number into the same stored form.
 */
using System;
using Draderel.Interface;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// The shipments reported to the marketplace, per shop and order, so none is sent twice. A
    /// shipment is known by its Wawi id and tracking number.
    /// </summary>
    public sealed class UVersand : UnicornTable
    {
        public enum Columns
        {
            ID,
            ShopId,
            WawiOrderId,
            MarketplaceOrderId,
            WawiVersandId,
            TrackingNummer,
            DateTime
        }

        public UVersand()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tVersand";

        /// <summary>
        /// Each Columns member, cast to int, is bound to its database column, and the row indexers
        /// below use those same indexes.
        /// </summary>
        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.WawiOrderId, "cWawiOrderId");
            RegisterColumn((int)Columns.MarketplaceOrderId, "cMarketplaceOrderId");
            RegisterColumn((int)Columns.WawiVersandId, "kWawiVersandId");
            RegisterColumn((int)Columns.TrackingNummer, "cTrackingNummer");
            RegisterColumn((int)Columns.DateTime, "dDateTime");
        }

        /// <summary>
        /// Records the shipment as reported.
        /// </summary>
        public static void Add(DatabaseConnector unicorn, UShop shop, Bestellung bestellung, VersandInfo versandInfo)
        {
            UVersand versand = new UVersand();
            versand[(int)Columns.ShopId] = shop.Id;
            // The order id is stored as text, so Contains has to compare it with the same ToString
            // form (WawiId 42 becomes "42").
            versand[(int)Columns.WawiOrderId] = bestellung.WawiId.ToString();
            versand[(int)Columns.MarketplaceOrderId] = bestellung.ShopId;
            versand[(int)Columns.WawiVersandId] = versandInfo.WawiId;
            // A missing tracking number becomes an empty string. Contains does the same, so its
            // equality test can match this row, which SQL would not do for a NULL.
            versand[(int)Columns.TrackingNummer] = versandInfo.TrackingNummer ?? string.Empty;
            versand[(int)Columns.DateTime] = DateTime.Now;
            unicorn.Insert(versand);
        }

        /// <summary>
        /// True when the shipment of the order was reported already.
        /// </summary>
        public static bool Contains(DatabaseConnector unicorn, UShop shop, Bestellung bestellung, VersandInfo versandInfo)
        {
            // The marketplace order id and the date are not compared. Another shipment of the same
            // order with a different tracking number therefore counts as new.
            return unicorn.ExistsFunction<UVersand>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.WawiOrderId, bestellung.WawiId.ToString())
                .Where(Columns.WawiVersandId, versandInfo.WawiId)
                .Where(Columns.TrackingNummer, versandInfo.TrackingNummer ?? string.Empty)
                .Execute();
        }
    }
}
