/*
 * Synchronises an article's images and its variants with a marketplace, and records each outcome
 * in the unicorn store through UArtikel and UVariant. CheckArtikelBilder can merge variant images
 * into the parent. It uploads new images, skipping any whose hash repeats within the same call,
 * updates changed ones and removes deleted ones. It keeps a placeholder image only while no real
 * picture is online. CheckVakos collects changed variants for HandleVako, which by syncType
 * deletes a variant or loads, validates and passes it to Next, which picks Add or Set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Common.Logging;
using Draderel.Common.Upload;
using Draderel.Common.Utils;
using Draderel.Marketplace;
using Draderel.Utils;
using Draderel.Wawi.JTL.NewTable;

namespace Draderel.Scheduler.Tasks
{
    public partial class TaskSyncArtikel : TaskArtikel
    {
        /// <summary>
        /// Does nothing unless the marketplace supports CheckImages. The count argument is used
        /// only when a changed image is passed to SetArtikelBild.
        /// </summary>
        private void CheckArtikelBilder(Artikel artikel, int count)
        {
            Log.Verbose("CheckArtikelBilder({0})", artikel);
            SetJob($"CheckArtikelBilder({artikel})");
            if (marketplace.Supports(Features.CheckImages))
            {
                // When the marketplace cannot fill images itself, the parent's list is extended
                // with each variant's images and with the images attached to its property values.
                // Contains keeps any image from being added twice, so an image shared by two
                // variants is listed once.
                if (!marketplace.Supports(Features.FillImages))
                {
                    foreach (VakoArtikel vakoArtikel in artikel.VakoArtikel)
                    {
                        ProcessUtilsSettings.CheckAndThrottleCPU();
                        foreach (ArtikelBild artikelBild in vakoArtikel.ArtikelBilder)
                        {
                            if (!artikel.ArtikelBilder.Contains(artikelBild))
                            {
                                artikel.ArtikelBilder.Add(artikelBild);
                            }
                        }

                        foreach (WertEigenschaft eigenschaft in vakoArtikel.Eigenschaften)
                        {
                            if (eigenschaft.Wert != null && eigenschaft.Wert.ArtikelBilder != null)
                            {
                                foreach (ArtikelBild bild in eigenschaft.Wert.ArtikelBilder)
                                {
                                    if (!artikel.ArtikelBilder.Contains(bild))
                                    {
                                        artikel.ArtikelBilder.Add(bild);
                                    }
                                }
                            }
                        }
                    }
                }

                // interrupt is set by the change callback from SetArtikelBild's result. Once it is
                // true, later images are still counted but not processed, and the whole delete and
                // placeholder phase below is skipped.
                bool interrupt = false;
                // Maps an image hash to the article hash recorded for it. It lives only for this
                // call, so duplicates are detected among this article's images only.
                Dictionary<string, string> alreadyUploadedImages = new Dictionary<string, string>();
                int bilder = 0;
                foreach (ArtikelBild artikelBild in artikel.ArtikelBilder)
                {
                    // The check runs before the increment, so with MaxPicturesOnMarketplace = 3
                    // and five images, images one to three are counted and the loop stops at the
                    // fourth (bilder is 3). Images skipped through interrupt still use up this
                    // quota.
                    if (bilder >= marketplace.MaxPicturesOnMarketplace) break;
                    bilder++;
                    SetJob($"Check ArtikelBild from Artikel {artikel}: {artikelBild}");
                    ProcessUtilsSettings.CheckAndThrottleCPU();
                    if (interrupt) continue;
                    // The first callback uploads an image the store reports as new. The second
                    // passes one it reports as changed to SetArtikelBild.
                    UArtikel.Filter(unicorn, marketplace.Shop, artikel, artikelBild, add =>
                    {
                        LoadArtikelBilder(artikel);
                        string bildHash = String.Empty;
                        try
                        {
                            // The hash falls back in three steps: the file hash of the image
                            // bytes, else the MD5 of the URL, else the MD5 of the WawiId text.
                            if (add.Image != null && add.Image.Length > 0)
                            {
                                bildHash = MediaUploadTask.GetFileHash(add.Image);
                            }

                            if (!bildHash.HasContent() && add.Url.HasContent())
                            {
                                bildHash = add.Url.CalculateMd5Hash();
                            }

                            if (!bildHash.HasContent())
                            {
                                bildHash = add.WawiId.ToString().CalculateMd5Hash();
                            }

                            string artikelHash = String.Empty;
                            // With PerformanceImproved the article hash stays empty and is stored
                            // as such, so the per-article hash is not computed for every image.
                            if (!marketplace.Supports(Features.PerformanceImproved))
                            {
                                artikelHash = artikel.CalculateUnicornHash();
                            }

                            // A second image with the same hash in this call is recorded as
                            // PictureAlreadyUploaded and is not sent. The return only leaves this
                            // callback, so the loop continues with the next image.
                            if (bildHash.HasContent() && alreadyUploadedImages.ContainsKey(bildHash))
                            {
                                UArtikel.Error(unicorn, marketplace.Shop, artikel, add,
                                    ItemError.Artikel.Bilder.PictureAlreadyUploaded.ToList(), false);
                                Log.Info("Bild was already uploaded.");
                                SetJob($"Bild was already uploaded.");
                                return;
                            }

                            // The image is marked in progress and its hash is reserved before the
                            // upload, so a later image with the same hash in this loop is treated
                            // as a duplicate.
                            UArtikel.InProgress(unicorn, marketplace.Shop, artikel, add);

                            try
                            {
                                if (bildHash.HasContent() && !alreadyUploadedImages.ContainsKey(bildHash))
                                {
                                    alreadyUploadedImages.Add(bildHash, artikelHash);
                                }
                            }
                            catch (Exception exception)
                            {
                                Log.Warning(exception);
                            }

                            SetJob($"AdddArtikelBild({artikel}: {artikelBild})");
                            // The success callback sets add.ShopId only when the marketplace
                            // returns an id. It also recomputes the article hash, because the
                            // article may have changed after the hash taken before the upload.
                            marketplace.AdddArtikelBild(artikel, add, shopId =>
                            {
                                artikelHash = String.Empty;
                                if (!marketplace.Supports(Features.PerformanceImproved))
                                {
                                    artikelHash = artikel.CalculateUnicornHash();
                                }

                                if (shopId != null)
                                {
                                    add.ShopId = shopId;
                                }

                                try
                                {
                                    if (bildHash.HasContent() && alreadyUploadedImages.ContainsKey(bildHash))
                                    {
                                        // Overwrites the reserved entry with the article hash
                                        // taken after the upload.
                                        alreadyUploadedImages[bildHash] = artikelHash;
                                    }
                                }
                                catch (Exception exception)
                                {
                                    Log.Warning(exception);
                                }

                                UArtikel.Success(unicorn, marketplace.Shop, artikel, add, artikelHash, true);
                                Log.Info("Successfully addet Artikelbild({0}: {1})", artikel, artikelBild);
                                SetJob($"Successfully addet Artikelbild({artikel}: {artikelBild})");
                            }, errors =>
                            {
                                try
                                {
                                    if (bildHash.HasContent() && alreadyUploadedImages.ContainsKey(bildHash))
                                    {
                                        // Releasing the hash on failure lets a later image with
                                        // the same content try the upload again in this loop.
                                        alreadyUploadedImages.Remove(bildHash);
                                    }
                                }
                                catch (Exception exception)
                                {
                                    Log.Warning(exception);
                                }

                                // Passes false where the successful add passes true to Success.
                                UArtikel.Error(unicorn, marketplace.Shop, artikel, add, errors, false);
                                Log.Verbose("Errors on adding Artikelbild({0}: {1}): {2}", artikel, artikelBild,
                                    errors.AsString());
                                SetJob(
                                    $"Errors on adding Artikelbild({artikel}: {artikelBild}): {errors.AsString()}");
                            });
                        }
                        catch (Exception e)
                        {
                            // An exception from any step above also frees the reserved hash. Only
                            // warnings are logged here, and the store is not given an error for
                            // this image.
                            try
                            {
                                if (bildHash.HasContent() && alreadyUploadedImages.ContainsKey(bildHash))
                                {
                                    alreadyUploadedImages.Remove(bildHash);
                                }
                            }
                            catch (Exception exception)
                            {
                                Log.Warning(exception);
                            }

                            Log.Warning("Could not add ArtikelBild {0} to Artikel {1}", artikelBild, artikel);
                            Log.Warning(e);
                            SetJob($"Could not add ArtikelBild {artikelBild} to Artikel {artikel}");
                        }
                    }, change =>
                    {
                        LoadArtikelBilder(artikel);
                        interrupt = SetArtikelBild(artikel, change, count);
                    });
                }

                if (!interrupt)
                {
                    // Handles records the store still holds but that are not in
                    // artikel.ArtikelBilder: each one is deleted on the marketplace and, only on
                    // success, from the store. Failures go to CouldNotDelete.
                    UArtikel.FilterDeleted(unicorn, marketplace.Shop, artikel, artikel.ArtikelBilder, delete =>
                    {
                        LoadArtikelBilder(artikel);
                        marketplace.DeleteeArtikelBild(artikel, delete, ignore =>
                        {
                            UArtikel.Delete(unicorn, marketplace.Shop, artikel, delete);
                            SetJob($"Successfully deleted Artikel Bild for artikel {artikel}: {delete}");
                        }, error => { CouldNotDelete(artikel, delete, error); });
                    });

                    // A real picture counts as online when a record with status Uploaded or
                    // InProgress has a positive WawiId. Records with zero or negative ids are
                    // ignored.
                    bool hasPictureOnline = false;
                    UArtikel.ForAll<ArtikelBild>(unicorn, marketplace.Shop, artikel,
                        uArtikel =>
                        {
                            if (uArtikel.ToSubArtikel<ArtikelBild>().WawiId > 0)
                            {
                                hasPictureOnline = true;
                            }
                        }, StatusValue.Uploaded, StatusValue.InProgress);
                    // Placeholder rule: a stored placeholder with a real picture online is
                    // deleted, and a missing placeholder with no real picture online is uploaded.
                    // In the two other cases nothing happens.
                    ArtikelBild dummyArtikelBild = ArtikelBild.CreateDummyImage();
                    UArtikel existingDummyPicture = UArtikel.GetFromWawiId(unicorn, marketplace.Shop, artikel, dummyArtikelBild);
                    if (existingDummyPicture != null)
                    {
                        // The placeholder is rebuilt here, so it gets its marketplace id from the
                        // stored record, and that id is used to address it for the delete.
                        dummyArtikelBild.ShopId = existingDummyPicture.ShopArtId;
                        if (hasPictureOnline)
                        {
                            LoadArtikelBilder(artikel);
                            marketplace.DeleteeArtikelBild(artikel, dummyArtikelBild, ignore =>
                            {
                                UArtikel.Delete(unicorn, marketplace.Shop, artikel, dummyArtikelBild);
                                SetJob($"Successfully deleted Dummyartikelbild for artikel {artikel}: {dummyArtikelBild}");
                            }, error =>
                            {
                                CouldNotDelete(artikel, dummyArtikelBild, error);
                            });
                        }
                    }
                    else
                    {
                        if (!hasPictureOnline)
                        {
                            LoadArtikelBilder(artikel);
                            marketplace.AdddArtikelBild(artikel, dummyArtikelBild, shopId =>
                            {
                                // The empty hash rule for PerformanceImproved also holds for the
                                // placeholder.
                                string artikelHash = String.Empty;
                                if (!marketplace.Supports(Features.PerformanceImproved))
                                {
                                    artikelHash = artikel.CalculateUnicornHash();
                                }

                                if (shopId != null)
                                {
                                    dummyArtikelBild.ShopId = shopId;
                                }
                                UArtikel.Success(unicorn, marketplace.Shop, artikel, dummyArtikelBild, artikelHash, true);
                                SetJob($"Successfully addet Dummyartikelbild for artikel {artikel}: {dummyArtikelBild}");
                            }, errors =>
                            {
                                UArtikel.Error(unicorn, marketplace.Shop, artikel, dummyArtikelBild, errors, false);
                                SetJob($"Errors on adding Dummyartikelbild for artikel {artikel}: {dummyArtikelBild}: {errors.AsString()}");
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// CheckForInterruptFlag is called before each step and before each variant, so a stop
        /// request can end the work between variants.
        /// </summary>
        private void CheckVakos(Artikel artikel, ActionValue action)
        {
            CheckForInterruptFlag();
            Log.Verbose("CheckVakos({0})", artikel);
            SetJob($"CheckVakos({artikel})");
            // The novakochildlisting attribute turns off variant listing for this article only. A
            // missing, empty or unreadable value leaves it false; a parse exception is logged and
            // ignored.
            bool novakochildlisting = false;
            if (artikel.FunktionsAttribute != null && artikel.FunktionsAttribute.ContainsKey("novakochildlisting"))
            {
                try
                {
                    if (artikel.FunktionsAttribute["novakochildlisting"].HasContent())
                    {
                        novakochildlisting = artikel.FunktionsAttribute["novakochildlisting"].DecodeBool(false);
                    }
                }
                catch (Exception exception)
                {
                    Log.Warning(exception);
                }
            }

            // Variants are synced only if the marketplace supports Vakos or EditableVakos, or
            // supports EmulatedVakos and the shop forces them. Neither the shop-wide
            // NoVakoChildListing setting nor the article attribute may be set.
            if ((marketplace.SupportsSome(Features.Vakos, Features.EditableVakos) ||
                (marketplace.Supports(Features.EmulatedVakos) && shopSettings.ForceEmulatedVakos)) && !shopSettings.NoVakoChildListing && !novakochildlisting)
            {
                // First pass: records the action for each variant and collects only those the
                // store reports as changed. The second pass then handles them.
                List<VakoArtikel> updateVakos = new List<VakoArtikel>();
                foreach (VakoArtikel vako in artikel.VakoArtikel)
                {
                    CheckForInterruptFlag();
                    ProcessUtilsSettings.CheckAndThrottleCPU();
                    // A variant with WawiId -1 is considered only if it has properties or property
                    // names.
                    if (vako.WawiId != -1 || ((vako.Eigenschaften != null && vako.Eigenschaften.Count > 0) || (vako.EigenschaftenNamen != null && vako.EigenschaftenNamen.Count > 0)))
                    {
                        UVariant.CheckAction(unicorn, Shop, vako, action);
                        if (UVariant.HasChanged(unicorn, shop, vako))
                        {
                            updateVakos.Add(vako);
                        }
                    }
                }

                foreach (VakoArtikel vako in updateVakos)
                {
                    CheckForInterruptFlag();
                    ProcessUtilsSettings.CheckAndThrottleCPU();
                    HandleVako(vako);
                }
            }
        }

        /// <summary>
        /// The marketplace calls happen inside FilterInactive's callbacks, so the closing log line
        /// does not show whether the variant was actually sent.
        /// </summary>
        private void HandleVako(VakoArtikel vako)
        {
            try
            {
                // A shop id carrying the raw prefix is replaced by the id stored for the variant,
                // if the store has one. A null ShopId makes Contains throw, and the empty catch
                // ignores that, so handling continues either way.
                if (vako.ShopId.Contains(Artikel.RawPrefix) || vako.ShopId.Contains(Artikel.RawPrefix))
                {
                    UVariant variant = UVariant.GetFromWawiId(unicorn, shop, vako);
                    if (variant != null)
                    {
                        vako.ShopId = variant.ShopArtId;
                    }
                }
            }
            catch { }
            CheckForInterruptFlag();
            Log.Verbose("HandleVako({0})", vako);
            SetJob($"HandleVako({vako})");

            switch (syncType)
            {
                // QuickDelete only deletes and returns. LazyAdd returns early when the store says
                // an add is no longer needed. All other sync types fall through to full
                // processing.
                case SyncType.QuickDelete:
                    Delete(vako);
                    return;
                case SyncType.LazyAdd:
                    if (UVariant.ActionNotNeedetAnymore(unicorn, Shop, vako, ActionValue.Add))
                    {
                        Log.ReleaseVerbose("HandleVako()syncType == LazyAdd not needet anymore");
                        Log.Verbose("~HandleArtikel({0})", vako);
                        return;
                    }
                    break;
            }

            // Active variants are loaded, enriched and validated. Inactive ones go to
            // HandleInactiveVako.
            FilterInactive(vako, active =>
            {
                SetJob($"LoadVakoDetails() for {vako}");
                // Details are loaded with a fresh, empty parent dictionary. A null feature set is
                // passed as an empty list, and the marketplace picture limit is passed along.
                TArtikel.LoadVakoDetails(wawi, unicorn, shop, marketplace.SupportedLanguages,
                    new Dictionary<long, Artikel>(),
                    active, (marketplace.SupportedFeatures ?? new HashSet<Features>()).ToList(), shopSettings, marketplace.MaxPicturesOnMarketplace);

                SetJob($"VakoDetails loadet for {vako}");
                Log.Verbose("active => {0}", active);
                // Addons are applied before modifiers, and both before validation.
                ApplyAddons(active, false);
                ApplyModifier(active, false);
                Assert(unicorn, active, valid =>
                {
                    Log.Verbose("valid => {0}", valid);
                    // A variant with unhandled errors in the store is not sent.
                    if (!ErrorsHandled(unicorn, shop, vako))
                    {
                        Log.Verbose("{0} has unhandled errors", valid);
                        SetJob($"{valid} has unhandled errors");
                        return;
                    }
                    switch (syncType)
                    {
                        case SyncType.LazyAdd:
                            // Under LazyAdd with editable categories, the variant's categories are
                            // checked first and Next runs through the CountDownAction given to
                            // CheckKategorien. Without categories Next runs directly.
                            if (marketplace.Supports(Features.EditableCategoies) && valid.Kategorien.Count > 0)
                            {
                                CheckKategorien(valid, new CountDownAction(0, () =>
                                {
                                    Next(valid);
                                }, 0));
                            }
                            else
                            {
                                Next(valid);
                            }
                            break;
                        case SyncType.QuickRestPrio:
                        case SyncType.QuickRest:
                        case SyncType.LazyRest:
                            Next(valid);
                            break;
                    }
                });
            }, HandleInactiveVako);
            Log.Verbose("~HandleArtikel({0})", vako);
        }

        /// <summary>
        /// Maps the sync type to a marketplace call: the three rest types update an existing
        /// variant, and LazyAdd creates one. Any other type does nothing.
        /// </summary>
        private void Next(VakoArtikel vako)
        {
            CheckForInterruptFlag();
            Log.Verbose("Next({0})", vako);
            SetJob($"Next({vako})");
            switch (syncType)
            {
                case SyncType.QuickRestPrio:
                case SyncType.QuickRest:
                case SyncType.LazyRest:
                    Set(vako);
                    break;
                case SyncType.LazyAdd:
                    Add(vako);
                    break;
            }
        }

        /// <summary>
        /// Only records a Delete action in the variant store. Nothing is sent to the marketplace
        /// here.
        /// </summary>
        private void HandleInactiveVako(VakoArtikel vako)
        {
            Log.Verbose("inactive => {0}", vako);
            SetJob($"inactive => {vako}");
            UVariant.CheckAction(unicorn, shop, vako, ActionValue.Delete);
        }

        /// <summary>
        /// With RawShopIds the raw prefix is removed before the call. If the call fails, the error
        /// callback puts it back, so the id stays marked raw for the lookup in HandleVako.
        /// </summary>
        private void Add(VakoArtikel vako)
        {
            if (marketplace.Supports(Features.RawShopIds))
            {
                vako.ShopId = vako.ShopId.Replace(Artikel.RawPrefix, string.Empty);
            }
            CheckNoStockPolicyDefaultStock(vako);
            marketplace.AdddVako(vako.Parent, vako, shopId =>
            {
                if (shopId != null)
                {
                    vako.ShopId = shopId;
                }
                Log.Info("Successfully addet Vako {0}", vako);
                SetJob($"Successfully addet Vako {vako}");
                UVariant.Success(unicorn, marketplace.Shop, vako);
                // Under native or forced emulated variants, the parent and the variant's own
                // article records are marked uploaded when they exist and are not yet uploaded.
                // Each step logs its own exceptions, so a failure in the first does not stop the
                // second.
                if (marketplace.Supports(Features.Vakos) || (marketplace.Supports(Features.EmulatedVakos) && shopSettings.ForceEmulatedVakos))
                {
                    try
                    {
                        UArtikel parent = UArtikel.GetFromWawiId(unicorn, marketplace.Shop, vako.Parent);
                        if (parent != null && !parent.IsUploaded())
                        {
                            // The parent is given the EmulatedVakoChilds shop id before its record
                            // is saved as successful.
                            vako.Parent.ShopId = Artikel.EmulatedVakoChilds;
                            string hash = String.Empty;
                            if (!marketplace.Supports(Features.PerformanceImproved))
                            {
                                hash = vako.Parent.CalculateUnicornHash();
                            }
                            UArtikel.Success(unicorn, marketplace.Shop, vako.Parent, hash, ActionValue.Add, true, "TaskSyncArtikel.Add().AdddVako().OnSuccess().VakoParent");
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.Warning(exception);
                    }
                    try
                    {
                        UArtikel current = UArtikel.GetFromWawiId(unicorn, marketplace.Shop, vako);
                        if (current != null && !current.IsUploaded())
                        {
                            string hash = String.Empty;
                            if (!marketplace.Supports(Features.PerformanceImproved))
                            {
                                // The variant's record is stored with the parent article's hash,
                                // not a hash of the variant.
                                hash = vako.Parent.CalculateUnicornHash();
                            }
                            UArtikel.Success(unicorn, marketplace.Shop, vako, hash, ActionValue.Add, true, "TaskSyncArtikel.Add().AdddVako().OnSuccess().Vako");
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.Warning(exception);
                    }
                }
            }, errors =>
            {
                if (marketplace.Supports(Features.RawShopIds) && !vako.ShopId.Contains(Artikel.RawPrefix))
                {
                    vako.ShopId = $"{Artikel.RawPrefix}{vako.ShopId}";
                }
                UVariant.Error(unicorn, marketplace.Shop, vako, errors, false);
                SetJob($"Errors on adding Vako {vako}: {errors.AsString()}");
                Log.Verbose("Errors on adding Vako {0}: {1}", vako, errors.AsString());
            });
        }

        /// <summary>
        /// Works like Add, and also loads the variant images before the call.
        /// </summary>
        private void Set(VakoArtikel vako)
        {
            if (marketplace.Supports(Features.RawShopIds))
            {
                vako.ShopId = vako.ShopId.Replace(Artikel.RawPrefix, string.Empty);
            }
            LoadVakoBilder(vako);
            CheckNoStockPolicyDefaultStock(vako);
            marketplace.SettVako(vako.Parent, vako, shopId =>
            {
                if (shopId != null)
                {
                    // A returned id of "deleted" ends the callback before anything is recorded, so
                    // the variant's success is not stored and the parent and variant records stay
                    // as they were.
                    if (shopId.Equals("deleted"))
                    {
                        return;
                    }
                    vako.ShopId = shopId;
                }
                UVariant.Success(unicorn, marketplace.Shop, vako);
                Log.Info("Successfully set Vako {0}", vako);
                SetJob($"Successfully set Vako {vako}");
                try
                {
                    // Unlike in Add, the parent update here runs whatever the variant features,
                    // whenever the parent record exists and is not uploaded.
                    UArtikel parent = UArtikel.GetFromWawiId(unicorn, marketplace.Shop, vako.Parent);
                    if (parent != null && !parent.IsUploaded())
                    {
                        vako.Parent.ShopId = Artikel.EmulatedVakoChilds;
                        string hash = String.Empty;
                        if (!marketplace.Supports(Features.PerformanceImproved))
                        {
                            hash = vako.Parent.CalculateUnicornHash();
                        }
                        UArtikel.Success(unicorn, marketplace.Shop, vako.Parent, hash, ActionValue.Modified, true, "TaskSyncArtikel.Set().SettVako().VakoParent");
                    }
                }
                catch (Exception exception)
                {
                    Log.Warning(exception);
                }
                if (marketplace.Supports(Features.Vakos) || (marketplace.Supports(Features.EmulatedVakos) && shopSettings.ForceEmulatedVakos))
                {
                    try
                    {
                        UArtikel current = UArtikel.GetFromWawiId(unicorn, marketplace.Shop, vako);
                        // The variant's record is marked Modified even if it is already uploaded;
                        // Add skips records that are already uploaded.
                        if (current != null)
                        {
                            string hash = String.Empty;
                            if (!marketplace.Supports(Features.PerformanceImproved))
                            {
                                hash = vako.Parent.CalculateUnicornHash();
                            }
                            UArtikel.Success(unicorn, marketplace.Shop, vako, hash, ActionValue.Modified, true, "TaskSyncArtikel.Set().SettVako().Vako");
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.Warning(exception);
                    }
                }
            }, errors =>
            {
                // force is true when any returned error has the VariantNotFound code. It is passed
                // to UVariant.Error, where Add always passes false.
                bool force = errors.Any(error => error.Code == ItemError.Artikel.Varianten.VariantNotFound.Code);
                if (marketplace.Supports(Features.RawShopIds) && !vako.ShopId.Contains(Artikel.RawPrefix))
                {
                    vako.ShopId = $"{Artikel.RawPrefix}{vako.ShopId}";
                }
                UVariant.Error(unicorn, marketplace.Shop, vako, errors, force);
                SetJob($"Errors on adding Vako {vako}: {errors.AsString()}");
                Log.Verbose("Errors on adding Vako {0}: {1}", vako, errors.AsString());
            });
        }
    }
}
