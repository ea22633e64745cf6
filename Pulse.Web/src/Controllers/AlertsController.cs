using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;
using Pulse.Web.Models;

namespace Pulse.Web.Controllers
{
    /// <summary>
    /// Monitor → Alerts: the built-in alerts dashboard, optionally scoped to an
    /// object, group, computer, rule or class (or a saved alerts view), and the
    /// page for a single alert.
    /// </summary>
    public class AlertsController : PulseController
    {
        public ActionResult Index(string id = null, string objectId = null, string groupId = null,
            string computer = null, string ruleId = null, string classId = null,
            string className = null, string classLikes = null, long view = 0, bool edit = false)
        {
            // a single alert is a page of its own, not a dashboard
            if (!string.IsNullOrEmpty(id)) return RedirectToAction("Detail", new { id = id });

            // an alerts view that belongs to a dashboard opens that dashboard
            SavedView sv = null;
            if (view > 0)
            {
                sv = UserRepository.GetView(view);
                if (sv != null && sv.Page == "alerts" && sv.DashboardId > 0)
                {
                    var d = UserRepository.GetDashboard(sv.DashboardId);
                    if (CanSee(d)) return RedirectToAction("View", "Dashboards", new { id = d.Id });
                }
                // A view survives only if it is an alerts view and is shared, owned by the current
                // user (compared case-insensitively), or the user is an admin. The dashboard
                // redirect above runs first and is gated by CanSee instead.
                if (sv != null && (sv.Page != "alerts" || (!sv.IsShared
                        && !sv.Owner.Equals(CurrentUser.Name, StringComparison.OrdinalIgnoreCase)
                        && !CurrentUser.IsAdmin))) sv = null;    // not shared, not yours
            }

            // a class-scoped view can be addressed by class name
            if (string.IsNullOrEmpty(classId) && !string.IsNullOrEmpty(className))
            {
                var byName = CatalogRepository.GetClassByName(className);
                if (byName != null) classId = byName.Id;
            }

            // get the scope facts (validated), the title fragment and a page title
            var cls = string.IsNullOrEmpty(classId) ? null : CatalogRepository.GetClass(classId);
            // The display name falls back to the class name when it is empty.
            var clsLabel = cls == null ? "" : (string.IsNullOrEmpty(cls.DisplayName) ? cls.Name : cls.DisplayName);
            string objName = "", groupName = null;
            if (!string.IsNullOrEmpty(objectId))
            {
                var o = ObjectRepository.Get(objectId);
                if (o != null && InScope(objectId)) objName = o.DisplayName;
            }
            else if (!string.IsNullOrEmpty(groupId))
            {
                var group = ObjectRepository.Get(groupId);
                if (group != null && InScope(groupId)) { objName = group.DisplayName; groupName = group.DisplayName; }
            }
            else if (!string.IsNullOrEmpty(computer))
            {
                // The computer name is used as given, with no lookup.
                objName = computer;
            }
            else if (!string.IsNullOrEmpty(ruleId))
            {
                // a rule scope is named after the rule
                var rule = CatalogRepository.GetWorkflow(ruleId);
                if (rule != null) objName = rule.Name;
            }
            else if (cls != null)
            {
                objName = clsLabel;
            }
            else if (!string.IsNullOrEmpty(classLikes))
            {
                // the head of the first identity glob names the scope
                objName = classLikes.Split(',')[0].TrimEnd('%').TrimEnd('.');
            }
            // the scope pinned onto the alerts widget
            var scope = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(classLikes)) scope["classLikes"] = classLikes;
            if (!string.IsNullOrEmpty(objectId))  scope["objectId"]  = objectId;
            // groupName is pinned only when the group resolved and is in scope.
            if (!string.IsNullOrEmpty(groupId)) { scope["groupId"] = groupId;  if (groupName != null) scope["groupName"] = groupName; }
            if (!string.IsNullOrEmpty(computer))  scope["computer"]  = computer;
            if (!string.IsNullOrEmpty(ruleId))    scope["ruleId"]    = ruleId;
            if (!string.IsNullOrEmpty(classId))   { scope["classId"] = classId; scope["classLabel"] = clsLabel; }

            // opening a saved view adds its query, group, columns and title
            if (sv != null)
            {
                // the view's saved query fills in whatever the URL didn't set
                Dictionary<string, object> saved = null;
                // Unreadable query JSON leaves saved null, so the view then contributes only its
                // group, columns and title.
                try { saved = PulseJson.Deserialize<Dictionary<string, object>>(sv.QueryJson); }
                catch { }
                // URL parameters win over the view's saved query, and saved keys with null values
                // are skipped, so they never blank out a scope entry.
                if (saved != null)
                    foreach (var kv in saved)
                        if (kv.Value != null && !scope.ContainsKey(kv.Key)) scope[kv.Key] = kv.Value;
                // The view's group replaces any groupId from the URL, unlike the saved query
                // entries.
                if (!string.IsNullOrEmpty(sv.GroupId)) { scope["groupId"] = sv.GroupId; scope["groupName"] = sv.GroupName; }
                if (!string.IsNullOrEmpty(sv.ColumnsJson)) scope["columns"] = sv.ColumnsJson;
                // the view's name is the page title
                scope["title"] = sv.Name;
                if (string.IsNullOrEmpty(objName)) objName = sv.Name;
            }

