/*
 * Scans each eligible shop for "ghosts", meaning mismatches between what the marketplace reports
 * and what the unicorn database tracks, and then removes them. DoWork picks the shops and runs
 * CheckShop and then Delete for each one. CheckShop fetches every marketplace article and checks
 * it, and each of its images, against the tracking records. It also checks the tracked image
 * records against the marketplace. Every mismatch goes into a CheckResult, which is the only state
 * the two methods share. Delete then removes those items from the marketplace and the database,
 * and deleting articles first lets it skip separate marketplace deletes for their images.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Marketplace;
using Draderel.Utils;

namespace Draderel.Scheduler.Tasks
{
    public class TaskDetectGhosts : Executor.Task
    {
        /// <summary>
        /// Holds the totals scanned in each direction, a tally of errors per status text, and the
        /// flagged items with their status text.
        /// </summary>
        public class CheckResult
        {
            public int ArtikelCount { get; set; } = 0;
            public int ArtikelBildCount { get; set; } = 0;
            public int UArtikelBildCount { get; set; } = 0;
            public Dictionary<string, int> ArtikelErrorCount { get; private set; } = new Dictionary<string, int>();
            public Dictionary<string, int> ArtikelBildErrorCount { get; private set; } = new Dictionary<string, int>();
            public Dictionary<string, int> UArtikelBildErrorCount { get; private set; } = new Dictionary<string, int>();

            public Dictionary<Artikel, string> ArtikelErrors { get; private set; } = new Dictionary<Artikel, string>();
            public Dictionary<Tuple<Artikel, ArtikelBild>, string> ArtikelBildErrors { get; private set; } = new Dictionary<Tuple<Artikel, ArtikelBild>, string>();
            public Dictionary<Tuple<Artikel, UArtikel>, string> UArtikelBildErrors { get; private set; } = new Dictionary<Tuple<Artikel, UArtikel>, string>();
            /// <summary>
            /// Starts at 0 and only goes up inside one CheckResult, so the flagged articles get
            /// WawiId 0, 1, 2 and so on, in the order they are reported.
            /// </summary>
            private int fakeWawiId;

            public void SetError(Artikel artikel, string status)
            {
                artikel.WawiId = fakeWawiId++;
                // Get supplies 0 for a status not yet seen, so two "missing" articles leave
                // ArtikelErrorCount["missing"] at 2.
                ArtikelErrorCount[status] = ArtikelErrorCount.Get(status, 0) + 1;
                // The indexer replaces the status of a key already present rather than throwing.
                ArtikelErrors[artikel] = status;
            }
            public void SetError(Artikel artikel, ArtikelBild artikelBild, string status)
            {
                ArtikelBildErrorCount[status] = ArtikelBildErrorCount.Get(status, 0) + 1;
                // Tuple equality compares its components, so the same article and image pair maps
                // to one key.
                ArtikelBildErrors[new Tuple<Artikel, ArtikelBild>(artikel, artikelBild)] = status;
            }
            public void SetError(Artikel artikel, UArtikel uArtikelBild, string status)
            {
                UArtikelBildErrorCount[status] = UArtikelBildErrorCount.Get(status, 0) + 1;
                UArtikelBildErrors[new Tuple<Artikel, UArtikel>(artikel, uArtikelBild)] = status;
            }
        }

        protected override int DoWork()
        {
            int count = 0;

            DatabaseConnector.DoWith(unicorn =>
            {
                foreach (var shop in UShop.GetActiveShops(unicorn, false))
                {
                    var settings = ShopSettings.Load(unicorn, shop);
                    // Both DetectGhosts and SyncArtikel must be on, or the shop is skipped.
                    if (!settings.DetectGhosts || !settings.SyncArtikel)
                        continue;
                    // Shops created less than seven days ago are skipped; for example, one created
                    // three days ago is not checked.
                    if (settings.Created >= DateTime.Now.AddDays(-7))
                        continue;
                    var result = CheckShop(unicorn, shop);
                    // This adds the number of marketplace articles scanned, not the number
                    // deleted.
                    count += result.ArtikelCount;
                    Delete(unicorn, shop, result);
                }
            }, new UnicornLogin());


            return count;
        }

        public static CheckResult CheckShop(DatabaseConnector unicorn, UShop shop)
        {
            CheckResult checkResult = new CheckResult();

            // Delete builds its own connector in the same two steps.
            var marketplace = MarketplaceConnectors.Create(shop);
            marketplace.OnCreate();

            marketplace.GetArtikel(artikel =>
            {
                checkResult.ArtikelCount++;
                // Progress is logged at 100, 200 and so on.
                if (checkResult.ArtikelCount % 100 == 0)
                    Log.Verbose("Count: " + checkResult.ArtikelCount);
                string status = null;
                // When this returns false the article is recorded as "missing"; when it returns
                // true, the Status on artikel is tested after the call.
                if (UArtikel.UpdateFromShopId(unicorn, shop, artikel))
                {
                    if (artikel.Status != StatusValue.Active && artikel.Status != StatusValue.New && artikel.Status != StatusValue.Pending)
                    {
                        // The status text joins Action and Status with a slash.
                        status = artikel.Action + "/" + artikel.Status;
                    }
                }
                else
                {
                    status = "missing";
                }
                if (status != null)
                {
                    Log.Verbose($"{artikel} is not uploaded in database ({status})");
                    checkResult.SetError(artikel, status);
                }

                // The status variable is reused, so each image starts again from null.
                foreach (var artikelBild in artikel.ArtikelBilder)
                {
                    status = null;
                    checkResult.ArtikelBildCount++;
                    // There are three outcomes. If the image is found together with its article,
                    // its own status is tested. If it is found only by the image alone, it is "not
                    // mapped correctly". If neither lookup finds it, it is "missing".
                    if (UArtikel.UpdateFromShopId(unicorn, shop, artikel, artikelBild))
                    {
                        // This tests the image's own status, and the reported text comes from
                        // the image's Action and Status.
                        if (artikelBild.Status != StatusValue.Active && artikelBild.Status != StatusValue.New && artikelBild.Status != StatusValue.Pending)
                        {
                            status = artikelBild.Action + "/" + artikelBild.Status;
                        }
                    }
                    else if(UArtikel.UpdateFromShopId(unicorn, shop, artikelBild))
                    {
                        status = "not mapped correctly";
                    }
                    else
                    {
                        status = "missing";
                    }
                    if (status != null)
                    {
                        Log.Verbose($"{artikelBild} is not uploaded in database ({status})");
                        checkResult.SetError(artikel, artikelBild, status);
                    }
                }
                // This is the reverse check. It walks the tracked image records of this article in
                // the database and flags those that are Active there but have no marketplace image
                // with the same ShopId.
                UArtikel.ForAll<ArtikelBild>(unicorn, shop, artikel, uArtikel =>
                {
                    checkResult.UArtikelBildCount++;
                    // status is captured from the enclosing scope, so it is reset for each record.
                    status = null;
                    var uArtikelBild = uArtikel.ToSubArtikel<ArtikelBild>();
                    if (uArtikelBild.Status == StatusValue.Active && !artikel.ArtikelBilder.Exists(bild => bild.ShopId == uArtikelBild.ShopId))
                    {
                        status = uArtikelBild.Action + "/" + uArtikelBild.Status;
                    }
                    if (status != null)
                    {
                        Log.Verbose($"{artikel} {uArtikelBild} is not uploaded on marketplace ({status})");
                        checkResult.SetError(artikel, uArtikel, status);
                    }
                });
            }, false);
            return checkResult;
        }

        /// <summary>
        /// Runs three passes in a fixed order: articles first, then images, then database-only
        /// image records. Articles must go first because their ShopIds, collected in deleted,
        /// suppress the marketplace delete of their images.
        /// </summary>
        public static void Delete(DatabaseConnector unicorn, UShop shop, CheckResult result)
        {
            var marketplace = MarketplaceConnectors.Create(shop);
            marketplace.OnCreate();

            List<string> deleted = new List<string>();
            foreach (var pair in result.ArtikelErrors)
            {
                var artikel = pair.Key;
                try
                {
                    // The success callback records the ShopId and the error callback only logs the
                    // joined messages. UArtikel.Delete runs after either callback, and is skipped
                    // only when DeleteeArtikel throws.
                    marketplace.DeleteeArtikel(artikel, s =>
                    {
                        deleted.Add(artikel.ShopId);
                        Log.Verbose($"Deleted {artikel} from shop");
                    }, e =>
                    {
                        Log.Verbose($"Could not delete {artikel} from shop: {e.ToArray().Implode("; ")}");
                    });
                    UArtikel.Delete(unicorn, shop, artikel);
                }
                catch (Exception ex)
                {
                    Log.Verbose($"Could not delete {artikel}: {ex.Message}");
                }
            }
            foreach (var pair in result.ArtikelBildErrors)
            {
                var artikel = pair.Key.Item1;
                var artikelBild = pair.Key.Item2;
                // If the parent article was deleted on the marketplace, the image is not deleted
                // there separately, but its database record is still removed below.
                if (!deleted.Contains(artikel.ShopId))
                {
                    marketplace.DeleteeArtikelBild(artikel, artikelBild, s =>
                    {
                        Log.Verbose($"Deleted {artikel} from shop");
                    }, e =>
                    {
                        Log.Verbose($"Could not delete {artikel} from shop: {e.ToArray().Implode("; ")}");
                    });
                }
                UArtikel.DeleteWithShopId(unicorn, shop, artikelBild);
            }
            foreach (var pair in result.UArtikelBildErrors)
            {
                var artikel = pair.Key.Item1;
                // uBild is used only for the log message.
                var uBild = pair.Key.Item2.ToSubArtikel<ArtikelBild>();
                // These records exist only in the database, so no marketplace call is made.
                unicorn.Delete(pair.Key.Item2).Execute();
                Log.Verbose($"Deleted {artikel} {uBild} from database");
            }
        }
    }
}
