/*
 * Round-trips settings through SettingsConnector for every scope: application-wide, per shop, per
 * article, per category and per marketplace. The constructor, which xUnit runs before each test,
 * drops and recreates the five settings tables, so every test starts from defaults. The UNIQUE
 * keys allow one row per group and key within a scope, so a repeated save updates a row instead of
 * adding one. Several tests load two copies or save one copy twice to pin down which values a save
 * writes. A save writes the values a copy changed since it was loaded or last saved, and leaves
 * the rest alone.
 */
using System;
using System.Collections.Generic;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Common.Settings.Shops;
using Draderel.Interface;
using Xunit;
using static Draderel.Tests.StandIn;

namespace Draderel.Tests {
    /// <summary>
    /// Settings saved through SettingsConnector and loaded again, per scope, against the MariaDB
    /// stand-in (stubs/mariadb.sh), with the settings tables in the database dbtest.
    /// </summary>
    public class SettingsTests {
        /// <summary>
        /// The constructor and every test connect to dbtest through this login.
        /// </summary>
        private static readonly ILogin Login = LoginTo("dbtest");

        /// <summary>
        /// Rows saved for this shop must not show up when OtherShop loads.
        /// </summary>
        private static readonly UShop Shop = new UShop { Id = 1 };

        private static readonly UShop OtherShop = new UShop { Id = 2 };

        /// <summary>
        /// The columns all five tables share; each table's scope columns and UNIQUE key are
        /// appended below.
        /// </summary>
        private const string Columns = "\"kId\" BIGINT AUTO_INCREMENT PRIMARY KEY, \"cGroup\" VARCHAR(255) NOT NULL, "
            + "\"cKey\" VARCHAR(255) NOT NULL, \"cValue\" LONGTEXT, \"cUser\" VARCHAR(255), \"dChanged\" DATETIME";

        public SettingsTests() {
            DatabaseConnector.DoWith(db => {
                // Dropped first so no rows or older definitions carry over from an earlier test.
                foreach (var table in new[] { "tEinstellungen", "tEinstellungenShop", "tEinstellungenArtikel", "tEinstellungenKategorie", "tEinstellungenMarketplace" }) {
                    db.Execute("DROP TABLE IF EXISTS \"" + table + "\"");
                }
                // Application settings: one row per group and key.
                db.Execute("CREATE TABLE \"tEinstellungen\" (" + Columns + ", UNIQUE (\"cGroup\", \"cKey\"))");
                // Shop settings: the shop id joins the key.
                db.Execute("CREATE TABLE \"tEinstellungenShop\" (" + Columns + ", \"kShopId\" BIGINT NOT NULL, "
                    + "UNIQUE (\"kShopId\", \"cGroup\", \"cKey\"))");
                // Article settings: scoped by shop and Wawi article id.
                db.Execute("CREATE TABLE \"tEinstellungenArtikel\" (" + Columns + ", \"kShopId\" BIGINT NOT NULL, \"kWawiArtId\" BIGINT NOT NULL, "
                    + "UNIQUE (\"kShopId\", \"kWawiArtId\", \"cGroup\", \"cKey\"))");
                // Category settings: scoped by shop and Wawi category id.
                db.Execute("CREATE TABLE \"tEinstellungenKategorie\" (" + Columns + ", \"kShopId\" BIGINT NOT NULL, \"kWawiKatId\" BIGINT NOT NULL, "
                    + "UNIQUE (\"kShopId\", \"kWawiKatId\", \"cGroup\", \"cKey\"))");
                // Marketplace settings: scoped by the marketplace's name, not by a shop.
                db.Execute("CREATE TABLE \"tEinstellungenMarketplace\" (" + Columns + ", \"kMarketplaceId\" VARCHAR(50) NOT NULL, "
                    + "UNIQUE (\"kMarketplaceId\", \"cGroup\", \"cKey\"))");
            }, Login);
        }

