using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;
using Pulse.Web.Models;

namespace Pulse.Web.Controllers
{
    /// <summary>
    /// JSON endpoints the browser calls from search boxes and command buttons. Every action here answers
    /// from the cache and never from SCOM itself, so type-ahead is instant.
    ///
    /// Reads from SCOM never run inline. They are queued as an action, a resident agent
    /// picks them up and reports the outcome, and the browser polls. The button stays responsive — and a
    /// slow or absent action server can never hang an HTTP request.
    /// </summary>
    public partial class ApiController : PulseController
    {
        // ------------------------------------------------------------------
        // Performance
        // ------------------------------------------------------------------

        /// <summary>The object's series (and those of objects hosted on it) with a 24-hour sparkline each.</summary>
        private static List<object> PerfWithSparks(string objectId) => PerfWithSparksAt(objectId, DateTime.UtcNow);

        private static List<object> PerfWithSparksAt(string objectId, DateTime nowUtc)
        {
            var series = PerfRepository.ForObject(objectId);
            var obj = ObjectRepository.Get(objectId);

            // Series of objects hosted on this one are shown too, labelled with the hosted object's name.
            var hostedNames = new Dictionary<long, string>();
            if (obj != null && !string.IsNullOrEmpty(obj.Name))
            {
                var hosted = ObjectRepository.HostedOn(obj.Name, objectId, 200);
                if (hosted.Count > 0)
                {
                    var names = hosted.ToDictionary(h => h.Id, h => h.DisplayName);
                    foreach (var hs in PerfRepository.ForObjects(names.Keys))
                    {
                        series.Add(hs);
                        // The label lookup is keyed by series id, while `names` is keyed by the
                        // hosted object's id. The series' ObjectId must be one of the hosted ids
                        // passed to ForObjects, or the indexer throws.
                        hostedNames[hs.Id] = names[hs.ObjectId];
                    }
                }
            }
            // The cap is applied after hosted series are appended. The object's own series come
            // first, so hosted ones are the first to be cut.
            series = series.Take(150).ToList();
            PerfRepository.TouchObject(objectId);

            var since = nowUtc.AddHours(-24);
            // One batched sample read covers every kept series, rather than one query per card.
            var samples = PerfRepository.SamplesFor(series.Select(s => s.Id), since);
            var result = new List<object>();
            foreach (var s in series)
            {
                var m = PerfSeriesVm.From(s);
                string hostName;
                if (hostedNames.TryGetValue(s.Id, out hostName)) m.label = m.label + " @ " + hostName;

                // One point per hour: the average of that hour's samples.
                var spark = new List<double>();
                List<PerfSample> points;
                if (samples.TryGetValue(s.Id, out points) && points.Count > 0)
                {
                    var buckets = new SortedDictionary<long, List<double>>();
                    foreach (var p in points)
                    {
                        // Bucket index is whole hours since the start of the window. A sample 90
                        // minutes after `since` gives 90 / 60 = 1.5, which floors to bucket 1.
                        long bucket = (long)Math.Floor((p.TimeUtc - since).TotalMinutes / 60d);
                        // A sample stamped before `since` would give a negative bucket. It is
                        // folded into the first hour rather than dropped or given its own point.
                        if (bucket < 0) bucket = 0;
                        List<double> values;
                        if (!buckets.TryGetValue(bucket, out values)) buckets[bucket] = values = new List<double>();
                        values.Add(p.Value);
                    }
                    // SortedDictionary yields buckets in ascending hour order, so the sparkline
                    // reads oldest to newest. Empty hours produce no point, so the sparkline can
                    // hold fewer than 24 values and gaps are closed up.
                    foreach (var bucketValues in buckets.Values) spark.Add(Math.Round(bucketValues.Average(), 2));
                }
                result.Add(new
                {
                    m.id, m.objectId, m.objectName, m.counter, m.instance, m.label,
                    m.lastSample, m.lastFetched, m.target, m.lastValue, m.pinned, spark
                });
            }
            return result;
        }

