using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;

namespace Pulse.Web.Infrastructure
{
    /// <summary>
    /// The dashboards that ship with Pulse and the ONLY place that creates or repairs them.
    /// Everything else treats them as ordinary data.
    ///
    /// A provisioned ledger (pref "dash.builtins") records what has been seeded or migrated,
    /// rather than a name lookup, because the seed names are user-facing and renamable.
    /// Health and Alerts are found by Kind. Each marker pass rewrites an existing row at most
    /// once, and only when it still holds a known shipped value, so later user edits remain.
    /// </summary>
    public static class BuiltInDashboards
    {
        /// <summary>
        /// The ledger is a comma-joined list of markers and template kinds, so no marker or kind
        /// may contain a comma.
        /// </summary>
        public const string ProvisionedPref = "dash.builtins";

        /// <summary>
        /// Marker values are persisted in every user's ledger; renaming one makes its pass run
        /// again for everyone.
        /// </summary>
        public const string HealthReseedMarker = "health-314";
        public const string OpsReseedMarker = "ops-315";

        /// <summary>
        /// Renames the seeded health row and replaces its legacy icon, once per user.
        /// </summary>
        public const string OpsNameMarker = "ops-name-315";

        /// <summary>
        /// Recasts the seed-era per-instance top counters once. Later operator edits remain.
        /// </summary>
        public const string CounterQualifyMarker = "counter-qualify-310";

        /// <summary>
        /// The Operations Manager Performance template was renamed, with a one-time rename for
        /// the legacy display name. Existing rows likewise keep later operator edits.
        /// </summary>
        public const string MgPerfNameMarker = "mgperf-name-330";

        /// <summary>
        /// Windows Performance seeded every top counter with spark:false. Only rows that still
        /// match the seed are rewritten; other rows are preserved.
        /// </summary>
        public const string WinPerfSparkMarker = "winperf-sparks-376";

        public const string LegacyMgPerfName = "Operations Manager Performance";
        public const string HealthName = "Operations Overview";
        public const string HealthIcon = "gauge";
        public const string LegacyHealthName = "Health Overview";
        public const string LegacyHealthIcon = "heart";
        public const string AlertsName = "Alerts";
        public const string AlertsIcon = "bell";

        /// <summary>
        /// Entries are never removed, so there is one lock object per distinct principal seen by
        /// this process. Keys compare case-insensitively, matching the case-insensitive owner
        /// checks below.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> Locks =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// canAct only gates operator-only templates; a later call with canAct true stamps what an
        /// earlier call skipped.
        /// </summary>
        public static void EnsureAll(string principal, bool canAct = false)
        {
            // GetOrAdd then lock on the per-user instance, not on the principal string itself.
            lock (LockFor(principal)) EnsureAllLocked(principal, canAct);
        }

        // Everything below assumes the per-user lock.
        private static object LockFor(string principal)
            => Locks.GetOrAdd(principal ?? "", _ => new object());

