/*
 * JSON shape of one order entry, carrying the order id, its creation timestamp as raw text and the
 * count of seller units in it.
 */
using Newtonsoft.Json;

namespace Draderel.Marketplace.Hitmeister.Exchange
{
    public class HitmeisterBestellungQuery
    {
        [JsonProperty(PropertyName = "id_order")]
        public string OrderId { get; set; }

        [JsonProperty(PropertyName = "ts_created")]
        public string Created { get; set; }

        [JsonProperty(PropertyName = "seller_units_count")]
        public int UnitCount { get; set; }
    }
}
