/*
 * Serves a published dashboard link to its anonymous reader and lets operators publish, edit,
 * pause, rotate, delete and audit those links. It also serves the agent inventory. Most Share*
 * readers first ask Bound().Problem whether the requested group, object or computer fits the
 * share's scope and clamp page sizes. They then forward to the same handlers the signed-in
 * dashboard uses, so the reader sees identical data. Each management verb passes through a
 * CanShare overload, records what it did through ActionRepository and, where it returns a share,
 * re-reads the row and visit summaries into ShareVm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;

namespace Pulse.Web.Controllers {
    public partial class ApiController : PulseController {
        // ---- published read-only views -----------------------------------------------------
        // Serves the SAME card the signed-in dashboard renders, to an anonymous reader bound to
        // the share. No operator, no cookie. The card is served from the share's own cache.
        [ShareSafe, HttpPost]
        public ActionResult ShareCard() {
            // The card id is required. A missing or empty "id" stops the request with 400 before
            // any dashboard is loaded.
            Dictionary<string, object> b = ReadBodyObject();
            string cid = PulseJson.Str(b, "id", "");
            if (string.IsNullOrEmpty(cid)) return JsonError("Which card?", 400);

            // The card is looked up on the dashboard the visitor is ON, among the share's own
            // dashboards; without an id the first of them is used.
            int wanted = PulseJson.Int(b, "dashboardId", 0);
            // Only the share's own dashboards are searched. With dashboardId 7 and no dashboard 7
            // among them, d is null and the reader gets 404, even if dashboard 7 exists elsewhere.
            // With no dashboardId (0), the first shared dashboard is used.
            List<Dashboard> shared = ShareDashboards();
            Dashboard d = wanted > 0 ? shared.FirstOrDefault(x => x.Id == wanted) : shared.FirstOrDefault();
            if (d == null) return JsonError("That dashboard is not part of this shared view.", 404);
            // A null config means the card id is not on this dashboard, which gives 404. A card
            // from another dashboard cannot be fetched through this one.
            Dictionary<string, object> cfg = ShareController.CardConfigForShare(d, cid);
            if (cfg == null) return JsonError("That card is not on this dashboard.", 404);
            string type = PulseJson.Str(cfg, "type", "");
            // A config without a type yields "", which is handed to CardIsShareSafe like any other
            // type. A refused type answers 403 with the reason text ShareController supplies.
            if (!ShareController.CardIsShareSafe(type)) return JsonError(ShareController.CardBlockReason(type), 403);

            // CardFor is passed as a lambda, so building the card is left to ShareCardCache. The
            // share, the dashboard's LayoutVersion and the card id are what the cache is given to
            // tell entries apart.
            return ShareCardCache.Wrap(CurrentShare, d.LayoutVersion, cid,
                () => CardFor(cfg));
        }

        [ShareSafe, HttpGet]
        public ActionResult ShareAlerts(string text, string sev, string state, string sort, int limit = 200, int offset = 0, string objectId = null, string computer = null, string groupId = null, string ruleId = null, string owner = null, bool unowned = false, string since = null, string states = null, string kind = null, string age = null, string classId = null, string className = null, bool classExact = false, bool hideMaint = false, string pri = null, string mp = null, string classLikes = null) {
            // Problem returns null when groupId, objectId and computer all fit the share's scope;
            // otherwise its message goes back as 403. The limit is capped, so a request for 500
            // alerts gets at most 200.
            string drill = Bound().Problem(groupId, objectId, computer);
            return drill != null ? JsonError(drill, 403)
                : Alerts(text, sev, state, sort, Math.Min(limit, 200), offset, objectId, computer, groupId, ruleId, owner, unowned, since, states, kind, age, classId, className, classExact, hideMaint, pri, mp, classLikes);
        }
        [ShareSafe, HttpGet]
        public ActionResult ShareAlertFacets(string groupBy, string text, string sev, string state, string sort, string objectId = null, string computer = null, string groupId = null, string ruleId = null, string owner = null, bool unowned = false, string since = null, string states = null, string kind = null, string age = null, string classId = null, string className = null, bool classExact = false, bool hideMaint = false, int limit = 300, string pri = null, string mp = null, string classLikes = null) {
            // Same scope gate as ShareAlerts; the facet limit is capped at 300 instead of 200.
            string drill = Bound().Problem(groupId, objectId, computer);
            return drill != null ? JsonError(drill, 403)
                : AlertFacets(groupBy, text, sev, state, sort, objectId, computer, groupId, ruleId, owner, unowned, since, states, kind, age, classId, className, classExact, hideMaint, Math.Min(limit, 300), pri, mp, classLikes);
        }
        [ShareSafe, HttpGet]
        public ActionResult ShareAlertRail(string text, string sev, string state, string sort, string objectId = null, string computer = null, string groupId = null, string ruleId = null, string owner = null, bool unowned = false, string since = null, string states = null, string kind = null, string age = null, string classId = null, string className = null, bool classExact = false, bool hideMaint = false, string pri = null, string mp = null, string classLikes = null) {
            // Same scope gate. The rail takes no limit, so nothing is clamped here.
            string drill = Bound().Problem(groupId, objectId, computer);
            return drill != null ? JsonError(drill, 403)
                : AlertRail(text, sev, state, sort, objectId, computer, groupId, ruleId, owner, unowned, since, states, kind, age, classId, className, classExact, hideMaint, pri, mp, classLikes);
        }
        [ShareSafe, HttpGet]
        public ActionResult ShareObjects(string text, string kind, string className, string health, string groupId, bool unhealthy = false, bool maint = false, string sort = "health", int limit = 200, int offset = 0,
            string kinds = null, string classLike = null, string classId = null, bool classExact = false, bool includeUntracked = false, bool hideMaint = false, bool withCounts = false, bool agents = false) {
            // Only groupId is checked here, since the object list is filtered by group rather than
            // by a single object or computer. The page size is capped at 200.
            string scope = Bound().Problem(groupId);
            return scope != null ? JsonError(scope, 403)
                : Objects(text, kind, className, health, groupId, unhealthy, maint, sort, Math.Min(limit, 200), offset, kinds, classLike, classId, classExact, includeUntracked, hideMaint, withCounts, agents, false);
        }
        /// <summary>
        /// A single alert is a drill-down, so it needs the share's Interaction flag. Without it the
        /// reader gets 403 and Alert is never called.
        /// </summary>
        [ShareSafe, HttpGet]
        public ActionResult ShareAlert(string id) { return CurrentShare.Interaction ? Alert(id) : JsonError("Drill-down is turned off for this shared view.", 403); }
        /// <summary>
        /// Forwards straight to AlertOccurrences with the caller's limit.
        /// </summary>
        [ShareSafe, HttpGet]
        public ActionResult ShareAlertOccurrences(string id, int limit = 8) { return AlertOccurrences(id, limit); }
        /// <summary>
        /// Forwards straight to Knowledge for the given rule id.
        /// </summary>
        [ShareSafe, HttpGet]
        public ActionResult ShareKnowledge(string ruleId) { return Knowledge(ruleId); }
        [ShareSafe, HttpGet]
        public ActionResult ShareObject(string id) {
            // Interaction is checked before scope, so on a share with drill-down off this message
            // wins even for an out-of-scope id.
            if (!CurrentShare.Interaction) return JsonError("Drill-down is turned off for this shared view.", 403);
            // The object id is passed in the objectId position so Problem checks it against the
            // share's scope.
            string scope = Bound().Problem(null, id, null);
            return scope != null ? JsonError(scope, 403) : Object(id);
        }
        [ShareSafe, HttpGet]
        public ActionResult ShareObjectDetail(string objectId) {
            // Same object-scope check as ShareObject.
            string scope = Bound().Problem(null, objectId, null);
            return scope != null ? JsonError(scope, 403) : ObjectDetail(objectId);
        }
        [ShareSafe, HttpGet]
        public ActionResult ShareMonitors(string objectId) {
            // Monitors are listed only for an object inside the share's scope.
            string scope = Bound().Problem(null, objectId, null);
            return scope != null ? JsonError(scope, 403) : Monitors(objectId);
        }
        [ShareSafe, HttpGet]
        public ActionResult SharePerf(string objectId, bool spark = false) {
            // Performance data follows the same object-scope check; spark passes through
            // unchanged.
            string scope = Bound().Problem(null, objectId, null);
            return scope != null ? JsonError(scope, 403) : Perf(objectId, spark);
        }
        /// <summary>
        /// Samples are addressed by a numeric id and passed straight to PerfSamples with the
        /// requested window.
        /// </summary>
        [ShareSafe, HttpGet]
        public ActionResult SharePerfSamples(long id, int hours = 24, string from = null, string to = null) {
            return PerfSamples(id, hours, from, to); }
        // The object picker shared with the operator.
        [ShareSafe, HttpGet]
        public ActionResult ShareClasses(string q, int limit = 25, bool abstracts = false, bool withTracked = false) { return Classes(q, Math.Min(limit, 25), abstracts, withTracked, 0); }
        // Only the dashboard's owner or an admin, and only with operator rights.
        private bool CanShare(Dashboard d) { return d != null && CurrentUser.CanAct && (CurrentUser.IsAdmin || d.Owner.Equals(CurrentUser.Name, StringComparison.OrdinalIgnoreCase)); }
        // A folder share's panel is the publisher's own sidebar — only the publisher or an admin
        // may rotate, re-audience or delete it (the same ownership line as a dashboard share).
        private bool CanShare(ShareInfo s) {
            // A missing share, for example one that has been deleted, fails every management verb
            // with the caller's 403 message.
            if (s == null) return false;
            // Admins pass before CanAct is checked. This differs from the dashboard overload,
            // which requires CanAct for admins too.
            if (CurrentUser.IsAdmin) return true;
            if (!CurrentUser.CanAct) return false;
            // A folder share belongs to its publisher, compared case-insensitively. A dashboard
            // share defers to the dashboard's owner, and a dashboard that no longer loads is
            // refused because the dashboard overload rejects null.
            return s.Kind == "folder" ? s.Publisher.Equals(CurrentUser.Name, StringComparison.OrdinalIgnoreCase) : CanShare(UserRepository.GetDashboard(s.DashboardId));
        }
        /// <summary>
        /// Builds the JSON shape every management verb returns. A null visits map, or one without
        /// this share's id, gives zero visitors and views and an empty lastViewedUtc.
        /// </summary>
        private object ShareVm(ShareInfo s, Dictionary<long, ShareRepository.VisitSummary> visits, bool withLink)
        {
            ShareRepository.VisitSummary v;
            if (visits == null || !visits.TryGetValue(s.Id, out v)) v = null;
            // Folder shares have no dashboard, so no lookup is made for them.
            Dashboard d = s.Kind == "folder" ? null : UserRepository.GetDashboard(s.DashboardId);
            string folderName = "";
            if (s.Kind == "folder")
            {
                // The publisher's sidebar is loaded, not the caller's, so an admin sees the real
                // folder name. A folder since removed from that sidebar shows "(folder removed)".
                SidebarFolder f = DashboardSidebar.Load(s.Publisher).Folders.FirstOrDefault(x => x.Id == s.FolderId);
                folderName = f != null ? f.Name : "(folder removed)";
            }
            // The application root keeps the link correct when the site runs under a virtual
            // directory. The link is the request's scheme, host and port, then this root, then
            // s.Path.
            string appPath = Url.Content("~/");
            // dashboardName falls back in order: the dashboard's name, the folder name for folder
            // shares, then "(deleted)".
            return new { id = s.Id, kind = s.Kind, dashboardId = s.DashboardId,
                dashboardName = d != null ? d.Name : s.Kind == "folder" ? folderName : "(deleted)",
                folderId = s.FolderId, slug = s.Slug, audience = s.Audience, audienceEntries = s.AudienceEntries,
                publisher = s.Publisher, publisherSeenUtc = s.PublisherSeenUtc,
                scopeGroupIds = s.ScopeGroupIdList, wholeGroupAcknowledged = s.WholeGroupAcknowledged,
                interaction = s.Interaction, theme = s.Theme, refreshSeconds = s.RefreshSeconds, rotateSeconds = s.RotateSeconds,
                frameAncestors = s.FrameAncestors, status = s.Status, expiresUtc = s.ExpiresUtc, note = s.Note,
                createdUtc = s.CreatedUtc, updatedUtc = s.UpdatedUtc,
                open = s.IsOpen, expired = s.IsExpired,
                // What scopes the page, in words (ShareContext.Describe).
                scopeLabel = ShareContext.Describe(s),
                path = s.Path, link = withLink ? Request.Url.GetLeftPart(UriPartial.Authority) + appPath + s.Path : null,
                visitors = v != null ? v.Sessions : 0, views = v != null ? v.Hits : 0, lastViewedUtc = v != null ? v.LastUtc : "" };
        }

        [HttpGet]
        public ActionResult Shares(long? dashboardId = null)
        {
            // Listing needs operator rights even for one's own links.
            if (!CurrentUser.CanAct) return JsonError("Sharing dashboards needs operator rights.", 403);
            List<ShareInfo> rows;
            // With a dashboardId, every share of that dashboard is listed once ownership or admin
            // rights are proven. Without one, an admin sees the whole install and anyone else only
            // what they published.
            if (dashboardId.HasValue) { Dashboard d = UserRepository.GetDashboard(dashboardId.Value); if (!CanShare(d)) return JsonError("Only the dashboard's owner or an admin can see its links.", 403); rows = ShareRepository.ForDashboard(dashboardId.Value); }
            else rows = CurrentUser.IsAdmin ? ShareRepository.All() : ShareRepository.ByPublisher(CurrentUser.Name);
            // Visit summaries are read once and shared by every row, rather than once per share.
            Dictionary<long, ShareRepository.VisitSummary> visits = ShareRepository.Summaries();
            // The settings and their defaults are returned so the editor can apply the same limits
            // the server enforces.
            return JsonOk(new { shares = rows.Select(s => ShareVm(s, visits, true)), enabled = ShareSurface.Enabled,
                allowAnonymous = SettingsRepository.GetBool("Share.AllowAnonymous", true), allowEmbedding = SettingsRepository.GetBool("Share.AllowEmbedding", false),
                requireExpiry = SettingsRepository.GetBool("Share.RequireExpiry", false), maxLifetimeDays = SettingsRepository.GetInt("Share.MaxLifetimeDays", 0),
                defaultRefreshSeconds = SettingsRepository.GetInt("Share.DefaultRefreshSeconds", 30),
                // What the Folder kind may publish: only MY folders — ownership is checked again on
                // save, so this list is a convenience, not the gate.
                folders = DashboardSidebar.Load(CurrentUser.Name).Folders.Select(f => new { id = f.Id, name = f.Name, dashboards = f.Items.Count }),
                canScopeToGroup = !CurrentUser.IsScoped });
        }
        [HttpPost]
        public ActionResult SaveShare()
        {
            // RequireOperator returns a result only when the caller is refused; null means
            // continue.
            ActionResult guarded = RequireOperator(); if (guarded != null) return guarded;
            // When the surface is off, both creating and editing are refused.
            if (!ShareSurface.Enabled) return JsonError("Shared dashboard links are turned off. An admin turns them on under Settings → Shared dashboards (Shared links).", 403);
            Dictionary<string, object> body = ReadBodyObject();
            long id = PulseJson.Lng(body, "id", 0);
            // Id 0 means a new share; any other id must load and be the caller's to change.
            ShareInfo s = id > 0 ? ShareRepository.Get(id) : new ShareInfo();
            if (id > 0 && s == null) return JsonError("That share no longer exists.", 404);
            if (id > 0 && !CanShare(s)) return JsonError("Only the publisher or an admin can change this link.", 403);
            string newSlug = null;
            // Kind, dashboard and folder are set only on creation, so an edit cannot point an
            // existing link at something else.
            if (id == 0)
            {
                s.Kind = PulseJson.Str(body, "kind", "dashboard");
                s.DashboardId = PulseJson.Lng(body, "dashboardId", 0);
                s.FolderId = PulseJson.Str(body, "folderId", "");
                // The publisher must own what they publish: a dashboard id typed by hand, or the
                // folder id of someone else's sidebar, must not be shareable by spoofing.
                if (s.Kind == "folder")
                {
                    // Ownership is checked against the caller's own sidebar, so a folder id copied
                    // from someone else's sidebar is rejected.
                    bool own = DashboardSidebar.Load(CurrentUser.Name).Folders.Any(f => f.Id == s.FolderId);
                    if (!own) return JsonError("Pick one of your own sidebar folders to share.", 400);
                }
                else if (!CanShare(UserRepository.GetDashboard(s.DashboardId))) return JsonError("Only the dashboard's owner or an admin can share it.", 403);
                // The publisher and the principals taken from the caller's identity are fixed at
                // creation and are not rewritten by later edits.
                s.Publisher = CurrentUser.Name;
                s.PublisherPrincipals = ShareRules.Join(PublisherPrincipals(CurrentUser, HttpContext.User));
                // Without a usable slug one is derived. For a folder share it comes from the
                // folder name, otherwise from the dashboard name, and FreeSlug picks a free one.
                string slug = ShareRules.Slugify(PulseJson.Str(body, "slug", "").Trim());
                if (slug.Length == 0)
                {
                    // First and GetDashboard().Name are reached only after the checks above
                    // passed, so the folder or dashboard exists at this point.
                    string seed = s.Kind == "folder" ? DashboardSidebar.Load(CurrentUser.Name).Folders.First(f => f.Id == s.FolderId).Name : UserRepository.GetDashboard(s.DashboardId).Name;
                    slug = ShareRepository.FreeSlug(seed);
                }
                else
                {
                    // A slug the caller typed is validated and must be unused; 0 is passed because
                    // the share has no id yet.
                    string bad = ShareRules.SlugProblem(slug); if (bad != null) return JsonError(bad, 400);
                    if (ShareRepository.SlugTaken(slug, 0)) return JsonError("The link name '" + slug + "' is already used by another share. Pick a different one.", 409);
                }
                s.Slug = slug;
            }
            else
            {
                // An edit defaults to the current slug. A slug that slugifies to empty keeps the
                // old one.
                string slug = ShareRules.Slugify(PulseJson.Str(body, "slug", s.Slug)); if (slug.Length == 0) slug = s.Slug;
                // Only a changed slug is validated. Passing s.Id stops the share's own current
                // name from counting as taken.
                if (slug != s.Slug)
                {
                    string bad = ShareRules.SlugProblem(slug); if (bad != null) return JsonError(bad, 400);
                    if (ShareRepository.SlugTaken(slug, s.Id)) return JsonError("The link name '" + slug + "' is already used by another share.", 409);
                    // newSlug is kept so the rename can be applied before Update.
                    newSlug = slug; s.Slug = slug;
                }
            }
            // Each field defaults to its current value when the key is absent, so a partial body
            // leaves the rest unchanged. A new share's audience falls back to "link".
            s.Audience = PulseJson.Str(body, "audience", s.Audience.Length > 0 ? s.Audience : "link");
            // The audience list and scope groups are rebuilt from the body on every save rather
            // than merged, so an edit must resend them.
            s.AudienceList = ShareRules.Join(PulseJson.Array(body, "audienceList").Select(x => x == null ? "" : x.ToString()));
            s.ScopeGroupIds = ShareRules.Join(PulseJson.Array(body, "scopeGroupIds").Select(x => x == null ? "" : x.ToString()));
            s.Interaction = PulseJson.Bool(body, "interaction", s.Interaction);
            s.Theme = PulseJson.Str(body, "theme", s.Theme);
            // A new share without refreshSeconds takes the Share.DefaultRefreshSeconds setting (30
            // unless set). An existing positive value is kept.
            s.RefreshSeconds = PulseJson.Int(body, "refreshSeconds", s.RefreshSeconds > 0 ? s.RefreshSeconds : SettingsRepository.GetInt("Share.DefaultRefreshSeconds", 30));
            s.RotateSeconds = PulseJson.Int(body, "rotateSeconds", s.RotateSeconds);
            s.FrameAncestors = PulseJson.Str(body, "frameAncestors", s.FrameAncestors).Trim();
            // Status is a separate verb (ShareStatus) — an edit keeps whatever state the link is in,
            // so saving the configuration of a paused link cannot quietly switch it back on.
            string expires = PulseJson.Str(body, "expiresUtc", s.ExpiresUtc).Trim();
            // Any parsable expiry is stored in Db.Fmt form. Unparsable text gives 400, and an
            // empty value clears the expiry.
            if (expires.Length > 0) { DateTime? parsed = Db.Parse(expires); if (!parsed.HasValue) return JsonError("The expiry must be a date and time.", 400); s.ExpiresUtc = Db.Fmt(parsed.Value); }
            else s.ExpiresUtc = "";
            s.Note = PulseJson.Str(body, "note", s.Note).Trim();

            // A link audience keeps its existing token across edits. Moving to another audience
            // clears it, so switching back later issues a new token.
            if (s.Audience == "link" && !s.HasToken) s.Token = ShareRules.NewToken();
            if (s.Audience != "link") s.Token = "";

            // Every scope group must be one the editor can see, compared case-insensitively. If 3
            // groups are picked and 1 is outside the editor's view, the error reports "1 of the
            // groups" and nothing is saved.
            if (s.ScopeGroupIdList.Count > 0)
            {
                HashSet<string> visible = new HashSet<string>(VisibleGroups(ObjectRepository.Groups(false)).Select(g => g.Id), StringComparer.OrdinalIgnoreCase);
                List<string> stray = s.ScopeGroupIdList.Where(g => !visible.Contains(g)).ToList();
                if (stray.Count > 0) return JsonError("A share can only be narrowed to groups you can see yourself (" + stray.Count + " of the groups picked are outside your scope).", 403);
            }
            // The whole share is checked only after every field has been set, so cross-field rules
            // see final values.
            string problem = ShareRules.Problem(s); if (problem != null) return JsonError(problem, 400);
            // A copy with WholeGroupAcknowledged = true is turned into a reader. The saved flag is
            // true only when that reader exists and has no Scope, whatever the body sent.
            PulseUser reader = ShareContext.BuildUser(new ShareInfo { Kind = s.Kind, DashboardId = s.DashboardId, FolderId = s.FolderId, Publisher = s.Publisher, PublisherPrincipals = s.PublisherPrincipals, ScopeGroupIds = s.ScopeGroupIds, WholeGroupAcknowledged = true });
            s.WholeGroupAcknowledged = reader != null && reader.Scope == null;

            // Insert supplies the new id. On an edit the rename runs before Update.
            if (id == 0) s.Id = ShareRepository.Insert(s);
            else
            {
                if (newSlug != null) ShareRepository.Rename(s.Id, newSlug);
                ShareRepository.Update(s);
            }
            // The audit entry lists the settings that shape the audience and scope; the token is
            // not among them.
            ActionRepository.Record(id == 0 ? "PublishShare" : "UpdateShare", s.Id.ToString(), s.Slug,
                PulseJson.Serialize(new { s.Kind, s.DashboardId, s.FolderId, s.Audience, s.AudienceEntries, s.ScopeGroupIdList, s.WholeGroupAcknowledged, s.Interaction, s.RefreshSeconds, s.ExpiresUtc }),
                CurrentUser.Name, true, (id == 0 ? "Published " : "Updated ") + s.Path + " — " + ShareContext.Describe(s));
            // The share is re-read so the response reflects what the repository stored.
            return JsonOk(new { saved = true, share = ShareVm(ShareRepository.Get(s.Id), ShareRepository.Summaries(), true) });
        }
        [HttpPost]
        public ActionResult ShareStatus()
        {
            ActionResult guarded = RequireOperator(); if (guarded != null) return guarded;
            // Reading from the body, like every /api write.
            Dictionary<string, object> body = ReadBodyObject();
            // A missing or unknown id leaves CanShare to refuse with 403.
            ShareInfo s = ShareRepository.Get(PulseJson.Lng(body, "id", 0));
            if (!CanShare(s)) return JsonError("Only the publisher or an admin can change this link.", 403);
            string status = PulseJson.Str(body, "status", "");
            // Only these three states are accepted; any other value, including an empty one, is
            // 400.
            if (status != "active" && status != "paused" && status != "revoked") return JsonError("The status must be active, paused or revoked.", 400);
            ShareRepository.SetStatus(s.Id, status);
            ActionRepository.Record("ShareStatus", s.Id.ToString(), s.Slug, PulseJson.Serialize(new { status }), CurrentUser.Name, true, s.Path + " is now " + status);
            return JsonOk(new { saved = true, share = ShareVm(ShareRepository.Get(s.Id), ShareRepository.Summaries(), true) });
        }
        [HttpPost]
        public ActionResult RotateShare()
        {
            ActionResult guarded = RequireOperator(); if (guarded != null) return guarded;
            // The id comes from the JSON body, as in the other write verbs.
            ShareInfo s = ShareRepository.Get(PulseJson.Lng(ReadBodyObject(), "id", 0));
            if (!CanShare(s)) return JsonError("Only the publisher or an admin can change this link.", 403);
            // Only shares with a token, the link audience, have a secret to rotate.
            if (!s.HasToken) return JsonError("This share has no secret to rotate — its audience is checked by Windows sign-in.", 400);
            ShareRepository.Rotate(s.Id);
            ActionRepository.Record("RotateShare", s.Id.ToString(), s.Slug, "{}", CurrentUser.Name, true, "New link for " + s.Slug);
            return JsonOk(new { saved = true, share = ShareVm(ShareRepository.Get(s.Id), ShareRepository.Summaries(), true) });
        }
        [HttpPost]
        public ActionResult RotateAllShares()
        {
            // Only admins may rotate every link at once.
            ActionResult guarded = RequireAdmin();
            if (guarded != null) return guarded;
            // Rotates every shared link in the install, so the confirm token travels in the verb's
            // own body.
            ActionResult confirm = RequireConfirmToken(ReadBodyObject(), "RotateAllShares", 1);
            if (confirm != null) return confirm;
            // n is the count RotateAll reports, and it goes into both the audit entry and the
            // response.
            int n = ShareRepository.RotateAll();
            ActionRepository.Record("RotateAllShares", "", "", "{}", CurrentUser.Name, true, n + " link(s) rotated");
            return JsonOk(new { saved = true, rotated = n });
        }
        [HttpPost]
        public ActionResult DeleteShare()
        {
            ActionResult guarded = RequireOperator(); if (guarded != null) return guarded;
            // A missing or unknown id leaves CanShare to refuse with 403.
            ShareInfo s = ShareRepository.Get(PulseJson.Lng(ReadBodyObject(), "id", 0));
            if (!CanShare(s)) return JsonError("Only the publisher or an admin can delete this link.", 403);
            // The row is deleted before the audit entry is written, and the entry keeps the path
            // for the record.
            ShareRepository.Delete(s.Id);
            ActionRepository.Record("DeleteShare", s.Id.ToString(), s.Slug, "{}", CurrentUser.Name, true, "Deleted " + s.Path);
            return JsonOk(new { saved = true });
        }
        [HttpGet]
        public ActionResult ShareVisits(long id, int limit = 100)
        {
            // The same ownership rule guards reading visitors as changing the link.
            ShareInfo s = ShareRepository.Get(id);
            if (!CanShare(s)) return JsonError("Only the publisher or an admin can see who opened this link.", 403);
            // Who — the link's token is never read back here.
            return JsonOk(new { visitors = ShareRepository.Visits(id, Math.Min(500, Math.Max(1, limit))).Select(v => new { v.Id, v.Viewer, v.Ip, v.Agent, v.FirstUtc, v.LastUtc, v.Hits }) });
        }
        // Live SCOM.
        [HttpGet]
        public ActionResult Agents(string text = null, int limit = 200, int offset = 0, string ids = null, string sort = null)
        {
            // Refuses callers without read access to the agent inventory under the Agent__Get
            // right.
            ActionResult guarded = RequireAdministrationRead("The agent inventory", new[] { "Agent__Get" });
            if (guarded != null) return guarded;

            // viewer stays null for a full viewer and carries the restriction otherwise.
            ScopeFilter viewer = AdministrationReadScope(new[] { "Agent__Get" });
            long total;
            // Without ids the repository pages the inventory and applies viewer itself. With ids
            // they are deduplicated, at most 200 are fetched and the scope is applied below.
            List<ScomAgentInfo> rows = string.IsNullOrWhiteSpace(ids)
                // Paginated from server.
                ? AdminRepository.Agents(text, limit, offset, out total, sort, viewer)
                : AdminRepository.AgentsByIds(AgentLifecycle.DedupeIds(ids.Split(',')).Take(200), out total);
            // Restricted viewers can prove host containment, and only rows with a host identity are
            // eligible. A full viewer keeps the overview totals through viewer == null.
            if (viewer != null && !string.IsNullOrWhiteSpace(ids))
            {
                // Agents without a host object id cannot be placed in scope and are dropped.
                HashSet<string> inScope = ObjectRepository.FilterInScope(rows.Select(a => a.HostObjectId ?? ""), viewer);
                rows = rows.Where(a => !string.IsNullOrEmpty(a.HostObjectId) && inScope.Contains(a.HostObjectId)).ToList();
                // total is recounted after filtering, so a restricted viewer sees only how many
                // rows they may see.
                total = rows.Count;
            }

            // Pending agents are listed only for full viewers; a restricted viewer gets an empty
            // list.
            return JsonOk(new
            {
                agents = rows.Select(a => new { a.Id, a.Name, a.DisplayName, a.Domain, a.IPAddress,
                    a.Version, a.HealthState, a.PrimaryServer, a.FailoverServers, a.ManuallyInstalled, a.ProxyingEnabled,
                    a.ActionAccount, installTime = Db.Fmt(a.InstallTime), hostObjectId = a.HostObjectId }),
                total,
                pending = (viewer != null ? new List<PendingAgentInfo>() : AdminRepository.PendingAgents())
                    .Select(p => new { p.Id, p.Name, p.Type, p.Version, p.ManagementServer, time = Db.Fmt(p.Time) })
            });
        }
    }
}