        /// <summary>
        /// Asks the agent to refresh performance soon. At most once a second; a failure to
        /// record the request is ignored, the next nudge tries again.
        /// </summary>
        internal static void NudgePerfRefresh()
        {
            var now = DateTime.UtcNow;
            // The timestamp is checked and set without a lock. Two requests landing together can
            // both write the setting, which only repeats the same wake request.
            if (now - _lastPerfNudge < TimeSpan.FromSeconds(1)) return;
            _lastPerfNudge = now;
            try
            {
                // The wake request goes through a shared setting the agent reads, not a direct
                // call, so this method never waits on the agent.
                SettingsRepository.Set("Perf.WakeRequestedUtc", Db.Fmt(now));
            }
            catch
            {
            }
        }

        /// <summary>One chart's answer: the series, its points and how they were stitched together.</summary>
        private static object PerfAnswer(PerfSeries s, string objectName, List<object[]> points, PerfStitch.Plan plan)
        {
            // Only report stale, and only nudge, when a refresh could actually happen: reads not
            // suppressed and the service seen alive. Otherwise the page would keep asking for work
            // nobody will do.
            bool stale = PerfRepository.IsStale(s, DateTime.UtcNow) && !PerfRepository.Suppressed
                         && ServiceStatus.IsAlive(DateTime.UtcNow);
            if (stale) NudgePerfRefresh();
            return new
            {
                series = PerfSeriesVm.From(s),
                objectName,
                points,
                pending = plan.Pending,
                stale,
                warehouse = plan.WantsWarehouse ? plan.Warehouse : null,
                grain = plan.WantsWarehouse ? plan.Grain : null,
                liveFrom = Db.Fmt(plan.LiveFrom),
                from = Db.Fmt(plan.From),
                to = Db.Fmt(plan.To),
                resolution = plan.Resolution,
                reason = plan.Reason.Length > 0 ? plan.Reason : null,
                horizon = Db.Fmt(plan.Horizon),
                whFrom = plan.WantsWarehouse ? Db.Fmt(plan.WhFrom) : null,
                whTo = plan.WantsWarehouse ? Db.Fmt(plan.WhTo) : null,
                retention = new { raw = plan.RetentionRawDays, hourly = plan.RetentionHourlyDays, daily = plan.RetentionDailyDays }
            };
        }

        private static List<object[]> StitchedPoints(PerfSeries s, int hours, DateTime? from, DateTime? to, out PerfStitch.Plan plan)
            => StitchedSamples(s, hours, from, to, out plan).Select(FormatPoint).ToList();

        /// <summary>[time, value] for a live sample, [time, avg, min, max] for a warehouse one.</summary>
        internal static object[] FormatPoint(StitchPoint p)
        {
            // A point with neither Min nor Max set came from a live sample. It is sent as a
            // 2-element array, so the client tells live from warehouse points by array length.
            if (!p.Min.HasValue && !p.Max.HasValue)
                return new object[] { Db.Fmt(p.T), Math.Round(p.V, 3) };
            return new object[]
            {
                Db.Fmt(p.T),
                Math.Round(p.V, 3),
                p.Min.HasValue ? Math.Round(p.Min.Value, 3) : (double?)null,
                p.Max.HasValue ? Math.Round(p.Max.Value, 3) : (double?)null
            };
        }

        internal static List<StitchPoint> StitchedSamples(PerfSeries s, int hours, DateTime? from, DateTime? to, out PerfStitch.Plan plan)
            => StitchedSamplesAt(s, hours, from, to, DateTime.UtcNow, out plan);

