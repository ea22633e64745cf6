/*
 * Serves the JSON endpoints for agent administration: one AgentAction dispatcher for approving or
 * rejecting pending entries, update, repair, uninstall, assign, the proxy flag and failover reads,
 * plus the push wizard's server list, preflight check, push and domain discovery. The write paths
 * follow one order: permission check, id parsing and dedupe, lookup, a group-scope check through
 * AgentScopeProblem, a confirmation token once five or more targets are affected, then queuing
 * through Enqueue or StartAgentJob. Preflight sorts each push candidate into invalid, managed,
 * management server or gateway, pending or ok, and both AgentPushCheck and AgentPush run it over
 * parsed input.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;

namespace Pulse.Web.Controllers
{
    /// <summary>
    /// JSON endpoints.
    /// </summary>
    public partial class ApiController : PulseController
    {
        /// <summary>
        /// Returns null when the caller's role may act on every given agent, or a 403 JSON error
        /// otherwise; callers return any non-null result at once.
        /// </summary>
        private ActionResult AgentScopeProblem(string type, IEnumerable<ScomAgentInfo> agents)
        {
            // A null scope means the role is not limited to groups, so the host check below is
            // skipped entirely.
            var scope = WriteScope(ScomTier.None, ActionPolicy.OperationsFor(type));
            if (scope == null) return null;
            // A null list and a null HostObjectId both become empty, so an agent with no host
            // object fails the length test below instead of slipping past the scope count.
            var hosts = (agents ?? new ScomAgentInfo[0]).Select(a => a.HostObjectId ?? "").ToList();
            // Duplicates are counted once, because several agents may share a host: three agents
            // on two hosts pass only if CountInScope returns 2. With a limited scope, an empty
            // list never passes, which is how approve and reject (called with null) end up needing
            // an unlimited role.
            if (hosts.Count > 0 && hosts.All(h => h.Length > 0) && ObjectRepository.CountInScope(hosts, scope) == hosts.Distinct().Count())
                return null;
            // No agent at all: a pending agent is not in any monitoring group yet, so it cannot
            // match a group-limited role — say so instead of "agents outside your groups".
            return JsonError(hosts.Count == 0 ? "The SCOM user role that grants you this is limited to certain groups, and a pending agent is not in any group yet. It needs a role that is not limited to groups."
                : "One or more of these agents are outside the groups of the SCOM user role that grants you this.", 403);
        }

        /// <summary>Agent administration: approve or reject pending entries, update, repair, uninstall, assign, proxy flag and failover read.</summary>
        [HttpPost]
        public ActionResult AgentAction()
        {
            // The body carries type and id for single-agent actions and an ids list for batch
            // actions; an empty ids list falls back to id in each batch case.
            var body = ReadBodyObject();
            var type = PulseJson.Str(body, "type");
            var id = PulseJson.Str(body, "id");
            // Permission is checked per action type before any lookup, so an unknown type without
            // a grant is refused here rather than reaching the default branch.
            var blocked = RequireAction(type, "Agent administration");
            if (blocked != null) return blocked;
            switch (type)
            {
                case "ApproveAgent":
                case "RejectAgent":
                {
                    // For these two cases, id names a pending management entry, not an agent.
                    var pending = AdminRepository.PendingAgent(id);
                    if (pending == null) return JsonError("Pending action not found.", 404);
                    // Only manual-approval entries can be approved; update, failed-update and
                    // other entries are pointed to the action that can clear them. Reject accepts
                    // any entry type.
                    if (type == "ApproveAgent" && pending.Type != "ManualApproval")
                        return JsonError("A '" + pending.Type + "' entry cannot be approved — "
                            + (pending.Type == "UpdateAgent" || pending.Type == "UpdateFailed" ? "use Update agent (the console's Update Agents task), or Reject to clear it." : "re-run the push or repair for " + pending.Name + ", or Reject to clear the entry."), 400);
                    // There is no agent yet to test, so this passes only for a role without group
                    // limits.
                    var blocked2 = AgentScopeProblem(type, null);
                    if (blocked2 != null) return blocked2;
                    long jobId = Enqueue(type, id, pending.Name, "{}");
                    return JsonOk(new { ok = true, jobId });
                }
                case "UpdateAgents":
                {
                    // Reading 201 ids, one over the 200 cap, is what lets the count check two
                    // lines down see a list that is too long.
                    var updateIds = AgentLifecycle.DedupeIds(IdList(body, "ids", 201));
                    if (updateIds.Count == 0 && id.Length > 0) updateIds.Add(id);
                    if (updateIds.Count > 200) return JsonError("At most 200 agents per update; split the list.", 400);
                    var updateTargets = new List<ScomAgentInfo>();
                    foreach (var x in updateIds)
                    {
                        // An id may be an agent id or a pending entry id; the latter is resolved
                        // to the agent its computer name matches, and ids that resolve to neither
                        // are dropped.
                        var a = AdminRepository.Agent(x) ?? AgentByPendingId(x);
                        // Two different ids, such as an agent id and a pending id for the same
                        // computer, can resolve to one agent, so targets are deduped again by
                        // agent Id, ignoring case.
                        if (a != null && updateTargets.All(g => !string.Equals(g.Id, a.Id, System.StringComparison.OrdinalIgnoreCase))) updateTargets.Add(a);
                    }
                    if (updateTargets.Count == 0) return JsonError("Agent not found — the computer this pending entry names is not in the agent inventory. Refresh the inventory and try again.", 404);
                    var blocked2 = AgentScopeProblem(type, updateTargets);
                    if (blocked2 != null) return blocked2;
                    // Five matches the autoBatch value that AgentPushServers reports; from five
                    // targets on, the request must carry a confirm token bound to this action and
                    // count.
                    if (updateTargets.Count >= 5)
                    {
                        var confirm = RequireConfirmToken(body, "UpdateAgents", updateTargets.Count);
                        if (confirm != null) return confirm;
                    }
                    List<AgentPushTarget> updateRows = updateTargets.Select(a => new AgentPushTarget
                    {
                        Input = a.Id, Name = a.Name, Stage = "Queued", Preflight = "ok"
                    }).ToList();
                    // The first target's primary server is passed for the whole job, even when the
                    // targets have different primaries.
                    return StartAgentJob("update", body, updateRows, updateTargets[0].PrimaryServer,
                        updateTargets.Count == 1 ? "Update agent on " + updateTargets[0].Name : "Update " + updateTargets.Count + " agents");
                }
                case "RepairAgent":
                {
                    // Repair reads up to 200 ids, the same batch cap
                    // that AgentPushServers reports.
                    var repairIds = AgentLifecycle.DedupeIds(IdList(body, "ids", 200));
                    if (repairIds.Count == 0 && id.Length > 0) repairIds.Add(id);
                    // Unknown ids are dropped silently; only an empty result is an error.
                    var repairTargets = repairIds.Select(AdminRepository.Agent).Where(a => a != null).ToList();
                    if (repairTargets.Count == 0) return JsonError("Agent not found.", 404);
                    var blocked2 = AgentScopeProblem(type, repairTargets);
                    if (blocked2 != null) return blocked2;
                    if (repairTargets.Count >= 5)
                    {
                        var confirm = RequireConfirmToken(body, "RepairAgent", repairTargets.Count);
                        if (confirm != null) return confirm;
                    }
                    List<AgentPushTarget> rows = repairTargets.Select(a => new AgentPushTarget
                    {
                        Input = a.Id, Name = a.Name, Stage = "Queued", Preflight = "ok"
                    }).ToList();
                    return StartAgentJob("repair", body, rows, repairTargets[0].PrimaryServer,
                        repairTargets.Count == 1 ? "Repair " + repairTargets[0].Name : "Repair " + repairTargets.Count + " agents");
                }
                case "UninstallAgents":
                {
                    var uninIds = AgentLifecycle.DedupeIds(IdList(body, "ids", 201));
                    if (uninIds.Count == 0 && id.Length > 0) uninIds.Add(id);
                    // The first uninstall check sees only the ids, before any lookup.
                    var preBlock = AgentLifecycle.UninstallProblem(uninIds);
                    if (preBlock != null) return JsonError(preBlock, 400);
                    var uninTargets = uninIds.Select(AdminRepository.Agent).Where(a => a != null).ToList();
                    if (uninTargets.Count == 0) return JsonError("Agent not found.", 404);
                    var blocked2 = AgentScopeProblem(type, uninTargets);
                    if (blocked2 != null) return blocked2;
                    // Names of up to 500 management servers and gateways, so the second check can
                    // compare the resolved targets against computers that host a management role.
                    var hosted = AdminRepository.HealthServices(null, 500, 0, false)
                        .Where(h => h.Kind != "agent").Select(h => h.Name).ToList();
                    var uninBlock = AgentLifecycle.UninstallProblem(uninIds, uninTargets, hosted);
                    if (uninBlock != null) return JsonError(uninBlock, 400);
                    if (uninTargets.Count >= 5)
                    {
                        var confirm = RequireConfirmToken(body, "UninstallAgents", uninTargets.Count);
                        if (confirm != null) return confirm;
                    }
                    List<AgentPushTarget> rows = uninTargets.Select(a => new AgentPushTarget
                    {
                        Input = a.Id, Name = a.Name, Stage = "Queued", Preflight = "ok"
                    }).ToList();
                    return StartAgentJob("uninstall", body, rows, uninTargets[0].PrimaryServer,
                        uninTargets.Count == 1 ? "Uninstall agent from " + uninTargets[0].Name : "Uninstall " + uninTargets.Count + " agents");
                }
                case "AssignAgents":
                {
                    var asIds = AgentLifecycle.DedupeIds(IdList(body, "ids", 201));
                    if (asIds.Count == 0 && id.Length > 0) asIds.Add(id);
                    // The primary choice and the id list are validated together before any agent
                    // is looked up.
                    var asBlock = AgentLifecycle.AssignProblem(PulseJson.Str(body, "primaryId"), asIds);
                    if (asBlock != null) return JsonError(asBlock, 400);
                    var asTargets = asIds.Select(AdminRepository.Agent).Where(a => a != null).ToList();
                    if (asTargets.Count == 0) return JsonError("Agent not found.", 404);
                    // Scope ALL the named agents, not just the primary.
                    var blocked2 = AgentScopeProblem(type, asTargets);
                    if (blocked2 != null) return blocked2;
                    if (asTargets.Count >= 5)
                    {
                        var confirm = RequireConfirmToken(body, "AssignAgents", asTargets.Count);
                        if (confirm != null) return confirm;
                    }
                    List<AgentPushTarget> rows = asTargets.Select(a => new AgentPushTarget
                    {
                        Input = a.Id, Name = a.Name, Stage = "Queued", Preflight = "ok"
                    }).ToList();
                    // No server is passed for assignment; the title uses primaryName from the body
                    // as given, while primaryId was what got validated.
                    return StartAgentJob("assign", body, rows, null,
                        asTargets.Count == 1
                            ? "Assign " + asTargets[0].Name + " to " + PulseJson.Str(body, "primaryName")
                            : "Assign " + asTargets.Count + " agents to " + PulseJson.Str(body, "primaryName"));
                }
                case "SetAgentProxy":
                {
                    // The proxy flag applies to exactly one agent, named by id.
                    var agent = AdminRepository.Agent(id);
                    if (agent == null) return JsonError("Agent not found.", 404);
                    var blocked2 = AgentScopeProblem(type, new[] { agent });
                    if (blocked2 != null) return blocked2;
                    var enabled = PulseJson.Bool(body, "enabled");
                    // The job is queued first so its id exists when the flag change is recorded
                    // against it below.
                    long jobId = Enqueue(type, agent.Id, agent.Name, PulseJson.Serialize(new { enabled }));
			Pulse.Data.AdminRepository.SetAgentProxyFlag(agent.Id, enabled, jobId);
                    return JsonOk(new { ok = true, jobId });
                }
                case "FetchAgentFailovers":
                {
                    // Unlike the other batch cases, there is no fallback to id: at least one entry
                    // in ids is required.
                    var namedFo = AgentLifecycle.DedupeIds(IdList(body, "ids", 201));
                    if (namedFo.Count == 0) return JsonError("Pick at least one agent.", 400);
                    if (namedFo.Count > 200) return JsonError("At most 200 agents per read; split the list.", 400);
                    // Resolve before enqueue: only ids that name a known agent are queued.
                    var foundFo = namedFo.Where(x => AdminRepository.Agent(x) != null).ToList();
                    if (foundFo.Count == 0) return JsonError("Agent not found.", 404);
                    // The job target is the literal "agents" and its label is a count, such as "1
                    // agent" or "12 agents".
                    long jobId = Enqueue("FetchAgentFailovers", "agents",
                        foundFo.Count + " agent" + (foundFo.Count == 1 ? "" : "s"),
                        PulseJson.Serialize(new { ids = foundFo }));
                    // live is returned as true only on this path.
                    return JsonOk(new { ok = true, jobId, live = true });
                }
                default:
                    return JsonError("Unknown action type.", 400);
            }
        }

        /// <summary>
        /// Deployment wizard: the management servers and gateways to push from, plus the
        /// service account's live state.
        /// </summary>
        [HttpGet]
        public ActionResult AgentPushServers()
        {
            // Read access is checked under its own permission rather than through RequireAction.
            var viewBlocked = RequireAdministrationRead("Agent deployment", "Agent__Get");
            if (viewBlocked != null) return viewBlocked;
            // Only non-agent health services are listed, limited to the management servers the
            // caller may read, with management servers first and gateways after them, each group
            // sorted by name ignoring case.
            List<object> servers = AdminRepository.HealthServices(null, 500, 0, false, AdministrationReadScope("ManagementServer__Get"))
                .Where(h => h.Kind != "agent")
                .OrderBy(h => h.Kind == "managementserver" ? 0 : 1).ThenBy(h => h.Name, System.StringComparer.OrdinalIgnoreCase)
                .Select(h => (object)new { id = h.Id, name = h.Name, kind = h.Kind }).ToList();
            // The service's state and management server are read live on each request.
            var svc = ServiceStatus.Read();
            return JsonOk(new
            {
                servers,
                batchCap = 200,
                autoBatch = 5,
                canPush = CanPushAgents(CurrentUser),
                serviceState = svc.State,
                serviceManagementServer = svc.ManagementServer,
                serviceAccountLabel = "the SCOM Pulse service account (SCOM sees it, not you; your name is on the audit row)"
            });
        }

        /// <summary>Preflight a list: what each one is, and whether it needs a push at all.</summary>
        [HttpPost]
        public ActionResult AgentPushCheck()
        {
            var blocked = RequireAction("PushAgents", "Agent push");
            if (blocked != null) return blocked;
            // Free text is split into names by AgentPushInput.Parse; more than 200 are cut to the
            // first 200 and flagged with capped rather than refused.
            var names = AgentPushInput.Parse(PulseJson.Str(ReadBodyObject(), "text"));
            var capped = names.Count > 200;
            if (capped) names = names.Take(200).ToList();
            var rows = names.Select(n =>
            {
                var t = Preflight(n);
                return new { input = n, preflight = t.Preflight, summary = t.Summary, detail = t.Detail, name = t.Name };
            }).ToList();
            return JsonOk(new { targets = rows, capped, batchCap = 200, autoBatch = 5 });
        }

        // A pending entry names a computer; the agent it refers to is found by its full name
        // first, then by its short name.
        private static ScomAgentInfo AgentByPendingId(string pendingId)
        {
            // The pending entry must exist and carry a computer name; otherwise there is nothing
            // to match.
            var p = AdminRepository.PendingAgent(pendingId);
            if (p == null || string.IsNullOrEmpty(p.Name)) return null;
            // For "web01.corp.example" the short name is "web01"; a name without dots is its own
            // short name.
            var shortName = p.Name.Split('.')[0];
            long total;
            // Each search looks only at the first 50 results and then needs an exact match,
            // ignoring case: full name first, then the first label of each agent's name against
            // the short name.
            return AdminRepository.Agents(p.Name, 50, 0, out total).FirstOrDefault(a => string.Equals(a.Name, p.Name, System.StringComparison.OrdinalIgnoreCase))
                ?? AdminRepository.Agents(shortName, 50, 0, out total).FirstOrDefault(a => string.Equals(a.Name.Split('.')[0], shortName, System.StringComparison.OrdinalIgnoreCase));
        }
        private static AgentPushTarget Preflight(string input)
        {
            // Rows start as queued and ok; each check below that matches overwrites them and
            // returns at once, so the first match wins.
            var row = new AgentPushTarget { Input = input, Stage = "Queued", Preflight = "ok", Summary = "" };
            if (!AgentPushInput.IsValidName(input)) { row.Preflight = "invalid"; row.Stage = "Skipped"; row.Summary = "Not a valid computer name, FQDN or IPv4 address."; return row; }
            var shortName = input.Split('.')[0];
            long total;
            // An input matches a managed agent by full name, display name or IP address; a bare
            // name like "web01" also matches "web01.corp.example", but "web01.lab" never matches
            // by short name.
            var agent = AdminRepository.Agents(input, 50, 0, out total).FirstOrDefault(a => string.Equals(a.Name, input, System.StringComparison.OrdinalIgnoreCase) || string.Equals(a.DisplayName, input, System.StringComparison.OrdinalIgnoreCase) || string.Equals(a.IPAddress, input, System.StringComparison.OrdinalIgnoreCase) || (input.IndexOf('.') < 0 && string.Equals(a.Name.Split('.')[0], shortName, System.StringComparison.OrdinalIgnoreCase)));
            if (agent != null) { row.Preflight = "managed"; row.Stage = "Skipped"; row.Name = agent.Name; row.Detail = agent.Id;
                row.Summary = "Already an agent in this management group (" + (string.IsNullOrEmpty(agent.Version) ? "" : "v" + agent.Version + ", ") + "primary " + agent.PrimaryServer + ") — SCOM's discovery would not return it. Use Repair instead."; return row; }
            // Management servers and gateways are checked after agents, using the same short-name
            // rule for dotted and bare names.
            var hosted = AdminRepository.HealthServices(input, 20, 0, false).FirstOrDefault(h => h.Kind != "agent" && (string.Equals(h.Name, input, System.StringComparison.OrdinalIgnoreCase) || (input.IndexOf('.') < 0 && string.Equals(h.Name.Split('.')[0], shortName, System.StringComparison.OrdinalIgnoreCase))));
            if (hosted != null) { row.Preflight = "managementserver"; row.Stage = "Skipped"; row.Name = hosted.Name;
                row.Summary = "This is a " + (hosted.Kind == "gateway" ? "gateway" : "management server") + " — it does not take an agent."; return row; }
            // Present as a pending entry and not yet managed: let it through, but say so.
            var pending = AdminRepository.PendingAgents().FirstOrDefault(p => string.Equals(p.Name, input, System.StringComparison.OrdinalIgnoreCase) || (input.IndexOf('.') < 0 && string.Equals(p.Name.Split('.')[0], shortName, System.StringComparison.OrdinalIgnoreCase)));
            // A pending entry only adds a warning: Stage stays Queued, so the computer is still
            // pushed.
            if (pending != null) { row.Preflight = "pending"; row.Name = pending.Name;
                row.Summary = "Has a pending management action (" + pending.Type + " on " + pending.ManagementServer + "). A push will run anyway; approve or reject the pending entry first if that is what you meant."; }
            return row;
        }

        /// <summary>Queue an install with per-target result rows.</summary>
        [HttpPost]
        public ActionResult AgentPush()
        {
            var blocked = RequireAction("PushAgents", "Agent push");
            if (blocked != null) return blocked;
            var body = ReadBodyObject();
            // As in AgentAction, 201 is read so that lists over 200 can be refused instead of cut.
            var names = IdList(body, "targets", 201);
            if (names.Count == 0) return JsonError("Add at least one computer to push to.", 400);
            if (names.Count > 200) return JsonError("At most 200 computers per push; split the list.", 400);
            // The list is joined and parsed again, so the names are handled like the wizard's
            // free-text check before Preflight runs on them.
            names = AgentPushInput.Parse(string.Join("\n", names));
            List<AgentPushTarget> rows = names.Select(Preflight).ToList();
            foreach (var r in rows)
                if (r.Preflight == "managed")
                {
                    r.ErrorClass = "AlreadyInstalled";
                    r.NextAction = "Use Repair on the Agents list.";
                }
            // Runnable rows are those still Queued, meaning ok or pending; invalid, managed and
            // server rows are skipped.
            var runnable = rows.Count(r => r.Stage == "Queued");
            if (runnable == 0)
                return JsonError("None of these computers can be pushed to: " + string.Join("; ", rows.Take(3).Select(r => r.Input + " — " + r.Summary)) + (rows.Count > 3 ? "; …" : ""), 400);
            if (runnable >= 5)
            {
                var confirm = RequireConfirmToken(body, "PushAgents", runnable);
                if (confirm != null) return confirm;
            }

            var primaryName = PulseJson.Str(body, "primaryName");
            // One runnable target is named by its input; more are counted, such as "7 computers".
            var what = runnable == 1 ? rows.First(r => r.Stage == "Queued").Input : runnable + " computers";
            // All rows, skipped ones included, go to the job, so each input gets a result row.
            return StartAgentJob("install", body, rows, null, "Push agent to " + what + " via " + primaryName);
        }

        // Discover computers. Like a push, this only queues the scan.
        [HttpPost]
        public ActionResult AgentDiscover()
        {
            var blocked = RequireAction("DiscoverComputers", "Agent discovery");
            if (blocked != null) return blocked;
            var body = ReadBodyObject();
            var domain = PulseJson.Str(body, "domain").Trim();
            // The domain must be 1 to 255 characters and free of parentheses, slashes, backslash,
            // asterisk and equals, characters that carry meaning in an LDAP filter.
            if (domain.Length == 0 || domain.Length > 255 || domain.IndexOfAny(new[] { '(', ')', '\\', '/', '*', '=' }) >= 0)
                return JsonError("Enter the domain to scan (NetBIOS or DNS name).", 400);
            var filter = PulseJson.Str(body, "filter").Trim();
            if (filter.Length > 100) return JsonError("Keep the name filter under 100 characters.", 400);
            // The scan options are written back into the body; computerType defaults to "both" and
            // verify to true when missing.
            body["options"] = new System.Collections.Generic.Dictionary<string, object>
            {
                { "ldapDomain", domain },
                { "ldapFilter", filter },
                { "computerType", PulseJson.Str(body, "computerType", "both") },
                { "verify", PulseJson.Bool(body, "verify", true) }
            };
            // Discovery has no targets to start with, so an empty row list is passed.
            return StartAgentJob("discover", body,
                new System.Collections.Generic.List<AgentPushTarget>(), null,
                "Discover Windows computers in " + domain
                    + (filter.Length > 0 ? " (" + filter + ")" : ""));
        }

    }
}
