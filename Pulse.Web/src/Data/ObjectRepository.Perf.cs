using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>Counter rankings and discovered-property roll-ups over the objects an <see cref="ObjectQuery"/> matches.
    /// A computer's counters include those of the objects hosted on it (its operating system, disks, ...).</summary>
    public static partial class ObjectRepository
    {
        /// <summary>Splits "Object\Counter": <paramref name="counter"/> keeps the counter, the performance object is returned ("" when none).</summary>
        public static string SplitPerfObject(ref string counter)
        {
            var s = counter ?? "";
            int i = s.IndexOf('\\');
            if (i < 0) { counter = s.Trim(); return ""; }
            counter = s.Substring(i + 1).Trim();
            return s.Substring(0, i).Trim();
        }

        /// <summary>The matched objects (m) and every series of the counter on them or on what they host (s, with OwnerId).</summary>
        private static string CounterCte(ObjectQuery q, string counter, List<object> args)
        {
            var where = Where(q, args);
            var name = counter;
            var obj = SplitPerfObject(ref name);
            var c = "ps.CounterName = " + P(args, name) + " AND (" + P(args, obj) + " = '' OR ps.ObjectName = ?" + args.Count + ")";
            const string cols = "ps.Id AS SeriesId, ps.InstanceName, ps.DisplaySuffix, ps.LastValue, ps.LastSampleUtc";
            return "WITH m AS (SELECT o.Id, o.Name, o.Kind, o.DisplayName, o.Path, o.ClassDisplayName, o.HealthState FROM ScomObject o WHERE " + where + "), "
                + "s AS (SELECT m.Id AS OwnerId, " + cols + " FROM m JOIN PerfSeries ps ON ps.ObjectId = m.Id WHERE " + c
                + " UNION ALL SELECT m.Id, " + cols + " FROM m JOIN ScomObject h ON h.HostComputer = m.Name AND m.Kind IN " + Computers
                + " AND h.Id <> m.Id AND h.IsDeleted = 0 JOIN PerfSeries ps ON ps.ObjectId = h.Id WHERE " + c + ") ";
        }

        private static CounterRankRow Rank(System.Data.IDataRecord rd)
        {
            return new CounterRankRow
            {
                ObjectId = Db.Str(rd, 0), Name = Db.Str(rd, 1), Path = Db.Str(rd, 2), ClassDisplayName = Db.Str(rd, 3),
                HealthState = Convert.ToInt32(rd.GetValue(4)), SeriesId = rd.GetInt64(5), Instance = Db.Str(rd, 6), Suffix = Db.Str(rd, 7),
                Value = rd.IsDBNull(8) ? (double?)null : Convert.ToDouble(rd.GetValue(8)), At = Db.Parse(Db.Str(rd, 9))
            };
        }

        private const string RankCols = "m.Id, m.DisplayName, m.Path, m.ClassDisplayName, m.HealthState, x.SeriesId, x.InstanceName, x.DisplaySuffix, x.LastValue, x.LastSampleUtc";

        /// <summary>The objects ranked by their latest value of the counter (each object by its most extreme series), highest first unless <paramref name="asc"/>.</summary>
        public static List<CounterRankRow> TopByCounter(ObjectQuery q, string counter, bool asc, int limit)
        {
            var args = new List<object>();
            var dir = asc ? "ASC" : "DESC";
            return Db.Query(CounterCte(q, counter, args) + "SELECT " + RankCols + " FROM (SELECT s.*, ROW_NUMBER() OVER (PARTITION BY s.OwnerId ORDER BY s.LastValue " + dir
                + ") AS rn FROM s WHERE s.LastValue IS NOT NULL) x JOIN m ON m.Id = x.OwnerId WHERE x.rn = 1 ORDER BY x.LastValue " + dir + " LIMIT " + P(args, Math.Max(1, limit)),
                Rank, args.ToArray());
        }

        /// <summary>Every instance series of the counter ranked by its latest value.</summary>
        public static List<CounterRankRow> TopByCounterInstances(ObjectQuery q, string counter, bool asc, int limit)
        {
            var args = new List<object>();
            var dir = asc ? "ASC" : "DESC";
            return Db.Query(CounterCte(q, counter, args) + "SELECT " + RankCols + " FROM s x JOIN m ON m.Id = x.OwnerId WHERE x.LastValue IS NOT NULL ORDER BY x.LastValue "
                + dir + " LIMIT " + P(args, Math.Max(1, limit)), Rank, args.ToArray());
        }

        /// <summary>Series of the counter on the matched objects that have never been sampled (the service reads touched ones).</summary>
        public static List<long> UnfetchedSeriesIds(ObjectQuery q, string counter, int limit)
        {
            var args = new List<object>();
            return Db.Query(CounterCte(q, counter, args) + "SELECT SeriesId FROM s WHERE LastSampleUtc IS NULL LIMIT " + P(args, Math.Max(1, limit)), rd => rd.GetInt64(0), args.ToArray());
        }

        /// <summary>How many objects the query matches, how many of them have a sampled series of the counter, and how many such series there are.</summary>
        public static void CounterCoverage(ObjectQuery q, string counter, out long examined, out long withSamples, out long uniqueSeries)
        {
            var args = new List<object>();
            var r = Db.Query(CounterCte(q, counter, args) + "SELECT (SELECT COUNT(*) FROM m), (SELECT COUNT(DISTINCT OwnerId) FROM s WHERE LastSampleUtc IS NOT NULL), "
                + "(SELECT COUNT(DISTINCT SeriesId) FROM s WHERE LastSampleUtc IS NOT NULL)", rd => new[] { rd.GetInt64(0), rd.GetInt64(1), rd.GetInt64(2) }, args.ToArray()).First();
            examined = r[0]; withSamples = r[1]; uniqueSeries = r[2];
        }

        /// <summary>Ids of matched objects with no sampled series of the counter.</summary>
        public static List<string> ObjectsMissingCounter(ObjectQuery q, string counter, int limit)
        {
            var args = new List<object>();
            return Db.Query(CounterCte(q, counter, args) + "SELECT m.Id FROM m WHERE m.Id NOT IN (SELECT OwnerId FROM s WHERE LastSampleUtc IS NOT NULL) ORDER BY m.DisplayName COLLATE NOCASE LIMIT "
                + P(args, Math.Max(1, limit)), rd => Db.Str(rd, 0), args.ToArray());
        }

        /// <summary>The counters ("Object\Counter") the matched objects, or what runs on matched computers, carry, by name.</summary>
        public static List<string> DistinctCounterNames(ObjectQuery q, int limit)
        {
            var args = new List<object>();
            return Db.Query("WITH m AS (SELECT o.Id, o.Name, o.Kind FROM ScomObject o WHERE " + Where(q, args) + ") "
                + "SELECT DISTINCT CASE WHEN ps.ObjectName = '' THEN ps.CounterName ELSE ps.ObjectName || '\\' || ps.CounterName END AS n FROM PerfSeries ps "
                + "WHERE ps.ObjectId IN (SELECT Id FROM m) OR ps.ObjectId IN (SELECT h.Id FROM m JOIN ScomObject h ON h.HostComputer = m.Name AND m.Kind IN " + Computers
                + " AND h.IsDeleted = 0) ORDER BY n COLLATE NOCASE LIMIT " + P(args, Math.Max(1, limit)), rd => Db.Str(rd, 0), args.ToArray());
        }

        // ---------- discovered properties (ObjectDetail.PropertiesJson) ----------

        private static string PropPath(List<object> args, string prop)
        {
            return "json_extract(d.PropertiesJson, " + P(args, "$.\"" + (prop ?? "").Replace("\"", "") + "\"") + ")";
        }

        /// <summary>op: "eq", "ne", "like" (a LIKE pattern), "empty" (missing or blank) or null (the property is present).</summary>
        private static string PropCondition(string v, string op, string value, List<object> args)
        {
            switch (op)
            {
                case "eq": return "CAST(" + v + " AS TEXT) = " + P(args, value ?? "");
                case "ne": return "COALESCE(CAST(" + v + " AS TEXT), '') <> " + P(args, value ?? "");
                case "like": return "CAST(" + v + " AS TEXT) LIKE " + P(args, value ?? "");
                case "empty": return "COALESCE(CAST(" + v + " AS TEXT), '') = ''";
                default: return v + " IS NOT NULL";
            }
        }

        public static List<PropRow> PropList(ObjectQuery q, string prop, string op, string value, int limit)
        {
            var args = new List<object>();
            var where = Where(q, args);
            var v = PropPath(args, prop);
            return Db.Query("SELECT o.Id, o.DisplayName, o.HealthState, o.IsAvailable, CAST(" + v + " AS TEXT), d.FetchedUtc FROM ScomObject o JOIN ObjectDetail d ON d.ObjectId = o.Id WHERE "
                + where + " AND " + PropCondition(v, op, value, args) + " ORDER BY o.DisplayName COLLATE NOCASE LIMIT " + P(args, Math.Max(1, limit)),
                rd => new PropRow
                {
                    ObjectId = Db.Str(rd, 0), Name = Db.Str(rd, 1), HealthState = Convert.ToInt32(rd.GetValue(2)), IsAvailable = ScomObject.Flag(rd, 3),
                    Value = Db.Str(rd, 4), UpdatedUtc = Db.Parse(Db.Str(rd, 5))
                }, args.ToArray());
        }

        public static long CountPropWhere(ObjectQuery q, string prop, string op, string value)
        {
            var args = new List<object>();
            var where = Where(q, args);
            var v = PropPath(args, prop);
            return Db.ScalarLong("SELECT COUNT(*) FROM ScomObject o LEFT JOIN ObjectDetail d ON d.ObjectId = o.Id WHERE " + where + " AND " + PropCondition(v, op, value, args), args.ToArray());
        }

        /// <summary>How many matched objects carry the property (<paramref name="covered"/>) out of all matched, and the oldest fetch among them.</summary>
        public static void PropCoverage(ObjectQuery q, string prop, out long covered, out long all, out DateTime? oldest)
        {
            var args = new List<object>();
            var where = Where(q, args);
            var v = PropPath(args, prop);
            var r = Db.Query("SELECT COUNT(*), SUM(" + v + " IS NOT NULL), MIN(CASE WHEN " + v + " IS NOT NULL THEN d.FetchedUtc END) FROM ScomObject o LEFT JOIN ObjectDetail d ON d.ObjectId = o.Id WHERE " + where,
                rd => new { all = rd.GetInt64(0), cov = rd.IsDBNull(1) ? 0 : rd.GetInt64(1), old = Db.Parse(Db.Str(rd, 2)) }, args.ToArray()).First();
            covered = r.cov; all = r.all; oldest = r.old;
        }

        /// <summary>The property's values among the matched objects with their counts, most common first; with
        /// <paramref name="prop2"/> the value is "first · second".</summary>
        public static List<ValueCount> PropValueCounts(ObjectQuery q, string prop, string prop2, int limit)
        {
            var args = new List<object>();
            var where = Where(q, args);
            var v = "COALESCE(CAST(" + PropPath(args, prop) + " AS TEXT), '')";
            if (!string.IsNullOrEmpty(prop2)) v = v + " || ' · ' || COALESCE(CAST(" + PropPath(args, prop2) + " AS TEXT), '')";
            return Db.Query("SELECT " + v + " AS v, COUNT(*) FROM ScomObject o JOIN ObjectDetail d ON d.ObjectId = o.Id WHERE " + where
                + " GROUP BY v ORDER BY COUNT(*) DESC, v LIMIT " + P(args, Math.Max(1, limit)), rd => new ValueCount { Value = Db.Str(rd, 0), Count = rd.GetInt64(1) }, args.ToArray());
        }

        /// <summary>Every discovered property of each object, as text.</summary>
        public static Dictionary<string, Dictionary<string, string>> PropsForObjects(IEnumerable<string> ids)
        {
            var d = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var list = (ids ?? new string[0]).Where(i => !string.IsNullOrEmpty(i)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            for (int i = 0; i < list.Count; i += 500)
            {
                var args = new List<object>();
                foreach (var r in Db.Query("SELECT ObjectId, PropertiesJson FROM ObjectDetail WHERE ObjectId IN (" + In(args, list.Skip(i).Take(500)) + ")",
                    rd => new { id = Db.Str(rd, 0), j = Db.Str(rd, 1) }, args.ToArray()))
                    d[r.id] = PropsText(r.j);
            }
            return d;
        }

        internal static Dictionary<string, string> PropsText(string json)
        {
            var o = PulseJson.Object(json);
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in o) d[kv.Key] = PulseJson.Str(o, kv.Key) ?? (kv.Value == null ? "" : PulseJson.Serialize(kv.Value));
            return d;
        }
    }
}
