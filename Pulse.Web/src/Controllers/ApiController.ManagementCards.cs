using Pulse.Data;
using Pulse.Web.Infrastructure;
using Pulse.Web.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Web.Configuration;
using System.Web.Mvc;

namespace Pulse.Web.Controllers
{
    /// <summary>Browser ↔ server DTO surface.</summary>
    public partial class ApiController : PulseController
    {
        private static string NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

        /// <summary>Tile target resolution shared by the dashboard builder + the refresh endpoint. Targets may be
        /// prefixed "class:", "prefix:", "group:" or "kind:" (bare/unknown ⇒ kind). scope may be null (SCOM home =
        /// world) or a ScopeFilter (tile state then matches whatever the page's Id-mode switch shows).</summary>
        public static object HealthTileFor(string target, string label, ScopeFilter scope)
        {
            // The split is limited to 2 parts, so a key may itself contain ':'. For example,
            // "group:a:b" gives mode "group" and key "a:b".
            var parts = (target ?? "").Split(new[] { ':' }, 2);
            var mode  = parts.Length == 2 ? parts[0] : "kind";
            // With no colon, the whole target is the key in kind mode. A null target stays null
            // here, because only the split uses the "" fallback.
            var key   = parts.Length == 2 ? parts[1] : target;

            HealthSummary sum;
            switch (mode)
            {
                case "class":     sum = ObjectRepository.SummaryByClass(key, label ?? key, scope); break;
                case "prefix":    sum = ObjectRepository.SummaryByClassPrefix(key, label ?? key, scope); break;
                case "group":
                    // the group's display name is the label fallback
                    var grp = ObjectRepository.Get(key);
                    // Scoped visitors may only observe tiles for groups in their own scope tree — anything else renders as a
                    // non-clickable grey reading. CountInScope is the fallback for ids missing from the loaded group set.
                    if (scope != null && scope.IsScoped
                        && !scope.AllGroupIds().Contains(key, System.StringComparer.OrdinalIgnoreCase)
                        && ObjectRepository.CountInScope(new[] { key }, scope) != 1)
                    {
                        sum = new HealthSummary { Key = key, Label = label ?? key, Kind = "group", TargetId = key };
                    }
                    else
                    {
                        sum = ObjectRepository.SummaryByGroup(key, label ?? (grp != null ? grp.DisplayName : key), scope);
                    }
                    break;
                default:          sum = ObjectRepository.SummaryByKind(key, label ?? key, scope); break;
            }
            return HealthTileVm.From(sum);
        }

        // ─────────── management-server lifecycle cards (extended Status page) ───────────

        /// <summary>Agents in management: estate tallies + the worst few by health, each row carrying its backing
        /// HOST's ObjectId (agents hang off hosts, not off the Health Service — see AdminRepository.WorstAgents). When
        /// showPending, also the manual-install pending queue (the actionable "needs approval" view). scope: tenant view.</summary>
        internal static object MgAgentsCard(int limit, bool showPending, ScopeFilter scope = null)
        {
            var c = AdminRepository.AgentHealthCounts(scope);
            // This applies to scoped views only. An unscoped ScopeFilter, or a null one, keeps the
            // caller's choice.
            if (scope != null && scope.IsScoped) showPending = false;   // estate-wide queue is meaningless to a tenant view
            return new
            {
                total = c.Total, healthy = c.Healthy, warning = c.Warning, critical = c.Critical, grey = c.Grey, pending = c.Pending,
                worst = AdminRepository.WorstAgents(limit, scope).Select(a => new { id = a.Id, name = a.Name, server = a.PrimaryServer, health = a.HealthState, grey = a.Grey, avail = a.Available, hostId = a.HostObjectId }),
                pendingList = showPending
                    ? AdminRepository.PendingAgents().Select(p => new { id = p.Id, name = p.Name, type = p.Type, server = p.ManagementServer, time = Db.Fmt(p.Time) })
                    : null
            };
        }

