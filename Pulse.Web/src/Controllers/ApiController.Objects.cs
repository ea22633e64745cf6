/*
 * Serves the JSON endpoints for the operations audit trail, object search and detail, per-object
 * actions, typeahead search and performance series. Most endpoints first check read or operator
 * rights, or the caller's scope through InScope or CurrentScope. They then read repositories and
 * the database directly and return anonymous objects through JsonOk. Objects enriches each page of
 * results with member counts and agent versions. ObjectAt gathers one object's detail from many
 * repositories and, for hosts, adds the 24-hour glance built by ObjectGlance. ObjectAction checks
 * the action type, queues it with Enqueue, and for maintenance also sets the object's flag at once
 * under the returned operation id.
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
        // --- operations -----------------------------------------------------------------

        [HttpGet]
        public ActionResult Actions(int limit = 50, bool mine = false)
        {
            // A non-null result from RequireRead is the denial response itself, so it is returned
            // as is; null means the caller may read.
            var denied = RequireRead();
            if (denied != null) return denied;
            // Non-admins may only list their own actions, so asking for the global trail without
            // mine=true is refused with 403.
            if (!mine && !CurrentUser.IsAdmin) return JsonError("The global audit trail is admin-only; use mine=true.", 403);

            // The limit is capped at 500, so limit=1000 asks for 500; a null user name lists
            // actions from every user.
            var actions = ActionRepository.Recent(Math.Min(limit, 500), mine ? CurrentUser.Name : null);
            var vms = actions.Select(ActionVm.From).ToList();
            // Item counts come from one call for all listed ids, as pairs whose Key is the item
            // count and whose Value is the failed count.
            var counts = ActionRepository.ItemCounts(actions.Select(a => a.Id));
            foreach (var vm in vms)
            {
                KeyValuePair<int, int> c;
                // An action with no entry in the counts keeps the view model's default items and
                // failed values.
                if (counts.TryGetValue(vm.id, out c)) { vm.items = c.Key; vm.failed = c.Value; }
            }
            return JsonOk(vms);
        }

        // --- objects --------------------------------------------------------------------

        [HttpGet]
        public ActionResult Objects(string text, string kind, string className, string health,
            string groupId, bool unhealthy = false, bool maint = false, string sort = "health",
            int limit = 200, int offset = 0,
            string kinds = null, string classLike = null,
            string classId = null, bool classExact = false,
            bool includeUntracked = false, bool hideMaint = false,
            bool withCounts = false, bool agents = false, bool memberCounts = false)
        {
            // NullIfEmpty turns blank query-string values into null, so an empty parameter does
            // not act as a filter; Text is passed through unchanged.
            var q = new ObjectQuery
            {
                IncludeUntracked = includeUntracked,
                Text = text, Kind = NullIfEmpty(kind), ClassName = NullIfEmpty(className),
                ClassId = NullIfEmpty(classId), ClassExact = classExact,
                ClassLike = NullIfEmpty(classLike),
                GroupId = NullIfEmpty(groupId), OnlyUnhealthy = unhealthy, OnlyInMaintenance = maint,
                HideMaintenance = hideMaint, Sort = sort, Limit = limit, Offset = offset,
                Scope = CurrentScope, AgentManaged = agents,
            };
            // Empty pieces are dropped, so "group,,da" becomes ["group","da"].
            if (!string.IsNullOrEmpty(kinds)) q.Kinds = kinds.Split(',').Where(k => k.Length > 0).ToList();
            // Non-numeric pieces map to -1 and are filtered out with negatives, so "1,x,3,-2"
            // yields [1,3].
            if (!string.IsNullOrEmpty(health)) q.HealthStates = health.Split(',').Select(s => {
                int v; return int.TryParse(s, out v) ? v : -1; }).Where(v => v >= 0).ToList();

            long total;
            // Search reports total through its out parameter, separately from the returned page of
            // items.
            var items = ObjectRepository.Search(q, out total).Select(ObjectVm.From).ToList();

            if (memberCounts)
            {
                // Only group and da objects get a member count, at one repository call per object.
                foreach (var vm in items.Where(v => v.kind == "group" || v.kind == "da"))
                    vm.members = ObjectRepository.GroupMemberCount(vm.id);
            }

            if (items.Count > 0)
            {
                // Agent version from each object's discovered properties.
                var ids = string.Join(",", items.Select((v, i) => "?" + (i + 1)));
                foreach (var d in Db.Query(
                    $"SELECT ObjectId, PropertiesJson FROM ObjectDetail WHERE ObjectId IN ({ids})",
                    rd => new { id = Db.Str(rd, 0), j = Db.Str(rd, 1) },
                    items.Select(v => (object)v.id).ToArray()))
                {
                    // Each detail row is matched back to its view model by id; if an id appeared
                    // twice, only the first model would be filled.
                    var vm = items.First(v => v.id == d.id);
                    var props = PulseJson.Object(d.j);
                    // "Agent Version" wins; "Agent version" is the default used when the first key
                    // yields nothing.
                    vm.agent = PulseJson.Str(props, "Agent Version", PulseJson.Str(props, "Agent version"));
                }
                // The agent table is read only when at least one item still lacks a version after
                // the property pass.
                if (items.Any(v => string.IsNullOrEmpty(v.agent)))
                {
                    // Fall back to the agent table: by host object id, then by name.
                    var byHost = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Only agents with a non-empty version are loaded; for repeated hosts or names
                    // the later row overwrites, and keys compare case-insensitively.
                    foreach (var a in Db.Query("SELECT HostObjectId, Name, Version FROM ScomAgent WHERE Version <> ''",
                                               rd => new { Host = Db.Str(rd, 0), Name = Db.Str(rd, 1), Ver = Db.Str(rd, 2) }))
                    {
                        if (!string.IsNullOrEmpty(a.Host)) byHost[a.Host] = a.Ver;
                        if (!string.IsNullOrEmpty(a.Name)) byName[a.Name] = a.Ver;
                    }
                    foreach (var vm in items.Where(v => string.IsNullOrEmpty(v.agent)))
                    {
                        string ver;
                        // The host id is tried first and the name only when that misses and the
                        // name is non-null; if both miss the item keeps no version.
                        if (!byHost.TryGetValue(vm.id, out ver) && (vm.name == null || !byName.TryGetValue(vm.name, out ver)))
                            continue;
                        vm.agent = ver;
                    }
                }
            }

            // An explicit class filter on a modeled class nothing tracks gets the untracked card.
            object scomInfo = UntrackedClassInfo(q.ClassId);

            // Without withCounts the response carries no counts and no asOf.
            if (!withCounts) return JsonOk(new { items, total, scomInfo });

            // The health counts use the same query object, so they reflect the same filters as the
            // item list.
            HealthSummary hc = ObjectRepository.HealthCounts(q);
            return JsonOk(new
            {
                items, total,
                counts = new
                {
                    total = hc.Total, healthy = hc.Healthy, warning = hc.Warning,
                    critical = hc.Critical, unmonitored = hc.Unmonitored, inMaintenance = hc.InMaintenance,
                },
                scomInfo,
                asOf = Db.Now(),
            });
        }

        /// <summary>A class filter on a modeled class the mirror tracks no instance of.
        /// Null when the class is absent from the model or something tracks it.</summary>
        private object UntrackedClassInfo(string classId)
        {
            // With no class filter there is no card at all.
            if (string.IsNullOrEmpty(classId)) return null;
            var cls = CatalogRepository.GetClass(classId);
            if (cls == null) return null;                       // not modeled → empty, no card
            if (ObjectRepository.ClassEffectivelyTracked(classId, null)) return null;   // something tracks it → normal browse

            var name = string.IsNullOrEmpty(cls.DisplayName) ? cls.Name : cls.DisplayName;
            // The fetch state of a "TrackClass" request for this class drives the card's status.
            var state = FetchStateOf(classId, "TrackClass", null, false, null);
            var failed = state.Failed != null;
            var done = state.Existing != null && state.Existing.Status == "Done";
            // Status precedence is pending, then failed, then done, then untracked, so a pending
            // request shows "tracking" even when an earlier one failed.
            return new { classId, className = cls.Name, classDisplay = name,
                pending = state.Pending, fetchId = state.Existing?.Id,
                status = state.Pending ? "tracking" : failed ? "failed" : done ? "done" : "untracked",
                failedResult = failed ? state.Failed.Result : null };
        }

        [HttpGet]
        public ActionResult Object(string id)
        {
            // A single current UTC time is handed down, so the maintenance check and the host
            // glance agree on "now".
            return ObjectAt(id, DateTime.UtcNow);
        }

        private ActionResult ObjectAt(string id, DateTime nowUtc)
        {
            var o = ObjectRepository.Get(id);
            // Existence is checked before scope, so an unknown id gives 404 whether or not it
            // would be in scope.
            if (o == null) return JsonError("Object not found.", 404);
            if (!InScope(id)) return OutOfScope();
            var isGroup = o.Kind == "group" || o.Kind == "da";

            // The user's last visit to the alerts page is passed to each alert view model below.
            var lastVisit = UserRepository.LastVisit(CurrentUser.Name, "alerts");
            DateTime? monitorAsOf;
            Dictionary<string, string> props = MonitorRepository.Detail(o.Id, out monitorAsOf);

            // Returns the first key whose value is present and non-empty, so "IPAddress" is used
            // only when "IP Address" is absent or blank.
            Func<string[], string> prop = keys =>
            {
                foreach (var k in keys)
                {
                    string v;
                    if (props.TryGetValue(k, out v) && !string.IsNullOrEmpty(v)) return v;
                }
                return null;
            };

            // Only for an object flagged in maintenance, the current window is the first of its
            // three latest history entries that has no end or ends after now.
            MaintenanceWindow mw = o.InMaintenance
                ? ObjectRepository.MaintenanceHistory(o.Id, 3).FirstOrDefault(w => !w.EndUtc.HasValue || w.EndUtc > nowUtc)
                : null;

            var inGroups = ObjectRepository.GroupsContaining(o.Id);
            // Native maintenance is looked up for the object together with every group that
            // contains it.
            var nativeMw = MaintenanceRepository.NativeForObject(o.Id, inGroups.Select(g => g.Id).ToList());
            long overrideCount;
            // Limit 1 is enough because only the count returned through overrideCount is used.
            OverrideRepository.Search(new OverrideQuery { ContextId = o.Id, Limit = 1 }, out overrideCount);
            // Up to 50 open alerts ranked by score; the response also uses the result's Total and
            // Critical counts.
            var openAlerts = AlertRepository.Search(new AlertQuery { ObjectId = o.Id, State = "open", Sort = "score", Limit = 50, Scope = CurrentScope });

            // Computers and unix objects count as hosts: only they get agent data and the glance,
            // and only non-hosts get a host computer id.
            bool isHost = o.Kind == "computer" || o.Kind == "unix";
            var agent = isHost ? AdminRepository.AgentForComputer(o.Id, o.Name) : null;
            ScomClassInfo cls = string.IsNullOrEmpty(o.ClassId) ? null : CatalogRepository.GetClass(o.ClassId);
            // Resolves the pack's display name, falling back to its Name, and to the class's own
            // pack string when no row matches.
            string packName = cls != null && !string.IsNullOrEmpty(cls.ManagementPack)
                ? Db.ScalarString("SELECT COALESCE(NULLIF(DisplayName, ''), Name) FROM ManagementPack WHERE Name = ?1 OR DisplayName = ?1 LIMIT 1", cls.ManagementPack) ?? cls.ManagementPack
                : null;
            // Monitor totals for the object: all, and unhealthy non-aggregates.
            var ms = MonitorRepository.ForObject(o.Id);
            // Unhealthy counts non-aggregate monitors in health state 2 or 3, while total counts
            // every monitor.
            var monitorCounts = new
            {
                total = ms.Count,
                unhealthy = ms.Count(m => !m.IsAggregate && (m.HealthState == 2 || m.HealthState == 3)),
            };

            return JsonOk(new
            {
                monitorCounts,
                o = ObjectVm.From(o),
                openAlerts = openAlerts.Total,
                openCriticalAlerts = openAlerts.Critical,
                classId = o.ClassId, className = o.ClassName, mp = packName,
                classDisplay = cls != null && !string.IsNullOrEmpty(cls.DisplayName) ? cls.DisplayName : o.ClassName,
                hostComputerId = isHost ? null : ObjectRepository.FindComputerId(o.HostComputer),
                groups = inGroups.Select(g => new { id = g.Id, displayName = g.DisplayName, healthState = g.HealthState }).ToList(),
                members = isGroup ? (long?)ObjectRepository.MemberCount(o.Id) : null,
                alerts = openAlerts.Items.Select(a => AlertVm.From(a, lastVisit)).ToList(),
                recentStateChanges = ObjectRepository.StateChanges(o.Id, 20).Select(StateChangeVm.From).ToList(),

                agent = agent == null ? null : new
                {
                    id = agent.Id, version = agent.Version, primaryServer = agent.PrimaryServer,
                    failoverServers = agent.FailoverServers, healthState = agent.HealthState,
                    installTime = Db.Fmt(agent.InstallTime), lastModified = Db.Fmt(agent.LastModified),
                    manuallyInstalled = agent.ManuallyInstalled, proxyingEnabled = agent.ProxyingEnabled,
                    ipAddress = agent.IPAddress, domain = agent.Domain,
                },
                hostGlance = isHost ? ObjectGlance(o, nowUtc) : null,
                maintenance = mw == null ? null : new
                {
                    startUtc = Db.Fmt(mw.StartUtc), endUtc = Db.Fmt(mw.EndUtc),
                    reason = mw.Reason, comment = mw.Comment, user = mw.User,
                    recursive = mw.Recursive,
                },
                nativeMaintenanceCount = nativeMw.Count,
                overrideCount = overrideCount,
                keyFacts = new
                {
                    ipAddress = prop(new[] { "IP Address", "IPAddress", "IP address" }),
                    domain = prop(new[] { "Domain", "NetBIOS Domain Name", "NetbiosDomainName", "DNS Domain Name" }),
                    agentVersion = prop(new[] { "Agent Version", "Agent version" }),
                    os = prop(new[] { "OS Operating System Version Display Name", "OS OS Version Display Name", "OS Display Name", "Guest OS", "OS Version", "OS OS Version", "OS Name" }),
                    logicalProcessors = prop(new[] { "Logical Processors", "OS Logical Processors" }),
                    memoryMb = prop(new[] { "OS Physical Memory (MB)", "Physical Memory (MB)" }),
                    hostServer = prop(new[] { "Host Server Name" }),
                    adSite = prop(new[] { "Active Directory Site" }),
                    osInstalled = prop(new[] { "OS Install Date" }),
                },
                monitorAsOf = Db.Fmt(monitorAsOf),
                canAct = CanActOn(id),
            });
        }

        /// <summary>The host Overview glance: the worst CPU, memory and disk series across the
        /// host and its hosted children, each with its last 24 hours averaged per 30-minute slot.</summary>
        private static object ObjectGlance(ScomObject o, DateTime nowUtc)
        {
            // Unix hosts report memory and disk under different counter names than other hosts.
            bool unix = o.Kind == "unix";
            var ids = new List<string> { o.Id };
            var ownerOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Children are added to the id list and mapped to the host in ownerOf; the result is
            // then looked up under the host's own id.
            foreach (var kv in ObjectRepository.HostedChildren(new[] { o.Name }))
            { ids.Add(kv.Key); ownerOf[kv.Key] = o.Id; }
            Func<string, bool, PerfSeries> worst = (counter, lowestIsWorst) =>
            {
                PerfSeries s;
                return PerfRepository.WorstForCounter(ids, counter, lowestIsWorst, ownerOf).TryGetValue(o.Id, out s) ? s : null;
            };
            var cpu = worst("% Processor Time", false);
            var mem = worst(unix ? "% Used Memory" : "PercentMemoryUsed", false);
            // Free space is worst when lowest and used space is worst when highest; unix values
            // are inverted later, so diskFree always shows free percent, e.g. 70 used gives 30.
            var disk = worst(unix ? "% Used Space" : "% Free Space", !unix);

            var since = nowUtc.AddHours(-24);
            // One call fetches the last 24 hours of samples for whichever of the three series were
            // found.
            var samples = PerfRepository.SamplesFor(new[] { cpu, mem, disk }.Where(s => s != null).Select(s => s.Id), since);
            Func<PerfSeries, bool, List<double>> points = (s, invert) =>
            {
                var result = new List<double>();
                List<PerfSample> ss;
                if (s == null || !samples.TryGetValue(s.Id, out ss) || ss.Count == 0) return result;
                var byBucket = new SortedDictionary<long, List<double>>();
                foreach (var p in ss)
                {
                    // The slot is whole 30-minute steps since the window start, e.g. a sample 95
                    // minutes in falls in slot 3; earlier samples are clamped to slot 0.
                    long b = (long)Math.Floor((p.TimeUtc - since).TotalMinutes / 30);
                    if (b < 0) b = 0;
                    List<double> vals;
                    if (!byBucket.TryGetValue(b, out vals)) byBucket[b] = vals = new List<double>();
                    vals.Add(invert ? 100 - p.Value : p.Value);
                }
                // The sorted keys keep the averages in time order, rounded to one decimal; empty
                // slots add no point, so the list can hold fewer than 48 values.
                foreach (var vals in byBucket.Values) result.Add(Math.Round(vals.Average(), 1));
                return result;
            };
            Func<PerfSeries, bool, object> series = (s, invert) => s == null ? null : (object)new
            {
                sampleId = s.Id, objectId = s.ObjectId,
                last = s.LastValue.HasValue ? (double?)Math.Round(invert ? 100 - s.LastValue.Value : s.LastValue.Value, 1) : (double?)null,
                asOf = Db.Fmt(s.LastSampleUtc),
                instance = !string.IsNullOrEmpty(s.DisplaySuffix) ? s.DisplaySuffix : s.InstanceName,
                counter = s.CounterName,
                points = points(s, invert),
            };
            return new { cpu = series(cpu, false), memory = series(mem, false), diskFree = series(disk, unix) };
        }

        // --- per-object actions ---------------------------------------------------------

        [HttpPost]
        public ActionResult ObjectAction()
        {
            var b = ReadBodyObject();
            string type = PulseJson.Str(b, "type", "");
            // RefreshGroup and FetchEvents need only read rights; every other type, unknown ones
            // included, needs operator rights and the per-object write check.
            bool glance = type == "RefreshGroup" || type == "FetchEvents";
            var denied = glance ? RequireRead() : RequireOperator();   // a cached-view refresh is not a write
            if (denied != null) return denied;
            string objectId = PulseJson.Str(b, "objectId", "");
            var o = ObjectRepository.Get(objectId);
            if (o == null) return JsonError("Object not found.", 404);
            if (!InScope(objectId)) return JsonError("This object is outside your scope.", 403);
            // The write check is made against the operations ActionPolicy lists for this action
            // type.
            if (!glance && !CanWriteObject(objectId, ScomTier.Operator, ActionPolicy.OperationsFor(type)))
                return ReadOnlyHere(ScomTier.Operator);

            var parms = new Dictionary<string, object>();
            switch (type)
            {
                case "StartMaintenance":
                    // Minutes are clamped to 5 through 43200, default 60, so 2 becomes 5 and
                    // 100000 becomes 43200.
                    parms["minutes"] = Math.Max(5, Math.Min(PulseJson.Int(b, "minutes", 60), 43200));
                    parms["reason"] = PulseJson.Str(b, "reason", "PlannedOther");
                    parms["comment"] = PulseJson.Str(b, "comment", "");
                    parms["recursive"] = PulseJson.Bool(b, "recursive", true);
                    break;
                case "StopMaintenance":
                    // Recursive is forwarded only when the body names it, so an absent value is
                    // left out of the parameters.
                    if (b.ContainsKey("recursive")) parms["recursive"] = PulseJson.Bool(b, "recursive", true);
                    break;
                case "FetchEvents":
                    // The event limit is clamped to 10 through 500, default 100.
                    parms["limit"] = Math.Max(10, Math.Min(PulseJson.Int(b, "limit", 100), 500));
                    break;
                case "ResetHealth": break;
                case "RecalculateHealth": break;
                case "RefreshGroup": break;
                default: return JsonError("Unknown action type.", 400);
            }

            // The queued operation's id is returned to the caller and also tags the optimistic
            // maintenance update.
            long opId = Enqueue(type, objectId, o.DisplayName, PulseJson.Serialize(parms));
            if (type == "StartMaintenance")
                ObjectRepository.SetMaintenanceOptimistic(objectId, true, DateTime.UtcNow.AddMinutes((int)parms["minutes"]), opId);
            if (type == "StopMaintenance")
                ObjectRepository.SetMaintenanceOptimistic(objectId, false, null, opId);

            return JsonOk(new { queued = true, operationId = opId });
        }

        // --- typeahead ---------------------------------------------------------------

        [HttpGet]
        [ValidateInput(false)]
        public ActionResult Search(string q, int limit = 12)
        {
            // Hits are capped at 40 and limited to the caller's scope.
            var hits = SearchRepository.Search(q, Math.Min(limit, 40), CurrentScope);
            return JsonOk(hits.Select(h => new
            {
                type = h.Type, id = h.Id, title = h.Title, subtitle = h.Subtitle,
                state = h.State, url = Url.Content("~" + h.Url),
            }).ToList());
        }

        /// <summary>
        /// A request validation failure, such as '&lt;' in a filter value, becomes a JSON 400 here
        /// instead of the base error handling; other exceptions fall through to the base.
        /// </summary>
        protected override void OnException(ExceptionContext filterContext)
        {
            if (!filterContext.ExceptionHandled
                && filterContext.Exception is HttpRequestValidationException)
            {
                // Marking the exception handled keeps the base pipeline from producing its own
                // error response.
                filterContext.ExceptionHandled = true;
                filterContext.Result = JsonError(
                    "Text with '<' cannot be used in this filter.", 400);
                return;
            }
            base.OnException(filterContext);
        }

        // --- performance -----------------------------------------------------------------

        [HttpGet]
        public ActionResult Perf(string objectId, bool spark = false)
        {
            // The scope check runs before any series is read.
            if (!InScope(objectId)) return OutOfScope();
            // spark: the object's own series only, no hosted-child expansion.
            if (spark) return JsonOk(PerfWithSparks(objectId));

            // The object's own series come first; series of hosted objects are appended after
            // them.
            var series = PerfRepository.ForObject(objectId).Select(PerfSeriesVm.From).ToList();
            var o = ObjectRepository.Get(objectId);

            // add the series of objects hosted on this one, labelled with their names
            if (o != null && !string.IsNullOrEmpty(o.Name))
            {
                // Hosted objects are looked up by the host's name, leaving out the host itself,
                // at most 200 of them.
                var kids = ObjectRepository.HostedOn(o.Name, objectId, 200);
                if (kids.Count > 0)
                {
                    var names = kids.ToDictionary(k => k.Id, k => k.DisplayName);
                    foreach (var s in PerfRepository.ForObjects(names.Keys))
                    {
                        var vm = PerfSeriesVm.From(s);
                        // Child series get " @ " and the child's display name added to their label
                        // so they can be told apart from the host's.
                        vm.label += " @ " + names[s.ObjectId];
                        series.Add(vm);
                    }
                }
            }

            PerfRepository.TouchObject(objectId);
            return JsonOk(series);
        }

        [HttpGet]
        public ActionResult PerfSamples(long id, int hours = 24, string from = null, string to = null)
        {
            // The series is loaded first because the scope check needs its object id.
            var s = PerfRepository.Get(id);
            if (s == null) return JsonError("Series not found", 404);
            // the scope check is on the series' object
            if (!InScope(s.ObjectId)) return OutOfScope();
            PerfRepository.Touch(new[] { id });
            PerfStitch.Plan plan;
            // The optional from and to texts are parsed by Db.Parse; StitchedPoints returns the
            // points and its plan, and both go into the answer.
            var points = StitchedPoints(s, hours, Db.Parse(from), Db.Parse(to), out plan);
            return JsonOk(PerfAnswer(s, null, points, plan));
        }
    }
}
