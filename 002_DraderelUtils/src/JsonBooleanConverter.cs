/*
 * Lets Json.NET read string or bool values through TextUtils.DecodeBool. It never writes, because
 * CanWrite is false and Json.NET then uses its default output.
 */
using System;
using Draderel.Utils;
using Newtonsoft.Json;

namespace Draderel.Utils {
    public class JsonBooleanConverter : JsonConverter {
        public override bool CanWrite {
            get {
                return false;
            }
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            throw new NotSupportedException();
        }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            // reader.Value is passed unconverted, so a JSON string and a JSON bool both reach
            // DecodeBool.
            return TextUtils.DecodeBool(reader.Value);
        }
        public override bool CanConvert(Type objectType) {
            if (objectType == typeof(string) || objectType == typeof(bool)) {
                return true;
            } else {
                return false;
            }
        }
    }
}
