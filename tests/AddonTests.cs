/*
 * Exercises the addons one piece at a time: which addons the shop switches enable, the text
 * spinner's licence check, the address check on incoming orders, and the parsers for the catalogue
 * replies. Settings live in a tEinstellungenShop table that the constructor recreates before each
 * test, so a test sees only the settings it saves itself. The parser tests need no database at
 * all.
 */
using System;
using System.Linq;
using System.Reflection;
using Draderel.Addon;
using Draderel.Addon.Adressvalidierung;
using Draderel.Addon.Katalogdaten;
using Draderel.Addon.TextSpinning.ASW2;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Interface;
using Xunit;
using Codecheck = Draderel.Addon.Katalogdaten.codecheck;
using Icecat = Draderel.Addon.Katalogdaten.icecat;
using OpenEan = Draderel.Addon.Katalogdaten.openEan;

namespace Draderel.Tests {
    /// <summary>
    /// The addons as TaskSyncArtikel and TaskSyncBestellungGet reach them, against the MariaDB
    /// stand-in (stubs/mariadb.sh) with the shop settings table in the test database dbtest.
    /// </summary>
    public class AddonTests {
        private static readonly ILogin Login = StandIn.LoginTo("dbtest");

        /// <summary>
        /// A fixed shop Id of 1 is enough, because settings are keyed by kShopId and no shop row is
        /// needed.
        /// </summary>
        private static readonly UShop Shop = new UShop { Id = 1 };

        public AddonTests() {
            DatabaseConnector.DoWith(db => {
                db.Execute("DROP TABLE IF EXISTS \"tEinstellungenShop\"");
                // The unique key on kShopId, cGroup and cKey allows one stored value per setting
                // and shop.
                db.Execute("CREATE TABLE \"tEinstellungenShop\" (\"kId\" BIGINT AUTO_INCREMENT PRIMARY KEY, \"cGroup\" VARCHAR(255) NOT NULL, "
                    + "\"cKey\" VARCHAR(255) NOT NULL, \"cValue\" LONGTEXT, \"cUser\" VARCHAR(255), \"dChanged\" DATETIME, "
                    + "\"kShopId\" BIGINT NOT NULL, UNIQUE (\"kShopId\", \"cGroup\", \"cKey\"))");
            }, Login);
        }

        /// <summary>
        /// A load, change and save round trip under the user "test"; the addon under test then
        /// loads the settings again itself.
        /// </summary>
        private static void SaveShopSettings(Action<ShopSettings> change) {
            DatabaseConnector.DoWith(db => {
                var settings = SettingsConnector.LoadSettings(db, Shop);
                change(settings);
                SettingsConnector.SaveSettings(db, "test", Shop, settings);
            }, Login);
        }

        // --- AddonConnector.GetAllAddons --------------------------------------------------------

        [Fact]
        public void GetAllAddonsFollowsTheShopSwitches() {
            // Default settings switch every addon off, so the list is empty. Catalogue data may
            // bring several connectors, all of the catalogue kind, while text spinning brings
            // exactly one spinner.
            Assert.Empty(AddonConnector.GetAllAddons(Shop, new ShopSettings()));

            var katalog = AddonConnector.GetAllAddons(Shop, new ShopSettings { Katalogdaten = true });
            Assert.NotEmpty(katalog);
            Assert.All(katalog, addon => Assert.IsAssignableFrom<KatalogDatenConnector>(addon));

            var spinning = AddonConnector.GetAllAddons(Shop, new ShopSettings { TextSpinning = true });
            Assert.IsType<TextSpinner>(Assert.Single(spinning));
        }

        // --- text spinning behind the licence ---------------------------------------------------