        /// <summary>
        /// The series over a window: cached warehouse rows for the older part, live samples for
        /// the rest. Without a warehouse the window reaches back 720 hours at most.
        /// </summary>
        internal static List<StitchPoint> StitchedSamplesAt(PerfSeries s, int hours, DateTime? from, DateTime? to, DateTime now, out PerfStitch.Plan plan)
        {
            bool warehouse = PerfStitch.WarehouseConfigured();
            int liveDays = SettingsRepository.GetInt("Perf.RetentionDays", 7);
            // With a warehouse the reachable depth is its retention in days × 24. For example, 400
            // days gives 9600 hours. Without one, the limit is a fixed 720 hours (30 days).
            int maxHours = warehouse ? 24 * SettingsRepository.GetInt("Warehouse.RetentionDays", 400) : 720;

            // A `to` in the future, or none at all, is clamped to now.
            var windowTo = to.HasValue && to.Value < now ? to.Value : now;
            // An explicit `from` wins over `hours`. Otherwise the depth is clamped to 1..maxHours
            // hours before `to`.
            var windowFrom = from ?? windowTo.AddHours(-Math.Max(1, Math.Min(hours, maxHours)));
            // Even an explicit `from` may not reach past the retention limit, which is measured
            // from now rather than from `to`.
            if (windowFrom < now.AddHours(-maxHours)) windowFrom = now.AddHours(-maxHours);
            // An empty or inverted window is widened to the 5 minutes before `to` instead of being
            // rejected. This differs from FetchPerf, which returns an error for the same case.
            if (windowFrom >= windowTo) windowFrom = windowTo.AddMinutes(-5);

            plan = PerfStitch.Resolve(windowFrom, windowTo, liveDays, warehouse, PerfStitch.Retention.Read(), s.EntityGuid, now,
                                      grain => PerfRepository.WarehouseCover(s.Id, grain, now - PerfStitch.CacheMaxAge));

            var points = new List<StitchPoint>();
            // Warehouse rows are used only when the plan says the cache already holds them. Any
            // other warehouse state leaves only the live part, and the plan's Pending/Warehouse
            // fields tell the page why.
            if (plan.Warehouse == "cached")
            {
                foreach (var w in PerfRepository.WarehouseSamples(s.Id, plan.Grain, plan.WhFrom, plan.WhTo))
                    points.Add(new StitchPoint { T = w.TimeUtc, V = w.Avg, Min = w.Min, Max = w.Max });
            }
            // The live range can be empty when the whole window lies in the warehouse part.
            if (plan.LiveTo > plan.LiveFrom)
            {
                // Warehouse points are added first and live points after. The result is ordered by
                // time only if the plan keeps the warehouse range before LiveFrom.
                points.AddRange(PerfRepository.Samples(s.Id, plan.LiveFrom, plan.LiveTo)
                                              .Select(x => new StitchPoint { T = x.TimeUtc, V = x.Value }));
            }
            return points;
        }

