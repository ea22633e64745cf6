using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Pulse.Data;
using Pulse.Stubs.ScomService;
using Pulse.Web.Controllers;
using Xunit;

namespace Pulse.Web.Tests
{
    /// <summary>The app with the sample roles, the workflow catalog and the objects sample (stubs/ScomService/inventory/objects.json).</summary>
    public sealed class ObjectsSite : IDisposable
    {
        public const string Db01 = "0b7ec700-0000-4000-8000-00000000d001", Os = "0b7ec700-0000-4000-8000-00000000d002", Lnx = "0b7ec700-0000-4000-8000-00000000d004",
            Payroll = "0b7ec700-0000-4000-8000-00000000d006", DiskMonitor = "5b4c6b1e-1d3a-4c55-9a1e-000000000002";
        public readonly PipelineSite Site = new PipelineSite();
        public ObjectsSite()
        {
            // Loads both sample files into the stub service inventory that the site reads.
            foreach (var f in new[] { "catalog.json", "objects.json" }) ScomInventory.LoadPath(Path.Combine(WebHost.Root, "stubs/ScomService/inventory", f));
        }
        public HttpClient Admin => Site.Admin;
        public Dictionary<string, object> Get(string path) { return AlertsSite.Get(Site.Admin, path); }
        public Dictionary<string, object> Post(string path, object body) { return AlertsSite.Json(AlertsSite.Post(Site.Admin, path, body)); }
        public void Dispose() { Site.Dispose(); }
    }

    public class ObjectsTests : IClassFixture<ObjectsSite>
    {
        private readonly ObjectsSite _s;
        /// <summary>
        /// xUnit builds a new instance for every test, so the static Db is pointed at the fixture's
        /// database before each one runs.
        /// </summary>
        public ObjectsTests(ObjectsSite s) { _s = s; Db.DatabasePath = s.Site.Web.DatabasePath; }

        private static List<Dictionary<string, object>> Rows(Dictionary<string, object> o, string key) { return PulseJson.Array(o, key).Cast<Dictionary<string, object>>().ToList(); }
        private List<string> Names(string query) { return Rows(_s.Get("Api/Objects?" + query), "items").Select(i => PulseJson.Str(i, "name")).ToList(); }

        [Fact]
        public void Objects_list_by_class_group_state_and_maintenance_and_a_saved_view_picks_the_columns()
        {
            Assert.Equal(new[] { "db01.contoso.com", "lnx01.contoso.com" }, Names("groupId=" + ObjectsSite.Payroll + "&kinds=computer,unix&sort=name"));
            // Without a kinds filter, a group listing also brings in objects hosted on its member
            // computers.
            Assert.Contains("C:", Names("groupId=" + ObjectsSite.Payroll));                     // hosted on a member computer
            Assert.Equal(new[] { "lnx01.contoso.com" }, Names("maint=true"));
            Assert.DoesNotContain("lnx01.contoso.com", Names("hideMaint=true&kind=unix"));
            // The unparseable x in the health list does not spoil the query.
            Assert.Equal(new[] { "C:" }, Names("className=Microsoft.Windows.Server.10.0.LogicalDisk&health=2,x"));
            var counted = _s.Get("Api/Objects?groupId=" + ObjectsSite.Payroll + "&withCounts=true");
            // The default of -1 makes a missing count fail rather than match.
            Assert.Equal(1L, PulseJson.Lng((Dictionary<string, object>)counted["counts"], "inMaintenance", -1));
            Assert.Equal("10.19.10050.0", PulseJson.Str(Rows(_s.Get("Api/Objects?text=db01&kind=computer"), "items").Single(), "agent"));

            // The query and the columns are sent as JSON text, not as nested objects.
            var saved = _s.Post("Api/SaveView", new { name = "Linux", page = "objects", query = "{\"kind\":\"unix\"}", columns = "[\"name\",\"kind\"]" });
            var page = PipelineSite.Text(_s.Admin.GetAsync("Objects?view=" + PulseJson.Lng(saved, "id", 0)).Result);
            Assert.Contains("lnx01.contoso.com", page);
            Assert.DoesNotContain("db01.contoso.com", page);
            Assert.Contains("<th>Kind</th>", page);
            Assert.DoesNotContain("<th>Health</th>", page);
            Assert.Contains("Windows Server Logical Disk (1)", PipelineSite.Text(_s.Admin.GetAsync("Objects").Result));   // the class filter
        }

