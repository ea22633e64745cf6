/*
 * Builds the anonymous result objects for the SQL-focused dashboard cards, which are a SQL
 * instance table, a single-counter profile, a task list and a headline KPI tile. Each builder
 * checks its configuration first and returns a message or empty shape when there is nothing to
 * show. It then loads objects through ObjectRepository and batches their performance series
 * through PerfRepository. Before reading samples, it calls PerfRepository.Touch on the series it
 * will draw, so sparkline data comes from one SamplesFor call over a time window.
 */
using Pulse.Data;
using Pulse.Web.Infrastructure;
using Pulse.Web.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Mvc;

namespace Pulse.Web.Controllers
{
    public partial class ApiController : PulseController
    {
        // ==============================================================
        //  SPECIALISED CARD BUILDERS
        //  The camelCase field names of the returned shapes ARE the JSON
        //  contract the .js templates read at runtime; renaming is a
        //  breaking change.
        // ==============================================================
        internal static object DeepSqlInstancesCard(string countersCsv, int limit, bool showDatabases, ScopeFilter scope)
        {
            // With no class id for DeepSqlClass in the catalog, the card reports hasData false and
            // issues no other queries.
            if (string.IsNullOrEmpty(CatalogRepository.ClassIdByName(DeepSqlClass)))
                return new { hasData = false };

            // A blank or whitespace-only CSV falls back to five default counter names, and the
            // order given here becomes the column order of every row.
            var counters = SplitCsv(string.IsNullOrWhiteSpace(countersCsv)
                ? "Total Wait ms/sec/core,Signal Wait Pct,Blocked Session Count,Runnable Tasks Per Core,Worst Write Latency ms"
                : countersCsv);

            long matched;
            // Instances come back sorted by health and capped at limit, and the matched count is
            // passed through to the client as totalMatched.
            var instances = ObjectRepository.Search(new ObjectQuery {
                ClassName = DeepSqlClass, Scope = scope, Sort = "health", Limit = limit
            }, out matched);

            var ids = instances.Select(o => o.Id).ToList();

            // One round trip per headline column. Latest value only; sparklines are
            // fetched separately below for the handful we actually render.
            var topWait = PerfRepository.WorstForCounter(ids, "Wait Time ms/sec/core", false);

            // Engines are matched to instances by name against each instance's Path, not by id.
            var engines = ObjectRepository.ByClassAndNames(SqlEngineClass, instances.Select(i => i.Path));
            // Grouping by name case-insensitively and keeping the first entry stops ToDictionary
            // from throwing when two engines share a name.
            var engineByName = engines.GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                                      .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // This map is keyed by engine id, so rows reach their CPU series through the engine,
            // not through the instance id.
            var cpu = PerfRepository.ForCounter(engines.Select(e => e.Id), "CPU Utilization (%)")
                                      .ToDictionary(s => s.ObjectId);

            // Database rollup is opt-in.
            var dbRollup = showDatabases
                ? ObjectRepository.GroupCountsByPath(new ObjectQuery { ClassName = SqlDatabaseClass, Scope = scope })
                : new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);

            // This makes one query per counter, giving counter name to object id to series, and
            // ToDictionary expects at most one series per object per counter.
            var byCounter = counters.ToDictionary(c => c, c =>
                PerfRepository.ForCounter(ids, c).ToDictionary(s => s.ObjectId));

            // Series are deduplicated by Id, so a series that appears both in a counter column and
            // in topWait or cpu is touched and sampled only once.
            var shown = byCounter.Values.SelectMany(m => m.Values)
                .Concat(topWait.Values).Concat(cpu.Values)
                .GroupBy(s => s.Id).Select(g => g.First()).ToList();

            // One batched round trip for every sparkline we're about to draw.
            PerfRepository.Touch(shown.Select(s => s.Id));
            // Every sparkline covers the last 24 hours, and it only needs to be indexed here for
            // the series collected in shown.
            var sparks = PerfRepository.SamplesFor(shown.Select(s => s.Id), DateTime.UtcNow.AddHours(-24));