        /// <summary>
        /// Queues a performance read for one object (<c>objectId</c>), or for a set of
        /// objects (<c>objectIds</c>) in batches of 10. The body may name the series to read
        /// (<c>seriesIds</c>), a depth in hours or a from/to window, and a source: sdk (the
        /// default), warehouse, or both. An identical pending read is reused instead of
        /// queuing another. Always returns JSON.
        /// </summary>
        [HttpPost]
        public ActionResult FetchPerf()
        {
            var denied = RequireRead();
            if (denied != null) return denied;

            var body = ReadBodyObject();

            // ------------------------------------------------------------- group discovery
            // A set of objects: we enqueue batches of 10 members until every member the
            // cache knows is attached. The FIRST task id is what the page polls.
            object rawIds;
            // A string is also IEnumerable (of chars), so it is excluded explicitly. A bare string
            // must not be read as a list of one-character ids.
            if (body.TryGetValue("objectIds", out rawIds) && rawIds is System.Collections.IEnumerable && !(rawIds is string))
            {
                var ids = new List<string>();
                foreach (var o in (System.Collections.IEnumerable)rawIds)
                {
                    var s = o == null ? null : o.ToString();
                    if (!string.IsNullOrWhiteSpace(s)) ids.Add(s);
                }
                // Duplicates are removed before the 200 cap is checked, so a repeated id does not
                // count twice.
                ids = ids.Distinct().ToList();
                if (ids.Count == 0) return JsonError("objectIds named no objects.", 400);
                // Refuse the whole set rather than truncating it. Uncapped it is
                // an unbounded number of pending enqueues.
                if (ids.Count > 200)
                    return JsonError("At most 200 objects per counter-discovery request; this named " + ids.Count + ". Split it.", 400);

                // Deleted and out-of-scope objects are dropped silently. The request fails only if
                // none remain.
                var members = ObjectRepository.ByIds(ids)
                                              .Where(o => !o.IsDeleted && InScope(o.Id)).ToList();
                if (members.Count == 0) return JsonError("None of the named objects are in the cache (or in your scope).", 400);

                int hoursG = Pulse.Data.PulseJson.Int(body, "hours",
                                                      SettingsRepository.GetInt("Perf.DefaultHours", 24));
                long firstG = 0;
                int childCount = 0;
                var children = new List<long>();
                // Members are processed in order in slices of 10. For example, 23 members give
                // chunks 1–10, 11–20 and 21–23, and three tasks.
                for (int i = 0; i < members.Count; i += 10)
                {
                    var chunk = members.Skip(i).Take(10).ToList();
                    // A single member keeps its own name as the label; a chunk says which
                    // slice it reads (the tasks board is all an operator has).
                    string label = members.Count <= 10 && chunk.Count == 1
                        ? chunk[0].DisplayName
                        : "objects " + (i + 1) + "–" + (i + chunk.Count) + " of " + members.Count + " (counter discovery)";
                    // Each chunk's task is filed under its first member's id. Group reads are
                    // always queued as live (sdk) reads and are never coalesced with pending ones.
                    long cid = Enqueue("FetchPerf", chunk[0].Id, label,
                                       PulseJson.Serialize(new { hours = hoursG, objectIds = chunk.Select(o => o.Id).ToList(), source = "sdk" }));
                    // Task ids are never 0, so 0 marks that no task has been recorded yet.
                    if (firstG == 0) firstG = cid;
                    children.Add(cid);
                    childCount++;
                }
                return JsonOk(new { ok = true, taskId = firstG, taskIds = children, refreshed = true,
                                    members = members.Count, chunks = childCount });
            }

            var objectId = PulseJson.Str(body, "objectId", "");
            var obj = ObjectRepository.Get(objectId);
            if (obj == null) return JsonError("Object not found.", 404);
            if (!InScope(objectId)) return OutOfScope();

            int hours = PulseJson.Int(body, "hours", SettingsRepository.GetInt("Perf.DefaultHours", 24));

            // ------------------------------------------------------------- the data source
            string source = PulseJson.Str(body, "source", "sdk").ToLowerInvariant();
            if (source != "sdk" && source != "warehouse" && source != "both")
                return JsonError("source must be sdk, warehouse or both.", 400);

            string whFrom = null, whTo = null;
            var from = Db.Parse(PulseJson.Str(body, "from", ""));
            var to = Db.Parse(PulseJson.Str(body, "to", ""));
            // When either end is given, the window is recorded and stored with the task. When
            // neither is given, the read is described by `hours` alone.
            if (from.HasValue || to.HasValue)
            {
                // A requested WINDOW replaces the depth. Validated and clamped
                // to the warehouse retention on the server too.
                var nowUtc = DateTime.UtcNow;
                var windowTo = to.HasValue && to.Value < nowUtc ? to.Value : nowUtc;
                var windowFrom = from ?? windowTo.AddHours(-Math.Max(1, hours));
                int maxHours = 24 * SettingsRepository.GetInt("Warehouse.RetentionDays", 400);
                if (windowFrom < nowUtc.AddHours(-maxHours)) windowFrom = nowUtc.AddHours(-maxHours);
                // An inverted or empty window is an error here, not widened as it is when charts
                // are drawn.
                if (windowFrom >= windowTo)
                    return JsonError("The window is empty (from must be before to).", 400);
                whFrom = Db.Fmt(windowFrom);
                whTo = Db.Fmt(windowTo);
            }
            // ------------------------------------------------------------- series names
            // An OPTIONAL narrowing filter for a live read. None means "every counter that
            // object emitted in the window".
            var counters = new List<long>();
            // Entries that do not parse as a long are skipped silently.
            if (body.TryGetValue("seriesIds", out var rawSelected) && rawSelected is System.Collections.IEnumerable && !(rawSelected is string))
            {
                foreach (var o in (System.Collections.IEnumerable)rawSelected)
                {
                    long seriesId;
                    if (o != null && long.TryParse(o.ToString(), out seriesId)) counters.Add(seriesId);
                }
            }

            // A warehouse fetch names its series (seriesIds).
            if (source != "sdk")
            {
                // "Switched off" and "location not resolved yet" get different answers.
                if (!PerfStitch.WarehouseConfigured())
                    return JsonError(PerfStitch.WarehouseExplicitlyOff()
                        ? "The Data Warehouse is switched off (Settings → Performance → Data Warehouse)."
                        : "The Data Warehouse location has not been resolved from SCOM yet (Settings → Performance → Data Warehouse → Test warehouse).", 400);
                // An empty list means "every counter" only for a live read. A warehouse read must
                // name its series.
                if (counters.Count == 0) return JsonError("A warehouse fetch names the series to read (seriesIds).", 400);
                // Uncapped, a client ignoring the row cap could name every series
                // an object carries in one warehouse round.
                // The cap must hold server-side, not trust the UI.
                if (counters.Count > 50)
                    return JsonError("At most 50 series per warehouse fetch; this request named " + counters.Count + ". Split it.", 400);
                counters = counters.Distinct().OrderBy(x => x).ToList();
            }

            // Sorting and de-duplicating gives a canonical list, so two requests naming the same
            // series in a different order match in the coalescing check below.
            counters = counters.Distinct().OrderBy(x => x).ToList();

            // Coalesce identical refreshes into one pending server task: a recent
            // pending read that already covers this request is answered with its id.
            foreach (var pending in ActionRepository.RecentFetches(objectId, "FetchPerf", DateTime.UtcNow))
            {
                // The current user is part of the match, so one user's pending read is never
                // handed to another.
                if (ActionRepository.CoversPerfRead(pending, CurrentUser.Name, objectId, source, hours,
                                                    whFrom, whTo, counters))
                    return JsonOk(new { ok = true, taskId = pending.Id, refreshed = false });
            }

            var id = Enqueue("FetchPerf", objectId, obj.DisplayName,
                             whFrom != null
                                 ? PulseJson.Serialize(new { hours, seriesIds = counters, source, from = whFrom, to = whTo })
                                 : PulseJson.Serialize(new { hours, seriesIds = counters, source }));
            return JsonOk(new { ok = true, taskId = id, refreshed = true });
        }

