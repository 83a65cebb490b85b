/*
 * Reads DateTime values written as millisecond counts since the Unix epoch and returns UTC times;
 * writing falls back to Json.NET's default.
 */
using System;
using Newtonsoft.Json;

namespace Draderel.Utils {
    public class JsonDateTimeConverter : JsonConverter {
        public override bool CanConvert(Type objectType) {
            return objectType == typeof(DateTime);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            // The token must be a JSON string of digits, because a numeric token fails the string
            // cast. Example: "86400000" gives the epoch plus 24 hours.
            long ms = long.Parse((string)reader.Value);
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms);
        }

        public override bool CanWrite {
            get {
                return false;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            throw new NotSupportedException();
        }
    }
}
