using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>One performance series: an object's counter instance (table PerfSeries).</summary>
    public partial class PerfSeries
    {
        public long Id { get; set; }
        public string ObjectId { get; set; }
        /// <summary>The performance object, e.g. "Processor" or "LogicalDisk".</summary>
        public string ObjectName { get; set; }
        public string CounterName { get; set; }
        public string InstanceName { get; set; }
        /// <summary>A friendlier instance label (a disk's volume name, a database name), when known.</summary>
        public string DisplaySuffix { get; set; }
        /// <summary>The managed entity the Data Warehouse knows the series by; blank when not resolved.</summary>
        public string EntityGuid { get; set; }
        public DateTime? LastSampleUtc { get; set; }
        public double? LastValue { get; set; }
        public DateTime? LastFetchedUtc { get; set; }
        public bool Pinned { get; set; }
        public string PinnedBy { get; set; }

        /// <summary>The series row, under the name the management-server card reads it by.</summary>
        public long ManagedEntityRowId { get { return Id; } }

        public const string Columns = "ps.Id, ps.ObjectId, ps.ObjectName, ps.CounterName, ps.InstanceName, ps.DisplaySuffix, ps.EntityGuid, "
            + "ps.LastSampleUtc, ps.LastValue, ps.LastFetchedUtc, ps.Pinned, ps.PinnedBy";

        public static PerfSeries Read(IDataRecord rd)
        {
            return new PerfSeries
            {
                Id = rd.GetInt64(0), ObjectId = Db.Str(rd, 1), ObjectName = Db.Str(rd, 2), CounterName = Db.Str(rd, 3),
                InstanceName = Db.Str(rd, 4), DisplaySuffix = Db.Str(rd, 5), EntityGuid = Db.Str(rd, 6),
                LastSampleUtc = Db.Parse(Db.Str(rd, 7)), LastValue = rd.IsDBNull(8) ? (double?)null : Convert.ToDouble(rd.GetValue(8)),
                LastFetchedUtc = Db.Parse(Db.Str(rd, 9)), Pinned = ScomObject.Flag(rd, 10), PinnedBy = Db.Str(rd, 11)
            };
        }
    }

    /// <summary>One live sample of a series.</summary>
    public partial class PerfSample
    {
        public DateTime TimeUtc { get; set; }
        public double Value { get; set; }
    }

    /// <summary>One Data Warehouse rollup row of a series (Raw, Hourly or Daily grain).</summary>
    public partial class WarehouseSample
    {
        public DateTime TimeUtc { get; set; }
        public double Avg { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
    }

    /// <summary>What counters an object carries: one row per performance object and counter.</summary>
    public partial class CounterCatalogRow
    {
        public string ObjectId { get; set; }
        public string ObjectName { get; set; }
        public string CounterName { get; set; }
        public bool IsInstance { get; set; }
        public int InstanceCount { get; set; }
    }

    /// <summary>
    /// Performance series and samples in the local cache. The service keeps the series pages touched (TouchedUtc)
    /// fresh and reads the Data Warehouse windows the pages ask for (FetchPerf with source warehouse).
    /// </summary>
    public static partial class PerfRepository
    {
        /// <summary>How old a series' last fetch may be before the page asks the service for a refresh.</summary>
        public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(15);

        /// <summary>Live reads are off: performance comes from the Data Warehouse only (Perf.Source = warehouse).</summary>
        public static bool Suppressed
        {
            get { return string.Equals(SettingsRepository.Get("Perf.Source", "sdk").Trim(), "warehouse", StringComparison.OrdinalIgnoreCase); }
        }

        private static string P(List<object> args, object v)
        {
            args.Add(v);
            return "?" + args.Count;
        }

        private static string InIds(List<object> args, IEnumerable<string> ids)
        {
            return string.Join(",", (ids ?? new string[0]).Where(i => !string.IsNullOrEmpty(i)).Distinct(StringComparer.OrdinalIgnoreCase).Select(i => P(args, i)));
        }

        private static string InLongs(List<object> args, IEnumerable<long> ids)
        {
            return string.Join(",", (ids ?? new long[0]).Distinct().Select(i => P(args, i)));
        }

        private static List<PerfSeries> Series(string where, params object[] args)
        {
            return Db.Query("SELECT " + PerfSeries.Columns + " FROM PerfSeries ps WHERE " + where, PerfSeries.Read, args);
        }

        private const string Order = " ORDER BY ps.ObjectName COLLATE NOCASE, ps.CounterName COLLATE NOCASE, ps.InstanceName COLLATE NOCASE, ps.Id";

        /// <summary>The counter condition over PerfSeries ps for "Counter" or "Object\Counter".</summary>
        private static string CounterIs(List<object> args, string counter, string perfObject)
        {
            var name = counter;
            var obj = ObjectRepository.SplitPerfObject(ref name);
            if (!string.IsNullOrEmpty(perfObject)) obj = perfObject;
            return "ps.CounterName = " + P(args, name) + (string.IsNullOrEmpty(obj) ? "" : " AND ps.ObjectName = " + P(args, obj));
        }

        public static PerfSeries Get(long id)
        {
            return Series("ps.Id = ?1", id).FirstOrDefault();
        }

        public static List<PerfSeries> ForObject(string objectId)
        {
            return Series("ps.ObjectId = ?1" + Order, objectId ?? "");
        }

        public static List<PerfSeries> ForObjects(IEnumerable<string> objectIds)
        {
            var args = new List<object>();
            var ids = InIds(args, objectIds);
            return ids.Length == 0 ? new List<PerfSeries>() : Series("ps.ObjectId IN (" + ids + ")" + Order, args.ToArray());
        }

        /// <summary>Every series of the counter on the objects.</summary>
        public static List<PerfSeries> AllForCounter(IEnumerable<string> objectIds, string counter, string perfObject)
        {
            var args = new List<object>();
            var ids = InIds(args, objectIds);
            if (ids.Length == 0) return new List<PerfSeries>();
            return Series("ps.ObjectId IN (" + ids + ") AND " + CounterIs(args, counter, perfObject) + Order, args.ToArray());
        }

        /// <summary>One series of the counter per object: the aggregate ("" or _Total) when there is one, else the first instance.</summary>
        public static List<PerfSeries> ForCounter(IEnumerable<string> objectIds, string counter)
        {
            return AllForCounter(objectIds, counter, null).GroupBy(s => s.ObjectId, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderBy(s => s.InstanceName == "" || s.InstanceName == "_Total" ? 0 : 1).First()).ToList();
        }

        /// <summary>Every instance series of the counter on one object, busiest first.</summary>
        public static List<PerfSeries> AllInstancesForCounter(string objectId, string counter, int limit)
        {
            var args = new List<object> { objectId ?? "" };
            return Series("ps.ObjectId = ?1 AND " + CounterIs(args, counter, null) + " ORDER BY ps.LastValue IS NULL, ps.LastValue DESC, ps.InstanceName LIMIT "
                + P(args, Math.Max(1, limit)), args.ToArray());
        }

        /// <summary>For each owner (the object itself, or the host <paramref name="ownerOf"/> maps it to), the series of the
        /// counter with the worst latest value: the highest, or the lowest with <paramref name="lowestIsWorst"/>.</summary>
        public static Dictionary<string, PerfSeries> WorstForCounter(IEnumerable<string> objectIds, string counter, bool lowestIsWorst,
                                                                     Dictionary<string, string> ownerOf = null)
        {
            var d = new Dictionary<string, PerfSeries>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in AllForCounter(objectIds, counter, null).Where(x => x.LastValue.HasValue))
            {
                string owner;
                if (ownerOf == null || !ownerOf.TryGetValue(s.ObjectId, out owner)) owner = s.ObjectId;
                PerfSeries cur;
                if (!d.TryGetValue(owner, out cur) || (lowestIsWorst ? s.LastValue < cur.LastValue : s.LastValue > cur.LastValue)) d[owner] = s;
            }
            return d;
        }

        /// <summary>The counters the objects carry (one row per object, performance object and counter).</summary>
        public static List<CounterCatalogRow> CounterCatalog(IEnumerable<string> objectIds)
        {
            var args = new List<object>();
            var ids = InIds(args, objectIds);
            if (ids.Length == 0) return new List<CounterCatalogRow>();
            return Db.Query("SELECT ps.ObjectId, ps.ObjectName, ps.CounterName, MAX(ps.InstanceName NOT IN ('', '_Total')), SUM(ps.InstanceName NOT IN ('', '_Total')) FROM PerfSeries ps"
                + " WHERE ps.ObjectId IN (" + ids + ") GROUP BY ps.ObjectId, ps.ObjectName, ps.CounterName ORDER BY ps.ObjectName, ps.CounterName",
                rd => new CounterCatalogRow
                {
                    ObjectId = Db.Str(rd, 0), ObjectName = Db.Str(rd, 1), CounterName = Db.Str(rd, 2),
                    IsInstance = ScomObject.Flag(rd, 3), InstanceCount = Convert.ToInt32(rd.GetValue(4))
                }, args.ToArray());
        }

        public static List<PerfSeries> Pinned()
        {
            return Series("ps.Pinned = 1" + Order);
        }

        public static void SetPinned(long id, bool pinned, string by)
        {
            Db.Execute("UPDATE PerfSeries SET Pinned = ?2, PinnedBy = ?3 WHERE Id = ?1", id, pinned, pinned ? by ?? "" : "");
        }

        /// <summary>Whether the series should be refreshed: never fetched, or fetched longer ago than <see cref="StaleAfter"/>.</summary>
        public static bool IsStale(PerfSeries s, DateTime nowUtc)
        {
            var last = s.LastFetchedUtc ?? s.LastSampleUtc;
            return !last.HasValue || nowUtc - last.Value > StaleAfter;
        }

        /// <summary>Marks series as shown now, so the service keeps them fresh.</summary>
        public static void Touch(IEnumerable<long> seriesIds)
        {
            var args = new List<object> { Db.Now() };
            var ids = InLongs(args, seriesIds);
            if (ids.Length > 0) Db.Execute("UPDATE PerfSeries SET TouchedUtc = ?1 WHERE Id IN (" + ids + ")", args.ToArray());
        }

        public static void TouchObject(string objectId)
        {
            Db.Execute("UPDATE PerfSeries SET TouchedUtc = ?2 WHERE ObjectId = ?1", objectId ?? "", Db.Now());
        }

        // ---------- samples ----------

        private static PerfSample Sample(IDataRecord rd)
        {
            return new PerfSample { TimeUtc = Db.Parse(Db.Str(rd, 0)) ?? DateTime.MinValue, Value = Convert.ToDouble(rd.GetValue(1)) };
        }

        /// <summary>The series' live samples in [from, to], oldest first.</summary>
        public static List<PerfSample> Samples(long seriesId, DateTime fromUtc, DateTime toUtc)
        {
            return Db.Query("SELECT TimeUtc, Value FROM PerfSample WHERE SeriesId = ?1 AND TimeUtc >= ?2 AND TimeUtc <= ?3 ORDER BY TimeUtc",
                Sample, seriesId, fromUtc, toUtc);
        }

        /// <summary>The live samples since <paramref name="sinceUtc"/> of every series named, oldest first; every id has an entry.</summary>
        public static Dictionary<long, List<PerfSample>> SamplesFor(IEnumerable<long> seriesIds, DateTime sinceUtc)
        {
            var list = (seriesIds ?? new long[0]).Distinct().ToList();
            var d = list.ToDictionary(i => i, i => new List<PerfSample>());
            if (list.Count == 0) return d;
            var args = new List<object> { sinceUtc };
            foreach (var r in Db.Query("SELECT SeriesId, TimeUtc, Value FROM PerfSample WHERE SeriesId IN (" + InLongs(args, list) + ") AND TimeUtc >= ?1 ORDER BY SeriesId, TimeUtc",
                rd => new { id = rd.GetInt64(0), s = new PerfSample { TimeUtc = Db.Parse(Db.Str(rd, 1)) ?? DateTime.MinValue, Value = Convert.ToDouble(rd.GetValue(2)) } }, args.ToArray()))
                d[r.id].Add(r.s);
            return d;
        }

        /// <summary>The series' cached warehouse rows of one grain in [from, to], oldest first.</summary>
        public static List<WarehouseSample> WarehouseSamples(long seriesId, string grain, DateTime fromUtc, DateTime toUtc)
        {
            return Db.Query("SELECT TimeUtc, Avg, Min, Max FROM PerfWarehouseSample WHERE SeriesId = ?1 AND Grain = ?2 AND TimeUtc >= ?3 AND TimeUtc <= ?4 ORDER BY TimeUtc",
                rd => new WarehouseSample
                {
                    TimeUtc = Db.Parse(Db.Str(rd, 0)) ?? DateTime.MinValue, Avg = Convert.ToDouble(rd.GetValue(1)),
                    Min = rd.IsDBNull(2) ? (double?)null : Convert.ToDouble(rd.GetValue(2)), Max = rd.IsDBNull(3) ? (double?)null : Convert.ToDouble(rd.GetValue(3))
                }, seriesId, grain ?? "", fromUtc, toUtc);
        }

        /// <summary>The window the warehouse reads of this grain fetched since <paramref name="freshSinceUtc"/> cover together
        /// (overlapping or touching reads join), the one reaching latest; null when none.</summary>
        public static PerfStitch.Cover WarehouseCover(long seriesId, string grain, DateTime freshSinceUtc)
        {
            PerfStitch.Cover best = null;
            foreach (var r in Db.Query("SELECT FromUtc, ToUtc FROM PerfWarehouseFetch WHERE SeriesId = ?1 AND Grain = ?2 AND FetchedUtc >= ?3 ORDER BY FromUtc",
                rd => new PerfStitch.Cover { From = Db.Parse(Db.Str(rd, 0)) ?? DateTime.MinValue, To = Db.Parse(Db.Str(rd, 1)) ?? DateTime.MinValue },
                seriesId, grain ?? "", freshSinceUtc))
            {
                if (best != null && r.From <= best.To) { if (r.To > best.To) best.To = r.To; }
                else if (best == null || r.To >= best.To) best = r;
            }
            return best;
        }

        public static long SeriesCount()
        {
            return Db.ScalarLong("SELECT COUNT(*) FROM PerfSeries");
        }

        public static long SampleCount()
        {
            return Db.ScalarLong("SELECT COUNT(*) FROM PerfSample");
        }

        public static long WarehouseSampleCount()
        {
            return Db.ScalarLong("SELECT COUNT(*) FROM PerfWarehouseSample");
        }
    }
}
