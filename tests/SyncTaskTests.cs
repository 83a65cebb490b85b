using System;
using System.Linq;
using System.Threading;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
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
        private static Artikel Tasse => new Artikel { WawiId = 10 };

        /// <summary>
        /// UNICORN afresh and LICENCE without a licence, as SchedulerTests sets them up; the
        /// product's tables and views in the Wawi database anew, as CoreService loads them; and
        /// in the Wawi item 10 "Tasse" (as WawiTests seeds it) of a Wawi version that fits.
        /// </summary>
        public SyncTaskTests() {
            SetUpInstance();
            DatabaseConnector.DoWith(wawi => {
                DropProductObjects(wawi);
                wawi.Execute(Resources.draderelTrigger);
                wawi.Execute(Resources.draderelView);
                foreach (var table in new[] { "tArtikel", "tArtikelBeschreibung", "tSpracheUsed", "tFirma", "tSteuerzoneLand", "tSteuersatz", "vLagerbestandEx", "tBild", "tArtikelbildPlattform", "tversion" }) {
                    wawi.Execute("DELETE FROM \"" + table + "\"");
                }
                WawiTests.AddTasse(wawi);
            }, LoginTo("eazybusiness"));
        }

        /// <summary>
        /// Leaves the Wawi database without the product's objects, as stubs/mariadb.sh creates it.
        /// </summary>
        public void Dispose() {
            DatabaseConnector.DoWith(DropProductObjects, LoginTo("eazybusiness"));
        }

        private static void DropProductObjects(DatabaseConnector wawi) {
            wawi.Execute(Resources.wawiClear);
            wawi.Execute("DROP TABLE IF EXISTS \"draderel_tChangeCache\", \"draderel_tExistingArtikel\", \"draderel_tWawiVersionHistory\"");
        }

        /// <summary>
        /// An active shop that searches new articles and syncs them.
        /// </summary>
        private static UShop AddShop() => StandIn.AddShop(settings => settings.SyncArtikel = settings.SearchNewArtikel = true);

        internal sealed class Done : Task {
            public readonly ManualResetEventSlim Ran = new ManualResetEventSlim();

            protected override int DoWork() {
                Ran.Set();
                return 0;
            }
        }

        /// <summary>
        /// Runs the task on a serial executor and waits until it is done.
        /// </summary>
        internal static void Run(Task task) {
            var executor = new TaskExecutor("test", 1, true);
            executor.StartUp();
            var done = new Done();
            Assert.True(executor.AddTask(task) && executor.AddTask(done));
            Assert.True(done.Ran.Wait(TimeSpan.FromMinutes(1)));
            executor.Shutdown();
        }

        [Fact]
        public void DetectUntrackedArtikelQueuesAWawiArticleThatUnicornLacks() {
            var shop = AddShop();

            Run(new TaskDetectUntrackedArtikel(0, 1, false));

            DatabaseConnector.DoWithUnicorn(unicorn => {
                var row = UArtikel.GetFromWawiId(unicorn, shop, Tasse);
                Assert.Equal(ActionValue.Add, row.Action);
                Assert.Equal(StatusValue.Scheduled, row.Status);
            });
        }

        /// <summary>
        /// The article sync as the service runs it, keeping the count of articles it handled.
        /// </summary>
        private sealed class Counted : TaskSyncArtikel {
            public int Handled = -2;

            public Counted(SyncType syncType, UShop shop, ShopSettings shopSettings, ApplicationSettings appSettings)
                : base(syncType, shop, shopSettings, appSettings) {
            }

            protected override int DoWork() {
                return Handled = base.DoWork();
            }
        }

        [Fact]
        public void SyncArtikelHandsAScheduledArticleToTheDummyAndKeepsItScheduledWhenRefused() {
            var shop = AddShop();
            DatabaseConnector.DoWithUnicorn(unicorn => {
                UArtikel.CheckAction(unicorn, shop, Tasse, false, ActionValue.Add, false, false);
                var task = new Counted(SyncType.LazyAdd, shop, unicorn.LoadSettings(shop), unicorn.LoadSettings());

                Run(task);

                // The Dummy answers that it does not support AddArtikel; a refused add is noted
                // only when the upload limit is reached, so the article waits for the next run.
                Assert.Equal(1, task.Handled);
                var row = UArtikel.GetFromWawiId(unicorn, shop, Tasse);
                Assert.Equal(ActionValue.Add, row.Action);
                Assert.Equal(StatusValue.Scheduled, row.Status);

                // A change is scheduled under the name UArtikel keeps (Modified), which the rest pass reads.
                unicorn.Execute("UPDATE \"" + row.TableName + "\" SET \"cAction\" = 'Modified'");
                var rest = new Counted(SyncType.LazyRest, shop, unicorn.LoadSettings(shop), unicorn.LoadSettings());
                Run(rest);
                Assert.Equal(1, rest.Handled);
            });
        }

        [Fact]
        public void BestellungRestDeletesAnImportedOrderThatLostItsPositions() {
            var shop = AddShop();
            DatabaseConnector.DoWith(wawi => {
                wawi.Execute("DELETE FROM \"tBestellung\"");
                wawi.Execute("DELETE FROM \"tbestellpos\"");
                wawi.Execute("INSERT INTO \"tBestellung\" (\"kBestellung\", \"cBestellNr\", \"nStorno\", \"dErstellt\") VALUES (50, 'AU-50', 0, NOW()), (51, 'AU-51', 0, NOW())");
                wawi.Execute("INSERT INTO \"tbestellpos\" (\"kBestellPos\", \"tBestellung_kBestellung\", \"tArtikel_kArtikel\", \"nAnzahl\", \"fVKPreis\") VALUES (60, 50, 10, 1, 11.90)");
            }, LoginTo("eazybusiness"));
            DatabaseConnector.DoWithUnicorn(unicorn => {
                foreach (var wawiOrderId in new[] { 50, 51 }) {
                    UBestellung.Save(unicorn, shop, new Bestellung { WawiId = wawiOrderId, ShopId = "M-" + wawiOrderId, Shop = new Shop { Id = shop.Id, Marketplace = shop.Marketplace }, Bestelldatum = DateTime.Now });
                }
                // The Dummy has no paid or cancelled orders to take; the Wawi side is cleaned up.
                Run(new TaskSyncBestellungRest(shop, unicorn.LoadSettings(shop)));

                Assert.Equal(new long[] { 50 }, unicorn.Select<UBestellung>().Execute().Select(b => b.WawiOrderId));
            });
            DatabaseConnector.DoWith(wawi => {
                Assert.Equal(new long[] { 50 }, wawi.Select<TBestellung>().Execute().Select(b => b.Id));
            }, LoginTo("eazybusiness"));
        }

        /// <summary>
        /// Item 10 as listed on the shop's marketplace under the id.
        /// </summary>
        private static void AddListed(UShop shop, string shopArtId) {
            DatabaseConnector.DoWithUnicorn(unicorn => unicorn.Execute("INSERT INTO \"tArtikel\" (\"bPlayground\", \"kWawiArtId\", \"kSubWawiArtId\", \"kShopId\", \"cType\", \"cAction\", \"cStatus\", \"cShopArtId\") "
                + "VALUES (0, 10, -1, " + shop.Id + ", 'Artikel', 'None', 'Uploaded', '" + shopArtId + "')"));
        }

        [Fact]
        public void StockPassSendsAPriceChangeThatTheWawiMarkedForTheShop() {
            // The change cache reads the Wawi's shop 1 (shop mode), where the Wawi marks a price change
            // with a quick action; item 10's stock is above the quick-prio limit.
            var shop = StandIn.AddShop(settings => { settings.SyncArtikel = true; settings.ShopInsteadOfTrigger = 1; });
            AddListed(shop, "M-10");
            DatabaseConnector.DoWithUnicorn(unicorn => {
                var appSettings = unicorn.LoadSettings();
                appSettings.UseShopInsteadOfTrigger = true;
                unicorn.SaveSettings("test", appSettings);
            });
            DatabaseConnector.DoWith(wawi => {
                wawi.Execute("UPDATE \"vLagerbestandEx\" SET \"fLagerbestand\" = 20");
                wawi.Execute("UPDATE \"tArtikel\" SET \"fVKNetto\" = 12.00 WHERE \"kArtikel\" = 10");
                wawi.Execute("DELETE FROM \"tArtikelShop\"");
                wawi.Execute("INSERT INTO \"tArtikelShop\" (\"kArtikel\", \"kShop\", \"cInet\", \"cDelInet\", \"nAktion\", \"nInBearbeitung\") VALUES (10, 1, 'Y', 'N', 2, 0)");
            }, LoginTo("eazybusiness"));

            Run(new TaskDetectChangeCache(false, false));
            DatabaseConnector.DoWithUnicorn(unicorn => {
                Run(new TaskSyncArtikel(SyncType.QuickRest, shop, unicorn.LoadSettings(shop), unicorn.LoadSettings()));

                // The Dummy's answer to the quick update is kept on the article.
                Assert.Equal("SetArtikel is not supported by Dummy", UArtikel.GetFromWawiId(unicorn, shop, Tasse).Message);
            });
        }

        [Fact]
        public void QuickDeleteDeletesAnArticleDeletedInTheWawiOnTheMarketplace() {
            var shop = StandIn.AddShop(settings => { settings.SyncArtikel = true; settings.Access.To<Common.Settings.Access.HoodAccess>().User = "haendler"; });
            DatabaseConnector.DoWithUnicorn(unicorn => unicorn.Execute("UPDATE \"tShop\" SET \"cMarketplace\" = 'Hood'"));
            shop.Marketplace = Marketplaces.Hood;
            AddListed(shop, "99");
            DatabaseConnector.DoWith(wawi => {
                wawi.Execute("DELETE FROM \"draderel_tChangeCache\"");
                wawi.Execute("DELETE FROM \"tArtikel\" WHERE \"kArtikel\" = 10");
            }, LoginTo("eazybusiness"));

            // Hood answers the deletion without an error.
            var requests = WithProxy(body => "<response></response>", () => {
                Run(new TaskDetectChangeCache(false, false));
                DatabaseConnector.DoWithUnicorn(unicorn => Run(new TaskSyncArtikel(SyncType.QuickDelete, shop, unicorn.LoadSettings(shop), unicorn.LoadSettings())));
            });

            var request = new System.Xml.XmlDocument();
            request.LoadXml(Assert.Single(requests).Body);
            Assert.Equal("auctionDelete", request.SelectSingleNode("/api/function").InnerText);
            Assert.Equal("99", request.SelectSingleNode("/api/auctions/auction/auctionID").InnerText);
            DatabaseConnector.DoWithUnicorn(unicorn => {
                var row = UArtikel.GetFromWawiId(unicorn, shop, Tasse);
                Assert.Equal(ActionValue.Delete, row.Action);
                Assert.Null(row.ShopArtId);
            });
        }
    }
}
