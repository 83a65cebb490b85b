/*
 * Builds the JSON body for updating a unit from an Artikel: a condition code, prices in cents,
 * stock, a delivery-time letter and a shipping group. The constructor derives the minimum price
 * from an absolute option first. It tries a percentage option only if that leaves the minimum
 * equal to the listing price.
 */
using Newtonsoft.Json;
using System;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Marketplace.Hitmeister.Exchange
{
    public class HitmeisterUpdateArtikel
    {
        [JsonProperty(PropertyName = "id_unit")]
        public string UnitId { get; set; }

        [JsonProperty(PropertyName = "id_offer")]
        public string OfferId { get; set; }

        [JsonProperty(PropertyName = "condition")]
        public string Condition { get; set; }

        [JsonProperty(PropertyName = "listing_price")]
        public int ListingPrice { get; set; }

        [JsonProperty(PropertyName = "minimum_price")]
        public int? MinimumPrice { get; set; }

        [JsonProperty(PropertyName = "amount")]
        public int Amount { get; set; }

        [JsonProperty(PropertyName = "note")]
        public string Comment { get; set; }

        [JsonProperty(PropertyName = "delivery_time")]
        public string DeliveryTime { get; set; }

        [JsonProperty(PropertyName = "shipping_group")]
        public string ShippingGroup { get; set; }

        public HitmeisterUpdateArtikel()
        {
        }

        public HitmeisterUpdateArtikel(Artikel artikel, bool useShippingGroup, MarketplaceSettings marketplaceSettings, bool isBrandfree = false)
        {
            #region

            // Good, Reasonable, Acceptable and Refurbished map to "200" through "500", and every
            // other condition falls to "100".
            switch (artikel.Condition)
            {
                case Draderel.Interface.Condition.Good:
                    Condition = "200";
                    break;
                case Draderel.Interface.Condition.Reasonable:
                    Condition = "300";
                    break;
                case Draderel.Interface.Condition.Acceptable:
                    Condition = "400";
                    break;
                case Draderel.Interface.Condition.Refurbished:
                    Condition = "500";
                    break;
                default:
                    Condition = "100";
                    break;
            }

            #endregion Condition mapping

            OfferId = artikel.ArtikelNummer;

            // Prices are sent as whole cents. Math.Round rounds halves to even, so 19.995 gives
            // 2000 and 0.125 gives 12.
            ListingPrice = (int)Math.Round(artikel.FinalPreis * 100);

            // Stock is cut down to a whole number, so 3.7 becomes 3.
            Amount = (int)Math.Floor(artikel.Lagerbestand);

            Comment = string.Empty;

            DeliveryTime = GetLieferZeit(artikel.Lieferzeit);

            MinimumPrice = ListingPrice;
            artikel.FunktionsAttribute.GetOption("repricerminimumpriceabsolute").ParseDecimal().Apply(minPreisAbsolute =>
            {
                // The absolute value is used only if it is above 0.01 and below the listing price.
                // For example, 15.00 against 1999 cents gives 1500.
                if (minPreisAbsolute > 0.01M)
                {
                    var minPrice = (int)Math.Round(minPreisAbsolute * 100);
                    if (minPrice < ListingPrice)
                        MinimumPrice = minPrice;
                }
            }
            );

            // Reached only when the absolute option did not lower the minimum below the listing
            // price.
            if (MinimumPrice == ListingPrice)
                artikel.FunktionsAttribute.GetOption("repricerminimumpricepercent").ParseDecimal().Apply(factor =>
                {
                    // Values between 1 and 100 are read as percent, so 80 becomes 0.8. A factor
                    // between 0 and 1 is the share of the listing price kept, so 1999 × 0.8 gives
                    // 1599. Exactly 1, or 100 and above, changes nothing.
                    if (factor > 1 && factor < 100)
                        factor /= 100;
                    if (factor > 0 && factor < 1)
                        MinimumPrice = (int)Math.Round(ListingPrice * factor);
                }
                );

            // The group comes from the "versandgruppe" attribute, else from "versandkostengruppe",
            // else from the settings mapping for the article's shipping class, else it is an empty
            // string.
            if (useShippingGroup)
                ShippingGroup = artikel.FunktionsAttribute.Get("versandgruppe", artikel.FunktionsAttribute.Get("versandkostengruppe", marketplaceSettings.VersandKlassenMapping.Get(artikel.VersandKlasse, string.Empty)));
            else
                ShippingGroup = string.Empty;

            if (ShippingGroup.HasContent())
                ShippingGroup = ShippingGroup.Replace("CUSTOMSTRING", string.Empty).Replace("bitte auswählen", string.Empty).Replace("auto_freeshipping", string.Empty);
        }

        /// <summary>
        /// Buckets days into letters: under 2 is "a", 2–3 is "b", 4–6 is "c", 7–10 is "d", 11–14 is
        /// "e", 15–28 is "f" and 29 or more is "g". For example, 5 days gives "c", and zero or
        /// negative days give "a".
        /// </summary>
        private static string GetLieferZeit(int days)
        {
            if (days < 2)
                return "a";
            if (days < 4)
                return "b";
            if (days < 7)
                return "c";
            if (days < 11)
                return "d";
            if (days < 15)
                return "e";
            if (days < 29)
                return "f";

            return "g";
        }
    }
}
