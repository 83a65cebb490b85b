/*
 * Reports orders that the Wawi database lists as shipped to the shop's marketplace, and records
 * each outcome in the Unicorn database. DoWork opens a Unicorn connection and loads the shop
 * settings from it. It then opens a Wawi connection with those settings and runs three passes
 * inside both: shipped orders, orders that are only in logistics, and shipped orders whose
 * tracking numbers were added afterwards. Each marketplace call answers through a success callback
 * and an error callback, and those callbacks write the sent, in-logistics and confirmation flags
 * or book a cancellation into the Wawi. OnCreate and OnDestroy keep the order-task counter
 * balanced, and SetJob writes progress text to the task record throughout the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Licence;
using Draderel.Marketplace;
using Draderel.Utils;
using Draderel.Wawi.JTL.NewTable;
using Draderel.Wawi.JTL.Table;
using THintergrundDienst = Draderel.Wawi.JTL.NewTable.THintergrundDienst;

namespace Draderel.Scheduler.Tasks
{
  /// <summary>
  /// Runs for one shop as an Executor.SyncTask. The members used below but not declared here
  /// (marketplace, unicorn, jtl, licence, lastExecutor) come from the base class. DoWork returns
  /// the number of orders the marketplace accepted as sent across the first and third passes. It
  /// returns 0 when the task is skipped or aborted, and -1 when the Wawi version check fails.
  /// </summary>
  public class TaskSyncBestellungSent : Executor.SyncTask
  {
    /// <summary>
    /// The identifier is built from the shop id, so shop 7 gives TaskSyncBestellungSent.shop=7. It
    /// is assigned through ExceptionUtils.DoCatched, not directly.
    /// </summary>
    public TaskSyncBestellungSent(UShop shop, ShopSettings shopSettings) : base(shop, shopSettings)
    {
      ExceptionUtils.DoCatched(() => TaskIdentifierName = $"TaskSyncBestellungSent.shop={shop.Id}", false);
    }

    /// <summary>
    /// Same as the plain constructor, but the split's string form is appended after .split=, so
    /// each split of one shop gets its own identifier, such as TaskSyncBestellungSent.shop=7.split=
    /// followed by the split text.
    /// </summary>
    public TaskSyncBestellungSent(UShop shop, ShopSettings shopSettings, ModuloSplit split) : base(shop, shopSettings, split)
    {
      ExceptionUtils.DoCatched(() => TaskIdentifierName = $"TaskSyncBestellungSent.shop={shop.Id}.split={split}", false);
    }

    /// <summary>
    /// The base setup runs first and the order-task counter then goes up by one. OnDestroy lowers
    /// it by one in the reverse order, so the two overrides must stay symmetric or the counter
    /// drifts.
    /// </summary>
    public override void OnCreate()
    {
      base.OnCreate();

      // body
      CountOrderTask(1);
    }

    public override void OnDestroy()
    {
      // The task sleeps five seconds before lowering the counter, so the counter still includes
      // this task during that pause. The decrement comes before base.OnDestroy, which mirrors the
      // order in OnCreate.
      System.Threading.Thread.Sleep(5000);
      // body
      CountOrderTask(-1);
      base.OnDestroy();
    }

    /// <summary>
    /// Writes the current progress text into the task record for this shop and task type. It always
    /// uses the class's own unicorn member, not the connection opened inside DoWork, because the
    /// lambda parameter of the same name only shadows it inside that lambda. Failures are logged as
    /// two warnings and swallowed, so a failed progress update does not abort the sync.
    /// </summary>
    public void SetJob(string job)
    {
      try
      {
        // The record is keyed by the shop, GetType() and null, and 0 and lastExecutor are passed
        // along with the text. DeleteJob passes the same shop, type and null values, so the two
        // calls line up.
        UTask.SetJob(unicorn, marketplace.Shop, GetType(), null, 0, lastExecutor, job);
      }
      catch (Exception e)
      {
        Common.Logging.Log.Warning("Could not save task job {0} to database", job);
        Common.Logging.Log.Warning(e);
      }
    }

    /// <summary>
    /// Removes this task's record for the shop. As in SetJob, any failure only produces two
    /// warnings and never reaches the caller.
    /// </summary>
    public override void DeleteJob()
    {
      try
      {
        UTask.Delete(unicorn, marketplace.Shop, GetType(), null);
      }
      catch (Exception e)
      {
        Common.Logging.Log.Warning("Could not delete task from database");
        Common.Logging.Log.Warning(e);
      }
    }

    /// <summary>
    /// Returns 0 at once when the marketplace supports Bestellungen_VersandDurchMarktplatz, and
    /// then no connection is opened and no progress is written. Otherwise the value comes from the
    /// nested DoWith calls: the count of successful SettVersendet callbacks, or -1 from the version
    /// check. Only ThreadAbortException is caught here, so any other exception that escapes the
    /// passes propagates to the caller.
    /// </summary>
    protected override int DoWork()
    {
      // feature sets
      if (marketplace.Supports(Features.Bestellungen_VersandDurchMarktplatz))
        return 0;

      try
      {
        // begin
        SetJob($"Process TaskSyncBestellungSent for shop {marketplace.Shop}");
        Common.Logging.Log.Method();

        // This is the first interrupt check, made before any connection is opened. Further checks
        // follow after each pass and every 2.5 seconds during the worker wait.
        CheckForInterruptFlag();

        // The licence key and e-mail are read once, before any connection is opened. The error
        // callbacks capture them and pass them to jtl.SetStorno when a marketplace reports that an
        // order was cancelled.
        var licenceKey = Lic.GetLicence(licence);
        var licenceMail = Lic.GetEMail(licence);

        // The outer connection is the Unicorn database, opened with a new UnicornLogin, and its
        // result is whatever the inner lambda returns. The shop settings are loaded again from
        // this connection. The local shopSettings then supplies JtlAccess for the Wawi connection
        // and is handed to every SetStorno call below.
        return DatabaseConnector.DoWith(unicorn =>
                                        {
                                          // load shop settings
                                          var shopSettings = SettingsConnector.LoadSettings(unicorn, marketplace.Shop);

                                          // The inner connection is the Wawi database, opened with
                                          // the freshly loaded JtlAccess. When
                                          // TVersion.CheckWawiVersion fails, -1 is returned before
                                          // any order is read or any marketplace call is made, and
                                          // Flush and Finish are not called.
                                          return DatabaseConnector.DoWith(wawi =>
                                                                          {
                                                                            // check wawi version
                                                                            if (!TVersion.CheckWawiVersion(unicorn, wawi))
                                                                              return -1;

                                                                            // now check if worker is still running
                                                                            SetJob($"Check wawi worker state for shop {marketplace.Shop}");
                                                                            // The wait only applies when THintergrundDienst
                                                                            // reports the background service enabled for this
                                                                            // shop. Otherwise the passes start immediately.
                                                                            if (THintergrundDienst.IsEnabled(wawi, marketplace.Shop))
                                                                            {
                                                                              var waitTime = TWorkerInfo.GetWaitTime(wawi);
                                                                              // GetWaitTime is read as seconds, since it feeds
                                                                              // AddSeconds. A value of zero or below skips the
                                                                              // wait entirely.
                                                                              if (waitTime > 0)
                                                                              {
                                                                                var till = DateTime.Now.AddSeconds(waitTime);
                                                                                // The wait is capped at 45 seconds. For example, a
                                                                                // wait time of 120 gives till = now + 45, which
                                                                                // means about 18 sleeps of 2.5 seconds. A wait time
                                                                                // of 10 leaves till unchanged and takes four sleeps.
                                                                                if (till > DateTime.Now.AddSeconds(45))
                                                                                  till = DateTime.Now.AddSeconds(45);
                                                                                SetJob($"Wait till {till} for shop {marketplace.Shop}");
                                                                                // The loop sleeps in 2.5-second steps instead of
                                                                                // once, so the interrupt flag is checked during a
                                                                                // long wait. Because the time is tested before each
                                                                                // sleep, the loop can overshoot till by up to one
                                                                                // step.
                                                                                while (DateTime.Now < till)
                                                                                {
                                                                                  System.Threading.Thread.Sleep(2500);
                                                                                  CheckForInterruptFlag();
                                                                                }
                                                                              }
                                                                            }

                                                                            // The success callbacks of the first and third
                                                                            // passes share this counter, and it becomes the
                                                                            // return value. It rises once per SettVersendet
                                                                            // success before the shipment records are written,
                                                                            // so a later failure inside that callback does not
                                                                            // undo the increment.
                                                                            var count = 0;

                                                                            // check for Versendet
                                                                            SetJob($"Check sent orders for shop {marketplace.Shop}");
                                                                            // The first pass reads the orders that GetVersand
                                                                            // returns with the flag true, which the log text
                                                                            // calls shipped. Each order carries delivery notes
                                                                            // (LieferscheinVersandInfos), and each note carries
                                                                            // its shipments (VersandInfos).
                                                                            var auftraege = jtl.GetVersand(wawi, unicorn, true);
                                                                            Common.Logging.Log.ReleaseVerbose("Got {0} shipped Bestellungen from wawi", auftraege.Count);
                                                                            SetJob($"Got {auftraege.Count} shipped Bestellungen from wawi for shop {marketplace.Shop}");
                                                                            // Each order takes one of two branches: it is
                                                                            // reported as sent when a shipment qualifies, or it
                                                                            // is reported as in logistics when none does.
                                                                            foreach (var versendet in auftraege)
                                                                            {
                                                                              // Called once per order, so a long list of orders
                                                                              // can be slowed down by the CPU throttling setting.
                                                                              ProcessUtilsSettings.CheckAndThrottleCPU();

                                                                              // check tracking ids for each versand info located in there
                                                                              var hasAllTrackingIds = false;
                                                                              // trackingIdFound is set by the first shipment with
                                                                              // a non-empty tracking number and is never reset for
                                                                              // this order. Shipments that come after it therefore
                                                                              // count as having a number, and the same value is
                                                                              // later passed to SetSend.
                                                                              var trackingIdFound = false;
                                                                              foreach (var plisi in versendet.LieferscheinVersandInfos)
                                                                              {
                                                                                foreach (var versand in plisi.VersandInfos)
                                                                                {
                                                                                  if (TextUtils.HasContent(versand.TrackingNummer)) trackingIdFound = true;
                                                                                  // A shipment is held back only while no tracking
                                                                                  // number has been seen yet in this order, the
                                                                                  // shipment requires one (TrackingIDPflicht), and it
                                                                                  // has no creation date or was created within the
                                                                                  // last 16 hours. Any shipment that passes sets
                                                                                  // hasAllTrackingIds, so one qualifying shipment is
                                                                                  // enough for the whole order. Example: a shipment
                                                                                  // that requires tracking, has no number and was
                                                                                  // created 20 hours ago passes, and the order is
                                                                                  // reported sent without tracking. Created 3 hours
                                                                                  // ago, or with no date, it is held back instead.
                                                                                  if (!trackingIdFound && versand.TrackingIDPflicht && (versand.Erstelldatum == null || versand.Erstelldatum > DateTime.Now.AddHours(-16)))
                                                                                    continue;
                                                                                  hasAllTrackingIds = true;
                                                                                }
                                                                              }

                                                                              // An order with no delivery notes, or only notes
                                                                              // without shipments, never sets the flag and always
                                                                              // takes the in-logistics branch below. The same
                                                                              // happens when every shipment is held back by the
                                                                              // 16-hour rule.
                                                                              if (hasAllTrackingIds)
                                                                              {
                                                                                // Bestätigung
                                                                                try
                                                                                {
                                                                                  // An order confirmation is sent before the shipment
                                                                                  // when the marketplace has its own confirmation and
                                                                                  // the shop's method is not ManuellDurchHändler. On
                                                                                  // success the confirmation flag is set in Unicorn
                                                                                  // inside DoCatched. Errors from the marketplace are
                                                                                  // dropped and exceptions are logged, and in every
                                                                                  // case the SettVersendet step below still runs.
                                                                                  if (marketplace.Supports(Features.Bestellungen_SettAuftragsbestätigung) // hat eine eigene Bestätigung
                                                                                      && marketplace.OrderBestätigungsMethode != OrderBestätigung.ManuellDurchHändler) // aber wir nutzen nicht die eigene Funktion
                                                                                  {
                                                                                    Common.Logging.Log.ReleaseVerbose("SettAuftragsbestätigunDurchHändler({0})", versendet.Bestellung);
                                                                                    SetJob($"SettAuftragsbestätigunDurchHändler({versendet.Bestellung})");

                                                                                    marketplace.SettAuftragsbestätigung(versendet, suc => ExceptionUtils.DoCatched(() => UBestellung.SetOrderConfirmation(unicorn, marketplace.Shop, versendet.Bestellung, true), false), err => { });
                                                                                  }
                                                                                }
                                                                                catch (Exception e)
                                                                                {
                                                                                  Common.Logging.Log.Warning(e);
                                                                                }

                                                                                // set versendet
                                                                                Common.Logging.Log.ReleaseVerbose("SettVersendet({0})", versendet.Bestellung);
                                                                                // Progress text is written for each order, so every
                                                                                // order costs one task-record write besides the
                                                                                // marketplace call.
                                                                                SetJob($"SettVersendet({versendet.Bestellung})");

                                                                                // In the error callback, codes for an order that is
                                                                                // already cancelled, already sent, not editable,
                                                                                // already in the target state, or already carrying
                                                                                // tracking mark the order sent with the tracking
                                                                                // flag true, whatever trackingIdFound is. This group
                                                                                // is tested first, so when it appears together with
                                                                                // SentNotPossibleBecauseOrderCancelled the order is
                                                                                // marked sent, not cancelled. An exception thrown by
                                                                                // SettVersendet itself is not caught in this pass.
                                                                                // It leaves DoWork and skips the later passes as
                                                                                // well as Flush and Finish.
                                                                                marketplace.SettVersendet(versendet,
                                                                                                          versandInfo =>
                                                                                                          {
                                                                                                            // success
                                                                                                            try
                                                                                                            {
                                                                                                              // The success count rises here, before the shipment
                                                                                                              // records are written.
                                                                                                              count++;

                                                                                                              // mark versand as done
                                                                                                              if (versandInfo != null)
                                                                                                              {
                                                                                                                // When the marketplace returns a single shipment
                                                                                                                // info, only that one is recorded. With null, every
                                                                                                                // shipment of every delivery note of the order is
                                                                                                                // recorded instead.
                                                                                                                UVersand.Add(unicorn, marketplace.Shop, versendet.Bestellung, versandInfo);
                                                                                                              }
                                                                                                              else
                                                                                                              {
                                                                                                                foreach (var plisi in versendet.LieferscheinVersandInfos)
                                                                                                                {
                                                                                                                  foreach (var versand in plisi.VersandInfos)
                                                                                                                  {
                                                                                                                    UVersand.Add(unicorn, marketplace.Shop, versendet.Bestellung, versand);
                                                                                                                  }
                                                                                                                }
                                                                                                              }

                                                                                                              // The Complete value is logged and written to the
                                                                                                              // task record before it decides whether the order is
                                                                                                              // marked sent.
                                                                                                              Common.Logging.Log.ReleaseVerbose("{0} Complete = {1}", versendet.Bestellung, versendet.Complete);
                                                                                                              SetJob($"{versendet.Bestellung} Complete = {versendet.Complete}");

                                                                                                              // The order is marked sent only when the marketplace
                                                                                                              // lacks Bestellungen_SettVersendet or the order is
                                                                                                              // Complete. A partial order on a marketplace that
                                                                                                              // supports SettVersendet gets its shipments recorded
                                                                                                              // but stays unmarked. trackingIdFound can be false
                                                                                                              // here, for instance after the 16-hour rule let the
                                                                                                              // order through.
                                                                                                              if (!marketplace.Supports(Features.Bestellungen_SettVersendet) || versendet.Complete)
                                                                                                              {
                                                                                                                // mark as send
                                                                                                                UBestellung.SetSend(unicorn, marketplace.Shop, versendet.Bestellung, true, trackingIdFound);
                                                                                                              }
                                                                                                            }
                                                                                                            catch
                                                                                                            {
                                                                                                              // If counting, recording or logging throws, the
                                                                                                              // order is still marked sent with the same tracking
                                                                                                              // flag. This also marks a partial order, because the
                                                                                                              // Complete check is skipped on this path.
                                                                                                              UBestellung.SetSend(unicorn, marketplace.Shop, versendet.Bestellung, true, trackingIdFound);
                                                                                                            }
                                                                                                          }, errors =>
                                                                                                             {
                                                                                                               // check error
                                                                                                               if (
                                                                                                                 errors.Any(error => error.Code == ItemError.Bestellungen.OrderAlreadyCancelled.Code) // orderitem has been cancelled
                                                                                                                 || errors.Any(error => error.Code == ItemError.Bestellungen.OrderAlreadySent.Code) // orderitem has been sent
                                                                                                                 || errors.Any(error => error.Code == ItemError.Bestellungen.OrderIsntEditable.Code) // order is not editable
                                                                                                                 || errors.Any(error => error.Code == ItemError.Bestellungen.OrderStateAlreadySet.Code) // order state already set
                                                                                                                 || errors.Any(error => error.Code == ItemError.Logistican.TrackingAlreadySet.Code) // order was already shipped and is finished
                                                                                                               )
                                                                                                               {
                                                                                                                 // ignore this order now
                                                                                                                 UBestellung.SetSend(unicorn, marketplace.Shop, versendet.Bestellung, true, true);
                                                                                                               }
                                                                                                               else if (errors.Any(error => error.Code == ItemError.Bestellungen.SentNotPossibleBecauseOrderCancelled.Code))
                                                                                                               {
                                                                                                                 // mark order as storno
                                                                                                                 try
                                                                                                                 {
                                                                                                                   // The marketplace reports that shipping failed
                                                                                                                   // because the order was cancelled, so a Storno for
                                                                                                                   // the order is booked into the Wawi. The booking
                                                                                                                   // uses the licence data read at the start and the
                                                                                                                   // settings loaded from Unicorn. A failed booking is
                                                                                                                   // only logged, and the order keeps its Unicorn
                                                                                                                   // flags.
                                                                                                                   var info = new Storno(versendet.Bestellung);
                                                                                                                   jtl.SetStorno(wawi, unicorn, info, licenceKey, shopSettings, licenceMail);
                                                                                                                 }
                                                                                                                 catch (Exception e)
                                                                                                                 {
                                                                                                                   Common.Logging.Log.Warning(e);
                                                                                                                 }
                                                                                                               }
                                                                                                               else
                                                                                                               {
                                                                                                                 // Any other error is only logged with all its codes,
                                                                                                                 // and no flag is written, so the order's Unicorn
                                                                                                                 // state stays as it was.
                                                                                                                 Common.Logging.Log.Warning("Could not set {0} Send: {1}", versendet.Bestellung, errors.AsString());
                                                                                                               }
                                                                                                             });
                                                                              }
                                                                              else
                                                                              {
                                                                                // check for registered tracking ids
                                                                                try
                                                                                {
                                                                                  // check if already done
                                                                                  if (!UBestellung.GetInLogistics(unicorn, marketplace.Shop, versendet.Bestellung))
                                                                                  {
                                                                                    // This branch runs when the order is shipped but no
                                                                                    // shipment qualified. The marketplace is told the
                                                                                    // order is in logistics, unless Unicorn already
                                                                                    // holds that flag. Success sets the flag, and so do
                                                                                    // the AlreadyInLogistics and TrackingAlreadySet
                                                                                    // errors. Any other error leaves the flag unset, so
                                                                                    // the call is repeated whenever the order is
                                                                                    // processed again.
                                                                                    marketplace.SetInLogistics(versendet, onSuccess =>
                                                                                                                          {
                                                                                                                            UBestellung.SetInLogistics(unicorn, marketplace.Shop, versendet.Bestellung, true);
                                                                                                                          }, errors =>
                                                                                                                             {
                                                                                                                               // check error
                                                                                                                               if (
                                                                                                                                 errors.Any(error => error.Code == ItemError.Logistican.AlreadyInLogistics.Code) // order has already been marked as shipped
                                                                                                                                 || errors.Any(error => error.Code == ItemError.Logistican.TrackingAlreadySet.Code) // order was already shipped and is finished
                                                                                                                               )
                                                                                                                               {
                                                                                                                                 // ignore this order now
                                                                                                                                 UBestellung.SetInLogistics(unicorn, marketplace.Shop, versendet.Bestellung, true);
                                                                                                                               }
                                                                                                                             });
                                                                                  }
                                                                                }
                                                                                catch (Exception e)
                                                                                {
                                                                                  // Exceptions from GetInLogistics or SetInLogistics
                                                                                  // are logged for this order only, and the loop
                                                                                  // continues with the next one.
                                                                                  Common.Logging.Log.Warning(e);
                                                                                }

                                                                                // This line is logged for every order in this
                                                                                // branch, whether or not the in-logistics call was
                                                                                // made.
                                                                                Common.Logging.Log.ReleaseVerbose("Order {0} was sent, but hasn't yet a required tracking id", versendet.Bestellung);
                                                                              }
                                                                            }

                                                                            // The summary reports the size of the list read, not
                                                                            // how many orders the marketplace accepted.
                                                                            Common.Logging.Log.ReleaseVerbose("Finished {0} shipped Bestellungen from wawi", auftraege.Count);
                                                                            SetJob($"Finished {auftraege.Count} shipped Bestellungen from wawi for shop {marketplace.Shop}");
                                                                            // This interrupt check sits between the first and
                                                                            // second pass.
                                                                            CheckForInterruptFlag();

                                                                            // check for found
                                                                            var versendetsInLogistics = new List<BestellVersandInfo>();
                                                                            // The second pass covers the orders that GetVersand
                                                                            // returns with the flag false. The list starts
                                                                            // empty, so the summary below reports 0 when the
                                                                            // read throws. An exception here ends only this
                                                                            // pass, and the run goes on to the third.
                                                                            try
                                                                            {
                                                                              versendetsInLogistics = jtl.GetVersand(wawi, unicorn, false);
                                                                              Common.Logging.Log.ReleaseVerbose("Got {0} Bestellungen in logistics from wawi", versendetsInLogistics.Count);
                                                                              SetJob($"Got {versendetsInLogistics.Count} Bestellungen in logistics from wawi for shop {marketplace.Shop}");
                                                                              // Every listed order gets the same in-logistics
                                                                              // handling as the first pass's fallback branch,
                                                                              // without any tracking check.
                                                                              foreach (var versendet in versendetsInLogistics)
                                                                              {
                                                                                // A failure for one order is logged inside this
                                                                                // loop, so it does not stop the remaining orders.
                                                                                try
                                                                                {
                                                                                  // check if already done
                                                                                  if (!UBestellung.GetInLogistics(unicorn, marketplace.Shop, versendet.Bestellung))
                                                                                  {
                                                                                    marketplace.SetInLogistics(versendet, onSuccess =>
                                                                                                                          {
                                                                                                                            UBestellung.SetInLogistics(unicorn, marketplace.Shop, versendet.Bestellung, true);
                                                                                                                          }, errors =>
                                                                                                                             {
                                                                                                                               // check error
                                                                                                                               if (
                                                                                                                                 errors.Any(error => error.Code == ItemError.Logistican.AlreadyInLogistics.Code) // order has already been marked as shipped
                                                                                                                                 || errors.Any(error => error.Code == ItemError.Logistican.TrackingAlreadySet.Code) // order was already shipped and is finished
                                                                                                                               )
                                                                                                                               {
                                                                                                                                 // ignore this order now
                                                                                                                                 UBestellung.SetInLogistics(unicorn, marketplace.Shop, versendet.Bestellung, true);
                                                                                                                               }
                                                                                                                             });
                                                                                  }
                                                                                }
                                                                                catch (Exception e)
                                                                                {
                                                                                  Common.Logging.Log.Warning(e);
                                                                                }
                                                                              }
                                                                            }
                                                                            catch (Exception e)
                                                                            {
                                                                              // Catches errors from reading the list or from the
                                                                              // logging and progress calls around the loop. Errors
                                                                              // from a single order are already caught by the
                                                                              // inner try.
                                                                              Common.Logging.Log.Warning(e);
                                                                            }

                                                                            // As in the first pass, the count is the size of the
                                                                            // list read.
                                                                            Common.Logging.Log.ReleaseVerbose("Finished {0} Bestellungen in logistics from wawi", versendetsInLogistics.Count);
                                                                            SetJob($"Finished {versendetsInLogistics.Count} Bestellungen in logistics from wawi for shop {marketplace.Shop}");
                                                                            // This interrupt check sits between the second and
                                                                            // third pass.
                                                                            CheckForInterruptFlag();

                                                                            // check for already found and set tracking afterwards
                                                                            var versendetsWithTrackingAfterwards = new List<BestellVersandInfo>();
                                                                            // The third pass covers the orders GetVersand
                                                                            // returns with both flags true, which the log text
                                                                            // describes as orders whose tracking was set
                                                                            // afterwards. The whole pass is one try, so an
                                                                            // exception from a marketplace call ends the pass
                                                                            // but Flush and Finish still run. The list starts
                                                                            // empty so the summary still works after a failed
                                                                            // read.
                                                                            try
                                                                            {
                                                                              versendetsWithTrackingAfterwards = jtl.GetVersand(wawi, unicorn, true, true);
                                                                              Common.Logging.Log.ReleaseVerbose("Got {0} Bestellungen set tracking afterwards from wawi", versendetsWithTrackingAfterwards.Count);
                                                                              SetJob($"Got {versendetsWithTrackingAfterwards.Count} Bestellungen set tracking afterwards from wawi for shop {marketplace.Shop}");
                                                                              foreach (var versendet in versendetsWithTrackingAfterwards)
                                                                              {
                                                                                // Throttled once per order, as in the first pass.
                                                                                ProcessUtilsSettings.CheckAndThrottleCPU();

                                                                                // check tracking ids for each versand info located in there
                                                                                var trackingIdFound = false;
                                                                                // Only the presence of a tracking number counts
                                                                                // here. Neither TrackingIDPflicht nor the 16-hour
                                                                                // rule applies, and orders without a number are
                                                                                // skipped silently, with no in-logistics call.
                                                                                foreach (var plisi in versendet.LieferscheinVersandInfos)
                                                                                {
                                                                                  foreach (var versand in plisi.VersandInfos)
                                                                                  {
                                                                                    if (TextUtils.HasContent(versand.TrackingNummer)) trackingIdFound = true;
                                                                                  }
                                                                                }

                                                                                // Only orders with a tracking number reach this
                                                                                // branch, so trackingIdFound is true in every
                                                                                // SetSend call below.
                                                                                if (trackingIdFound)
                                                                                {
                                                                                  // Bestätigung
                                                                                  try
                                                                                  {
                                                                                    // The confirmation rule is the same as in the first
                                                                                    // pass: it applies to marketplaces with their own
                                                                                    // confirmation when the method is not
                                                                                    // ManuellDurchHändler. Errors and exceptions never
                                                                                    // stop the shipping call below.
                                                                                    if (marketplace.Supports(Features.Bestellungen_SettAuftragsbestätigung) // hat eine eigene Bestätigung
                                                                                        && marketplace.OrderBestätigungsMethode != OrderBestätigung.ManuellDurchHändler) // aber wir nutzen nicht die eigene Funktion
                                                                                    {
                                                                                      Common.Logging.Log.ReleaseVerbose("SettAuftragsbestätigunDurchHändler({0})", versendet.Bestellung);
                                                                                      SetJob($"SettAuftragsbestätigunDurchHändler({versendet.Bestellung})");

                                                                                      marketplace.SettAuftragsbestätigung(versendet, suc => ExceptionUtils.DoCatched(() => UBestellung.SetOrderConfirmation(unicorn, marketplace.Shop, versendet.Bestellung, true), false), err => { });
                                                                                    }
                                                                                  }
                                                                                  catch (Exception e)
                                                                                  {
                                                                                    Common.Logging.Log.Warning(e);
                                                                                  }

                                                                                  // set versendet
                                                                                  Common.Logging.Log.ReleaseVerbose("SettVersendet({0})", versendet.Bestellung);
                                                                                  // Progress is written per order, as in the first
                                                                                  // pass.
                                                                                  SetJob($"SettVersendet({versendet.Bestellung})");

                                                                                  // Success is handled exactly as in the first pass.
                                                                                  // The error handling is narrower: only
                                                                                  // SentNotPossibleBecauseOrderCancelled leads to a
                                                                                  // cancellation in the Wawi, and every other error
                                                                                  // marks the order sent without being logged.
                                                                                  marketplace.SettVersendet(versendet,
                                                                                                            versandInfo =>
                                                                                                            {
                                                                                                              // success
                                                                                                              try
                                                                                                              {
                                                                                                                // This increment adds to the same counter as the
                                                                                                                // first pass, so the returned value covers both
                                                                                                                // passes.
                                                                                                                count++;

                                                                                                                // mark versand as done
                                                                                                                if (versandInfo != null)
                                                                                                                {
                                                                                                                  // With a returned shipment info, only that one is
                                                                                                                  // recorded; with null, every shipment of every
                                                                                                                  // delivery note is recorded.
                                                                                                                  UVersand.Add(unicorn, marketplace.Shop, versendet.Bestellung, versandInfo);
                                                                                                                }
                                                                                                                else
                                                                                                                {
                                                                                                                  foreach (var plisi in versendet.LieferscheinVersandInfos)
                                                                                                                  {
                                                                                                                    foreach (var versand in plisi.VersandInfos)
                                                                                                                    {
                                                                                                                      UVersand.Add(unicorn, marketplace.Shop, versendet.Bestellung, versand);
                                                                                                                    }
                                                                                                                  }
                                                                                                                }

                                                                                                                // As in the first pass, Complete is logged and
                                                                                                                // written as progress before the decision below.
                                                                                                                Common.Logging.Log.ReleaseVerbose("{0} Complete = {1}", versendet.Bestellung, versendet.Complete);
                                                                                                                SetJob($"{versendet.Bestellung} Complete = {versendet.Complete}");

                                                                                                                // This is the same rule as in the first pass: the
                                                                                                                // order is marked sent when the marketplace lacks
                                                                                                                // Bestellungen_SettVersendet or the order is
                                                                                                                // Complete.
                                                                                                                if (!marketplace.Supports(Features.Bestellungen_SettVersendet) || versendet.Complete)
                                                                                                                {
                                                                                                                  // mark as send
                                                                                                                  UBestellung.SetSend(unicorn, marketplace.Shop, versendet.Bestellung, true, trackingIdFound);
                                                                                                                }
                                                                                                              }
                                                                                                              catch
                                                                                                              {
                                                                                                                // A failure while recording still marks the order
                                                                                                                // sent with tracking, even when it is partial.
                                                                                                                UBestellung.SetSend(unicorn, marketplace.Shop, versendet.Bestellung, true, trackingIdFound);
                                                                                                              }
                                                                                                            }, errors =>
                                                                                                               {
                                                                                                                 // check error
                                                                                                                 if (errors.Any(error => error.Code == ItemError.Bestellungen.SentNotPossibleBecauseOrderCancelled.Code))
                                                                                                                 {
                                                                                                                   // mark order as storno
                                                                                                                   try
                                                                                                                   {
                                                                                                                     // The marketplace refused shipping because the order
                                                                                                                     // was cancelled, so the cancellation is booked into
                                                                                                                     // the Wawi with the licence data and the loaded
                                                                                                                     // settings.
                                                                                                                     var info = new Storno(versendet.Bestellung);
                                                                                                                     jtl.SetStorno(wawi, unicorn, info, licenceKey, shopSettings, licenceMail);
                                                                                                                   }
                                                                                                                   catch (Exception e)
                                                                                                                   {
                                                                                                                     // A failed cancellation booking is only logged, and
                                                                                                                     // the order is neither marked sent nor cancelled in
                                                                                                                     // Unicorn.
                                                                                                                     Common.Logging.Log.Warning(e);
                                                                                                                   }
                                                                                                                 }
                                                                                                                 else
                                                                                                                 {
                                                                                                                   // Every other error, including codes the first pass
                                                                                                                   // would only log, marks the order sent with
                                                                                                                   // tracking.
                                                                                                                   UBestellung.SetSend(unicorn, marketplace.Shop, versendet.Bestellung, true, trackingIdFound);
                                                                                                                 }
                                                                                                               });
                                                                                }
                                                                              }
                                                                            }
                                                                            catch (Exception e)
                                                                            {
                                                                              // An exception here stops the rest of this pass. The
                                                                              // successes already counted stay in count.
                                                                              Common.Logging.Log.Warning(e);
                                                                            }

                                                                            // As in the other passes, the count is the size of
                                                                            // the list read.
                                                                            Common.Logging.Log.ReleaseVerbose("Finished {0} Bestellungen set tracking afterwards from wawi", versendetsWithTrackingAfterwards.Count);
                                                                            SetJob($"Finished {versendetsWithTrackingAfterwards.Count} Bestellungen set tracking afterwards from wawi for shop {marketplace.Shop}");
                                                                            // This final interrupt check runs before the
                                                                            // marketplace session is flushed and finished.
                                                                            CheckForInterruptFlag();

                                                                            // end connection
                                                                            marketplace.Flush();
                                                                            // Flush and Finish close the marketplace session
                                                                            // once all three passes have run. Control never
                                                                            // reaches them when an exception leaves DoWork, when
                                                                            // the thread is aborted, or when the version check
                                                                            // returns -1.
                                                                            marketplace.Finish();

                                                                            // return count
                                                                            return count;
                                                                          }, shopSettings.JtlAccess);
                                        }, new UnicornLogin());
      }
      catch (System.Threading.ThreadAbortException)
      {
        // Thread.ResetAbort cancels the pending ThreadAbortException, so the thread keeps running
        // after this catch. The run then reports 0, even if some orders were already sent and
        // recorded before the abort.
        System.Threading.Thread.ResetAbort();
        return 0;
      }
    }
  }
}
