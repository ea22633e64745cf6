using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Filters;
using Pulse.Data;
using Pulse.Web.Models;

namespace Pulse.Web.Infrastructure {
    /// <summary>Base for every SCOM Pulse controller: the user identity (SCOM authorization), JSON responses, CSRF gate, write rate limit, and request/response helpers.</summary>
    public abstract class PulseController : Controller {
        private PulseUser _user;

        protected PulseUser CurrentUser {
            get { return _user ?? (_user = ResolveUser(HttpContext)); }
        }

        /// <summary>Resolve SCOM Pulse's effective SCOM authorization for a request. SCOM Pulse hashes and stores nothing: identity is the Windows login, and what the user may do is whatever SCOM itself decides.</summary>
        public static PulseUser ResolveUser(HttpContextBase ctx) {
            // Within one request the user is resolved once. The share route stores its own
            // identity under the same key, and that identity then wins over the login.
            PulseUser cached = ctx != null ? ctx.Items["PulseUser"] as PulseUser : null;
            if (cached != null) return cached;

            var ident = ctx != null && ctx.User != null ? ctx.User.Identity : null;
            var authed = ident != null && ident.IsAuthenticated && !string.IsNullOrEmpty(ident.Name);
            // Any caller without an authenticated, named identity becomes Nobody, which carries
            // the share's restrictions. It is never given a partial login user.
            if (!authed) return Nobody();
            var userName = ident.Name;

            var u = new PulseUser {
                Name = userName,
                ShortName = userName.Contains("\\") ? userName.Substring(userName.IndexOf('\\') + 1) : userName,
                Role = PulseRole.Viewer,
                RoleSource = "scom-role",
                Tier = ScomTier.None,
                ScopeSource = "scom-role",
                ScopeBounded = true,     // a visitor's own SCOM role is always a bound
                ScopeGroupIds = new System.Collections.Generic.List<string>(),
                ScopeClassIds = new System.Collections.Generic.List<string>(),
                TaskIds = new System.Collections.Generic.HashSet<string>()
            };
            // The defaults above grant nothing: Viewer, tier None, bounded, with empty group and
            // class lists. Only Apply can widen them from the caller's SCOM roles.
            ScomRoleScope.Apply(u, ctx != null ? ctx.User : null);    // the caller's own SCOM user roles decide tier and scope

            // The principals SCOM Pulse knows the caller by: the login itself, the break-glass entries it matches, and the SCOM principals it matched.
            var matched = new System.Collections.Generic.List<string> { userName };
            var token = ctx != null ? ctx.User : null;
            foreach (var m in MatchedIn(token, userName, SettingsRepository.GetList("Auth.BreakGlass")))
                if (!System.Linq.Enumerable.Contains(matched, m, StringComparer.OrdinalIgnoreCase)) matched.Add(m);
            foreach (var id in ScomRoleScope.MatchedScomPrincipals(userName, token))
                if (!System.Linq.Enumerable.Contains(matched, id, StringComparer.OrdinalIgnoreCase)) matched.Add(id);
            u.MatchedPrincipals = matched;
            // The cache is written only after MatchedPrincipals is filled, so a later reader in
            // the same request never sees a half-built user.
            if (ctx != null) ctx.Items["PulseUser"] = u;
            return u;
        }

        /// <summary>The unauthenticated caller: reads what the "public" share exposes, nothing else.</summary>
        public static PulseUser Nobody() {
            return new PulseUser {
                Name = "anonymous", ShortName = "anonymous", Role = PulseRole.Viewer,
                RoleSource = "anonymous", Tier = ScomTier.None, IsShare = true,
                ScopeBounded = true, ScopeSource = "share",
                ScopeClauses = new System.Collections.Generic.List<ScopeClause>(),
                ScopeGroupIds = new System.Collections.Generic.List<string> { ScomRoleScope.NothingGroupId },
                ScopeClassIds = new System.Collections.Generic.List<string>(), OwnGroupIds = new System.Collections.Generic.List<string>(),
                TaskIds = new System.Collections.Generic.HashSet<string>(),
                // Nothing is matched against these for a share, so they must grant nothing of themselves.
                MatchedPrincipals = new System.Collections.Generic.List<string>()
            };
        }

        /// <summary>The principals a publisher is known by: every principal the user matched, plus the user's own name.</summary>
        public static List<string> PublisherPrincipals(PulseUser user, IPrincipal principal) {
            // The input list is copied, so adding the name here never changes
            // user.MatchedPrincipals. The principal parameter is not read.
            var ids = new List<string>(user.MatchedPrincipals ?? new List<string>());
            if (!System.Linq.Enumerable.Contains(ids, user.Name, StringComparer.OrdinalIgnoreCase)) ids.Add(user.Name);
            return ids;
        }

        internal static ScomTier TierFromProfile(string profile) {
            return AuthPolicy.TierFromProfile(profile);
        }

        internal static bool InAny(IPrincipal principal, string name, List<string> groups) {
            foreach (var g in groups)
                if (g.Equals(name, StringComparison.OrdinalIgnoreCase) || IsInRole(principal, g)) return true;
            return false;
        }

        internal static List<string> MatchedIn(IPrincipal principal, string name, List<string> groups) {
            var matched = new List<string>();
            foreach (var g in groups)
                if (g.Equals(name, StringComparison.OrdinalIgnoreCase) || IsInRole(principal, g)) matched.Add(g);
            return matched;
        }

