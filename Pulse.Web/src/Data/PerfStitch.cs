using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>One chart point: a live sample (no Min/Max) or a warehouse rollup (average with its envelope).</summary>
    public partial class StitchPoint
    {
        public DateTime T { get; set; }
        public double V { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
    }

    /// <summary>
    /// How a chart window is read: live samples for the part the cache keeps (Perf.RetentionDays back from now, the
    /// horizon), Data Warehouse rollups for the older part. The warehouse part is drawn from cached rollups when a
    /// recent enough warehouse read covers it; otherwise the plan is pending and the page asks for the read.
    /// </summary>
    public static partial class PerfStitch
    {
        /// <summary>How long a warehouse read counts as covering its window.</summary>
        public static TimeSpan CacheMaxAge
        {
            get { return TimeSpan.FromHours(12); }
        }

        /// <summary>A window a series' warehouse reads cover.</summary>
        public class Cover
        {
            public DateTime From { get; set; }
            public DateTime To { get; set; }
        }

        /// <summary>How many days the warehouse keeps each grain.</summary>
        public class Retention
        {
            public int RawDays { get; set; }
            public int HourlyDays { get; set; }
            public int DailyDays { get; set; }

            /// <summary>Warehouse.RetentionRawDays (10), Warehouse.RetentionHourlyDays (400), Warehouse.RetentionDays (400).</summary>
            public static Retention Read()
            {
                return new Retention
                {
                    RawDays = SettingsRepository.GetInt("Warehouse.RetentionRawDays", 10),
                    HourlyDays = SettingsRepository.GetInt("Warehouse.RetentionHourlyDays", 400),
                    DailyDays = SettingsRepository.GetInt("Warehouse.RetentionDays", 400)
                };
            }
        }

        /// <summary>The read plan of one series over one window.</summary>
        public class Plan
        {
            public DateTime From { get; set; }
            public DateTime To { get; set; }
            /// <summary>Where live samples start: now minus the live retention.</summary>
            public DateTime Horizon { get; set; }
            public DateTime LiveFrom { get; set; }
            public DateTime LiveTo { get; set; }
            public bool WantsWarehouse { get; set; }
            /// <summary>"none", "cached" (rollups in the cache cover the warehouse part) or "fetch" (a warehouse read is needed).</summary>
            public string Warehouse { get; set; } = "none";
            /// <summary>"Raw", "Hourly" or "Daily" when the warehouse is wanted, else "".</summary>
            public string Grain { get; set; } = "";
            public DateTime WhFrom { get; set; }
            public DateTime WhTo { get; set; }
            /// <summary>True while a warehouse read the chart waits on has not arrived.</summary>
            public bool Pending { get; set; }
            /// <summary>Why the chart is shorter or incomplete; "" when it is not.</summary>
            public string Reason { get; set; } = "";
            /// <summary>"raw", "hourly" or "daily": the coarsest data the chart draws.</summary>
            public string Resolution { get; set; } = "raw";
            public int RetentionRawDays { get; set; }
            public int RetentionHourlyDays { get; set; }
            public int RetentionDailyDays { get; set; }
            /// <summary>The series the plan reads and the caller's name for it (batched reads key their answers by it).</summary>
            public long SeriesId { get; set; }
            public string Label { get; set; }

            /// <summary>Reads the planned points: cached warehouse rollups, then live samples, oldest first.</summary>
            public List<StitchPoint> Execute()
            {
                var points = new List<StitchPoint>();
                if (Warehouse == "cached")
                    points.AddRange(PerfRepository.WarehouseSamples(SeriesId, Grain, WhFrom, WhTo)
                        .Select(w => new StitchPoint { T = w.TimeUtc, V = w.Avg, Min = w.Min, Max = w.Max }));
                if (LiveTo > LiveFrom)
                    points.AddRange(PerfRepository.Samples(SeriesId, LiveFrom, LiveTo).Select(x => new StitchPoint { T = x.TimeUtc, V = x.Value }));
                return points;
            }
        }

        /// <summary>The warehouse location is known and it is not switched off.</summary>
        public static bool WarehouseConfigured()
        {
            return !WarehouseExplicitlyOff() && SettingsRepository.Get("Warehouse.Server", "").Trim().Length > 0;
        }

        /// <summary>An admin switched the warehouse off (Warehouse.Enabled = off).</summary>
        public static bool WarehouseExplicitlyOff()
        {
            return string.Equals(SettingsRepository.Get("Warehouse.Enabled", "").Trim(), "off", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Plans [from, to] at <paramref name="now"/>: live samples from the horizon (now − liveDays) on, the warehouse
        /// for what lies before it when one is configured and knows the series (<paramref name="entityGuid"/>). The grain
        /// is the finest the span and the warehouse retention allow (Raw up to 2 days, Hourly up to 62, else Daily);
        /// <paramref name="cover"/> tells what the cached reads of a grain cover.
        /// </summary>
        public static Plan Resolve(DateTime from, DateTime to, int liveDays, bool warehouse, Retention retention, string entityGuid,
                                   DateTime now, Func<string, Cover> cover)
        {
            retention = retention ?? new Retention { RawDays = 10, HourlyDays = 400, DailyDays = 400 };
            var p = new Plan
            {
                From = from, To = to, Horizon = now.AddDays(-Math.Max(1, liveDays)),
                RetentionRawDays = retention.RawDays, RetentionHourlyDays = retention.HourlyDays, RetentionDailyDays = retention.DailyDays
            };
            p.LiveFrom = from > p.Horizon ? from : p.Horizon;
            p.LiveTo = to > p.LiveFrom ? to : p.LiveFrom;
            if (from >= p.Horizon) return p;

            if (!warehouse)
            {
                p.Reason = "Samples older than " + Math.Max(1, liveDays) + " days are kept only in the Data Warehouse, which is not configured.";
                return p;
            }
            if (string.IsNullOrEmpty(entityGuid))
            {
                p.Reason = "The Data Warehouse does not know this series yet.";
                return p;
            }
            p.WhTo = to < p.Horizon ? to : p.Horizon;
            var span = p.WhTo - from;
            if (span <= TimeSpan.FromDays(2) && from >= now.AddDays(-retention.RawDays)) p.Grain = "Raw";
            else if (span <= TimeSpan.FromDays(62) && from >= now.AddDays(-retention.HourlyDays)) p.Grain = "Hourly";
            else p.Grain = "Daily";
            var keep = p.Grain == "Raw" ? retention.RawDays : p.Grain == "Hourly" ? retention.HourlyDays : retention.DailyDays;
            p.WhFrom = from > now.AddDays(-keep) ? from : now.AddDays(-keep);
            if (p.WhFrom >= p.WhTo)
            {
                p.Grain = "";
                p.Reason = "The window lies beyond the Data Warehouse retention.";
                return p;
            }
            p.WantsWarehouse = true;
            p.Resolution = p.Grain.ToLowerInvariant();
            // The horizon moves with the clock: a read reaching within one step of it still covers the window.
            var step = p.Grain == "Daily" ? TimeSpan.FromDays(1) : TimeSpan.FromHours(1);
            var c = cover == null ? null : cover(p.Grain);
            if (c != null && c.From <= p.WhFrom && c.To >= p.WhTo - step)
                p.Warehouse = "cached";
            else
            {
                p.Warehouse = "fetch";
                p.Pending = true;
                p.Reason = "The older part is being read from the Data Warehouse.";
            }
            return p;
        }
    }

    /// <summary>What kind of value a counter reports, by its name, so the picker can group and format it.</summary>
    public static partial class PerfIndex
    {
        /// <summary>"percent", "rate" (per second), "time", "size" or "count".</summary>
        public static string CounterType(string counterName)
        {
            var n = (counterName ?? "").ToLowerInvariant();
            if (n.Contains("%") || n.Contains("percent") || n.Contains("pct")) return "percent";
            if (n.Contains("/sec") || n.Contains("/ sec") || n.Contains("per sec") || n.EndsWith("rate")) return "rate";
            if (n.Contains("bytes") || n.Contains("mbytes") || n.Contains(" mb") || n.Contains(" kb") || n.Contains(" gb")) return "size";
            if (n.Contains("sec") || n.Contains(" ms") || n.Contains("latency") || n.Contains("time") || n.Contains("seconds")) return "time";
            return "count";
        }
    }
}