        [Fact]
        public void SavesAndLoadsApplicationSettings() {
            DatabaseConnector.DoWith(db => {
                var settings = SettingsConnector.LoadSettings(db);
                // Values of several kinds (a number, a flag, a date and time, a Version and a list
                // of strings) are each read back below.
                settings.ThreadCount = 12;
                settings.MailWarningActive = true;
                settings.LastAutoBackup = new DateTime(2024, 5, 6, 7, 8, 9);
                settings.Version = new Version(2, 3, 4, 5);
                settings.FinishedVersionQueriesWawi = new List<string> { "1.0", "1.1" };
                SettingsConnector.SaveSettings(db, "test", settings);

                // Changed and saved again. The UNIQUE group and key make this an update of the
                // same row, so 13 is loaded.
                settings.ThreadCount = 13;
                SettingsConnector.SaveSettings(db, "test", settings);

                var loaded = SettingsConnector.LoadSettings(db);
                Assert.Equal(13, loaded.ThreadCount);
                Assert.True(loaded.MailWarningActive);
                Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), loaded.LastAutoBackup);
                Assert.Equal(new Version(2, 3, 4, 5), loaded.Version);
                Assert.Equal(new[] { "1.0", "1.1" }, loaded.FinishedVersionQueriesWawi);

                // Consecutive ids rise by one.
                long first = UEinstellungen.CreateUniqueId(db);
                Assert.Equal(first + 1, UEinstellungen.CreateUniqueId(db));
                // loaded was read before both ids were taken. Saving it does not set the sequence
                // back, so the next id is first + 2.
                SettingsConnector.SaveSettings(db, "test", loaded);
                Assert.Equal(first + 2, UEinstellungen.CreateUniqueId(db));
            }, Login);
        }

        [Fact]
        public void ASaveOfACopyLeavesAValueThatAnotherCopyChangedAfterItWasLoaded() {
            DatabaseConnector.DoWith(db => {
                // Both counters start at 0 before the two copies are loaded.
                var counters = SettingsConnector.LoadSettings(db);
                (counters.ArticleSyncActive, counters.OrderSyncActive) = (0, 0);
                SettingsConnector.SaveSettings(db, "test", counters);
                var article = SettingsConnector.LoadSettings(db);
                var order = SettingsConnector.LoadSettings(db);

                order.OrderSyncActive = 1;
                // Saved first: the order copy writes OrderSyncActive = 1.
                SettingsConnector.SaveSettings(db, "order", order);
                article.ArticleSyncActive = 1;
                // The article copy still holds OrderSyncActive = 0 from its load, but changed only
                // ArticleSyncActive. So the other copy's 1 survives this save.
                SettingsConnector.SaveSettings(db, "article", article, true);

                var loaded = SettingsConnector.LoadSettings(db);
                Assert.Equal((1, 1), (loaded.ArticleSyncActive, loaded.OrderSyncActive));
            }, Login);
        }

        [Fact]
        public void AValueSetBackToItsLoadedValueAfterASaveIsSavedAgain() {
            DatabaseConnector.DoWith(db => {
                var first = SettingsConnector.LoadSettings(db, Shop);
                first.ApiUploadRequestFreeQuota = 5000;
                // Stores 5000, so the next copy loads 5000.
                SettingsConnector.SaveSettings(db, "test", Shop, first);
                var settings = SettingsConnector.LoadSettings(db, Shop);
                settings.ApiUploadRequestFreeQuota = 0;
                // 0 is written; the copy now differs from the 5000 it loaded.
                SettingsConnector.SaveSettings(db, "test", Shop, settings);
                // Back to 5000, which equals the loaded value but differs from the 0 saved last.
                // It is written again, so the next load shows 5000.
                settings.ApiUploadRequestFreeQuota = 5000;
                SettingsConnector.SaveSettings(db, "test", Shop, settings);

                Assert.Equal(5000, SettingsConnector.LoadSettings(db, Shop).ApiUploadRequestFreeQuota);
            }, Login);
        }

        [Fact]
        public void SavesAndLoadsShopSettingsWithMarketplaceViewsAndAccess() {
            DatabaseConnector.DoWith(db => {
                var settings = SettingsConnector.LoadSettings(db, Shop);
                settings.ShopAktiv = true;
                settings.CompleteUpdateIntervall = ShopSettings.CompleteUpdateIntervallEnum.Monthly;
                // Views of the same settings for particular marketplaces, written through the one
                // object.
                settings.To<RakutenShopSettings>().HostInPath = true;
                settings.Access.To<RicardoAccess>().Username = "ricardo";
                settings.JtlAccess.Instance = "127.0.0.1";
                settings.JtlAccess.Database = "dbtest";
                settings.JtlAccess.User = "sa";
                settings.JtlAccess.Password = SaPassword;
                // Company 2 is checked below, both as a value and as a single stored row.
                settings.JtlAccess.Company = 2;
                SettingsConnector.SaveSettings(db, "test", Shop, settings);

                var loaded = ShopSettings.Load(db, Shop);
                Assert.True(loaded.ShopAktiv);
                Assert.Equal(ShopSettings.CompleteUpdateIntervallEnum.Monthly, loaded.CompleteUpdateIntervall);
                Assert.True(loaded.To<RakutenShopSettings>().HostInPath);
                // The access set through the general settings is read back through the Ricardo
                // view; the views share one Access.
                Assert.Equal("ricardo", loaded.To<RicardoShopSettings>().Access.To<RicardoAccess>().Username);
                // Rows are scoped by shop id, so the other shop still has the default.
                Assert.False(ShopSettings.Load(db, OtherShop).ShopAktiv);

                // Reads the JTL access alone; it equals the saved one and hashes alike.
                var access = JTLAccess.Load(db, Shop);
                Assert.Equal(settings.JtlAccess, access);
                Assert.Equal(settings.JtlAccess.GetHashCode(), access.GetHashCode());
                Assert.Equal(2, access.Company);
                // Connects with the loaded access itself, to dbtest as sa. Only this shop saved
                // settings, so exactly one Company row exists.
                DatabaseConnector.DoWith(wawi => Assert.Single(wawi.Select<UEinstellungenShop>().Execute().FindAll(row => row.Key == "Company")), access);
            }, Login);
        }

        [Fact]
        public void LoadsAVariantsArticleSettingsFromItsParentFirst() {
            DatabaseConnector.DoWith(db => {
                // Variant 11 of parent 10, and variant 21 whose parent 20 never gets settings of
                // its own.
                var parent = new Artikel { WawiId = 10 };
                var variant = new VakoArtikel(parent) { WawiId = 11 };
                var single = new VakoArtikel(new Artikel { WawiId = 20 }) { WawiId = 21 };
                Save(db, variant, "variant");
                Save(db, single, "single");
                // Without parent settings, the variant's own row answers.
                Assert.Equal("variant", SettingsConnector.LoadSettings(db, Shop, variant).PortalId);

                Save(db, parent, "parent");
                // Once the parent has a row, it is read first and wins over the variant's own.
                Assert.Equal("parent", SettingsConnector.LoadSettings(db, Shop, variant).PortalId);
                // Parent 20 has no row, so the variant's own value applies.
                Assert.Equal("single", SettingsConnector.LoadSettings(db, Shop, single).PortalId);
                // Rows are scoped to Shop, so OtherShop finds nothing and PortalId stays null.
                Assert.Null(SettingsConnector.LoadSettings(db, OtherShop, variant).PortalId);

                var artikel = new Artikel { WawiId = 10 };
                // A Wawi value is set; after Apply the saved filter value "parent" outranks it.
                artikel.MultiPortalId.ValueWawi = "wawi";
                SettingsConnector.LoadSettings(db, Shop, artikel).Apply(artikel);
                Assert.Equal("parent", artikel.PortalId);
            }, Login);
        }

        private static void Save(DatabaseConnector db, Artikel artikel, string portalId) {
            // Starts from what is already saved for the article, so earlier values are kept.
            var settings = SettingsConnector.LoadSettings(db, Shop, artikel);
            artikel.MultiPortalId.ValueFilter = portalId;
            // Copies the article's values, the filter value just set among them, into the
            // settings.
            settings.Set(artikel);
            // A dictionary value, stored in the same save as the rest.
            settings.VersandkostenGroup = new Dictionary<string, double> { { "dhl_nat", 4.9 } };
            SettingsConnector.SaveSettings(db, "test", Shop, artikel, settings);
        }

        [Fact]
        public void SavesAndLoadsCategoryAndMarketplaceSettings() {
            DatabaseConnector.DoWith(db => {
                var kategorie = new Kategorie { WawiId = 7 };
                var kategorieSettings = SettingsConnector.LoadSettings(db, Shop, kategorie);
                kategorieSettings.Aktiv = false;
                SettingsConnector.SaveSettings(db, "test", Shop, kategorie, kategorieSettings);
                // The Wawi says active; Apply must still give the saved false.
                kategorie.MultiAktiv.ValueWawi = true;
                SettingsConnector.LoadSettings(db, Shop, kategorie).Apply(kategorie);
                Assert.False(kategorie.Aktiv);
                // A category without rows reads null, not false.
                Assert.Null(SettingsConnector.LoadSettings(db, Shop, new Kategorie { WawiId = 8 }).Aktiv);

                var marketplaceSettings = SettingsConnector.LoadSettings(db, Marketplaces.Rakuten);
                // Keyed by long; the mapping is read back with 3 giving "9".
                marketplaceSettings.VersandKlassenMapping = new Dictionary<long, string> { { 3, "9" } };
                SettingsConnector.SaveSettings(db, "test", Marketplaces.Rakuten, marketplaceSettings);
                Assert.Equal("9", SettingsConnector.LoadSettings(db, Marketplaces.Rakuten).VersandKlassenMapping[3]);
                // Rows are scoped by marketplace, so another marketplace gets an empty mapping
                // rather than null.
                Assert.Empty(SettingsConnector.LoadSettings(db, Marketplaces.Hood).VersandKlassenMapping);
            }, Login);
        }

        [Fact]
        public void AValueMissingFromTheRowsComesBackAsItsDefault() {
            DatabaseConnector.DoWith(db => {
                var settings = SettingsConnector.LoadSettings(db, Shop);
                settings.ShopName = "Shop 1";
                // Only ShopName was changed, so every other value below is a default that the load
                // fills in.
                SettingsConnector.SaveSettings(db, "test", Shop, settings);

                var loaded = SettingsConnector.LoadSettings(db, Shop);
                Assert.Equal("Shop 1", loaded.ShopName);
                Assert.True(loaded.UseWarenwirtschaft);
                Assert.Equal(30, loaded.BestellungZeitraum);
                Assert.Null(loaded.NextCompleteUpdate);
                Assert.Equal(ShopSettings.CompleteUpdateIntervallEnum.Never, loaded.CompleteUpdateIntervall);
                Assert.True(loaded.JtlAccess.Pooling);
                // Application settings were never saved in this test, so the thread count is the
                // default 8.
                Assert.Equal(8, SettingsConnector.LoadSettings(db).ThreadCount);
            }, Login);
        }
    }
}
