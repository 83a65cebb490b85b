/*
 * Tests the Wawi tables and procedures against the shared eazybusiness database, along with the
 * connector paths that read from or write to both the Wawi and a Unicorn database. That database
 * is not rebuilt between tests, so the constructor empties a fixed list of its tables before each
 * test. Tests that need a shop get a freshly built dbwawiunicorn from CreateShopUnicorn. The
 * seeding helpers write rows with fixed keys that the assertions rely on: AddTasse and AddArtikel
 * write item 10, AddOrder writes an order through the procedures, AddWrittenOrder writes order 50
 * as an import leaves it, and AddFailingOrder runs an import that is made to fail. Most tests nest
 * DoWith calls so that one lambda holds both connections at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Wawi.JTL;
using Draderel.Wawi.JTL.NewTable;
using Xunit;
using static Draderel.Tests.StandIn;
using TZahlungsart = Draderel.Wawi.JTL.Table.TZahlungsart;
using TVersion = Draderel.Wawi.JTL.Table.TVersion;
using Sex = Draderel.Common.Database.Sex.Sex;
using Resources = Draderel.Properties.Resources;

namespace Draderel.Tests {
    /// <summary>
    /// The JTL-Wawi tables and procedures of 009 against the stand-in Wawi database eazybusiness
    /// (stubs/jtlwawi.sql, loaded by stubs/mariadb.sh); rows are seeded with plain SQL.
    /// </summary>
    public class WawiTests {
        /// <summary>
        /// This database is shared by all tests and is only emptied, never rebuilt, by the
        /// constructor.
        /// </summary>
        private static readonly ILogin Wawi = LoginTo("eazybusiness");

        /// <summary>
        /// dbtest is used as it is. Only the gender test creates a table in it.
        /// </summary>
        private static readonly ILogin Unicorn = LoginTo("dbtest");

        /// <summary>
        /// CreateShopUnicorn rebuilds this database, and the tests open ShopUnicorn only after
        /// calling it.
        /// </summary>
        private static readonly ILogin ShopUnicorn = LoginTo("dbwawiunicorn");

        /// <summary>
        /// A Unicorn database of its own from the schema resources, as CoreService loads them, with
        /// what stubs/mariadb.sh loads into each database (stubs/sqlserver.sql).
        /// </summary>
        private static UShop CreateShopUnicorn() {
            // The database is rebuilt on each call, so every test that calls this starts with only
            // the returned shop.
            NewDatabase("dbwawiunicorn", Script("sqlserver.sql"), Resources.draderel, Resources.unicornProcedure);
            var shop = new UShop { Name = "Testshop", Marketplace = Marketplaces.Rakuten };
            // Tests pass the returned shop on to the connector and the table helpers, so they work
            // with the row inserted here.
            DatabaseConnector.DoWith(unicorn => unicorn.Insert(shop), ShopUnicorn);
            return shop;
        }

        /// <summary>
        /// Item 10 "Tasse" with one image.
        /// </summary>
        private static void AddArtikel(DatabaseConnector wawi) {
            AddTasse(wawi);
            // This is the image itself, with key 1. The tests assert on the platform link below,
            // not on this key.
            wawi.Execute("INSERT INTO \"tBild\" (\"kBild\", \"cHash\", \"nDateigroesse\") VALUES (1, 'h1', 100)");
            // The image is linked to item 10 for platform 1 and shop 0. Key 3 of this link is the
            // image id that GetArtikel reports.
            wawi.Execute("INSERT INTO \"tArtikelbildPlattform\" (\"kArtikelbildPlattform\", \"kArtikel\", \"kBild\", \"nNr\", \"kPlattform\", \"kShop\") VALUES (3, 10, 1, 1, 1, 0)");
        }

        /// <summary>
        /// Item 10 "Tasse" (net 10.00, tax class 1 at 19 percent in zone 1 of the company's country),
        /// 5 in stock, with a valid barcode, in a Wawi of version 1.0.12.0.
        /// </summary>
        internal static void AddTasse(DatabaseConnector wawi) {
            // The version row decides which connector Create builds, as
            // CreatePicksTheConnectorByTheWawiVersion shows.
            wawi.Execute("INSERT INTO \"tversion\" (\"cVersion\") VALUES ('1.0.12.0')");
            // Language 1 is the standard language. The names, descriptions and attributes below
            // are written in this language.
            wawi.Execute("INSERT INTO \"tSpracheUsed\" (\"kSprache\", \"cNameDeu\", \"cISO\", \"nStandard\", \"cISO2\") VALUES (1, 'Deutsch', 'ger', 1, 'de')");
            wawi.Execute("INSERT INTO \"tFirma\" (\"kFirma\", \"cLandISO\") VALUES (1, 'DE')");
            wawi.Execute("INSERT INTO \"tSteuerzoneLand\" (\"kSteuerzone\", \"cISO\") VALUES (1, 'DE')");
            // The chain from company country DE to zone 1, and from zone 1 with tax class 1 to 19
            // percent, is what makes the item read as MwSt19 with a gross price of 11.90.
            wawi.Execute("INSERT INTO \"tSteuersatz\" (\"kSteuersatz\", \"kSteuerzone\", \"kSteuerklasse\", \"fSteuersatz\") VALUES (1, 1, 1, 19)");
            wawi.Execute("INSERT INTO \"tArtikel\" (\"kArtikel\", \"cArtNr\", \"fVKNetto\", \"cAktiv\", \"kSteuerklasse\", \"cBarcode\", \"kVaterArtikel\", \"dMod\") "
                + "VALUES (10, 'A-10', 10.00, 'Y', 1, '4006381333931', 0, NOW())");
            // The description for language 1, platform 1 and shop 0 supplies the item's name.
            wawi.Execute("INSERT INTO \"tArtikelBeschreibung\" (\"kArtikel\", \"kSprache\", \"kPlattform\", \"kShop\", \"cName\", \"cBeschreibung\") "
                + "VALUES (10, 1, 1, 0, 'Tasse', 'Eine Tasse')");
            // Stock of 5 is read into LagerbestandWawi.
            wawi.Execute("INSERT INTO \"vLagerbestandEx\" (\"kArtikel\", \"fLagerbestand\", \"fLokalerBestand\") VALUES (10, 5, 5)");
        }

        /// <summary>
        /// Runs before every test. A table that a test writes to but that is missing from this list
        /// keeps its rows into the next test.
        /// </summary>
        public WawiTests() {
            DatabaseConnector.DoWith(db => {
                foreach (var table in new[] { "tArtikel", "tArtikelBeschreibung", "tSpracheUsed", "tFirma", "tSteuerzoneLand", "tSteuersatz", "vLagerbestandEx", "tBild", "tArtikelbildPlattform", "tKunde", "tAdresse", "tKundenAttribut", "tKontodaten", "tBestellungAttribute", "tInetzahlungsinfo", "tbenutzer", "tLog", "tLieferschein", "tLieferscheinPos", "tVersand", "tlogistik", "tBestellung", "tbestellpos", "tbestelleigenschaft", "tBestellungEckDaten", "tZahlung", "tZahlungsart",
                             "tlieferadresse", "tRechnungsadresse", "tBestellungAlt", "tLaufendeNummern", "tversion", "tPK", "tReserviert", "tKundenGruppe",
                             "tAttribut", "tAttributSprache", "tArtikelAttribut", "tArtikelAttributSprache", "tMerkmal", "tMerkmalSprache", "tArtikelMerkmal", "tMerkmalWertSprache",
                             "teigenschaft", "tEigenschaftSprache", "teigenschaftwert", "tEigenschaftWertSprache" }) {
                    // Table names are quoted so the mixed-case names are used exactly as written.
                    db.Execute("DELETE FROM \"" + table + "\"");
                }
            }, Wawi);
        }

        private static TBestellung AddOrder(DatabaseConnector wawi) {
            // Payment method 7, named paypal, is what GetBestellung maps to Zahlungsart.PayPal.
            wawi.Execute("INSERT INTO \"tZahlungsart\" (\"kZahlungsart\", \"cName\") VALUES (7, 'paypal')");
            wawi.Execute("INSERT INTO \"tlieferadresse\" (\"kLieferAdresse\", \"cVorname\", \"cName\", \"cStrasse\", \"cPLZ\", \"cOrt\", \"cISO\") "
                + "VALUES (3, 'Erika', 'Muster', 'Hauptstr. 1', '10115', 'Berlin', 'DE')");
            // BestellungAnlegen fills in the order's Id, which the position and payment rows below
            // refer to.
            var tBestellung = new TBestellung { BestellNr = "AU-1", InetBestellNr = "4711 Ebay", ZahlungsArt = 7, LieferAdresse = 3, Waehrung = "EUR", Erstellt = DateTime.Now };
            Draderel.Wawi.JTL.Procedures.Wawi.BestellungAnlegen(wawi, tBestellung);
            // Position 1: 2 × 11.90 = 23.80.
            Draderel.Wawi.JTL.Procedures.Wawi.BestellposAnlegen(wawi, new TBestellpos { Bestellung_kBestellung = (int)tBestellung.Id, Artikel_kArtikel = 5, VKPreis = 11.90m, Anzahl = 2, String = "Tasse" });
            // Position 2: 20 with a discount of 10 comes to 18.00, which makes the order total
            // 23.80 + 18.00 = 41.80.
            Draderel.Wawi.JTL.Procedures.Wawi.BestellposAnlegen(wawi, new TBestellpos { Bestellung_kBestellung = (int)tBestellung.Id, VKPreis = 20m, Rabatt = 10, Anzahl = 1, String = "Kanne" });
            // A payment of 30 is written directly to the table and shows up as the order's paid
            // amount.
            wawi.Insert(new TZahlung { Bestellung = (int)tBestellung.Id, Betrag = 30m, Zahlungsart = 7, Name = "paypal" });
            return tBestellung;
        }

        [Fact]
        public void WritesAnOrderWithTotalsAndReadsItBack() {
            DatabaseConnector.DoWith(wawi => {
                var tBestellung = AddOrder(wawi);
                // The order totals are recalculated explicitly once all positions exist.
                Draderel.Wawi.JTL.Procedures.Wawi.BestellungEckdatenAktualisieren(wawi, tBestellung.Id);

                // The order's key is the table's own; the positions get theirs from spgetandupdatepk.
                Assert.True(tBestellung.Id > 0);
                // The positions get keys 1 and 2, in the order they were created.
                Assert.Equal(new long[] { 1, 2 }, wawi.Select<TBestellpos>().OrderBy(TBestellpos.Columns.ID).Execute().Select(p => p.Id));
                var eckdaten = wawi.Select<TBestellungEckDaten>().Where(TBestellungEckDaten.Columns.ID, tBestellung.Id).ExecuteFirst();
                // 41.80 is 23.80 for the cups plus 18.00 for the discounted pot.
                Assert.Equal(41.80m, eckdaten.Wert);
                Assert.Equal(30m, eckdaten.Zahlung);

                // Reading the order back maps InetBestellNr to ShopId, the EUR code to Euro and
                // method 7 to PayPal.
                var bestellung = TBestellung.GetBestellung(wawi, tBestellung.Id);
                Assert.Equal("4711 Ebay", bestellung.ShopId);
                Assert.Equal(Waehrung.Euro, bestellung.Waehrung);
                Assert.Equal(Zahlungsart.PayPal, bestellung.Zahlungsart);
                Assert.Equal("Erika", bestellung.Lieferanschrift.Vorname);
                Assert.Equal("Berlin", bestellung.Lieferanschrift.Adresse.Ort);
            }, Wawi);
        }

        [Fact]
        public void DeletingAnOrderRemovesItsPositionsAndTotals() {
            DatabaseConnector.DoWith(wawi => {
                var tBestellung = AddOrder(wawi);
                Draderel.Wawi.JTL.Procedures.Wawi.BestellungEckdatenAktualisieren(wawi, tBestellung.Id);
                // Deleting position 2 alone drops the total to 23.80, without another call to
                // update the totals.
                Draderel.Wawi.JTL.Procedures.Wawi.BestellposLoeschen(wawi, 2);
                Assert.Equal(23.80m, wawi.Select<TBestellungEckDaten>().Where(TBestellungEckDaten.Columns.ID, tBestellung.Id).ExecuteFirst().Wert);

                // Deleting the order takes its positions and its totals row with it.
                Draderel.Wawi.JTL.Procedures.Wawi.BestellungLoeschen(wawi, tBestellung.Id);
                Assert.Null(wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, tBestellung.Id).ExecuteFirst());
                Assert.Empty(wawi.Select<TBestellpos>().Execute());
                Assert.Empty(wawi.Select<TBestellungEckDaten>().Execute());
            }, Wawi);
        }

        [Fact]
        public void AnOrderTheWawiReplacedIsReadThroughItsReplacement() {
            DatabaseConnector.DoWith(wawi => {
                var tBestellung = AddOrder(wawi);
                // Old order id 99 now points at the current order.
                wawi.Execute("INSERT INTO \"tBestellungAlt\" (\"kBestellungAlt\", \"kBestellung\", \"cInetBestellNr\") VALUES (99, " + tBestellung.Id + ", '4711 Ebay')");

                // Reading by the old id 99 returns the order that replaced it.
                Assert.Equal("4711 Ebay", TBestellung.GetBestellung(wawi, 99).ShopId);
                // Looking up by shop order number returns the id of the current order.
                Assert.Equal(tBestellung.Id, TBestellungAlt.GetNewWawiOrderId(wawi, "4711 Ebay"));
                // Looking up by number 98, which no row has, returns 0.
                Assert.Equal(0, TBestellungAlt.GetNewWawiOrderId(wawi, 98));
            }, Wawi);
        }

        [Fact]
        public void RunningNumbersAreTheCompanysOrThoseOfCompanyZero() {
            DatabaseConnector.DoWith(wawi => {
                // Three rows are seeded: order numbers for company 0 starting at 100 with prefix
                // AU-, order numbers for company 2 starting at 500 with both prefix and suffix,
                // and customer numbers with null prefix and suffix.
                wawi.Execute("INSERT INTO \"tLaufendeNummern\" (\"cName\", \"nNummer\", \"cPrefix\", \"cSuffix\", \"kFirma\") VALUES "
                    + "('Auftrag', 100, 'AU-', '', 0), ('Auftrag', 500, 'B-', '-X', 2), ('Kunde', 7, NULL, NULL, 0)");

                // The call with true returns the current number. The call after it returns the
                // same number, so true does not advance the counter.
                Assert.Equal("B-500-X", Draderel.Wawi.JTL.Procedures.Wawi.GetNextNummer(wawi, "Auftrag", 2, true));
                Assert.Equal("B-500-X", Draderel.Wawi.JTL.Procedures.Wawi.GetNextNummer(wawi, "Auftrag", 2, false));
                // The false call before this one advanced the counter, so 500 becomes 501.
                Assert.Equal("B-501-X", Draderel.Wawi.JTL.Procedures.Wawi.GetNextNummer(wawi, "Auftrag", 2, false));
                // Company 3 has no row of its own and falls back to company 0, which gives AU-100.
                Assert.Equal("AU-100", Draderel.Wawi.JTL.Procedures.Wawi.GetNextNummer(wawi, "Auftrag", 3, false));
                // A name with no row at all gives an empty string.
                Assert.Equal(string.Empty, Draderel.Wawi.JTL.Procedures.Wawi.GetNextNummer(wawi, "Lieferschein", 2, false));
            }, Wawi);
        }

        [Fact]
        public void RunningNumberPrefixFillsInTheDate() {
            // The prefix fills in the current year for J and the two-digit month for m, and a null
            // suffix reads back as empty.
            var nummer = new TLaufendeNummern { Prefix = "RE<J>-<m>-", Suffix = null };
            Assert.Equal("RE" + DateTime.Now.ToString("yyyy") + "-" + DateTime.Now.ToString("MM") + "-", nummer.Prefix);
            Assert.Equal(string.Empty, nummer.Suffix);
        }

        [Fact]
        public void UnknownPaymentMethodsMapToTheFirstValue() {
            DatabaseConnector.DoWith(wawi => {
                // A method whose name maps to no known value reads as Unknown.
                wawi.Execute("INSERT INTO \"tZahlungsart\" (\"kZahlungsart\", \"cName\") VALUES (8, 'Barzahlung am Mond')");
                Assert.Equal(Zahlungsart.Unknown, TZahlungsart.GetZahlungsart(wawi, 8));
                // An id with no row at all also reads as Unknown.
                Assert.Equal(Zahlungsart.Unknown, TZahlungsart.GetZahlungsart(wawi, 9));
            }, Wawi);
        }

        [Fact]
        public void CreatePicksTheConnectorByTheWawiVersion() {
            DatabaseConnector.DoWith(unicorn => DatabaseConnector.DoWith(wawi => {
                // With no version row, the version check fails and Create still builds a
                // JtlConnector.
                Assert.False(TVersion.CheckWawiVersion(unicorn, wawi));
                Assert.IsType<JtlConnector>(JtlConnector.Create(wawi, new UShop()));

                // A version from the 0.9 line makes Create build JtlConnector2.
                wawi.Execute("INSERT INTO \"tversion\" (\"cVersion\") VALUES ('0.9.9.1000')");
                Assert.IsType<JtlConnector2>(JtlConnector.Create(wawi, new UShop()));

                wawi.Execute("UPDATE \"tversion\" SET \"cVersion\" = '1.0.12.0'");
                Assert.True(TVersion.CheckWawiVersion(unicorn, wawi));
                Assert.IsType<JtlConnector>(JtlConnector.Create(wawi, new UShop()));
            }, Wawi), Unicorn);
        }

        /// <summary>
        /// Item 10 as the shop's article sync reads it once it is queued; what the read reports goes to errors.
        /// </summary>
        private static Artikel ReadTasse(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, List<Features> features, List<Exception> errors) {
            // Item 10 is queued with an Add action in the shop's Unicorn database before the
            // connector reads it.
            UArtikel.CheckAction(unicorn, shop, new Artikel { WawiId = 10, ArtikelNummer = "A-10" }, false, ActionValue.Add, false, false);
            var read = new List<Artikel>();
            // Each article read goes into read, and every reported error, including the inactive
            // callback wrapped as an exception, goes into errors.
            JtlConnector.Create(wawi, shop).GetArtikel(wawi, unicorn, new List<Sprache> { Sprache.Deutsch }, features, false, null, ActionValue.Add,
                new Artikel { WawiId = 10 }, read.Add, a => errors.Add(new Exception("inactive " + a)), errors.Add, 10);
            // Assert.Single fails unless exactly one article was read, and then returns it.
            return Assert.Single(read);
        }

        [Fact]
        public void GetArtikelReadsAnItemWithPriceStockAndImages() {
            var shop = CreateShopUnicorn();
            DatabaseConnector.DoWith(unicorn => DatabaseConnector.DoWith(wawi => {
                AddArtikel(wawi);
                // An own field of the group Draderel for Rakuten, and a feature named in English before German.
                wawi.Execute("INSERT INTO \"tAttribut\" (\"kAttribut\", \"nIstMehrsprachig\", \"kFeldTyp\", \"cGruppeName\") VALUES (1, 0, 1, 'Draderel')");
                // The field's name holds a marketplace prefix before the pipe. The test expects
                // its value under the lowercased key lieferzeit.
                wawi.Execute("INSERT INTO \"tAttributSprache\" (\"kAttribut\", \"kSprache\", \"cName\") VALUES (1, 1, 'Rakuten|Lieferzeit')");
                wawi.Execute("INSERT INTO \"tArtikelAttribut\" (\"kArtikelAttribut\", \"kArtikel\", \"kAttribut\") VALUES (1, 10, 1)");
                wawi.Execute("INSERT INTO \"tArtikelAttributSprache\" (\"kArtikelAttribut\", \"kSprache\", \"cWertVarchar\") VALUES (1, 1, 'drei Tage')");
                wawi.Execute("INSERT INTO \"tMerkmal\" (\"kMerkmal\") VALUES (1)");
                // The English title (language 2) is inserted first, but the title read is Farbe,
                // from language 1.
                wawi.Execute("INSERT INTO \"tMerkmalSprache\" (\"kMerkmal\", \"kSprache\", \"cName\") VALUES (1, 2, 'Colour'), (1, 1, 'Farbe')");
                wawi.Execute("INSERT INTO \"tArtikelMerkmal\" (\"kMerkmal\", \"kMerkmalWert\", \"kArtikel\") VALUES (1, 5, 10)");
                wawi.Execute("INSERT INTO \"tMerkmalWertSprache\" (\"kMerkmalWert\", \"kSprache\", \"cWert\") VALUES (5, 1, 'Rot')");
                var errors = new List<Exception>();
                var artikel = ReadTasse(wawi, unicorn, shop, new List<Features>(), errors);

                Assert.Empty(errors);
                Assert.Equal("A-10", artikel.ArtikelNummer);
                Assert.Equal("Tasse", artikel.Name);
                Assert.Equal(Steuer.MwSt19, artikel.MwSt);
                // 11.90 is the net price of 10.00 plus 19 percent.
                Assert.Equal(11.90m, artikel.Preis);
                Assert.Equal(5m, artikel.LagerbestandWawi);
                Assert.Equal("4006381333931", artikel.Ean);
                // The image is reported by its platform-link key 3, not by image key 1.
                Assert.Equal(new long[] { 3 }, artikel.ArtikelBilder.Select(b => b.WawiId));
                Assert.Equal("drei Tage", artikel.FunktionsAttribute["lieferzeit"]);
                var merkmal = Assert.Single(artikel.ArtikelMerkmale);
                Assert.Equal(("Farbe", "Rot"), (merkmal.Titel, merkmal.Wert));
            }, Wawi), ShopUnicorn);
        }

        [Fact]
        public void GetArtikelGivesEachCombinationOfTwoPropertiesTheEanItsValuesShare() {
            var shop = CreateShopUnicorn();
            DatabaseConnector.DoWith(unicorn => DatabaseConnector.DoWith(wawi => {
                // Item 10 varies by Farbe (Rot, Blau) and Größe (M, L) without child articles; Rot and M, Blau and L share an EAN.
                AddArtikel(wawi);
                // Both properties belong to item 10 itself, with sort orders 1 and 2.
                wawi.Execute("INSERT INTO \"teigenschaft\" (\"kEigenschaft\", \"kArtikel\", \"nSort\", \"cTyp\", \"cAktiv\") VALUES (1, 10, 1, '', 'Y'), (2, 10, 2, '', 'Y')");
                wawi.Execute("INSERT INTO \"tEigenschaftSprache\" (\"kEigenschaft\", \"kSprache\", \"cName\") VALUES (1, 1, 'Farbe'), (2, 1, 'Größe')");
                // Rot and M share one barcode, and Blau and L share the other.
                wawi.Execute("INSERT INTO \"teigenschaftwert\" (\"kEigenschaftWert\", \"kEigenschaft\", \"nSort\", \"cAktiv\", \"cName\", \"cBarcode\") "
                    + "VALUES (11, 1, 1, 'Y', 'Rot', '4006381333948'), (12, 1, 2, 'Y', 'Blau', '4006381333955'), (21, 2, 1, 'Y', 'M', '4006381333948'), (22, 2, 2, 'Y', 'L', '4006381333955')");
                wawi.Execute("INSERT INTO \"tEigenschaftWertSprache\" (\"kEigenschaftWert\", \"kSprache\", \"cName\") VALUES (11, 1, 'Rot'), (12, 1, 'Blau'), (21, 1, 'M'), (22, 1, 'L')");
                var errors = new List<Exception>();
                // The Vakos feature is passed both to the read and to LoadVakoDetails.
                var artikel = ReadTasse(wawi, unicorn, shop, new List<Features> { Features.Vakos }, errors);
                // LoadVakoDetails builds the combinations onto the article that was just read.
                TArtikel.LoadVakoDetails(wawi, unicorn, shop, new List<Sprache> { Sprache.Deutsch }, new Dictionary<long, Artikel>(), artikel, new List<Features> { Features.Vakos },
                    SettingsConnector.LoadSettings(unicorn, shop, false), 10);

                Assert.Empty(errors);
                // The expected combinations run in the properties' sort order, Farbe first. A
                // combination gets an EAN only where both of its values carry the same barcode, so
                // Rot/L and Blau/M get none.
                Assert.Equal(new[] { "Rot/M=4006381333948", "Rot/L=", "Blau/M=", "Blau/L=4006381333955" },
                    artikel.VakoArtikel.Select(vako => string.Join("/", vako.Eigenschaften.Select(e => e.Wert.Wert)) + "=" + vako.Ean));
            }, Wawi), ShopUnicorn);
        }

        /// <summary>
        /// The total of 28.70 is 2 × 11.90 = 23.80 for the items plus 4.90 for shipping.
        /// </summary>
        private static Bestellung NewBestellung(UShop shop) {
            var adresse = new Adresse { Straße = "Hauptstr.", Hausnummer = "1", PLZ = "10115", Ort = "Berlin", Land = Land.DE };
            return new Bestellung {
                ShopId = "M-4711", Shop = new Shop { Id = shop.Id, Marketplace = shop.Marketplace },
                Bestelldatum = DateTime.Now, BestellStatus = Status.Bezahlt, Waehrung = Waehrung.Euro, Zahlungsart = Zahlungsart.PayPal,
                Kunde = new Kunde { Anrede = "Frau", Vorname = "Erika", Nachname = "Muster", Email = "erika@example.org", Kundennummer = "K-1", Adresse = adresse },
                Lieferanschrift = new Anschrift { Anrede = "Frau", Vorname = "Erika", Nachname = "Muster", Adresse = adresse },
                Artikel = new List<Artikel> { new Artikel { WawiId = 10, ArtikelNummer = "A-10", Name = "Tasse", Menge = 2, Preis = 11.90m, MwSt = Steuer.MwSt19 } },
                Versandkosten = 4.90m, Gesammtkosten = 28.70m
            };
        }

        /// <summary>
        /// Order 50 of marketplace order M-4711 as AddBestellung leaves it in the Wawi (two of item
        /// 10, delivered to Berlin, platform 140) and in the Unicorn database.
        /// </summary>
        private static Bestellung AddWrittenOrder(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop) {
            AddArtikel(wawi);
            wawi.Execute("INSERT INTO \"tlieferadresse\" (\"kLieferAdresse\", \"cVorname\", \"cName\", \"cPLZ\", \"cOrt\", \"cISO\") VALUES (3, 'Erika', 'Muster', '10115', 'Berlin', 'DE')");
            // Order 50 is not cancelled (nStorno 0). Its internet order number is the shop order
            // id followed by the marketplace name.
            wawi.Execute("INSERT INTO \"tBestellung\" (\"kBestellung\", \"cBestellNr\", \"cInetBestellNr\", \"kLieferAdresse\", \"nPlatform\", \"nStorno\", \"dErstellt\") "
                + "VALUES (50, 'AU-50', 'M-4711 Rakuten', 3, 140, 0, NOW())");
            // Position 60 holds two of item 10. The shipping and cancellation tests read this
            // quantity back.
            wawi.Execute("INSERT INTO \"tbestellpos\" (\"kBestellPos\", \"tBestellung_kBestellung\", \"tArtikel_kArtikel\", \"nAnzahl\", \"fVKPreis\") VALUES (60, 50, 10, 2, 11.90)");
            var bestellung = NewBestellung(shop);
            bestellung.WawiId = 50;
            // Saving with Wawi id 50 links the Unicorn row to the Wawi order.
            UBestellung.Save(unicorn, shop, bestellung);
            return bestellung;
        }

        /// <summary>
        /// Imports an order whose shipping position gets key 2 from spgetandupdatepk, which another
        /// order holds: the import fails there, and the order and its item position are gone again.
        /// </summary>
        private static void AddFailingOrder(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop) {
            // Position key 2 is taken in advance by an unrelated order 999.
            wawi.Execute("INSERT INTO \"tbestellpos\" (\"kBestellPos\", \"tBestellung_kBestellung\") VALUES (2, 999)");
            var errors = new List<ItemError>();
            // The two progress callbacks ignore their argument, and only the errors are collected.
            JtlConnector.Create(wawi, shop).AddBestellung(wawi, unicorn, NewBestellung(shop), "licence", "10115", Land.DE, b => { }, b => { }, errors.AddRange);

            // The single error names the shipping position by its table, so the failure came from
            // the collision on key 2.
            Assert.Equal("Error occured on TBestellposVersand", Assert.Single(errors).Message);
            Assert.Empty(wawi.Select<TBestellung>().Execute());
            // Only the row seeded in advance is left, so the order's own item position was removed
            // again.
            Assert.Equal(new long[] { 2 }, wawi.Select<TBestellpos>().Execute().Select(p => p.Id));
        }

        [Fact]
        public void AFailedOrderIsRolledBack() {
            var shop = CreateShopUnicorn();
            DatabaseConnector.DoWith(unicorn => DatabaseConnector.DoWith(wawi => {
                AddArtikel(wawi);
                AddFailingOrder(wawi, unicorn, shop);

                // Customer and addresses were written before the shipping position failed; they
                // are gone again too.
                Assert.Empty(wawi.Select<TKunde>().Execute());
                Assert.Empty(wawi.Select<TLieferadresse>().Execute());
            }, Wawi), ShopUnicorn);
        }

        [Fact]
        public void AFailedOrderOfAnOldWawiIsRolledBackWithItsItemLinesAndTheirReservations() {
            var shop = CreateShopUnicorn();
            DatabaseConnector.DoWith(unicorn => DatabaseConnector.DoWith(wawi => {
                AddArtikel(wawi);
                // An older version makes Create build the old connector for this import.
                wawi.Execute("UPDATE \"tversion\" SET \"cVersion\" = '0.9.9.1000'");
                wawi.Execute("INSERT INTO \"tKundenGruppe\" (\"kKundenGruppe\", \"cName\", \"nStandard\") VALUES (1, 'Endkunden', 1)");
                AddFailingOrder(wawi, unicorn, shop);

                // The old Wawi's rollback finds the order's lines itself, with their reservations.
                Assert.Empty(wawi.Select<TReserviert>().Execute());
            }, Wawi), ShopUnicorn);
        }

        [Fact]
        public void APaymentOfAnOrderMissingInTheWawiIsBookedOnceTheOrderIsThere() {
            var shop = CreateShopUnicorn();
            DatabaseConnector.DoWith(unicorn => DatabaseConnector.DoWith(wawi => {
                // Payment adoption is switched on for the shop before any import.
                var settings = unicorn.LoadSettings(shop);
                settings.ZahlungUebernehmen = true;
                unicorn.SaveSettings("test", shop, settings);
                // The order was imported unpaid and is paid while the Wawi's order cannot be found;
                // it is in francs, at a rate that converts its total for the statistics.
                unicorn.Execute("INSERT INTO \"tKurs\" (\"cWaehrung\", \"fKurs\") VALUES ('Franken', 1.1)");
                var bestellung = AddWrittenOrder(wawi, unicorn, shop);
                // The Unicorn row is marked as unpaid.
                UBestellung.SetPaid(unicorn, shop, bestellung, false);
                // The Wawi order is moved to key 51, so it can no longer be found under Wawi id
                // 50.
                wawi.Execute("UPDATE \"tBestellung\" SET \"kBestellung\" = 51");
                var connector = JtlConnector.Create(wawi, shop);
                // Each import gets a fresh copy of the order, in francs.
                Bestellung Paid() {
                    var paid = NewBestellung(shop);
                    paid.Waehrung = Waehrung.Franken;
                    return paid;
                }
                // With the Wawi order missing, the paid import books no payment.
                connector.AddBestellung(wawi, unicorn, Paid(), "licence", "10115", Land.DE, b => { }, b => { }, errors => { });
                Assert.Empty(wawi.Select<TZahlung>().Execute());

                wawi.Execute("UPDATE \"tBestellung\" SET \"kBestellung\" = 50");
                // With key 50 back, the same paid import books one payment and marks the Unicorn
                // row as paid.
                connector.AddBestellung(wawi, unicorn, Paid(), "licence", "10115", Land.DE, b => { }, b => { }, errors => { });
                // The booked amount is the order total of 28.70.
                Assert.Equal(28.70m, Assert.Single(wawi.Select<TZahlung>().Execute()).Betrag);
                Assert.True(UBestellung.GetByShopId(unicorn, shop, bestellung).Paid);
            }, Wawi), ShopUnicorn);
        }

        [Fact]
        public void AnOrderWithTwoCouponsIsWrittenWithBothAndLeavesOtherCustomersAttributes() {
            var shop = CreateShopUnicorn();
            DatabaseConnector.DoWith(unicorn => DatabaseConnector.DoWith(wawi => {
                AddArtikel(wawi);
                // An attribute of customer 99 exists before the import and must keep its value.
                wawi.Execute("INSERT INTO \"tKundenAttribut\" (\"kKundenAttribut\", \"kKunde\", \"cName\", \"cValue\") VALUES (90, 99, 'Marktplatz', 'Ebay')");
                var bestellung = NewBestellung(shop);
                bestellung.Gutscheine.Add(new Gutschein { Code = "A", Rabatt = 1m });
                bestellung.Gutscheine.Add(new Gutschein { Code = "B", Rabatt = 2m });
                var errors = new List<ItemError>();
                JtlConnector.Create(wawi, shop).AddBestellung(wawi, unicorn, bestellung, "licence", "10115", Land.DE, b => { }, b => { }, errors.AddRange);

                Assert.Empty(errors);
                // Coupon positions are those of type 4. Each coupon's discount is booked as a
                // negative price, and sorting descending gives −1 then −2.
                Assert.Equal(new[] { -1m, -2m }, wawi.Select<TBestellpos>().Where(TBestellpos.Columns.Type, 4).Execute().Select(p => p.VKPreis).OrderByDescending(p => p));
                var kunde = Assert.Single(wawi.Select<TKunde>().Execute());
                var attribute = wawi.Select<Draderel.Wawi.JTL.Table.TKundenAttribut>().Execute();
                Assert.Equal("Ebay", attribute.Single(a => a.Id == 90).Value);
                // The new customer gets the marketplace attribute under the name given by
                // MarktplatzAttribut.
                Assert.Contains(attribute, a => a.Kunde == kunde.Id && a.Name == JtlConnector.MarktplatzAttribut);
                // A single reservation for the two items ordered.
                Assert.Equal(2m, Assert.Single(wawi.Select<TReserviert>().Execute()).Anzahl);
            }, Wawi), ShopUnicorn);
        }

        [Fact]
        public void GetVersandReadsTheParcelsOfTheOrdersDeliveryNotes() {
            var shop = CreateShopUnicorn();
            DatabaseConnector.DoWith(unicorn => DatabaseConnector.DoWith(wawi => {
                AddWrittenOrder(wawi, unicorn, shop);
                wawi.Execute("INSERT INTO \"tLieferschein\" (\"kLieferschein\", \"kBestellung\") VALUES (1, 50)");
                // The delivery note covers both units of position 60.
                wawi.Execute("INSERT INTO \"tLieferscheinPos\" (\"kLieferscheinPos\", \"kLieferschein\", \"kBestellPos\", \"fAnzahl\") VALUES (1, 1, 60, 2)");
                wawi.Execute("INSERT INTO \"tlogistik\" (\"kLogistik\", \"cName\", \"cURL\") VALUES (5, 'DHL', 'https://tracking.example/?id=')");
                wawi.Execute("INSERT INTO \"tVersand\" (\"kVersand\", \"kLieferschein\", \"kLogistik\", \"cIdentCode\", \"dErstellt\") VALUES (1, 1, 5, 'TRACK-1', NOW())");

                // True asks for the parcels, so the result carries the carrier and the tracking
                // number of the shipment.
                var versand = Assert.Single(JtlConnector.Create(wawi, shop).GetVersand(wawi, unicorn, true));
                Assert.Equal("M-4711", versand.Bestellung.ShopId);
                var lieferschein = Assert.Single(versand.LieferscheinVersandInfos);
                Assert.Equal(2, Assert.Single(lieferschein.Artikel).Menge);
                var paket = Assert.Single(lieferschein.VersandInfos);
                Assert.Equal("TRACK-1", paket.TrackingNummer);
                Assert.Equal("DHL", paket.Versanddienstleister);
            }, Wawi), ShopUnicorn);
        }

        [Fact]
        public void GetVersandWithoutParcelsListsAnOrderWithTwoDeliveryNotesOnce() {
            var shop = CreateShopUnicorn();
            DatabaseConnector.DoWith(unicorn => DatabaseConnector.DoWith(wawi => {
                AddWrittenOrder(wawi, unicorn, shop);
                // Two delivery notes for order 50, with no shipment rows.
                wawi.Execute("INSERT INTO \"tLieferschein\" (\"kLieferschein\", \"kBestellung\") VALUES (1, 50), (2, 50)");

                // Without parcels, the order still appears only once despite its two notes.
                Assert.Single(JtlConnector.Create(wawi, shop).GetVersand(wawi, unicorn, false));
            }, Wawi), ShopUnicorn);
        }

        [Fact]
        public void GetStornoReportsOrdersCancelledInTheWawi() {
            var shop = CreateShopUnicorn();
            DatabaseConnector.DoWith(unicorn => DatabaseConnector.DoWith(wawi => {
                AddWrittenOrder(wawi, unicorn, shop);
                var connector = JtlConnector.Create(wawi, shop);
                // Before nStorno is set, nothing is reported as cancelled.
                Assert.Empty(connector.GetStorno(wawi, unicorn, 7));

                wawi.Execute("UPDATE \"tBestellung\" SET \"nStorno\" = 1 WHERE \"kBestellung\" = 50");
                var storno = Assert.Single(connector.GetStorno(wawi, unicorn, 7));
                Assert.Equal("M-4711", storno.Bestellung.ShopId);
                // The cancellation carries the order's item, with its quantity from position 60.
                Assert.Equal(2, Assert.Single(storno.Bestellung.Artikel).Menge);
            }, Wawi), ShopUnicorn);
        }

        [Fact]
        public void TheSalutationGenderComesFromTheFirstName() {
            DatabaseConnector.DoWith(unicorn => {
                // The table is dropped and recreated, so each run starts with just the two names
                // below.
                unicorn.Execute("DROP TABLE IF EXISTS \"tSex\"");
                unicorn.Execute("CREATE TABLE \"tSex\" (\"kId\" BIGINT AUTO_INCREMENT PRIMARY KEY, \"cVorname\" VARCHAR(255), \"cGeschlecht\" VARCHAR(20))");
                unicorn.Execute("INSERT INTO \"tSex\" (\"cVorname\", \"cGeschlecht\") VALUES ('Anna', 'Weiblich'), ('Jan', 'Männlich')");

                // The test expects a match on the part before the hyphen, ignoring case.
                Assert.Equal(Geschlecht.Weiblich, Sex.GetSex(unicorn, "anna-lena"));
                // The test expects the leading space to be skipped and the first word to be
                // matched.
                Assert.Equal(Geschlecht.Männlich, Sex.GetSex(unicorn, " Jan Peter"));
                // A name that is not in the table, or an empty one, gives Unknown.
                Assert.Equal(Geschlecht.Unknown, Sex.GetSex(unicorn, "Kim"));
                Assert.Equal(Geschlecht.Unknown, Sex.GetSex(unicorn, ""));
            }, Unicorn);
        }
    }
}
