using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Pulse.Data;
using Pulse.Stubs.ScomService;
using Pulse.Web.Controllers;
using Pulse.Web.Infrastructure;
using Xunit;

namespace Pulse.Web.Tests
{
    /// <summary>The app over the sample inventory (every file of stubs/ScomService/inventory).</summary>
    public sealed class DashboardSite : PipelineSite
    {
        public DashboardSite() : base("") { }

        public static Dictionary<string, object> Json(HttpResponseMessage r, HttpStatusCode status = HttpStatusCode.OK)
        {
            var text = r.Content.ReadAsStringAsync().Result;
            // The body is read first so a wrong status fails with the code and body in the
            // message.
            Assert.True(status == r.StatusCode, r.StatusCode + ": " + text);
            return PulseJson.Object(text);
        }
        public static Dictionary<string, object> Post(HttpClient c, string path, object body, HttpStatusCode status = HttpStatusCode.OK)
        {
            return Json(PipelineSite.Post(c, path, PulseJson.Serialize(body)), status);
        }
        public static List<Dictionary<string, object>> List(HttpClient c, string path)
        {
            // The status is not checked here; an error body fails deserialization instead.
            return PulseJson.Deserialize<List<Dictionary<string, object>>>(c.GetAsync(path).Result.Content.ReadAsStringAsync().Result);
        }
    }

    public class DashboardsTests : IClassFixture<DashboardSite>
    {
        private readonly DashboardSite _site;
        /// <summary>
        /// The fixture is shared by every test in the class while xUnit builds a new instance per
        /// test, so this points direct repository calls at the site's database each time.
        /// Dashboards created by one test remain for the next, which is why lookups filter by owner
        /// and kind.
        /// </summary>
        public DashboardsTests(DashboardSite site) { _site = site; Db.DatabasePath = site.Web.DatabasePath; }

        private long Create(HttpClient c, string name, object layout, bool shared = false)
        {
            // An answer without an id yields 0.
            return PulseJson.Lng(DashboardSite.Post(c, "Api/SaveDashboard", new { name, shared, layout }), "id", 0);
        }

        [Fact]
        public void Built_in_dashboards_are_provisioned_once_and_listed()
        {
            var page = _site.Operator.GetAsync("Dashboards").Result;
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains(BuiltInDashboards.HealthName, page.Content.ReadAsStringAsync().Result);
            // The second visit must not provision again; the counts below require exactly one
            // health and one alerts dashboard per owner.
            _site.Operator.GetAsync("Dashboards").Wait();
            var mine = DashboardSite.List(_site.Operator, "Api/Dashboards").Where(d => PulseJson.Str(d, "owner") == "CONTOSO\\operator").ToList();
            Assert.Equal(1, mine.Count(d => PulseJson.Str(d, "kind") == "health"));
            Assert.Equal(1, mine.Count(d => PulseJson.Str(d, "kind") == "alerts"));
            Assert.Contains("n:objects", UserRepository.GetPref("CONTOSO\\operator", DashboardSidebar.PinnedPref));
        }