            // the built-in Alerts dashboard (console), with the scope forced onto it
            var built = BuiltInDashboards.Ensure(CurrentUser.Name, "alerts");
            // Editing is allowed only on the unscoped console, because scoped overrides are never
            // saved back to the dashboard.
            PrepareDashboardView(built, edit && scope.Count == 0);
            var vm = (DashboardVm)ViewBag.Dashboard;
            // A missing or non-list layout is treated as empty, so the widget lookup below still
            // works.
            var layout = vm.layout as IList ?? new object[0];
            if (scope.Count > 0)
            {
                // find the alerts widget, or insert one, and pin its scope there
                var cells = layout.Cast<object>().ToList();
                Dictionary<string, object> alerts = null;
                foreach (var c in cells.OfType<Dictionary<string, object>>())
                    if (PulseJson.Str(c, "type", "") == "alerts") { alerts = c; break; }
                if (alerts == null)
                {
                    // With no alerts cell in the layout, a default one is put first so the pinned
                    // scope has somewhere to live.
                    alerts = HealthDashboard.AlertsDefaultLayout()[0];
                    cells.Insert(0, alerts);
                }
                foreach (var kv in scope) alerts[kv.Key] = kv.Value;
                // A saved view's name is already in scope as the title, so the generated title
                // applies only without a view.
                if (!scope.ContainsKey("title")) alerts["title"] = "Alerts · " + objName;
                vm.layout = cells.ToArray();
                ViewBag.Title = sv != null ? sv.Name : built.Name + " · " + objName;
                ViewBag.Sub = "Open critical and warning alerts for " + objName + ", ranked by impact.";
                ViewBag.CanEdit = false;          // scoped overrides don't persist
                ViewBag.Edit = false;
                ViewBag.ScopedAlerts = true;
            }
            ViewBag.OwnsUrl = true;
            // the plain alerts console, not being edited, gets the console's own look
            var layoutNow = ((DashboardVm)ViewBag.Dashboard).layout as IList;
            // This is true only for exactly one alerts cell with editing off. A scoped page, where
            // Edit is false, also qualifies when that single cell is the only one.
            bool plainAlertsConsole = layoutNow != null && layoutNow.Count == 1
                && layoutNow[0] is Dictionary<string, object>
                && PulseJson.Str((Dictionary<string, object>)layoutNow[0], "type", "") == "alerts"
                && !(bool)ViewBag.Edit;
            if (plainAlertsConsole)
            {
                ViewBag.BodyClass = "alerts-console";
            }
            return View("~/Views/Dashboards/Dashboard.cshtml");
        }

        public ActionResult Detail(string id)
        {
            var a = string.IsNullOrEmpty(id) ? null : AlertRepository.Get(id);
            if (a == null)
            {
                Response.StatusCode = 404;
                Response.TrySkipIisCustomErrors = true;     // not Custom Errors, which would answer a bare IIS 404
                HttpContext.Items["pulse.rendered404"] = true; // no 302 to a 200 for an alert that never existed
                ViewBag.Title = "Alert not found";
                return View("NotFound");
            }
            // Existing alerts outside the user's scope get 403 rather than 404, with the same view
            // flagged OutOfScope.
            if (!AlertInScope(a.Id))
            {
                Response.StatusCode = 403;
                ViewBag.Title = "Outside your scope";
                ViewBag.OutOfScope = true;
                return View("NotFound");
            }
            ViewBag.Title = a.Name;
            ViewBag.AlertId = a.Id;
            ViewBag.BodyClass = "alert-page";
            // the built-in console, in its alert-interrogation layout
            ViewBag.Dashboard = DashboardVm.From(BuiltInDashboards.Ensure(CurrentUser.Name, "alerts"));
            ViewBag.HeadStill = true;
            ViewBag.CanEdit = false;
            ViewBag.ScopedAlerts = false;
            ViewBag.Sub = null;
            // This holds the states the user may set. Every resolution state is listed, but only
            // these are marked settable.
            var settable = new System.Collections.Generic.HashSet<int>(AlertWriteRules.OfferedStates());
            ViewBag.States = CatalogRepository.ResolutionStates()
                .Select(s => new { key = s.Key, label = s.Value, settable = settable.Contains(s.Key) }).ToList();
            // This shows the user's previous visit to the alerts page.
            ViewBag.LastVisit = Db.Fmt(UserRepository.LastVisit(CurrentUser.Name, "alerts"));
            return View();
        }
    }
}
