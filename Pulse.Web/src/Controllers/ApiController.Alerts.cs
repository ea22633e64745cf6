using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;
using Pulse.Web.Models;

namespace Pulse.Web.Controllers
{
    /// <summary>JSON endpoints consumed by the page script.</summary>
    public partial class ApiController : PulseController
    {
        private static DateTime _lastExpirySweep;

        // ---- Operational database grooming --------------------------------
        // The service mirrors the grooming settings from SCOM; a change goes
        // back as a queued command.

        [HttpGet]
        public ActionResult DbGrooming()
        {
            var gate = RequireAdministrationRead("Operational database grooming", "GlobalSettings__Get");
            if (gate != null) return gate;
            var settings = DbGroomingRepository.Get();
            var sizes = PulseJson.Object(SettingsRepository.Get("OpsDb.Grooming.SizesJson", ""));
            // Families are optional; without them each field below reports null sizes and blank
            // run times.
            object fam; var families = sizes.TryGetValue("families", out fam) ? fam as Dictionary<string, object> : null;
            return JsonOk(new
            {
                // Definitions + current server values + the inherited defaults,
                // so the page never hardcodes either side — definitions and
                // "default" both come from the model it renders.
                fields = DbGroomingRules.Fields.Select(f =>
                {
                    object fv; var fe = families != null && families.TryGetValue(f.Key, out fv) ? fv as Dictionary<string, object> : null;
                    return new
                    {
                        key = f.Key, label = f.Label, current = settings.TryGetValue(f.Key, out var v) ? (int?)v : null, defaultDays = f.DefaultDays, explain = f.Explain,
                        kb = fe != null ? (long?)PulseJson.Lng(fe, "kb", 0) : null,
                        rows = fe != null ? (long?)PulseJson.Lng(fe, "rows", 0) : null,
                        tables = fe != null ? (long?)PulseJson.Lng(fe, "tables", 0) : null,
                        lastRun = fe != null ? PulseJson.Str(fe, "lastRun", "") : "",
                        maxGroomed = fe != null ? PulseJson.Str(fe, "maxGroomed", "") : "",
                    };
                }),
                // Null when no sizes have been recorded.
                sizes = sizes.Count == 0 ? null : new
                {
                    dataKb = PulseJson.Lng(sizes, "dataKb", 0), dataUsedKb = PulseJson.Lng(sizes, "dataUsedKb", 0),
                    logKb = PulseJson.Lng(sizes, "logKb", 0), logUsedKb = PulseJson.Lng(sizes, "logUsedKb", 0),
                    tableKb = PulseJson.Lng(sizes, "tableKb", 0), otherKb = PulseJson.Lng(sizes, "otherKb", 0),
                    otherRows = PulseJson.Lng(sizes, "otherRows", 0), top = PulseJson.Array(sizes, "top"),
                },
                meta = new
                {
                    settingsUtc = SettingsRepository.Get("OpsDb.Grooming.SettingsUtc", ""),
                    lastError = SettingsRepository.Get("OpsDb.Grooming.LastError", ""),
                    // Where the tables live: the server and database these
                    // figures are about.
                    server = SettingsRepository.Get("OpsDb.Server", ""), database = SettingsRepository.Get("OpsDb.Database", ""),
                    // Why the database could not be resolved, if it could not.
                    resolveError = SettingsRepository.Get("OpsDb.ResolveError", ""),
                    sizesUtc = SettingsRepository.Get("OpsDb.Grooming.SizesUtc", ""),
                    sizesError = SettingsRepository.Get("OpsDb.Grooming.SizesError", ""),
                    canSizes = SettingsRepository.Get("OpsDb.Grooming.CanSizes", ""),
                    sizesFix = SettingsRepository.Get("OpsDb.Grooming.SizesFix", ""),
                },
            });
        }

