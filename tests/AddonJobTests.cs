/*
 * Runs two addon jobs against the shared Unicorn database and a Wawi database of the test's own.
 * The constructor prepares the instance, rebuilds that Wawi from two schema scripts and inserts a
 * shop. Each test then changes the shop's settings, seeds Wawi rows by SQL and runs the job inside
 * open connections. WithProxy answers every outgoing HTTP request with a fixed text and returns
 * the requests made. The asserts check those requests, the console log and the rows written to the
 * Wawi and Unicorn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Draderel.Addon.Benachrichtigungen;
using Draderel.Addon.Katalogdaten.codecheck;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Wawi.JTL.Table;
using Xunit;
using static Draderel.Tests.StandIn;
using TArtikel = Draderel.Wawi.JTL.NewTable.TArtikel;

namespace Draderel.Tests {
    /// <summary>
    /// The addons' jobs against the MariaDB stand-in (stubs/mariadb.sh): the Unicorn database of the
    /// instance (UNICORN, shared with SchedulerTests) and a Wawi of our own, dbaddonwawi, with the
    /// stand-in's JTL schema; the catalogue and carrier hosts are answered by a local proxy.
    /// </summary>
    public class AddonJobTests {
        /// <summary>
        /// Built once for the class, but xUnit runs the constructor before each test, so the
        /// database it names is rebuilt for every test.
        /// </summary>
        private static readonly MasterLogin Wawi = LoginTo("dbaddonwawi");

        /// <summary>
        /// The same UShop instance is inserted and later passed to LoadSettings, so the settings a
        /// test changes belong to the inserted row.
        /// </summary>
        private readonly UShop shop = new UShop { Name = "Testshop", Marketplace = Marketplaces.Real };

        public AddonJobTests() {
            SetUpInstance();
            // The sqlserver.sql script runs before jtlwawi.sql.
            NewDatabase(Wawi.Database, Script("sqlserver.sql"), Script("jtlwawi.sql"));
            DatabaseConnector.DoWithUnicorn(unicorn => unicorn.Insert(shop));
        }

        /// <summary>
        /// Loads, changes and saves the settings, so settings the caller does not touch keep their
        /// stored values.
        /// </summary>
        private void SaveShopSettings(Action<ShopSettings> change) {
            DatabaseConnector.DoWithUnicorn(unicorn => {
                var settings = unicorn.LoadSettings(shop);
                change(settings);
                unicorn.SaveSettings("test", shop, settings);
            });
        }

        [Fact]
        public void CodecheckFillsAMissingManufacturerAndAttributesAndWritesThemToTheWawi() {
            // Two label/value pairs: the asserts expect the "Hersteller / Vertrieb" value as
            // manufacturer name and "Menge" with "500 g" as an attribute.
            const string page = "<!-- Details zum Produkt --><span class=\"htit\">Hersteller / Vertrieb</span><p>Acme</p>"
                + "<span class=\"htit\">Menge</span><p>500 g</p>";
            SaveShopSettings(s => s.Katalogdaten = true);
            // Article 10 must exist in the Wawi for the row checks at the end to find it.
            DatabaseConnector.DoWith(wawi => wawi.Execute("INSERT INTO \"tArtikel\" (\"kArtikel\", \"cArtNr\") VALUES (10, 'A-10')"), Wawi);
            // Another article's attribute text of the same value.
            DatabaseConnector.DoWith(wawi => wawi.Execute("INSERT INTO \"tPK\" (\"cName\", \"kKey\") VALUES ('ttextattr', 5); INSERT INTO \"ttextattr\" (\"kTextAttr\", \"cValue\") VALUES (1, '500 g')"), Wawi);
            // The empty Hersteller has no name, which the job fills. The Ean goes into the search
            // URL.
            var artikel = new Artikel { WawiId = 10, ArtikelNummer = "A-10", Name = "Tasse", Ean = "4006381333931", Mpn = "T-1", Hersteller = new Hersteller() };

            // Assigned inside the connection lambdas and asserted only after both connections have
            // closed.
            List<string> first = null, second = null;
            DatabaseConnector.DoWithUnicorn(unicorn => DatabaseConnector.DoWith(wawi => {
                var connector = new CodecheckConnector(shop, unicorn.LoadSettings(shop));
                // OnCreate is called with both connections before any Apply.
                connector.OnCreate(wawi, unicorn);
                // Example: Ean 4006381333931 yields the single request
                // product.search?q=4006381333931.
                first = WithProxy(_ => page, () => connector.Apply(wawi, unicorn, artikel)).ConvertAll(request => request.Url);
                // The article now carries this month's stamp: it is not asked for again.
                second = WithProxy(_ => page, () => connector.Apply(wawi, unicorn, artikel)).ConvertAll(request => request.Url);
            }, Wawi));

            Assert.Equal("http://www.codecheck.info/product.search?q=4006381333931", Assert.Single(first));
            Assert.Empty(second);
            Assert.Equal("Acme", artikel.Hersteller.Name);
            DatabaseConnector.DoWith(wawi => {
                var row = wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, 10).ExecuteFirst();
                Assert.Equal(("T-1", "4006381333931"), (row.HAN, row.Barcode));
                Assert.Equal("Tasse", wawi.Select<Draderel.Wawi.JTL.NewTable.TArtikelBeschreibung>().Where(Draderel.Wawi.JTL.NewTable.TArtikelBeschreibung.Columns.Artikel, 10).ExecuteFirst().Name);
                Assert.NotNull(wawi.Select<THersteller>().Where(THersteller.Columns.Name, "Acme").ExecuteFirst());
                var attribut = wawi.Select<TAttribut>().Where(TAttribut.Columns.Artikel, 10).Execute().Single();
                Assert.Equal("Menge", attribut.Name);
                // The seeded text row 1 already holds "500 g", yet the new attribute must point to
                // a text row of its own with that value.
                Assert.NotEqual(1, attribut.Text);
                Assert.Equal("500 g", wawi.Select<TTextattr>().Where(TTextattr.Columns.ID, attribut.Text).ExecuteFirst().Value);
                var stamp = wawi.Select<TArtikelAttribute>().Where(TArtikelAttribute.Columns.Artikel, 10).Execute().Single();
                // The stamp's value is today's date in dd.MM.yyyy form, compared with
                // DateTime.Now.
                Assert.Equal(("unicorn|Katalogdaten|last update C", DateTime.Now.ToString("dd.MM.yyyy")), (stamp.Name, stamp.Value));
            }, Wawi);
        }

        [Fact]
        public void NotificationMailsAParcelInDeliveryOnceAndRecordsIt() {
            // The job reads the order data from the Wawi given in JtlAccess, so it points at the
            // test Wawi with the sa login.
            SaveShopSettings(s => {
                s.BenachrichtigungActive = true;
                s.BenachrichtigungUseEMail = true;
                s.JtlAccess.Instance = Wawi.Instance;
                s.JtlAccess.Database = Wawi.Database;
                s.JtlAccess.User = "sa";
                s.JtlAccess.Password = SaPassword;
            });
            // Marketplace order id M-4711 reappears in the mail subject and in the record.
            DatabaseConnector.DoWithUnicorn(unicorn => unicorn.Insert(UBestellung.Create(unicorn, shop,
                new Bestellung { WawiId = 50, ShopId = "M-4711", Shop = new Shop { Id = shop.Id, Marketplace = shop.Marketplace }, Bestelldatum = DateTime.Today })));
            // Parcel H-123 of order 50 with Hermes, to a customer in Switzerland (outside the EU: no quiet hours).
            DatabaseConnector.DoWith(wawi => wawi.Execute("INSERT INTO \"tversion\" (\"cVersion\") VALUES ('1.0.12.0');"
                + "INSERT INTO \"tVersand\" (\"kVersand\", \"kLieferschein\", \"kLogistik\", \"cIdentCode\", \"dErstellt\") VALUES (1, 5, 3, 'H-123', NOW());"
                + "INSERT INTO \"tLieferschein\" (\"kLieferschein\", \"kBestellung\") VALUES (5, 50);"
                + "INSERT INTO \"tBestellung\" (\"kBestellung\", \"tKunde_kKunde\", \"kLieferAdresse\") VALUES (50, 7, 8);"
                + "INSERT INTO \"tlieferadresse\" (\"kLieferAdresse\", \"cName\", \"cLand\") VALUES (8, 'Muster', 'Schweiz');"
                + "INSERT INTO \"tlogistik\" (\"kLogistik\", \"cName\") VALUES (3, 'Hermes');"
                + "INSERT INTO \"tkunde\" (\"kKunde\", \"cVorname\", \"cName\", \"cMail\", \"cLand\") VALUES (7, 'Erika', 'Muster', 'erika@example.org', 'Schweiz')"), Wawi);

            // The mail server can't be reached: the log names the mail that was built, and the record
            // names no address it went to.
            var log = new StringWriter();
            // Console.Out is kept and restored in finally, so output after the test is not
            // captured into the StringWriter, even when the run throws.
            var console = Console.Out;
            Console.SetOut(log);
            List<string> tracking;
            try {
                // Every tracking request is answered with the in-delivery text. There are two
                // runs, and exactly one request is expected.
                tracking = WithProxy(_ => "Die Sendung ist auf Tour zur Zustellung", () => {
                    Benachrichtigung.sendNotifications(shop);
                    Benachrichtigung.sendNotifications(shop);
                }).ConvertAll(request => request.Url);
            } finally {
                Console.SetOut(console);
            }

            // The tracking URL carries the parcel's ident code H-123.
            Assert.Equal("http://tracking.hlg.de/Tracking.jsp?TrackID=H-123", Assert.Single(tracking));
            Assert.Contains("Could not send mail \"Ihre Bestellung M-4711 wird heute zugestellt\"", log.ToString());
            DatabaseConnector.DoWithUnicorn(unicorn => {
                // A single record after two runs. Because the mail failed, its EMail and SMS
                // columns are null.
                var record = Assert.Single(unicorn.Select<UBenachrichtigung>().Execute());
                Assert.Equal(new object[] { "M-4711", "Hermes", "H-123", null, null },
                    new[] { UBenachrichtigung.Columns.MarketplaceOrderId, UBenachrichtigung.Columns.Logistiker, UBenachrichtigung.Columns.IdentCode, UBenachrichtigung.Columns.EMail, UBenachrichtigung.Columns.SMS }.Select(c => record[c]));
            });
        }
    }
}
