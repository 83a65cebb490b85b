/*
 * Extends the update payload with an EAN for creating an offer, and a further subclass adds a
 * price field.
 */
using Newtonsoft.Json;
using Draderel.Common.Settings;
using Draderel.Interface;

namespace Draderel.Marketplace.Hitmeister.Exchange
{
    public class HitmeisterCreateArtikel : HitmeisterUpdateArtikel
    {
        [JsonProperty(PropertyName = "ean")]
        public string Ean { get; set; }

        public HitmeisterCreateArtikel()
        {
        }

        public HitmeisterCreateArtikel(Artikel artikel, bool useShippingGroup, MarketplaceSettings marketplaceSettings, bool isBrandfree = false) : base(artikel, useShippingGroup, marketplaceSettings, isBrandfree)
        {
            // A 12-digit code gets a leading zero to reach 13 digits, so 400638133393 becomes
            // 0400638133393. The Artikel passed in is changed as well, so the caller sees the
            // padded value afterwards.
            artikel.Ean = artikel.Ean.Length == 12 ? "0" + artikel.Ean : artikel.Ean;
            Ean = artikel.Ean;
        }
    }

    public class HitmeisterSellerArtikel : HitmeisterCreateArtikel
    {
        [JsonProperty(PropertyName = "price")]
        public int Price { get; set; }

        public HitmeisterSellerArtikel()
        {
        }
    }
}
