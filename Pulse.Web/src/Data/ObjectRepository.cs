using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>
    /// The mirrored SCOM objects (table ScomObject), their groups (GroupMember, GroupSync), health and the
    /// object-level performance and property roll-ups the cards read. Every list honours the caller's
    /// <see cref="ScopeFilter"/>: null means unscoped.
    /// </summary>
    public static partial class ObjectRepository
    {
        private const string Computers = "('computer','unix')";
        private const string GroupKinds = "('group','da')";

        /// <summary>One ranked row of a top-N counter card: an object (or one instance series of it) and its latest value.</summary>
        public class CounterRankRow
        {
            public string ObjectId { get; set; }
            public string Name { get; set; }
            public string Path { get; set; }
            public string ClassDisplayName { get; set; }
            public int HealthState { get; set; }
            public long SeriesId { get; set; }
            public string Instance { get; set; }
            public string Suffix { get; set; }
            public double? Value { get; set; }
            public DateTime? At { get; set; }
        }

        /// <summary>Objects per class: Key the class name (or id), Name its display name, Count the live objects, Count2 the deleted ones.</summary>
        public class ClassCount
        {
            public string Key { get; set; }
            public string Name { get; set; }
            public long Count { get; set; }
            public long Count2 { get; set; }
        }

        /// <summary>One object's discovered property (from ObjectDetail).</summary>
        public class PropRow
        {
            public string ObjectId { get; set; }
            public string Name { get; set; }
            public int HealthState { get; set; }
            public bool IsAvailable { get; set; }
            public string Value { get; set; }
            public DateTime? UpdatedUtc { get; set; }
        }

        public class ValueCount
        {
            public string Value { get; set; }
            public long Count { get; set; }
        }

        // ---------- SQL building ----------

        private static string P(List<object> args, object v)
        {
            args.Add(v);
            return "?" + args.Count;
        }

        private static string In(List<object> args, IEnumerable<string> values)
        {
            return string.Join(",", (values ?? new string[0]).Where(v => v != null).Distinct(StringComparer.OrdinalIgnoreCase).Select(v => P(args, v)));
        }

        /// <summary>The object aliased <paramref name="a"/> is one of the groups (with <paramref name="self"/>), a member of
        /// one, or hosted on a computer that is a member of one.</summary>
        private static string InGroups(string a, List<object> args, IEnumerable<string> groupIds, bool self)
        {
            var ids = In(args, groupIds);
            if (ids.Length == 0) return "0";
            return "(" + (self ? a + ".Id IN (" + ids + ") OR " : "")
                + "EXISTS (SELECT 1 FROM GroupMember gm WHERE gm.ObjectId = " + a + ".Id AND gm.GroupId IN (" + ids + "))"
                + " OR (" + a + ".HostComputer <> '' AND EXISTS (SELECT 1 FROM GroupMember gm JOIN ScomObject gh ON gh.Id = gm.ObjectId"
                + " WHERE gh.Name = " + a + ".HostComputer AND gh.Kind IN " + Computers + " AND gm.GroupId IN (" + ids + "))))";
        }

        /// <summary>The SQL condition (never empty) that keeps the objects aliased <paramref name="a"/> inside the scope: any
        /// clause's groups and classes, and the own groups when there are any. Other repositories scope their rows with it.</summary>
        public static string ScopeSql(ScopeFilter scope, string a, List<object> args)
        {
            if (scope == null || !scope.IsScoped) return "1";
            var parts = new List<string>();
            if (scope.RoleBounded)
            {
                var any = new List<string>();
                foreach (var c in scope.Clauses ?? new List<ScopeClause>())
                {
                    var g = c.AllGroups ? "1" : InGroups(a, args, c.GroupIds, true);
                    var k = c.AllClasses ? "1" : c.ClassIds.Count == 0 ? "0" : a + ".ClassId IN (" + In(args, c.ClassIds) + ")";
                    any.Add("(" + g + " AND " + k + ")");
                }
                parts.Add(any.Count == 0 ? "0" : "(" + string.Join(" OR ", any) + ")");
            }
            if (scope.OwnGroupIds != null && scope.OwnGroupIds.Count > 0) parts.Add(InGroups(a, args, scope.OwnGroupIds, true));
            return parts.Count == 0 ? "1" : string.Join(" AND ", parts);
        }

        /// <summary>Class ids of the class (by id or name) and every class derived from it.</summary>
        private static string Derived(List<object> args, string column, string value)
        {
            return "(WITH RECURSIVE d(Id) AS (SELECT Id FROM ScomClass WHERE " + column + " = " + P(args, value)
                + " UNION SELECT c.Id FROM ScomClass c JOIN d ON c.BaseId = d.Id) SELECT Id FROM d)";
        }

        /// <summary>The WHERE condition of an object query over ScomObject aliased o.</summary>
        internal static string Where(ObjectQuery q, List<object> args)
        {
            var w = new List<string> { "o.IsDeleted = 0" };
            foreach (var word in (q.Text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = P(args, "%" + Db.EscapeLike(word) + "%");
                w.Add("(o.Name LIKE " + p + " ESCAPE '\\' OR o.DisplayName LIKE " + p + " ESCAPE '\\' OR o.Path LIKE " + p
                    + " ESCAPE '\\' OR o.ClassName LIKE " + p + " ESCAPE '\\' OR o.ClassDisplayName LIKE " + p + " ESCAPE '\\')");
            }
            if (!string.IsNullOrEmpty(q.Kind)) w.Add("o.Kind = " + P(args, q.Kind));
            if (q.Kinds != null && q.Kinds.Count > 0) w.Add("o.Kind IN (" + In(args, q.Kinds) + ")");
            if (!string.IsNullOrEmpty(q.ClassName))
                w.Add(q.ClassExact ? "o.ClassName = " + P(args, q.ClassName)
                    : "(o.ClassName = " + P(args, q.ClassName) + " OR o.ClassId IN " + Derived(args, "Name", q.ClassName) + ")");
            if (!string.IsNullOrEmpty(q.ClassId))
                w.Add(q.ClassExact ? "o.ClassId = " + P(args, q.ClassId)
                    : "(o.ClassId = " + P(args, q.ClassId) + " OR o.ClassId IN " + Derived(args, "Id", q.ClassId) + ")");
            if (!string.IsNullOrEmpty(q.ClassLike)) w.Add("o.ClassName LIKE " + P(args, q.ClassLike) + " ESCAPE '\\'");
            if (!string.IsNullOrEmpty(q.GroupId)) w.Add(InGroups("o", args, new[] { q.GroupId }, false));
            if (q.HealthStates != null && q.HealthStates.Count > 0) w.Add("o.HealthState IN (" + string.Join(",", q.HealthStates.Select(h => P(args, h))) + ")");
            if (q.OnlyUnhealthy) w.Add("o.HealthState IN (2,3)");
            if (q.OnlyInMaintenance) w.Add("o.InMaintenance = 1");
            if (q.HideMaintenance) w.Add("o.InMaintenance = 0");
            if (q.AgentManaged) w.Add("o.AgentManaged = 1");
            if (!q.IncludeUntracked) w.Add("o.Untracked = 0");
            w.Add(ScopeSql(q.Scope, "o", args));
            return string.Join(" AND ", w);
        }

        private static string OrderBy(string sort)
        {
            switch ((sort ?? "").ToLowerInvariant())
            {
                case "name": return "o.DisplayName COLLATE NOCASE, o.Id";
                case "class": return "o.ClassDisplayName COLLATE NOCASE, o.DisplayName COLLATE NOCASE, o.Id";
                case "alerts": return "o.TotalCritical DESC, o.TotalAlerts DESC, o.DisplayName COLLATE NOCASE, o.Id";
                default: return "o.HealthState DESC, o.DisplayName COLLATE NOCASE, o.Id";
            }
        }

        private static List<ScomObject> Objects(string where, params object[] args)
        {
            return Db.Query("SELECT " + ScomObject.Columns + " FROM ScomObject o WHERE " + where, ScomObject.Read, args);
        }

        // ---------- single objects and lists ----------

        public static ScomObject Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return Objects("o.Id = ?1", id).FirstOrDefault();
        }

        /// <summary>The objects named (deleted ones too, flagged), each once.</summary>
        public static List<ScomObject> ByIds(IEnumerable<string> ids)
        {
            var list = (ids ?? new string[0]).Where(i => !string.IsNullOrEmpty(i)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var result = new List<ScomObject>();
            for (int i = 0; i < list.Count; i += 500)
            {
                var args = new List<object>();
                result.AddRange(Objects("o.Id IN (" + In(args, list.Skip(i).Take(500)) + ")", args.ToArray()));
            }
            return result;
        }

        /// <summary>Computers whose name, short name or display name is one of the names.</summary>
        public static List<ScomObject> ByNames(List<string> names)
        {
            var result = new List<ScomObject>();
            foreach (var n in (names ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                result.AddRange(Objects("o.IsDeleted = 0 AND o.Kind IN " + Computers + " AND (o.Name = ?1 OR o.DisplayName = ?1 OR o.Name LIKE ?2 ESCAPE '\\')",
                    n.Trim(), Db.EscapeLike(n.Trim()) + ".%"));
            return result.GroupBy(o => o.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        }

        /// <summary>Groups and distributed applications whose name or display name is one of the names.</summary>
        public static List<ScomObject> GroupsByNames(List<string> names)
        {
            var args = new List<object>();
            var ids = In(args, names);
            if (ids.Length == 0) return new List<ScomObject>();
            return Objects("o.IsDeleted = 0 AND o.Kind IN " + GroupKinds + " AND (o.Name IN (" + ids + ") OR o.DisplayName IN (" + ids + "))", args.ToArray());
        }

        /// <summary>Objects of the class whose name or path is one of the names.</summary>
        public static List<ScomObject> ByClassAndNames(string className, IEnumerable<string> names)
        {
            var args = new List<object> { className };
            var ids = In(args, names);
            if (ids.Length == 0) return new List<ScomObject>();
            return Objects("o.IsDeleted = 0 AND o.ClassName = ?1 AND (o.Name IN (" + ids + ") OR o.Path IN (" + ids + "))", args.ToArray());
        }

        public static List<ScomObject> Search(ObjectQuery q, out long total)
        {
            var args = new List<object>();
            var where = Where(q, args);
            total = Db.ScalarLong("SELECT COUNT(*) FROM ScomObject o WHERE " + where, args.ToArray());
            int limit = q.Limit <= 0 ? 200 : Math.Min(q.Limit, 5000);
            return Objects(where + " ORDER BY " + OrderBy(q.Sort) + " LIMIT " + P(args, limit) + " OFFSET " + P(args, Math.Max(0, q.Offset)), args.ToArray());
        }

        public static long Count()
        {
            return Db.ScalarLong("SELECT COUNT(*) FROM ScomObject WHERE IsDeleted = 0");
        }

        public static long CountComputers()
        {
            return Db.ScalarLong("SELECT COUNT(*) FROM ScomObject WHERE IsDeleted = 0 AND Kind IN " + Computers);
        }

        public static long CountComputersInGroup(string groupId)
        {
            var args = new List<object>();
            var cond = InGroups("o", args, new[] { groupId }, false);
            return Db.ScalarLong("SELECT COUNT(*) FROM ScomObject o WHERE o.IsDeleted = 0 AND o.Kind IN " + Computers + " AND " + cond, args.ToArray());
        }

        /// <summary>Objects of the query whose agent is unavailable (shown grey in SCOM).</summary>
        public static long CountGrey(ObjectQuery q)
        {
            var args = new List<object>();
            return Db.ScalarLong("SELECT COUNT(*) FROM ScomObject o WHERE " + Where(q, args) + " AND o.IsAvailable = 0", args.ToArray());
        }

        /// <summary>How many of the (distinct) ids the scope holds; unscoped, all of them.</summary>
        public static int CountInScope(IEnumerable<string> ids, ScopeFilter scope)
        {
            var list = (ids ?? new string[0]).Distinct().ToList();
            if (scope == null || !scope.IsScoped) return list.Count;
            var inScope = FilterInScope(list, scope);
            return list.Count(inScope.Contains);
        }

        /// <summary>The ids the scope holds (case-insensitive set); unscoped, all of them.</summary>
        public static HashSet<string> FilterInScope(IEnumerable<string> ids, ScopeFilter scope)
        {
            var list = (ids ?? new string[0]).Where(i => !string.IsNullOrEmpty(i)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (scope == null || !scope.IsScoped) { result.UnionWith(list); return result; }
            for (int i = 0; i < list.Count; i += 500)
            {
                var args = new List<object>();
                var idSql = In(args, list.Skip(i).Take(500));
                var cond = ScopeSql(scope, "o", args);
                result.UnionWith(Db.Query("SELECT o.Id FROM ScomObject o WHERE o.Id IN (" + idSql + ") AND " + cond, rd => Db.Str(rd, 0), args.ToArray()));
            }
            return result;
        }

        /// <summary>Whether the object, or the computer it runs on, is one of the groups or a member of one.</summary>
        public static bool InAnyGroup(string objectId, string computer, HashSet<string> groupIds)
        {
            if (groupIds == null || groupIds.Count == 0) return false;
            var args = new List<object> { objectId ?? "", computer ?? "" };
            var cond = InGroups("o", args, groupIds, true);
            return Db.ScalarLong("SELECT COUNT(*) FROM ScomObject o WHERE (o.Id = ?1 OR (?2 <> '' AND o.Name = ?2 AND o.Kind IN " + Computers + ")) AND " + cond,
                args.ToArray()) > 0;
        }

        public static Dictionary<string, string> DisplayNames(IEnumerable<string> ids)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in ByIds(ids)) d[o.Id] = o.DisplayName;
            return d;
        }

        /// <summary>The ids among <paramref name="ids"/> whose class name matches the LIKE pattern.</summary>
        public static HashSet<string> WithClassLike(IEnumerable<string> ids, string pattern)
        {
            return new HashSet<string>(ByIds(ids).Where(o => Like(o.ClassName, pattern)).Select(o => o.Id), StringComparer.OrdinalIgnoreCase);
        }

        private static bool Like(string value, string pattern)
        {
            var rx = "^" + System.Text.RegularExpressions.Regex.Escape(pattern ?? "").Replace("%", ".*").Replace("_", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(value ?? "", rx, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>The id of the computer object named <paramref name="hostComputer"/>, or null.</summary>
        public static string FindComputerId(string hostComputer)
        {
            if (string.IsNullOrEmpty(hostComputer)) return null;
            return Db.ScalarString("SELECT Id FROM ScomObject WHERE Name = ?1 AND Kind IN " + Computers + " AND IsDeleted = 0 LIMIT 1", hostComputer);
        }

        /// <summary>Objects running on the computers named: child id → the computer's name.</summary>
        public static Dictionary<string, string> HostedChildren(IEnumerable<string> hostNames)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var args = new List<object>();
            var names = In(args, (hostNames ?? new string[0]).Where(n => !string.IsNullOrEmpty(n)));
            if (names.Length == 0) return d;
            foreach (var r in Db.Query("SELECT Id, HostComputer FROM ScomObject WHERE IsDeleted = 0 AND HostComputer IN (" + names + ") AND Kind NOT IN " + Computers,
                rd => new KeyValuePair<string, string>(Db.Str(rd, 0), Db.Str(rd, 1)), args.ToArray()))
                d[r.Key] = r.Value;
            return d;
        }

        /// <summary>The objects hosted on the computer named (not the computer itself), worst health first.</summary>
        public static List<ScomObject> HostedOn(string hostName, int limit)
        {
            return HostedOn(hostName, null, limit);
        }

        public static List<ScomObject> HostedOn(string hostName, string excludeId, int limit)
        {
            if (string.IsNullOrEmpty(hostName)) return new List<ScomObject>();
            return Objects("o.IsDeleted = 0 AND o.HostComputer = ?1 AND o.Kind NOT IN " + Computers + " AND o.Id <> ?2 ORDER BY "
                + OrderBy("health") + " LIMIT ?3", hostName, excludeId ?? "", Math.Max(1, limit));
        }

        // ---------- classes ----------

        /// <summary>Objects per class name in scope, for the class filter.</summary>
        public static List<ClassCount> ClassCounts(ScopeFilter scope)
        {
            return ClassCountsOn("o.ClassName", scope);
        }

        /// <summary>Objects per class id in scope.</summary>
        public static List<ClassCount> ClassCountsById(ScopeFilter scope)
        {
            return ClassCountsOn("o.ClassId", scope);
        }

        private static List<ClassCount> ClassCountsOn(string key, ScopeFilter scope)
        {
            var args = new List<object>();
            return Db.Query("SELECT " + key + ", MAX(COALESCE(NULLIF(o.ClassDisplayName, ''), o.ClassName)), SUM(o.IsDeleted = 0), SUM(o.IsDeleted <> 0)"
                + " FROM ScomObject o WHERE " + key + " <> '' AND " + ScopeSql(scope, "o", args) + " GROUP BY " + key + " ORDER BY 2 COLLATE NOCASE",
                rd => new ClassCount { Key = Db.Str(rd, 0), Name = Db.Str(rd, 1), Count = rd.GetInt64(2), Count2 = rd.GetInt64(3) }, args.ToArray());
        }

        /// <summary>Whether anything tracks the class: a live object of it in the cache, or its name in the tracked list
        /// (null: the Object.TrackedClasses setting).</summary>
        public static bool ClassEffectivelyTracked(string classId, HashSet<string> trackedNames)
        {
            if (string.IsNullOrEmpty(classId)) return false;
            if (Db.ScalarLong("SELECT COUNT(*) FROM ScomObject WHERE ClassId = ?1 AND IsDeleted = 0 AND Untracked = 0", classId) > 0) return true;
            var names = trackedNames ?? new HashSet<string>(SettingsRepository.GetList("Object.TrackedClasses"), StringComparer.OrdinalIgnoreCase);
            var name = Db.ScalarString("SELECT Name FROM ScomClass WHERE Id = ?1", classId);
            return name != null && names.Contains(name);
        }
    }
}