        /// <summary>Server infrastructure: server objects + the backing computer hosts (hostId enables the per-server
        /// Last-10-alerts drill-down), pools, connectors, client-service health. scope = visitor's slice.</summary>
        internal static object MgInfraCard(bool showPools, bool showConnectors, bool showService, ScopeFilter scope = null)
        {
            var st = ServiceStatus.Read();
            return new
            {
                servers = AdminRepository.InfrastructureServers(scope).Select(s => new { name = s.Name, kind = s.Kind, health = s.HealthState, avail = s.Available, hostId = s.ObjectId }),
                pools = showPools ? AdminRepository.ResourcePools().Select(p => new { id = p.Id, name = p.DisplayName, dynamic = p.IsDynamic, members = (p.Members ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length }) : null,
                connectors = showConnectors ? AdminRepository.Connectors().Where(x => !x.IsInternal).Select(x => new { name = x.DisplayName, ready = x.Initialized }) : null,
                service = showService ? new { state = st.State, healthy = st.IsHealthy, detail = st.Detail, group = st.ManagementGroup, mgmtServer = st.ManagementServer, heartbeat = Db.Fmt(st.Heartbeat), alertSync = Db.Fmt(st.AlertLastSync), objSync = Db.Fmt(st.ObjectLastSync), catSync = Db.Fmt(st.CatalogLastSync) } : null
            };
        }

        /// <summary>Compact state chip for one OpsMgr DB service class: worst-health instance's health + avail +
        /// ObjectId (ObjectId powers the chip's last-10-alerts click-through); null when no instance is indexed.</summary>
        private static object OmServiceChip(string className, ScopeFilter scope)
        {
            long total;
            // Sort "health" with Limit 1 picks the worst-health instance, so the chip reflects the
            // worst instance of the class.
            var o = ObjectRepository.Search(new ObjectQuery { ClassName = className, Scope = scope, Sort = "health", Limit = 1 }, out total).FirstOrDefault();
            return o == null ? null : new { health = o.HealthState, name = o.DisplayName, objectId = o.Id, avail = o.IsAvailable };
        }

        /// <summary>The "Operations Manager (platform)" role: the management server object set, agents in management,
        /// critical/warning counts of open alerts on the platform classes, the DB watcher / data-access / config
        /// services' state, the top "Send Queue % Used" reading and the client service's state + last syncs.
        /// scope = visitor restriction (null = SCOM home = estate-wide).</summary>
        internal static object MgKpisCard(ScopeFilter scope)
        {
            var mgmt   = ObjectRepository.SummaryByClass(OmMsClassName, "Management servers", scope);
            var agents = AdminRepository.AgentHealthCounts(scope);
            // open alerts on the platform class patterns
            var page   = AlertRepository.Search(new AlertQuery { State = "open", ClassLikes = OmPlatformClassLikes, Scope = scope, Limit = 1 });
            // top Send Queue % Used across the health services
            var sq     = ObjectRepository.TopByCounter(new ObjectQuery { ClassId = OmHealthServiceClassId, Scope = scope }, "Send Queue % Used", false, 1).FirstOrDefault();
            var svc    = ServiceStatus.Read();
            return new
            {
                // the framework's tile shape — shared with the refresh endpoint and every custom tile
                managementServers = HealthTileVm.From(mgmt),
                mgmtServerClassId = OmMsClassId,   // client-side subscribeCounter handle for the ms-queue sparkline targets
                agents = new { total = agents.Total, healthy = agents.Healthy, warning = agents.Warning, critical = agents.Critical, grey = agents.Grey, pending = agents.Pending },
                critical = page.Critical, warning = page.Warning,
                dbWatcher = OmServiceChip(OmDbWatcherClass, scope), dwWatcher = OmServiceChip(OmDwWatcherClass, scope),
                dataAccess = OmServiceChip(OmDasClass, scope), configService = OmServiceChip(OmConfigClass, scope),
                sendQueueTop = sq == null ? null : new { value = Math.Round(sq.Value.Value, 1), label = sq.Name, objectId = sq.ObjectId, at = Db.Fmt(sq.At) },
                service = new { state = svc.State, healthy = svc.IsHealthy, alertSync = Db.Fmt(svc.AlertLastSync), objSync = Db.Fmt(svc.ObjectLastSync) }
            };
        }

