/*
 * Runs the change-cache, ghost and status detection tasks through small subclasses that expose
 * their protected DoWork. They run against a Wawi carrying the product's trigger and view scripts,
 * and against Unicorn. The constructor sets up and Dispose tears down around every test, which
 * xUnit does for IDisposable test classes. Tests add shops with AddShop, change either database,
 * and then assert on the task's return value, the Unicorn article row, the change cache or the
 * marketplace requests.
 */
using System;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings.Access;
using Draderel.Interface;
using Draderel.Scheduler.Tasks;
using Draderel.Scheduler.Tasks.Tasks;
using Draderel.Wawi.JTL.Table;
using Xunit;
using static Draderel.Tests.StandIn;
using Resources = Draderel.Properties.Resources;

namespace Draderel.Tests {
    /// <summary>
    /// The detection tasks of 008 as the executor runs them (DoWork), on the stand-in Wawi
    /// eazybusiness with the product's triggers and views, for shops on the Dummy connector or, where
    /// a task asks the marketplace, on Rakuten answered by the local proxy.
    /// </summary>
    public class DetectionTaskTests : IDisposable {
        /// <summary>
        /// Only Wawi id 10 is set; Row looks up the Unicorn rows by it.
        /// </summary>
        private static readonly Artikel Tasse = new Artikel { WawiId = 10 };

        /// <summary>
        /// UNICORN afresh; in the Wawi the product's objects anew and then item 10 "Tasse", whose
        /// insert the trigger notes in the change cache.
        /// </summary>
        public DetectionTaskTests() {
            SetUpInstance();
            DatabaseConnector.DoWith(wawi => {
                // Runs the teardown first, so leftovers of an earlier run are gone. The trigger
                // and view scripts are applied after the plain tables are emptied and before the
                // article is added.
                Dispose(wawi);
                foreach (var table in new[] { "tArtikel", "tArtikelBeschreibung", "tSpracheUsed", "tFirma", "tSteuerzoneLand", "tSteuersatz", "vLagerbestandEx", "tversion" }) {
                    wawi.Execute("DELETE FROM \"" + table + "\"");
                }
                wawi.Execute(Resources.draderelTrigger);
                wawi.Execute(Resources.draderelView);
                WawiTests.AddTasse(wawi);
            }, LoginTo("eazybusiness"));
        }

        /// <summary>
        /// xUnit calls this after each test; it reuses the static teardown on a connection of its
        /// own.
        /// </summary>
        public void Dispose() => DatabaseConnector.DoWith(Dispose, LoginTo("eazybusiness"));

        private static void Dispose(DatabaseConnector wawi) {
            // Removes the product's objects with the packaged script and drops the three tables
            // the product keeps in the Wawi.
            wawi.Execute(Resources.wawiClear);
            wawi.Execute("DROP TABLE IF EXISTS \"draderel_tChangeCache\", \"draderel_tExistingArtikel\", \"draderel_tWawiVersionHistory\"");
        }

        /// <summary>
        /// Exposes the protected DoWork, whose return value the tests assert.
        /// </summary>
        private sealed class ChangeCache : TaskDetectChangeCache {
            public ChangeCache() : base(false, false) { }
            public int Run() => DoWork();
        }

        private static UArtikel Row(UShop shop) => DatabaseConnector.DoWith(unicorn => UArtikel.GetFromWawiId(unicorn, shop, Tasse), new UnicornLogin());

        private static int ChangeCacheRows() => DatabaseConnector.DoWith(wawi => wawi.Select<TChangeCache>().Execute().Count, LoginTo("eazybusiness"));

        [Fact]
        public void ChangeCacheSchedulesANewArticleForUploadAndEmptiesTheCache() {
            var shop = AddShop(settings => settings.SyncArtikel = true);
            Assert.Equal(1, ChangeCacheRows());

            // The single cache entry produces one scheduled upload, and the cache is empty once it
            // has been processed.
            Assert.Equal(1, new ChangeCache().Run());

            Assert.Equal(ActionValue.Add, Row(shop).Action);
            Assert.Equal(StatusValue.Scheduled, Row(shop).Status);
            Assert.Equal(0, ChangeCacheRows());
        }

