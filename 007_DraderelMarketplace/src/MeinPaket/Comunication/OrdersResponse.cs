/*
 * Turns an XML order query response from the marketplace into the internal order model.
 * XmlSerializer fills OrdersResponse and its nested order, contact, address, entry, price and
 * consignment types, and GetBestellungen then walks the parsed orders. For each order it copies
 * the header values, builds the customer and delivery addresses and resolves every line item to
 * articles. Unless mapping is switched off, it matches items against the shop database (unicorn)
 * and, where needed, the wawi database, trying variant lookups, a shop id lookup and a numeric id
 * in parentheses inside the product id. A consignment whose status reads CANCELED attaches a
 * Storno to the order.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Utils;
using Draderel.Wawi.JTL;
using Draderel.Wawi.JTL.NewTable;
using Draderel.Wawi.JTL.Table;

namespace Draderel.Marketplace.MeinPaket.Comunication
{
    /// <summary>
    /// The root element queryResponse is bound in the orders namespace; only the product identifier
    /// fields of OrderEntry name a different namespace explicitly.
    /// </summary>
    [XmlRoot(ElementName = "queryResponse", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/orders")]
    public class OrdersResponse
    {
        /// <summary>
        /// Despite its name, this holds the repeated order elements of the response.
        /// GetBestellungen checks it for null, so a response with no order elements yields an empty
        /// result list.
        /// </summary>
        [XmlElement(ElementName = "order")]
        public List<Order> GetRequestStatuses { get; set; }

        /// <summary>
        /// Builds one Bestellung per parsed order, in response order. With noMapping set, line
        /// items carry only the raw product id and quantity and no database is touched; otherwise
        /// unicorn, wawi, the languages, features and shop settings are used to resolve each item
        /// to shop or wawi articles.
        /// </summary>
        public List<Interface.Bestellung> GetBestellungen(DatabaseConnector unicorn, UShop shop, DatabaseConnector wawi, List<Interface.Sprache> supportedLanguages, List<Interface.Features> supportedFeatures, ShopSettings shopSettings, bool noMapping = false)
        {
            var orderResponse = new List<Interface.Bestellung>();

            if (GetRequestStatuses != null)
            {
                foreach (var order in GetRequestStatuses)
                {
                    // Missing prices become zero and missing addresses become empty objects. The
                    // payment type is always Sonstige. The customer is built from the billing
                    // address and then overlaid with contact data (customer number, email, phone);
                    // contact data is dropped when there is no billing address.
                    var newOrder = new Bestellung()
                    {
                        Shop = shop.Convert(),
                        ShopId = order.OrderId,
                        Bestelldatum = order.OrderDateParsed,
                        Gesammtkosten = order.TotalPrice != null ? (decimal)order.TotalPrice.Value : decimal.Zero,
                        Versandkosten = order.TotalDeliveryCosts != null ? (decimal)order.TotalDeliveryCosts.Value : decimal.Zero,
                        VersandDienstleister = order.DeliveryMethod,
                        Zahlungsart = Zahlungsart.Sonstige,
                        Lieferanschrift = order.DeliveryAddress != null ? order.DeliveryAddress.ToAnschrift<Anschrift>() : new Anschrift(),
                        Kunde = order.BillingAddress != null ? (order.ContactData != null ? order.ContactData.ToAnschrift(order.BillingAddress.ToAnschrift<Kunde>()) : order.BillingAddress.ToAnschrift<Kunde>()) : new Kunde()
                    };

                    // Benutzername comes from the billing address customer id, whereas
                    // Kundennummer comes from the contact data customer id, so the two can differ.
                    if (order.BillingAddress != null)
                        newOrder.Kunde.Benutzername = order.BillingAddress.CustomerId;

                    if (order.OrderEntries != null)
                    {
                        foreach (var orderItem in order.OrderEntries)
                        {
                            // The raw product id serves both as the shop id for lookups and as the
                            // article number that wawi child articles are matched against.
                            var id = orderItem.ProductId;
                            // Without mapping, the item keeps only its shop id and quantity and no
                            // lookup runs.
                            if (noMapping)
                            {
                                newOrder.Artikel.Add(new Interface.Artikel()
                                {
                                    ShopId = orderItem.ProductId,
                                    Menge = orderItem.Quantity
                                });
                            }
                            else
                            {
                                // Ids marked as variants take the variant path directly, and the
                                // article is added whether or not UpdateForWawi finds a match. The
                                // continue skips the merged fallback below. Exceptions in this
                                // branch are not caught and leave the whole method.
                                if ((id.Contains("Variant-") || id.Contains("Vako-")))
                                {
                                    var art = orderItem.CreateArtikel<VakoArtikel>(id);
                                    UVariant.UpdateForWawi(unicorn, shop, art);
                                    newOrder.Artikel.Add(art);
                                    continue;
                                }

                                // merged records whether a lookup path has already added articles
                                // for this item; if it stays false, the plain art2 is added at the
                                // end.
                                var merged = false;
                                var art2 = orderItem.CreateArtikel<Artikel>(id);
                                // When the shop id is unknown to unicorn, the item is tried as a
                                // variant first and then by a wawi id written in parentheses in
                                // the product id.
                                if (!UArtikel.UpdateFromShopId(unicorn, shop, art2))
                                {
                                    // used is set only when the variant lookup succeeds, and it
                                    // stops the parenthesis path from running as well. An
                                    // exception here leaves used false, so that path is still
                                    // tried.
                                    var used = false;
                                    try
                                    {
                                        var vakoArt = orderItem.CreateArtikel<VakoArtikel>(id);
                                        if (UVariant.UpdateForWawi(unicorn, shop, vakoArt))
                                        {
                                            merged = true;
                                            newOrder.Artikel.Add(vakoArt);
                                            used = true;
                                        }
                                        else
                                        {
                                            // A failed variant lookup keeps the raw id as the
                                            // article number of the plain article, which is added
                                            // later if nothing else matches.
                                            art2.ArtikelNummer = id;
                                        }
                                    }
                                    catch (Exception ex) { Log.Warning(ex); }

                                    // For "Shirt (123)", IndexOf(" (") is 5, Substring(6) gives
                                    // "(123)", and stripping the brackets leaves "123", which
                                    // becomes WawiId 123. Text that is not numeric, such as "Shirt
                                    // (red)", makes Convert.ToInt32 throw; the outer catch logs
                                    // this verbosely and art2 is kept.
                                    if (!used && id.Contains(" (") && id.Contains(")"))
                                    {
                                        try
                                        {
                                            art2.WawiId = Convert.ToInt32(id.Substring(id.IndexOf(" (") + 1).Replace("(", String.Empty).Replace(")", String.Empty).Trim());
                                            if (UArtikel.UpdateFromWawiId(unicorn, shop, art2))
                                            {
                                                try
                                                {
                                                    // The wawi schema version picks the table: versions
                                                    // below JtlConnector.MinVersion read TArtikel2,
                                                    // newer ones read TArtikel, whose AddChildren call
                                                    // takes an extra argument of 1. Both branches then
                                                    // run the same child matching.
                                                    if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
                                                    {
                                                        var wawiArtikel = wawi.Select<TArtikel2>()
                                                                        .Where(TArtikel2.Columns.ID, art2.WawiId)
                                                                        .ExecuteFirst();

                                                        if (wawiArtikel != null)
                                                        {
                                                            // AddChildren is expected to fill art2.VakoArtikel.
                                                            // Only children whose ArtikelNummer equals the full
                                                            // product id are added, so several matches add
                                                            // several articles. With no match, merged stays
                                                            // false and the parent art2 is added instead.
                                                            wawiArtikel.AddChildren(wawi, unicorn, shop, supportedLanguages, new Dictionary<long, Artikel>(), art2, supportedFeatures, shopSettings);
                                                            if (art2.VakoArtikel != null)
                                                            {
                                                                foreach (var item in art2.VakoArtikel)
                                                                {
                                                                    if (TextUtils.HasContent(item.ArtikelNummer, false) && item.ArtikelNummer.Equals(id))
                                                                    {
                                                                        merged = true;
                                                                        newOrder.Artikel.Add(item);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        var wawiArtikel = wawi.Select<TArtikel>()
                                                                            .Where(TArtikel.Columns.ID, art2.WawiId)
                                                                            .ExecuteFirst();

                                                        if (wawiArtikel != null)
                                                        {
                                                            wawiArtikel.AddChildren(wawi, unicorn, shop, supportedLanguages, new Dictionary<long, Artikel>(), art2, supportedFeatures, shopSettings, 1);
                                                            if (art2.VakoArtikel != null)
                                                            {
                                                                foreach (var item in art2.VakoArtikel)
                                                                {
                                                                    if (TextUtils.HasContent(item.ArtikelNummer, false) && item.ArtikelNummer.Equals(id))
                                                                    {
                                                                        merged = true;
                                                                        newOrder.Artikel.Add(item);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex) { Log.Warning(ex); }
                                            }
                                            else
                                            {
                                                try
                                                {
                                                    var vakoArt = orderItem.CreateArtikel<VakoArtikel>(id);
                                                    vakoArt.WawiId = art2.WawiId;
                                                    if (UVariant.UpdateForWawi(unicorn, shop, vakoArt))
                                                    {
                                                        merged = true;
                                                        newOrder.Artikel.Add(vakoArt);
                                                    }
                                                    else
                                                    {
                                                        // Keeps the raw id as the article number when the
                                                        // wawi id variant retry also fails.
                                                        art2.ArtikelNummer = id;
                                                    }
                                                }
                                                catch (Exception ex) { Log.Warning(ex); }
                                            }
                                        }
                                        catch (Exception ex) { Log.ReleaseVerbose(ex); }
                                    }
                                }
                                else
                                {
                                    // Even when the shop id is found, the wawi children are
                                    // expanded, so a child whose article number equals the product
                                    // id replaces the parent. Any failure is logged and the parent
                                    // art2 is kept through the merged fallback.
                                    try
                                    {
                                        if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
                                        {
                                            var wawiArtikel = wawi.Select<TArtikel2>()
                                                            .Where(TArtikel2.Columns.ID, art2.WawiId)
                                                            .ExecuteFirst();

                                            if (wawiArtikel != null)
                                            {
                                                wawiArtikel.AddChildren(wawi, unicorn, shop, supportedLanguages, new Dictionary<long, Artikel>(), art2, supportedFeatures, shopSettings);
                                                if (art2.VakoArtikel != null)
                                                {
                                                    foreach (var item in art2.VakoArtikel)
                                                    {
                                                        if (TextUtils.HasContent(item.ArtikelNummer, false) && item.ArtikelNummer.Equals(id))
                                                        {
                                                            merged = true;
                                                            newOrder.Artikel.Add(item);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            var wawiArtikel = wawi.Select<TArtikel>()
                                                                .Where(TArtikel.Columns.ID, art2.WawiId)
                                                                .ExecuteFirst();

                                            if (wawiArtikel != null)
                                            {
                                                wawiArtikel.AddChildren(wawi, unicorn, shop, supportedLanguages, new Dictionary<long, Artikel>(), art2, supportedFeatures, shopSettings, 1);
                                                if (art2.VakoArtikel != null)
                                                {
                                                    foreach (var item in art2.VakoArtikel)
                                                    {
                                                        if (TextUtils.HasContent(item.ArtikelNummer, false) && item.ArtikelNummer.Equals(id))
                                                        {
                                                            merged = true;
                                                            newOrder.Artikel.Add(item);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex) { Log.Warning(ex); }
                                }

                                // This fallback ensures an item that reaches this point without a
                                // matching variant or child still yields the plain article.
                                if (!merged)
                                {
                                    newOrder.Artikel.Add(art2);
                                }
                            }
                        }
                    }

                    if (order.Consignment != null)
                    {
                        // cancel order
                        var status = order.Consignment.ConsignmentStatus;
                        // The status check ignores case through ToUpper, so "canceled" and
                        // "Canceled" both attach a Storno built from the order that has already
                        // been filled.
                        if (TextUtils.HasContent(status, false) && status.ToUpper().Equals("CANCELED"))
                            newOrder.Storno = new Storno(newOrder);
                    }

                    // Every parsed order is returned, including orders without entries or
                    // addresses.
                    orderResponse.Add(newOrder);
                }
            }

            return orderResponse;
        }
    }

    /// <summary>
    /// Bound to one order element. Dates are kept as raw strings and parsed only when read.
    /// </summary>
    public class Order
    {
        [XmlElement(ElementName = "orderId")]
        public string OrderId { get; set; }

        [XmlElement(ElementName = "orderDate")]
        public string OrderDate { get; set; }

        /// <summary>
        /// A read-only property, so XmlSerializer does not bind it. It parses the raw string on
        /// each access with the ISO-like pattern, e.g. "2020-01-31T14:05:00".
        /// </summary>
        public DateTime? OrderDateParsed
        {
            get
            {
                return this.OrderDate.ParseDate("yyyy-MM-ddTHH:mm:ss");
            }
        }

        [XmlElement(ElementName = "lastModificationDate")]
        public string LastModificationDate { get; set; }

        /// <summary>
        /// Parsed in the same way as OrderDateParsed; GetBestellungen does not read it.
        /// </summary>
        public DateTime? LastModificationDateParsed
        {
            get
            {
                return this.LastModificationDate.ParseDate("yyyy-MM-ddTHH:mm:ss");
            }
        }

        [XmlElement(ElementName = "totalPrice")]
        public Price TotalPrice { get; set; }

        [XmlElement(ElementName = "totalDeliveryCosts")]
        public Price TotalDeliveryCosts { get; set; }

        [XmlElement(ElementName = "deliveryMethod")]
        public string DeliveryMethod { get; set; }

        [XmlElement(ElementName = "contactData")]
        public ContactData ContactData { get; set; }

        [XmlElement(ElementName = "deliveryAddress")]
        public Address DeliveryAddress { get; set; }

        [XmlElement(ElementName = "billingAddress")]
        public Address BillingAddress { get; set; }

        [XmlElement(ElementName = "orderEntry")]
        public List<OrderEntry> OrderEntries { get; set; }

        [XmlElement(ElementName = "consignment")]
        public OrderConsignment Consignment { get; set; }
    }

    /// <summary>
    /// Contact details are kept separate from the addresses and merged into the customer in
    /// GetBestellungen.
    /// </summary>
    public class ContactData
    {
        [XmlElement(ElementName = "customerId")]
        public string CustomerId { get; set; }

        [XmlElement(ElementName = "email")]
        public string Email { get; set; }

        [XmlElement(ElementName = "phoneNumber")]
        public string PhoneNumber { get; set; }

        /// <summary>
        /// Writes the customer number, email and phone onto the passed customer, replacing any
        /// values the billing address conversion set, and returns that same instance.
        /// </summary>
        public Kunde ToAnschrift(Kunde kunde)
        {
            kunde.Kundennummer = this.CustomerId;
            kunde.Email = this.Email;
            kunde.Telefon = this.PhoneNumber;

            return kunde;
        }
    }

    /// <summary>
    /// Used for both delivery and billing addresses; GetBestellungen converts it generically,
    /// either to a delivery Anschrift or to a Kunde.
    /// </summary>
    public class Address
    {
        [XmlElement(ElementName = "customerId")]
        public string CustomerId { get; set; }

        [XmlElement(ElementName = "packstationId")]
        public string PackstationId { get; set; }

        [XmlElement(ElementName = "salutation")]
        public string Salutation { get; set; }

        [XmlElement(ElementName = "firstName")]
        public string FirstName { get; set; }

        [XmlElement(ElementName = "lastName")]
        public string LastName { get; set; }

        /// <summary>
        /// The property is named Titel, but it is bound to the title element.
        /// </summary>
        [XmlElement(ElementName = "title")]
        public string Titel { get; set; }

        [XmlElement(ElementName = "company")]
        public string Company { get; set; }

        [XmlElement(ElementName = "street")]
        public string Street { get; set; }

        [XmlElement(ElementName = "houseNumber")]
        public string HouseNumber { get; set; }

        [XmlElement(ElementName = "addressAddition")]
        public string AddressAddition { get; set; }

        [XmlElement(ElementName = "zipCode")]
        public string ZipCode { get; set; }

        [XmlElement(ElementName = "city")]
        public string City { get; set; }

        [XmlElement(ElementName = "country")]
        public string Country { get; set; }
    }

    /// <summary>
    /// One order line. Only ProductId and Quantity are read by GetBestellungen; the ids, name and
    /// prices are parsed but not mapped.
    /// </summary>
    public class OrderEntry
    {
        /// <summary>
        /// The three product identifier elements are bound in the common namespace rather than the
        /// orders namespace.
        /// </summary>
        [XmlElement(ElementName = "productId", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common")]
        public string ProductId { get; set; }

        [XmlElement(ElementName = "meinPaketId", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common")]
        public string MeinPaketId { get; set; }

        [XmlElement(ElementName = "ean", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common")]
        public string Ean { get; set; }

        [XmlElement(ElementName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The quantity is copied to Menge unchanged, including zero.
        /// </summary>
        [XmlElement(ElementName = "quantity")]
        public long Quantity { get; set; }

        [XmlElement(ElementName = "basePrice")]
        public Price BasePrice { get; set; }

        [XmlElement(ElementName = "totalPrice")]
        public Price TotalPrice { get; set; }
    }

    /// <summary>
    /// A money amount whose element text is the number and whose currency attribute is kept as a
    /// string. GetBestellungen reads only Value, cast to decimal.
    /// </summary>
    public class Price
    {
        [XmlAttribute(AttributeName = "currency")]
        public string Currency { get; set; }

        /// <summary>
        /// Carries the element text. On read, "12.5" parses to 12.5 using the invariant culture, so
        /// a comma decimal is not accepted; on write, 12.5 is formatted as "12.50".
        /// </summary>
        [XmlText]
        public string ValueFormatted
        {
            get
            {
                return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.00}", Value);
            }
            set
            {
                // Parse failures fall back to 0.0 through CatchParseErrors, so an amount that
                // cannot be read becomes zero.
                this.Value = value.CatchParseErrors((v) =>
                {
                    return Double.Parse(v, System.Globalization.CultureInfo.InvariantCulture);
                }, 0.0);
            }
        }

        /// <summary>
        /// Excluded from XML so the amount is only bound through ValueFormatted.
        /// </summary>
        [XmlIgnore]
        public double Value { get; set; }
    }

    /// <summary>
    /// The XML type name is set to consignment.
    /// </summary>
    [XmlType(TypeName = "consignment")]
    public class OrderConsignment
    {
        [XmlElement(ElementName = "consignmentId")]
        public string ConsignmentId { get; set; }

        /// <summary>
        /// GetBestellungen compares this with CANCELED to decide whether the order gets a Storno;
        /// other values are ignored.
        /// </summary>
        [XmlElement(ElementName = "consignmentStatus")]
        public string ConsignmentStatus { get; set; }
    }
}
