/*
 * Runs the service's scheduler jobs through an executor and checks what each one leaves behind.
 * Each test sets up rows in the Wawi and Unicorn databases and runs a single job. Most jobs go
 * through SyncTaskTests.Run, which waits on a Done task queued after the job. The test then reads
 * the databases, the proxied HTTP requests or the file system. xUnit builds a new instance per
 * test, so the constructor's setup and Dispose bracket every test. Several tests also check that
 * the application settings' OrderSyncActive counter is back at zero after order jobs end.
 */
using System;
using System.IO;
using System.Linq;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Interface;
using Draderel.Scheduler.Executor;
using Draderel.Scheduler.Tasks;
using Draderel.Scheduler.Tasks.Tasks;
using Draderel.Utils;
using Draderel.Wawi.JTL;
using Xunit;
using static Draderel.Tests.StandIn;
using static Draderel.Tests.SyncTaskTests;
using TArtikel = Draderel.Wawi.JTL.NewTable.TArtikel;
using TBestellpos = Draderel.Wawi.JTL.NewTable.TBestellpos;
using TBestellung = Draderel.Wawi.JTL.NewTable.TBestellung;
using Task = Draderel.Scheduler.Executor.Task;

namespace Draderel.Tests {
    /// <summary>
    /// The service's other jobs (008) as an executor runs them, on the Wawi that SyncTaskTests
    /// sets up (item 10 "Tasse") with the order tables of WawiTests emptied.
    /// </summary>
    public class ServiceTaskTests : IDisposable {
        /// <summary>
        /// Kept so Dispose can drop the product's objects from the Wawi database again after each
        /// test.
        /// </summary>
        private readonly SyncTaskTests wawiSetUp;

        public ServiceTaskTests() {
            // Constructed only for what its constructor does to the databases. It goes first so
            // that SyncTaskTests' setup, which empties the article tables and adds item 10 again,
            // is applied on top of it.
            new WawiTests();
            wawiSetUp = new SyncTaskTests();
        }

        public void Dispose() {
            wawiSetUp.Dispose();
        }

        /// <summary>
        /// A shop with the default settings; the callback changes nothing.
        /// </summary>
        private static UShop AddShop() => StandIn.AddShop(settings => { });

        /// <summary>
        /// Reads the shop's settings in a connection of its own, so a job can be built from them
        /// outside any open connection.
        /// </summary>
        private static ShopSettings Settings(UShop shop) => DatabaseConnector.DoWith(unicorn => unicorn.LoadSettings(shop), new UnicornLogin());

        [Fact]
        public void PortalCollectorKeepsTheEanDataOfAnActiveWawiArticle() {
            var shop = AddShop();

            // The collector gets the shop and its settings, read just before the run.
            Run(new TaskPortalCollector(shop, Settings(shop)));

            // Item 10 is the only Wawi article after setup, so exactly one EAN row is expected.
            // Sync stays false on it.
            DatabaseConnector.DoWithUnicorn(unicorn => {
                var ean = Assert.Single(unicorn.Select<UEAN>().Execute());
                Assert.Equal("4006381333931", ean.EAN);
                Assert.Equal("Tasse", ean.Produktbezeichnung);
                Assert.False(ean.Sync);
            });
        }

        /// <summary>
        /// An article job on one slice of the shop: counts the Wawi articles it reads.
        /// </summary>
        private sealed class Slice : TaskArtikel {
            /// <summary>
            /// -2 is no count a run returns. A value of 1 afterwards shows DoWork ran and read the
            /// one article.
            /// </summary>
            public int Handled = -2;

            public Slice(UShop shop, ShopSettings shopSettings, ModuloSplit split)
                : base(shop, shopSettings, new ApplicationSettings(), split) {
            }

            protected override int DoWork() {
                // Reads every Wawi article without regard to the slice, so with item 10 alone each
                // slice reports 1.
                return Handled = wawi.Select<TArtikel>().Execute().Count;
            }
        }