        [Fact]
        public void ChangeCacheSchedulesAnUploadedArticleThatTheWawiUpdatedAsModified() {
            var shop = AddShop(settings => settings.SyncArtikel = true);
            // Marks article 10 as already uploaded to this shop, with no pending action.
            DatabaseConnector.DoWithUnicorn(unicorn => unicorn.Execute("INSERT INTO \"tArtikel\" (\"bPlayground\", \"kWawiArtId\", \"kSubWawiArtId\", \"kShopId\", \"cType\", \"cAction\", \"cStatus\", \"cShopArtId\") "
                + "VALUES (0, 10, -1, " + shop.Id + ", 'Artikel', 'None', 'Uploaded', 'M-10')"));
            DatabaseConnector.DoWith(wawi => {
                // The cache is cleared, so only the price update's entry is processed and not the
                // setup insert.
                wawi.Execute("DELETE FROM \"draderel_tChangeCache\"");
                wawi.Execute("UPDATE \"tArtikel\" SET \"fVKNetto\" = 12.00 WHERE \"kArtikel\" = 10");
            }, LoginTo("eazybusiness"));

            new ChangeCache().Run();

            Assert.Equal(ActionValue.Modified, Row(shop).Action);
            Assert.Equal(StatusValue.Scheduled, Row(shop).Status);
        }
        private sealed class Ghosts : TaskDetectGhosts {
            public int Run() => DoWork();
        }

        [Fact]
        public void GhostsDeletesTheListingsThatAShopOlderThanAWeekDoesNotTrack() {
            // Two marketplace shops with ghost detection on: one created eight days ago, one
            // today.
            var shops = new[] { DateTime.Now.AddDays(-8), DateTime.Now }.Select(created => AddShop(settings => {
                (settings.SyncArtikel, settings.DetectGhosts, settings.Created) = (true, true, created);
                settings.Access.To<RakutenAccess>().ApiKey = "key";
            }, Marketplaces.Rakuten)).ToList();
            // Item 10 is listed as R-5150, as the sync records it; R-9 is a listing no row tracks.
            SyncTaskTests.AddListed(shops[0], 10, "R-5150");

            // Delete calls, recognised by a body starting with product_id=, get a plain success.
            // Every other request gets a product list with the tracked listing and one untracked
            // listing.
            var requests = WithProxy(body => body.StartsWith("product_id=") ? "{\"result\":{\"success\":\"1\"}}"
                : "{\"result\":{\"success\":\"1\",\"products\":{\"product\":[{\"product_id\":\"R-5150\"},{\"product_id\":\"R-9\"}]}}}", () => Assert.Equal(2, new Ghosts().Run()));

            // Exactly one product list and one delete: the new shop is not asked at all, and only
            // the untracked listing is removed.
            Assert.Equal(new[] { "https://webservice.rakuten.de/merchants/products/getProducts?format=json", "https://webservice.rakuten.de/merchants/products/deleteProduct?format=json" },
                requests.Select(request => request.Url));
            Assert.StartsWith("product_id=R-9&", requests[1].Body);
        }

        private sealed class Status : TaskDetectStatus {
            public int Run() => DoWork();
        }

        [Fact]
        public void StatusOpensTheConnectorOfEveryActiveShop() {
            // An active shop whose Wawi cannot be reached: its connector does not come up, nor the run.
            var shop = AddShop(settings => settings.JtlAccess.Database = "nowawi");
            // The connection failure is not caught, so the whole run throws.
            Assert.Throws<ConnectException>(() => new Status().Run());

            DatabaseConnector.DoWithUnicorn(unicorn => {
                var settings = unicorn.LoadSettings(shop);
                settings.ShopAktiv = false;
                unicorn.SaveSettings("test", shop, settings);
            });
            // Once the shop is inactive it is skipped, and the run reports 0.
            Assert.Equal(0, new Status().Run());
        }
    }
}
