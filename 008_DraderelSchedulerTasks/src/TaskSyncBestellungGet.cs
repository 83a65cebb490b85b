/*
 * Imports new orders from one shop's marketplace into the Wawi database, then confirms or cancels
 * them on the marketplace. DoWork opens a Unicorn connection and, inside it, a Wawi connection
 * chosen by the shop's JtlAccess. It checks the Wawi version, may wait for the Wawi background
 * worker, and reads the company's zip and country as defaults. Each order then goes to
 * jtl.AddBestellung with callbacks for address checks and confirmation. SetJob records progress
 * text along the way, and CheckForInterruptFlag runs between stages.
 */
using System;
using System.Linq;
using System.Threading;
using Draderel.Addon.Adressvalidierung;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Licence;
using Draderel.Marketplace;
using Draderel.Scheduler.Executor;
using Draderel.Wawi.JTL;
using Draderel.Wawi.JTL.NewTable;
using Draderel.Wawi.JTL.Table;
using THintergrundDienst = Draderel.Wawi.JTL.NewTable.THintergrundDienst;

namespace Draderel.Scheduler.Tasks
{
  public class TaskSyncBestellungGet : SyncTask
  {
    /// <exception cref="CompanyNotFoundException"/>
    /// <exception cref="LanguageNotFoundException"/>
    /// <exception cref="ArtikelNotFoundException"/>
    public TaskSyncBestellungGet(UShop shop, ShopSettings shopSettings) : base(shop, shopSettings)
    {
      ExceptionUtils.DoCatched(() =>
      {
        // The shop id in the identifier keeps tasks for different shops apart.
        TaskIdentifierName = $"TaskSyncBestellungGet.shop={shop.Id}";
      });
    }

    /// <exception cref="CompanyNotFoundException"/>
    /// <exception cref="LanguageNotFoundException"/>
    /// <exception cref="ArtikelNotFoundException"/>
    public TaskSyncBestellungGet(UShop shop, ShopSettings shopSettings, ModuloSplit split)
      : base(shop, shopSettings, split)
    {
      ExceptionUtils.DoCatched(() =>
      {
        // Appending the split gives each split of the same shop its own identifier.
        TaskIdentifierName = $"TaskSyncBestellungGet.shop={shop.Id}.split={split}";
      });
    }

    public override void OnCreate()
    {
      base.OnCreate();

      // Paired with CountOrderTask(-1) in OnDestroy, so the counter rises by one per live task.
      CountOrderTask(1);
    }

    public override void OnDestroy()
    {
      // Delays the counter decrement and base cleanup by five seconds.
      Thread.Sleep(5000);

      CountOrderTask(-1);
      base.OnDestroy();
    }

    /// <summary>
    /// Failures to store the progress text are only logged, so reporting problems never abort the
    /// import.
    /// </summary>
    public void SetJob(string job)
    {
      try
      {
        UTask.SetJob(unicorn, marketplace.Shop, GetType(), null, 0, lastExecutor, job);
      }
      catch (Exception e)
      {
        Log.Warning("Could not save task job {0} to database", job);
        Log.Warning(e);
      }
    }

    public override void DeleteJob()
    {
      try
      {
        UTask.Delete(unicorn, marketplace.Shop, GetType(), null, 0);
      }
      catch (Exception e)
      {
        Log.Warning("Could not delete task from database");
        Log.Warning(e);
      }
    }

