/*
 * Serves the JSON endpoints behind an object's effective configuration, its relationship graph,
 * the maintenance calendar, the workflow catalog and the watcher pages, and accepts watcher saves.
 * Most actions start with a gate: either an existence-and-scope check on the object, or a
 * RequireMonitoringAccess, RequireRead or RequireAction call whose non-null result is returned as
 * the response. The reads come from repositories. FetchStateOf and the last completed action tell
 * the page whether a background fetch is still pending, has failed or has already answered. Saving
 * a watcher validates the request body and enqueues the work, returning the queue id instead of
 * writing the watcher directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;
using Pulse.Web.Models;

namespace Pulse.Web.Controllers
{
    public partial class ApiController : PulseController
    {
        // ---------- Effective configuration ----------

        [HttpGet]
        public ActionResult EffectiveConfig(string objectId, bool recursive = false)
        {
            // Existence is checked before scope, so an unknown id gets a 404 before the scope test
            // runs.
            if (ObjectRepository.Get(objectId) == null) return JsonError("Object not found.", 404);
            if (!InScope(objectId)) return OutOfScope();

            EffectiveConfigRow cached = EffectiveConfigRepository.Get(objectId, recursive);
            // The cache counts as stale when there is no row, no fetch time, or a fetch older than
            // 15 minutes. A row fetched 20 minutes ago is stale; one fetched 5 minutes ago is not.
            // The available flag below needs staleness, no pending fetch and no recorded failure
            // together.
            bool stale = cached == null || !cached.FetchedUtc.HasValue
                         || DateTime.UtcNow - cached.FetchedUtc.Value > TimeSpan.FromMinutes(15);
            // The pending and failed state of a "FetchEffectiveConfig" action for this object and
            // recursive flag drives the pending, available and lastError fields.
            FetchState pending = FetchStateOf(objectId, "FetchEffectiveConfig", null, false, recursive);
            // warehouseConnected is true only when the setting reads "sql" in any letter case;
            // with the "" default it is false.
            bool sql = string.Equals(SettingsRepository.Get("Reads.OperationsManager", ""), "sql",
                                     StringComparison.OrdinalIgnoreCase);

            // This endpoint returns a "raw" document, so the envelope is hand-assembled around the
            // stored JSON to avoid round-tripping a multi-megabyte document through a dictionary.
            string head = PulseJson.Serialize(new
            {
                capturedUtc = cached == null ? null : Db.Fmt(cached.FetchedUtc),
                source = cached == null ? "" : cached.Source,
                elapsedMs = cached == null ? 0 : cached.ElapsedMs,
                recursive,
                pending = pending.Pending,
                available = stale && !pending.Pending && pending.Failed == null,
                lastError = pending.Failed == null ? null : pending.Failed.Result,
                warehouseConnected = sql
            });
            // Falling back to the literal null keeps the assembled body valid JSON when nothing is
            // cached.
            string docJson = cached != null && !string.IsNullOrEmpty(cached.Json) ? cached.Json : "null";
            // The serialized head ends with its closing brace, which is cut off so the doc field
            // can be added. For example {"recursive":false} becomes
            // {"recursive":false,"doc":null}.
            string body = head.Substring(0, head.Length - 1) + ",\"doc\":" + docJson + "}";
            return new JsonTextResult(body);
        }

        // ---------- Relationships / topology ----------

        [HttpGet]
        public ActionResult Topology(string objectId, int depth = 2)
        {
            ScomObject root = ObjectRepository.Get(objectId);
            if (root == null) return JsonError("Object not found.", 404);
            if (!InScope(objectId)) return OutOfScope();

            // These are the root's own edges. They stay separate from the expanded list and alone
            // decide pending, answeringEmpty and lastError.
            List<ObjectRelation> edges = AdminRepository.RelationsFrom(objectId);
            FetchState pending = FetchStateOf(objectId, "FetchRelations", null, false, null);
            DateTime? relationsFetched = ActionRepository.LastCompleted(objectId, "FetchRelations");
            // A fetch that completed within the last 10 minutes counts as recent. Completion 3
            // minutes ago qualifies; 12 minutes ago does not.
            bool fetchedRecently = relationsFetched.HasValue
                && DateTime.UtcNow - relationsFetched.Value < TimeSpan.FromMinutes(10);

            // An empty result only means something once a fetch has answered; while one is in
            // flight the normal placeholder should say so rather than claim the object has no
            // relationships. The extra flags let the page stop re-checking once an answer settles.
            bool pendingNow = edges.Count == 0 && pending.Pending;
            // Empty, not pending, not failed and recently fetched means the object really has no
            // outgoing relationships, so the page can stop polling.
            bool answeredEmpty = edges.Count == 0 && !pending.Pending
                && pending.Failed == null && fetchedRecently;

            // Breadth-first expansion up to the requested depth.
            HashSet<string> seen = new HashSet<string> { objectId };
            List<string> frontier = new List<string> { objectId };
            List<ObjectRelation> all = new List<ObjectRelation>(edges);
            // The loop runs for d from 1 to min(depth, 4) minus 1. So depth 2 adds one round (the
            // edges of the root's direct targets), and a depth of 1 or less keeps only the root's
            // edges. The 2000-edge bound is checked only between rounds, so a single round can
            // pass it.
            for (int d = 1; d < Math.Min(depth, 4) && frontier.Count > 0 && all.Count < 2000; d++)
            {
                List<string> next = new List<string>();
                // ToList takes a snapshot because AddRange below grows the same list, and
                // enumerating it while adding would throw. Old edges are rescanned each round, but
                // seen filters them out.
                foreach (ObjectRelation e in all.Where(x => frontier.Contains(x.SourceId)).ToList())
                {
                    // seen.Add returns false for a node already visited, so cycles and shared
                    // targets are expanded only once.
                    if (seen.Add(e.TargetId)) { next.Add(e.TargetId); all.AddRange(AdminRepository.RelationsFrom(e.TargetId)); }
                }
                frontier = next;
            }

            // The node set is every edge endpoint plus the root, with duplicates removed, so a
            // root with no edges still appears.
            List<string> nodeIds = all.SelectMany(e => new[] { e.SourceId, e.TargetId }).Concat(new[] { objectId }).Distinct().ToList();

            // Scoped users only ever see relationships leading to objects they are allowed to see:
            // edges that would reveal something outside scope are dropped, not anonymised, since an
            // anonymised edge still betrays that one end of it exists.
            if (CurrentUser.IsScoped)
            {
                HashSet<string> inScope = ObjectRepository.FilterInScope(nodeIds, CurrentScope);
                // The root has already passed InScope, so it is added back in case the filter
                // leaves it out; otherwise every edge touching it would be dropped.
                inScope.Add(objectId);
                // An edge survives only when both of its ends are in scope.
                all = all.Where(e => inScope.Contains(e.SourceId) && inScope.Contains(e.TargetId)).ToList();
                nodeIds = nodeIds.Where(inScope.Contains).ToList();
            }
            // Ids that ByIds does not return are absent from the dictionary, so they produce no
            // node and an empty inbound name.
            Dictionary<string, ScomObject> nodes = ObjectRepository.ByIds(nodeIds).ToDictionary(o => o.Id);

            // Edges are deduplicated on source, target and kind, keeping the first. lastError is
            // reported only while the root has no direct edges.
            return JsonOk(new
            {
                root = ObjectVm.From(root),
                nodes = nodes.Values.Select(ObjectVm.From),
                edges = all.GroupBy(e => e.SourceId + "|" + e.TargetId + "|" + e.Kind).Select(g => g.First())
                           .Select(e => new { source = e.SourceId, target = e.TargetId, kind = e.Kind }),
                // So the page can keep polling (no edges, yet) or stop polling (genuinely none).
                pending = pendingNow,
                answeringEmpty = answeredEmpty,
                lastError = pending.Failed != null && edges.Count == 0 ? pending.Failed.Result : null,
                // What reports INTO this object, so a dependency can be walked from either direction.
                // Scoped users only see edges whose source is itself in scope.
                inbound = AdminRepository.RelationsTo(objectId)
                    .Where(e => !CurrentUser.IsScoped || InScope(e.SourceId))
                    .Select(e => new { id = e.SourceId, kind = e.Kind,
                        name = nodes.ContainsKey(e.SourceId) ? nodes[e.SourceId].DisplayName : "" })
            });
        }

        // ---------- Maintenance calendar feed ----------

        [HttpGet]
        public ActionResult MaintenanceCalendar(string from, string to)
        {
            // Without a from value, the range starts at midnight UTC on the most recent Sunday,
            // because DayOfWeek counts Sunday as 0. On a Wednesday (3) that is three days back.
            DateTime start = Db.Parse(from) ?? DateTime.UtcNow.Date.AddDays(-(int)DateTime.UtcNow.DayOfWeek);
            DateTime end = Db.Parse(to) ?? start.AddDays(7);
            // A missing, equal or reversed end becomes start plus 7 days. Any span longer than 62
            // days is cut to 62.
            if (end <= start) end = start.AddDays(7);
            if ((end - start).TotalDays > 62) end = start.AddDays(62);   // bound the render

            // The scope is captured once for the native schedule query. Windows are instead
            // filtered one by one with InScope, and only for scoped users.
            ScopeFilter scope = CurrentScope;
            // A window counts as open when it has no end or its end is still in the future.
            var windows = ObjectRepository.WindowsBetween(start, end, 2000)
                .Where(w => !CurrentUser.IsScoped || InScope(w.ObjectId))
                .Select(w => new
                {
                    id = w.Id,
                    objectId = w.ObjectId,
                    name = w.ObjectName,
                    start = Db.Fmt(w.StartUtc),
                    end = Db.Fmt(w.EndUtc),
                    reason = w.Reason,
                    comment = w.Comment,
                    user = w.User,
                    source = w.Source,
                    recursive = w.Recursive,
                    coverage = w.Coverage,
                    open = !w.EndUtc.HasValue || w.EndUtc.Value > DateTime.UtcNow
                }).ToList();

            // Enabled native schedules, expanded into their occurrences within the range.
            ScheduleTimeZone.ZoneSource zoneSource = ScheduleTimeZone.Describe();
            // The same zone drives occurrence expansion, the local time text, the recurrence text
            // and the zone description returned with the feed.
            TimeZoneInfo zone = zoneSource.Zone;
            var native = new List<object>();
            // Only enabled schedules are expanded. Each occurrence becomes its own entry, so one
            // schedule id can repeat. objectId is filled only for a single-target schedule, and
            // the end time is the occurrence plus the duration.
            foreach (NativeSchedule s in MaintenanceRepository.Native(scope).Where(s => s.Enabled))
            {
                foreach (DateTime occurrence in NativeOccurrences.Expand(s, start, end, zone))
                {
                    native.Add(new
                    {
                        id = s.Id,
                        objectId = s.TargetIds.Count == 1 ? s.TargetIds[0] : "",
                        name = s.Name,
                        objectName = s.TargetNames,
                        targetCount = s.TargetIds.Count,
                        start = Db.Fmt(occurrence),
                        end = Db.Fmt(occurrence.AddMinutes(s.DurationMinutes)),
                        durationMinutes = s.DurationMinutes,
                        local = At(zone, occurrence),
                        reason = s.Reason,
                        reasonLabel = ReasonLabel(s.Reason),
                        comment = ScheduleComment.UserText(s.Comment),
                        recurrence = RecurrenceTextOf(s, zone),
                        user = s.User,
                        recursive = s.Recursive
                    });
                }
            }
            return JsonOk(new { from = Db.Fmt(start), to = Db.Fmt(end), windows, native, zone = ZoneInfo(zoneSource) });
        }

        // ---------- Workflows / rules ----------

        [HttpGet]
        public ActionResult WorkflowBrowse(string q = null, string type = null, string classId = null,
            bool classExact = false, string mp = null, string category = null, string enabled = null,
            bool overridden = false, int offset = 0, int limit = 100, string sort = null)
        {
            // A non-null gate result is the refusal, and it is returned as the response.
            System.Web.Mvc.ActionResult gate = RequireMonitoringAccess();
            if (gate != null) return gate;

            // Blank type, class, pack and category filters become null, and the page size is
            // capped at 250. Text, Enabled and Sort pass through unchanged.
            var query = new WorkflowQuery { Text = q, Type = NullIfEmpty(type), ClassId = NullIfEmpty(classId), ClassExact = classExact,
                ManagementPack = NullIfEmpty(mp), Category = NullIfEmpty(category), Enabled = enabled, OverriddenOnly = overridden,
                Offset = offset, Limit = Math.Min(limit, 250), Sort = sort };
            // The same query object produces the page of rows, the overall total and the per-type
            // counts, so all three agree on the filters.
            var rows = WorkflowRepository.Search(query);
            long total = WorkflowRepository.Count(query);
            var types = WorkflowRepository.TypeCounts(query);
            return JsonOk(new
            {
                rows = rows.Select(w => new { w.Id, w.Name, w.Type, w.ClassId, w.ClassName, w.ManagementPack, w.Category, w.Description, w.Enabled, w.OverrideCount }),
                total, offset = query.Offset,
                typeCounts = types.Select(c => new { type = c.Key, count = c.Value })
            });
        }

        /// <summary>
        /// Returns one catalog workflow with its first 100 overrides, its full override total, its
        /// monitor actions and whether knowledge text exists. It answers 404 when the id is not in
        /// the catalog.
        /// </summary>
        [HttpGet]
        public ActionResult WorkflowDetail(string id)
        {
            System.Web.Mvc.ActionResult gate = RequireMonitoringAccess();
            if (gate != null) return gate;

            WorkflowInfo w = CatalogRepository.GetWorkflow(id);
            if (w == null) return JsonError("Not found in the catalog. If it is new, refresh the catalog.", 404);

            long overrideTotal;
            // The search is limited to 100 rows, while the out parameter carries the full override
            // count for the page to show.
            List<OverrideInfo> overrides = OverrideRepository.Search(new OverrideQuery { WorkflowId = id, Limit = 100 }, out overrideTotal);

            List<MonitorActionInfo> actions = MonitorRepository.ActionsForMonitor(id);
            ScomKnowledge knowledge = MonitorRepository.Knowledge(id);

            // alertInfo is parsed only when stored JSON exists. hasKnowledge also needs non-empty
            // HTML, not just a knowledge record.
            return JsonOk(new
            {
                w.Id, w.Name, w.Type, w.ClassId, w.ClassName, w.ManagementPack, w.Category, w.Description, w.Enabled,
                alertInfo = string.IsNullOrEmpty(w.AlertInfoJson) ? null : PulseJson.Object(w.AlertInfoJson),
                parameters = ParamList(w.ParametersJson),
                overrides = overrides.Select(OverrideVm.From), overrideTotal,
                actions = actions.Select(a => new { a.Id, a.Kind, a.Label, a.Description,
                    a.ExecuteOnState, a.ResetMonitor, a.Enabled }),
                hasKnowledge = knowledge != null && !string.IsNullOrEmpty(knowledge.Html)
            });
        }

        // ---------- Watchers ----------

        /// <summary>
        /// Lists every configured watcher with its per-watcher result for every host carrying it,
        /// joined to that host's health and maintenance state.
        /// </summary>
        public ActionResult Watchers()
        {
            System.Web.Mvc.ActionResult gate = RequireRead();
            if (gate != null) return gate;

            List<WatcherInfo> watchers = WatcherRepository.All();
            // Instances for every watcher class are loaded in one call and matched to each watcher
            // in memory below. Deleted instances come back too, because they are split out later.
            List<WatcherInstanceRow> instances = ObjectRepository.WatcherInstances(watchers.Select(w => w.ClassName), true);

            // Tracked class names are compared without regard to letter case.
            HashSet<string> tracked = new HashSet<string>(
                SettingsRepository.GetList("Object.TrackedClasses"), StringComparer.OrdinalIgnoreCase);

            var rows = watchers.Select(w =>
            {
                // An empty stored config is parsed as "{}", so every lookup below falls back to
                // its default.
                Dictionary<string, object> cfg = PulseJson.Object(w.ConfigJson.Length > 0 ? w.ConfigJson : "{}");
                string detail;
                // Website watchers show their url and service watchers their service name. Every
                // other kind shows host:port, for example "db01:1433", or ":0" when both are
                // missing.
                switch (w.Kind)
                {
                    case "website": detail = PulseJson.Str(cfg, "url", ""); break;
                    case "service": detail = PulseJson.Str(cfg, "serviceName", ""); break;
                    default:        detail = PulseJson.Str(cfg, "host", "") + ":" + PulseJson.Int(cfg, "port", 0); break;
                }
                // An instance belongs to a watcher when its class name and its display name both
                // match the watcher's, ignoring letter case.
                List<WatcherInstanceRow> all = instances
                    .Where(i => string.Equals(i.ClassName, w.ClassName, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(i.DisplayName, w.Name, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                List<WatcherInstanceRow> live = all.Where(i => !i.IsDeleted).ToList();
                List<WatcherInstanceRow> deleted = all.Where(i => i.IsDeleted).ToList();

                // A blank target mode means "computers".
                string mode = (w.TargetMode ?? "").Trim().ToLowerInvariant();
                if (mode.Length == 0) mode = "computers";

                // Counts the non-blank comma-separated entries, so "a, b,,c" gives 3. totalObjs is
                // set only for non-service kinds in computers mode with at least one entry;
                // otherwise it is null.
                int groupCount = w.WatcherName.Split(',').Count(s => s.Trim().Length > 0);
                int? totalObjs = (w.Kind != "service" && mode == "computers" && groupCount > 0) ? (int?)groupCount : null;
                // Maintenance is counted over live instances only. maintenanceMinutes carries this
                // same count, and allInMaintenance needs at least one live instance.
                int maintCount = live.Count(i => i.InMaintenance);
                // worstHealth is the highest HealthState, or -1 when no live instance exists.
                // lastCheckedUtc takes the greatest value compared as strings, which is the latest
                // only if the stored format sorts chronologically.
                return new
                {
                    id = w.Id,
                    kind = w.Kind,
                    name = w.Name,
                    detail,
                    bagName = w.WatcherName,
                    destinationMp = w.DestinationMp,
                    className = w.ClassName,
                    targetMode = mode,
                    targetName = w.TargetName,
                    intervalSeconds = PulseJson.Int(cfg, "intervalSeconds", 0),
                    timeoutSeconds = PulseJson.Int(cfg, "timeoutSeconds", 0),
                    word = PulseJson.Str(cfg, "word", ""),
                    // Defaults to true for watchers saved without the field.
                    ignoreDisabled = PulseJson.Bool(cfg, "ignoreDisabled", true),
                    createdBy = w.CreatedBy,
                    createdUtc = w.CreatedUtc,
                    groupCount,
                    totalObjs,
                    instanceCount = live.Count,
                    worstHealth = live.Count == 0 ? -1 : live.Max(i => i.HealthState),
                    healthy = live.Count(i => i.HealthState == 0),
                    inMaintenance = maintCount > 0,
                    maintenanceMinutes = maintCount,
                    allInMaintenance = live.Count > 0 && maintCount == live.Count,
                    tracked = w.ClassName.Length > 0 && tracked.Contains(w.ClassName),
                    lastCheckedUtc = live.Count == 0 ? "" : live.Max(i => i.LastSeenUtc ?? ""),
                    // Deleted instances are counted separately from the rollup above.
                    deletedCount = deleted.Count,
                    deletedLastCheckedUtc = deleted.Count == 0 ? "" : deleted.Max(i => i.LastSeenUtc ?? ""),
                    hosts = live.Select(i => new
                    {
                        id = i.Id, host = i.Host, health = i.HealthState,
                        maintenance = i.InMaintenance, lastCheckedUtc = i.LastSeenUtc
                    }).ToList()
                };
            }).ToList();

            // The service status is read once, after all rows are built. It reports how fresh the
            // object copy is, alongside a fixed cadence of 14400 seconds.
            ServiceStatus service = ServiceStatus.Read();
            return JsonOk(new
            {
                watchers = rows,
                // The copy watchers are read from, and how fresh it is.
                dataCopyUtc = Db.Fmt(service.ObjectLastSync),
                serviceState = service.State,
                intendedCadenceSeconds = 14400
            });
        }

        /// <summary>
        /// Read-only hint for the watcher dialog: how many computers a target mode would reach.
        /// </summary>
        public ActionResult WatcherCoverage(string mode, string groupId)
        {
            System.Web.Mvc.ActionResult gate = RequireRead();
            if (gate != null) return gate;

            // The mode is trimmed and lowercased. Any mode other than "everywhere" or "group",
            // including "computers" or blank, falls through to a zero count with an empty summary.
            mode = (mode ?? "").Trim().ToLowerInvariant();

            if (mode == "everywhere")
            {
                // The summary is pluralized from the count: 1 gives "1 Windows computer", and 5
                // gives "5 Windows computers".
                long computerCount = ObjectRepository.CountComputers();
                return JsonOk(new
                {
                    ok = true,
                    groupCount = computerCount,
                    summary = computerCount.ToString() + " Windows computer"
                              + (computerCount == 1 ? "" : "s") + " in the management group"
                });
            }

            if (mode == "group")
            {
                // No group picked yet.
                if (string.IsNullOrEmpty(groupId)) return JsonOk(new { ok = true, groupCount = 0, summary = "" });

                // The count covers the computers in the picked group; the summary is pluralized
                // the same way.
                long groupCount = ObjectRepository.CountComputersInGroup(groupId);
                return JsonOk(new
                {
                    ok = true,
                    groupCount,
                    summary = groupCount.ToString() + " computer" + (groupCount == 1 ? "" : "s")
                              + " in this group"
                });
            }

            return JsonOk(new { ok = true, groupCount = 0, summary = "" });
        }

        /// <summary>
        /// Checks the SaveWatcher permission, normalizes the body into a watcher payload, validates
        /// it, and queues a SaveWatcher action. The response carries the queue id, not a stored
        /// watcher.
        /// </summary>
        [HttpPost]
        public ActionResult SaveWatcher()
        {
            System.Web.Mvc.ActionResult gate = RequireAction("SaveWatcher", "Watchers");
            if (gate != null) return gate;

            Dictionary<string, object> b = ReadBodyObject();
            // Kind and target mode are lowercased and text fields trimmed. Missing numbers default
            // to 0, and ignoreDisabled defaults to true.
            var watcher = new
            {
                kind = PulseJson.Str(b, "kind", "").Trim().ToLowerInvariant(),
                name = PulseJson.Str(b, "name", "").Trim(),
                destinationMp = PulseJson.Str(b, "destinationMp", "").Trim(),
                bag = WatcherRules.Watchers(b),
                url = PulseJson.Str(b, "url", "").Trim(),
                word = PulseJson.Str(b, "word", "").Trim(),
                host = PulseJson.Str(b, "host", "").Trim(),
                port = PulseJson.Int(b, "port", 0),
                serviceName = PulseJson.Str(b, "serviceName", "").Trim(),
                ignoreDisabled = PulseJson.Bool(b, "ignoreDisabled", true),
                intervalSeconds = PulseJson.Int(b, "intervalSeconds", 0),
                timeoutSeconds = PulseJson.Int(b, "timeoutSeconds", 0),
                targetMode = PulseJson.Str(b, "targetMode", "").Trim().ToLowerInvariant(),
                groupId = PulseJson.Str(b, "groupId", "").Trim(),
                groupName = PulseJson.Str(b, "groupName", "").Trim()
            };

            // Validation reads the raw body b rather than the normalized object. A non-null
            // problem is returned as a 400 before anything is queued.
            string problem = WatcherRules.Problem(b);
            if (problem != null) return JsonError(problem, 400);

            // The watcher name is the action's label and the serialized payload its data, and the
            // returned id lets the page follow the queued action.
            long id = Enqueue("SaveWatcher", "", watcher.name, PulseJson.Serialize(watcher));
            return JsonOk(new { queued = true, id });
        }
    }
}
