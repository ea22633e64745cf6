using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Pulse.Data;

namespace Pulse.Web.Models
{
    // Closed alerts = history: group, class, channel and resolution-state names are resolved
    // live against the current configuration and cached for the lifetime of this instance.
    public class SubscriptionNames
    {
        static readonly char[] Comma = new[] { ',' };

        public bool ChannelNames;
        public ScopeFilter Scope;                    // non-admin: names only for groups in scope
        /// <summary>
        /// This is not readonly because Prepare swaps in a new dictionary.
        /// </summary>
        Dictionary<string, string> _groups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _classes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, ChannelInfo> _channels;
        Dictionary<int, string> _states;

        public SubscriptionNames Prepare(IEnumerable<SubscriptionInfo> rows)
        {
            var ids = rows.SelectMany(s => (s.Groups ?? "").Split(Comma, StringSplitOptions.RemoveEmptyEntries))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // With no ids, the map from any earlier call is kept.
            if (ids.Count == 0) return this;
            if (Scope != null)
            {
                // group-scoped users see names only for groups within their scope
                var allow = new HashSet<string>(Scope.AllGroupIds(), StringComparer.OrdinalIgnoreCase);
                foreach (string gid in ObjectRepository.FilterInScope(ids, Scope)) allow.Add(gid);
                ids = ids.Where(allow.Contains).ToList();
            }
            // This replaces the whole map, so names from an earlier Prepare call are dropped. Ids
            // outside scope get no entry, and Group returns "" for them.
            _groups = new Dictionary<string, string>(ObjectRepository.DisplayNames(ids), StringComparer.OrdinalIgnoreCase);
            return this;
        }

        public string Group(string id) { string n; return _groups.TryGetValue(id, out n) ? (n ?? "") : ""; }

        public string Class(string id)
        {
            string n;
            if (_classes.TryGetValue(id, out n)) return n;
            ScomClassInfo c = CatalogRepository.GetClass(id);
            // An unknown class is cached as "", so the catalog is asked only once per id. An empty
            // DisplayName falls back to Name.
            return _classes[id] = c == null ? "" : (string.IsNullOrEmpty(c.DisplayName) ? c.Name : c.DisplayName);
        }

        public ChannelInfo Channel(string id)
        {
            // Channel lookups stay off unless ChannelNames is set.
            if (!ChannelNames) return null;
            if (_channels == null)
            {
                _channels = new Dictionary<string, ChannelInfo>(StringComparer.OrdinalIgnoreCase);
                // Channels load once, on the first call. A repeated id keeps the last channel
                // listed.
                foreach (ChannelInfo c in AdminRepository.Channels()) _channels[c.Id] = c;
            }
            ChannelInfo ch;
            return _channels.TryGetValue(id, out ch) ? ch : null;
        }

        public string State(int value)
        {
            if (_states == null)
            {
                _states = new Dictionary<int, string>();
                foreach (KeyValuePair<int, string> kv in CatalogRepository.ResolutionStates()) _states[kv.Key] = kv.Value;
            }
            string name;
            return _states.TryGetValue(value, out name) ? name : null;
        }

        /// <summary>The alert's recipient names or null: the raw recipients string is
        /// "Name &lt;address&gt;" per entry and names may contain commas (reverse display
        /// names, LastName, FirstName), so it is split only when the entry count equals the
        /// recipients count and no name comes out empty — otherwise null is returned.</summary>
        public static string[] SubscriberNames(string stored, int recipients)
        {
            // The lookahead skips commas inside angle brackets, but a comma in a name still
            // splits. For example, "Doe, Jane <a@x>" gives two entries, so with one recipient the
            // result is null.
            var addrs = Regex.Split(stored ?? "", @",\s*(?![^<>]*>)").Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            if (recipients <= 0 || addrs.Count != recipients) return null;
            // This strips only a trailing "<...>" part. An entry that is just "<a@x>" becomes
            // empty, so the whole result is null.
            string[] names = addrs.Select(x => Regex.Replace(x, @"\s*<[^<>]*>\s*$", "").Trim()).ToArray();
            return names.Any(n => n.Length == 0) ? null : names;
        }
    }

