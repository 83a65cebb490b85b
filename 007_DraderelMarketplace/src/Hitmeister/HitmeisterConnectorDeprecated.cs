/*
 * Connects a shop to the Hitmeister seller API through signed form posts. Articles are inserted or
 * deleted, orders are read from a CSV sales export, and units are marked sent or cancelled.
 * OnCreate has to run first, since it loads the settings and the client and secret keys that
 * Prepare and Bestellungen use. Every call goes through Request or CsvRequest, which sign the
 * parameter dictionary and post it. XML replies become HitmeisterResponse objects whose errors
 * reach onError as ItemError entries. Article shop ids are kept as "ean;offer id" so deletion,
 * shipping and order matching can split them again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Utils;

namespace Draderel.Marketplace.Hitmeister
{
    public class HitmeisterConnectorDeprecated : MarketplaceConnector
    {
        /// <summary>
        /// Client key and secret key, both filled by OnCreate. The secret only enters the signature
        /// and is never added to the posted parameters.
        /// </summary>
        private string ident = "", accessKey = "";
        /// <summary>
        /// Shop settings loaded in OnCreate; Bestellungen reads the order window and the attribute
        /// inheritance flag from them.
        /// </summary>
        private ShopSettings set;

        public HitmeisterConnectorDeprecated(UShop shop)
            : base(shop, "Hitmeister", Features.PostableArtikel)
        {

        }

        public override void OnCreate()
        {
            base.OnCreate();
            set = SettingsConnector.LoadSettings(unicorn, Shop, false);
            var access = set.Access.To<HitmeisterAccess>();
            ident = access.ClientKey;
            accessKey = access.SecretKey;
        }

        /// <summary>
        /// Adding and updating use the same insert call.
        /// </summary>
        public override void AddArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            UploadArtikel(artikel, onSuccess, onError);
        }

        public override void SetArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            UploadArtikel(artikel, onSuccess, onError);
        }

        public void UploadArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            var unit = BuildArtikelParameters(artikel);
            var response = Request("insert", unit);

            // On success the shop id is reported as "ean;shopId" unless it already holds a
            // semicolon. For example, Ean 4006381333931 with ShopId A-17 gives
            // "4006381333931;A-17"; DeleteArtikel relies on that form.
            if (response.Errors.Count == 0)
                onSuccess.Invoke(artikel.ShopId.Contains(";") ? artikel.ShopId : string.Format("{0};{1}", artikel.Ean, artikel.ShopId));
            else
                onError.Invoke(response.Errors.Map(error => new ItemError(error.Id + ": " + error.Text, false)));
        }

        public override void DeleteArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            var parameters = new Dictionary<string, object>();

            string[] split = artikel.ShopId.Split(';');
            // A shop id without a semicolon sends no request and invokes neither callback.
            if (split.Length > 1)
            {
                parameters["ean"] = split[0];
                parameters["offer_id"] = split[1];

                var response = Request("delete", parameters);
                if (response.Errors.Count == 0)
                    onSuccess.Invoke(null);
                else
                    onError.Invoke(response.Errors.Map(error => new ItemError(error.Id + ": " + error.Text, false)));
            }
        }

        private Dictionary<string, object> BuildArtikelParameters(Artikel artikel)
        {
            var unit = new Dictionary<string, object>();

            unit["ean"] = artikel.Ean;
            // Condition is always sent as 100 here, and the price comes from Preis rather than
            // from FinalPreis as in HitmeisterUpdateArtikel.
            unit["condition"] = 100;
            unit["price"] = (int)Math.Round(artikel.Preis * 100);
            unit["comment"] = artikel.Name;
            unit["offer_id"] = GetOfferId(artikel);
            unit["location"] = "DE";
            unit["count"] = artikel.Lagerbestand;
            unit["delivery_time"] = GetLieferZeit(artikel.Lieferzeit);

            // Here the percent is a discount: 20 gives factor 0.8, so a Preis of 10.00 yields a
            // minimum of 800 cents. Text that fails to parse counts as 0 and adds no minimum.
            if (artikel.FunktionsAttribute.ContainsKey("repricerminimumpricePercent"))
            {
                var percent = TextUtils.CatchParseErrors(artikel.FunktionsAttribute.Get("repricerminimumpricePercent", "0"), decimal.Parse, 0);
                if (percent > 0 && percent < 100)
                {
                    var factor = (100 - percent) / 100;
                    if (factor > 0 && factor < 1)
                        unit["minimum_price_cs"] = (int)Math.Round(artikel.Preis * factor * 100);
                }
            }

            return unit;
        }

        /// <summary>
        /// Takes the part after the first semicolon, so "4006381333931;A-17" gives "A-17" and a
        /// trailing semicolon gives an empty id. Without a semicolon the whole shop id is the offer
        /// id.
        /// </summary>
        private static string GetOfferId(Artikel artikel)
        {
            if (artikel.ShopId.Contains(";"))
            {
                string[] split = artikel.ShopId.Split(';');
                if (split.Length > 1)
                    return split[1];
            }
            return artikel.ShopId;
        }

        /// <summary>
        /// Same day buckets as HitmeisterUpdateArtikel.GetLieferZeit, from "a" for under 2 days to
        /// "g" for 29 days or more.
        /// </summary>
        private static string GetLieferZeit(int days)
        {
            if (days < 2)
                return "a";
            if (days < 4)
                return "b";
            if (days < 7)
                return "c";
            if (days < 11)
                return "d";
            if (days < 15)
                return "e";
            if (days < 29)
                return "f";
            return "g";
        }

        public override List<Bestellung> Bestellungen
        {
            get
            {
                var bestellungen = new List<Bestellung>();

                var parameters = new Dictionary<string, object>();
                // The export window reaches back the configured number of days, capped at 30, and
                // ends now in local time.
                var days = Math.Min(set.BestellungZeitraum, 30);
                parameters["time_from"] = DateTime.Now.AddDays(-days);
                parameters["time_to"] = DateTime.Now;

                var csv = CsvRequest("sales_export", parameters);
                // Each CSV row becomes its own Bestellung with a single article, so several units
                // of one order number arrive as separate entries sharing that ShopId.
                for (int i = 0; i < csv.Values.Length; i++)
                {
                    var bestellung = new Bestellung();
                    bestellung.ShopId = csv[i, "order_number"];
                    bestellung.Shop = Shop.Convert();

                    bestellung.BestellStatus = ParseStatus(csv[i, "payment"]);
                    bestellung.Zahlungsart = Zahlungsart.Hitmeister;
                    // The export gives amounts in cents, hence the division by 100; text that
                    // fails to parse counts as 0.
                    bestellung.Versandkosten = TextUtils.CatchParseErrors(csv[i, "shipping_charges"], decimal.Parse, 0) / 100;
                    bestellung.Kunde = new Kunde
                    {
                        Vorname = csv[i, "billing_firstname"],
                        Nachname = csv[i, "billing_lastname"],
                        Email = csv[i, "email"],
                        Firma = csv[i, "billing_company_name"],
                        Adresse = new Adresse
                        {
                            Straße = csv[i, "billing_street"],
                            Hausnummer = csv[i, "billing_housenr"],
                            Anmerkung = csv[i, "billing_address_details"],
                            PLZ = csv[i, "billing_zipcode"],
                            Ort = csv[i, "billing_place"],
                            Land = Land.GetLand(csv[i, "billing_country"])
                        }
                    };

                    bestellung.Lieferanschrift = new Anschrift
                    {
                        Vorname = csv[i, "shipping_firstname"],
                        Nachname = csv[i, "shipping_lastname"],
                        Firma = csv[i, "shipping_company_name"],
                        Adresse = new Adresse
                        {
                            Straße = csv[i, "shipping_street"],
                            Hausnummer = csv[i, "shipping_housenr"],
                            Anmerkung = csv[i, "shipping_address_details"],
                            PLZ = csv[i, "shipping_zipcode"],
                            Ort = csv[i, "shipping_place"],
                            Land = Land.GetLand(csv[i, "shipping_country"])
                        }
                    };

                    var orderDate = csv[i, "order_timestamp"];
                    // An empty timestamp leaves Bestelldatum unset. Any other text must match the
                    // exact pattern, or ParseExact throws a FormatException.
                    if (orderDate.HasContent())
                        bestellung.Bestelldatum = DateTime.ParseExact(orderDate, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                    var artikel = new Artikel();
                    artikel.Ean = csv[i, "ean"];
                    artikel.Preis = TextUtils.CatchParseErrors(csv[i, "price"], decimal.Parse, 0) / 100;
                    // Uses the same "ean;offer id" form as uploads, so the lookup below can match
                    // the listed article. id_unit is kept for later shipping and cancellation
                    // calls.
                    artikel.ShopId = string.Format("{0};{1}", csv[i, "ean"], csv[i, "id_offer"]);
                    artikel.OrderItemId = csv[i, "id_unit"];

                    var vakoArtikel = new VakoArtikel(artikel, set.InheritAttributeToParent);
                    vakoArtikel.ShopId = artikel.ShopId;

                    // If the variant lookup returns true, the variant is attached to the article;
                    // otherwise the plain article goes to UArtikel.UpdateFromShopId.
                    if (UVariant.UpdateFromShopIdAndParent(unicorn, Shop, vakoArtikel))
                        artikel.VakoArtikel.Add(vakoArtikel);
                    else
                        UArtikel.UpdateFromShopId(unicorn, Shop, artikel);

                    bestellung.Artikel.Add(artikel);
                    bestellungen.Add(bestellung);
                }

                return bestellungen;
            }
        }

        /// <summary>
        /// Payment values "cod" and "done", in any letter case, give Offen. Anything else,
        /// including null or empty, gives Unbezahlt.
        /// </summary>
        private static Status ParseStatus(string status)
        {
            if (status.HasContent())
            {
                string lower = status.ToLower();
                if (lower == "cod" || lower == "done")
                    return Status.Offen;
            }
            return Status.Unbezahlt;
        }

        public override void SetVersendet(BestellVersandInfo bestellVersandInfo, Action<VersandInfo> onSuccess, Action<List<ItemError>> onError)
        {
            // Records any failed unit so onSuccess fires only when every request succeeded.
            // onError can fire once per failed unit.
            var failed = false;
            foreach (LieferscheinVersandInfo lieferscheinVersandInfo in bestellVersandInfo.LieferscheinVersandInfos)
            {
                foreach (Artikel artikel in lieferscheinVersandInfo.Artikel)
                {
                    // Without shipping info the unit is still marked sent, just with no carrier,
                    // tracking number, method or date.
                    var versandInfo = lieferscheinVersandInfo.GetSomeVersandInfo(lieferscheinVersandInfo);

                    var parameters = new Dictionary<string, object>();
                    parameters["ean"] = artikel.Ean;
                    parameters["offer_id"] = GetOfferId(artikel);
                    parameters["id_unit"] = artikel.OrderItemId;

                    if (versandInfo != null)
                    {
                        parameters["carrier_code"] = MapVersandDienstleister(versandInfo.TryMapVersandDienstleister());
                        parameters["tracking_number"] = versandInfo.TrackingNummer;
                        parameters["ship_method"] = versandInfo.Express ? "Express" : "Normal";
                        if (versandInfo.Versanddatum.HasValue)
                            parameters["ship_date"] = string.Format("{0:yyyy-MM-dd}", versandInfo.Versanddatum);
                    }

                    var result = Request("mark_unit_sent", parameters);
                    if (result.Errors.Count != 0)
                    {
                        failed = true;
                        onError.Invoke(result.Errors.Map(error => new ItemError(error.Id + ": " + error.Text, false)));
                    }
                }
            }

            if (!failed)
                onSuccess.Invoke(null);
        }

        /// <summary>
        /// DPD, FedEx, DHL, UPS and GoFor are sent as their upper-cased enum name, so GoFor becomes
        /// "GOFOR". Hermes is sent as written, Deutsche Post and TNT get fixed names, and any other
        /// carrier maps to null.
        /// </summary>
        private static string MapVersandDienstleister(VersandDienstleister versandDienstleister)
        {
            switch (versandDienstleister)
            {
                case VersandDienstleister.DPD:
                case VersandDienstleister.FedEx:
                case VersandDienstleister.DHL:
                case VersandDienstleister.UPS:
                case VersandDienstleister.GoFor:
                    return versandDienstleister.ToString().ToUpper();

                case VersandDienstleister.Hermes:
                    return versandDienstleister.ToString();

                case VersandDienstleister.DeutschePost:
                    return "Deutsche Post";

                case VersandDienstleister.TNT:
                    return "trans-o-flex";

                default:
                    return null;
            }
        }

        public override void SetStorno(Storno storno, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            // Each unit is cancelled on its own, so onSuccess or onError is invoked once per
            // article. The success value has the same "ean;shopId" form as uploads.
            foreach (var artikel in storno.Bestellung.Artikel)
            {
                var parameters = new Dictionary<string, object>();
                parameters["id_unit"] = artikel.OrderItemId;
                var response = Request("mark_unit_cancelled", parameters);

                if (response.Errors.Count == 0)
                    onSuccess.Invoke(artikel.ShopId.Contains(";") ? artikel.ShopId : string.Format("{0};{1}", artikel.Ean, artikel.ShopId));
                else
                    onError.Invoke(response.Errors.Map(error => new ItemError(error.Id + ": " + error.Text, false)));
            }
        }

        /// <summary>
        /// Prepare must run before the post, because it adds the signature, ident and timestamp to
        /// the same dictionary.
        /// </summary>
        private HitmeisterResponse Request(string method, Dictionary<string, object> parameters)
        {
            Prepare(parameters);
            return HttpUtils.Post<HitmeisterResponse>("https://www.hitmeister.de/seller-api/" + method, parameters, SerializeAndEncode);
        }

        /// <summary>
        /// Same signing as Request, but the raw reply body is parsed as CSV instead of XML.
        /// </summary>
        private Csv CsvRequest(string method, Dictionary<string, object> parameters)
        {
            Prepare(parameters);
            return Csv.Parse(HttpUtils.Post("https://www.hitmeister.de/seller-api/" + method, parameters, SerializeAndEncode));
        }

        /// <summary>
        /// Hashes the parameters present at call time, serialized with Serialize and not
        /// URL-encoded, together with the secret key and a local timestamp in yyyyMMddHHmmss form.
        /// ident and ts are added after hashing, so they are not part of the signed query. The
        /// dictionary must therefore be complete before this call, and each request builds a fresh
        /// one so an earlier sign is never hashed.
        /// </summary>
        private void Prepare(Dictionary<string, object> parameters)
        {
            string timestamp = string.Format("{0:yyyyMMddHHmmss}", DateTime.Now);
            parameters["sign"] = HashUtils.CalculateMd5Hash(HttpUtils.BuildQuery(parameters, Serialize), accessKey, timestamp);
            parameters["ident"] = ident;
            parameters["ts"] = timestamp;
        }

        /// <summary>
        /// Strings lose control characters, are URL-encoded as UTF-8 and passed through FixEncode.
        /// All other values go through Serialize without encoding.
        /// </summary>
        public static string SerializeAndEncode(object value)
        {
            var stringValue = value as string;
            if (stringValue != null)
                return HtmlUtils.FixEncode(HttpUtility.UrlEncode(HtmlUtils.StripControlCharacters(stringValue), System.Text.Encoding.UTF8));

            return Serialize(value);
        }

        /// <summary>
        /// Turns values into API text. Null stays null, bools become "1" or "0", dates use an
        /// ISO-like form without a time zone, and enums become their underlying integer.
        /// </summary>
        public static string Serialize(object value)
        {
            if (value == null)
                return null;

            if (value is bool)
                return (bool)value ? "1" : "0";

            if (value is DateTime)
                return string.Format("{0:yyyy-MM-ddTHH:mm:ss}", value);

            // Numbers get two decimals and any comma becomes a dot, so 12.5 under a German culture
            // prints "12,50" and is sent as "12.50".
            if (value is float)
                return string.Format("{0:0.00}", value).Replace(',', '.');

            if (value is double)
                return string.Format("{0:0.00}", value).Replace(',', '.');

            if (value is decimal)
                return string.Format("{0:0.00}", value).Replace(',', '.');

            if (value.GetType().IsEnum && value.GetType().IsEnum)
                return ((IConvertible)value).ToInt64(Thread.CurrentThread.CurrentCulture).ToString();

            return value.ToString();
        }

        /// <summary>
        /// Declares Bezeichnung and Ean as the required base fields; the two lists below require no
        /// article or category fields.
        /// </summary>
        public override List<ArtikelBase.Fields> AssertBase()
        {
            return new List<ArtikelBase.Fields>
            {
                ArtikelBase.Fields.Bezeichnung,
                ArtikelBase.Fields.Ean
            };
        }

        public override List<Artikel.ArtikelFields> AssertArtikel()
        {
            return new List<Artikel.ArtikelFields>
            {
            };
        }

        public override List<Kategorie.Fields> AssertKategorien()
        {
            return new List<Kategorie.Fields>
            {
            };
        }
    }
}