        private static void EnsureAllLocked(string principal, bool canAct)
        {
            // This list is mutated and rewritten to the pref after each pass, so a failure
            // part-way leaves earlier passes recorded and only later ones to retry.
            var done = Provisioned(principal);

            // A user with an empty ledger and no sidebar layout gets the default sidebar,
            // written once while the pref is still empty.
            if (done.Count == 0 && UserRepository.GetPref(principal, "dash.pinned") == "")
            {
                // Runs before any template seeding, so the seeds below are placed into this
                // default sidebar rather than into an empty one.
                DashboardSidebar.Save(principal, DefaultSidebar.Initial());
            }

            // Retire the SQL-deep-dive dashboards: remove them from the sidebar, delete them and
            // clear the home pref if it pointed at one.
            if (!done.Contains("deepsql-retired"))
            {
                // Only dashboards this user owns are deleted; rows shared by others but visible
                // here are left alone.
                var retired = UserRepository.Dashboards(principal)
                    .Where(d => string.Equals(d.Owner, principal, StringComparison.OrdinalIgnoreCase)
                                && (d.Kind == "mp-deepsql" || d.Kind == "mp-deepsqlperf")).ToList();
                if (retired.Count > 0)
                {
                    SidebarLayout sidebar = DashboardSidebar.Load(principal);
                    foreach (Dashboard d in retired)
                    {
                        sidebar.Remove(d.Id);
                        UserRepository.DeleteDashboard(d.Id);
                        // The home pref is compared as text, so it is cleared only when it holds
                        // exactly the id's decimal form.
                        if (UserRepository.GetPref(principal, "dash.home") == d.Id.ToString())
                        {
                            UserRepository.SetPref(principal, "dash.home", "");
                        }
                    }
                    // Saved once after all removals, not per dashboard.
                    DashboardSidebar.Save(principal, sidebar);
                }
                done.Add("deepsql-retired");
                UserRepository.SetPref(principal, ProvisionedPref, string.Join(",", done));
            }

            // Runs before seed creation. Exactly once: only a health row that still holds the
            // legacy default layout is touched.
            if (!done.Contains(HealthReseedMarker))
            {
                var mine = UserRepository.GetDashboardByKind(principal, "health");
                // An exact string comparison: any difference in the stored JSON, even whitespace,
                // counts as a user edit and leaves the row alone.
                if (mine != null && mine.LayoutJson == HealthDashboard.LegacyDefaultLayoutJson())
                {
                    UserRepository.UpdateDashboard(mine.Id, mine.Name, HealthDashboard.Default314LayoutJson(),
                        mine.IsShared, mine.Icon);
                }
                done.Add(HealthReseedMarker);
                UserRepository.SetPref(principal, ProvisionedPref, string.Join(",", done));
            }

            // If the health row has exactly LegacyDefault or Default314, replace it with the
            // current default layout even though health-314 already ran. Real user edits are
            // left untouched.
            if (!done.Contains(OpsReseedMarker))
            {
                var mine = UserRepository.GetDashboardByKind(principal, "health");
                // This catches both a row health-314 just upgraded and a legacy row that pass
                // skipped, so both end on the current default.
                if (mine != null && (mine.LayoutJson == HealthDashboard.Default314LayoutJson()
                    || mine.LayoutJson == HealthDashboard.LegacyDefaultLayoutJson()))
                {
                    UserRepository.UpdateDashboard(mine.Id, mine.Name, PulseJson.Serialize(HealthDashboard.DefaultLayout()),
                        mine.IsShared, mine.Icon);
                }
                done.Add(OpsReseedMarker);
                UserRepository.SetPref(principal, ProvisionedPref, string.Join(",", done));
            }

            // Rename the seeded Health Overview row to Operations Overview and swap the legacy
            // icon, under its own marker. A name or icon the user chose is preserved.
            if (!done.Contains(OpsNameMarker))
            {
                var mine = UserRepository.GetDashboardByKind(principal, "health");
                // Name and icon are checked separately: a row with the legacy name but a custom
                // icon keeps its icon, and the reverse holds too.
                if (mine != null && (mine.Name == LegacyHealthName || mine.Icon == LegacyHealthIcon))
                {
                    UserRepository.UpdateDashboard(mine.Id, mine.Name == LegacyHealthName ? HealthName : mine.Name,
                        mine.LayoutJson, mine.IsShared,
                        mine.Icon == LegacyHealthIcon ? HealthIcon : mine.Icon);
                }
                done.Add(OpsNameMarker);
                UserRepository.SetPref(principal, ProvisionedPref, string.Join(",", done));
            }

            // The ledger is written only if some template was recorded, which avoids a pref write
            // on every request.
            bool stampedAnything = false;
            // The template seeds. Nothing operator-only is ever stamped for a user who cannot
            // act: the template is skipped whole and not recorded, so a later promotion stamps
            // what it skipped (the ledger guards against stamping a template twice).
            Dictionary<long, string> kinds = null;
            SidebarLayout rail = null;
            List<Dashboard> all = null;

            foreach (var t in DashboardTemplates.AutoSeed())
            {
                string k = "mp-" + t.Key;
                // Skipped without recording, so the template stays pending for this user.
                if (t.OperatorOnly && !canAct) continue;
                // A template not detected is also left unrecorded, so it is seeded once it becomes
                // detected.
                if (done.Contains(k) || !DashboardTemplates.Detected(t)) continue;

                // A user who already owns a dashboard by the seed's name is left alone rather
                // than given an exact duplicate.
                all = all ?? UserRepository.Dashboards(principal);
                // Checked against the list read once before the loop, so two templates in one pass
                // with the same name could both be created.
                bool taken = all.Any(v => v.Name.Equals(t.Name, StringComparison.OrdinalIgnoreCase));
                if (!taken)
                {
                    // The kind is "mp-" plus the template key, which is what later passes and the
                    // ledger look up, such as "mp-winperf".
                    long id = UserRepository.CreateDashboard(principal,
                        t.Name, PulseJson.Serialize(t.Cards), false, t.Icon,
                        kind: k, builtInOrder: null, iconImage: "");

                    // Place it on its default sidebar slot, if the default sidebar defines one.
                    if (DefaultSidebar.HasSlot(k))
                    {
                        // The sidebar and kind map are loaded lazily, only when the first placed
                        // seed needs them.
                        if (rail == null) { rail = DashboardSidebar.Load(principal); kinds = KindsOf(all); }
                        // The new id is added so Place can see the kind of a row created in this
                        // same pass.
                        kinds[id] = k;
                        DefaultSidebar.Place(rail, id, k, x => KindOf(kinds, x));
                    }
                }
                // Recorded even when the name was taken, so a user who deletes their same-named
                // dashboard is not given the seed later.
                done.Add(k);
                stampedAnything = true;
            }
            if (rail != null) DashboardSidebar.Save(principal, rail);

            if (stampedAnything)
                UserRepository.SetPref(principal, ProvisionedPref, string.Join(",", done));

            if (!done.Contains(CounterQualifyMarker))
            {
                foreach (var d in UserRepository.Dashboards(principal).Where(
                             x => string.Equals(x.Owner, principal, StringComparison.OrdinalIgnoreCase)))
                {
                    List<Dictionary<string, object>> cards;
                    // A layout that does not parse is skipped but the marker is still recorded, so
                    // that row is never retried.
                    try { cards = PulseJson.Deserialize<List<Dictionary<string, object>>>(d.LayoutJson); }
                    catch { continue; }
                    // Recast the seed-era per-instance counters on the OS class.
                    if (cards != null)
                    {
                        bool changed = false;
                        foreach (var c in cards)
                        {
                            // Only per-instance top counters on this one class are touched; every
                            // other card passes through unchanged.
                            if (PulseJson.Str(c, "type", "") != "top-counter"
                                || !PulseJson.Bool(c, "byInstance", false)
                                || PulseJson.Str(c, "classId", "") != "ea99500d-8d52-fc52-b5a5-10dcd1e9d2bd") continue;
                            // The seed-era shapes: the bare network counter name and the CPU
                            // gauge on its idle basis.
                            if (PulseJson.Str(c, "counter", "") == "Bytes Total/sec")
                            {
                                c["counter"] = "Network Adapter\\Bytes Total/sec"; changed = true;
                            }
                            // Both counter and unit must still hold the seed values, so a
                            // user-changed unit keeps the card as is.
                            if (PulseJson.Str(c, "counter", "") == "% Idle Time"
                                && PulseJson.Str(c, "unit", "") == "% idle")
                            { c["unit"] = "% busy"; c["invert"] = 100; changed = true; }
                        }
                        // Rows are written only when a card actually changed, so untouched layouts
                        // keep their exact JSON.
                        if (changed)
                            UserRepository.UpdateDashboard(d.Id, d.Name, PulseJson.Serialize(cards),
                                d.IsShared, d.Icon);
                    }
                }
                done.Add(CounterQualifyMarker);
                UserRepository.SetPref(principal, ProvisionedPref, string.Join(",", done));
            }

            // One-shot rename of the legacy display name.
            if (!done.Contains(MgPerfNameMarker))
            {
                var mgperf = UserRepository.GetDashboardByKind(principal, "mp-mgperf");
                // Only the exact legacy name is replaced; any other name the user chose stays.
                if (mgperf != null && mgperf.Name == LegacyMgPerfName)
                    UserRepository.UpdateDashboard(mgperf.Id,
                        DashboardTemplates.Get("mgperf").Name,
                        mgperf.LayoutJson, mgperf.IsShared, mgperf.Icon);
                done.Add(MgPerfNameMarker);
                UserRepository.SetPref(principal, ProvisionedPref, string.Join(",", done));
            }

            // Seed-era Windows Performance cards were spark:false, but a user can hide a
            // sparkline later; one-shot per row, never a blanket rewrite of curated layouts.
            if (!done.Contains(WinPerfSparkMarker))
            {
                // The current template serialized once; rows are rewritten only if the stripped
                // layout matches it exactly.
                var wpCanonical = PulseJson.Serialize(DashboardTemplates.Get("winperf").Cards);
                foreach (var d in UserRepository.Dashboards(principal).Where(
                             x => string.Equals(x.Owner, principal, StringComparison.OrdinalIgnoreCase)
                                  && x.Kind == "mp-winperf"))
                {
                    List<Dictionary<string, object>> cards;
                    try { cards = PulseJson.Deserialize<List<Dictionary<string, object>>>(d.LayoutJson); }
                    catch { continue; }
                    if (cards == null) continue;

                    // Strip the spark:false keys only when every top counter carries one, then
                    // write only if the result equals the current template.
                    var next = cards.Select(c => new Dictionary<string, object>(c)).ToList();
                    var tops = next.Where(c => PulseJson.Str(c, "type", "") == "top-counter").ToList();
                    // A layout with no top counters has nothing to strip.
                    if (tops.Count == 0) continue;
                    if (tops.Any(c => !c.ContainsKey("spark") || PulseJson.Bool(c, "spark", true)))
                        continue; // user already shows at least one sparkline
                    foreach (var c in tops) c.Remove("spark");
                    // Differences in card order or key order also block the write, since the
                    // comparison is on serialized text.
                    if (PulseJson.Serialize(next) != wpCanonical) continue; // user changed or added cards
                    UserRepository.UpdateDashboard(d.Id, d.Name, PulseJson.Serialize(next),
                        d.IsShared, d.Icon);
                }
                done.Add(WinPerfSparkMarker);
                UserRepository.SetPref(principal, ProvisionedPref, string.Join(",", done));
            }

            // Health and Alerts are ensured until both are recorded in the ledger.
            if (done.Contains("health") && done.Contains("alerts")) return;
            Ensure(principal, "health");
            Ensure(principal, "alerts");
        }