    protected override int DoWork()
    {
      // Marketplaces that do not support the order feature get no order import from this task
      // and report 0 orders.
      if (!marketplace.Supports(Features.Bestellungen))
        return 0;

      try
      {
        SetJob($"Process TaskSyncBestellungGet for shop {marketplace.Shop}");
        Log.Method();
        CheckForInterruptFlag();
        
        // Key and mail are read once and reused for every AddBestellung and SetStorno call.
        var licenceKey = Lic.GetLicence(licence);
        var licenceMail = Lic.GetEMail(licence);      
        return DatabaseConnector.DoWith(unicorn =>
        {
          // These settings choose the Wawi connection below, and their AutoStornoOnStockout flag
          // drives cancellation in the success callback.
          var shopSettings = SettingsConnector.LoadSettings(unicorn, marketplace.Shop, false);
          return DatabaseConnector.DoWith(wawi =>
          {		      
            // Returns -1 on a failed version check, unlike the 0 returned for unsupported
            // marketplaces or an aborted thread.
            if (!TVersion.CheckWawiVersion(unicorn, wawi))
              return -1;

            SetJob($"Check wawi worker state for shop {marketplace.Shop}");
            if (THintergrundDienst.IsEnabled(wawi, marketplace.Shop))
            {
              var wait = TWorkerInfo.GetWaitTime(wawi);
              if (wait > 0)
              {
                var time = DateTime.Now.AddSeconds(wait);
                // Caps the wait at 45 seconds: a reported wait of 120 s waits 45 s, and a wait of
                // 10 s waits 10 s.
                if (time > DateTime.Now.AddSeconds(45))
                  time = DateTime.Now.AddSeconds(45);

                SetJob($"Wait till {time} for shop {marketplace.Shop}");
                while (DateTime.Now < time)
                {
                  // Polls in 2.5 s steps so an interrupt is noticed quickly; a 45 s wait takes
                  // about 18 polls and may overshoot by one step.
                  Thread.Sleep(2500);
                  CheckForInterruptFlag();
                }
              }
            }

            SetJob($"Check new order for shop {marketplace.Shop}");
            var bestellungen = marketplace.Bestellungen;
            // The count read here is also the method's return value.
            SetJob($"Got {bestellungen.Count} Bestellungen for shop {marketplace.Shop}");
            Log.ReleaseVerbose("Got {1} Bestellungen for shop {0}", marketplace.Shop, bestellungen.Count);
            CheckForInterruptFlag();

            // Defaults used when there is no JtlAccess, no matching company row, or the lookup
            // throws.
            var landZip = "00000";
            var land = Land.DE;
            try
            {
              var access = SettingsConnector.LoadSettings(unicorn, marketplace.Shop, false).JtlAccess;
              if (access != null)
              {
                // Wawi versions below MinVersion use the old table class, whose country falls back
                // straight to DE; newer ones also try the ISO code.
                if (TVersion.GetVersion(wawi, marketplace.Shop) < JtlConnector.MinVersion)
                {
                  var tFirma = wawi.Select<Wawi.JTL.Table.TFirma>().Where(Wawi.JTL.NewTable.TFirma.Columns.ID, access.Company).ExecuteFirst();
                  if (tFirma != null)
                  {
                    landZip = tFirma.PLZ;
                    land = Land.GetLand(tFirma.Land) ?? Land.DE;
                  }
                }
                else
                {
                  var firma = wawi.Select<Wawi.JTL.NewTable.TFirma>().Where(Wawi.JTL.NewTable.TFirma.Columns.ID, access.Company).ExecuteFirst();
                  if (firma != null)
                  {
                    landZip = firma.PLZ;
                    land = Land.GetLand(firma.Land) ?? Land.GetLandFromIso(firma.LandISO) ?? Land.DE;
                  }
                }
              }
            }
            catch (Exception e)
            {
              // A failed lookup keeps the defaults so the import still runs.
              Log.Warning(e);
            }

            foreach (var bestellung in bestellungen)
            {
              // Throttles CPU once per order.
              ProcessUtilsSettings.CheckAndThrottleCPU();

              jtl.AddBestellung(wawi, unicorn, bestellung, licenceKey, landZip, land, checkAddress =>
              {
                ExceptionUtils.DoCatched(() =>
                {
                  // Address validation is wrapped in DoCatched, keeping it apart from the order
                  // import.
                  AdressValidierer.Check(unicorn, jtl.Shop, checkAddress);
                });
              }, onSuccess =>
              {
                try
                {
                  if (marketplace.Supports(Features.Bestellungen))
                  {
                    // Chooses which stock view is queried for each article.
                    var oldWawi = TVersion.GetVersion(wawi, marketplace.Shop) < JtlConnector.MinVersion;
                    switch (marketplace.OrderBestätigungsMethode)
                    {
                      case OrderBestätigung.LagerbestandVerfuegbar:
                        // An order counts as in stock unless an article has no Wawi id (WawiId <=
                        // 0) or negative stock; stock 0 still passes, -1 fails.
                        var inStock = true;
                        foreach (var article in bestellung.Artikel)
                        {
                          if (article.WawiId <= 0)
                          {
                            inStock = false;
                            break;
                          }

                          if (oldWawi)
                          {
                            if (Wawi.JTL.Table.VLagerbestandEx.GetLagerbestand(wawi, article) < 0)
                            {
                              inStock = false;
                              break;
                            }
                            continue;
                          }

                          // On newer Wawi versions, stock is only checked for articles where
                          // UseLagerbestand is true.
                          if (VStandardArtikel.UseLagerbestand(wawi, article) &&
                              Wawi.JTL.NewTable.VLagerbestandEx.GetLagerbestand(wawi, article) < 0)
                          {
                            inStock = false;
                            break;
                          }
                        }

                        if (inStock)
                        {
                          // The confirmation is stored in Unicorn only in the success callback;
                          // marketplace errors are ignored.
                          marketplace.SettAuftragsbestätigung(new BestellVersandInfo(bestellung), suc =>
                          {
                            ExceptionUtils.DoCatched(() =>
                            {
                              UBestellung.SetOrderConfirmation(unicorn, marketplace.Shop, bestellung, true);
                            });
                          }, err =>
                          {
                          });
                        }
                        else if (shopSettings.AutoStornoOnStockout)
                        {
                          // Cancels on the marketplace first; the Wawi cancellation follows on
                          // success, or when errors say the order is already cancelled or its
                          // state is already set, so both sides agree.
                          var storno = new Storno(bestellung);
                          marketplace.SettStorno(storno, ignore =>
                          {
                            jtl.SetStorno(wawi, unicorn, storno, licenceKey, shopSettings, licenceMail);
                          }, errors =>
                          {
                            if (errors.Any(error => error.Code == ItemError.Bestellungen.OrderAlreadyCancelled.Code) ||
                                errors.Any(error => error.Code == ItemError.Bestellungen.OrderStateAlreadySet.Code))
                              jtl.SetStorno(wawi, unicorn, storno, licenceKey, shopSettings, licenceMail);
                            else
                              Log.Warning("Could not set {0} Storno: {1}", storno.Bestellung, errors.AsString());
                          });
                        }
                        break;
                      // Confirms regardless of stock; any other confirmation method does nothing
                      // here.
                      case OrderBestätigung.Immer:
                        marketplace.SettAuftragsbestätigung(new BestellVersandInfo(bestellung), suc =>
                        {
                          ExceptionUtils.DoCatched(() =>
                          {
                            UBestellung.SetOrderConfirmation(unicorn, marketplace.Shop, bestellung, true);
                          });
                        }, err =>
                        {
                        });
                        break;
                    }
                  }
                }
                catch (Exception e)
                {
                  // Errors in confirmation or cancellation are logged, and the loop moves on to
                  // the next order.
                  Log.Warning(e);
                }
              }, onError =>
              {
              });

              // Runs after AddBestellung whatever its callbacks reported, flagging every paid
              // order.
              if (bestellung.BestellStatus == Status.Bezahlt)
                UBestellung.SetSend(unicorn, marketplace.Shop, bestellung, true, true);
            }

            SetJob($"Finished {bestellungen.Count} Bestellungen for shop {marketplace.Shop}");
            CheckForInterruptFlag();
            // Flush and Finish run once, after all orders are handled.
            marketplace.Flush();
            marketplace.Finish();
            return bestellungen.Count;
          }, shopSettings.JtlAccess);
        }, new UnicornLogin());
      }
      catch (ThreadAbortException)
      {
        // ResetAbort cancels the pending abort so the thread can return 0 normally.
        Thread.ResetAbort();
        return 0;
      }
    }
  }
}
