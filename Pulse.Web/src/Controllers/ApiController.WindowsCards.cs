/*
 * Builds the JSON payloads for the SCOM Management, Windows and Active Directory hub cards, plus
 * one GET action that drills into the objects behind a property value. Each card builder takes a
 * scope filter, queries ObjectRepository, AlertRepository, PerfRepository and CatalogRepository,
 * and shapes anonymous objects for JsonOk. The two management cards return a not_collected marker
 * with MgmtGitHub when they find no data and the SCOM.Management pack is not in the catalog. The
 * Windows server grid maps hosted children to their host by name so that the children's counter
 * series can stand for the host, and it uses LowIsWorst to pick which direction counts as worst
 * for each counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;
using Pulse.Web.Models;

namespace Pulse.Web.Controllers
{
    public partial class ApiController : PulseController
    {
        /// <summary>
        /// <para>Property drill-in for hub-card chips: the agents or servers behind one property value.</para>
        /// </summary>
        [HttpGet]
        public ActionResult MgmtPropObjects(string cls = "agent", string prop = null, string value = null, string op = "eq", int limit = 300)
        {
            // The permission check runs before any validation, so a user who cannot act gets 403
            // even for a malformed request.
            if (!CurrentUser.CanAct) return JsonError("SCOM Management drill-ins read the agent estate's configuration, which is visible to operators.", 403);
            if (string.IsNullOrWhiteSpace(prop)) return JsonError("prop is required.", 400);
            // Only these five ops reach the repository; anything else is rejected with 400 and
            // echoed back in the message.
            if (op != "eq" && op != "ne" && op != "like" && op != "empty" && op != "any") return JsonError("Unsupported op '" + op + "'.", 400);
            // "any" is passed on as a null op, and a null value becomes "". The limit is clamped
            // to 1..1000, so 0 or -3 become 1 and 5000 becomes 1000.
            var rows = ObjectRepository.PropList(MgmtQuery(cls, CurrentScope), prop, op == "any" ? null : op, value ?? "", Math.Max(1, Math.Min(limit, 1000)));
            return JsonOk(new { rows = rows.Select(r => new { id = r.ObjectId, name = r.Name, health = r.HealthState, available = r.IsAvailable, value = r.Value, updated_local = Db.Fmt(r.UpdatedUtc) }).ToList() });
        }

        /// <summary>
        /// The SCOM Management Pack hub's certificate-health KPI grid: how many agents/servers report
        /// a certificate state, how many have none loaded, and every cached expiry, closest first,
        /// each row keeping its object id, issuer and the raw <c>CertExpires</c> text.
        /// </summary>
        internal static object ScomMgmtCertsCard(int limit, ScopeFilter scope)
        {
            // The coverage, count and list calls below all share this one query.
            var q = MgmtQuery("both", scope);
            long covered, total;
            DateTime? oldest;
            // The out parameters fill the covered, uncovered and oldest_sample_local fields of the
            // result.
            ObjectRepository.PropCoverage(q, "CertLoaded", out covered, out total, out oldest);
            // The card reads "not collected" only when no object reports CertLoaded and the pack
            // is absent; if the pack is imported, a zero-coverage card is still built.
            if (covered == 0 && !CatalogRepository.HasManagementPack("SCOM.Management")) return new { not_collected = true, github = MgmtGitHub };
            // Compares the stored text with "False", so only that exact stored value counts as
            // unloaded.
            var unloaded = ObjectRepository.CountPropWhere(q, "CertLoaded", "eq", "False");
            // At most 2000 rows are read, which also caps with_expiry at 2000.
            var rows = ObjectRepository.PropList(q, "CertExpires", "ne", "", 2000);
            // A single batch lookup of every property for these objects, keyed by object id,
            // supplies the issuers without a query per row.
            var issuers = ObjectRepository.PropsForObjects(rows.Select(r => r.ObjectId));
            // Days are measured from UTC midnight, and the int cast truncates toward zero: an
            // expiry 36 hours after midnight gives 1.5, shown as 1.
            var today = DateTime.UtcNow.Date;
            // Parsed dates come first, soonest first, then unparsable ones, with ties broken by
            // name ignoring case. The whole sorted list is built before Take, which keeps 3..100
            // rows, so a limit of 1 shows 3 and 500 shows 100.
            return new
            {
                expiries = rows.Select(r =>
                    {
                        // A value ParseMgmtDate cannot read gives null; the row is kept, with null
                        // expires_local and null days.
                        var expires = ParseMgmtDate(r.Value);
                        Dictionary<string, string> p; string iv = null;
                        // The empty body is intended: iv stays null when the object has no
                        // properties or no CertIssuer.
                        if (issuers.TryGetValue(r.ObjectId, out p) && p.TryGetValue("CertIssuer", out iv)) { }
                        return new { r, expires, issuer = iv };
                    })
                    .OrderBy(x => x.expires.HasValue ? 0 : 1).ThenBy(x => x.expires ?? DateTime.MaxValue).ThenBy(x => x.r.Name, StringComparer.OrdinalIgnoreCase).ToList()
                    .Take(Math.Max(3, Math.Min(limit, 100)))
                    .Select(x => new
                    {
                        id = x.r.ObjectId, name = x.r.Name, health = x.r.HealthState, value = x.r.Value,
                        expires_local = x.expires.HasValue ? Db.Fmt(x.expires.Value) : null,
                        days = x.expires.HasValue ? (int?)(x.expires.Value - today).TotalDays : null,
                        issuer = x.issuer
                    }).ToList(),
                with_expiry = rows.Count,
                unloaded = unloaded,
                covered = covered,
                uncovered = total,
                oldest_sample_local = Db.Fmt(oldest)
            };
        }

        /// <summary>
        /// The SCOM Management Pack hub's managed-fleet KPI grid: the <c>SCOM.Management</c> server
        /// and agent discoveries' health and version/rollup/certificate/connection posture columns.
        /// When neither class has objects and the pack isn't imported, the card reads "not collected".
        /// </summary>
        internal static object ScomMgmtFleetCard(int limit, ScopeFilter scope)
        {
            long serverTotal, agentTotal;
            // Each class is searched with the same limit, and the out totals give the full counts,
            // not the page size.
            var srv = ObjectRepository.Search(new ObjectQuery { ClassName = MgmtServerClass, Scope = scope, Sort = "health", Limit = limit }, out serverTotal);
            var agt = ObjectRepository.Search(new ObjectQuery { ClassName = MgmtAgentClass, Scope = scope, Sort = "health", Limit = limit }, out agentTotal);
            // Uses the same "not collected" rule as the certificate card, based on object counts
            // rather than property coverage.
            if (serverTotal == 0 && agentTotal == 0 && !CatalogRepository.HasManagementPack("SCOM.Management")) return new { not_collected = true, github = MgmtGitHub };
            // Servers are placed before agents before the combined cap is applied: with a limit of
            // 10, 4 servers and 10 agents give 4 servers and 6 agents.
            var all = srv.Select(o => new { o, kind = "server" }).Concat(agt.Select(o => new { o, kind = "agent" })).Take(Math.Max(1, limit)).ToList();
            var props = ObjectRepository.PropsForObjects(all.Select(x => x.o.Id));
            var today = DateTime.UtcNow.Date;
            // Returns null both when the object has no property map and when the key is missing.
            string Get(Dictionary<string, string> p, string k) { string v; return p != null && p.TryGetValue(k, out v) ? v : null; };
            return new
            {
                rows = all.Select(x =>
                {
                    // Objects with no cached properties get a null map, so every property column
                    // is null and has_props is false.
                    var p = props.ContainsKey(x.o.Id) ? props[x.o.Id] : null;
                    var certStr = Get(p, "CertExpires");
                    var cert = ParseMgmtDate(certStr);
                    var conn = Get(p, "Connection");
                    // Flagged means a health state of 0 or unavailable. Version and rollup are
                    // read from different property keys for servers and agents.
                    return new
                    {
                        id = x.o.Id, name = x.o.DisplayName, kind = x.kind, health = x.o.HealthState,
                        available = x.o.IsAvailable, maint = x.o.InMaintenance,
                        flagged = x.o.HealthState == 0 || !x.o.IsAvailable,
                        version = Get(p, x.kind == "server" ? "ServerVersion" : "AgentVersion"),
                        rollup = Get(p, x.kind == "server" ? "ServerURLevel" : "UpdateRollup"),
                        cert_loaded = Get(p, "CertLoaded"),
                        cert_days = cert.HasValue ? (int?)(cert.Value - today).TotalDays : null,
                        cert_expires = certStr,
                        tls12 = Get(p, "TLS12Enforced"), adint = Get(p, "ADIntEnabled"),
                        action_account = Get(p, "ActionAccount"), primary_ms = Get(p, "PrimaryMS"), failover_ms = Get(p, "FailoverList"),
                        connection = conn, connection_blocked = conn != null && conn.IndexOf("Blocked", StringComparison.OrdinalIgnoreCase) >= 0,
                        has_props = p != null && p.Count > 0
                    };
                }).ToList(),
                total_servers = serverTotal, total_agents = agentTotal
            };
        }

        /// <summary>
        /// True for counters where a low reading is the bad one (free space, available memory, idle time).
        /// </summary>
        internal static bool LowIsWorst(string counter)
        {
            // A null counter becomes "", which matches none of the words and returns false.
            var name = counter ?? "";
            // SplitPerfObject may rewrite name through ref, so the word checks run on what it
            // leaves. "% Free Space" gives true and "% Processor Time" gives false.
            ObjectRepository.SplitPerfObject(ref name);
            return name.IndexOf("Free", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Available", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Idle", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The Windows hub's KPI tiles: computer health, open alert counts (through the Windows alerts
        /// group when it exists), the lowest free-space disk and the busiest processor.
        /// </summary>
        internal static object WinKpisCard(ScopeFilter scope)
        {
            var summary = ObjectRepository.SummaryByKind("computer", "Windows computers", scope);
            // When the Windows alerts group exists, alerts are counted through it; otherwise they
            // are counted by a class-name prefix whose LIKE wildcards are escaped.
            var hasGroup = ObjectRepository.Get(WinAlertsGroupId) != null;
            var alertQuery = hasGroup
                ? new AlertQuery { State = "open", GroupId = WinAlertsGroupId, Scope = scope, Limit = 1 }
                : new AlertQuery { State = "open", ClassLike = Db.EscapeLike("Microsoft.Windows.") + "%", Scope = scope, Limit = 1 };
            // Only the Critical and Warning totals of the result are read.
            var alerts = AlertRepository.Search(alertQuery);
            var q = new ObjectQuery { Kind = "computer", Scope = scope };
            // The boolean follows LowIsWorst: true for free space, where the lowest instance is
            // wanted, and false for processor time, where the highest is wanted.
            var disk = ObjectRepository.TopByCounterInstances(q, "% Free Space", true, 1).FirstOrDefault();
            var cpu = ObjectRepository.TopByCounter(q, "% Processor Time", false, 1).FirstOrDefault();
            // Values are rounded to one decimal, so 12.345 shows as 12.3. The disk label prefers
            // Suffix over Instance.
            return new
            {
                health = HealthTileVm.From(summary),
                critical = alerts.Critical,
                warning = alerts.Warning,
                group_id = hasGroup ? WinAlertsGroupId : null,
                low_disk = disk == null ? null : new
                {
                    value = Math.Round(disk.Value.Value, 1),
                    instance = !string.IsNullOrEmpty(disk.Suffix) ? disk.Suffix : disk.Instance,
                    name = disk.Name, id = disk.ObjectId, at_local = Db.Fmt(disk.At)
                },
                top_cpu = cpu == null ? null : new
                {
                    value = Math.Round(cpu.Value.Value, 1),
                    name = cpu.Name, id = cpu.ObjectId, at_local = Db.Fmt(cpu.At)
                }
            };
        }

        /// <summary>
        /// The Windows hub's server grid: one row per computer with the worst series of each requested
        /// counter (including those of hosted children) and a 24-hour sparkline.
        /// </summary>
        internal static object WinServersCard(string countersCsv, int limit, string groupId, ScopeFilter scope)
        {
            // An empty or blank list falls back to five default counters.
            var counters = SplitCsv(string.IsNullOrWhiteSpace(countersCsv) ? "% Processor Time,PercentMemoryUsed,Avg. Disk sec/Transfer,% Free Space,Network Adapter\\Bytes Total/sec" : countersCsv);
            long total;
            var objs = ObjectRepository.Search(new ObjectQuery { Kind = "computer", GroupId = groupId, Scope = scope, Sort = "health", Limit = limit }, out total);
            var ids = objs.Select(o => o.Id).ToList();
            // Computers that share a name, compared ignoring case, map to the first one's id.
            var idByName = objs.GroupBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            var ownerOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each pair maps a hosted child's id to its host's name. Only children whose host is
            // on this page get an owner.
            foreach (var kv in ObjectRepository.HostedChildren(objs.Select(o => o.Name)))
            {
                string hostId;
                if (idByName.TryGetValue(kv.Value, out hostId)) ownerOf[kv.Key] = hostId;
            }
            // Child ids are added so their series can be found and attributed to the host through
            // ownerOf.
            var lookupIds = ids.Concat(ownerOf.Keys).ToList();
            // Each counter maps a computer id to its single worst series, with the direction taken
            // from LowIsWorst.
            var byCounter = counters.ToDictionary(c => c, c => PerfRepository.WorstForCounter(lookupIds, c, LowIsWorst(c), ownerOf));
            var series = byCounter.Values.SelectMany(m => m.Values).ToList();
            // Every selected series is touched before its last 24 hours of samples are read for
            // the sparklines.
            PerfRepository.Touch(series.Select(s => s.Id));
            var sparks = PerfRepository.SamplesFor(series.Select(s => s.Id), DateTime.UtcNow.AddHours(-24));
            var rows = objs.Select(o => new
            {
                id = o.Id, name = o.DisplayName, health = o.HealthState, maint = o.InMaintenance, available = o.IsAvailable,
                alerts = o.TotalAlerts, critical = o.TotalCritical,
                cells = counters.Select(c =>
                {
                    PerfSeries p;
                    // A missing series gives a null cell, so cells always line up with the
                    // counters list.
                    if (!byCounter[c].TryGetValue(o.Id, out p)) return null;
                    // Empty and "_Total" instances get an empty label; other instances prefer
                    // DisplaySuffix over the raw instance name.
                    var named = p.InstanceName != "" && p.InstanceName != "_Total";
                    return (object)new
                    {
                        series_id = p.Id, instance = p.InstanceName,
                        label = named ? (!string.IsNullOrEmpty(p.DisplaySuffix) ? p.DisplaySuffix : p.InstanceName) : "",
                        value = p.LastValue, at_local = Db.Fmt(p.LastSampleUtc), spark = SparkPoints(sparks[p.Id], 48)
                    };
                }).ToList()
            }).ToList();
            // Lists the computers that have no series for any requested counter.
            var noData = objs.Where(o => counters.All(c => !byCounter[c].ContainsKey(o.Id))).Select(o => o.Id).ToList();
            return new { counters = counters.Select(c => BareCounter(c)).ToList(), rows = rows, total = total, no_data = noData };
        }

        /// <summary>
        /// The Active Directory hub's KPI tiles: domain controller health, open alerts across the AD
        /// class families, the slowest last bind and the longest replication queue.
        /// </summary>
        internal static object AdKpisCard(ScopeFilter scope)
        {
            var summary = ObjectRepository.SummaryByClass(AdDcClass, "Domain controllers", scope);
            // Alerts are matched against every AD class family, and only the Critical and Warning
            // totals are read.
            var alerts = AlertRepository.Search(new AlertQuery { State = "open", ClassLikes = AdClassFamilies, Scope = scope, Limit = 1 });
            var q = new ObjectQuery { ClassName = AdDcClass, Scope = scope };
            // Passing false takes the highest reading, so the slowest bind and the longest queue
            // are reported.
            var bind = ObjectRepository.TopByCounter(q, "Active Directory Last Bind", false, 1).FirstOrDefault();
            var queue = ObjectRepository.TopByCounter(q, "AD Replication Queue", false, 1).FirstOrDefault();
            // The topology id is exposed only when its root object exists and has at least one
            // group member.
            var hasTopology = ObjectRepository.Get(AdTopologyRootId) != null && ObjectRepository.GroupMemberCount(AdTopologyRootId) > 0;
            return new
            {
                health = HealthTileVm.From(summary),
                critical = alerts.Critical,
                warning = alerts.Warning,
                class_id = CatalogRepository.ClassIdByName(AdDcClass),
                topology_id = hasTopology ? AdTopologyRootId : null,
                slowest_bind = bind == null ? null : new { value = Math.Round(bind.Value.Value, 1), name = bind.Name, id = bind.ObjectId, at_local = Db.Fmt(bind.At) },
                replication_queue = queue == null ? null : new { value = Math.Round(queue.Value.Value, 1), name = queue.Name, id = queue.ObjectId, at_local = Db.Fmt(queue.At) }
            };
        }
    }
}
