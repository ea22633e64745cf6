using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Pulse.Data;

namespace Pulse.Web.Infrastructure
{
    // The dashboard "vars": a saved dashboard can be FIXED to a set of computers/groups.
    // A dashboard without any keeps an empty vars string.
    //
    // WHAT GOES IN THE STORED JSON IS HOSTS ONLY — NEVER RESOLVED MEMBERS.
    // `{"hosts":[{"id":"<guid>","name":"...","kind":"group"}]}`. Group expansion happens
    // per RENDER ([HostScope.Resolve]), so a group's membership changing later changes the
    // dashboard on the next view. Chips are linked by id, not by display name.
    public static class DashboardVars
    {
        public const int MaxChips = 20;
        public const int MaxHosts = 20;
        public const int MaxNameLength = 200;
        // One year of hours.
        public const int MaxHours = 8760;

        /// <summary>
        /// Ids are 1 to 64 letters, digits, dots, underscores or hyphens; anything else is refused
        /// in Clean before it reaches a lookup.
        /// </summary>
        private static readonly Regex IdShape = new Regex(@"^[A-Za-z0-9._-]{1,64}$", RegexOptions.Compiled);
        /// <summary>
        /// Ordinal, so only the lower-case spellings match; Chips lower-cases the stored kind
        /// before it is checked here.
        /// </summary>
        private static readonly HashSet<string> Kinds = new HashSet<string>(StringComparer.Ordinal)
            { "computer", "unix", "group", "da" };

        /// <summary>
        /// Prefix of the preference key the vars string is stored under.
        /// </summary>
        public const string VarsPrefPrefix = "dash.vars.";

        /// <summary>Lenient parse of the STORED JSON — tolerates what an older build wrote.
        /// An absent value reads as "no scoping"; only Clean validates.</summary>
        public static List<HostRef> Parse(string varsJson)
        {
            if (string.IsNullOrWhiteSpace(varsJson)) return new List<HostRef>();
            // Stored JSON whose root is not an object or whose "hosts" is not a list reads as
            // unscoped.
            return Chips(PulseJson.Array(PulseJson.Object(varsJson), "hosts"));
        }

        /// <summary>The dashboard's window in hours, 0 when unscoped by time. An absent,
        /// non-positive or out-of-range value reads 0, which is every dashboard that
        /// predates the key.</summary>
        public static int ParseHours(string varsJson)
        {
            if (string.IsNullOrWhiteSpace(varsJson)) return 0;
            int hours = PulseJson.Int(PulseJson.Object(varsJson), "hours", 0);
            // A stored 0, a negative or anything above 8760 all read as 0, so a bad value drops
            // the time window rather than failing the page.
            return hours >= 1 && hours <= MaxHours ? hours : 0;
        }

        /// <summary>The stored JSON for a chip list; empty when there are none, so an
        /// unscoped dashboard keeps an empty vars string instead of {"hosts":[]}. The
        /// optional hours rides the SAME object and SAME emptiness rule — an
        /// unscoped dashboard is still the empty string.</summary>
        public static string Serialize(IEnumerable<HostRef> hosts, int hours = 0)
        {
            var chips = (hosts ?? new HostRef[0])
                .Select(h => new { id = h.id, name = h.name, kind = h.kind })
                .ToList();
            // An out-of-range hours is dropped silently here; Clean is where the operator is told.
            if (hours < 1 || hours > MaxHours) hours = 0;
            // Only a dashboard with no chips and no window is the empty string; {"hours":24} alone
            // is still written.
            if (chips.Count == 0 && hours == 0) return "";
            return hours > 0
                ? PulseJson.Serialize(new { hosts = chips, hours = hours })
                : PulseJson.Serialize(new { hosts = chips });
        }

