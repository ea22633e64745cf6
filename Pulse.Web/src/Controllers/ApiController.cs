/*
 * Builds the data bodies for dashboard cards as anonymous objects. A host chart card maps each
 * selected host and its hosted child objects to performance series, picks one or more series per
 * host, caps the count, reads and thins the points, and reports hosts without data. The counter
 * picker lists counters over the same host-plus-children set, so both agree on what belongs to a
 * host. HostChartCard only reads the read-shape setting and the clock, then HostChartCardAt does
 * the work against the time it is given. ChartStitches yields reads in input order, and the card
 * relies on that order to pair reads with picked series.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;


namespace Pulse.Web.Controllers
{
    /// <summary>Data endpoints for the dashboard's cards.</summary>
    public partial class ApiController : PulseController
    {
        // ---- Chart limits ----------------------------------------------------------------------

        /// <summary>Per-card series cap. Series beyond it are dropped and their count is returned
        /// with the card.</summary>
        internal const int MaxSeriesPerCard = 24;
        /// <summary>
        /// Shared across the rendered series, with MinPointsPerSeries as the floor: 10 series get
        /// 4000/10 = 400 points each, while 24 series would get 166 and are raised to 200.
        /// </summary>
        internal const int PointBudgetPerCard = 4000;
        internal const int MinPointsPerSeries = 200;

        public const string ViewPinnedPref = "views.pinned";
        private const string ActionsSeenPref = "actions.seen";
        private const string BadFolderIcon = "That icon can't be used — pick one from the library or type a short symbol.";
        public const string ColumnPrefPrefix = "cols.";

        // OpsMgr management-server and health-service classes.
        internal const string OmMsClassId = "9189a49e-b2de-cab0-2e4f-4925b68e335d";
        internal const string OmHealthServiceClassId = "ab4c891f-3359-3fb6-0704-075fbfe36710";
        private const string OmMsClassName = "Microsoft.SystemCenter.ManagementServer";
        private const string OmDbWatcherClass = "Microsoft.SystemCenter.OpsMgrDBWatcher";
        private const string OmDwWatcherClass = "Microsoft.SystemCenter.OpsMgrDWWatcher";
        private const string OmDasClass = "Microsoft.SystemCenter.ManagementDataAccessService";
        private const string OmConfigClass = "Microsoft.SystemCenter.ManagementConfigurationService";

        // Classes of the community SCOM Management MP.
        internal const string MgmtAgentClass = "SCOM.Management.Agent.Class";
        internal const string MgmtServerClass = "SCOM.Management.Server.Class";
        internal const string MgmtBaseClass = "SCOM.Management.Class";
        internal const string MgmtGitHub = "https://github.com/thekevinholman/SCOM.Management";
        internal const string WinAlertsGroupId = "6aae6166-5693-98bb-7a34-4e8ab3030636";

        // Active Directory and DNS Server classes.
        internal const string AdDcClass = "Microsoft.Windows.Server.AD.Library.DomainControllerRole";
        internal const string AdComponentClass = "Microsoft.Windows.Server.AD.Library.ServiceComponent";
        internal const string AdTopologyRootId = "2e99e65e-ba92-05b6-88a2-858831aad96d";
        internal const string DnsServerClass = "Microsoft.Windows.DNSServer.2016.Server";
        internal const string DnsZoneClass = "Microsoft.Windows.DNSServer.2016.Zone";
        internal const string DnsAlertsGroupId = "8870fab0-5f96-bb9a-9cc6-3ba17b280bfd";
        internal const string DnsClassFamily = "Microsoft.Windows.DNSServer.";
        internal const string IisWebServerClass = "Microsoft.Windows.InternetInformationServices.WebServer";
        internal const string IisWebSiteClass = "Microsoft.Windows.InternetInformationServices.WebSite";
        internal const string IisAppPoolClass = "Microsoft.Windows.InternetInformationServices.ApplicationPool";
        internal const string IisAlertsGroupId = "f37790e5-1cb5-cab0-62b9-ef69fe75543d";
        internal const string IisClassFamily = "Microsoft.Windows.InternetInformationServices.";

        // Classes of the official Unix/Linux MP.
        internal const string UnixComputerClass = "Microsoft.Unix.Computer";
        internal const string UnixLogicalDiskClass = "Microsoft.Unix.LogicalDisk";
        internal const string UnixNetworkAdapterClass = "Microsoft.Unix.NetworkAdapter";
        internal const string UnixAlertsGroupId = "013e1c7d-9045-93bf-f2f2-4d1f9b7ca356";

        // SQL Server classes, including the Deep Performance monitoring instance.
        internal const string DeepSqlClass = "SCOM2K7.SQLServer.DeepPerformance.MonitoringInstance";
        internal const string DeepSqlMp = "SQL Deep Performance";
        internal const string SqlEngineClass = "Microsoft.SQLServer.Core.DBEngine";
        internal const string SqlDatabaseClass = "Microsoft.SQLServer.Core.Database";
        internal const string SqlAlertsGroupId = "b84cf824-fbe1-a792-3501-f387fc1525aa";

        /// <summary>Builds the card body at the current time; LocalReads.HostChart picks the
        /// host-chart read shape.</summary>
        internal static object HostChartCard(ResolvedHosts resolved, string counterCfg, bool allInstances, int hours)
        {
            // A missing setting falls back to individual reads; trimming and lowercasing means a
            // value such as " Batch " is accepted.
            string plan = (ConfigurationManager.AppSettings["LocalReads.HostChart"] ?? "individual")
                .Trim().ToLowerInvariant();
            // Any other value throws instead of quietly picking a shape, so a mistyped setting
            // fails the card request.
            if (plan != "individual" && plan != "batch")
                throw new InvalidOperationException("LocalReads.HostChart must be individual or batch.");
            // The clock is read once here, so every series on the card is planned against the same
            // instant.
            return HostChartCardAt(resolved, counterCfg, allInstances, hours, DateTime.UtcNow,
                batch: plan == "batch");
        }

        /// <summary>
        /// Returns either an error object, an ambiguous empty card when no hosts resolved, or the
        /// full card with per-series points, rollup grain, warming and refresh flags, truncation
        /// count and the hosts that had no matching data.
        /// </summary>
        internal static object HostChartCardAt(ResolvedHosts resolved, string counterCfg, bool allInstances,
            int hours, DateTime now, bool batch)
        {
            // Checked before any repository call, so an unconfigured card costs no reads.
            if (string.IsNullOrWhiteSpace(counterCfg)) return new { error = "Configure this card: pick a counter." };
            string counter = counterCfg.Trim();
            // Returns the performance object part and may rewrite counter through ref, so counter
            // is only final after this call.
            string object_ = ObjectRepository.SplitPerfObject(ref counter);

            List<ScomObject> hosts = resolved.Hosts;
            // Chips and the capped flag are still returned so the client can show what the
            // selection resolved to.
            if (hosts.Count == 0)
                return new { object_, counter, hours, ambiguous = true,
                             chips = resolved.Chips, capped = resolved.Capped, series = new object[0] };

            // An object hosted under a selected host counts as that host's series.
            Dictionary<string, string> nameToId = hosts.GroupBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            // Maps a hosted child's object id to its selected host's id; host names resolve
            // through nameToId, where the first host wins when two share a name.
            Dictionary<string, string> ownerOf =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var child in ObjectRepository.HostedChildren(hosts.Select(o => o.Name)))
            {
                string owner;
                // Children whose host name is not among the selected hosts are left out; a
                // repeated child key keeps the last owner seen.
                if (nameToId.TryGetValue(child.Value, out owner)) ownerOf[child.Key] = owner;
            }
            // One query covers the hosts and every child that was mapped to them.
            var stitched = PerfRepository.AllForCounter(
                hosts.Select(o => o.Id).Concat(ownerOf.Keys), counter, object_);
            // Each series is filed under its owning host's id, so a child's series land in the
            // same group as the host's own.
            var byHost = stitched.GroupBy(s =>
                {
                    string parent;
                    return ownerOf.TryGetValue(s.ObjectId, out parent) ? parent : s.ObjectId;
                }, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            // Names are fetched only for child-object series; they label aggregate child series
            // when all instances are shown.
            Dictionary<string, string> deviceNames = ObjectRepository.DisplayNames(
                stitched.Select(s => s.ObjectId).Where(ownerOf.ContainsKey));

            // Rank 0 marks the aggregate series (empty instance name) and 1 a named instance.
            var rank = (Func<PerfSeries, int>)(s => s.InstanceName == "" ? 0 : 1);
            var picked = new List<KeyValuePair<ScomObject, PerfSeries>>();
            var missing = new List<ScomObject>();
            foreach (var o in hosts)
            {
                List<PerfSeries> own;
                // A host with no series for this counter is set aside for the missing-data split
                // below.
                if (!byHost.TryGetValue(o.Id, out own) || own.Count == 0) { missing.Add(o); continue; }
                // The chain sorts aggregate first, then _Total, then by name: with instances "",
                // "_Total" and "C:" the aggregate wins; with only "_Total" and "C:", _Total wins.
                if (!allInstances)   // whole-object asks keep resolving to the aggregate series
                    picked.Add(new KeyValuePair<ScomObject, PerfSeries>(o, own.OrderBy(rank)
                        .ThenBy(s => PreferDisplayInstance(s))
                        .ThenBy(s => s.InstanceName).First()));
                else                 // named-instance asks expose every divergent device as a series
                {
                    // Named instances only, ordered by the label the card will show.
                    var g = own.Where(s => rank(s) > 0)
                        .OrderBy(s => InstanceLabel(s, deviceNames, true)).ToList();
                    // The fallback uses the same rank and _Total order but no name tiebreak, so
                    // among equals the repository order decides.
                    if (g.Count == 0)   // a named-instance ask always has ≥1 series per host
                        g.Add(own.OrderBy(rank).ThenBy(s => PreferDisplayInstance(s)).First());
                    foreach (var s in g) picked.Add(new KeyValuePair<ScomObject, PerfSeries>(o, s));
                }
            }

            // Missing objects that carry other counters are told apart from those with no data.
            List<ScomObject> missingIdx = new List<ScomObject>();
            if (missing.Count > 0)
            {
                // Child ids whose owner is one of the missing hosts, so their counters count
                // toward that host.
                var childIds = ownerOf.Where(kv => missing.Any(o => o.Id == kv.Value)).Select(kv => kv.Key);
                // Catalog rows are folded back to owner host ids; a host counts as having some
                // series if it or any child carries any counter.
                HashSet<string> haveSomeSeries = new HashSet<string>(
                    PerfRepository.CounterCatalog(missing.Select(o => o.Id).Concat(childIds))
                        .Select(r =>
                        {
                            string parent;
                            return ownerOf.TryGetValue(r.ObjectId, out parent) ? parent : r.ObjectId;
                        }),
                    StringComparer.OrdinalIgnoreCase);
                // Hosts with other counters but not this one go to missingIdx; only hosts with no
                // counters at all stay in missing.
                missingIdx = missing.Where(o => haveSomeSeries.Contains(o.Id)).ToList();
                missing = missing.Where(o => !haveSomeSeries.Contains(o.Id)).ToList();
            }

            // Counted before the cap: 30 picked series give truncated = 6 and the first 24, in
            // host order, are kept.
            int renderedSeries = picked.Count;
            int truncated = Math.Max(0, renderedSeries - MaxSeriesPerCard);
            if (truncated > 0) picked = picked.Take(MaxSeriesPerCard).ToList();

            // One batched touch for every series the card renders.
            PerfRepository.Touch(picked.Select(p => p.Value.Id));

            // Uses the count after the cap; Max(1, ...) guards the division when nothing was
            // picked.
            int cardBudget = Math.Max(MinPointsPerSeries, PointBudgetPerCard / Math.Max(1, picked.Count));
            // The first stitch's plan supplies the card's from, to and horizon; it stays null when
            // there are no series.
            PerfStitch.Plan localPlan = null;
            string gridGrain = "";            // coarsest rollup actually rendered on the card
            // Set if any rendered series reports a pending read.
            bool warming = false;
            List<object> out_ = new List<object>();

            // One entry is added to out_ per stitch, so out_.Count is the index of the picked
            // series this stitch belongs to.
            foreach (var stitch in ChartStitches(picked.Select(p => p.Value).ToList(), hours, now, batch))
            {
                var pick = picked[out_.Count];
                PerfStitch.Plan lp = stitch.Plan;

                if (localPlan == null) localPlan = lp;
                // The empty starting grain ranks 0, so the first warehouse grain always replaces
                // it; afterwards Daily beats Hourly beats Raw.
                if (lp.WantsWarehouse && GrainRank(lp.Grain) > GrainRank(gridGrain)) gridGrain = lp.Grain;
                warming |= lp.Pending;

                bool decimated;
                var pts = Decimate(stitch.Points, cardBudget, out decimated);
                // Empty for a plain whole-object series, which makes host2 just the host's display
                // name.
                string inst = InstanceLabel(pick.Value, deviceNames, allInstances);

                // host2 joins host and label, for example "web01 · C:" for a named instance.
                out_.Add(new
                {
                    seriesId       = pick.Value.Id,       // the ?series= dispatch key
                    host           = pick.Key.Id,
                    hostName       = pick.Key.DisplayName,
                    deviceObjectId = pick.Value.ObjectId,
                    instanceName   = pick.Value.InstanceName,
                    host2          = inst.Length > 0 ? pick.Key.DisplayName + " · " + inst : pick.Key.DisplayName,
                    lastValue      = pick.Value.LastValue,
                    lastUtc        = Db.Fmt(pick.Value.LastSampleUtc),
                    points         = pts.Select(FormatPoint).ToList(),
                    pending        = lp.Pending,
                    // The warehouse rollup actually rendered.
                    gridWarehouse  = lp.WantsWarehouse ? lp.Warehouse : null,
                    gridGrain      = lp.WantsWarehouse ? lp.Grain : null,
                    resolution     = lp.Resolution,
                    decimated,
                });
            }

            // Nudge a refresh when a rendered series needs one.
            bool kick = picked.Any(p => NeedsRefresh(p.Value, now)) && !PerfRepository.Suppressed
                        && ServiceStatus.IsAlive(now);
            // The same flag is reported as refresh in the card; it is only set when a series is
            // stale, refreshes are not suppressed and the service is alive.
            if (kick) NudgePerfRefresh();

            // missing holds every no-data host name, while noData and missingIdxNames carry at
            // most two names each, next to the full missingIdx count.
            return new
            {
                object_, counter, hours,
                from    = localPlan != null ? Db.Fmt(localPlan.From) : null,
                to      = localPlan != null ? Db.Fmt(localPlan.To) : null,
                horizon = localPlan != null ? Db.Fmt(localPlan.Horizon) : null,
                gridGrain = gridGrain.Length > 0 ? gridGrain : null, warming, refresh = kick,
                chips = resolved.Chips, capped = resolved.Capped, truncated,
                missing = missing.Select(o => o.DisplayName).ToList(),
                noData  = missing.Take(2).Select(o => o.DisplayName).ToList(),
                missingIdx = missingIdx.Count, missingIdxNames = missingIdx.Take(2).Select(o => o.DisplayName).ToList(),
                series = out_,
            };
        }

        /// <summary>
        /// Any unrecognised grain, including the empty string, ranks 0.
        /// </summary>
        private static int GrainRank(string grain)
        {
            return grain == "Daily" ? 3 : grain == "Hourly" ? 2 : grain == "Raw" ? 1 : 0;
        }

        /// <summary>Sort key among a host's series: the display-level _Total instance before any other.</summary>
        private static int PreferDisplayInstance(PerfSeries s)
        {
            return s.InstanceName == "_Total" ? 0 : 1;
        }

        /// <summary>True when a rendered series is due for a fresh read from SCOM.</summary>
        private static bool NeedsRefresh(PerfSeries s, DateTime now)
        {
            return PerfRepository.IsStale(s, now);
        }

        /// <summary>
        /// A named instance other than _Total shows its DisplaySuffix when set, otherwise its
        /// instance name; _Total never gets a label, and an aggregate series is labelled with its
        /// device name only when all instances are shown and it belongs to a hosted child.
        /// </summary>
        private static string InstanceLabel(PerfSeries s, Dictionary<string, string> deviceNames, bool allInstances)
        {
            if (s.InstanceName != "" && s.InstanceName != "_Total")
                return string.IsNullOrEmpty(s.DisplaySuffix) ? s.InstanceName : s.DisplaySuffix;
            if (!allInstances) return ""; // whole-object asks keep the grid header a clean host name
            string device;
            return s.InstanceName == "" && deviceNames.TryGetValue(s.ObjectId, out device) ? device : "";
        }

        /// <summary>Fixed point budget per card, applied after stitching. Each bucket keeps its first
        /// timestamp, the mean value and the min/max envelope.</summary>
        internal static List<StitchPoint> Decimate(List<StitchPoint> points, int budget, out bool decimated)
        {
            // The input list itself is returned untouched when it already fits or the budget is
            // under 2; a null input gives a new empty list.
            decimated = false;
            if (points == null) return new List<StitchPoint>();
            if (budget < 2 || points.Count <= budget) return points;

            decimated = true;
            var result = new List<StitchPoint>(budget);
            for (int i = 0; i < budget; i++)
            {
                // Bounds use long arithmetic so i × Count cannot overflow int; 10 points into 4
                // buckets gives ranges 0–2, 2–5, 5–7 and 7–10.
                int a = (int)((long)i * points.Count / budget), b = (int)((long)(i + 1) * points.Count / budget);
                // Keeps every bucket at least one point wide, so the mean below never divides by
                // zero.
                if (b <= a) b = a + 1;
                double sum = 0, min = double.MaxValue, max = double.MinValue;
                // A point without its own envelope contributes its value as min and max, so
                // decimating already-thinned points keeps the wider envelope.
                for (int j = a; j < b; j++) { var p = points[j]; sum += p.V; min = Math.Min(min, p.Min ?? p.V); max = Math.Max(max, p.Max ?? p.V); }
                // The bucket is stamped with its first point's time, so timestamps stay in
                // ascending order if the input was.
                result.Add(new StitchPoint { T = points[a].T, V = sum / (b - a), Min = min, Max = max });
            }
            return result;
        }

        // ---- Counter picker -------------------------------------------------------------------

        internal static object HostCountersFor(ResolvedHosts resolved)
        {
            List<ScomObject> hosts = resolved.Hosts;
            // With no hosts the picker gets an empty object list, with chips and capped kept.
            if (hosts.Count == 0) return new { chips = resolved.Chips, capped = resolved.Capped, objects = new object[0] };

            // Same name-to-id map as the chart card, first host kept on duplicate names.
            Dictionary<string, string> nameToId = hosts.GroupBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

            // Child-hosted instances of every perf object resolve to the same parent host the card
            // resolver uses above, so the picker and the series it picks agree on what "under this
            // host" means.
            Dictionary<string, string> ownerOf =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var child in ObjectRepository.HostedChildren(hosts.Select(o => o.Name)))
            {
                string owner;
                // Children under hosts outside the selection are dropped, as in the chart card.
                if (nameToId.TryGetValue(child.Value, out owner)) ownerOf[child.Key] = owner;
            }

            // Counters are grouped by object name case-insensitively and sorted by object, then
            // counter name, so the picker order is stable. The catalog has a row per object id, so
            // a counter several hosts carry is listed once, with the instances of all of them.
            var objects = PerfRepository.CounterCatalog(hosts.Select(o => o.Id).Concat(ownerOf.Keys))
                .GroupBy(r => r.ObjectName, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => new
                {
                    @object = g.Key,
                    counters = g.GroupBy(r => r.CounterName, StringComparer.OrdinalIgnoreCase).OrderBy(c => c.Key, StringComparer.OrdinalIgnoreCase)
                                .Select(c => new { name = c.Key, type = PerfIndex.CounterType(c.Key), instanced = c.Any(r => r.IsInstance), instances = c.Sum(r => r.InstanceCount) })
                                .ToList(),
                })
                .ToList();
            // Each counter reports whether any row is instanced and the summed instance count over
            // all rows.
            return new { chips = resolved.Chips, capped = resolved.Capped, objects };
        }

        // ---- Charts ---------------------------------------------------------------------------

        /// <summary>One stitch per series, read one by one or as a single batch.</summary>
        internal static IEnumerable<ChartStitch> ChartStitches(IList<PerfSeries> series, int hours,
                                                               DateTime now, bool batch)
        {
            // Labels are "chart:" plus the series index, so they are unique within one call and
            // key the batch results.
            var plans = series.Select(
                (s, i) => LocalReadsPlan.Select(s.Id, "chart:" + i, hours, now)).ToList();
            if (batch)
            {
                // A single execution serves every plan; each stitch then looks up its points by
                // label.
                var results = LocalReadsPlan.Execute(plans, "chart");
                for (int i = 0; i < plans.Count; i++)
                    yield return new ChartStitch { Plan = plans[i], Points = results[plans[i].Label] };
            }
            else
            {
                // As an iterator, each plan runs only when the caller pulls the next stitch, so
                // reads interleave with the caller's per-series work.
                foreach (var p in plans) yield return new ChartStitch { Plan = p, Points = p.Execute() };
            }
        }

        // ---- Shares ---------------------------------------------------------------------------

        private List<Dashboard> ShareDashboards()
        {
            // Without a current share there are no dashboards.
            ShareInfo s = CurrentShare;
            if (s == null) return new List<Dashboard>();
            // A folder share expands to its folder's dashboards; any other kind is treated as a
            // single-dashboard share.
            if (s.Kind == "folder") return ShareController.FolderDashboards(s);
            Dashboard d = UserRepository.GetDashboard(s.DashboardId);
            // A dashboard id that no longer resolves gives an empty list instead of a null entry.
            return d != null ? new List<Dashboard> { d } : new List<Dashboard>();
        }

        private ShareQueryBound Bound()
        {
            // The query bound is computed from whatever dashboards the current share exposes,
            // including none.
            return ShareQueryBound.For(ShareDashboards());
        }
    }
}
