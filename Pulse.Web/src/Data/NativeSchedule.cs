using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>A SCOM maintenance schedule (the management group's own, run by SCOM itself).</summary>
    public partial class NativeSchedule
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        /// <summary>"Running" while a window of it is open, else "Waiting"/"Stopped" as SCOM reports.</summary>
        public string Status { get; set; }
        public bool IsRecurring { get; set; }
        public int DurationMinutes { get; set; }
        public bool Recursive { get; set; }
        /// <summary>"once", "daily", "weekly", "monthly" or "monthlyRelative".</summary>
        public string RecurrenceKind { get; set; }
        /// <summary>False when SCOM's recurrence has no form here (it is kept, not rewritten).</summary>
        public bool RecurrenceEditable { get; set; }
        public string RecurrenceJson { get; set; }
        public string RecurrenceText { get; set; }
        public string Reason { get; set; }
        public string Comment { get; set; }
        public string User { get; set; }
        public List<string> TargetIds { get; set; } = new List<string>();
        public string TargetNames { get; set; }
        public DateTime? LastRunUtc { get; set; }
        public DateTime? NextRunUtc { get; set; }
        /// <summary>End of the window running now.</summary>
        public DateTime? EndUtc { get; set; }
        /// <summary>The series' first start; its wall-clock time in the schedule zone is the time of day of every run.</summary>
        public DateTime? ActiveStartUtc { get; set; }
        /// <summary>The series' end; null runs for ever.</summary>
        public DateTime? ActiveEndUtc { get; set; }
        public DateTime? LastModified { get; set; }
    }

    /// <summary>The runs of a native schedule, worked out in the schedule time zone: every run starts at the
    /// wall-clock time of the series start, so its UTC time moves when the clocks change.</summary>
    public static partial class NativeOccurrences
    {
        /// <summary>The runs that start in [fromUtc, toUtc), earliest first.</summary>
        public static IEnumerable<DateTime> Expand(NativeSchedule s, DateTime fromUtc, DateTime toUtc, TimeZoneInfo tz)
        {
            var anchor = s.ActiveStartUtc ?? s.NextRunUtc;
            if (!anchor.HasValue) yield break;
            var rule = Recurrence.Parse(s.RecurrenceJson);
            // A recurrence with no form here (set in the console in a way Pulse cannot read) shows only its next run.
            if (rule == null || rule.Kind == "once" || !s.IsRecurring)
            {
                var only = rule == null && s.IsRecurring ? (s.NextRunUtc ?? anchor.Value) : anchor.Value;
                if (only >= fromUtc && only < toUtc && (!s.ActiveEndUtc.HasValue || only <= s.ActiveEndUtc.Value)) yield return only;
                yield break;
            }
            var first = ScheduleTimeZone.ToWallClock(anchor.Value, tz);
            var day = first.Date;
            var fromDay = ScheduleTimeZone.ToWallClock(fromUtc, tz).Date.AddDays(-1);
            if (fromDay > day) day = fromDay;
            var lastDay = ScheduleTimeZone.ToWallClock(toUtc, tz).Date.AddDays(1);
            for (; day <= lastDay; day = day.AddDays(1))
            {
                if (!rule.Matches(day, first.Date)) continue;
                var utc = ScheduleTimeZone.FromWallClock(day + first.TimeOfDay, tz);
                if (s.ActiveEndUtc.HasValue && utc > s.ActiveEndUtc.Value) yield break;
                if (utc >= toUtc) yield break;
                if (utc >= fromUtc && utc >= anchor.Value) yield return utc;
            }
        }

        /// <summary>The next count runs from nowUtc on (looked for up to ten years ahead).</summary>
        public static List<DateTime> Next(NativeSchedule s, DateTime nowUtc, int count, TimeZoneInfo tz)
        {
            return Expand(s, nowUtc, nowUtc.AddYears(10), tz).Take(count).ToList();
        }
    }

    /// <summary>A schedule's recurrence as stored in NativeSchedule.RecurrenceJson:
    /// {"kind":"once"}, {"kind":"daily","interval":2}, {"kind":"weekly","interval":1,"days":["Mon","Thu"]},
    /// {"kind":"monthly","interval":1,"day":15} or {"kind":"monthlyRelative","interval":1,"week":"last","weekday":"Sun"}.</summary>
    internal partial class Recurrence
    {
        internal static readonly string[] Kinds = { "once", "daily", "weekly", "monthly", "monthlyRelative" };
        internal static readonly string[] Weeks = { "first", "second", "third", "fourth", "last" };
        internal static readonly string[] DayNames = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };

        public string Kind = "once";
        public int Interval = 1;
        public List<DayOfWeek> Days = new List<DayOfWeek>();
        public int Day;
        public string Week = "";
        public DayOfWeek Weekday;

        /// <summary>Null for blank or unreadable JSON.</summary>
        public static Recurrence Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            Dictionary<string, object> o;
            try { o = PulseJson.Object(json); }
            catch (Exception) { return null; }
            if (o == null || o.Count == 0) return null;
            try { return From(o); }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>Reads and checks a recurrence; a problem is thrown as InvalidOperationException with the form's message.</summary>
        public static Recurrence From(Dictionary<string, object> o)
        {
            var r = new Recurrence { Kind = PulseJson.Str(o, "kind", "once") };
            if (!Kinds.Contains(r.Kind)) throw new InvalidOperationException("Repeat must be once, daily, weekly, monthly or monthlyRelative, not '" + r.Kind + "'.");
            if (r.Kind == "once") return r;
            r.Interval = PulseJson.Int(o, "interval", 1);
            if (r.Interval < 1 || r.Interval > 99) throw new InvalidOperationException("Repeat every 1 to 99 " + r.Unit(2) + ".");
            if (r.Kind == "weekly")
            {
                foreach (var d in PulseJson.Array(o, "days"))
                    r.Days.Add(DayOf(Convert.ToString(d)));
                r.Days = r.Days.Distinct().OrderBy(d => d).ToList();
                if (r.Days.Count == 0) throw new InvalidOperationException("Pick at least one day of the week.");
            }
            if (r.Kind == "monthly")
            {
                r.Day = PulseJson.Int(o, "day", 0);
                if (r.Day < 1 || r.Day > 31) throw new InvalidOperationException("The day of the month must be 1 to 31.");
            }
            if (r.Kind == "monthlyRelative")
            {
                r.Week = PulseJson.Str(o, "week", "");
                if (!Weeks.Contains(r.Week)) throw new InvalidOperationException("Pick which week of the month: first, second, third, fourth or last.");
                r.Weekday = DayOf(PulseJson.Str(o, "weekday", ""));
            }
            return r;
        }

        private static DayOfWeek DayOf(string name)
        {
            var i = Array.FindIndex(DayNames, n => (name ?? "").StartsWith(n, StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new InvalidOperationException("'" + name + "' is not a day of the week.");
            return (DayOfWeek)i;
        }

        public string Unit(int n)
        {
            var u = Kind == "daily" ? "day" : Kind == "weekly" ? "week" : "month";
            return n == 1 ? u : u + "s";
        }

        public string ToJson()
        {
            var o = new Dictionary<string, object> { { "kind", Kind } };
            if (Kind != "once") o["interval"] = Interval;
            if (Kind == "weekly") o["days"] = Days.Select(d => DayNames[(int)d]).ToList();
            if (Kind == "monthly") o["day"] = Day;
            if (Kind == "monthlyRelative") { o["week"] = Week; o["weekday"] = DayNames[(int)Weekday]; }
            return PulseJson.Serialize(o);
        }

        /// <summary>Whether the series started on first runs on local day d.</summary>
        public bool Matches(DateTime d, DateTime first)
        {
            if (d < first) return false;
            switch (Kind)
            {
                case "daily":
                    return (d - first).Days % Interval == 0;
                case "weekly":
                    return Days.Contains(d.DayOfWeek)
                        && ((d.AddDays(-(int)d.DayOfWeek) - first.AddDays(-(int)first.DayOfWeek)).Days / 7) % Interval == 0;
                case "monthly":
                    return d.Day == Day && Months(first, d) % Interval == 0;
                case "monthlyRelative":
                    if (d.DayOfWeek != Weekday || Months(first, d) % Interval != 0) return false;
                    return Week == "last" ? d.AddDays(7).Month != d.Month : (d.Day - 1) / 7 == Array.IndexOf(Weeks, Week);
                default:
                    return d == first;
            }
        }

        private static int Months(DateTime a, DateTime b)
        {
            return (b.Year - a.Year) * 12 + b.Month - a.Month;
        }
    }

    /// <summary>What a schedule is doing now, for its badge.</summary>
    public static partial class NativeScheduleState
    {
        /// <summary>"running", "disabled", "ended", "scheduled" or "idle".</summary>
        public static string Of(NativeSchedule s, DateTime nowUtc)
        {
            if (string.Equals(s.Status, "Running", StringComparison.OrdinalIgnoreCase)) return "running";
            if (!s.Enabled) return "disabled";
            if (s.ActiveEndUtc.HasValue && s.ActiveEndUtc.Value <= nowUtc) return "ended";
            if (s.NextRunUtc.HasValue && s.NextRunUtc.Value > nowUtc) return "scheduled";
            return NativeOccurrences.Next(s, nowUtc, 1, ScheduleTimeZone.Resolve()).Count > 0 ? "scheduled" : "idle";
        }

        public static string Label(string state)
        {
            switch (state)
            {
                case "running": return "In maintenance now";
                case "disabled": return "Disabled";
                case "ended": return "Ended";
                case "scheduled": return "Scheduled";
                default: return "No upcoming run";
            }
        }
    }
}
