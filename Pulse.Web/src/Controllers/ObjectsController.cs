using System;
using System.Linq;
using System.Collections.Generic;
using System.Web.Mvc;
using Pulse.Web.Infrastructure;
using Pulse.Web.Models;
using Pulse.Data;

namespace Pulse.Web.Controllers
{
    public class ObjectsController : PulseController
    {
        static readonly Dictionary<string, string[]> Views = new Dictionary<string, string[]>
        {
            {"all",       new[]{"All objects", "everything Pulse tracks, with live health"}},
            {"computers", new[]{"All Computers", "every monitored computer in the management group"}},
            {"windows",   new[]{"Windows Computers", "computers running a Windows operating system"}},
            {"linux",     new[]{"Linux / UNIX Computers", "UNIX/Linux computers monitored via the SCOM agent"}},
            {"sql",       new[]{"SQL Servers", "SQL Server database engines"}},
            {"agents",    new[]{"Agents", "agent-managed computers — version and availability per agent"}},
            {"unhealthy", new[]{"Currently Unhealthy", "objects in a warning or critical state right now"}},
            {"maintenance", new[]{"In Maintenance", "objects with an active maintenance window"}},
            {"groups",    new[]{"Groups & Distributed Applications", "instance groups and distributed applications"}}
        };

        public ActionResult Index(string kind = null, string className = null, string groupId = null,
            bool unhealthy = false, string q = null, string view = null, string health = null, bool maint = false,
            string classId = null)
        {
            ViewBag.ClassId = classId;
            // A saved view named in ?view= overrides the built-in one — it carries its own
            // filter set.
            long sid;
            // Only a numeric id that is not a built-in view key is looked up as a saved view. Any
            // other value leaves sv null.
            SavedView sv = !string.IsNullOrEmpty(view) && !Views.ContainsKey(view) && long.TryParse(view, out sid) ? UserRepository.GetView(sid) : null;
            // A saved view is honoured only for the objects page, and only when it is shared,
            // owned by the caller (names compared case-insensitively) or the caller is an admin.
            if (sv != null && (sv.Page != "objects" || (!sv.IsShared && !sv.Owner.Equals(CurrentUser.Name, System.StringComparison.OrdinalIgnoreCase) && !CurrentUser.IsAdmin)))
                sv = null;           // not theirs to use
            if (sv != null)
            {
                ViewBag.SavedView = PulseJson.Serialize(ApiController.ViewVm(sv, CurrentUser, new HashSet<string>(ApiController.PinnedViewIds(CurrentUser.Name))));
                // Clearing view makes the fallback below pick a built-in entry, which the label
                // and description lookups need as a valid key.
                view = null;
            }
            bool noFilter = kind == null && className == null && classId == null && groupId == null && string.IsNullOrEmpty(q) && health == null;
            if (string.IsNullOrEmpty(view) || !Views.ContainsKey(view))
                view = unhealthy ? "unhealthy" : maint ? "maintenance" : noFilter ? "computers" : "all";
            ViewBag.Title = Views[view][0];
            ViewBag.View = view;
            ViewBag.ViewLabel = Views[view][0];
            ViewBag.ViewDesc = Views[view][1];
            ViewBag.Kind = kind;
            ViewBag.ClassName = className;
            // A class arriving by catalog id (?classId=): keep the id as the filter the list
            // runs on, and show the friendly name as the context.
            var cl = string.IsNullOrEmpty(classId) ? null : CatalogRepository.GetClass(classId);
            ViewBag.ClassIdLabel = cl == null ? null : (string.IsNullOrEmpty(cl.DisplayName) ? cl.Name : cl.DisplayName);
            ViewBag.GroupId = groupId;
            ViewBag.Group = string.IsNullOrEmpty(groupId) ? null : ObjectRepository.Get(groupId);
            ViewBag.Unhealthy = unhealthy;
            ViewBag.Health = health;
            ViewBag.Maint = maint;
            ViewBag.Query = q;
            ViewBag.Classes = ObjectRepository.ClassCounts(CurrentScope);
            ViewBag.TargetClasses = ObjectRepository.ClassCountsById(CurrentScope);
            ViewBag.Groups = VisibleGroups(ObjectRepository.Groups(true));           // groups limited for a scoped caller, for the by-group dropdown
            ViewBag.Columns = ApiController.GetColumnPref(CurrentUser.Name, "objects");
            ViewBag.CanAct = CurrentUser.CanAct;
            if (sv != null) ViewBag.Title = sv.Name;   // the view's name is the page title
            return View();
        }

        public ActionResult Detail(string id)
        {
            var o = ObjectRepository.Get(id);
            if (o == null)
            {
                // A missing object answers with a real 404 rather than a successful-looking page.
                Response.StatusCode = 404;
                Response.TrySkipIisCustomErrors = true;
                // This flag must be set before the view renders, or the error handler would swap
                // in its generic page.
                HttpContext.Items["pulse.rendered404"] = true;   // ErrorController: a controller-rendered 404 must not be replaced
                ViewBag.Title = "Object not found";
                return View("NotFound");
            }
            // The existence check comes first, so an unknown id gives 404 and a known id outside
            // scope gives 403.
            if (!InScope(o.Id))
            {
                Response.StatusCode = 403;
                ViewBag.Title = "Outside your scope";
                ViewBag.OutOfScope = true;
                return View("NotFound");
            }

            // forShare is false here, so recent actions load and background fetches may be queued.
            ObjectDetailModel vm = BuildDetail(o, CurrentScope, false);
            if (CanSeeAdministration(CurrentUser))
                vm.Infrastructure = AdminRepository.HealthServiceForObject(o.Id);

            ViewBag.GroupsJson = PulseJson.Serialize(vm.Groups.Select(g => new { id = g.Id, name = g.DisplayName }));
            ViewBag.Title = o.DisplayName;
            ViewBag.CanAct = CanActOn(o.Id);            // who may act on it
            // Why a group's edit form is blocked, if it is: a group that decides this caller's
            // scope cannot have its membership rule changed by them.
            if (o.Kind == "group")
                ViewBag.GroupEditBlock = GroupEditBlock(o, vm.Class?.GroupKind ?? "",
                    GroupsThatDecideTheCallersScope(new[] { o.Id }));
            return View(vm);
        }

