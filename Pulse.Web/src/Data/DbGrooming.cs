using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>One grooming setting of the operational database: how many days its data is kept.</summary>
    public sealed partial class DbGroomingField
    {
        public string Key, Label, Explain;
        public int DefaultDays;
    }

    /// <summary>The operational database grooming settings SCOM has (Administration → Settings → Database Grooming)
    /// and what a change of them may hold.</summary>
    public static partial class DbGroomingRules
    {
        public const int MinDays = 1, MaxDays = 30;

        public static readonly IReadOnlyList<DbGroomingField> Fields = new List<DbGroomingField>
        {
            new DbGroomingField { Key = "ResolvedAlerts", Label = "Resolved alerts", DefaultDays = 7, Explain = "Closed alerts older than this are deleted." },
            new DbGroomingField { Key = "EventData", Label = "Event data", DefaultDays = 7, Explain = "Collected events." },
            new DbGroomingField { Key = "PerformanceData", Label = "Performance data", DefaultDays = 7, Explain = "Collected performance samples." },
            new DbGroomingField { Key = "TaskHistory", Label = "Task history", DefaultDays = 7, Explain = "Task results and their output." },
            new DbGroomingField { Key = "MonitoringJobData", Label = "Monitoring job data", DefaultDays = 7, Explain = "Discovery and workflow job status." },
            new DbGroomingField { Key = "StateChangeEvents", Label = "State change events data", DefaultDays = 7, Explain = "Health state history of monitors." },
            new DbGroomingField { Key = "MaintenanceModeHistory", Label = "Maintenance mode history", DefaultDays = 7, Explain = "Past maintenance windows." },
            new DbGroomingField { Key = "AvailabilityHistory", Label = "Availability history", DefaultDays = 7, Explain = "Health service availability records." },
            new DbGroomingField { Key = "PerformanceSignature", Label = "Performance signature", DefaultDays = 2, Explain = "Baselines of self-tuning thresholds." }
        };

        private static Dictionary<string, object> Settings(Dictionary<string, object> body)
        {
            object s;
            return body != null && body.TryGetValue("settings", out s) ? s as Dictionary<string, object> : null;
        }

        /// <summary>Refusal for a SetDbGrooming body ({settings: {key: days, …}}), or null.</summary>
        public static string Validate(Dictionary<string, object> body)
        {
            var settings = Settings(body);
            if (settings == null || settings.Count == 0) return "Send at least one grooming setting.";
            foreach (var kv in settings)
            {
                var f = Fields.FirstOrDefault(x => x.Key == kv.Key);
                if (f == null) return "'" + kv.Key + "' is not a grooming setting.";
                var days = PulseJson.Lng(settings, kv.Key, long.MinValue);
                if (days == long.MinValue || (kv.Value is double && (double)kv.Value != Math.Floor((double)kv.Value)))
                    return f.Label + " must be a whole number of days.";
                if (days < MinDays || days > MaxDays) return f.Label + " must be between " + MinDays + " and " + MaxDays + " days.";
            }
            return null;
        }

        /// <summary>The requested values of a validated body, in field order.</summary>
        public static List<KeyValuePair<string, int>> Changes(Dictionary<string, object> body)
        {
            var settings = Settings(body) ?? new Dictionary<string, object>();
            return Fields.Where(f => settings.ContainsKey(f.Key))
                .Select(f => new KeyValuePair<string, int>(f.Key, (int)PulseJson.Lng(settings, f.Key, f.DefaultDays))).ToList();
        }
    }

    /// <summary>The grooming settings mirrored from the operational database (table DbGrooming).</summary>
    public static partial class DbGroomingRepository
    {
        /// <summary>Key → days; empty until the service has mirrored them.</summary>
        public static Dictionary<string, int> Get()
        {
            return Db.Query("SELECT Key, Days FROM DbGrooming", r => new KeyValuePair<string, int>(Db.Str(r, 0), AdminRepository.Int(r, 1)))
                .ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        /// <summary>Shows queued changes at once, tagged with the request that carries them; the service's next mirror confirms or corrects them.</summary>
        public static void SetOptimistic(Dictionary<string, int> changes, long requestId)
        {
            using (var cn = Db.Open())
            using (var tx = cn.BeginTransaction())
            {
                foreach (var c in changes)
                    Db.Execute(cn, "INSERT INTO DbGrooming (Key, Days, RequestId, UpdatedUtc) VALUES (?1, ?2, ?3, ?4) "
                        + "ON CONFLICT(Key) DO UPDATE SET Days = ?2, RequestId = ?3, UpdatedUtc = ?4", c.Key, c.Value, requestId, Db.Now());
                tx.Commit();
            }
        }
    }
}