        /// <summary>Lenient conversion of parsed JSON (a chip object or, defensively, a bare
        /// id string) to refs. Entries of any other shape are skipped.</summary>
        public static List<HostRef> Chips(IEnumerable raw)
        {
            var list = new List<HostRef>();
            if (raw == null) return list;
            foreach (object o in raw)
            {
                var d = o as Dictionary<string, object>;
                if (d != null)
                {
                    list.Add(new HostRef
                    {
                        id = PulseJson.Str(d, "id", "").Trim(),
                        name = PulseJson.Str(d, "name", ""),
                        kind = PulseJson.Str(d, "kind", "").Trim().ToLowerInvariant()
                    });
                }
                else if (o is string)
                {
                    // A bare id string becomes a chip with an empty name and empty kind.
                    list.Add(new HostRef { id = ((string)o).Trim() });
                }
            }
            return list;
        }

        /// <summary>Validates a full `vars` value (the save handler's posted JSON). Returns
        /// null when valid and sets `json` to the canonical stored form ("" when empty), or
        /// returns the error message. A kind the resolver does not understand is rejected
        /// HERE, where the operator is there to read it. The optional `hours` key rides the
        /// same object.</summary>
        public static string Clean(object raw, out string json)
        {
            json = null;
            IEnumerable rawHosts = null;
            int hours = 0;
            var d = raw as Dictionary<string, object>;
            if (d != null)
            {
                // A "hosts" value that is not enumerable leaves rawHosts null, and the dashboard
                // saves with no chips.
                object h; if (d.TryGetValue("hosts", out h)) rawHosts = h as IEnumerable;
                object hr;
                if (d.TryGetValue("hours", out hr) && hr != null)
                {
                    // Whole hours only; 0 means no dashboard window.
                    double hv;
                    // Parsing through double accepts "24.0" and "2.4e1" as 24 but refuses "24.5";
                    // the range check keeps the int cast in range.
                    if (!double.TryParse((hr.ToString() ?? "").Trim(), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out hv)
                        || hv != Math.Floor(hv) || hv < 0 || hv > MaxHours)
                        return "The dashboard window must be a whole number of hours, 1 to " + MaxHours
                            + " (0 = each card's own window).";
                    // An explicit 0 passes validation and Serialize stores it as no window.
                    hours = (int)hv;
                }
            }
            else if (raw != null && !(raw is string)) rawHosts = raw as IEnumerable;
            // Anything that is neither an object nor a list is an error, while a null raw saves as
            // an unscoped dashboard.
            if (raw != null && rawHosts == null && d == null)
                return "The dashboard's hosts must be a list of computers or groups.";

            var list = new List<HostRef>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int n = 0;
            foreach (HostRef c in Chips(rawHosts))
            {
                n++;
                // Labels count every posted entry, duplicates included, so "Host 3" is the third
                // entry the operator sent.
                string label = "Host " + n;
                // An empty kind passes this check; only a named kind outside the four is refused.
                if (!IdShape.IsMatch(c.id)) return label + " has an id that is not an object id.";
                if (c.kind.Length > 0 && !Kinds.Contains(c.kind))
                    return label + " is a '" + Trim(c.kind) + "' — only computers and groups can scope a dashboard.";
                // Name is cosmetic, but it still rides into a rendered page and must be
                // one line and bounded.
                string name = Regex.Replace(c.name ?? "", @"[\r\n\t]+", " ").Trim();
                if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength);
                // The duplicate check ignores case, so "ABC" and "abc" keep only the first chip,
                // with its name.
                if (!seen.Add(c.id)) continue;   // a duplicate id is one chip, not two
                list.Add(new HostRef { id = c.id, name = name, kind = c.kind });
                // Checked after the add, so the 21st distinct chip fails the whole save rather
                // than being dropped.
                if (list.Count > MaxHosts)
                    return "A dashboard can be scoped to up to " + MaxHosts + " computers or groups.";
            }
            json = Serialize(list, hours);
            return null;
        }

        private static string Trim(string s)
        {
            s = s ?? "";
            // Caps an echoed kind at 40 characters plus an ellipsis so the error message stays
            // short.
            return s.Length > 40 ? s.Substring(0, 40) + "…" : s;
        }
    }
}