        /// <summary>The "Management servers" custom widget: the server rows (management servers and other
        /// infrastructure servers, limited to `limit`), each with its agent count and a sparkline per configured counter
        /// (default: "Send Queue % Used", "Workflow Count", "Bind Data Source Item Incoming Rate", "Bind Data Source
        /// Item Drop Rate"), plus the names of the management servers among them. All respect the tenant scope.</summary>
        internal static object MgServersCard(string countersCsv, int limit, ScopeFilter scope)
        {
            var counters = SplitCsv(string.IsNullOrWhiteSpace(countersCsv) ? "Send Queue % Used,Workflow Count,Bind Data Source Item Incoming Rate,Bind Data Source Item Drop Rate" : countersCsv);
            // OrderBy on 0/1 puts management servers first, and other servers
            // follow them. Within each kind, the worst health (highest HealthState) comes first,
            // then servers are ordered by name. Take(limit) is applied after sorting, so servers
            // at the tail of this order are cut.
            var servers  = AdminRepository.InfrastructureServers(scope).OrderBy(s => s.Kind == "ManagementServer" ? 0 : 1)
                                          .ThenBy(s => -s.HealthState).ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase).Take(limit).ToList();
            // Only management-server rows get counter series. Other rows fall through to null
            // entries in c.
            var ids = servers.Where(s => s.Kind == "ManagementServer").Select(s => s.ObjectId).ToList();
            var byPrimary  = AdminRepository.AgentCountsByPrimary(scope);                 // one query → whatever `take` needs
            // byCounter is keyed by the strings from SplitCsv, and ToDictionary throws if the same
            // counter name appears twice in countersCsv.
            var byCounter  = counters.ToDictionary(c => c, c => AdminRepository.PerformanceSeriesByCounter(ids, c, 56));
            var series     = byCounter.Values.SelectMany(d => d.Values).ToList();
            // Touch runs before SamplesFor so that these row ids are registered with the sampler.
            // On the first call they may still have no samples, and the sparkline receives null.
            PerfRepository.Touch(series.Select(x => x.ManagedEntityRowId));   // piggyback-register sparkline targets for the sampler
            // ONE query for every row's sparkline
            var sparks = PerfRepository.SamplesFor(series.Select(s => s.ManagedEntityRowId), DateTime.UtcNow.AddHours(-24));
            var rows    = servers.Select(s => new
            {
                t = s.Kind == "ManagementServer" ? "s" : "v", h = s.HealthState, avail = s.Available, name = s.Name, objectId = s.ObjectId,
                agents = byPrimary.TryGetValue(s.Name, out var n) ? n : 0,
                c = counters.Select(cn => byCounter[cn].TryGetValue(s.ObjectId, out var ps) && ps != null ? CounterVm.From(ps, sparks.TryGetValue(ps.ManagedEntityRowId, out var sm) ? sm : null, scope) : null).ToList()
            }).ToList();
            // This matches the management-server rows from ids, so primaries is ordered the same
            // way as rows.
            var primaries = servers.Where(s => ids.Contains(s.ObjectId)).Select(s => s.Name).ToList();
            return new
            {
                counterNames = counters.Select(BareCounter).ToList(), rows,
                serverCount = (long)servers.Count,
                primaries
            };
        }

