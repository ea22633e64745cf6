/*
 * Builds the anonymous-object payloads for dashboard cards: an IIS web server grid, UNIX/Linux KPI
 * tiles, a UNIX/Linux host grid and deep SQL KPI tiles. The grid cards share one path: take
 * counters from a CSV or a default list, search objects sorted by health up to a limit, roll up
 * child objects per host, fetch one perf series per counter and object, touch those series, load
 * their last 24 hours of samples for sparklines, then emit one row per object plus the ids of
 * objects with no data at all. The KPI cards combine health summaries, an open-alert page read
 * only for its totals, and single top-ranked counter rows. Alert counts come from a dedicated
 * group when that group exists, otherwise from class-name LIKE patterns.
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
        // ---------------- IIS: Web Servers card ----------------

        internal static object IisServersCard(string countersCsv, int limit, bool showSites, bool showPools,
                                              string groupId, ScopeFilter scope)
        {
            // A null, empty or whitespace-only countersCsv falls back to the five default IIS
            // counters; any other value is split as given.
            var counters = SplitCsv(string.IsNullOrWhiteSpace(countersCsv)
                ? "Total Method Requests/sec,Current Connections,Web Service\\Bytes Total/sec,Connection Attempts/sec,Requests Queued"
                : countersCsv);

            long matched;
            // Servers come back sorted by health and capped at limit; matched is filled by the
            // search and passed straight into the payload.
            var servers = ObjectRepository.Search(new ObjectQuery
            {
                ClassName = IisWebServerClass, GroupId = groupId, Scope = scope, Sort = "health", Limit = limit,
            }, out matched);
            var ids = servers.Select(o => o.Id).ToList();

            // Rollups are queried only when their column is shown, otherwise an empty
            // case-insensitive map stands in; each int[] is read as total, unhealthy and alerts at
            // indexes 0, 1 and 2.
            var siteRollup = showSites ? ObjectRepository.GroupCountsByHost(new ObjectQuery { ClassName = IisWebSiteClass,   Scope = scope }) : new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            var poolRollup = showPools ? ObjectRepository.GroupCountsByHost(new ObjectQuery { ClassName = IisAppPoolClass,   Scope = scope }) : new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);

            // Prefer the Monitoring 'State & Alert Data' group; else everything under the class family.
            bool groupPresent = ObjectRepository.Get(IisAlertsGroupId) != null;
            // The same alertQuery feeds both the per-host counts and HostAlertUrl, so each row's
            // alert link is built from the same query as its counts.
            var alertQuery = groupPresent
                ? new AlertQuery { State = "open", GroupId = IisAlertsGroupId, Scope = scope }
                : new AlertQuery { State = "open", ClassLike = Db.EscapeLike(IisClassFamily) + "%", Scope = scope };
            // Each host's int[] is read with index 2 as the alert count and index 0 as the
            // critical count.
            var alertsByHost = AlertRepository.CountsByHost(alertQuery);

            // Every counter maps object id to its series; ToDictionary throws if the CSV repeats a
            // counter or if one counter returns two series for the same object.
            var byCounter = counters.ToDictionary(c => c, c => PerfRepository.ForCounter(ids, c)
                                                                             .ToDictionary(s => s.ObjectId));
            var all = byCounter.Values.SelectMany(m => m.Values).ToList();
            // Series from all counters are touched together, then their samples since 24 hours
            // before now are loaded in one call.
            PerfRepository.Touch(all.Select(s => s.Id));
            var sparks = PerfRepository.SamplesFor(all.Select(s => s.Id), DateTime.UtcNow.AddHours(-24));

            var rows = servers.Select(o =>
            {
                // A server with an empty Path skips every host lookup, so it shows null sites and
                // pools and zero alerts.
                var site = showSites && o.Path.Length > 0 && siteRollup.ContainsKey(o.Path) ? siteRollup[o.Path] : null;
                var pool = showPools && o.Path.Length > 0 && poolRollup.ContainsKey(o.Path) ? poolRollup[o.Path] : null;
                int[] al = null;
                // al stays null when the path is empty or the host has no open alerts, and the row
                // then reports 0 alerts and 0 critical.
                if (o.Path.Length == 0 || !alertsByHost.TryGetValue(o.Path, out al)) { al = null; }
                return new
                {
                    id = o.Id, name = o.DisplayName, host = o.Path, state = o.HealthState,
                    maintenance = o.InMaintenance, available = o.IsAvailable,
                    alerts = al == null ? 0 : al[2], critical = al == null ? 0 : al[0],
                    alertUrl = HostAlertUrl(alertQuery, o.Path),
                    sites = site == null ? null : new { total = site[0], unhealthy = site[1], alerts = site[2] },
                    pools = pool == null ? null : new { total = pool[0], unhealthy = pool[1], alerts = pool[2] },
                    values = counters.Select(c =>
                    {
                        PerfSeries s;
                        // A counter with no series for this server yields a null entry, which
                        // keeps values aligned by position with the counters list.
                        if (!byCounter[c].TryGetValue(o.Id, out s)) { return null; }
                        return new
                        {
                            seriesId = s.Id, instance = s.InstanceName, value = s.LastValue,
                            at = Db.Fmt(s.LastSampleUtc), spark = SparkPoints(sparks[s.Id], 48),
                        };
                    }).ToList(),
                };
            }).ToList();

            // A server lands here only when it lacks a series for every counter: with five
            // counters, a server having just one of them is not listed.
            var noData = servers.Where(o => counters.All(c => !byCounter[c].ContainsKey(o.Id)))
                                .Select(o => o.Id).ToList();

            // Column headers pass through BareCounter in the same order as each row's values.
            return new
            {
                counters = counters.Select(BareCounter).ToList(),
                rows, matched, noData,
            };
        }

        // ---------------- UNIX/Linux Hosts ----------------

        /// <summary>
        /// LIKE patterns for the alert classes of every UNIX/Linux family
        /// (Microsoft.Unix.*, Microsoft.Linux.*, Microsoft.AIX.*, Microsoft.Solaris.*, Microsoft.HPUX.*).
        /// </summary>
        internal static List<string> UnixClassLikes()
        {
            // Each family prefix is escaped for LIKE and then given a trailing % so it matches
            // every class under that prefix.
            return new List<string>
            {
                Db.EscapeLike("Microsoft.Unix.")  + "%",
                Db.EscapeLike("Microsoft.Linux.") + "%",
                Db.EscapeLike("Microsoft.AIX.")   + "%",
                Db.EscapeLike("Microsoft.Solaris.") + "%",
                Db.EscapeLike("Microsoft.HPUX.")  + "%",
            };
        }

        /// <summary>
        /// Returns host and mount-point health tiles, the grey count, open critical and warning
        /// totals, and the single worst filesystem and busiest CPU.
        /// </summary>
        internal static object UnixKpisCard(ScopeFilter scope)
        {
            var hosts  = ObjectRepository.SummaryByKind("unix", "UNIX/Linux hosts", scope);
            var disks  = ObjectRepository.SummaryByClass(UnixLogicalDiskClass, "Mount points", scope);
            var grey   = ObjectRepository.CountGrey(new ObjectQuery { Kind = "unix", Scope = scope });

            // Prefer the 'UNIX State & Alert Data' group; else everything under the UNIX/Linux class families.
            bool groupPresent = ObjectRepository.Get(UnixAlertsGroupId) != null;
            // Limit = 1 because only the Critical and Warning totals of the result are read, not
            // its rows.
            var alertQuery = groupPresent
                ? new AlertQuery { State = "open", GroupId = UnixAlertsGroupId, Scope = scope, Limit = 1 }
                : new AlertQuery { State = "open", ClassLikes = UnixClassLikes(), Scope = scope, Limit = 1 };
            var pg = AlertRepository.Search(alertQuery);

            var hostQuery = new ObjectQuery { Kind = "unix", Scope = scope };

            // Only the top-ranked row is used; FirstOrDefault gives null when nothing ranks, and
            // the matching tile is then null.
            var worstFs = ObjectRepository.TopByCounterInstances(hostQuery, "% Used Space", false, 1).FirstOrDefault();
            var busiest = ObjectRepository.TopByCounter(hostQuery, "% Processor Time", false, 1).FirstOrDefault();

            return new
            {
                hosts = HealthTileVm.From(hosts),
                mountPoints = HealthTileVm.From(disks),
                grey,
                alertsCritical = pg.Critical,
                alertsWarning  = pg.Warning,
                alertGroupId   = groupPresent ? UnixAlertsGroupId : null,
                logicalDiskClassId = CatalogRepository.ClassIdByName(UnixLogicalDiskClass),
                worstFs = worstFs == null ? null : (object)new
                {
                    // Value is nullable and is rounded to one decimal, so 87.46 becomes 87.5; the
                    // instance shown prefers a non-empty Suffix over the raw Instance.
                    value    = Math.Round(worstFs.Value.Value, 1),
                    instance = !string.IsNullOrEmpty(worstFs.Suffix) ? worstFs.Suffix : worstFs.Instance,
                    host     = worstFs.Name, hostId = worstFs.ObjectId, at = Db.Fmt(worstFs.At),
                },
                busiestCpu = busiest == null ? null : (object)new
                {
                    value = Math.Round(busiest.Value.Value, 1), host = busiest.Name, hostId = busiest.ObjectId, at = Db.Fmt(busiest.At),
                },
            };
        }

        /// <summary>Builds the payload for an ObjectGridWidget over Microsoft.Unix.Computer.</summary>
        internal static object UnixHostsCard(string countersCsv, int limit, bool showMounts, string groupId, ScopeFilter scope)
        {
            // A null, empty or whitespace-only countersCsv falls back to the five default
            // UNIX/Linux counters.
            var counters = SplitCsv(string.IsNullOrWhiteSpace(countersCsv)
                ? "% Processor Time,% Used Memory,% Used Swap Space,% Used Space,Bytes Total/sec"
                : countersCsv);

            long matched;
            var hosts = ObjectRepository.Search(new ObjectQuery
            {
                Kind = "unix", GroupId = groupId, Scope = scope, Sort = "health", Limit = limit,
            }, out matched);
            var hostIds = hosts.Select(o => o.Id).ToList();

            // Contained LogicalDisks are owned by host *name*, not by an FK that exists.
            var mountRollup = showMounts ? ObjectRepository.GroupCountsByHost(new ObjectQuery { ClassName = UnixLogicalDiskClass, Scope = scope }) : new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            // Hosts whose names differ only in case collapse to the first one's id, which also
            // keeps ToDictionary from throwing on duplicate names.
            var nameToHostId = hosts.GroupBy(o => o.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            var ownerOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);              // child instance id → host id
            // Each pair is read as child instance id and host name; a child whose host name is not
            // among the hosts on this page is dropped.
            foreach (var c in ObjectRepository.HostedChildren(hosts.Select(o => o.Name)))
            {
                string hostId;
                if (nameToHostId.TryGetValue(c.Value, out hostId)) { ownerOf[c.Key] = hostId; }
            }

            // Results are looked up by host id while a chosen series' ObjectId may belong to a
            // child, so both host and child ids are searched and ownerOf is passed along;
            // LowIsWorst picks the ranking direction for each counter.
            var lookupIds = hostIds.Concat(ownerOf.Keys).ToList();
            var byCounter = counters.ToDictionary(c => c, c => PerfRepository.WorstForCounter(lookupIds, c,
                                                                                    LowIsWorst(c), ownerOf));
            var all = byCounter.Values.SelectMany(m => m.Values).ToList();
            PerfRepository.Touch(all.Select(s => s.Id));
            var sparks = PerfRepository.SamplesFor(all.Select(s => s.Id), DateTime.UtcNow.AddHours(-24));

            // One query for every distinct owning host, not one per counter.
            var deviceNames = ObjectRepository.DisplayNames(
                all.Select(s => s.ObjectId).Where(ownerOf.ContainsKey));

            var rows = hosts.Select(o =>
            {
                // Mount rollups are keyed by host Name, unlike the IIS card, which keys by Path;
                // an empty name gives null mounts.
                var mount = showMounts && o.Name.Length > 0 && mountRollup.ContainsKey(o.Name) ? mountRollup[o.Name] : null;
                return new
                {
                    id = o.Id, name = o.DisplayName, state = o.HealthState,
                    maintenance = o.InMaintenance, available = o.IsAvailable,
                    alerts = o.TotalAlerts, critical = o.TotalCritical,
                    mounts = mount == null ? null : new { total = mount[0], unhealthy = mount[1], alerts = mount[2] },
                    values = counters.Select(c =>
                    {
                        PerfSeries s;
                        if (!byCounter[c].TryGetValue(o.Id, out s)) { return null; }
                        // Any instance other than empty or "_Total" counts as a mount, so "/var"
                        // names the value while "_Total" falls back to the device name.
                        var isMount = s.InstanceName != "" && s.InstanceName != "_Total";
                        return new
                        {
                            seriesId = s.Id, instance = s.InstanceName,
                            // The mount (or disk) names the value; otherwise the owning device's
                            // display name, or empty when it is not known.
                            device = isMount ? (string.IsNullOrEmpty(s.DisplaySuffix) ? s.InstanceName : s.DisplaySuffix)
                                             : (deviceNames.TryGetValue(s.ObjectId, out var n) ? n : ""),
                            value = s.LastValue, at = Db.Fmt(s.LastSampleUtc), spark = SparkPoints(sparks[s.Id], 48),
                        };
                    }).ToList(),
                };
            }).ToList();

            // A host is listed only when no counter produced a series for it.
            var noData = hosts.Where(o => counters.All(c => !byCounter[c].ContainsKey(o.Id))).Select(o => o.Id).ToList();

            return new
            {
                counters = counters.Select(BareCounter).ToList(),
                rows, matched, noData,
            };
        }

        // ---------------- Deep SQL KPIs ----------------

        internal static object DeepSqlKpisCard(ScopeFilter scope)
        {
            // When the deep SQL class is not in the catalog, the card returns present = false and
            // runs no further queries.
            var cls = CatalogRepository.ClassIdByName(DeepSqlClass);
            if (string.IsNullOrEmpty(cls)) { return new { present = false }; }

            var insts   = ObjectRepository.SummaryByClass(DeepSqlClass, "Deep-monitored instances", scope);
            // Open alerts are filtered by management pack, and Limit = 1 because only the Critical
            // and Warning totals are read.
            var pg      = AlertRepository.Search(new AlertQuery { State = "open", ManagementPack = DeepSqlMp, Scope = scope, Limit = 1 });
            var instanceQuery = new ObjectQuery { ClassName = DeepSqlClass, Scope = scope };

            var wait1    = ObjectRepository.TopByCounterInstances(instanceQuery, "Wait Time ms/sec/core", false, 1).FirstOrDefault();
            // The touch does not change this response: wait1 is still null, so worstWait1m is
            // null.
            if (wait1 == null) { PerfRepository.Touch(ObjectRepository.UnfetchedSeriesIds(instanceQuery, "Wait Time ms/sec/core", 40)); }  // first visit touches the unfetched series
            var blocked1 = ObjectRepository.TopByCounter(instanceQuery, "Blocked Session Count", false, 1).FirstOrDefault();
            var longest1 = ObjectRepository.TopByCounter(instanceQuery, "Max Blocked Seconds", false, 1).FirstOrDefault();
            var query1   = ObjectRepository.TopByCounter(instanceQuery, "Longest Running Query Sec", false, 1).FirstOrDefault();
            var writes1  = ObjectRepository.TopByCounter(instanceQuery, "Worst Write Latency ms", false, 1).FirstOrDefault();

            // Map returns null for a missing row or a null value, otherwise the value rounded to
            // one decimal with its host, series and time.
            Func<ObjectRepository.CounterRankRow, object> Map = r => r == null || r.Value == null ? null : (object)new
            {
                value = Math.Round(r.Value.Value, 1),
                host = r.Name, hostId = r.ObjectId, seriesId = r.SeriesId, at = Db.Fmt(r.At),
            };

            return new
            {
                present = true,
                instanceClassId = cls,
                instances = HealthTileVm.From(insts),
                criticalOpen = pg.Critical, warningOpen = pg.Warning,
                worstWait1m = wait1 == null || wait1.Value == null ? null : (object)new
                {
                    // Unlike Map, the wait tile also carries the instance, preferring a non-empty
                    // Suffix over the raw Instance.
                    instance = !string.IsNullOrEmpty(wait1.Suffix) ? wait1.Suffix : wait1.Instance, value = Math.Round(wait1.Value.Value, 1), host = wait1.Name, hostId = wait1.ObjectId, seriesId = wait1.SeriesId, at = Db.Fmt(wait1.At),
                },
                worstBlocked = Map(blocked1), longestBlocked = Map(longest1),
                longestQuery = Map(query1), worstWrite = Map(writes1),
            };
        }
    }
}