        [Fact]
        public void An_object_opens_with_its_groups_hosted_objects_alerts_and_performance()
        {
            var o = _s.Get("Api/Object?id=" + ObjectsSite.Db01);
            Assert.Equal("Windows Computer", PulseJson.Str(o, "classDisplay"));
            Assert.Equal("Payroll Service", Rows(o, "groups").Select(g => PulseJson.Str(g, "displayName")).OrderBy(n => n).Last());
            Assert.Contains(Rows(o, "recentStateChanges"), c => PulseJson.Str(c, "newState") == "critical");
            Assert.Equal(91.5, Convert.ToDouble(((Dictionary<string, object>)((Dictionary<string, object>)o["hostGlance"])["cpu"])["last"]));
            var sparks = new[] { ObjectsSite.Db01, ObjectsSite.Lnx }.SelectMany(id => Rows(_s.Get("Api/Perf?spark=true&objectId=" + id), "list")).ToList();
            Assert.Equal(4, sparks.Count);
            Assert.All(sparks, s => Assert.True(PulseJson.Array(s, "spark").Count >= 4));   // each sample series has samples over several hours of the last day
            var page = PipelineSite.Text(_s.Admin.GetAsync("Objects/Detail/" + ObjectsSite.Db01).Result);
            Assert.Contains("Microsoft Windows Server 2019 Standard", page);   // hosted here
            Assert.Contains("fetchFor('FetchObjectDetail')", page);          // the properties' refresh button
            Assert.Equal(404, (int)_s.Admin.GetAsync("Objects/Detail/nope").Result.StatusCode);
        }

        [Fact]
        public void Each_refresh_is_queued_once_and_the_service_answer_arrives()
        {
            var body = new { objectId = ObjectsSite.Db01 };
            // ToList posts the five fetches in order, so ids[1] is FetchMonitors.
            var ids = new[] { "FetchObjectDetail", "FetchMonitors", "FetchEvents", "FetchEffectiveConfig", "FetchRelations" }
                .Select(t => PulseJson.Lng(_s.Post("Api/" + t, body), "id", 0)).ToList();
            var again = _s.Post("Api/FetchMonitors", body);
            Assert.False(PulseJson.Bool(again, "enqueued", true));
            // A second request while the first is still queued returns the same action. The
            // default of true makes a missing key fail.
            Assert.Equal(ids[1], PulseJson.Lng(again, "id", 0));
            var knowledge = PulseJson.Lng(_s.Post("Api/FetchKnowledge", new { ruleId = ObjectsSite.DiskMonitor }), "id", 0);
            var group = PulseJson.Lng(_s.Post("Api/RefreshGroup", new { objectId = ObjectsSite.Payroll }), "id", 0);
            // One pass is expected to finish every action queued above.
            WorkQueue.RunOnce();
            Assert.All(ids.Concat(new[] { knowledge, group }), id => Assert.Equal("Done", ActionRepository.Get(id).Status));

            Assert.Contains(Rows(_s.Get("Api/ObjectDetail?objectId=" + ObjectsSite.Db01), "detail"), kv => PulseJson.Str(kv, "key") == "IP Address" && PulseJson.Str(kv, "value") == "10.0.4.21");
            var monitors = Rows(_s.Get("Api/Monitors?objectId=" + ObjectsSite.Db01), "monitors");
            var disk = PulseJson.Lng(monitors.Single(m => PulseJson.Str(m, "id") == ObjectsSite.DiskMonitor), "health", 0);
            Assert.Equal(disk, PulseJson.Lng(monitors.Single(m => PulseJson.Str(m, "name") == "Entity Health"), "health", 0));   // the only unit monitor rolls up
            Assert.NotNull(_s.Get("Api/Events?objectId=" + ObjectsSite.Db01)["fetchedUtc"]);
            Assert.Contains("Logical Disk Free Space", PipelineSite.Text(_s.Admin.GetAsync("Api/EffectiveConfig?objectId=" + ObjectsSite.Db01).Result));
            Assert.Contains(Rows(_s.Get("Api/Topology?objectId=" + ObjectsSite.Db01), "edges"), e => PulseJson.Str(e, "target") == ObjectsSite.Os && PulseJson.Str(e, "kind") == "Hosts");
            Assert.NotNull(_s.Get("Api/Knowledge?ruleId=" + ObjectsSite.DiskMonitor)["fetchedUtc"]);
            Assert.NotNull(ObjectRepository.GroupSyncTime(ObjectsSite.Payroll));
        }

