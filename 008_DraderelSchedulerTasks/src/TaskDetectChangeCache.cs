/*
 * Scans the merchandise-system change sources for articles, categories and customer groups and,
 * shop by shop, asks UArtikel.CheckAction whether each affected article needs an action, while
 * keeping each marketplace's article count against its maximum. DoWork opens one Unicorn
 * connection. When the app settings enable shop-based detection, it walks each shop's own article
 * and category queues over that shop's Wawi connection. It then groups active, article-syncing
 * shops by JtlAccess so each database is opened once, and processes the view-based change caches
 * (only when that setting is off) and the customer-group changes. Handled entries go to SetFinish
 * or VChangeCache.Delete in batches of up to 100, and the method returns how many checks finished
 * without throwing.
 */
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Marketplace;
using Draderel.Scheduler.Executor;
using Draderel.Utils;
using Draderel.Wawi.JTL.NewTable;
using Draderel.Wawi.JTL.Views;
using System;
using System.Collections.Generic;

namespace Draderel.Scheduler.Tasks
{
    /// <summary>
    /// A scheduler task whose two flags, fixed at construction, narrow what DoWork examines on each
    /// run.
    /// </summary>
    public class TaskDetectChangeCache : Task
    {
        /// <summary>
        /// When true, DoWork skips the full article sets, every category pass, the customer-group
        /// pass and the rescheduling of shops that hold no articles yet, leaving only the quick
        /// article changes.
        /// </summary>
        public bool OnlyQuickChanges;
        /// <summary>
        /// Read only in the shop-queue stage, where it enables the category pass together with
        /// !OnlyQuickChanges and the shop's SyncKategorien; the view-based category pass does not
        /// look at it.
        /// </summary>
        public bool KategorieChanges;

        public TaskDetectChangeCache(bool onlyQuickChanges, bool kategorieChanges)
        {
            this.OnlyQuickChanges = onlyQuickChanges;
            this.KategorieChanges = kategorieChanges;
            // The identifier embeds both flags, so tasks built with different settings get
            // different names; for (true, false) it reads
            // TaskIdentifierName.OnlyQuickChanges=True.KategorieChanges=False.
            ExceptionUtils.DoCatched(() =>
            {
                this.TaskIdentifierName =
                    string.Format(
                        "TaskIdentifierName.OnlyQuickChanges={0}.KategorieChanges={1}",
                        this.OnlyQuickChanges ? "True" : "False",
                        this.KategorieChanges ? "True" : "False");
            }, false);
        }

