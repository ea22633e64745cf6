using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>Maintenance windows and native schedules in the cache, and maintenance work still queued.
    /// A window is active from StartUtc until EndUtc (open while EndUtc is null).</summary>
    public static partial class MaintenanceRepository
    {
        /// <summary>
        /// ?1 is bound to now. A window counts from its start, inclusive, and stops at its end,
        /// exclusive.
        /// </summary>
        private const string Active = "w.StartUtc <= ?1 AND (w.EndUtc IS NULL OR w.EndUtc > ?1)";

        public static long ActiveWindowCount(ScopeFilter scope)
        {
            // Unscoped, the count runs in SQL. Scoped, every active window is loaded and filtered
            // in memory.
            if (!Scoped(scope)) return Db.ScalarLong("SELECT COUNT(*) FROM MaintenanceWindow w WHERE " + Active, Db.Now());
            return InScope(Windows("WHERE " + Active + " ORDER BY w.StartUtc DESC", -1), scope).Count;
        }

        public static List<MaintenanceWindow> ActiveWindows(int limit, ScopeFilter scope)
        {
            // "EndUtc IS NULL" sorts false first, so windows with an end come soonest-ending first
            // and open windows come last.
            var sql = "WHERE " + Active + " ORDER BY w.EndUtc IS NULL, w.EndUtc, w.StartUtc DESC";
            // The scoped path fetches everything (-1) and applies the limit after filtering.
            // Limiting in SQL first could drop in-scope rows.
            return Scoped(scope) ? InScope(Windows(sql, -1), scope).Take(limit).ToList() : Windows(sql, limit);
        }

        /// <summary>Ended windows, newest end first; text matches the object, host, comment, user or reason.</summary>
        public static List<MaintenanceWindow> RecentWindows(int limit, ScopeFilter scope, string text)
        {
            var sql = "WHERE w.EndUtc IS NOT NULL AND w.EndUtc <= ?1";
            if (!string.IsNullOrWhiteSpace(text))
                sql += " AND (w.ObjectName LIKE ?2 ESCAPE '\\' OR w.HostComputer LIKE ?2 ESCAPE '\\' OR w.Comment LIKE ?2 ESCAPE '\\'"
                     + " OR w.User LIKE ?2 ESCAPE '\\' OR w.Reason LIKE ?2 ESCAPE '\\')";
            sql += " ORDER BY w.EndUtc DESC, w.Id DESC";
            // ?2 is bound only when text is given, matching the clause above. The trimmed text is
            // wrapped in % so it matches anywhere.
            var args = string.IsNullOrWhiteSpace(text) ? new object[] { Db.Now() } : new object[] { Db.Now(), "%" + Db.EscapeLike(text.Trim()) + "%" };
            return Scoped(scope) ? InScope(Windows(sql, -1, args), scope).Take(limit).ToList() : Windows(sql, limit, args);
        }

        private static List<MaintenanceWindow> Windows(string where, int limit, params object[] args)
        {
            // With no args, now becomes ?1 for the clauses that use it. The limit is appended last
            // and numbered by position: with [now, pattern] it is ?3. SQLite treats a LIMIT of -1
            // as no limit.
            var all = new List<object>(args.Length == 0 ? new object[] { Db.Now() } : args) { limit };
            return Db.Query("SELECT " + MaintenanceWindow.Columns + " FROM MaintenanceWindow w " + where + " LIMIT ?" + all.Count,
                MaintenanceWindow.Read, all.ToArray());
        }

        public static NativeSchedule GetNative(string id)
        {
            // Null or empty ids return null without a query.
            if (string.IsNullOrEmpty(id)) return null;
            return Db.Query(NativeSelect + " WHERE Id = ?1", ReadNative, id).FirstOrDefault();
        }

        /// <summary>The schedules whose targets are all in scope (every schedule when unscoped), by name.</summary>
        public static List<NativeSchedule> Native(ScopeFilter scope)
        {
            var all = Db.Query(NativeSelect + " ORDER BY Name COLLATE NOCASE", ReadNative);
            if (!Scoped(scope)) return all;
            // When scoped, a schedule with no targets is left out. Otherwise every distinct
            // target, compared case-insensitively, must be in scope.
            return all.Where(s => s.TargetIds.Count > 0
                && ObjectRepository.CountInScope(s.TargetIds, scope) == s.TargetIds.Distinct(StringComparer.OrdinalIgnoreCase).Count()).ToList();
        }

        /// <summary>The schedules that name the object or one of the groups it is in.</summary>
        public static List<NativeSchedule> NativeForObject(string objectId, List<string> groupIds)
        {
            // The object's own id joins the group ids, and null groupIds means no groups. Every
            // schedule is loaded and matched in memory against the stored TargetIds list.
            var ids = new HashSet<string>((groupIds ?? new List<string>()).Concat(new[] { objectId }), StringComparer.OrdinalIgnoreCase);
            return Db.Query(NativeSelect + " ORDER BY Name COLLATE NOCASE", ReadNative).Where(s => s.TargetIds.Any(ids.Contains)).ToList();
        }

        /// <summary>Runs of enabled schedules in the next seven days.</summary>
        public static int NativeUpcomingCount()
        {
            var now = DateTime.UtcNow;
            var tz = ScheduleTimeZone.Resolve();
            // Counts runs, not schedules: one daily schedule adds 7. Disabled schedules are
            // skipped.
            return Db.Query(NativeSelect + " WHERE Enabled = 1", ReadNative).Sum(s => NativeOccurrences.Expand(s, now, now.AddDays(7), tz).Count());
        }

        /// <summary>Object id → "starting" or "stopping" for maintenance actions still queued or running (the latest wins).</summary>
        public static Dictionary<string, string> PendingMaintenance()
        {
            var pending = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Ascending Id, so a later action overwrites an earlier one. Start (Id 10) then Stop
            // (Id 12) gives "stopping".
            foreach (var row in Db.Query("SELECT TargetId, Type FROM Actions WHERE Status IN ('Queued', 'Running') "
                + "AND Type IN ('StartMaintenance', 'StopMaintenance') ORDER BY Id", rd => new[] { Db.Str(rd, 0), Db.Str(rd, 1) }))
                pending[row[0]] = row[1] == "StartMaintenance" ? "starting" : "stopping";
            return pending;
        }

        private const string NativeSelect = "SELECT Id, Name, Enabled, Status, IsRecurring, DurationMinutes, Recursive, RecurrenceKind, "
            + "RecurrenceEditable, RecurrenceJson, RecurrenceText, Reason, Comment, User, TargetIds, TargetNames, LastRunUtc, NextRunUtc, "
            + "EndUtc, ActiveStartUtc, ActiveEndUtc, LastModified FROM NativeSchedule";

        private static NativeSchedule ReadNative(IDataRecord rd)
        {
            // Column indexes follow NativeSelect's order, so the two must change together.
            return new NativeSchedule
            {
                Id = Db.Str(rd, 0), Name = Db.Str(rd, 1), Enabled = rd.GetInt64(2) != 0, Status = Db.Str(rd, 3),
                IsRecurring = rd.GetInt64(4) != 0, DurationMinutes = (int)rd.GetInt64(5), Recursive = rd.GetInt64(6) != 0,
                RecurrenceKind = Db.Str(rd, 7), RecurrenceEditable = rd.GetInt64(8) != 0, RecurrenceJson = Db.Str(rd, 9),
                RecurrenceText = Db.Str(rd, 10), Reason = Db.Str(rd, 11), Comment = Db.Str(rd, 12), User = Db.Str(rd, 13),
                TargetIds = (PulseJson.Deserialize<List<object>>(Db.Str(rd, 14)) ?? new List<object>()).Select(Convert.ToString).ToList(),
                TargetNames = Db.Str(rd, 15), LastRunUtc = Db.Parse(Db.Str(rd, 16)), NextRunUtc = Db.Parse(Db.Str(rd, 17)),
                EndUtc = Db.Parse(Db.Str(rd, 18)), ActiveStartUtc = Db.Parse(Db.Str(rd, 19)), ActiveEndUtc = Db.Parse(Db.Str(rd, 20)),
                LastModified = Db.Parse(Db.Str(rd, 21))
            };
        }

        private static bool Scoped(ScopeFilter scope)
        {
            return scope != null && scope.IsScoped;
        }

        private static List<MaintenanceWindow> InScope(List<MaintenanceWindow> windows, ScopeFilter scope)
        {
            var held = ObjectRepository.FilterInScope(windows.Select(w => w.ObjectId), scope);
            return windows.Where(w => held.Contains(w.ObjectId)).ToList();
        }
    }
}