        [Fact]
        public void Topology_says_an_object_has_no_relationships_only_once_a_fetch_has_answered_so()
        {
            const string disk = "0b7ec700-0000-4000-8000-00000000d003";
            // Before any fetch, no edges must not be reported as an answered empty set. The
            // default of true makes a missing key fail.
            Assert.False(PulseJson.Bool(_s.Get("Api/Topology?objectId=" + disk), "answeringEmpty", true));
            _s.Post("Api/FetchRelations", new { objectId = disk });
            WorkQueue.RunOnce();
            var after = _s.Get("Api/Topology?objectId=" + disk);
            Assert.Empty(Rows(after, "edges"));
            Assert.True(PulseJson.Bool(after, "answeringEmpty", false));
        }

        [Fact]
        public void A_scoped_user_sees_the_in_scope_objects_that_relate_into_an_object()
        {
            const string app = "0a7c0000-0000-4000-8000-000000000001";   // in the operator's group, unlike db01
            // INSERT OR IGNORE keeps a rerun from duplicating the relation.
            foreach (var source in new[] { app, ObjectsSite.Db01 })
                Db.Execute("INSERT OR IGNORE INTO ObjectRelation (SourceId, TargetId, Kind) VALUES (?1, ?2, 'Reference')", source, ObjectsSite.Lnx);
            // The operator client is scoped: db01 relates in too, but only the in-scope app may be
            // listed.
            var inbound = Rows(AlertsSite.Get(_s.Site.Operator, "Api/Topology?objectId=" + ObjectsSite.Lnx), "inbound");
            // Rows has already materialised the inbound list, so the relations are removed before
            // the assertion can throw, and a failure leaves nothing behind for the other tests
            // sharing this fixture.
            Db.Execute("DELETE FROM ObjectRelation WHERE TargetId = ?1 AND Kind = 'Reference'", ObjectsSite.Lnx);
            Assert.Equal(app, PulseJson.Str(inbound.Single(), "id"));
        }

        [Fact]
        public void Monitor_health_is_reset_through_a_confirmed_plan_and_recalculated_by_the_service()
        {
            var plan = _s.Post("Api/MonitorResetPlan", new { objectId = ObjectsSite.Db01, monitorId = ObjectsSite.DiskMonitor });
            // The plan may first ask for the monitor list to be refreshed. Then it is fetched with
            // refresh set, run, and planned again.
            if (plan.ContainsKey("refreshingObjectId"))
            {
                _s.Post("Api/FetchMonitors", new { objectId = ObjectsSite.Db01, refresh = true });
                WorkQueue.RunOnce();
                plan = _s.Post("Api/MonitorResetPlan", new { objectId = ObjectsSite.Db01, monitorId = ObjectsSite.DiskMonitor });
            }
            var key = PulseJson.Str(plan, "key");
            Assert.Single(Rows(plan, "targets"));
            // Enacting without a confirm token is refused with 428.
            Assert.Equal(428, (int)AlertsSite.Post(_s.Admin, "Api/ResetAlertHealth", new { planId = key }).StatusCode);
            // The intent names the plan key and the count must match the single target.
            var token = PulseJson.Str(_s.Post("Api/ConfirmToken", new { intent = "ResetAlertHealth:" + key, count = 1 }), "token");
            var reset = Rows(_s.Post("Api/ResetAlertHealth", new { planId = key, confirmToken = token }), "items").Single();
            // A fresh, valid token for the same intent, so the 400 can only come from the plan
            // having been enacted already, not from a spent token.
            var again = ConfirmTokenRepository.Issue("CONTOSO\\admin", "ResetAlertHealth:" + key, 1);
            Assert.Equal(400, (int)AlertsSite.Post(_s.Admin, "Api/ResetAlertHealth", new { planId = key, confirmToken = again }).StatusCode);   // the plan is enacted once
            WorkQueue.RunOnce();
            Assert.Equal("Done", ActionRepository.Get(PulseJson.Lng(reset, "actionId", 0)).Status);
            Assert.Equal(1, ObjectRepository.Get(ObjectsSite.Db01).HealthState);
            Assert.Equal("healthy", PulseJson.Str(Rows(_s.Get("Api/Object?id=" + ObjectsSite.Db01), "recentStateChanges")[0], "newState"));

            // This endpoint answers with operationId rather than id.
            var recalc = _s.Post("Api/ObjectAction", new { type = "RecalculateHealth", objectId = ObjectsSite.Db01 });
            Assert.Equal("RecalculateHealth", ActionRepository.Get(PulseJson.Lng(recalc, "operationId", 0)).Type);
        }

