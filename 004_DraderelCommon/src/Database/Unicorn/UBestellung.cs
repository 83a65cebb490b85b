/*
 * Keeps the processing state of each order in tBestellung: flags for sent, paid, canceled,
 * finished, statistic, feedback, order confirmation, tracking and in-logistics, plus ids, date,
 * value, customer number and a JSON list of marketplace article ids. Rows are scoped by the
 * Playground flag from the shop's settings and by shop id. GetOrCreate finds an order by Wawi id,
 * then by marketplace order id, and otherwise builds a new unsaved object. Each SetX method loads
 * or creates the row, writes one flag and saves it, and some then also mark the order finished
 * from the flags on the passed order. The query methods return rows still waiting for a step, and
 * two maintenance methods merge flags across duplicate rows and finish old paid and sent rows.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Draderel.Common.Logging;
using Draderel.Utils;

namespace Draderel.Common.Database.Unicorn
{
    public sealed class UBestellung : UnicornTable
    {
        /// <summary>
        /// The property accessors below use these indexes as literal numbers, so renumbering the
        /// enum also means changing those literals.
        /// </summary>
        public enum Columns
        {
            ID = 0,
            Playground = 1,
            Marketplace = 2,
            ShopId = 3,
            WawiOrderId = 4,
            MarketplaceOrderId = 5,
            OrderDate = 6,
            Value = 7,
            Send = 8,
            Paid = 9,
            Canceled = 10,
            Finished = 11,
            Statistic = 12,
            Feedback = 13,
            OrderConfirmation = 14,
            KdNrMarketplace = 15,
            ShopArtIds = 16,
            Tracking = 17,
            InLogistics = 18
        }

        public UBestellung()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tBestellung";

        public bool Playground
        {
            // The "as bool? == true" pattern makes a null or non-bool cell read as false; every
            // flag property uses it.
            get { return this[1] as bool? == true; }
            private set { this[1] = value; }
        }

        public string Marketplace
        {
            get { return (string)this[2]; }
            private set { this[2] = value; }
        }

        public int ShopId
        {
            get { return GetInt32(3); }
            private set { this[3] = value; }
        }

        public long WawiOrderId
        {
            get { return GetInt64(4); }
            // This is the only setter that is not private; Save and Create both assign it from the
            // order's WawiId.
            set { this[4] = value; }
        }

        public string MarketplaceOrderId
        {
            get { return (string)this[5]; }
            private set { this[5] = value; }
        }

        public DateTime? OrderDate
        {
            get { return (DateTime?)this[6]; }
            private set { this[6] = value; }
        }

        public decimal Value
        {
            get { return GetDecimal(7); }
            private set { this[7] = value; }
        }

        public bool Send
        {
            get { return this[8] as bool? == true; }
            private set { this[8] = value; }
        }

        public bool Paid
        {
            get { return this[9] as bool? == true; }
            private set { this[9] = value; }
        }

        public bool Canceled
        {
            get { return this[10] as bool? == true; }
            private set { this[10] = value; }
        }

        public bool Finished
        {
            get { return this[11] as bool? == true; }
            private set { this[11] = value; }
        }

        public bool Statistic
        {
            get { return this[12] as bool? == true; }
            private set { this[12] = value; }
        }

        public bool Feedback
        {
            get { return this[13] as bool? == true; }
            private set { this[13] = value; }
        }

        public bool OrderConfirmation
        {
            get { return this[14] as bool? == true; }
            private set { this[14] = value; }
        }

        public string KdNrMarketplace
        {
            get { return (string)this[15]; }
            private set { this[15] = value; }
        }

        public List<string> ShopArtIds
        {
            // Returns a new list on each read, so adding to it does not change the row; assign the
            // list back through the setter.
            get
            {
                var list = new List<string>();
                try
                {
                    // A null cell yields an empty list. Text that cannot be parsed is logged as a
                    // warning and also yields an empty list instead of throwing.
                    var s = (string)this[16];
                    if (s != null)
                    {
                        list = JsonConvert.DeserializeObject<List<string>>(s);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex);
                }
                return list;
            }
            set
            {
                // The whole list is written as JSON text, for example ["A1","B2"], and replaces
                // any earlier value.
                this[16] = JsonConvert.SerializeObject(value);
            }
        }

        public bool Tracking
        {
            get { return this[17] as bool? == true; }
            private set { this[17] = value; }
        }

        public bool InLogistics
        {
            get { return this[18] as bool? == true; }
            private set { this[18] = value; }
        }

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.Playground, "bPlayground");
            RegisterColumn((int)Columns.Marketplace, "cMarketplace");
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.WawiOrderId, "cWawiOrderId");
            RegisterColumn((int)Columns.MarketplaceOrderId, "cMarketplaceOrderId");
            RegisterColumn((int)Columns.OrderDate, "dOrderDate");
            RegisterColumn((int)Columns.Value, "fValue");
            RegisterColumn((int)Columns.Send, "bSend");
            RegisterColumn((int)Columns.Paid, "bPaid");
            RegisterColumn((int)Columns.Canceled, "bCanceled");
            RegisterColumn((int)Columns.Finished, "bFinished");
            RegisterColumn((int)Columns.Statistic, "bStatistic");
            RegisterColumn((int)Columns.Feedback, "bFeedback");
            RegisterColumn((int)Columns.OrderConfirmation, "bOrderConfirmation");
            RegisterColumn((int)Columns.KdNrMarketplace, "cKdNrMarketplace");
            RegisterColumn((int)Columns.ShopArtIds, "cShopArtIds");
            RegisterColumn((int)Columns.Tracking, "bTracking");
            RegisterColumn((int)Columns.InLogistics, "bInLogistics");
        }

        /// <summary>
        /// Builds an interface order with only ids, date, value and shop filled in; flags and
        /// customer data are not copied.
        /// </summary>
        public Interface.Bestellung ToBestellung(DatabaseConnector unicorn)
        {
            var b = new Interface.Bestellung();

            b.WawiId = WawiOrderId;
            // The interface's ShopId holds the marketplace order id. Save and GetByShopId use the
            // same mapping in the other direction.
            b.ShopId = MarketplaceOrderId;
            // A row without an order date gets the current time rather than null.
            b.Bestelldatum = OrderDate ?? DateTime.Now;
            b.Gesammtkosten = Value;
            // The shop is looked up again by the stored ShopId instead of being passed in.
            var shop = UShop.GetShop(unicorn, ShopId);
            b.Shop = shop.Convert();

            return b;
        }

        /// <summary>
        /// Each Set call below loads (or creates) and saves the row on its own, so this method may
        /// write the row up to three times.
        /// </summary>
        public static void SetSend(DatabaseConnector unicorn, UShop shop, Interface.Bestellung bestellung, bool value, bool withTackingId)
        {
            Set(unicorn, shop, bestellung, Columns.Send, value);
            if (withTackingId)
            {
                // Tracking gets the same value as Send and is written only when withTackingId is
                // true.
                Set(unicorn, shop, bestellung, Columns.Tracking, value);
            }

            //Abschluss prüfen wenn Bezahlt
            if (bestellung.Paid || bestellung.Bezahlt)
                SetFinished(unicorn, shop, bestellung, true);
        }

        /// <summary>
        /// The finish check reads the Send flag of the passed order object, not the Send column
        /// stored in the table.
        /// </summary>
        public static void SetPaid(DatabaseConnector unicorn, UShop shop, Interface.Bestellung bestellung, bool value)
        {
            Set(unicorn, shop, bestellung, Columns.Paid, value);

            //Abschluss prüfen wenn Verschickt
            if (bestellung.Send)
                SetFinished(unicorn, shop, bestellung, true);
        }

        public static void SetCanceled(DatabaseConnector unicorn, UShop shop, Interface.Bestellung bestellung, bool value)
        {
            // Canceling clears Statistic first; a false value leaves Statistic as it is.
            if (value)
                Set(unicorn, shop, bestellung, Columns.Statistic, false);
            Set(unicorn, shop, bestellung, Columns.Canceled, value);
            // Finished is set to true on every call, whether value is true or false.
            SetFinished(unicorn, shop, bestellung, true);
        }

        public static void SetFinished(DatabaseConnector unicorn, UShop shop, Interface.Bestellung bestellung, bool value)
        {
            Set(unicorn, shop, bestellung, Columns.Finished, value);
        }

        public static void SetStatistic(DatabaseConnector unicorn, UShop shop, Interface.Bestellung bestellung, bool value)
        {
            Set(unicorn, shop, bestellung, Columns.Statistic, value);

            //Abschluss prüfen wenn bezahlt und Verschickt oder Storniert
            if (((bestellung.Paid || bestellung.Bezahlt) && bestellung.Send) || bestellung.Canceled)
                SetFinished(unicorn, shop, bestellung, true);
        }

        public static void SetFeedback(DatabaseConnector unicorn, UShop shop, Interface.Bestellung bestellung, bool value)
        {
            Set(unicorn, shop, bestellung, Columns.Feedback, value);
        }

        public static void SetOrderConfirmation(DatabaseConnector unicorn, UShop shop, Interface.Bestellung bestellung, bool value)
        {
            Set(unicorn, shop, bestellung, Columns.OrderConfirmation, value);
        }

        public static void SetInLogistics(DatabaseConnector unicorn, UShop shop, Interface.Bestellung bestellung, bool value)
        {
            Set(unicorn, shop, bestellung, Columns.InLogistics, value);
        }

        /// <summary>
        /// A missing row is created and saved here. Because every call reloads the row, flags
        /// written by earlier calls stay in place.
        /// </summary>
        private static void Set(DatabaseConnector unicorn, UShop shop, Interface.Bestellung bestellung, Columns column, bool value)
        {
            var uOrder = GetOrCreate(unicorn, shop, bestellung);
            uOrder[(int)column] = value;
            unicorn.Save(uOrder);
        }

        public static bool GetInLogistics(DatabaseConnector unicorn, UShop shop, Interface.Bestellung bestellung)
        {
            // Settings are loaded on each call so that only rows in the current playground mode
            // are matched.
            var settings = SettingsConnector.LoadSettings(unicorn, shop, false);
            // Returns true only if some row for this mode, shop and Wawi id has InLogistics set.
            return unicorn.Select<UBestellung>()
                .Where(Columns.Playground, settings.UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.WawiOrderId, bestellung.WawiId)
                .Where(Columns.InLogistics, true)
                .ExecuteFirst() != null;
        }

        /// <summary>
        /// Selects rows whose Paid flag is still false and that are not canceled, in the current
        /// mode for this shop.
        /// </summary>
        public static List<UBestellung> GetBezahlt(DatabaseConnector unicorn, UShop shop)
        {
            var settings = SettingsConnector.LoadSettings(unicorn, shop, false);
            return unicorn.Select<UBestellung>()
                .Where(Columns.Playground, settings.UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Paid, false)
                .Where(Columns.Canceled, false)
                .Execute();
        }

        /// <summary>
        /// Selects rows whose Send flag is still false and that are not canceled, in the current
        /// mode for this shop.
        /// </summary>
        public static List<UBestellung> GetVersand(DatabaseConnector unicorn, UShop shop)
        {
            var settings = SettingsConnector.LoadSettings(unicorn, shop, false);
            return unicorn.Select<UBestellung>()
                .Where(Columns.Playground, settings.UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Send, false)
                .Where(Columns.Canceled, false)
                .Execute();
        }

        public static List<UBestellung> GetWithoutTracking(DatabaseConnector unicorn, UShop shop)
        {
            var settings = SettingsConnector.LoadSettings(unicorn, shop, false);
            return unicorn.Select<UBestellung>()
                .Where(Columns.Playground, settings.UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Send, true)//Wenn zusätzlich TrackingID setzen, dann
                .Where(Columns.Tracking, false)//gefundene Bestellung einmalig versenden
                .Where(Columns.Canceled, false)
                .Execute();
        }

        /// <summary>
        /// Selects rows that are sent and paid, not canceled, and still have Feedback false.
        /// </summary>
        public static List<UBestellung> GetFeedback(DatabaseConnector unicorn, UShop shop)
        {
            var settings = SettingsConnector.LoadSettings(unicorn, shop, false);
            return unicorn.Select<UBestellung>()
                .Where(Columns.Playground, settings.UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Send, true)
                .Where(Columns.Paid, true)
                .Where(Columns.Canceled, false)
                .Where(Columns.Feedback, false)
                .Execute();
        }

        /// <summary>
        /// An existing row is updated in place; a new one comes from Create. Playground is set only
        /// at creation and is never changed here.
        /// </summary>
        public static void Save(DatabaseConnector unicorn, UShop shop, Interface.Bestellung bestellung)
        {
            var uOrder = GetOrCreate(unicorn, shop, bestellung);

            //bestehende Order updaten
            uOrder.ShopId = (int)bestellung.Shop.Id;
            // The marketplace is stored as the enum member's name text.
            uOrder.Marketplace = bestellung.Shop.Marketplace.ToString();
            uOrder.WawiOrderId = bestellung.WawiId;
            uOrder.MarketplaceOrderId = bestellung.ShopId;
            uOrder.OrderDate = bestellung.Bestelldatum;
            uOrder.Value = bestellung.Gesammtkosten;

            // The customer number is overwritten only when the incoming order has one, so a number
            // that is already stored survives an order without a customer.
            if (bestellung.Kunde != null && bestellung.Kunde.Kundennummer.HasContent())
            {
                uOrder.KdNrMarketplace = bestellung.Kunde.Kundennummer;
            }

            //Artikelnummern vom Marktplatz
            if (bestellung.Artikel != null)
            {
                var shopIds = new List<string>();
                foreach (var artikel in bestellung.Artikel)
                {
                    if (artikel.ShopId.HasContent())
                    {
                        shopIds.Add(artikel.ShopId);
                    }
                }

                // The stored article id list is replaced only when at least one article has a
                // marketplace id; otherwise the old list is kept.
                if (shopIds.Count > 0)
                {
                    uOrder.ShopArtIds = shopIds;
                }
            }

            unicorn.Save(uOrder);
        }

        /// <summary>
        /// Lookup order: Wawi id, then marketplace order id, then a new object. The created object
        /// is not saved here; Set and Save save it. Example: an order with WawiId 0 and marketplace
        /// id "123-45" skips the first lookup and matches on MarketplaceOrderId.
        /// </summary>
        public static UBestellung GetOrCreate(DatabaseConnector unicorn, UShop shop, Interface.Bestellung bestellung)
        {
            return GetByWawiId(unicorn, shop, bestellung) ?? GetByShopId(unicorn, shop, bestellung) ?? Create(unicorn, shop, bestellung);
        }

        public static UBestellung GetByWawiId(DatabaseConnector unicorn, UShop shop, Interface.Bestellung bestellung)
        {
            // A Wawi id of zero or less counts as absent, so no lookup is made on it.
            if (bestellung.WawiId <= 0)
                return null;

            var settings = SettingsConnector.LoadSettings(unicorn, shop, false);
            return unicorn.Select<UBestellung>()
                .Where(Columns.Playground, settings.UsePlayground)
                .Where(Columns.WawiOrderId, bestellung.WawiId)
                .Where(Columns.ShopId, shop.Id)
                .ExecuteFirst();
        }

        public static UBestellung GetByShopId(DatabaseConnector unicorn, UShop shop, Interface.Bestellung bestellung)
        {
            // An empty marketplace order id counts as absent, so no lookup is made on it.
            if (!bestellung.ShopId.HasContent())
                return null;

            var settings = SettingsConnector.LoadSettings(unicorn, shop, false);
            return unicorn.Select<UBestellung>()
                .Where(Columns.Playground, settings.UsePlayground)
                .Where(Columns.MarketplaceOrderId, bestellung.ShopId)
                .Where(Columns.ShopId, shop.Id)
                .ExecuteFirst();
        }

        public static UBestellung Create(DatabaseConnector unicorn, UShop shop, Interface.Bestellung bestellung)
        {
            var settings = SettingsConnector.LoadSettings(unicorn, shop, false);
            // ShopId and Marketplace come from the order's own Shop, while the lookups above
            // filter on the shop parameter's Id.
            var uOrder = new UBestellung
            {
                Playground = settings.UsePlayground,
                ShopId = (int)bestellung.Shop.Id,
                Marketplace = bestellung.Shop.Marketplace.ToString(),
                WawiOrderId = bestellung.WawiId,
                MarketplaceOrderId = bestellung.ShopId,
                OrderDate = bestellung.Bestelldatum,
                Value = bestellung.Gesammtkosten,
                Send = false,
                Paid = bestellung.BestellStatus == Interface.Status.Bezahlt,
                Canceled = false,
                Finished = false,
                Statistic = false,
                Feedback = false,
                OrderConfirmation = false,
                Tracking = false,
                InLogistics = false,
            };
            return uOrder;
        }

        /// <summary>
        /// Rows are merged, not removed: the flags of all rows sharing mode, shop and Wawi id are
        /// OR-combined, and each row is saved with the result. Example: one copy with Send true and
        /// another with Paid true both end with Send and Paid true.
        /// </summary>
        public static void DeleteOldDuplicates(DatabaseConnector unicorn)
        {
            try
            {
                // The grouping here does not filter on playground or shop; the merge below only
                // joins copies of the same mode and shop.
                var duplicates = unicorn.Select<UBestellung>().WhereRaw(Columns.WawiOrderId, "in (select cWawiOrderId from tBestellung group by cWawiOrderId having count(cWawiOrderId) > 1)").Execute();
                if (duplicates != null && duplicates.Count > 0)
                {
                    // Each member of a duplicate group appears in this list, so a group of n rows
                    // is merged n times with the same result.
                    foreach (var item in duplicates)
                    {
                        var send = false;
                        var paid = false;
                        var canceled = false;
                        var finished = false;
                        var statistic = false;

                        // Rows without a Wawi id are skipped, so copies keyed only by marketplace
                        // order id are never merged.
                        if (item.WawiOrderId <= 0)
                            continue;

                        var uOrders = unicorn.Select<UBestellung>()
                            .Where(Columns.Playground, item.Playground)
                            .Where(Columns.ShopId, item.ShopId)
                            .Where(Columns.WawiOrderId, item.WawiOrderId)
                            .Execute();
                        if (uOrders != null && uOrders.Count > 0)
                        {
                            // A failure while merging one group is logged, and the loop moves on
                            // to the next item.
                            try
                            {
                                foreach (var uo in uOrders)
                                {
                                    if (uo.Send)
                                        send = true;
                                    if (uo.Paid)
                                        paid = true;
                                    if (uo.Canceled)
                                        canceled = true;
                                    if (uo.Finished)
                                        finished = true;
                                    if (uo.Statistic)
                                        statistic = true;
                                }

                                foreach (var uo in uOrders)
                                {
                                    uo.Send = send;
                                    uo.Paid = paid;
                                    uo.Canceled = canceled;
                                    uo.Finished = finished;
                                    uo.Statistic = statistic;

                                    unicorn.Save(uo);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning(e);
            }
        }

        //Bestehende alte Einträge setzen
        public static void SetAllOldFinished(DatabaseConnector unicorn)
        {
            try
            {
                var uOrders = unicorn.Select<UBestellung>()
                    .Where(Columns.Finished, false)
                    .Where(Columns.Paid, true)
                    .Where(Columns.Send, true)
                    .Execute();

                if (uOrders != null)
                {
                    foreach (var uOrder in uOrders)
                    {
                        // Each save has its own try block, so one failing row is logged and the
                        // remaining rows are still processed.
                        try
                        {
                            uOrder.Finished = true;
                            unicorn.Save(uOrder);
                        }
                        catch (Exception e)
                        {
                            Log.Warning(e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning(e);
            }
        }
    }
}
