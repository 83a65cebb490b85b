/*
 * Tests the Shopgate and Rakuten connectors up to the parameters they would send, without
 * OnCreate. Create picks the connector type from UShop.Marketplace alone. Nested subclasses fill
 * the settings fields OnCreate would load and reach the private BuildArtikelParameters and
 * PrepareValue by reflection. Renaming those methods or changing their parameters therefore breaks
 * these tests at run time, not at compile time. Shopgate error codes are also checked against
 * their ItemErrors, per operation.
 */
using System.Collections.Generic;
using System.Reflection;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Marketplace;
using Draderel.Marketplace.Rakuten;
using Draderel.Marketplace.Shopgate;
using Draderel.Common.Settings.Shops;
using Xunit;

namespace Draderel.Tests {
    /// <summary>
    /// The connectors of 007 up to the request that leaves the program: each is created as
    /// MarketplaceConnectors.Create picks it, without OnCreate (no database, no licence), and
    /// its request is built from an Artikel; replies are mapped back to ItemErrors.
    /// </summary>
    public class MarketplaceConnectorsTests {
        /// <summary>
        /// Only Marketplace is set; Create needs nothing else.
        /// </summary>
        private static UShop Shop(Marketplaces marketplace) {
            return new UShop { Marketplace = marketplace };
        }

        [Fact]
        public void CreatePicksEachConnectorByTheShopsMarketplace() {
            Assert.IsType<ShopgateConnector>(MarketplaceConnectors.Create(Shop(Marketplaces.Shopgate)));
            Assert.IsType<RakutenConnector>(MarketplaceConnectors.Create(Shop(Marketplaces.Rakuten)));
        }

        #region Shopgate

        /// <summary>
        /// The Shopgate connector with the application settings OnCreate would load.
        /// </summary>
        private class Shopgate : ShopgateConnector {
            public Shopgate() : base(Shop(Marketplaces.Shopgate)) {
                appSettings = new ApplicationSettings();
            }

