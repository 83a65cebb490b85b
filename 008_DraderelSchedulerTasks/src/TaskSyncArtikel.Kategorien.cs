/*
 * Synchronises an article's categories, category links and deleted variations with the
 * marketplace, and prepares article data before upload. CheckKategorien hands each category to
 * CheckKategorie, which checks parents first and then splits on the active flag. Active categories
 * pass Assert and UKategorie.Filter into add or change callbacks; inactive ones are deleted. Each
 * add or change call counts the shared CountDownAction up and counts it down in its callback, and
 * Arm follows the loop. CheckDeletedKategorien and CheckKategorieLink clean up stale categories
 * and links, while ApplyModifier and ApplyAddons adjust stock, descriptions and addon data on the
 * article.
 */
using System.Collections.Generic;
using System.Linq;
using Draderel.Addon;
using Draderel.Addon.Katalogdaten.unicornEAN;
using Draderel.Addon.Translator;
using Draderel.Addon.TextSpinning.ASW2;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Exchange;
using Draderel.Common.Logging;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Licence;
using Draderel.Marketplace;
using Draderel.Utils;
using Draderel.Wawi.JTL;
using Draderel.Wawi.JTL.NewTable;


namespace Draderel.Scheduler.Tasks
{
    public partial class TaskSyncArtikel : TaskArtikel
    {
        /// <summary>
        /// Removes one variation from the marketplace and, only in the success callback, from the
        /// unicorn store; failures go to CouldNotDelete and the unicorn records stay.
        /// </summary>
        private void Delete(VakoArtikel vako)
        {
            // On marketplaces with this feature, RawPrefix is removed from the ShopId before
            // deletion, which changes the vako object itself and not a copy.
            if (marketplace.Supports(Features.ArtikelDeleteRawPrefix))
            {
                vako.ShopId = vako.ShopId.Replace(Artikel.RawPrefix, string.Empty);
            }

            marketplace.DeleteeVako(vako.Parent, vako, (shopId) =>
            {
                // The variation record is deleted before the count below, so it is no longer among
                // the records counted for the parent.
                UVariant.Delete(unicorn, marketplace.Shop, vako);

                // The parent record is removed too when UVariant.Count for the parent, with
                // statuses OplusError and OplusSuccess, returns zero.
                if (UVariant.Count(unicorn, marketplace.Shop, vako.Parent,
                        new StatusValue[] {StatusValue.OplusError, StatusValue.OplusSuccess}) == 0)
                {
                    UVariant.Delete(unicorn, marketplace.Shop, vako.Parent);
                }

                Log.Info("Successfully deleted Vako {0}", vako);
                SetJob(string.Format("Successfully deleted Vako {0}", vako));
            }, (error) =>
            {
                CouldNotDelete(vako, error);
            });
        }

        /// <summary>
        /// Processes every category of the article; each step first checks the interrupt flag and
        /// throttles CPU, so a long category list can be stopped between categories.
        /// </summary>
        private void CheckKategorien(Artikel artikel, CountDownAction countDownAction)
        {
            Log.Verbose("CheckKategorien({0})", artikel);
            SetJob(string.Format("CheckKategorien({0})", artikel));
            foreach (var kategorie in artikel.Kategorien)
            {
                CheckForInterruptFlag();
                ProcessUtilsSettings.CheckAndThrottleCPU();
                CheckKategorie(kategorie, countDownAction);
            }

            // Arm is called only after every category has gone through CheckKategorie, so every
            // CountUp made in the loop comes before it.
            countDownAction.Arm();
        }