        /// <summary>Split a config value into trimmed, non-empty entries (commas, semicolons, or newlines).</summary>
        internal static List<string> ParseList(string value) {
            return (value ?? "")
                .Split(new[] { '\n', '\r', ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0).ToList();
        }

        internal static bool IsInRole(IPrincipal principal, string role) {
            if (principal == null) return false;
            // The local "Administrators" group is decided from the caller's token groups,
            // not through IsInRole.
            if (role.Equals(@"BUILTIN\Administrators", StringComparison.OrdinalIgnoreCase)
                || role.Equals("Administrators", StringComparison.OrdinalIgnoreCase)) {
                return TokenGroups.IsLocalAdministrator(principal);
            }
            // A lookup that throws, for example on an unresolvable group name, counts as not in
            // the role instead of failing the request.
            try { return principal.IsInRole(role); } catch { return false; }
        }

        // ----- scope guards (SCOM grants, and only the grant is cached) -----

        protected ScopeFilter CurrentScope {
            get { return CurrentUser.Scope; }
        }

        /// <summary>True when every alert id falls inside the manager's scope (always true when unscoped).</summary>
        protected bool AlertsInScope(IList<string> alertIds) {
            if (!CurrentUser.IsScoped) return true;
            // The count is compared against the distinct ids, so a duplicate id in the request
            // cannot inflate the expected number. For example, ids [a, a, b] need 2 in-scope
            // matches. One id out of scope fails the whole list.
            return AlertRepository.CountInScope(alertIds, CurrentScope) == alertIds.Distinct().Count();
        }

        /// <summary>True when every object id falls inside the manager's scope (always true when unscoped).</summary>
        protected bool ObjectsInScope(IList<string> objectIds) {
            if (!CurrentUser.IsScoped) return true;
            return ObjectRepository.CountInScope(objectIds, CurrentScope) == objectIds.Distinct().Count();
        }

        /// <summary>
        /// The breadth of one write operation for this caller (see
        /// ScopeClause.Only). NULL: nothing about the item decides the write.
        /// Otherwise the scope the granting roles allow the write in.
        /// </summary>
        protected ScopeFilter WriteScope(ScomTier need, params string[] operations) {
            return CurrentUser.WriteScope(need, operations);
        }

        /// <summary>True when every object id can be WRITTEN by the caller — the write twin of ObjectsInScope: an object beyond the write scope refuses the whole list.</summary>
        protected bool CanWriteObjects(IList<string> objectIds, ScomTier need, params string[] operations) {
            var write = WriteScope(need, operations);
            // A null write scope means no item-level limit applies, so every object is writable.
            // It does not mean nothing is writable.
            if (write == null) return true;
            return ObjectRepository.CountInScope(objectIds, write) == objectIds.Distinct().Count();
        }

        /// <summary>True when the one object can be written by the caller.</summary>
        protected bool CanWriteObject(string objectId, ScomTier need, params string[] operations) {
            return CanWriteObjects(new[] { objectId }, need, operations);
        }

        /// <summary>Whether the caller may act on one object at all: any of maintenance mode, task execution or alert updates may be written on it.</summary>
        protected bool CanActOn(string objectId) {
            // CanAct is checked first. If any one of the three Operator operations is writable on
            // the object, the caller may act on it.
            return CurrentUser.CanAct && (CanWriteObject(objectId, ScomTier.Operator, "MonitoringObject_MaintenanceMode__Set")
                || CanWriteObject(objectId, ScomTier.Operator, "Task__Execute")
                || CanWriteObject(objectId, ScomTier.Operator, "Alert__Set"));
        }

        /// <summary>Write-side twin of AlertsInScope: an alert beyond the write scope refuses the whole list.</summary>
        protected bool CanWriteAlerts(IList<string> alertIds, ScomTier need, params string[] operations) {
            var write = WriteScope(need, operations);
            if (write == null) return true;
            return AlertRepository.CountInScope(alertIds, write) == alertIds.Distinct().Count();
        }

        /// <summary>Null when the caller's effective SCOM profile is the required one or higher; otherwise the refusal saying what they cannot do and why.</summary>
        protected ActionResult RequireTier(ScomTier need, string what) {
            if (CurrentUser.HasTier(need)) return null;
            // Only AdvancedOperator and ReadOnly get spaced labels here. Any other tier prints its
            // enum name.
            var needName = need == ScomTier.AdvancedOperator ? "Advanced Operator" : need == ScomTier.ReadOnly ? "Read-Only Operator" : need.ToString();
            return JsonError(what + " needs the SCOM " + needName + " profile or better; your effective profile is " + CurrentUser.TierLabel + ". SCOM Pulse does not enqueue writes your SCOM role could not make in the console.", 403);
        }

        /// <summary>Gate an action TYPE at the server, which decides — the button gating is a courtesy.</summary>
        protected ActionResult RequireAction(string actionType, string what) {
            if (!CurrentUser.MayQueue(actionType)) {
                var rule = ActionPolicy.RuleFor(actionType);
                var needs = rule == null ? "a permission SCOM Pulse does not know" : rule.Needs;
                // Roles whose grants were unreadable or silent add a sentence to the refusal. They
                // never grant the action.
                var anyRoleUnread = System.Linq.Enumerable.Any(CurrentUser.MatchedRoles, r => r.State == RoleGrantState.Unreadable || r.State == RoleGrantState.Silent);
                // A role whose grants could not be read from SCOM grants nothing until
                // it can, so the refusal says so.
                return JsonError(what + " needs " + needs + " in one of your SCOM user roles, and none of them grants it." +
                    (anyRoleUnread ? " At least one of your roles could not be read from SCOM and grants nothing until it can." : "") +
                    " Open /Access to see what each of your roles grants. SCOM Pulse does not enqueue writes your SCOM role could not make in the console.", 403);
            }
            // The rate limit applies only after the permission passes, so refused requests do not
            // use up the caller's write budget.
            return CheckWriteRate();
        }

        /// <summary>Writes of the caller's own things: refused when the caller's SCOM user roles only read.</summary>
        protected ActionResult RequireWriter() {
            if (!CurrentUser.CanWrite) return JsonError((!string.IsNullOrEmpty(CurrentUser.MonitoringAccessMessage)
                ? CurrentUser.MonitoringAccessMessage
                : "Your SCOM user roles let you read here, not change anything, so there is nothing of yours to confirm. Open /Access to see what each of your roles grants."), 403);
            return CheckWriteRate();
        }

        /// <summary>The scope in which the caller may read the Administration space for the given operations.</summary>
        protected ScopeFilter AdministrationReadScope(params string[] operations) {
            // The Administration read operation is always prepended, so the read scope is never
            // wider than the Administration read alone.
            return WriteScope(ScomTier.None, new[] { "ManagementGroupAdministration__Get" }.Concat(operations ?? new string[0]).ToArray());
        }

        /// <summary>Null when the caller's SCOM user roles can read the Administration space for the given operations; otherwise the refusal.</summary>
        protected ActionResult RequireAdministrationRead(string what, params string[] operations) {
            var ops = new[] { "ManagementGroupAdministration__Get" }.Concat(operations ?? new string[0]).ToArray();
            // This checks only that the operations are granted. Scope is not considered here;
            // AdministrationReadScope covers scope.
            if (CurrentUser.Grants(ops)) return null;
            return JsonError(what + " is part of SCOM's Administration space. It needs a SCOM user role that can read it — Administrator, Read-Only Administrator, or a Delegated Administrator role. Open /Access to see the roles your sign-in matched.", 403);
        }

        /// <summary>The group ids that a group-limited SCOM user role of the caller names or contains; null when the caller's authoring write is not bounded.</summary>
        protected HashSet<string> GroupsThatDecideTheCallersScope(IEnumerable<string> groupIds) {
            var write = WriteScope(ScomTier.Author, "User_IsAuthor__Check", "ManagementPack__Set");
            // A null result means the caller's authoring write is unbounded, so no group can limit
            // their own scope and callers should skip the self-widening check.
            if (write == null) return null;
            var ids = (groupIds ?? new string[0]).Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var decides = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in CurrentUser.ScopeClauses ?? new List<ScopeClause>()) {
                // A clause over all groups, or with an empty group list, is skipped because it
                // bounds nothing by groups.
                if (c.AllGroups || c.GroupIds.Count == 0) continue;   // unbounded, or no groups: decides nothing
                // A group counts as deciding scope either when a clause names it directly or when
                // it lies inside the clause's groups, which is what the membership probe on the
                // next line finds.
                foreach (var id in ids.Where(g => c.GroupIds.Contains(g, StringComparer.OrdinalIgnoreCase))) decides.Add(id);
                foreach (var id in ObjectRepository.FilterInScope(ids, ScopeFilter.Single(c.GroupIds, null, null))) decides.Add(id);
            }
            return decides;
        }