            /// <summary>
            /// Invoke returns object, so a wrong name or argument list shows up as an exception at
            /// run time; the result is the dictionary of request parameters.
            /// </summary>
            public Dictionary<string, object> Item(Artikel artikel) {
                return (Dictionary<string, object>)typeof(ShopgateConnector)
                    .GetMethod("BuildArtikelParameters", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(this, new object[] { artikel });
            }

            /// <summary>
            /// PrepareValue appends form fields to the list it is given, so the list is created
            /// here and returned after the call.
            /// </summary>
            public List<string> Form(string key, object value) {
                var parts = new List<string>();
                typeof(ShopgateConnector).GetMethod("PrepareValue", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(this, new object[] { parts, key, value });
                return parts;
            }
        }

        [Fact]
        public void ShopgateItemIsBuiltFromTheArticleWithItsReducedPriceAndProperties() {
            var connector = new Shopgate();
            var artikel = new Artikel {
                WawiId = 4711, Name = "Lampe", ArtikelNummer = "L-1", EAMapping = "EUR", MwSt = Steuer.MwSt19,
                Preis = 20m, PreisReduziert = 15m, LagerbestandWawi = 3.7m, StockPolicyWawi = true, Ean = "4006381333931",
                Beschreibung = "Hell"
            };
            // Farbe is both an attribute (Rot) and a Merkmal (Blau); properties are expected to
            // hold Rot, so the attribute wins over the Merkmal of the same title.
            artikel.ArtikelAttribute.Add(new ArtikelAttribut { Titel = "Farbe", Wert = "Rot" });
            artikel.ArtikelMerkmale.Add(new ArtikelAttribut { Titel = "Farbe", Wert = "Blau" });
            artikel.ArtikelMerkmale.Add(new ArtikelAttribut { Titel = "Material", Wert = "Glas" });
            // versandkostenfrei set to "ja" is expected as is_free_shipping true.
            artikel.FunktionsAttribute["versandkostenfrei"] = "ja";

            var item = connector.Item(artikel);

            // item_number is the WawiId as long 4711.
            Assert.Equal(4711L, item["item_number"]);
            // With PreisReduziert set, 15 is the unit amount and the regular 20 the old amount.
            Assert.Equal(15m, item["unit_amount_with_tax"]);
            Assert.Equal(20m, item["old_unit_amount_with_tax"]);
            Assert.Equal(19d, item["tax_percent"]);
            // Stock 3.7 becomes int 3, cut rather than rounded.
            Assert.Equal(3, item["stock_quantity"]);
            Assert.Equal(true, item["is_free_shipping"]);
            // Tags join Name and Ean with a comma.
            Assert.Equal("Lampe,4006381333931", item["tags"]);
            var properties = (Dictionary<string, object>)item["properties"];
            Assert.Equal("Rot", properties["Farbe"]);
            Assert.Equal("Glas", properties["Material"]);

            // Nested values are flattened into form fields with bracketed indices and keys, such
            // as items[0][properties][Material]=Glas.
            var form = connector.Form("items", new List<Dictionary<string, object>> { item });
            Assert.Contains("items[0][name]=Lampe", form);
            Assert.Contains("items[0][properties][Material]=Glas", form);
        }

        [Fact]
        public void ShopgateVariantIsNumberedAfterItsParentAndOffersItsFreeTextInputs() {
            var parent = new Artikel { WawiId = 4711, EAMapping = "EUR", MwSt = Steuer.MwSt7, Preis = 0m };
            var first = new VakoArtikel(parent) { WawiId = 4712, Name = "Lampe rot", MwSt = Steuer.MwSt7 };
            var second = new VakoArtikel(parent) { WawiId = 4713, Name = "Lampe blau", Beschreibung = "", MwSt = Steuer.MwSt7, Preis = 10m };
            parent.VakoArtikel.Add(first);
            parent.VakoArtikel.Add(second);
            second.FreitextEigenschaften.Add(new FreitextEigenschaft { Name = "Gravur", Pflicht = true });

            // The second variant in parent.VakoArtikel is expected as item number "4711-1", with
            // the parent's WawiId as parent_item_number and the parent's EAMapping as currency.
            var item = new Shopgate().Item(second);

            Assert.Equal("4711-1", item["item_number"]);
            Assert.Equal(4711L, item["parent_item_number"]);
            Assert.Equal("EUR", item["currency"]);
            // The required free-text property Gravur becomes an input with a ProtectedValue label
            // and is_required true.
            var input = (Dictionary<string, object>)((List<object>)item["inputs"])[0];
            Assert.Equal("Gravur", ((ProtectedValue)input["label"]).Value);
            Assert.Equal(true, input["is_required"]);
        }

        [Fact]
        public void ShopgateArticleWithoutPriceIsNotOrderable() {
            var artikel = new Artikel { WawiId = 1, Name = "Anfrage", Beschreibung = "", MwSt = Steuer.MwSt19, Preis = 0m };

            // Preis 0 is expected to mark the item not orderable and set its amount to 999999.99.
            var item = new Shopgate().Item(artikel);

            Assert.Equal(true, item["is_not_orderable"]);
            Assert.Equal(999999.99, item["unit_amount_with_tax"]);
        }

        [Fact]
        public void ShopgateErrorCodesMapToTheirItemErrorsByOperation() {
            var connector = new Shopgate();

            // The same code maps differently per operation: 220 is ParentNotFound for AddArtikel
            // and null for GetStorno; an unlisted code for SetArtikel gives Sonstiges.Unknown.
            Assert.Equal(ItemError.Artikel.Varianten.ParentNotFound, connector.MapError("AddArtikel", "", 220));
            Assert.Equal(ItemError.Bestellungen.OrderNotFound, connector.MapError("SetVersendet", "", 201));
            Assert.Equal(ItemError.Sonstiges.Unknown, connector.MapError("SetArtikel", "", 12345));
            Assert.Null(connector.MapError("GetStorno", "", 220));
        }

        #endregion

        #region Rakuten

        /// <summary>
        /// The Rakuten connector with the settings OnCreate would load: shipping class 2 is
        /// Rakuten's shipping group 5.
        /// </summary>
        private class Rakuten : RakutenConnector {
            public Rakuten() : base(Shop(Marketplaces.Rakuten)) {
                appSettings = new ApplicationSettings();
                shopSettings = new ShopSettings();
                // VersandKlassenMapping turns the article's VersandKlasse 2 into shipping_group
                // "5".
                marketplaceSettings = new MarketplaceSettings { VersandKlassenMapping = new Dictionary<long, string> { { 2, "5" } } };
                // rakutenSettings is private to RakutenConnector, so it can only be set by
                // reflection.
                typeof(RakutenConnector).GetField("rakutenSettings", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(this, new RakutenShopSettings());
            }

            /// <summary>
            /// add chooses between insert and update parameters; quick is the third argument of
            /// BuildArtikelParameters.
            /// </summary>
            public Dictionary<string, object> Product(Artikel artikel, bool add, bool quick = false) {
                return (Dictionary<string, object>)typeof(RakutenConnector)
                    .GetMethod("BuildArtikelParameters", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(this, new object[] { artikel, add, quick });
            }
        }

        [Fact]
        public void RakutenProductIsBuiltFromTheArticle() {
            var artikel = new Artikel {
                Name = "Lampe", Beschreibung = "Hell", MwSt = Steuer.MwSt7, Preis = 20m, PreisReduziert = 15m,
                LagerbestandWawi = 3.7m, StockPolicyWawi = true, Lieferzeit = 5, VersandKlasse = 2, Ean = "012345678905"
            };

            var product = new Rakuten().Product(artikel, true);

            Assert.Equal(20m, product["price"]);
            Assert.Equal(15m, product["price_reduced"]);
            // With a reduced price, price stays 20, price_reduced is 15 and price_reduced_type is
            // "VK".
            Assert.Equal("VK", product["price_reduced_type"]);
            // Stock 3.7 is sent as int 3, and StockPolicyWawi true gives available true.
            Assert.Equal(3, product["stock"]);
            Assert.Equal(true, product["available"]);
            Assert.Equal("c", product["delivery"]);
            Assert.Equal("5", product["shipping_group"]);
            Assert.Equal(2, product["tax"]);
            // The 12-digit Ean is sent with a leading zero as 13 digits.
            Assert.Equal("0012345678905", product["ean"]);
        }

        [Fact]
        public void RakutenVariantUpdateLeavesPriceAndStockOutAndQuickStopsAfterThem() {
            var parent = new Artikel { WawiId = 1 };
            var variant = new VakoArtikel(parent) { WawiId = 2, Name = "Lampe rot", Beschreibung = "", Preis = 20m, LagerbestandWawi = 3m };
            parent.VakoArtikel.Add(variant);
            var connector = new Rakuten();

            // A variant update leaves price and stock out but keeps the name; a quick update keeps
            // price and stock and leaves the name out.
            var update = connector.Product(variant, false);
            var quick = connector.Product(new Artikel { Preis = 20m, LagerbestandWawi = 3m }, false, true);

            Assert.False(update.ContainsKey("price"));
            Assert.False(update.ContainsKey("stock"));
            Assert.Equal("Lampe rot", update["name"]);
            Assert.Equal(20m, quick["price"]);
            Assert.Equal(3, quick["stock"]);
            Assert.False(quick.ContainsKey("name"));
        }

        #endregion
    }
}