        /// <summary>Every pinned series, across every object — answered from the cache.</summary>
        [HttpGet]
        public ActionResult PinnedSeries()
        {
            // Scoped users see only pins on objects in their scope.
            var pinned = PerfRepository.Pinned();
            // An out-of-scope object's pinned series belong to someone else's
            // sight. Admins' and unscoped users' pins are unchanged.
            if (CurrentUser.IsScoped) pinned = pinned.Where(s => InScope(s.ObjectId)).ToList();

            // Each series knows only its object's id; the page wants a name to show, and
            // one query for the lot beats one per pinned card.
            var objects = ObjectRepository.ByIds(pinned.Select(s => s.ObjectId))
                                          .ToDictionary(o => o.Id, o => o.DisplayName);
            // A series whose object is missing from the cache shows the raw object id as its
            // target.
            return JsonOk(pinned.Select(s =>
            {
                var m = PerfSeriesVm.From(s);
                m.target = objects.TryGetValue(s.ObjectId, out var name) ? name : s.ObjectId;
                return m;
            }).ToList());
        }

        /// <summary>
        /// The counters a given class emits, from the cache — driven by its
        /// samples rather than its rules, so the build page calls it the moment
        /// a class is chosen and offers exactly what that class reports.
        /// </summary>
        [HttpGet]
        public ActionResult CounterNames(string classId)
        {
            // A blank class answers with an empty list, not an error, so an unset picker costs
            // nothing.
            if (string.IsNullOrWhiteSpace(classId)) return JsonOk(new List<string>());
            return JsonOk(ObjectRepository.DistinctCounterNames(
                new ObjectQuery { ClassId = classId, Scope = CurrentScope }, 500));
        }

