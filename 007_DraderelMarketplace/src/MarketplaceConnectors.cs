/*
 * Finds and instantiates the connector type in this assembly whose name is the shop's Marketplace
 * value plus "Connector". It falls back to DummyConnector when nothing matches or loading throws.
 * Supports answers feature queries through a static, per-marketplace cache of these connectors.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Interface;

namespace Draderel.Marketplace
{
    public static class MarketplaceConnectors
    {
        static readonly Dictionary<Marketplaces, MarketplaceConnector> CachedConnectors = new Dictionary<Marketplaces, MarketplaceConnector>();

        public static MarketplaceConnector Create(UShop shop)
        {
            try
            {
                foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
                {
                    try
                    {
                        // For a Marketplace value X, the type must be named exactly XConnector.
                        // The first match in GetTypes order is constructed with the shop as its
                        // only argument.
                        if (type.Name.Equals(String.Format("{0}Connector", shop.Marketplace)))
                        {
                            return Activator.CreateInstance(type, shop) as MarketplaceConnector;
                        }
                    }
                    catch (StackOverflowException ex)
                    {
                        Log.Error("StackOverflowException on load assemblies for connector for {0}", shop.Marketplace);
                        Log.Error(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Could not load connector for {0}", shop.Marketplace);
                Log.Error(ex);
            }

            // Reached when no type matches or when an exception escapes to the outer catch.
            return new Dummy.DummyConnector(shop);
        }

        public static bool Supports(UShop shop, Features feature)
        {
            MarketplaceConnector connector;
            // The cache is keyed by marketplace alone. The connector built for the first shop is
            // reused for every later shop with that marketplace, and this includes a cached
            // DummyConnector after a failed load.
            if (CachedConnectors.ContainsKey(shop.Marketplace))
                connector = CachedConnectors[shop.Marketplace];
            else
            {
                connector = Create(shop);
                CachedConnectors[shop.Marketplace] = connector;
            }

            return connector.Supports(feature);
        }
    }
}
