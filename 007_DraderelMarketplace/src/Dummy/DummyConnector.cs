using Draderel.Common.Database.Unicorn;

namespace Draderel.Marketplace.Dummy
{
    /// <summary>
    /// The connector of a shop whose marketplace has none (MarketplaceConnectors.Create falls back
    /// to it). It supports no feature, so the tasks send it nothing; an operation called anyway
    /// answers that it is not supported.
    /// </summary>
    public class DummyConnector : MarketplaceConnector
    {
        public DummyConnector(UShop shop) : base(shop, "Dummy")
        {
        }
    }
}