        // Two-step: SetDbGrooming is enqueued only when the call carries a
        // confirm token; RefreshDbGrooming only re-reads the settings and
        // needs none.
        [HttpPost]
        public ActionResult DbGroomingAction()
        {
            var body = ReadBodyObject();
            var type = PulseJson.Str(body, "type", "");
            // A refresh is gated as its own action; anything else is gated as
            // setting grooming.
            var gate = RequireAction(type == "RefreshDbGrooming" ? type : "SetDbGrooming",
                "Operational database grooming");
            if (gate != null) return gate;
            if (type == "RefreshDbGrooming")
            {
                long reqId = Enqueue("RefreshDbGrooming", "opsdb", "Operational database", "{}");
                return JsonOk(new { queued = true, reqId });
            }
            // A refresh has already returned above; any other type besides SetDbGrooming is
            // rejected here, though it has passed the SetDbGrooming gate.
            if (type != "SetDbGrooming") return JsonError("Unknown action type.", 400);

            var validationError = DbGroomingRules.Validate(body);
            if (validationError != null) return JsonError(validationError, 400);
            var current = DbGroomingRepository.Get();
            // Nothing mirrored yet — no source of truth to write back; the
            // service mirrors within one catalog cycle.
            if (current.Count == 0) return JsonError("The grooming settings are not mirrored yet — the service reads them from SCOM on its next catalog cycle, or press Refresh settings.", 400);
            // Only genuine changes ride the command.
            var changes = new Dictionary<string, int>();
            // DbGroomingRules.Changes yields the requested values; a key absent from the mirrored
            // settings counts as a change, so it is always sent.
            foreach (var c in DbGroomingRules.Changes(body))
                if (!current.TryGetValue(c.Key, out var was) || was != c.Value) changes[c.Key] = c.Value;
            if (changes.Count == 0) return JsonError("Nothing changed — every value sent matches the current settings.", 400);

            // The token is checked against the count of genuine changes, not the number of fields
            // sent, so the confirmation step must have issued it for that same count.
            var gate2 = RequireConfirmToken(body, "SetDbGrooming", changes.Count);
            if (gate2 != null) return gate2;
            long req = Enqueue("SetDbGrooming", "opsdb", "Operational database grooming",
                PulseJson.Serialize(new Dictionary<string, object> { ["settings"] = changes.ToDictionary(c => c.Key, c => (object)c.Value) }));
            // The mirror is updated before the service applies the command, so a following GET
            // already shows the new values; the request id ties them to the queued change.
            DbGroomingRepository.SetOptimistic(changes, req);
            return JsonOk(new { queued = true, reqId = req, changed = changes.Count });
        }

        protected override bool ProvisionsDashboards { get { return false; } }

        [HttpGet]
        public ActionResult Status()
        {
            var svc = ServiceStatus.Read();
            ExpireOrphanedActions(svc);
            var counts = AlertRepository.OpenCounts(CurrentScope);
            // Read-only users always get zero counts; writers see their own actions from the last
            // hour and how many are unseen since their stored mark.
            var mine = CurrentUser.CanWrite
                ? ActionRepository.MyCounts(CurrentUser.Name, TimeSpan.FromHours(1), ActionsSeenId(CurrentUser.Name))
                : new KeyValuePair<int, int>(0, 0);
            return JsonOk(new
            {
                state = svc.State,
                detail = svc.Detail,
                managementGroup = svc.ManagementGroup,
                heartbeat = Db.Fmt(svc.Heartbeat),
                alertLastSync = Db.Fmt(svc.AlertLastSync),
                objectLastSync = Db.Fmt(svc.ObjectLastSync),
                // OpenCounts is keyed by severity (2 critical, 1 warning); SCOM's SDK names severity 2 "Error".
                openWarnings = counts[1],
                openErrors = counts[2],
                openCritical = counts[2],
                pending = ActionRepository.PendingCount(),
                myPending = mine.Key,
                myUnseen = mine.Value,
                now = Db.Now(),
            });
        }