        // Assembles an object's "everything" view — shared by the Detail page and the shareable
        // snapshot, so both carry the same data.
        internal static ObjectDetailModel BuildDetail(ScomObject o, ScopeFilter scope, bool forShare)
        {
            var vm = new ObjectDetailModel
            {
                Object = o,
                OpenAlerts = AlertRepository.ForObject(o.Id, true, 50),
                StateChanges = ObjectRepository.StateChanges(o.Id, 15),
                Groups = ObjectRepository.GroupsContaining(o.Id),
                Hosted = ObjectRepository.HostedOn(o.Kind == "computer" || o.Kind == "unix" ? o.HostComputer : null, 60),
                Maintenance = ObjectRepository.MaintenanceHistory(o.Id, 10),
                Perf = PerfRepository.ForObject(o.Id),
                Actions = forShare ? new List<PulseAction>() : ActionRepository.ForTarget(o.Id, 10),
                Class = string.IsNullOrEmpty(o.ClassId) ? null : CatalogRepository.GetClass(o.ClassId),
                HostObjectId = ObjectRepository.FindComputerId(o.HostComputer), // gates "drill in" on a hosted object
                // Counted only when the object reads Healthy — the one case where unit
                // monitors can still hold an object non-healthy; shown for transparency.
                UnhealthyUnitMonitors = o.HealthState == 1
                    ? Pulse.Data.MonitorRepository.UnhealthyUnitCount(o.Id) : 0
            };
            if (o.Kind == "group" || o.Kind == "da")
            {
                vm.Members = ObjectRepository.Members(o.Id, 100);
                // Members is capped at 100, so MemberCount is read separately for the true total.
                vm.MemberCount = ObjectRepository.MemberCount(o.Id);
                vm.MemberHealth = ObjectRepository.SummaryByGroup(o.Id, o.DisplayName, scope);
                // A DA with no materialized membership and no sync record yet is fetched once
                // on the way in.
                if (!forShare && vm.MemberCount == 0 && o.Kind == "da" && Db.ScalarLong("SELECT COUNT(*) FROM GroupSync WHERE GroupId = ?1", o.Id) == 0)
                    vm.WantFetch.Add("RefreshGroup");
            }
            DateTime? propsFetched;
            vm.Props = Pulse.Data.MonitorRepository.Detail(o.Id, out propsFetched);
            vm.PropsFetched = propsFetched;
            // Native maintenance schedules covering the object directly or through its groups.
            vm.Schedules = Pulse.Data.MaintenanceRepository.NativeForObject(
                o.Id, vm.Groups.Select(g => g.Id).ToList());
            // A shared snapshot stops here. It never queues fetches, touches perf data, or reads
            // task runs and overrides.
            if (forShare) return vm;

            // Topology fetch: asked for when nothing is cached and none is queued yet.
            var acts = ActionRepository.ForTarget(o.Id, 10);
            // Relations are asked for only on computers, UNIX hosts, groups and DAs, only when
            // none are stored, and only when no FetchRelations action appears among the last ten,
            // whatever its status; a failed one is never retried from here.
            if ((o.Kind == "computer" || o.Kind == "unix" || o.Kind == "group" || o.Kind == "da")
                && AdminRepository.RelationsFrom(o.Id).Count == 0
                && acts.All(a => a.Type != "FetchRelations"))
                vm.WantFetch.Add("FetchRelations");
            // A failed FetchPerf counts as absent, so an empty perf set re-queues after a failure.
            // When data exists, TouchObject marks it as still in use.
            if (vm.Perf.Count == 0 && acts.All(a => a.Type != "FetchPerf" || a.Status == "Failed"))
                vm.WantFetch.Add("FetchPerf");
            else PerfRepository.TouchObject(o.Id);         // in active use
            // Refresh the object's detail properties once they go stale — an hour is plenty.
            if (propsFetched == null || DateTime.UtcNow - propsFetched.Value > TimeSpan.FromHours(1))
                if (acts.All(a => a.Type != "FetchObjectDetail" || a.Status == "Done" || a.Status == "Failed"))
                    vm.WantFetch.Add("FetchObjectDetail");

            // The object's recent task runs.
            vm.TaskRuns = Pulse.Data.TaskRepository.RunsForObject(o.Id, 10);
            // Overrides on this object, counted for the Configuration panel's link to
            // the admin Overrides page (filtered by context).
            long ovTotal;
            // Limit = 1 keeps the query small, because only the total in ovTotal is used and the
            // returned rows are ignored.
            Pulse.Data.OverrideRepository.Search(
                new Pulse.Data.OverrideQuery { ContextId = o.Id, Limit = 1 }, out ovTotal);
            vm.OverrideCount = ovTotal;

            return vm;
        }
    }
}
