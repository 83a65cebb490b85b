/*
 * Runs the EAN upload job once over two flagged items, one with a barcode and one without. It then
 * checks what the job leaves in the Unicorn database when the upload cannot reach its server. The
 * item without an EAN gets an error, and the item with an EAN keeps its upload flag and gets no
 * uploaded flag.
 */
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Scheduler.Tasks.Tasks;
using Xunit;
using static Draderel.Tests.StandIn;

namespace Draderel.Tests {
    /// <summary>
    /// TaskUploadEan, on the instance of SchedulerTests and a Wawi database of its own
    /// (dbuploadean, from stubs/jtlwawi.sql). The storage server the CSV goes to cannot be reached
    /// here, so the upload ends in the job's error path.
    /// </summary>
    public partial class SchedulerTests {
        private sealed class UploadEanJob : TaskUploadEan {
            /// <summary>
            /// This exposes the job's DoWork, so the test runs one pass synchronously without a
            /// scheduler.
            /// </summary>
            public int Run() => DoWork();
        }

        private static void LoadUploadEanWawi() {
            // Item 21 has a barcode and item 22 has NULL, which gives one case for each path the
            // job takes.
            NewDatabase("dbuploadean", Script("sqlserver.sql", "jtlwawi.sql"), "INSERT INTO \"tversion\" (\"cVersion\") VALUES ('1.0.12.0')",
                "INSERT INTO \"tArtikel\" (\"kArtikel\", \"cArtNr\", \"cAktiv\", \"cBarcode\", \"kVaterArtikel\") VALUES (21, 'A-21', 'Y', '4006381333931', 0), (22, 'A-22', 'Y', NULL, 0)");
        }

        [Fact]
        public void UploadEanSendsOnlyArticlesWithAnEanAndKeepsTheirFlagWhenTheUploadFails() {
            SetUpInstance();
            LoadUploadEanWawi();
            var shop = AddShop();
            var withEan = new Artikel { WawiId = 21 };
            var withoutEan = new Artikel { WawiId = 22 };
            DatabaseConnector.DoWithUnicorn(unicorn => {
                // The marketplace and the Wawi database are saved before the flags are added, so
                // the job looks up this shop's items in dbuploadean.
                shop.Marketplace = Marketplaces.Hitmeister;
                unicorn.Save(shop);
                var settings = unicorn.LoadSettings(shop);
                settings.JtlAccess.Database = "dbuploadean";
                unicorn.SaveSettings("test", shop, settings);
                UArtikel.AddFlag(unicorn, shop, withEan, UArtikel.Flag.UploadEan, null);
                UArtikel.AddFlag(unicorn, shop, withoutEan, UArtikel.Flag.UploadEan, null);
            });

            new UploadEanJob().Run();

            DatabaseConnector.DoWithUnicorn(unicorn => {
                // Only item 22 carries the no-EAN error. Item 21 still has UploadEan and lacks
                // EanUploaded because the failed upload left its flag as it was.
                Assert.Equal(new long[] { 22 }, UArtikel.WithError(unicorn, shop, ItemError.Artikel.Allgemeines.ArticleHasNoEan).Select(row => row.WawiArtId));
                Assert.True(UArtikel.HasFlag(unicorn, shop, withEan, UArtikel.Flag.UploadEan));
                Assert.False(UArtikel.HasFlag(unicorn, shop, withEan, UArtikel.Flag.EanUploaded));
            });
        }
    }
}