        [Fact]
        public void ArtikelJobsOfOneSliceAreQueuedOnceAndTrackedBySlice() {
            var shop = AddShop();
            // One worker thread, so the queued tasks run one after another in the order they were
            // added.
            var executor = new TaskExecutor("test", 1, true);
            var first = new Slice(shop, Settings(shop), new ModuloSplit(2, 0));
            var second = new Slice(shop, Settings(shop), new ModuloSplit(2, 1));
            DatabaseConnector.DoWithUnicorn(unicorn => {
                Assert.True(executor.AddTask(unicorn, first));
                // A second job for slice 0 of 2 is refused while the first is still queued. Slice
                // 1 of the same split is accepted, so the check is keyed by slice.
                Assert.False(executor.AddTask(unicorn, new Slice(shop, Settings(shop), new ModuloSplit(2, 0))));
                Assert.True(executor.AddTask(unicorn, second));
                // Each accepted job left one UTask row. Its Split column holds the slice's
                // remainder, 0 and 1, read as long and sorted because row order is not fixed.
                Assert.Equal(new long[] { 0, 1 }, unicorn.Select<UTask>().Execute().Select(t => (long)t[(int)UTask.Columns.Split]).OrderBy(s => s));
            });

            // Done is queued after both slices, so on the single thread its signal means both have
            // finished.
            var done = new Done();
            executor.AddTask(done);
            executor.StartUp();
            Assert.True(done.Ran.Wait(TimeSpan.FromMinutes(1)));
            executor.Shutdown();

            Assert.Equal(1, first.Handled);
            Assert.Equal(1, second.Handled);
            // Finished jobs remove their UTask rows, so the table is empty again.
            DatabaseConnector.DoWithUnicorn(unicorn => Assert.Empty(unicorn.Select<UTask>().Execute()));
        }

        [Fact]
        public void SendReportUploadsTheReportOfARepeatedlyFailingArticleAndStaysDueWhenTheMailFails() {
            var shop = StandIn.AddShop(settings => settings.SyncArtikel = true);
            DatabaseConnector.DoWithUnicorn(unicorn => {
                // Mail warnings are switched on with an address, so the job tries to mail the
                // report after uploading it.
                var settings = unicorn.LoadSettings();
                settings.MailWarningActive = true;
                settings.MailWarningMail = "team@example.org";
                unicorn.SaveSettings("test", settings);
                // Gives item 10 a Unicorn row for the shop with action Add.
                UArtikel.CheckAction(unicorn, shop, new Artikel { WawiId = 10 }, false, ActionValue.Add, false, false);
                // The update has no WHERE clause; the row just added is the only one. It gets the
                // UploadReport flag, ten errors, an error code list and a message: an article
                // whose report is due.
                unicorn.Execute("UPDATE \"tArtikel\" SET \"cFlags\" = 'UploadReport', \"kErrorCount\" = 10, \"cErrorCodes\" = '[0]', \"cMessage\" = 'Bild zu klein'");
            });

            // Every request is answered with the same file address, whatever it asks. Only the
            // URLs are kept, in the order sent.
            var requests = WithProxy(_ => "http://storage.telmevik-software.example/files/txt/bericht.txt", () => Run(new TaskSendReport())).ConvertAll(request => request.Url);

            // The text and the HTML report go to the storage server; the mail server of the
            // report cannot be reached, so the report stays due for the next run.
            Assert.Equal(2, requests.Count);
            Assert.Contains("fileFolder=txt", requests[0]);
            Assert.Contains("fileFolder=html", requests[1]);
            DatabaseConnector.DoWithUnicorn(unicorn => {
                // The flag has moved from UploadReport to ReportUploaded, so the upload is not
                // repeated. MailLastSent keeps its default, so no mail counts as sent.
                Assert.Equal(UArtikel.Flag.ReportUploaded, Assert.Single(UArtikel.GetFromWawiId(unicorn, shop, new Artikel { WawiId = 10 }).Flags));
                Assert.Equal(default(DateTime), unicorn.LoadSettings().MailLastSent);
            });
        }