        /// <summary>The "SCOM.Management" role: SCOM agents classed by management type (SCOM.Management.Agent.Class);
        /// not seeded when the management pack isn't installed (read the setup + GitHub instead).
        /// Health summaries with scope applied (visitor-restricted or estate-wide when unrestricted).</summary>
        internal static object ScomMgmtKpisCard(ScopeFilter scope)
        {
            // Only this role card checks for the pack up front. The rollup card checks coverage
            // first.
            if (!CatalogRepository.HasManagementPack("SCOM.Management"))
                return new { notInstalled = true, github = MgmtGitHub };
            var agentQ  = MgmtQuery("agent", scope);
            var serverQ = MgmtQuery("server", scope);
            var agents  = ObjectRepository.SummaryByClass(MgmtAgentClass, "Agents", scope);
            var servers = ObjectRepository.SummaryByClass(MgmtServerClass, "Management servers", scope);
            // version currency — coverage and value distribution of the agents' AgentVersion property
            long agentsCovered, agentsAll; DateTime? verAsOf;
            ObjectRepository.PropCoverage(agentQ, "AgentVersion", out agentsCovered, out agentsAll, out verAsOf);
            var dist   = ObjectRepository.PropValueCounts(agentQ, "AgentVersion", null, 40);
            // The sort is by Version, not string, so 10.19.x ranks above 10.2.x. Buckets that fail
            // to parse are dropped from this ranking but still count toward distinct.
            var parsed = dist.Select(b => new { b, v = ParseMgmtVersion(b.Value) }).Where(x => x.v != null).OrderByDescending(x => x.v).ToList();
            var newest = parsed.FirstOrDefault();
            // Buckets are compared by parsed Version rather than by text, so "10.19.10050.0" and
            // "10.19.10050.0 extra" both count toward onNewest. Unparseable buckets never match.
            long onNewest = newest == null ? 0 : dist.Where(b => ParseMgmtVersion(b.Value)?.CompareTo(newest.v) == 0).Sum(b => b.Count);
            // cert expiry — one property scan, categorised in memory
            var rows   = ObjectRepository.PropList(MgmtQuery("both", scope), "CertExpires", "ne", "", 2000)
                .Select(r => new { r, d = ParseMgmtDate(r.Value) }).ToList();
            var today  = DateTime.UtcNow.Date;
            // Dates are compared as calendar days against the UTC date. A certificate dated today
            // counts as "soon", not expired. The window is inclusive at 30 days out.
            int certExpired = rows.Count(x => x.d.HasValue && x.d.Value < today);
            int certSoon    = rows.Count(x => x.d.HasValue && x.d.Value >= today && x.d.Value <= today.AddDays(30));
            // This includes values the date parsers reject, such as "NotFound", because PropList
            // already filters out empty values.
            int certUnknown = rows.Count(x => !x.d.HasValue);
            var certSoonest = rows.Where(x => x.d.HasValue).OrderBy(x => x.d.Value).FirstOrDefault();
            // security posture
            long tlsCovered, tlsAll; DateTime? tlsAsOf;
            ObjectRepository.PropCoverage(serverQ, "TLS12Enforced", out tlsCovered, out tlsAll, out tlsAsOf);
            long tlsTrue   = ObjectRepository.CountPropWhere(serverQ, "TLS12Enforced", "eq", "True");
            long adInt     = ObjectRepository.CountPropWhere(agentQ, "ADIntEnabled", "eq", "True");
            long failAll; DateTime? failAsOf;
            ObjectRepository.PropCoverage(agentQ, "FailoverList", out _, out failAll, out failAsOf);
            // The "ne" operator against "" counts agents whose FailoverList is set, exposed as
            // withFailover.
            long failSet   = ObjectRepository.CountPropWhere(agentQ, "FailoverList", "ne", "");
            long blocked   = ObjectRepository.CountPropWhere(MgmtQuery("both", scope), "Connection", "like", "%Blocked%");
            // spotlight — agent health tallies + open alert counts for the mgmt-agent class patterns
            var hc = AdminRepository.AgentHealthCounts(scope);
            var page = AlertRepository.Search(new AlertQuery { State = "open", ClassLikes = MgmtClassLikes, Scope = scope, Limit = 1 });
            return new
            {
                // framework tile shapes — shared with refresh + custom tiles
                agents = HealthTileVm.From(agents), managementServers = HealthTileVm.From(servers),
                versionDate = Db.Fmt(verAsOf),
                agentVersion = new { total = agentsAll, covered = agentsCovered, distinct = dist.Count, onNewest,
                                     newest = newest == null ? null : newest.b.Value },
                certs = new { total = rows.Count, expired = certExpired, soon = certSoon, unknown = certUnknown,
                              soonest = certSoonest == null ? null : new { agent = certSoonest.r.Name, objectId = certSoonest.r.ObjectId, date = Db.Fmt(certSoonest.d.Value), daysOut = (int)(certSoonest.d.Value - today).TotalDays } },
                security = new { tlsEnforced = tlsTrue, tlsSetting = tlsAll, coverage = tlsCovered },
                adDiscovery = new { enabled = adInt, total = failAll },
                failover = new { withFailover = failSet, coverage = failAll, blocked },
                spotlight = new { total = hc.Total, grey = hc.Grey, pending = hc.Pending },
                critical = page.Critical, warning = page.Warning
            };
        }