        /// <summary>
        /// Syncs one category and, through recursion, its parent chain; categories with unhandled
        /// errors are skipped with a warning and their parents are not visited.
        /// </summary>
        private void CheckKategorie(Kategorie kategorie, CountDownAction countDownAction)
        {
            if (!ErrorsHandled(unicorn, shop, kategorie))
            {
                Log.Warning("{0} has unhandled errors", kategorie);
                return;
            }

            SetJob(string.Format("{0}: Check kategorie {1}", Shop.Marketplace, kategorie));
            CheckForInterruptFlag();
            ProcessUtilsSettings.CheckAndThrottleCPU();

            // The parent is checked before the child, so a parent added in this pass already has a
            // success record when the child's add path looks up its shop id.
            if (kategorie.OberKategorie != null)
            {
                // With a configured root category, an inactive child sets its parent's
                // MultiAktiv.ValueUser to false before the parent is checked.
                if (shopSettings.RootKategorie > 0 && !kategorie.Aktiv)
                {
                    kategorie.OberKategorie.MultiAktiv.ValueUser = false;
                }

                CheckKategorie(kategorie.OberKategorie, countDownAction);
            }

            FilterInactiveKategorien(kategorie, active =>
            {
                Assert(active, valid =>
                {
                    UKategorie.Filter(unicorn, marketplace.Shop, valid, add =>
                    {
                        // When the marketplace already has the category, its ShopId is adopted and
                        // success is stored without an add call or a count change.
                        Kategorie origKategorie = marketplace.GetKategorie(kategorie);
                        if (origKategorie != null)
                        {
                            kategorie.ShopId = origKategorie.ShopId;
                            UKategorie.Success(unicorn, marketplace.Shop, kategorie);
                            return;
                        }

                        // CountUp comes before the marketplace call, and each callback below
                        // counts down once: true on success, false on failure.
                        countDownAction.CountUp();
                        // Stays true only if neither callback has run by the time AdddKategorie
                        // returns, which triggers the warning below.
                        var missing = true;

                        if (add.OberKategorie != null)
                        {
                            // The parent's marketplace id is taken from its unicorn record with
                            // status OplusSuccess; if no such record exists, the parent's ShopId
                            // is left unchanged.
                            var uOberKategorie = UKategorie.GetFromWawiId(unicorn, Shop, add.OberKategorie,
                                new[] {StatusValue.OplusSuccess});

                            if (uOberKategorie != null)
                            {
                                add.OberKategorie.ShopId = uOberKategorie.ShopKatId;
                            }
                        }

                        SetJob(string.Format("{0}: Add Kategorie {1}", Shop.Marketplace, add));
                        marketplace.AdddKategorie(add, (shopId) =>
                        {
                            // A null shopId from the marketplace keeps the category's existing
                            // ShopId.
                            if (shopId != null)
                            {
                                kategorie.ShopId = shopId;
                            }

                            UKategorie.Success(unicorn, marketplace.Shop, kategorie);
                            countDownAction.CountDown(true);
                            missing = false;
                        }, (errors) =>
                        {
                            // Only when no error is CategoryTryLaterAgain does the code resolve
                            // the failure, either by adopting an existing category or by storing
                            // an error. Otherwise no UKategorie status call is made for this
                            // category.
                            if (errors.All(error =>
                                error.Code != ItemError.Kategorien.CategoryTryLaterAgain.Code))
                            {
                                var existingItem = marketplace.GetKategorie(kategorie);
                                if (existingItem != null)
                                {
                                    kategorie.ShopId = existingItem.ShopId;
                                    UKategorie.Success(unicorn, marketplace.Shop, kategorie);
                                }
                                else
                                {
                                    // All error codes are collected so the stored error keeps
                                    // every code, not just the first.
                                    List<long> errorCodes = new List<long>();
                                    foreach (var itemError in errors)
                                    {
                                        errorCodes.Add(itemError.Code);
                                    }

                                    UKategorie.Error(unicorn, marketplace.Shop, kategorie,
                                        ErrorValue.OplusProductServiceDown, errors.AsString(), errorCodes);
                                }
                            }

                            countDownAction.CountDown(false);
                            missing = false;
                        });

                        // The warning fires after a synchronous call where neither callback has
                        // run.
                        if (missing)
                        {
                            Log.Warning("AdddKategorie {0} has no result", add);
                        }
                    }, change =>
                    {
                        // The marketplace update only runs when UpdateFromWawiId returns true;
                        // when it returns false, nothing is counted.
                        if (UKategorie.UpdateFromWawiId(unicorn, marketplace.Shop, change))
                        {
                            var missing = true;

                            countDownAction.CountUp();
                            SetJob(string.Format("{0}: Set Kategorie {1}", Shop.Marketplace, change));
                            marketplace.SettKategorie(change, (shopId) =>
                            {
                                if (shopId != null)
                                {
                                    kategorie.ShopId = shopId;
                                }

                                UKategorie.Success(unicorn, marketplace.Shop, kategorie);
                                countDownAction.CountDown(true);
                                missing = false;
                            }, errors =>
                            {
                                List<long> errorCodes = new List<long>();
                                foreach (var itemError in errors)
                                {
                                    errorCodes.Add(itemError.Code);
                                }

                                // existsChange is true when any error is CategoryNotFound, and it
                                // is passed as the last argument of UKategorie.Error.
                                bool existsChange =
                                    errors.Any(error => error.Code == ItemError.Kategorien.CategoryNotFound.Code);
                                UKategorie.Error(unicorn, marketplace.Shop, kategorie,
                                    ErrorValue.OplusProductServiceDown, errors.AsString(), errorCodes, existsChange);

                                countDownAction.CountDown(false);
                                missing = false;
                            });

                            if (missing)
                            {
                                Log.Warning("SettKategorie {0} has no result", change);
                            }
                        }
                    });
                });
            },inactive =>
                {
                    // Inactive categories are deleted from the marketplace only when
                    // UpdateFromWawiId returns true; these deletes are not counted on the
                    // CountDownAction.
                    if (UKategorie.UpdateFromWawiId(unicorn, marketplace.Shop, inactive))
                    {
                        SetJob(string.Format("{0}: Delete Kategorie {1}", Shop.Marketplace, inactive));
                        marketplace.DeleteeKategorie(inactive, (shopId) =>
                        {
                            UKategorie.Delete(unicorn, marketplace.Shop, kategorie);
                        }, errors =>
                        {
                            // CategoryNotFound means the marketplace no longer has the category,
                            // so the unicorn record is deleted just as on success.
                            if (errors.Any(error => error.Code == ItemError.Kategorien.CategoryNotFound.Code))
                            {
                                UKategorie.Delete(unicorn, marketplace.Shop, kategorie);
                            }
                            else
                            {
                                CouldNotDelete(kategorie, errors);
                            }
                        });
                    }
                }
            );
        }