        [Fact]
        public void A_dashboard_opens_and_its_cards_fill_from_the_data()
        {
            // Relies on the operator's built-in health dashboard existing in the shared database.
            var health = DashboardSite.List(_site.Operator, "Api/Dashboards").First(d => PulseJson.Str(d, "kind") == "health" && PulseJson.Str(d, "owner") == "CONTOSO\\operator");
            var page = _site.Operator.GetAsync("Dashboards/View/" + PulseJson.Lng(health, "id", 0)).Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("id=\"dashboard-json\"", page);
            var full = DashboardSite.Json(_site.Operator.GetAsync("Api/Dashboard?id=" + PulseJson.Lng(health, "id", 0)).Result);
            Assert.NotEmpty(PulseJson.Array(full, "layout"));
            // Each card type maps to a key its answer must hold; an empty key only checks that the
            // call succeeds.
            var cards = new Dictionary<string, string>
            {
                { "alert-summary", "total" }, { "alert-list", "items" }, { "health-tile", "total" }, { "unhealthy", "items" },
                { "perf", "series" }, { "host-chart", "series" }, { "group-health", "items" }, { "state-changes", "items" },
                { "maintenance", "windows" }, { "top-noisy", "items" }, { "kpis", "fleet" }, { "attention", "" }, { "infra-tiles", "" }
            };
            foreach (var c in cards)
            {
                // One config serves every type, so each type must accept keys it does not use.
                var cfg = new Dictionary<string, object> { { "type", c.Key }, { "target", "kind:computer" }, { "counter", "Processor\\% Processor Time" }, { "hosts", "all" } };
                var answer = DashboardSite.Post(_site.Operator, "Api/Card", cfg);
                Assert.True(c.Value.Length == 0 || answer.ContainsKey(c.Value), c.Key + ": " + PulseJson.Serialize(answer));
            }
            // Builds the counter path the host-chart card takes, object and counter joined by a
            // backslash. LIMIT 1 with Single fails the test if the sample has no series on a
            // computer or unix host.
            var perf = Db.Query("SELECT s.Id, s.ObjectId, s.ObjectName || '\\' || s.CounterName FROM PerfSeries s JOIN ScomObject o ON o.Id = s.ObjectId WHERE o.Kind IN ('computer', 'unix') LIMIT 1",
                r => new { id = r.GetInt64(0), host = Db.Str(r, 1), counter = Db.Str(r, 2) }).Single();
            Assert.Equal(perf.id, PulseJson.Lng((Dictionary<string, object>)DashboardSite.Post(_site.Operator, "Api/Card", new { type = "perf", seriesId = perf.id })["series"], "id", 0));
            var chart = DashboardSite.Post(_site.Operator, "Api/Card", new { type = "host-chart", counter = perf.counter, hosts = new[] { new { id = perf.host } } });
            // Single requires the host list and counter path to resolve to exactly this one
            // series.
            Assert.Equal(perf.id, PulseJson.Lng((Dictionary<string, object>)PulseJson.Array(chart, "series").Single(), "seriesId", 0));
            var summary = DashboardSite.Post(_site.Operator, "Api/Card", new { type = "alert-summary" });
            // The total must equal the count of every alert whose ResolutionState is not 255.
            Assert.Equal(Db.ScalarLong("SELECT COUNT(*) FROM Alerts WHERE ResolutionState <> 255"), PulseJson.Lng(summary, "total", -1));
        }

        [Fact]
        public void The_sql_card_is_for_admins()
        {
            var rows = DashboardSite.Post(_site.Admin, "Api/Card", new { type = "sql", sql = "SELECT Key FROM Settings WHERE Key = 'License.TrialStart'" });
            Assert.Contains("License.TrialStart", PulseJson.Serialize(rows));
            DashboardSite.Post(_site.Operator, "Api/Card", new { type = "sql", sql = "SELECT 1" }, HttpStatusCode.Forbidden);
        }

        [Fact]
        public void New_from_a_template_saves_as_the_callers_dashboard_and_pins_it()
        {
            var page = _site.Operator.GetAsync("Dashboards/New?template=winperf").Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("\"template\":\"winperf\"", page);
            var id = Create(_site.Operator, "My Windows perf", DashboardTemplates.Get("winperf").Cards);
            var d = UserRepository.GetDashboard(id);
            Assert.Equal("CONTOSO\\operator", d.Owner);
            Assert.Equal(DashboardTemplates.Get("winperf").Cards.Count, PulseJson.Cards(d.LayoutJson).Count);
            Assert.Contains(id, DashboardSidebar.Load("CONTOSO\\operator").Pinned);
        }

