/*
 * Pushes paid and cancelled order states from the wawi to the marketplace, pulls cancellations
 * from the marketplace back into the wawi, and sends feedback texts for orders waiting for
 * feedback, recording each outcome on the order rows in the unicorn database. DoWork opens the
 * unicorn connection, reloads the shop settings and opens the wawi connection, then hands both to
 * Synchronize. Synchronize checks the wawi version, waits for the wawi background worker and
 * removes orders that have no positions before it runs the four phases in a fixed order. The
 * marketplace success callbacks increment a shared local count, which becomes the task result.
 * SetJob writes a progress text after each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Licence;
using Draderel.Scheduler.Executor;
using Draderel.Utils;
using Draderel.Wawi.JTL.NewTable;
using Draderel.Wawi.JTL.Table;
using WawiProcedures = Draderel.Wawi.JTL.Procedures.Wawi;
using THintergrundDienst = Draderel.Wawi.JTL.NewTable.THintergrundDienst;
using TBestellung = Draderel.Wawi.JTL.NewTable.TBestellung;
using TBestellpos = Draderel.Wawi.JTL.NewTable.TBestellpos;

namespace Draderel.Scheduler.Tasks
{
    /// <summary>
    /// Synchronizes paid, cancelled and feedback states of orders between wawi and marketplace.
    /// </summary>
    public class TaskSyncBestellungRest : SyncTask
    {
        /// <summary>
        /// Feedback text used when no entry can be read from the shuffled feedback list.
        /// </summary>
        private const string DefaultFeedback = "Vielen Dank für Ihren Einkauf.";

        public TaskSyncBestellungRest(UShop shop, ShopSettings shopSettings) : base(shop, shopSettings)
        {
            // The name is built inside ExceptionUtils.DoCatched with warning log level; for shop 7
            // it reads "TaskSyncBestellungRest.shop=7".
            ExceptionUtils.DoCatched(() =>
            {
                TaskIdentifierName = string.Format("TaskSyncBestellungRest.shop={0}", shop.Id);
            }, false, Log.LogLevel.Warning);
        }

        public TaskSyncBestellungRest(UShop shop, ShopSettings shopSettings, ModuloSplit split) : base(shop, shopSettings, split)
        {
            ExceptionUtils.DoCatched(() =>
            {
                // The split is appended after the shop id, so each split of the same shop gets its
                // own identifier.
                TaskIdentifierName = string.Format("TaskSyncBestellungRest.shop={0}.split={1}", shop.Id, split);
            }, false, Log.LogLevel.Warning);
        }

        public override void OnCreate()
        {
            base.OnCreate();
            // Raises the order task counter by one; OnDestroy lowers it again, so the two calls
            // must stay paired.
            CountOrderTask(1);
        }

        public override void OnDestroy()
        {
            // The counter is lowered only after a five-second pause, so the task still counts as
            // running during that pause.
            Thread.Sleep(5000);
            CountOrderTask(-1);
            base.OnDestroy();
        }

        public void SetJob(string job)
        {
            try
            {
                // Stores the progress text for this shop and task type; any failure is only
                // logged, so status tracking cannot stop the sync.
                UTask.SetJob(unicorn, marketplace.Shop, GetType(), null, 0, lastExecutor, job);
            }
            catch (Exception exception)
            {
                Log.Warning("Could not save task job {0} to database", job);
                Log.Warning(exception);
            }
        }

        public override void DeleteJob()
        {
            try
            {
                // Uses the same shop, type, null and 0 keys as SetJob, so it removes the row that
                // SetJob writes.
                UTask.Delete(unicorn, marketplace.Shop, GetType(), null, 0);
            }
            catch (Exception exception)
            {
                Log.Warning("Could not delete task from database");
                Log.Warning(exception);
            }
        }

        protected override int DoWork()
        {
            // Marketplaces with the NoBestellungRest feature skip this task entirely and report
            // zero processed orders.
            if (marketplace.Supports(Features.NoBestellungRest))
                return 0;

            try
            {
                SetJob(string.Format("Process TaskSyncBestellungRest for shop {0}", marketplace.Shop));
                Log.Method();
                CheckForInterruptFlag();

                // The licence key and mail are read before any connection is opened; only the
                // marketplace-to-wawi cancellation step uses them.
                string licenceKey = Lic.GetLicence(licence);
                string licenceMail = Lic.GetEMail(licence);

                // The wawi connection is nested inside the unicorn one because the settings
                // reloaded from unicorn supply JtlAccess; the count from Synchronize is passed out
                // through both calls.
                return DatabaseConnector.DoWith<int>(unicorn =>
                {
                    ShopSettings shopSettings = SettingsConnector.LoadSettings(unicorn, marketplace.Shop, false);
                    return DatabaseConnector.DoWith<int>(
                        wawi => Synchronize(unicorn, wawi, shopSettings, licenceKey, licenceMail),
                        shopSettings.JtlAccess);
                }, new UnicornLogin());
            }
            catch (ThreadAbortException)
            {
                // ResetAbort cancels the pending abort so the thread can go on, and the task
                // reports zero; only ThreadAbortException is caught here, and any other exception
                // propagates to the caller.
                Thread.ResetAbort();
                return 0;
            }
        }

        private int Synchronize(DatabaseConnector unicorn, DatabaseConnector wawi, ShopSettings shopSettings, string licenceKey, string licenceMail)
        {
            // Returns -1 on a version mismatch, which differs from a count of zero, and none of
            // the phases run.
            if (!TVersion.CheckWawiVersion(unicorn, wawi))
                return -1;

            SetJob(string.Format("Check wawi worker state for shop {0}", marketplace.Shop));
            WaitForWawiWorker(wawi);

            // This cleanup runs before any state is synchronized.
            DeleteOrdersWithoutPositions(unicorn, wawi);

            // Incremented by the success callbacks and once per marketplace cancellation; error
            // callbacks that only record an already set state leave it unchanged.
            int count = 0;

            // paid orders: wawi -> marketplace
            List<BestellungsInfo> paidOrders = jtl.GetBezahlt(wawi, unicorn);
            Log.ReleaseVerbose("Got {0} paid Bestellungen from marketplace", paidOrders.Count);
            SetJob(string.Format("Got {1} paid Bestellungen from marketplace for shop {0}", marketplace.Shop, paidOrders.Count));
            foreach (BestellungsInfo paidInfo in paidOrders)
            {
                ProcessUtilsSettings.CheckAndThrottleCPU();
                // The first callback runs on success and the second receives the error list; the
                // markers 1 and 2 in the wawi log tell which path set the order paid.
                marketplace.SettBezahlt(paidInfo, ignore =>
                {
                    count++;
                    try
                    {
                        UBestellung.SetPaid(unicorn, marketplace.Shop, paidInfo.Bestellung, true);
                        TLog.OrderSetPaid(wawi, paidInfo.Bestellung, "[task::setPaid(wa->mp), 1]");
                    }
                    catch (Exception exception)
                    {
                        Log.Warning(exception.Message);
                    }
                }, errors =>
                {
                    // A marketplace that already holds the paid state counts as done, so the order
                    // is marked paid in unicorn and not sent again; unlike the success path, this
                    // branch has no try/catch.
                    if (HasError(errors, ItemError.Bestellungen.OrderStateAlreadySet)
                        || HasError(errors, ItemError.Bestellungen.OrderAlreadyPaid))
                    {
                        UBestellung.SetPaid(unicorn, marketplace.Shop, paidInfo.Bestellung, true);
                        TLog.OrderSetPaid(wawi, paidInfo.Bestellung, "[task::setPaid(wa->mp), 2]");
                        return;
                    }
                    Log.Warning("Could not set {0} Paid: {1}", paidInfo.Bestellung, errors.AsString());
                });
            }
            Log.ReleaseVerbose("Finished {0} paid Bestellungen from marketplace", paidOrders.Count);
            SetJob(string.Format("Finished {1} paid Bestellungen from marketplace for shop {0}", marketplace.Shop, paidOrders.Count));
            CheckForInterruptFlag();

            // The cast truncates the setting and the lookback is capped: a setting of 120 days
            // becomes 92, while 30 stays 30.
            int days = (int)shopSettings.BestellungZeitraum;
            if (days > 92)
                days = 92;

            // cancelled orders: wawi -> marketplace
            List<Storno> stornos = jtl.GetStorno(wawi, unicorn, days);
            Log.ReleaseVerbose("Got {0} canceled Bestellungen from wawi", stornos.Count);
            SetJob(string.Format("Got {1} canceled Bestellungen from wawi for shop {0}", marketplace.Shop, stornos.Count));
            foreach (Storno storno in stornos)
            {
                ProcessUtilsSettings.CheckAndThrottleCPU();
                marketplace.SettStorno(storno, ignore =>
                {
                    count++;
                    try
                    {
                        UBestellung.SetCanceled(unicorn, marketplace.Shop, storno.Bestellung, true);
                    }
                    catch (Exception exception)
                    {
                        Log.Warning(exception.Message);
                    }
                }, errors =>
                {
                    // An order the marketplace already treats as cancelled is recorded as
                    // cancelled without counting it.
                    if (IsAlreadyCancelled(errors))
                    {
                        UBestellung.SetCanceled(unicorn, marketplace.Shop, storno.Bestellung, true);
                        return;
                    }
                    // The retry rebuilds the article list from the article ids stored on the
                    // unicorn order for this marketplace order id.
                    Log.Warning("Could not set {0} Storno: {1} - now TRY AGAIN with shopArtIds from database", storno.Bestellung, errors.AsString());

                    try
                    {
                        UBestellung order = unicorn.Select<UBestellung>()
                            .Where(UBestellung.Columns.ShopId, marketplace.Shop.Id)
                            .Where(UBestellung.Columns.MarketplaceOrderId, storno.Bestellung.ShopId)
                            .ExecuteFirst();
                        if (order != null && order.ShopArtIds != null && order.ShopArtIds.Count > 0)
                        {
                            // The storno object itself is changed, so the retried call and the
                            // later SetCanceled both see one article per stored id, each with
                            // quantity 1; without stored ids there is no retry and only the
                            // warning remains.
                            storno.Bestellung.Artikel.Clear();
                            foreach (string shopArtId in order.ShopArtIds)
                                storno.Bestellung.Artikel.Add(new Artikel { ShopId = shopArtId, Menge = 1L });

                            marketplace.SettStorno(storno, ignoreInner =>
                            {
                                count++;
                                try
                                {
                                    UBestellung.SetCanceled(unicorn, marketplace.Shop, storno.Bestellung, true);
                                }
                                catch (Exception exception)
                                {
                                    Log.Warning(exception.Message);
                                }
                            }, errorsInner =>
                            {
                                if (IsAlreadyCancelled(errorsInner))
                                {
                                    UBestellung.SetCanceled(unicorn, marketplace.Shop, storno.Bestellung, true);
                                    return;
                                }
                                // A failure on the retry is only logged, so the same cancellation
                                // is attempted again on the next run.
                                Log.Warning("Could not set {0} Storno: {1}", storno.Bestellung, errorsInner.AsString());
                            });
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.Warning(exception);
                    }
                });
            }
            Log.ReleaseVerbose("Finished {0} canceled Bestellungen from wawi", stornos.Count);
            SetJob(string.Format("Finished {1} canceled Bestellungen from wawi for shop {0}", marketplace.Shop, stornos.Count));
            CheckForInterruptFlag();

            // cancelled orders: marketplace -> wawi
            stornos = marketplace.GetStorno(days);
            Log.ReleaseVerbose("Got {0} canceled Bestellungen from marketplace", stornos.Count);
            SetJob(string.Format("Got {1} canceled Bestellungen from marketplace for shop {0}", marketplace.Shop, stornos.Count));
            foreach (Storno storno in stornos)
            {
                count++;
                ProcessUtilsSettings.CheckAndThrottleCPU();
                jtl.SetStorno(wawi, unicorn, storno, licenceKey, shopSettings, licenceMail);
            }
            Log.ReleaseVerbose("Finished {0} canceled Bestellungen from marketplace", stornos.Count);
            SetJob(string.Format("Finished {1} canceled Bestellungen from marketplace for shop {0}", marketplace.Shop, stornos.Count));
            CheckForInterruptFlag();

            // feedback
            if (shopSettings.FeedbackEnabled)
            {
                // The keys of the feedback settings are the feedback texts; the phase runs only
                // when at least one text exists.
                FeedbackSettings feedbackSettings = shopSettings.FeedbackSettings.To<FeedbackSettings>();
                if (feedbackSettings != null && feedbackSettings.Keys.Count > 0)
                {
                    // feedbacks refers to the same list as feedbackSettings.Keys, so shuffling
                    // reorders Keys as well.
                    List<string> feedbacks = feedbackSettings.Keys;
                    if (feedbackSettings.Keys.Count > 1)
                        feedbacks.Shuffle();

                    // Rotates through the shuffled texts so consecutive orders get different
                    // feedback.
                    int index = 0;
                    List<UBestellung> orders = UBestellung.GetFeedback(unicorn, marketplace.Shop);
                    if (orders != null)
                    {
                        Log.ReleaseVerbose("Got {0} Bestellungen waiting for feedback", orders.Count);
                        SetJob(string.Format("Got {1} Bestellungen waiting for feedback for shop {0}", marketplace.Shop, orders.Count));
                        foreach (UBestellung order in orders)
                        {
                            // Orders older than one month are skipped; orders without an order
                            // date are still processed.
                            if (order.OrderDate.HasValue && order.OrderDate.Value < DateTime.Now.AddMonths(-1))
                                continue;

                            string feedback = DefaultFeedback;
                            ExceptionUtils.DoCatched(() =>
                            {
                                // index is incremented before the list is read, so it advances
                                // even when the read throws and the default text is kept.
                                feedback = feedbacks[index++];
                            }, false, Log.LogLevel.Warning);

                            // With three texts, index reaches 2 after the second order, so each
                            // shuffled round uses the first two texts before reshuffling; with one
                            // text, index is reset after every order.
                            if (index >= feedbackSettings.Keys.Count - 1)
                            {
                                index = 0;
                                if (feedbackSettings.Keys.Count > 1)
                                    feedbacks.Shuffle();
                            }

                            ProcessUtilsSettings.CheckAndThrottleCPU();

                            // The order is rebuilt from the unicorn row alone; a missing
                            // marketplace customer number becomes an empty string.
                            Kunde kunde = new Kunde { MarktplatzKundennummer = order.KdNrMarketplace ?? string.Empty };
                            List<Artikel> artikel = new List<Artikel>();
                            if (order.ShopArtIds != null)
                                artikel.AddRange(order.ShopArtIds.Select(shopArtId => new Artikel { ShopId = shopArtId }));

                            Bestellung bestellung = new Bestellung
                            {
                                ShopId = order.MarketplaceOrderId,
                                WawiId = order.WawiOrderId,
                                Kunde = kunde,
                                Artikel = artikel
                            };

                            // Both a success and an OrderStateAlreadySet error mark the feedback
                            // as sent, but only a success is counted.
                            marketplace.SettFeedback(bestellung, feedback, success =>
                            {
                                count++;
                                UBestellung.SetFeedback(unicorn, marketplace.Shop, bestellung, true);
                            }, errors =>
                            {
                                if (HasError(errors, ItemError.Bestellungen.OrderStateAlreadySet))
                                {
                                    UBestellung.SetFeedback(unicorn, marketplace.Shop, bestellung, true);
                                    return;
                                }
                                Log.Warning("Could not set feedback for {0}: {1}", bestellung, errors.AsString());
                            });
                        }
                        Log.ReleaseVerbose("Finished {0} Bestellungen waiting for feedback", orders.Count);
                        SetJob(string.Format("Finished {1} Bestellungen waiting for feedback for shop {0}", marketplace.Shop, orders.Count));
                    }
                }
            }

            CheckForInterruptFlag();
            // Flush runs before Finish, and both run only after every phase has completed.
            marketplace.Flush();
            marketplace.Finish();
            return count;
        }

        /// <summary>
        /// Waits for the wawi background worker, at most 45 seconds.
        /// </summary>
        private void WaitForWawiWorker(DatabaseConnector wawi)
        {
            // No wait when the background service is disabled for this shop or when the worker
            // reports no wait time.
            if (!THintergrundDienst.IsEnabled(wawi, marketplace.Shop))
                return;

            int waitSeconds = TWorkerInfo.GetWaitTime(wawi);
            if (waitSeconds <= 0)
                return;

            // The wait is capped at 45 seconds: a reported 120 seconds becomes 45, and 20 stays
            // 20.
            DateTime waitUntil = DateTime.Now.AddSeconds(waitSeconds);
            if (waitUntil > DateTime.Now.AddSeconds(45d))
                waitUntil = DateTime.Now.AddSeconds(45d);

            SetJob(string.Format("Wait till {1} for shop {0}", marketplace.Shop, waitUntil));
            // Polls every 2.5 seconds and checks the interrupt flag each time, so it can overrun
            // the deadline by up to one poll interval.
            while (DateTime.Now < waitUntil)
            {
                Thread.Sleep(2500);
                CheckForInterruptFlag();
            }
        }

        /// <summary>
        /// Removes orders of the last three months whose wawi order has no positions, so they can be imported again.
        /// </summary>
        private void DeleteOrdersWithoutPositions(DatabaseConnector unicorn, DatabaseConnector wawi)
        {
            try
            {
                // Takes this shop's uncancelled unicorn orders with an order date within the last
                // three months.
                List<UBestellung> orders = unicorn.Select<UBestellung>()
                    .Where(UBestellung.Columns.ShopId, marketplace.Shop.Id)
                    .Where(UBestellung.Columns.Canceled, 0)
                    .Where(UBestellung.Columns.OrderDate, ">=", DateTime.Now.AddMonths(-3))
                    .Execute();
                if (orders == null)
                    return;

                foreach (UBestellung order in orders)
                {
                    TBestellung wawiOrder = wawi.Select<TBestellung>()
                        .Where(TBestellung.Columns.ID, order.WawiOrderId)
                        .ExecuteFirst();
                    // When the wawi order no longer exists, only the unicorn row is removed; when
                    // it still has positions, both are kept.
                    if (wawiOrder != null)
                    {
                        List<TBestellpos> positions = wawi.Select<TBestellpos>()
                            .Where(TBestellpos.Columns.Bestellung_kBestellung, wawiOrder.Id)
                            .Execute();
                        if (positions != null && positions.Count > 0)
                            continue;

                        try
                        {
                            // A failed wawi deletion is logged and the unicorn row is still
                            // deleted.
                            WawiProcedures.BestellungLoeschen(wawi, wawiOrder.Id);
                        }
                        catch (Exception exception)
                        {
                            Log.Warning(exception);
                        }
                    }

                    try
                    {
                        unicorn.Delete(order).Execute();
                    }
                    catch (Exception exception)
                    {
                        Log.Warning(exception);
                    }
                    // This message is logged even when the unicorn deletion failed.
                    Log.Info("Deleted bestellung without bestellpos for enabling reimport.");
                }
            }
            catch (Exception exception)
            {
                // Any query failure stops the cleanup but does not stop the synchronization that
                // follows.
                Log.Warning(exception);
            }
        }

        private static bool IsAlreadyCancelled(List<ItemError> errors)
        {
            // Either error code means the marketplace already holds the cancellation.
            return HasError(errors, ItemError.Bestellungen.OrderAlreadyCancelled)
                || HasError(errors, ItemError.Bestellungen.OrderStateAlreadySet);
        }

        private static bool HasError(List<ItemError> errors, ItemError expected)
        {
            // Errors are matched by code alone, so the message and other fields of the expected
            // error are ignored.
            return errors.Any(error => error.Code == expected.Code);
        }
    }
}