        // While the service is not running, an action it has not picked up will
        // not be processed; actions older than five minutes are expired with a
        // message that nothing was changed in SCOM, so they can be retried.
        // Throttled to one sweep every 30 seconds. Never throw — a Status poll
        // must not die on a maintenance sweep.
        private static void ExpireOrphanedActions(ServiceStatus s)
        {
            // Only a stopped or failed service orphans actions; "Never" is excluded as well, so no
            // sweep runs before the service has ever reported.
            if (s.State == "Running" || s.State == "Degraded" || s.State == "Never") return;
            // The timestamp is a static field shared by all requests without a lock, so two
            // concurrent polls can both sweep; the sweep itself must tolerate that.
            if (DateTime.UtcNow - _lastExpirySweep < TimeSpan.FromSeconds(30)) return;
            // The stamp is set before the sweep, so a sweep that throws still waits 30 seconds
            // before the next try.
            _lastExpirySweep = DateTime.UtcNow;
            try { ActionRepository.ExpireOrphaned(TimeSpan.FromMinutes(5), "The SCOM Pulse service did not pick this up (" + s.State.ToLowerInvariant() + "); nothing was changed in SCOM. Retry when the service is running."); }
            catch { }
        }

        // Issues the one-shot token for a confirmed action POST (see
        // PulseController.IssueConfirmToken). Write-gated: granting it is
        // granting the write.
        [HttpPost]
        public ActionResult ConfirmToken()
        {
            var w = RequireWriter();
            if (w != null) return w;
            var body = ReadBodyObject();
            var intent = PulseJson.Str(body, "intent", "").Trim();
            // The intent is trimmed first, so whitespace alone counts as empty; more than 64
            // characters is refused with the same message.
            if (intent.Length == 0 || intent.Length > 64) return JsonError("intent required.", 400);
            // A missing, zero or negative count becomes 1, so a token always covers at least one
            // change.
            int count = Math.Max(1, PulseJson.Int(body, "count", 1));
            return JsonOk(new { ok = true, token = IssueConfirmToken(intent, count), intent = intent, count = count });
        }

        // ---- helpers ------------------------------------------------------------

        /// <summary>Everything the Alerts view filters on, from raw request text.
        /// One place so the list, the stat aggregate and the facet/bar queries
        /// can never disagree about what a query means.</summary>
        private AlertQuery AlertQueryFrom(string text, string sev, string state, string sort, int limit, int offset,
            string objectId, string computer, string groupId, string ruleId, string owner, bool unowned, string since,
            string states, string kind, string age, string classId, string className, bool classExact, bool hideMaint,
            string pri = null, string mp = null, string classLikes = null)
        {
            var q = new AlertQuery
            {
                Text = text, State = string.IsNullOrEmpty(state) ? "open" : state,
                // Without a sort the order is by score.
                Sort = sort ?? "score",
                Limit = limit, Offset = offset, ObjectId = objectId, Computer = computer,
                GroupId = groupId, RuleId = ruleId, Owner = owner, OnlyUnowned = unowned,
                // `classLikes` adds further class names to the class filter
                // (see AlertQuery.ClassLikes).
                ClassId = classId, ClassName = className, ClassExact = classExact, HideMaintenance = hideMaint,
                // Blank filters nothing.
                ManagementPack = NullIfEmpty(mp),
                Scope = CurrentScope,
            };
            // Empty entries are dropped, so "a,,b " gives ["a", "b"].
            if (!string.IsNullOrEmpty(classLikes)) q.ClassLikes = classLikes.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            // Non-numeric and negative entries are dropped rather than rejected, so "2,x,-1"
            // filters on 2 alone; an input with no valid entry gives an empty list, not null.
            if (!string.IsNullOrEmpty(sev)) q.Severities = sev.Split(',').Select(s => int.TryParse(s, out var v) ? v : -1).Where(v => v >= 0).ToList();
            if (!string.IsNullOrEmpty(pri)) q.Priorities = pri.Split(',').Select(s => int.TryParse(s, out var v) ? v : -1).Where(v => v >= 0).ToList();
            if (!string.IsNullOrEmpty(states)) q.ResolutionStates = states.Split(',').Select(s => int.TryParse(s, out var v) ? v : -1).Where(v => v >= 0).ToList();
            // Monitor alerts only, or rule alerts only.
            if (kind == "monitor") q.IsMonitorAlert = true; else if (kind == "rule") q.IsMonitorAlert = false;
            // An unparseable since value is ignored rather than rejected; ApplyAge runs after it
            // so an age window can only narrow that bound.
            var after = Db.Parse(since); if (after != null) q.RaisedAfter = after;
            ApplyAge(q, age);
            return q;
        }

