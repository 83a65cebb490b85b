using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Draderel.Common.Settings
{
    /// <summary>
    /// Settings are stored as rows (group, key, value). A settings object reads and writes its
    /// values in one group of that data: group -> key -> value, the value as invariant text (lists,
    /// dictionaries and other objects as JSON). A key missing from the data reads as the default
    /// the member passes. Objects made by View/To share the data of the object they come from, so
    /// a value written through one is seen through the other and saved with it.
    /// </summary>
    public abstract class SettingsBase
    {
        /// <summary>
        /// Versions and cultures are written as their names.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Converters = { new VersionConverter(), new CultureConverter() },
        };

        private Dictionary<string, Dictionary<string, string>> data = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// The values as SetData received them or as GetData last handed them over.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> loaded = new Dictionary<string, Dictionary<string, string>>();

        private string group;

        protected SettingsBase(string group)
        {
            this.group = group;
        }

        public void SetData(Dictionary<string, Dictionary<string, string>> data)
        {
            this.data = data ?? new Dictionary<string, Dictionary<string, string>>();
            this.loaded = this.data.ToDictionary(values => values.Key, values => new Dictionary<string, string>(values.Value));
        }

        /// <summary>
        /// The values set since SetData or the last GetData to another value than the one they
        /// left, new keys included: a save of this copy leaves the values that another copy
        /// changed meanwhile. All values count as loaded from then on (renewed in place, since views
        /// share this copy).
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> GetData()
        {
            var changed = this.data.ToDictionary(values => values.Key, values => values.Value
                .Where(pair => !(this.loaded.TryGetValue(values.Key, out var loadedValues) && loadedValues.TryGetValue(pair.Key, out var value) && value == pair.Value))
                .ToDictionary(pair => pair.Key, pair => pair.Value));
            foreach (var values in this.data)
            {
                this.loaded[values.Key] = new Dictionary<string, string>(values.Value);
            }
            return changed;
        }

        /// <summary>
        /// A new object of type T that reads and writes the given group of this object's data.
        /// </summary>
        protected T View<T>(string viewGroup) where T : SettingsBase, new()
        {
            var view = new T();
            view.data = this.data;
            view.loaded = this.loaded;
            view.group = viewGroup;
            return view;
        }

        /// <summary>
        /// This object's data and group seen as type T.
        /// </summary>
        protected T ViewAs<T>() where T : SettingsBase, new()
        {
            return View<T>(this.group);
        }

        protected IEnumerable<string> GroupKeys()
        {
            Dictionary<string, string> values;
            return this.data.TryGetValue(this.group, out values) ? values.Keys : (IEnumerable<string>)new string[0];
        }

        protected string GetString(string defaultValue = null, [CallerMemberName] string key = null)
        {
            Dictionary<string, string> values;
            string value;
            if (this.data.TryGetValue(this.group, out values) && values.TryGetValue(key, out value) && value != null)
            {
                return value;
            }
            return defaultValue;
        }

        protected void SetString(string value, [CallerMemberName] string key = null)
        {
            Dictionary<string, string> values;
            if (!this.data.TryGetValue(this.group, out values))
            {
                values = new Dictionary<string, string>();
                this.data[this.group] = values;
            }
            values[key] = value;
        }

        private T Get<T>(T defaultValue, string key, Func<string, T> parse)
        {
            var value = GetString(null, key);
            if (value == null)
            {
                return defaultValue;
            }
            try
            {
                return parse(value);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        protected bool GetBool(bool defaultValue = false, [CallerMemberName] string key = null)
        {
            return Get(defaultValue, key, v => v == "1" || (v != "0" && bool.Parse(v)));
        }

        protected int GetInt(int defaultValue = 0, [CallerMemberName] string key = null)
        {
            return Get(defaultValue, key, v => int.Parse(v, CultureInfo.InvariantCulture));
        }

        protected long GetLong(long defaultValue = 0, [CallerMemberName] string key = null)
        {
            return Get(defaultValue, key, v => long.Parse(v, CultureInfo.InvariantCulture));
        }

        protected decimal GetDecimal(decimal defaultValue = 0, [CallerMemberName] string key = null)
        {
            return Get(defaultValue, key, v => decimal.Parse(v, CultureInfo.InvariantCulture));
        }

        protected double GetDouble(double defaultValue = 0, [CallerMemberName] string key = null)
        {
            return Get(defaultValue, key, v => double.Parse(v, CultureInfo.InvariantCulture));
        }

        protected DateTime GetDate(DateTime defaultValue = default(DateTime), [CallerMemberName] string key = null)
        {
            return Get(defaultValue, key, v => DateTime.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
        }

        protected DateTime? GetNullableDate([CallerMemberName] string key = null)
        {
            return Get<DateTime?>(null, key, v => v.Length == 0 ? (DateTime?)null : DateTime.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
        }

        protected T GetEnum<T>(T defaultValue, [CallerMemberName] string key = null) where T : struct
        {
            return Get(defaultValue, key, v => (T)Enum.Parse(typeof(T), v, true));
        }

        protected Version GetVersion(Version defaultValue = null, [CallerMemberName] string key = null)
        {
            return Get(defaultValue, key, v => Version.Parse(v));
        }

        protected void Set(Version value, [CallerMemberName] string key = null)
        {
            SetString(value == null ? null : value.ToString(), key);
        }

        /// <summary>
        /// Lists, dictionaries and other objects are kept as JSON.
        /// </summary>
        protected T GetObject<T>(T defaultValue = default(T), [CallerMemberName] string key = null)
        {
            return Get(defaultValue, key, v => JsonConvert.DeserializeObject<T>(v, JsonSettings) ?? defaultValue);
        }

        protected void Set(bool value, [CallerMemberName] string key = null)
        {
            SetString(value.ToString(), key);
        }

        protected void Set(int value, [CallerMemberName] string key = null)
        {
            SetString(value.ToString(CultureInfo.InvariantCulture), key);
        }

        protected void Set(long value, [CallerMemberName] string key = null)
        {
            SetString(value.ToString(CultureInfo.InvariantCulture), key);
        }

        protected void Set(decimal value, [CallerMemberName] string key = null)
        {
            SetString(value.ToString(CultureInfo.InvariantCulture), key);
        }

        protected void Set(double value, [CallerMemberName] string key = null)
        {
            SetString(value.ToString("R", CultureInfo.InvariantCulture), key);
        }

        protected void Set(DateTime? value, [CallerMemberName] string key = null)
        {
            SetString(value == null ? null : value.Value.ToString("o", CultureInfo.InvariantCulture), key);
        }

        protected void SetEnum<T>(T value, [CallerMemberName] string key = null) where T : struct
        {
            SetString(value.ToString(), key);
        }

        protected void SetObject<T>(T value, [CallerMemberName] string key = null)
        {
            SetString(value == null ? null : JsonConvert.SerializeObject(value, JsonSettings), key);
        }

        private class CultureConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(CultureInfo);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                return reader.Value == null ? null : new CultureInfo((string)reader.Value);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteValue(((CultureInfo)value).Name);
            }
        }
    }
}
