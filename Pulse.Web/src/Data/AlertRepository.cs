using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>Open and closed alerts in the cache, their history, and the counts the pages and cards draw.</summary>
    public static partial class AlertRepository
    {
        /// <summary>
        /// Column order must match the ordinals in Map: 25 is CustomFields and 26 is
        /// PendingActionId.
        /// </summary>
        private const string Columns = "a.Id, a.Name, a.Description, a.Severity, a.Priority, a.ResolutionState, a.IsMonitorAlert, a.MonitoringObjectId, "
            + "a.MonitoringObjectName, a.MonitoringObjectPath, a.ComputerName, a.ClassId, a.ClassName, a.RuleId, a.ManagementPack, a.Category, a.Owner, "
            + "a.TicketId, a.RepeatCount, a.RaisedUtc, a.LastModifiedUtc, a.LastModifiedBy, a.ResolvedUtc, a.ResolvedBy, a.Context, a.CustomFields, a.PendingActionId";
        /// <summary>
        /// Resolution state 255 counts as closed; every other state is open.
        /// </summary>
        private const string Open = "a.ResolutionState <> 255";

        private static Alert Map(IDataRecord r)
        {
            // Null field values are dropped and the rest become invariant-culture strings, so
            // numbers read the same under any UI culture.
            var fields = PulseJson.Object(Db.Str(r, 25));
            return new Alert
            {
                Id = Db.Str(r, 0), Name = Db.Str(r, 1), Description = Db.Str(r, 2), Severity = r.GetInt32(3), Priority = r.GetInt32(4),
                ResolutionState = r.GetInt32(5), IsMonitorAlert = r.GetInt64(6) != 0, MonitoringObjectId = Db.Str(r, 7),
                MonitoringObjectName = Db.Str(r, 8), MonitoringObjectPath = Db.Str(r, 9), ComputerName = Db.Str(r, 10),
                ClassId = Db.Str(r, 11), ClassName = Db.Str(r, 12), RuleId = Db.Str(r, 13), ManagementPack = Db.Str(r, 14), Category = Db.Str(r, 15),
                Owner = Db.Str(r, 16), TicketId = Db.Str(r, 17), RepeatCount = r.GetInt32(18), RaisedUtc = Db.Parse(Db.Str(r, 19)) ?? DateTime.MinValue,
                LastModifiedUtc = Db.Parse(Db.Str(r, 20)), LastModifiedBy = Db.Str(r, 21), ResolvedUtc = Db.Parse(Db.Str(r, 22)), ResolvedBy = Db.Str(r, 23),
                Context = Db.Str(r, 24), CustomFields = fields.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => Convert.ToString(kv.Value, CultureInfo.InvariantCulture)),
                PendingActionId = r.IsDBNull(26) ? (long?)null : r.GetInt64(26)
            };
        }

        public static Alert Get(string id)
        {
            // A null or empty id returns null without querying.
            if (string.IsNullOrEmpty(id)) return null;
            return Db.Query("SELECT " + Columns + " FROM Alerts a WHERE a.Id = ?1", Map, id).FirstOrDefault();
        }

        public static long Count()
        {
            return Db.ScalarLong("SELECT COUNT(*) FROM Alerts");
        }

        public static long OpenCount()
        {
            return Db.ScalarLong("SELECT COUNT(*) FROM Alerts a WHERE " + Open);
        }

        // ---------- the filter ----------

        /// <summary>The WHERE text of a query (alias a), its values appended to args.</summary>
        private static string Where(AlertQuery q, List<object> args)
        {
            var w = new List<string>();
            // Each value is appended to args and gets the next 1-based placeholder. Callers may
            // add further values after Where, and those continue the same numbering.
            Func<object, string> p = v => { args.Add(v); return "?" + args.Count; };
            // No state means open. Any state other than open or closed, such as "all", adds no
            // state condition.
            var state = string.IsNullOrEmpty(q.State) ? "open" : q.State.ToLowerInvariant();
            if (state == "open") w.Add(Open);
            else if (state == "closed") w.Add("a.ResolutionState = 255");
            if (!string.IsNullOrWhiteSpace(q.Text))
            {
                // The one escaped pattern is bound once and reused across all eight columns, so
                // the text matches as a substring of any of them.
                var like = p("%" + Db.EscapeLike(q.Text.Trim()) + "%");
                w.Add("(" + string.Join(" OR ", new[] { "a.Name", "a.Description", "a.MonitoringObjectName", "a.MonitoringObjectPath", "a.ComputerName", "a.Owner", "a.TicketId", "a.Id" }
                    .Select(c => c + " LIKE " + like + " ESCAPE '\\'")) + ")");
            }
            AddIn(w, "a.Severity", q.Severities, p);
            AddIn(w, "a.Priority", q.Priorities, p);
            AddIn(w, "a.ResolutionState", q.ResolutionStates, p);
            if (q.IsMonitorAlert.HasValue) w.Add("a.IsMonitorAlert = " + p(q.IsMonitorAlert.Value));
            if (!string.IsNullOrEmpty(q.ObjectId)) w.Add("a.MonitoringObjectId = " + p(q.ObjectId));
            if (!string.IsNullOrEmpty(q.Computer)) { var c = p(q.Computer); w.Add("(a.ComputerName = " + c + " OR a.MonitoringObjectPath = " + c + " COLLATE NOCASE)"); }
            if (!string.IsNullOrEmpty(q.RuleId)) w.Add("a.RuleId = " + p(q.RuleId));
            if (!string.IsNullOrEmpty(q.Owner)) w.Add("a.Owner = " + p(q.Owner) + " COLLATE NOCASE");
            // OnlyUnowned and Owner are ANDed, so setting both matches nothing unless Owner is
            // empty.
            if (q.OnlyUnowned) w.Add("a.Owner = ''");
            // RaisedAfter is inclusive and RaisedBefore exclusive, so adjacent windows never count
            // an alert twice.
            if (q.RaisedAfter.HasValue) w.Add("a.RaisedUtc >= " + p(q.RaisedAfter.Value));
            if (q.RaisedBefore.HasValue) w.Add("a.RaisedUtc < " + p(q.RaisedBefore.Value));
            // Without ClassExact, the class and its derived classes match. The depth cap of 20
            // ends the recursion even if BaseId links form a loop.
            if (!string.IsNullOrEmpty(q.ClassId))
                w.Add(q.ClassExact ? "a.ClassId = " + p(q.ClassId)
                    : "a.ClassId IN (WITH RECURSIVE d(Id, n) AS (SELECT " + p(q.ClassId) + ", 0 UNION SELECT c.Id, d.n + 1 FROM ScomClass c JOIN d ON c.BaseId = d.Id WHERE d.n < 20) SELECT Id FROM d)");
            if (!string.IsNullOrEmpty(q.ClassName)) w.Add("a.ClassName = " + p(q.ClassName) + " COLLATE NOCASE");
            // The caller supplies the wildcards and must escape with a backslash.
            if (!string.IsNullOrEmpty(q.ClassLike)) w.Add("a.ClassName LIKE " + p(q.ClassLike) + " ESCAPE '\\'");
            // Null adds no condition; an empty list matches nothing.
            if (q.ClassLikes != null)
                w.Add(q.ClassLikes.Count == 0 ? "0" : "(" + string.Join(" OR ", q.ClassLikes.Select(c => "a.ClassName LIKE " + p(c) + " ESCAPE '\\'")) + ")");
            if (!string.IsNullOrEmpty(q.ManagementPack)) w.Add("a.ManagementPack = " + p(q.ManagementPack) + " COLLATE NOCASE");
            if (q.HideMaintenance) w.Add("a.MonitoringObjectId NOT IN (SELECT Id FROM ScomObject WHERE InMaintenance = 1)");
            // A group and a scope are ANDed, so the alert must lie in both.
            if (!string.IsNullOrEmpty(q.GroupId))
                w.Add(ObjectsIn(ScopeFilter.Single(new List<string> { q.GroupId }, null, null), p));
            if (q.Scope != null && q.Scope.IsScoped) w.Add(ObjectsIn(q.Scope, p));
            // "1" keeps "WHERE " + where valid when no condition applies.
            return w.Count == 0 ? "1" : string.Join(" AND ", w);
        }

        /// <summary>
        /// Null adds no condition, and repeated values are bound once.
        /// </summary>
        private static void AddIn(List<string> w, string column, List<int> values, Func<object, string> p)
        {
            if (values == null) return;
            // An empty list (every entry was unreadable) matches nothing rather than everything.
            w.Add(values.Count == 0 ? "0" : column + " IN (" + string.Join(", ", values.Distinct().Select(v => p(v))) + ")");
        }

        /// <summary>Alerts whose object lies in the scope: the objects the alerts name, filtered by the object repository.</summary>
        private static string ObjectsIn(ScopeFilter scope, Func<object, string> p)
        {
            // The candidates are the objects of every alert, not only those matching the rest of
            // the filter. The in-scope set is bound as one JSON array, so an empty result matches
            // nothing.
            var ids = Db.Query("SELECT DISTINCT MonitoringObjectId FROM Alerts WHERE MonitoringObjectId <> ''", rd => Db.Str(rd, 0));
            var inScope = ids.Count == 0 ? new List<string>() : ObjectRepository.FilterInScope(ids, scope).ToList();
            return "a.MonitoringObjectId IN (SELECT value FROM json_each(" + p(PulseJson.Serialize(inScope)) + "))";
        }

        private static string OrderBy(string sort)
        {
            // Every order ends in a.Id, so rows with equal keys keep a stable order across
            // LIMIT/OFFSET pages. Null or unknown sorts fall to the score.
            switch ((sort ?? "").ToLowerInvariant())
            {
                case "newest": return "a.RaisedUtc DESC, a.Id";
                case "oldest": return "a.RaisedUtc, a.Id";
                case "modified": return "COALESCE(a.LastModifiedUtc, a.RaisedUtc) DESC, a.Id";
                case "closed": return "a.ResolvedUtc DESC, a.RaisedUtc DESC, a.Id";
                case "severity": return "a.Severity DESC, a.RaisedUtc DESC, a.Id";
                case "repeat": return "a.RepeatCount DESC, a.RaisedUtc DESC, a.Id";
                case "name": return "a.Name COLLATE NOCASE, a.RaisedUtc DESC, a.Id";
                case "object": return "a.MonitoringObjectName COLLATE NOCASE, a.RaisedUtc DESC, a.Id";
                // score: impact first — severity, priority, still new, how often it repeats, then the newest.
                default: return "a.Severity DESC, a.Priority DESC, (a.ResolutionState = 0) DESC, a.RepeatCount DESC, a.RaisedUtc DESC, a.Id";
            }
        }

        // ---------- lists ----------

        /// <summary>One page of alerts and the counts of everything the filter matches.</summary>
        public static AlertPage Search(AlertQuery q)
        {
            var args = new List<object>();
            var where = Where(q, args);
            // SUM over a comparison counts the rows where it holds, and COALESCE turns the NULL of
            // an empty match into 0. The counts cover the whole filter, not just this page.
            var page = Db.Query("SELECT COUNT(*), COALESCE(SUM(a.Severity = 2), 0), COALESCE(SUM(a.Severity = 1), 0), COALESCE(SUM(a.Severity = 0), 0), "
                + "COALESCE(SUM(a.ResolutionState = 0), 0) FROM Alerts a WHERE " + where,
                rd => new AlertPage { Total = rd.GetInt64(0), Critical = rd.GetInt64(1), Warning = rd.GetInt64(2), Information = rd.GetInt64(3), New = rd.GetInt64(4) },
                args.ToArray())[0];
            // A limit of 0 or less becomes 200 and the cap is 5000, so 10000 becomes 5000. These
            // two values come after the filter's, so LIMIT and OFFSET take the last two
            // placeholders.
            args.Add(Math.Max(1, Math.Min(q.Limit <= 0 ? 200 : q.Limit, 5000)));
            args.Add(Math.Max(0, q.Offset));
            page.Items = Db.Query("SELECT " + Columns + " FROM Alerts a WHERE " + where + " ORDER BY " + OrderBy(q.Sort)
                + " LIMIT ?" + (args.Count - 1) + " OFFSET ?" + args.Count, Map, args.ToArray());
            return page;
        }

        /// <summary>Alerts on one object, newest first.</summary>
        public static List<Alert> ForObject(string objectId, bool openOnly, int limit)
        {
            // Rows are ordered by severity first and only then by time; the limit is at least 1.
            return Db.Query("SELECT " + Columns + " FROM Alerts a WHERE a.MonitoringObjectId = ?1" + (openOnly ? " AND " + Open : "")
                + " ORDER BY a.Severity DESC, a.RaisedUtc DESC LIMIT ?2", Map, objectId ?? "", Math.Max(1, limit));
        }

        /// <summary>Other open alerts on the same object or the same host computer, newest first.</summary>
        public static List<Alert> Related(Alert alert, int limit)
        {
            if (alert == null) return new List<Alert>();
            // The ?3 <> '' guard stops alerts without a computer name from all matching each
            // other; the alert itself is excluded.
            return Db.Query("SELECT " + Columns + " FROM Alerts a WHERE " + Open + " AND a.Id <> ?1 AND (a.MonitoringObjectId = ?2 OR (?3 <> '' AND a.ComputerName = ?3)) "
                + "ORDER BY a.RaisedUtc DESC LIMIT ?4", Map, alert.Id, alert.MonitoringObjectId ?? "", alert.ComputerName ?? "", Math.Max(1, limit));
        }

        public static List<AlertHistoryEntry> History(string alertId)
        {
            // Entries with the same time fall back to Id, newest inserted first.
            return Db.Query("SELECT TimeUtc, ModifiedBy, Comment, ResolutionState FROM AlertHistory WHERE AlertId = ?1 ORDER BY TimeUtc DESC, Id DESC",
                rd => new AlertHistoryEntry { TimeUtc = Db.Parse(Db.Str(rd, 0)), ModifiedBy = Db.Str(rd, 1), Comment = Db.Str(rd, 2),
                    ResolutionState = rd.IsDBNull(3) ? (int?)null : rd.GetInt32(3) }, alertId ?? "");
        }

        /// <summary>The ids among these that belong to monitor alerts (closed by the monitor's health, not by hand).</summary>
        public static HashSet<string> MonitorAlertIds(List<string> ids)
        {
            // All ids go in one JSON parameter read by json_each, so the list can be any length.
            // Null gives an empty set.
            return new HashSet<string>(Db.Query("SELECT Id FROM Alerts WHERE IsMonitorAlert = 1 AND Id IN (SELECT value FROM json_each(?1))",
                rd => Db.Str(rd, 0), PulseJson.Serialize(ids ?? new List<string>())), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>How many of these alerts (counted once each) lie inside the scope.</summary>
        public static int CountInScope(IList<string> alertIds, ScopeFilter scope)
        {
            var args = new List<object> { PulseJson.Serialize((alertIds ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList()) };
            var where = "a.Id IN (SELECT value FROM json_each(?1))";
            // Scope values are numbered from ?2, after the id list.
            if (scope != null && scope.IsScoped) where += " AND " + ObjectsIn(scope, v => { args.Add(v); return "?" + args.Count; });
            return (int)Db.ScalarLong("SELECT COUNT(*) FROM Alerts a WHERE " + where, args.ToArray());
        }

        // ---------- counts ----------

        /// <summary>Open alerts per severity (keys 0, 1 and 2 always present).</summary>
        public static Dictionary<int, long> OpenCounts(ScopeFilter scope)
        {
            // Limit 1 keeps the item query small, since only the counts are used.
            var page = Search(new AlertQuery { State = "open", Scope = scope, Limit = 1 });
            return new Dictionary<int, long> { { 2, page.Critical }, { 1, page.Warning }, { 0, page.Information } };
        }

        /// <summary>Open alerts raised since the time.</summary>
        public static int CountRaisedSince(DateTime sinceUtc, ScopeFilter scope)
        {
            return (int)Search(new AlertQuery { State = "open", RaisedAfter = sinceUtc, Scope = scope, Limit = 1 }).Total;
        }

        /// <summary>Rows grouped by one facet of the query: Count all, Count2 critical, Count3 monitor alerts; biggest first.
        /// groupBy: obj (default), computer, owner, class, rule, sev, kind, state, pri, mp.</summary>
        public static List<NameCount> Facets(AlertQuery q, string groupBy, int limit)
        {
            string key, name;
            // The match is case-sensitive, and unknown values group by object. MAX picks one
            // display name per group; the CASE names derive from the grouped column itself.
            switch (groupBy ?? "")
            {
                case "computer": key = "a.ComputerName"; name = "MAX(a.ComputerName)"; break;
                case "owner": key = "a.Owner"; name = "MAX(a.Owner)"; break;
                case "class": key = "a.ClassId"; name = "MAX(a.ClassName)"; break;
                case "rule": key = "a.RuleId"; name = "MAX(a.Name)"; break;
                case "sev": key = "a.Severity"; name = "CASE a.Severity WHEN 2 THEN 'Critical' WHEN 1 THEN 'Warning' ELSE 'Information' END"; break;
                case "kind": key = "CASE a.IsMonitorAlert WHEN 1 THEN 'monitor' ELSE 'rule' END"; name = "CASE a.IsMonitorAlert WHEN 1 THEN 'Monitor' ELSE 'Rule' END"; break;
                case "state": key = "a.ResolutionState"; name = "a.ResolutionState"; break;
                case "pri": key = "a.Priority"; name = "CASE a.Priority WHEN 2 THEN 'High' WHEN 1 THEN 'Medium' ELSE 'Low' END"; break;
                case "mp": key = "a.ManagementPack"; name = "COALESCE((SELECT NULLIF(m.DisplayName, '') FROM ManagementPack m WHERE m.Name = a.ManagementPack), a.ManagementPack)"; break;
                default: key = "a.MonitoringObjectId"; name = "MAX(a.MonitoringObjectName)"; break;
            }
            var args = new List<object>();
            var where = Where(q, args);
            // The limit is kept between 1 and 1000.
            args.Add(Math.Max(1, Math.Min(limit, 1000)));
            // Groups with equal counts are ordered by the name column (position 2).
            var rows = Db.Query("SELECT " + key + ", " + name + ", COUNT(*), SUM(a.Severity = 2), SUM(a.IsMonitorAlert) FROM Alerts a WHERE " + where
                + " GROUP BY " + key + " ORDER BY COUNT(*) DESC, 2 LIMIT ?" + args.Count,
                rd => new NameCount { Key = Db.Str(rd, 0), Name = Db.Str(rd, 1), Count = rd.GetInt32(2), Count2 = rd.GetInt32(3), Count3 = rd.GetInt32(4) }, args.ToArray());
            // State numbers are swapped for catalog names; a state missing from the catalog keeps
            // its number.
            if (groupBy == "state")
            {
                var names = CatalogRepository.ResolutionStates().ToDictionary(kv => kv.Key.ToString(CultureInfo.InvariantCulture), kv => kv.Value);
                foreach (var r in rows) { string n; if (names.TryGetValue(r.Key, out n)) r.Name = n; }
            }
            return rows;
        }

        /// <summary>The Management Pack mix of the query.</summary>
        public static List<NameCount> ManagementPackCounts(AlertQuery q)
        {
            return Facets(q, "mp", 1000);
        }

        /// <summary>Open alerts per class of the alerting object.</summary>
        public static List<NameCount> ClassCounts(ScopeFilter scope)
        {
            return Facets(new AlertQuery { State = "open", Scope = scope }, "class", 1000);
        }

        /// <summary>Alerts of the query per host computer: [critical, warning, total].</summary>
        public static Dictionary<string, int[]> CountsByHost(AlertQuery q)
        {
            var args = new List<object>();
            var where = Where(q, args);
            var result = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            // Alerts without a computer name are left out.
            foreach (var r in Db.Query("SELECT a.ComputerName, SUM(a.Severity = 2), SUM(a.Severity = 1), COUNT(*) FROM Alerts a WHERE " + where + " AND a.ComputerName <> '' GROUP BY a.ComputerName",
                rd => new { Host = Db.Str(rd, 0), Counts = new[] { rd.GetInt32(1), rd.GetInt32(2), rd.GetInt32(3) } }, args.ToArray()))
                result[r.Host] = r.Counts;
            return result;
        }

        /// <summary>Alerts raised per hour over the last hours (every hour present, oldest first): Count all, Count2
        /// critical, Count3 monitor alerts; Key is the hour "yyyy-MM-ddTHH:00:00Z".</summary>
        public static List<NameCount> VolumeByHour(int hours, ScopeFilter scope)
        {
            // The span is 1 to 1440 hours (60 days). At 14:37 with hours = 3, the buckets are
            // 12:00, 13:00 and 14:00.
            hours = Math.Max(1, Math.Min(hours, 24 * 60));
            var now = DateTime.UtcNow;
            var last = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
            var first = last.AddHours(-(hours - 1));
            var args = new List<object>();
            var where = Where(new AlertQuery { State = "all", RaisedAfter = first, Scope = scope }, args);
            // The first 13 characters of the stored time are "yyyy-MM-ddTHH". With ":00:00Z"
            // added, the key must equal Db.Fmt(h) or the loop below finds no counts.
            var byHour = Db.Query("SELECT substr(a.RaisedUtc, 1, 13), COUNT(*), SUM(a.Severity = 2), SUM(a.IsMonitorAlert) FROM Alerts a WHERE " + where + " GROUP BY 1",
                rd => new NameCount { Key = Db.Str(rd, 0) + ":00:00Z", Count = rd.GetInt32(1), Count2 = rd.GetInt32(2), Count3 = rd.GetInt32(3) }, args.ToArray())
                .ToDictionary(r => r.Key);
            var series = new List<NameCount>();
            for (var h = first; h <= last; h = h.AddHours(1))
            {
                NameCount row;
                var key = Db.Fmt(h);
                // Hours with no alerts get a zero row, and buckets outside first..last are
                // dropped.
                series.Add(byHour.TryGetValue(key, out row) ? row : new NameCount { Key = key });
            }
            // Name repeats the hour key.
            foreach (var r in series) r.Name = r.Key;
            return series;
        }

        /// <summary>The rules and monitors that raised the most alerts in the last hours: Key rule id, Name alert name,
        /// Count alerts, Count2 critical ones.</summary>
        public static List<NameCount> NoisiestRules(int limit, int hours, ScopeFilter scope)
        {
            // A window of at least one hour is always used.
            return Facets(new AlertQuery { State = "all", RaisedAfter = DateTime.UtcNow.AddHours(-Math.Max(1, hours)), Scope = scope }, "rule", limit);
        }

        // ---------- writes queued through the service ----------

        /// <summary>Shows a queued change at once, before the service applies it in SCOM: the alerts carry the pending action id
        /// until the service syncs them again. Null members are left unchanged.</summary>
        public static void ApplyOptimistic(List<string> ids, long actionId, int? resolutionState, string owner, string ticket, string by,
            Dictionary<int, string> customFields, string nowUtc)
        {
            using (var cn = Db.Open())
            using (var tx = cn.BeginTransaction())
            {
                foreach (var id in ids ?? new List<string>())
                {
                    // SQLite evaluates SET against the row before the update, so ResolvedUtc and
                    // ResolvedBy are stamped only when an open alert closes. A null state leaves
                    // them unchanged, and an empty owner or ticket clears the value.
                    Db.Execute(cn, "UPDATE Alerts SET PendingActionId = ?2, LastModifiedUtc = ?3, LastModifiedBy = ?4, "
                        + "ResolutionState = COALESCE(?5, ResolutionState), Owner = COALESCE(?6, Owner), TicketId = COALESCE(?7, TicketId), "
                        + "ResolvedUtc = CASE WHEN ?5 = 255 AND ResolutionState <> 255 THEN ?3 ELSE ResolvedUtc END, "
                        + "ResolvedBy = CASE WHEN ?5 = 255 AND ResolutionState <> 255 THEN ?4 ELSE ResolvedBy END WHERE Id = ?1",
                        id, actionId, nowUtc, by ?? "", resolutionState, owner, ticket);
                    if (customFields == null || customFields.Count == 0) continue;
                    foreach (var f in customFields)
                        Db.Execute(cn, "UPDATE Alerts SET CustomFields = json_set(CASE WHEN json_valid(CustomFields) THEN CustomFields ELSE '{}' END, ?2, ?3) WHERE Id = ?1",
                            id, "$.\"" + f.Key.ToString(CultureInfo.InvariantCulture) + "\"", f.Value ?? "");
                }
                tx.Commit();
            }
        }

        /// <summary>A history row for a change made here (the service replaces history with SCOM's on its next sync).</summary>
        public static void AddLocalHistory(string alertId, string by, string comment, int? resolutionState, string nowUtc)
        {
            // IsLocal = 1 marks the row as written here rather than read from SCOM.
            Db.Execute("INSERT INTO AlertHistory (AlertId, TimeUtc, ModifiedBy, Comment, ResolutionState, IsLocal) VALUES (?1, ?2, ?3, ?4, ?5, 1)",
                alertId, nowUtc, by ?? "", comment ?? "", resolutionState);
        }
    }
}
