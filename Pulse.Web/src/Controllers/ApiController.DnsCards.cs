/*
 * Builds the anonymous objects behind several dashboard cards: an Active Directory
 * domain-controller table, DNS KPI tiles, a DNS server table and IIS KPI tiles. The table cards
 * follow one path. They search objects of one class sorted by health, add per-host rollups of
 * child objects and open alerts, load one performance series per object per counter, touch those
 * series, read 24 hours of samples for sparklines, then project one row per object. The KPI cards
 * combine class health summaries, an open-alert count and the top object for two counters.
 * HostAlertUrl turns the alert query used for counting into a link, so each row's count and link
 * filter alike.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;
using Pulse.Web.Models;

namespace Pulse.Web.Controllers
{
    public partial class ApiController : PulseController
    {
        internal static object AdDcsCard(string countersCsv, int limit, bool showComponents, string groupId, ScopeFilter scope)
        {
            // A null, empty or whitespace CSV falls back to five default counters. The names
            // become dictionary keys below, so they must be unique after splitting, because
            // ToDictionary throws on a repeated key.
            var counters = SplitCsv(string.IsNullOrWhiteSpace(countersCsv)
                ? "Active Directory Last Bind,LDAP Searches/sec,Kerberos Authentications,NTLM Authentications,DRA Inbound Bytes Total/sec"
                : countersCsv);
            long total;
            // total receives the full match count, while dcs holds at most limit objects.
            var dcs = ObjectRepository.Search(new ObjectQuery { ClassName = AdDcClass, GroupId = groupId, Scope = scope, Sort = "health", Limit = limit }, out total);
            var ids = dcs.Select(o => o.Id).ToList();
            // When components are hidden, an empty case-insensitive dictionary keeps the lookups
            // below uniform. Each entry's array holds ok, warn and crit counts at indexes 0, 1 and
            // 2.
            var compRollup = showComponents ? ObjectRepository.GroupCountsByHost(new ObjectQuery { ClassName = AdComponentClass, Scope = scope }) : new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            // The same query is passed to HostAlertUrl, so the row link lists the alerts that were
            // counted.
            var alertQuery = new AlertQuery { State = "open", ClassLikes = AdClassFamilies, Scope = scope };
            var alertsByHost = AlertRepository.CountsByHost(alertQuery);
            // Maps counter name to a map of object id to series. Each object may have only one
            // series per counter, or the inner ToDictionary throws. An object without a series has
            // no key.
            var byCounter = counters.ToDictionary(c => c, c => PerfRepository.ForCounter(ids, c).ToDictionary(s => s.ObjectId));
            var allSeries = byCounter.Values.SelectMany(m => m.Values).ToList();
            PerfRepository.Touch(allSeries.Select(s => s.Id));
            // Samples from the last 24 hours are keyed by series id and fetched once for all
            // series, not once per row.
            var sparks = PerfRepository.SamplesFor(allSeries.Select(s => s.Id), DateTime.UtcNow.AddHours(-24));
            // Returns the ids of the domain controllers whose class matches the GlobalCatalog
            // pattern; the row also checks the object's own class name.
            var gcs = ObjectRepository.WithClassLike(ids, "%GlobalCatalog%");
            var dcRows = dcs.Select(o =>
            {
                // Objects with an empty Path skip the rollup lookups and get null, which becomes a
                // null comp in the row.
                var comp = showComponents && o.Path.Length > 0 && compRollup.ContainsKey(o.Path) ? compRollup[o.Path] : null;
                int[] counts;
                // counts[0] is the open critical count and counts[1] the open warning count; a
                // missing host shows zeros.
                if (o.Path.Length == 0 || !alertsByHost.TryGetValue(o.Path, out counts)) counts = null;
                return new
                {
                    o.Id, o.DisplayName, o.Path, o.HealthState, o.InMaintenance, o.IsAvailable,
                    openCrit = counts != null ? counts[0] : 0, openWarn = counts != null ? counts[1] : 0,
                    alertUrl = HostAlertUrl(alertQuery, o.Path),
                    gc = gcs.Contains(o.Id) || (o.ClassName ?? "").IndexOf("GlobalCatalog", StringComparison.OrdinalIgnoreCase) >= 0,
                    comp = comp == null ? null : new { ok = comp[0], warn = comp[1], crit = comp[2] },
                    kpis = counters.Select(c =>
                    {
                        PerfSeries s;
                        // A null cell keeps each row's kpis list aligned by position with the
                        // counters list.
                        return byCounter[c].TryGetValue(o.Id, out s) ? new
                        {
                            id = s.Id, instance = s.InstanceName, value = s.LastValue,
                            at = Db.Fmt(s.LastSampleUtc), spark = SparkPoints(sparks[s.Id], 48)
                        } : null;
                    }).ToList()
                };
            }).ToList();
            // An object is listed as missing only when it has no series for any counter. For
            // example, with counters A and B, a controller that has a series only for B is not
            // missing.
            var missing = dcs.Where(o => counters.All(c => !byCounter[c].ContainsKey(o.Id))).Select(o => o.Id).ToList();
            return new { counters = counters.Select(BareCounter).ToList(), dcs = dcRows, total = total, missing = missing };
        }

        /// <summary>
        /// Returns the DNS summary tiles: server and zone health, open critical and warning counts,
        /// and the servers with the highest query rate and the highest recursive-failure rate.
        /// </summary>
        internal static object DnsKpisCard(ScopeFilter scope)
        {
            var serversRaw = ObjectRepository.SummaryByClass(DnsServerClass, "DNS servers", scope);
            var zonesRaw = ObjectRepository.SummaryByClass(DnsZoneClass, "Zones", scope);
            var dnsGroupPresent = ObjectRepository.Get(DnsAlertsGroupId) != null;
            // When the DNS alerts group is present it is the scope for alert counting; otherwise fall back to the class-family prefix match.
            var countQ = dnsGroupPresent
                ? new AlertQuery { State = "open", GroupId = DnsAlertsGroupId, Scope = scope, Limit = 1 }
                : new AlertQuery { State = "open", ClassLike = Db.EscapeLike(DnsClassFamily) + "%", Scope = scope, Limit = 1 };
            // Only the page's Critical and Warning values are read, so the query asks for at most
            // one row.
            var alertPage = AlertRepository.Search(countQ);
            var query = new ObjectQuery { ClassName = DnsServerClass, Scope = scope };
            // FirstOrDefault gives null when no DNS server reports the counter, and the tile is
            // then null.
            var topQps = ObjectRepository.TopByCounter(query, "Total Query Received/sec", false, 1).FirstOrDefault();
            var topRecFail = ObjectRepository.TopByCounter(query, "Recursive Query Failure/sec", false, 1).FirstOrDefault();
            // Labels prefer the object's Path and fall back to its Name when Path is empty. Query
            // rate is rounded to one decimal and failure rate to two.
            return new
            {
                servers = HealthTileVm.From(serversRaw),
                zones = HealthTileVm.From(zonesRaw),
                critical = alertPage.Critical,
                warning = alertPage.Warning,
                serversClassId = CatalogRepository.ClassIdByName(DnsServerClass),
                zonesClassId = CatalogRepository.ClassIdByName(DnsZoneClass),
                alertsHref = dnsGroupPresent ? DnsAlertsGroupId : null,
                topQps = topQps == null ? null : new { value = Math.Round(topQps.Value.Value, 1), label = string.IsNullOrEmpty(topQps.Path) ? topQps.Name : topQps.Path, objectId = topQps.ObjectId, at = Db.Fmt(topQps.At) },
                topRecFail = topRecFail == null ? null : new { value = Math.Round(topRecFail.Value.Value, 2), label = string.IsNullOrEmpty(topRecFail.Path) ? topRecFail.Name : topRecFail.Path, objectId = topRecFail.ObjectId, at = Db.Fmt(topRecFail.At) }
            };
        }

        /// <summary>A DNS-server table card: one row per server, one cell per requested DNS performance counter,
        /// plus an optional zone rollup.</summary>
        internal static object DnsServersCard(string countersCsv, int limit, bool showZones, string groupId, ScopeFilter scope)
        {
            // Same default-and-split handling as the AD card, with five DNS counters as the
            // default.
            var counters = SplitCsv(string.IsNullOrWhiteSpace(countersCsv) ? "Total Query Received/sec,Total Response Sent/sec,Recursive Query Failure/sec,Dynamic Update Received/sec,Zone Transfer Failure" : countersCsv);
            long total;
            var servers = ObjectRepository.Search(new ObjectQuery { ClassName = DnsServerClass, GroupId = groupId, Scope = scope, Sort = "health", Limit = limit }, out total);
            var ids = servers.Select(o => o.Id).ToList();
            // Zone counts per host use the same ok, warn and crit layout as the AD component
            // rollup.
            var zoneRollup = showZones ? ObjectRepository.GroupCountsByHost(new ObjectQuery { ClassName = DnsZoneClass, Scope = scope }) : new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            // Open alerts (rolled up by host): the DNS alerts group when present, otherwise the family-prefix match.
            var dnsGroupPresent = ObjectRepository.Get(DnsAlertsGroupId) != null;
            // The same group-or-prefix choice as DnsKpisCard, without a row limit, because counts
            // are grouped per host here.
            var alertQuery = dnsGroupPresent
                ? new AlertQuery { State = "open", GroupId = DnsAlertsGroupId, Scope = scope }
                : new AlertQuery { State = "open", ClassLike = Db.EscapeLike(DnsClassFamily) + "%", Scope = scope };
            var alertsByHost = AlertRepository.CountsByHost(alertQuery);
            var byCounter = counters.ToDictionary(c => c, c => PerfRepository.ForCounter(ids, c).ToDictionary(s => s.ObjectId));
            var allSeries = byCounter.Values.SelectMany(m => m.Values).ToList();
            PerfRepository.Touch(allSeries.Select(s => s.Id));
            var sparks = PerfRepository.SamplesFor(allSeries.Select(s => s.Id), DateTime.UtcNow.AddHours(-24));
            // Rows keep the health-sorted order of the search; the zone and alert lookups follow
            // the empty-Path rules of the AD card.
            var serverRows = servers.Select(o =>
            {
                var zone = showZones && o.Path.Length > 0 && zoneRollup.ContainsKey(o.Path) ? zoneRollup[o.Path] : null;
                int[] counts;
                if (o.Path.Length == 0 || !alertsByHost.TryGetValue(o.Path, out counts)) counts = null;
                return new
                {
                    o.Id, o.DisplayName, o.Path, o.HealthState, o.InMaintenance, o.IsAvailable,
                    openCrit = counts != null ? counts[0] : 0, openWarn = counts != null ? counts[1] : 0,
                    alertUrl = HostAlertUrl(alertQuery, o.Path),
                    zones = zone == null ? null : new { ok = zone[0], warn = zone[1], crit = zone[2] },
                    kpis = counters.Select(c =>
                    {
                        PerfSeries s;
                        return byCounter[c].TryGetValue(o.Id, out s) ? new
                        {
                            id = s.Id, instance = s.InstanceName, value = s.LastValue,
                            at = Db.Fmt(s.LastSampleUtc), spark = SparkPoints(sparks[s.Id], 48)
                        } : null;
                    }).ToList()
                };
            }).ToList();
            // Uses the same all-counters-absent rule as the AD card.
            var missing = servers.Where(o => counters.All(c => !byCounter[c].ContainsKey(o.Id))).Select(o => o.Id).ToList();
            return new { counters = counters.Select(BareCounter).ToList(), servers = serverRows, total = total, missing = missing };
        }

        // ---------- IIS card (Microsoft.Windows.InternetInformationServices monitoring pack) ----------

        internal static object IisKpisCard(ScopeFilter scope)
        {
            // Three health summaries, one each for servers, sites and application pools, each with
            // its own tile label.
            var serversRaw = ObjectRepository.SummaryByClass(IisWebServerClass, "IIS servers", scope);
            var sitesRaw   = ObjectRepository.SummaryByClass(IisWebSiteClass,   "Web sites",     scope);
            var poolsRaw   = ObjectRepository.SummaryByClass(IisAppPoolClass,   "Application pools", scope);
            var groupPresent = ObjectRepository.Get(IisAlertsGroupId) != null;
            // Counts alerts from the IIS alerts group when it exists, otherwise by a prefix match
            // on the escaped IIS class family.
            var countQ = groupPresent
                ? new AlertQuery { State = "open", GroupId = IisAlertsGroupId, Scope = scope, Limit = 1 }
                : new AlertQuery { State = "open", ClassLike = Db.EscapeLike(IisClassFamily) + "%", Scope = scope, Limit = 1 };
            var alertPage = AlertRepository.Search(countQ);
            var query = new ObjectQuery { ClassName = IisWebServerClass, Scope = scope };
            // Top server by request rate and top server by current connections. Either is null
            // when no server reports that counter.
            var topMethod = ObjectRepository.TopByCounter(query, "Total Method Requests/sec", false, 1).FirstOrDefault();
            var topConn   = ObjectRepository.TopByCounter(query, "Current Connections",        false, 1).FirstOrDefault();
            // Connections are rounded to whole numbers and request rate to one decimal. Labels use
            // the same Path-then-Name fallback as the DNS card.
            return new
            {
                servers = HealthTileVm.From(serversRaw),
                sites = HealthTileVm.From(sitesRaw),
                pools = HealthTileVm.From(poolsRaw),
                critical = alertPage.Critical,
                warning = alertPage.Warning,
                serversClassId = CatalogRepository.ClassIdByName(IisWebServerClass),
                sitesClassId   = CatalogRepository.ClassIdByName(IisWebSiteClass),
                poolsClassId   = CatalogRepository.ClassIdByName(IisAppPoolClass),
                alertsHref = groupPresent ? IisAlertsGroupId : null,
                topRequests = topMethod == null ? null : new { value = Math.Round(topMethod.Value.Value, 1), label = string.IsNullOrEmpty(topMethod.Path) ? topMethod.Name : topMethod.Path, objectId = topMethod.ObjectId, at = Db.Fmt(topMethod.At) },
                topConnections = topConn == null ? null : new { value = Math.Round(topConn.Value.Value, 0), label = string.IsNullOrEmpty(topConn.Path) ? topConn.Name : topConn.Path, objectId = topConn.ObjectId, at = Db.Fmt(topConn.At) }
            };
        }

        /// <summary>
        /// Builds a relative Alerts link from the query's state, severities, group and class
        /// filters plus one host, escaping each value with Uri.EscapeDataString.
        /// </summary>
        internal static string HostAlertUrl(AlertQuery counted, string host)
        {
            // Defaults are state "open" and severities "2,1,0". For example, a query with group g1
            // and no severities, for host dc01, gives state=open, sev set to the escaped "2,1,0",
            // computer=dc01 and groupId=g1.
            var url = "Alerts?state=" + Uri.EscapeDataString(counted.State ?? "open") +
                      "&sev=" + Uri.EscapeDataString(counted.Severities != null && counted.Severities.Count > 0 ? string.Join(",", counted.Severities) : "2,1,0") +
                      "&computer=" + Uri.EscapeDataString(host ?? "");
            if (!string.IsNullOrEmpty(counted.GroupId)) url += "&groupId=" + Uri.EscapeDataString(counted.GroupId);
            // A non-empty ClassLikes list wins over the single ClassLike and is comma-joined. In
            // the DNS fallback, ClassLike is the escaped prefix with a trailing % as built above.
            var cls = counted.ClassLikes != null && counted.ClassLikes.Count > 0 ? string.Join(",", counted.ClassLikes) : counted.ClassLike;
            if (!string.IsNullOrEmpty(cls)) url += "&classLikes=" + Uri.EscapeDataString(cls);
            return url;
        }
    }
}
