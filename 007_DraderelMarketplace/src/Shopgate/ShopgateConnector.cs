/*
 * Connects the shop system to the Shopgate merchant API. It pushes articles with their variants,
 * categories, shipment notes and cancellations, and it pulls categories and orders. Every call
 * goes through Request, which flattens nested dictionaries and lists into a form-encoded body with
 * bracketed keys. Request then signs the call with a SHA-1 token built from the customer number, a
 * Unix timestamp and the API key, posts it, and turns the JSON error code into a RequestResult.
 * OnCreate must run first, because it loads the three credentials that every request reads.
 * Article and order conversion share the two tax lookups built in the constructor, and variants
 * are addressed everywhere as parent id, hyphen, then index in the parent's variant list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings.Access;
using Draderel.Common.Settings.Shops;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Marketplace.Shopgate.Json_Objects.Categories;
using Draderel.Marketplace.Shopgate.Json_Objects.Orders;
using Draderel.Utils;
using static Draderel.Utils.HtmlUtils;
using System.Net;
using System.IO;
using System.Web;
using Draderel.Common.Database.Sex;
using Draderel.Wawi.JTL;
using Draderel.Wawi.JTL.NewTable;
using logging = Draderel.Common.Logging.Log;

namespace Draderel.Marketplace.Shopgate
{
    public class ShopgateConnector : MediaUploadMarketplaceConnector
    {
        /// <summary>
        /// Constant first segment of the string that GenerateToken hashes; changing it changes
        /// every token sent.
        /// </summary>
        private const string tokenPraefix = "SMA";
        /// <summary>
        /// This header and the token header below authenticate each request. The user header
        /// carries "customerNumber-timestamp" and the token header carries the SHA-1 over the same
        /// timestamp and the API key, so both must come from one timestamp value.
        /// </summary>
        private const string headerKeyUser = "X-Shopgate-Auth-User";
        private const string headerKeyToken = "X-Shopgate-Auth-Token";
        /// <summary>
        /// Single POST endpoint for every action; the action name and shop number travel in the
        /// form body built by Request, not in the URL.
        /// </summary>
        private const string apiHost = "https://api.shopgate.com/merchant";
        /// <summary>
        /// Alternative endpoint, used instead of apiHost when usePlayground is true.
        /// </summary>
        private const string apiHostPg = "https://api.shopgatepg.com/merchant";
        /// <summary>
        /// Serves as the get_orders page size and is also reported as BatchSize. UploadArtikel
        /// appends each parent's variants to the same batch, so the number of items sent can exceed
        /// the number of tasks.
        /// </summary>
        private const int orderLimit = 100;
        protected override int BatchSize => orderLimit;

        /// <summary>
        /// Result codes read from the "error" field of API responses. Request uses them to pick a
        /// log message and to retry codes 803 and 804. MapArtikelError, MapCategoryError and
        /// MapOrderError translate a subset of them into ItemError values. Codes not listed here
        /// still cast to the enum but match no case.
        /// </summary>
        public enum Success
        {
            UnknownAction = 101,
            ShopNumberNotSet = 103,
            MerchantNotFound = 110,
            ShopNotFound = 113,
            MissingParameter = 118,
            ShipIdNotExists = 119,
            ParameterWrongType = 123,
            ErrorDeleteItem = 129,
            CategoryAlreadyExist = 142,
            ErrorDeleteItemCatMapping = 147,
            ErrorImageDownload = 149,
            CategoryNumberAlreadyExists2 = 151,
            ErrorBatchElement = 166,
            TooManyElements = 167,
            OrderNotFound = 201,
            OrderNotHold = 202,
            OrderAlreadyCompleted = 203,
            ShipStatusAlreadyCompleted = 204,
            CategoryNotFound = 205,
            ItemNotFound = 206,
            CurrencyNotFound = 207,
            ParentCategoryNotFound = 212,
            CategoryNumberAlreadyExists = 216,
            ChildCannotMap = 217,
            ParentNotFound = 220,
            ItemAlreadyExist = 221,
            OrderAlreadyCancelled = 222,
            CancelInvalidItems = 223,
            CancelInvalidItemQty = 224,
            ShippingCostAlreadyCancelled = 225,
            CancelInvalidArguments = 226,
            AuthNotSet = 400,
            AuthUserInvalid = 401,
            AuthPassInvalid = 402,
            InternalErrorSaving = 803,
            InternalErrorDeleting = 804,
            UnknownError = 999,
            /// <summary>
            /// Only this value makes Request report success; any other code fails, including the
            /// 999 default used when the body cannot be read.
            /// </summary>
            Success = 0,
        }

        /// <summary>
        /// Maps the numeric tax keys used by BuildArtikelParameters and GetArtikel to Steuer
        /// values, with -1 standing for Steuer.Undefined. steuerSchluesselMapping is its exact
        /// inverse and is filled in the constructor.
        /// </summary>
        private readonly Dictionary<int, Steuer> schluesselSteuerMapping = new Dictionary<int, Steuer>();
        /// <summary>
        /// Maps a Steuer value to its key. Indexing with a Steuer value that has no entry throws
        /// KeyNotFoundException, so every tax rate an uploaded article can carry needs an entry
        /// here.
        /// </summary>
        private readonly Dictionary<Steuer, int> steuerSchluesselMapping = new Dictionary<Steuer, int>();
        /// <summary>
        /// When true, requests go to apiHostPg and the order window in Bestellungen widens to 365
        /// days.
        /// </summary>
        private bool usePlayground = false;

        /// <summary>
        /// The API key and the two fields below are loaded by OnCreate and overwritten by
        /// ValidateCredentials. Request reads them on every call: shopNumber goes in the body,
        /// customerNumber and apiKey go into the auth headers.
        /// </summary>
        private string apiKey;
        private string customerNumber;
        private string shopNumber;
        /// <summary>
        /// Typed shop settings kept for AddBestellungen, which reads UsePaypalAdress from them on
        /// each call.
        /// </summary>
        private ShopgateShopSettings shopgateSettings;

        /// <summary>
        /// Refreshed from shopgateSettings.UsePaypalAdress at the start of every AddBestellungen
        /// call. When true and an order's payment group is "paypal", the delivery name, address,
        /// salutation and merchant note come from the payment data instead of the order's delivery
        /// address.
        /// </summary>
        private bool useZaLieferadresse = true;

        /// <summary>
        /// Registers the feature set with the base class, builds the two tax lookups, and replaces
        /// the supported payment methods with the seven that MapZahlungsart can return.
        /// </summary>
        public ShopgateConnector(UShop shop) : base(shop, "Shopgate", Features.Artikel, Features.Kategorie, Features.Artikelbild, Features.Bestellungen, Features.Versand)
        {
            // Keys 1–4 and 10–12 correspond to the percentages in SteuerBackMapp and to the
            // tax-percent strings in GetArtikel; for example key 2 is 7% and key 11 is 12%. These
            // three places must change together.
            schluesselSteuerMapping[1] = Steuer.MwSt19;
            schluesselSteuerMapping[2] = Steuer.MwSt7;
            schluesselSteuerMapping[3] = Steuer.NoMwSt;
            schluesselSteuerMapping[4] = Steuer.MwSt10P7;
            schluesselSteuerMapping[10] = Steuer.MwSt10;
            schluesselSteuerMapping[11] = Steuer.MwSt12;
            schluesselSteuerMapping[12] = Steuer.MwSt20;
            schluesselSteuerMapping[-1] = Steuer.Undefined;

            // Inverts the map. This works because each Steuer value appears once; a repeated value
            // would let a later key overwrite an earlier one.
            foreach (var item in schluesselSteuerMapping.Keys)
            {
                steuerSchluesselMapping[schluesselSteuerMapping[item]] = item;
            }

            // Clearing first discards whatever the base class registered, so the list matches
            // MapZahlungsart one to one.
            SupportedZahlungsarten.Clear();
            SupportedZahlungsarten.Add(Zahlungsart.Vorkasse);
            SupportedZahlungsarten.Add(Zahlungsart.Kreditkarte);
            SupportedZahlungsarten.Add(Zahlungsart.Rechnung);
            SupportedZahlungsarten.Add(Zahlungsart.SEPA_Lastschrift);
            SupportedZahlungsarten.Add(Zahlungsart.Nachnahme);
            SupportedZahlungsarten.Add(Zahlungsart.PayPal);
            SupportedZahlungsarten.Add(Zahlungsart.Marketplace);
        }

        /// <summary>
        /// Must run before any API call. It runs the base setup first, then loads the shop settings
        /// as ShopgateShopSettings. The access block then supplies the three credentials used in
        /// every request body and auth header.
        /// </summary>
        public override void OnCreate()
        {
            base.OnCreate();
            shopgateSettings = SettingsConnector.LoadSettings(unicorn, Shop, false).To<ShopgateShopSettings>();
            var shopgateAccess = shopgateSettings.Access.To<ShopgateAccess>();
            apiKey = shopgateAccess.ApiKey;
            customerNumber = shopgateAccess.CustomerNumber;
            shopNumber = shopgateAccess.ShopNumber;
        }

        /// <summary>
        /// Sends a whole batch in one batch_add_items or batch_update_items call, then maps the
        /// response back onto each task. Each parent is followed by its variants in the item list,
        /// but only the listed tasks receive OnSuccess or OnError, so a variant's error lands on
        /// its parent's WawiId. A task succeeds when no error entry matches its WawiId, and its
        /// ShopId is then set to the item number that was sent.
        /// </summary>
        protected override void UploadArtikel(UploadType type, List<ResultTask<Artikel>> artikelList)
        {
            // Any UploadType other than Add is sent as an update.
            var path = type == UploadType.Add ? "batch_add_items" : "batch_update_items";
            var postItems = new List<Dictionary<string, object>>();

            foreach (var resultTask in artikelList)
            {
                var task = resultTask.Item;
                postItems.Add(BuildArtikelParameters(task));

                // Variants travel in the same request right after their parent, with item numbers
                // such as "1234-0" and "1234-1".
                if (task.IsVako)
                {
                    foreach (var vakoArtikel in task.VakoArtikel)
                    {
                        postItems.Add(BuildArtikelParameters(vakoArtikel));
                    }
                }
            }

            // The outcome for each task is derived from the response body below, not from the
            // overall success flag.
            var result = Request(path, postItems);
            if (result != null)
            {
                //aggregate errors, because per-article errors aren't supported by the batch_add_items request
                try
                {
                    // The body is read twice: as a single Error and as an ErrorResponse. The
                    // single Error is applied to every task when no ErrorResponse is present. The
                    // ErrorResponse's errors list is turned into a map keyed by numeric item
                    // number.
                    Dictionary<long, Json_Objects.Error> errorMapping = null;
                    var error = JsonConvert.DeserializeObject<Json_Objects.Error>(result.Message);
                    var responseError = JsonConvert.DeserializeObject<Json_Objects.ErrorResponse>(result.Message);
                    if (responseError != null)
                    {
                        errorMapping = new Dictionary<long, Json_Objects.Error>();
                        // Builds the item-number-to-error map. A plain number such as "1234"
                        // parses directly. A variant number such as "1234-2" fails the parse and
                        // is cut at the first hyphen, giving 1234, so the error is stored under
                        // the parent. Anything that still does not parse is stored under 0, and a
                        // later error for the same number replaces an earlier one.
                        foreach (var errror in responseError.errors)
                        {
                            var itemNumber = 0L;
                            try
                            {
                                itemNumber = Convert.ToInt64(errror.item_number);
                            }
                            catch
                            {
                                try
                                {
                                    itemNumber = Convert.ToInt64(errror.item_number);
                                }
                                catch
                                {
                                    if (errror.item_number.Contains("-"))
                                    {
                                        try
                                        {
                                            itemNumber = Convert.ToInt64(errror.item_number.Substring(0, errror.item_number.IndexOf("-", StringComparison.Ordinal)));
                                        }
                                        catch
                                        {
                                            if (errror.item_number.Contains("-"))
                                            {
                                                try
                                                {
                                                    itemNumber = Convert.ToInt64(errror.item_number.Substring(0, errror.item_number.IndexOf("-", StringComparison.Ordinal)));
                                                }
                                                catch
                                                {
                                                    // ignored
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            errorMapping[itemNumber] = errror;
                        }
                    }

                    // Second pass over the tasks: a task fails when an error is found for it, and
                    // otherwise it succeeds.
                    foreach (var resultTask in artikelList)
                    {
                        var erroredItem = error;
                        if (errorMapping != null)
                        {
                            // Get with a null default makes tasks without a map entry count as
                            // successful.
                            erroredItem = errorMapping.Get(resultTask.Item.WawiId,null);
                        }

                        if (erroredItem == null)
                        {
                            // Recomputes the item number BuildArtikelParameters sent. That is the
                            // WawiId, or for a variant "parentWawiId-index", where index is its
                            // position in the parent's VakoArtikel list.
                            var item_number = resultTask.Item.WawiId.ToString();
                            if (resultTask.Item is VakoArtikel)
                            {
                                item_number = ((VakoArtikel) resultTask.Item).Parent.WawiId + "-" + ((VakoArtikel) resultTask.Item).Parent.VakoArtikel.IndexOf((VakoArtikel) resultTask.Item);
                            }

                            // Stored on the item so that later updates and deletes can address it.
                            ExceptionUtils.DoCatched(() => resultTask.Item.ShopId = item_number);

                            resultTask.OnSuccess(item_number.ToString());
                        }
                        else
                        {
                            // Builds an ItemError from the API's numeric code and text. It is both
                            // recorded through UArtikel.Error and passed to the task's error
                            // callback.
                            var itemError = new ItemError(erroredItem.error, erroredItem.error_text, null, "article");
                            ExceptionUtils.DoCatched(() => UArtikel.Error(unicorn, Shop, resultTask.Item, itemError.ToList()));

                            resultTask.OnError(itemError.ToList());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while reading the response, for example an unexpected body
                    // shape, fails the whole batch with that exception.
                    foreach (var resultTask in artikelList)
                    {
                        ExceptionUtils.DoCatched(() => UArtikel.Error(unicorn, Shop, resultTask.Item, new ItemError(ex).ToList()));

                        resultTask.OnError(new ItemError(ex).ToList());
                    }
                }
            }
            else
            {
                // Without a result, every task fails and points to the error log.
                foreach (var resultTask in artikelList)
                {
                    ExceptionUtils.DoCatched(() => UArtikel.Error(unicorn, Shop, resultTask.Item, new ItemError("See Error log").ToList()));

                    resultTask.OnError(new ItemError("See error log").ToList());
                }
            }
        }

        /// <summary>
        /// Converts a tax key back to the percentage sent as tax_percent; for example key 4 gives
        /// 10.7 and key 12 gives 20. Unlisted keys, including -1 for Steuer.Undefined, keep the 19
        /// default.
        /// </summary>
        private double SteuerBackMapp(int schluessel)
        {
            var ret = 19d;

            switch (schluessel)
            {
                case 1:
                    ret = 19d;
                    break;
                case 2:
                    ret = 7d;
                    break;
                case 3:
                    ret = 0d;
                    break;
                case 4:
                    ret = 10.7;
                    break;
                case 10:
                    ret = 10d;
                    break;
                case 11:
                    ret = 12d;
                    break;
                case 12:
                    ret = 20d;
                    break;
            }

            return ret;
        }

        private Dictionary<string, object> BuildArtikelParameters(Artikel artikel)
        {
            var parameters = new Dictionary<string, object>();
            parameters["name"] = artikel.Name;
            // Variants use "parentWawiId-index" as item number and take the parent's EAMapping as
            // currency; the third variant of parent 1234 becomes "1234-2".
            if (artikel is VakoArtikel)
            {
                parameters["item_number"] = ((VakoArtikel) artikel).Parent.WawiId + "-" + ((VakoArtikel) artikel).Parent.VakoArtikel.IndexOf((VakoArtikel) artikel);
                parameters["currency"] = ((VakoArtikel) artikel).Parent.EAMapping;
            }
            else
            {
                parameters["item_number"] = artikel.WawiId;
                parameters["currency"] = artikel.EAMapping;
            }

            // Two lookups: Steuer to key, which throws for an unmapped Steuer, then key to
            // percentage. For example Steuer.MwSt7 gives key 2 and 7.0, and Steuer.Undefined gives
            // -1 and 19.
            parameters["tax_percent"] = SteuerBackMapp(steuerSchluesselMapping[artikel.MwSt]);
            // Starting value: a non-positive price becomes the 999999.99 placeholder, which the
            // branches below may keep or replace.
            parameters["unit_amount_with_tax"] = artikel.Preis <= 0 ? 999999.99m : artikel.Preis;

            // Chooses the current price and the struck-through old price. A lower reduced price
            // wins: Preis 20 with PreisReduziert 15 gives old 20, current 15. Otherwise a
            // recommended price above Preis becomes the old price: Preis 20 with PreisUvp 25 gives
            // old 25, current 20. Without an old price the current price is Preis. One case keeps
            // the starting value: PreisReduziert is positive but not lower, and PreisUvp is
            // positive but not above Preis.
            if (artikel.PreisReduziert > 0)
            {
                if (artikel.PreisReduziert < artikel.Preis)
                {
                    parameters["old_unit_amount_with_tax"] = artikel.Preis;
                    parameters["unit_amount_with_tax"] = artikel.PreisReduziert;
                }
                else if (artikel.PreisUvp > 0)
                {
                    if (artikel.PreisUvp > artikel.Preis)
                    {
                        parameters["old_unit_amount_with_tax"] = artikel.PreisUvp;
                        parameters["unit_amount_with_tax"] = artikel.Preis;
                    }
                }
                else
                {
                    parameters["unit_amount_with_tax"] = artikel.Preis;
                }
            }
            else if (artikel.PreisUvp > 0)
            {
                if (artikel.PreisUvp > artikel.Preis)
                {
                    parameters["old_unit_amount_with_tax"] = artikel.PreisUvp;
                    parameters["unit_amount_with_tax"] = artikel.Preis;
                }
                else
                {
                    parameters["unit_amount_with_tax"] = artikel.Preis;
                }
            }
            else
                //dann preis setzen, da der sonst auf 0.0 gestellt wird
            {
                parameters["unit_amount_with_tax"] = artikel.Preis;
            }

            // Reads the chosen current price back as a double, with 0 as the fallback argument,
            // for the orderability check.
            var unit_with_tax = parameters["unit_amount_with_tax"].CatchParseErrors(Convert.ToDouble, 0d);

            // Articles without a usable price are listed but cannot be ordered. They get
            // is_not_orderable, the 999999.99 placeholder price and an attribute titled
            // Constants.Price with the value Constants.AufAnfrage. The properties loop below picks
            // that attribute up unless its title is filtered there.
            if (!artikel.HasPrice || artikel.Preis <= 0 || unit_with_tax <= 0)
            {
                parameters["is_not_orderable"] = true;

                var timeAttribute = new ArtikelAttribut
                {
                    Titel = Constants.Price,
                    Wert = Constants.AufAnfrage
                };
                // This adds to the article object itself, so calling the method twice on the same
                // article adds the attribute twice; properties keeps only the first entry per
                // title.
                artikel.ArtikelAttribute.Add(timeAttribute);

                parameters["unit_amount_with_tax"] = 999999.99;
            }

            // Both spellings of the attribute key are checked. The values "ja", "true" or "1"
            // (case-insensitive, trimmed) mark the article unorderable. These checks only ever set
            // the flag and never clear one set earlier.
            if (artikel.FunktionsAttribute.ContainsKey("unverkaeuflich"))
            {
                if (artikel.FunktionsAttribute["unverkaeuflich"].ToLower().Trim().Equals("ja") || artikel.FunktionsAttribute["unverkaeuflich"].ToLower().Trim().Equals("true") || artikel.FunktionsAttribute["unverkaeuflich"].ToLower().Trim().Equals("1"))
                {
                    parameters["is_not_orderable"] = true;
                }
            }

            if (artikel.FunktionsAttribute.ContainsKey("unverkäuflich"))
            {
                if (artikel.FunktionsAttribute["unverkäuflich"].ToLower().Trim().Equals("ja") || artikel.FunktionsAttribute["unverkäuflich"].ToLower().Trim().Equals("true") || artikel.FunktionsAttribute["unverkäuflich"].ToLower().Trim().Equals("1"))
                {
                    parameters["is_not_orderable"] = true;
                }
            }

            // Only categories with a successful upload record for this shop are referenced. They
            // are referenced by WawiId, the same number AddKategorie sends as category_number.
            var categories = new List<object>();
            foreach (var category in artikel.Kategorien)
            {
                var kategorie = UKategorie.GetFromWawiId(unicorn, Shop, category, StatusValue.Success);
                if (kategorie != null)
                {
                    categories.Add(category.WawiId);
                }
            }

            parameters["category_numbers"] = categories;

            parameters["item_number_public"] = artikel.ArtikelNummer;
            // Falls back to Constants.ManufacturerUnknown when there is no manufacturer or its
            // name is empty.
            parameters["manufacturer"] = artikel.Hersteller != null && artikel.Hersteller.Name.HasContent() ? artikel.Hersteller.Name : Constants.ManufacturerUnknown;
            parameters["description"] = artikel.Beschreibung.ReplaceNewLine().Trim();
            if (artikel.Mpn.HasContent())
            {
                parameters["manufacturer_item_number"] = artikel.Mpn;
            }

            // Uses the same truth values as the unorderable flag. A missing key or any other value
            // sends false, so is_free_shipping is always present.
            if (artikel.FunktionsAttribute.ContainsKey("versandkostenfrei"))
            {
                if (artikel.FunktionsAttribute["versandkostenfrei"].ToLower().Trim().Equals("ja") || artikel.FunktionsAttribute["versandkostenfrei"].ToLower().Trim().Equals("true") || artikel.FunktionsAttribute["versandkostenfrei"].ToLower().Trim().Equals("1"))
                {
                    parameters["is_free_shipping"] = true;
                }
                else
                {
                    parameters["is_free_shipping"] = false;
                }
            }
            else
            {
                parameters["is_free_shipping"] = false;
            }

            // msrp is sent only when the recommended price exceeds the final current price, so
            // with the 999999.99 placeholder it appears only for a higher recommended price.
            if (artikel.PreisUvp > parameters["unit_amount_with_tax"].CatchParseErrors(Convert.ToDecimal, 0m))
            {
                parameters["msrp"] = artikel.PreisUvp;
            }

            // Comma-separated search tags from name, manufacturer, EAN, ISBN and search terms, for
            // example "Shirt,Maker,Cotton". When the name is empty, the string starts with a
            // comma.
            var tags = string.Empty;
            if (artikel.Name.HasContent())
            {
                tags += artikel.Name;
            }

            if (artikel.Hersteller != null && artikel.Hersteller.Name.HasContent())
            {
                tags += "," + artikel.Hersteller.Name;
            }

            if (artikel.Ean.HasContent())
            {
                tags += "," + artikel.Ean;
            }

            if (artikel.Isbn.HasContent())
            {
                tags += "," + artikel.Isbn;
            }

            if (artikel.Suchbegriffe.HasContent())
            {
                tags += "," + artikel.Suchbegriffe;
            }

            parameters["tags"] = tags;

            // Only the 18+ rating is forwarded; lower Fsk values send no age_rating.
            if (artikel.Fsk >= 18)
            {
                parameters["age_rating"] = 18;
            }

            // Weight is scaled by 1000 and truncated, so 1.2345 becomes 1234. Weights of 0.001 or
            // less are left out.
            if (artikel.ArtikelGewicht.ToString().HasContent() && artikel.ArtikelGewicht > 0.001)
            {
                parameters["weight"] = (int)(artikel.ArtikelGewicht * 1000);
            }

            if (artikel.Ean.HasContent())
            {
                parameters["ean"] = artikel.Ean;
            }

            if (artikel.Isbn.HasContent())
            {
                // The ISBN is sent without hyphens, underscores and spaces, while the tags above
                // keep its raw form.
                parameters["isbn"] = artikel.Isbn.Replace("-", string.Empty).Replace("_", string.Empty).Replace(" ", string.Empty);
            }

            // Base price text: the current price (fallback 1) divided by Volume, rounded to two
            // places away from zero, followed by currency and unit. For example 4.99 with Volume
            // 0.25 gives quotient 4 and "19.96 <currency> / <unit>". The number is formatted with
            // the current culture.
            if (artikel.Grundpreis != null)
            {
                var quotient = 1d / artikel.Grundpreis.Volume;
                var st_price = parameters["unit_amount_with_tax"].CatchParseErrors(Convert.ToDouble, 1d) * quotient;
                parameters["amount_info_text"] = Math.Round(st_price, 2, MidpointRounding.AwayFromZero) + " " + parameters["currency"] + " / " + artikel.Grundpreis.Unit;
            }

            // use_stock follows StockPolicy, and stock is floored to whole units (2.9 becomes 2).
            // is_available, is_marketplace and is_active are sent as true on every upload, and
            // is_auto_update as false.
            parameters["use_stock"] = artikel.StockPolicy;
            parameters["stock_quantity"] = (int)Math.Floor(artikel.Lagerbestand);
            parameters["is_available"] = true;
            parameters["available_text"] = MathUtils.GreaterZero(artikel.Lieferzeit);
            parameters["is_marketplace"] = true;
            parameters["is_active"] = true;
            parameters["is_auto_update"] = false;
            if (artikel.Unverkaeuflich)
            {
                parameters["is_not_orderable"] = true;
            }

            var properties = new Dictionary<string, object>();
            foreach (var eigenschaft in artikel.ArtikelAttribute)
            {
                try
                {
                    // Attributes whose title contains "tab" together with "name" or "inhalt"
                    // (case-insensitive) are left out; "Tabelle" passes, "Tab1 Name" does not. The
                    // first attribute with a given title wins. A failure on one attribute is
                    // logged without stopping the loop.
                    if (!eigenschaft.Titel.ToLower().Contains("tab") || (!eigenschaft.Titel.ToLower().Contains("name") && !eigenschaft.Titel.ToLower().Contains("inhalt")))
                    {
                        if (!properties.ContainsKey(eigenschaft.Titel))
                        {
                            properties[eigenschaft.Titel] = eigenschaft.Wert;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logging.Warning(ex);
                }
            }

            // Merkmale only fill titles not already taken by attributes.
            foreach (var eigenschaft in artikel.ArtikelMerkmale)
            {
                try
                {
                    if (!properties.ContainsKey(eigenschaft.Titel))
                    {
                        properties[eigenschaft.Titel] = eigenschaft.Wert;
                    }
                }
                catch (Exception ex)
                {
                    logging.Warning(ex);
                }
            }

            foreach (var link in artikel.ArtikelLinks)
            {
                if (link.Name.Contains("@"))
                {
                    properties[link.Name] = string.Empty;
                }
                else
                {
                    if (!link.Url.Contains("http://"))
                    {
                        link.Url = "http://" + link.Url;
                    }

                    if (HtmlUtils.checkURL(link.Url))
                    {
                        properties[link.Name] = link.Url;
                    }
                }
            }

            parameters["properties"] = properties;
            // Cross-sell articles are referenced by their WawiId, matching the plain item numbers
            // of non-variant uploads.
            var related_item_numbers = new List<object>();
            foreach (var article in artikel.ArtikelQuerverkaufe)
            {
                related_item_numbers.Add(article.WawiId);
            }

            parameters["related_item_numbers"] = related_item_numbers;

            var images = new List<object>();


            // When sorting is enabled, the sort replaces the article's image list itself, not just
            // the order that is sent.
            if(this.appSettings.SortImages) artikel.ArtikelBilder = TArtikelBildContent.SortImages(wawi, this.Shop, this.shopSettings, artikel.ArtikelBilder, artikel);
            for (var i = 0; i < artikel.ArtikelBilder.Count; i++)
            {
                var articlePicture = artikel.ArtikelBilder[i];
                // An image counts only if JtlConnector.HasImage confirms it for this shop and
                // article and it has a URL. Repeated URLs are sent once, in list order.
                if (JtlConnector.HasImage(wawi, Shop, artikel, articlePicture))
                {
                    if (articlePicture.Url.HasContent() && !images.Contains(articlePicture.Url))
                    {
                        images.Add(articlePicture.Url);
                    }
                }
            }

            if (images.Count >= 0)
            {
                parameters["images"] = images;
            }

            // For a parent, each variant is saved through UVariant.Save while the parameters are
            // built. attribute_1 to attribute_n carry the variation names in order, wrapped in
            // EncodeProtectedValue so PrepareString sends them unchanged.
            if (artikel.IsVako)
            {
                foreach (VakoArtikel vakoArtikel in artikel.VakoArtikel)
                {
                    UVariant.Save(unicorn, Shop, vakoArtikel);
                }

                for (var i = 1; i <= artikel.EigenschaftenNamen.Count; i++)
                {
                    parameters["attribute_" + i] = new EncodeProtectedValue(artikel.EigenschaftenNamen[i - 1].Name);
                }
            }

            // For a variant, the parent link, the attribute values and the free-text inputs are
            // added.
            if (artikel is VakoArtikel)
            {
                var vakoArtikel = artikel as VakoArtikel;
                var inputs = new List<object>();

                var freetext = new HashSet<string>();
                var freetextMandatory = new HashSet<string>();

                var values = new HashSet<WertEigenschaft>();

                // Links the variant to its parent's plain item number.
                parameters["parent_item_number"] = ((VakoArtikel) artikel).Parent.WawiId;
                foreach (var eigenschaft in vakoArtikel.FreitextEigenschaften)
                {
                    if (eigenschaft.Name != null)
                    {
                        if(eigenschaft.Pflicht)
                        {
                            freetextMandatory.Add(eigenschaft.Name);
                        }
                        else
                        {
                            freetext.Add(eigenschaft.Name);
                        }
                        
                    }
                }

                foreach (var eigenschaft in vakoArtikel.Eigenschaften)
                {
                    if (eigenschaft.Name != null)
                    {
                        values.Add(eigenschaft);
                    }
                }

                // Only attribute_1 to attribute_10 are inspected. Each slot that is present and
                // holds a variation name is replaced by this variant's value for that name, for
                // example "Colour" becomes "Red". A slot with no matching property is removed.
                for (var i = 1; i <= 10; i++)
                {
                    if (parameters.ContainsKey("attribute_" + i))
                    {
                        var found = false;
                        foreach (var value in values)
                        {
                            var protectedValue = parameters["attribute_" + i] as EncodeProtectedValue;
                            if (protectedValue != null)
                            {
                                if (protectedValue.Value.Equals(value.Name))
                                {
                                    //replace with value name
                                    parameters["attribute_" + i] = new EncodeProtectedValue(value.Wert.Wert);
                                    found = true;
                                    break;
                                }
                            }
                            else
                            {
                                if (parameters["attribute_" + i].Equals(value.Name))
                                {
                                    //replace with value name
                                    parameters["attribute_" + i] = new EncodeProtectedValue(value.Wert.Wert);
                                    found = true;
                                    break;
                                }
                            }
                            
                        }

                        if (!found)
                        {
                            parameters.Remove("attribute_" + i);
                        }
                    }
                }

                // Free-text properties become text inputs with no surcharge, optional ones first
                // and then required ones; the HashSets drop repeated names. Labels use
                // ProtectedValue, so they get control-character stripping and FixEncode but no URL
                // encoding.
                foreach (var name in freetext)
                {
                    var input = new Dictionary<string, object>();
                    input["type"] = "text";
                    input["additional_unit_amount_with_tax"] = 0d;
                    input["label"] = new ProtectedValue(name);
                    input["is_required"] = false;
                    inputs.Add(input);
                }

                foreach (var name in freetextMandatory)
                {
                    var input = new Dictionary<string, object>();
                    input["type"] = "text";
                    input["additional_unit_amount_with_tax"] = 0d;
                    input["label"] = new ProtectedValue(name);
                    input["is_required"] = true;
                    inputs.Add(input);
                }

                // inputs is sent only when at least one free-text property exists.
                if (inputs.Count > 0)
                {
                    parameters["inputs"] = inputs;
                }
            }

            return parameters;
        }

        /// <summary>
        /// Deletes one item, addressing a variant by the same "parentWawiId-index" number used at
        /// upload, so the variant must still sit at the same position in its parent's list. On
        /// failure the response body is parsed as a single Error and reported with the "article"
        /// context.
        /// </summary>
        public override void DeleteArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            var parameters = new Dictionary<string, object>();

            if (artikel is VakoArtikel)
            {
                parameters["item_number"] = ((VakoArtikel) artikel).Parent.WawiId + "-" + ((VakoArtikel) artikel).Parent.VakoArtikel.IndexOf((VakoArtikel) artikel);
            }
            else
            {
                parameters["item_number"] = artikel.WawiId;
            }

            var result = Request("delete_item", parameters);
            if (result.Success)
            {
                onSuccess(null);
            }
            else
            {
                var error = JsonConvert.DeserializeObject<Json_Objects.Error>(result.Message);
                onError(new ItemError(error.error, error.error_text, null, "article").ToList());
            }
        }

        /// <summary>
        /// Creates a category under its WawiId. On success ShopId is set to that same number, which
        /// SetKategorie and DeleteKategorie then send as category_number.
        /// </summary>
        public override void AddKategorie(Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            var parameters = BuildKategorieParameters(kategorie);
            var response = Request("add_category", parameters);
            if (response.Success)
            {
                kategorie.ShopId = kategorie.WawiId.ToString();
                onSuccess(null);
            }
            else
            {
                var error = JsonConvert.DeserializeObject<Json_Objects.Error>(response.Message);
                onError(new ItemError(error.error, error.error_text, null, "category").ToList());
            }
        }

        /// <summary>
        /// Reuses the create parameters but replaces category_number with the stored ShopId, so the
        /// update targets the number recorded at creation.
        /// </summary>
        public override void SetKategorie(Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            var parameters = BuildKategorieParameters(kategorie);
            parameters["category_number"] = kategorie.ShopId;
            var response = Request("update_category", parameters);
            if (response.Success)
            {
                onSuccess(null);
            }
            else
            {
                var error = JsonConvert.DeserializeObject<Json_Objects.Error>(response.Message);
                onError(new ItemError(error.error, error.error_text, null, "category").ToList());
            }
        }

        /// <summary>
        /// Fields shared by add and update. Without an OberKategorie no parent_category_number is
        /// sent, and an empty name becomes "Unbenannt".
        /// </summary>
        private Dictionary<string, object> BuildKategorieParameters(Kategorie kategorie)
        {
            var parameters = new Dictionary<string, object>();
            if (kategorie.OberKategorie != null)
            {
                parameters["parent_category_number"] = kategorie.OberKategorie.WawiId;
            }

            parameters["category_number"] = kategorie.WawiId;
            parameters["name"] = kategorie.Name.HasContent() ? kategorie.Name : "Unbenannt";
            // Inverts the position so that lower positions give higher order_index values, with a
            // floor of 0. Position 5 gives 999995, position 0 gives 1000000, and position 1200000
            // gives 0.
            parameters["order_index"] = 1000000 - kategorie.KategoriePosition > 0 ? 1000000 - kategorie.KategoriePosition : 0;
            parameters["is_active"] = true;
            return parameters;
        }

        /// <summary>
        /// Reads only the top-level list (with_child_categories false); on failure onKategorie is
        /// not called.
        /// </summary>
        public override void GetKategorie(Action<Kategorie> onKategorie, bool reverse)
        {
            var parameters = new Dictionary<string, object>();
            parameters["with_child_categories"] = false;
            var result = Request("get_categories", parameters);
            if (result.Success)
            {
                ParseKategorie(result.Message, onKategorie);
            }
        }

        /// <summary>
        /// Builds one Kategorie per entry. The parent is a stub carrying only its ShopId.
        /// KategoriePosition is the negated order_index, so ascending position puts the highest API
        /// index first.
        /// </summary>
        private void ParseKategorie(string result, Action<Kategorie> onKategorie)
        {
            var categories = JsonConvert.DeserializeObject<Json_Objects.Categories.Get_categories>(result);
            foreach (var category in categories.categories)
            {
                var parentCatNr = category.parent_category_number;
                var kategorie = new Kategorie
                {
                    OberKategorie = parentCatNr == null ? null : new Kategorie {ShopId = parentCatNr},
                    KategoriePosition = -category.order_index,
                    MultiName =
                    {
                        ValueWawi = category.name
                    },
                };
                onKategorie(kategorie);
            }
        }

        /// <summary>
        /// Sends the delete with delete_subcategories and delete_items set to "0". Failures are
        /// reported as for articles, with the "category" context.
        /// </summary>
        public override void DeleteKategorie(Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            var parameters = new Dictionary<string, object>();
            parameters["category_number"] = kategorie.ShopId;
            parameters["delete_subcategories"] = "0";
            parameters["delete_items"] = "0";
            var result = Request("delete_category", parameters);
            if (result.Success)
            {
                onSuccess(null);
            }
            else
            {
                var error = JsonConvert.DeserializeObject<Json_Objects.Error>(result.Message);
                onError(new ItemError(error.error, error.error_text, null, "category").ToList());
            }
        }

        /// <summary>
        /// Pulls all orders created since today minus BestellungZeitraum days, page by page,
        /// converting each page with AddBestellungen. A failed page ends the loop and returns what
        /// was collected so far. An unmapped payment group throws out of the getter.
        /// </summary>
        public override List<Bestellung> Bestellungen
        {
            get
            {
                var parameters = new Dictionary<string, object>();
                var days = shopSettings.BestellungZeitraum;
                if (usePlayground)
                {
                    days = 365;
                }

                // PrepareString serializes this DateTime as "yyyy-MM-ddTHH:mm:ss+01:00".
                parameters["date_from"] = DateTime.Today.AddDays(-days);
                parameters["with_items"] = true;
                parameters["limit"] = orderLimit;
                parameters["offset"] = 0;

                var bestellungen = new List<Bestellung>();

                // Each page asks for up to 100 orders. The next offset is the offset the API
                // reports plus 100 (0, 100, 200 …), and the loop continues while has_more_results
                // is true.
                var next = true;
                while (next)
                {
                    var result = Request("get_orders", parameters);
                    if (result.Success)
                    {
                        var response = JsonConvert.DeserializeObject<Get_orders_offset>(result.Message);
                        next = Convert.ToBoolean(response.has_more_results);
                        parameters["offset"] = response.offset + orderLimit;
                        AddBestellungen(result.Message, bestellungen);
                    }
                    else
                    {
                        next = false;
                    }
                }

                return bestellungen;
            }
        }

        /// <summary>
        /// Converts one get_orders page into Bestellung objects and appends them to the list shared
        /// across pages.
        /// </summary>
        private void AddBestellungen(string jsonString, List<Bestellung> bestellungen)
        {
            var orders = JsonConvert.DeserializeObject<Get_orders>(jsonString);
            useZaLieferadresse = shopgateSettings.UsePaypalAdress;
            // For each order, the invoice salutation follows the gender code ("m" gives Herr, "f"
            // gives Frau). The delivery salutation is derived with Sex.GetSex from the first name.
            // In the PayPal case (flag on, group "paypal"), name, street, zip, city and state come
            // from payment_infos, and company and street_2 stay blank. The payer's country is used
            // only when the delivery country maps to a Land. Bank details are filled only for
            // "debit".
            foreach (var order in orders.orders)
            {
                // For the SHOPGATE group, is_paid decides whether the order counts as paid; any
                // other group counts as paid unless it is "debit". MapStatus then ranks cancelled
                // over shipped over paid. An unshipped PREPAY order therefore becomes Bestätigt,
                // while a DEBIT order stays Offen. Lieferdatum is set to the import time.
                var bestellung = new Bestellung
                {
                    Shop = Shop.Convert(),
                    ShopId = order.order_number,
                    Gesammtkosten = (decimal) order.amount_complete,
                    Versandkosten = (decimal) order.amount_shipping,
                    VersandDienstleister = order.shipping_infos != null ? (order.shipping_infos.display_name.HasContent() ? order.shipping_infos.display_name : order.shipping_infos.name) : string.Empty,
                    Lieferdatum = DateTime.Now,
                    Zahlungsart = MapZahlungsart(order.payment_group),
                    ZahlungsartIstLastschrift = order.payment_group.ToLower().Equals("debit"),
                    ZahlungsartIstKreditkarte = false,
                    Waehrung = WaehrungsUtil.MapFromIso(order.currency),
                    Händlerbemerkung = useZaLieferadresse && order.payment_group.ToLower().Equals("paypal") ? "PayPal: " + order.payment_infos.payer_email : string.Empty,
                    BestellStatus = MapStatus(MapZahlungsart(order.payment_group) == Zahlungsart.Marketplace ? Convert.ToBoolean(order.is_paid) : !order.payment_group.ToLower().Equals("debit"), Convert.ToBoolean(order.is_shipping_completed), Convert.ToBoolean(order.is_storno)),
                    Rechnungsnummer = order.payment_transaction_number,
                    Bestelldatum = DateTime.Parse(order.created_time),
                    Kunde = new Kunde
                    {
                        Kundennummer = order.customer_number,
                        Benutzername = order.external_customer_id,
                        Geschlecht = MapGeschlecht(order.invoice_address.gender),
                        Anrede = MapGeschlecht(order.invoice_address.gender) == Geschlecht.Männlich ? "Herr" : (MapGeschlecht(order.invoice_address.gender) == Geschlecht.Weiblich ? "Frau" : string.Empty),
                        Vorname = order.invoice_address.first_name,
                        Nachname = order.invoice_address.last_name,
                        Firma = order.invoice_address.company,
                        Geburtstag = order.invoice_address.birthday,
                        Mobil = order.mobile,
                        Adresse = new Adresse
                        {
                            Straße = order.invoice_address.street_1,
                            Anmerkung = order.invoice_address.street_2,
                            PLZ = order.invoice_address.zipcode,
                            Ort = order.invoice_address.city,
                            Land = MapLand(order.invoice_address.country),
                            Bundesland = order.invoice_address.state
                        },
                        Email = order.mail,
                        Telefon = order.phone
                    },
                    Lieferanschrift = new Anschrift
                    {
                        Geschlecht = useZaLieferadresse && order.payment_group.ToLower().Equals("paypal") ? Sex.GetSex(unicorn, order.payment_infos.first_name ?? string.Empty) : MapGeschlecht(order.delivery_address.gender),
                        Anrede = (useZaLieferadresse && order.payment_group.ToLower().Equals("paypal") ? Sex.GetSex(unicorn, order.payment_infos.first_name ?? string.Empty) : Sex.GetSex(unicorn, order.delivery_address.first_name ?? string.Empty)) == Geschlecht.Männlich ? "Herr" : ((useZaLieferadresse && order.payment_group.ToLower().Equals("paypal") ? Sex.GetSex(unicorn, order.payment_infos.first_name ?? string.Empty) : Sex.GetSex(unicorn, order.delivery_address.first_name ?? string.Empty)) == Geschlecht.Weiblich ? "Frau" : string.Empty),
                        Vorname = useZaLieferadresse && order.payment_group.ToLower().Equals("paypal") ? order.payment_infos.first_name : order.delivery_address.first_name,
                        Nachname = useZaLieferadresse && order.payment_group.ToLower().Equals("paypal") ? order.payment_infos.last_name : order.delivery_address.last_name,
                        Firma = useZaLieferadresse && order.payment_group.ToLower().Equals("paypal") ? string.Empty : order.delivery_address.company,
                        Adresse = new Adresse
                        {
                            Straße = useZaLieferadresse && order.payment_group.ToLower().Equals("paypal") ? order.payment_infos.address_street : order.delivery_address.street_1,
                            Anmerkung = useZaLieferadresse && order.payment_group.ToLower().Equals("paypal") ? string.Empty : order.delivery_address.street_2,
                            PLZ = useZaLieferadresse && order.payment_group.ToLower().Equals("paypal") ? order.payment_infos.address_zip : order.delivery_address.zipcode,
                            Ort = useZaLieferadresse && order.payment_group.ToLower().Equals("paypal") ? order.payment_infos.address_city : order.delivery_address.city,
                            Land = useZaLieferadresse && order.payment_group.ToLower().Equals("paypal") ? (MapLand(order.delivery_address.country) != null ? MapLand(order.payment_infos.address_country) : MapLand(order.delivery_address.country)) : MapLand(order.delivery_address.country),
                            Bundesland = useZaLieferadresse && order.payment_group.ToLower().Equals("paypal") ? order.payment_infos.address_state : order.delivery_address.state
                        },
                    },
                    ZahlungDaten = new ZahlungDaten
                    {
                        Bank = order.payment_group.ToLower().Equals("debit") ? order.payment_infos.bank_name : null,
                        KontoNummer = order.payment_group.ToLower().Equals("debit") ? order.payment_infos.bank_account_number : null,
                        Blz = order.payment_group.ToLower().Equals("debit") ? order.payment_infos.bank_code : null,
                        IBAN = order.payment_group.ToLower().Equals("debit") ? order.payment_infos.iban : null,
                        BIC = order.payment_group.ToLower().Equals("debit") ? order.payment_infos.bic : null,
                        Inhaber = order.payment_group.ToLower().Equals("debit") ? order.payment_infos.bank_account_holder : null,
                    },
                };
                // Payment status is copied only when the shop takes payments over; otherwise
                // Bezahlt and Paid keep their defaults.
                if (shopSettings.ZahlungUebernehmen)
                {
                    bestellung.Bezahlt = Convert.ToBoolean(order.is_paid);
                    bestellung.Paid = Convert.ToBoolean(order.is_paid);
                }

                bestellung.Artikel.AddRange(GetArtikel(order.items));
                // Payment fees from the shop and from Shopgate become two separate one-unit lines,
                // typed as shipment at 19% with fixed article numbers.
                if (order.amount_shop_payment > 0)
                {
                    var artikelVersandkosten = new Artikel
                    {
                        ShopId = "Zahlungskosten",
                        ArtikelNummer = "Zahlungskosten",
                        Name = string.Format("Zahlungskosten {0}", bestellung.Zahlungsart),
                        Hinweis = "",
                        Menge = 1,
                        Preis = (decimal) order.amount_shop_payment,
                        GesammtPreis = (decimal) order.amount_shop_payment,
                        MwSt = Steuer.MwSt19,
                        ArtikelType = (int) ArtikelType.Shipment,
                    };
                    bestellung.Artikel.Add(artikelVersandkosten);
                }

                if (order.amount_shopgate_payment > 0)
                {
                    var artikelVersandkosten = new Artikel
                    {
                        ShopId = "Zahlungskosten (Shopgate)",
                        ArtikelNummer = "Zahlungskosten (Shopgate)",
                        Name = string.Format("Zahlungskosten {0} für Shopgate", bestellung.Zahlungsart),
                        Hinweis = "",
                        Menge = 1,

                        Preis = (decimal) order.amount_shopgate_payment,
                        GesammtPreis = (decimal) order.amount_shopgate_payment,
                        MwSt = Steuer.MwSt19,
                        ArtikelType = (int) ArtikelType.Shipment,
                    };
                    bestellung.Artikel.Add(artikelVersandkosten);
                }

                bestellungen.Add(bestellung);
            }
        }

        /// <summary>
        /// Converts an order's item lines into Artikel objects. It recognises coupons and, when a
        /// line has options or free-text inputs, tries to resolve the line to a stored variant.
        /// </summary>
        private List<Artikel> GetArtikel(Item[] items)
        {
            var artikelList = new List<Artikel>();
            foreach (var item in items)
            {
                var mwstString = "1";
                // Maps the tax percentage, by its string form, to a key of
                // schluesselSteuerMapping. For example 7 gives "2" and MwSt7, and 10.7 gives "4"
                // and MwSt10P7. An unlisted rate such as 16 gives "-1" and Steuer.Undefined.
                switch (item.tax_percent.ToString())
                {
                    case "19.00":
                    case "19.0":
                    case "19":
                        mwstString = "1";
                        break;
                    case "7.00":
                    case "7.0":
                    case "7":
                        mwstString = "2";
                        break;
                    case "0.00":
                    case "0.0":
                    case "0":
                    case "":
                        mwstString = "3";
                        break;
                    case "10.70":
                    case "10.7":
                        mwstString = "4";
                        break;
                    case "10.00":
                    case "10.0":
                    case "10":
                        mwstString = "10";
                        break;
                    case "12.00":
                    case "12.0":
                    case "12":
                        mwstString = "11";
                        break;
                    case "20.00":
                    case "20.0":
                    case "20":
                        mwstString = "12";
                        break;
                    default:
                        mwstString = "-1";
                        break;
                }

                // Names and public numbers are HTML-decoded. The line total is unit price times
                // quantity, so 2 × 9.99 gives 19.98.
                var artikel = new Artikel
                {
                    ShopId = item.item_number,
                    ArtikelNummer = HttpUtility.HtmlDecode(item.item_number_public),
                    Name = HttpUtility.HtmlDecode(item.name),
                    Hinweis = item.internal_order_info,
                    Menge = item.quantity,
                    Preis = (decimal) item.unit_amount_with_tax,
                    GesammtPreis = (decimal) item.unit_amount_with_tax * item.quantity,
                    MwSt = schluesselSteuerMapping[int.Parse(mwstString)],
                    ArtikelType = (int) ArtikelType.Article,
                };
                // Lines whose number or name contains "coupon" or "gutschein" (case-insensitive)
                // are typed as coupons.
                if (artikel.ArtikelNummer.ToLower().Contains("coupon") || artikel.ArtikelNummer.ToLower().Contains("gutschein") || artikel.Name.ToLower().Contains("coupon") || artikel.Name.ToLower().Contains("gutschein"))
                {
                    artikel.ArtikelType = (int) ArtikelType.Coupon;
                }

                // Called with the freshly built line, before any variant handling below.
                UArtikel.UpdateFromShopId(unicorn, Shop, artikel);

                // Options become WertEigenschaft entries, with empty numbers turned into 0.
                // Free-text inputs also become entries but carry no value id. A non-numeric number
                // makes int.Parse throw.
                if (item.options.Length > 0 || item.inputs.Length > 0)
                {
                    var values = new List<WertEigenschaft>();
                    foreach (var option in item.options)
                    {
                        var value = new WertEigenschaft
                        {
                            WawiId = int.Parse(!option.option_number.HasContent() ? "0" : option.option_number),
                            Name = option.name,
                            Wert =
                            {
                                WawiId = int.Parse(!option.value_number.HasContent() ? "0" : option.value_number),
                                Wert = option.value,
                                Aufpreis = (decimal) option.additional_amount_with_tax
                            }
                        };

                        values.Add(value);
                    }

                    foreach (var input in item.inputs)
                    {
                        var value = new WertEigenschaft
                        {
                            WawiId = int.Parse(!input.input_number.HasContent() ? "0" : input.input_number),
                            Name = input.label,
                            Wert =
                            {
                                Wert = input.user_input,
                                Aufpreis = (decimal) input.additional_amount_with_tax
                            }
                        };

                        values.Add(value);
                    }


                    var vakoArtikel = new VakoArtikel(artikel, values, shopSettings.InheritAttributeToParent);
                    // First tries to match the variant by its properties. If that fails and there
                    // are options, the option values are appended to Hinweis (for example
                    // ";Red;XL") and a value-based match is tried. Only a successful match
                    // attaches the variant to the line.
                    if (UVariant.UpdateFromEigenschaften(unicorn, Shop, vakoArtikel))
                    {
                        artikel.VakoArtikel.Add(vakoArtikel);
                    }
                    else if (item.options.Length > 0)
                    {
                        foreach (var option in item.options)
                        {
                            vakoArtikel.Hinweis += string.Format(";{0}", option.value);
                        }

                        if (vakoArtikel.Hinweis.HasContent() && UVariant.UpdateFromEigenschaftsWerte(unicorn, Shop, vakoArtikel))
                        {
                            artikel.VakoArtikel.Add(vakoArtikel);
                        }
                    }
                }

                artikelList.Add(artikel);
            }

            return artikelList;
        }

        /// <summary>
        /// Exact, case-sensitive mapping of payment groups. Any other group throws
        /// ArgumentException, which propagates out of AddBestellungen and the Bestellungen getter.
        /// </summary>
        private Zahlungsart MapZahlungsart(string zahlungsart)
        {
            switch (zahlungsart)
            {
                case "SHOPGATE":
                    return Zahlungsart.Marketplace;
                case "PREPAY":
                    return Zahlungsart.Vorkasse;
                case "CC":
                    return Zahlungsart.Kreditkarte;
                case "INVOICE":
                    return Zahlungsart.Rechnung;
                case "DEBIT":
                    return Zahlungsart.SEPA_Lastschrift;
                case "COD":
                    return Zahlungsart.Nachnahme;
                case "PAYPAL":
                    return Zahlungsart.PayPal;

                default:
                    throw new ArgumentException("No mapping for Zahlungsart " + zahlungsart);
            }
        }

        /// <summary>
        /// The order of checks matters: a cancelled order stays Storniert even if shipped and paid,
        /// and shipped beats paid.
        /// </summary>
        private Status MapStatus(bool paid, bool shipped, bool storno)
        {
            if (storno)
            {
                return Status.Storniert;
            }

            if (shipped)
            {
                return Status.Versendet;
            }

            if (paid)
            {
                return Status.Bestätigt;
            }

            return Status.Offen;
        }

        /// <summary>
        /// Only the exact lowercase codes "m" and "f" are recognised; anything else, including
        /// null, is Neutral.
        /// </summary>
        private Geschlecht MapGeschlecht(string geschlecht)
        {
            switch (geschlecht)
            {
                case "m":
                    return Geschlecht.Männlich;
                case "f":
                    return Geschlecht.Weiblich;
                default:
                    return Geschlecht.Neutral;
            }
        }

        /// <summary>
        /// Null passes through as null; any other value goes to Land.GetLandFromIso.
        /// </summary>
        private Land MapLand(string land)
        {
            if (land == null)
            {
                return null;
            }

            return Land.GetLandFromIso(land);
        }

        /// <summary>
        /// Sends one delivery note per VersandInfo across all delivery notes and reports each to
        /// onSuccess or onError. When the shipment is complete, the order is also marked as
        /// shipping completed and onSuccess is called once more with null. SetVersendetComplete
        /// returns nothing, so that call follows whatever the API answers.
        /// </summary>
        public override void SetVersendet(BestellVersandInfo info, Action<VersandInfo> onSuccess, Action<List<ItemError>> onError)
        {
            foreach (var lief in info.LieferscheinVersandInfos)
            {
                foreach (var versandInfo in lief.VersandInfos)
                {
                    var parameters = new Dictionary<string, object>();
                    parameters["order_number"] = info.Bestellung.ShopId;
                    // The mapped carrier is sent as its upper-case enum name.
                    parameters["shipping_service_id"] = versandInfo.TryMapVersandDienstleister().ToString().ToUpper();
                    parameters["tracking_number"] = versandInfo.TrackingNummer;

                    var result = Request("add_order_delivery_note", parameters);
                    if (result.Success)
                    {
                        onSuccess(versandInfo);
                    }
                    else
                    {
                        var error = JsonConvert.DeserializeObject<Json_Objects.Error>(result.Message);
                        onError(new ItemError(error.error, error.error_text, null, "order").ToList());
                    }
                }
            }

            if (info.Complete)
            {
                SetVersendetComplete(info);
                onSuccess(null);
            }
        }

        private void SetVersendetComplete(BestellVersandInfo info)
        {
            var parameters = new Dictionary<string, object>();
            parameters["order_number"] = info.Bestellung.ShopId;

            Request("set_order_shipping_completed", parameters);
        }

        #region storno

        /// <summary>
        /// Derives cancellations from the full order list: it reloads every order in the
        /// BestellungZeitraum window through Bestellungen and keeps those mapped to Storniert.
        /// </summary>
        public override List<Storno> GetStorno(int days)
        {
            var retStornos = new List<Storno>();

            foreach (var bestellung in Bestellungen)
            {
                if (bestellung.BestellStatus == Status.Storniert)
                {
                    retStornos.Add(new Storno(bestellung));
                }
            }

            return retStornos;
        }

        /// <summary>
        /// Always cancels the whole order; the note is sent only when Bemerkung is not null.
        /// </summary>
        public override void SetStorno(Storno info, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            var parameters = new Dictionary<string, object>();
            parameters["order_number"] = info.Bestellung.ShopId;

            parameters["cancel_complete_order"] = true;
            if (info.Bemerkung != null)
            {
                parameters["cancellation_note"] = info.Bemerkung;
            }

            var result = Request("cancel_order", parameters);
            if (result.Success)
            {
                onSuccess(null);
            }
            else
            {
                var error = JsonConvert.DeserializeObject<Json_Objects.Error>(result.Message);
                onError(new ItemError(error.error, error.error_text, null, "order").ToList());
            }
        }

        #endregion
        #region api

        /// <summary>
        /// Returns whole seconds since the Unix epoch in UTC, rounded by Convert.ToInt32. The value
        /// feeds both auth headers, so one call must use it for both.
        /// </summary>
        private int GetUnixTimestamp()
        {
            var span = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);
            return Convert.ToInt32(span.TotalSeconds);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-1 and returns the 20-byte digest as 40 lowercase hex
        /// characters.
        /// </summary>
        private string CalculateSha1(string s)
        {
            var buffer = Encoding.UTF8.GetBytes(s);
            var sha1 = System.Security.Cryptography.SHA1.Create();
            var res = sha1.ComputeHash(buffer);

            return GetHexString(res);
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so 0x0A becomes "0a".
        /// </summary>
        private string GetHexString(byte[] bytes)
        {
            var sb = new StringBuilder();
            foreach (var b in bytes)
            {
                var hex = b.ToString("x2");
                sb.Append(hex);
            }

            return sb.ToString();
        }


        /// <summary>
        /// Hashes tokenPraefix, customerNumber, timestamp and apiKey joined by hyphens. The
        /// timestamp must be the same one sent in the user header.
        /// </summary>
        private string GenerateToken(string timestamp)
        {
            return CalculateSha1(tokenPraefix + "-" + customerNumber + "-" + timestamp + "-" + apiKey);
        }


        /// <summary>
        /// Entry point for single-object actions. action and shop_number come first, then each
        /// parameter is flattened by PrepareValue and appended as "&amp;key=value". It starts the
        /// retry count at 1.
        /// </summary>
        private RequestResult Request(string method, Dictionary<string, object> parameters)
        {
            var queryBuilder = new StringBuilder(string.Format("{0}={1}&{2}={3}", "action", method, "shop_number", shopNumber));
            var parts = new List<string>();

            foreach (var key in parameters.Keys)
            {
                PrepareValue(parts, PrepareString(key), parameters[key]);
            }

            foreach (var part in parts)
            {
                queryBuilder.Append(string.Format("&{0}", part));
            }

            return Request(method, queryBuilder.ToString(), 1);
        }

        /// <summary>
        /// Batch form: the list is flattened under "items", giving a body like
        /// "items[0][name]=…&amp;items[0][item_number]=…&amp;items[1][…]".
        /// </summary>
        private RequestResult Request(string method, List<Dictionary<string, object>> parametersList)
        {
            var queryBuilder = new StringBuilder(string.Format("{0}={1}&{2}={3}", "action", method, "shop_number", shopNumber));
            var parts = new List<string>();
            PrepareValue(parts, "items", parametersList);

            foreach (var part in parts)
            {
                queryBuilder.Append(string.Format("&{0}", part));
            }

            return Request(method, queryBuilder.ToString());
        }

        /// <summary>
        /// Performs one signed POST and interprets the JSON reply, with a fresh timestamp and token
        /// per attempt. A transport failure gives a "Connection Error" result with Success false.
        /// Otherwise the result carries the raw body and succeeds only when its error field is 0.
        /// Codes 803 and 804 are retried recursively: a call starting at tryCount 1 retries with 2
        /// up to 6, so there are at most six attempts.
        /// </summary>
        private RequestResult Request(string method, string query, int tryCount = 1)
        {
            var timestamp = GetUnixTimestamp().ToString();
            RequestResult requestResult = null;

            // These ServicePointManager settings are static and affect every later connection in
            // the process; they are reapplied on each call.
            ServicePointManager.Expect100Continue = ApiRequest.Expect100Continue;
            ServicePointManager.UseNagleAlgorithm = ApiRequest.UseNagleAlgorithm;
            ServicePointManager.DefaultConnectionLimit = ApiRequest.ParallelConnectionLimit;
            var result = string.Empty;
            StreamReader reader = null;
            Stream dataStream = null;
            Stream responseStream = null;
            HttpWebRequest request = null;
            WebResponse response = null;
            var responseString = string.Empty;
            try
            {
                request = (HttpWebRequest) WebRequest.Create(usePlayground ? apiHostPg : apiHost);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.Proxy = ProxyUtils.DefaultProxy;
                request.Timeout = ApiRequest.Timeout;
                request.ServicePoint.Expect100Continue = ApiRequest.Expect100Continue;
                request.ServicePoint.UseNagleAlgorithm = ApiRequest.UseNagleAlgorithm;
                request.ServicePoint.ConnectionLimit = ApiRequest.ParallelConnectionLimit;
                request.ServicePoint.ConnectionLeaseTimeout = ApiRequest.Timeout;
                request.ServicePoint.MaxIdleTime = ApiRequest.Timeout;
                // Both headers use the same timestamp variable, and the token depends on it.
                request.Headers.Add(headerKeyUser, customerNumber + "-" + timestamp);
                request.Headers.Add(headerKeyToken, GenerateToken(timestamp));
                var byteArray = Encoding.UTF8.GetBytes(query);
                request.ContentLength = byteArray.Length;
                dataStream = request.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();
                result = string.Empty;
                // GetResponse throws a WebException for non-success HTTP status codes. Such a
                // reply is not read, result stays empty, and the call is reported as "Connection
                // Error".
                try
                {
                    response = request.GetResponse();
                    dataStream = response.GetResponseStream();
                    reader = new StreamReader(dataStream);
                    result = reader.ReadToEnd();
                    reader.Close();
                    response.Close();
                    response = null;
                }
                catch
                {
                    requestResult = new RequestResult("Connection Error", false);
                }

                // Releases the reader, streams and response after a normal read, each step through
                // ExceptionUtils.DoCatched. The finally block below repeats the same steps.
                if (reader != null)
                {
                    ExceptionUtils.DoCatched(() => reader.Close());
                }

                if (reader != null)
                {
                    ExceptionUtils.DoCatched(() => reader.Dispose());
                }

                if (reader != null)
                {
                    ExceptionUtils.DoCatched(() => reader = null);
                }

                if (dataStream != null)
                {
                    ExceptionUtils.DoCatched(() => dataStream.Close());
                }

                if (dataStream != null)
                {
                    ExceptionUtils.DoCatched(() => dataStream.Dispose());
                }

                if (dataStream != null)
                {
                    ExceptionUtils.DoCatched(() => dataStream = null);
                }

                if (responseStream != null)
                {
                    ExceptionUtils.DoCatched(() => responseStream.Close());
                }

                if (responseStream != null)
                {
                    ExceptionUtils.DoCatched(() => responseStream.Dispose());
                }

                if (responseStream != null)
                {
                    ExceptionUtils.DoCatched(() => responseStream = null);
                }

                if (request != null)
                {
                    ExceptionUtils.DoCatched(() => request = null);
                }

                if (response != null)
                {
                    ExceptionUtils.DoCatched(() => response.Close());
                }

                if (response != null)
                {
                    ExceptionUtils.DoCatched(() => response = null);
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or sending the request is logged, including the
                // WebException status when there is one, and turned into a "Connection Error"
                // result.
                WebException web = null;
                ExceptionUtils.DoCatched(() => web = ex as WebException);
                if (web != null)
                {
                    logging.ReleaseVerbose(web.Status.ToString());
                }

                logging.ReleaseVerbose(responseString);
                logging.ReleaseVerbose(ex.Message);
                requestResult = new RequestResult("Connection Error", false);
            }
            finally
            {
                if (reader != null)
                {
                    ExceptionUtils.DoCatched(() => reader.Close());
                }

                if (reader != null)
                {
                    ExceptionUtils.DoCatched(() => reader.Dispose());
                }

                if (reader != null)
                {
                    ExceptionUtils.DoCatched(() => reader = null);
                }

                if (dataStream != null)
                {
                    ExceptionUtils.DoCatched(() => dataStream.Close());
                }

                if (dataStream != null)
                {
                    ExceptionUtils.DoCatched(() => dataStream.Dispose());
                }

                if (dataStream != null)
                {
                    ExceptionUtils.DoCatched(() => dataStream = null);
                }

                if (request != null)
                {
                    ExceptionUtils.DoCatched(() => request = null);
                }

                if (response != null)
                {
                    ExceptionUtils.DoCatched(() => response.Close());
                }

                if (response != null)
                {
                    ExceptionUtils.DoCatched(() => response = null);
                }
            }

            // The raw body is logged at verbose level before parsing.
            logging.Verbose(result + "\n\n");

            // The 999 default (UnknownError) remains when the body cannot be parsed or yields no
            // object, which makes the result a failure.
            var errorResponse = new Json_Objects.ErrorResponse {error = Convert.ToInt32(Success.UnknownError)};
            try
            {
                errorResponse = JsonConvert.DeserializeObject<Json_Objects.ErrorResponse>(result) ?? errorResponse;
            }
            catch (Exception ex)
            {
                logging.Warning("Error on deserializiing shopgate response");
                logging.Warning(ex);
            }

            // For any non-zero code the request body is logged as well.
            if (errorResponse.error != 0)
            {
                logging.Warning(query);
            }

            // Logs a readable message for each listed code; codes without a case are logged only
            // through the query above.
            switch ((Success) errorResponse.error)
            {
                case Success.UnknownAction:
                    logging.Warning("Method is unknown: " + method + "\r\n" + errorResponse.error_text);
                    break;
                case Success.ShopNumberNotSet:
                    logging.Warning("ShopNumber was not set\r\n" + errorResponse.error_text);
                    break;
                case Success.MerchantNotFound:
                    logging.Warning("Merchant was not found\r\n" + errorResponse.error_text);
                    break;
                case Success.ShopNotFound:
                    logging.Warning("Shop was not found\r\n" + errorResponse.error_text);
                    break;
                case Success.MissingParameter:
                    logging.Warning("Parameter is missing\r\n" + errorResponse.error_text);
                    break;
                case Success.ParameterWrongType:
                    logging.Warning("Parameter has wrong type\r\n" + errorResponse.error_text);
                    break;
                case Success.AuthNotSet:
                    logging.Warning("Authorization was not set\r\n" + errorResponse.error_text);
                    break;
                case Success.AuthUserInvalid:
                    logging.Warning("Authorization User was not set or has an invalid format\r\n" + errorResponse.error_text);
                    break;
                case Success.AuthPassInvalid:
                    logging.Warning("Authorization Password was not set or invalid\r\n" + errorResponse.error_text);
                    break;
                case Success.UnknownError:
                    logging.Warning("Unknown Error:\r\n" + errorResponse.error_text);
                    break;
                case Success.CategoryNotFound:
                    logging.Warning("Category not found\r\n" + errorResponse.error_text);
                    break;
                case Success.ChildCannotMap:
                    logging.Warning("Child items cannot be mapped to categories\r\n" + errorResponse.error_text);
                    break;
                case Success.ShipIdNotExists:
                    logging.Warning("shipping_service_id does not exists\r\n" + errorResponse.error_text);
                    break;
                case Success.ShipStatusAlreadyCompleted:
                    logging.Warning("Order shipping status already completed\r\n" + errorResponse.error_text);
                    break;
                case Success.InternalErrorSaving:
                    logging.Warning("Internal error occurred while saving\r\n" + errorResponse.error_text);
                    // Internal save errors are retried with the same query but a new timestamp.
                    // Once tryCount exceeds 5, the failing result is returned.
                    if (tryCount <= 5)
                    {
                        tryCount++;
                        return Request(method, query, tryCount);
                    }

                    break;

                case Success.OrderNotFound:
                    logging.Warning("Order not found\r\n" + errorResponse.error_text);
                    break;
                case Success.OrderNotHold:
                    logging.Warning("Order on hold\r\n" + errorResponse.error_text);
                    break;
                case Success.OrderAlreadyCompleted:
                    logging.Warning("Order already completed\r\n" + errorResponse.error_text);
                    break;
                case Success.OrderAlreadyCancelled:
                    logging.Warning("Order already canceled\r\n" + errorResponse.error_text);
                    break;
                case Success.CancelInvalidItems:
                    logging.Warning("Cancellation invalid items\r\n" + errorResponse.error_text);
                    break;
                case Success.CancelInvalidItemQty:
                    logging.Warning("Cancellation invalid item quantity\r\n" + errorResponse.error_text);
                    break;
                case Success.ShippingCostAlreadyCancelled:
                    logging.Warning("Cancellation shipping costs already canceled\r\n" + errorResponse.error_text);
                    break;
                case Success.CancelInvalidArguments:
                    logging.Warning("Cancellation invalid arguments\r\n" + errorResponse.error_text);
                    break;
                case Success.CategoryAlreadyExist:
                    logging.Warning("Category name already exists\r\n" + errorResponse.error_text);
                    break;
                case Success.ParentCategoryNotFound:
                    logging.Warning("Parent category not found\r\n" + errorResponse.error_text);
                    break;
                case Success.CategoryNumberAlreadyExists2:
                case Success.CategoryNumberAlreadyExists:
                    logging.Warning("Category number already exists\r\n" + errorResponse.error_text);
                    break;
                case Success.InternalErrorDeleting:
                    logging.Warning("Internal error occurred while deleting\r\n" + errorResponse.error_text);
                    if (tryCount <= 5)
                    {
                        tryCount++;
                        return Request(method, query, tryCount);
                    }

                    break;
                case Success.ItemNotFound:
                    logging.Warning("Item not found\r\n" + errorResponse.error_text);
                    break;
                case Success.ErrorDeleteItemCatMapping:
                    logging.Warning("Error on delete item to category mapping\r\n" + errorResponse.error_text);
                    break;
                case Success.ErrorImageDownload:
                    logging.Warning("Error on image download\r\n" + errorResponse.error_text);
                    break;
                case Success.ParentNotFound:
                    logging.Warning("Parent item not found\r\n" + errorResponse.error_text);
                    break;
                case Success.ItemAlreadyExist:
                    logging.Warning("Item already exist\r\n" + errorResponse.error_text);
                    break;
                case Success.ErrorDeleteItem:
                    logging.Warning("Error deleting item\r\n" + errorResponse.error_text);
                    break;
                case Success.ErrorBatchElement:
                    logging.Warning("Error for one or more elements in batch\r\n" + errorResponse.error_text);
                    break;
                case Success.TooManyElements:
                    logging.Warning("There are too many elements, only x allowed\r\n" + errorResponse.error_text);
                    break;
            }

            // A transport failure takes precedence over the parsed code; otherwise success means
            // error code 0.
            return requestResult ?? new RequestResult(result, errorResponse.error == (int)Success.Success);
        }

        /// <summary>
        /// Recursively flattens a value into "key=value" parts using bracket notation: dictionaries
        /// add "[subkey]" and lists add "[index]". For example, key "category_numbers" with [3, 7]
        /// gives "category_numbers[0]=3" and "category_numbers[1]=7". List&lt;Dictionary&lt;string,
        /// object&gt;&gt; needs its own branch because it is not a List&lt;object&gt;. Brackets are
        /// added literally, and subkeys pass through PrepareString like top-level keys.
        /// </summary>
        private void PrepareValue(List<string> parts, string key, object value)
        {
            if (value is Dictionary<string, object>)
            {
                var dict = value as Dictionary<string, object>;
                foreach (var subkey in dict.Keys)
                {
                    PrepareValue(parts, string.Format("{0}[{1}]", key, PrepareString(subkey)), dict[subkey]);
                }
            }
            else if (value is List<object>)
            {
                var list = value as List<Object>;
                for (var i = 0; i < list.Count; i++)
                {
                    PrepareValue(parts, string.Format("{0}[{1}]", key, i), list[i]);
                }
            }
            else if (value is List<Dictionary<string, object>>)
            {
                var list = value as List<Dictionary<string, object>>;
                for (var i = 0; i < list.Count; i++)
                {
                    PrepareValue(parts, string.Format("{0}[{1}]", key, i), list[i]);
                }
            }
            else
            {
                // Any other value, including null, becomes a leaf; null yields "key=" because
                // PrepareString returns null.
                parts.Add(string.Format("{0}={1}", key, PrepareString(value)));
            }
        }

        /// <summary>
        /// Chooses the escaping level by wrapper type. EncodeProtectedValue sends its string value
        /// as it is. ProtectedValue gets control-character stripping and FixEncode without URL
        /// encoding. Plain values get the full handling.
        /// </summary>
        private string PrepareString(object value)
        {
            var protectedValue = value as ProtectedValue;
            var encodedProtected = value as EncodeProtectedValue;
            if (encodedProtected != null)
            {
                return PrepareString(encodedProtected.Value, false, false);
            }

            if (protectedValue != null)
            {
                return PrepareString(protectedValue.Value, false);
            }

            return PrepareString(value, true);
        }

        private string PrepareString(object value, bool escape, bool encode = true)
        {
            if (value == null)
            {
                return null;
            }

            var valueString = value as string;
            if (valueString != null)
            {
                if (!encode)
                {
                    return value.ToString();
                }

                if (escape)
                {
                    //Hint: prevent double encoding of "sowas://deren/daisen_www." URL
                    return !value.ToString().StartsWith("http://") ? HtmlUtils.FixEncode(HttpUtility.UrlEncode(StripControlCharacters(valueString.convertSonderzeichen()), Encoding.UTF8)) : value.ToString();
                }
                else
                {
                    //Hint: prevent double encoding of "sowas://deren/daisen_www." URL
                    return !value.ToString().StartsWith("http://") ? HtmlUtils.FixEncode(StripControlCharacters(valueString)) : value.ToString();
                }
            }

            // Booleans are sent as "1" or "0".
            if (value is bool)
            {
                return !(bool) value ? "0" : "1";
            }

            // The "+01:00" offset is literal text in the format string, not taken from the value,
            // and the result is URL-encoded with Encoding.Default.
            if (value is DateTime)
            {
                return HtmlUtils.FixEncode(HttpUtility.UrlEncode(StripControlCharacters(string.Format("{0:yyyy-MM-ddTHH:mm:ss+01:00}", value)), Encoding.Default));
            }

            // Numbers get exactly two decimals with a dot, whatever the culture. For example 19
            // becomes "19.00" and 10.7 becomes "10.70", and further decimals are rounded by the
            // format.
            if (value is float)
            {
                return $"{value:0.00}".Replace(',', '.');
            }

            if (value is double)
            {
                return $"{value:0.00}".Replace(',', '.');
            }

            if (value is decimal)
            {
                return $"{value:0.00}".Replace(',', '.');
            }

            // Enums are sent as their numeric value.
            if (value.GetType().IsEnum)
            {
                return ((Convert.ToInt64(value, System.Threading.Thread.CurrentThread.CurrentCulture))).ToString();
            }

            return value.ToString();
        }

        #endregion

        /// <summary>
        /// Returns an empty list, so this connector declares no required base fields; the two
        /// methods below do the same for article and category fields.
        /// </summary>
        public override List<ArtikelBase.Fields> AssertBase()
        {
            return new List<ArtikelBase.Fields>();
        }

        public override List<Artikel.ArtikelFields> AssertArtikel()
        {
            return new List<Artikel.ArtikelFields>();
        }

        public override List<Kategorie.Fields> AssertKategorien()
        {
            return new List<Kategorie.Fields>();
        }

        /// <summary>
        /// Returns false for missing settings or access data; otherwise it checks the three
        /// credentials with a live request.
        /// </summary>
        public override bool ValidateCredentials(Common.Settings.ShopSettings shopSettings)
        {
            if (shopSettings == null)
            {
                return false;
            }

            var access = shopSettings.Access.To<ShopgateAccess>();
            if (access == null)
            {
                return false;
            }

            return ValidateCredentials(access.ApiKey, access.CustomerNumber, access.ShopNumber);
        }

        /// <summary>
        /// Validates by making a real get_orders call for the last day with limit 1. The three
        /// values are stored in the connector's credential fields first, so later requests use them
        /// even when validation fails. Only a failed reply whose text contains "not found" or
        /// "invalid" (case-insensitive) returns false. Any other failure, such as "Connection
        /// Error", returns true.
        /// </summary>
        public override bool ValidateCredentials(dynamic param1, dynamic param2 = null, dynamic param3 = null, dynamic param4 = null)
        {
            if (!TextUtils.HasContent(param1) || !TextUtils.HasContent(param2) || !TextUtils.HasContent(param3))
            {
                return false;
            }

            apiKey = param1.ToString();
            customerNumber = param2.ToString();
            shopNumber = param3.ToString();

            var ret = true;
            var result = Request("get_orders", new Dictionary<string, object>
            {
                {"date_from", DateTime.Now.AddDays(-1)},
                {"with_items", false},
                {"limit", 1},
                {"offset", 0}
            });

            if (!result.Success && (result.Message).HasContent())
            {
                if (result.Message.ToLower().Contains("not found"))
                {
                    ret = false;
                }

                if (result.Message.ToLower().Contains("invalid"))
                {
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Routes an error code, by method name, to the mapper for the operation's area; unlisted
        /// methods get null.
        /// </summary>
        public override ItemError MapError(string method, string message, int code, dynamic param1 = null, dynamic param2 = null)
        {
            switch (method)
            {
                case "AddArtikel":
                case "SetArtikel":
                case "DeleteArtikel":
                    return MapArtikelError(code);
                case "AddKategorie":
                case "SetKategorie":
                case "DeleteKategorie":
                    return MapCategoryError(code);
                case "SetVersendet":
                case "SetStorno":
                    return MapOrderError(code);
            }

            return null;
        }

        /// <summary>
        /// Translates codes from article operations. Both parameter errors map to ParamterNotValid,
        /// and unlisted codes map to Sonstiges.Unknown.
        /// </summary>
        private ItemError MapArtikelError(int code)
        {
            switch (code)
            {
                case (int) Success.CategoryNotFound:
                    return ItemError.Kategorien.CategoryNotFound;
                case (int) Success.MissingParameter:
                case (int) Success.ParameterWrongType:
                    return ItemError.Artikel.Allgemeines.ParamterNotValid;
                case (int) Success.ItemNotFound:
                    return ItemError.Artikel.Allgemeines.ArticleNotFound;
                case (int) Success.CurrencyNotFound:
                    return ItemError.Artikel.Preise.CurrencyNotFound;
                case (int) Success.ParentNotFound:
                    return ItemError.Artikel.Varianten.ParentNotFound;
                case (int) Success.ErrorImageDownload:
                    return ItemError.Artikel.Bilder.PictureCouldntBeLoadetFromUrl;
                default:
                    return ItemError.Sonstiges.Unknown;
            }
        }

        /// <summary>
        /// Translates the order codes relevant to shipping and cancelling; every other code maps to
        /// Unknown.
        /// </summary>
        private ItemError MapOrderError(int code)
        {
            switch (code)
            {
                case (int)Success.OrderNotFound:
                    return ItemError.Bestellungen.OrderNotFound;
                case (int) Success.ShipStatusAlreadyCompleted:
                    return ItemError.Bestellungen.OrderAlreadySent;
                case (int) Success.OrderAlreadyCancelled:
                    return ItemError.Bestellungen.OrderAlreadyCancelled;
                default:
                    return ItemError.Sonstiges.Unknown;
            }
        }

        /// <summary>
        /// Codes 142 and 216 both map to CategoryAlreadyExists, while 151 has no case and falls to
        /// Unknown.
        /// </summary>
        private ItemError MapCategoryError(int code)
        {
            switch (code)
            {
                case (int) Success.CategoryAlreadyExist:
                    return ItemError.Kategorien.CategoryAlreadyExists;
                case (int) Success.CategoryNotFound:
                    return ItemError.Kategorien.CategoryNotFound;
                case (int)Success.ItemNotFound:
                    return ItemError.Artikel.Allgemeines.ArticleNotFound;
                case (int) Success.ParentCategoryNotFound:
                    return ItemError.Kategorien.ParentCatgoryNotFound;
                case (int) Success.CategoryNumberAlreadyExists:
                    return ItemError.Kategorien.CategoryAlreadyExists;
                default:
                    return ItemError.Sonstiges.Unknown;
            }
        }
    }
}
