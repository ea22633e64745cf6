using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;
using Pulse.Web.Models;

namespace Pulse.Web.Controllers
{
    /// <summary>
    /// Home is the LocalReads dashboards. By default a user's home is the Overview board;
    /// a dashboard pinned via the "dash.home" preference takes its place.
    /// </summary>
    public class HomeController : PulseController
    {
        // The fan-out seams (app.config). Any value other than "batch" keeps the per-call reads.
        internal static bool BatchSummaries =>
            ConfigurationManager.AppSettings["LocalReads.DashboardSummaries"] == "batch";
        /// <summary>
        /// Read on every access, so a change to the setting takes effect without a restart; any
        /// value but "batch" means one ObjectRepository call per kind.
        /// </summary>
        internal static bool BatchKinds =>
            ConfigurationManager.AppSettings["LocalReads.DashboardKinds"] == "batch";

        // Root (/Home) - honours the pinned-dashboard preference.
        public ActionResult Index()
        {
            if (!CurrentUser.HasMonitoringAccess)
                return RedirectToAction("Index", "GetStarted");
            var pref = UserRepository.GetPref(CurrentUser.Name, "dash.home", "");
            long homeId;
            // An empty, non-numeric, zero or negative preference falls through to the Overview
            // board.
            if (long.TryParse(pref, out homeId) && homeId > 0)
            {
                var d = UserRepository.GetDashboard(homeId);
                if (CanSee(d))
                    return Redirect(DashboardVm.UrlFor(Url, d, CurrentUser.Name, false));
                // Clearing the preference stops every later visit from retrying a dashboard this
                // user can't see.
                UserRepository.SetPref(CurrentUser.Name, "dash.home", ""); // gone or no longer visible
            }
            // Called directly rather than redirected to, so only one redirect reaches the browser.
            return Overview();
        }

        public ActionResult Overview(bool edit = false)
        {
            // Ensure returns the user's built-in "health" board, so Overview always has a target.
            var b = BuiltInDashboards.Ensure(CurrentUser.Name, "health");
            return Redirect(DashboardVm.UrlFor(Url, b, CurrentUser.Name, edit));
        }

        // The monitoring-health summary cards: the core object kinds, then each key technology
        // that's actually present, then the key groups (settings: Health.KeyGroups) and the
        // user's scope groups. A signed-in user's agent scope limits every count; unscoped,
        // scope is null (no-op).
        public static List<HealthTileVm> BuildTiles(ScopeFilter scope)
        {
            var tiles = new List<HealthTileVm>();
            // The class-inclusive tiles: add only when non-empty.
            Action<string, string, Func<HealthSummary>> add = (key, label, f) => {
                // Zero totals are dropped, so a technology with no objects in scope gets no tile.
                var s = f();
                if (s.Total > 0) tiles.Add(HealthTileVm.From(s));
            };

            // Classes by kind (computer / unix / da) - one batched read, or one read per kind.
            var kinds = BatchKinds ? ObjectRepository.SummariesByKind(
                new[] { "computer", "unix", "da" }, scope) : null;
            Action<string, string> addKind = (kind, label) => {
                // The batched path indexes the dictionary directly, so SummariesByKind must return
                // an entry for all three kinds.
                var s = kinds != null ? kinds[kind] : ObjectRepository.SummaryByKind(kind, label, scope);
                // The per-kind path is also given the label, but the title is set here for both
                // paths.
                s.Label = label; // keep the established title
                if (s.Total > 0) tiles.Add(HealthTileVm.From(s));
            };
            addKind("computer", "Windows Computers");
            addKind("unix", "Linux / UNIX");
            addKind("da", "Distributed Applications");
            add("sql", "SQL Server", () => ObjectRepository.SummaryByClassPrefix("Microsoft.SQLServer.", "SQL Server", scope));
            add("exchange", "Exchange", () => ObjectRepository.SummaryByClassPrefix("Microsoft.Exchange.", "Exchange", scope));
            add("sharepoint", "SharePoint", () => ObjectRepository.SummaryByClassPrefix("Microsoft.SharePoint.", "SharePoint", scope));
            add("iis", "IIS Web Sites", () => ObjectRepository.SummaryByClassPrefix("Microsoft.Windows.InternetInformationServices.", "IIS Web Sites", scope));
            add("cluster", "Clusters", () => ObjectRepository.SummaryByClassPrefix("Microsoft.Windows.Cluster", "Clusters", scope));

            // Key groups the admin marked in Settings. Scoped users skip key groups outside
            // their grant.
            var keys = SettingsRepository.GetList("Health.KeyGroups");
            // Case-insensitive set of the scope's own groups plus the key groups in scope; null
            // when unscoped, meaning every key group passes.
            var scoped = scope == null ? null : new HashSet<string>(scope.AllGroupIds().Concat(
                ObjectRepository.FilterInScope(keys, scope)), StringComparer.OrdinalIgnoreCase);
            if (BatchSummaries)
            {
                // Every group's rollup in one batched read: the group objects are looked up once
                // (key groups + scope groups); an id that isn't found is skipped.
                var scopeGids = scope == null ? new List<string>() : scope.AllGroupIds().ToList();
                // Ordinal keys here while the scope set ignores case, so an id differing only in
                // case is found by one and not the other.
                var known = ObjectRepository.ByIds(keys.Concat(scopeGids))
                    .ToDictionary(g => g.Id, g => g, StringComparer.Ordinal);
                // A group can be in both inputs - count each once so the tiles don't repeat.
                var groups = new List<ScomObject>();
                foreach (var gid in keys)
                {
                    if (scoped != null && !scoped.Contains(gid)) continue;
                    ScomObject og;
                    if (known.TryGetValue(gid, out og)) groups.Add(og);
                }
                foreach (var gid in scopeGids)
                {
                    ScomObject og;
                    // A scope group that is also a key group is already in groups, so it is added
                    // once; e.g. keys {A,B}, scope {B,C} gives A,B,C.
                    if (known.TryGetValue(gid, out og) && tiles.All(t => t.target != gid)
                        && groups.All(t => t.Id != gid))
                        groups.Add(og);
                }
                tiles.AddRange(ObjectRepository.SummariesByGroup(groups, scope).Select(HealthTileVm.From));
                // Returns early so the per-group reads below never run as well.
                return tiles;
            }

            foreach (var gid in keys)
            {
                // Key groups outside the user's grant are skipped before any lookup.
                if (scoped != null && !scoped.Contains(gid)) continue;
                var g = ObjectRepository.Get(gid);
                // An id with no matching object (e.g. a deleted group) yields no tile.
                if (g != null) tiles.Add(HealthTileVm.From(ObjectRepository.SummaryByGroup(gid, g.DisplayName, scope)));
            }

            // A scope group always shows as a tile too - when it's not already there (a key group).
            if (scope != null)
            {
                foreach (var gid in scope.AllGroupIds())
                {
                    var g = ObjectRepository.Get(gid);
                    // Checks existing tiles' target so a key group already shown isn't repeated.
                    if (g != null && tiles.All(t => t.target != gid))
                        tiles.Add(HealthTileVm.From(ObjectRepository.SummaryByGroup(gid, g.DisplayName, scope)));
                }
            }
            return tiles;
        }
    }
}