        [Fact]
        public void BackupAsksForABackupIntoTheBackupFolderWhenSwitchedOn() {
            string folder = Path.Combine(UnicornEnvironment.EnvironmentPath, "Backup");
            // Deleted first, so its existence afterwards can only come from the runs below.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            // AutoBackupAktiv is off by default, so this run must leave the folder absent.
            Run(new TaskBackup());
            Assert.False(Directory.Exists(folder));

            DatabaseConnector.DoWithUnicorn(unicorn => {
                var settings = unicorn.LoadSettings();
                settings.AutoBackupAktiv = true;
                unicorn.SaveSettings("test", settings);
            });
            Run(new TaskBackup());

            // SQL Server writes the file there; the stand-in has no BACKUP statement, and the job
            // logs its refusal and ends.
            Assert.True(Directory.Exists(folder));
            // Removed again so a later run of this test starts without it.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void BestellungSentKeepsAShippedOrderDueWhenTheMarketplaceRefusesIt() {
            var shop = AddShop();
            DatabaseConnector.DoWith(wawi => {
                // The chain a shipment is found through: delivery address 3, then order 50 for it
                // and position 60 of item 10. Then delivery note 1 for order 50 with that
                // position, and shipment 1 of the note with a tracking code.
                wawi.Execute("INSERT INTO \"tlieferadresse\" (\"kLieferAdresse\", \"cVorname\", \"cName\", \"cPLZ\", \"cOrt\", \"cISO\") VALUES (3, 'Erika', 'Muster', '10115', 'Berlin', 'DE')");
                wawi.Execute("INSERT INTO \"tBestellung\" (\"kBestellung\", \"cBestellNr\", \"kLieferAdresse\", \"nStorno\", \"dErstellt\") VALUES (50, 'AU-50', 3, 0, NOW())");
                wawi.Execute("INSERT INTO \"tbestellpos\" (\"kBestellPos\", \"tBestellung_kBestellung\", \"tArtikel_kArtikel\", \"nAnzahl\", \"fVKPreis\") VALUES (60, 50, 10, 1, 11.90)");
                wawi.Execute("INSERT INTO \"tLieferschein\" (\"kLieferschein\", \"kBestellung\") VALUES (1, 50)");
                wawi.Execute("INSERT INTO \"tLieferscheinPos\" (\"kLieferscheinPos\", \"kLieferschein\", \"kBestellPos\", \"fAnzahl\") VALUES (1, 1, 60, 1)");
                wawi.Execute("INSERT INTO \"tVersand\" (\"kVersand\", \"kLieferschein\", \"cIdentCode\", \"dErstellt\") VALUES (1, 1, 'TRACK-1', NOW())");
            }, LoginTo("eazybusiness"));
            DatabaseConnector.DoWithUnicorn(unicorn => DatabaseConnector.DoWith(wawi => {
                // Records Wawi order 50 as the shop's imported order M-50, linking the Wawi order
                // to this shop.
                UBestellung.Save(unicorn, shop, new Bestellung { WawiId = 50, ShopId = "M-50", Shop = shop.Convert(), Bestelldatum = DateTime.Now });
                // Before the run exactly one shipment is due, so the same count afterwards shows
                // the job left it due.
                Assert.Single(JtlConnector.Create(wawi, shop).GetVersand(wawi, unicorn, true));

                Run(new TaskSyncBestellungSent(shop, unicorn.LoadSettings(shop)));

                // The Dummy answers that it does not support SetVersendet: nothing is recorded, and
                // the shipment is due again on the next run.
                Assert.False(Assert.Single(unicorn.Select<UBestellung>().Execute()).Send);
                Assert.Empty(unicorn.Select<UVersand>().Execute());
                Assert.Single(JtlConnector.Create(wawi, shop).GetVersand(wawi, unicorn, true));
                // The order counter in the application settings is back at zero after the job
                // ends, also when the marketplace refused.
                Assert.Equal(0, unicorn.LoadSettings().OrderSyncActive);
            }, LoginTo("eazybusiness")));
        }

