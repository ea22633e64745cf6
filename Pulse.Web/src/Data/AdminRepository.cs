using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>
    /// The administration inventory the service mirrors from SCOM: agents, pending actions, health services,
    /// notification channels and subscribers, Run As accounts and profiles, resource pools, connectors,
    /// collected events and relationships. Scoped reads keep only rows whose host object is in scope.
    /// </summary>
    public static partial class AdminRepository
    {
        internal static int Int(IDataRecord r, int i)
        {
            // A null column reads as 0. Any stored numeric or numeric text converts with invariant
            // culture, and values outside the int range throw.
            return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        // Rows whose host object is outside the scope are dropped; a null scope keeps every row.
        private static List<T> InScope<T>(List<T> rows, Func<T, string> host, ScopeFilter scope)
        {
            if (scope == null) return rows;
            // Blank hosts are never passed to the filter, and rows with a null or empty host are
            // dropped whenever a scope is given. Each distinct host is checked once, however many
            // rows share it.
            var ok = ObjectRepository.FilterInScope(rows.Select(r => host(r) ?? "").Where(h => h.Length > 0).Distinct(), scope);
            return rows.Where(r => !string.IsNullOrEmpty(host(r)) && ok.Contains(host(r))).ToList();
        }

        // ---------- agents ----------

        public static ScomAgentInfo Agent(string id)
        {
            // A null or empty id returns null without a query.
            if (string.IsNullOrEmpty(id)) return null;
            return Db.Query("SELECT " + ScomAgentInfo.Columns + " FROM ScomAgent WHERE Id = ?1", ScomAgentInfo.Read, id).FirstOrDefault();
        }

        public static long AgentCount()
        {
            return Db.ScalarLong("SELECT COUNT(*) FROM ScomAgent");
        }

        /// <summary>Agents matching the text (name, display name, IP address, primary server), a page of them and the total.
        /// Sort: name (default), health, version or primary.</summary>
        public static List<ScomAgentInfo> Agents(string text, int limit, int offset, out long total, string sort = null, ScopeFilter scope = null)
        {
            var sql = "SELECT " + ScomAgentInfo.Columns + " FROM ScomAgent";
            var args = new List<object>();
            if (!string.IsNullOrWhiteSpace(text))
            {
                // The trimmed text is bound once as ?1 and tested against all four columns.
                args.Add("%" + Db.EscapeLike(text.Trim()) + "%");
                sql += " WHERE Name LIKE ?1 ESCAPE '\\' OR DisplayName LIKE ?1 ESCAPE '\\' OR IPAddress LIKE ?1 ESCAPE '\\' OR PrimaryServer LIKE ?1 ESCAPE '\\'";
            }
            // A null or unknown sort falls back to name order.
            switch ((sort ?? "").ToLowerInvariant())
            {
                // Grey agents come first, then the worst health state.
                case "health": sql += " ORDER BY Grey DESC, HealthState DESC, Name COLLATE NOCASE"; break;
                case "version": sql += " ORDER BY Version, Name COLLATE NOCASE"; break;
                case "primary": sql += " ORDER BY PrimaryServer COLLATE NOCASE, Name COLLATE NOCASE"; break;
                default: sql += " ORDER BY Name COLLATE NOCASE"; break;
            }
            // Scope is applied in memory, so the query has no LIMIT. Paging has to follow the
            // scope filter, or pages would come up short and total would count hidden agents.
            var rows = InScope(Db.Query(sql, ScomAgentInfo.Read, args.ToArray()), a => a.HostObjectId, scope);
            // Total is the in-scope match count before paging, not the table size.
            total = rows.Count;
            return rows.Skip(Math.Max(0, offset)).Take(Math.Max(0, limit)).ToList();
        }

        public static List<ScomAgentInfo> AgentsByIds(IEnumerable<string> ids, out long total)
        {
            // This runs one query per id. Unknown ids are dropped, duplicates stay, no scope is
            // applied, and total is the number found.
            var rows = (ids ?? new string[0]).Select(Agent).Where(a => a != null).ToList();
            total = rows.Count;
            return rows;
        }

        /// <summary>The agent on a computer, by its host object or its name.</summary>
        public static ScomAgentInfo AgentForComputer(string objectId, string name)
        {
            // The ORDER BY puts a host object match ahead of a name match when both hit different
            // agents.
            return Db.Query("SELECT " + ScomAgentInfo.Columns + " FROM ScomAgent WHERE HostObjectId = ?1 OR Name = ?2 COLLATE NOCASE ORDER BY HostObjectId = ?1 DESC LIMIT 1",
                ScomAgentInfo.Read, objectId ?? "", name ?? "").FirstOrDefault();
        }

        /// <summary>Agent counts per primary management server name.</summary>
        public static Dictionary<string, long> AgentCountsByPrimary(ScopeFilter scope)
        {
            var rows = InScope(Db.Query("SELECT " + ScomAgentInfo.Columns + " FROM ScomAgent", ScomAgentInfo.Read), a => a.HostObjectId, scope);
            // Primary server names that differ only in case are counted together, keyed by the
            // first spelling seen.
            return rows.GroupBy(a => a.PrimaryServer, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => (long)g.Count(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Agents by health: grey (not heard from) counts apart from the health states; pending is the approval queue.</summary>
        public static AgentHealthTally AgentHealthCounts(ScopeFilter scope)
        {
            var rows = InScope(Db.Query("SELECT " + ScomAgentInfo.Columns + " FROM ScomAgent", ScomAgentInfo.Read), a => a.HostObjectId, scope);
            return new AgentHealthTally
            {
                Total = rows.Count,
                Grey = rows.Count(a => a.Grey),
                Healthy = rows.Count(a => !a.Grey && a.HealthState == 1),
                Warning = rows.Count(a => !a.Grey && a.HealthState == 2),
                Critical = rows.Count(a => !a.Grey && a.HealthState == 3),
                Pending = scope != null && scope.IsScoped ? 0 : PendingCount()
            };
        }

        /// <summary>The least healthy agents: grey first, then critical, warning, by name.</summary>
        public static List<ScomAgentInfo> WorstAgents(int limit, ScopeFilter scope)
        {
            // Agents that are merely unavailable are also included. After grey and worst health,
            // Available ascending puts unavailable agents (0) ahead of available ones.
            var rows = InScope(Db.Query("SELECT " + ScomAgentInfo.Columns + " FROM ScomAgent WHERE Grey = 1 OR HealthState > 1 OR Available = 0 "
                + "ORDER BY Grey DESC, HealthState DESC, Available, Name COLLATE NOCASE", ScomAgentInfo.Read), a => a.HostObjectId, scope);
            // The limit is taken after the scope filter so a scoped caller still gets up to limit
            // rows.
            return rows.Take(Math.Max(0, limit)).ToList();
        }

        /// <summary>Records the proxy flag the queued change will set, with the job that sets it.</summary>
        public static void SetAgentProxyFlag(string agentId, bool enabled, long jobId)
        {
            // The flag records the value the queued job will apply, not a confirmed state. An
            // unknown agent id updates nothing.
            Db.Execute("UPDATE ScomAgent SET ProxyingEnabled = ?2, ProxyJobId = ?3 WHERE Id = ?1", agentId, enabled, jobId);
        }

        // ---------- pending actions ----------

        private static PendingAgentInfo ReadPending(IDataRecord r)
        {
            return new PendingAgentInfo { Id = Db.Str(r, 0), Name = Db.Str(r, 1), Type = Db.Str(r, 2), Version = Db.Str(r, 3), ManagementServer = Db.Str(r, 4), Time = Db.Parse(Db.Str(r, 5)) };
        }

        public static PendingAgentInfo PendingAgent(string id)
        {
            return Db.Query("SELECT Id, Name, Type, Version, ManagementServer, Time FROM PendingAgent WHERE Id = ?1", ReadPending, id ?? "").FirstOrDefault();
        }

        public static List<PendingAgentInfo> PendingAgents()
        {
            // Newest first; same-time entries are ordered by name, case-insensitively.
            return Db.Query("SELECT Id, Name, Type, Version, ManagementServer, Time FROM PendingAgent ORDER BY Time DESC, Name COLLATE NOCASE", ReadPending);
        }

        public static long PendingCount()
        {
            return Db.ScalarLong("SELECT COUNT(*) FROM PendingAgent");
        }

        // ---------- health services ----------

        private static HealthServiceInfo ReadHealthService(IDataRecord r)
        {
            // Available is true for any nonzero stored value, and a null value reads as false.
            return new HealthServiceInfo { Id = Db.Str(r, 0), Name = Db.Str(r, 1), Kind = Db.Str(r, 2), PoolObjectId = Db.Str(r, 3), HostObjectId = Db.Str(r, 4), HealthState = Int(r, 5), Available = Int(r, 6) != 0 };
        }

        private const string HealthServiceColumns = "Id, Name, Kind, PoolObjectId, HostObjectId, HealthState, Available";

        /// <summary>Health services whose name contains q, by name; serversOnly leaves agents out.</summary>
        public static List<HealthServiceInfo> HealthServices(string q, int limit, int offset, bool serversOnly, ScopeFilter scope = null)
        {
            // When the trimmed q is empty, ?1 = '' turns the name filter off. When serversOnly is
            // false, ?3 = 0 turns the kind filter off.
            var rows = Db.Query("SELECT " + HealthServiceColumns + " FROM HealthService WHERE (?1 = '' OR Name LIKE ?2 ESCAPE '\\') AND (?3 = 0 OR Kind <> 'agent') ORDER BY Name COLLATE NOCASE",
                ReadHealthService, (q ?? "").Trim(), "%" + Db.EscapeLike((q ?? "").Trim()) + "%", serversOnly);
            // Scope comes before Skip and Take for the same reason as in Agents.
            return InScope(rows, h => h.HostObjectId, scope).Skip(Math.Max(0, offset)).Take(Math.Max(0, limit)).ToList();
        }

        /// <summary>The health service running on a computer object, or null.</summary>
        public static HealthServiceInfo HealthServiceForObject(string objectId)
        {
            // Either a host object id or the health service's own id is accepted. LIMIT 1 without
            // an ORDER BY leaves unspecified which row wins if both match different rows.
            return Db.Query("SELECT " + HealthServiceColumns + " FROM HealthService WHERE HostObjectId = ?1 OR Id = ?1 LIMIT 1", ReadHealthService, objectId ?? "").FirstOrDefault();
        }

        /// <summary>Management servers and gateways with their health; ObjectId is the computer host.</summary>
        public static List<InfrastructureServerInfo> InfrastructureServers(ScopeFilter scope)
        {
            var rows = Db.Query("SELECT HostObjectId, Name, Kind, HealthState, Available FROM HealthService WHERE Kind <> 'agent' ORDER BY Name COLLATE NOCASE",
                r => new InfrastructureServerInfo
                {
                    ObjectId = Db.Str(r, 0), Name = Db.Str(r, 1), Kind = Db.Str(r, 2) == "gateway" ? "Gateway" : "ManagementServer",
                    HealthState = Int(r, 3), Available = Int(r, 4) != 0
                });
            return InScope(rows, s => s.ObjectId, scope);
        }

        // ---------- notification channels and subscribers ----------

        private const string ChannelColumns = "Id, Name, DisplayName, Kind, Detail, ConfigJson";

        private static ChannelInfo ReadChannel(IDataRecord r)
        {
            return new ChannelInfo { Id = Db.Str(r, 0), Name = Db.Str(r, 1), DisplayName = Db.Str(r, 2), Kind = Db.Str(r, 3), Detail = Db.Str(r, 4), ConfigJson = Db.Str(r, 5) };
        }

        public static List<ChannelInfo> Channels()
        {
            return Db.Query("SELECT " + ChannelColumns + " FROM NotificationChannel ORDER BY DisplayName COLLATE NOCASE", ReadChannel);
        }

        public static ChannelInfo Channel(string id)
        {
            return Db.Query("SELECT " + ChannelColumns + " FROM NotificationChannel WHERE Id = ?1", ReadChannel, id ?? "").FirstOrDefault();
        }

        private static SubscriberInfo ReadSubscriber(IDataRecord r)
        {
            return new SubscriberInfo { Id = Db.Str(r, 0), Name = Db.Str(r, 1), Devices = Db.Str(r, 2), ScheduleSummary = Db.Str(r, 3), ConfigJson = Db.Str(r, 4) };
        }

        public static List<SubscriberInfo> Subscribers()
        {
            return Db.Query("SELECT Id, Name, Devices, ScheduleSummary, ConfigJson FROM NotificationSubscriber ORDER BY Name COLLATE NOCASE", ReadSubscriber);
        }

        public static SubscriberInfo Subscriber(string id)
        {
            return Db.Query("SELECT Id, Name, Devices, ScheduleSummary, ConfigJson FROM NotificationSubscriber WHERE Id = ?1", ReadSubscriber, id ?? "").FirstOrDefault();
        }

        // ---------- Run As, pools, connectors ----------

        private static RunAsAccountInfo ReadAccount(IDataRecord r)
        {
            return new RunAsAccountInfo { Id = Db.Str(r, 0), Name = Db.Str(r, 1), Description = Db.Str(r, 2), Type = Db.Str(r, 3), UserName = Db.Str(r, 4), Distribution = Db.Str(r, 5), LastModified = Db.Parse(Db.Str(r, 6)), ConfigJson = Db.Str(r, 7) };
        }

        public static List<RunAsAccountInfo> RunAsAccounts()
        {
            return Db.Query("SELECT Id, Name, Description, Type, UserName, Distribution, LastModified, ConfigJson FROM RunAsAccount ORDER BY Name COLLATE NOCASE", ReadAccount);
        }

        public static RunAsAccountInfo RunAsAccount(string id)
        {
            return Db.Query("SELECT Id, Name, Description, Type, UserName, Distribution, LastModified, ConfigJson FROM RunAsAccount WHERE Id = ?1", ReadAccount, id ?? "").FirstOrDefault();
        }

        private static RunAsProfileInfo ReadProfile(IDataRecord r)
        {
            return new RunAsProfileInfo { Id = Db.Str(r, 0), Name = Db.Str(r, 1), DisplayName = Db.Str(r, 2), Description = Db.Str(r, 3), ManagementPack = Db.Str(r, 4), Associations = Db.Str(r, 5), ConfigJson = Db.Str(r, 6) };
        }

        public static List<RunAsProfileInfo> RunAsProfiles()
        {
            return Db.Query("SELECT Id, Name, DisplayName, Description, ManagementPack, Associations, ConfigJson FROM RunAsProfile ORDER BY DisplayName COLLATE NOCASE", ReadProfile);
        }

        public static RunAsProfileInfo RunAsProfile(string id)
        {
            return Db.Query("SELECT Id, Name, DisplayName, Description, ManagementPack, Associations, ConfigJson FROM RunAsProfile WHERE Id = ?1", ReadProfile, id ?? "").FirstOrDefault();
        }

        private static ResourcePoolInfo ReadPool(IDataRecord r)
        {
            return new ResourcePoolInfo { Id = Db.Str(r, 0), Name = Db.Str(r, 1), DisplayName = Db.Str(r, 2), Description = Db.Str(r, 3), IsDynamic = Int(r, 4) != 0, Members = Db.Str(r, 5), ConfigJson = Db.Str(r, 6) };
        }

        public static List<ResourcePoolInfo> ResourcePools()
        {
            return Db.Query("SELECT Id, Name, DisplayName, Description, IsDynamic, Members, ConfigJson FROM ResourcePool ORDER BY DisplayName COLLATE NOCASE", ReadPool);
        }

        public static ResourcePoolInfo ResourcePool(string id)
        {
            return Db.Query("SELECT Id, Name, DisplayName, Description, IsDynamic, Members, ConfigJson FROM ResourcePool WHERE Id = ?1", ReadPool, id ?? "").FirstOrDefault();
        }

        private static ConnectorInfo ReadConnector(IDataRecord r)
        {
            return new ConnectorInfo { Id = Db.Str(r, 0), Name = Db.Str(r, 1), DisplayName = Db.Str(r, 2), Description = Db.Str(r, 3), Initialized = Int(r, 4) != 0, IsInternal = Int(r, 5) != 0 };
        }

        public static List<ConnectorInfo> Connectors()
        {
            return Db.Query("SELECT Id, Name, DisplayName, Description, Initialized, IsInternal FROM Connector ORDER BY DisplayName COLLATE NOCASE", ReadConnector);
        }

        public static ConnectorInfo Connector(string id)
        {
            return Db.Query("SELECT Id, Name, DisplayName, Description, Initialized, IsInternal FROM Connector WHERE Id = ?1", ReadConnector, id ?? "").FirstOrDefault();
        }

        // ---------- events, relations, performance ----------

        /// <summary>The newest events collected for an object; fetchedUtc is the time of the newest one (null when none).</summary>
        public static List<ScomEventInfo> Events(string objectId, int limit, out DateTime? fetchedUtc)
        {
            // This is a separate query, so fetchedUtc reflects the newest event even when limit is
            // 0. It is null when the object has no events.
            fetchedUtc = Db.Parse(Db.ScalarString("SELECT MAX(TimeUtc) FROM ScomEvent WHERE ObjectId = ?1", objectId ?? ""));
            // The limit is clamped to 0 because SQLite treats a negative LIMIT as no limit. A
            // limit of 0 returns no rows.
            return Db.Query("SELECT Id, TimeUtc, Number, Level, Channel, Publisher, Description FROM ScomEvent WHERE ObjectId = ?1 ORDER BY TimeUtc DESC LIMIT ?2",
                r => new ScomEventInfo { Id = Db.Str(r, 0), TimeUtc = Db.Parse(Db.Str(r, 1)), Number = Int(r, 2), Level = Db.Str(r, 3), Channel = Db.Str(r, 4), Publisher = Db.Str(r, 5), Description = Db.Str(r, 6) },
                objectId ?? "", Math.Max(0, limit));
        }

        /// <summary>The relationships an object is the source of (what it hosts or contains).</summary>
        public static List<ObjectRelation> RelationsFrom(string objectId)
        {
            return Db.Query("SELECT SourceId, TargetId, Kind FROM ObjectRelation WHERE SourceId = ?1 ORDER BY Kind, TargetId",
                r => new ObjectRelation { SourceId = Db.Str(r, 0), TargetId = Db.Str(r, 1), Kind = Db.Str(r, 2) }, objectId ?? "");
        }

        /// <summary>The relationships that lead into an object.</summary>
        public static List<ObjectRelation> RelationsTo(string objectId)
        {
            return Db.Query("SELECT SourceId, TargetId, Kind FROM ObjectRelation WHERE TargetId = ?1 ORDER BY Kind, SourceId",
                r => new ObjectRelation { SourceId = Db.Str(r, 0), TargetId = Db.Str(r, 1), Kind = Db.Str(r, 2) }, objectId ?? "");
        }

        /// <summary>For each object, its series of one counter, on the object itself or on what is hosted on it (a management
        /// server's counters sit on its health service); the highest last value wins when there are several. At most maxSeries are read.</summary>
        public static Dictionary<string, PerfSeries> PerformanceSeriesByCounter(IEnumerable<string> objectIds, string counterName, int maxSeries)
        {
            var map = new Dictionary<string, PerfSeries>(StringComparer.OrdinalIgnoreCase);
            // Empty ids are skipped and duplicates that differ only in case collapse to one.
            // maxSeries caps the ids, and so the queries, with one query per id.
            foreach (var id in (objectIds ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(Math.Max(0, maxSeries)))
            {
                // The subquery takes objects whose HostComputer equals the given object's name.
                // h.Name <> '' keeps a nameless object from matching every object with an empty
                // HostComputer.
                var s = Db.Query("SELECT " + PerfSeries.Columns + " FROM PerfSeries ps WHERE ps.CounterName = ?2 AND (ps.ObjectId = ?1 OR ps.ObjectId IN "
                    + "(SELECT o.Id FROM ScomObject o JOIN ScomObject h ON h.Id = ?1 WHERE o.HostComputer = h.Name AND h.Name <> '')) "
                    + "ORDER BY ps.ObjectId = ?1 DESC, ps.LastValue DESC LIMIT 1", PerfSeries.Read, id, counterName ?? "").FirstOrDefault();
                // Ids with no matching series are absent from the map rather than mapped to null.
                if (s != null) map[id] = s;
            }
            return map;
        }
    }
}
