// Stand-in for the service's on-demand reads of one object from SCOM and its health commands. SCOM's answer is built
// from what the inventory says SCOM holds: the object's row and agent (its discovered properties), the monitors of
// its class in the workflow catalog (its health tree, in the object's health), its hosted objects and group members
// (its relationships), workflow descriptions (knowledge), overrides (effective configuration) and the stored samples
// (performance, live and warehouse rollups). Each answer is written where the real service's sync would put it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Pulse.Data;

namespace Pulse.Stubs.ScomService
{
    public static partial class WorkQueue
    {
        private static readonly bool ObjectsRegistered = RegisterObjects();

        private static bool RegisterObjects()
        {
            On("FetchObjectDetail", FetchObjectDetail);
            On("FetchMonitors", item => { Target(item); return BuildMonitors(item.TargetId) + " monitors read."; });
            On("FetchMonitorHistory", FetchMonitorHistory);
            On("FetchEvents", item => { Target(item); return Db.ScalarLong("SELECT COUNT(*) FROM ScomEvent WHERE ObjectId = ?1", item.TargetId) + " events read."; });
            On("FetchEffectiveConfig", FetchEffectiveConfig);
            On("FetchRelations", FetchRelations);
            On("FetchKnowledge", FetchKnowledge);
            On("FetchAlertHistory", item => Db.ScalarLong("SELECT COUNT(*) FROM AlertHistory WHERE AlertId = ?1", item.TargetId) + " history entries read.");
            On("RefreshGroup", RefreshGroup);
            On("TrackClass", TrackClass);
            On("ResetHealth", item => ResetMonitors(item, null));
            On("ResetMonitor", item => ResetMonitors(item, PulseJson.Str(item.Payload, "monitorId", "")));
            On("RecalculateHealth", item => Recalculate(item));
            On("RecalculateMonitor", item => Recalculate(item));
            On("RunDiagnostic", RunMonitorAction);
            On("RunRecovery", RunMonitorAction);
            On("FetchPerf", FetchPerf);
            return true;
        }

        private static ScomObject Target(WorkItem item)
        {
            var o = ObjectRepository.Get(item.TargetId);
            if (o == null || o.IsDeleted) throw new InvalidOperationException("SCOM has no object " + item.TargetId + ".");
            return o;
        }

        // ---------- discovered properties ----------

        private static string FetchObjectDetail(WorkItem item)
        {
            var o = Target(item);
            var props = new Dictionary<string, object>
            {
                { "Display Name", o.DisplayName }, { "Class", string.IsNullOrEmpty(o.ClassDisplayName) ? o.ClassName : o.ClassDisplayName },
                { "Path", o.Path }, { "Host Server Name", o.HostComputer }
            };
            if (o.Kind == "computer" || o.Kind == "unix")
            {
                props["Principal Name"] = o.Name;
                var agent = Db.Query("SELECT Version, IPAddress, Domain, PrimaryServer FROM ScomAgent WHERE HostObjectId = ?1 OR Name = ?2 LIMIT 1",
                    rd => new[] { Db.Str(rd, 0), Db.Str(rd, 1), Db.Str(rd, 2), Db.Str(rd, 3) }, o.Id, o.Name).FirstOrDefault();
                if (agent != null)
                {
                    props["Agent Version"] = agent[0];
                    props["IP Address"] = agent[1];
                    props["Domain"] = agent[2];
                    props["Primary Management Server"] = agent[3];
                }
            }
            // What the cache already holds from an earlier discovery stays (SCOM returns every property it has).
            var old = PulseJson.Object(Db.ScalarString("SELECT PropertiesJson FROM ObjectDetail WHERE ObjectId = ?1", o.Id));
            foreach (var kv in old) if (!props.ContainsKey(kv.Key)) props[kv.Key] = kv.Value;
            Db.Execute("INSERT OR REPLACE INTO ObjectDetail (ObjectId, PropertiesJson, FetchedUtc) VALUES (?1, ?2, ?3)", o.Id, PulseJson.Serialize(props), Db.Now());
            return props.Count + " properties read.";
        }