        /// <summary>
        /// Walks every unicorn category stored for this shop, rebuilds a Kategorie from each and
        /// deletes those for which jtl.Exists reports false from the marketplace.
        /// </summary>
        private void CheckDeletedKategorien(DatabaseConnector wawi)
        {
            Log.Verbose("CheckDeletedKategorien");
            SetJob(string.Format("CheckDeletedKategorien"));
            UKategorie.ForAll(unicorn, marketplace.Shop, uKategorie =>
                {
                    var kategorie = uKategorie.ToKategorie();
                    if (!jtl.Exists(wawi, unicorn, kategorie))
                    {
                        Log.Verbose("Found deleted Kategorie: {0}", kategorie.WawiId);
                        SetJob(string.Format("Found deleted Kategorie: {0}", kategorie.WawiId));
                        marketplace.DeleteeKategorie(kategorie, shopId =>
                        {
                            UKategorie.Delete(unicorn, marketplace.Shop, kategorie);
                        }, errors =>
                        {
                            // As with inactive categories, CategoryNotFound removes the unicorn
                            // record; other errors go to CouldNotDelete and the record stays.
                            if (errors.Any(error => error.Code == ItemError.Kategorien.CategoryNotFound.Code))
                            {
                                UKategorie.Delete(unicorn, marketplace.Shop, kategorie);
                            }
                            else
                            {
                                CouldNotDelete(kategorie, errors);
                            }
                        });
                    }
                }
            );
        }