        protected string GroupEditBlock(ScomObject group, string kind, HashSet<string> decidesScope) {
            var authors = CanAuthorGroups(CurrentUser) && CanWriteObject(group.Id, ScomTier.Author, "User_IsAuthor__Check", "ManagementPack__Set");
            var block = GroupRules.Reason(kind, authors);
            // A block from GroupRules takes precedence. The self-widening check runs only when
            // that check allows the edit.
            if (block.Length > 0) return block;
            // A membership rule can match objects anywhere in the management
            // group, so a group that bounds the caller's own role must not have its rule changed by them.
            if (kind == "dynamic" && decidesScope != null && decidesScope.Contains(group.Id))
                return "This group is inside a SCOM user role of yours that is limited to groups, and a membership rule can match objects anywhere in the management group — changing it would widen your own access. An Author or Administrator whose role is not limited to groups can change the rules.";
            return "";
        }

        protected ActionResult ReadOnlyHere(ScomTier need) {
            var needName = need == ScomTier.AdvancedOperator ? "Advanced Operator" : need.ToString();
            return JsonError("Your SCOM user roles let you see this but not change it: no role of yours with the " + needName + " profile or better covers it.", 403);
        }

        /// <summary>
        /// Whether a task may target EVERY object of a set: the objects reached by the
        /// caller's clauses that grant task execution and allow this task must cover them all.
        /// </summary>
        protected bool TaskAllowedOn(string taskId, IList<string> objectIds) {
            // An unbounded caller or an empty task id passes without any object probe.
            if (!CurrentUser.ScopeBounded || string.IsNullOrEmpty(taskId)) return true;
            var ownFilter = new ScopeFilter { RoleBounded = true, Clauses = CurrentUser.ScopeClauses ?? new System.Collections.Generic.List<ScopeClause>(), OwnGroupIds = CurrentUser.OwnGroupIds ?? new System.Collections.Generic.List<string>() };
            var wanted = (objectIds ?? new System.Collections.Generic.List<string>()).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            // An empty or all-blank target set is allowed.
            if (wanted.Count == 0) return true;
            var reached = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The targets can be covered by several clauses together, as long as each clause
            // grants Task__Execute and allows this task. The loop returns as soon as every target
            // is reached, which saves the remaining probes.
            foreach (var c in ownFilter.Clauses.Where(c => c.Grants("Task__Execute") && c.AllowsTask(taskId))) {
                foreach (var id in ObjectRepository.FilterInScope(wanted, ownFilter.Only(c))) reached.Add(id);
                if (reached.Count == wanted.Count) return true;
            }
            return reached.Count == wanted.Count;
        }

        /// <summary>True when one object id falls inside the manager's scope (always true when unscoped).</summary>
        protected bool InScope(string objectId) {
            return ObjectsInScope(new List<string> { objectId });
        }

        /// <summary>True when one alert id falls inside the manager's scope (always true when unscoped).</summary>
        protected bool AlertInScope(string alertId) {
            return AlertsInScope(new List<string> { alertId });
        }

        /// <summary>The 403 answer for an item outside the manager's scope.</summary>
        protected ActionResult OutOfScope() {
            return JsonError("This item is outside your scope.", 403);
        }