        [Fact]
        public void TextSpinningIsSwitchedOffWithoutLicence() {
            // Only the switch is saved, with no licence data, so the spinner has to turn itself
            // off.
            SaveShopSettings(s => s.TextSpinning = true);
            var artikel = new Artikel { Beschreibung = "Ein schnelles Produkt" };
            artikel.Beschreibungen[Sprache.Deutsch] = artikel.Beschreibung;

            DatabaseConnector.DoWith(unicorn => {
                var spinner = new TextSpinner(Shop, SettingsConnector.LoadSettings(unicorn, Shop));
                // No Wawi connection is passed: the licence check and the switch-off touch only
                // the settings database.
                spinner.OnCreate(null, unicorn);
                spinner.Apply(null, unicorn, artikel);

                Assert.False(spinner.textspinningActive);
                // The switch-off is written back, so the stored setting is false as well, and the
                // description comes out unchanged.
                Assert.False(SettingsConnector.LoadSettings(unicorn, Shop).TextSpinning);
            }, Login);
            Assert.Equal("Ein schnelles Produkt", artikel.Beschreibung);
        }

        // --- address check on an order ----------------------------------------------------------

        private static Bestellung Order(string strasse) {
            // An order with only a customer address in Berlin; the tests vary just the street.
            return new Bestellung {
                Kunde = new Kunde {
                    Vorname = "Eva", Nachname = "Muster",
                    Adresse = new Adresse { Straße = strasse, Hausnummer = "1", PLZ = "10115", Ort = "Berlin", Land = Land.DE }
                }
            };
        }

        [Fact]
        public void AddressCheckSwitchedOffOnlyFillsTheDeliveryAddress() {
            // No settings are stored, so the validator is off. Check still copies the customer
            // address into the delivery address as a separate object, and it keeps no original.
            var bestellung = Order("Hauptstraße");
            DatabaseConnector.DoWith(unicorn => AdressValidierer.Check(unicorn, Shop, bestellung), Login);

            Assert.Equal("Hauptstraße", bestellung.Lieferanschrift.Adresse.Straße);
            Assert.NotSame(bestellung.Kunde.Adresse, bestellung.Lieferanschrift.Adresse);
            Assert.Null(bestellung.LieferanschriftOriginal);
        }

        [Fact]
        public void AddressCheckLeavesAPackstationAsItIsAndTakesOnlySimilarCorrections() {
            // A limit below 0.5 is raised to 0.5; Check sets it before it stops at the Packstation.
            SaveShopSettings(s => { s.AdressvalidiererActive = true; s.DifferenceLimit = 0.2; });
            // With the validator on, a Packstation street is kept unchanged, the original is
            // stored as a copy and no change list is made.
            var bestellung = Order("Packstation 123");
            DatabaseConnector.DoWith(unicorn => AdressValidierer.Check(unicorn, Shop, bestellung), Login);

            Assert.Equal("Packstation 123", bestellung.Lieferanschrift.Adresse.Straße);
            Assert.Equal("Packstation 123", bestellung.LieferanschriftOriginal.Adresse.Straße);
            Assert.Null(bestellung.LieferanschriftChanges);

            // The decision on each part of a geocoded address.
            var uebernehme = typeof(AdressValidierer).GetMethod("Uebernehme", BindingFlags.NonPublic | BindingFlags.Static);
            // Uebernehme is private and found by name, so renaming it breaks this test at run
            // time. It takes the order's value and the geocoded value: a near spelling is
            // corrected, an unrelated street keeps the original, and a missing original is filled
            // from the geocoder.
            Assert.Equal("Hauptstraße", uebernehme.Invoke(null, new object[] { "Hauptstrase", "Hauptstraße" }));
            Assert.Equal("Bahnhofstraße", uebernehme.Invoke(null, new object[] { "Bahnhofstraße", "Am Markt" }));
            Assert.Equal("Berlin", uebernehme.Invoke(null, new object[] { null, "Berlin" }));
        }

        // --- catalogue replies ------------------------------------------------------------------

