/*
 * Tests the Unicorn table classes against a database that is rebuilt for each test. The
 * constructor recreates dbunicorntest from the shared script and the schema resources, then
 * inserts one shop, so every test starts with only that shop. Each test opens a connection through
 * With. It seeds rows through the table classes' static helpers, or with plain SQL where an older
 * state has to be built, and then asserts on the rows that result. Between them, the tests cover
 * schema consistency, shop selection, cleanup by the update queries, status transitions of article
 * and variant rows, error counting, order deduplication, label cleanup, task rows and the monitor
 * procedure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Licence;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Interface;
using Xunit;
using static Draderel.Tests.StandIn;
using Resources = Draderel.Properties.Resources;
using UnicornProcedures = Draderel.Common.Database.Unicorn.Procedures.Unicorn;

namespace Draderel.Tests {
    /// <summary>
    /// The Unicorn tables against the MariaDB stand-in, in the database dbunicorntest that each
    /// test creates afresh from the schema resources (the product's own SQL, as CoreService loads
    /// it), with one shop.
    /// </summary>
    public class UnicornTablesTests {
        /// <summary>
        /// Both the constructor and With connect here. Changing this name moves every test to
        /// another database.
        /// </summary>
        private const string Database = "dbunicorntest";

        /// <summary>
        /// This is the one shop the constructor inserts. The tests pass it to the table helpers and
        /// compare rows against it, including its Id in the monitor test.
        /// </summary>
        private readonly UShop shop;

        public UnicornTablesTests() {
            // xUnit creates a new instance for each test, so this rebuild runs before every test,
            // and no test sees rows that another one left behind. The scripts run in the order
            // given.
            NewDatabase(Database, Script("sqlserver.sql"), Resources.draderel, Resources.unicornProcedure);
            // SuppressMinutes of 30 is what the article test relies on: after Success,
            // SuppressUntil must lie more than 29 minutes ahead.
            shop = new UShop { Name = "Testshop", Marketplace = Marketplaces.Rakuten, SuppressMinutes = 30 };
            // The insert uses a connection of its own, closed before any test's With opens the
            // next one.
            DatabaseConnector.DoWith(unicorn => unicorn.Insert(shop), LoginTo(Database));
        }

        /// <summary>
        /// Every call opens a fresh connection to the test database and hands it to the action, so
        /// a test that needs several steps does them all in one lambda.
        /// </summary>
        private static void With(Action<DatabaseConnector> action) {
            DatabaseConnector.DoWith(action, LoginTo(Database));
        }

        /// <summary>
        /// Number, name and shop id are all derived from the Wawi id, so articles with different
        /// ids never collide. For example, 10 gives A-10, Artikel 10 and M-10.
        /// </summary>
        private static Artikel NewArtikel(long wawiId) {
            return new Artikel { WawiId = wawiId, ArtikelNummer = "A-" + wawiId, Name = "Artikel " + wawiId, ShopId = "M-" + wawiId };
        }

        [Fact]
        public void SchemaResourcesLoadIntoEmptyDatabasesAndMatchTheTableClasses() {
            With(unicorn => {
                // CoreService.ClearOldSql drops the procedures and views; they are created anew.
                unicorn.Execute(Resources.draderelClear);
                // The clear resource removed the procedures and views, so the procedure resource
                // must run again before the consistency check can find them.
                unicorn.Execute(Resources.unicornProcedure);
                // An empty result means no table differs from its class. ULicence is left out
                // because its table is checked below in a database of its own, and SysWaitingTasks
                // is left out of the check.
                Assert.Empty(unicorn.CheckConsistencyExcept(typeof(ULicence), typeof(SysWaitingTasks)));
                // Selecting from the view proves that the resources created it, and over the fresh
                // tables it holds no rows.
                Assert.Empty(unicorn.Select<Draderel.Common.Database.Views.VSonderpreisDatum>().Execute());
            });

            // The licence database gets only the shared script, and then the licence resource runs
            // by itself against it.
            NewDatabase("dblicencetest", Script("sqlserver.sql"));
            DatabaseConnector.DoWith(licence => {
                licence.Execute(Resources.licence);
                Assert.Empty(licence.CheckConsistencyOf(typeof(ULicence)));
                Assert.Empty(licence.Select<ULicence>().Execute());
            }, LoginTo("dblicencetest"));

            // Every table block has the form CoreService.UpdateDatabase searches for.
            string sql = Resources.draderel + Resources.licence;
            // Activator needs a public parameterless constructor on each of these five types to
            // read their TableName.
            foreach (Type type in new[] { typeof(UShop), typeof(UArtikel), typeof(UTask), typeof(ULicence), typeof(UEinstellungenShop) }) {
                string table = ((TableObject)Activator.CreateInstance(type)).TableName;
                // The text must match exactly, including the quoted name and the space before the
                // parenthesis, so a change in the layout of a resource fails here.
                Assert.Contains("CREATE TABLE \"" + table + "\" (", sql);
            }
        }

        [Fact]
        public void ShopsAreSelectedByActiveSettingDummyAndLogistics() {
            With(unicorn => {
                // A shop of the Dummy marketplace, which the active-shop and marketplace filters
                // below are expected to drop.
                var dummy = new UShop { Name = "Platzhalter", Marketplace = Marketplaces.Dummy };
                var logistics = new UShop { Name = "Lager", Marketplace = Marketplaces.Rakuten };
                unicorn.Insert(dummy);
                unicorn.Insert(logistics);
                // All three shops are switched on. Only the last one gets a non-empty list of
                // allowed logisticians.
                foreach (var active in new[] { shop, dummy, logistics }) {
                    var settings = unicorn.LoadSettings(active);
                    settings.ShopAktiv = true;
                    settings.LogisticanAllowedLogistiker = active == logistics ? new List<string> { "DHL" } : new List<string>();
                    unicorn.SaveSettings("test", active, settings);
                }

                // GetShops returns every shop, in the order they were inserted.
                Assert.Equal(new[] { shop, dummy, logistics }, UShop.GetShops(unicorn));
                // Although all three shops are active, the dummy shop is missing from the active
                // list.
                Assert.Equal(new[] { shop, logistics }, UShop.GetActiveShops(unicorn, false));
                // Only the shop whose list of allowed logisticians is non-empty counts as a
                // logistics shop.
                Assert.Equal(new[] { logistics }, UShop.GetActiveLogistican(unicorn));
                // Filtering by marketplace drops the dummy shop and keeps both shops of that
                // marketplace, still in insertion order.
                Assert.Equal(new[] { shop, logistics }, UShop.GetShops(unicorn, Marketplaces.Rakuten));
            });
        }

        [Fact]
        public void UpdateQueriesDeleteTheDuplicatedMarketplaceSettingsOfAnOlderDatabase() {
            With(unicorn => {
                // These settings are keyed by marketplace, not by shop, so they land in
                // tEinstellungenMarketplace.
                var settings = unicorn.LoadSettings(Marketplaces.Rakuten);
                // This value is checked after the cleanup to show that the surviving copy still
                // reads as before.
                settings.VersandKlassenMapping = new Dictionary<long, string> { { 3, "9" } };
                unicorn.SaveSettings("test", Marketplaces.Rakuten, settings);
                // A database of a version before the unique key holds each row twice.
                unicorn.Execute("ALTER TABLE \"tEinstellungenMarketplace\" DROP INDEX \"kMarketplaceId\"");
                // Copying the table into itself doubles every row. This is only possible after the
                // unique index has been dropped.
                unicorn.Execute("INSERT INTO \"tEinstellungenMarketplace\" (\"cGroup\", \"cKey\", \"cValue\", \"kMarketplaceId\") "
                    + "SELECT \"cGroup\", \"cKey\", \"cValue\", \"kMarketplaceId\" FROM \"tEinstellungenMarketplace\"");
                // The row count is taken after doubling, so it is even. With N settings rows, rows
                // is 2N.
                int rows = unicorn.Select<UEinstellungenMarketplace>().Execute().Count;

                // The cleanup runs with default application settings.
                UpdateQueries.CheckUnicorn(new ApplicationSettings(), unicorn);

                // Half the doubled count means exactly one copy of each row is left.
                Assert.Equal(rows / 2, unicorn.Select<UEinstellungenMarketplace>().Execute().Count);
                Assert.Equal("9", unicorn.LoadSettings(Marketplaces.Rakuten).VersandKlassenMapping[3]);
            });
        }

        [Fact]
        public void ArticleRunsThroughScheduleProgressRescheduleUploadAndModify() {
            With(unicorn => {
                var artikel = NewArtikel(10);

                // A new article checked with Add returns Add and gets a row in the Scheduled
                // status.
                Assert.Equal(ActionValue.Add, UArtikel.CheckAction(unicorn, shop, artikel, false, ActionValue.Add, false, false));
                var row = UArtikel.GetFromWawiId(unicorn, shop, artikel);
                Assert.Equal(StatusValue.Scheduled, row.Status);

                // Marks the row as being uploaded.
                UArtikel.InProgress(unicorn, shop, artikel);
                Assert.Equal(StatusValue.Progress, UArtikel.GetFromWawiId(unicorn, shop, artikel).Status);

                // A service stopped during the upload: the start schedules the row again.
                UArtikel.ReSchedule(unicorn);
                // ReSchedule takes no shop or article, yet the row in Progress is Scheduled again
                // afterwards.
                Assert.Equal(StatusValue.Scheduled, UArtikel.GetFromWawiId(unicorn, shop, artikel).Status);

                // Success stores the hash, moves the row to Uploaded and sets SuppressUntil from
                // the shop's 30 minutes. The one-minute margin in the assert covers the time that
                // passes between the call and the check.
                UArtikel.Success(unicorn, shop, artikel, "hash");
                row = UArtikel.GetFromWawiId(unicorn, shop, artikel);
                Assert.Equal(StatusValue.Uploaded, row.Status);
                Assert.True(row.SuppressUntil > DateTime.Now.AddMinutes(29));

                // SetArtikelMod takes only the shop, yet it turns the uploaded row into a Modified
                // action that is Scheduled again.
                UArtikel.SetArtikelMod(unicorn, shop);
                row = UArtikel.GetFromWawiId(unicorn, shop, artikel);
                Assert.Equal(ActionValue.Modified, row.Action);
                Assert.Equal(StatusValue.Scheduled, row.Status);
            });
        }

        [Fact]
        public void VariantCheckSchedulesTheVariantAndItsUploadedParent() {
            With(unicorn => {
                var parent = NewArtikel(20);
                var other = NewArtikel(21);
                // Both articles end up Uploaded, so any change of status below has to come from
                // the variant check.
                foreach (var artikel in new[] { parent, other }) {
                    UArtikel.CheckAction(unicorn, shop, artikel, false, ActionValue.Add, false, false);
                    UArtikel.Success(unicorn, shop, artikel, "hash");
                }
                // The variant is built from the parent and gets its own Wawi id and shop id.
                var vako = new VakoArtikel(parent) { WawiId = 22, ShopId = "M-22" };

                // For a new variant the check returns some action other than None. The exact value
                // is not asserted.
                Assert.NotEqual(ActionValue.None, UVariant.CheckAction(unicorn, shop, vako, ActionValue.Create));
                // GetOrCreate reads the row that the check created.
                var variant = UVariant.GetOrCreate(unicorn, shop, vako);
                Assert.Equal(StatusValue.Scheduled, variant.GetEnum<StatusValue>(UVariant.Columns.Status));

                // The check also sets the variant's parent back to Scheduled with a Modified
                // action.
                Assert.Equal(StatusValue.Scheduled, UArtikel.GetFromWawiId(unicorn, shop, parent).Status);
                Assert.Equal(ActionValue.Modified, UArtikel.GetFromWawiId(unicorn, shop, parent).Action);
                // The other uploaded article stays Uploaded, which shows that only the variant's
                // own parent is touched.
                Assert.Equal(StatusValue.Uploaded, UArtikel.GetFromWawiId(unicorn, shop, other).Status);

                // The same stop-and-restart path as for articles: the variant goes to Progress,
                // and then the parameterless ReSchedule brings it back.
                UVariant.InProgress(unicorn, shop, vako);
                UVariant.ReSchedule(unicorn);
                Assert.Equal(StatusValue.Scheduled, UVariant.GetOrCreate(unicorn, shop, vako).GetEnum<StatusValue>(UVariant.Columns.Status));
            });
        }

        [Fact]
        public void ACategoryErrorCountsRepeatsOfItsMessageAndANewMessageStartsAgain() {
            With(unicorn => {
                var kategorie = new Kategorie { WawiId = 30 };
                // Message A is reported twice and then B once.
                foreach (var message in new[] { "A", "A", "B" }) {
                    UKategorie.Error(unicorn, shop, kategorie, ErrorValue.ItemError, message, new List<long>());
                }
                var row = UKategorie.GetOrCreate(unicorn, shop, kategorie);
                // After the two A reports the count would be 2. The new message B replaces A and
                // starts the count again at 1.
                Assert.Equal(("B", 1L), ((string)row[UKategorie.Columns.Message], row.ErrorCount));
            });
        }

        [Fact]
        public void AnOrderImportedAgainIsFoundInsteadOfDuplicated() {
            With(unicorn => {
                // The first save has no Wawi id yet, only the marketplace's order id.
                var bestellung = new Bestellung { ShopId = "ORDER-1", Shop = shop.Convert(), Gesammtkosten = 12.5m, Bestelldatum = DateTime.Today };
                UBestellung.Save(unicorn, shop, bestellung);

                // The same order comes back with the Wawi id it got meanwhile.
                bestellung.WawiId = 700;
                // The same order object is saved again, now carrying Wawi id 700.
                UBestellung.Save(unicorn, shop, bestellung);
                // A separate object with the same Wawi id and shop id must also resolve to the
                // existing row.
                UBestellung.Save(unicorn, shop, new Bestellung { WawiId = 700, ShopId = "ORDER-1", Shop = shop.Convert() });

                var rows = unicorn.Select<UBestellung>().Execute();
                // All three saves leave a single row, so the later saves found the first row
                // instead of inserting new ones.
                Assert.Single(rows);
                // ToString lets the assert pass whatever type the column value is read as, and the
                // null-conditional turns a missing value into null.
                Assert.Equal("700", rows[0][(int)UBestellung.Columns.WawiOrderId]?.ToString());
                // The marketplace column holds the name of the shop's marketplace.
                Assert.Equal("Rakuten", rows[0][(int)UBestellung.Columns.Marketplace]);
            });
        }

        [Fact]
        public void OldLabelsAreDeletedUnlessInProcess() {
            With(unicorn => {
                // Labels 1 and 3 are stored for printing, and label 2 is marked as in process.
                ULabel.SetPrint(unicorn, shop, 1, new byte[] { 1 });
                ULabel.SetInProcess(unicorn, shop, 2);
                ULabel.SetPrint(unicorn, shop, 3, new byte[] { 3 });
                // Labels 1 and 2 are backdated by 40 days. Label 3 keeps its current timestamp.
                unicorn.Update<ULabel>().Set(ULabel.Columns.Datetime, DateTime.Now.AddDays(-40))
                    .WhereOr(ULabel.Columns.WawiId, 1L, 2L).Execute();

                // Only label 1 is both old and not in process. Label 2 survives because it is in
                // process, and label 3 because it is recent.
                ULabel.DeleteOldLabels(unicorn);

                Assert.Equal(new long[] { 2, 3 }, ULabel.GetAll(unicorn, shop).Select(label => label.WawiId).OrderBy(id => id));
            });
        }

        [Fact]
        public void TaskRowsAreKeyedByShopTypeSyncTypeAndSplit() {
            With(unicorn => {
                // Save creates the row for split 0 with status running.
                UTask.Save(unicorn, shop, typeof(UnicornTablesTests), "Quick", 0, "executor", "running");
                // SetJob for the same key updates the existing row. Split 1 then adds a second
                // row, which is why the count below is 2.
                UTask.SetJob(unicorn, shop, typeof(UnicornTablesTests), "Quick", 0, "executor", "job 1");
                UTask.SetJob(unicorn, shop, typeof(UnicornTablesTests), "Quick", 1, "executor", "job 2");
                Assert.Equal(2, unicorn.AggregateFunction<UTask>().Count(UTask.Columns.ID).ExecuteInt64());

                // Deleting with split 1 removes only that row. Split 0 keeps both the status from
                // Save and the job from SetJob.
                UTask.Delete(unicorn, shop, typeof(UnicornTablesTests), "Quick", 1);
                var task = unicorn.Select<UTask>().ExecuteFirst();
                Assert.Equal("running", task[(int)UTask.Columns.Status]);
                Assert.Equal("job 1", task[(int)UTask.Columns.Job]);

                // Without a split, Delete removes every remaining row of this shop, type and sync
                // type.
                UTask.Delete(unicorn, shop, typeof(UnicornTablesTests), "Quick");
                Assert.False(unicorn.ExistsFunction<UTask>().Execute());
            });
        }

        [Fact]
        public void MonitorRecordsTheScheduledCountOfTheShop() {
            With(unicorn => {
                // Two new articles give the shop two Scheduled rows.
                UArtikel.CheckAction(unicorn, shop, NewArtikel(30), false, ActionValue.Add, false, false);
                UArtikel.CheckAction(unicorn, shop, NewArtikel(31), false, ActionValue.Add, false, false);

                // The procedure writes a monitor row for the shop id it is given.
                UnicornProcedures.MonitorActvity(unicorn, shop.Id);

                var monitor = unicorn.Select<UMonitor>().ExecuteFirst();
                Assert.Equal(shop.Id, monitor.GetInt64(UMonitor.Columns.ShopId));
                // The recorded count matches the two rows scheduled above.
                Assert.Equal(2, monitor.GetInt64(UMonitor.Columns.Count));
            });
        }
    }
}