        // ----- writes: enqueue, rate-limit, confirm -----

        /// <summary>Queue an action as the caller; a shared-view identity may never enqueue.</summary>
        protected long Enqueue(string type, string targetId, string targetName, string payloadJson) {
            // A share identity throws here instead of returning a refusal. This is a guard behind
            // the earlier gates, and a share reaching it is a code path error.
            if (CurrentUser.IsShare)
                throw new InvalidOperationException("A shared-view identity may never enqueue an action (" + type + ").");
            // The queued action records the caller's matched principals, tier and profile as they
            // stand at enqueue time. A null profile is stored as "".
            return ActionRepository.Enqueue(type, targetId, targetName, payloadJson, CurrentUser.Name, CurrentUser.MatchedPrincipals, CurrentUser.Tier.ToString(), CurrentUser.ScomProfile ?? "");
        }

        /// <summary>The share resolved for this request on the share route, if any.</summary>
        protected ShareInfo CurrentShare {
            get { return HttpContext.Items["PulseShare"] as ShareInfo; }
        }

        /// <summary>True when the request arrived on the share route (it carries a share slug).</summary>
        protected bool IsShareRoute {
            get { return RouteData != null && RouteData.Values.ContainsKey("slug"); }
        }

        protected virtual bool ProvisionsDashboards { get { return true; } }

        /// <summary>Reads: monitoring access, then the Read-Only Operator profile, then the rate limit.</summary>
        protected ActionResult RequireRead() {
            var denied = RequireMonitoringAccess();
            if (denied != null) return denied;
            // Read access follows the caller's SCOM profile, not a superuser tier.
            if (!CurrentUser.HasTier(ScomTier.ReadOnly)) return RequireMonitoringAccess(true);
            return CheckWriteRate();
        }

        /// <summary>"Acting" is SCOM's call, not a superuser's: it comes from the caller's actual SCOM user role.</summary>
        protected ActionResult RequireOperator() {
            if (!CurrentUser.CanAct) return JsonError((!string.IsNullOrEmpty(CurrentUser.MonitoringAccessMessage)
                ? CurrentUser.MonitoringAccessMessage
                : "You have read-only access: your SCOM user roles let you see this but not act on it. To take action, ask your SCOM administrator for a role with the Operator profile or better. Open /Access to see the roles your sign-in matched."), 403);
            return CheckWriteRate();
        }

        /// <summary>The monitoring-viewer gate: passes when the visitor's own SCOM user roles entitle them to monitoring. SCOM Pulse invents no monitoring access of its own.</summary>
        protected ActionResult RequireMonitoringAccess() {
            return RequireMonitoringAccess(false);
        }

        /// <summary>The monitoring gate; with refuse set it refuses whatever the monitoring access says.</summary>
        private ActionResult RequireMonitoringAccess(bool refuse) {
            if (!refuse && CurrentUser.HasMonitoringAccess) return null;
            return JsonError((!string.IsNullOrEmpty(CurrentUser.MonitoringAccessMessage)
                ? CurrentUser.MonitoringAccessMessage
                : "Your account hasn't been granted monitoring access. Ask your SCOM administrator to assign an appropriate SCOM user role."), 403);
        }

        /// <summary>SCOM Administrators only, then the rate limit.</summary>
        protected ActionResult RequireAdmin() {
            if (!CurrentUser.IsAdmin) return JsonError("This needs a SCOM Administrator. Open /Access to see the SCOM user roles your sign-in matched.", 403);
            return CheckWriteRate();
        }

        // ----- share surface: own route first, then a resolved allow-list, then not-a-route — the only front door a share has -----