        /// <summary>A relative-age window, either direction. Two SHAPES on
        /// purpose, because they answer different questions: "15m" means
        /// newer than 15 minutes — the storm window an incident lead
        /// narrows to; "old30d" means older than 30 days. Units are minutes
        /// (m), hours (h) and days (d); a newer-than window never widens an
        /// existing lower bound.</summary>
        internal static void ApplyAge(AlertQuery q, string age)
        {
            if (string.IsNullOrEmpty(age)) return;
            bool old = age.StartsWith("old", StringComparison.OrdinalIgnoreCase);
            var rest = old ? age.Substring(3) : age;
            // The parse uses the invariant culture, so "1.5h" means 90 minutes whatever the server
            // locale.
            double n;
            if (rest.Length < 2 || !double.TryParse(rest.Substring(0, rest.Length - 1),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n)) return;
            char u = char.ToLowerInvariant(rest[rest.Length - 1]);
            // Any unit other than m, h or d gives 0 hours and the age is ignored; e.g. "15m" cuts at
            // 15 minutes ago, "36h" at 36 hours ago, "old2d" at 48 hours ago.
            double hours = u == 'm' ? n / 60 : u == 'h' ? n : u == 'd' ? n * 24 : 0;
            // Zero or negative amounts are ignored, so "0h" or "-5d" leave the query unchanged.
            if (hours <= 0) return;
            var cut = DateTime.UtcNow.AddHours(-hours);
            // An older-than cut overwrites any earlier RaisedBefore; a newer-than cut only
            // replaces RaisedAfter when it is later, so a "since" bound that is already tighter
            // wins.
            if (old) q.RaisedBefore = cut;
            else if (q.RaisedAfter == null || q.RaisedAfter.Value <= cut) q.RaisedAfter = cut;
        }

        [HttpGet]
        public ActionResult Alerts(string text, string sev, string state, string sort, int limit = 200,
            int offset = 0, string objectId = null, string computer = null, string groupId = null, string ruleId = null,
            string owner = null, bool unowned = false, string since = null, string states = null, string kind = null, string age = null,
            string classId = null, string className = null, bool classExact = false, bool hideMaint = false, string pri = null, string mp = null, string classLikes = null)
        {
            var q = AlertQueryFrom(text, sev, state, sort, limit, offset,
                objectId, computer, groupId, ruleId, owner, unowned, since, states, kind, age, classId, className, classExact, hideMaint, pri, mp, classLikes);
            var page = AlertRepository.Search(q);
            var visit = UserRepository.LastVisit(CurrentUser.Name, "alerts");
            // The counts come from the same search as the rows; new is the count in resolution state New, and
            // sinceLastVisit the count raised after the visit (stamped to the second), as isNew marks the rows.
            if (visit.HasValue && !(q.RaisedAfter > visit.Value)) q.RaisedAfter = visit.Value.AddSeconds(1);
            return JsonOk(new
            {
                items = page.Items.Select(a => AlertVm.From(a, visit)),
                total = page.Total, critical = page.Critical, warning = page.Warning,
                information = page.Information, @new = page.New,
                sinceLastVisit = visit.HasValue ? AlertRepository.Search(q).Total : 0,
                lastVisit = Db.Fmt(visit), now = Db.Now(),
            });
        }