        /// <summary>
        /// Adds links for the article's active categories, then removes links that
        /// UArtikel.FilterDeleted reports against the collected active list.
        /// </summary>
        private void CheckKategorieLink(Artikel artikel)
        {
            Log.Verbose("CheckkategorieLink from artikel {0}", artikel);
            SetJob(string.Format("CheckkategorieLink from artikel {0}", artikel));
            // Filled by the per-category overload before FilterDeleted runs; inactive categories
            // are never added to it.
            var activeKategorien = new List<Kategorie>();
            foreach (var kategorie in artikel.Kategorien)
            {
                CheckKategorieLink(artikel, kategorie, activeKategorien);
            }

            UArtikel.FilterDeleted(unicorn, marketplace.Shop, artikel, activeKategorien, delete =>
            {
                // The unicorn link record is deleted only in the success callback; on failure it
                // is only logged and kept.
                marketplace.DeleteeKategorieLink(artikel, delete, (shopId) =>
                {
                    UArtikel.Delete(unicorn, marketplace.Shop, artikel, delete);
                    SetJob(string.Format("Successfully deleted Kategorielink from {0} to {1}", artikel, delete));
                }, (error) =>
                {
                    Log.Warning("Could not delete Kategorielink from {0} to {1}", artikel, delete);
                    Log.Warning(error.AsString());
                    SetJob(string.Format("Could not delete Kategorielink from {0} to {1}: {2}", artikel, delete,
                        error.AsString()));
                });
            });
        }

        /// <summary>
        /// Adds the marketplace link between the article and one category when the category is
        /// active and passes Assert.
        /// </summary>
        private void CheckKategorieLink(Artikel artikel, Kategorie kategorie, List<Kategorie> activeKategorien)
        {
            Log.Verbose("CheckkategorieLink from artikel {0}, kategorie {1}", artikel, kategorie);
            SetJob(string.Format("CheckkategorieLink from artikel {0}, kategorie {1}", artikel, kategorie));
            FilterInactiveKategorien(kategorie, active =>
            {
                // The category is listed as active before Assert, so a category that fails Assert
                // still counts as active for FilterDeleted.
                activeKategorien.Add(active);
                // The hash stays empty on marketplaces that support
                // ArtikelKategorieLinkWithArticle. On other marketplaces it is computed from the
                // article and stored with the link's success record.
                var hashNew = string.Empty;
                if (!marketplace.Supports(Features.ArtikelKategorieLinkWithArticle))
                {
                    hashNew = HashUtils.CalculateUnicornHash(artikel);
                }

                Assert(active, valid =>
                {
                    UArtikel.Filter(unicorn, marketplace.Shop, artikel, valid, add =>
                    {
                        marketplace.AdddKategorieLink(artikel, add, (shopId) =>
                        {
                            UArtikel.Success(unicorn, marketplace.Shop, artikel, add, hashNew);
                            SetJob(string.Format("Successfully addet Kategorielink from {0} to {1}", artikel, add));
                        }, errors =>
                        {
                            UArtikel.Error(unicorn, marketplace.Shop, artikel, add, errors);
                            SetJob(string.Format("Could not add Kategorielink from {0} to {1}: {2}", artikel, add,
                                errors.AsString()));
                        });
                    });
                });
            }, inactive =>
            {
            });
        }

        /// <summary>
        /// Loads subcategories, then checks the category against the marketplace's rules; onAdd
        /// runs only with zero errors, and otherwise an OplusRequired error is stored.
        /// </summary>
        private void Assert(Kategorie kategorie, System.Action<Kategorie> onAdd)
        {
            TKategorie.LoadSubcategories(wawi, unicorn, shop, kategorie, shopSettings);
            var errors = kategorie.Assert(marketplace.AssertKategorien());
            // Error texts are joined with "; ": two errors "A" and "B" become "A; B".
            var errorText = errors.Map(it => it.ToString()).Implode("; ");
            var errorCodes = errors.Map(it => it.Code);
            if (errors.Count == 0)
            {
                Log.Transaction("Assert success: kategorie {0}", kategorie);
                onAdd.Invoke(kategorie);
            }
            else
            {
                Log.Transaction("Assert error: kategorie {0}", kategorie);
                UKategorie.Error(unicorn, marketplace.Shop, kategorie, ErrorValue.OplusRequired, errorText, errorCodes);
                Log.Verbose("Assert error on {0}: {1}", kategorie, errorText);
            }
        }