        [Fact]
        public void OrderTasksEndingAtOnceOnAMultiThreadedExecutorLeaveNoOrderTaskCounted() {
            var shop = AddShop();
            // Eight worker threads, so several tasks can run and end at the same moment.
            var executor = new TaskExecutor("test", 8, false);
            executor.StartUp();

            // Eight order jobs for the same single slice are handed to the running executor at
            // once.
            executor.AddTasks(Enumerable.Range(0, 8).Select(_ => new TaskSyncBestellungRest(shop, Settings(shop), new ModuloSplit(1, 0))));
            // A fixed pause rather than a signal: the jobs get one second to run before Shutdown.
            System.Threading.Thread.Sleep(1000);
            executor.Shutdown();

            // Every job that counted itself in OrderSyncActive must have counted itself out again.
            // A lost update between overlapping ends would leave a value above zero.
            Assert.Equal(0, DatabaseConnector.DoWith(SettingsConnector.LoadSettings, new UnicornLogin()).OrderSyncActive);
        }

        /// <summary>
        /// The columns of the billing data that the Draderel connector reads its orders from.
        /// </summary>
        private static readonly string[] Rechnungsdaten = {
            "kKdNr", "cLicenceKey", "cMarketplace", "cRabattcode", "kRabattprozent", "dMarketplaceStart", "dFullStart", "cGeschlecht", "cTitel", "cVorname", "cNachname", "cFirma",
            "cStrasse", "cHausnummer", "cAdresszusatz", "cPLZ", "cOrt", "cLand", "cEMail", "cUStId", "cBank", "cKontoinhaber", "cIBAN", "cBIC"
        };

        [Fact]
        public void BestellungGetBringsAnOrderOfTheDraderelConnectorIntoTheWawi() {
            // Creates the connector's database with empty licence and payment tables and one
            // billing row for customer 1234 on a single marketplace. Every billing column defaults
            // to an empty string, so the columns the insert does not name, the start dates among
            // them, read back as ''.
            NewDatabase("dbservicetask", "CREATE TABLE \"tZahlart\" (\"kKdNr\" VARCHAR(20), \"cZahlart\" VARCHAR(50))", "CREATE TABLE \"tLicence\" (\"kKdNr\" VARCHAR(20))",
                "CREATE TABLE \"rechnungsdaten\" (" + string.Join(", ", Rechnungsdaten.Select(c => "\"" + c + "\" VARCHAR(64) NOT NULL DEFAULT ''")) + ")",
                "INSERT INTO \"rechnungsdaten\" (\"kKdNr\", \"cMarketplace\", \"cVorname\", \"cNachname\", \"cStrasse\", \"cHausnummer\", \"cPLZ\", \"cOrt\", \"cLand\", \"cEMail\", \"cIBAN\") "
                + "VALUES ('1234', 'Hood', 'Erika', 'Muster', 'Hauptstr.', '1', '10115', 'Berlin', 'DE', 'erika@example.org', 'DE02120300000000202051')");
            // Points the shop's access at that database with the sa login used for the other
            // databases.
            var shop = StandIn.AddShop(settings => {
                var access = settings.Access.To<DraderelAccess>();
                access.Server = "127.0.0.1";
                access.Database = "dbservicetask";
                access.Username = "sa";
                access.Password = SaPassword;
            });
            // The marketplace is set on the row after it was added and written back with Update,
            // so later loads of the shop see it.
            shop.Marketplace = Marketplaces.Draderel;
            DatabaseConnector.DoWithUnicorn(unicorn => unicorn.Update(shop).Execute());

            Run(new TaskSyncBestellungGet(shop, Settings(shop)));

            // A licence started before this quarter (no start date given) is billed for the whole
            // quarter: three months of the single marketplace licence.
            DatabaseConnector.DoWith(wawi => {
                var order = Assert.Single(wawi.Select<TBestellung>().Execute());
                // Only the position with quantity 3 is checked; the order may carry other
                // positions.
                var position = Assert.Single(wawi.Select<TBestellpos>().Where(TBestellpos.Columns.Bestellung_kBestellung, order.Id).Execute().Where(p => p.Anzahl == 3));
                Assert.Equal("unicorn 2 Lizenz: Single Marketplace", position.String);
            }, LoginTo("eazybusiness"));
            // Unicorn keeps the order under a marketplace id that ends in the customer number of
            // the billing row.
            DatabaseConnector.DoWithUnicorn(unicorn => Assert.EndsWith("_1234", Assert.Single(unicorn.Select<UBestellung>().Execute()).MarketplaceOrderId));
        }
    }
}
