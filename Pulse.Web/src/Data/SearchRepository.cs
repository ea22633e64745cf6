using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>One type-ahead hit: an object (State its health) or an open alert (State its severity).</summary>
    public partial class SearchHit
    {
        /// <summary>"object", "group" or "alert".</summary>
        public string Type { get; set; }
        public string Id { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public int State { get; set; }
        /// <summary>The page, from the site root ("/Objects/Detail/…").</summary>
        public string Url { get; set; }
    }

    /// <summary>The search box: objects and open alerts whose names contain the text, inside the caller's scope.</summary>
    public static partial class SearchRepository
    {
        public static List<SearchHit> Search(string text, int limit, ScopeFilter scope)
        {
            var q = (text ?? "").Trim();
            var hits = new List<SearchHit>();
            // Blank or whitespace-only text, or a limit of zero or less, returns an empty list
            // without querying.
            if (q.Length == 0 || limit <= 0) return hits;
            // ?1 is the contains pattern that filters; ?2 is a starts-with pattern used only for
            // ranking. EscapeLike makes typed % and _ match literally, paired with ESCAPE '\\'.
            var args = new List<object> { "%" + Db.EscapeLike(q) + "%", Db.EscapeLike(q) + "%" };
            // ScopeSql appends its own parameters after ?1 and ?2, so the limit must be added last
            // and is addressed as ?args.Count.
            var cond = ObjectRepository.ScopeSql(scope, "o", args);
            args.Add(limit);
            hits.AddRange(Db.Query("SELECT o.Id, o.DisplayName, o.Kind, COALESCE(NULLIF(o.ClassDisplayName, ''), o.ClassName), o.Path, o.HealthState FROM ScomObject o"
                + " WHERE o.IsDeleted = 0 AND (o.DisplayName LIKE ?1 ESCAPE '\\' OR o.Name LIKE ?1 ESCAPE '\\' OR o.Path LIKE ?1 ESCAPE '\\') AND " + cond
                + " ORDER BY (o.DisplayName LIKE ?2 ESCAPE '\\') DESC, o.Kind IN ('computer','unix','group','da') DESC, LENGTH(o.DisplayName), o.DisplayName COLLATE NOCASE LIMIT ?" + args.Count,
                rd =>
                {
                    var kind = Db.Str(rd, 2);
                    var path = Db.Str(rd, 4);
                    return new SearchHit
                    {
                        Type = kind == "group" || kind == "da" ? "group" : "object", Id = Db.Str(rd, 0), Title = Db.Str(rd, 1),
                        Subtitle = Db.Str(rd, 3) + (path.Length > 0 ? " · " + ScomObject.CollapsePath(path) : ""),
                        State = Convert.ToInt32(rd.GetValue(5)), Url = "/Objects/Detail/" + Uri.EscapeDataString(Db.Str(rd, 0))
                    };
                }, args.ToArray()));
            // Objects fill the list first and alerts only get what is left: a limit of 10 with 7
            // object hits asks for 3 alerts.
            if (hits.Count >= limit) return hits;
            // The alert query has no ?2, so args starts over and the scope parameters number from
            // ?2 again.
            args = new List<object> { "%" + Db.EscapeLike(q) + "%" };
            cond = ObjectRepository.ScopeSql(scope, "o", args);
            args.Add(limit - hits.Count);
            // Alerts are scoped through the object they are raised on, so an alert whose object
            // has no ScomObject row never appears.
            hits.AddRange(Db.Query("SELECT a.Id, a.Name, a.MonitoringObjectName, a.Severity FROM Alerts a JOIN ScomObject o ON o.Id = a.MonitoringObjectId"
                + " WHERE a.ResolutionState <> 255 AND (a.Name LIKE ?1 ESCAPE '\\' OR a.MonitoringObjectName LIKE ?1 ESCAPE '\\') AND " + cond
                + " ORDER BY a.Severity DESC, a.RaisedUtc DESC LIMIT ?" + args.Count,
                rd => new SearchHit
                {
                    Type = "alert", Id = Db.Str(rd, 0), Title = Db.Str(rd, 1), Subtitle = Db.Str(rd, 2),
                    State = Convert.ToInt32(rd.GetValue(3)), Url = "/Alerts/Detail/" + Uri.EscapeDataString(Db.Str(rd, 0))
                }, args.ToArray()));
            return hits;
        }
    }
}
