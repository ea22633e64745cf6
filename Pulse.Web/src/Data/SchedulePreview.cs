using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pulse.Data
{
    /// <summary>Checks a schedule form (new, or an edit of a stored schedule) and works out its timing and next runs.
    /// Problems are thrown as InvalidOperationException with the message the form shows.
    /// Form fields: durationMinutes, start and end (wall-clock "yyyy-MM-dd HH:mm" in the schedule zone; an empty
    /// end runs for ever), recurrence (see <see cref="Recurrence"/>). A field left out of an edit keeps the stored value.</summary>
    public static partial class SchedulePreview
    {
        public class Timing
        {
            /// <summary>The series start; MinValue when an edit leaves the stored start as it is.</summary>
            public DateTime StartUtc { get; set; }
            public int DurationMinutes { get; set; }
            public DateTime? SeriesEndUtc { get; set; }
            public bool StartChanged { get; set; }
            public bool SeriesEndChanged { get; set; }
        }

        public class Result
        {
            public Timing Timing { get; set; }
            public string RecurrenceJson { get; set; }
            public string RecurrenceText { get; set; }
            public string Sentence { get; set; }
            public string Note { get; set; }
            public List<DateTime> OccurrencesUtc { get; set; }
        }

        public static Result Compute(Dictionary<string, object> body, NativeSchedule existing, TimeZoneInfo tz, DateTime nowUtc, int count)
        {
            body = body ?? new Dictionary<string, object>();
            var t = new Timing();
            var notes = new List<string>();

            // A new schedule without durationMinutes gets 0 and fails the range check below.
            t.DurationMinutes = body.ContainsKey("durationMinutes") ? PulseJson.Int(body, "durationMinutes", 0)
                : existing != null ? existing.DurationMinutes : 0;
            // 43200 minutes is 30 × 1440.
            if (t.DurationMinutes < 5 || t.DurationMinutes > 43200)
                throw new InvalidOperationException("A maintenance window lasts from 5 minutes to 30 days (43200 minutes).");

            Recurrence rule;
            // A recurrence that is not an object is treated as left out.
            var recurrence = body.ContainsKey("recurrence") ? body["recurrence"] as Dictionary<string, object> : null;
            if (recurrence != null)
            {
                if (existing != null && existing.IsRecurring && !existing.RecurrenceEditable)
                    throw new InvalidOperationException("This schedule's recurrence was set in the Operations console in a form Pulse cannot edit. Change it there, or save without changing the recurrence.");
                rule = Recurrence.From(recurrence);
            }
            else rule = existing != null ? Recurrence.Parse(existing.RecurrenceJson) : new Recurrence();

            DateTime startUtc;
            var start = LocalField(body, "start");
            if (start.HasValue)
            {
                // Rejects wall-clock times that fall in the hour the clocks skip.
                if (tz.IsInvalidTime(start.Value))
                    throw new InvalidOperationException(ScheduleTimeZone.FmtWallClock(start.Value) + " does not exist in " + ScheduleTimeZone.ConciseName(tz) + ": the clocks go forward then. Pick another start time.");
                startUtc = ScheduleTimeZone.FromWallClock(start.Value, tz);
                t.StartChanged = existing == null || existing.ActiveStartUtc != startUtc;
                // Only a new or changed start must be in the future; an edit that keeps a past
                // stored start passes.
                if (t.StartChanged && startUtc < nowUtc)
                    throw new InvalidOperationException("The start " + ScheduleTimeZone.FmtWallClock(start.Value) + " (" + ScheduleTimeZone.ConciseName(tz) + " time) is in the past.");
                t.StartUtc = startUtc;
            }
            else if (existing != null)
            {
                // MinValue marks "start unchanged". startUtc still takes the stored start, then
                // the next run, then now, for the checks and the preview.
                t.StartUtc = DateTime.MinValue;
                startUtc = existing.ActiveStartUtc ?? existing.NextRunUtc ?? nowUtc;
            }
            else throw new InvalidOperationException("Pick the date and time the schedule starts.");

            if (body.ContainsKey("end"))
            {
                var end = LocalField(body, "end");
                // An "end" key with a blank value clears the stored end, so the schedule runs for
                // ever. Leaving the key out keeps the stored end.
                t.SeriesEndUtc = end.HasValue ? ScheduleTimeZone.FromWallClock(end.Value, tz) : (DateTime?)null;
            }
            else t.SeriesEndUtc = existing != null ? existing.ActiveEndUtc : null;
            t.SeriesEndChanged = existing == null ? t.SeriesEndUtc.HasValue : t.SeriesEndUtc != existing.ActiveEndUtc;
            // An end equal to the start is rejected too.
            if (t.SeriesEndUtc.HasValue && t.SeriesEndUtc.Value <= startUtc)
                throw new InvalidOperationException("The schedule must end after its first run starts.");

            var gap = rule == null ? 0 : rule.ShortestGapDays();
            // Weekly on days 1 and 4 every week gives gaps of 3 and 7-3=4, so 3 days. The duration
            // can then be at most 4320 minutes.
            if (gap > 0 && t.DurationMinutes > gap * 1440)
                throw new InvalidOperationException("A window of " + ScheduleText.Duration(t.DurationMinutes) + " would still be open when the next run starts. Shorten it to at most " + ScheduleText.Duration(gap * 1440) + ".");

            var s = new NativeSchedule
            {
                ActiveStartUtc = startUtc, ActiveEndUtc = t.SeriesEndUtc, DurationMinutes = t.DurationMinutes,
                IsRecurring = rule == null ? existing.IsRecurring : rule.Kind != "once",
                RecurrenceJson = rule == null ? existing.RecurrenceJson : rule.ToJson(),
                NextRunUtc = existing != null ? existing.NextRunUtc : null
            };
            var r = new Result
            {
                Timing = t, RecurrenceJson = s.RecurrenceJson,
                RecurrenceText = rule == null ? existing.RecurrenceText : ScheduleText.Describe(s.RecurrenceJson, ScheduleTimeZone.ToWallClock(startUtc, tz)),
                OccurrencesUtc = NativeOccurrences.Next(s, nowUtc, count, tz)
            };
            r.Sentence = r.RecurrenceText + " (" + ScheduleTimeZone.ConciseName(tz) + " time), for " + ScheduleText.Duration(t.DurationMinutes)
                + (s.IsRecurring ? (t.SeriesEndUtc.HasValue ? ", until " + ScheduleTimeZone.FmtWallClock(ScheduleTimeZone.ToWallClock(t.SeriesEndUtc.Value, tz)) : ", with no end") : "") + ".";

            var runs = r.OccurrencesUtc;
            if (runs.Count == 0)
                notes.Add("No run falls after now: the schedule has ended.");
            var tod = ScheduleTimeZone.ToWallClock(startUtc, tz).TimeOfDay;
            // Only the first change of offset among the listed runs is reported; the break stops
            // after it.
            for (int i = 1; i < runs.Count; i++)
            {
                var before = tz.GetUtcOffset(runs[i - 1]);
                var after = tz.GetUtcOffset(runs[i]);
                if (before == after) continue;
                notes.Add("The clocks change between " + Day(runs[i - 1], tz) + " and " + Day(runs[i], tz) + ": runs keep their "
                    + ScheduleTimeZone.ConciseName(tz) + " time of " + Hm(tod) + ", so in UTC they move from " + Hm(tod - before) + " to " + Hm(tod - after) + ".");
                if (runs.Any(u => ScheduleTimeZone.ToWallClock(u, tz).TimeOfDay != tod))
                    notes.Add("A run at a time the clocks skip starts an hour later.");
                break;
            }
            r.Note = notes.Count == 0 ? null : string.Join(" ", notes);
            return r;
        }

        private static string Day(DateTime utc, TimeZoneInfo tz)
        {
            return ScheduleTimeZone.ToWallClock(utc, tz).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // A time of day, wrapped into 00:00-23:59.
        private static string Hm(TimeSpan t)
        {
            // Starting a day in lets a negative span wrap: 00:30 − 02:00 gives 22:30.
            return DateTime.MinValue.AddDays(1).Add(t).ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        private static readonly string[] LocalFormats = { "yyyy-MM-dd HH:mm", "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss" };

        // A wall-clock field; blank gives null. A trailing Z is dropped: the JSON reader writes dates it recognises that way.
        private static DateTime? LocalField(Dictionary<string, object> body, string key)
        {
            // Trimmed before the Z is dropped. The parsed value has Unspecified kind and is read
            // as a wall clock in the schedule zone.
            var text = (PulseJson.Str(body, key, "") ?? "").Trim().TrimEnd('Z');
            if (text.Length == 0) return null;
            DateTime v;
            if (DateTime.TryParseExact(text, LocalFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out v)) return v;
            throw new InvalidOperationException("'" + text + "' is not a date and time; write it as yyyy-MM-dd HH:mm.");
        }
    }

    internal partial class Recurrence
    {
        /// <summary>The fewest days between two runs (0 for a single run); monthly runs are at least 28 days apart.</summary>
        public int ShortestGapDays()
        {
            switch (Kind)
            {
                case "daily": return Interval;
                case "weekly":
                    var d = Days.Select(x => (int)x).ToList();
                    // Assumes Days is non-empty and in ascending order. The first value is the gap
                    // that wraps from the last day into the next cycle.
                    var gap = 7 * Interval - (d.Last() - d.First());
                    for (int i = 1; i < d.Count; i++) gap = Math.Min(gap, d[i] - d[i - 1]);
                    return gap;
                case "monthly":
                // 28 is the shortest month, so Interval 2 gives 56.
                case "monthlyRelative": return 28 * Interval;
                default: return 0;
            }
        }
    }

    /// <summary>Plain-English schedule and duration text.</summary>
    public static partial class ScheduleText
    {
        /// <summary>"Daily at 09:00", "Every 2 weeks on Mon, Thu at 22:00", "Monthly on the last Sun at 02:00", "Once on 2026-03-28 at 09:00".</summary>
        public static string Describe(string recurrenceJson, DateTime localStart)
        {
            // An unparseable recurrence falls back to a default Recurrence.
            var r = Recurrence.Parse(recurrenceJson) ?? new Recurrence();
            var at = " at " + localStart.ToString("HH:mm", CultureInfo.InvariantCulture);
            if (r.Kind == "once") return "Once on " + localStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + at;
            var every = r.Interval == 1 ? (r.Kind == "daily" ? "Daily" : r.Kind == "weekly" ? "Weekly" : "Monthly") : "Every " + r.Interval + " " + r.Unit(r.Interval);
            switch (r.Kind)
            {
                case "weekly": return every + " on " + string.Join(", ", r.Days.Select(d => Recurrence.DayNames[(int)d])) + at;
                case "monthly": return every + " on day " + r.Day + at;
                case "monthlyRelative": return every + " on the " + r.Week + " " + Recurrence.DayNames[(int)r.Weekday] + at;
                default: return every + at;
            }
        }

        /// <summary>"45 min", "1 h 30 min", "2 days", "1 day 4 h".</summary>
        public static string Duration(int minutes)
        {
            if (minutes < 60) return minutes + " min";
            // 90 gives "1 h 30 min" and 1680 gives "1 day 4 h". Values below 60, zero and
            // negatives included, stay in minutes.
            var days = minutes / 1440; var hours = minutes % 1440 / 60; var mins = minutes % 60;
            var parts = new List<string>();
            if (days > 0) parts.Add(days + (days == 1 ? " day" : " days"));
            if (hours > 0) parts.Add(hours + " h");
            if (mins > 0) parts.Add(mins + " min");
            return string.Join(" ", parts);
        }

        /// <summary>Recurrence text stored before schedules carried JSON: trimmed, with runs of white space made one.</summary>
        public static string NormalizeLegacy(string text)
        {
            return Regex.Replace(text ?? "", @"\s+", " ").Trim();
        }
    }

    /// <summary>Maintenance comments carry the tool that set them as a trailing " — via Tool" (InstantMM writes
    /// "… — via InstantMM", or just "via InstantMM" when no comment was given).</summary>
    public static partial class ScheduleComment
    {
        /// <summary>
        /// Text before the tool is matched lazily, and the tool is one word with no spaces or
        /// dashes. Singleline lets the text span lines. "Patch night — via InstantMM" gives text
        /// "Patch night" and tool "InstantMM".
        /// </summary>
        private static readonly Regex Via = new Regex(@"^(?:(?<text>.*?)\s+—\s+)?via (?<tool>[^\s—]+)$", RegexOptions.Singleline);

        public static string Split(string comment, out string tool)
        {
            var c = (comment ?? "").Trim();
            var m = Via.Match(c);
            tool = m.Success ? m.Groups["tool"].Value : "";
            // With no dash part, as in "via InstantMM", the text group is empty and "" comes back.
            // With no match at all, the trimmed comment is returned and the tool is "".
            return m.Success ? m.Groups["text"].Value.Trim() : c;
        }

        public static string UserText(string comment)
        {
            string tool;
            return Split(comment, out tool);
        }
    }
}