    public static class ClosedAlertsView
    {
        public static readonly int[] PeriodDays = { 1, 7, 30 };

        public static int RetentionDays()
        {
            // Retention is at least 1 day; an unset value means 14.
            return Math.Max(1, SettingsRepository.GetInt("Alert.RetentionDays", 14));
        }

        /// <summary>Unknown or out-of-list values fall back to 7 days.</summary>
        public static int ParseDays(string days)
        {
            int d;
            // For example, "30" gives 30, while "14" or "abc" gives 7, because only listed periods
            // are accepted.
            return int.TryParse((days ?? "").Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out d) && PeriodDays.Contains(d) ? d : 7;
        }

        /// <summary>Comma-separated severity values in 2,1,0 order; empty in → all three.</summary>
        public static List<int> ParseSeverities(string sev)
        {
            // For example, "0,2,2,x" gives [2, 0]. Input that is all invalid gives all three
            // severities.
            var v = (sev ?? "").Split(new[] { ',' }).Select(s => { int n; return int.TryParse(s.Trim(), out n) ? n : -1; })
                .Where(x => x == 0 || x == 1 || x == 2).Distinct().OrderByDescending(x => x).ToList();
            return v.Count == 0 ? new List<int> { 2, 1, 0 } : v;
        }

        /// <summary>A complete cursor (lower bound of the boundary page, exclusive) or null.</summary>
        public static ClosedCursor ParseCursor(string closed, string raised, string id)
        {
            raised = raised ?? "";
            // Raised may be empty, but closed and id are required.
            if (string.IsNullOrEmpty(closed) || string.IsNullOrEmpty(id)) return null;
            if (closed.Length > 64 || raised.Length > 64
                || id.Length > 64) return null;
            return new ClosedCursor { Closed = closed, Raised = raised, Id = id };
        }

        /// <summary>7 days where retention ≥ 7; otherwise 1 day.</summary>
        public static int DefaultDays(int retentionDays)
        {
            // For example, retention 3 gives 1.
            return retentionDays >= 7 ? 7 : 1;
        }

        public static string PeriodLabel(int days)
        {
            return days == 1 ? "24 hours" : days + " days";
        }

        /// <summary>Empty when the period is within retention; otherwise the retention
        /// notice shown for that period.</summary>
        public static string PeriodBlock(int days, int retentionDays)
        {
            // With retention 14, periods 1 and 7 give "", while 30 gives "Closed alerts are kept
            // for 14 days."
            return days <= retentionDays
                ? ""
                : RetentionSentence(retentionDays);
        }

        /// <summary>Closed-alerts-only settings notice; null when retention is 30 days
        /// or more.</summary>
        public static string RetentionNote(int retentionDays)
        {
            return retentionDays >= 30 ? null : RetentionSentence(retentionDays);
        }

        static string RetentionSentence(int retentionDays)
        {
            return "Closed alerts are kept for " + retentionDays + (retentionDays == 1 ? " day." : " days.");
        }

        /// <summary>The settings link is offered to admins only.</summary>
        public static bool OffersSettingsLink(Infrastructure.PulseUser user)
        {
            return user != null && user.IsAdmin;
        }

        public static string ConfigJson(string objectId, int retentionDays, Infrastructure.PulseUser user, string settingsUrl)
        {
            return PulseJson.Serialize(new
            {
                objectId = objectId,
                retention = retentionDays,
                defaultDays = DefaultDays(retentionDays),
                // the lists: label = the period button's second line, block = the notice
                // shown beyond the period ("" inside retention)
                periods = PeriodDays.Select(d => new { days = d, label = PeriodLabel(d), block = PeriodBlock(d, retentionDays) }).ToList(),
                note = RetentionNote(retentionDays) ?? "",
                settingsUrl = RetentionNote(retentionDays) != null && OffersSettingsLink(user) ? settingsUrl : ""
            });
        }
    }
}