        /// <summary>The "SCOM.Management" custom widget — a property-backed Top-N value breakdown, optionally
        /// split by a second property (class/prop/prop2/limit).</summary>
        internal static object ScomMgmtRollupCard(string cls, string prop, string prop2, int limit, ScopeFilter scope)
        {
            if (string.IsNullOrWhiteSpace(prop)) return new { blank = "Configure this card: pick a property to roll up." };
            var q = MgmtQuery(cls, scope);
            // coverage first; nothing covered AND the pack not imported → install steer card
            long covered, all; DateTime? asOf;
            ObjectRepository.PropCoverage(q, prop, out covered, out all, out asOf);
            // The install steer is shown only when nothing is covered. If some objects already
            // carry the property, the breakdown is returned even if the pack check fails.
            if (covered == 0 && !CatalogRepository.HasManagementPack("SCOM.Management"))
                return new { notInstalled = true, github = MgmtGitHub };
            // The limit is clamped to between 3 and 50. For example, 0 becomes 3 and 200 becomes
            // 50.
            var top = ObjectRepository.PropValueCounts(q, prop, string.IsNullOrWhiteSpace(prop2) ? null : prop2, Math.Max(3, Math.Min(limit, 50)));
            return new { cls, prop, prop2,
                items = top.Select(b => new { value = b.Value, count = b.Count }).ToList(),
                coverage = covered, total = all, date = Db.Fmt(asOf) };
        }

        // ───────────── helpers ─────────────

        /// <summary>"server" → management server class, "both" → the base class, anything else → the agent class.</summary>
        private static ObjectQuery MgmtQuery(string cls, ScopeFilter scope)
        {
            // An unknown cls, including null, falls back to the agent class.
            var className = cls == "server" ? MgmtServerClass : cls == "both" ? MgmtBaseClass : MgmtAgentClass;
            return new ObjectQuery { ClassName = className, Scope = scope };
        }

        /// <summary>Property dates are parsed in the current culture first; invariant then en-US parse are backstops.
        /// "NotFound" = no certificate found → treated as no value.</summary>
        internal static DateTime? ParseMgmtDate(string s)
        {
            if (string.IsNullOrWhiteSpace(s) || s.Equals("NotFound", StringComparison.OrdinalIgnoreCase)) return null;
            DateTime d;
            // Culture order matters for ambiguous day/month text. "03/04/2025" follows the current
            // culture and is only read as en-US when the earlier parses fail. Time of day is
            // dropped.
            if (DateTime.TryParse(s, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out d)) return d.Date;
            if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d)) return d.Date;
            if (DateTime.TryParse(s, System.Globalization.CultureInfo.GetCultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out d)) return d.Date;
            return null;
        }

        /// <summary>SCOM agent version text (version number, optionally followed by a space and more text) → Version;
        /// unparseable → null.</summary>
        internal static Version ParseMgmtVersion(string s)
        {
            // Only the text before the first space is parsed, so "10.19.10050.0 Latest" yields
            // 10.19.10050.0. A leading space leaves sp at 0, the whole trimmed text is tried, and
            // it fails to parse.
            var t = (s ?? "").Trim(); int sp = t.IndexOf(' '); if (sp > 0) t = t.Substring(0, sp);
            Version v; return Version.TryParse(t, out v) ? v : null;
        }
    }
}
