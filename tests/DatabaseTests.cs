/*
 * Drives the query builder and row mapping against a real table: inserts, filtered and ordered
 * selects, updates through Save and Update, aggregates, deletes, a stored procedure and error
 * reporting. The constructor drops and recreates tEAN and its procedure before each test. So the
 * auto-increment IDs restart and every test begins with an empty table.
 */
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Xunit;

// The tests share one database.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Draderel.Tests {
    /// <summary>
    /// The database layer against the MariaDB stand-in (stubs/mariadb.sh), with the Unicorn table
    /// UEAN in the database dbtest.
    /// </summary>
    public class DatabaseTests {
        private static readonly ILogin Login = StandIn.LoginTo("dbtest");

        public DatabaseTests() {
            DatabaseConnector.DoWith(db => {
                db.Execute("DROP TABLE IF EXISTS \"tEAN\"");
                db.Execute("CREATE TABLE \"tEAN\" (\"kId\" INT AUTO_INCREMENT PRIMARY KEY, \"kEAN\" VARCHAR(20), \"bSync\" CHAR(1), "
                    + "\"cMPN\" VARCHAR(50), \"cHersteller\" VARCHAR(50), \"cProduktbezeichnung\" VARCHAR(255), "
                    + "\"cKurzbeschreibung\" TEXT, \"cLangbeschreibung\" TEXT, \"cAttribute\" TEXT)");
                // The procedure marks every row as synced; RunsALoneProcedureName calls it by its
                // bare name.
                db.Execute("CREATE OR REPLACE PROCEDURE \"spDbTestSync\"() UPDATE \"tEAN\" SET \"bSync\" = 'Y'");
            }, Login);
        }

        /// <summary>
        /// Inserts a row that is not yet synced; Insert fills in the generated Id, which the first
        /// test asserts.
        /// </summary>
        private static UEAN Add(DatabaseConnector db, string ean, string hersteller) {
            var row = new UEAN { EAN = ean, Hersteller = hersteller, Sync = false };
            db.Insert(row);
            return row;
        }

        [Fact]
        public void InsertsSelectsUpdatesCountsAndDeletesRows() {
            DatabaseConnector.DoWith(db => {
                var first = Add(db, "4000000000001", "A");
                Add(db, "4000000000002", "B");
                Add(db, "4000000000003", "A");
                Assert.True(first.Id > 0);
                Assert.Empty(db.CheckConsistencyOf(typeof(UEAN)));

                Assert.Equal(new[] { "4000000000001", "4000000000003" },
                    db.Select<UEAN>().Where(UEAN.Columns.Hersteller, "A").OrderBy(UEAN.Columns.EAN).Execute().Select(r => r.EAN));
                // WhereOr matches either manufacturer; descending order with Top(2) then keeps the
                // two highest EANs.
                Assert.Equal(new[] { "4000000000003", "4000000000002" },
                    db.Select<UEAN>().WhereOr(UEAN.Columns.Hersteller, new[] { "A", "B" }).OrderBy(UEAN.Columns.EAN, "DESC").Top(2).Execute().Select(r => r.EAN));
                // These Where overloads take a connective before the condition and a closing text
                // after it. So the query reads EAN LIKE '%2' AND (Hersteller = 'B' OR MPN IS
                // NULL).
                Assert.Equal("4000000000002", db.Select<UEAN>().Where(UEAN.Columns.EAN, "LIKE", "%2")
                    .Where("AND (", UEAN.Columns.Hersteller, "B").Where("OR", UEAN.Columns.MPN, "IS NULL", null, ")").ExecuteFirst().EAN);
                // The operator text goes between column and value. With IDs 1 to 3, first.Id + 1
                // is 2 and the filter becomes ID % 2 = 0, so only row 2 matches.
                Assert.Equal(new[] { first.Id + 1 }, db.Select<UEAN>().Where(UEAN.Columns.ID, "% 2 =", (first.Id + 1) % 2).Execute().Select(r => r.Id));

                first.Hersteller = "C";
                db.Save(first);
                db.Update<UEAN>().Set(UEAN.Columns.MPN, "M-1").Where(UEAN.Columns.Hersteller, "C").Execute();
                var read = db.Select<UEAN>().Where(UEAN.Columns.ID, first.Id).ExecuteFirst();
                Assert.Equal("C", read.Hersteller);
                Assert.Equal("M-1", read.MPN);
                // bSync was written as false on insert, and neither update touched it.
                Assert.False(read.Sync);

                Assert.Equal(1, db.AggregateFunction<UEAN>().Count(UEAN.Columns.ID).Where(UEAN.Columns.Hersteller, "A").ExecuteInt64());
                Assert.Equal(first.Id + 2, db.AggregateFunction<UEAN>().Max(UEAN.Columns.ID).ExecuteInt64());
                Assert.True(db.ExistsFunction<UEAN>().Where(UEAN.Columns.Hersteller, "B").Execute());

                db.Delete(read).Execute();
                db.Delete<UEAN>().Where(UEAN.Columns.Hersteller, "A").Execute();
                Assert.Equal(new[] { "B" }, db.Select<UEAN>().Execute().Select(r => r.Hersteller));
                // No row has manufacturer A any more, so MAX finds nothing and the aggregate
                // returns the fallback passed in, -1.
                Assert.Equal(-1, db.AggregateFunction<UEAN>(-1).Max(UEAN.Columns.ID).Where(UEAN.Columns.Hersteller, "A").ExecuteInt64());
            }, Login);
        }

        [Fact]
        public void RunsALoneProcedureName() {
            DatabaseConnector.DoWith(db => {
                Add(db, "4000000000001", "A");
                // Execute calls a lone name as a procedure. Afterwards bSync holds 'Y', which
                // reads back as true.
                db.Execute("spDbTestSync");
                Assert.True(db.First<UEAN>().Sync);
            }, Login);
        }

        [Fact]
        public void FailuresSurfaceAsDatabaseExceptions() {
            DatabaseConnector.DoWith(db => {
                Assert.Throws<DatabaseException>(() => db.Execute("SELECT \"kNone\" FROM \"tEAN\""));
                Assert.Throws<DatabaseException>(() => db.Select<UEAN>().Where(UEAN.Columns.EAN, "NOT AN OPERATOR", 1).Execute());
            }, Login);
            // A refused login raises ConnectException from Connect, not DatabaseException.
            Assert.Throws<ConnectException>(() => new DatabaseConnector().Connect(new MasterLogin { Instance = "127.0.0.1", Password = "wrong" }));
        }
    }
}