        public static Dashboard HomeOf(string principal, IEnumerable<Dashboard> all)
        {
            // Materialized once because the list may be searched twice.
            IList<Dashboard> list = all as IList<Dashboard> ?? all.ToList();
            string pref = UserRepository.GetPref(principal, "dash.home");
            // A pref naming an id that is not in the given list falls through to the health
            // fallback, just like an empty pref.
            Dashboard home = pref.Length > 0 ? list.FirstOrDefault(d => d.Id.ToString() == pref) : null;

            // Without a valid home pref, the user's own health dashboard is home, found by kind.
            if (home == null)
                home = list.FirstOrDefault(d => d.Kind == "health" && d.Owner.Equals(principal, StringComparison.OrdinalIgnoreCase));
            return home;
        }

        public static bool HomePrefIsStale(string principal)
        {
            string pref = UserRepository.GetPref(principal, "dash.home");
            long id;
            // An empty pref is not stale; a non-numeric pref or one naming a deleted row is.
            return pref.Length > 0 && (!long.TryParse(pref, out id) || UserRepository.GetDashboard(id) == null);
        }

        public static Dashboard Ensure(string principal, string kind)
        {
            // The same per-user lock EnsureAll holds, so two requests cannot both miss
            // GetDashboardByKind and both insert.
            lock (LockFor(principal)) return EnsureLocked(principal, kind);
        }

