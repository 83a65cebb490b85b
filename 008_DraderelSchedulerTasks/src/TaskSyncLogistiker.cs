/*
 * Pushes logistics-provider shipments from the JTL database to the marketplace in one scheduled
 * pass. The JTL access data comes from shop settings held in the shop database, so the two
 * connections are nested in that order. Only shipments the marketplace confirms are saved and
 * counted.
 */
using System.Threading;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Scheduler.Executor;
using Draderel.Wawi.JTL;
using Draderel.Common.Utils;
using Draderel.Wawi.JTL.Table;

namespace Draderel.Scheduler.Tasks
{
	// reports shipments of the logistics provider to the marketplace and stores the confirmed shipping info
    public class TaskSyncLogistiker : SyncTask
    {
        public TaskSyncLogistiker(UShop shop, ShopSettings shopSettings) : base(shop, shopSettings) { }

        /// <summary>
        /// Returns the number of confirmed shipments, or zero when delivery notes are unsupported
        /// or the thread is aborted.
        /// </summary>
        protected override int DoWork()
        {
            if (!marketplace.Supports(Features.DELIVERY_NOTE))
                return 0;

            try
            {
                Log.Method();

                CheckForInterruptFlag();
                return DatabaseConnector.DoWith(unicorn =>
                {
                    // Settings are reloaded here instead of using the ones passed to the
                    // constructor, and their JtlAccess opens the inner connection.
                    ShopSettings settings = SettingsConnector.LoadSettings(unicorn, marketplace.Shop, false);

                    return DatabaseConnector.DoWith(wawi =>
                    {
                        int count = 0;

                        CheckForInterruptFlag();
                        foreach (BestellVersandInfo order in jtl.GetLogistikerVersand(wawi, unicorn))
                        {
							ProcessUtilsSettings.CheckAndThrottleCPU();

                            marketplace.SettVersendet(order, (versandInfo) =>
                            {
                                // This callback runs only on success, so failed shipments are
                                // logged but neither counted nor saved.
                                count++;
                                TVersand.Save(wawi, versandInfo);
                            }, error => Log.Warning("Could not set {0} Send: {1}", order.Bestellung, error));
                        }

                        // Flush and then Finish are called once, after every shipment has been
                        // handed over.
                        marketplace.Flush();
                        marketplace.Finish();
                        return count;
                    }, settings.JtlAccess);
                }, new UnicornLogin());
            }
            catch (ThreadAbortException)
            {
                // reset the thread state. Otherwise the runtime rethrows the ThreadAbortException at the end of the catch block
                System.Threading.Thread.ResetAbort();
                return 0;
            }
        }
    }
}
