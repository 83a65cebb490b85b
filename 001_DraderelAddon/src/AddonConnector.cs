using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Addon.Katalogdaten;
using Draderel.Addon.TextSpinning.ASW2;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Interface;

namespace Draderel.Addon
{
    /// <summary>
    /// Base of the addons that TaskSyncArtikel runs on every article of a shop: created once per
    /// task with the shop and its settings, OnCreate and OnDestroy around the run, Apply per article.
    /// </summary>
    public abstract class AddonConnector
    {
        protected readonly UShop shop;

        protected readonly ShopSettings shopSettings;

        protected AddonConnector(UShop shop, ShopSettings shopSettings)
        {
            this.shop = shop;
            this.shopSettings = shopSettings;
            Name = GetType().Name;
        }

        /// <summary>
        /// Name used in the task's log lines.
        /// </summary>
        public string Name { get; protected set; }

        /// <summary>
        /// True when the addon also runs in a quick article sync.
        /// </summary>
        public bool Quick { get; protected set; }

        public virtual void OnCreate(DatabaseConnector wawi, DatabaseConnector unicorn)
        {
        }

        public virtual void OnDestroy(DatabaseConnector wawi, DatabaseConnector unicorn)
        {
        }

        public abstract void Apply(DatabaseConnector wawi, DatabaseConnector unicorn, Artikel artikel);

        /// <summary>
        /// Creates one instance of every concrete addon class of this assembly that derives from T.
        /// An addon whose constructor throws is logged and left out.
        /// </summary>
        protected static List<T> GetAll<T>(UShop shop, ShopSettings shopSettings) where T : AddonConnector
        {
            List<T> addons = new List<T>();
            foreach (Type type in typeof(T).Assembly.GetTypes()
                         .Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract)
                         .OrderBy(t => t.FullName))
            {
                if (type.GetConstructor(new[] { typeof(UShop), typeof(ShopSettings) }) == null)
                    continue;
                try
                {
                    addons.Add((T)Activator.CreateInstance(type, shop, shopSettings));
                }
                catch (Exception e)
                {
                    Log.Warning(e);
                }
            }
            return addons;
        }

        /// <summary>
        /// The addons the shop's settings switch on: the catalogue connectors with Katalogdaten,
        /// text spinning with TextSpinning. The EAN portal collector is not among them: its own
        /// task (TaskPortalCollector) creates and runs it.
        /// </summary>
        public static List<AddonConnector> GetAllAddons(UShop shop, ShopSettings shopSettings)
        {
            List<AddonConnector> addons = new List<AddonConnector>();
            if (shopSettings == null)
                return addons;

            if (shopSettings.Katalogdaten)
                addons.AddRange(KatalogDatenConnector.GetAllKatalogDaten(shop, shopSettings));
            if (shopSettings.TextSpinning)
                addons.Add(new TextSpinner(shop, shopSettings));
            return addons;
        }
    }
}