        // ---------- health tree ----------

        private static readonly string[] Categories = { "Availability", "Configuration", "Performance", "Security" };

        /// <summary>Writes the object's health tree: Entity Health over the four category rollups over the unit monitors
        /// of the object's class (the first unit monitor carries the object's own state). Returns the monitor count.</summary>
        private static int BuildMonitors(string objectId)
        {
            var o = ObjectRepository.Get(objectId);
            var units = Db.Query("SELECT Id, Name, Category FROM Workflow WHERE Type = 'monitor' COLLATE NOCASE AND (ClassId = ?1 OR ClassName IN (?2, ?3)) ORDER BY Name",
                rd => new[] { Db.Str(rd, 0), Db.Str(rd, 1), Db.Str(rd, 2) }, o.ClassId, o.ClassName, o.ClassDisplayName);
            var old = MonitorRepository.ForObject(objectId).ToDictionary(m => m.MonitorId, StringComparer.OrdinalIgnoreCase);
            var now = Db.Now();
            var root = Guid(objectId + "/entity");
            var rows = new List<MonitorState>();
            int first = 0;
            foreach (var u in units)
            {
                var cat = Categories.FirstOrDefault(c => u[2].StartsWith(c, StringComparison.OrdinalIgnoreCase)) ?? "Availability";
                MonitorState prev;
                int state = old.TryGetValue(u[0], out prev) ? prev.HealthState : first++ == 0 ? o.HealthState : 1;
                rows.Add(new MonitorState { MonitorId = u[0], MonitorName = u[1], Category = cat, ParentMonitorId = Guid(objectId + "/" + cat), Depth = 2, HealthState = state,
                    ConfigJson = "{\"resetKind\":\"unit\"}" });
            }
            foreach (var cat in Categories)
                rows.Add(new MonitorState { MonitorId = Guid(objectId + "/" + cat), MonitorName = cat, Category = cat, ParentMonitorId = root, Depth = 1, IsAggregate = true,
                    ConfigJson = "{\"resetKind\":\"aggregate\"}" });
            rows.Add(new MonitorState { MonitorId = root, MonitorName = "Entity Health", Category = "Availability", ParentMonitorId = "", Depth = 0, IsAggregate = true,
                ConfigJson = "{\"resetKind\":\"aggregate\"}" });
            Rollup(rows, o.HealthState);
            using (var cn = Db.Open())
            using (var tx = cn.BeginTransaction())
            {
                Db.Execute(cn, "DELETE FROM MonitorState WHERE ObjectId = ?1", objectId);
                foreach (var m in rows)
                {
                    MonitorState prev;
                    var modified = old.TryGetValue(m.MonitorId, out prev) && prev.HealthState == m.HealthState ? Db.Fmt(prev.LastModified) : now;
                    Db.Execute(cn, "INSERT INTO MonitorState (ObjectId, MonitorId, MonitorName, Category, CategoryLabel, ParentMonitorId, Depth, IsAggregate, HealthState, LastModified, ConfigJson, FetchedUtc) "
                        + "VALUES (?1, ?2, ?3, ?4, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11)", objectId, m.MonitorId, m.MonitorName, m.Category, m.ParentMonitorId, m.Depth, m.IsAggregate,
                        m.HealthState, modified ?? now, m.ConfigJson, now);
                }
                tx.Commit();
            }
            return rows.Count;
        }

        /// <summary>Rollups take the worst state of their children (healthy when they have none, or the object's state for the
        /// root when there are no unit monitors at all).</summary>
        private static void Rollup(List<MonitorState> rows, int objectState)
        {
            bool anyUnit = rows.Any(r => !r.IsAggregate);
            foreach (var m in rows.Where(r => r.IsAggregate).OrderByDescending(r => r.Depth))
            {
                var kids = rows.Where(r => string.Equals(r.ParentMonitorId, m.MonitorId, StringComparison.OrdinalIgnoreCase)).ToList();
                m.HealthState = m.Depth == 0 && !anyUnit ? objectState : kids.Count == 0 ? 1 : kids.Max(k => k.HealthState);
            }
        }

