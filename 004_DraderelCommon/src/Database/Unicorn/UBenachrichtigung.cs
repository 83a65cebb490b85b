/*
 * Writes one notification record to tBenachrichtigung for each call. It copies the order and
 * shipment details of a Sending (marketplace, shop id, Wawi and marketplace order ids, order date,
 * logistics partner, tracking code and send date) together with the e-mail and SMS values passed
 * in. Save always builds a fresh row object and never looks up an existing one. Every property is
 * write-only, so the type is used only to write rows.
 */
using Draderel.Common.Exchange;

namespace Draderel.Common.Database.Unicorn
{
    public sealed class UBenachrichtigung : UnicornTable
    {
        /// <summary>
        /// Each value is the column index used with the base indexer and must line up with the name
        /// registered for it in RegisterColumns.
        /// </summary>
        public enum Columns
        {
            ID = 0,
            Marketplace = 1,
            ShopId = 2,
            WawiOrderId = 3,
            MarketplaceOrderId = 4,
            OrderDate = 5,
            Logistiker = 6,
            IdentCode = 7,
            SMS = 8,
            EMail = 9,
            SendDate = 10,
        }

        public UBenachrichtigung()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tBenachrichtigung";
        private string Marketplace { set { this[(int)Columns.Marketplace] = value; } }
        private int ShopId { set { this[(int)Columns.ShopId] = value; } }
        private string WawiOrderId { set { this[(int)Columns.WawiOrderId] = value; } }
        private string MarketplaceOrderId { set { this[(int)Columns.MarketplaceOrderId] = value; } }
        /// <summary>
        /// The date is nullable, so a null order or send date from the sending is stored as null
        /// rather than as a default date.
        /// </summary>
        private System.DateTime? OrderDate { set { this[(int)Columns.OrderDate] = value; } }
        private string Logistiker { set { this[(int)Columns.Logistiker] = value; } }
        private string IdentCode { set { this[(int)Columns.IdentCode] = value; } }
        private string SMS { set { this[(int)Columns.SMS] = value; } }
        private string EMail { set { this[(int)Columns.EMail] = value; } }
        private System.DateTime? SendDate { set { this[(int)Columns.SendDate] = value; } }

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.Marketplace, "cMarketplace");
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.WawiOrderId, "cWawiOrderId");
            RegisterColumn((int)Columns.MarketplaceOrderId, "cMarketplaceOrderId");
            RegisterColumn((int)Columns.OrderDate, "dOrderDate");
            RegisterColumn((int)Columns.Logistiker, "cLogistiker");
            RegisterColumn((int)Columns.IdentCode, "cIdentCode");
            RegisterColumn((int)Columns.SMS, "cSMS");
            RegisterColumn((int)Columns.EMail, "cEMail");
            RegisterColumn((int)Columns.SendDate, "dSendDate");
        }

        public static void Save(DatabaseConnector unicorn, UShop shop, Sending sending, string email, string sms)
        {
            // Logistiker is filled from sending.Logistikparter, and ShopId is filled from
            // sending.ShopId.
            var benachrichtigung = new UBenachrichtigung
            {
                Marketplace = sending.Marketplace,
                ShopId = sending.ShopId,
                WawiOrderId = sending.WawiOrderId,
                MarketplaceOrderId = sending.MarketplaceOrderId,
                OrderDate = sending.OrderDate,
                Logistiker = sending.Logistikparter,
                IdentCode = sending.IdentCode,
                SendDate = sending.SendDate,
                EMail = email,
                SMS = sms,
            };

            // The object carries no ID value, so the connector receives a row it did not load.
            unicorn.Save(benachrichtigung);
        }
    }
}
