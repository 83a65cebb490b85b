using System;
using System.Linq;
using System.Reflection;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;

namespace Draderel.Logistican
{
    /// <summary>
    /// Finds the logistics connector of a shop by naming convention, as MarketplaceConnectors does
    /// for marketplaces: the class "{Marketplace}LogisticanConnector" of this namespace.
    /// </summary>
    public static class LogisticanConnectors
    {
        public static LogisticanConnector Create(UShop shop)
        {
            string name = string.Format("{0}{1}", shop.Marketplace, typeof(LogisticanConnector).Name);
            try
            {
                Type type = Assembly.GetExecutingAssembly().GetTypes()
                    .FirstOrDefault(t => t.Namespace == typeof(LogisticanConnector).Namespace && t.Name == name
                        && typeof(LogisticanConnector).IsAssignableFrom(t));
                if (type != null)
                {
                    return (LogisticanConnector)Activator.CreateInstance(type, shop);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Could not load logistican connector for {0}", shop.Marketplace);
                Log.Error(ex);
            }

            // no connector of its own: the base answers that the partner is not supported
            return new LogisticanConnector(shop);
        }
    }
}