        [Fact]
        public void IcecatProductXmlIsRead() {
            const string xml = "<?xml version=\"1.0\"?><ICECAT-interface><Product Code=\"1\" Prod_id=\"WX-5\" Name=\"Widget 5\" Title=\"Acme Widget 5\" "
                + "HighPic=\"http://images.example/high.jpg\" HighPicSize=\"204800\" ThumbPic=\"http://images.example/t.jpg\" ThumbPicSize=\"2048\">"
                + "<EANCode EAN=\"4006381333931\"/><ProductDescription LongDesc=\"Lang\" ShortDesc=\"Kurz\" langid=\"4\"/>"
                + "<ProductFeature Presentation_Value=\"12 kg\"><Feature><Name Value=\"Gewicht\"/></Feature></ProductFeature>"
                + "<ProductGallery><ProductPicture Pic=\"http://images.example/g1.jpg\" Size=\"1000\" LowPic=\"http://images.example/g1l.jpg\" LowSize=\"100\"/></ProductGallery>"
                + "</Product></ICECAT-interface>";
            var response = new Icecat.IcecatResponse(xml);

            Assert.Equal(Icecat.SuccessValue.Success, response.Success);
            Assert.Equal("WX-5", response.Result.ProdId);
            Assert.Equal("4006381333931", response.Result.EAN);
            // Title and Name are kept exactly as given: removing the name from the title leaves
            // only the prefix.
            Assert.Equal("Acme ", response.Result.Title.Replace(response.Result.Name, string.Empty));
            Assert.Equal("204800", response.Result.HighPicSize);
            Assert.Equal("Lang", response.Result.LongDesc);
            var feature = Assert.Single(response.Result.ProductFeature);
            // A feature's key comes from its nested Name element, and its value from
            // Presentation_Value.
            Assert.Equal(("Gewicht", "12 kg"), (feature.Key, feature.Value));
            Assert.Equal("100", Assert.Single(response.Result.ProductGallery).LowSize);

            // An error product and a null reply both count as no data; neither throws.
            Assert.Equal(Icecat.SuccessValue.NoData, new Icecat.IcecatResponse("<ICECAT-interface><Product Code=\"-1\" ErrorMessage=\"not found\"/></ICECAT-interface>").Success);
            Assert.Equal(Icecat.SuccessValue.NoData, new Icecat.IcecatResponse(null).Success);
        }

        [Fact]
        public void CodecheckPageIsRead() {
            // Label/value pairs after the marker comment. They are an EAN, a manufacturer label
            // with extra text after a line break, an attribute, a dash-only value and an origin.
            const string page = "<html>Kopf<!-- Details zum Produkt -->"
                + "<span class=\"htit\">EAN-Nummer</span><p>4006381333931</p>"
                + "<span class=\"htit\">Hersteller / Vertrieb<br>Info</span><p>Acme &amp; Co</p>"
                + "<span class=\"htit\">Menge</span><p>500 g</p>"
                + "<span class=\"htit\">Leer</span><p>-</p>"
                + "<span class=\"htit\">Herkunft</span><p>Deutschland</p></html>";
            var response = new Codecheck.CodecheckResponse(page);

            Assert.Equal(Codecheck.SuccessValue.Success, response.Success);
            // Entities in values are left encoded, and the manufacturer label is still matched
            // despite its trailing text.
            Assert.Equal("4006381333931", response.Result.Ean);
            Assert.Equal("Acme &amp; Co", response.Result.Hersteller);
            // Of all the pairs, only Menge becomes a feature. EAN and manufacturer go to their own
            // fields, and the dash value and the origin are not kept as features.
            var feature = Assert.Single(response.Result.ProductFeature);
            Assert.Equal(("Menge", "500 g"), (feature.Key, feature.Value));

            Assert.Equal(Codecheck.SuccessValue.NoData, new Codecheck.CodecheckResponse("<a>Produkt erfassen</a>").Success);
        }

        [Fact]
        public void OpenEanTextIsRead() {
            // Blocks are separated by ---; the trailing error=1 block does not override the first
            // block.
            var response = new OpenEan.OpenEanResponse("error=0\n---\nname=Tee\ndetailname=Gr&uuml;ner Tee\nvendor=Teehaus, Hamburg\ncontents=41\n---\nerror=1");

            Assert.Equal(OpenEan.SuccessValue.Found, response.Success);
            // HTML entities are decoded, the vendor is cut at its comma, and the contents field
            // yields the attribute labels asserted below.
            Assert.Equal("Grüner Tee", response.Result.Detailname);
            Assert.Equal("Teehaus", response.Result.Hersteller);
            Assert.Equal(new[] { "BIO-Lebensmittel nach EU-Ökoverordnung", "glutenfrei", "laktosefrei" }, response.Result.Attribute);

            Assert.Equal(OpenEan.SuccessValue.NotFound, new OpenEan.OpenEanResponse("error=1\n---").Success);
        }
    }
}