        /// <summary>What the named computers report, across every class that hosts them.</summary>
        [HttpGet]
        public ActionResult HostCounters(string hosts)
        {
            return JsonOk(HostCountersFor(Pulse.Web.Infrastructure.HostScope.Resolve(
                Pulse.Web.Infrastructure.HostScope.FromCsv(hosts), CurrentScope, 20)));
        }

        /// <summary>Star a series so it appears on every user's System pulse board.</summary>
        [HttpPost]
        public ActionResult PinPerf(long id, bool pinned)
        {
            var denied = RequireRead();
            if (denied != null) return denied;
            var s = PerfRepository.Get(id);
            if (s == null) return JsonError("Series not found", 404);
            // The series id arrives from the client, so scope is checked on the series' own
            // object.
            if (!InScope(s.ObjectId)) return OutOfScope();    // the id is in the URL
            // The pin is global, not per user; the caller's name is recorded with it.
            PerfRepository.SetPinned(id, pinned, CurrentUser.Name);
            return JsonOk(new { ok = true });
        }

        /// <summary>
        /// Which saved views <paramref name="principal"/> has starred, in THEIR
        /// order. Comma-separated ids in one pref row - one read per page, and a
        /// page never hits the database to learn what to draw.
        /// </summary>
        public static List<string> PinnedViewIds(string principal)
            => UserRepository.GetPref(principal, ViewPinnedPref, "")
                             .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                             .ToList();

        /// <summary>A user's saved views for one page — their own first, then shared ones.</summary>
        [HttpGet]
        public ActionResult Views(string page = "alerts")
        {
            // The pinned set is read once per request and shared by every row.
            var pinned = new HashSet<string>(PinnedViewIds(CurrentUser.Name));
            // page=all is the registry's answer to "where did my view go?": every
            // view visible to the caller, their own and shared alike.
            var rows = page == "all" ? UserRepository.AllViews(CurrentUser.Name)
                                     : UserRepository.Views(CurrentUser.Name, page);
            return JsonOk(rows.Select(v => ViewVm(v, CurrentUser, pinned)).ToList());
        }

        /// <summary>
        /// The wire shape of a saved view for <paramref name="user"/>: metadata
        /// only — nothing here runs a query or ships a table of answers. The
        /// <c>query</c> field is what a navbar chip hands back as
        /// <c>?load=&lt;id&gt;</c>; <c>own</c> gates the admin-layer controls.
        /// <c>page</c> is which screen owns the definition — the registry needs
        /// it to show the owning screen instead of another one's engine.
        /// <c>pinned</c> is per-VIEWER: a caller passes the pinned-order list it
        /// has read (as a HashSet built once for the lot); without one the view
        /// reads as not pinned.
        /// </summary>
        internal static object ViewVm(Pulse.Data.SavedView v, PulseUser user,
                                      HashSet<string> pinned = null)
            => new
            {
                id = v.Id, name = v.Name, description = v.Description,
                shared = v.IsShared, owner = v.Owner,
                own = v.Owner.Equals(user.Name, StringComparison.OrdinalIgnoreCase),
                editable = v.Owner.Equals(user.Name, StringComparison.OrdinalIgnoreCase) || user.IsAdmin,
                groupId = v.GroupId, groupName = v.GroupName, page = v.Page, folder = v.Folder,
                pinned = pinned != null && pinned.Contains(v.Id.ToString()),
                query = v.QueryJson, columns = v.ColumnsJson,
                updated = Db.Fmt(v.UpdatedUtc ?? v.CreatedUtc)
            };

