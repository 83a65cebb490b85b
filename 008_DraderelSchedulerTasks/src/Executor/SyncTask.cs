namespace Draderel.Scheduler.Executor
{
    using System;
    using Draderel.Common;
    using Draderel.Common.Database;
    using Draderel.Common.Database.Licence;
    using Draderel.Common.Database.Unicorn;
    using Draderel.Common.Settings;
    using Draderel.Marketplace;
    using Draderel.Wawi.JTL;

    /// <summary>
    /// A task syncing one shop (optionally one ModuloSplit slice of it) between the Wawi and its
    /// marketplace. The connections to unicorn, the Wawi and the licence database and the JTL
    /// connector are opened in OnCreate and closed in OnDestroy.
    /// </summary>
    public abstract class SyncTask : Task
    {
        protected readonly DatabaseConnector wawi = new DatabaseConnector();
        protected readonly DatabaseConnector unicorn = new DatabaseConnector();
        protected readonly DatabaseConnector licence = new DatabaseConnector();

        protected readonly MarketplaceConnector marketplace;
        protected readonly ShopSettings shopSettings;
        protected readonly ModuloSplit split;

        protected JtlConnector jtl;

        protected SyncTask(UShop shop, ShopSettings shopSettings)
            : this(shop, shopSettings, new ModuloSplit(1, 0))
        {
        }

        protected SyncTask(UShop shop, ShopSettings shopSettings, ModuloSplit split)
        {
            this.shopSettings = shopSettings;
            this.split = split;
            marketplace = MarketplaceConnectors.Create(shop);
        }

        public override void OnCreate()
        {
            base.OnCreate();
            unicorn.Connect(new UnicornLogin(), false);
            wawi.Connect(shopSettings.JtlAccess, false);
            licence.Connect(new LicenceLogin(), false);
            marketplace.OnCreate();
            jtl = JtlConnector.Create(wawi, marketplace.Shop);
        }

        public override void OnDestroy()
        {
            marketplace.OnDestroy();
            licence.Disconnect();
            wawi.Disconnect();
            unicorn.Disconnect();
            base.OnDestroy();
        }

        /// <summary>
        /// Adds step (1 for a starting, -1 for an ending order task) to the count of running order
        /// tasks in the application settings, under CounterLock. A count of zero or below restarts
        /// at 1 when raised and stays 0 when lowered, so a stale value can neither hide a running
        /// task nor leave the count negative.
        /// </summary>
        protected static void CountOrderTask(long step)
        {
            lock (CounterLock)
            {
                DatabaseConnector.DoWith(unicorn =>
                {
                    var settings = SettingsConnector.LoadSettings(unicorn);
                    settings.OrderSyncActive = settings.OrderSyncActive <= 0 ? Math.Max(step, 0) : settings.OrderSyncActive + step;
                    SettingsConnector.SaveSettings(unicorn, "Worker::TaskSyncBestellung", settings);
                }, new UnicornLogin());
            }
        }
    }
}
