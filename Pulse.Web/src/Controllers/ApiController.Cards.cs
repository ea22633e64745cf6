/*
 * Builds the JSON payload for one dashboard card from its configuration dictionary. The "type" key
 * picks a case in a single switch. Each case reads its own options from the same dictionary, each
 * with a fallback value, and clamps numeric limits into a fixed range. It then queries the alert,
 * object, performance, maintenance, settings or catalog repositories under the caller's scope
 * filter, or hands off to a per-card builder method of the controller. The scope and the user's
 * last visit to "alerts" are read once up front and shared by the cases that need them. Results go
 * out through JsonOk; an unknown type, an unsupported grouping or a failed role check goes out
 * through JsonError with status 400 or 403.
 */
using System;
using System.Collections.Generic;
using System.Data;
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
        /// Returns exactly one response per call. Two refusals are not errors: an out-of-scope
        /// object or series still answers through JsonOk, with an "error" field or an empty card.
        /// </summary>
        internal ActionResult CardFor(Dictionary<string, object> cfg)
        {
            // The fallback "" matches no case label, so a config without a type ends in the
            // default branch with a 400.
            string type = PulseJson.Str(cfg, "type", "");
            string groupId = PulseJson.Str(cfg, "groupId", "");
            ScopeFilter scope = CurrentScope;
            // Read for every card type. alert-list and attention-now pass it to AlertVm.From, and
            // attention counts alerts raised since it; a null value there gives a count of zero.
            DateTime? lastVisit = UserRepository.LastVisit(CurrentUser.Name, "alerts");

            switch (type)
            {
                case "alert-summary":
                {
                    // Only the page's count fields are used below, never its items, so Limit = 1
                    // keeps the item request to a single row.
                    var page = AlertRepository.Search(new AlertQuery { GroupId = NullIfEmpty(groupId), Scope = scope, Limit = 1 });
                    // VolumeByHour's Count2 is sent as "critical". The 24 is passed as the hour
                    // span, the same default the alert-volume case uses.
                    return JsonOk(new { critical = page.Critical, warning = page.Warning, information = page.Information, total = page.Total,
                        volume = AlertRepository.VolumeByHour(24, scope).Select(v => new { date = v.Key, n = v.Count, critical = v.Count2 }) });
                }

                case "alert-list":
                {
                    // The limit is clamped into 3..50. For example, 0 becomes 3, 200 becomes 50,
                    // and the default 10 passes unchanged. A blank text filter becomes null rather
                    // than an empty string.
                    var query = new AlertQuery
                    {
                        GroupId = NullIfEmpty(groupId), Scope = scope,
                        Limit = Math.Max(3, Math.Min(PulseJson.Int(cfg, "limit", 10), 50)),
                        Sort = PulseJson.Str(cfg, "sort", "score"),
                        Text = NullIfEmpty(PulseJson.Str(cfg, "text", ""))
                    };
                    string sev = PulseJson.Str(cfg, "sev", "");
                    // For example, "2,x,-1, 1" yields [2, 1]: parts that fail to parse map to -1,
                    // the negative part is dropped by the filter, and int.TryParse accepts the
                    // surrounding spaces. An empty sev leaves Severities unset.
                    if (!string.IsNullOrEmpty(sev))
                        query.Severities = sev.Split(',').Select(s => { int n; return int.TryParse(s, out n) ? n : -1; }).Where(v => v >= 0).ToList();
                    var page = AlertRepository.Search(query);
                    return JsonOk(new { items = page.Items.Select(a => AlertVm.From(a, lastVisit)), total = page.Total });
                }

                case "health-tile":
                {
                    string target = PulseJson.Str(cfg, "target", "");
                    // A blank label is passed as null. The target string goes through as read,
                    // including "".
                    return JsonOk(HealthTileFor(target, NullIfEmpty(PulseJson.Str(cfg, "label", "")), scope));
                }

                case "unhealthy":
                {
                    // A list of object kinds, or one.
                    string kind = NullIfEmpty(PulseJson.Str(cfg, "kind", ""));
                    var query = new ObjectQuery
                    {
                        OnlyUnhealthy = true, GroupId = NullIfEmpty(groupId), Scope = scope, Sort = "health",
                        Limit = Math.Max(3, Math.Min(PulseJson.Int(cfg, "limit", 10), 50))
                    };
                    // A value containing a comma becomes a list. For example, "computer, ,unix"
                    // yields [computer, unix] after trimming and dropping empty entries. Otherwise
                    // the single kind is used, which is null when blank.
                    if (kind != null && kind.IndexOf(',') >= 0)
                        query.Kinds = kind.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
                    else query.Kind = kind;
                    long total;
                    // total is filled through the out parameter and sent alongside the items.
                    var objects = ObjectRepository.Search(query, out total);
                    return JsonOk(new { items = objects.Select(ObjectVm.From), total });
                }

                case "perf":
                {
                    // A missing seriesId reads as 0 and is looked up like any other id.
                    int seriesId = PulseJson.Int(cfg, "seriesId", 0);
                    var series = PerfRepository.Get(seriesId);
                    // A missing or out-of-scope series draws an empty card rather than an error.
                    if (series == null || !InScope(series.ObjectId))
                        return JsonOk(new { config = (object)null, series = new object[0] });
                    // The touch runs only after the scope check has passed, so a series the viewer
                    // cannot see is never touched.
                    PerfRepository.Touch(new long[] { seriesId });
                    // The owning object may not be found; the card then gets an empty display name
                    // instead of failing.
                    var obj = ObjectRepository.Get(series.ObjectId);
                    Pulse.Data.PerfStitch.Plan plan;
                    // StitchedPoints fills plan through the out parameter. That same plan is
                    // passed with the points to PerfAnswer, so the two must come from this one
                    // call.
                    var points = StitchedPoints(series, ChartHours(cfg), null, null, out plan);
                    return JsonOk(PerfAnswer(series, obj != null ? obj.DisplayName : "", points, plan));
                }

                case "host-chart":
                {
                    // The chips from the config are resolved against the viewer's scope; 20 is
                    // passed as the third argument.
                    var hosts = HostScope.Resolve(HostScope.ChipsFrom(cfg), scope, 20);
                    // The instances flag is true only for the exact string "all"; the default
                    // "total" and any other value give false.
                    return JsonOk(HostChartCard(hosts, PulseJson.Str(cfg, "counter", ""),
                        PulseJson.Str(cfg, "instances", "total") == "all", ChartHours(cfg)));
                }

                case "group-health":
                {
                    // "apps" skips the group branch and "groups" skips the second query. Any other
                    // value, including the default "all", runs both, with groups first in the
                    // list.
                    string kind = PulseJson.Str(cfg, "kind", "all");
                    var tiles = new List<object>();
                    var searched = new List<ScomObject>();
                    if (kind != "apps")
                    {
                        var keys = SettingsRepository.GetList("Health.KeyGroups");
                        // When no key groups are configured, the first 24 groups are
                        // used instead. Either way the list is cut down to the groups this viewer
                        // may see.
                        var keyed = keys.Count > 0
                            ? ObjectRepository.ByIds(keys)
                            : ObjectRepository.Groups(true).Take(24).ToList();
                        // keyed holds at most 24 groups only in the fallback branch. Configured
                        // key groups are all fetched before the visibility filter.
                        searched.AddRange(VisibleGroups(keyed));
                    }
                    if (kind != "groups")
                        searched.AddRange(ObjectRepository.Search(new ObjectQuery { Kind = "da", Sort = "health", Limit = 24, Scope = scope }, out long _));
                    // One GROUP BY for the whole key-system row instead of one query per tile.
                    var batched = HomeController.BatchSummaries
                        ? ObjectRepository.SummariesByGroup(searched, scope)
                        : searched.Select(g => ObjectRepository.SummaryByGroup(g.Id, g.DisplayName, scope)).ToList();
                    // Tiles keep the order of the summaries. An empty searched list gives an empty
                    // items array.
                    foreach (var s in batched)
                        tiles.Add(HealthTileVm.From(s));
                    return JsonOk(new { items = tiles });
                }

                case "state-changes":
                {
                    int limit = Math.Max(3, Math.Min(PulseJson.Int(cfg, "limit", 10), 50));
                    return JsonOk(new { items = ObjectRepository.RecentStateChanges(limit, PulseJson.Bool(cfg, "degradationsOnly", true), scope).Select(StateChangeVm.From) });
                }

                case "attention":
                {
                    // Read on every attention request, whether or not a group is given.
                    var service = ServiceStatus.Read();
                    long critical, warning, unhealthy, total, inMaint;
                    // With a group, alert counts come from a one-row search of that group. Object
                    // health comes from the group's summary: for example, 3 critical and 4 warning
                    // objects give unhealthy = 7.
                    if (!string.IsNullOrEmpty(groupId))
                    {
                        var page = AlertRepository.Search(new AlertQuery { GroupId = groupId, Scope = scope, Limit = 1 });
                        critical = page.Critical; warning = page.Warning;
                        // The summary needs a display name; if the group is not found, its id is
                        // used instead.
                        var group = ObjectRepository.Get(groupId);
                        var s = ObjectRepository.SummaryByGroup(groupId, group != null ? group.DisplayName : groupId, scope);
                        unhealthy = s.Critical + s.Warning; total = s.Total; inMaint = s.InMaintenance;
                    }
                    else
                    {
                        // One count over the store's open alerts.
                        var counts = AlertRepository.OpenCounts(scope);
                        // Open counts are keyed by severity. This code reads 2 as critical and 1
                        // as warning, and a missing key counts as 0.
                        critical = counts.ContainsKey(2) ? counts[2] : 0;
                        warning = counts.ContainsKey(1) ? counts[1] : 0;
                        unhealthy = 0; total = 0; inMaint = 0;
                        // The three kinds are summed. For example, computer (2 critical, 1
                        // warning, 50 total) plus unix (0, 2, 10) plus da (1, 0, 5) give unhealthy
                        // = 6 and total = 65.
                        var probeKinds = new[] { "computer", "unix", "da" };
                        // The HomeController flag chooses one batched call for all three kinds or
                        // one SummaryByKind call per kind inside the loop.
                        var summaries = HomeController.BatchKinds
                            ? ObjectRepository.SummariesByKind(probeKinds, scope)
                            : null;
                        foreach (var kind in probeKinds)
                        {
                            var s = summaries == null ? ObjectRepository.SummaryByKind(kind, kind, scope) : summaries[kind];
                            unhealthy += s.Critical + s.Warning; total += s.Total; inMaint += s.InMaintenance;
                        }
                    }
                    long raisedSinceVisit = lastVisit.HasValue ? AlertRepository.CountRaisedSince(lastVisit.Value, scope) : 0;
                    // upcomingMaintenance and objects are read from their repositories without the
                    // scope filter, unlike the counts above. The sync times are formatted through
                    // Db.Fmt.
                    return JsonOk(new
                    {
                        openCritical = critical, openWarning = warning,
                        unhealthy, total, inMaintenance = inMaint,
                        upcomingMaintenance = MaintenanceRepository.NativeUpcomingCount(),
                        sinceLastVisit = raisedSinceVisit,
                        objects = ObjectRepository.Count(),
                        groupId = groupId ?? "",
                        service = new { state = service.State, isHealthy = service.IsHealthy, detail = service.Detail,
                            managementGroup = service.ManagementGroup, alertLastSync = Db.Fmt(service.AlertLastSync), objectLastSync = Db.Fmt(service.ObjectLastSync) }
                    });
                }

                case "infra-tiles":
                    {
                        string show = PulseJson.Str(cfg, "show", "all");
                        // Rows are filtered on their kind field. "infra" keeps every tile that is
                        // not a group, "groups" keeps only group tiles, and any other value keeps
                        // all.
                        var rows = HomeController.BuildTiles(scope);
                        if (show == "infra") rows = rows.Where(t => t.kind != "group").ToList();
                        else if (show == "groups") rows = rows.Where(t => t.kind == "group").ToList();
                        return JsonOk(new { tiles = rows, isAdmin = CurrentUser.IsAdmin });
                    }

                case "alert-volume":
                    {
                        // Hours are clamped into 1..336. For example, 0 becomes 1 and 500 becomes
                        // 336.
                        int vHours = Math.Max(1, Math.Min(PulseJson.Int(cfg, "hours", 24), 336));
                        var vRows = AlertRepository.VolumeByHour(vHours, scope);
                        // The three totals are sums over the same rows as the hourly array, so
                        // they always agree with it.
                        return JsonOk(new
                        {
                            hours = vHours, hourly = vRows.Select(v => new { key = v.Key, n = v.Count, critical = v.Count2, monitor = v.Count3 }),
                            critical = vRows.Sum(v => v.Count2), monitor = vRows.Sum(v => v.Count3), total = vRows.Sum(v => v.Count)
                        });
                    }

                case "maintenance":
                    {
                        // The limit defaults to 8 and is clamped into 3..50.
                        int mLimit = Math.Max(3, Math.Min(PulseJson.Int(cfg, "limit", 8), 50));
                        var windows = ObjectRepository.ActiveMaintenance(mLimit);
                        // The limit is applied before this filter, so a scoped user can receive
                        // fewer windows than requested.
                        if (CurrentUser.IsScoped)
                        {
                            // Each window's object is checked on its own: it is kept only when
                            // CountInScope for that single id returns 1.
                            var visible = new HashSet<string>(windows.Select(w => w.ObjectId).Where(oid => ObjectRepository.CountInScope(new[] { oid }, scope) == 1));
                            windows = windows.Where(w => visible.Contains(w.ObjectId)).ToList();
                        }
                        return JsonOk(new
                        {
                            windows = windows.Select(w => new { objectId = w.ObjectId, objectName = w.ObjectName, user = w.User,
                                comment = w.Comment, reason = w.Reason, startUtc = Db.Fmt(w.StartUtc), endUtc = Db.Fmt(w.EndUtc) }),
                            upcoming = MaintenanceRepository.NativeUpcomingCount()
                        });
                    }

                case "top-noisy":
                    {
                        // The limit is clamped into 3..50.
                        int nLimit = Math.Max(3, Math.Min(PulseJson.Int(cfg, "limit", 10), 50));
                        // Hours are only raised to at least 1; larger values pass through
                        // unchanged.
                        int nHours = Math.Max(1, PulseJson.Int(cfg, "hours", 24));
                        return JsonOk(new
                        {
                            items = AlertRepository.NoisiestRules(nLimit, nHours, scope).Select(n => new { ruleId = n.Key, name = n.Name, n = n.Count, critical = n.Count2 }),
                        });
                    }

                case "kpis":
                    {
                        // critical and warning come from OpenCounts over the whole scope. The two
                        // searches below also honour groupId.
                        var kpiCounts = AlertRepository.OpenCounts(scope);
                        long kCritical = kpiCounts.ContainsKey(2) ? kpiCounts[2] : 0;
                        long kWarning = kpiCounts.ContainsKey(1) ? kpiCounts[1] : 0;
                        // Only Total is read, so Limit = 1 keeps the item request to a single row.
                        // attention counts unowned alerts; everOpen counts alerts in resolution
                        // state 0.
                        long attention = AlertRepository.Search(new AlertQuery { OnlyUnowned = true, Scope = scope, GroupId = NullIfEmpty(groupId), Limit = 1 }).Total;
                        long everOpen = AlertRepository.Search(new AlertQuery { ResolutionStates = new List<int> { 0 }, Scope = scope, GroupId = NullIfEmpty(groupId), Limit = 1 }).Total;

                        var comps = ObjectRepository.SummaryByKind("computer", "Computers", scope);
                        var linux = ObjectRepository.SummaryByKind("unix", "UNIX", scope);
                        // For example, 100 computers and 20 UNIX hosts give capable = 120. With 10
                        // + 5 unmonitored, monitored = 105. With 80 + 10 healthy, classified = 90,
                        // and coverage below is round(9000 / 105) = 86.
                        int capable = comps.Total + linux.Total;
                        int classified = comps.Healthy + linux.Healthy;
                        int unmonitored = comps.Unmonitored + linux.Unmonitored;
                        int monitored = capable - unmonitored;
                        var hourly = AlertRepository.VolumeByHour(24, scope);
                        // The last row is reported as the last hour. With no rows it is null, and
                        // both pack counts fall back to 0.
                        var latestHour = hourly.LastOrDefault();
                        return JsonOk(new
                        {
                            critical = kCritical, warning = kWarning, attention, everOpen,
                            fleet = new
                            {
                                capable, monitored, unmonitored, classified,
                                inMaintenance = comps.InMaintenance + linux.InMaintenance,
                                coverage = monitored > 0 ? (int)Math.Round(classified * 100.0 / monitored) : 100
                            },
                            lastHour = new
                            {
                                packErrors = latestHour != null ? latestHour.Count2 : 0,
                                packWarnings = latestHour != null ? latestHour.Count3 : 0
                            },
                            hourly = hourly.Select(v => new { key = v.Key, n = v.Count, critical = v.Count2, monitor = v.Count3 })
                        });
                    }

                case "ribbon":
                {
                    // The default "computer,unix" contains a comma, so it takes the Kinds branch.
                    // The limit defaults to 500 and is clamped into 20..1000.
                    string kind = PulseJson.Str(cfg, "kind", "computer,unix");
                    var query = new ObjectQuery { Sort = "health", Limit = Math.Max(20, Math.Min(PulseJson.Int(cfg, "limit", 500), 1000)), Scope = scope, GroupId = NullIfEmpty(groupId) };
                    if (kind.IndexOf(',') >= 0) query.Kinds = kind.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
                    else query.Kind = NullIfEmpty(kind);
                    long total;
                    var objects = ObjectRepository.Search(query, out total);
                    return JsonOk(new { total, items = objects.Select(o => new { id = o.Id, name = o.DisplayName, health = o.HealthState, maintenance = o.InMaintenance }) });
                }

                case "alert-bars":
                {
                    string by = PulseJson.Str(cfg, "by", "owner");
                    // Only these five groupings are accepted. Any other value returns a 400 that
                    // names it.
                    if (by != "owner" && by != "computer" && by != "class" && by != "rule" && by != "obj") return JsonError("Unsupported grouping '" + by + "'.", 400);
                    // The facet limit is clamped into 3..30 and passed as the third argument. The
                    // query's own Limit = 1 only carries scope and group.
                    var rows = AlertRepository.Facets(new AlertQuery { Scope = scope, GroupId = NullIfEmpty(groupId), Limit = 1 }, by, Math.Max(3, Math.Min(PulseJson.Int(cfg, "limit", 8), 30)));
                    return JsonOk(new { by, rows = rows.Select(r => new { key = r.Key, name = r.Name, n = r.Count, critical = r.Count2, monitor = r.Count3 }) });
                }

                case "attention-now":
                {
                    // Selects critical (severity 2) unowned alerts raised more than an hour before
                    // now (UTC), oldest first. The limit is clamped into 3..30.
                    var result = AlertRepository.Search(new AlertQuery
                    {
                        Severities = new List<int> { 2 }, OnlyUnowned = true,
                        RaisedBefore = DateTime.UtcNow.AddHours(-1), Sort = "oldest", Scope = scope, GroupId = NullIfEmpty(groupId),
                        Limit = Math.Max(3, Math.Min(PulseJson.Int(cfg, "limit", 9), 30))
                    });
                    return JsonOk(new { items = result.Items.Select(a => AlertVm.From(a, lastVisit)), total = result.Total });
                }

                case "mg-agents":
                {
                    // Each mg-* and scommgmt-* card checks CanAct before any read and refuses with
                    // 403 and a card-specific message.
                    if (!CurrentUser.CanAct) return JsonError("Agent health cards read the agent estate, which is visible to operators.", 403);
                    return JsonOk(MgAgentsCard(Math.Max(3, Math.Min(PulseJson.Int(cfg, "limit", 8), 50)), PulseJson.Bool(cfg, "showPending", true), scope));
                }

                case "mg-infra":
                {
                    if (!CurrentUser.CanAct) return JsonError("Monitoring infrastructure cards read the management servers and pools, which are visible to operators.", 403);
                    return JsonOk(MgInfraCard(PulseJson.Bool(cfg, "showPools", true), PulseJson.Bool(cfg, "showConnectors", false), PulseJson.Bool(cfg, "showService", true), scope));
                }

                case "mg-kpis":
                {
                    if (!CurrentUser.CanAct) return JsonError("Management group KPI cards read the agent estate and the platform's self-monitoring, which are visible to operators.", 403);
                    return JsonOk(MgKpisCard(scope));
                }

                case "mg-servers":
                {
                    if (!CurrentUser.CanAct) return JsonError("Management server cards read the monitoring infrastructure, which is visible to operators.", 403);
                    // mg-servers clamps its limit into 1..50, not 3..50 like most list cards.
                    return JsonOk(MgServersCard(PulseJson.Str(cfg, "counters", ""),
                        Math.Max(1, Math.Min(PulseJson.Int(cfg, "limit", 10), 50)), scope));
                }

                case "scommgmt-kpis":
                {
                    if (!CurrentUser.CanAct) return JsonError("SCOM Management cards read the agent estate's configuration, which is visible to operators.", 403);
                    return JsonOk(ScomMgmtKpisCard(scope));
                }

                case "scommgmt-rollup":
                {
                    if (!CurrentUser.CanAct) return JsonError("SCOM Management cards read the agent estate's configuration, which is visible to operators.", 403);
                    // The rollup class defaults to "agent"; blank property names are passed
                    // through as "".
                    return JsonOk(ScomMgmtRollupCard(PulseJson.Str(cfg, "cls", "agent"),
                        PulseJson.Str(cfg, "prop", ""), PulseJson.Str(cfg, "prop2", ""),
                        Math.Max(3, Math.Min(PulseJson.Int(cfg, "limit", 12), 50)), scope));
                }

                case "scommgmt-certs":
                {
                    if (!CurrentUser.CanAct) return JsonError("SCOM Management cards read the agent estate's configuration, which is visible to operators.", 403);
                    // Certificates allow up to 100 rows, with a default of 12.
                    return JsonOk(ScomMgmtCertsCard(Math.Max(3, Math.Min(PulseJson.Int(cfg, "limit", 12), 100)), scope));
                }

                case "scommgmt-fleet":
                {
                    if (!CurrentUser.CanAct) return JsonError("SCOM Management cards read the agent estate's configuration, which is visible to operators.", 403);
                    return JsonOk(ScomMgmtFleetCard(Math.Max(1, Math.Min(PulseJson.Int(cfg, "limit", 30), 100)), scope));
                }

                // The technology cards from here to deepsql-instances have no role check. They
                // rely on the scope passed to each builder, and their limits are clamped into
                // 1..100 with a default of 20.
                case "win-kpis":
                    return JsonOk(WinKpisCard(scope));

                case "win-servers":
                    return JsonOk(WinServersCard(PulseJson.Str(cfg, "counters", ""),
                        Math.Max(1, Math.Min(PulseJson.Int(cfg, "limit", 20), 100)), NullIfEmpty(groupId), scope));

                case "ad-kpis":
                    return JsonOk(AdKpisCard(scope));

                case "ad-dcs":
                    return JsonOk(AdDcsCard(PulseJson.Str(cfg, "counters", ""),
                        Math.Max(1, Math.Min(PulseJson.Int(cfg, "limit", 20), 100)),
                        PulseJson.Bool(cfg, "showComponents", true), NullIfEmpty(groupId), scope));

                case "dns-kpis":
                    return JsonOk(DnsKpisCard(scope));

                case "dns-servers":
                    return JsonOk(DnsServersCard(PulseJson.Str(cfg, "counters", ""),
                        Math.Max(1, Math.Min(PulseJson.Int(cfg, "limit", 20), 100)),
                        PulseJson.Bool(cfg, "showZones", true), NullIfEmpty(groupId), scope));

                case "iis-kpis":
                    return JsonOk(IisKpisCard(scope));

                case "iis-servers":
                    return JsonOk(IisServersCard(PulseJson.Str(cfg, "counters", ""),
                        Math.Max(1, Math.Min(PulseJson.Int(cfg, "limit", 20), 100)),
                        PulseJson.Bool(cfg, "showSites", true), PulseJson.Bool(cfg, "showPools", true),
                        NullIfEmpty(groupId), scope));

                case "unix-kpis":
                    return JsonOk(UnixKpisCard(scope));

                case "unix-hosts":
                    return JsonOk(UnixHostsCard(PulseJson.Str(cfg, "counters", ""),
                        Math.Max(1, Math.Min(PulseJson.Int(cfg, "limit", 20), 100)),
                        PulseJson.Bool(cfg, "showMounts", true), NullIfEmpty(groupId), scope));

                case "sql-kpis":
                    return JsonOk(SqlKpisCard(scope));

                case "sql-instances":
                    // The SQL and deep SQL instance cards are the only server-list cards here that
                    // take no groupId.
                    return JsonOk(SqlInstancesCard(PulseJson.Str(cfg, "counters", ""),
                        Math.Max(1, Math.Min(PulseJson.Int(cfg, "limit", 20), 100)),
                        PulseJson.Bool(cfg, "showDatabases", true), scope));

                case "deepsql-kpis":
                    return JsonOk(DeepSqlKpisCard(scope));

                case "deepsql-instances":
                    return JsonOk(DeepSqlInstancesCard(PulseJson.Str(cfg, "counters", ""),
                        Math.Max(1, Math.Min(PulseJson.Int(cfg, "limit", 20), 100)),
                        PulseJson.Bool(cfg, "showDatabases", true), scope));

                case "counter-profile":
                {
                    // One pinned object or built from a class.
                    string profileOid = NullIfEmpty(PulseJson.Str(cfg, "objectId", ""));
                    // A pinned object outside the viewer's scope is answered with a 200 carrying
                    // an error field, not a JsonError status.
                    if (profileOid != null && !InScope(profileOid))
                        return JsonOk(new { error = "The configured object is outside your scope." });
                    // The limit is clamped into 3..30 and hours into 1..168.
                    return JsonOk(CounterProfileCard(PulseJson.Str(cfg, "classId", ""),
                        NullIfEmpty(groupId), PulseJson.Str(cfg, "counter", ""),
                        profileOid,
                        Math.Max(3, Math.Min(PulseJson.Int(cfg, "limit", 15), 30)),
                        Math.Max(1, Math.Min(PulseJson.Int(cfg, "hours", 24), 168)),
                        scope));
                }

                case "tasks":
                {
                    // Requires CanAct first; the pinned-object scope check then follows the
                    // counter-profile pattern.
                    if (!CurrentUser.CanAct) return JsonError("Task cards run agent tasks and read task output, which is operator work.", 403);
                    string tOid = NullIfEmpty(PulseJson.Str(cfg, "objectId", ""));
                    if (tOid != null && !InScope(tOid))
                        return JsonOk(new { error = "The configured object is outside your scope." });
                    // A class given by id wins; otherwise it is looked up by name.
                    string tClass = PulseJson.Str(cfg, "classId", "");
                    // A whitespace-only classId counts as missing. If the name lookup finds
                    // nothing, tClass keeps its original value.
                    if (string.IsNullOrWhiteSpace(tClass))
                    {
                        var byName = NullIfEmpty(PulseJson.Str(cfg, "className", ""));
                        if (byName != null)
                        {
                            var resolved = CatalogRepository.GetClassByName(byName);
                            if (resolved != null) tClass = resolved.Id;
                        }
                    }
                    // The current user's TaskIds are passed with the class, group, object and mp
                    // filters.
                    return JsonOk(TasksCard(tClass, NullIfEmpty(groupId), tOid,
                        NullIfEmpty(PulseJson.Str(cfg, "mp", "")),
                        Math.Max(1, Math.Min(PulseJson.Int(cfg, "limit", 20), 50)), scope,
                        CurrentUser.TaskIds));
                }

                case "top-counter":
                    // Only the exact string "asc" sorts ascending; the default and any other value
                    // sort descending. Hours are clamped into 1..168.
                    return JsonOk(TopCounterCard(PulseJson.Str(cfg, "classId", ""),
                        NullIfEmpty(groupId), PulseJson.Str(cfg, "counter", ""),
                        PulseJson.Str(cfg, "dir", "desc") == "asc",
                        Math.Max(3, Math.Min(PulseJson.Int(cfg, "limit", 10), 50)),
                        PulseJson.Bool(cfg, "spark", true),
                        Math.Max(1, Math.Min(PulseJson.Int(cfg, "hours", 24), 168)),
                        PulseJson.Bool(cfg, "byInstance", false), scope));

                case "sql":
                    // Only admins may run a custom SQL card; anyone else gets a 403 before the
                    // query text is read.
                    if (!CurrentUser.IsAdmin)
                        return JsonError("Custom SQL cards are admin-only.", 403);
                    return JsonOk(RunReadOnlySql(PulseJson.Str(cfg, "sql", "")));

                // These three types need no server data here and only answer ok = true.
                case "text":
                    return JsonOk(new { ok = true });

                case "alerts":
                    return JsonOk(new { ok = true });

                case "state":
                    return JsonOk(new { ok = true });

                default:
                    // The rejected type is echoed in the message, including "" when none was
                    // given.
                    return JsonError("Unknown card type '" + type + "'.", 400);
            }
        }
    }
}
