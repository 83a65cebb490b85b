/*
 * Builds and sends the product requests that keep Rakuten listings in sync with local Artikel
 * records. BuildArtikelParameters turns one Artikel into a flat dictionary of request fields. The
 * remaining methods call RequestJson with small parameter dictionaries to delete a product, read
 * its attributes, page through all products, find one product, or add a variant definition.
 * Replies arrive through success and error callbacks. The calling methods then read state those
 * callbacks wrote: a result variable, a list, or the paging dictionary. The variant definition
 * path also writes to, or deletes from, the Unicorn tables once Rakuten answers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web;
using System.Xml.Linq;
using System.ServiceModel.Syndication;
using Newtonsoft.Json;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Unicorn = Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings.Shops;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Utils;

namespace Draderel.Marketplace.Rakuten {
    public partial class RakutenConnector : BatchMarketplaceConnector {

        private Dictionary<String, Object> BuildArtikelParameters(Artikel artikel, Boolean @add, Boolean quick = false) {
            
            Dictionary<String, Object> parameters = new Dictionary<String, Object>();
            try {

                // Prices are sent only when adding, or for an article that is not a Vako.
                if (@add || !artikel.IsVako) { //do not update price on variants

                    if (artikel.PreisReduziert > 0) {

                        // A reduced price counts only when it is more than one cent below Preis.
                        // For example, Preis 20 and PreisReduziert 15 send price 20, price_reduced
                        // 15 and type VK. PreisReduziert 19.995 does not count and falls through
                        // to the UVP check.
                        if (artikel.PreisReduziert + 0.01m < artikel.Preis) {

                            parameters["price"] = artikel.Preis;
                            parameters["price_reduced"] = artikel.PreisReduziert;
                            parameters["price_reduced_type"] = "VK";

                        } else if (artikel.PreisUvp > 0) {

                            // The UVP is used as the list price only when it exceeds Preis by more
                            // than one cent. Otherwise this branch writes no price keys at all.
                            if (artikel.PreisUvp > artikel.Preis + 0.01m) {

                                parameters["price"] = artikel.PreisUvp;
                                parameters["price_reduced"] = artikel.Preis;
                                parameters["price_reduced_type"] = "UVP";

                            }

                        } else {

                            parameters["price"] = artikel.Preis;

                        }

                    } else if (artikel.PreisUvp > 0) {

                        if (artikel.PreisUvp > artikel.Preis + 0.01m) {

                            parameters["price"] = artikel.PreisUvp;
                            parameters["price_reduced"] = artikel.Preis;
                            parameters["price_reduced_type"] = "UVP";

                        } else {

                            parameters["price"] = artikel.Preis;
                            // Sends the string "0.00" as the reduced price, so no reduction is
                            // shown alongside Preis.
                            parameters["price_reduced"] = "0.00";

                        }

                    } else {

                        parameters["price"] = artikel.Preis;
                        parameters["price_reduced"] = "0.00";

                    }

                }

            } catch (Exception ex) {

                Log.Warning("Exception on RakutenConnector.BuildArtikelParameters - Block A");
                Log.Warning(ex);

            }

            try {

                // The stock policy flag is sent as 1 or 0. An article is marked available when it
                // has no stock policy, or when its Lagerbestand is positive.
                parameters["stock_policy"] = artikel.StockPolicy ? 1 : 0;
                if ((@add || !artikel.IsVako) && (!artikel.StockPolicy || artikel.Lagerbestand > 0)) parameters["available"] = true;
                // Floors fractional stock, so a Lagerbestand of 3.7 is sent as 3.
                if (@add || !artikel.IsVako) parameters["stock"] = (Int32)Math.Floor(artikel.Lagerbestand);
                parameters["comment"] = artikel.Anmerkung;

            } catch (Exception ex) {

                Log.Warning("Exception on RakutenConnector.BuildArtikelParameters - Block B");
                Log.Warning(ex);

            }

            // Quick mode stops here, skipping the name, description and all catalog fields below.
            if (quick) {
                return parameters;
            }

            String html = String.Empty;

            try {

                html = artikel.Beschreibung;
                // Drops empty list items before trimming. The cleaned html is reused later as the
                // description in block E.
                html = TextUtils.Remove(html, new String[] { "<li>&nbsp;</li>", "<li> </li>", "<li></li>" });
                html = html.Trim();

                parameters["name"] = TextUtils.Cut(artikel.Name, 100, Points.Drei, true);
                // Picks the shipping group by fallback: the function attribute "versandgruppe",
                // then "versandkostengruppe", then the mapping for VersandKlasse, and finally "1".
                parameters["shipping_group"] = artikel.FunktionsAttribute.Get("versandgruppe", artikel.FunktionsAttribute.Get("versandkostengruppe", marketplaceSettings.VersandKlassenMapping.Get((Int64)artikel.VersandKlasse, "1")));

                if (!rakutenSettings.NoManufacturer && artikel.Hersteller != null && artikel.Hersteller.Name.HasContent()) {
                    // Removes apostrophes and plus signs, strips HTML and disallowed tags, then
                    // cuts the name to 30 characters.
                    parameters["producer"] = TextUtils.Cut(HtmlUtils.StripTags(HtmlUtils.StripHtml(artikel.Hersteller.Name.Replace("'", "").Replace("+", ""), false), disallowedTags), 30, Points.Drei, true);
                }

            } catch (Exception ex) {

                Log.Warning("Exception on RakutenConnector.BuildArtikelParameters - Block C");
                Log.Warning(ex);

            }

            try {

                if (@add || !artikel.IsVako) parameters["delivery"] = GetLieferZeit(artikel.Lieferzeit);
                // Casts the minimum order quantity to Int32, dropping any fraction.
                parameters["min_order_qty"] = (Int32)artikel.MindestBestellMenge;

                try {

                    // Staggering is sent only for a Staffelung above 1. It lists the floored
                    // multiples for 1 to 10. For example, 2.5 gives "2,5,7,10,12,15,17,20,22,25".
                    if (artikel.Staffelung > 0) {

                        if (artikel.Staffelung > 1) {

                            var qtys = new List<Int32>();

                            for (var i = 1; i <= 10; i++) {

                                try {

                                    var qtyValue = Convert.ToInt32(Math.Floor(i * artikel.Staffelung));
                                    // A conversion failure for a single multiple is ignored, and
                                    // that multiple is simply left out of the list.
                                    if (!qtys.Contains(qtyValue)) qtys.Add(qtyValue);

                                } catch {

                                }

                            }

                            if (qtys.Count > 0) {

                                var list = new StringBuilder();

                                foreach (var qty in qtys) {
                                    list.Append(qty);
                                    list.Append(",");
                                }

                                var qts = list.ToString();

                                // Removes the separator appended after the final quantity.
                                if (qts.LastChar().Equals(",")) qts = qts.RemoveLastChar();

                                parameters["staggering"] = qts;

                            }

                        }

                    }

                } catch (Exception ex) {
                    Log.Warning(ex);
                }

                if (artikel.Grundpreis != null) {

                    try {

                        // Any failure in these two lookups is swallowed silently, so the rest of
                        // block D still runs.
                        if (@add || !artikel.IsVako) parameters["baseprice_unit"] = basepriceUnitMapping[artikel.Grundpreis.Unit];
                        // Formats the volume with four decimals in the invariant culture, so 0.5
                        // becomes "0.5000".
                        if (@add || !artikel.IsVako) parameters["baseprice_volume"] = String.Format(CultureInfo.InvariantCulture, "{0:0.0000}", new Object[] { artikel.Grundpreis.Volume });

                    } catch { }

                }

            } catch (Exception ex) {

                Log.Warning("Exception on RakutenConnector.BuildArtikelParameters - Block D");
                Log.Warning(ex);

            }

            try {

                // The tax lookup comes first in block E. If it throws, homepage, EAN, description,
                // category and every other key after it in this block are skipped.
                parameters["tax"] = steuerSchluesselMapping[artikel.MwSt];
                parameters["homepage"] = artikel.Homepage;
                // A "connect" function attribute on the article overrides the shop-wide
                // rakutenSettings.Connect value.
                parameters["connect"] = artikel.FunktionsAttribute.ContainsKey("connect") ? TextUtils.DecodeBool(artikel.FunktionsAttribute["connect"], true) : rakutenSettings.Connect;

                if (!artikel.IsVako && artikel.Ean.HasContent()) { //It isn`t allowed to set the GTIN (as EAN) and also ISBN (is ISBN not applicable for variant products)

                    // Pads a 12-digit EAN to 13 digits with a leading zero, for example
                    // "123456789012" becomes "0123456789012". This writes the padded value back
                    // onto the Artikel itself.
                    if (artikel.Ean.Length == 12)
                        artikel.Ean = "0" + artikel.Ean;

                    parameters["ean"] = artikel.Ean;
                }

                if (@add || !artikel.IsVako) parameters["isbn"] = artikel.Isbn;
                if (@add || !artikel.IsVako) parameters["mpn"] = TextUtils.Cut(artikel.Mpn, 30, Points.Null, true);

                parameters["inci"] = artikel.FunktionsAttribute.ContainsKey("inci") ? artikel.FunktionsAttribute["inci"] : null;
                // The description is control-stripped, URL-encoded as UTF-8 and passed through
                // FixEncode before it is cut. The 7500 or 100000 limit therefore counts encoded
                // characters.
                parameters["description"] = TextUtils.Cut(HtmlUtils.FixEncode(System.Web.HttpUtility.UrlEncode(HtmlUtils.StripControlCharacters(html), Encoding.UTF8)), (rakutenSettings != null && rakutenSettings.Max7500DescLength) ? 7500 : 100000, Points.Drei, true);
                // Falls back to a fixed German title when the shop sets no cross-selling title.
                parameters["cross_selling_title"] = TextUtils.Cut(HtmlUtils.StripTags(HtmlUtils.StripHtml(shopSettings.CrosssellingTitle ?? "Diese Produkte könnten Ihnen auch gefallen", false), disallowedTags), 100, Points.Drei, true);

                parameters["rakuten_category_id"] = artikel.PortalId;

            } catch (Exception ex) {

                Log.Warning("Exception on RakutenConnector.BuildArtikelParameters - Block E");
                Log.Warning(ex);

            }

            try {

                // Energy label fields are sent only when both Produktgruppe and Energielabel have
                // content.
                if (artikel.FindAttribute("Produktgruppe").HasContent(true) && artikel.FindAttribute("Energielabel").HasContent(true)) {

                    var set = false;

                    // Maps the Produktgruppe text to a numeric group from 1 to 18 by exact string
                    // match. The texts for 17 and 18 end with a space, which the attribute value
                    // must also contain. An unmatched group sends no energy keys.
                    switch (artikel.FindAttribute("Produktgruppe")) {

                        case "Haushaltsgeschirrspülmodelle":
                            parameters["energy_product_group"] = 1;
                            set = true;
                            break;

                        case "Haushaltskühlgerätemodelle":
                            parameters["energy_product_group"] = 2;
                            set = true;
                            break;

                        case "Haushaltswaschmaschinenmodelle":
                            parameters["energy_product_group"] = 3;
                            set = true;
                            break;

                        case "Fernsehgeräte":
                            parameters["energy_product_group"] = 4;
                            set = true;
                            break;

                        case "Haushaltswäschetrocknermodelle":
                            parameters["energy_product_group"] = 5;
                            set = true;
                            break;

                        case "Lampen und Leuchten":
                            parameters["energy_product_group"] = 6;
                            // Only group 6 also carries an upper energy class, taken from
                            // "Energielabel Bis".
                            parameters["energy_class_to"] = artikel.FindAttribute("Energielabel Bis");
                            set = true;
                            break;

                        case "Luftkonditioniermodelle":
                            parameters["energy_product_group"] = 7;
                            set = true;
                            break;

                        case "Staubsauger":
                            parameters["energy_product_group"] = 8;
                            set = true;
                            break;

                        case "Backöfen":
                            parameters["energy_product_group"] = 9;
                            set = true;
                            break;

                        case "Dunstabzugshauben":
                            parameters["energy_product_group"] = 10;
                            set = true;
                            break;

                        case "Warmwasserbereiter":
                            parameters["energy_product_group"] = 11;
                            set = true;
                            break;

                        case "Warmwasserspeicher":
                            parameters["energy_product_group"] = 12;
                            set = true;
                            break;

                        case "Raumheizgeräte":
                            parameters["energy_product_group"] = 13;
                            set = true;
                            break;

                        case "Kombiheizgeräte":
                            parameters["energy_product_group"] = 14;
                            set = true;
                            break;

                        case "Verbundanlagen aus Warmwasserbereitern und Solareinrichtungen":
                            parameters["energy_product_group"] = 15;
                            set = true;
                            break;

                        case "Verbundanlagen aus Warmwasserspeicher und Solareinrichtungen":
                            parameters["energy_product_group"] = 16;
                            set = true;
                            break;

                        case "Verbundanlagen aus Raumheizgeräten, Temperaturreglern und Solareinrichtungen ":
                            parameters["energy_product_group"] = 17;
                            set = true;
                            break;

                        case "Verbundanlagen aus Kombiheizgeräten, Temperaturreglern und Solareinrichtungen ":
                            parameters["energy_product_group"] = 18;
                            set = true;
                            break;

                    }

                    // The lower class and the optional label image are added only after a group
                    // was matched.
                    if (set) {

                        parameters["energy_class_from"] = artikel.FindAttribute("Energielabel");

                        if (artikel.FindAttribute("Energielabel Bild").HasContent(true)) {
                            parameters["energy_class_label"] = artikel.FindAttribute("Energielabel Bild");
                        }

                    }

                }

            } catch (Exception ex) {

                Log.Warning("Exception on RakutenConnector.BuildArtikelParameters - Block F");
                Log.Warning(ex);

            }

            return parameters;

        }

        /// <summary>
        /// Deletes the product by its ShopId. On success, onSuccess receives null.
        /// </summary>
        public override void DeleteArtikel(Artikel artikel, Action<String> onSuccess, Action<List<ItemError>> onError) {

            Log.Transaction("Deleting Artikel {0}", artikel);

            Dictionary<String, Object> parameters = new Dictionary<String, Object> {
                { "product_id", artikel.ShopId }
            };

            RequestJson("products/deleteProduct", parameters, success => {

                onSuccess.Invoke(null);

            }, (error, message, parameter) => {

                if (error.Errors != null) {

                    // The first error with code 41 or 2510 decides the specific ItemError.
                    // Anything else goes through the generic conversion.
                    foreach (RakutenError err in error.Errors) {

                        if (err.Code == 41) {

                            onError.Invoke(ItemError.Artikel.Allgemeines.ShopIdIsInvalid.ToList());
                            return;

                        }

                        if (err.Code == 2510) {

                            onError.Invoke(ItemError.Artikel.Allgemeines.ArticleNotFound.ToList());
                            return;

                        } 

                    }

                }

                onError.Invoke(error.ToItemErrors(this));

            });

        }

        /// <summary>
        /// Reads the product's attributes from Rakuten. Only attributes with a ShopId, a title and
        /// a value are kept. A failed request leaves the list empty, because the error callback
        /// does nothing.
        /// </summary>
        private List<ArtikelAttribut> GetAttributes(Artikel artikel) {

            List<ArtikelAttribut> result = new List<ArtikelAttribut>();

            try {

                Dictionary<String, Object> parameters = new Dictionary<String, Object> { { "product_id", artikel.ShopId } };

                // The list is filled inside the callback. Attributes therefore appear in the
                // result only if the callback runs before RequestJson returns.
                RequestJson("products/getProductAttributes", parameters, success => {

                    if (success != null && success.Attributes != null && success.Attributes.Attributes != null) {

                        List<RakutenAttribut> attributes = success.Attributes.Attributes;
                        if (attributes != null) {

                            foreach (RakutenAttribut attribut in attributes) {

                                try {

                                    ArtikelAttribut a = attribut.ToArtikelAttribut();

                                    if (a != null && a.ShopId.HasContent() && a.Titel.HasContent() && a.Wert.HasContent()) {
                                        result.Add(a);
                                    }

                                } catch (Exception ex) {

                                    Log.Warning(ex);

                                }

                            }

                        }

                    }

                }, (error, message, parameter) => {

                });

            } catch (Exception ex) {

                Log.Warning(ex);

            }

            return result;

        }

        /// <summary>
        /// Walks every product page and passes each converted product to onArtikel. Products whose
        /// conversion throws are logged and skipped.
        /// </summary>
        public override void GetArtikel(Action<Artikel> onArtikel, Boolean reverse) {

            Dictionary<String, Object> parameters = new Dictionary<String, Object>();

            Boolean finished = false;

            // In reverse mode, a first request reads the total page count and sets "page" to the
            // last page, so the loop below starts there.
            if (reverse) {

                RequestJson("products/getProducts", parameters, success => {

                    RakutenProducts products = success.Products;

                    if (products != null && products.Paging != null && products.Paging.Count > 0) {

                        RakutenPaging paging = products.Paging[0];

                        if (paging != null) {

                            parameters["page"] = paging.Pages;

                        }

                    }

                }, (error, message, parameter) => {

                });

            }

            while (!finished) {

                // The loop ends unless the success callback finds another page. An error reply
                // therefore stops paging.
                finished = true;

                RequestJson("products/getProducts", parameters, success => {

                    RakutenProducts products = success.Products;

                    if (products != null) {

                        if (products.Products != null) {

                            foreach (RakutenProduct product in products.Products) {

                                try {

                                    onArtikel.Invoke(product.ToArtikel());

                                } catch (Exception ex) {

                                    Log.Warning("Could not convert artikel");
                                    Log.Warning(ex);

                                }

                            }

                        }

                        if (products.Paging != null && products.Paging.Count > 0) {

                            RakutenPaging paging = products.Paging[0];
                            if (paging != null) {
                                // Reverse mode steps down until page 1, and forward mode steps up
                                // until Pages. With 3 pages, reverse requests pages 3, 2 and 1.
                                // Forward starts with no page key, then requests 2 and 3.
                                if (reverse) {
                                    if (1 < paging.Page) {
                                        parameters["page"] = paging.Page - 1;
                                        finished = false;
                                    }
                                } else {
                                    if (paging.Page < paging.Pages) {
                                        parameters["page"] = paging.Page + 1;
                                        finished = false;
                                    }
                                }
                            }

                        }

                    }

                }, (error, message, parameter) => {

                });
            }

        }

        /// <summary>
        /// Looks the article up on Rakuten. It tries the ShopId as product_id first, unless the
        /// ShopId contains "Raw". It then falls back to the ArtikelNummer, and finally to the
        /// Unicorn mapping, both as product_art_no.
        /// </summary>
        public override Artikel GetArtikel(Artikel artikel) {
            if (!artikel.ShopId.Contains("Raw")) {

                Artikel result = GetArtikel(artikel, new Dictionary<String, Object> { { "search", artikel.ShopId }, { "search_field", "product_id" } });
                if (result == null) {

                    result = GetArtikel(artikel, new Dictionary<String, Object> { { "search", artikel.ArtikelNummer }, { "search_field", "product_art_no" } }) ??
                        GetArtikel(artikel, new Dictionary<String, Object> { { "search", Unicorn.UMapping.GetMapping(unicorn, Shop, artikel) }, { "search_field", "product_art_no" } });

                }

                return result;

            } else {

                Artikel result = GetArtikel(artikel, new Dictionary<String, Object> { { "search", artikel.ArtikelNummer }, { "search_field", "product_art_no" } });
                if (result == null) {
                    result = GetArtikel(artikel, new Dictionary<String, Object> { { "search", Unicorn.UMapping.GetMapping(unicorn, Shop, artikel) }, { "search_field", "product_art_no" } });
                }

                return result;

            }

        }

        /// <summary>
        /// Runs one search and returns the first product whose name exactly equals artikel.Name and
        /// converts without error. It returns null when the search value is empty or nothing
        /// matches.
        /// </summary>
        private Artikel GetArtikel(Artikel artikel, Dictionary<String, Object> parameters) {

            Artikel rakutenArtikel = null;

            if (parameters.Get("search", null).HasContent()) {

                RequestJson("products/getProducts", parameters, success => {

                    RakutenProducts products = success.Products;

                    if (products != null && products.Products != null) {

                        foreach (RakutenProduct product in products.Products) {

                            // A matching product that fails to convert is logged, and the search
                            // goes on to later matches.
                            if (product.Name.HasContent() && Equals(artikel.Name, product.Name)) {

                                try {

                                    rakutenArtikel = product.ToArtikel();
                                    break;

                                } catch (Exception ex) {

                                    Log.Warning("Could not convert artikel");
                                    Log.Warning(ex);

                                }

                            }

                        }

                    }

                }, (error, message, parameter) => {

                });

            }

            return rakutenArtikel;

        }

        /// <summary>
        /// Sends the variant property names for a product. Failures on two specific error messages
        /// are retried recursively, with the retry count passed along.
        /// </summary>
        private void AddArtikelVariantenDefinition(Artikel artikel, Int32 retry = 0) {

            Log.Transaction("Adding VariantenDefinition for Artikel {0}", artikel);

            if (artikel.EigenschaftenNamen.Count > 0) {

                // The array is sized to the full property count, but only the first five slots are
                // filled. BuildArtikelVariantenDefinition reads no further than that.
                String[] names = new String[artikel.EigenschaftenNamen.Count];

                for (var i = 0; i < Math.Min(artikel.EigenschaftenNamen.Count, 5); i++) {
                    names[i] = HtmlUtils.StripTags(HtmlUtils.StripHtml(artikel.EigenschaftenNamen[i].Name, false), disallowedTags);
                }

                Dictionary<String, Object> parameters = BuildArtikelVariantenDefinition(artikel, names);

                // Waits five seconds before the first attempt only. Retries use the longer waits
                // below.
                if (retry == 0) {
                    System.Threading.Thread.Sleep(5000);
                }

                RequestJson("products/addProductVariantDefinition", parameters, success => {

                    // On success, stores the variant definition hash in Unicorn.
                    Unicorn.UArtikel.SetVariantDefinitionHash(unicorn, Shop, artikel);

                }, (error, message, parameter) => {

                    if (message.Contains("Varianten-Artikelnummer ist im Produkt-Bestand bereits vorhanden")) {

                        // Each retry waits 5 seconds times the new retry number, so 5, 10, and so
                        // on up to 135 seconds. Across 27 retries that adds up to 1890 seconds.
                        if (retry < 27) {

                            Log.Transaction("{0}: wait {1} seconds and try again", DateTime.Now, ++retry * 5);
                            System.Threading.Thread.Sleep(retry * 5 * 1000);

                            AddArtikelVariantenDefinition(artikel, retry);

                        } else {

                            // After 27 retries, the product is deleted on Rakuten. Only on a
                            // successful delete are the local article and variant rows removed. A
                            // failure removing the variant rows is caught by DoCatched.
                            DeleteArtikel(artikel, success => {

                                Unicorn.UArtikel.Delete(unicorn, Shop, artikel);
                                ExceptionUtils.DoCatched(() => { Unicorn.UVariant.Delete(unicorn, Shop, artikel); });

                            }, errorList => { });

                            return;

                        }

                    }

                    // This message shares the same retry counter and limit. Once the count reaches
                    // 27, it falls through to the warning instead of retrying.
                    if (message.Contains("Das Produkt konnte nicht gefunden werden") && retry < 27) {

                        Log.Transaction("{0}: wait {1} seconds and try again", DateTime.Now, ++retry * 5);
                        System.Threading.Thread.Sleep(retry * 5 * 1000);

                        AddArtikelVariantenDefinition(artikel, retry);
                        return;

                    }

                    // This warning is also logged after a first-branch retry has returned, because
                    // that branch does not return.
                    Log.Warning("Error on adding variant definition for article {0} ({1}): {2}", artikel.Name, artikel.WawiId, message);

                });

            } else {

                Log.Transaction("Artikel {0} has no Eigenschaften", artikel);

            }

        }

        /// <summary>
        /// Builds the variant definition request from up to five names. Each name is cut to 20
        /// characters.
        /// </summary>
        private static Dictionary<String, Object> BuildArtikelVariantenDefinition(Artikel artikel, String[] names) {

            Dictionary<String, Object> parameters = new Dictionary<String, Object>();
            parameters["product_id"] = artikel.ShopId;

            for (var i = 0; i < Math.Min(names.Length, 5); i++) {

                String trimmedName = TextUtils.Cut(names[i], 20, Points.Null, false);

                // Skips a name whose cut value is already among the parameter values. Keys keep
                // their positional numbers, so the names A, A, B give variant_1 and variant_3.
                if (!parameters.ContainsValue(trimmedName)) {

                    parameters[string.Format("variant_{0}", i + 1)] = trimmedName;

                }

            }

            return parameters;

        }

    }

}
