using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Pulse.Data
{
    /// <summary>One monitor of an object's health tree (table MonitorState).</summary>
    public partial class MonitorState
    {
        public string ObjectId { get; set; }
        public string MonitorId { get; set; }
        public string MonitorName { get; set; }
        public string Category { get; set; }
        public string CategoryLabel { get; set; }
        public string ParentMonitorId { get; set; }
        public int Depth { get; set; }
        public bool IsAggregate { get; set; }
        public int HealthState { get; set; }
        public DateTime? LastModified { get; set; }
        public bool HasOverride { get; set; }
        /// <summary>JSON: resetKind (unit, aggregate, dependency) and, for a dependency monitor, dependencies [{objectId, monitorId}].</summary>
        public string ConfigJson { get; set; }
        public DateTime? FetchedUtc { get; set; }
    }

    /// <summary>A diagnostic or recovery a management pack attaches to a monitor (table MonitorAction).</summary>
    public partial class MonitorActionInfo
    {
        public string Id { get; set; }
        public string MonitorId { get; set; }
        /// <summary>"diagnostic" or "recovery".</summary>
        public string Kind { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public string ManagementPack { get; set; }
        /// <summary>The health state it runs on ("Warning", "Error").</summary>
        public string ExecuteOnState { get; set; }
        public bool ResetMonitor { get; set; }
        public bool Enabled { get; set; }
        public int TimeoutSeconds { get; set; }
    }

    /// <summary>A queued run of a monitor's diagnostic or recovery (from the Actions queue).</summary>
    public partial class MonitorActionRun
    {
        public long Id { get; set; }
        public string Kind { get; set; }
        public string ActionName { get; set; }
        public string Status { get; set; }
        public string RequestedBy { get; set; }
        public DateTime? RequestedUtc { get; set; }
        public DateTime? CompletedUtc { get; set; }
        public string Output { get; set; }
        public string Error { get; set; }
    }

    /// <summary>Product knowledge of a rule or monitor (table Knowledge).</summary>
    public partial class ScomKnowledge
    {
        public string WorkflowId { get; set; }
        public string Html { get; set; }
        public DateTime? FetchedUtc { get; set; }
    }

    /// <summary>
    /// Monitors, monitor history, diagnostics, discovered properties and knowledge: all fetched on demand by the
    /// service (FetchMonitors, FetchMonitorHistory, FetchObjectDetail, FetchKnowledge) and read here.
    /// </summary>
    public static partial class MonitorRepository
    {
        /// <summary>Knowledge older than this is fetched again.</summary>
        public static readonly TimeSpan KnowledgeMaxAge = TimeSpan.FromDays(7);

        private const string MonitorColumns = "ObjectId, MonitorId, MonitorName, Category, CategoryLabel, ParentMonitorId, Depth, IsAggregate, HealthState, LastModified, HasOverride, ConfigJson, FetchedUtc";

        private static MonitorState ReadMonitor(IDataRecord rd)
        {
            return new MonitorState
            {
                ObjectId = Db.Str(rd, 0), MonitorId = Db.Str(rd, 1), MonitorName = Db.Str(rd, 2), Category = Db.Str(rd, 3),
                CategoryLabel = Db.Str(rd, 4), ParentMonitorId = Db.Str(rd, 5), Depth = Convert.ToInt32(rd.GetValue(6)),
                IsAggregate = ScomObject.Flag(rd, 7), HealthState = Convert.ToInt32(rd.GetValue(8)), LastModified = Db.Parse(Db.Str(rd, 9)),
                HasOverride = ScomObject.Flag(rd, 10), ConfigJson = Db.Str(rd, 11), FetchedUtc = Db.Parse(Db.Str(rd, 12))
            };
        }

        /// <summary>The object's monitor tree, top down.</summary>
        public static List<MonitorState> ForObject(string objectId)
        {
            return Db.Query("SELECT " + MonitorColumns + " FROM MonitorState WHERE ObjectId = ?1 ORDER BY Depth, MonitorName COLLATE NOCASE", ReadMonitor, objectId ?? "");
        }

        /// <summary>When the object's monitors were last read from SCOM; null when never.</summary>
        public static DateTime? LastFetched(string objectId)
        {
            return Db.Parse(Db.ScalarString("SELECT MAX(FetchedUtc) FROM MonitorState WHERE ObjectId = ?1", objectId ?? ""));
        }

        /// <summary>Unit monitors of the object in a warning or critical state.</summary>
        public static int UnhealthyUnitCount(string objectId)
        {
            return (int)Db.ScalarLong("SELECT COUNT(*) FROM MonitorState WHERE ObjectId = ?1 AND IsAggregate = 0 AND HealthState IN (2,3)", objectId ?? "");
        }

        /// <summary>The object's discovered properties, and when they were fetched (null: never).</summary>
        public static Dictionary<string, string> Detail(string objectId, out DateTime? fetchedUtc)
        {
            var row = Db.Query("SELECT PropertiesJson, FetchedUtc FROM ObjectDetail WHERE ObjectId = ?1", rd => new { j = Db.Str(rd, 0), t = Db.Parse(Db.Str(rd, 1)) }, objectId ?? "").FirstOrDefault();
            fetchedUtc = row == null ? null : row.t;
            return row == null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : ObjectRepository.PropsText(row.j);
        }

        /// <summary>One monitor's state changes on the object, newest first, and when that history was last read.</summary>
        public static List<StateChange> StateChanges(string objectId, string monitorId, out DateTime? fetchedUtc)
        {
            fetchedUtc = Db.Parse(Db.ScalarString("SELECT FetchedUtc FROM MonitorHistoryFetch WHERE ObjectId = ?1 AND MonitorId = ?2", objectId ?? "", monitorId ?? ""));
            return Db.Query("SELECT " + StateChange.Columns + " FROM StateChange c WHERE c.ObjectId = ?1 AND c.MonitorId = ?2 ORDER BY c.TimeUtc DESC, c.Id DESC LIMIT 200",
                StateChange.Read, objectId ?? "", monitorId ?? "");
        }

        // ---------- diagnostics and recoveries ----------

        private const string ActionColumns = "Id, MonitorId, Kind, Label, Description, ManagementPack, ExecuteOnState, ResetMonitor, Enabled, TimeoutSeconds";

        private static MonitorActionInfo ReadAction(IDataRecord rd)
        {
            return new MonitorActionInfo
            {
                Id = Db.Str(rd, 0), MonitorId = Db.Str(rd, 1), Kind = Db.Str(rd, 2), Label = Db.Str(rd, 3), Description = Db.Str(rd, 4),
                ManagementPack = Db.Str(rd, 5), ExecuteOnState = Db.Str(rd, 6), ResetMonitor = ScomObject.Flag(rd, 7),
                Enabled = ScomObject.Flag(rd, 8), TimeoutSeconds = Convert.ToInt32(rd.GetValue(9))
            };
        }

        public static List<MonitorActionInfo> ActionsForMonitor(string monitorId)
        {
            return Db.Query("SELECT " + ActionColumns + " FROM MonitorAction WHERE MonitorId = ?1 ORDER BY Kind, Label COLLATE NOCASE", ReadAction, monitorId ?? "");
        }

        public static MonitorActionInfo GetAction(string actionId)
        {
            if (string.IsNullOrEmpty(actionId)) return null;
            return Db.Query("SELECT " + ActionColumns + " FROM MonitorAction WHERE Id = ?1", ReadAction, actionId).FirstOrDefault();
        }

        /// <summary>The queued diagnostic and recovery runs for one monitor of the object, newest first.</summary>
        public static List<MonitorActionRun> ActionRuns(string objectId, string monitorId, int limit)
        {
            return Db.Query("SELECT a.Id, a.Type, COALESCE(m.Label, a.TargetName), a.Status, a.RequestedBy, a.RequestedUtc, a.CompletedUtc, a.Result FROM Actions a"
                + " LEFT JOIN MonitorAction m ON m.Id = json_extract(a.Payload, '$.actionId')"
                + " WHERE a.TargetId = ?1 AND a.Type IN ('RunDiagnostic', 'RunRecovery') AND json_extract(a.Payload, '$.monitorId') = ?2 COLLATE NOCASE"
                + " ORDER BY a.Id DESC LIMIT ?3",
                rd =>
                {
                    var status = Db.Str(rd, 3);
                    return new MonitorActionRun
                    {
                        Id = rd.GetInt64(0), Kind = Db.Str(rd, 1) == "RunRecovery" ? "recovery" : "diagnostic", ActionName = Db.Str(rd, 2),
                        Status = status, RequestedBy = Db.Str(rd, 4), RequestedUtc = Db.Parse(Db.Str(rd, 5)), CompletedUtc = Db.Parse(Db.Str(rd, 6)),
                        Output = status == "Failed" ? null : Db.Str(rd, 7), Error = status == "Failed" ? Db.Str(rd, 7) : null
                    };
                }, objectId ?? "", monitorId ?? "", Math.Max(1, limit));
        }

        // ---------- knowledge ----------

        public static ScomKnowledge Knowledge(string workflowId)
        {
            return Db.Query("SELECT WorkflowId, Html, FetchedUtc FROM Knowledge WHERE WorkflowId = ?1",
                rd => new ScomKnowledge { WorkflowId = Db.Str(rd, 0), Html = Db.Str(rd, 1), FetchedUtc = Db.Parse(Db.Str(rd, 2)) }, workflowId ?? "").FirstOrDefault();
        }

        /// <summary>True when there is no knowledge yet, or it is older than <see cref="KnowledgeMaxAge"/>.</summary>
        public static bool KnowledgeNeedsRefresh(ScomKnowledge k, DateTime nowUtc)
        {
            return k == null || !k.FetchedUtc.HasValue || nowUtc - k.FetchedUtc.Value > KnowledgeMaxAge;
        }
    }

    /// <summary>Knowledge articles come from management packs as HTML: only plain formatting is kept.</summary>
    public static partial class KnowledgeHtml
    {
        static readonly HashSet<string> Allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "p", "br", "b", "i", "u", "strong", "em", "ul", "ol", "li", "h1", "h2", "h3", "h4", "h5", "h6", "table", "thead",
            "tbody", "tr", "td", "th", "a", "code", "pre", "span", "div", "blockquote", "hr", "sub", "sup"
        };
        static readonly Regex Dropped = new Regex(@"<!--.*?-->|<(script|style|iframe|object|embed|noscript|template)\b.*?</\1\s*>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Tag = new Regex(@"<(/?)([a-zA-Z][a-zA-Z0-9]*)([^>]*)>", RegexOptions.Singleline);
        static readonly Regex Href = new Regex("\\bhref\\s*=\\s*(\"([^\"]*)\"|'([^']*)')", RegexOptions.IgnoreCase);

        /// <summary>The HTML with scripts, styles, frames and comments removed, unknown tags unwrapped, and every attribute
        /// dropped except an http(s)/mailto link's href.</summary>
        public static string Sanitize(string html)
        {
            var s = Dropped.Replace(html ?? "", "");
            s = Tag.Replace(s, m =>
            {
                var name = m.Groups[2].Value.ToLowerInvariant();
                if (!Allowed.Contains(name)) return "";
                if (m.Groups[1].Value == "/") return "</" + name + ">";
                if (name != "a") return "<" + name + ">";
                var h = Href.Match(m.Groups[3].Value);
                var url = h.Success ? (h.Groups[2].Success ? h.Groups[2].Value : h.Groups[3].Value).Trim() : "";
                bool safe = url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                            || url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
                return safe ? "<a href=\"" + url.Replace("\"", "&quot;").Replace("<", "&lt;") + "\" rel=\"noopener noreferrer\" target=\"_blank\">" : "<a>";
            });
            // A stray '<' that opened no tag must not start one.
            return Regex.Replace(s, "<(?![a-z/])", "&lt;");
        }
    }
}
