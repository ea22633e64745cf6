using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>Groups, health roll-ups, maintenance and state changes of the mirrored objects.</summary>
    public static partial class ObjectRepository
    {
        // ---------- groups ----------

        /// <summary>Every group (not distributed applications), by name; without <paramref name="includeDisabled"/>
        /// the groups whose sync is switched off are left out.</summary>
        public static List<ScomObject> Groups(bool includeDisabled)
        {
            return Objects("o.IsDeleted = 0 AND o.Kind = 'group'" + (includeDisabled ? "" : " AND o.Disabled = 0") + " ORDER BY o.DisplayName COLLATE NOCASE");
        }

        /// <summary>The groups and distributed applications the object is a member of.</summary>
        public static List<ScomObject> GroupsContaining(string objectId)
        {
            // Unlike Groups, this matches every kind in GroupKinds, not only 'group'.
            return Objects("o.IsDeleted = 0 AND o.Kind IN " + GroupKinds
                + " AND o.Id IN (SELECT GroupId FROM GroupMember WHERE ObjectId = ?1) ORDER BY o.DisplayName COLLATE NOCASE", objectId ?? "");
        }

        public static List<ScomObject> Members(string groupId, int limit)
        {
            // A limit below 1 is raised to 1.
            return Objects("o.IsDeleted = 0 AND o.Id IN (SELECT ObjectId FROM GroupMember WHERE GroupId = ?1) ORDER BY "
                + OrderBy("health") + " LIMIT ?2", groupId ?? "", Math.Max(1, limit));
        }

        public static long MemberCount(string groupId)
        {
            // Only members whose object is not deleted are counted.
            return Db.ScalarLong("SELECT COUNT(*) FROM GroupMember m JOIN ScomObject o ON o.Id = m.ObjectId WHERE m.GroupId = ?1 AND o.IsDeleted = 0", groupId ?? "");
        }

        public static int GroupMemberCount(string groupId)
        {
            return (int)MemberCount(groupId);
        }

        /// <summary>Live members per group, for groups that have any.</summary>
        public static Dictionary<string, long> MemberCounts()
        {
            // Groups with no live members are missing from the result, so callers treat a missing
            // key as 0.
            var d = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in Db.Query("SELECT m.GroupId, COUNT(*) FROM GroupMember m JOIN ScomObject o ON o.Id = m.ObjectId WHERE o.IsDeleted = 0 GROUP BY m.GroupId",
                rd => new KeyValuePair<string, long>(Db.Str(rd, 0), rd.GetInt64(1))))
                d[r.Key] = r.Value;
            return d;
        }

        /// <summary>When the group's membership was last synchronised (stored text), or null when never.</summary>
        public static string GroupSyncTime(string groupId)
        {
            // Null when there is no GroupSync row. A row with a NULL time gives "" through
            // COALESCE.
            return Db.Query("SELECT COALESCE(SyncedUtc, '') FROM GroupSync WHERE GroupId = ?1", rd => Db.Str(rd, 0), groupId ?? "").FirstOrDefault();
        }

        public static Dictionary<string, string> GroupSyncTimes()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in Db.Query("SELECT GroupId, COALESCE(SyncedUtc, '') FROM GroupSync", rd => new KeyValuePair<string, string>(Db.Str(rd, 0), Db.Str(rd, 1))))
                d[r.Key] = r.Value;
            return d;
        }

        // ---------- health roll-ups ----------

        private const string Tally = "COUNT(*), SUM(o.HealthState = 1), SUM(o.HealthState = 2), SUM(o.HealthState = 3), SUM(o.HealthState NOT IN (1,2,3)), SUM(o.InMaintenance = 1)";

        private static HealthSummary Summary(string where, List<object> args, string key, string label, string kind, string targetId)
        {
            // An aggregate without GROUP BY always returns one row, even when nothing matches, so
            // First never finds the result empty.
            var s = Db.Query("SELECT " + Tally + " FROM ScomObject o WHERE o.IsDeleted = 0 AND " + where, rd => Fill(new HealthSummary(), rd, 0), args.ToArray()).First();
            s.Key = key; s.Label = label; s.Kind = kind; s.TargetId = targetId;
            return s;
        }

        private static HealthSummary Fill(HealthSummary s, System.Data.IDataRecord rd, int i)
        {
            // i is the column where the counts start: 0 here, 1 when a key column comes first.
            Func<int, int> n = k => rd.IsDBNull(i + k) ? 0 : Convert.ToInt32(rd.GetValue(i + k));
            s.Total = n(0); s.Healthy = n(1); s.Warning = n(2); s.Critical = n(3); s.Unmonitored = n(4); s.InMaintenance = n(5);
            return s;
        }

        /// <summary>Health counts of everything an object query matches (its limit does not apply).</summary>
        public static HealthSummary HealthCounts(ObjectQuery q)
        {
            var args = new List<object>();
            return Summary(Where(q, args), args, "", "", "query", null);
        }

        public static HealthSummary SummaryByKind(string kind, string label, ScopeFilter scope)
        {
            // kind is added first so it is ?1; ScopeSql's parameters follow it.
            var args = new List<object> { kind ?? "" };
            return Summary("o.Kind = ?1 AND " + ScopeSql(scope, "o", args), args, kind, label, "kind", kind);
        }

        /// <summary>One summary per kind, each kind present even when empty.</summary>
        public static Dictionary<string, HealthSummary> SummariesByKind(string[] kinds, ScopeFilter scope)
        {
            var d = new Dictionary<string, HealthSummary>(StringComparer.OrdinalIgnoreCase);
            // Every requested kind is seeded with zero counts so that kinds with no objects still
            // appear. Null kinds give an empty result.
            foreach (var k in kinds ?? new string[0]) d[k] = new HealthSummary { Key = k, Label = k, Kind = "kind", TargetId = k };
            var args = new List<object>();
            var ids = In(args, kinds);
            // No kinds would make "IN ()", which is not valid SQL, so the seeded result returns
            // early.
            if (ids.Length == 0) return d;
            foreach (var r in Db.Query("SELECT o.Kind, " + Tally + " FROM ScomObject o WHERE o.IsDeleted = 0 AND o.Kind IN (" + ids + ") AND "
                + ScopeSql(scope, "o", args) + " GROUP BY o.Kind", rd => new { k = Db.Str(rd, 0), s = Fill(new HealthSummary(), rd, 1) }, args.ToArray()))
            {
                HealthSummary s;
                // Only seeded kinds are filled, and keys match case-insensitively.
                if (d.TryGetValue(r.k, out s)) CopyCounts(s, r.s);
            }
            return d;
        }

        private static void CopyCounts(HealthSummary to, HealthSummary from)
        {
            to.Total = from.Total; to.Healthy = from.Healthy; to.Warning = from.Warning;
            to.Critical = from.Critical; to.Unmonitored = from.Unmonitored; to.InMaintenance = from.InMaintenance;
        }

        /// <summary>Objects of the class (by name) and its derived classes.</summary>
        public static HealthSummary SummaryByClass(string className, string label, ScopeFilter scope)
        {
            var args = new List<object> { className ?? "" };
            return Summary("(o.ClassName = ?1 OR o.ClassId IN " + Derived(args, "Name", className ?? "") + ") AND " + ScopeSql(scope, "o", args),
                args, className, label, "class", className);
        }

        /// <summary>Objects whose class name starts with the prefix.</summary>
        public static HealthSummary SummaryByClassPrefix(string prefix, string label, ScopeFilter scope)
        {
            // The prefix is escaped before % is added, so it matches literally as a start of the
            // class name.
            var args = new List<object> { Db.EscapeLike(prefix ?? "") + "%" };
            return Summary("o.ClassName LIKE ?1 ESCAPE '\\' AND " + ScopeSql(scope, "o", args), args, prefix, label, "prefix", prefix);
        }

        /// <summary>The members of a group (and what runs on member computers) that the scope holds.</summary>
        public static HealthSummary SummaryByGroup(string groupId, string label, ScopeFilter scope)
        {
            var args = new List<object>();
            return Summary(InGroups("o", args, new[] { groupId ?? "" }, false) + " AND " + ScopeSql(scope, "o", args), args, groupId, label, "group", groupId);
        }

        public static List<HealthSummary> SummariesByGroup(List<ScomObject> groups, ScopeFilter scope)
        {
            // One query per group.
            return (groups ?? new List<ScomObject>()).Select(g => SummaryByGroup(g.Id, g.DisplayName, scope)).ToList();
        }

        /// <summary>Per host computer of the matching objects: [healthy, warning, critical].</summary>
        public static Dictionary<string, int[]> GroupCountsByHost(ObjectQuery q)
        {
            // "Healthy" here is any state other than 2 or 3, so unmonitored objects are counted as
            // healthy, unlike in Tally.
            return GroupCounts("o.HostComputer", q, "SUM(o.HealthState NOT IN (2,3)), SUM(o.HealthState = 2), SUM(o.HealthState = 3)");
        }

        /// <summary>Per path of the matching objects: [total, unhealthy, critical].</summary>
        public static Dictionary<string, int[]> GroupCountsByPath(ObjectQuery q)
        {
            return GroupCounts("o.Path", q, "COUNT(*), SUM(o.HealthState IN (2,3)), SUM(o.HealthState = 3)");
        }

        private static Dictionary<string, int[]> GroupCounts(string key, ObjectQuery q, string tallies)
        {
            var args = new List<object>();
            var d = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            // Rows with an empty host or path are left out.
            foreach (var r in Db.Query("SELECT " + key + ", " + tallies + " FROM ScomObject o WHERE " + Where(q, args) + " AND " + key + " <> '' GROUP BY " + key,
                rd => new { k = Db.Str(rd, 0), v = new[] { Convert.ToInt32(rd.GetValue(1)), Convert.ToInt32(rd.GetValue(2)), Convert.ToInt32(rd.GetValue(3)) } }, args.ToArray()))
                d[r.k] = r.v;
            return d;
        }

        // ---------- maintenance ----------

        /// <summary>Marks the object in (or out of) maintenance at once, ahead of the queued action that does it in SCOM.</summary>
        public static void SetMaintenanceOptimistic(string objectId, bool inMaintenance, DateTime? untilUtc, long actionId)
        {
            // The end time is kept only while entering maintenance and is cleared on leaving. The
            // action id links the row to the queued action.
            Db.Execute("UPDATE ScomObject SET InMaintenance = ?2, MaintenanceUntilUtc = ?3, MaintenanceActionId = ?4 WHERE Id = ?1",
                objectId, inMaintenance, inMaintenance ? untilUtc : null, actionId);
        }

        private static List<MaintenanceWindow> Windows(string where, params object[] args)
        {
            return Db.Query("SELECT " + MaintenanceWindow.Columns + " FROM MaintenanceWindow w WHERE " + where, MaintenanceWindow.Read, args);
        }

        /// <summary>The object's windows, newest first.</summary>
        public static List<MaintenanceWindow> MaintenanceHistory(string objectId, int limit)
        {
            return Windows("w.ObjectId = ?1 ORDER BY w.StartUtc DESC LIMIT ?2", objectId ?? "", Math.Max(1, limit));
        }

        /// <summary>The object's open window, or null.</summary>
        public static MaintenanceWindow CurrentWindow(string objectId)
        {
            // There is no start test, so a window that starts later and has not ended also
            // matches.
            return Windows("w.ObjectId = ?1 AND (w.EndUtc IS NULL OR w.EndUtc > ?2) ORDER BY w.StartUtc DESC LIMIT 1", objectId ?? "", Db.Now()).FirstOrDefault();
        }

        /// <summary>Open windows, newest first.</summary>
        public static List<MaintenanceWindow> ActiveMaintenance(int limit)
        {
            return Windows("(w.EndUtc IS NULL OR w.EndUtc > ?1) AND w.StartUtc <= ?1 ORDER BY w.StartUtc DESC LIMIT ?2", Db.Now(), Math.Max(1, limit));
        }

        /// <summary>Windows overlapping [start, end), oldest first.</summary>
        public static List<MaintenanceWindow> WindowsBetween(DateTime start, DateTime end, int limit)
        {
            // Two ranges overlap when each starts before the other ends. An open window overlaps
            // every range that ends after its start.
            return Windows("w.StartUtc < ?2 AND (w.EndUtc IS NULL OR w.EndUtc > ?1) ORDER BY w.StartUtc LIMIT ?3", start, end, Math.Max(1, limit));
        }

        // ---------- state changes ----------

        /// <summary>The object's own health changes (not its monitors'), newest first.</summary>
        public static List<StateChange> StateChanges(string objectId, int limit)
        {
            // An empty MonitorId marks a change of the object itself. Id breaks ties between
            // changes at the same time.
            return Db.Query("SELECT " + StateChange.Columns + " FROM StateChange c WHERE c.ObjectId = ?1 AND c.MonitorId = '' ORDER BY c.TimeUtc DESC, c.Id DESC LIMIT ?2",
                StateChange.Read, objectId ?? "", Math.Max(1, limit));
        }

        /// <summary>The newest object health changes in scope; with <paramref name="degradationsOnly"/> only those to a worse state.</summary>
        public static List<StateChange> RecentStateChanges(int limit, bool degradationsOnly, ScopeFilter scope)
        {
            var args = new List<object>();
            // "Worse" is taken as a higher state number. The limit is bound through P after the
            // scope arguments, so its number follows theirs.
            return Db.Query("SELECT " + StateChange.Columns + " FROM StateChange c JOIN ScomObject o ON o.Id = c.ObjectId WHERE c.MonitorId = '' AND o.IsDeleted = 0"
                + (degradationsOnly ? " AND c.NewState > c.OldState" : "") + " AND " + ScopeSql(scope, "o", args)
                + " ORDER BY c.TimeUtc DESC, c.Id DESC LIMIT " + P(args, Math.Max(1, limit)), StateChange.Read, args.ToArray());
        }

        // ---------- watchers ----------

        /// <summary>The instances of the watcher classes (by class name), deleted ones too when asked.</summary>
        public static List<WatcherInstanceRow> WatcherInstances(IEnumerable<string> classNames, bool includeDeleted)
        {
            var args = new List<object>();
            // Null and empty names are dropped so that an all-empty input returns early instead of
            // building "IN ()".
            var names = In(args, (classNames ?? new string[0]).Where(n => !string.IsNullOrEmpty(n)));
            if (names.Length == 0) return new List<WatcherInstanceRow>();
            return Db.Query("SELECT o.Id, o.DisplayName, o.ClassName, o.HostComputer, o.HealthState, o.InMaintenance, o.IsDeleted, o.LastModifiedUtc FROM ScomObject o WHERE o.ClassName IN ("
                + names + ")" + (includeDeleted ? "" : " AND o.IsDeleted = 0") + " ORDER BY o.DisplayName COLLATE NOCASE",
                rd => new WatcherInstanceRow
                {
                    Id = Db.Str(rd, 0), DisplayName = Db.Str(rd, 1), ClassName = Db.Str(rd, 2), Host = Db.Str(rd, 3),
                    HealthState = Convert.ToInt32(rd.GetValue(4)), InMaintenance = ScomObject.Flag(rd, 5), IsDeleted = ScomObject.Flag(rd, 6),
                    LastSeenUtc = rd.IsDBNull(7) ? null : Db.Str(rd, 7)
                }, args.ToArray());
        }
    }
}