        /// <summary>
        /// Where this user's seen-actions mark stands. "Never checked" is 0,
        /// which can never hide anything: action ids start at 1. Tolerant of a
        /// missing or unparseable pref — it reads 0, and the marker simply
        /// stays unlit.
        /// </summary>
        internal static long ActionsSeenId(string principal)
        {
            long id;
            // A missing pref reads as "0", and an unparseable one also falls back to 0.
            return long.TryParse(UserRepository.GetPref(principal, ActionsSeenPref, "0"), out id) ? id : 0;
        }

        /// <summary>
        /// Marks the actions board read up to an id the PAGE saw — its own
        /// newest row as it was when the list was read. Sent by the keepalive
        /// flush on tab hide, so the mark is safe inside the unload window.
        /// A lower id than the stored mark is ignored, which also makes two
        /// flushes (hide, then pagehide) racing each other harmless: the
        /// newer mark always wins.
        /// </summary>
        [HttpPost]
        public ActionResult ActionsSeen()
        {
            long id = PulseJson.Int(ReadBodyObject(), "id", 0);
            var stored = ActionsSeenId(CurrentUser.Name);
            // The mark only moves forward. A stale or replayed lower id leaves it unchanged.
            if (id > stored) UserRepository.SetPref(CurrentUser.Name, ActionsSeenPref, id.ToString());
            // The reply reports the effective mark, whichever of the two is higher.
            return JsonOk(new { ok = true, seen = Math.Max(id, stored) });
        }

        /// <summary>Pin or unpin a saved view for the caller alone, or reorder the pins.</summary>
        [HttpPost]
        public ActionResult ViewPref()
        {
            var body = ReadBodyObject();
            var order = PinnedViewIds(CurrentUser.Name);
            // Drag order: "order" replaces the whole ordering at once. Ids the
            // caller wants pinned come first, and every pinned view keeps its
            // existing slot if the request somehow omitted it — the order list
            // must never silently drop a pin.
            if (body.TryGetValue("order", out var rawOrder) && rawOrder is IEnumerable)
            {
                // Order entries are compared as strings, matching how ids are stored in the pref.
                var wanted = ((IEnumerable)rawOrder).Cast<object>().Select(Convert.ToString)
                                                    .Where(s => !string.IsNullOrEmpty(s)).ToList();
                // Only ids already pinned are kept from `wanted`, so reordering can never add a
                // pin. For example, with order [3,5,7] and wanted [7,9,3], the result is [7,3,5]:
                // 9 is dropped and 5 keeps its place after the listed ones.
                var merged = wanted.Where(order.Contains).Distinct()
                                   .Concat(order.Where(c => !wanted.Contains(c))).ToList();
                UserRepository.SetPref(CurrentUser.Name, ViewPinnedPref, string.Join(",", merged));
                return JsonOk(new { ok = true, order = merged });
            }

            var id = PulseJson.Int(body, "id", 0);
            var view = id > 0 ? UserRepository.GetView(id) : null;
            // A view is pinnable by anyone who can SEE it: its own, or shared.
            if (view == null || (!view.IsShared
                && !view.Owner.Equals(CurrentUser.Name, StringComparison.OrdinalIgnoreCase)
                && !CurrentUser.IsAdmin))
                return JsonError("View not found.", 404);

            var key = id.ToString();
            // Removing before adding means the same id never appears twice in the pin list.
            order.Remove(key);                    // re-pin lands at the end, not where it was
            var pinned = PulseJson.Bool(body, "pinned", false);
            // An unpin simply does not add the key back. Unpinning a view that was not pinned
            // changes nothing.
            if (pinned) order.Add(key);
            UserRepository.SetPref(CurrentUser.Name, ViewPinnedPref, string.Join(",", order));
            return JsonOk(new { ok = true, pinned });
        }

