/*
 * Finds ERP articles that are not yet tracked for a shop and refreshes the tracking of those that
 * still exist. DoWork visits active shops in descending Id order and runs one of two modes. When
 * useShopInsteadOfTrigger is set, CheckShops runs for shops with a positive ShopInsteadOfTrigger;
 * otherwise Check runs for shops with SearchNewArtikel enabled. Both modes stage the shop's
 * tracked ids in TExistingArtikel in the wawi database, query a view, and clear the table again
 * before returning. Check splits its rows between task instances with a modulo filter on id and
 * max. Instances with ids 0 to max−1 therefore share the work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Marketplace;
using Draderel.Wawi.JTL.Table;
using Draderel.Wawi.JTL.Views;

namespace Draderel.Scheduler.Tasks
{
    public class TaskDetectUntrackedArtikel : Executor.Task
    {
        /// <summary>
        /// Static, so DoWork of any two instances in this process never overlaps, whatever their
        /// id.
        /// </summary>
        private static readonly object workerLock = new object();

        /// <summary>
        /// The remainder this instance handles: with max = 4 and id = 1, Check's filters pass " % 4
        /// = " and 1, which selects values 1, 5, 9 and so on.
        /// </summary>
        private readonly int id;
        private readonly int max;
        private bool useShopInsteadOfTrigger;

        public TaskDetectUntrackedArtikel(int id, int max, bool useShopInsteadOfTrigger) : base()
        {
            this.id = id;
            this.max = max;
            this.useShopInsteadOfTrigger = useShopInsteadOfTrigger;
            // DoCatched wraps the assignment, so a failure while setting the name does not escape
            // the constructor.
            ExceptionUtils.DoCatched(() =>
            {
                this.TaskIdentifierName = $"TaskDetectUntrackedArtikel.Id={id}.Max={max}.useShopInsteadOfTrigger={(useShopInsteadOfTrigger ? "True" : "False")}";
            });
        }

        protected override int DoWork()
        {
            lock(workerLock)
            {
                int count = 0;

                DatabaseConnector.DoWith(unicorn =>
                {
                    // ToList takes the shop list before any shop is processed.
                    foreach (var shop in UShop.GetActiveShops(unicorn, false).OrderByDescending(s => s.Id).ToList())
                    {
                        var shopSettings = ShopSettings.Load(unicorn, shop);

                        if (useShopInsteadOfTrigger)
                        {
                            if ((shopSettings != null) && (shopSettings.ShopInsteadOfTrigger > 0))
                            {
                                try
                                {
                                    // Opens a second connection, to the shop's wawi database, with
                                    // the access data loaded for that shop. count is captured and
                                    // increased inside the lambda.
                                    DatabaseConnector.DoWith(wawi =>
                                    {
                                        Log.Info("TaskDetectUntrackedArtikel for shop {0} ({1}) on {2}",
                                            shop.Name,
                                            shop.Id,
                                            shop.Marketplace);

                                        // The tracked ids of the shop become the contents of
                                        // TExistingArtikel inside CheckShops.
                                        var found = CheckShops(wawi, unicorn, shop, shopSettings, UArtikel.GetIds(unicorn, shop));
                                        Log.Info("Found {0} still existing articles for shop {1} ({2}) on {3}", found.ToString(),
                                            shop.Name,
                                            shop.Id,
                                            shop.Marketplace);
                                        count += found;
                                    }, JTLAccess.Load(unicorn, shop));
                                }
                                 catch (Exception ex)
                                {
                                    Log.Error("Could not check {0} for deleted artikel", shop);
                                    Log.Error(ex);
                                }
                            }
                        }
                        else
                        {
                            // This branch reads shopSettings without the null test that the other
                            // branch makes.
                            if (shopSettings.SearchNewArtikel)
                            {
                                try
                                {
                                    DatabaseConnector.DoWith(wawi =>
                                    {
                                        Log.Info("TaskDetectUntrackedArtikel for shop {0} ({1}) on {2}",
                                            shop.Name,
                                            shop.Id,
                                            shop.Marketplace);

                                        // Check does its own clearing and filling of
                                        // TExistingArtikel, the same as CheckShops.
                                        var found = Check(wawi, unicorn, shop, UArtikel.GetIds(unicorn, shop));
                                        Log.Info("Found {0} untracked articles for shop {1} ({2}) on {3}", found.ToString(),
                                            shop.Name,
                                            shop.Id,
                                            shop.Marketplace);
                                        count += found;
                                    }, JTLAccess.Load(unicorn, shop));
                                }
                                catch (Exception ex)
                                {
                                    Log.Error("Could not check {0} for missing artikel", shop);
                                    Log.Error(ex);
                                }
                            }
                            else
                            {
                                Log.Info("TaskDetectUntrackedArtikel: SearchNewArtikel is disabled for shop {0} ({1}) on {2}",
                                    shop.Name,
                                    shop.Id,
                                    shop.Marketplace);
                            }
                        }
                    }
                }, new UnicornLogin());
                return count;
            }
        }

        /// <summary>
        /// Refreshes LastCheck for tracked items that the ERP shop numbered ShopInsteadOfTrigger no
        /// longer holds (draderel_vExistingShopArtikel) and re-evaluates the Delete action for them.
        /// </summary>
        private int CheckShops(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, ShopSettings shopSettings, IEnumerable<long> artikelIds)
        {
            var marketplace = MarketplaceConnectors.Create(shop);
            marketplace.OnCreate();

            // Count uploaded artikel
            marketplace.CheckUploadedArticleCount();

            // Clearing before the insert keeps ids from an earlier shop or run out of the query;
            // clearing again after the loop leaves the table empty.
            TExistingArtikel.Clear(wawi);
            TExistingArtikel.Insert(wawi, artikelIds);

            var query = wawi.Select<VExistingShopArtikel>()
                .Where(VExistingShopArtikel.Columns.Shop, shopSettings.ShopInsteadOfTrigger);
            var list = query.Execute();

            Log.Info("Found {0} still existing article for shop {1}", list.Count, shop.Id);

            // Update lastcheck timestamp for all still existing articles
            foreach (var wawiArtikel in list)
            {
                // Rows with an Id of 0 or less are skipped but still counted in the return value.
                if (wawiArtikel.Id > 0)
                {
                    var artikel = new Artikel()
                    {
                        WawiId = wawiArtikel.Id
                    };
                    
                    // Only records that are already tracked are updated; unlike Check, none are
                    // created here.
                    var uArtikel = UArtikel.GetFromWawiId(unicorn, shop, artikel);
                    
                    if (uArtikel != null)
                    {
                        // LastCheck takes artikel.LastCheck and falls back to DateTime.Now when
                        // that is null.
                        UArtikel.Update(unicorn, shop, artikel, uA => uA.LastCheck = artikel.LastCheck ?? DateTime.Now, "TaskDetectUntrackedArtikel.Check()");

                        // The limit flag is true at or above the maximum; for example, 500
                        // uploaded with a maximum of 500 gives true.
                        UArtikel.CheckAction(unicorn, shop, artikel, marketplace.UploadedArticleCount >= marketplace.MaxArticleOnMarketplace,
                            ActionValue.Delete, false, false, true, uArtikel, "TaskDetectUntrackedArtikel.Check (at existing article)");
                    }
                }
            }
            TExistingArtikel.Clear(wawi);
            return list.Count;
        }

        // Finds all Artikel in Wawi that are not tracked by Draderel
        private int Check(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, IEnumerable<long> artikelIds)
        {
            var marketplace = MarketplaceConnectors.Create(shop);
            marketplace.OnCreate();

            // Count uploaded artikel
            marketplace.CheckUploadedArticleCount();

            TExistingArtikel.Clear(wawi);
            TExistingArtikel.Insert(wawi, artikelIds);

            // Filters on ArtikelNr, while the second query below filters on ID.
            var query = wawi.Select<VNotExistingArtikel>()
                .Where(VNotExistingArtikel.Columns.ArtikelNr, " % " + max + " = ", id);
            var notExisting = query.Execute();

            Log.Info("Found {0} not existing article for shop {1}", notExisting.Count, shop.Id);
            Log.Info("Found {0} uploaded article for shop {1}", marketplace.UploadedArticleCount, shop.Id);

            // Add new articles if not already uploaded/queued
            foreach (var wawiArtikel in notExisting)
            {
                // Each result of New raises the local UploadedArticleCount. Later rows in the same
                // loop therefore see the limit approach: with 499 uploaded and a maximum of 500,
                // the first New makes it 500 and every row after it is checked with the limit flag
                // set.
                if (UArtikel.CheckAction(unicorn, shop, new Artikel()
                {
                    WawiId = wawiArtikel.Id
                }, marketplace.UploadedArticleCount >= marketplace.MaxArticleOnMarketplace, ActionValue.New, false, false, true, null, "TaskDetectUntrackedArtikel.Check (at NOT existing article)") == ActionValue.New)
                {
                    marketplace.UploadedArticleCount++;
                }

                // Once the limit is reached, the warning repeats on every remaining row.
                if (marketplace.UploadedArticleCount >= marketplace.MaxArticleOnMarketplace)
                {
                    Log.Warning("Shop {0} has more uploaded article ({1}) than marketplace allows ({2})", shop, marketplace.UploadedArticleCount, marketplace.MaxArticleOnMarketplace);
                }
            }

            var existingQuery = wawi.Select<VExistingArtikel>()
                .Where(VExistingArtikel.Columns.ID, " % " + max + " = ", id);
            var stillExisting = existingQuery.Execute();

            Log.Info("Found {0} still existing article for shop {1}", stillExisting.Count, shop.Id);

            // Update lastcheck timestamp for all still existing articles
            foreach (var wawiArtikel in stillExisting)
            {
                var artikel = new Artikel()
                {
                    WawiId = wawiArtikel.Id
                };
                // Creates a tracking record when none exists. Records marked Emulated get their
                // LastCheck updated but skip the Delete re-evaluation.
                var uArtikel = UArtikel.GetOrCreate(unicorn, shop, artikel);
                UArtikel.Update(unicorn, shop, artikel, uA => uA.LastCheck = artikel.LastCheck ?? DateTime.Now, "TaskDetectUntrackedArtikel.Check()");
                if (!uArtikel.Emulated)
                {
                    UArtikel.CheckAction(unicorn, shop, artikel, marketplace.UploadedArticleCount >= marketplace.MaxArticleOnMarketplace,
                        ActionValue.Delete, false, false, true, uArtikel, "TaskDetectUntrackedArtikel.Check (at existing article)");
                }
            }
            TExistingArtikel.Clear(wawi);
            // The sum counts both queries' rows, whatever CheckAction decided for them.
            return notExisting.Count + stillExisting.Count;
        }

        /// <summary>
        /// Only id is compared, so instances with the same id but a different max or flag are
        /// equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is TaskDetectUntrackedArtikel && ((TaskDetectUntrackedArtikel)obj).id == id;
        }

        public override int GetHashCode()
        {
            // Built from the type name and id, so instances that are equal under Equals also get
            // the same hash.
            return (this.GetType().Name + ":" + this.id).GetHashCode();
        }
    }
}