        [Fact]
        public void Perf_samples_stitch_stored_warehouse_rollups_before_live_samples_and_a_series_is_pinned()
        {
            var now = DateTime.UtcNow;
            SettingsRepository.Set("Warehouse.Server", "dw01.contoso.com");
            // Two stored samples 20 days old at 40.0 and one 30 minutes old at 60.0, in series
            // 7001.
            foreach (var t in new[] { now.AddDays(-20), now.AddDays(-20).AddMinutes(10), now.AddMinutes(-30) })
                Db.Execute("INSERT OR REPLACE INTO PerfSample (SeriesId, TimeUtc, Value) VALUES (7001, ?1, ?2)", t, t < now.AddDays(-1) ? 40.0 : 60.0);
            var url = "Api/PerfSamples?id=7001&from=" + Db.Fmt(now.AddDays(-30)) + "&to=" + Db.Fmt(now);
            var before = _s.Get(url);
            // Pending because a warehouse is configured and the 30-day range reaches past the live
            // horizon.
            Assert.True(PulseJson.Bool(before, "pending"));
            Assert.Equal("Hourly", PulseJson.Str(before, "grain"));
            Assert.All(PulseJson.Array(before, "points").Cast<List<object>>(), p => Assert.Equal(2, p.Count));   // live samples only

            _s.Post("Api/FetchPerf", new { objectId = ObjectsSite.Os, source = "warehouse", seriesIds = new[] { 7001 }, from = Db.Fmt(now.AddDays(-30)), to = Db.Fmt(now) });
            WorkQueue.RunOnce();
            var after = _s.Get(url);
            Assert.Equal("cached", PulseJson.Str(after, "warehouse"));
            var points = PulseJson.Array(after, "points").Cast<List<object>>().ToList();
            // The two 40.0 samples give an hourly rollup averaging 40.0.
            Assert.Contains(points, p => p.Count == 4 && Convert.ToDouble(p[1]) == 40.0);   // [t, avg, min, max] rollups first
            Assert.Equal(2, points.Last().Count);                                        // then [t, value]
            Assert.Equal(91.5, Convert.ToDouble(points.Last()[1]));                      // the sample inventory's newest, moved to its load time

            // The response is not checked; the pin is verified through PinnedSeries.
            _s.Admin.PostAsync("Api/PinPerf?id=7003&pinned=true", new StringContent("{}")).Wait();
            Assert.Equal("C:", PulseJson.Str(Rows(_s.Get("Api/PinnedSeries"), "list").Single(), "target"));
            Assert.Contains("LogicalDisk\\% Free Space", PulseJson.Array(_s.Get("Api/CounterNames?classId=cat-cls-computer"), "list").Select(Convert.ToString));
        }

        [Fact]
        public void Search_finds_objects_and_alerts_by_name()
        {
            var hits = Rows(_s.Get("Api/Search?q=db01"), "list");
            Assert.Equal("/Objects/Detail/" + ObjectsSite.Db01, PulseJson.Str(hits[0], "url"));
            Assert.Contains(hits, h => PulseJson.Str(h, "title") == "C:");
            Assert.Empty(Rows(_s.Get("Api/Search?q=zzz"), "list"));
        }
    }

    /// <summary>The rules the object pages rest on, over a fresh database.</summary>
    public class ObjectRulesTests
    {
        /// <summary>
        /// Sorting by name fixes the order of every assertion below, e.g. app, h1.x, h2.x, which is
        /// not the id order.
        /// </summary>
        private static ObjectQuery Q(Action<ObjectQuery> set) { var q = new ObjectQuery { Sort = "name" }; set(q); return q; }
        private static List<string> Ids(ObjectQuery q) { long total; return ObjectRepository.Search(q, out total).Select(o => o.Id).ToList(); }

