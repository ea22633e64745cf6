using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>Published links (table Shares) and who opened them (table ShareVisits).</summary>
    public static partial class ShareRepository
    {
        /// <summary>One viewer session on a link: the same viewer, address and browser, with no gap over SessionMinutes.</summary>
        public sealed class Visit
        {
            public long Id { get; set; }
            public string Viewer { get; set; }
            public string Ip { get; set; }
            public string Agent { get; set; }
            public string FirstUtc { get; set; }
            public string LastUtc { get; set; }
            public int Hits { get; set; }
        }

        /// <summary>A link's visits in total.</summary>
        public sealed class VisitSummary
        {
            public int Sessions { get; set; }
            public int Hits { get; set; }
            public string LastUtc { get; set; }
        }

        /// <summary>
        /// Measured from a session's last hit, not its first.
        /// </summary>
        public const int SessionMinutes = 30;

        private const string Columns = "Id, Slug, Token, Kind, DashboardId, FolderId, Audience, AudienceList, ScopeGroupIds, Publisher, PublisherPrincipals,"
            + " PublisherSeenUtc, ExpiresUtc, Status, Theme, FrameAncestors, RefreshSeconds, RotateSeconds, Interaction, WholeGroupAcknowledged, Note, CreatedUtc, UpdatedUtc";

        /// <summary>
        /// NULL reads as 0. Numbers convert with the invariant culture, whatever the server's
        /// locale.
        /// </summary>
        private static long L(IDataRecord r, int i)
        {
            return r.IsDBNull(i) ? 0 : Convert.ToInt64(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        private static ShareInfo Read(IDataRecord r)
        {
            return new ShareInfo
            {
                Id = L(r, 0), Slug = Db.Str(r, 1), Token = Db.Str(r, 2), Kind = Db.Str(r, 3), DashboardId = L(r, 4), FolderId = Db.Str(r, 5),
                Audience = Db.Str(r, 6), AudienceList = Db.Str(r, 7), ScopeGroupIds = Db.Str(r, 8), Publisher = Db.Str(r, 9),
                PublisherPrincipals = Db.Str(r, 10), PublisherSeenUtc = Db.Str(r, 11), ExpiresUtc = Db.Str(r, 12), Status = Db.Str(r, 13),
                Theme = Db.Str(r, 14), FrameAncestors = Db.Str(r, 15), RefreshSeconds = (int)L(r, 16), RotateSeconds = (int)L(r, 17),
                Interaction = L(r, 18) != 0, WholeGroupAcknowledged = L(r, 19) != 0, Note = Db.Str(r, 20), CreatedUtc = Db.Str(r, 21), UpdatedUtc = Db.Str(r, 22)
            };
        }

        private static List<ShareInfo> Where(string where, params object[] args)
        {
            return Db.Query("SELECT " + Columns + " FROM Shares " + where, Read, args);
        }

        public static List<ShareInfo> All() { return Where("ORDER BY Id"); }

        public static List<ShareInfo> ByPublisher(string publisher) { return Where("WHERE Publisher = ?1 COLLATE NOCASE ORDER BY Id", publisher ?? ""); }

        public static List<ShareInfo> ForDashboard(long dashboardId) { return Where("WHERE Kind <> 'folder' AND DashboardId = ?1 ORDER BY Id", dashboardId); }

        public static ShareInfo Get(long id) { return Where("WHERE Id = ?1", id).FirstOrDefault(); }

        public static ShareInfo GetBySlug(string slug) { return string.IsNullOrEmpty(slug) ? null : Where("WHERE Slug = ?1", slug).FirstOrDefault(); }

        /// <summary>True when another share (not <paramref name="exceptId"/>) uses the link name.</summary>
        public static bool SlugTaken(string slug, long exceptId)
        {
            return Db.ScalarLong("SELECT COUNT(*) FROM Shares WHERE Slug = ?1 AND Id <> ?2", slug ?? "", exceptId) > 0;
        }

        /// <summary>A link name made from <paramref name="seed"/> that no share uses yet ("ops", "ops-2", …).</summary>
        public static string FreeSlug(string seed)
        {
            var slug = ShareRules.Slugify(seed);
            // A short seed gets "-share" appended; the Trim turns an empty slug into "share".
            if (slug.Length < ShareRules.MinSlugLength) slug = (slug + "-share").Trim('-');
            // The cut leaves 6 characters for the "-n" suffix added below, so "-" plus up to 5
            // digits stays within MaxSlugLength. A hyphen left at the cut is trimmed.
            slug = slug.Substring(0, Math.Min(slug.Length, ShareRules.MaxSlugLength - 6)).TrimEnd('-');
            var candidate = slug;
            // The first taken name tries "-2", then "-3". Each try costs one COUNT query, and the
            // loop stops at the first unused name.
            for (int n = 2; SlugTaken(candidate, 0); n++) candidate = slug + "-" + n;
            return candidate;
        }

        public static long Insert(ShareInfo s)
        {
            var now = Db.Now();
            // Placeholders follow parameter order, not column order. ?11 (now) fills
            // PublisherSeenUtc, CreatedUtc and UpdatedUtc. Status is always 'active', so Theme is
            // ?13. Adding a column means renumbering everything after it.
            return Convert.ToInt64(Db.Scalar(
                "INSERT INTO Shares (Slug, Token, Kind, DashboardId, FolderId, Audience, AudienceList, ScopeGroupIds, Publisher, PublisherPrincipals,"
                + " PublisherSeenUtc, ExpiresUtc, Status, Theme, FrameAncestors, RefreshSeconds, RotateSeconds, Interaction, WholeGroupAcknowledged, Note, CreatedUtc, UpdatedUtc)"
                + " VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, 'active', ?13, ?14, ?15, ?16, ?17, ?18, ?19, ?11, ?11); SELECT last_insert_rowid()",
                s.Slug, s.Token ?? "", s.Kind ?? "dashboard", s.DashboardId, s.FolderId ?? "", s.Audience ?? "", s.AudienceList ?? "", s.ScopeGroupIds ?? "",
                s.Publisher ?? "", s.PublisherPrincipals ?? "", now, s.ExpiresUtc ?? "", s.Theme ?? "", s.FrameAncestors ?? "", s.RefreshSeconds, s.RotateSeconds,
                s.Interaction, s.WholeGroupAcknowledged, s.Note ?? ""), CultureInfo.InvariantCulture);
        }

        /// <summary>Saves a share's settings (not its name, status, publisher or what it publishes).</summary>
        public static void Update(ShareInfo s)
        {
            Db.Execute("UPDATE Shares SET Token = ?2, Audience = ?3, AudienceList = ?4, ScopeGroupIds = ?5, ExpiresUtc = ?6, Theme = ?7, FrameAncestors = ?8,"
                + " RefreshSeconds = ?9, RotateSeconds = ?10, Interaction = ?11, WholeGroupAcknowledged = ?12, Note = ?13, UpdatedUtc = ?14 WHERE Id = ?1",
                s.Id, s.Token ?? "", s.Audience ?? "", s.AudienceList ?? "", s.ScopeGroupIds ?? "", s.ExpiresUtc ?? "", s.Theme ?? "", s.FrameAncestors ?? "",
                s.RefreshSeconds, s.RotateSeconds, s.Interaction, s.WholeGroupAcknowledged, s.Note ?? "", Db.Now());
        }

        public static void Rename(long id, string slug)
        {
            Db.Execute("UPDATE Shares SET Slug = ?2, UpdatedUtc = ?3 WHERE Id = ?1", id, slug, Db.Now());
        }

        public static void SetStatus(long id, string status)
        {
            Db.Execute("UPDATE Shares SET Status = ?2, UpdatedUtc = ?3 WHERE Id = ?1", id, status, Db.Now());
        }

        /// <summary>A new secret for one link share: the old link stops working.</summary>
        public static void Rotate(long id)
        {
            // Shares with an empty Token are left unchanged, so rotation never gives a token to a
            // share that had none.
            Db.Execute("UPDATE Shares SET Token = ?2, UpdatedUtc = ?3 WHERE Id = ?1 AND Token <> ''", id, ShareRules.NewToken(), Db.Now());
        }

        /// <summary>A new secret for every link share; returns how many were rotated.</summary>
        public static int RotateAll()
        {
            // Each id is rotated by its own UPDATE. The returned count is the number of ids read,
            // not rows changed.
            var ids = Db.Query("SELECT Id FROM Shares WHERE Token <> ''", r => L(r, 0));
            foreach (var id in ids) Rotate(id);
            return ids.Count;
        }

        public static void Delete(long id)
        {
            using (var cn = Db.Open())
            using (var tx = cn.BeginTransaction())
            {
                // Visits go before their share, in one transaction on the same connection. If
                // Commit is not reached, disposing the transaction rolls both deletes back.
                Db.Execute(cn, "DELETE FROM ShareVisits WHERE ShareId = ?1", id);
                Db.Execute(cn, "DELETE FROM Shares WHERE Id = ?1", id);
                tx.Commit();
            }
        }

        /// <summary>Records the principals a publisher holds grants through on all their shares; a change re-keys the shares' cached identity.</summary>
        public static void StampPublisher(string publisher, List<string> principals)
        {
            var joined = ShareRules.Join(principals);
            var now = Db.Now();
            // Only a real change of principals bumps UpdatedUtc, which re-keys the cached
            // identity. The seen time below is stamped on every call.
            Db.Execute("UPDATE Shares SET PublisherPrincipals = ?2, UpdatedUtc = ?3 WHERE Publisher = ?1 COLLATE NOCASE AND PublisherPrincipals <> ?2", publisher ?? "", joined, now);
            Db.Execute("UPDATE Shares SET PublisherSeenUtc = ?2 WHERE Publisher = ?1 COLLATE NOCASE", publisher ?? "", now);
        }

        /// <summary>Counts one page view: it joins the viewer's session when that was seen within SessionMinutes, else starts one.</summary>
        public static void Touch(long shareId, string viewer, string ip, string agent)
        {
            var now = DateTime.UtcNow;
            // The matching session is the newest row for the same viewer, address and browser
            // whose LastUtc is within SessionMinutes. Example: views at 10:00 and 10:25 share one
            // session; a view at 11:00 starts another, since 10:25 + 30 minutes is 10:55.
            var n = Db.Execute("UPDATE ShareVisits SET Hits = Hits + 1, LastUtc = ?5 WHERE Id = (SELECT Id FROM ShareVisits"
                + " WHERE ShareId = ?1 AND Viewer = ?2 AND Ip = ?3 AND Agent = ?4 AND LastUtc >= ?6 ORDER BY Id DESC LIMIT 1)",
                shareId, viewer ?? "", ip ?? "", agent ?? "", now, now.AddMinutes(-SessionMinutes));
            // No row updated means no live session, so a new one starts with one hit and equal
            // first and last times.
            if (n == 0)
                Db.Execute("INSERT INTO ShareVisits (ShareId, Viewer, Ip, Agent, FirstUtc, LastUtc, Hits) VALUES (?1, ?2, ?3, ?4, ?5, ?5, 1)",
                    shareId, viewer ?? "", ip ?? "", agent ?? "", now);
        }

        /// <summary>The newest sessions on one link.</summary>
        public static List<Visit> Visits(long shareId, int limit)
        {
            // Sessions with the same LastUtc come newest id first.
            return Db.Query("SELECT Id, Viewer, Ip, Agent, FirstUtc, LastUtc, Hits FROM ShareVisits WHERE ShareId = ?1 ORDER BY LastUtc DESC, Id DESC LIMIT ?2",
                r => new Visit { Id = L(r, 0), Viewer = Db.Str(r, 1), Ip = Db.Str(r, 2), Agent = Db.Str(r, 3), FirstUtc = Db.Str(r, 4), LastUtc = Db.Str(r, 5), Hits = (int)L(r, 6) },
                shareId, limit);
        }

        /// <summary>Sessions, page views and the last view of every link, by share id.</summary>
        public static Dictionary<long, VisitSummary> Summaries()
        {
            // Only shares with at least one visit get a key; a missing key means no sessions and
            // no hits.
            return Db.Query("SELECT ShareId, COUNT(*), SUM(Hits), MAX(LastUtc) FROM ShareVisits GROUP BY ShareId",
                r => new KeyValuePair<long, VisitSummary>(L(r, 0), new VisitSummary { Sessions = (int)L(r, 1), Hits = (int)L(r, 2), LastUtc = Db.Str(r, 3) }))
                .ToDictionary(kv => kv.Key, kv => kv.Value);
        }
    }
}
