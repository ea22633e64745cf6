using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pulse.Data
{
    /// <summary>
    /// The JSON reader and writer of the web app. Parsed JSON is plain .NET: objects are
    /// Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, numbers long or double. The typed readers
    /// (Str, Int, Bool, …) never throw: a missing or mistyped value gives the default.
    /// </summary>
    public static class PulseJson
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            DateFormatString = "yyyy-MM-dd'T'HH:mm:ss'Z'",
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        /// <summary>Parses JSON into plain objects (for T = Dictionary or List of them) or into T's members.</summary>
        public static T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default(T);
            var token = JToken.Parse(json, new JsonLoadSettings());
            var plain = Plain(token);
            if (plain is T) return (T)plain;
            if (typeof(T) == typeof(List<Dictionary<string, object>>) && plain is List<object>)
                return (T)(object)((List<object>)plain).OfType<Dictionary<string, object>>().ToList();
            return token.ToObject<T>(JsonSerializer.Create(Settings));
        }

        /// <summary>A JSON object; blank, invalid or non-object text gives an empty one.</summary>
        public static Dictionary<string, object> Object(string json)
        {
            try { return Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>(); }
            catch (JsonException) { return new Dictionary<string, object>(); }
        }

        private static object Plain(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Object:
                    var d = new Dictionary<string, object>();
                    foreach (var p in ((JObject)t).Properties()) d[p.Name] = Plain(p.Value);
                    return d;
                case JTokenType.Array:
                    return ((JArray)t).Select(Plain).ToList();
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.Date:
                    return ((DateTime)((JValue)t).Value).ToUniversalTime().ToString(Settings.DateFormatString, CultureInfo.InvariantCulture);
                default:
                    return ((JValue)t).Value;
            }
        }

        private static object Value(IDictionary<string, object> o, string key)
        {
            object v;
            return o != null && key != null && o.TryGetValue(key, out v) ? v : null;
        }

        public static string Str(IDictionary<string, object> o, string key, string defaultValue = "")
        {
            var v = Value(o, key);
            if (v == null || v is Dictionary<string, object> || v is List<object>) return defaultValue;
            if (v is bool) return (bool)v ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static long Lng(IDictionary<string, object> o, string key, long defaultValue)
        {
            var v = Value(o, key);
            long n;
            if (v is long || v is int) return Convert.ToInt64(v);
            if (v is double) { var d = (double)v; return d >= long.MinValue && d <= long.MaxValue ? (long)d : defaultValue; }
            if (v is string && long.TryParse((string)v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            return defaultValue;
        }

        public static int Int(IDictionary<string, object> o, string key, int defaultValue = 0)
        {
            var n = Lng(o, key, defaultValue);
            return n >= int.MinValue && n <= int.MaxValue ? (int)n : defaultValue;
        }

        public static bool Bool(IDictionary<string, object> o, string key, bool defaultValue = false)
        {
            var v = Value(o, key);
            if (v is bool) return (bool)v;
            if (v is long) return (long)v != 0;
            if (v is string)
            {
                var s = ((string)v).Trim().ToLowerInvariant();
                if (s == "true" || s == "1") return true;
                if (s == "false" || s == "0") return false;
            }
            return defaultValue;
        }

        /// <summary>The array under key (parsed JSON's list, or a .NET array put there by the caller); missing or not an
        /// array gives an empty list.</summary>
        public static List<object> Array(IDictionary<string, object> o, string key)
        {
            var v = Value(o, key);
            return v as List<object> ?? (v is object[] ? ((object[])v).ToList() : new List<object>());
        }

        /// <summary>The cards of a dashboard layout (a JSON array of card objects); unreadable gives none.</summary>
        public static List<Dictionary<string, object>> Cards(string layoutJson)
        {
            object root;
            try { root = string.IsNullOrWhiteSpace(layoutJson) ? null : Plain(JToken.Parse(layoutJson)); }
            catch (JsonException) { root = null; }
            var list = root as List<object> ?? new List<object>();
            return list.OfType<Dictionary<string, object>>().ToList();
        }
    }
}
