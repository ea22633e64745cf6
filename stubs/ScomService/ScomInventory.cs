// Stand-in for the service's SCOM sync: what the service would read from SCOM, a user writes as JSON:
// {"Table": [{"Column": value, ...}, ...], ...}, with the web app's own table and column names (its schema).
// Rows are inserted or replaced; objects and arrays are stored as JSON text, booleans as 0/1. Settings named License.*
// are never written (the licence is the web app's own, not SCOM's). Performance sample times (and the series' last
// sample time) are moved so that the newest sample of a file is the time it is loaded, inside the live window; the
// samples of a file replace those its series had, so a reload at the next start does not pile them up.
// Dynamic groups then get their members from their rules.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pulse.Data;

namespace Pulse.Stubs.ScomService
{
    public static class ScomInventory
    {
        /// <summary>Loads one JSON file, or every *.json file of a folder in name order. Returns the rows written.</summary>
        public static int LoadPath(string path)
        {
            var files = Directory.Exists(path) ? Directory.GetFiles(path, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToArray() : new[] { path };
            return files.Sum(f => Load(File.ReadAllText(f)));
        }

        public static int Load(string json)
        {
            var tables = PulseJson.Object(json);
            var newest = PulseJson.Array(tables, "PerfSample").Cast<Dictionary<string, object>>().Select(r => Db.Parse(PulseJson.Str(r, "TimeUtc", ""))).Max();
            var shift = newest.HasValue ? DateTime.UtcNow - newest.Value : TimeSpan.Zero;
            int rows = 0;
            using (var cn = Db.Open())
            using (var tx = cn.BeginTransaction())
            {
                foreach (var table in tables)
                {
                    var columns = new HashSet<string>(Db.Query(cn, "SELECT name FROM pragma_table_info(?1)", rd => Db.Str(rd, 0), table.Key), StringComparer.OrdinalIgnoreCase);
                    if (columns.Count == 0) throw new ArgumentException("The schema has no table " + table.Key + ".");
                    if (table.Key == "PerfSample")
                        foreach (var series in PulseJson.Array(tables, table.Key).Cast<Dictionary<string, object>>().Select(r => PulseJson.Lng(r, "SeriesId", 0)).Distinct())
                            Db.Execute(cn, "DELETE FROM PerfSample WHERE SeriesId = ?1", series);
                    foreach (var row in PulseJson.Array(tables, table.Key).Cast<Dictionary<string, object>>())
                    {
                        var unknown = row.Keys.FirstOrDefault(k => !columns.Contains(k));
                        if (unknown != null) throw new ArgumentException("Table " + table.Key + " has no column " + unknown + ".");
                        if (table.Key.Equals("Settings", StringComparison.OrdinalIgnoreCase) && row.Any(c => c.Key.Equals("Key", StringComparison.OrdinalIgnoreCase)
                            && Convert.ToString(c.Value).StartsWith("License.", StringComparison.OrdinalIgnoreCase))) continue;
                        var names = row.Keys.ToList();
                        var values = names.Select(k => row[k] is Dictionary<string, object> || row[k] is List<object> ? PulseJson.Serialize(row[k])
                            : (table.Key == "PerfSample" && k == "TimeUtc" || table.Key == "PerfSeries" && k == "LastSampleUtc") && row[k] != null ? Db.Fmt(Db.Parse(Convert.ToString(row[k])) + shift)
                            : row[k]).ToArray();
                        Db.Execute(cn, "INSERT OR REPLACE INTO " + table.Key + " (" + string.Join(", ", names) + ") VALUES ("
                            + string.Join(", ", names.Select((n, i) => "?" + (i + 1))) + ")", values);
                        rows++;
                    }
                }
                tx.Commit();
            }
            WorkQueue.PopulateDynamicGroups();
            return rows;
        }
    }
}