        /// <summary>The current scoped Management Pack mix: one key and count
        /// per pack.
        ///
        /// Deliberately NOT the faceted query: only scope and the open/all state
        /// apply, never one of the user's own drill-downs.</summary>
        [HttpGet]
        public ActionResult AlertManagementPacks(string state = "open")
        {
            var denied = RequireRead(); if (denied != null) return denied;
            var scope = CurrentScope;
            // A blank state falls back to open, matching the main alert query.
            var q = new AlertQuery { State = string.IsNullOrEmpty(state) ? "open" : state, Scope = scope };
            var rows = AlertRepository.ManagementPackCounts(q);
            return JsonOk(rows.Select(r => new { key = r.Key, count = r.Count }).ToList());
        }

        [HttpGet]
        public ActionResult AlertFacets(string groupBy, string text, string sev, string state, string sort,
            string objectId = null, string computer = null, string groupId = null, string ruleId = null,
            string owner = null, bool unowned = false, string since = null, string states = null, string kind = null, string age = null,
            string classId = null, string className = null, bool classExact = false, bool hideMaint = false, int limit = 300, string pri = null, string mp = null, string classLikes = null)
        {
            // Limit 1 and offset 0 only fill the row paging of the query; the facet row count is
            // the separate limit passed below.
            var q = AlertQueryFrom(text, sev, state, sort, 1, 0, objectId, computer, groupId, ruleId, owner, unowned, since, states, kind, age, classId, className, classExact, hideMaint, pri, mp, classLikes);
            var rows = AlertRepository.Facets(q, groupBy, limit);
            return JsonOk(new
            {
                rows = rows.Select(r => new { key = r.Key, name = r.Name, count = r.Count, count2 = r.Count2 }).ToList(),
                groupBy = groupBy ?? "obj",
            });
        }

        /// <summary>Every panel the rail needs in ONE round trip — the
        /// severity share, the monitor-vs-rule split, the resolution state
        /// mix, the priority distribution and the Management Pack pivot.</summary>
        [HttpGet]
        public ActionResult AlertRail(string text, string sev, string state, string sort,
            string objectId = null, string computer = null, string groupId = null, string ruleId = null,
            string owner = null, bool unowned = false, string since = null, string states = null, string kind = null, string age = null,
            string classId = null, string className = null, bool classExact = false, bool hideMaint = false, string pri = null, string mp = null, string classLikes = null)
        {
            // A factory rather than one shared query, because each panel clears a different filter
            // and they must not see each other's changes.
            Func<AlertQuery> mk = () => AlertQueryFrom(text, sev, state, sort, 1, 0,
                objectId, computer, groupId, ruleId, owner, unowned, since, states, kind, age, classId, className, classExact, hideMaint, pri, mp, classLikes);
            // Each panel excludes its OWN control's selection (the standard
            // faceted-search rule): left in, the user's filter would zero every
            // sibling option and strand them unable to move off the selected row.
            var sevQ = mk(); sevQ.Severities = null;
            var kindQ = mk(); kindQ.IsMonitorAlert = null;
            var stateQ = mk(); stateQ.ResolutionStates = null;
            var priQ = mk(); priQ.Priorities = null;
            var packQ = mk(); packQ.ManagementPack = null;
            // The limits bound the rows per panel: three severities, two alert kinds, three
            // priorities; resolution states and packs get room for more.
            var sevs   = AlertRepository.Facets(sevQ, "sev", 3);
            var kinds  = AlertRepository.Facets(kindQ, "kind", 2);
            var stateRows = AlertRepository.Facets(stateQ, "state", 50);
            var pris   = AlertRepository.Facets(priQ, "pri", 3);
            var packs  = AlertRepository.Facets(packQ, "mp", 80);
            Func<System.Collections.Generic.IEnumerable<NameCount>, object> rows =
                r => r.Select(x => (object)new { key = x.Key, name = x.Name, count = x.Count }).ToList();
            return JsonOk(new
            {
                sev = rows(sevs), kind = rows(kinds), state = rows(stateRows), pri = rows(pris),
                // Hotspots first, then a stable name order — the panel reads as
                // "what is breaking, biggest first".
                mp = rows(packs.OrderByDescending(r => r.Count).ThenBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase)),
            });
        }

