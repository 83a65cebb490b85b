/*
 * Synchronises one article from the Wawi side to the configured marketplace and keeps its Unicorn
 * state record in step. HandleArtikel is the entry point. It either deletes the article
 * (QuickDelete) or filters it as active or inactive. Active articles get their details, addons and
 * modifiers loaded, are validated, have their categories checked, and then reach Next. Next picks
 * add, full update or quick update from the shared syncType, and hands Vako parents to CheckRest
 * instead. The add path loads pictures, applies the Bestandsstaffelung and default-stock rules,
 * respects the marketplace upload limit, and records success or error through UArtikel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

using Draderel.Common;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Marketplace;
using Draderel.Utils;
using Draderel.Wawi;
using Draderel.Wawi.JTL.NewTable;

namespace Draderel.Scheduler.Tasks
{
    public partial class TaskSyncArtikel : TaskArtikel
    {
        private void HandleArtikel(Artikel artikel, ActionValue action)
        {
            if (artikel == null)
            {
                Log.Warning("Could not handle article, articleobject was null");
            }

            Log.Verbose("HandleArtikel({0})", artikel);
            this.SetJob(string.Format("HandleArtikel({0})", artikel));

            // QuickDelete bypasses every filter, validation and category step below; the article
            // is only passed to Delete.
            if (syncType == SyncType.QuickDelete)
            {
                Log.ReleaseVerbose("HandleArtikel QuickDelete ({0})", artikel);
                this.SetJob(string.Format("HandleArtikel QuickDelete ({0})", artikel));
                if (artikel != null)
                    Delete(artikel);
            }
            else
            {
                try
                {
                    // An article without categories inherits its parent's categories, but only
                    // when the parent exists and has a positive WawiId. Any exception while
                    // copying is logged as a warning, and processing continues with whatever
                    // categories the article has.
                    if (artikel.Kategorien == null || artikel.Kategorien.Count == 0)
                    {
                        if (artikel.Parent != null && artikel.Parent.WawiId > 0)
                        {
                            foreach (var kat in artikel.Parent.Kategorien)
                            {
                                artikel.Kategorien.Add(kat);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Warning(e);
                }

                // Check for active or inactive
                FilterInactive(artikel,
                    active =>
                    {
                        Log.Transaction("active => {0}", artikel);

                        this.SetJob(string.Format("{0}: Load VakoDetails for {1} on {2}", Shop.Marketplace, active, action));
                        // Details are loaded with a fresh, empty dictionary and the marketplace's
                        // feature list; a null SupportedFeatures set becomes an empty list rather
                        // than failing.
                        TArtikel.LoadVakoDetails(wawi, unicorn, shop, marketplace.SupportedLanguages,
                            new Dictionary<long, Artikel>(),
                            active, (marketplace.SupportedFeatures ?? new HashSet<Features>()).ToList(),
                            shopSettings, marketplace.MaxPicturesOnMarketplace);

                        // Addons run before the modifier. A failure in either is logged as an
                        // error, and the other step and the validation below still run.
                        try
                        {
                            this.SetJob(string.Format("{0}: Apply Addons for {1} on {2}", Shop.Marketplace, active, action));
                            ApplyAddons(active, false);
                        }
                        catch (Exception e)
                        {
                            Log.Error(e);
                        }
                        try
                        {
                            this.SetJob(string.Format("{0}: Load Modifier for {1} on {2}", Shop.Marketplace, active, action));
                            ApplyModifier(active, false);
                        }
                        catch (Exception e)
                        {
                            Log.Error(e);
                        }

                        // Check for valid record
                        Assert(unicorn, artikel,
                            valid =>
                            {
                                Log.Transaction("valid => {0}", artikel);

                                //evaluate errors and set state if errors found
                                if (!ErrorsHandled(unicorn, shop, artikel))
                                {
                                    Log.Transaction("{0} has unhandled errors", artikel);
                                    UArtikel.CheckAndSetState(unicorn, Shop, artikel);

                                    return;
                                }

                                // QuickDelete cannot reach this switch, because the outer branch
                                // already handled it; its case and the default do nothing.
                                switch (syncType)
                                {
                                    case SyncType.LazyAdd:
                                    case SyncType.LazyRest:
                                    case SyncType.QuickRestPrio:
                                    case SyncType.QuickRest:
                                        // The category check runs only when the marketplace
                                        // supports category assignment and the article has at
                                        // least one category. Otherwise Next is called directly,
                                        // so both branches end in Next.
                                        if (marketplace.Supports(Features.ArticleCategoryAssignment)
                                            && artikel.Kategorien.Count > 0)
                                        {
                                            CheckKategorien(artikel,
                                                new CountDownAction(0,
                                                () => Next(artikel, action)));
                                        }
                                        else
                                        {
                                            Next(artikel, action);
                                        }

                                        break;
                                    case SyncType.QuickDelete:
                                        break;
                                    default:
                                        break;
                                }
                            }
                        );
                    },
                    HandleInactiveArtikel
                );

                Log.Verbose("~HandleArtikel({0})", artikel);
            }
        }

        /// <summary>
        /// Loads image data for the article and its variations, optionally sorts the images, and
        /// renders the template description. PicturesLoaded guards the whole block, so repeated
        /// calls for the same article do no work.
        /// </summary>
        public void LoadArtikelBilder(Artikel artikel)
        {
            if (!artikel.PicturesLoaded)
            {
                this.SetJob("Load ArtikelBilder for Artikel: " + artikel);
                try
                {
                    // Each picture's load is wrapped in its own DoCatched call, inside another
                    // DoCatched around the loop, with InvalidOperationException also caught at the
                    // outermost level.
                    ExceptionUtils.DoCatched(() =>
                    {
                        artikel.ArtikelBilder.ForEach(b =>
                        {
                            ExceptionUtils.DoCatched(() =>
                            {
                                TArtikelBildContent.LoadImageData(wawi, Shop, b,
                                    marketplace.Supports(Features.ProgressiveJpeg), shopSettings.RemoveTransparency);
                            }
                                , false, Log.LogLevel.Release);
                        });
                    }, false, Log.LogLevel.Release);
                }
                catch (InvalidOperationException)
                {
                }
                try
                {
                    ExceptionUtils.DoCatched(() =>
                    {
                        // Variations are handled one by one. A variation's PicturesLoaded flag is
                        // set only after all of its pictures were attempted, and other exceptions
                        // are logged as warnings without stopping the remaining variations.
                        artikel.VakoArtikel.ForEach(
                            vakoArtikel =>
                            {
                                try
                                {
                                    vakoArtikel.ArtikelBilder.ForEach(b =>
                                    {
                                        ExceptionUtils.DoCatched(() =>
                                        {
                                            TArtikelBildContent.LoadImageData(wawi, Shop, b,
                                                marketplace.Supports(Features.ProgressiveJpeg), shopSettings.RemoveTransparency);
                                        }
                                            , false, Log.LogLevel.Release);
                                    });
                                    vakoArtikel.PicturesLoaded = true;
                                    
                                }
                                catch (InvalidOperationException)
                                {
                                }
                                catch (Exception e) { Log.Warning(e); }
                            });
                    }, false, Log.LogLevel.Release);
                }
                catch (InvalidOperationException)
                {
                }
                try
                {
                    // Sorting is optional. The article's list is replaced by the list SortImages
                    // returns.
                    if (applicationSettings.SortImages)
                    {
                        ExceptionUtils.DoCatched(
                            () =>
                            {
                                artikel.ArtikelBilder = TArtikelBildContent.SortImages(wawi, Shop, shopSettings,
                                    artikel.ArtikelBilder,
                                    artikel);
                            }, false, Log.LogLevel.Release);
                    }
                }
                catch (InvalidOperationException)
                {
                }
                try
                {
                    // For variations, the sorted result is copied into the existing ArtikelBilder
                    // list (Clear then AddRange) rather than replacing the list object.
                    if (applicationSettings.SortImages)
                    {
                        ExceptionUtils.DoCatched(
                            () =>
                            {
                                artikel.VakoArtikel.ForEach(
                                    vakoArtikel =>
                                    {
                                        try
                                        {
                                            var images = TArtikelBildContent.SortImages(wawi, Shop,
                                                shopSettings, vakoArtikel.ArtikelBilder,
                                                vakoArtikel);

                                            vakoArtikel.ArtikelBilder.Clear();
                                            vakoArtikel.ArtikelBilder.AddRange(images);
                                        }
                                        catch (InvalidOperationException)
                                        {
                                        }

                                    });
                            }
                        , false, Log.LogLevel.Release);
                    }
                }
                catch (InvalidOperationException)
                {
                }
                try
                {
                    // With an allowed template, the description becomes the template's output
                    // reduced to its body. It is then stripped of tags according to the
                    // marketplace's disallowed and only-allowed lists and trimmed. Failures are
                    // logged and leave the description unchanged.
                    if (template != null && template.Allowed)
                    {
                        artikel.Beschreibung = HtmlUtils.StripTags(HtmlUtils.ExtractBody(template.GetDescription(artikel)),
                            marketplace.DisallowedTags, marketplace.OnlyAllowedTags).Trim();
                    }
                }
                catch (Exception e)
                {
                    Log.Warning(e);
                }

                // The flag is set even when steps above failed, because each of them swallows its
                // errors, so a later call will not retry the loading.
                artikel.PicturesLoaded = true;
            }
        }


        /// <summary>
        /// Same picture loading as for a single variation in LoadArtikelBilder, but for one
        /// VakoArtikel on its own. PicturesLoaded is set only if the whole loop finishes without an
        /// exception.
        /// </summary>
        private void LoadVakoBilder(VakoArtikel vako)
        {
            if (!vako.PicturesLoaded)
            {
                this.SetJob("Load VakoArtikelBilder for Artikel: " + vako);
                try
                {
                    vako.ArtikelBilder.ForEach(
                        b =>
                        {
                            ExceptionUtils.DoCatched(() =>
                            {
                                TArtikelBildContent.LoadImageData(wawi, Shop, b,
                                    marketplace.Supports(Features.ProgressiveJpeg), shopSettings.RemoveTransparency);
                            }
                                , false, Log.LogLevel.Release);
                        });
                    vako.PicturesLoaded = true;
                }
                catch (Exception e)
                {
                    Log.Warning(e);
                }
                // Sorting still runs when the load loop failed, as long as PicturesLoaded was
                // false on entry.
                if (applicationSettings.SortImages)
                {
                    ExceptionUtils.DoCatched(() =>
                    {
                        vako.ArtikelBilder = TArtikelBildContent.SortImages(wawi, Shop, shopSettings, vako.ArtikelBilder,
                            vako);
                    }
                    , false, Log.LogLevel.Release);
                }
            }
        }

        /// <summary>
        /// Delete path for articles FilterInactive does not pass to the active callback. The
        /// article's action is checked against ActionValue.Delete. Both flags depend on
        /// ShopInsteadOfTrigger being positive, and the second also needs a Vako article on a
        /// marketplace that lists Vakos (natively, or emulated when forced) without
        /// NoVakoChildListing.
        /// </summary>
        private void HandleInactiveArtikel(Artikel artikel)
        {
            Log.Transaction("inactive => {0}", artikel);
            this.SetJob(string.Format("inactive => {0}", artikel));

            UArtikel.CheckAction(unicorn, shop, artikel, false, ActionValue.Delete,
                (shopSettings.ShopInsteadOfTrigger > 0),
                (artikel.IsVako && shopSettings.ShopInsteadOfTrigger > 0)
                && (marketplace.Supports(Features.Vakos) || (marketplace.Supports(Features.EmulatedVakos) && shopSettings.ForceEmulatedVakos))
                && !marketplace.Supports(Features.NoVakoChildListing), true, caller: "TaskSyncArtikel.HandleInactiveArtikel");

            // The follow-up runs through CheckKategorien. Only a Vako parent on a marketplace that
            // lists Vako children and lacks NoVakoChildListing gets further work; other articles
            // end here.
            CheckKategorien(artikel, new CountDownAction(0,
                () =>
                {
                    if (artikel.IsVako)
                    {

                        if (marketplace.Supports(Features.VakosChildListing)
                            || marketplace.Supports(Features.Vakos)
                            || (marketplace.Supports(Features.EmulatedVakos) && shopSettings.ForceEmulatedVakos))
                        {
                            if (!marketplace.Supports(Features.NoVakoChildListing))
                            {
                                Log.Transaction("Parent vako: artikel {0}", artikel);
                                this.SetJob(string.Format("Parent vako: artikel {0}", artikel));

                                // The parent is marked successful with an empty hash and no
                                // action, and CheckRest then carries the delete on through the
                                // rest of the Vako.
                                UArtikel.Success(unicorn, marketplace.Shop, artikel, string.Empty, ActionValue.None, source: "TaskSyncArtikel.HandleInactiveArtikel().CheckKategorien()");

                                CheckRest(artikel, ActionValue.Delete);
                            }
                        }
                    }
                }, 0));
        }
        

        /// <summary>
        /// Final dispatch for an active, valid article. Vako parents whose children are listed go
        /// to CheckRest. Every other article is sent by syncType to AddArtikel, SetArtikel or
        /// SetArtikelQuick, and the elapsed time is logged.
        /// </summary>
        private void Next(Artikel artikel, ActionValue action)
        {
            Log.Verbose("Next({0}){1}", artikel, artikel.IsVako ? "(IsVako)" : string.Empty);
            this.SetJob(string.Format("Next({0}){1}", artikel, artikel.IsVako ? "(IsVako)" : string.Empty));

            if (artikel.IsVako)
            {
                Log.Verbose("IsVako: {0}", artikel);
            }
            // The "novakochildlisting" function attribute can opt a single article out of child
            // listing. Only a non-empty value is decoded, and a value that fails to decode is
            // logged and left as false.
            var overwrittenNoVakoChildrenListing = false;
            if (artikel.FunktionsAttribute != null
                && artikel.FunktionsAttribute.ContainsKey("novakochildlisting"))
            {
                try
                {
                    if (artikel.FunktionsAttribute["novakochildlisting"].HasContent())
                    {
                        overwrittenNoVakoChildrenListing =
                            artikel.FunktionsAttribute["novakochildlisting"].DecodeBool();
                    }
                }
                catch (Exception e)
                {
                    Log.Warning(e);
                }
            }
            if (artikel.IsVako)
            {
                // Child listing applies when the marketplace supports VakosChildListing, or
                // supports Vakos or EmulatedVakos while ForceEmulatedVakos is off. Any one of the
                // three opt-outs below (marketplace feature, shop setting, article attribute)
                // sends the parent down the normal add/update path instead.
                if (marketplace.Supports(Features.VakosChildListing)
                    || (
                        (marketplace.Supports(Features.Vakos) || marketplace.Supports(Features.EmulatedVakos))
                        && !shopSettings.ForceEmulatedVakos
                    )
                )
                {
                    if (!marketplace.Supports(Features.NoVakoChildListing) &&
                        !shopSettings.NoVakoChildListing && !overwrittenNoVakoChildrenListing)
                    {
                        Log.Transaction("Parent vako: artikel {0}", artikel);

                        UArtikel.Success(unicorn, marketplace.Shop, artikel, string.Empty,
                            ActionValue.None, source: "TaskSyncArtikel.Next()");

                        CheckRest(artikel, action);

                        // Returning here keeps the parent itself from being added or updated as a
                        // single listing.
                        return;
                    }
                }
            }

            switch (syncType)
            {
                case SyncType.LazyAdd:
                    // The profiler times the whole call, so the logged milliseconds include any
                    // callbacks the marketplace runs synchronously inside AddArtikel.
                    var addMs = Common.Profiler.Profile(() => AddArtikel(artikel, action)).TotalMilliseconds;
                    Log.Info("{0}: Added {1} in {2} ms", Shop.Marketplace, artikel, addMs);
                    this.SetJob(string.Format("{0}: Added {1} in {2} ms", Shop.Marketplace, artikel, addMs));
                    break;
                case SyncType.LazyRest:
                    var setMs = Common.Profiler.Profile(() => SetArtikel(artikel, action)).TotalMilliseconds;
                    Log.Info("{0}: Updated {1} in {2} ms", Shop.Marketplace, artikel, setMs);
                    this.SetJob(string.Format("{0}: Updated {1} in {2} ms", Shop.Marketplace, artikel, setMs));
                    break;
                case SyncType.QuickRestPrio:
                case SyncType.QuickRest:
                    var setQMs = Common.Profiler.Profile(() => SetArtikelQuick(artikel, action)).TotalMilliseconds;
                    Log.Info("{0}: Quick Updated {1} in {2} ms", Shop.Marketplace, artikel, setQMs);
                    this.SetJob(string.Format("{0}: Quick Updated {1} in {2} ms", Shop.Marketplace, artikel, setQMs));
                    break;
                case SyncType.QuickDelete:
                    break;
                default:
                    Contract.Assert(false, "Invalid SyncType: " + syncType.ToString());
                    break;
            }
        }

        /// <summary>
        /// When stock policy is off and the stock floors to zero, the WawiStock is replaced by the
        /// shop's default. For example, 0.7 floors to 0 and triggers the default, while 1.2 floors
        /// to 1 and does not. The same rule is applied to each variation, but only once Vako
        /// details are loaded and at least one variation exists.
        /// </summary>
        private void CheckNoStockPolicyDefaultStock(Artikel artikel)
        {
            if (!artikel.StockPolicy && (long)Math.Floor(artikel.Lagerbestand) == 0)
            {
                artikel.LagerbestandWawi = shopSettings.NoStockPolicyDefaultStock;
            }

            if (artikel.VakoDetailsLoaded && artikel.VakoArtikel != null && artikel.VakoArtikel.Count > 0)
            {
                foreach (var variation in artikel.VakoArtikel)
                {
                    CheckNoStockPolicyDefaultStock(variation);
                }
            }
        }

        private void CheckNoStockPolicyDefaultStock(VakoArtikel vakoArtikel)
        {
            if (!vakoArtikel.StockPolicy && (long)Math.Floor(vakoArtikel.Lagerbestand) == 0)
            {
                vakoArtikel.LagerbestandWawi = shopSettings.NoStockPolicyDefaultStock;
            }
        }
        
        /// <summary>
        /// Finds the stock tier for the article: among all steps whose UpTo is at least the current
        /// stock, the one with the smallest UpTo wins. For example, steps UpTo 5, 10 and 50 with
        /// stock 7 pick the UpTo 10 step. Stock 60 or stock 0 finds no step and returns null.
        /// </summary>
        private BestandsstaffelungStep CalculateBestandsstaffelung(Artikel artikel)
        {
            if (!applicationSettings.BestandsstaffelungActive)
            {
                return null;
            }

            if (applicationSettings.BestandsstaffelungSteps.Count == 0)
            {
                return null;
            }

            BestandsstaffelungStep currentStep = null;
            foreach (var nextStep in applicationSettings.BestandsstaffelungSteps)
            {
                if (artikel.Lagerbestand > 0 && nextStep.UpTo >= artikel.Lagerbestand)
                {
                    if (currentStep == null || nextStep.UpTo < currentStep.UpTo)
                    {
                        currentStep = nextStep;
                    }
                }
            }
            
            if (currentStep == null)
            {
                Log.ReleaseVerbose("No staffel found for lagerbestand: " + artikel.LagerbestandWawi);
                return null;
            }

            // The tier's stock is applied only when it differs from LagerbestandWawi by more than
            // the 0.001 tolerance. The applied value is the tier stock plus GlobalPuffer plus
            // ArtikelPuffer (0 when null). For example, tier 10 with buffers 2 and null gives 12.
            if (!MathUtils.IsApproximatelyEqual(artikel.LagerbestandWawi, currentStep.Stock, 0.001m))
            {
                Log.ReleaseVerbose(
                    "Successfully set Lagerbestand to staffel.stock: " + currentStep.Stock + " (from original: "
                    + artikel.LagerbestandWawi + ")");

                currentStep.Stock = Convert.ToInt64(currentStep.Stock + artikel.GlobalPuffer + (artikel.ArtikelPuffer ?? 0));
                artikel.LagerbestandWawi = currentStep.Stock;
            }

            return currentStep;
        }

        /// <summary>
        /// Returns true only when a tier applies and, after the default-stock rule has run, the
        /// stored FinalPreis matches within 0.001 and the stored Bestand equals the article stock
        /// converted to long. Without a tier it never suppresses.
        /// </summary>
        private bool SuppressedByBestandsstaffelung(Artikel artikel, UArtikel uArtikel)
        {
            if (CalculateBestandsstaffelung(artikel) == null)
            {
                return false;
            }

            CheckNoStockPolicyDefaultStock(artikel);

            if (MathUtils.IsApproximatelyEqual(uArtikel.FinalPreis, artikel.FinalPreis, 0.001m) &&
                uArtikel.Bestand == Convert.ToInt64(artikel.Lagerbestand))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds the article as a new listing. It first reuses an existing marketplace listing if
        /// one is found, then takes the SKU path when requested, and otherwise enforces the upload
        /// limit before calling the marketplace add.
        /// </summary>
        private void AddArtikel(Artikel artikel, ActionValue action, bool checkSKU = true)
        {
            Log.Verbose("AddArtikel({0})", artikel);
            this.SetJob(string.Format("AddArtikel({0})", artikel));
            
            Log.Transaction("Adding: artikel {0}", artikel);

            if (marketplace.Supports(Features.PackageMapping))
            {
                // With package mapping, RawPrefix is removed from ShopId before any lookup or
                // upload uses it.
                artikel.ShopId = artikel.ShopId.Replace(Artikel.RawPrefix, string.Empty);
            }

            var hashArtikel = string.Empty;
            // The hash is computed only for marketplaces that have an upload limit; otherwise an
            // empty hash is recorded with the result.
            if (!marketplace.Supports(Features.NoArticleUploadLimit))
            {
                hashArtikel = HashUtils.CalculateUnicornHash(artikel);
            }

            // The marketplace is asked for an existing listing only if the last purge was at least
            // three hours ago. With a purge at 09:00 and the time now 11:00, the lookup is skipped
            // and the article is added anew.
            var shopArtikel = (shopSettings.LastPurged <= DateTime.Now.AddHours(-3)) ? marketplace.GetArtikel(artikel) : null;
            if (shopArtikel != null)
            {
                // A found listing is adopted: its ShopId is copied over and success is recorded
                // with ActionValue.None rather than Add, and no upload happens.
                artikel.ShopId = shopArtikel.ShopId;
                UArtikel.Success(unicorn, marketplace.Shop, artikel, hashArtikel, ActionValue.None, source: "TaskSyncArtikel.AddArtikel().shopArtikel != null");
                return;
            }

            UKategorie.UpdateFromWawiId(unicorn, marketplace.Shop, artikel);

            LoadArtikelBilder(artikel);
            
            if (checkSKU)
            {
                // A non-empty "sku" function attribute becomes the ShopId, and the article is sent
                // with SettArtikel instead of AdddArtikel. This path skips the upload-limit
                // precheck below and only checks the limit after an error.
                if (artikel.FunktionsAttribute != null
                    && artikel.FunktionsAttribute.ContainsKey("sku") && artikel.FunktionsAttribute["sku"].HasContent())
                {
                    var originalShopId = artikel.ShopId;
                    artikel.ShopId = artikel.FunktionsAttribute["sku"];
                    Log.Info("Article {0}({1}) has SKU {2}", artikel.Name, artikel.WawiId, artikel.ShopId);
                    CalculateBestandsstaffelung(artikel);
                    CheckNoStockPolicyDefaultStock(artikel);

                    marketplace.SettArtikel(artikel,
                        vid => Added(artikel, vid, hashArtikel),
                        err =>
                        {
                            UArtikel.Error(unicorn, marketplace.Shop, artikel, err);
                            if (marketplace.UploadedArticleCount >= marketplace.MaxArticleOnMarketplace
                                || marketplace.CheckUploadedArticleCount() >= marketplace.MaxArticleOnMarketplace)
                            {
                                UArtikel.SetSuppressedByUploadedLimit(unicorn, Shop, artikel, "TaskSyncArtikel.AddArtikel");
                                this.SetJob(string.Format("Set Suppress By Upload Limit {0}({1})", artikel.Name, artikel.WawiId));
                            }
                        });

                    return;
                }
            }

            // The cached UploadedArticleCount is checked first; CheckUploadedArticleCount is
            // called only when the cached value is still below MaxArticleOnMarketplace. Reaching
            // the limit marks the article as suppressed without uploading it.
            if (marketplace.UploadedArticleCount >= marketplace.MaxArticleOnMarketplace
                || marketplace.CheckUploadedArticleCount() >= marketplace.MaxArticleOnMarketplace)
            {
                UArtikel.SetSuppressedByUploadedLimit(unicorn, Shop, artikel, "TaskSyncArtikel.AddArtikel");
                this.SetJob(string.Format("Set Suppress By Upload Limit {0}({1})", artikel.Name, artikel.WawiId));

                return;
            }

            // Stock tiers and the default-stock rule are applied right before the upload, so the
            // marketplace receives the adjusted LagerbestandWawi.
            CalculateBestandsstaffelung(artikel);
            CheckNoStockPolicyDefaultStock(artikel);

            this.SetJob(string.Format("Try add article now {0}({1})", artikel.Name, artikel.WawiId));
            marketplace.AdddArtikel(artikel,
                vid => Added(artikel, vid, hashArtikel),
                err =>
                {
                    UArtikel.Error(unicorn, marketplace.Shop, artikel, err);
                    if (marketplace.UploadedArticleCount >= marketplace.MaxArticleOnMarketplace
                        || marketplace.CheckUploadedArticleCount() >= marketplace.MaxArticleOnMarketplace)
                    {
                        UArtikel.SetSuppressedByUploadedLimit(unicorn, Shop, artikel, "TaskSyncArtikel.AddArtikel");
                        this.SetJob(string.Format("Set Suppress By Upload Limit {0}({1})", artikel.Name, artikel.WawiId));
                    }
                });
        }

        /// <summary>
        /// Records an added listing under the id the marketplace gave it (the article's own when
        /// it names none).
        /// </summary>
        private void Added(Artikel artikel, string shopId, string hashArtikel)
        {
            if (shopId != null)
            {
                artikel.ShopId = shopId;
            }
            // Unlike the existing-listing path in AddArtikel, a fresh add is recorded with
            // ActionValue.Add together with the hash computed there.
            UArtikel.Success(unicorn, marketplace.Shop, artikel, hashArtikel, ActionValue.Add, true, "TaskSyncArtikel.AddArtikel()");
            Log.Info("Successfully added {0}", artikel);
            SetJob(string.Format("Successfully added {0}", artikel));
        }
    }
}
