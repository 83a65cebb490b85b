using System;
using System.Collections.Generic;
using System.Threading;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Logistican;
using Draderel.Wawi.JTL.Table;
using Xunit;
using static Draderel.Tests.StandIn;
using Resources = Draderel.Properties.Resources;

namespace Draderel.Tests {
    /// <summary>
    /// The Logistican as it starts (Program.Main) running TaskCheckLogistican, from a shipment in the
    /// change cache of the stand-in Wawi eazybusiness to the label of a shop whose marketplace has no
    /// logistics connector.
    /// </summary>
    public class LogisticanTests : IDisposable {
        public LogisticanTests() {
            SetUpInstance();
            DatabaseConnector.DoWith(wawi => {
                Dispose(wawi);
                wawi.Execute(Resources.draderelTrigger);
                wawi.Execute(Resources.draderelView);
                wawi.Execute("INSERT INTO \"draderel_tChangeCache\" (\"kWawiId\", \"cStatus\", \"cType\", \"dChangedDate\") VALUES (70, 'Insert', 'Versand', NOW())");
            }, LoginTo("eazybusiness"));
        }

        public void Dispose() => DatabaseConnector.DoWith(Dispose, LoginTo("eazybusiness"));

        private static void Dispose(DatabaseConnector wawi) {
            wawi.Execute(Resources.wawiClear);
            wawi.Execute("DROP TABLE IF EXISTS \"draderel_tChangeCache\", \"draderel_tExistingArtikel\", \"draderel_tWawiVersionHistory\"");
        }

        private static int ChangeCache() => DatabaseConnector.DoWith(wawi => wawi.Select<TChangeCache>().Execute().Count, LoginTo("eazybusiness"));

        [Fact]
        public void AShipmentOfAShopWithoutConnectorGetsTheNotSupportedErrorAndItsCacheEntryIsDeleted() {
            var shop = AddShop(settings => settings.LogisticanAllowedLogistiker = new List<string> { "DHL" });

            // The Logistican as it starts: its loop runs until the shipment is handled, then its executor stops.
            var main = new Thread(Program.Main) { IsBackground = true };
            main.Start();
            var until = DateTime.Now.AddSeconds(30);
            while (DateTime.Now < until && ChangeCache() > 0) Thread.Sleep(100);
            Program.Executor.Shutdown();
            Assert.True(main.Join(TimeSpan.FromSeconds(10)));

            DatabaseConnector.DoWithUnicorn(unicorn => {
                Assert.True(ULabel.IsError(unicorn, shop, 70));
                Assert.Equal("Der Logistiker wird von diesem Connector nicht unterstützt.", ULabel.GetAll(unicorn, shop)[0].Message);
            });
            // The error is recorded, so the code deletes the cache entry: the shipment is not offered again.
            Assert.Equal(0, ChangeCache());
        }
    }
}
