/*
 * Serves dashboard card data, a guarded ad-hoc SQL source and the monitor health endpoints for the
 * API controller. The card builders look up objects through ObjectRepository, attach perf series
 * and samples from PerfRepository, and downsample each series with SparkPoints before returning
 * anonymous objects for JSON. The monitor endpoints check existence and scope before returning
 * data or queueing actions. Health resets are planned in two steps: MonitorResetPlan expands the
 * selected alerts or monitor into underlying unit monitors through ResolveResetTargets, then
 * caches that plan for two minutes under a per-user key. Any stage of planning can instead ask the
 * client to wait for a fresher monitor snapshot.
 */
using System;
using System.Collections.Generic;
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
        internal static object SqlInstancesCard(string countersCsv, int limit, bool showDatabases, ScopeFilter scope)
        {
            // A blank or whitespace counter list falls back to four default counters; otherwise
            // the CSV is trimmed, emptied entries are dropped and duplicates removed by SplitCsv.
            var counters = SplitCsv(string.IsNullOrWhiteSpace(countersCsv)
                ? "CPU Utilization (%),Page life expectancy,Transactions/sec,User Connections"
                : countersCsv);
            long total;
            // Instances are requested sorted by health and capped at limit, while total receives
            // the full match count so the card can show how many were left out.
            var instances = ObjectRepository.Search(new ObjectQuery { ClassName = SqlEngineClass, Scope = scope,
                Sort = "health", Limit = limit }, out total);

            var ids = instances.Select(o => o.Id).ToList();
            // The database rollup is only queried when databases are shown; otherwise an empty
            // case-insensitive map stands in so the lookup below needs no null check.
            var dbRollup = showDatabases
                ? ObjectRepository.GroupCountsByPath(new ObjectQuery { ClassName = SqlDatabaseClass, Scope = scope })
                : new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);

            // Builds counter -> (objectId -> series). The inner ToDictionary assumes at most one
            // series per object per counter, because a repeated ObjectId throws and fails the
            // whole card.
            var byCounter = counters.ToDictionary(c => c, c => PerfRepository.ForCounter(ids, c).ToDictionary(s => s.ObjectId));
            var all = byCounter.Values.SelectMany(m => m.Values).ToList();
            // Every series that appears on the card is passed to Touch before the last 24 hours of
            // samples are read for sparklines.
            PerfRepository.Touch(all.Select(s => s.Id));
            var sparks = PerfRepository.SamplesFor(all.Select(s => s.Id), DateTime.UtcNow.AddHours(-24));

            var vals = instances.Select(o => {
                // The rollup is keyed by object name, not id; its array is read as total, bad and
                // critical counts in that order.
                int[] db = showDatabases && dbRollup.ContainsKey(o.Name) ? dbRollup[o.Name] : null;
                return new {
                    id = o.Id, name = o.DisplayName, klass = o.ClassDisplayName,
                    health = o.HealthState, inMaint = o.InMaintenance, avail = o.IsAvailable,
                    alerts = o.TotalAlerts, crit = o.TotalCritical,
                    dbs = db == null ? null : new { total = db[0], bad = db[1], crit = db[2] },
                    counters = counters.Select(c => {
                        PerfSeries s;
                        // An instance without a series for this counter gets a null slot, so each
                        // counters list keeps the same positions as the card's counter header.
                        if (!byCounter[c].TryGetValue(o.Id, out s)) return (object)null;
                        return new { seriesId = s.Id, instance = s.InstanceName, value = s.LastValue,
                                     at = Db.Fmt(s.LastSampleUtc), spark = SparkPoints(sparks[s.Id], 48) };
                    }).ToList()
                };
            }).ToList();

            // Lists instances that have no series for any requested counter, letting the client
            // tell "no data at all" apart from a partly filled row.
            var missing = instances.Where(o => counters.All(c => !byCounter[c].ContainsKey(o.Id)))
                .Select(o => o.Id).ToList();

            return new {
                counters = counters.Select(BareCounter).ToList(),
                instances = vals, total = total, missing = missing
            };
        }

        // Shared "Top X by counter" engine. byInstance: one row per counter instance rather than per object.
        internal static object TopCounterCard(string classId, string groupId, string counter, bool asc, int limit,
                                              bool spark, int hours, bool byInstance, ScopeFilter scope)
        {
            // Configuration problems come back as an error object instead of an exception, so the
            // card can render the message in place of data.
            if (string.IsNullOrWhiteSpace(counter))
                return new { error = "Configure this card: pick an object type and a counter." };
            if (string.IsNullOrWhiteSpace(classId) && string.IsNullOrWhiteSpace(groupId))
                return new { error = "Configure this card: pick an object type and/or a group." };

            // The full counter name is used for every query, while the copy reduced by
            // SplitPerfObject is used only as the label in the response.
            var bare = counter;
            ObjectRepository.SplitPerfObject(ref bare);
            var q = new ObjectQuery { ClassId = NullIfEmpty(classId), GroupId = NullIfEmpty(groupId), Scope = scope };
            // byInstance switches between one row per counter instance and one row per object;
            // either way at most limit rows come back.
            var rows = byInstance
                ? ObjectRepository.TopByCounterInstances(q, counter, asc, limit)
                : ObjectRepository.TopByCounter(q, counter, asc, limit);
            long examined, withSamples;
            // Coverage counts feed the response: awaiting is examined minus withSamples, e.g. 30
            // examined with 26 sampled gives 4 still awaiting data.
            ObjectRepository.CounterCoverage(q, counter, out examined, out withSamples, out long uniqueSeries);
            // Up to 200 objects without the counter are returned, but only the first two are
            // resolved to names, and unresolved or blank names are dropped.
            var missing = ObjectRepository.ObjectsMissingCounter(q, counter, 200);
            var missingNames = missing.Take(2).Select(mid => {
                var mo = ObjectRepository.Get(mid);
                return mo == null ? null : mo.DisplayName;
            }).Where(n => !string.IsNullOrEmpty(n)).ToList();
            // Passes to Touch both the series being displayed and up to 40 series that have not
            // been fetched yet for this query.
            PerfRepository.Touch(rows.Select(r => r.SeriesId).Concat(ObjectRepository.UnfetchedSeriesIds(q, counter, 40)));
            // Sample history for sparklines is only read when spark is set; otherwise sparks stays
            // null and each row's spark is null.
            var sparks = spark ? PerfRepository.SamplesFor(rows.Select(r => r.SeriesId), DateTime.UtcNow.AddHours(-hours)) : null;

            return new {
                counter = bare,
                rows = rows.Select(r => new {
                    id = r.ObjectId, name = r.Name, path = ScomObject.CollapsePath(r.Path), klass = r.ClassDisplayName,
                    health = r.HealthState, seriesId = r.SeriesId, rawInstance = r.Instance,
                    instance = byInstance ? (!string.IsNullOrEmpty(r.Suffix) ? r.Suffix : r.Instance) : null,
                    value = r.Value, at = Db.Fmt(r.At), spark = sparks != null ? SparkPoints(sparks[r.SeriesId], 48) : null
                }).ToList(),
                examined = examined, uniqueSeries = uniqueSeries, awaiting = examined - withSamples,
                unsampled = missing, unsampledNames = missingNames
            };
        }

        static List<string> SplitCsv(string csv)
        {
            // Null becomes an empty list; entries are trimmed, blanks removed and exact duplicates
            // dropped case-sensitively, so " a, ,b,a" yields [a, b] while "A,a" keeps both.
            return (csv ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
        }

        static string BareCounter(string counter)
        {
            var bare = counter;
            ObjectRepository.SplitPerfObject(ref bare);
            return bare;
        }

        // ---------------- sparklines ----------------

        internal static List<double> SparkPoints(List<PerfSample> samples, int max = 48)
        {
            // Null or empty input gives an empty list, and series no longer than max are returned
            // point for point, rounded to three decimals.
            if (samples == null || samples.Count == 0) return new List<double>();
            if (samples.Count <= max) return samples.Select(s => Math.Round(s.Value, 3)).ToList();
            var pts = new List<double>(max);
            for (var b = 0; b < max; b++)
            {
                // Longer series are cut into max contiguous buckets by integer division and each
                // bucket is averaged. With 100 samples and 48 buckets, bucket 0 covers samples 0–1
                // and bucket 47 covers 97–99; the Max keeps every bucket at least one sample wide.
                var lo = b * samples.Count / max;
                var hi = Math.Max(lo + 1, (b + 1) * samples.Count / max);
                pts.Add(Math.Round(samples.Skip(lo).Take(hi - lo).Average(s => s.Value), 3));
            }
            return pts;
        }

        // ---------------- SQL data source ----------------

        internal static object RunReadOnlySql(string sql)
        {
            // Surrounding whitespace and trailing semicolons are stripped first, so "select 1 ; ;"
            // becomes "select 1" before any check runs.
            sql = (sql ?? "").Trim().TrimEnd(';').Trim();
            var upper = sql.ToUpperInvariant();
            // The statement must begin with SELECT or WITH, compared after upper-casing, so
            // lower-case input is accepted.
            if (!upper.StartsWith("SELECT") && !upper.StartsWith("WITH"))
                return new { error = "Only SELECT statements are allowed." };
            // Any semicolon left after trimming is refused, even one inside a string literal.
            if (sql.IndexOf(';') >= 0) return new { error = "One SELECT statement only (no ';')." };
            // A final pattern check through SqlBlacklist runs before the database is touched; a
            // match returns an error without executing anything.
            if (SqlBlacklist.IsMatch(sql)) return new { error = "Only read-only queries are allowed." };

            try
            {
                var rows = new List<List<object>>();
                var cols = new List<string>();
                using (var cn = Db.OpenReadOnly())
                using (var cmd = cn.CreateCommand())
                {
                    // The query is wrapped as a subquery so the row cap of 500 applies whatever
                    // the user wrote, and the command times out after 10 seconds.
                    cmd.CommandText = "SELECT * FROM (" + sql + ") LIMIT 500";
                    cmd.CommandTimeout = 10;
                    using (var r = cmd.ExecuteReader())
                    {
                        for (var i = 0; i < r.FieldCount; i++) cols.Add(r.GetName(i));
                        while (r.Read())
                        {
                            var row = new List<object>();
                            // Database nulls are turned into plain null so they serialize as JSON
                            // null and not as DBNull.
                            for (var i = 0; i < r.FieldCount; i++) row.Add(r.IsDBNull(i) ? null : r.GetValue(i));
                            rows.Add(row);
                        }
                    }
                }
                return new { columns = cols, rows };
            }
            catch (Exception ex)
            {
                // Failures, including timeouts and syntax errors, come back as an error object
                // with the exception message instead of an HTTP error.
                return new { error = ex.Message };
            }
        }

        // ---------------- monitors (health) ----------------

        [HttpGet]
        public ActionResult Monitors(string objectId)
        {
            // Existence is checked before scope, so an unknown id gives 404 and an existing
            // out-of-scope id gives the out-of-scope response.
            if (ObjectRepository.Get(objectId) == null) return JsonError("Object not found.", 404);
            if (!InScope(objectId)) return OutOfScope();
            var mons = MonitorRepository.ForObject(objectId);
            var refreshedUtc = MonitorRepository.LastFetched(objectId);
            var fetchedUtc = ActionRepository.LastCompleted(objectId, "FetchMonitors");
            // The later of the cached fetch time and the last completed FetchMonitors action
            // counts as the refresh time.
            if (fetchedUtc.HasValue && (!refreshedUtc.HasValue || fetchedUtc.Value > refreshedUtc.Value)) refreshedUtc = fetchedUtc;
            var stale = !refreshedUtc.HasValue || (DateTime.UtcNow - refreshedUtc.Value) > TimeSpan.FromMinutes(10);
            var fetch = FetchStateOf(objectId, "FetchMonitors");
            var pending = fetch.Pending;
            // The flag sent as "stale" is only true when data is older than ten minutes and no
            // fetch is pending or has failed, so the client starts a refresh once instead of
            // looping.
            var starting = stale && !fetch.Pending && fetch.Failed == null;
            long total;
            // Only the first 200 enabled overrides on the object are read, so the per-monitor
            // override flag below only sees that set.
            var overrides = OverrideRepository.Search(new OverrideQuery
            {
                ObjectId = objectId, Enabled = true, Limit = 200
            }, out total);
            // A monitor counts as overridden if it carries its own flag or an enabled override in
            // that set targets its id; a refresh error is only reported when no monitors are
            // cached at all.
            return JsonOk(new
            {
                monitors = mons.Select(m => new
                {
                    id = m.MonitorId, name = m.MonitorName, cat = m.Category, catLabel = m.CategoryLabel,
                    health = m.HealthState, modified = Db.Fmt(m.LastModified),
                    agg = m.IsAggregate, parent = m.ParentMonitorId, depth = m.Depth,
                    overridden = m.HasOverride || overrides.Any(ov => ov.WorkflowId == m.MonitorId && ov.Enabled),
                    config = ScopedMonitorConfig(m.ConfigJson)
                }),
                lastFetched = Db.Fmt(refreshedUtc), pending = pending, stale = starting, refreshError = fetch.Failed != null && mons.Count == 0 ? fetch.Failed.Result : null,
                overrides = overrides.Select(Pulse.Web.Models.OverrideVm.From), total = total
            });
        }

        private Dictionary<string, object> ScopedMonitorConfig(string json)
        {
            // Dependencies count as visible only when the object still exists and lies within the
            // current user's scope.
            return FilterMonitorDependencies(json, id => ObjectRepository.Get(id) != null && InScope(id));
        }

        internal static Dictionary<string, object> FilterMonitorDependencies(string json, Func<string, bool> visibleObject)
        {
            var config = Cfg(json);
            // Configs without a dependencies key are returned unchanged, with no error field
            // added.
            if (!config.ContainsKey("dependencies")) return config;
            var visible = new List<object>();
            foreach (var raw in PulseJson.Array(config, "dependencies"))
            {
                // Entries that are not JSON objects are dropped without setting dependencyError;
                // hidden objects are dropped and do set it.
                var dependency = raw as Dictionary<string, object>;
                if (dependency == null) continue;
                var id = PulseJson.Str(dependency, "objectId", "");
                if (visibleObject(id)) visible.Add(dependency);
                else config["dependencyError"] = "Some dependency objects are unavailable or outside your scope.";
            }
            config["dependencies"] = visible;
            return config;
        }

        [HttpPost]
        public ActionResult MonitorAction()
        {
            // The checks run in order: operator role, object exists (404), action type known
            // (400), scope (403), then write permission for the action's required operations.
            var guard = RequireOperator();
            if (guard != null) return guard;
            var body = ReadBodyObject();
            var oid = PulseJson.Str(body, "objectId", "");
            var monitorId = PulseJson.Str(body, "monitorId", "");
            var type = PulseJson.Str(body, "type", "");

            var obj = ObjectRepository.Get(oid);
            if (obj == null) return JsonError("Object not found.", 404);
            if (type != "ResetMonitor" && type != "RecalculateMonitor") return JsonError("Unknown action.", 400);
            if (!InScope(oid)) return JsonError("This object is outside your scope.", 403);
            var requiredOperations = ActionPolicy.OperationsFor(type);
            if (!CanWriteObject(oid, ScomTier.Operations, requiredOperations)) return ReadOnlyHere(ScomTier.Operations);

            // ResetMonitor passes every check above but is still refused here with a message
            // pointing the client to the preview-based reset flow; only RecalculateMonitor reaches
            // the queue.
            if (type == "ResetMonitor")
                return JsonError("Preview the underlying monitors before resetting health. Refresh Pulse to use the updated reset dialog.", 400);

            // The action is queued with the monitor id as its payload, and the returned number
            // lets the client follow its progress.
            var id = Enqueue(type, oid, obj.DisplayName,
                PulseJson.Serialize(new { monitorId = monitorId }));
            return JsonOk(new { ok = true, number = id });
        }

        internal static List<ResetTarget> ResolveResetTargets(IEnumerable<ResetTarget> roots,
                                                              Func<string, List<MonitorState>> read,
                                                              Func<string, bool> available)
        {
            var result = new List<ResetTarget>();
            // visited stops repeated work on shared nodes, while active holds only the current
            // path, so meeting a key still on the path means a cycle.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string, string, int> visit = null;
            visit = (oid, mid, depth) =>
            {
                // Keys join object and monitor id and compare case-insensitively, so id casing
                // does not create duplicates.
                var key = oid + ":" + mid;
                if (active.Contains(key)) throw new InvalidOperationException("A monitor dependency cycle prevents a safe reset.");
                if (visited.Contains(key)) return;
                // Limits: depth above 20 or 200 visited nodes aborts the walk, and more than 10
                // collected unit monitors aborts it below.
                if (depth > 20 || visited.Count >= 200) throw new InvalidOperationException("This monitor tree is too large. Select a smaller branch in Health Explorer.");
                if (!available(oid)) throw new InvalidOperationException("A reset target is unavailable or outside your scope. No monitors were reset.");
                var all = read(oid);
                var current = all.FirstOrDefault(m => string.Equals(m.MonitorId, mid, StringComparison.OrdinalIgnoreCase));
                if (current == null) throw new InvalidOperationException("The selected monitor is no longer present. Refresh Health Explorer.");
                var cfg = PulseJson.Object(current.ConfigJson) ?? new Dictionary<string, object>();
                var kind = PulseJson.Str(cfg, "resetKind", "");
                // A monitor without a resetKind means the cached snapshot predates that field, so
                // ResetSnapshotNeeded asks the caller for a refresh instead of failing.
                if (kind.Length == 0) throw new ResetSnapshotNeeded(oid);
                visited.Add(key);
                active.Add(key);
                // Only monitors in health state 2 or 3 are expanded or collected; others are
                // marked visited and add nothing to the plan.
                if (current.HealthState == 2 || current.HealthState == 3)
                {
                    if (kind == "unit")
                    {
                        result.Add(new ResetTarget { objectId = oid, monitorId = mid, name = current.MonitorName });
                        if (result.Count > 10) throw new InvalidOperationException("This selection expands to more than 10 underlying monitors. Select fewer alerts or a smaller Health Explorer branch.");
                    }
                    else if (kind == "dependency")
                    {
                        // Dependency rollups need a complete member list; a missing list or a
                        // recorded dependencyError from filtering stops the whole plan.
                        if (!cfg.ContainsKey("dependencies") || !string.IsNullOrEmpty(PulseJson.Str(cfg, "dependencyError", "")))
                            throw new InvalidOperationException("SCOM dependency members could not be read completely. Refresh Health Explorer before resetting.");
                        var dependencies = PulseJson.Array(cfg, "dependencies");
                        if (dependencies.Count == 0) throw new InvalidOperationException("No dependency members are available to reset.");
                        foreach (var raw in dependencies)
                        {
                            var dep = raw as Dictionary<string, object>;
                            var depObject = PulseJson.Str(dep, "objectId", ""); var depMonitor = PulseJson.Str(dep, "monitorId", "");
                            // Both ids must parse as GUIDs; the parsed value is discarded, as this
                            // is only validation.
                            Guid guidValue; if (!Guid.TryParse(depObject, out guidValue) || !Guid.TryParse(depMonitor, out guidValue)) throw new InvalidOperationException("Invalid dependency member.");
                            visit(depObject, depMonitor, depth + 1);
                        }
                    }
                    else if (kind == "aggregate")
                    {
                        // Aggregate children are the monitors on the same object whose parent id
                        // matches this monitor.
                        var children = all.Where(m => string.Equals(m.ParentMonitorId, mid, StringComparison.OrdinalIgnoreCase)).ToList();
                        if (children.Count == 0) throw new InvalidOperationException("The rollup has no readable child monitors.");
                        foreach (var child in children) visit(oid, child.MonitorId, depth + 1);
                    }
                    else throw new InvalidOperationException("Unknown monitor kind.");
                }
                // The key leaves the active path once its subtree is done; when an exception is
                // thrown it is never removed, but the whole resolution is abandoned anyway.
                active.Remove(key);
            };
            foreach (var root in roots) visit(root.objectId, root.monitorId, 0);
            return result;
        }

        string ResetPlanKey(string id) { return "pulse.reset-plan:" + CurrentUser.Name.ToLowerInvariant() + ":" + id; }

        [HttpPost]
        public ActionResult MonitorResetPlan()
        {
            var guard = RequireOperator();
            if (guard != null) return guard;
            var body = ReadBodyObject();
            var roots = new List<ResetTarget>();
            // Roots come from up to 10 alert ids when "ids" is present, otherwise from one
            // objectId and monitorId pair.
            if (body.ContainsKey("ids"))
            {
                List<string> alertIds;
                var idGuard = IdListExact(body, "ids", 10, out alertIds);
                if (idGuard != null) return idGuard;
                if (!AlertsInScope(alertIds)) return OutOfScope();
                var alerts = alertIds.Select(AlertRepository.Get).ToList();
                List<Alert> actionable;
                // Alerts must map to reset targets whose objects exist and are in scope; the rule
                // id of each actionable alert serves as its monitor id.
                var alertError = ResetAlertHealthTargets(alerts, id => ObjectRepository.Get(id) != null && InScope(id), out actionable);
                if (alertError != null) return JsonError(alertError, 400);
                roots.AddRange(actionable.Select(a => new ResetTarget { objectId = a.MonitoringObjectId, monitorId = a.RuleId }));
            }
            else
            {
                Guid oid, mid;
                if (!Guid.TryParse(PulseJson.Str(body, "objectId", ""), out oid) || !Guid.TryParse(PulseJson.Str(body, "monitorId", ""), out mid))
                    return JsonError("Invalid monitor target.", 400);
                // Parsed GUIDs are written back in lower-case hyphenated form, so later keys and
                // lookups see one format.
                roots.Add(new ResetTarget { objectId = oid.ToString(), monitorId = mid.ToString() });
            }
            try
            {
                var targets = ResolveResetTargets(roots, id => {
                    var refreshed = MonitorRepository.LastFetched(id);
                    var cached = MonitorRepository.ForObject(id);
                    // Monitor data fetched more than two minutes ago is refused through
                    // ResetSnapshotNeeded, which the catch below turns into a refreshingObjectId
                    // reply.
                    if (!refreshed.HasValue || refreshed.Value < DateTime.UtcNow.AddMinutes(-2)) throw new ResetSnapshotNeeded(id);
                    return cached;
                }, id => ObjectRepository.Get(id) != null && InScope(id));
                // Each target is labelled "object (path) — monitor" for the confirmation dialog,
                // and the path part is left out when empty.
                foreach (var target in targets) { var labelObj = ObjectRepository.Get(target.objectId); target.name = labelObj.DisplayName + (string.IsNullOrEmpty(labelObj.Path) ? "" : " (" + labelObj.Path + ")") + " — " + target.name; }
                var key = Guid.NewGuid().ToString("N");
                // The plan is cached with a two-minute absolute expiry under a key that includes
                // the lower-cased user name, so only the same user can use it and only briefly.
                System.Web.HttpRuntime.Cache.Insert(ResetPlanKey(key), targets, null, DateTime.UtcNow.AddMinutes(2), System.Web.Caching.Cache.NoSlidingExpiration);
                return JsonOk(new { key = key, targets = targets });
            }
            catch (ResetSnapshotNeeded stale) { return JsonOk(new { refreshingObjectId = stale.ObjectId }); }
            catch (InvalidOperationException invalid) { return JsonError(invalid.Message, 400); }
        }
    }
}
