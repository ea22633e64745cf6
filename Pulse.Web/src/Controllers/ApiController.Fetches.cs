/*
 * Serves POST endpoints that ask for a one-off fetch about an object, alert, knowledge rule or
 * class. Each checks the caller's role, reads the JSON body, looks the target up in a repository,
 * checks scope where the target is an object or alert, builds a payload and hands off to
 * FetchOnce. FetchForObject is the shared path for per-object fetches. For types whose wrappers
 * pass a null payload, it builds that payload on the server from body fields. The rest of the file
 * holds static sets, LIKE patterns, a keyword pattern, time windows and small holder types used
 * elsewhere in the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;

namespace Pulse.Web.Controllers
{
    public partial class ApiController : PulseController
    {
        /// <summary>
        /// Matching is ordinal, so a type name must match exactly, including case.
        /// </summary>
        static readonly HashSet<string> AdminWriteTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "SaveChannel", "DeleteChannel", "SaveSubscriber", "DeleteSubscriber",
            "SaveUserRole", "DeleteUserRole", "SavePool", "DeletePool",
            "SaveRunAsAssociation", "RemoveRunAsAssociation", "SetRunAsDistribution",
            "UpdateRunAsAccount", "DeleteRunAsAccount", "DeleteConnector"
        };
        /// <summary>
        /// Every entry here also appears in AdminWriteTypes, so this is a narrower subset of the
        /// admin writes.
        /// </summary>
        static readonly HashSet<string> DestructiveAdminTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "DeleteChannel", "DeleteSubscriber", "DeleteUserRole", "DeletePool",
            "DeleteRunAsAccount", "DeleteConnector", "RemoveRunAsAssociation"
        };

        /// <summary>
        /// Static, so one value is shared by every request handled in the process, and it starts at
        /// DateTime.MinValue until assigned.
        /// </summary>
        static DateTime _lastPerfNudge = DateTime.MinValue;

        static readonly string[] ColumnPages = { "alerts", "objects", "overrides", "workflows" };

        /// <summary>
        /// A null payload means the payload is built here from the request body, while the default
        /// "{}" is sent unchanged. The object lookup runs before the scope check, so an unknown id
        /// gets a 404 rather than an out-of-scope reply.
        /// </summary>
        private ActionResult FetchForObject(string type, string payload = "{}")
        {
            var denied = RequireRead();
            if (denied != null) return denied;
            var b = ReadBodyObject();
            string objectId = PulseJson.Str(b, "objectId");
            var obj = ObjectRepository.Get(objectId);
            if (obj == null) return JsonError("Object not found.", 404);
            // scope reaches one level down: an object in scope counts, and so do its monitors and events
            if (!InScope(objectId)) return OutOfScope();
            // builtin fetches need a real payload — the browser can't know the limit or the typeIds, the server can
            if (payload == null)
            {
                // The limit defaults to 100 and is clamped to between 10 and 500, so a body limit
                // of 5 sends 10 and 1000 sends 500.
                if (type == "FetchEvents")
                    payload = PulseJson.Serialize(new
                    {
                        limit = Math.Max(10, Math.Min(PulseJson.Int(b, "limit", 100), 500))
                    });
                else if (type == "FetchMonitorHistory")
                {
                    Guid sid;
                    string monitorId = PulseJson.Str(b, "monitorId");
                    // The parse only validates the id, and the original string, not the parsed
                    // Guid, is what goes into the payload.
                    if (!Guid.TryParse(monitorId, out sid)) return JsonError("Invalid monitor id.", 400);
                    payload = PulseJson.Serialize(new { monitorId = monitorId });
                }
                else if (type == "FetchEffectiveConfig")
                    payload = PulseJson.Serialize(new { recursive = PulseJson.Bool(b, "recursive", false) });
                else
                    payload = "{}";
            }
            // The body's retry flag is honoured only for FetchMonitorHistory, and refresh only for
            // FetchMonitors and FetchEffectiveConfig. Every other type gets false for both
            // whatever the body says.
            return FetchOnce(type, objectId, obj.DisplayName, payload,
                retry: type == "FetchMonitorHistory" && PulseJson.Bool(b, "retry", false),
                refresh: (type == "FetchMonitors" || type == "FetchEffectiveConfig") &&
                         PulseJson.Bool(b, "refresh", false));
        }

        /// <summary>
        /// Wrappers that pass null get a server-built payload, while the rest fall back to the
        /// default "{}".
        /// </summary>
        [HttpPost] public ActionResult FetchMonitors() { return FetchForObject("FetchMonitors"); }
        [HttpPost] public ActionResult FetchMonitorHistory() { return FetchForObject("FetchMonitorHistory", null); }
        [HttpPost] public ActionResult FetchObjectDetail() { return FetchForObject("FetchObjectDetail"); }
        [HttpPost] public ActionResult FetchEvents() { return FetchForObject("FetchEvents", null); }
        [HttpPost] public ActionResult FetchEffectiveConfig() { return FetchForObject("FetchEffectiveConfig", null); }
        [HttpPost] public ActionResult FetchRelations() { return FetchForObject("FetchRelations"); }

        [HttpPost]
        public ActionResult RefreshGroup()
        {
            return FetchForObject("RefreshGroup");
        }

        // ---------- Alert detail ----------

        [HttpPost]
        public ActionResult FetchAlertHistory()
        {
            var denied = RequireRead();
            if (denied != null) return denied;
            string alertId = PulseJson.Str(ReadBodyObject(), "id");
            var alert = AlertRepository.Get(alertId);
            if (alert == null) return JsonError("Alert not found in the cache.", 404);
            // the alert must touch an object inside the caller's scope, or there's nothing for it to expose
            if (!AlertInScope(alertId)) return OutOfScope();
            // The alert's name serves as the display name, and no retry or refresh is ever
            // requested.
            return FetchOnce("FetchAlertHistory", alertId, alert.Name, "{}", false, false);
        }

        // ---------- Knowledge ----------

        [HttpPost]
        public ActionResult FetchKnowledge()
        {
            var denied = RequireRead();
            if (denied != null) return denied;
            var b = ReadBodyObject();
            string ruleId = PulseJson.Str(b, "ruleId");
            // An empty ruleId is rejected before any repository lookup.
            if (ruleId.Length == 0) return JsonError("ruleId required.", 400);
            // Unless force is true, knowledge that the repository judges current at the present
            // UTC time returns cached=true without starting a fetch, and force skips that check.
            if (!PulseJson.Bool(b, "force", false) &&
                !MonitorRepository.KnowledgeNeedsRefresh(MonitorRepository.Knowledge(ruleId), DateTime.UtcNow))
                return JsonOk(new { cached = true, isBackground = false, note = "Done" });
            var wf = CatalogRepository.GetWorkflow(ruleId);
            // When no workflow matches, the ruleId itself stands in as the display name.
            return FetchOnce("FetchKnowledge", ruleId, wf != null ? wf.Name : ruleId, "{}", false, false);
        }

        [HttpPost]
        public ActionResult TrackClass()
        {
            // Unlike the other fetches, this needs operator rather than read rights. It sends the
            // class's internal name with track = true.
            var denied = RequireOperator();
            if (denied != null) return denied;
            string classId = PulseJson.Str(ReadBodyObject(), "classId");
            var cls = CatalogRepository.GetClass(classId);
            if (cls == null) return JsonError("Class not found.", 404);
            // An empty or null DisplayName falls back to the class Name.
            string displayName = string.IsNullOrEmpty(cls.DisplayName) ? cls.Name : cls.DisplayName;
            return FetchOnce("TrackClass", classId, displayName,
                PulseJson.Serialize(new { className = cls.Name, track = true }), false, false);
        }

        internal sealed class ChartStitch
        {
            public PerfStitch.Plan Plan;
            public List<StitchPoint> Points;
        }

        internal sealed class ResetTarget
        {
            public string objectId;
            public string monitorId;
            public string name;
        }

        /// <summary>
        /// Carries the id of the object that needs a snapshot. Deriving from
        /// InvalidOperationException means handlers for that base type also catch it.
        /// </summary>
        private sealed class ResetSnapshotNeeded : InvalidOperationException
        {
            public string ObjectId;

            public ResetSnapshotNeeded(string id)
            {
                ObjectId = id;
            }
        }

        internal class FetchState
        {
            public bool Pending;
            public PulseAction Failed;
            public PulseAction Existing;
        }

        /// <summary>
        /// The literal prefix is escaped for LIKE and then "%" is appended, so the pattern matches
        /// any class name starting with that prefix.
        /// </summary>
        internal static readonly List<string> OmPlatformClassLikes = new List<string> { Db.EscapeLike("Microsoft.SystemCenter.") + "%" };
        internal static readonly List<string> MgmtClassLikes = new List<string> { Db.EscapeLike("SCOM.Management") + "%" };
        /// <summary>
        /// These are written as raw LIKE patterns, with their own % wildcards rather than an
        /// escaped prefix.
        /// </summary>
        internal static readonly List<string> AdClassFamilies = new List<string>
        {
            "Microsoft.Windows.Server.AD.%",
            "Microsoft.Windows.Server.20%.AD.%"
        };

        /// <summary>
        /// The \b boundaries match whole keywords only, so an identifier that merely contains one,
        /// such as UPDATED_AT, does not match, and matching ignores case.
        /// </summary>
        static readonly Regex SqlBlacklist = new Regex(
            "\\b(INSERT|UPDATE|DELETE|DROP|ALTER|CREATE|PRAGMA|ATTACH|DETACH|REPLACE|VACUUM|REINDEX|TRIGGER|BEGIN|COMMIT|ROLLBACK|SAVEPOINT|RELEASE)\\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Unlike the ordinal sets above, this one ignores case, so "monitor" and "Monitor" both
        /// match.
        /// </summary>
        static readonly HashSet<string> OverridableWorkflowTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Rule", "Monitor", "Discovery", "Diagnostic", "Recovery"
        };

        internal static readonly TimeSpan FreshWindow = TimeSpan.FromMinutes(2);
        internal static readonly TimeSpan FailedWindow = TimeSpan.FromMinutes(10);
    }
}
