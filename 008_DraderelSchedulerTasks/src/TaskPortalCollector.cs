/*
 * Runs the EAN portal collector over every active ERP article of one shop. OnCreate and OnDestroy
 * wrap the base lifecycle: the collector is set up after the base OnCreate and torn down before
 * the base OnDestroy, with the same wawi and unicorn connections. DoWork passes each article to
 * the collector and returns how many were processed.
 */
using System.Linq;
using System.Threading;
using Draderel.Addon.Katalogdaten.unicornEAN;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Scheduler.Executor;

namespace Draderel.Scheduler.Tasks
{
    public class TaskPortalCollector : SyncTask
    {
        private readonly EanPortalCollector collector;

        public TaskPortalCollector(UShop shop, ShopSettings shopSettings) : base(shop, shopSettings)
        {
            // marketplace is already available here because the base constructor has run first.
            this.collector = new EanPortalCollector(marketplace.Shop, shopSettings);
        }

        public override void OnCreate()
        {
            base.OnCreate();
            collector.OnCreate(wawi, unicorn);
        }

        public override void OnDestroy()
        {
            collector.OnDestroy(wawi, unicorn);
            base.OnDestroy();
        }

        protected override int DoWork()
        {
            int count = 0;
            try
            {
                jtl.GetAllActiveArtikel(wawi, unicorn, marketplace.SupportedLanguages,
                marketplace.SupportedFeatures.ToList(), artikel =>
                {
                    // For each article, the loop throttles CPU and checks the interrupt flag
                    // before collecting it.
                    ProcessUtilsSettings.CheckAndThrottleCPU();
                    CheckForInterruptFlag();
                    collector.Apply(wawi, unicorn, artikel);
                    Log.Verbose("Collected {0}", artikel);
                    count++;
                }, e => { }, 1);
                return count;
            } catch(ThreadAbortException)
            {
                // ResetAbort cancels the pending rethrow of the abort, so the method returns the
                // count reached so far.
                Thread.ResetAbort();
            }
            return count;
        }
    }
}
