/*
 * Integration tests that run the scheduler's sync tasks end to end against the Wawi database
 * eazybusiness, the UNICORN database and, through a local proxy, the marketplaces' HTTP APIs. Each
 * test builds a fresh state in the constructor, adds a shop, seeds Wawi rows and usually runs
 * TaskDetectUntrackedArtikel first, so that the articles are queued in UNICORN before a sync reads
 * them. Run places the task on a one-worker executor, followed by a marker task, and blocks until
 * the marker signals. Sync and MeinPaketSync wrap StandIn.WithProxy, which answers every request
 * with a test's reply function and returns the captured URLs and bodies. The tests then assert on
 * those requests and on the rows that the tasks leave in UNICORN and in the Wawi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Interface;
using Draderel.Scheduler.Executor;
using Draderel.Scheduler.Tasks;
using Xunit;
using static Draderel.Tests.StandIn;
using TBestellung = Draderel.Wawi.JTL.NewTable.TBestellung;
using Resources = Draderel.Properties.Resources;
using Task = Draderel.Scheduler.Executor.Task;

namespace Draderel.Tests {
    /// <summary>
    /// The sync tasks as an executor runs them, from the stand-in Wawi eazybusiness
    /// (stubs/jtlwawi.sql) through the Unicorn database to a shop on the Dummy connector.
    /// </summary>
    public class SyncTaskTests : IDisposable {
        /// <summary>
        /// Returns a new Artikel on each read and sets only WawiId 10. UArtikel.GetFromWawiId needs
        /// nothing more to find the Tasse's row, and no test can change an instance that another
        /// test uses.
        /// </summary>
        private static Artikel Tasse => new Artikel { WawiId = 10 };

        /// <summary>
        /// UNICORN afresh and LICENCE without a licence, as SchedulerTests sets them up; the
        /// product's tables and views in the Wawi database anew, as CoreService loads them; and
        /// in the Wawi item 10 "Tasse" (as WawiTests seeds it) of a Wawi version that fits.
        /// </summary>
        public SyncTaskTests() {
            // Recreates UNICORN, so each test starts with no shops and no article, variant or
            // order rows from an earlier test.
            SetUpInstance();
            // Every step in this block runs on one connection to eazybusiness. The drop comes
            // first, so that the trigger and view scripts load on a database in the state that
            // stubs/mariadb.sh leaves.
            DatabaseConnector.DoWith(wawi => {
                DropProductObjects(wawi);
                // The trigger resource is loaded before the view resource. After both, the
                // draderel_ tables and views exist again for the tasks to read.
                wawi.Execute(Resources.draderelTrigger);
                wawi.Execute(Resources.draderelView);
                // These are the tables that the tests seed: items, texts, stock, images,
                // attributes, conditions, manufacturers and variant properties. tBestellung,
                // tbestellpos and tArtikelShop are not in this list, so the tests that use them
                // empty those tables themselves.
                foreach (var table in new[] { "tArtikel", "tArtikelBeschreibung", "tSpracheUsed", "tFirma", "tSteuerzoneLand", "tSteuersatz", "vLagerbestandEx", "tBild", "tArtikelbildPlattform", "tversion",
                                            "tHersteller", "tZustand", "tZustandSprache", "tAttribut", "tTextattr", "tArtikelBild", "tArtikelAttribute",
                                            "teigenschaft", "tEigenschaftSprache", "teigenschaftwert", "tEigenschaftWertSprache", "tEigenschaftKombiWert" }) {
                    // DELETE keeps the table definitions from the stubs and removes only their
                    // rows.
                    wawi.Execute("DELETE FROM \"" + table + "\"");
                }
                // After the emptying, item 10 is the only article in the Wawi.
                // TaskDetectUntrackedArtikel therefore queues just the Tasse, unless a test
                // inserts more items first.
                WawiTests.AddTasse(wawi);
            }, LoginTo("eazybusiness"));
        }

        /// <summary>
        /// Leaves the Wawi database without the product's objects, as stubs/mariadb.sh creates it.
        /// </summary>
        public void Dispose() {
            // xUnit disposes the class instance after each test. UNICORN is left as it is, because
            // the next constructor recreates it anyway.
            DatabaseConnector.DoWith(DropProductObjects, LoginTo("eazybusiness"));
        }

        /// <summary>
        /// Takes the connector itself, so that Dispose can pass it to DoWith as the action, and the
        /// constructor can call it inside its own DoWith.
        /// </summary>
        private static void DropProductObjects(DatabaseConnector wawi) {
            wawi.Execute(Resources.wawiClear);
            // The three product tables are dropped by name after the clear script runs. IF EXISTS
            // makes the statement harmless on a database that lacks them.
            wawi.Execute("DROP TABLE IF EXISTS \"draderel_tChangeCache\", \"draderel_tExistingArtikel\", \"draderel_tWawiVersionHistory\"");
        }

        /// <summary>
        /// An active shop on the marketplace that searches new articles and syncs them.
        /// </summary>
        private static UShop AddShop(Marketplaces marketplace = Marketplaces.Real, Action<ShopSettings> change = null) => StandIn.AddShop(settings => {
            // The chained assignment sets both flags before the caller's change runs, so a test
            // can still turn either of them off.
            settings.SyncArtikel = settings.SearchNewArtikel = true;
            // A null change leaves the settings with just the two flags set above.
            change?.Invoke(settings);
        }, marketplace);

        /// <summary>
        /// A marker task. Run adds it right after the task under test and waits on its event, so
        /// the signal stands for "everything queued before me is done". This relies on the
        /// one-worker executor taking tasks one at a time, in the order they were added.
        /// </summary>
        internal sealed class Done : Task {
            /// <summary>
            /// Once set, the event stays set. Each Run creates its own Done, so one wait never sees
            /// a signal meant for another.
            /// </summary>
            public readonly ManualResetEventSlim Ran = new ManualResetEventSlim();

            protected override int DoWork() {
                // Signals the thread that is waiting in Run. The 0 returned is never read.
                Ran.Set();
                return 0;
            }
        }

        /// <summary>
        /// Runs the task on a serial executor and waits until it is done.
        /// </summary>
        internal static void Run(Task task) {
            // Each Run builds its own executor with one worker, so no task left over from another
            // call shares its queue.
            var executor = new TaskExecutor("test", 1, true);
            // StartUp comes before AddTask, so that the queued tasks have a running worker to take
            // them.
            executor.StartUp();
            var done = new Done();
            // Both tasks must be accepted. Because && short-circuits, a refused task means Done is
            // never added, and the test fails here instead of waiting out the timeout.
            Assert.True(executor.AddTask(task) && executor.AddTask(done));
            // Gives up to one minute. A task that hangs, or never lets Done run, fails the test at
            // this point.
            Assert.True(done.Ran.Wait(TimeSpan.FromMinutes(1)));
            executor.Shutdown();
        }

        /// <summary>
        /// The Wawi's item as listed on the shop's marketplace under the id.
        /// </summary>
        internal static void AddListed(UShop shop, long wawiId, string shopArtId) {
            // Writes the listing straight into UNICORN's tArtikel, with no variant (kSubWawiArtId
            // -1), action None and status Uploaded, the same as an article that was already sent.
            // For example, (shop, 99, "M-99") records a listing of a Wawi item 99 that the Wawi
            // does not hold.
            DatabaseConnector.DoWithUnicorn(unicorn => unicorn.Execute("INSERT INTO \"tArtikel\" (\"bPlayground\", \"kWawiArtId\", \"kSubWawiArtId\", \"kShopId\", \"cType\", \"cAction\", \"cStatus\", \"cShopArtId\") "
                + "VALUES (0, " + wawiId + ", -1, " + shop.Id + ", 'Artikel', 'None', 'Uploaded', '" + shopArtId + "')"));
        }

        [Fact]
        public void DetectUntrackedArtikelQueuesAWawiArticleThatUnicornLacksKeepsItAndDeletesOneTheWawiLost() {
            var shop = AddShop();
            // Item 99 is listed, and the Wawi no longer holds it.
            AddListed(shop, 99, "M-99");

            // The first pass queues the Tasse for adding and marks the listing of item 99 for
            // deletion.
            Run(new TaskDetectUntrackedArtikel(0, 1, false));
            // The second pass over the same data must leave both rows as the first pass set them.
            // The asserts below check this.
            Run(new TaskDetectUntrackedArtikel(0, 1, false));

            DatabaseConnector.DoWithUnicorn(unicorn => {
                // The Tasse had no row before detection. The row is now waiting for the sync as a
                // scheduled Add.
                var row = UArtikel.GetFromWawiId(unicorn, shop, Tasse);
                Assert.Equal(ActionValue.Add, row.Action);
                Assert.Equal(StatusValue.Scheduled, row.Status);
                var lost = UArtikel.GetFromWawiId(unicorn, shop, new Artikel { WawiId = 99 });
                Assert.Equal((ActionValue.Delete, StatusValue.Scheduled), (lost.Action, lost.Status));
            });
        }

        /// <summary>
        /// The article sync of the shop as the lazy timer queues it, with the marketplace's API
        /// answered by reply; returns the requests sent.
        /// </summary>
        private static List<(string Url, string Body)> Sync(UShop shop, Func<(string Url, string Body), string> reply) {
            // The settings are loaded inside the UNICORN connection and then handed to the task.
            // WithProxy swaps the global proxy only while the job runs, so a request sent after
            // Run returns would not be captured.
            return WithProxy(reply, () => DatabaseConnector.DoWithUnicorn(unicorn =>
                Run(new TaskSyncArtikel(SyncType.LazyAdd, shop, unicorn.LoadSettings(shop), unicorn.LoadSettings()))));
        }

        /// <summary>
        /// Opens a new connection with the default UnicornLogin on each call. Calling it twice in
        /// one assert reads the row twice, once per value.
        /// </summary>
        private static UArtikel Row(UShop shop) => DatabaseConnector.DoWith(unicorn => UArtikel.GetFromWawiId(unicorn, shop, Tasse), new UnicornLogin());

        [Fact]
        public void LazyAddRecordsTheListingUnderTheMarketplacesIdAndDoesNotSendItAgain() {
            // A Hood shop. The user name is the only credential that the tests set.
            var shop = AddShop(Marketplaces.Hood, settings => settings.Access.To<HoodAccess>().User = "haendler");
            // The shop's shipping costs (group of item -1).
            DatabaseConnector.DoWithUnicorn(unicorn => unicorn.Execute("INSERT INTO \"tEinstellungenArtikel\" (\"cGroup\", \"cKey\", \"cValue\", \"kShopId\", \"kWawiArtId\") "
                + "VALUES ('Artikel', 'VersandkostenGroup', '{\"standard_nat\":4.9}', " + shop.Id + ", -1)"));
            // Queues the Tasse, so that LazyAdd has an article to send.
            Run(new TaskDetectUntrackedArtikel(0, 1, false));
            // The reply carries referenceID 10 and auctionID 99. The assert below expects the
            // marketplace's id 99 to become the ShopArtId.
            const string inserted = "<response><auction><status>success</status><referenceID>10</referenceID><auctionID>99</auctionID></auction></response>";

            // Exactly one request goes out, and it names the item by its Wawi article number A-10.
            Assert.Contains("<itemNumber>A-10</itemNumber>", Assert.Single(Sync(shop, _ => inserted)).Body);
            Assert.Equal((StatusValue.Uploaded, "99"), (Row(shop).Status, Row(shop).ShopArtId));
            // The row is now Uploaded, so the second LazyAdd sends nothing at all.
            Assert.Empty(Sync(shop, _ => inserted));
        }

        /// <summary>
        /// The shop number 815 reappears in the request body that
        /// ShopgateGetsTheArticlesAddedInAPassByItsEndAndAnItemItRefusesKeepsItsError asserts.
        /// </summary>
        private static UShop AddShopgateShop() => AddShop(Marketplaces.Shopgate, settings => {
            var access = settings.Access.To<ShopgateAccess>();
            (access.ApiKey, access.CustomerNumber, access.ShopNumber) = ("key", "4711", "815");
        });

        [Fact]
        public void ShopgateGetsTheArticlesAddedInAPassByItsEndAndAnItemItRefusesKeepsItsError() {
            var shop = AddShopgateShop();
            // Adds item 54, A-54 "Teller": active, with no parent (kVaterArtikel 0) and a stock of
            // 1, so detection queues it next to the Tasse.
            DatabaseConnector.DoWith(wawi => wawi.Execute("INSERT INTO \"tArtikel\" (\"kArtikel\", \"cArtNr\", \"fVKNetto\", \"cAktiv\", \"kSteuerklasse\", \"kVaterArtikel\", \"dMod\") VALUES (54, 'A-54', 5.00, 'Y', 1, 0, NOW());"
                + "INSERT INTO \"tArtikelBeschreibung\" (\"kArtikel\", \"kSprache\", \"kPlattform\", \"kShop\", \"cName\") VALUES (54, 1, 1, 0, 'Teller');"
                + "INSERT INTO \"vLagerbestandEx\" (\"kArtikel\", \"fLagerbestand\", \"fLokalerBestand\") VALUES (54, 1, 1)"), LoginTo("eazybusiness"));
            Run(new TaskDetectUntrackedArtikel(0, 1, false));

            // The reply's overall error is 0, but its errors list refuses item_number 54. Both
            // items therefore go out in one batch request, and only item 54 is refused.
            var request = Assert.Single(Sync(shop, _ => "{\"error\":0,\"error_text\":\"\",\"errors\":[{\"error\":220,\"error_text\":\"Bild fehlt\",\"item_number\":\"54\"}]}"));

            // The client reached the HTTPS endpoint through a CONNECT tunnel. WithProxy rebuilds
            // the full https URL from the tunnel's host and the inner request's path.
            Assert.Equal("https://api.shopgate.com/merchant", request.Url);
            // Items are keyed by their Wawi id, not by article number. Here item 10 comes first,
            // with index 0.
            Assert.StartsWith("action=batch_add_items&shop_number=815&items[0][name]=Tasse&items[0][item_number]=10&", request.Body);
            Assert.Contains("&items[1][item_number]=54&", request.Body);
            // The item_number that was sent (10) becomes the ShopArtId of the accepted item.
            Assert.Equal((StatusValue.Uploaded, "10"), (Row(shop).Status, Row(shop).ShopArtId));
            var refused = DatabaseConnector.DoWith(unicorn => UArtikel.GetFromWawiId(unicorn, shop, new Artikel { WawiId = 54 }), new UnicornLogin());
            // The refused item stays Scheduled, so a later run tries it again. Its message is the
            // reply's error_text followed by " (article)".
            Assert.Equal((StatusValue.Scheduled, "Bild fehlt (article)"), (refused.Status, refused.Message));
        }

        [Fact]
        public void BestellungGetBringsAnOrderOfShopgateIntoTheWawi() {
            var shop = AddShopgateShop();
            // The constructor does not empty tBestellung, so this is done here. That way the
            // single order asserted below is the imported one.
            DatabaseConnector.DoWith(wawi => wawi.Execute("DELETE FROM \"tBestellung\""), LoginTo("eazybusiness"));
            // The same address is used for both the invoice and the delivery.
            const string address = "{\"gender\":\"f\",\"first_name\":\"Erika\",\"last_name\":\"Muster\",\"street_1\":\"Hauptstr. 1\",\"zipcode\":\"10115\",\"city\":\"Berlin\",\"country\":\"DE\"}";
            // One order, SG-1, with one Tasse at 11.90 gross. Adding the 4.90 shipping gives the
            // amount_complete of 16.80. The item's item_number "10" is the Wawi id that the
            // Shopgate sync sends.
            string orders = "{\"error\":0,\"has_more_results\":0,\"offset\":0,\"orders\":[{\"order_number\":\"SG-1\",\"created_time\":\"2026-12-01 10:00:00\",\"currency\":\"EUR\","
                + "\"mail\":\"erika@example.org\",\"amount_complete\":16.8,\"amount_shipping\":4.9,\"payment_group\":\"PREPAY\",\"invoice_address\":" + address + ",\"delivery_address\":" + address + ","
                + "\"items\":[{\"item_number\":\"10\",\"item_number_public\":\"A-10\",\"name\":\"Tasse\",\"quantity\":1,\"unit_amount_with_tax\":11.9,\"tax_percent\":\"19.00\",\"options\":[],\"inputs\":[]}]}]}";

            // Only the order query, whose body starts with action=get_orders&, gets the list.
            // Every other call gets a bare success.
            WithProxy(body => body.StartsWith("action=get_orders&") ? orders : "{\"error\":0}", () => DatabaseConnector.DoWithUnicorn(unicorn =>
                Run(new TaskSyncBestellungGet(shop, unicorn.LoadSettings(shop)))));

            // Only the prefix is checked, so whatever the import appends after SG-1 does not
            // matter.
            DatabaseConnector.DoWith(wawi => Assert.StartsWith("SG-1", Assert.Single(wawi.Select<TBestellung>().Execute()).InetBestellNr), LoginTo("eazybusiness"));
        }

        [Fact]
        public void RakutenLooksANewArticleUpByItsNumberAndAddsItWithItsPriceInCentsAndItsDescriptionEncodedOnce() {
            var shop = AddShop(Marketplaces.Rakuten, settings => settings.Access.To<RakutenAccess>().ApiKey = "key");
            // Queues the Tasse for the Rakuten sync.
            Run(new TaskDetectUntrackedArtikel(0, 1, false));

            // Every request, the lookup included, gets the same success answer with product_id
            // 777.
            var requests = Sync(shop, _ => "{\"result\":{\"success\":\"1\",\"product_id\":\"777\"}}");

            // The article is first looked up by its number, and only then added. This means two
            // requests, in this order.
            Assert.Equal(new[] { "https://webservice.rakuten.de/merchants/products/getProducts?format=json", "https://webservice.rakuten.de/merchants/products/addProduct?format=json" },
                requests.Select(request => request.Url));
            // The lookup searches for the Wawi article number A-10 in the article-number field.
            Assert.StartsWith("search=A-10&search_field=product_art_no&", requests[0].Body);
            Assert.StartsWith("price=11.90&price_reduced=0.00&", requests[1].Body);
            // The description's space and CRLF appear as %20 and %0d%0a. If the text were encoded
            // twice, the body would hold %2520 instead.
            Assert.Contains("&description=Eine%20Tasse%0d%0a", requests[1].Body);
            // The product_id from the add reply (777) becomes the ShopArtId.
            Assert.Equal((StatusValue.Uploaded, "777"), (Row(shop).Status, Row(shop).ShopArtId));
        }

        [Fact]
        public void RakutenListsAParentWithVariantsItselfWithItsVariantDefinitionAndRecordsItsId() {
            var shop = AddShop(Marketplaces.Rakuten, settings => settings.Access.To<RakutenAccess>().ApiKey = "key");
            // Adds the parent Shirt (20) and its variants 21 and 22, so that detection queues them
            // along with the Tasse.
            AddShirt();
            Run(new TaskDetectUntrackedArtikel(0, 1, false));

            // Only an add whose body names the Shirt gets the id R-20. The other requests get 777.
            // The lookups are filtered out, so that the order of the remaining calls can be
            // checked.
            var requests = Sync(shop, request => "{\"result\":{\"success\":\"1\",\"product_id\":\"" + (request.Body.Contains("&name=Shirt&") ? "R-20" : "777") + "\"}}")
                .Where(request => !request.Url.Contains("getProducts")).ToList();

            // Finds the parent's own add request by its name field.
            var parent = requests.FindIndex(request => request.Url.Contains("/addProduct?") && request.Body.Contains("&name=Shirt&"));
            Assert.True(parent >= 0);
            // The variant definition must come right after the parent's add, so it refers to the
            // product just created.
            Assert.Contains("/addProductVariantDefinition?", requests[parent + 1].Url);
            Assert.Contains("variant_1=Farbe", requests[parent + 1].Body);
            // The parent's row keeps the id R-20, which was returned for the parent and not for a
            // variant.
            Assert.Equal("R-20", DatabaseConnector.DoWith(unicorn => UArtikel.GetFromWawiId(unicorn, shop, new Artikel { WawiId = 20 }), new UnicornLogin()).ShopArtId);
        }

        /// <summary>
        /// The upload documents are namespaced. Descendants and Element only match a name that is
        /// joined to the right one of these two namespaces.
        /// </summary>
        private static readonly XNamespace Products = "http://www.meinpaket.de/xsd/dietmar/1.0/products", Common = "http://www.meinpaket.de/xsd/dietmar/1.0/common";

        /// <summary>
        /// The tuple assignment sets the user and the password in a single statement.
        /// </summary>
        private static UShop AddMeinPaketShop() => AddShop(Marketplaces.MeinPaket, settings => (settings.Access.To<MeinPaketAccess>().User, settings.Access.To<MeinPaketAccess>().Password) = ("haendler", "geheim"));

        /// <summary>
        /// The uploads of a MeinPaket sync whose API grants ample quota and confirms the products.
        /// </summary>
        private static List<XDocument> MeinPaketSync(UShop shop, params string[] confirmed) {
            // Replies to each data request with a productUpload quota of 5000, and to every other
            // request with an upload response that confirms each given productId. Only the upload
            // requests are kept, parsed as XML. The ids take the form article number plus Wawi id
            // in parentheses, for example "A-10 (10)".
            return Sync(shop, request => request.Body.Contains("<dataRequest")
                ? "<dataResponse xmlns=\"http://www.meinpaket.de/xsd/dietmar/1.0/data\"><quotaData><restrictedService name=\"productUpload\" availableSingleRequest=\"5000\"/></quotaData></dataResponse>"
                : "<uploadResponse xmlns=\"http://www.meinpaket.de/xsd/dietmar/1.0/products\" xmlns:c=\"http://www.meinpaket.de/xsd/dietmar/1.0/common\">"
                  + string.Concat(confirmed.Select(id => "<confirmation><productOffer><c:productId>" + id + "</c:productId></productOffer></confirmation>")) + "</uploadResponse>")
                .Where(request => request.Body.Contains("<uploadRequest")).Select(request => XDocument.Parse(request.Body)).ToList();
        }

        [Fact]
        public void MeinPaketGetsANewArticleAsNewGoodsAndAUsedOneAsUsedGoodsWithTheWawisCondition() {
            // Item 11 is used goods. Its condition row carries the code 3000, and the product text
            // gives its name as "Gebraucht".
            var shop = AddMeinPaketShop();
            // Item 11 "Kanne" in the Wawi's condition 2 "Gebraucht" (eBay's used).
            DatabaseConnector.DoWith(wawi => wawi.Execute("INSERT INTO \"tZustand\" (\"kZustand\", \"nEbayCode\") VALUES (2, 3000);"
                + "INSERT INTO \"tZustandSprache\" (\"kZustand\", \"kSprache\", \"cName\") VALUES (2, 1, 'Gebraucht');"
                + "INSERT INTO \"tArtikel\" (\"kArtikel\", \"cArtNr\", \"fVKNetto\", \"cAktiv\", \"kSteuerklasse\", \"cBarcode\", \"kVaterArtikel\", \"kZustand\", \"dMod\") VALUES (11, 'A-11', 20.00, 'Y', 1, '4006381333948', 0, 2, NOW());"
                + "INSERT INTO \"tArtikelBeschreibung\" (\"kArtikel\", \"kSprache\", \"kPlattform\", \"kShop\", \"cName\", \"cBeschreibung\") VALUES (11, 1, 1, 0, 'Kanne', 'Eine Kanne');"
                + "INSERT INTO \"vLagerbestandEx\" (\"kArtikel\", \"fLagerbestand\", \"fLokalerBestand\") VALUES (11, 1, 1)"), LoginTo("eazybusiness"));
            // Queues items 10 and 11.
            Run(new TaskDetectUntrackedArtikel(0, 1, false));

            // Confirms both uploads, so that both rows can become Uploaded.
            var uploads = MeinPaketSync(shop, "A-10 (10)", "A-11 (11)");

            // Keys each product description by its productId. ToDictionary throws on a repeated
            // id, so each product must be described only once across all the uploads.
            var descriptions = uploads.SelectMany(upload => upload.Descendants(Products + "productDescription")).ToDictionary(d => (string)d.Element(Common + "productId"));
            Assert.Equal(("Tasse", "4006381333931"), ((string)descriptions["A-10 (10)"].Element(Products + "name"), (string)descriptions["A-10 (10)"].Element(Common + "ean")));
            // New goods get no Zustand attribute.
            Assert.DoesNotContain(descriptions["A-10 (10)"].Elements(Products + "attribute"), attribute => (string)attribute.Element(Products + "name") == "Zustand");
            // The used item's name is prefixed by the Wawi's condition name: "Gebraucht: Kanne".
            Assert.Equal("Gebraucht: Kanne", (string)descriptions["A-11 (11)"].Element(Products + "name"));
            // The condition is also sent as an attribute with the value B-Ware.
            Assert.Contains(descriptions["A-11 (11)"].Elements(Products + "attribute"), attribute => (string)attribute.Element(Products + "value") == "B-Ware");
            // The confirmed productId becomes the ShopArtId.
            Assert.Equal((StatusValue.Uploaded, "A-10 (10)"), (Row(shop).Status, Row(shop).ShopArtId));
        }

        /// <summary>
        /// Item 20 "Shirt" with the property "Farbe" and its variants 21 (Rot) and 22 (Blau).
        /// </summary>
        private static void AddShirt() => DatabaseConnector.DoWith(wawi => wawi.Execute("INSERT INTO \"tArtikel\" (\"kArtikel\", \"cArtNr\", \"fVKNetto\", \"cAktiv\", \"kSteuerklasse\", \"cBarcode\", \"kVaterArtikel\", \"nIstVater\", \"kEigenschaftKombi\", \"dMod\") "
            + "VALUES (20, 'S-20', 20.00, 'Y', 1, '4006381333948', 0, 1, 0, NOW()), (21, 'S-21', 20.00, 'Y', 1, '4006381333955', 20, 0, 1, NOW()), (22, 'S-22', 20.00, 'Y', 1, '4006381333962', 20, 0, 2, NOW());"
            + "INSERT INTO \"tArtikelBeschreibung\" (\"kArtikel\", \"kSprache\", \"kPlattform\", \"kShop\", \"cName\", \"cBeschreibung\") VALUES (20, 1, 1, 0, 'Shirt', 'Ein Shirt'), (21, 1, 1, 0, 'Shirt Rot', 'Ein Shirt'), (22, 1, 1, 0, 'Shirt Blau', 'Ein Shirt');"
            + "INSERT INTO \"vLagerbestandEx\" (\"kArtikel\", \"fLagerbestand\", \"fLokalerBestand\") VALUES (20, 4, 4), (21, 2, 2), (22, 2, 2);"
            + "INSERT INTO \"teigenschaft\" (\"kEigenschaft\", \"kArtikel\", \"nSort\", \"cTyp\", \"cAktiv\") VALUES (1, 20, 1, '', 'Y');"
            + "INSERT INTO \"tEigenschaftSprache\" (\"kEigenschaft\", \"kSprache\", \"cName\") VALUES (1, 1, 'Farbe');"
            + "INSERT INTO \"teigenschaftwert\" (\"kEigenschaftWert\", \"kEigenschaft\", \"nSort\", \"cAktiv\", \"cName\") VALUES (11, 1, 1, 'Y', 'Rot'), (12, 1, 2, 'Y', 'Blau');"
            + "INSERT INTO \"tEigenschaftWertSprache\" (\"kEigenschaftWert\", \"kSprache\", \"cName\") VALUES (11, 1, 'Rot'), (12, 1, 'Blau');"
            + "INSERT INTO \"tEigenschaftKombiWert\" (\"kEigenschaftKombi\", \"kEigenschaft\", \"kEigenschaftWert\") VALUES (1, 1, 11), (2, 1, 12)"), LoginTo("eazybusiness"));

        [Fact]
        public void MeinPaketGetsTheVariantsOfAParentArticleInItsVariantGroupAndTheyGetTheirRows() {
            var shop = AddMeinPaketShop();
            AddShirt();
            Run(new TaskDetectUntrackedArtikel(0, 1, false));

            // Only the variants carry variantGroupInfo. The Tasse and the parent Shirt drop out
            // here.
            var descriptions = MeinPaketSync(shop, "A-10 (10)", "S-21 (21)", "S-22 (22)").SelectMany(upload => upload.Descendants(Products + "productDescription"))
                .Where(d => d.Element(Products + "variantGroupInfo") != null).ToList();

            // Each variant is sent under the parent's name "Shirt", not its own, in the group
            // variantgroup-20, which is built from the parent's id 20, and with its Farbe value.
            // Variant 21 yields "S-21 (21)=Shirt=variantgroup-20=Rot".
            Assert.Equal(new[] { "S-21 (21)=Shirt=variantgroup-20=Rot", "S-22 (22)=Shirt=variantgroup-20=Blau" }, descriptions.Select(d => (string)d.Element(Common + "productId") + "=" + (string)d.Element(Products + "name") + "="
                + (string)d.Element(Products + "variantGroupInfo").Attribute("code") + "=" + (string)d.Elements(Products + "attribute").Single(a => (string)a.Element(Products + "name") == "Farbe").Element(Products + "value")));
            // Each variant gets a UVariant row that joins parent and variant ids to its confirmed
            // productId. The rows are sorted, because the select fixes no order.
            DatabaseConnector.DoWithUnicorn(unicorn => Assert.Equal(new[] { "20/21=S-21 (21)", "20/22=S-22 (22)" },
                unicorn.Select<UVariant>().Execute().Select(variant => variant.WawiArtId + "/" + variant.SubWawiArtId + "=" + variant.ShopArtId).OrderBy(row => row)));
        }

        [Fact]
        public void ShopgateGetsAParentOnceWithItsVariantsRightAfterItAVariantWithoutTextAmongThemAndSavesThem() {
            var shop = AddShopgateShop();
            AddShirt();
            // Variant 22 loses its description, to show that a variant with no text is still sent.
            DatabaseConnector.DoWith(wawi => wawi.Execute("UPDATE \"tArtikelBeschreibung\" SET \"cBeschreibung\" = NULL WHERE \"kArtikel\" = 22"), LoginTo("eazybusiness"));
            Run(new TaskDetectUntrackedArtikel(0, 1, false));

            // Everything goes out in one batch request, and the reply refuses nothing.
            var body = Assert.Single(Sync(shop, _ => "{\"error\":0,\"error_text\":\"\",\"errors\":[]}")).Body;

            // The order is the Tasse, the parent 20, and then its variants. The variants are
            // numbered from the parent's id and their position, starting at 0: 20-0, 20-1.
            Assert.Equal(new[] { "10", "20", "20-0", "20-1" }, Regex.Matches(body, @"items\[\d+\]\[item_number\]=([^&]*)").Cast<Match>().Select(m => m.Groups[1].Value));
            // The parent (index 1) names the property Farbe. The variant's name is URL-encoded:
            // the space in "Shirt Rot" becomes %20.
            Assert.Contains("&items[1][attribute_1]=Farbe&items[2][name]=Shirt%20Rot&items[2][item_number]=20-0&", body);
            // Each variant gives its value for the property and points back to its parent with
            // parent_item_number 20.
            Assert.Contains("&items[2][attribute_1]=Rot&items[2][parent_item_number]=20&items[3][name]=Shirt%20Blau&items[3][item_number]=20-1&", body);
            // The last variant ends the body, so nothing is sent after the variant group.
            Assert.EndsWith("&items[3][attribute_1]=Blau&items[3][parent_item_number]=20", body);
            // Both variants get their UVariant rows under parent 20.
            DatabaseConnector.DoWithUnicorn(unicorn => Assert.Equal(new[] { "20/21", "20/22" },
                unicorn.Select<UVariant>().Execute().Select(variant => variant.WawiArtId + "/" + variant.SubWawiArtId).OrderBy(row => row)));
        }

        [Fact]
        public void CatalogueDataOfAKnownArticleReachTheWawiOnceOnTwoSyncsOfAShopWithKatalogdaten() {
            // Katalogdaten makes the sync fetch catalogue data for the article.
            var shop = AddShop(change: settings => settings.Katalogdaten = true);
            // There is no WHERE clause: every article gets the manufacturer 4, and here that is
            // only the Tasse.
            DatabaseConnector.DoWith(wawi => wawi.Execute("INSERT INTO \"tHersteller\" (\"kHersteller\", \"cName\") VALUES (4, 'Acme');"
                + "UPDATE \"tArtikel\" SET \"kHersteller\" = 4"), LoginTo("eazybusiness"));
            // Queues the Tasse, so that its catalogue data are fetched during the sync.
            Run(new TaskDetectUntrackedArtikel(0, 1, false));
            // The catalogue service knows the EAN; its main picture and the first of its gallery's
            // are pages, the other two images; the other services know nothing.
            const string product = "<ICECAT-interface><Product Code=\"1\" Prod_id=\"T-1\" Name=\"Tasse\" Title=\"Acme Tasse\" HighPic=\"http://images.icecat.biz/img/1.htm\" HighPicSize=\"2048\">"
                + "<EANCode EAN=\"4006381333931\"/><ProductDescription LongDesc=\"Aus Porzellan\" ShortDesc=\"Porzellan\"/><ProductFeature Presentation_Value=\"300 ml\"><Feature><Name Value=\"Inhalt\"/></Feature></ProductFeature><ProductGallery>"
                + "<ProductPicture Pic=\"http://images.icecat.biz/img/2.htm\" Size=\"2048\"/><ProductPicture Pic=\"http://images.icecat.biz/img/3.jpg\" Size=\"2048\"/><ProductPicture Pic=\"http://images.icecat.biz/img/4.jpg\" Size=\"3072\"/></ProductGallery></Product></ICECAT-interface>";
            // The catalogue query for the Tasse's EAN gets the product XML. Each image URL gets a
            // 4-byte body, JPEG or PAGE, typed by its ending: .jpg gives image/jpeg, anything else
            // text/html. Every other request gets a 404.
            string Reply((string Url, string Body) request) => request.Url.StartsWith("https://data.icecat.biz/xml_s3/xml_server3.cgi?ean_upc=4006381333931;") ? product
                : request.Url.StartsWith("http://images.icecat.biz/img/") ? "HTTP/1.1 200 OK\r\nContent-Type: " + (request.Url.EndsWith(".jpg") ? "image/jpeg\r\nContent-Length: 4\r\n\r\nJPEG" : "text/html\r\nContent-Length: 4\r\n\r\nPAGE")
                : "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n";

            // The first sync must finish within a minute, even though two of the picture URLs
            // answer with an HTML page instead of an image.
            var started = DateTime.Now;
            Sync(shop, Reply);
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(60));
            // The second sync runs with the same replies. The asserts then check that nothing was
            // added twice.
            Sync(shop, Reply);

            DatabaseConnector.DoWith(wawi => {
                // The feature "Inhalt" becomes exactly one attribute of item 10.
                var attribut = Assert.Single(wawi.Select<Draderel.Wawi.JTL.Table.TAttribut>().Where(Draderel.Wawi.JTL.Table.TAttribut.Columns.Artikel, 10).Execute());
                Assert.Equal("Inhalt", attribut.Name);
                // The attribute's value lives in TTextattr and is found through the attribute's
                // Text id.
                Assert.Equal("300 ml", wawi.Select<Draderel.Wawi.JTL.Table.TTextattr>().Where(Draderel.Wawi.JTL.Table.TTextattr.Columns.ID, attribut.Text).ExecuteFirst().Value);
                // Only the two .jpg gallery pictures are stored, in order and numbered 01 and 02.
                // The HTML pages are left out.
                Assert.Equal(new[] { "JPEG 01", "JPEG 02" }, wawi.Select<Draderel.Wawi.JTL.Table.TArtikelBildFull>().Where(Draderel.Wawi.JTL.Table.TArtikelBildFull.Columns.Artikel, 10).Execute()
                    .Select(bild => System.Text.Encoding.ASCII.GetString(bild.Pict) + " " + bild.InetPict));
                var beschreibung = Assert.Single(wawi.Select<Draderel.Wawi.JTL.NewTable.TArtikelBeschreibung>().Where(Draderel.Wawi.JTL.NewTable.TArtikelBeschreibung.Columns.Artikel, 10).Execute());
                // The catalogue's long description is appended to the Wawi's text once, after
                // <br><br>, even across two syncs.
                Assert.Equal("Eine Tasse<br><br>Aus Porzellan", beschreibung.Beschreibung);
            }, LoginTo("eazybusiness"));
        }

        [Fact]
        public void CatalogueDataGiveAnArticleWithoutManufacturerTheOneTheyNameLinkedInTheWawi() {
            var shop = AddShop(change: settings => settings.Katalogdaten = true);
            // Items 11 and 12 have EANs but no manufacturer, so the sync looks one up for each of
            // them.
            DatabaseConnector.DoWith(wawi => wawi.Execute("INSERT INTO \"tArtikel\" (\"kArtikel\", \"cArtNr\", \"fVKNetto\", \"cAktiv\", \"kSteuerklasse\", \"cBarcode\", \"kVaterArtikel\", \"dMod\") "
                + "VALUES (11, 'A-11', 20.00, 'Y', 1, '4006381333948', 0, NOW()), (12, 'A-12', 20.00, 'Y', 1, '4006381333955', 0, NOW());"
                + "INSERT INTO \"tArtikelBeschreibung\" (\"kArtikel\", \"kSprache\", \"kPlattform\", \"kShop\", \"cName\") VALUES (11, 1, 1, 0, 'Kanne'), (12, 1, 1, 0, 'Teller');"
                + "INSERT INTO \"vLagerbestandEx\" (\"kArtikel\", \"fLagerbestand\", \"fLokalerBestand\") VALUES (11, 1, 1), (12, 1, 1)"), LoginTo("eazybusiness"));
            Run(new TaskDetectUntrackedArtikel(0, 1, false));
            // Codecheck names the maker of the Tasse; openEAN names that of the Teller, and knows the Kanne without a vendor.
            string Reply((string Url, string Body) request) => request.Url == "http://www.codecheck.info/product.search?q=4006381333931" ? "<!-- Details zum Produkt --><span class=\"htit\">Hersteller</span>Acme"
                : request.Url.StartsWith("http://openean.kaufkauf.net/?ean=4006381333948&") ? "error=0\n---\nname=Kanne\nvendor=\n---"
                : request.Url.StartsWith("http://openean.kaufkauf.net/?ean=4006381333955&") ? "error=0\n---\nname=Teller\nvendor=Porzellan AG, Selb\n---"
                : "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n";

            // One sync runs with the replies above.
            Sync(shop, Reply);

            DatabaseConnector.DoWith(wawi => {
                // Maps each manufacturer id to its name, so that each article's link can be shown
                // as a name.
                var hersteller = wawi.Select<Draderel.Wawi.JTL.Table.THersteller>().Execute().ToDictionary(h => h.Id, h => h.Name);
                // The Tasse gets Acme. The Kanne, whose vendor is empty, stays unlinked (0). The
                // Teller gets "Porzellan AG", without the ", Selb" that follows the comma in the
                // vendor text.
                Assert.Equal(new[] { "A-10=Acme", "A-11=", "A-12=Porzellan AG" }, wawi.Select<Draderel.Wawi.JTL.NewTable.TArtikel>().Execute().OrderBy(a => a.ArtNr)
                    .Select(a => a.ArtNr + "=" + (a.Hersteller == 0 ? "" : hersteller[a.Hersteller])));
                // Only two manufacturers exist, so the empty vendor did not create an empty one.
                Assert.Equal(2, hersteller.Count);
            }, LoginTo("eazybusiness"));
        }

        /// <summary>
        /// The article sync as the service runs it, keeping the count of articles it handled.
        /// </summary>
        private sealed class Counted : TaskSyncArtikel {
            /// <summary>
            /// Keeps -2 until DoWork has run. After that it holds whatever base.DoWork returned.
            /// </summary>
            public int Handled = -2;

            public Counted(SyncType syncType, UShop shop, ShopSettings shopSettings, ApplicationSettings appSettings)
                : base(syncType, shop, shopSettings, appSettings) {
            }

            protected override int DoWork() {
                // The assignment's value is also returned, so the executor sees the same result as
                // the base task would give.
                return Handled = base.DoWork();
            }
        }

        [Fact]
        public void SyncArtikelHandsAScheduledArticleToTheDummyAndKeepsItScheduledWithTheErrorWhenRefused() {
            var shop = AddShop();
            DatabaseConnector.DoWithUnicorn(unicorn => {
                // Schedules the Tasse for adding directly, without the detection task.
                UArtikel.CheckAction(unicorn, shop, Tasse, false, ActionValue.Add, false, false);
                // A Counted task, so that the test can read what DoWork returned once Run is done.
                var task = new Counted(SyncType.LazyAdd, shop, unicorn.LoadSettings(shop), unicorn.LoadSettings());

                Run(task);

                // The Dummy answers that it does not support AddArtikel: the article carries that
                // error and waits for the next run.
                Assert.Equal(1, task.Handled);
                // The row is read again after the run, on the same connection that the test holds
                // open.
                var row = UArtikel.GetFromWawiId(unicorn, shop, Tasse);
                Assert.Equal(ActionValue.Add, row.Action);
                Assert.Equal(StatusValue.Scheduled, row.Status);
                Assert.Equal("AddArtikel is not supported by Dummy", row.Message);

                // A change is scheduled under the name UArtikel keeps (Modified), which the rest pass reads.
                unicorn.Execute("UPDATE \"" + row.TableName + "\" SET \"cAction\" = 'Modified'");
                // The LazyRest pass is built with freshly loaded settings, after the action was
                // changed to Modified.
                var rest = new Counted(SyncType.LazyRest, shop, unicorn.LoadSettings(shop), unicorn.LoadSettings());
                Run(rest);
                // It handled the one Modified row.
                Assert.Equal(1, rest.Handled);
            });
        }

        [Fact]
        public void BestellungRestDeletesAnImportedOrderThatLostItsPositions() {
            var shop = AddShop();
            DatabaseConnector.DoWith(wawi => {
                // The constructor does not empty the order tables, so both are cleared here.
                wawi.Execute("DELETE FROM \"tBestellung\"");
                wawi.Execute("DELETE FROM \"tbestellpos\"");
                // Two open orders, 50 and 51.
                wawi.Execute("INSERT INTO \"tBestellung\" (\"kBestellung\", \"cBestellNr\", \"nStorno\", \"dErstellt\") VALUES (50, 'AU-50', 0, NOW()), (51, 'AU-51', 0, NOW())");
                // Only order 50 gets a position (item 10). Order 51 is left without one.
                wawi.Execute("INSERT INTO \"tbestellpos\" (\"kBestellPos\", \"tBestellung_kBestellung\", \"tArtikel_kArtikel\", \"nAnzahl\", \"fVKPreis\") VALUES (60, 50, 10, 1, 11.90)");
            }, LoginTo("eazybusiness"));
            DatabaseConnector.DoWithUnicorn(unicorn => {
                foreach (var wawiOrderId in new[] { 50, 51 }) {
                    // Both orders are recorded in UNICORN as imported from the shop, under the
                    // shop ids M-50 and M-51.
                    UBestellung.Save(unicorn, shop, new Bestellung { WawiId = wawiOrderId, ShopId = "M-" + wawiOrderId, Shop = new Shop { Id = shop.Id, Marketplace = shop.Marketplace }, Bestelldatum = DateTime.Now });
                }
                // The Dummy has no paid or cancelled orders to take; the Wawi side is cleaned up.
                Run(new TaskSyncBestellungRest(shop, unicorn.LoadSettings(shop)));

                // UNICORN now holds only the order that still has positions.
                Assert.Equal(new long[] { 50 }, unicorn.Select<UBestellung>().Execute().Select(b => b.WawiOrderId));
            });
            DatabaseConnector.DoWith(wawi => {
                // The Wawi has lost order 51 as well.
                Assert.Equal(new long[] { 50 }, wawi.Select<TBestellung>().Execute().Select(b => b.Id));
            }, LoginTo("eazybusiness"));
        }

        /// <summary>
        /// Item 10 listed under the id and, at the stock, marked by the Wawi with a quick action in its
        /// shop 1 (shop mode, which the change cache then reads); the change cache has taken the mark.
        /// </summary>
        internal static void MarkQuickChange(UShop shop, string shopArtId, int stock) {
            // Lists item 10 under the given id, so that the change cache has a listing to act on.
            AddListed(shop, 10, shopArtId);
            DatabaseConnector.DoWithUnicorn(unicorn => {
                // Turns on shop mode for the whole instance. It is saved right away, so the
                // detection run below reads it.
                var appSettings = unicorn.LoadSettings();
                appSettings.UseShopInsteadOfTrigger = true;
                unicorn.SaveSettings("test", appSettings);
            });
            DatabaseConnector.DoWith(wawi => {
                // There is no WHERE clause, so the stock of every row in vLagerbestandEx changes.
                wawi.Execute("UPDATE \"vLagerbestandEx\" SET \"fLagerbestand\" = " + stock);
                // Leaves exactly one mark: item 10 in shop 1, with action 2 and not in processing.
                wawi.Execute("DELETE FROM \"tArtikelShop\"");
                wawi.Execute("INSERT INTO \"tArtikelShop\" (\"kArtikel\", \"kShop\", \"cInet\", \"cDelInet\", \"nAktion\", \"nInBearbeitung\") VALUES (10, 1, 'Y', 'N', 2, 0)");
            }, LoginTo("eazybusiness"));
            // Takes the mark into the change cache.
            Run(new TaskDetectChangeCache(false, false));
        }

        [Fact]
        public void StockPassSendsAPriceChangeThatTheWawiMarkedForTheShop() {
            // A price change, with item 10's stock above the quick-prio limit.
            var shop = StandIn.AddShop(settings => { settings.SyncArtikel = true; settings.ShopInsteadOfTrigger = 1; });
            // Raises the Tasse's net price to 12.00, which gives the quick pass a change to send.
            DatabaseConnector.DoWith(wawi => wawi.Execute("UPDATE \"tArtikel\" SET \"fVKNetto\" = 12.00 WHERE \"kArtikel\" = 10"), LoginTo("eazybusiness"));
            // A stock of 20 lists the item as M-10 and marks it for the quick pass.
            MarkQuickChange(shop, "M-10", 20);

            DatabaseConnector.DoWithUnicorn(unicorn => {
                // QuickRest reads the mark from the change cache and sends the change to the
                // Dummy.
                Run(new TaskSyncArtikel(SyncType.QuickRest, shop, unicorn.LoadSettings(shop), unicorn.LoadSettings()));

                // The Dummy's answer to the quick update is kept on the article.
                Assert.Equal("SetArtikel is not supported by Dummy", UArtikel.GetFromWawiId(unicorn, shop, Tasse).Message);
            });
        }

        [Fact]
        public void QuickDeleteDeletesAnArticleDeletedInTheWawiOnTheMarketplace() {
            // A Hood shop, where the deletion is an API call that the proxy captures.
            var shop = AddShop(Marketplaces.Hood, settings => settings.Access.To<HoodAccess>().User = "haendler");
            // The Tasse is listed on Hood as 99.
            AddListed(shop, 10, "99");
            DatabaseConnector.DoWith(wawi => {
                // The cache is emptied first, so it holds only what the deletion below leaves in
                // it.
                wawi.Execute("DELETE FROM \"draderel_tChangeCache\"");
                wawi.Execute("DELETE FROM \"tArtikel\" WHERE \"kArtikel\" = 10");
            }, LoginTo("eazybusiness"));

            // Hood answers the deletion without an error.
            var requests = WithProxy(body => "<response></response>", () => {
                // Both tasks run inside WithProxy: the change-cache run picks up the deletion, and
                // QuickDelete sends it.
                Run(new TaskDetectChangeCache(false, false));
                DatabaseConnector.DoWithUnicorn(unicorn => Run(new TaskSyncArtikel(SyncType.QuickDelete, shop, unicorn.LoadSettings(shop), unicorn.LoadSettings())));
            });

            // Exactly one request, the deletion, with an XML body.
            var request = XDocument.Parse(Assert.Single(requests).Body);
            Assert.Equal("auctionDelete", (string)request.Root.Element("function"));
            // The deletion names the auction by the ShopArtId 99.
            Assert.Equal("99", (string)request.Root.Element("auctions").Element("auction").Element("auctionID"));
            DatabaseConnector.DoWithUnicorn(unicorn => {
                var row = UArtikel.GetFromWawiId(unicorn, shop, Tasse);
                // The row stays as a Delete, and it no longer carries a ShopArtId.
                Assert.Equal(ActionValue.Delete, row.Action);
                Assert.Null(row.ShopArtId);
            });
        }
    }
}
