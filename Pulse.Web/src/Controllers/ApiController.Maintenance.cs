/*
 * Serves the maintenance side of the API: previewing and queuing native maintenance schedule
 * actions, matching pasted computer names to monitored objects, starting or stopping maintenance
 * mode for one object via a plain GET or for a selection via POST, polling queued actions,
 * counting objects for the left rail, and listing sibling alert occurrences. The write paths share
 * one order: operator gate, scope check, a maintenance-mode write-permission check, then Enqueue
 * of an action with a JSON payload instead of acting directly. Starting or stopping maintenance
 * also writes an optimistic maintenance state tied to the new action id. InstantMM and
 * ActionsStatus then read that action's status back from ActionRepository, and FetchStateOf
 * decides whether FetchOnce reuses an earlier fetch action or queues a new one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;
using Pulse.Web.Models;

namespace Pulse.Web.Controllers
{
    public partial class ApiController : PulseController
    {
        // -------------------------------------------------------- schedules
        [HttpPost]
        public ActionResult SchedulePreview()
        {
            var body = ReadBodyObject();
            var id = PulseJson.Str(body, "id");
            NativeSchedule existing = null;
            // An empty id previews a new schedule, so existing stays null and no stored-schedule
            // checks run; with an id, the stored schedule must exist, and if it has targets they
            // must all be in scope and writable for maintenance mode.
            if (id.Length > 0)
            {
                existing = MaintenanceRepository.GetNative(id);
                if (existing == null) return JsonError("Schedule not found.", 404);
                if (existing.TargetIds.Count > 0 && !ObjectsInScope(existing.TargetIds)) return JsonError("This schedule targets objects outside your scope.", 403);
                if (existing.TargetIds.Count > 0 && !CanWriteObjects(existing.TargetIds, ScomTier.RectifyScomUser, new[] { "MonitoringObject_MaintenanceMode__Set" })) return ReadOnlyHere(ScomTier.RectifyScomUser);
            }
            // Describe supplies both the zone details echoed to the client and the zone used to
            // render every local time below.
            var zone = ScheduleTimeZone.Describe();
            var tz = zone.Zone;
            Pulse.Data.SchedulePreview.Result r;
            try
            {
                // Compute throws InvalidOperationException for input it rejects; the final
                // argument is 3 here and 1 in the save path.
                r = Pulse.Data.SchedulePreview.Compute(body, existing, tz, DateTime.UtcNow, 3);
                // A MinValue start from the computation means it produced none, so the stored
                // schedule's active start is shown instead.
                var startUtc = r.Timing.StartUtc == DateTime.MinValue ? existing.ActiveStartUtc : r.Timing.StartUtc;
                return JsonOk(new {
                    ok = true,
                    zone = ZoneInfo(zone),
                    start = At(tz, startUtc),
                    startChanged = r.Timing.StartChanged,
                    end = At(tz, r.Timing.SeriesEndUtc),
                    endChanged = r.Timing.SeriesEndChanged,
                    open = r.Timing.SeriesEndUtc == null,
                    durationMinutes = r.Timing.DurationMinutes,
                    durationText = ScheduleText.Duration(r.Timing.DurationMinutes),
                    recurrenceText = r.RecurrenceText,
                    recurrenceJson = r.RecurrenceJson,
                    sentence = r.Sentence,
                    note = r.Note,
                    occurrences = r.OccurrencesUtc.Select(u => {
                        // Each occurrence's end is its start plus the duration, e.g. a 10:00 UTC
                        // start with 90 minutes ends 11:30; both are returned in UTC form and in
                        // the schedule zone.
                        var end = u.AddMinutes(r.Timing.DurationMinutes);
                        return new { start = Db.Fmt(u), end = Db.Fmt(end), local = At(tz, u), localEnd = At(tz, end) };
                    })
                });
            }
            catch (InvalidOperationException ex) { return JsonError(ex.Message, 400); }
        }

        /// <summary>
        /// Every branch queues an action through Enqueue; nothing here changes a schedule directly.
        /// </summary>
        [HttpPost]
        public ActionResult NativeScheduleAction()
        {
            // A non-null gate is the refusal response itself and is returned unchanged.
            var gate = RequireOperator();
            if (gate != null) return gate;
            var body = ReadBodyObject();
            var type = PulseJson.Str(body, "type");
            var id = PulseJson.Str(body, "id");
            switch (type)
            {
                case "SaveNativeSchedule":
                {
                    var schedName = PulseJson.Str(body, "name").Trim();
                    if (schedName.Length == 0) return JsonError("Name is required.", 400);
                    List<string> schedTargets;
                    // At most 500 object ids are accepted; IdListExact's error response is
                    // returned as-is.
                    var schedListError = IdListExact(body, "objectIds", 500, out schedTargets);
                    if (schedListError != null) return schedListError;
                    if (schedTargets.Count == 0) return JsonError("Pick at least one object.", 400);
                    // NativeSaveScopeIds gives the ids to authorise for this save; a null result
                    // is reported as a missing schedule, and the scope message differs for edits
                    // and new schedules.
                    var scopeIds = NativeSaveScopeIds(id, schedTargets);
                    if (scopeIds == null) return JsonError("Schedule not found.", 404);
                    if (!ObjectsInScope(scopeIds)) return JsonError(id.Length > 0 ? "This schedule targets objects outside your scope." : "One or more objects are outside your scope.", 403);
                    if (!CanWriteObjects(scopeIds, ScomTier.RectifyScomUser, new[] { "MonitoringObject_MaintenanceMode__Set" })) return ReadOnlyHere(ScomTier.RectifyScomUser);
                    // Clamps a supplied duration to 5..43200 minutes (30 days), e.g. 2 becomes 5
                    // and 50000 becomes 43200, with 60 as the default handed to PulseJson.Int; a
                    // body without the key is left untouched.
                    if (body.ContainsKey("durationMinutes")) body["durationMinutes"] = Math.Max(5, Math.Min(PulseJson.Int(body, "durationMinutes", 60), 43200));
                    try
                    {
                        var saveExisting = id.Length > 0 ? MaintenanceRepository.GetNative(id) : null;
                        // The computation runs only as validation, its result discarded, so a
                        // schedule Compute rejects is answered with a 400 before anything is
                        // queued.
                        Pulse.Data.SchedulePreview.Compute(body, saveExisting, ScheduleTimeZone.Resolve(), DateTime.UtcNow, 1);
                    }
                    catch (InvalidOperationException ex) { return JsonError(ex.Message, 400); }
                    // The action type travels as Enqueue's first argument, so it is stripped from
                    // the payload that holds the schedule fields.
                    body.Remove("type");
                    return JsonOk(new { ok = true, id = Enqueue(type, id, schedName, PulseJson.Serialize(body)) });
                }
                case "DeleteNativeSchedule":
                case "SetNativeScheduleEnabled":
                case "StopNativeSchedule":
                case "ExtendNativeSchedule":
                {
                    // These four types share the lookup and the same scope and write checks; each
                    // starts with an empty JSON payload.
                    var sched = MaintenanceRepository.GetNative(id);
                    if (sched == null) return JsonError("Schedule not found.", 404);
                    if (sched.TargetIds.Count > 0 && !ObjectsInScope(sched.TargetIds)) return JsonError("This schedule targets objects outside your scope.", 403);
                    if (sched.TargetIds.Count > 0 && !CanWriteObjects(sched.TargetIds, ScomTier.RectifyScomUser, new[] { "MonitoringObject_MaintenanceMode__Set" })) return ReadOnlyHere(ScomTier.RectifyScomUser);
                    var actPayload = "{}";
                    if (type == "SetNativeScheduleEnabled")
                        actPayload = PulseJson.Serialize(new { enabled = PulseJson.Bool(body, "enabled", false) });
                    if (type == "ExtendNativeSchedule")
                    {
                        // Extend applies only while the stored status is Running, compared
                        // case-insensitively.
                        if (!string.Equals(sched.Status, "Running", StringComparison.OrdinalIgnoreCase))
                            return JsonError("This schedule is not running a window right now — Extend moves the end of a running window.", 400);
                        var min = PulseJson.Int(body, "minutes", 0);
                        // A positive minutes value wins and is capped at 43200, e.g. 90 at 12:00
                        // UTC gives 13:30; otherwise endUtc is parsed, and a missing or
                        // unparseable value leaves null.
                        DateTime? newEnd = min > 0 ? DateTime.UtcNow.AddMinutes(Math.Min(min, 43200)) : Db.Parse(PulseJson.Str(body, "endUtc"));
                        if (newEnd == null) return JsonError("Give the new end as minutes from now or an end time.", 400);
                        // The new end must be at least five minutes ahead, e.g. at 12:00 an end of
                        // 12:03 is refused.
                        if (newEnd < DateTime.UtcNow.AddMinutes(5)) return JsonError("The new end must be at least five minutes from now.", 400);
                        actPayload = PulseJson.Serialize(new { endUtc = Db.Fmt(newEnd.Value) });
                    }
                    // The stored schedule's Id and Name are queued, not the values from the
                    // request.
                    return JsonOk(new { ok = true, id = Enqueue(type, sched.Id, sched.Name, actPayload) });
                }
            }
            // Any other type, including an empty one, lands here.
            return JsonError("Unknown action type.", 400);
        }
        // -------------------------------------------------------------- bulk
        [HttpPost]
        public ActionResult MatchComputers()
        {
            var gate = RequireOperator();
            if (gate != null) return gate;
            var body = ReadBodyObject();
            var pasted = PulseJson.Str(body, "text");
            // The limit is 2,097,152 characters (2 × 1024 × 1024) of pasted text.
            if (pasted.Length > 2097152)
                return JsonError("That list is over 2 MB — split it up.", 400);
            // Pasted text takes precedence over the names array; the array path normalises each
            // entry, drops empty results and removes case-insensitive duplicates.
            var names = pasted.Length > 0
                ? ComputerNames.ParseList(pasted)
                : PulseJson.Array(body, "names").Select(o => ComputerNames.Normalize(Convert.ToString(o))).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (names.Count == 0)
                return JsonError(pasted.Length > 0 ? "No computer names in that list — one name per line, or a CSV with a Name / ComputerName / FQDN column." : "Paste at least one computer name.", 400);
            // The 5000 cap is checked on the parsed list, after duplicates are gone.
            if (names.Count > 5000)
                return JsonError("At most 5000 names per list (got " + names.Count + ").", 400);
            // For scoped users both object and group matches are filtered to their scope before
            // classification, so Classify only ever sees objects the user may see.
            var matched = ObjectRepository.ByNames(names);
            if (CurrentUser.IsScoped)
                matched = matched.Where(o => InScope(o.Id)).ToList();
            var groupMatches = ObjectRepository.GroupsByNames(names);
            if (CurrentUser.IsScoped)
                groupMatches = groupMatches.Where(o => InScope(o.Id)).ToList();
            // The report splits the names into matched objects, groups, duplicates, ambiguous
            // names with their candidates and unresolved names; the parsed names are echoed back
            // too.
            var report = TargetMatch.Classify(names, matched, groupMatches);
            return JsonOk(new
            {
                matched = report.Matched.Select(o => new { id = o.Id, name = o.DisplayName, @class = o.ClassDisplayName, kind = o.Kind, host = o.HostComputer }),
                groups = report.Groups.Select(o => new { id = o.Id, name = o.DisplayName, @class = o.ClassDisplayName, kind = o.Kind, host = o.HostComputer }),
                duplicates = report.Duplicates,
                ambiguous = report.Ambiguous.Select(a => new { name = a.Name, candidates = a.Candidates }),
                unresolved = report.Unresolved,
                names
            });
        }

        [HttpGet]
        public ActionResult InstantMM(string ComputerName = null, int Min = 60,
                                      string MMAction = "Start", string Reason = "PlannedOther", string Comment = "")
        {
            // Every InstantMM reply is plain text; TrySkipIisCustomErrors keeps IIS from replacing
            // error bodies with its own pages.
            Func<string, int, ActionResult> plain = (msg, status) => {
                Response.StatusCode = status;
                Response.TrySkipIisCustomErrors = true;
                return Content(msg, "text/plain");
            };
            // The endpoint stays off unless the setting is explicitly true.
            if (!SettingsRepository.GetBool("Maintenance.InstantMMEnabled", false))
                return plain("InstantMM is disabled. A Pulse admin can enable it under Settings (Maintenance.InstantMMEnabled).", 403);
            // CrossSiteRefusal inspects the browser's Sec-Fetch headers and returns a refusal
            // message, or null to continue.
            var crossSiteRefused = InstantMm.CrossSiteRefusal(Request.Headers["Sec-Fetch-Site"], Request.Headers["Sec-Fetch-Dest"]);
            if (crossSiteRefused != null)
                return plain(crossSiteRefused, 403);

            if (!CurrentUser.CanAct)
                return plain("Denied: " + CurrentUser.Name + " has no SCOM user role with the Operator profile or better.", 403);
            // countGet makes this GET count toward the per-minute write limit; the limiter's own
            // response is replaced by a plain-text 429.
            var limited = CheckWriteRate(countGet: true);
            if (limited != null)
                return plain("Too many actions in the last minute. Wait a moment and try again.", 429);

            // Resolve receives the requested name, the client address, a reverse DNS lookup and
            // the name search; a null Target means its Error and Status are sent back as the
            // reply.
            var resolution = InstantMm.Resolve(ComputerName, Request.UserHostAddress,
                ip => Dns.GetHostEntry(ip).HostName, ObjectRepository.ByNames);
            if (resolution.Target == null)
                return plain(resolution.Error, resolution.Status);
            var target = resolution.Target;
            if (!InScope(target.Id))
                return plain("'" + target.DisplayName + "' is outside your scope.", 403);
            if (!CanWriteObject(target.Id, ScomTier.RectifyScomUser, new[] { "MonitoringObject_MaintenanceMode__Set" }))
                return plain("Your SCOM user roles let you see '" + target.DisplayName + "' but not put it into maintenance mode.", 403);

            // Only MMAction "Stop", in any case, stops maintenance; any other value starts it.
            var stopping = string.Equals(MMAction, "Stop", StringComparison.OrdinalIgnoreCase);
            long actionId; DateTime? until = null;
            if (stopping)
            {
                actionId = Enqueue("StopMaintenance", target.Id, target.DisplayName, "{}");
                // The optimistic row records the queued action id, clearing maintenance before the
                // action has run.
                ObjectRepository.SetMaintenanceOptimistic(target.Id, false, null, actionId);
            }
            else
            {
                var mins = InstantMm.ClampMinutes(Min);
                var payload = PulseJson.Serialize(new
                {
                    minutes = mins, reason = Reason,
                    comment = ((Comment ?? "").Trim() + " — via InstantMM").TrimStart(' ', '—').Trim(),
                    recursive = true
                });
                actionId = Enqueue("StartMaintenance", target.Id, target.DisplayName, payload);
                // The optimistic end is measured from now, after the action was queued.
                until = DateTime.UtcNow.AddMinutes(mins);
                ObjectRepository.SetMaintenanceOptimistic(target.Id, true, until, actionId);
            }
            var display = ScheduleTimeZone.Resolve();
            // Polls up to 40 times at 500 ms, blocking the request for about 20 seconds: Done
            // replies 200, Failed replies 502, and a still-pending action falls through to 202.
            for (var i = 0; i < 40; i++)
            {
                var act = ActionRepository.Get(actionId);
                if (act != null && act.Status == "Done")
                    return plain(InstantMm.OkText(stopping, target.DisplayName, until, display, act.Result), 200);
                if (act != null && act.Status == "Failed")
                    return plain("FAILED: " + (act.Result ?? "unknown error"), 502);
                Thread.Sleep(500);
            }
            return plain("QUEUED: action " + actionId + " is still running; check the audit trail.", 202);
        }

        // ---- bulk maintenance by selection ---------------------------------
        [HttpPost]
        public ActionResult BulkObjectAction()
        {
            var gate = RequireOperator();
            if (gate != null) return gate;
            var body = ReadBodyObject();
            var type = PulseJson.Str(body, "type");
            // Only maintenance start and stop are allowed in bulk.
            if (type != "StartMaintenance" && type != "StopMaintenance")
                return JsonError("Unknown action type.", 400);
            List<string> ids;
            // An explicit list may hold at most 200 ids.
            var listError = IdListExact(body, "objectIds", 200, out ids);
            if (listError != null) return listError;
            var classId = PulseJson.Str(body, "classId");
            // A classId replaces any explicit ids with the class's in-scope instances; asking for
            // 201 rows lets a class with more than 200 be told apart from one with exactly 200.
            if (classId.Length > 0)
            {
                var cls = CatalogRepository.GetClass(classId);
                if (cls == null) return JsonError("Class not found.", 404);
                long classTotal;
                var classMatches = ObjectRepository.Search(new ObjectQuery { ClassId = classId, Scope = CurrentScope, Limit = 201 }, out classTotal);
                if (classMatches.Count == 0)
                    return JsonError("No objects of class '" + (string.IsNullOrEmpty(cls.DisplayName) ? cls.Name : cls.DisplayName) + "' are in your scope.", 400);
                if (classTotal > 200)
                    return JsonError("'" + (string.IsNullOrEmpty(cls.DisplayName) ? cls.Name : cls.DisplayName) + "' has " + classTotal + " instances, more than the 200 this action allows. Narrow it with a group, or use a maintenance schedule.", 400);
                // Distinct and Take keep the list within the 200 the checks below assume.
                ids = classMatches.Select(o => o.Id).Distinct().Take(200).ToList();
            }
            if (ids.Count == 0) return JsonError("No objects selected.", 400);
            if (!ObjectsInScope(ids)) return JsonError("One or more objects are outside your scope.", 403);
            if (!CanWriteObjects(ids, ScomTier.RectifyScomUser, new[] { "MonitoringObject_MaintenanceMode__Set" })) return ReadOnlyHere(ScomTier.RectifyScomUser);
            // Ten or more objects need a confirmation token bound to the action type and the
            // object count.
            if (ids.Count >= 10)
            {
                var gated = RequireConfirmToken(body, "BulkObjectAction:" + type, ids.Count);
                if (gated != null) return gated;
            }

            // The default of 60 minutes is clamped to 5..43200; an endUtc overrides it with the
            // rounded minutes from now, e.g. two hours ahead gives 120, three minutes ahead is
            // refused, and more than 30 days is capped at 43200.
            var minutes = Math.Max(5, Math.Min(PulseJson.Int(body, "minutes", 60), 43200));
            var ends = Db.Parse(PulseJson.Str(body, "endUtc"));
            if (ends != null)
            {
                var m = (int)Math.Round((ends.Value - DateTime.UtcNow).TotalMinutes);
                if (m < 5) return JsonError("That end time is in the past (or less than five minutes away).", 400);
                minutes = Math.Min(m, 43200);
            }
            // Start carries reason (default PlannedOther), comment and recursive (default true);
            // stop carries recursive only when the body sent it, otherwise an empty object.
            var payload = type == "StartMaintenance"
                ? PulseJson.Serialize(new { minutes, reason = PulseJson.Str(body, "reason", "PlannedOther"),
                    comment = PulseJson.Str(body, "comment"), recursive = PulseJson.Bool(body, "recursive", true) })
                : (body.ContainsKey("recursive") ? PulseJson.Serialize(new { recursive = PulseJson.Bool(body, "recursive", true) }) : "{}");

            // Ids with no matching object are skipped silently, so total can be lower than the
            // number of ids checked above.
            var byId = ObjectRepository.ByIds(ids).ToDictionary(o => o.Id);
            var actionIds = new List<long>();
            foreach (var id in ids)
            {
                if (!byId.TryGetValue(id, out var o)) continue;
                var actionId = Enqueue(type, id, o.DisplayName, payload);
                actionIds.Add(actionId);
                if (type == "StartMaintenance")
                    ObjectRepository.SetMaintenanceOptimistic(id, true, DateTime.UtcNow.AddMinutes(minutes), actionId);
                else
                    ObjectRepository.SetMaintenanceOptimistic(id, false, null, actionId);
            }
            return JsonOk(new { ok = true, actionIds, total = actionIds.Count });
        }

        /// <summary>
        /// Status of the listed actions — the requesting user's own, or any
        /// of them for an admin. The click-confirmation poller's read path.
        /// </summary>
        [HttpGet]
        public ActionResult ActionsStatus(string ids)
        {
            // The per-row RequestedBy filter below is the real boundary;
            // this is the cheapest first gate on top.
            var gate = RequireRead();
            if (gate != null) return gate;
            // Parsing drops non-numeric and non-positive parts and caps the list at 200, e.g.
            // "12,abc,0,15" looks up 12 and 15; ids with no stored action vanish from the result.
            var rows = (ids ?? "").Split(',').Select(s => { long v; return long.TryParse(s, out v) ? v : 0L; })
                .Where(v => v > 0).Take(200).Select(ActionRepository.Get)
                .Where(a => a != null && (CurrentUser.IsAdmin
                    || a.RequestedBy.Equals(CurrentUser.Name, StringComparison.OrdinalIgnoreCase)))
                .Select(ActionVm.From).ToList();
            return JsonOk(rows);
        }

        // -------------------------------------------------------------- json
        // One cheap round-trip for the left rail: total objects, plus the
        // breakdowns the rail headings count.
        [HttpGet]
        public ActionResult ViewCounts(string groupId = null)
        {
            var scope = CurrentScope;
            // Each count reuses the search with the rail's group and the user's scope, asking for
            // one row and keeping only the total; the helper writes these into the query it is
            // given.
            Func<ObjectQuery, long> Count = q => { q.GroupId = NullIfEmpty(groupId); q.Scope = scope; q.Limit = 1; long t; ObjectRepository.Search(q, out t); return t; };
            var all = Count(new ObjectQuery());
            var computer = Count(new ObjectQuery { Kind = "computer" });
            // The computers figure is the computer count plus the unix count.
            var computers = computer + Count(new ObjectQuery { Kind = "unix" });
            var windows = Count(new ObjectQuery { Kind = "computer" });
            var unix = Count(new ObjectQuery { Kind = "unix" });
            // The same class pattern as the Objects page's sql view.
            var sql = Count(new ObjectQuery { ClassLike = "Microsoft.SQLServer.%DBEngine" });
            // Agents are computer or unix objects that are agent-managed.
            var agents = Count(new ObjectQuery { Kinds = new List<string> { "computer", "unix" }, AgentManaged = true });
            // The groups heading counts both the group and da kinds.
            var groups = Count(new ObjectQuery { Kinds = new List<string> { "group", "da" } });
            var unhealthy = Count(new ObjectQuery { OnlyUnhealthy = true });
            var mm = Count(new ObjectQuery { OnlyInMaintenance = true });
            return JsonOk(new { all, computers, windows, unix, sql, agents, groups, unhealthy, mm });
        }

        // The comparison list behind the occurrence bar: this alert is one of many
        // raised by the same rule+target pair, and the question the page exists to
        // answer is 'am I doing anything about it?' — which needs the other
        // occurrences in front of you, not a count. Scope is re-applied through the
        // same search every other list uses, because the alert being newest is not
        // authorisation to see its neighbours.
        [HttpGet]
        public ActionResult AlertOccurrences(string id, int limit = 8)
        {
            var current = AlertRepository.Get(id);
            if (current == null) return JsonError("Not found", 404);
            if (!AlertInScope(id)) return OutOfScope();
            // 'New' is judged against the page they meant when they last looked, which is 'alerts' — this
            // search is a surrounding of it, not a page of its own.
            var lastVisit = UserRepository.LastVisit(CurrentUser.Name, "alerts");
            // One extra row is fetched so that dropping the current alert still leaves up to limit
            // others, e.g. limit 8 fetches 9, removes the current one and returns 8; overLimit is
            // the total less the current alert, never below zero.
            var page = AlertRepository.Search(new AlertQuery {
                RuleId = current.RuleId, ObjectId = current.MonitoringObjectId,
                State = "all", Sort = "newest", Limit = limit + 1, Scope = CurrentScope });
            return JsonOk(new {
                others = page.Items.Where(x => x.Id != id).Take(limit).Select(x => AlertVm.From(x, lastVisit)),
                overLimit = Math.Max(0, page.Total - 1) });
        }

        // A fetch already queued or running for the same target is reused; so is a
        // recent successful one, and a recent failure unless a retry was asked for.
        internal static FetchState FetchStateOf(IEnumerable<PulseAction> recentForTarget, string type, DateTime utcNow,
                                                string monitorId = null, bool retry = false, bool? recursive = null)
        {
            // Starts from an empty state, which tells the caller to queue a new action; matching
            // is narrowed by type, then by the payload's recursive flag (missing counts as false),
            // then by monitor id.
            var state = new FetchState();
            var matching = recentForTarget.Where(a => a.Type == type);
            if (recursive.HasValue)
                matching = matching.Where(a => PulseJson.Bool(PulseJson.Object(a.Payload), "recursive", false) == recursive.Value);
            if (monitorId != null)
            {
                Guid wanted;
                // A monitor id that is not a GUID returns the empty state; comparing parsed GUIDs
                // lets stored and requested ids differ in case or braces and still match.
                if (!Guid.TryParse(monitorId, out wanted)) return state;
                matching = matching.Where(a => {
                    Guid got;
                    return Guid.TryParse(PulseJson.Str(PulseJson.Object(a.Payload), "monitorId"), out got) && got == wanted;
                });
            }
            // Newest-first by Id, so any queued or running match is reused ahead of finished ones.
            var newestFirst = matching.OrderByDescending(a => a.Id).ToList();
            var pending = newestFirst.FirstOrDefault(a => a.Status == "Queued" || a.Status == "Running");
            if (pending != null)
            {
                state.Pending = true;
                state.Existing = pending;
                return state;
            }
            // Only the newest finished action counts: a Done one within FreshWindow is reused, a
            // Failed one within FailedWindow is reused and reported unless a retry was asked for,
            // and anything older or in another status leaves the state empty.
            foreach (var latest in newestFirst.Take(1))
            {
                if (latest.Status == "Done" && utcNow - latest.RequestedUtc < FreshWindow)
                    state.Existing = latest;
                else if (!retry && latest.Status == "Failed" && utcNow - latest.RequestedUtc < FailedWindow)
                {
                    state.Failed = latest;
                    state.Existing = latest;
                }
            }
            return state;
        }

        private static FetchState FetchStateOf(string targetId, string type, string monitorId = null, bool retry = false, bool? recursive = null)
        {
            var now = DateTime.UtcNow;
            // One timestamp serves both the history cutoff and the freshness checks; loading
            // history back to now minus FailedWindow gives the checks every action they inspect.
            return FetchStateOf(ActionRepository.RecentFetches(targetId, type, now - FailedWindow), type, now, monitorId, retry, recursive);
        }

        private ActionResult FetchOnce(string type, string targetId, string targetName, string payload, bool retry = false, bool refresh = false)
        {
            // The monitor id and the recursive flag are read only for the types that key on them,
            // using the same false default the filter in FetchStateOf applies to stored payloads.
            var monitorId = type == "FetchMonitorHistory" ? PulseJson.Str(PulseJson.Object(payload), "monitorId") : null;
            bool? recursive = type == "FetchEffectiveConfig"
                ? (bool?)PulseJson.Bool(PulseJson.Object(payload), "recursive", false)
                : null;
            var state = FetchStateOf(targetId, type, monitorId, retry, recursive);
            // refresh skips reuse of a finished action but never of a pending one; a reused
            // failure returns its Result as the error.
            if (state.Existing != null && (!refresh || state.Pending))
                return JsonOk(new { ok = true, id = state.Existing.Id, enqueued = false, status = state.Existing.Status,
                    error = state.Failed != null ? state.Failed.Result : null });
            // Otherwise a fresh action is queued and reported as Queued.
            var actionId = Enqueue(type, targetId, targetName, payload);
            return JsonOk(new { ok = true, id = actionId, enqueued = true, status = "Queued" });
        }
    }
}