        /// <summary>
        /// Calls exactly one of the two callbacks, synchronously, chosen by the Aktiv flag.
        /// </summary>
        private void FilterInactiveKategorien(Kategorie kategorie, System.Action<Kategorie> onActive,
            System.Action<Kategorie> onInActive)
        {
            if (kategorie.Aktiv)
            {
                Log.Transaction("Aktiv: kategorie {0}", kategorie);
                onActive.Invoke(kategorie);
            }
            else
            {
                Log.Transaction("Inaktiv: kategorie {0}", kategorie);
                onInActive.Invoke(kategorie);
            }
        }

        /// <summary>
        /// Adjusts an article in place before upload: caps stock, cleans description line breaks,
        /// may prepend a variation summary and renders or strips HTML. The quick flag is only
        /// logged here.
        /// </summary>
        protected void ApplyModifier(Artikel artikel, bool quick = false)
        {
            CheckForInterruptFlag();
            ProcessUtilsSettings.CheckAndThrottleCPU();

            Log.Verbose("ApplyModifier({0}, {1})", artikel, quick);
            SetJob(string.Format("ApplyModifier({0}, {1})", artikel, quick));

            var settings = SettingsConnector.LoadSettings(unicorn, marketplace.Shop, artikel);

            // The per-article MaxMenge has priority; the shop-wide MaximumStock applies only when
            // MaxMenge is 0, so at most one of the two caps runs.
            var maxMenge = settings.MaxMenge;
            // Example: MaximumStock 100, Lagerbestand 250, GlobalPuffer 5 and ArtikelPuffer null
            // give LagerbestandWawi = 100 + 5 + 0 = 105.
            if (maxMenge == 0 && shopSettings.MaximumStock > 0 && artikel.Lagerbestand > shopSettings.MaximumStock)
            {
                artikel.LagerbestandWawi =
                    shopSettings.MaximumStock + artikel.GlobalPuffer + (artikel.ArtikelPuffer ?? 0);
            }

            // Example: MaxMenge 20, Lagerbestand 30, GlobalPuffer 2 and ArtikelPuffer 3 give
            // LagerbestandWawi = 25. A negative MaxMenge matches neither cap.
            if (maxMenge > 0 && artikel.Lagerbestand > maxMenge)
            {
                artikel.LagerbestandWawi = maxMenge + artikel.GlobalPuffer + (artikel.ArtikelPuffer ?? 0);
            }


            // Newlines are removed only from HTML descriptions; plain text keeps its line breaks.
            if (HtmlUtils.ContainsHtml(artikel.Beschreibung))
            {
                artikel.Beschreibung = TextUtils.RemoveNewLines(artikel.Beschreibung);
            }

            if (artikel.Beschreibungen != null)
            {
                // A new dictionary is built instead of changing values while enumerating; null
                // entries stay null under their language.
                var newDescriptions = new Dictionary<Sprache, string>();
                foreach (var description in artikel.Beschreibungen)
                {
                    if (description.Value == null)
                    {
                        newDescriptions.Add(description.Key, null);
                    }
                    else
                    {
                        newDescriptions.Add(description.Key, HtmlUtils.ContainsHtml(description.Value)
                            ? TextUtils.RemoveNewLines(description.Value)
                            : description.Value);
                    }
                }

                artikel.Beschreibungen = newDescriptions;
            }


            // Defaults to false; any exception while reading or decoding the novakochildlisting
            // attribute is logged and leaves it false.
            bool noVakoChild = false;
            if (artikel.FunktionsAttribute != null && artikel.FunktionsAttribute.ContainsKey("novakochildlisting"))
            {
                try
                {
                    if (artikel.FunktionsAttribute["novakochildlisting"].HasContent(false))
                    {
                        noVakoChild = artikel.FunktionsAttribute["novakochildlisting"].DecodeBool(false);
                    }
                }
                catch (System.Exception exception)
                {
                    Log.Warning(exception);
                }
            }

            // The variation summary is added only for variation parents on marketplaces that
            // require a parent, or that emulate variations with ForceEmulatedVakos set.
            // NoVakoChildListingDescAdd must also be set, together with the shop's
            // NoVakoChildListing or the article attribute.
            if (artikel.IsVako)
            {
                if (marketplace.Supports(Features.VariationenVaterRequired) ||
                    (marketplace.Supports(Features.VariationenEmulated) &&
                     shopSettings.ForceEmulatedVakos))
                {
                    if ((shopSettings.NoVakoChildListing && shopSettings.NoVakoChildListingDescAdd) ||
                        (noVakoChild && shopSettings.NoVakoChildListingDescAdd))
                    {
                        var content = string.Empty;
                        if (artikel.VakoArtikel != null)
                        {
                            foreach (var vako in artikel.VakoArtikel)
                            {
                                // Properties with a non-empty name and value are joined as "Name:
                                // Wert" with " | ", for example "Farbe: Rot | Größe: M"; a failing
                                // property is skipped.
                                var first = true;
                                string vakoContent = string.Empty;
                                foreach (var eigenschaft in vako.Eigenschaften)
                                {
                                    try
                                    {
                                        if (eigenschaft.Name.Trim().HasContent(false) &&
                                            eigenschaft.Wert != null &&
                                            eigenschaft.Wert.Wert.Trim().HasContent(false))
                                        {
                                            vakoContent += $"{(first ? string.Empty : " | ")}{eigenschaft.Name}: {eigenschaft.Wert.Wert}";
                                            first = false;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }

                                try
                                {
                                    // Variations without any usable property are left out of the
                                    // summary entirely.
                                    if (!vakoContent.Trim().HasContent(false))
                                    {
                                        continue;
                                    }
                                }
                                catch
                                {
                                    //ignore
                                }

                                try
                                {
                                    // A surcharge is added when the variation costs more than 0.01
                                    // above the parent: parent 10.00 and variation 12.50 append "
                                    // (" + Constants.Aufpreis + ": 2.50 " + currency + ")",
                                    // formatted with "F".
                                    if (vakoContent.Trim().HasContent(false) &&
                                        vako.FinalPreis > artikel.FinalPreis + 0.01m)
                                    {
                                        vakoContent +=
                                            $" ({Constants.Aufpreis}: {(vako.FinalPreis - artikel.FinalPreis).ToString("F")} {artikel.OriginalWaehrung})";
                                    }
                                }
                                catch
                                {
                                    //ignore
                                }

                                try
                                {
                                    if (vakoContent.Trim().HasContent(false))
                                    {
                                        // Each variation entry is preceded by a "<br />", so the
                                        // summary starts with a break after the
                                        // ArtikelHatVarianten text.
                                        content += "<br />";
                                        content += vakoContent.Trim();
                                    }
                                }
                                catch
                                {
                                    //ignore
                                }
                            }
                        }

                        try
                        {
                            if (content.Trim().HasContent(false))
                            {
                                // The summary goes before the main description and is copied to
                                // the German description only when that one already has content.
                                artikel.Beschreibung = Constants.ArtikelHatVarianten + content + "<br /><br />" +
                                                       artikel.Beschreibung;
                                if (artikel.Beschreibungen != null &&
                                    artikel.Beschreibungen.ContainsKey(Sprache.Deutsch) &&
                                    artikel.Beschreibungen[Sprache.Deutsch].HasContent(false))
                                {
                                    artikel.Beschreibungen[Sprache.Deutsch] = Constants.ArtikelHatVarianten +
                                                                              content + "<br /><br />" +
                                                                              artikel.Beschreibungen[
                                                                                  Sprache.Deutsch];
                                }
                            }
                        }
                        catch
                        {
                            //ignore
                        }
                    }
                }
            }

            // Template
            if ((marketplace.Supports(Features.BeschreibungHtml) ||
                 marketplace.Supports(Features.ArtikeldetailHtml)) && !shopSettings.NoHtml)
            {
                // The template is kept in a field; when none exists for the shop, the field
                // becomes null and the description is left as it is.
                template = UTemplate.GetTemplate(unicorn, marketplace.Shop);
                if (template != null)
                {
                    template.Allowed = marketplace.Supports(Features.BeschreibungHtml);

                    try
                    {
                        // The description is replaced by the body of the rendered template with
                        // marketplace-disallowed tags stripped; if this throws, the warning is
                        // logged and the previous description remains.
                        artikel.Beschreibung = HtmlUtils.ExtractBody(template.GetDescription(artikel))
                            .StripTags(marketplace.DisallowedTags, marketplace.OnlyAllowedTags)
                            .Trim();
                    }
                    catch (System.Exception exception)
                    {
                        Log.Warning(exception);
                    }
                }

                // Licence-related HTML preparation is skipped on marketplaces with
                // ArtikelSourceIsSelfRemoveMarkup.
                if (!marketplace.Supports(Features.ArtikelSourceIsSelfRemoveMarkup))
                {
                    artikel.Beschreibung = Lic.PrepareCommentHtml(licence, artikel.Beschreibung);
                }
            }
            else
            {
                if (!marketplace.Supports(Features.ArtikelSourceIsSelfRemoveMarkup))
                {
                    artikel.Beschreibung = Lic.PrepareCommentPlain(licence, artikel.Beschreibung);
                }

                // Break tags become CRLF and a CRLF follows each closing paragraph before
                // StripHtml runs, so line structure survives removing the markup. Swapping the
                // order would drop the breaks along with the tags.
                artikel.Beschreibung = artikel.Beschreibung.Replace("<br>", "\r\n")
                    .Replace("< br>", "\r\n")
                    .Replace("<br >", "\r\n")
                    .Replace(" <br >", "\r\n")
                    .Replace("<br/>", "\r\n")
                    .Replace("<br/ >", "\r\n")
                    .Replace("<br />", "\r\n")
                    .Replace("<br / >", "\r\n")
                    .Replace("</p>", "</p>\r\n")
                    .Replace("< /p>", "</p>\r\n").StripHtml(false);
            }
        }

        /// <summary>
        /// Adds the marketplace's languages and currencies to the article, then runs the remaining
        /// addons against wawi, unicorn and the article.
        /// </summary>
        protected void ApplyAddons(Artikel artikel, bool quick)
        {
            CheckForInterruptFlag();
            ProcessUtilsSettings.CheckAndThrottleCPU();

            Log.Verbose("ApplyAddons({0}, {1})", artikel, quick);
            SetJob(string.Format("ApplyAddons({0}, {1})", artikel, quick));

            artikel.SupportedLanguages.AddRange(marketplace.SupportedLanguages);
            artikel.SupportedWaehrungen.AddRange(marketplace.SupportedWaehrungen);

            try
            {
                foreach (var addon in addons)
                {
                    ProcessUtilsSettings.CheckAndThrottleCPU();
                    // EAN collection, text spinning and translation are skipped in this loop, so this
                    // method never applies them; the catalogue data addons fill the article and
                    // the Wawi here.
                    if ((addon is EanPortalCollector) || (addon is TextSpinner) ||
                        addon is GoogleTranslator)
                    {
                        //don't do anything yet, handle later
                    }
                    else
                    {
                        // In quick mode only addons with Quick set run; otherwise every remaining
                        // addon runs.
                        if (!quick || addon.Quick)
                        {
                            // Each addon has its own try, so an exception in one is logged and the
                            // following addons still run.
                            try
                            {
                                Log.Verbose("{0}.Apply({1})", addon.GetType().Name, artikel);
                                SetJob(string.Format("{0}.Apply({1})", addon.GetType().Name, artikel));
                                addon.Apply(wawi, unicorn, artikel);
                            }
                            catch (System.Exception exception)
                            {
                                Log.Error(exception);
                            }
                        }
                    }
                }
            }
            catch (System.Exception exception)
            {
                Log.Error(exception);
            }
        }
    }
}