        /// <summary>
        /// Captures the filter the browser is sending and stores it under a name. Nothing here runs
        /// a query: the chip handed back on the next visit does that. <c>page</c> records which page
        /// the view belongs to so a saved triage view is never drawn on the build page.
        /// </summary>
        [HttpPost]
        public ActionResult SaveView()
        {
            var body = ReadBodyObject();
            var name = PulseJson.Str(body, "name", "").Trim();
            if (name.Length == 0) return JsonError("Name is required.", 400);
            // Over-long names are cut to 80 characters, not rejected.
            if (name.Length > 80) name = name.Substring(0, 80);

            var id = PulseJson.Int(body, "id", 0);
            var page = PulseJson.Str(body, "page", "alerts");
            // The page is validated here, but on update it is replaced below by the stored one.
            if (page != "alerts" && page != "objects") return JsonError("Unknown view page.", 400);

            // Updating is the owner's alone. Re-using save to take over somebody else's shared view
            // would be a way around change control, so it is simply not offered.
            if (id > 0)
            {
                var existing = UserRepository.GetView(id);
                if (existing == null) return JsonError("View not found.", 404);
                // Admins may edit any view. Anyone else may edit only views they own.
                if (!existing.Owner.Equals(CurrentUser.Name, StringComparison.OrdinalIgnoreCase) && !CurrentUser.IsAdmin)
                    return JsonError("Only the owner can change this view.", 403);
                page = existing.Page;   // the owning screen does not change on edit
            }

            var groupId = PulseJson.Str(body, "groupId", "");
            var group = string.IsNullOrEmpty(groupId) ? null : ObjectRepository.Get(groupId);
            // A group id that no longer resolves is refused, not saved with an empty group name.
            if (!string.IsNullOrEmpty(groupId) && group == null)
                return JsonError("That group is no longer in the cache.", 400);

            var view = new SavedView
            {
                Name = name,
                Description = Trim(PulseJson.Str(body, "description", ""), 300),
                QueryJson = Trim(PulseJson.Str(body, "query", "{}"), 8000),
                GroupId = groupId,
                GroupName = group != null ? group.DisplayName : "",
                ColumnsJson = Trim(PulseJson.Str(body, "columns", ""), 2000),
                Folder = Trim(PulseJson.Str(body, "folder", "").Trim(), 60),
                // Sharing is an operational act; a build-only observer may save, but never to everyone.
                IsShared = PulseJson.Bool(body, "shared", false) && CurrentUser.CanAct
            };

            var savedId = UserRepository.SaveView(id, CurrentUser.Name, page, view);

            // A save can carry its own pin state (the chip's star is part of the
            // save dialog) — applied for the saver only, like the pin route
            // itself. A save that says nothing about pinning changes nothing.
            if (body.ContainsKey("pinned"))
            {
                var pinOrder = PinnedViewIds(CurrentUser.Name);
                var key = savedId.ToString();
                pinOrder.Remove(key);
                if (PulseJson.Bool(body, "pinned", false)) pinOrder.Add(key);
                UserRepository.SetPref(CurrentUser.Name, ViewPinnedPref, string.Join(",", pinOrder));
            }

            // The view is re-read and pins are re-read after the save, so the reply reflects
            // stored state, including a pin just changed.
            return JsonOk(new { ok = true, id = savedId,
                                view = ViewVm(UserRepository.GetView(savedId), CurrentUser,
                                              new HashSet<string>(PinnedViewIds(CurrentUser.Name))) });
        }

        /// <summary>Truncates defensively — these come from the browser and become part of a stored column.</summary>
        private static string Trim(string s, int max) => (s ?? "").Length <= max ? (s ?? "") : (s ?? "").Substring(0, max);
    }
}
