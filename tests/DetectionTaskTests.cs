using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Scheduler.Tasks;
using Draderel.Scheduler.Tasks.Tasks;
using Draderel.Utils;
using Draderel.Wawi.JTL.Table;
using Xunit;
using static Draderel.Tests.StandIn;
using Resources = Draderel.Properties.Resources;

namespace Draderel.Tests {
    /// <summary>
    /// The detection tasks of 008 as the executor runs them (DoWork), on the stand-in Wawi
    /// eazybusiness with the product's triggers and views, for shops on the Dummy connector or, where
    /// a task asks the marketplace, on Rakuten up to the request that leaves.
    /// </summary>
    public class DetectionTaskTests : IDisposable {
        private static readonly Artikel Tasse = new Artikel { WawiId = 10 };

        /// <summary>
        /// UNICORN afresh; in the Wawi the product's objects anew and then item 10 "Tasse", whose
        /// insert the trigger notes in the change cache.
        /// </summary>
        public DetectionTaskTests() {
            SetUpInstance();
            DatabaseConnector.DoWith(wawi => {
                Dispose(wawi);
                foreach (var table in new[] { "tArtikel", "tArtikelBeschreibung", "tSpracheUsed", "tFirma", "tSteuerzoneLand", "tSteuersatz", "vLagerbestandEx", "tversion" }) {
                    wawi.Execute("DELETE FROM \"" + table + "\"");
                }
                wawi.Execute(Resources.draderelTrigger);
                wawi.Execute(Resources.draderelView);
                WawiTests.AddTasse(wawi);
            }, LoginTo("eazybusiness"));
        }

        public void Dispose() => DatabaseConnector.DoWith(Dispose, LoginTo("eazybusiness"));

        private static void Dispose(DatabaseConnector wawi) {
            wawi.Execute(Resources.wawiClear);
            wawi.Execute("DROP TABLE IF EXISTS \"draderel_tChangeCache\", \"draderel_tExistingArtikel\", \"draderel_tWawiVersionHistory\"");
        }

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

            Assert.Equal(1, new ChangeCache().Run());

            Assert.Equal(ActionValue.Add, Row(shop).Action);
            Assert.Equal(StatusValue.Scheduled, Row(shop).Status);
            Assert.Equal(0, ChangeCacheRows());
        }

        [Fact]
        public void ChangeCacheSchedulesAnUploadedArticleThatTheWawiUpdatedAsModified() {
            var shop = AddShop(settings => settings.SyncArtikel = true);
            DatabaseConnector.DoWithUnicorn(unicorn => unicorn.Execute("INSERT INTO \"tArtikel\" (\"bPlayground\", \"kWawiArtId\", \"kSubWawiArtId\", \"kShopId\", \"cType\", \"cAction\", \"cStatus\", \"cShopArtId\") "
                + "VALUES (0, 10, -1, " + shop.Id + ", 'Artikel', 'None', 'Uploaded', 'M-10')"));
            DatabaseConnector.DoWith(wawi => {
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
        public void GhostsAsksTheMarketplaceOfAShopOlderThanAWeekForItsListings() {
            foreach (var created in new[] { DateTime.Now.AddDays(-8), DateTime.Now }) {
                AddShop(settings => { settings.SyncArtikel = settings.DetectGhosts = true; settings.Created = created; });
            }
            DatabaseConnector.DoWithUnicorn(unicorn => unicorn.Execute("UPDATE \"tShop\" SET \"cMarketplace\" = 'Rakuten'"));
            // A local proxy notes the first line of each request that leaves and closes it.
            var requests = new List<string>();
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            var server = new Thread(() => {
                try {
                    while (true) using (var client = proxy.AcceptTcpClient()) requests.Add(new StreamReader(client.GetStream()).ReadLine());
                } catch (Exception) {
                }
            });
            server.Start();
            var defaultProxy = ProxyUtils.DefaultProxy;
            try {
                ProxyUtils.DefaultProxy = new WebProxy("127.0.0.1", ((IPEndPoint)proxy.LocalEndpoint).Port);
                // No answer, no listings: nothing is compared and nothing deleted.
                Assert.Equal(0, new Ghosts().Run());
            } finally {
                ProxyUtils.DefaultProxy = defaultProxy;
                proxy.Stop();
                server.Join();
            }
            Assert.Equal(new[] { "CONNECT webservice.rakuten.de:443 HTTP/1.1" }, requests);
        }

        private sealed class Status : TaskDetectStatus {
            public int Run() => DoWork();
        }

        [Fact]
        public void StatusOpensTheConnectorOfEveryActiveShop() {
            // An active shop whose Wawi cannot be reached: its connector does not come up, nor the run.
            var shop = AddShop(settings => settings.JtlAccess.Database = "nowawi");
            Assert.Throws<ConnectException>(() => new Status().Run());

            DatabaseConnector.DoWithUnicorn(unicorn => {
                var settings = unicorn.LoadSettings(shop);
                settings.ShopAktiv = false;
                unicorn.SaveSettings("test", shop, settings);
            });
            Assert.Equal(0, new Status().Run());
        }
    }
}
