/*
 * Holds one shipping group name, read from JSON under "name".
 */
using Newtonsoft.Json;

namespace Draderel.Marketplace.Hitmeister.Exchange
{
    public class HitmeisterVersandklassen
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
    }
}