            var rows = instances.Select(o => {
                // A null Path is replaced with an empty string because Dictionary lookups throw on
                // a null key.
                ScomObject eng; engineByName.TryGetValue(o.Path ?? "", out eng);
                PerfSeries wait; topWait.TryGetValue(o.Id, out wait);
                // The CPU value is only available when an engine matched the instance's Path and
                // that engine has a CPU series.
                PerfSeries cpuS = null; if (eng != null && cpu.ContainsKey(eng.Id)) cpuS = cpu[eng.Id];
                // The rollup array is read positionally as total, online and offline, and it stays
                // null when databases are off or the instance has no Path.
                int[] dbs = showDatabases && !string.IsNullOrEmpty(o.Path) && dbRollup.ContainsKey(o.Path) ? dbRollup[o.Path] : null;
                // The wait and cpu sub-objects are null when the series is missing or has no
                // LastValue, so the template can tell "no data" apart from zero.
                return new {
                    id = o.Id, name = o.DisplayName, health = o.HealthState, maint = o.InMaintenance,
                    avail = o.IsAvailable, alerts = o.TotalAlerts, crit = o.TotalCritical,
                    engineId = eng != null ? eng.Id : null,
                    wait = wait == null || !wait.LastValue.HasValue ? null : new { seriesId = wait.Id, instance = wait.InstanceName, last = wait.LastValue, sampledAt = Db.Fmt(wait.LastSampleUtc), spark = SparkPoints(sparks[wait.Id], 48) },
                    cpu  = cpuS == null || !cpuS.LastValue.HasValue ? null : new { seriesId = cpuS.Id, objectId = cpuS.ObjectId, instance = cpuS.InstanceName, last = cpuS.LastValue, sampledAt = Db.Fmt(cpuS.LastSampleUtc), spark = SparkPoints(sparks[cpuS.Id], 48) },
                    databases = dbs == null ? null : new { total = dbs[0], online = dbs[1], offline = dbs[2] },
                    counters = counters.Select(c => {
                        PerfSeries s;
                        // A missing series yields a null slot instead of being skipped, so each
                        // row's counters list lines up index by index with the top-level counters
                        // array.
                        if (!byCounter[c].TryGetValue(o.Id, out s)) return (object)null;
                        return (object)new { seriesId = s.Id, instance = s.InstanceName, last = s.LastValue, sampledAt = Db.Fmt(s.LastSampleUtc), spark = SparkPoints(sparks[s.Id], 48) };
                    }).ToList()
                };
            }).ToList();

            // An instance counts as unfetched only when no configured counter and no top-wait
            // series exist for it; a single column with data keeps it out of the list.
            var unfetchedIds = instances
                .Where(o => counters.All(c => !byCounter[c].ContainsKey(o.Id)) && !topWait.ContainsKey(o.Id))
                .Select(o => o.Id).ToList();

            // The counters array is echoed back so the template can label columns in the same
            // order as each row's counters list.
            return new { hasData = true, counters, rows, totalMatched = matched, unfetchedIds };
        }

        // ==============================================================
        //  Counter profile card
        // ==============================================================
        internal static object CounterProfileCard(string classId, string groupId, string counter, string objectId, int limit, int hours, ScopeFilter scope)
        {
            // Without a counter name there is nothing to profile, so the card asks to be
            // configured.
            if (string.IsNullOrWhiteSpace(counter))
                return new { message = "Configure this card: pick an object type and a counter." };
            // Either a specific object or a class or group filter is required to pick what to
            // profile.
            if (string.IsNullOrWhiteSpace(objectId) && string.IsNullOrWhiteSpace(classId) && string.IsNullOrWhiteSpace(groupId))
                return new { message = "Configure this card: pick an object type and/or a specific object to profile." };

            // When mode is true, the object is chosen as the top result for the counter within the
            // class or group; when it is false, the given objectId is used directly.
            var mode = string.IsNullOrWhiteSpace(objectId);

