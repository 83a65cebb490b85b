/*
 * Walks every shop in unicorn. For active shops with article or category sync enabled, it reads
 * pending deletions from the wawi queue, turns each into delete or update actions in unicorn and
 * then passes it to TQueue.DeleteArtikel or TQueue.DeleteKategorie. The article pass and the
 * category pass each open their own wawi connection and marketplace connector per shop. A variant
 * deleted under a trigger shop either deletes the whole article, when the marketplace handles
 * vakos but not variation deletion, or deletes the variant and queues an update of its parent.
 * DoWork returns the number of queue entries handled across all shops.
 */
namespace Draderel.Scheduler.Tasks
{
  using Draderel.Common.Database.Unicorn;
  using Draderel.Common.Database;
  using Draderel.Interface;
  using Draderel.Common.Settings;
  using Draderel.Marketplace;
  using Draderel.Wawi.JTL.NewTable;
  using Draderel.Scheduler.Executor;
  using Draderel.Common.Utils;
  using Draderel.Common.Logging;
  using System;
  using System.Collections.Generic;
  public class TaskDetectDeletions : Task
  {
    public TaskDetectDeletions()
    {
      ExceptionUtils.DoCatched(delegate()
      {
        TaskIdentifierName="TaskDetectDeletions"; 
      }, false, Log.LogLevel.Error);
    }
    protected override int DoWork()
    {
      // Counts only entries that reached the queue call; an entry whose handling throws is logged
      // and left uncounted.
      int count = 0;
      DatabaseConnector.DoWith(delegate(DatabaseConnector unicorn)
      {
        foreach (UShop shop in UShop.GetShops(unicorn, false))
        {
          try
          {
            ShopSettings shopSettings = ShopSettings.Load(unicorn, shop);

            if (shopSettings.ShopAktiv && shopSettings.SyncArtikel)
            {
              DatabaseConnector.DoWith(delegate(DatabaseConnector wawi)
              {
                // UploadedArticleCount is read further down, so CheckUploadedArticleCount has to
                // run after OnCreate and before the loop.
                MarketplaceConnector marketplace = MarketplaceConnectors.Create(shop);
                marketplace.OnCreate();
                marketplace.CheckUploadedArticleCount();


                // The empty default means that a failed queue read logs a warning and processes
                // nothing for this shop.
                Dictionary<Artikel, ActionValue> deleted = new Dictionary<Artikel, ActionValue>();
                WawiShop triggerShop = new WawiShop(shopSettings.ShopInsteadOfTrigger);
                try
                {
                  deleted = TQueue.GetArtikelDeletions(wawi, triggerShop);
                }
                catch (Exception e)
                {
                  Log.Warning(e);
                }

                foreach (KeyValuePair<Artikel, ActionValue> deletion in deleted)
                {
                  try
                  {
                    Artikel artikel = deletion.Key;

                    // A plain article, a shop without a trigger shop (ShopInsteadOfTrigger 0 or
                    // less) or an article without a parent takes the normal delete path. Only a
                    // vako child under a trigger shop goes to the else branch.
                    if (shopSettings.ShopInsteadOfTrigger <= 0 || artikel.Parent == null || !artikel.IsVako)
                    {
                      // normal artikel
                      UArtikel local = UArtikel.GetOrCreate(unicorn, shop, artikel);
                      
                      // The fourth argument is true once the marketplace is full, for example 500
                      // uploaded of a 500 maximum. The flag expression is false whenever
                      // ShopInsteadOfTrigger is 0 or less.
                      UArtikel.CheckAction(unicorn, shop, artikel, marketplace.UploadedArticleCount >= marketplace.MaxArticleOnMarketplace, ActionValue.Delete, true,
                                                                   artikel.IsVako && shopSettings.ShopInsteadOfTrigger > 0 && (marketplace.Supports(Features.Vakos) || (marketplace.Supports(Features.EmulatedVakos) && shopSettings.ForceEmulatedVakos)) && !(marketplace.Supports(Features.DeleteVariation)),
                                                                   true, local, "TaskDetectDeletions");
                    }
                    else
                    {
                      // better mapped directly
                      if (artikel.IsVako && shopSettings.ShopInsteadOfTrigger > 0)
                      {
                        if (marketplace.Supports(Features.Vakos) || (marketplace.Supports(Features.EmulatedVakos) && shopSettings.ForceEmulatedVakos))
                        {
                          // A marketplace that supports vakos, natively or as forced emulation,
                          // but cannot delete single variations gets the whole article deleted.
                          if (!marketplace.Supports(Features.DeleteVariation))
                          {
                            UArtikel local = UArtikel.GetOrCreate(unicorn, shop, artikel);

                            UArtikel.CheckAction(unicorn, shop, artikel, marketplace.UploadedArticleCount >= marketplace.MaxArticleOnMarketplace, ActionValue.Delete, true,
                              artikel.IsVako && shopSettings.ShopInsteadOfTrigger > 0 && (marketplace.Supports(Features.Vakos) || (marketplace.Supports(Features.EmulatedVakos) && shopSettings.ForceEmulatedVakos)) && !(marketplace.Supports(Features.DeleteVariation)),
                              true, local, "TaskDetectDeletions");

                            // The entry is passed to the queue here and the loop continues, which
                            // skips the shared call at the end of the body.
                            TQueue.DeleteArtikel(wawi, new TShop() { Id = triggerShop.WawiId }, artikel);

                            count++;
                            continue;
                          }
                        }
                      }

                      // Without a parent, an empty VakoArtikel is used, and the variant still
                      // carries the deleted article's WawiId.
                      VakoArtikel variant = artikel.Parent != null ? new VakoArtikel(artikel.Parent, shopSettings.InheritAttributeToParent) : new VakoArtikel();

                      variant.WawiId = artikel.WawiId;

                      UVariant.CheckAction(unicorn, shop, variant, ActionValue.Delete);

                      try
                      {
                        if (artikel.Parent != null)
                        {
                          UArtikel local = UArtikel.GetOrCreate(unicorn, shop, artikel.Parent);
                          
                          // The parent is queued for Update rather than Delete. A failure here
                          // only logs a warning, so the queue entry is still handled below.
                          UArtikel.CheckAction(unicorn, shop, artikel.Parent, marketplace.UploadedArticleCount >= marketplace.MaxArticleOnMarketplace, ActionValue.Update, shopSettings.ShopInsteadOfTrigger > 0,
                                                                              artikel.IsVako && shopSettings.ShopInsteadOfTrigger > 0 && (marketplace.Supports(Features.Vakos) || (marketplace.Supports(Features.EmulatedVakos) && shopSettings.ForceEmulatedVakos)) && !(marketplace.Supports(Features.DeleteVariation)),
                                                                              true, local, "TaskDetectDeletions");
                        }
                      }
                      catch (Exception e)
                      {
                        Log.Warning(e);
                      }
                    }

                    // This is skipped when anything above throws, so that entry is not passed to
                    // the queue call in this run.
                    TQueue.DeleteArtikel(wawi, new TShop() { Id = triggerShop.WawiId }, artikel);

                    count++;
                  }
                  catch (Exception e)
                  {
                    Log.Error("Could not check {0} for deleting artikel", shop);
                    Log.Error(e);
                  }
                }

              }, shopSettings.JtlAccess);
            }


            if (shopSettings.ShopAktiv && shopSettings.SyncKategorien)
            {
              DatabaseConnector.DoWith(delegate(DatabaseConnector wawi)
              {
                MarketplaceConnector marketplace = MarketplaceConnectors.Create(shop);
                marketplace.OnCreate();
                marketplace.CheckUploadedArticleCount();


                Dictionary<Kategorie, ActionValue> deleted = new Dictionary<Kategorie, ActionValue>();
                WawiShop triggerShop = new WawiShop(shopSettings.ShopInsteadOfTrigger);
                try
                {
                  deleted = TQueue.GetKategorieDeletions(wawi, triggerShop);
                }
                catch (Exception e)
                {
                  Log.Warning(e);
                }

                foreach (KeyValuePair<Kategorie, ActionValue> deletion in deleted)
                {
                  try
                  {
                    Kategorie kat = deletion.Key;

                    // Only trigger shops re-check articles in the deleted category and its
                    // subcategories; the category entry is passed to the queue in both cases.
                    if (shopSettings.ShopInsteadOfTrigger > 0)
                    {
                      TKategorie.GetChildrenTree(wawi, unicorn, shop, kat, shopSettings).Visit(delegate(Kategorie kat2)
                      {
                        foreach (Artikel artikel in TKategorie.GetArtikel(wawi, unicorn, shop, kat2))
                        {
                          // A lookup failure is logged and leaves local null, so articles unknown
                          // to unicorn are skipped rather than created.
                          UArtikel local = null;
                          ExceptionUtils.DoCatched(delegate() {
                            local = UArtikel.GetFromWawiId(unicorn, shop, artikel);
                          }, false, Log.LogLevel.Error);
                          if (local != null)
                            UArtikel.CheckAction(unicorn, shop, artikel, false, ActionValue.Update, true,
                                                              artikel.IsVako && (marketplace.Supports(Features.Vakos) || (marketplace.Supports(Features.EmulatedVakos) && shopSettings.ForceEmulatedVakos)),
                                                              true, null, "TaskDetectDeletions (at kategorie changes)");
                        }
                      });
                    }


                    TQueue.DeleteKategorie(wawi, new TShop() { Id = triggerShop.WawiId }, kat);

                    count++;
                  }
                  catch (Exception e)
                  {
                    Log.Error("Could not check {0} for deleting kategorie", shop);
                    Log.Error(e);
                  }
                }

              }, shopSettings.JtlAccess);
            }

          }
          catch (Exception e)
          {
            // A failure loading settings or connecting to wawi skips only this shop, and the loop
            // moves on to the next one.
            Log.Warning(e);
          }
        }
      }, new UnicornLogin());
      // For example, three article deletions and one category deletion handled across all shops
      // return 4.
      return count;
    }

  }
}