        [Fact]
        public void Edit_rename_reorder_and_delete_are_the_owners()
        {
            var a = Create(_site.Operator, "A", new[] { new { type = "text", title = "hello" } });
            var b = Create(_site.Operator, "B", new object[0]);
            DashboardSite.Post(_site.Operator, "Api/SaveDashboard", new { id = a, name = "A2", layout = new[] { new { type = "kpis", w = 12 } } });
            Assert.Equal("kpis", PulseJson.Str(PulseJson.Cards(UserRepository.GetDashboard(a).LayoutJson)[0], "type"));
            // An unknown card type is refused with 400.
            DashboardSite.Post(_site.Operator, "Api/SaveDashboard", new { id = a, name = "A2", layout = new[] { new { type = "nope" } } }, HttpStatusCode.BadRequest);
            DashboardSite.Post(_site.Operator, "Api/DashboardMeta", new { id = a, name = "Renamed", icon = "star" });
            Assert.Equal("Renamed", UserRepository.GetDashboard(a).Name);
            Assert.Equal("A2", PulseJson.Str(DashboardSite.Post(_site.Operator, "Api/DashboardMeta", new { id = a, name = "A2" }), "name"));
            // Other tests add dashboards for this owner, so only the relative order of b and a is
            // checked.
            var order = PulseJson.Array(DashboardSite.Post(_site.Operator, "Api/DashboardOrder", new { order = new[] { b, a } }), "order").Select(Convert.ToInt64).ToList();
            Assert.True(order.IndexOf(b) < order.IndexOf(a));
            var mine = Create(_site.Admin, "Admin's", new object[0], true);
            // The shared dashboard is visible to the operator, so writes are refused with 403
            // instead of hidden with 404.
            DashboardSite.Post(_site.Operator, "Api/SaveDashboard", new { id = mine, name = "mine now", layout = new object[0] }, HttpStatusCode.Forbidden);
            DashboardSite.Post(_site.Operator, "Api/DeleteDashboard?id=" + mine, new { }, HttpStatusCode.Forbidden);
            // An admin may change the meta of another user's dashboard.
            DashboardSite.Post(_site.Admin, "Api/DashboardMeta", new { id = a, icon = "bell" });
            DashboardSite.Post(_site.Operator, "Api/DeleteDashboard?id=" + a, new { });
            Assert.Null(UserRepository.GetDashboard(a));
            Assert.NotNull(UserRepository.GetDashboard(mine));
            // Deleting a dashboard also removes it from the owner's pins.
            Assert.DoesNotContain(a, DashboardSidebar.Load("CONTOSO\\operator").Pinned);
        }

        [Fact]
        public void Sidebar_pins_and_folders_and_per_user_prefs()
        {
            var a = Create(_site.Admin, "Pinned one", new object[0]);
            var folder = DashboardSite.Post(_site.Admin, "Api/DashSidebar", new { op = "create", name = "Mine", icon = "star" });
            var fid = PulseJson.Str((Dictionary<string, object>)folder["folder"], "id");
            var placed = DashboardSite.Post(_site.Admin, "Api/DashboardPref", new { id = a, place = "f:" + fid, home = true });
            Assert.Equal("Mine", PulseJson.Str(placed, "folderName"));
            Assert.True(PulseJson.Bool(placed, "home"));
            Assert.Equal(a.ToString(), UserRepository.GetPref("CONTOSO\\admin", "dash.home"));
            // With dash.home set, the root path redirects to that dashboard.
            Assert.Equal("/Dashboards/View/" + a, _site.Admin.GetAsync("").Result.Headers.Location.OriginalString);
            // With keep set, the folder's dashboards go back to the pinned list instead of being
            // deleted.
            DashboardSite.Post(_site.Admin, "Api/DashSidebar", new { op = "delete", id = fid, keep = true });
            Assert.Contains(a, DashboardSidebar.Load("CONTOSO\\admin").Pinned);
            DashboardSite.Post(_site.Admin, "Api/DashboardPref", new { id = a, hours = 12 });
            Assert.Equal(12, DashboardVars.ParseHours(UserRepository.GetPref("CONTOSO\\admin", "dash.vars." + a)));
            DashboardSite.Post(_site.Admin, "Api/AlertDisplayPref", new { density = "compact" });
            Assert.Equal("compact", UserRepository.GetPref("CONTOSO\\admin", "alerts.display.density"));
            // Prefs are per user; one never set reads as an empty string.
            Assert.Equal("", UserRepository.GetPref("CONTOSO\\operator", "alerts.display.density"));
        }

        [Fact]
        public void A_missing_or_foreign_dashboard_is_not_found()
        {
            var secret = Create(_site.Admin, "Admin only", new object[0]);
            var shared = Create(_site.Admin, "For everyone", new object[0], true);
            // Another user's private dashboard answers exactly like an id that does not exist.
            foreach (var path in new[] { "Dashboards/View/999999", "Dashboards/View/" + secret })
            {
                var r = _site.Operator.GetAsync(path).Result;
                Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);
                Assert.Contains("Not found", r.Content.ReadAsStringAsync().Result);
            }
            Assert.Equal(HttpStatusCode.NotFound, _site.Operator.GetAsync("Api/Dashboard?id=" + secret).Result.StatusCode);
            Assert.Equal(HttpStatusCode.OK, _site.Operator.GetAsync("Dashboards/View/" + shared).Result.StatusCode);
        }