        [Fact]
        public void Object_queries_follow_class_derivation_group_membership_hosting_and_scope()
        {
            // This class has no fixture, so each test starts from an empty database.
            WebHost.FreshDb();
            ScomInventory.Load(@"{""ScomClass"":[{""Id"":""c-base"",""Name"":""Base""},{""Id"":""c-sub"",""Name"":""Sub"",""BaseId"":""c-base""}],
                ""ScomObject"":[{""Id"":""g"",""Name"":""G"",""DisplayName"":""G"",""Kind"":""group""},
                  {""Id"":""h1"",""Name"":""h1.x"",""DisplayName"":""h1 alpha"",""Kind"":""computer"",""ClassId"":""c-base"",""ClassName"":""Base"",""HealthState"":3},
                  {""Id"":""h1-app"",""Name"":""app"",""DisplayName"":""app beta"",""Kind"":""object"",""ClassId"":""c-sub"",""ClassName"":""Sub"",""HostComputer"":""h1.x"",""HealthState"":2},
                  {""Id"":""h2"",""Name"":""h2.x"",""DisplayName"":""h2 alpha"",""Kind"":""computer"",""ClassId"":""c-sub"",""ClassName"":""Sub"",""HealthState"":1,""InMaintenance"":1},
                  {""Id"":""gone"",""Name"":""gone"",""DisplayName"":""gone"",""ClassName"":""Base"",""IsDeleted"":1},
                  {""Id"":""u"",""Name"":""u"",""DisplayName"":""untracked"",""ClassName"":""Base"",""Untracked"":1}],
                ""GroupMember"":[{""GroupId"":""g"",""ObjectId"":""h1""}]}");
            // A base class also matches objects of derived classes. The deleted and the untracked
            // objects are left out.
            Assert.Equal(new[] { "h1-app", "h1", "h2" }, Ids(Q(q => q.ClassName = "Base")));
            Assert.Equal(new[] { "h1" }, Ids(Q(q => { q.ClassName = "Base"; q.ClassExact = true; })));
            Assert.Equal(new[] { "h1-app", "h2" }, Ids(Q(q => q.ClassId = "c-sub")));
            // h1-app is not a member; it comes in because its HostComputer is the member h1.x.
            Assert.Equal(new[] { "h1-app", "h1" }, Ids(Q(q => q.GroupId = "g")));
            // Every word must match: h1 has alpha but not h2.
            Assert.Equal(new[] { "h2" }, Ids(Q(q => q.Text = "alpha h2")));
            // HealthState 2 and 3 count as unhealthy, 1 does not.
            Assert.Equal(new[] { "h1-app", "h1" }, Ids(Q(q => q.OnlyUnhealthy = true)));
            Assert.Equal(new[] { "h1-app", "h1" }, Ids(Q(q => { q.Kinds = new List<string> { "computer", "object" }; q.HideMaintenance = true; })));
            Assert.Contains("u", Ids(Q(q => q.IncludeUntracked = true)));

            var scoped = ScopeFilter.Single(new[] { "g" }, null, null);
            // Scoping to the group includes the group object itself. The name sort ignores case:
            // app, G, h1.x.
            Assert.Equal(new[] { "h1-app", "g", "h1" }, Ids(Q(q => q.Scope = scoped)));
            // Duplicates count once, and h2 is outside the group: h1 and h1-app give 2.
            Assert.Equal(2, ObjectRepository.CountInScope(new[] { "h1", "h2", "h1-app", "h1" }, scoped));
            Assert.Equal(new[] { "h1-app" }, Ids(Q(q => q.Scope = ScopeFilter.Single(new[] { "g" }, new[] { "c-sub" }, null))));
            // A role-bounded scope with no bounds yields nothing rather than everything.
            Assert.Empty(Ids(Q(q => q.Scope = new ScopeFilter { RoleBounded = true })));
            Assert.Empty(Ids(Q(q => q.Scope = ScopeFilter.Single(null, null, new[] { "nothing" }))));
            Assert.Equal(2, ObjectRepository.SummaryByGroup("g", "G", null).Total);
            // With no scope, every id passes, even the unknown x and the untracked u.
            Assert.Equal(4, ObjectRepository.FilterInScope(new[] { "h1", "h2", "x", "u" }, null).Count);
        }