        // ---- saved alert views ----------------------------------------------------

        private object AlertViewVm(SavedView v)
        {
            System.Collections.Generic.Dictionary<string, object> criteria = null;
            // A stored criteria string that fails to parse yields an empty criteria object, so one
            // bad view does not fail the whole list.
            try { criteria = PulseJson.Deserialize<System.Collections.Generic.Dictionary<string, object>>(v.QueryJson ?? "{}"); }
            catch { }
            return new
            {
                id = v.Id.ToString(), name = v.Name,
                criteria = criteria ?? new System.Collections.Generic.Dictionary<string, object>(),
                columns = v.ColumnsJson ?? "", shared = v.IsShared, owner = v.Owner ?? "",
                mine = AlertViewStore.Owns(v, CurrentUser.Name),
                canEdit = AlertViewStore.Owns(v, CurrentUser.Name) || CurrentUser.IsAdmin,
            };
        }

        [HttpGet]
        public ActionResult AlertViews()
        {
            var items = AlertViewStore.List(CurrentUser.Name).Select(AlertViewVm).ToList();
            var last = UserRepository.GetPref(CurrentUser.Name, "alerts.lastView", "") ?? "";
            return JsonOk(new
            {
                items = items,
                lastViewId = AlertViewStore.IsViewId(last) ? last : "",
            });
        }

        /// <summary>Record the currently open view for this user.</summary>
        [HttpPost]
        public ActionResult SaveAlertLastView()
        {
            var body = ReadBodyObject();
            var id = PulseJson.Str(body, "id", "").Trim();
            // An empty id is accepted and clears the last-view preference.
            if (id.Length > 0 && !AlertViewStore.IsViewId(id)) return JsonError("Not a view id.", 400);
            UserRepository.SetPref(CurrentUser.Name, "alerts.lastView", id);
            return JsonOk(new { ok = true, id });
        }

        [HttpPost]
        public ActionResult SaveAlertView()
        {
            var body = ReadBodyObject();
            // A missing or non-numeric id leaves id at 0, which the store receives as is.
            long.TryParse(PulseJson.Str(body, "id", "").Trim(), out var id);
            object critObj;
            // Criteria that are not a JSON object arrive as null; the store decides whether that
            // is allowed.
            var criteria = body.TryGetValue("criteria", out critObj) ? critObj as Dictionary<string, object> : null;
            try
            {
                var v = AlertViewStore.Save(CurrentUser.Name, CurrentUser.IsAdmin, id,
                    PulseJson.Str(body, "name", ""), criteria,
                    PulseJson.Str(body, "columns", ""), PulseJson.Bool(body, "shared", false));
                return JsonOk(new { ok = true, view = AlertViewVm(v) });
            }
            catch (UnauthorizedAccessException ex) { return JsonError(ex.Message, 403); }
            catch (ArgumentException ex) { return JsonError(ex.Message, 400); }
        }

        [HttpPost]
        public ActionResult DeleteAlertView(long id)
        {
            // A false result is always reported as a permission refusal, whatever the store's
            // reason.
            if (!AlertViewStore.Delete(id, CurrentUser.Name, CurrentUser.IsAdmin))
                return JsonError("Only the owner can delete a shared view.", 403);
            // The last-view preference is cleared only if it points at the deleted view, so the
            // next AlertViews call never offers a removed id.
            if (UserRepository.GetPref(CurrentUser.Name, "alerts.lastView", "") == id.ToString())
                UserRepository.SetPref(CurrentUser.Name, "alerts.lastView", "");
            return JsonOk(new { ok = true });
        }

        [HttpPost]
        public ActionResult MarkSeen(string page = "alerts")
        {
            UserRepository.StampVisit(CurrentUser.Name, page);
            return JsonOk(new { ok = true });
        }
    }
}
