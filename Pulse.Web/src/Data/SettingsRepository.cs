using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>Key/value settings shared by the web app and the service (table Settings).</summary>
    public static class SettingsRepository
    {
        public static string Get(string key, string defaultValue)
        {
            return Db.ScalarString("SELECT Value FROM Settings WHERE Key = ?1", key) ?? defaultValue;
        }

        /// <summary>"true"/"1"/"yes"/"on" are true, "false"/"0"/"no"/"off" false; anything else is the default.</summary>
        public static bool GetBool(string key, bool defaultValue)
        {
            switch (Get(key, "").Trim().ToLowerInvariant())
            {
                case "true": case "1": case "yes": case "on": return true;
                case "false": case "0": case "no": case "off": return false;
                default: return defaultValue;
            }
        }

        public static int GetInt(string key, int defaultValue)
        {
            int v;
            return int.TryParse(Get(key, "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : defaultValue;
        }

        /// <summary>A list setting: entries separated by commas, semicolons or new lines, trimmed, blanks dropped.</summary>
        public static List<string> GetList(string key)
        {
            return Get(key, "").Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        public static void Set(string key, string value)
        {
            Db.Execute("INSERT INTO Settings (Key, Value) VALUES (?1, ?2) ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value", key, value ?? "");
        }

        /// <summary>Saves all values in one transaction.</summary>
        public static void SetMany(Dictionary<string, string> values)
        {
            using (var cn = Db.Open())
            using (var tx = cn.BeginTransaction())
            {
                foreach (var kv in values)
                    Db.Execute(cn, "INSERT INTO Settings (Key, Value) VALUES (?1, ?2) ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value", kv.Key, kv.Value ?? "");
                tx.Commit();
            }
        }

        /// <summary>The counter's next value. With <paramref name="values"/> null it is saved at once; otherwise the
        /// caller saves it as part of those values (which may already hold a pending value of the counter).</summary>
        public static long Increment(string key, IDictionary<string, string> values)
        {
            string raw;
            if (values == null || !values.TryGetValue(key, out raw)) raw = Get(key, "0");
            long cur;
            long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out cur);
            var next = cur + 1;
            if (values == null) Set(key, next.ToString(CultureInfo.InvariantCulture));
            return next;
        }

        public static Dictionary<string, string> All()
        {
            return Db.Query("SELECT Key, Value FROM Settings ORDER BY Key", rd => new KeyValuePair<string, string>(Db.Str(rd, 0), Db.Str(rd, 1)))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        }
    }
}