        [Fact]
        public void Stitch_plans_read_live_samples_past_the_horizon_and_the_warehouse_before_it()
        {
            var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
            var ret = new PerfStitch.Retention { RawDays = 10, HourlyDays = 400, DailyDays = 400 };
            Func<DateTime, bool, string, Func<string, PerfStitch.Cover>, PerfStitch.Plan> plan = (from, wh, guid, cover) => PerfStitch.Resolve(from, now, 7, wh, ret, guid, now, cover);

            var live = plan(now.AddDays(-1), true, "e", null);
            Assert.False(live.WantsWarehouse);
            Assert.Equal(now.AddDays(-1), live.LiveFrom);
            var noWh = plan(now.AddDays(-30), false, "e", null);
            Assert.False(noWh.WantsWarehouse);
            // Without a warehouse the live read is cut to the 7-day horizon.
            Assert.Equal(now.AddDays(-7), noWh.LiveFrom);
            Assert.Contains("not configured", noWh.Reason);
            Assert.Contains("does not know", plan(now.AddDays(-30), true, "", null).Reason);
            // 8 days back is within the 10 raw days. 30 days back gives Hourly and 300 gives
            // Daily.
            Assert.Equal("Raw", plan(now.AddDays(-8), true, "e", null).Grain);
            Assert.Equal("Daily", plan(now.AddDays(-300), true, "e", null).Grain);

            var fetch = plan(now.AddDays(-30), true, "e", g => null);
            Assert.True(fetch.Pending);
            Assert.Equal("Hourly", fetch.Grain);
            Assert.Equal(now.AddDays(-7), fetch.WhTo);
            // The cover ends 30 minutes short of the live horizon and still counts as cached.
            var cover = new PerfStitch.Cover { From = now.AddDays(-31), To = now.AddDays(-7).AddMinutes(-30) };
            var cached = plan(now.AddDays(-30), true, "e", g => g == "Hourly" ? cover : null);
            Assert.Equal("cached", cached.Warehouse);
            Assert.False(cached.Pending);
            // A cover starting one day after the requested start no longer answers it.
            cover.From = now.AddDays(-29);
            Assert.Equal("fetch", plan(now.AddDays(-30), true, "e", g => cover).Warehouse);
            // A range 800 to 900 days back lies past the 400-day rollup retention.
            var beyond = PerfStitch.Resolve(now.AddDays(-900), now.AddDays(-800), 7, true, ret, "e", now, null);
            Assert.False(beyond.WantsWarehouse);
            Assert.Contains("retention", beyond.Reason);
        }

        [Fact]
        public void Refreshes_reuse_pending_fresh_and_recently_failed_fetches_unless_retried()
        {
            var now = DateTime.UtcNow;
            Func<long, string, int, string, PulseAction> a = (id, status, minutes, payload) =>
                new PulseAction { Id = id, Type = "FetchMonitorHistory", Status = status, RequestedUtc = now.AddMinutes(-minutes), Payload = payload };
            // Two distinct monitor ids. mid below is the first.
            var m1 = "{\"monitorId\":\"" + Guid.Empty.ToString().Replace('0', '1') + "\"}";
            var m2 = "{\"monitorId\":\"" + Guid.Empty.ToString().Replace('0', '2') + "\"}";
            var mid = Guid.Empty.ToString().Replace('0', '1');
            Func<IEnumerable<PulseAction>, bool, ApiController.FetchState> state = (rows, retry) => ApiController.FetchStateOf(rows, "FetchMonitorHistory", now, mid, retry);

            // A queued fetch is returned even when a retry is asked for.
            var pending = state(new[] { a(1, "Done", 1, m1), a(2, "Queued", 0, m1) }, true);
            Assert.True(pending.Pending);
            Assert.Equal(2, pending.Existing.Id);
            Assert.Equal(1, state(new[] { a(1, "Done", 1, m1) }, false).Existing.Id);
            // Done one minute ago is reused, three minutes ago is not.
            Assert.Null(state(new[] { a(1, "Done", 3, m1) }, false).Existing);           // older than the fresh window
            Assert.Null(state(new[] { a(1, "Done", 1, m2) }, false).Existing);           // another monitor
            var failed = state(new[] { a(1, "Failed", 5, m1) }, false);
            Assert.Equal(1, failed.Failed.Id);
            Assert.Null(state(new[] { a(1, "Failed", 5, m1) }, true).Existing);          // retry asks again
            // A failure 5 minutes old is remembered, one 11 minutes old is not.
            Assert.Null(state(new[] { a(1, "Failed", 11, m1) }, false).Failed);          // an old failure is forgotten
            var cfg = ApiController.FetchStateOf(new[] { new PulseAction { Id = 3, Type = "FetchEffectiveConfig", Status = "Done", RequestedUtc = now, Payload = "{\"recursive\":true}" } },
                "FetchEffectiveConfig", now, null, false, false);
            Assert.Null(cfg.Existing);                                                    // a recursive read does not answer a flat one
        }
    }
}
