using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Pulse.Data
{
    /// <summary>One queued work item for the service, or one audit entry (table Actions).</summary>
    public partial class PulseAction
    {
        public long Id { get; set; }
        public string Type { get; set; }
        public string TargetId { get; set; }
        public string TargetName { get; set; }
        public string Payload { get; set; }
        /// <summary>Queued, Running, Done or Failed.</summary>
        public string Status { get; set; }
        public string Result { get; set; }
        public string RequestedBy { get; set; }
        public DateTime RequestedUtc { get; set; }
        public DateTime? StartedUtc { get; set; }
        public DateTime? CompletedUtc { get; set; }
        public string EnqueuedTier { get; set; }
        public string EnqueuedProfile { get; set; }
        /// <summary>The HMAC the web app signed the item with, or "service" for the service's own entries.</summary>
        public string Mac { get; set; }
    }

    /// <summary>The result of one action on one of its targets (table ActionItems).</summary>
    public partial class ActionItem
    {
        public string TargetId { get; set; }
        public string TargetName { get; set; }
        public bool Ok { get; set; }
        public string Result { get; set; }
    }

    /// <summary>The audit list's filter.</summary>
    public partial class AuditQuery
    {
        public string Text { get; set; }
        public string User { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public DateTime? FromUtc { get; set; }
        public DateTime? ToUtc { get; set; }
        /// <summary>Leave out read requests (Fetch…/Refresh… items).</summary>
        public bool WritesOnly { get; set; }
        public int Limit { get; set; } = 100;
        public int Offset { get; set; }
    }

    /// <summary>The action queue the service works from; also the audit trail of everything done through SCOM Pulse.</summary>
    public static partial class ActionRepository
    {
        private const string Columns = "Id, Type, TargetId, TargetName, Payload, Status, Result, RequestedBy, RequestedUtc, StartedUtc, CompletedUtc, EnqueuedTier, EnqueuedProfile, Mac";
        private const string ReadTypes = "(Type LIKE 'Fetch%' OR Type LIKE 'Refresh%')";

        private static PulseAction Map(IDataRecord r)
        {
            return new PulseAction
            {
                Id = r.GetInt64(0), Type = Db.Str(r, 1), TargetId = Db.Str(r, 2), TargetName = Db.Str(r, 3),
                Payload = Db.Str(r, 4), Status = Db.Str(r, 5), Result = r.IsDBNull(6) ? null : Db.Str(r, 6),
                RequestedBy = Db.Str(r, 7), RequestedUtc = Db.Parse(Db.Str(r, 8)) ?? DateTime.MinValue,
                StartedUtc = Db.Parse(Db.Str(r, 9)), CompletedUtc = Db.Parse(Db.Str(r, 10)),
                EnqueuedTier = Db.Str(r, 11), EnqueuedProfile = Db.Str(r, 12), Mac = Db.Str(r, 13)
            };
        }

        /// <summary>Queues work for the service, signed so the service can tell it came from the web app.</summary>
        public static long Enqueue(string type, string targetId, string targetName, string payload, string requestedBy,
            List<string> principals, string tier, string profile)
        {
            var now = Db.Now();
            payload = string.IsNullOrEmpty(payload) ? "{}" : payload;
            return Db.ScalarLong("INSERT INTO Actions (Type, TargetId, TargetName, Payload, Status, RequestedBy, RequestedUtc, EnqueuedTier, EnqueuedProfile, Mac, Principals) "
                + "VALUES (?1, ?2, ?3, ?4, 'Queued', ?5, ?6, ?7, ?8, ?9, ?10) RETURNING Id",
                type, targetId ?? "", targetName ?? "", payload, requestedBy ?? "", now, tier ?? "", profile ?? "",
                Sign(type, targetId, payload, requestedBy, now), PulseJson.Serialize(principals ?? new List<string>()));
        }

        /// <summary>Writes an audit entry for something done at once (not through the service): already Done, or Failed.</summary>
        public static long Record(string type, string targetId, string targetName, string payload, string requestedBy, bool ok, string result)
        {
            var now = Db.Now();
            payload = string.IsNullOrEmpty(payload) ? "{}" : payload;
            return Db.ScalarLong("INSERT INTO Actions (Type, TargetId, TargetName, Payload, Status, Result, RequestedBy, RequestedUtc, StartedUtc, CompletedUtc, Mac) "
                + "VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?8, ?8, ?9) RETURNING Id",
                type, targetId ?? "", targetName ?? "", payload, ok ? "Done" : "Failed", result ?? "", requestedBy ?? "", now,
                Sign(type, targetId, payload, requestedBy, now));
        }

        private static string Sign(string type, string targetId, string payload, string requestedBy, string utc)
        {
            using (var h = new HMACSHA256(ActionHmac.Key))
            {
                var text = string.Join("\n", type ?? "", targetId ?? "", payload ?? "", requestedBy ?? "", utc ?? "");
                return string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        public static PulseAction Get(long id)
        {
            return Db.Query("SELECT " + Columns + " FROM Actions WHERE Id = ?1", Map, id).FirstOrDefault();
        }

        /// <summary>Newest first; <paramref name="requestedBy"/> null gives everyone's.</summary>
        public static List<PulseAction> Recent(int limit, string requestedBy)
        {
            return Db.Query("SELECT " + Columns + " FROM Actions WHERE (?1 IS NULL OR RequestedBy = ?1 COLLATE NOCASE) ORDER BY Id DESC LIMIT ?2",
                Map, requestedBy, Math.Max(1, limit));
        }

        /// <summary>The actions on one target (as the first target, or as one of its items), newest first.</summary>
        public static List<PulseAction> ForTarget(string targetId, int limit)
        {
            return Db.Query("SELECT " + Columns + " FROM Actions WHERE TargetId = ?1 OR Id IN (SELECT ActionId FROM ActionItems WHERE TargetId = ?1) ORDER BY Id DESC LIMIT ?2",
                Map, targetId ?? "", Math.Max(1, limit));
        }

        /// <summary>Fetches of one type for one target that are still pending, or were requested since <paramref name="sinceUtc"/>.</summary>
        public static List<PulseAction> RecentFetches(string targetId, string type, DateTime sinceUtc)
        {
            return Db.Query("SELECT " + Columns + " FROM Actions WHERE TargetId = ?1 AND Type = ?2 AND (Status IN ('Queued', 'Running') OR RequestedUtc >= ?3) ORDER BY Id DESC",
                Map, targetId ?? "", type, sinceUtc);
        }

        /// <summary>When a fetch of this type for this target last finished successfully.</summary>
        public static DateTime? LastCompleted(string targetId, string type)
        {
            return Db.Parse(Db.ScalarString("SELECT MAX(CompletedUtc) FROM Actions WHERE TargetId = ?1 AND Type = ?2 AND Status = 'Done'", targetId ?? "", type));
        }

        /// <summary>True when a pending perf read of the same user already asks for everything this one does.</summary>
        public static bool CoversPerfRead(PulseAction pending, string user, string objectId, string source, int hours, string from, string to, List<long> seriesIds)
        {
            if (pending == null || (pending.Status != "Queued" && pending.Status != "Running")) return false;
            if (!string.Equals(pending.RequestedBy, user, StringComparison.OrdinalIgnoreCase) || !string.Equals(pending.TargetId, objectId, StringComparison.OrdinalIgnoreCase)) return false;
            var p = PulseJson.Object(pending.Payload);
            if ((PulseJson.Str(p, "source", "") ?? "") != (source ?? "") || PulseJson.Int(p, "hours", 0) < hours) return false;
            if ((PulseJson.Str(p, "from", null) ?? "") != (from ?? "") || (PulseJson.Str(p, "to", null) ?? "") != (to ?? "")) return false;
            var have = new HashSet<long>(PulseJson.Array(p, "seriesIds").Select(v => Convert.ToInt64(v, CultureInfo.InvariantCulture)));
            return (seriesIds ?? new List<long>()).All(have.Contains);
        }

        /// <summary>Work still waiting for or being done by the service.</summary>
        public static long PendingCount()
        {
            return Db.ScalarLong("SELECT COUNT(*) FROM Actions WHERE Status IN ('Queued', 'Running')");
        }

        /// <summary>The user's own actions within the window: Key = still pending, Value = finished since the seen mark.</summary>
        public static KeyValuePair<int, int> MyCounts(string user, TimeSpan window, long seenId)
        {
            var since = DateTime.UtcNow - window;
            var row = Db.Query("SELECT COALESCE(SUM(Status IN ('Queued', 'Running')), 0), COALESCE(SUM(Status IN ('Done', 'Failed') AND Id > ?3), 0) "
                + "FROM Actions WHERE RequestedBy = ?1 COLLATE NOCASE AND RequestedUtc >= ?2",
                rd => new KeyValuePair<int, int>(rd.GetInt32(0), rd.GetInt32(1)), user ?? "", since, seenId);
            return row[0];
        }

        /// <summary>Fails queued items older than <paramref name="age"/> that the service never picked up.</summary>
        public static int ExpireOrphaned(TimeSpan age, string message)
        {
            return Db.Execute("UPDATE Actions SET Status = 'Failed', Result = ?2, CompletedUtc = ?3 WHERE Status = 'Queued' AND RequestedUtc < ?1",
                DateTime.UtcNow - age, message, Db.Now());
        }

        /// <summary>Per action: Key = item rows, Value = failed item rows. Actions without items are absent.</summary>
        public static Dictionary<long, KeyValuePair<int, int>> ItemCounts(IEnumerable<long> ids)
        {
            var list = (ids ?? new long[0]).Distinct().ToList();
            var result = new Dictionary<long, KeyValuePair<int, int>>();
            if (list.Count == 0) return result;
            foreach (var r in Db.Query("SELECT ActionId, COUNT(*), SUM(Ok = 0) FROM ActionItems WHERE ActionId IN (SELECT value FROM json_each(?1)) GROUP BY ActionId",
                rd => new { Id = rd.GetInt64(0), Items = rd.GetInt32(1), Failed = rd.GetInt32(2) }, PulseJson.Serialize(list)))
                result[r.Id] = new KeyValuePair<int, int>(r.Items, r.Failed);
            return result;
        }

        public static List<ActionItem> Items(long actionId, bool failedOnly)
        {
            return Db.Query("SELECT TargetId, TargetName, Ok, Result FROM ActionItems WHERE ActionId = ?1 AND (?2 = 0 OR Ok = 0) ORDER BY rowid",
                rd => new ActionItem { TargetId = Db.Str(rd, 0), TargetName = Db.Str(rd, 1), Ok = rd.GetInt64(2) != 0, Result = Db.Str(rd, 3) },
                actionId, failedOnly);
        }

        /// <summary>The audit list: newest first, one page, and the total of the filter.</summary>
        public static List<PulseAction> Search(AuditQuery q, out long total)
        {
            var where = new List<string>();
            var args = new List<object>();
            Func<object, string> p = v => { args.Add(v); return "?" + args.Count; };
            if (!string.IsNullOrWhiteSpace(q.Text))
            {
                var like = p("%" + Db.EscapeLike(q.Text.Trim()) + "%");
                where.Add("(Type LIKE " + like + " ESCAPE '\\' OR TargetName LIKE " + like + " ESCAPE '\\' OR TargetId LIKE " + like
                    + " ESCAPE '\\' OR RequestedBy LIKE " + like + " ESCAPE '\\' OR Result LIKE " + like + " ESCAPE '\\')");
            }
            if (!string.IsNullOrWhiteSpace(q.User)) where.Add("RequestedBy = " + p(q.User.Trim()) + " COLLATE NOCASE");
            if (!string.IsNullOrWhiteSpace(q.Type)) where.Add("Type = " + p(q.Type.Trim()));
            if (!string.IsNullOrWhiteSpace(q.Status)) where.Add("Status = " + p(q.Status.Trim()) + " COLLATE NOCASE");
            if (q.FromUtc.HasValue) where.Add("RequestedUtc >= " + p(q.FromUtc.Value));
            if (q.ToUtc.HasValue) where.Add("RequestedUtc <= " + p(q.ToUtc.Value));
            if (q.WritesOnly) where.Add("NOT " + ReadTypes);
            var filter = where.Count == 0 ? "" : " WHERE " + string.Join(" AND ", where);
            total = Db.ScalarLong("SELECT COUNT(*) FROM Actions" + filter, args.ToArray());
            var limit = p(Math.Max(1, Math.Min(q.Limit, 1000)));
            var offset = p(Math.Max(0, q.Offset));
            return Db.Query("SELECT " + Columns + " FROM Actions" + filter + " ORDER BY Id DESC LIMIT " + limit + " OFFSET " + offset, Map, args.ToArray());
        }

        /// <summary>Action types in the trail with how often each occurs.</summary>
        public static List<NameCount> DistinctTypes()
        {
            return Db.Query("SELECT Type, COUNT(*) FROM Actions GROUP BY Type ORDER BY COUNT(*) DESC, Type",
                rd => new NameCount { Key = Db.Str(rd, 0), Name = Db.Str(rd, 0), Count = rd.GetInt32(1) });
        }

        /// <summary>Requesters in the trail with how many actions each asked for.</summary>
        public static List<NameCount> DistinctUsers()
        {
            return Db.Query("SELECT RequestedBy, COUNT(*) FROM Actions GROUP BY RequestedBy COLLATE NOCASE ORDER BY COUNT(*) DESC, RequestedBy",
                rd => new NameCount { Key = Db.Str(rd, 0), Name = Db.Str(rd, 0), Count = rd.GetInt32(1) });
        }

        private static readonly string[] SecretWords = { "password", "secret", "credential", "token", "passphrase", "apikey", "privatekey" };

        /// <summary>The payload with the values of secret-looking keys (passwords, tokens, credentials) replaced, at any depth.</summary>
        public static string RedactPayload(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload)) return payload ?? "";
            object root;
            try { root = PulseJson.Deserialize<object>(payload); }
            catch (Exception) { return "(unreadable payload)"; }
            if (!(root is Dictionary<string, object>) && !(root is List<object>)) return payload;
            return PulseJson.Serialize(Redact(root));
        }

        private static object Redact(object v)
        {
            var d = v as Dictionary<string, object>;
            if (d != null)
                return d.ToDictionary(kv => kv.Key, kv => SecretWords.Any(w => kv.Key.Replace("_", "").IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)
                    && kv.Value != null ? "[redacted]" : Redact(kv.Value));
            var l = v as List<object>;
            return l != null ? l.Select(Redact).ToList() : v;
        }

        /// <summary>One audit entry as a self-contained export record (payload redacted, item counts included).</summary>
        public static Dictionary<string, object> ExportRecord(PulseAction a)
        {
            KeyValuePair<int, int> c;
            ItemCounts(new[] { a.Id }).TryGetValue(a.Id, out c);
            return new Dictionary<string, object>
            {
                { "id", a.Id }, { "requested", Db.Fmt(a.RequestedUtc) }, { "started", Db.Fmt(a.StartedUtc) }, { "completed", Db.Fmt(a.CompletedUtc) },
                { "user", a.RequestedBy }, { "type", a.Type }, { "target", a.TargetName }, { "targetId", a.TargetId },
                { "status", a.Status }, { "result", a.Result }, { "items", c.Key }, { "failed", c.Value },
                { "tier", a.EnqueuedTier }, { "profile", a.EnqueuedProfile }, { "source", a.Mac == "service" ? "service" : "web" },
                { "payload", RedactPayload(a.Payload) }
            };
        }
    }
}
