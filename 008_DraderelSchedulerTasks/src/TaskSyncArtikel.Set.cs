using System;
using System.Collections.Generic;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Utils;

namespace Draderel.Scheduler.Tasks
{
    public partial class TaskSyncArtikel : TaskArtikel
    {
        /// <summary>
        /// One pass of the given action: the scheduled articles, then the scheduled variation
        /// children where the marketplace lists them. Returns how many were handled.
        /// </summary>
        private int Check(ActionValue action, bool filterUnreleased)
        {
            int count = CheckScheduledArtikel(action, filterUnreleased);
            CheckForInterruptFlag();

            if ((marketplace.SupportsSome(Features.Vakos, Features.EditableVakos) ||
                (marketplace.Supports(Features.EmulatedVakos) && shopSettings.ForceEmulatedVakos)) && !shopSettings.NoVakoChildListing)
            {
                count += CheckScheduledVakos(action, filterUnreleased);
            }

            return count;
        }

        /// <summary>
        /// Hands the article to onActive when it is active on this shop, else to onInactive.
        /// </summary>
        private void FilterInactive<T>(T artikel, Action<T> onActive, Action<T> onInactive) where T : Artikel
        {
            if (artikel.Aktiv)
            {
                Log.Transaction("Aktiv: artikel {0}", artikel);
                onActive(artikel);
            }
            else
            {
                Log.Transaction("Inaktiv: artikel {0}", artikel);
                onInactive(artikel);
            }
        }

        /// <summary>
        /// Deletes the article on the marketplace; on success its unicorn row is marked deleted
        /// (Success with Delete forgets its marketplace id and sub-objects).
        /// </summary>
        private void Delete(Artikel artikel)
        {
            // Some marketplaces expect the ID without the raw prefix when deleting.
            if (marketplace.Supports(Features.ArtikelDeleteRawPrefix))
            {
                artikel.ShopId = artikel.ShopId.Replace(Artikel.RawPrefix, string.Empty);
            }

            marketplace.DeleteeArtikel(artikel, shopId =>
            {
                UArtikel.Success(unicorn, marketplace.Shop, artikel, string.Empty, ActionValue.Delete, true, "TaskSyncArtikel.Delete()");
                Log.Info("Successfully deleted {0}", artikel);
                SetJob(string.Format("Successfully deleted {0}", artikel));
            }, errors =>
            {
                CouldNotDelete(artikel, errors);
            });
        }

        /// <summary>
        /// Updates the listing of an article (LazyRest).
        /// </summary>
        private void SetArtikel(Artikel artikel, ActionValue action)
        {
            Set(artikel, action, false);
        }

        /// <summary>
        /// Updates only the quick fields (price, stock) of a listing (QuickRest, QuickRestPrio).
        /// </summary>
        private void SetArtikelQuick(Artikel artikel, ActionValue action)
        {
            Set(artikel, action, true);
        }

        /// <summary>
        /// Sends the article's attributes, pictures, category links and variation children after
        /// the article itself was handled.
        /// </summary>
        private void CheckRest(Artikel artikel, ActionValue action)
        {
            CheckForInterruptFlag();
            Log.Verbose("CheckRest({0})", artikel);
            SetJob(string.Format("CheckRest({0})", artikel));

            CheckAttribute(artikel);
            CheckForInterruptFlag();

            CheckArtikelBilder(artikel, 0);
            CheckForInterruptFlag();

            if (marketplace.Supports(Features.ArticleCategoryAssignment))
            {
                CheckKategorieLink(artikel);
                CheckForInterruptFlag();
            }

            CheckVakos(artikel, action);
        }

        /// <summary>
        /// An update is skipped (and counted as done) when a stock tier applies and neither price
        /// nor stock changed; else the stock tier and default stock are applied and the listing is
        /// sent. Success is stored as Modified and followed by CheckRest; errors are stored on the
        /// article.
        /// </summary>
        private void Set(Artikel artikel, ActionValue action, bool quick)
        {
            Log.Verbose("SetArtikel{0}({1})", quick ? "Quick" : string.Empty, artikel);
            SetJob(string.Format("SetArtikel{0}({1})", quick ? "Quick" : string.Empty, artikel));

            if (marketplace.Supports(Features.RawShopIds))
            {
                artikel.ShopId = artikel.ShopId.Replace(Artikel.RawPrefix, string.Empty);
            }

            UArtikel uArtikel = UArtikel.GetFromWawiId(unicorn, marketplace.Shop, artikel);
            if (uArtikel != null)
            {
                if (SuppressedByBestandsstaffelung(artikel, uArtikel))
                {
                    Log.Info("{0}: {1} unchanged within its stock tier", Shop.Marketplace, artikel);
                    UArtikel.Success(unicorn, marketplace.Shop, artikel, string.Empty, ActionValue.None, true, "TaskSyncArtikel.Set().Bestandsstaffelung");
                    return;
                }
            }
            else
            {
                CalculateBestandsstaffelung(artikel);
            }
            CheckNoStockPolicyDefaultStock(artikel);

            var hashArtikel = string.Empty;
            if (!marketplace.Supports(Features.NoArticleUploadLimit))
            {
                hashArtikel = HashUtils.CalculateUnicornHash(artikel);
            }

            if (!quick)
            {
                LoadArtikelBilder(artikel);
            }

            Action<string> onSuccess = shopId =>
            {
                if (shopId != null)
                {
                    artikel.ShopId = shopId;
                }
                UArtikel.Success(unicorn, marketplace.Shop, artikel, hashArtikel, ActionValue.Modified, true, "TaskSyncArtikel.Set()");
                Log.Info("Successfully set {0}", artikel);
                SetJob(string.Format("Successfully set {0}", artikel));

                if (!quick)
                {
                    CheckRest(artikel, action);
                }
            };
            Action<List<ItemError>> onError = errors =>
            {
                UArtikel.Error(unicorn, marketplace.Shop, artikel, errors);
                Log.Verbose("Errors on setting {0}: {1}", artikel, errors.AsString());
                SetJob(string.Format("Errors on setting {0}: {1}", artikel, errors.AsString()));
            };

            if (quick)
            {
                marketplace.SettArtikelQuick(artikel, onSuccess, onError);
            }
            else
            {
                marketplace.SettArtikel(artikel, onSuccess, onError);
            }
        }
    }
}
