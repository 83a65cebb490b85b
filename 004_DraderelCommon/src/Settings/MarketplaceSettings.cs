using System.Collections.Generic;

namespace Draderel.Common.Settings
{
    /// <summary>
    /// Settings of one marketplace, shared by its shops (rows of tEinstellungenMarketplace): the
    /// mappings of the Wawi shipping classes (Artikel.VersandKlasse) to the marketplace.
    /// </summary>
    public class MarketplaceSettings : SettingsBase
    {
        public MarketplaceSettings()
            : base("Marketplace")
        {
        }

        public Dictionary<long, string> VersandKlassenMapping { get => GetObject(new Dictionary<long, string>()); set => SetObject(value); }

        public Dictionary<long, string> VersandKlassenVersandkostenMapping { get => GetObject(new Dictionary<long, string>()); set => SetObject(value); }

        public Dictionary<long, long> VersandKlassenLieferzeitAddMapping { get => GetObject(new Dictionary<long, long>()); set => SetObject(value); }
    }
}