        private static string Guid(string seed)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(seed.ToLowerInvariant()))).ToString();
        }

        /// <summary>Sets unit monitors healthy (one, or all), rolls the tree up and gives the object the root's state,
        /// recording each change as SCOM would.</summary>
        private static string ResetMonitors(WorkItem item, string monitorId)
        {
            var o = Target(item);
            if (MonitorRepository.ForObject(o.Id).Count == 0) BuildMonitors(o.Id);
            var rows = MonitorRepository.ForObject(o.Id);
            var chosen = monitorId == null ? rows.Where(r => !r.IsAggregate).ToList()
                : rows.Where(r => string.Equals(r.MonitorId, monitorId, StringComparison.OrdinalIgnoreCase)).ToList();
            if (monitorId != null && chosen.Count == 0) throw new InvalidOperationException("The object has no monitor " + monitorId + ".");
            int n = 0;
            foreach (var m in chosen.Where(m => !m.IsAggregate && m.HealthState != 1)) { Change(o, m, 1); m.HealthState = 1; n++; }
            foreach (var m in chosen.Where(m => m.IsAggregate))
                foreach (var u in Below(rows, m.MonitorId).Where(u => !u.IsAggregate && u.HealthState != 1)) { Change(o, u, 1); u.HealthState = 1; n++; }
            SaveRollup(o, rows);
            return n + " monitor(s) reset to healthy.";
        }

        private static IEnumerable<MonitorState> Below(List<MonitorState> rows, string parentId)
        {
            foreach (var k in rows.Where(r => string.Equals(r.ParentMonitorId, parentId, StringComparison.OrdinalIgnoreCase)))
            {
                yield return k;
                foreach (var g in Below(rows, k.MonitorId)) yield return g;
            }
        }

        private static string Recalculate(WorkItem item)
        {
            var o = Target(item);
            var rows = MonitorRepository.ForObject(o.Id);
            if (rows.Count == 0) { BuildMonitors(o.Id); rows = MonitorRepository.ForObject(o.Id); }
            SaveRollup(o, rows);
            return "Health recalculated: " + StateName(ObjectRepository.Get(o.Id).HealthState) + ".";
        }

        private static void SaveRollup(ScomObject o, List<MonitorState> rows)
        {
            Rollup(rows, o.HealthState);
            foreach (var m in rows)
                Db.Execute("UPDATE MonitorState SET HealthState = ?3, LastModified = CASE WHEN HealthState <> ?3 THEN ?4 ELSE LastModified END, FetchedUtc = ?4 "
                    + "WHERE ObjectId = ?1 AND MonitorId = ?2", o.Id, m.MonitorId, m.HealthState, Db.Now());
            var root = rows.FirstOrDefault(r => r.Depth == 0);
            if (root != null && root.HealthState != o.HealthState)
            {
                Db.Execute("INSERT INTO StateChange (ObjectId, ObjectName, MonitorId, MonitorName, OldState, NewState, TimeUtc) VALUES (?1, ?2, '', '', ?3, ?4, ?5)",
                    o.Id, o.DisplayName, o.HealthState, root.HealthState, Db.Now());
                Db.Execute("UPDATE ScomObject SET HealthState = ?2 WHERE Id = ?1", o.Id, root.HealthState);
            }
        }

        private static void Change(ScomObject o, MonitorState m, int to)
        {
            Db.Execute("INSERT INTO StateChange (ObjectId, ObjectName, MonitorId, MonitorName, OldState, NewState, TimeUtc, Context) VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8)",
                o.Id, o.DisplayName, m.MonitorId, m.MonitorName, m.HealthState, to, Db.Now(), "<DataItem type=\"Pulse.HealthReset\"><Reason>Health reset</Reason></DataItem>");
        }

        private static string StateName(int s)
        {
            return s == 1 ? "healthy" : s == 2 ? "warning" : s == 3 ? "critical" : "unmonitored";
        }

        private static string FetchMonitorHistory(WorkItem item)
        {
            var o = Target(item);
            var monitorId = PulseJson.Str(item.Payload, "monitorId", "");
            if (MonitorRepository.ForObject(o.Id).Count == 0) BuildMonitors(o.Id);
            var m = MonitorRepository.ForObject(o.Id).FirstOrDefault(x => string.Equals(x.MonitorId, monitorId, StringComparison.OrdinalIgnoreCase));
            if (m == null) throw new InvalidOperationException("The object has no monitor " + monitorId + ".");
            // A monitor out of the healthy state has at least the change that put it there.
            if (m.HealthState != 1 && Db.ScalarLong("SELECT COUNT(*) FROM StateChange WHERE ObjectId = ?1 AND MonitorId = ?2", o.Id, m.MonitorId) == 0)
                Db.Execute("INSERT INTO StateChange (ObjectId, ObjectName, MonitorId, MonitorName, OldState, NewState, TimeUtc, Context) VALUES (?1, ?2, ?3, ?4, 1, ?5, ?6, ?7)",
                    o.Id, o.DisplayName, m.MonitorId, m.MonitorName, m.HealthState, Db.Fmt(m.LastModified) ?? Db.Now(), "<DataItem type=\"System.Health.MonitorStateChange\"><NewState>" + StateName(m.HealthState) + "</NewState></DataItem>");
            Db.Execute("INSERT OR REPLACE INTO MonitorHistoryFetch (ObjectId, MonitorId, FetchedUtc) VALUES (?1, ?2, ?3)", o.Id, m.MonitorId, Db.Now());
            return Db.ScalarLong("SELECT COUNT(*) FROM StateChange WHERE ObjectId = ?1 AND MonitorId = ?2", o.Id, m.MonitorId) + " state changes read.";
        }

        private static string RunMonitorAction(WorkItem item)
        {
            var o = Target(item);
            var action = MonitorRepository.GetAction(PulseJson.Str(item.Payload, "actionId", ""));
            if (action == null) throw new InvalidOperationException("SCOM has no such diagnostic or recovery.");
            if (!action.Enabled) throw new InvalidOperationException(action.Label + " is disabled in its management pack.");
            // Nothing is run here: every action reports exit code 0, whereas SCOM runs the
            // diagnostic or recovery on the agent and returns the outcome it actually had.
            var result = action.Label + " ran on " + o.DisplayName + " (exit code 0).";
            if (item.Type == "RunRecovery" && action.ResetMonitor) result += " " + ResetMonitors(item, action.MonitorId);
            return result;
        }

        // ---------- relations, groups, classes ----------

        private static string FetchRelations(WorkItem item)
        {
            var o = Target(item);
            int n = 0;
            if (o.Kind == "computer" || o.Kind == "unix")
                n += Db.Execute("INSERT OR IGNORE INTO ObjectRelation (SourceId, TargetId, Kind) SELECT ?1, Id, 'Hosts' FROM ScomObject WHERE HostComputer = ?2 AND Id <> ?1 AND IsDeleted = 0",
                    o.Id, o.Name);
            n += Db.Execute("INSERT OR IGNORE INTO ObjectRelation (SourceId, TargetId, Kind) SELECT ?1, ObjectId, 'Contains' FROM GroupMember WHERE GroupId = ?1", o.Id);
            return n + " relationships read.";
        }

        private static string RefreshGroup(WorkItem item)
        {
            var o = Target(item);
            if (o.Kind != "group" && o.Kind != "da") throw new InvalidOperationException(o.DisplayName + " is not a group.");
            var rules = Db.ScalarString("SELECT GroupRulesJson FROM ScomClass WHERE Id = ?1 AND GroupKind = 'dynamic'", o.ClassId);
            if (rules != null) PopulateGroup(o.Id, rules);
            Db.Execute("INSERT OR REPLACE INTO GroupSync (GroupId, SyncedUtc) VALUES (?1, ?2)", o.Id, Db.Now());
            return ObjectRepository.MemberCount(o.Id) + " members.";
        }

        private static string TrackClass(WorkItem item)
        {
            var name = PulseJson.Str(item.Payload, "className", "");
            var tracked = SettingsRepository.GetList("Object.TrackedClasses");
            if (!tracked.Contains(name, StringComparer.OrdinalIgnoreCase)) tracked.Add(name);
            SettingsRepository.Set("Object.TrackedClasses", string.Join(",", tracked));
            var n = Db.Execute("UPDATE ScomObject SET Untracked = 0 WHERE ClassId = ?1 OR ClassName = ?2", item.TargetId, name);
            return n + " instances of " + name + " tracked.";
        }

        // ---------- knowledge and configuration ----------

        private static string FetchKnowledge(WorkItem item)
        {
            var wf = Db.Query("SELECT Name, Description, ManagementPack FROM Workflow WHERE Id = ?1", rd => new[] { Db.Str(rd, 0), Db.Str(rd, 1), Db.Str(rd, 2) }, item.TargetId).FirstOrDefault();
            if (wf == null) throw new InvalidOperationException("SCOM has no rule or monitor " + item.TargetId + ".");
            // The article is built from the workflow's description, or its name when that is
            // empty, plus its management pack, unlike SCOM, which returns the knowledge authored
            // in the management pack.
            var html = "<h3>Summary</h3><p>" + System.Net.WebUtility.HtmlEncode(wf[1].Length > 0 ? wf[1] : wf[0]) + "</p><p>Management pack: "
                + System.Net.WebUtility.HtmlEncode(wf[2]) + "</p>";
            Db.Execute("INSERT OR REPLACE INTO Knowledge (WorkflowId, Html, FetchedUtc) VALUES (?1, ?2, ?3)", item.TargetId, html, Db.Now());
            return "Knowledge read.";
        }

        private static string FetchEffectiveConfig(WorkItem item)
        {
            var clock = Stopwatch.StartNew();
            var o = Target(item);
            bool recursive = PulseJson.Bool(item.Payload, "recursive", false);
            var targets = new List<ScomObject> { o };
            if (recursive) targets.AddRange(ObjectRepository.HostedOn(o.Kind == "computer" || o.Kind == "unix" ? o.Name : null, o.Id, 500));
            var doc = new List<object>();
            foreach (var t in targets)
            {
                var workflows = Db.Query("SELECT Id, Name, Type, Enabled, ParametersJson FROM Workflow WHERE ClassId = ?1 OR ClassName IN (?2, ?3) ORDER BY Name",
                    rd => new { id = Db.Str(rd, 0), name = Db.Str(rd, 1), type = Db.Str(rd, 2), enabled = ScomObject.Flag(rd, 3), parms = Db.Str(rd, 4) }, t.ClassId, t.ClassName, t.ClassDisplayName);
                var list = new List<object>();
                foreach (var w in workflows)
                {
                    var overrides = Db.Query("SELECT Property, Value FROM Override WHERE WorkflowId = ?1 AND Enabled = 1 AND (ContextId = ?2 OR ContextId = ?3)",
                        rd => new KeyValuePair<string, string>(Db.Str(rd, 0), Db.Str(rd, 1)), w.id, t.Id, t.ClassId);
                    var enabled = w.enabled;
                    foreach (var ov in overrides.Where(x => x.Key.Equals("Enabled", StringComparison.OrdinalIgnoreCase))) enabled = ov.Value.Equals("true", StringComparison.OrdinalIgnoreCase);
                    list.Add(new { id = w.id, name = w.name, type = w.type, enabled, overridden = overrides.Count > 0,
                        overrides = overrides.ToDictionary(x => x.Key, x => x.Value), parameters = PulseJson.Object(w.parms) });
                }
                doc.Add(new { objectId = t.Id, objectName = t.DisplayName, workflows = list });
            }
            Db.Execute("INSERT OR REPLACE INTO EffectiveConfig (ObjectId, Recursive, Json, Source, ElapsedMs, FetchedUtc) VALUES (?1, ?2, ?3, ?4, ?5, ?6)",
                o.Id, recursive, PulseJson.Serialize(doc), SettingsRepository.Get("Reads.OperationsManager", "sdk"), (int)clock.ElapsedMilliseconds, Db.Now());
            return doc.Count + " object(s) read.";
        }

        // ---------- performance ----------

        /// <summary>A live read brings each series' latest stored sample into the series; a warehouse read writes the
        /// rollups of the stored samples in the window at the grain the chart plans for, and records the window read.</summary>
        private static string FetchPerf(WorkItem item)
        {
            var p = item.Payload;
            var objectIds = PulseJson.Array(p, "objectIds").Select(Convert.ToString).ToList();
            if (objectIds.Count == 0) objectIds.Add(item.TargetId);
            // A computer's counters are collected on the objects it hosts (its operating system, disks, ...).
            objectIds.AddRange(ObjectRepository.HostedChildren(ObjectRepository.ByIds(objectIds).Where(o => o.Kind == "computer" || o.Kind == "unix").Select(o => o.Name)).Keys);
            var wanted = new HashSet<long>(PulseJson.Array(p, "seriesIds").Select(x => Convert.ToInt64(x)));
            var series = PerfRepository.ForObjects(objectIds).Where(s => wanted.Count == 0 || wanted.Contains(s.Id)).ToList();
            var source = PulseJson.Str(p, "source", "sdk");
            var now = DateTime.UtcNow;
            int rollups = 0;
            foreach (var s in series)
            {
                if (source != "warehouse")
                    Db.Execute("UPDATE PerfSeries SET LastFetchedUtc = ?2, LastSampleUtc = COALESCE((SELECT MAX(TimeUtc) FROM PerfSample WHERE SeriesId = ?1), LastSampleUtc), "
                        + "LastValue = COALESCE((SELECT Value FROM PerfSample WHERE SeriesId = ?1 ORDER BY TimeUtc DESC LIMIT 1), LastValue) WHERE Id = ?1", s.Id, now);
                if (source == "sdk") continue;
                var from = Db.Parse(PulseJson.Str(p, "from", "")) ?? now.AddHours(-PulseJson.Int(p, "hours", 24));
                var to = Db.Parse(PulseJson.Str(p, "to", "")) ?? now;
                var plan = PerfStitch.Resolve(from, to, SettingsRepository.GetInt("Perf.RetentionDays", 7), true, PerfStitch.Retention.Read(),
                    string.IsNullOrEmpty(s.EntityGuid) ? s.Id.ToString() : s.EntityGuid, now, null);
                var grain = plan.WantsWarehouse ? plan.Grain : "Hourly";
                var whFrom = plan.WantsWarehouse ? plan.WhFrom : from;
                var whTo = plan.WantsWarehouse ? plan.WhTo : to;
                var bucket = grain == "Raw" ? "TimeUtc" : grain == "Hourly" ? "substr(TimeUtc, 1, 13) || ':00:00Z'" : "substr(TimeUtc, 1, 10) || 'T00:00:00Z'";
                rollups += Db.Execute("INSERT OR REPLACE INTO PerfWarehouseSample (SeriesId, Grain, TimeUtc, Avg, Min, Max) SELECT ?1, ?2, " + bucket + " AS b, AVG(Value), MIN(Value), MAX(Value) "
                    + "FROM PerfSample WHERE SeriesId = ?1 AND TimeUtc >= ?3 AND TimeUtc <= ?4 GROUP BY b", s.Id, grain, whFrom, whTo);
                Db.Execute("INSERT INTO PerfWarehouseFetch (SeriesId, Grain, FromUtc, ToUtc, FetchedUtc) VALUES (?1, ?2, ?3, ?4, ?5)", s.Id, grain, whFrom, whTo, now);
            }
            if (series.Count == 0) throw new InvalidOperationException("SCOM reports no performance data for the object.");
            return series.Count + " series read" + (source == "sdk" ? "." : ", " + rollups + " warehouse rows.");
        }
    }
}
