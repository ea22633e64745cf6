using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>Chart reads from the local cache: one stitch plan per series (cached warehouse part, live part), run one
    /// by one (Plan.Execute) or all together in one live read (Execute).</summary>
    public static partial class LocalReadsPlan
    {
        /// <summary>The plan for the last <paramref name="hours"/> of a series up to <paramref name="now"/>, named <paramref name="label"/>:
        /// the same window the series page reads (1 hour at least; the warehouse's retention, or 720 hours without one, at most).</summary>
        public static PerfStitch.Plan Select(long seriesId, string label, int hours, DateTime now)
        {
            var series = PerfRepository.Get(seriesId);
            bool warehouse = PerfStitch.WarehouseConfigured();
            int maxHours = warehouse ? 24 * SettingsRepository.GetInt("Warehouse.RetentionDays", 400) : 720;
            var from = now.AddHours(-Math.Max(1, Math.Min(hours, maxHours)));
            var plan = PerfStitch.Resolve(from, now, SettingsRepository.GetInt("Perf.RetentionDays", 7), warehouse, PerfStitch.Retention.Read(),
                series != null ? series.EntityGuid : "", now, grain => PerfRepository.WarehouseCover(seriesId, grain, now - PerfStitch.CacheMaxAge));
            plan.SeriesId = seriesId;
            plan.Label = label;
            return plan;
        }

        /// <summary>Runs the plans, the live parts in one read, and gives each plan's points under its label.
        /// <paramref name="batch"/> is the caller's name for the batch.</summary>
        public static Dictionary<string, List<StitchPoint>> Execute(IEnumerable<PerfStitch.Plan> plans, string batch)
        {
            var list = plans.ToList();
            var live = list.Where(p => p.LiveTo > p.LiveFrom).ToList();
            var samples = live.Count == 0 ? new Dictionary<long, List<PerfSample>>()
                : PerfRepository.SamplesFor(live.Select(p => p.SeriesId), live.Min(p => p.LiveFrom));
            var result = new Dictionary<string, List<StitchPoint>>();
            foreach (var p in list)
            {
                var points = new List<StitchPoint>();
                if (p.Warehouse == "cached")
                    points.AddRange(PerfRepository.WarehouseSamples(p.SeriesId, p.Grain, p.WhFrom, p.WhTo)
                        .Select(w => new StitchPoint { T = w.TimeUtc, V = w.Avg, Min = w.Min, Max = w.Max }));
                if (p.LiveTo > p.LiveFrom)
                    points.AddRange(samples[p.SeriesId].Where(s => s.TimeUtc >= p.LiveFrom && s.TimeUtc <= p.LiveTo)
                        .Select(s => new StitchPoint { T = s.TimeUtc, V = s.Value }));
                result[p.Label] = points;
            }
            return result;
        }
    }
}