        /// <summary>
        /// Returns the number of per-item checks that completed without an exception. A failing
        /// item is logged and its loop moves on, so the result counts processed checks, not
        /// inserted articles.
        /// </summary>
        protected override int DoWork()
        {
            int count = 0;

            // All work runs inside one Unicorn connection opened with a fresh UnicornLogin. The
            // Wawi connections below are nested inside it, so unicorn stays usable for every check
            // and counter lookup.
            DatabaseConnector.DoWith((unicorn) =>
            {
                var appSettings = SettingsConnector.LoadSettings(unicorn);
                // Called once per run, before any shop is visited and whichever stages follow.
                UArtikel.CheckSonderPreisDatum(unicorn);

                // The same shop list feeds the shop-queue stage and the grouping by JtlAccess
                // further down.
                var shops = UShop.GetShops(unicorn, false);
                // Shop-queue stage: changes are read per shop from TArtikelShop and TKategorieShop
                // through the shop's ShopInsteadOfTrigger. When the setting is off, this whole
                // block is skipped and the view-based caches below are used instead.
                if (appSettings.UseShopInsteadOfTrigger)
                {
                    foreach (var shop in shops)
                    {
                        // Each shop has its own try, so a failure in its settings, connector
                        // creation or connection drops only that shop, logged as a warning.
                        try
                        {
                            var shopSettings = ShopSettings.Load(unicorn, shop);
                            List<long> ids = new List<long>();
                            // The limit counters are created per shop here, so they start fresh
                            // for each shop and are shared by that shop's quick, full and category
                            // passes.
                            Dictionary<UShop, long> maxCounts = new Dictionary<UShop, long>();
                            Dictionary<UShop, long> currentCounts = new Dictionary<UShop, long>();
                            // wawiShop is used for GetQuick and every SetFinish; GetFull,
                            // TKategorieShop.GetFull and ReSheduleShopAllArtikel build their own
                            // WawiShop from the same ShopInsteadOfTrigger value.
                            WawiShop wawiShop = new WawiShop(shopSettings.ShopInsteadOfTrigger);
                            // The connector starts as null and is created by whichever pass runs
                            // first, so a shop with neither SyncArtikel nor SyncKategorien never
                            // gets one.
                            MarketplaceConnector marketplace = null;
                            if (shopSettings.ShopAktiv && shopSettings.SyncArtikel)
                            {
                                // marketplace was set to null just above, so this branch creates
                                // it here; the same check in the category pass reuses the
                                // connector when this block already ran.
                                if (marketplace == null)
                                {
                                    marketplace = MarketplaceConnectors.Create(shop);
                                    marketplace.OnCreate();
                                    // The connector is initialised with OnCreate and then
                                    // CheckUploadedArticleCount before any limit lambda reads
                                    // MaxArticleOnMarketplace; the category pass keeps the same
                                    // order.
                                    marketplace.CheckUploadedArticleCount();
                                }
                                // The Wawi connection comes from this shop's JtlAccess, so in this
                                // stage each shop opens its own connection even when several shops
                                // share one database.
                                DatabaseConnector.DoWith((wawi) =>
                                {
                                    // A shop with no articles in Unicorn yet gets all of its
                                    // articles rescheduled in its queue before the quick and full
                                    // sets are read; quick-only runs never do this.
                                    if (!OnlyQuickChanges && UArtikel.GetCountAll(unicorn, shop) == 0)
                                    {
                                        TArtikelShop.ReSheduleShopAllArtikel(wawi, new WawiShop(shopSettings.ShopInsteadOfTrigger));
                                    }

                                    Dictionary<Artikel, ActionValue> dict = new Dictionary<Artikel, ActionValue>();
                                    try
                                    {
                                        // If reading the quick set throws, the warning is logged
                                        // and dict stays empty, so the loop does nothing and the
                                        // SetFinish after it receives an empty list.
                                        dict = TArtikelShop.GetQuick(wawi, wawiShop);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Warning(e);
                                    }
                                    foreach (var pair in dict)
                                    {
                                        try
                                        {
                                            // The marketplace maximum comes from maxCounts for
                                            // this shop; when the shop has no entry yet, the
                                            // lambda reads MaxArticleOnMarketplace from the
                                            // connector and logs a failing read as a warning.
                                            long maxCount = maxCounts.GetOrCreateValue(shop, () =>
                                            {
                                                try
                                                {
                                                    maxCounts[shop] = marketplace.MaxArticleOnMarketplace;
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.Warning(e);
                                                }

                                                return marketplace.MaxArticleOnMarketplace;
                                            });
                                            // currentCount starts as the number of articles
                                            // Unicorn holds for the shop and afterwards picks up
                                            // the running value written back below after each
                                            // insert.
                                            long currentCount = currentCounts.GetOrCreateValue(shop, () =>
                                            {
                                                return UArtikel.GetCountAll(unicorn, shop);
                                            });

                                            Artikel artikel = pair.Key;
                                            // CheckAction gets the limit flag currentCount >=
                                            // maxCount, the change's ActionValue and a Vako flag.
                                            // Because && binds tighter than ||, that flag is true
                                            // for a Vako article when the marketplace supports
                                            // Vakos, or supports EmulatedVakos and the shop forces
                                            // them. Only a returned Insert moves the counter.
                                            if (UArtikel.CheckAction(unicorn, shop, artikel, currentCount >= maxCount, pair.Value, true, artikel.IsVako && (marketplace.Supports(Features.Vakos) || marketplace.Supports(Features.EmulatedVakos) && shopSettings.ForceEmulatedVakos), true, null, "TaskDetectChanges (at article changes (quick))") == ActionValue.Insert)
                                            {
                                                try
                                                {
                                                    // Storing the bumped count lets the next change see
                                                    // the new total: with a maximum of 500 and 499
                                                    // articles, the first insert stores 500 and the next
                                                    // check gets the limit flag true.
                                                    currentCounts[shop] = (currentCount + 1);
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.Warning(e);
                                                }
                                            }

                                            // count rises only when the whole check finished; an
                                            // exception jumps to the catch and skips it.
                                            count++;
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Error("Could not check {0} for missing artikel", shop);
                                            Log.Error(e);
                                        }
                                        try
                                        {
                                            // The id bookkeeping has its own try after the check,
                                            // so an article is queued for SetFinish even when its
                                            // check threw. Each WawiId is added once, and at 100
                                            // ids the batch is flushed and a new list started: 250
                                            // distinct articles flush at 100 and 200, and the last
                                            // 50 go out after the loop.
                                            if (!ids.Contains(pair.Key.WawiId))
                                            {
                                                ids.Add(pair.Key.WawiId);
                                                if (ids.Count >= 100)
                                                {
                                                    TArtikelShop.SetFinish(wawi, ids, wawiShop);
                                                    ids = new List<long>();
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Warning(e);
                                        }
                                    }
                                    // Flushes the remainder, which is empty when nothing was read
                                    // or the count was an exact multiple of 100.
                                    TArtikelShop.SetFinish(wawi, ids, wawiShop);


                                    // Full pass: the same flow as the quick pass over
                                    // TArtikelShop.GetFull. It reuses the shop's counters, so
                                    // inserts from the quick pass already count toward the limit;
                                    // ids restarts because the quick ids were flushed.
                                    if (!OnlyQuickChanges)
                                    {
                                        ids = new List<long>();
                                        dict = new Dictionary<Artikel, ActionValue>();
                                        try
                                        {
                                            dict =
                                                TArtikelShop.GetFull(wawi, new WawiShop(shopSettings.ShopInsteadOfTrigger));
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Warning(e);
                                        }
                                        foreach (var pair in dict)
                                        {
                                            try
                                            {
                                                long maxCount = maxCounts.GetOrCreateValue(shop, () =>
                                                {
                                                    try
                                                    {
                                                        maxCounts[shop] = marketplace.MaxArticleOnMarketplace;
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        Log.Warning(e);
                                                    }

                                                    return marketplace.MaxArticleOnMarketplace;
                                                });
                                                long currentCount = currentCounts.GetOrCreateValue(shop, () =>
                                                {
                                                    return UArtikel.GetCountAll(unicorn, shop);
                                                });


                                                Artikel artikel = pair.Key;
                                                // Differs from the quick call only in passing false
                                                // in the eighth position and in its description
                                                // text.
                                                if (UArtikel.CheckAction(unicorn, shop, artikel, currentCount >= maxCount, pair.Value, true, artikel.IsVako && (marketplace.Supports(Features.Vakos) || marketplace.Supports(Features.EmulatedVakos) && shopSettings.ForceEmulatedVakos), false, null, "TaskDetectChangeCache (at article changes (lazy))") == ActionValue.Insert)
                                                {
                                                    try
                                                    {
                                                        currentCounts[shop] = (currentCount + 1);
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        Log.Warning(e);
                                                    }
                                                }

                                                count++;
                                            }
                                            catch (Exception e)
                                            {
                                                Log.Error("Could not check {0} for missing artikel", shop);
                                                Log.Error(e);
                                            }
                                            try
                                            {
                                                if (!ids.Contains(pair.Key.WawiId))
                                                {
                                                    ids.Add(pair.Key.WawiId);
                                                    if (ids.Count >= 100)
                                                    {
                                                        TArtikelShop.SetFinish(wawi, ids, wawiShop);
                                                        ids = new List<long>();
                                                    }
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                Log.Warning(e);
                                            }
                                        }
                                        TArtikelShop.SetFinish(wawi, ids, wawiShop); // Full
                                    }

                                }, shopSettings.JtlAccess);
                            }

                            // The category pass needs a full run, KategorieChanges and an active
                            // shop syncing categories. It does not require SyncArtikel, so the
                            // connector may be created here for the first time.
                            if (!OnlyQuickChanges && KategorieChanges
                                && shopSettings.ShopAktiv && shopSettings.SyncKategorien)
                            {
                                if (marketplace == null)
                                {
                                    marketplace = MarketplaceConnectors.Create(shop);
                                    marketplace.OnCreate();
                                    marketplace.CheckUploadedArticleCount();
                                }
                                // Kategorien
                                DatabaseConnector.DoWith((wawi) =>
                                {
                                    // Reuses the outer ids variable, reset here, and flushes
                                    // category ids through TKategorieShop.SetFinish instead of the
                                    // article queue.
                                    ids = new List<long>();
                                    Dictionary<Kategorie, ActionValue> dict = new Dictionary<Kategorie, ActionValue>();
                                    try
                                    {
                                        // A failing read is logged as an error here, not as a
                                        // warning, and leaves the pass with nothing to do.
                                        dict = TKategorieShop.GetFull(wawi, new WawiShop(shopSettings.ShopInsteadOfTrigger));
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error(e);
                                    }
                                    foreach (var pair in dict)
                                    {
                                        try
                                        {
                                            long maxCount = maxCounts.GetOrCreateValue(shop, () =>
                                            {
                                                try
                                                {
                                                    maxCounts[shop] = marketplace.MaxArticleOnMarketplace;
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.Warning(e);
                                                }
                                                return marketplace.MaxArticleOnMarketplace;
                                            });
                                            // currentCount is read once per changed category and
                                            // then advanced locally while that category's tree is
                                            // walked.
                                            long currentCount = currentCounts.GetOrCreateValue(shop, () =>
                                            {
                                                return UArtikel.GetCountAll(unicorn, shop);
                                            });
                                            Kategorie kat = pair.Key;

                                            // Visit calls the lambda for each node of the
                                            // category's child tree. Within each node, only
                                            // articles that Unicorn already knows for the shop are
                                            // re-checked, with ActionValue.Manually and the app's
                                            // UseShopInsteadOfTrigger flag.
                                            TKategorie.GetChildrenTree(wawi, unicorn, shop, kat, shopSettings).Visit((k) =>
                                            {
                                                foreach (var artikel in TKategorie.GetArtikel(wawi, unicorn, shop, k))
                                                {
                                                    try
                                                    {
                                                        UArtikel uArtikel = null;
                                                        // Lookup errors are swallowed by DoCatched and leave
                                                        // uArtikel null, so an article that cannot be
                                                        // resolved is skipped rather than aborting the node.
                                                        ExceptionUtils.DoCatched(() =>
                                                        {
                                                            uArtikel = UArtikel.GetFromWawiId(unicorn, shop, artikel);
                                                        }, false);
                                                        if (uArtikel != null)
                                                        {
                                                            // This Vako flag also requires
                                                            // UseShopInsteadOfTrigger, which is always true
                                                            // inside this stage, so it reduces to the same test
                                                            // as in the article passes.
                                                            if (UArtikel.CheckAction(unicorn, shop, artikel, currentCount >= maxCount, ActionValue.Manually, appSettings.UseShopInsteadOfTrigger, appSettings.UseShopInsteadOfTrigger && artikel.IsVako && (marketplace.Supports(Features.Vakos) || marketplace.Supports(Features.EmulatedVakos) && shopSettings.ForceEmulatedVakos), true, null, "TaskDetectChangeCache (at kategorie changes)") == ActionValue.Insert)
                                                            {
                                                                // Only the local counter moves inside the article
                                                                // loop; it is written back to currentCounts once per
                                                                // visited node below.
                                                                currentCount++;
                                                            }
                                                        }
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        // A failing article is logged and the node continues
                                                        // with its next article.
                                                        Log.Warning(e);
                                                    }
                                                }

                                                try
                                                {
                                                    currentCounts[shop] = currentCount;
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.Warning(e);
                                                }
                                            });

                                            // count rises once per category, not once per article
                                            // in its tree.
                                            count++;
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Error("Could not check {0} for missing artikel", shop);
                                            Log.Error(e);
                                        }
                                        try
                                        {
                                            if (!ids.Contains(pair.Key.WawiId))
                                            {
                                                ids.Add(pair.Key.WawiId);
                                                if (ids.Count >= 100)
                                                {
                                                    TKategorieShop.SetFinish(wawi, ids, wawiShop);
                                                    ids = new List<long>();
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Warning(e);
                                        }
                                    }
                                    TKategorieShop.SetFinish(wawi, ids, wawiShop);
                                }, shopSettings.JtlAccess);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Warning(e);
                        }
                    }
                }

                // The second stage runs whatever UseShopInsteadOfTrigger says. Active,
                // article-syncing shops are grouped by JtlAccess, so shops sharing a Wawi database
                // share one connection and one read of each change view; the Contains check keeps
                // each shop listed once per access.
                Dictionary<JTLAccess, List<UShop>> dictAccess = new Dictionary<JTLAccess, List<UShop>>();
                foreach (var shop in shops)
                {
                    // Settings are loaded again here, separately from the first stage.
                    ShopSettings shopSettings = ShopSettings.Load(unicorn, shop);
                    if (shopSettings.ShopAktiv && shopSettings.SyncArtikel)
                    {
                        if (dictAccess.ContainsKey(shopSettings.JtlAccess))
                        {
                            if (!dictAccess[shopSettings.JtlAccess].Contains(shop))
                            {
                                dictAccess[shopSettings.JtlAccess].Add(shop);
                            }
                        }
                        else
                        {
                            dictAccess.Add(shopSettings.JtlAccess, new List<UShop> { shop });
                        }
                    }
                }
                // Each access group has its own try; a failing connection or an unguarded step
                // drops the whole group and logs the access key.
                foreach (var pair in dictAccess)
                {
                    try
                    {
                        DatabaseConnector.DoWith((wawi) =>
                        {
                            // Counters and ids are created per access group, so each shop's limit
                            // state is read again from Unicorn here instead of carrying over from
                            // the first stage.
                            Dictionary<UShop, long> maxCounts = new Dictionary<UShop, long>();
                            Dictionary<UShop, long> currentCounts = new Dictionary<UShop, long>();
                            List<long> ids = new List<long>();
                            // The view-based article and category caches are read only when shops
                            // are not used instead of triggers; the customer-group pass further
                            // down runs in both modes.
                            if (!appSettings.UseShopInsteadOfTrigger)
                            {
                                Dictionary<Artikel, ActionValue> dict = new Dictionary<Artikel, ActionValue>();
                                try
                                {
                                    dict = VArtikelQuick.GetAll(wawi);
                                }
                                catch (Exception e)
                                {
                                    Log.Warning(e);
                                }
                                ids = new List<long>();
                                // The outer loop runs over changes and the inner one over the
                                // shops of the group: each change is checked once per shop, and
                                // only then is its WawiId queued for deletion from the change
                                // cache.
                                foreach (var pair2 in dict)
                                {
                                    foreach (var shop in pair.Value)
                                    {
                                        try
                                        {
                                            long maxCount = maxCounts.GetOrCreateValue(shop, () =>
                                            {
                                                // Here the connector is created inside the maximum
                                                // lambda and used only for that read; the checks in
                                                // this pass pass false for the Vako flag and never
                                                // query the connector otherwise.
                                                var marketplace = MarketplaceConnectors.Create(shop);
                                                marketplace.OnCreate();

                                                try
                                                {
                                                    maxCounts[shop] = marketplace.MaxArticleOnMarketplace;
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.Warning(e);
                                                }
                                                return marketplace.MaxArticleOnMarketplace;
                                            });
                                            long currentCount = currentCounts.GetOrCreateValue(shop, () =>
                                            {
                                                return UArtikel.GetCountAll(unicorn, shop);
                                            });

                                            Artikel artikel = pair2.Key;
                                            // Quick changes are checked with ActionValue.Always
                                            // instead of the value from the view, with the sixth
                                            // and seventh arguments false.
                                            if (UArtikel.CheckAction(unicorn, shop, artikel, currentCount >= maxCount, ActionValue.Always, false, false, true, null, "TaskDetectChangeCache (at article changes (quick))") == ActionValue.Insert)
                                            {
                                                try
                                                {
                                                    currentCounts[shop] = (currentCount + 1);
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.Warning(e);
                                                }
                                            }

                                            count++;
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Error("Could not check {0} for missing artikel", shop);
                                            Log.Error(e);
                                        }
                                    }
                                    try
                                    {
                                        // Deletion batches work as in the first stage but go
                                        // through VChangeCache.Delete. An id is queued once even
                                        // though it was checked for several shops, and it is still
                                        // queued when those checks threw.
                                        if (!ids.Contains(pair2.Key.WawiId))
                                        {
                                            ids.Add(pair2.Key.WawiId);
                                            if (ids.Count >= 100)
                                            {
                                                VChangeCache.Delete(wawi, ids);
                                                ids = new List<long>();
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Warning(e);
                                    }
                                }
                                // Deletes the last partial batch of quick-change ids, which may be
                                // empty.
                                VChangeCache.Delete(wawi, ids);

                                // The full article view and then the category view are read only
                                // on full runs; ids restarts after the quick flush.
                                if (!OnlyQuickChanges)
                                {
                                    ids = new List<long>();
                                    dict = new Dictionary<Artikel, ActionValue>();
                                    try
                                    {
                                        dict = VArtikel.GetAll(wawi);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Warning(e);
                                    }

                                    foreach (var pair2 in dict)
                                    {
                                        foreach (var shop in pair.Value)
                                        {
                                            try
                                            {
                                                long maxCount = maxCounts.GetOrCreateValue(shop, () =>
                                                {
                                                    var marketplace = MarketplaceConnectors.Create(shop);
                                                    marketplace.OnCreate();

                                                    try
                                                    {
                                                        maxCounts[shop] = marketplace.MaxArticleOnMarketplace;
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        Log.Warning(e);
                                                    }
                                                    return marketplace.MaxArticleOnMarketplace;
                                                });
                                                long currentCount = currentCounts.GetOrCreateValue(shop, () =>
                                                {
                                                    return UArtikel.GetCountAll(unicorn, shop);
                                                });

                                                Artikel artikel = pair2.Key;
                                                // The full view passes the change's own ActionValue
                                                // and false in the eighth position.
                                                if (UArtikel.CheckAction(unicorn, shop, artikel, currentCount >= maxCount, pair2.Value, false, false, false, null, "TaskDetectChangeCache (at article changes (lazy))") == ActionValue.Insert)
                                                {
                                                    try
                                                    {
                                                        currentCounts[shop] = (currentCount + 1);
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        Log.Warning(e);
                                                    }
                                                }

                                                count++;
                                            }
                                            catch (Exception e)
                                            {
                                                Log.Error("Could not check {0} for missing artikel", shop);
                                                Log.Error(e);
                                            }
                                        }
                                        try
                                        {
                                            if (!ids.Contains(pair2.Key.WawiId))
                                            {
                                                ids.Add(pair2.Key.WawiId);
                                                if (ids.Count >= 100)
                                                {
                                                    VChangeCache.Delete(wawi, ids);
                                                    ids = new List<long>();
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Warning(e);
                                        }
                                    }
                                    VChangeCache.Delete(wawi, ids); // Full

                                    {
                                        // Kategorien
                                        Dictionary<Kategorie, ActionValue> dict2 =
                                            new Dictionary<Kategorie, ActionValue>();
                                        try
                                        {
                                            // A failing category read is logged as an error and
                                            // leaves dict2 empty, so the category pass does
                                            // nothing.
                                            dict2 = VKategorie.GetAll(wawi);
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Error(e);
                                        }
                                        foreach (var pair2 in dict2)
                                        {
                                            foreach (var shop in pair.Value)
                                            {
                                                try
                                                {
                                                    // For every category and shop, settings are loaded
                                                    // and a new connector is created and initialised;
                                                    // maxCount still comes from maxCounts once the shop
                                                    // has an entry.
                                                    ShopSettings shopSettings = ShopSettings.Load(unicorn, shop);
                                                    MarketplaceConnector marketplace = MarketplaceConnectors.Create(shop);
                                                    marketplace.OnCreate();
                                                    marketplace.CheckUploadedArticleCount();

                                                    long maxCount = maxCounts.GetOrCreateValue(shop, () =>
                                                    {
                                                        try
                                                        {
                                                            maxCounts[shop] = marketplace.MaxArticleOnMarketplace;
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            Log.Warning(e);
                                                        }

                                                        return marketplace.MaxArticleOnMarketplace;
                                                    });
                                                    long currentCount = currentCounts.GetOrCreateValue(shop, () =>
                                                    {
                                                        return UArtikel.GetCountAll(unicorn, shop);
                                                    });
                                                    Kategorie kat = pair2.Key;

                                                    // Unlike the shop-queue category pass, every article
                                                    // in the tree is checked without first being looked
                                                    // up in Unicorn, and an exception from any article
                                                    // ends this category for this shop through the outer
                                                    // catch.
                                                    TKategorie.GetChildrenTree(wawi, unicorn, shop, kat, shopSettings).Visit((k) =>
                                                    {
                                                        foreach (var artikel in TKategorie.GetArtikel(wawi, unicorn, shop, k))
                                                        {
                                                            // UseShopInsteadOfTrigger is false whenever this
                                                            // pass runs, so the sixth argument and the Vako flag
                                                            // are both false here.
                                                            if (UArtikel.CheckAction(unicorn, shop, artikel, currentCount >= maxCount, ActionValue.Manually,
                                                                appSettings.UseShopInsteadOfTrigger,
                                                                appSettings.UseShopInsteadOfTrigger && artikel.IsVako && (marketplace.Supports(Features.Vakos) || marketplace.Supports(Features.EmulatedVakos) && shopSettings.ForceEmulatedVakos),
                                                                true, null, "TaskDetectChangeCache (at kategorie changes)") == ActionValue.Insert)
                                                            {
                                                                currentCount++;
                                                            }
                                                        }

                                                        try
                                                        {
                                                            // Writes the locally advanced count back once per
                                                            // visited node, so the next category starts from the
                                                            // updated total.
                                                            currentCounts[shop] = currentCount;
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            Log.Warning(e);
                                                        }
                                                    });

                                                    count++;
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.Error("Could not check {0} for missing artikel", shop);
                                                    Log.Error(e);
                                                }
                                            }
                                            try
                                            {
                                                if (!ids.Contains(pair2.Key.WawiId))
                                                {
                                                    ids.Add(pair2.Key.WawiId);
                                                    if (ids.Count >= 100)
                                                    {
                                                        VChangeCache.Delete(wawi, ids);
                                                        ids = new List<long>();
                                                    }
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                Log.Warning(e);
                                            }
                                        }
                                        // Deletes the last partial batch of category ids.
                                        VChangeCache.Delete(wawi, ids);
                                    }
                                }
                            }

                            // ids is reset before the customer-group pass, which runs on full runs
                            // in both modes.
                            ids = new List<long>();
                            if (!OnlyQuickChanges)
                            {
                                ids = new List<long>();
                                Dictionary<Kundengruppe, ActionValue> dict2 = new Dictionary<Kundengruppe, ActionValue>();
                                try
                                {
                                    // A failing read of the customer-group view is logged as an
                                    // error and leaves the pass empty; the final Delete then gets
                                    // an empty list.
                                    dict2 = VKundengruppe.GetAll(wawi);
                                }
                                catch (Exception e)
                                {
                                    Log.Error(e);
                                }
                                foreach (var pair2 in dict2)
                                {
                                    foreach (var shop in pair.Value)
                                    {
                                        try
                                        {
                                            // Kundengruppe
                                            ShopSettings shopSettings = ShopSettings.Load(unicorn, shop);
                                            // A new connector is created and initialised for every
                                            // changed group and shop, before the maximum is looked
                                            // up.
                                            MarketplaceConnector marketplace = MarketplaceConnectors.Create(shop);
                                            marketplace.OnCreate();
                                            marketplace.CheckUploadedArticleCount();

                                            long maxCount = maxCounts.GetOrCreateValue(shop, () =>
                                            {
                                                try
                                                {
                                                    maxCounts[shop] = marketplace.MaxArticleOnMarketplace;
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.Warning(e);
                                                }

                                                return marketplace.MaxArticleOnMarketplace;
                                            });
                                            long currentCount = currentCounts.GetOrCreateValue(shop, () =>
                                            {
                                                return UArtikel.GetCountAll(unicorn, shop);
                                            });
                                            Kundengruppe kat = pair2.Key;

                                            // Only a shop whose PreisAusKundengruppe equals the
                                            // changed group's WawiId is affected. For that shop,
                                            // every article Unicorn holds is converted and
                                            // re-checked with ActionValue.Manually; settings are
                                            // loaded a second time for this comparison.
                                            if (ShopSettings.Load(unicorn, shop).PreisAusKundengruppe == kat.WawiId)
                                            {
                                                UArtikel.ForAll(unicorn, shop, (uArtikel) =>
                                                {
                                                    Artikel artikel = uArtikel.ToArtikel();
                                                    if (UArtikel.CheckAction(unicorn, shop, artikel, currentCount >= maxCount, ActionValue.Manually,
                                                        appSettings.UseShopInsteadOfTrigger,
                                                        appSettings.UseShopInsteadOfTrigger && artikel.IsVako && (marketplace.Supports(Features.Vakos) || marketplace.Supports(Features.EmulatedVakos) && shopSettings.ForceEmulatedVakos),
                                                        true, null, "TaskDetectChangeCache (at kundengruppenchanges)") == ActionValue.Insert)
                                                    {
                                                        try
                                                        {
                                                            // The pre-increment stores the new count at once, so
                                                            // the next article's limit flag already sees it.
                                                            currentCounts[shop] = ++currentCount;
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            Log.Warning(e);
                                                        }
                                                    }
                                                });
                                            }
                                            // count rises for each group and shop whose check
                                            // completed, whether or not the shop matched the
                                            // group.
                                            count++;
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Error("Could not check {0} for Kundengruppe", shop);
                                            Log.Error(e);
                                        }
                                    }
                                    try
                                    {
                                        if (!ids.Contains(pair2.Key.WawiId))
                                        {
                                            ids.Add(pair2.Key.WawiId);
                                            if (ids.Count >= 100)
                                            {
                                                VChangeCache.Delete(wawi, ids);
                                                ids = new List<long>();
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Warning(e);
                                    }
                                }
                                // Deletes the last partial batch of customer-group ids.
                                VChangeCache.Delete(wawi, ids);
                            }

                        }, pair.Key);
                    }
                    catch (Exception e)
                    {
                        // Logged with the JtlAccess key, since the failure covers every shop of
                        // the group.
                        Log.Error("Could not check {0} for missing artikel", pair.Key);
                        Log.Error(e);
                    }
                }
            }, new UnicornLogin());

            // The total spans both stages: each completed article check per shop, each category
            // per shop and each customer group per shop.
            return count;
        }
    }
}