        [Fact]
        public void A_host_chart_names_its_performance_object_and_counter_each_as_itself()
        {
            var perf = Db.Query("SELECT s.Id, s.ObjectId, s.ObjectName, s.CounterName FROM PerfSeries s JOIN ScomObject o ON o.Id = s.ObjectId WHERE o.Kind IN ('computer', 'unix') LIMIT 1",
                r => new { id = r.GetInt64(0), host = Db.Str(r, 1), obj = Db.Str(r, 2), counter = Db.Str(r, 3) }).Single();
            // The host chart splits the counter path at the backslash back into object and
            // counter.
            var chart = DashboardSite.Post(_site.Operator, "Api/Card", new { type = "host-chart", counter = perf.obj + "\\" + perf.counter, hosts = new[] { new { id = perf.host } } });
            Assert.Equal(perf.obj, PulseJson.Str(chart, "object_"));
            Assert.Equal(perf.counter, PulseJson.Str(chart, "counter"));
            Assert.Equal(perf.id, PulseJson.Lng((Dictionary<string, object>)PulseJson.Array(chart, "series").Single(), "seriesId", 0));
        }
    }

    public class DashboardRuleTests
    {
        /// <summary>
        /// No fixture here, so every test starts from a fresh database.
        /// </summary>
        public DashboardRuleTests() { WebHost.FreshDb(); }

        [Fact]
        public void Dashboards_and_views_list_own_and_shared_and_only_owners_or_admins_delete_views()
        {
            var mine = UserRepository.CreateDashboard("A", "mine", "[]", false, "");
            var theirs = UserRepository.CreateDashboard("B", "theirs", "[]", false, "");
            var open = UserRepository.CreateDashboard("B", "open", "[]", true, "", kind: "health", builtInOrder: -2);
            // Owners are stored as A and B but queried as a and b, so owner matching ignores case.
            // A gets its own and B's shared dashboard, not B's private one.
            Assert.Equal(new[] { mine, open }, UserRepository.Dashboards("a").Select(d => d.Id).OrderBy(x => x));
            Assert.Equal(open, UserRepository.GetDashboardByKind("b", "health").Id);
            // A sees the shared health dashboard in its list, but lookup by kind returns only the
            // caller's own.
            Assert.Null(UserRepository.GetDashboardByKind("a", "health"));
            // B sends theirs and mine. mine belongs to A and is dropped, and open, which B owns
            // but left out, is appended after the listed one.
            Assert.Equal(new List<long> { theirs, open }, UserRepository.ReorderDashboards("B", new List<long> { theirs, mine }));
            var v = UserRepository.SaveView(0, "A", "alerts", new SavedView { Name = "v", IsShared = true });
            Assert.Single(UserRepository.Views("B", "alerts"));
            Assert.Empty(UserRepository.Views("B", "objects"));
            // Someone other than the owner may delete a shared view only with the third argument
            // set.
            Assert.False(UserRepository.DeleteView(v, "B", false));
            Assert.True(UserRepository.DeleteView(v, "B", true));
            // One update moves LayoutVersion to 2 and applies the new shared flag.
            UserRepository.UpdateDashboard(mine, "m2", "[{}]", true, "x");
            var d2 = UserRepository.GetDashboard(mine);
            Assert.Equal(2, d2.LayoutVersion);
            Assert.True(d2.IsShared);
        }

        [Fact]
        public void Sql_card_runs_one_select_on_a_read_only_connection()
        {
            SettingsRepository.Set("k", "v");
            // A single SELECT with a trailing semicolon is accepted.
            Assert.Contains("\"v\"", PulseJson.Serialize(ApiController.RunReadOnlySql("select Value from Settings where Key = 'k';")));
            // Each of these must come back as an error object rather than throw: a write, two
            // statements, a DELETE inside a SELECT, and a load_extension call after a UNION.
            foreach (var bad in new[] { "UPDATE Settings SET Value = 'x'", "SELECT 1; SELECT 2", "SELECT * FROM Settings WHERE Key IN (SELECT 1) AND 0 = (DELETE)",
                                        "WITH t AS (SELECT 1) SELECT * FROM t UNION SELECT load_extension('x') WHERE 0 OR replace(1,1,1)" })
                Assert.Contains("error", PulseJson.Serialize(ApiController.RunReadOnlySql(bad)));
        }

        [Fact]
        public void Management_server_card_keeps_the_management_servers_within_its_limit()
        {
            ScomInventory.Load(@"{""HealthService"":[{""Id"":""h1"",""Name"":""ms01"",""Kind"":""managementserver"",""HostObjectId"":""o1""},
                {""Id"":""h2"",""Name"":""ms02"",""Kind"":""managementserver"",""HostObjectId"":""o2""},{""Id"":""h3"",""Name"":""gw01"",""Kind"":""gateway"",""HostObjectId"":""o3""}]}");
            // With a limit of 2, primaries lists the two management servers; the gateway is not
            // among them.
            var card = PulseJson.Object(PulseJson.Serialize(ApiController.MgServersCard("", 2, null)));
            Assert.Equal(new[] { "ms01", "ms02" }, PulseJson.Array(card, "primaries"));
        }

        [Fact]
        public void Scom_management_card_counts_the_agents_that_have_a_failover_list()
        {
            ScomInventory.Load(@"{""ManagementPack"":[{""Id"":""mp"",""Name"":""SCOM.Management""}],""ScomObject"":[{""Id"":""a1"",""ClassName"":""SCOM.Management.Agent.Class""},
                {""Id"":""a2"",""ClassName"":""SCOM.Management.Agent.Class""},{""Id"":""a3"",""ClassName"":""SCOM.Management.Agent.Class""}],
                ""ObjectDetail"":[{""ObjectId"":""a1"",""PropertiesJson"":{""FailoverList"":""ms02""}},{""ObjectId"":""a2"",""PropertiesJson"":{""FailoverList"":""ms01""}},{""ObjectId"":""a3"",""PropertiesJson"":{""FailoverList"":""""}}]}");
            // Three agents of the class, two with a non-empty FailoverList; the empty one does not
            // count.
            var card = PulseJson.Object(PulseJson.Serialize(ApiController.ScomMgmtKpisCard(null)));
            Assert.Equal(2, PulseJson.Int((Dictionary<string, object>)card["failover"], "withFailover"));
        }

        [Fact]
        public void Dashboard_variables_are_cleaned_and_stored_in_one_canonical_form()
        {
            string json;
            Assert.Null(DashboardVars.Clean(PulseJson.Object("{\"hosts\":[{\"id\":\"a1\",\"name\":\"X\\nY\",\"kind\":\"Computer\"},\"A1\"],\"hours\":\"24.0\"}"), out json));
            // Host ids dedupe case-insensitively, so the bare string A1 repeats a1 and goes. The
            // newline in the name becomes a space, the kind is lowercased and hours 24.0 becomes
            // 24.
            Assert.Equal("{\"hosts\":[{\"id\":\"a1\",\"name\":\"X Y\",\"kind\":\"computer\"}],\"hours\":24}", json);
            Assert.Equal(24, DashboardVars.ParseHours(json));
            Assert.Equal("a1", DashboardVars.Parse(json).Single().id);
            // Fractional hours, a kind that is not a host, an id with a space, hosts given as a
            // bare string and 21 hosts are each refused with a message.
            Assert.NotNull(DashboardVars.Clean(PulseJson.Object("{\"hours\":1.5}"), out json));
            Assert.NotNull(DashboardVars.Clean(PulseJson.Object("{\"hosts\":[{\"id\":\"x\",\"kind\":\"alert\"}]}"), out json));
            Assert.NotNull(DashboardVars.Clean(PulseJson.Object("{\"hosts\":[{\"id\":\"a b\"}]}"), out json));
            Assert.NotNull(DashboardVars.Clean("hosts", out json));
            Assert.NotNull(DashboardVars.Clean(Enumerable.Range(0, 21).Select(i => (object)("h" + i)).ToList(), out json));
            // Clean returns null on success and a message otherwise; null input passes and leaves
            // an empty string.
            Assert.Null(DashboardVars.Clean(null, out json));
            Assert.Equal("", json);
        }

        [Fact]
        public void Card_layouts_are_validated_and_headline_strips_expand()
        {
            string json;
            Assert.Null(CardLayout.Validate(PulseJson.Deserialize<List<object>>("[{\"type\":\"kpis\",\"w\":\"6\",\"limit\":3.0},{\"id\":\"c1\",\"type\":\"host-chart\",\"hosts\":[1]}]"), out json));
            // In the canonical form the string width 6 and the float limit 3.0 become integers,
            // and the missing id is filled in as c plus the card's index. The host-chart's hosts
            // array is dropped and instances defaults to total.
            Assert.Equal("[{\"type\":\"kpis\",\"w\":6,\"limit\":3,\"id\":\"c0\"},{\"id\":\"c1\",\"type\":\"host-chart\",\"instances\":\"total\"}]", json);
            Assert.Contains("unknown card type", CardLayout.Validate(PulseJson.Deserialize<List<object>>("[{\"type\":\"x\"}]"), out json));
            Assert.Contains("repeats", CardLayout.Validate(PulseJson.Deserialize<List<object>>("[{\"id\":\"a\",\"type\":\"text\"},{\"id\":\"a\",\"type\":\"text\"}]"), out json));
            Assert.Contains("widths", CardLayout.Validate(PulseJson.Deserialize<List<object>>("[{\"type\":\"text\",\"w\":5}]"), out json));
            // Validate takes a parsed list; a raw JSON string is refused.
            Assert.NotNull(CardLayout.Validate("[]", out json));
            var tiles = CardLayout.ExpandHeadlines(PulseJson.Cards("[{\"id\":\"k\",\"type\":\"kpis\",\"title\":\"KPIs\"}]"));
            // A kpis card expands into one tile per summary metric. The first tile keeps the card
            // id and every other tile gets a distinct id.
            Assert.Equal(CardLayout.SummaryMetrics["kpis"].Length, tiles.Count);
            Assert.Equal("k", PulseJson.Str(tiles[0], "id"));
            Assert.Equal(tiles.Count, tiles.Select(t => PulseJson.Str(t, "id")).Distinct().Count());
            Assert.Equal("Open critical alerts", PulseJson.Str(tiles[0], "title"));
        }

        [Fact]
        public void Sidebar_layout_keeps_every_dashboard_once_whatever_the_client_sends()
        {
            var l = new SidebarLayout();
            l.Order.AddRange(new[] { "1", "n:admin", "2", "3" });
            var f = l.CreateFolder("F");
            l.Place(4, "f:" + f.Id);
            // Listed pins fill the pinned slots in the given order while the nav token keeps its
            // place, so 1, n:admin, 2, 3 becomes 3, n:admin, 1, 2. The unknown 9 is ignored, and
            // 2, left out, follows the listed ones.
            l.SetPinnedOrder(new List<long> { 3, 9, 1 });
            Assert.Equal(new[] { "3", "n:admin", "1", "2", "f:f1" }, l.Order.Take(5));
            // Rearrange keeps each dashboard exactly once. 2 is listed twice but kept once, and
            // the unknown 7 is dropped. 2 stays at the top level although the folder list also
            // names it, 1 moves into the folder, and 3, named nowhere, stays pinned. Every nav key
            // is restored, so the order ends as the nav keys plus 2, 3 and f:f1.
            l.Rearrange(new List<string> { "2", "2", "7", "f:f1" }, new List<KeyValuePair<string, List<long>>> { new KeyValuePair<string, List<long>>("f1", new List<long> { 4, 2, 1 }) });
            Assert.Equal(new long[] { 2, 3 }, l.Pinned);
            Assert.Equal(new long[] { 4, 1 }, l.Folder("f1").Items);
            Assert.Equal(SidebarLayout.NavKeys.Length + 3, l.Order.Count);
            Assert.False(l.Place(5, "f:nope"));
            // Deleting a folder with keep set puts its items where the folder token stood, so 2,
            // f:f1, 3 becomes 2, 4, 1, 3.
            Assert.True(l.DeleteFolder("f1", true));
            Assert.Equal(new long[] { 2, 4, 1, 3 }, l.Pinned);
            var g = l.CreateFolder("G");
            l.Place(5, "f:" + g.Id);
            l.Place(6, "f:" + g.Id);
            // An item the client leaves out of a folder is not lost; it stays after the listed
            // ones.
            l.Rearrange(new List<string>(), new List<KeyValuePair<string, List<long>>> { new KeyValuePair<string, List<long>>(g.Id, new List<long> { 6 }) });
            Assert.Equal(new long[] { 6, 5 }, l.Folder(g.Id).Items);
            // NavKeyOf trims and ignores case; an unknown key gives null.
            Assert.Equal("n:admin", SidebarLayout.NavToken(SidebarLayout.NavKeyOf("n: Admin ")));
            Assert.Null(SidebarLayout.NavKeyOf("n:evil"));
        }

        [Fact]
        public void Names_and_icons_are_cleaned()
        {
            Assert.Equal("Ops", Pulse.Web.Models.DashboardVm.CleanName("  Ops "));
            // 81 characters is refused outright, while the sidebar name below is cut to 60.
            Assert.Null(Pulse.Web.Models.DashboardVm.CleanName(new string('x', 81)));
            // A solid: prefix is dropped and brand names are lowercased. An emoji is kept; markup
            // and unknown prefixes are refused.
            Assert.Equal("star", Pulse.Web.Models.DashboardVm.CleanIcon("solid:star"));
            Assert.Equal("brands:github", Pulse.Web.Models.DashboardVm.CleanIcon("Brands:GitHub"));
            Assert.Equal("\U0001F525", Pulse.Web.Models.DashboardVm.CleanIcon("\U0001F525"));
            Assert.Null(Pulse.Web.Models.DashboardVm.CleanIcon("<b>"));
            Assert.Null(Pulse.Web.Models.DashboardVm.CleanIcon("pulse:star"));
            Assert.Equal(new string('y', 60), DashboardSidebar.CleanName(new string('y', 70)));
        }


        [Fact]
        public void The_counter_picker_lists_a_counter_many_hosts_carry_once()
        {
            WebHost.FreshDb();
            ScomInventory.Load(@"{""ScomObject"":[{""Id"":""h1"",""Name"":""h1.contoso.local"",""DisplayName"":""h1"",""Kind"":""computer""},
                {""Id"":""h2"",""Name"":""h2.contoso.local"",""DisplayName"":""h2"",""Kind"":""computer""}],
                ""PerfSeries"":[{""Id"":1,""ObjectId"":""h1"",""ObjectName"":""LogicalDisk"",""CounterName"":""% Free Space"",""InstanceName"":""C:""},
                {""Id"":2,""ObjectId"":""h2"",""ObjectName"":""LogicalDisk"",""CounterName"":""% Free Space"",""InstanceName"":""D:""}]}");
            var picker = PulseJson.Object(PulseJson.Serialize(ApiController.HostCountersFor(HostScope.Resolve(HostScope.FromCsv("h1,h2"), null))));
            var counter = PulseJson.Array((Dictionary<string, object>)PulseJson.Array(picker, "objects").Single(), "counters").Cast<Dictionary<string, object>>().Single();
            // Two hosts carry the same counter on different instances, so it is listed once with
            // both instances counted.
            Assert.Equal(2, PulseJson.Int(counter, "instances"));
        }

        [Fact]
        public void Host_tables_read_alert_counts_per_host_as_critical_warning_total()
        {
            WebHost.FreshDb();
            ScomInventory.Load(@"{""ScomObject"":[{""Id"":""w1"",""Name"":""web01"",""DisplayName"":""web01"",""Kind"":""computer"",
                ""ClassName"":""Microsoft.Windows.InternetInformationServices.WebServer"",""Path"":""web01.contoso.local""}],
                ""Alerts"":[{""Id"":""a1"",""Severity"":2,""ComputerName"":""web01.contoso.local"",""ClassName"":""Microsoft.Windows.InternetInformationServices.WebSite""},
                {""Id"":""a2"",""Severity"":2,""ComputerName"":""web01.contoso.local"",""ClassName"":""Microsoft.Windows.InternetInformationServices.WebSite""},
                {""Id"":""a3"",""Severity"":1,""ComputerName"":""web01.contoso.local"",""ClassName"":""Microsoft.Windows.InternetInformationServices.AppPool""}]}");
            var card = PulseJson.Object(PulseJson.Serialize(ApiController.IisServersCard("", 20, false, false, null, null)));
            var row = PulseJson.Array(card, "rows").Cast<Dictionary<string, object>>().Single();
            // Alerts reach the host through ComputerName matching the object's Path; the two
            // Severity 2 alerts count as critical.
            Assert.Equal(3, PulseJson.Int(row, "alerts"));
            Assert.Equal(2, PulseJson.Int(row, "critical"));
        }
    }
}