        private static Dashboard EnsureLocked(string principal, string kind)
        {
            Dashboard existing = UserRepository.GetDashboardByKind(principal, kind);
            if (existing != null) return existing;

            // On the first provision the legacy health pref is used and the row is placed in the
            // sidebar. Afterwards a missing row is recreated from the default layout only.
            List<string> done = Provisioned(principal);
            // The kind name itself is the ledger entry, so "health" and "alerts" share the ledger
            // with the markers and "mp-" kinds.
            bool firstProvision = !done.Contains(kind);

            string layout, name, icon;
            int sort;
            if (kind == "health")
            {
                // A saved layout that fails validation gives null and falls back to the default
                // layout.
                string saved = firstProvision
                    ? HealthDashboard.ValidLayoutJson(UserRepository.GetPref(principal, "dash.health"))
                    : null;
                layout = saved ?? PulseJson.Serialize(HealthDashboard.DefaultLayout());
                // The negative builtInOrder values put Health (-2) before Alerts (-1).
                name = HealthName; icon = HealthIcon; sort = -2;
            }
            else if (kind == "alerts")
            {
                // Alerts is identified by Kind, so its name and icon are free to differ.
                layout = PulseJson.Serialize(HealthDashboard.AlertsDefaultLayout());
                name = AlertsName; icon = AlertsIcon; sort = -1;
            }
            else throw new ArgumentException("Unknown built-in dashboard kind: " + kind);

            long id = UserRepository.CreateDashboard(principal,
                name, layout, false, icon, kind: kind, builtInOrder: sort);

            if (firstProvision)
            {
                // The legacy pref is cleared only once its layout has been carried into the row.
                if (kind == "health") UserRepository.SetPref(principal, "dash.health", "");
                SidebarLayout sidebar = DashboardSidebar.Load(principal);
                // Re-read after the insert so the new row's kind is in the map.
                Dictionary<long, string> kindsNow = KindsOf(UserRepository.Dashboards(principal));
                DefaultSidebar.Place(sidebar, id, kind, x => KindOf(kindsNow, x));
                DashboardSidebar.Save(principal, sidebar);
                done.Add(kind);
                // A later recreation skips this whole branch, leaving the user's sidebar as they
                // arranged it.
                UserRepository.SetPref(principal, ProvisionedPref, string.Join(",", done));
            }
            else if (kind == "alerts" && HomePrefIsStale(principal))
                // A recreated Alerts row becomes home when the home pref points nowhere.
                UserRepository.SetPref(principal, "dash.home", id.ToString());

            // Re-read so the caller gets the row as stored.
            return UserRepository.GetDashboard(id);
        }

        static Dictionary<long, string> KindsOf(IEnumerable<Dashboard> visible)
        {
            var kinds = new Dictionary<long, string>();
            // Later duplicate ids overwrite earlier ones, and a null kind becomes empty.
            foreach (var v in visible) kinds[v.Id] = v.Kind ?? "";
            return kinds;
        }

        static string KindOf(Dictionary<long, string> kinds, long id)
        {
            string kind;
            return kinds.TryGetValue(id, out kind) ? kind : "";
        }

        private static List<string> Provisioned(string principal)
        {
            // An empty pref gives an empty list, which EnsureAllLocked treats as a user never
            // provisioned.
            return UserRepository.GetPref(principal, ProvisionedPref)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }
}