            ScomObject o;
            if (mode)
            {
                var q = new ObjectQuery { ClassId = NullIfEmpty(classId), GroupId = NullIfEmpty(groupId), Scope = scope };
                // Only the first result is requested, and it is used only for its ObjectId.
                var top = ObjectRepository.TopByCounterInstances(q, counter, false, 1).FirstOrDefault();
                // With no object holding data, the card returns coverage numbers instead; for
                // example, with 10 objects in scope and 7 having the counter, overflowCount is 3.
                if (top == null)
                {
                    // Best-effort profile prefetch so counters we have no data for are warmed on the next sweep.
                    PerfRepository.Touch(ObjectRepository.UnfetchedSeriesIds(q, counter, 40));
                    long total, withCtr, missing;
                    ObjectRepository.CounterCoverage(q, counter, out total, out withCtr, out missing);
                    return new {
                        counter, mode, suffixes = new object[0],
                        totalObjects = total, overflowCount = total - withCtr,
                        missingNames = ObjectRepository.ObjectsMissingCounter(q, counter, 200)
                    };
                }
                // The top result's object can still be absent from the cache, and that case is
                // handled by the null check below.
                o = ObjectRepository.Get(top.ObjectId);
            }
            else
            {
                o = ObjectRepository.Get(objectId);
            }
            // This check covers both a top result whose object was not found and a configured
            // objectId that is not cached.
            if (o == null) return new { message = "The configured object is not in the cache." };

            // All series for this counter across this object's instances, each with a sparkline.

            var all = PerfRepository.AllInstancesForCounter(o.Id, counter, limit);
            // Touch is called on every series before SamplesFor, matching the order used by the
            // other cards.
            PerfRepository.Touch(all.Select(s => s.Id));
            // The sparkline window is the configured number of hours back from now.
            var sparks = PerfRepository.SamplesFor(all.Select(s => s.Id), DateTime.UtcNow.AddHours(-hours));

            // candidates holds the object's own id only when it returned no series, and is empty
            // otherwise.
            return new {
                counter,
                mode,
                objectId = o.Id,
                objectName = o.DisplayName,
                path = ScomObject.CollapsePath(o.Path),
                health = o.HealthState,
                suffixes = all.Select(s => new {
                    seriesId = s.Id,
                    // Prefer the display suffix, fall back to the raw instance
                    // name, then the empty total bucket.
                    instance = string.IsNullOrEmpty(s.DisplaySuffix)
                                ? (s.InstanceName.Length > 0 ? s.InstanceName : "(total)")
                                : s.DisplaySuffix,
                    rawName  = s.InstanceName,
                    last = s.LastValue,
                    sampledAt = Db.Fmt(s.LastSampleUtc),
                    spark = SparkPoints(sparks[s.Id], 48)
                }).ToList(),
                candidates = all.Count == 0 ? new List<string> { o.Id } : new List<string>()
            };
        }

        // ==============================================================
        // Tasks card
        // ==============================================================
        internal static object TasksCard(string classId, string groupId, string objectId, string mp, int limit, ScopeFilter scope, ICollection<string> allowedTaskIds)
        {
            // At least one of class, group or object must be set, or the card shows a
            // configuration message.
            if (string.IsNullOrWhiteSpace(classId) && string.IsNullOrWhiteSpace(groupId) && string.IsNullOrWhiteSpace(objectId))
                return new { message = "Configure this card: pick an object type (or a specific object) whose tasks to show." };

            List<ScomObject> targets;
            // A specific objectId takes precedence, and the class and group filters are then
            // ignored.
            if (!string.IsNullOrWhiteSpace(objectId))
            {
                var single = ObjectRepository.Get(objectId);
                // An object missing from the cache gives an empty target list, which leads to the
                // empty response below.
                targets = single == null ? new List<ScomObject>() : new List<ScomObject> { single };
            }
            else
            {
                long matched;
                // Targets are the first limit objects of the class or group, sorted by health.
                targets = ObjectRepository.Search(new ObjectQuery { ClassId = NullIfEmpty(classId), GroupId = NullIfEmpty(groupId), Scope = scope, Sort = "health", Limit = limit }, out matched);
            }
            // The empty response keeps the same three keys as a full one, so the template can
            // render it without extra checks.
            if (targets.Count == 0)
                return new { tasks = new object[0], objects = new object[0], recentRuns = new object[0] };