        /// <summary>Whether the request is for the JSON API rather than a web page: the X-Pulse marker, an XMLHttpRequest, a JSON Accept header, or an address under /api/.</summary>
        private bool IsApiRequest {
            get {
                // If any one of these signals is present, the request is answered as the API.
                // Every other request gets HTML pages and redirects.
                return Request.Headers["X-Pulse"] == "1"
                    || Request.Headers["X-Requested-With"] == "XMLHttpRequest"
                    || (Request.AcceptTypes != null && Request.AcceptTypes.Any(a => a.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)))
                    // A request that arrives under an /api/ folder has declared itself API by address, marker or not.
                    || Request.Path.IndexOf("/api/", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>One shared answer for a share request that cannot be served right now, with the given status.</summary>
        private ActionResult ShareUnavailableResult(int status) {
            return ShareSurface.Refusal(this, status, "Temporarily unavailable", "This shared view is temporarily unavailable.", IsApiRequest);
        }

        protected ActionResult JsonOk(object data) {
            return new JsonTextResult(PulseJson.Serialize(data));
        }

        /// <summary>The license hard stop: a JSON 403 for API callers, otherwise a redirect to the License page.</summary>
        private ActionResult LicenseHardStopResult(Pulse.Data.License.LicenseStatus license) {
            // NoCache stops a cached licence refusal from outliving the licence problem.
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            if (IsApiRequest) {
                Response.StatusCode = 403;
                Response.TrySkipIisCustomErrors = true;
                return new JsonTextResult(PulseJson.Serialize(new {
                    ok = false,
                    error = "SCOM Pulse license: " + license.StateLabel.ToLowerInvariant() + ". " + license.Message,
                    license = true
                }));
            }
            return new RedirectResult(Url.Action("Index", "License"));
        }

        /// <summary>The refusal that replaces every page and endpoint while the SQLite database failed its integrity checks at start-up (Db.IntegrityFault). API callers get {"error":...} with the status; browsers get a page that names the fault and what an operator should do.</summary>
        private ActionResult DatabaseFaultResult(string fault) {
            Response.StatusCode = 503;
            Response.TrySkipIisCustomErrors = true;
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            if (IsApiRequest)
                return new JsonTextResult(PulseJson.Serialize(new {
                    ok = false,
                    error = "SCOM Pulse database integrity problem — see the service event log / Settings. " + fault.Split('\n')[0].Trim(),
                    databaseFault = true
                }));
            var lines = fault.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(System.Web.HttpUtility.HtmlEncode).ToList();
            string html = "<!doctype html><html><head><meta charset=\"utf-8\"><title>SCOM Pulse — database needs attention</title>"
                + "<style>body{font:15px/1.5 Segoe UI,system-ui,sans-serif;margin:0;background:#f3f4f6;color:#111}"
                + "main{max-width:860px;margin:8vh auto;background:#fff;border-radius:10px;padding:28px 32px;box-shadow:0 2px 12px rgba(0,0,0,.08)}"
                + "h1{font-size:22px;margin:0 0 6px}h1 span{display:inline-block;background:#b91c1c;color:#fff;border-radius:6px;padding:2px 8px;font-size:13px;vertical-align:middle;margin-right:8px}"
                + "p.lead{color:#444}pre{white-space:pre-wrap;background:#f8f8f8;border:1px solid #e5e7eb;border-radius:6px;padding:12px 14px;font:13px/1.45 Consolas,monospace}"
                + "ol li{margin:4px 0}code{background:#f1f5f9;padding:1px 5px;border-radius:4px;font-size:13px}</style></head>"
                + "<body><main><h1><span>503</span>SCOM Pulse is not serving data: the database needs attention</h1>"
                + "<p class=\"lead\">SCOM Pulse found its local SQLite database damaged (or the service recorded an integrity fault) and has stopped serving from it on purpose. "
                + "Nothing in SCOM is affected — the Operations Console and the management group are untouched; only Pulse's cache, dashboards and preferences live in this file.</p>"
                + "<pre>" + string.Join("\n", lines) + "</pre>"
                + "<p><b>Administrator — recovery in four steps:</b></p>"
                + "<ol><li>Stop the <code>SCOMPulse</code> service and this IIS site (or its application pool).</li>"
                + "<li>On the service host run <code>PulseService.exe -restore-db</code> — it keeps the damaged file for support, restores the newest verified backup and re-verifies it. "
                + "(Or <code>PulseService.exe -check-db</code> if you believe the file is sound: it runs the full integrity check and clears the fault only when that passes.)</li>"
                + "<li>Start the service, then the site. The cache re-syncs from SCOM within minutes.</li>"
                + "<li>The event log (source SCOMPulse, event 30) has the same text as above with the time the fault was recorded.</li></ol></main></body></html>";
            return new ContentResult { Content = html, ContentType = "text/html; charset=utf-8" };
        }

        protected ActionResult JsonError(string message, int status = 400) {
            Response.StatusCode = status;
            Response.TrySkipIisCustomErrors = true;
            return new JsonTextResult(PulseJson.Serialize(new { ok = false, error = message }));
        }

        protected T ReadBody<T>() {
            // The stream is rewound because earlier pipeline stages may already have read the
            // body. The reader disposes the input stream when it finishes.
            Request.InputStream.Position = 0;
            using (var reader = new StreamReader(Request.InputStream)) {
                return PulseJson.Deserialize<T>(reader.ReadToEnd());
            }
        }

        /// <summary>Untyped body object, for actions whose parameter keys are caller-defined.</summary>
        protected Dictionary<string, object> ReadBodyObject() {
            Request.InputStream.Position = 0;
            using (var reader = new StreamReader(Request.InputStream)) {
                return PulseJson.Object(reader.ReadToEnd());
            }
        }

        /// <summary>Distinct non-empty ids from a body array, capped.</summary>
        internal protected static List<string> IdList(Dictionary<string, object> body, string key, int max) {
            var ids = new List<string>();
            object raw;
            if (body.TryGetValue(key, out raw) && raw is System.Collections.IEnumerable && !(raw is string)) {
                foreach (var o in (System.Collections.IEnumerable)raw) {
                    // Null and empty entries are dropped. Non-string entries are turned into ids
                    // through ToString.
                    if (o != null && o.ToString().Length > 0) ids.Add(o.ToString());
                }
            }
            // Duplicates are removed before the cap is applied. With max 2, the body
            // ["a","a","b","c"] yields ["a","b"].
            return ids.Distinct().Take(max).ToList();
        }

        /// <summary>IdList, strict: every id must be a parseable SCOM id and the count within the cap — any other shape is refused whole with a 400.</summary>
        protected System.Web.Mvc.ActionResult IdListExact(Dictionary<string, object> body, string key, int max, out List<string> ids) {
            var refusal = IdListExactCheck(body, key, max, out ids);
            if (refusal != null) return JsonError(refusal);
            return null;
        }

        internal static string IdListExactCheck(Dictionary<string, object> body, string key, int max, out List<string> ids) {
            // The list is read uncapped so that an over-limit request is refused instead of being
            // silently truncated.
            ids = IdList(body, key, int.MaxValue);
            Guid probe;
            // On either refusal the out list is emptied, so a caller that ignores the message
            // cannot act on a partial list.
            if (ids.Any(id => !Guid.TryParse(id, out probe))) { ids = new List<string>(); return "One or more ids are not valid SCOM ids."; }
            if (ids.Count > max) { int n = ids.Count; ids = new List<string>(); return "At most " + max + " items; this request named " + n + ". Split it."; }
            return null;
        }

        // ----- grammar authorities: who holds agent-verb authority is the grammar's to say, never a derivation in a controller -----

        /// <summary>Whether the caller may queue an agent push.</summary>
        public static bool CanPushAgents(PulseUser u) {
            return u != null && u.MayQueue("PushAgents");
        }

        /// <summary>Whether the caller may READ administrative spaces: an Administrator, or a caller whose roles can read Administration.</summary>
        public static bool CanSeeAdministration(PulseUser u) {
            return u != null && (u.IsAdmin || u.CanReadAdministration);
        }

        /// <summary>Whether the caller holds authoring authority over groups.</summary>
        public static bool CanAuthorGroups(PulseUser u) {
            return u != null && u.MayQueue("SaveGroup");
        }

        /// <summary>Whether the caller may manage ANY user's notification subscriptions: the set operation, reaching every group.</summary>
        public static bool CanManageAllSubscriptions(PulseUser u) {
            return u != null && ReachesAll(u, "NotificationSubscription__Set");
        }

        /// <summary>Whether the caller may manage their own notification subscriptions.</summary>
        public static bool CanManageOwnSubscriptions(PulseUser u) {
            return u != null && u.Grants("NotificationSubscription__Set");
        }

        /// <summary>Whether the caller may see EVERY user's subscriptions, read-only: the get operation, reaching every group.</summary>
        public static bool CanReadAllSubscriptions(PulseUser u) {
            return u != null && ReachesAll(u, "NotificationSubscription__Get");
        }

        /// <summary>Whether the caller may open the Notifications page: manage-any, manage-own or read-any.</summary>
        public static bool CanOpenNotifications(PulseUser u) {
            return CanManageAllSubscriptions(u) || CanManageOwnSubscriptions(u) || CanReadAllSubscriptions(u);
        }

        /// <summary>True when the operations, together with the Administration read, are granted and not bounded by any scope.</summary>
        internal static bool ReachesAll(PulseUser u, params string[] operations) {
            var ops = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(new[] { "ManagementGroupAdministration__Get" }, operations));
            // The operations must be granted, and their scope must be null, which means unbounded.
            // A bounded grant of the same operation is not enough.
            return u.Grants(ops) && u.WriteScope(ScomTier.None, ops) == null;
        }

        /// <summary>Whether the caller has any entry to the /Administration surface: the administrative read OR the authoring verb.</summary>
        public static bool CanOpenAdministration(PulseUser u) {
            return CanSeeAdministration(u) || CanAuthorGroups(u);
        }

        /// <summary>Authenticates FIRST, default-deny.</summary>
        protected override void OnAuthentication(AuthenticationContext filterContext) {
            base.OnAuthentication(filterContext);
            // A result set by an earlier filter is kept as it stands, and none of the gates below
            // overwrite it.
            if (filterContext.Result != null) return;                       // an earlier filter already refused

            var http = filterContext.HttpContext;
            var identity = http.User != null ? http.User.Identity : null;
            var identified = identity != null && identity.IsAuthenticated && !string.IsNullOrEmpty(identity.Name);
            var controller = filterContext.ActionDescriptor.ControllerDescriptor.ControllerName;
            var action = filterContext.ActionDescriptor.ActionName;

            // Off the share route, the order is: share-only actions become 404, signed-in callers
            // pass, and anonymous callers reach only the static allow-list. Everything else is
            // logged as drift and answered 404 rather than 401, so the route's existence is not
            // disclosed.
            if (!IsShareRoute) {
                // Outside the share route, a share-only action is not a route.
                if (ShareSurface.IsShareOnly(controller, action)) {
                    filterContext.Result = new HttpNotFoundResult();
                    return;
                }
                if (identified) return;                                     // a real identity passes the gate as itself
                // An anonymous caller reaches only the allow-listed static actions.
                if (ShareSurface.IsStaticAllowed(controller, action, filterContext.ActionDescriptor)) return;
                ShareSurface.LogDrift(http, controller, action);
                filterContext.Result = new HttpNotFoundResult();
                return;
            }

            // The share route needs no identity, so only allow-listed actions are reachable on it.
            if (!ShareSurface.IsAllowed(controller, action, filterContext.ActionDescriptor)) {
                filterContext.Result = new HttpNotFoundResult();
                return;
            }

            // The per-address block is checked before the share is resolved. A blocked address
            // therefore cannot keep probing slugs.
            if (ShareThrottle.IsBlocked(http)) {
                http.Response.AppendHeader("Retry-After", "60");
                filterContext.Result = ShareSurface.Refusal(this, 429, "Too many attempts", "Too many failed attempts from your address. Try again in a minute.", IsApiRequest);
                return;
            }

            var outcome = ShareContext.Resolve(http, this.RouteData, identified);
            if (outcome.Challenge) { filterContext.Result = new HttpUnauthorizedResult(); return; }
            if (outcome.Redirect != null) { filterContext.Result = new RedirectResult(outcome.Redirect); return; }
            if (outcome.User == null) {
                // Only a 404 outcome counts toward the address's failures, so guessing unknown
                // slugs gets throttled. Refusals with other statuses are not counted.
                if (outcome.Status == 404) ShareThrottle.CountFailure(http);    // a probe counts toward the address's failures
                filterContext.Result = ShareSurface.Refusal(this, outcome.Status, outcome.Title, outcome.Message, IsApiRequest);
                return;
            }

            // A second, per-share throttle applies once the share is known. A non-null result from
            // it is returned unchanged.
            var shareBlocked = ShareThrottle.Check(http, outcome.Share.Id);
            if (shareBlocked != null) { filterContext.Result = shareBlocked; return; }

            // Bind the resolved share and its identity for the rest of the request.
            http.Items["PulseShare"] = outcome.Share;
            http.Items["PulseUser"] = outcome.User;
        }

        /// <summary>Database integrity fence first, then the CSRF guard: a POST must carry the X-Pulse request header. Then the license hard stop, the user for the views, dashboard provisioning and the site name.</summary>
        protected override void OnActionExecuting(ActionExecutingContext filterContext) {
            // This fence sits FIRST: every later check may read the database (Db.IntegrityFault).
            var fault = Db.IntegrityFault;
            // The integrity fence runs before every other check because the CSRF, licence, user
            // and provisioning steps below may all read the database. A share-route request gets
            // the generic 503 share refusal rather than the page that names the fault.
            if (fault != null) { filterContext.Result = IsShareRoute ? ShareUnavailableResult(503) : DatabaseFaultResult(fault); return; }

            // Any POST without X-Pulse set to exactly "1" is refused with 403 before the licence
            // is evaluated or the user is resolved. A cross-site form cannot set a custom header,
            // so this header is the CSRF gate.
            if (string.Equals(Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase)
                && Request.Headers["X-Pulse"] != "1") {
                filterContext.Result = JsonError("Missing X-Pulse header.", 403);
                return;
            }
            var license = Pulse.Data.License.LicensePolicy.Evaluate();
            ViewBag.License = license;
            var lcController = filterContext.ActionDescriptor.ControllerDescriptor.ControllerName;
            bool isLicenseController = string.Equals(lcController, "License", StringComparison.OrdinalIgnoreCase);
            // Brand assets stay reachable when the license is a hard stop.
            bool isBrandAssetController = string.Equals(lcController, "Brand", StringComparison.OrdinalIgnoreCase);
            // The License and Brand controllers stay reachable during a hard stop, so the redirect
            // target and its assets still render. On the share route the refusal is the generic
            // 403 share answer instead of the licence message.
            if (license.IsHardStop && !isLicenseController && !isBrandAssetController) { filterContext.Result = IsShareRoute ? ShareUnavailableResult(403) : LicenseHardStopResult(license); return; }

            ViewBag.User = CurrentUser;

            // Record who this principal holds grants through, for a signed-in person only.
            if (ProvisionsDashboards && !CurrentUser.IsShare) ShareContext.StampPublisher(CurrentUser, HttpContext.User);

            // Provision the built-in dashboards for the signed-in identity.
            if (ProvisionsDashboards && !CurrentUser.IsShare) { try { BuiltInDashboards.EnsureAll(CurrentUser.Name, CurrentUser.CanAct); } catch { /* best-effort; never block a page render on provisioning */ } }

            ViewBag.SiteName = SettingsRepository.Get("Site.Name", "SCOM Pulse");
            base.OnActionExecuting(filterContext);
        }

        /// <summary>Per-user write rate limit: 60 writes per rolling 60 s, counted against the caller's resolved SCOM identity. POSTs are counted; GETs only when an endpoint asks for it.</summary>
        protected ActionResult CheckWriteRate() {
            return CheckWriteRate(countGet: false);
        }

        private static readonly object RateLock = new object();

        /// <param name="countGet">Count a GET as a write: an action that writes when served by GET counts itself.</param>
        protected ActionResult CheckWriteRate(bool countGet) {
            if (!countGet && !string.Equals(Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                return null; // plain GETs are reads
            // The limit counts per lower-cased login name, so different casings of one account
            // share the same budget.
            var key = "pulse.writes." + CurrentUser.Name.ToLowerInvariant();
            var cache = System.Web.HttpRuntime.Cache;
            var now = DateTime.UtcNow;
            lock (RateLock) {
                // The entry has a sliding two-minute expiry. A user who stays idle that long starts
                // with an empty history. It is read under the lock, so two first writes share one list.
                var history = cache[key] as List<DateTime>;
                if (history == null) {
                    history = new List<DateTime>();
                    cache.Insert(key, history, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(2));
                }
                // Only the last 60 seconds are counted. At the 60th write in that window the next
                // one gets 429, and the refused write is not recorded.
                history.RemoveAll(t => now - t > TimeSpan.FromMinutes(1));
                if (history.Count >= WritesPerMinute) {
                    return JsonError("Too many actions in the last minute (" + WritesPerMinute + " per minute per user). Wait a moment and try again.", 429);
                }
                history.Add(now);
            }
            return null;
        }

        public const int WritesPerMinute = 60;
        public const int BulkConfirmThreshold = 10;

        /// <summary>Issue a single-use confirmation token for a destructive bulk action.</summary>
        protected string IssueConfirmToken(string intent, int count) {
            return ConfirmTokenRepository.Issue(CurrentUser.Name, intent ?? "", count);
        }

        /// <summary>Consume a confirmation token; true when valid for this user/intent/count and not yet used.</summary>
        protected bool ConsumeConfirmToken(string token, string intent, int count) {
            return ConfirmTokenRepository.Consume(token, CurrentUser.Name, intent ?? "", count);
        }

        /// <summary>Validate the body's confirmToken; returns the 428 response to send, or null when confirmed.</summary>
        protected ActionResult RequireConfirmToken(Dictionary<string, object> body, string intent, int count) {
            var token = PulseJson.Str(body, "confirmToken", "");
            if (ConsumeConfirmToken(token, intent, count)) return null;
            return JsonError("This action needs an explicit confirmation (" + intent + ", " + count + "). Confirm it in SCOM Pulse and try again.", 428);
        }

        // ----- page shell: model binding for the dashboard render -----

        /// <summary>
        /// Compose the alert workbench's groups rail, state selector, class lists,
        /// last visit and templates. The groups carry their names beside their ids.
        /// </summary>
        protected void PrepareDashboardPage() {
            var scope = CurrentScope;
            ViewBag.Groups = VisibleGroups(ObjectRepository.Groups(true)).Select(g => new { g.Id, g.DisplayName }).ToList();

            var settable = new HashSet<int>(AlertWriteRules.OfferedStates());
            ViewBag.States = CatalogRepository.ResolutionStates()
                             .Select(s => new { number = s.Key, name = s.Value, set = settable.Contains(s.Key) }).ToList();
            ViewBag.Classes = AlertRepository.ClassCounts(scope).Select(c => new { id = c.Key, name = c.Name, n = c.Count }).ToList();
            ViewBag.ObjectClasses = ObjectRepository.ClassCountsById(scope).Select(c => new { id = c.Key, name = c.Name, total = c.Count, dead = c.Count2 }).ToList();
            ViewBag.LastVisit = Db.Fmt(UserRepository.LastVisit(CurrentUser.Name, "alerts"));

            ViewBag.Templates = DashboardTemplates.ForClient();
        }

        // ----- visible groups: the span the caller holds is what they can see -----

        /// <summary>Keep the groups the caller's scope names or contains. One batched membership probe, not a per-group walk.</summary>
        protected List<ScomObject> VisibleGroups(List<ScomObject> groups) {
            var scope = CurrentScope;
            // A null scope means unscoped, so every group is visible.
            if (scope == null) return groups;   // unscoped: every group is visible
            var ok = new HashSet<string>(scope.AllGroupIds(), StringComparer.OrdinalIgnoreCase);
            foreach (var gid in ObjectRepository.FilterInScope(groups.Select(g => g.Id), scope)) ok.Add(gid);
            return groups.Where(g => ok.Contains(g.Id)).ToList();
        }

        /// <summary>True when every group lies within the caller's span — the gate on a saved-view edit and the prune rule for a grant.</summary>
        protected static bool GroupsCoveredBy(IList<string> groupIds, ScopeFilter scope) {
            if (scope == null) return true;
            var ok = new HashSet<string>(scope.AllGroupIds(), StringComparer.OrdinalIgnoreCase);
            foreach (var gid in ObjectRepository.FilterInScope(groupIds, scope)) ok.Add(gid);
            // An empty list counts as covered. Every group must either be named by the scope or
            // lie inside it.
            return groupIds.All(ok.Contains);
        }

        // ----- shared dashboards: readable by every signed-in manager, editable by
        //       the owner and SCOM administrators, runnable/duplicable by anyone -----

        protected bool CanSee(Dashboard d) {
            if (d == null) return false;
            // the publisher can always retrieve what they published
            if (d.IsShared || d.Owner.Equals(CurrentUser.Name, StringComparison.OrdinalIgnoreCase) || CurrentUser.IsAdmin) return true;
            // A share identity sees no other unshared board, including boards linked from the one
            // it opened.
            if (CurrentUser.IsShare) return false;   // any dashboard, not only the one in the URL
            // Another signed-in person's dashboards are never visible by default; an
            // open teammate share whose audience names the caller makes them visible.
            return ShareSurface.Enabled && ShareRepository.ForDashboard(d.Id)
                                            .Any(s => s.Audience == "pulse" && s.IsOpen && InAny(HttpContext.User, CurrentUser.Name, s.AudienceEntries));
        }

        // ----- editing page shells (titles, save endpoints, template vocabularies) -----

        /// <summary>Render the dashboard layout view for editing/viewing an existing board (mine or shared).</summary>
        protected void PrepareDashboardView(Dashboard d, bool edit, string hostsParam = null, string hoursParam = null) {
            ViewBag.Title = d.Name;
            ViewBag.CanEdit = d.Owner.Equals(CurrentUser.Name, StringComparison.OrdinalIgnoreCase) || CurrentUser.IsAdmin;
            // Edit mode is only honoured for someone who can edit. Others get the view even when
            // edit is requested.
            ViewBag.Edit = edit && ViewBag.CanEdit;
            PrepareDashboardPage();
            ViewBag.Dashboard = DashboardVm.From(d);
            ViewBag.HostScope = HostScopeFor(d, hostsParam, hoursParam);
            // Where the board sits in the caller's own sidebar.
            var layout = DashboardSidebar.Load(CurrentUser.Name); var folder = layout.FolderOf(d.Id);
            ViewBag.Pinned = layout.InSidebar(d.Id);
            ViewBag.PinFolder = folder != null ? folder.Name : "";
            // Whether this board is the caller's landing page.
            var home = BuiltInDashboards.HomeOf(CurrentUser.Name, UserRepository.Dashboards(CurrentUser.Name));
            ViewBag.IsHome = home != null && home.Id == d.Id;
            ViewBag.OwnsUrl = false;
            ViewBag.OpenAlertId = "";
            ViewBag.ScopedAlerts = false;
        }

        /// <summary>Where every host-relative thing on the page is pointed: the address's hosts and hours win, else the caller's own preference, else the board's stored defaults.</summary>
        protected object HostScopeFor(Dashboard d, string hostsParam, string hoursParam = null) {
            var stored = DashboardVars.Parse(d.VarsJson);
            var storedHours = DashboardVars.ParseHours(d.VarsJson);
            // Unsaved boards, whose id is 0 or less, have no per-user preference.
            var pref = d.Id > 0 ? UserRepository.GetPref(CurrentUser.Name, "dash.vars." + d.Id, "") : "";
            var hosts = pref.Length > 0 ? DashboardVars.Parse(pref) : stored;
            var hours = pref.Length > 0 ? DashboardVars.ParseHours(pref) : storedHours;
            var source = pref.Length > 0 ? "pref" : "default";
            if (!string.IsNullOrEmpty(hostsParam)) { hosts = HostScope.FromCsv(hostsParam); source = "url"; }
            int offered;
            // Hours from the address are accepted only in the range 0 to 8760, which is one year.
            // An out-of-range or non-numeric value keeps the preference or the stored default.
            if (!string.IsNullOrEmpty(hoursParam) && int.TryParse(hoursParam, out offered) && offered >= 0 && offered <= DashboardVars.MaxHours) { hours = offered; source = "url"; }
            return new {
                vars = HostScope.NamedChips(hosts, CurrentScope),
                hours = hours, hoursSource = source,
                varsDefault = HostScope.NamedChips(stored, CurrentScope),
                hoursDefault = storedHours,
                locked = false
            };
        }

        public static string WebVersion {
            get { return typeof(PulseController).Assembly.GetName().Version.ToString(); }
        }
    }
}
