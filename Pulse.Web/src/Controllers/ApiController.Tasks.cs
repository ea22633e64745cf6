/*
 * Serves the JSON API for monitor-alert health resets, monitor history and catalog actions, object
 * detail, knowledge articles, and tasks with their runs. Write endpoints check in a fixed order:
 * tier, existence, scope, write permission, then a confirmation token where needed, so each
 * failure maps to a stable status code. Work is queued through Enqueue, whose returned action id
 * goes back to the client. Health reset needs a preview to have stored its targets in
 * HttpRuntime.Cache under ResetPlanKey(planId). An explicit-account task run hands its credentials
 * to the credential pipe before anything is queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;
using Pulse.Web.Models;

namespace Pulse.Web.Controllers {
    public partial class ApiController : PulseController {
        // ---- health reset (Operator+) -----------------------------------------------

        /// <summary>Reset monitoring-method health for selected monitor alerts. Two-step: the preview
        /// snapshots the alerts and mints a server-side token; this burns it exactly once before
        /// enacting against the exact preview set.</summary>
        [HttpPost]
        public ActionResult ResetAlertHealth() {
            // A non-null result is the ready-made denial response; null means the caller has
            // Operator tier and the request continues.
            var denied = RequireOperator();
            if (denied != null) return denied;
            var body = ReadBodyObject();
            var planId = PulseJson.Str(body, "planId", "");
            // The plan is looked up by the client-supplied planId, but the targets come only from
            // the cache entry, never from the request body. An unknown or expired id yields null
            // here.
            var targets = HttpRuntime.Cache[ResetPlanKey(planId)] as List<ResetTarget>;
            // An empty list, a missing entry or more than 10 targets are all reported as an
            // expired preview, so the client is told to preview again.
            if (targets == null || targets.Count == 0 || targets.Count > 10)
                return JsonError("Reset preview expired or was already submitted. Preview again.", 400);
            // Every target object must still exist and be in the caller's scope at submit time,
            // not just at preview time.
            if (targets.Any(t => ObjectRepository.Get(t.objectId) == null || !InScope(t.objectId)))
                return OutOfScope();
            if (!CanWriteObjects(targets.Select(t => t.objectId).ToList(), ScomTier.Operator, ActionPolicy.OperationsFor("ResetHealth")))
                return ReadOnlyHere(ScomTier.Operator); // after the scope check, so 403 ordering stays unchanged
            // The confirm token is bound to this plan id and to the target count. A token minted
            // for a different plan or a different-sized set fails here.
            var denied2 = RequireConfirmToken(body, "ResetAlertHealth:" + planId, targets.Count);
            if (denied2 != null) return denied2;
            // Remove returns the removed value, or null if another request already took it. Two
            // concurrent submits can both pass the Get above, but only one receives a non-null
            // value here, so the set is enacted once.
            if (HttpRuntime.Cache.Remove(ResetPlanKey(planId)) == null)
                return JsonError("This reset was already submitted.", 400);

            var items = new List<object>();
            // Each target is queued as its own ResetMonitor action. A failure on one target is
            // recorded in its item and the loop carries on, so the response lists every target
            // with either an action id or an error.
            foreach (var t in targets) {
                try {
                    long id = Enqueue("ResetMonitor", t.objectId, t.name, PulseJson.Serialize(new {
                        monitorId = t.monitorId
                    }));
                    items.Add(new { objectId = t.objectId, monitorId = t.monitorId, name = t.name,
                                    actionId = id, error = (string)null });
                } catch (Exception) {
                    // actionId 0 marks a target with no queued action.
                    items.Add(new { objectId = t.objectId, monitorId = t.monitorId, name = t.name,
                                    actionId = 0L,
                                    error = "Could not queue this reset. Check the action history before retrying." });
                }
            }
            return JsonOk(new { items = items });
        }

        /// <summary>Selected alert reset plan with duplicate checks.</summary>
        internal static string ResetAlertHealthTargets(IList<Alert> alerts,
            Func<string, bool> available, out List<Alert> targets) {
            // Returns null on success, or a user-facing message when the selection is rejected.
            // After an early return, targets may hold part of the selection, so callers must act
            // only on a null result.
            targets = new List<Alert>();
            // For example, an empty selection or 11 alerts are both rejected before any alert is
            // inspected.
            if (alerts.Count == 0 || alerts.Count > 10)
                return "Select between 1 and 10 open monitor alerts to reset health.";

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var alert in alerts) {
                Guid objectId, ruleId;
                // Any single unusable alert rejects the whole selection rather than being skipped.
                // Unusable means null, closed, a rule alert, already having a pending action, or
                // an object or rule id that does not parse as a Guid.
                if (alert == null || !alert.IsOpen || !alert.IsMonitorAlert
                    || alert.PendingActionId.HasValue
                    || !Guid.TryParse(alert.MonitoringObjectId, out objectId)
                    || !Guid.TryParse(alert.RuleId, out ruleId))
                    return "Select only open monitor alerts with no pending action. Rule alerts cannot reset health.";
                // The callback receives the raw object id string and decides both availability and
                // scope.
                if (!available(alert.MonitoringObjectId))
                    return "A selected alert's object is unavailable or outside your scope.";
                // Duplicates are keyed on the parsed object and rule Guids in "D" form, so
                // differently cased or formatted ids still collide. Two open alerts from the same
                // monitor on the same object produce one target, and the first one is kept.
                if (seen.Add(objectId.ToString("D") + ":" + ruleId.ToString("D")))
                    targets.Add(alert);
            }
            return null;
        }

        // ---- monitor history / actions ------------------------------------------------------------

        /// <summary>State-change timeline + recorded actions + action catalog for "Check status".</summary>
        [HttpGet]
        public ActionResult MonitorHistory(string objectId, string monitorId) {
            // Existence is checked before scope, so an unknown id gives 404 and a known but
            // out-of-scope id gives 403.
            if (ObjectRepository.Get(objectId) == null) return JsonError("Object not found.", 404);
            if (!InScope(objectId)) return JsonError("This object is outside your scope.", 403);
            Guid mid;
            // The parsed Guid only validates the id. The original string is what the repositories
            // receive.
            if (!Guid.TryParse(monitorId ?? "", out mid)) return JsonError("Invalid monitor id.", 400);

            DateTime? fetched;
            var stateChanges = MonitorRepository.StateChanges(objectId, monitorId, out fetched);
            // Cached state changes count as stale when never fetched or older than 10 minutes. The
            // fetch flags below are only reported while stale.
            bool stale = !fetched.HasValue || DateTime.UtcNow - fetched.Value > TimeSpan.FromMinutes(10);
            var st = FetchStateOf(objectId, "FetchMonitorHistory", monitorId);
            // neverFetched needs no pending and no failed fetch. For example, with a fetch 12
            // minutes ago and an idle fetch state, stale is true, so neverFetched comes out true
            // as well.
            bool pending = stale && st.Pending, neverFetched = stale && !st.Pending && st.Failed == null;

            // Only the 10 most recent action runs for this monitor on this object are returned.
            var runs = MonitorRepository.ActionRuns(objectId, monitorId, 10);
            var actions = MonitorRepository.ActionsForMonitor(monitorId);
            var monitor = CatalogRepository.GetWorkflow(monitorId);
            // monitor is null when the catalog has no workflow with this id. The history, runs and
            // actions are still returned.
            return JsonOk(new {
                monitor = monitor == null ? null : new {
                    id = monitor.Id, name = monitor.Name, pack = monitor.ManagementPack,
                    target = monitor.ClassName, enabled = monitor.Enabled },
                runs = runs.Select(r => new { id = r.Id, kind = r.Kind, action = r.ActionName,
                    status = r.Status, by = r.RequestedBy,
                    requested = Db.Fmt(r.RequestedUtc), completed = Db.Fmt(r.CompletedUtc),
                    output = r.Output, error = r.Error }),
                stateChanges = stateChanges.Select(c => new {
                    id = c.Id, timeUtc = Db.Fmt(c.TimeUtc),
                    oldState = c.OldState, newState = c.NewState,
                    oldOperational = c.OldOperationalState, newOperational = c.NewOperationalState,
                    context = MonitorContext.Summarise(c.Context) }),
                fetchedUtc = Db.Fmt(fetched), fetching = pending, neverFetched,
                fetchFailed = stale && st.Failed != null ? st.Failed.Result : null,
                actions = actions.Select(a => new { id = a.Id, kind = a.Kind, label = a.Label,
                    description = a.Description, pack = a.ManagementPack,
                    onState = a.ExecuteOnState, resetMonitor = a.ResetMonitor,
                    enabled = a.Enabled, timeoutSeconds = a.TimeoutSeconds })
            });
        }

        /// <summary>Run one catalog diagnostic or recovery for one monitor's object.
        /// Server-side re-verification: the action must belong to the named monitor. Queued.</summary>
        [HttpPost]
        public ActionResult RunMonitorAction() {
            // Unlike the GET endpoints above, running an action requires Operator tier before
            // anything else is read.
            var denied = RequireOperator();
            if (denied != null) return denied;
            var body = ReadBodyObject();
            var objectId = PulseJson.Str(body, "objectId", "");
            var monitorId = PulseJson.Str(body, "monitorId", "");
            var actionId = PulseJson.Str(body, "actionId", "");

            var subject = ObjectRepository.Get(objectId);
            if (subject == null) return JsonError("Object not found.", 404);
            if (!InScope(objectId)) return JsonError("This object is outside your scope.", 403);
            var action = MonitorRepository.GetAction(actionId);
            if (action == null)
                return JsonError("Diagnostic or recovery not found. Refresh the catalog and try again.", 404);
            // The action's owning monitor is compared, ignoring case, with the monitor named in
            // the request. This keeps a client from pairing an action with a monitor it does not
            // belong to.
            if (!string.Equals(action.MonitorId, monitorId, StringComparison.OrdinalIgnoreCase))
                return JsonError("That action does not belong to this monitor.", 400);
            // Any kind other than "recovery" is treated as a diagnostic. The flag picks both the
            // write-permission operation and the queued action type, so the two always agree.
            bool recovery = string.Equals(action.Kind, "recovery", StringComparison.OrdinalIgnoreCase);
            if (!CanWriteObject(objectId, ScomTier.Operator,
                ActionPolicy.OperationsFor(recovery ? "RunRecovery" : "RunDiagnostic")))
                return ReadOnlyHere(ScomTier.Operator);

            // The payload carries only the ids. The label combines the object's display name with
            // the action label for the action list.
            long id = Enqueue(recovery ? "RunRecovery" : "RunDiagnostic", objectId,
                subject.DisplayName + " · " + action.Label,
                PulseJson.Serialize(new { monitorId = monitorId, actionId = actionId }));
            return JsonOk(new { queued = true, actionId = id, kind = action.Kind, label = action.Label });
        }

        /// <summary>
        /// Returns the object's cached detail key/value pairs with fetch flags, treating the cache
        /// as stale after one hour.
        /// </summary>
        [HttpGet]
        public ActionResult ObjectDetail(string objectId) {
            if (ObjectRepository.Get(objectId) == null) return JsonError("Object not found.", 404);
            if (!InScope(objectId)) return OutOfScope();
            DateTime? fetched;
            var detail = MonitorRepository.Detail(objectId, out fetched);
            // "Fetching" only while it matters: not fetched yet, or more than an hour old.
            bool stale = !fetched.HasValue || DateTime.UtcNow - fetched.Value > TimeSpan.FromHours(1);
            // Fetching vs unavailable-after-failure vs simply not fetched yet.
            var st = FetchStateOf(objectId, "FetchObjectDetail");
            // Here neverFetched ignores whether an earlier fetch failed, unlike MonitorHistory.
            bool pending = stale && st.Pending, neverFetched = stale && !st.Pending;
            // The "_fetched" entry is dropped so it never appears among the returned pairs; its
            // value is reported through fetchedUtc instead.
            detail.Remove("_fetched");
            return JsonOk(new {
                detail = detail.Select(kv => new { key = kv.Key, value = kv.Value }),
                fetchedUtc = Db.Fmt(fetched),
                fetching = pending, neverFetched
            });
        }

        // ---- knowledge ----------------------------------------------------------------------------

        [HttpGet]
        public ActionResult Knowledge(string ruleId) {
            // Knowledge needs only monitoring access, not Operator tier.
            var denied = RequireMonitoringAccess();
            if (denied != null) return denied;
            // An empty rule id returns empty html with neverFetched false, without reading the
            // repository.
            if (string.IsNullOrEmpty(ruleId)) return JsonOk(new { html = "", neverFetched = false });
            ScomKnowledge k = MonitorRepository.Knowledge(ruleId);
            // When the stored article needs no refresh, it is returned directly with no
            // fetch-state lookup. Html is always sanitized before it leaves the server.
            if (!MonitorRepository.KnowledgeNeedsRefresh(k, DateTime.UtcNow))
                return JsonOk(new { html = KnowledgeHtml.Sanitize(k.Html),
                    fetchedUtc = Db.Fmt(k.FetchedUtc), fetching = false, fetchFailed = false });
            // Fetch state is keyed by the rule id for knowledge, not by an object id.
            var st = FetchStateOf(ruleId, "FetchKnowledge");
            return JsonOk(new { html = k == null ? "" : KnowledgeHtml.Sanitize(k.Html),
                fetchedUtc = k == null ? null : Db.Fmt(k.FetchedUtc),
                fetching = st.Pending, fetchFailed = !st.Pending && st.Failed == null,
                failedResult = st.Failed == null ? (string)null : st.Failed.Result });
        }

        // ---- Tasks --------------------------------------------------------------------------------

        /// <summary>Tasks runnable on the selected objects (plus, for a single computer, tasks hosted
        /// onto it), a running history for a single object, and the console tasks recorded for the
        /// selection in the snapshot DB.</summary>
        [HttpGet]
        public ActionResult Tasks(string objectId, string objectIds = null, bool includeHosted = true) {
            var ids = new List<string>();
            // A non-empty objectIds list takes precedence over objectId, and empty entries from
            // stray commas are dropped.
            if (!string.IsNullOrEmpty(objectIds)) ids.AddRange(objectIds.Split(',').Where(s => s.Length > 0));
            else if (!string.IsNullOrEmpty(objectId)) ids.Add(objectId);
            // Duplicate ids are removed and anything beyond 500 is silently cut off rather than
            // rejected.
            ids = ids.Distinct().Take(500).ToList();
            if (ids.Count == 0) return JsonError("objectId(s) required.", 400);
            if (!ObjectsInScope(ids)) return OutOfScope();

            var tasks = TaskRepository.ForAllObjects(ids);
            var allowed = CurrentUser.TaskIds; // null = unconstrained; else the role's scoped-task set
            // When the role limits tasks, direct tasks are filtered to that set. The same set is
            // applied to hosted tasks below.
            if (allowed != null) tasks = tasks.Where(t => allowed.Contains(t.Id)).ToList();
            var direct = tasks.Select(TaskVm.From).ToList();

            var hosted = new List<object>();
            // Hosted tasks belong to another object; only compute the owning computer for a single select.
            if (ids.Count == 1 && includeHosted) {
                // Hosted tasks are looked up through the object's HostComputer, and only when the
                // single selected object is of kind "computer" or "unix".
                var thisObj = ObjectRepository.Get(ids[0]);
                if (thisObj != null && (thisObj.Kind == "computer" || thisObj.Kind == "unix"))
                    foreach (var h in TaskRepository.ForHostedObjects(thisObj.HostComputer, 300))
                        if (allowed == null || allowed.Contains(h.Task.Id))
                            hosted.Add(new { task = TaskVm.From(h.Task), objectId = h.ObjectId,
                                             objectName = h.ObjectName, className = h.ClassDisplayName });
            }

            // Run history is only returned for a single object, capped at 6 runs. A multi-select
            // gets an empty list.
            var runs = ids.Count == 1 ? TaskRepository.RunsForObject(ids[0], 6) : new List<TaskRun>();
            var consoleTasks = TaskRepository.ConsoleTasksForObjects(ids).Select(t => new {
                id = t.Id, label = t.Label, description = t.Description,
                pack = t.ManagementPack, category = t.Category, application = t.Application
            }).ToList();
            // Why the list is empty, when it is: an object whose class is in no imported pack cannot
            // have tasks *recorded* for it.
            bool classUnknown = false;
            // Explained only when a single object has no direct tasks: its class id is set but
            // missing from the catalog.
            if (ids.Count == 1 && direct.Count == 0) {
                var o = ObjectRepository.Get(ids[0]);
                classUnknown = o != null && !string.IsNullOrEmpty(o.ClassId)
                    && CatalogRepository.GetClass(o.ClassId) == null;
            }
            return JsonOk(new {
                tasks = direct,
                hosted = hosted,
                runs = runs.Select(TaskRunVm.From),
                consoleTasks = consoleTasks,
                snapshotClassUnknown = classUnknown
            });
        }

        /// <summary>Why the given account mode cannot run this task on these targets, or null when it can.</summary>
        private string TaskAccountProblem(string mode, string taskId, IList<string> targets) {
            // The scope filter is rebuilt from the current user on every call, so account checks
            // follow the user's current role bounds and group membership.
            var scope = new ScopeFilter {
                RoleBounded = CurrentUser.ScopeBounded,
                Clauses = CurrentUser.ScopeClauses,
                OwnGroupIds = CurrentUser.OwnGroupIds
            };
            // The rules also depend on whether the user holds TuningOps tier and whether
            // predefined accounts are enabled.
            return TaskAccountRules.Problem(mode, taskId, targets, scope,
                CurrentUser.HasTier(ScomTier.TuningOps), TaskAccountRules.PredefinedEnabled());
        }
        /// <summary>Connection seam: tests can override it; production sends the deposit through the
        /// credential pipe.</summary>
        protected virtual void SendTaskCredentials(CredentialPipe.Deposit deposit) =>
            CredentialPipe.Send(deposit, 3000);

        /// <summary>Explicit-account affordance gate: which account modes the run prompt may offer for
        /// these targets, and why not.</summary>
        [HttpGet]
        public ActionResult TaskAccountOptions(string taskId, string objectIds) {
            var denied = RequireOperator();
            if (denied != null) return denied;
            // Taking 201 lets an over-long list be detected. For example, 250 distinct ids become
            // 201 here and are rejected below instead of being silently trimmed.
            var ids = (objectIds ?? "").Split(',').Where(x => x.Length > 0).Distinct().Take(201).ToList();
            if (ids.Count == 0 || ids.Count > 200) return JsonError("Choose between 1 and 200 targets.", 400);
            if (!ObjectsInScope(ids)) return OutOfScope();
            if (TaskRepository.GetTask(taskId) == null) return JsonError("Task not found.", 404);
            var configuredProblem = TaskAccountProblem("configured", taskId, ids);
            var explicitProblem = TaskAccountProblem("explicit", taskId, ids);
            // Over plain HTTP the explicit mode is always refused with this reason, overriding
            // whatever the rules returned.
            if (!Request.IsSecureConnection) explicitProblem = "Open SCOM Pulse over HTTPS to supply task credentials.";
            return JsonOk(new {
                configuredAllowed = configuredProblem == null,
                explicitAllowed = explicitProblem == null,
                configuredReason = configuredProblem,
                explicitReason = explicitProblem
            });
        }

        /// <summary>Run a task against one or more objects. Every selected object gets a task run with
        /// the same batch id; the batch is queued as one action.</summary>
        [HttpPost]
        public ActionResult RunTask() {
            var denied = RequireOperator();
            if (denied != null) return denied;
            var body = ReadBodyObject();
            var task = TaskRepository.GetTask(PulseJson.Str(body, "taskId", ""));
            if (task == null) return JsonError("Task not found.", 404);
            // A null TaskIds leaves the role unconstrained. Otherwise the task must be in the
            // role's set.
            if (CurrentUser.TaskIds != null && !CurrentUser.TaskIds.Contains(task.Id))
                return JsonError("This task is outside your SCOM user role's task scope.", 403);
            List<string> ids;
            // A non-null result is the error response for a malformed or oversized id list, with
            // 200 as the limit.
            var badIds = IdListExact(body, "objectIds", 200, out ids);
            if (badIds != null) return badIds;
            if (ids.Count == 0) return JsonError("No target objects.", 400);
            if (!ObjectsInScope(ids)) return JsonError("One or more objects are outside your scope.", 403);
            if (!CanWriteObjects(ids, ScomTier.Operator, new[] { "Task__Execute" }))
                return ReadOnlyHere(ScomTier.Operator);
            if (!TaskAllowedOn(task.Id, ids)) return JsonError(
                "This task is outside your SCOM user role's task scope for one or more of the selected objects.", 403);
            // Client-sent task snapshots are advisory only; every id is enumerated server-side.
            var allowedTargets = new HashSet<string>(TaskRepository.ForAllObjects(ids).Select(t => t.Id), StringComparer.OrdinalIgnoreCase);
            // When the set lacks the task, each id is queried alone to name the objects it does
            // not apply to. The message lists at most 5 names, adding "…" when more were rejected.
            // For example, 7 rejected of 12 gives five names followed by "…".
            if (!allowedTargets.Contains(task.Id)) {
                var rejected = ids.Where(oid => !TaskRepository.ForAllObjects(new[] { oid }).Any(t => t.Id == task.Id)).ToList();
                var rejectedNames = ObjectRepository.ByIds(rejected.Take(5).ToList())
                    .Select(o => o.DisplayName).ToList();
                return JsonError("'" + task.DisplayName + "' targets " + (string.IsNullOrEmpty(task.TargetClassName) ? "another class" :
                    task.TargetClassName) + " and does not apply to " + rejected.Count + " of the " + ids.Count +
                    " selected object(s)" + (rejectedNames.Count > 0 ? ": " + string.Join(", ", rejectedNames) +
                    (rejected.Count > rejectedNames.Count ? ", …" : "") : "") + ". SCOM would reject the whole batch, so nothing was submitted.", 400);
            }

            // A confirm token is required for guarded task names or for batches of 10 or more
            // targets. It is bound to the task id and the target count.
            if (TaskGuards.For(task.Name) != null || ids.Count >= 10) {
                var denied2 = RequireConfirmToken(body, "RunTask:" + task.Id, ids.Count);
                if (denied2 != null) return denied2;
            }

            // empty, so posting {} relays nothing.
            var parameters = new Dictionary<string, string>();
            // Only a JSON object under "parameters" is read. Each value is stringified, with null
            // becoming an empty string.
            if (body.ContainsKey("parameters") && body["parameters"] is Dictionary<string, object>)
                foreach (var kv in (Dictionary<string, object>)body["parameters"])
                    parameters[kv.Key] = kv.Value == null ? "" : kv.Value.ToString();
            var batch = Guid.NewGuid().ToString("N");
            // Parameter names are checked before any account handling, so a rejected name fails
            // before credentials are sent.
            string paramProblem = TaskAccountRules.ParameterProblem(parameters.Keys);
            if (paramProblem != null) return JsonError(paramProblem, 400);
            // The account mode defaults to "configured" and is re-checked here, because the
            // options from TaskAccountOptions may be outdated by the time of the POST.
            string accountMode = PulseJson.Str(body, "accountMode", "configured");
            string liveProblem = TaskAccountProblem(accountMode, task.Id, ids);
            if (liveProblem != null) return JsonError(liveProblem, 403);
            string credentialBlock = "", credentialHandle = "";
            // Explicit mode needs HTTPS, a parseable account and a non-empty password. The
            // password is removed from the request body as soon as it is read.
            if (accountMode == "explicit") {
                if (!Request.IsSecureConnection)
                    return JsonError("Open SCOM Pulse over HTTPS to supply task credentials.", 403);
                string domain, user, accountError;
                if (!TaskAccountRules.TryParseAccount(PulseJson.Str(body, "account", ""), out domain, out user, out accountError))
                    return JsonError(accountError, 400);
                string password = PulseJson.Str(body, "password", "");
                body.Remove("password");
                if (password.Length == 0) return JsonError("Enter the account's password.", 400);
                credentialBlock = domain.Length == 0 ? user : domain + "\\" + user;
                credentialHandle = Guid.NewGuid().ToString("N");
                try {
                    // The deposit carries the batch id, linking the stored credentials to this
                    // run.
                    SendTaskCredentials(new CredentialPipe.Deposit {
                        handle = credentialHandle, domain = domain, user = user, password = password,
                        requestedBy = CurrentUser.Name, purpose = "task", batchId = batch });
                } catch {
                    // A failed send returns 503 before any run rows or actions exist, so the user
                    // must re-enter the password.
                    return JsonError("The service could not accept task credentials. Check that it is running, then re-enter the password. Nothing was queued.", 503);
                } finally {
                    password = null;
                }
            }
            // Removed again so the password is not left in the body whichever mode was chosen.
            body.Remove("password");
            // ByIds may not return every id. Missing objects fall back to their raw id as the
            // display name below.
            var byObject = ObjectRepository.ByIds(ids).ToDictionary(o => o.Id);
            var runIds = new List<long>();
            var items = new List<object>();
            foreach (var oid in ids) {
                ScomObject o; string objectName = byObject.TryGetValue(oid, out o) ? o.DisplayName : oid;
                // One run row per target, all sharing the batch id and the serialized parameters.
                long runId = TaskRepository.CreateRun(task.Id, task.DisplayName, oid, objectName,
                                                      batch, CurrentUser.Name, PulseJson.Serialize(parameters));
                runIds.Add(runId);
                items.Add(new { runId = runId, objectId = oid });
            }
            // The first target names the action. For example, three targets on an object named
            // Web01 give "<task> on Web01 (+2 more)".
            string ctx = byObject.ContainsKey(ids[0]) ? byObject[ids[0]].DisplayName : ids[0];
            long actionId = Enqueue("RunTask", ids[0], task.DisplayName + " on " + ctx +
                (ids.Count > 1 ? " (+" + (ids.Count - 1) + " more)" : ""),
                PulseJson.Serialize(new { taskId = task.Id, targets = items, parameters = parameters,
                    batchId = batch, accountMode = accountMode, account = credentialBlock,
                    credentialHandle = credentialHandle }));
            TaskRepository.SetActionId(runIds, actionId); // actionId not known until after the INSERT
            // The response returns the single action id, the batch id, and the run ids in target
            // order.
            return JsonOk(new { queued = true, actionId = actionId, batchId = batch, runs = runIds });
        }

        /// <summary>
        /// Lists task runs by batch, by object, or most recent, optionally only the caller's own,
        /// then filters them to the caller's scope.
        /// </summary>
        [HttpGet]
        public ActionResult TaskRuns(string objectId = null, string batchId = null, int limit = 20, bool mine = false) {
            if (!string.IsNullOrEmpty(objectId) && !InScope(objectId)) return OutOfScope();
            List<TaskRun> runs;
            // Batch lookups take no limit. The object and recent queries cap limit at 200.
            if (!string.IsNullOrEmpty(batchId)) runs = TaskRepository.RunsForBatch(batchId);
            else if (!string.IsNullOrEmpty(objectId)) runs = TaskRepository.RunsForObject(objectId, Math.Min(limit, 200));
            else runs = TaskRepository.RecentRuns(Math.Min(limit, 200), mine ? CurrentUser.Name : null);
            // For scoped users, scope is evaluated once per distinct object id, and runs on
            // out-of-scope objects are dropped. A batch lookup can therefore come back shorter
            // than the batch.
            if (CurrentUser.IsScoped && runs.Count > 0) {
                var ok = new HashSet<string>(runs.Select(r => r.ObjectId).Distinct().Where(oid => InScope(oid)));
                runs = runs.Where(r => ok.Contains(r.ObjectId)).ToList();
            }
            return JsonOk(runs.Select(TaskRunVm.From).ToList());
        }
    }
}