            var tasks = TaskRepository.ForAllObjects(targets.Select(t => t.Id).ToList());
            // The management pack filter compares names case-insensitively.
            if (!string.IsNullOrWhiteSpace(mp))
                tasks = tasks.Where(t => string.Equals(t.ManagementPack, mp, StringComparison.OrdinalIgnoreCase)).ToList();
            // A card can override the run-task entitlement to a safe (non-state-changing) subset.
            if (allowedTaskIds != null)
                tasks = tasks.Where(t => allowedTaskIds.Contains(t.Id)).ToList();

            // Both sets are case-insensitive, so run records with differently cased ids still
            // match their task and object.
            var taskIds = new HashSet<string>(tasks.Select(t => t.Id), StringComparer.OrdinalIgnoreCase);
            var objIds  = new HashSet<string>(targets.Select(t => t.Id), StringComparer.OrdinalIgnoreCase);
            // Only runs of the listed tasks on the listed objects are kept, and then one run per
            // task, the newest one.
            var recent  = TaskRepository.RunsForObjects(objIds).Where(r => taskIds.Contains(r.TaskId) && objIds.Contains(r.ObjectId)).GroupBy(r => r.TaskId, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();

            // Task rows go through TaskVm.From, while objects and runs are projected inline into
            // the JSON field names.
            return new {
                tasks = tasks.Select(Models.TaskVm.From).ToList(),
                objects = targets.Select(t => new { id = t.Id, name = t.DisplayName, health = t.HealthState }).ToList(),
                recentRuns = recent.Select(r => new { id = r.Id, taskId = r.TaskId, status = r.Status, who = r.RequestedBy, on = r.ObjectName, requestedUtc = Db.Fmt(r.RequestedUtc), completedUtc = Db.Fmt(r.CompletedUtc) })
                                   .ToList()
            };
        }

        // ==============================================================
        // sql-kpis headline
        // ==============================================================
        internal static object SqlKpisCard(ScopeFilter scope)
        {
            // The engine and database tiles come from per-class health summaries under the same
            // scope.
            var engine = ObjectRepository.SummaryByClass(SqlEngineClass, "SQL instances", scope);
            var db     = ObjectRepository.SummaryByClass(SqlDatabaseClass, "Databases", scope);
            // The class prefix is LIKE-escaped before the trailing % is appended, so any
            // characters in it that LIKE treats specially match literally; only the Critical and
            // Warning properties of the result are read.
            var alerts = AlertRepository.Search(new AlertQuery { State = "open", ClassLike = Db.EscapeLike("Microsoft.SQLServer.") + "%", Scope = scope, Limit = 1 });
            // Only the first result is taken, and it is null when no database in scope has this
            // counter.
            var lowest = ObjectRepository.TopByCounter(new ObjectQuery { ClassName = SqlDatabaseClass, Scope = scope }, "DB Available Space Total (%)", true, 1).FirstOrDefault();
            // sqlAlertsGroupId is returned only when that group object exists in the cache, and
            // lowestSpace is rounded to one decimal, so 37.46 becomes 37.5.
            return new {
                engine = Models.HealthTileVm.From(engine), database = Models.HealthTileVm.From(db),
                alertsCritical = alerts.Critical, alertsWarning = alerts.Warning,
                engineClassId = CatalogRepository.ClassIdByName(SqlEngineClass), dbClassId = CatalogRepository.ClassIdByName(SqlDatabaseClass),
                sqlAlertsGroupId = ObjectRepository.Get(SqlAlertsGroupId) != null ? SqlAlertsGroupId : null,
                lowestSpace = lowest == null ? null : new { value = Math.Round(lowest.Value.Value, 1), db = lowest.Name, objectId = lowest.ObjectId, at = Db.Fmt(lowest.At) }
            };
        }
    }
}
