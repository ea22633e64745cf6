using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Pulse.Data;
using Pulse.Stubs.ScomService;
using Xunit;

namespace Pulse.Web.Tests
{
    /// <summary>The app with the sample roles and the catalog sample (stubs/ScomService/inventory/catalog.json) loaded.</summary>
    public sealed class CatalogSite : IDisposable
    {
        /// <summary>
        /// One PipelineSite serves every test in CatalogTests, so tests see each other's writes:
        /// rows are picked by id or name, and tests that add rows remove them again.
        /// </summary>
        public readonly PipelineSite Site = new PipelineSite();
        /// <summary>
        /// Loaded once, when the fixture is built and before any request, so the catalog objects,
        /// tasks, overrides, watchers and subscriptions exist for every test.
        /// </summary>
        public CatalogSite() { ScomInventory.LoadPath(Path.Combine(WebHost.Root, "stubs/ScomService/inventory/catalog.json")); }
        public HttpResponseMessage Send(HttpClient c, string path, string json = null)
        {
            // With no body the request is a GET; any body, even "{}", makes it a POST.
            return json == null ? c.GetAsync(path).Result : PipelineSite.Post(c, path, json);
        }
        /// <summary>
        /// Uses the admin client unless another is passed; pass Operator or Viewer to test a role.
        /// </summary>
        public Dictionary<string, object> Get(string path, HttpClient c = null) { return PulseJson.Object(PipelineSite.Text(Send(c ?? Site.Admin, path))); }
        /// <summary>
        /// For endpoints that answer with a bare JSON array rather than an object.
        /// </summary>
        public List<Dictionary<string, object>> List(string path, HttpClient c = null) { return PulseJson.Deserialize<List<Dictionary<string, object>>>(PipelineSite.Text(Send(c ?? Site.Admin, path))); }
        public Dictionary<string, object> Post(string path, string json, HttpClient c = null) { return PulseJson.Object(PipelineSite.Text(Send(c ?? Site.Admin, path, json))); }
        public void Dispose() { Site.Dispose(); }
    }

    /// <summary>
    /// xUnit builds one CatalogSite for all tests of this class and disposes it after the last one.
    /// </summary>
    public class CatalogTests : IClassFixture<CatalogSite>
    {
        /// <summary>
        /// Ids from the catalog sample: Cpu is a workflow id; App and Sql are object ids, and Sql
        /// is hosted on App.
        /// </summary>
        private const string Cpu = "5b4c6b1e-1d3a-4c55-9a1e-000000000001", App = "0a7c0000-0000-4000-8000-000000000001", Sql = "0a7c0000-0000-4000-8000-000000000002";
        private readonly CatalogSite _c;
        /// <summary>
        /// Db is static, so it is pointed at the running site's database file; direct repository
        /// calls and Db.Execute then hit the same data as the site.
        /// </summary>
        public CatalogTests(CatalogSite c) { _c = c; Db.DatabasePath = c.Site.Web.DatabasePath; }

        private static List<Dictionary<string, object>> Rows(Dictionary<string, object> o, string key) { return PulseJson.Array(o, key).Cast<Dictionary<string, object>>().ToList(); }
        private static IEnumerable<string> Field(IEnumerable<Dictionary<string, object>> rows, string key) { return rows.Select(r => PulseJson.Str(r, key)); }
        /// <summary>
        /// Only a 403 passes; any other status, including a redirect to a login page, fails the
        /// test.
        /// </summary>
        private void Refused(HttpClient who, string path, string json = null) { Assert.Equal(HttpStatusCode.Forbidden, _c.Send(who, path, json).StatusCode); }

        [Fact]
        public void Tasks_of_an_object_its_hosted_objects_and_console_tasks_are_listed_and_a_viewer_is_refused()
        {
            var t = _c.Get("Api/Tasks?objectId=" + App, _c.Site.Operator);
            Assert.Equal(new[] { "Ipconfig", "Restart Health Service" }, Field(Rows(t, "tasks"), "displayName"));   // the server's class and its base
            // Index 1 is Restart Health Service, the guarded task; TaskGuards.For in
            // CatalogRuleTests says which tasks are guarded.
            Assert.True(PulseJson.Bool(Rows(t, "tasks")[1], "guarded"));
            Assert.Equal(Sql, PulseJson.Str(Rows(t, "hosted").Single(), "objectId"));
            Assert.Equal("Remote Desktop", PulseJson.Str(Rows(t, "consoleTasks").Single(), "label"));
            // The configured account may be used, and the explanation given for the explicit
            // account mentions HTTPS.
            var options = _c.Get("Api/TaskAccountOptions?taskId=cat-task-ipconfig&objectIds=" + App, _c.Site.Operator);
            Assert.True(PulseJson.Bool(options, "configuredAllowed"));
            Assert.Contains("HTTPS", PulseJson.Str(options, "explicitReason"));
            Refused(_c.Site.Viewer, "Api/TaskAccountOptions?taskId=cat-task-ipconfig&objectIds=" + App);
            Refused(_c.Site.Viewer, "Api/RunTask", "{\"taskId\":\"cat-task-ipconfig\",\"objectIds\":[\"" + App + "\"]}");
        }

        [Fact]
        public void A_task_run_is_queued_completed_by_the_service_and_shown_back()
        {
            var run = _c.Post("Api/RunTask", "{\"taskId\":\"cat-task-ipconfig\",\"objectIds\":[\"" + App + "\"],\"parameters\":{\"Arguments\":\"/all\"}}", _c.Site.Operator);
            Assert.True(PulseJson.Bool(run, "queued"), PulseJson.Serialize(run));
            // One object id gives exactly one run id.
            var runId = PulseJson.Array(run, "runs").Cast<long>().Single();
            Assert.Equal("Queued", PulseJson.Str(_c.Get("Api/TaskRun?id=" + runId, _c.Site.Operator), "status"));
            // Runs the queued work within the test; before this the run reads Queued, after it
            // Succeeded.
            WorkQueue.RunOnce();
            var done = _c.Get("Api/TaskRun?id=" + runId, _c.Site.Operator);
            Assert.Equal("Succeeded", PulseJson.Str(done, "status"));
            Assert.True(PulseJson.Bool(done, "done"));
            Assert.Equal(runId, PulseJson.Lng(_c.List("Api/TaskRuns?batchId=" + PulseJson.Str(run, "batchId"), _c.Site.Operator).Single(), "id", 0));
            Refused(_c.Site.Viewer, "Api/TaskRun?id=" + runId);
            // A viewer gets an empty run list rather than a 403.
            Assert.Empty(_c.List("Api/TaskRuns", _c.Site.Viewer));
            // A guarded task needs the confirm round trip; a task of another class is refused whole.
            Assert.Equal(428, (int)_c.Send(_c.Site.Operator, "Api/RunTask", "{\"taskId\":\"cat-task-restart\",\"objectIds\":[\"" + App + "\"]}").StatusCode);
            // One object outside the task's class refuses the whole request, and the message
            // counts them, here 1 of 1.
            Assert.Contains("does not apply to 1 of the 1", PulseJson.Str(_c.Post("Api/RunTask", "{\"taskId\":\"cat-task-sqlsvc\",\"objectIds\":[\"" + App + "\"]}", _c.Site.Operator), "error"));
            // Explicit account mode needs Advanced Operator, even for an operator who may run the
            // task.
            Assert.Contains("Advanced Operator", PulseJson.Str(_c.Post("Api/RunTask", "{\"taskId\":\"cat-task-ipconfig\",\"objectIds\":[\"" + App + "\"],\"accountMode\":\"explicit\"}", _c.Site.Operator), "error"));
        }

        [Fact]
        public void A_tasks_card_shows_the_newest_run_of_each_task_however_many_runs_came_after_it_elsewhere()
        {
            var run = TaskRepository.CreateRun("cat-task-ipconfig", "Ipconfig", App, "app01.contoso.local", "card-run", "CONTOSO\\admin", "");
            // 250 newer runs of another task in another batch: the card must still find the
            // ipconfig run, so it cannot take only the latest runs overall.
            for (var i = 0; i < 250; i++) TaskRepository.CreateRun("cat-task-sqlsvc", "Check SQL Service", Sql, "MSSQLSERVER", "card-other", "CONTOSO\\admin", "");
            // Calls the controller method directly and round-trips the result through JSON, so it
            // reads like an API response.
            var card = PulseJson.Object(PulseJson.Serialize(Pulse.Web.Controllers.ApiController.TasksCard(null, null, App, null, 20, null, null)));
            // The rows are deleted before the assertion, so the shared database is cleaned up even
            // when the assertion fails.
            Db.Execute("DELETE FROM TaskRun WHERE BatchId IN ('card-run', 'card-other')");
            Assert.Equal(run, PulseJson.Lng(Rows(card, "recentRuns").Single(r => PulseJson.Str(r, "taskId") == "cat-task-ipconfig"), "id", 0));
        }

        [Fact]
        public void Overrides_are_listed_and_refused_below_Advanced_Operator()
        {
            var all = _c.Get("Api/Overrides");
            // Both overrides come from the catalog sample.
            Assert.Equal(2L, PulseJson.Lng(all, "total", 0));
            // Filtering by object keeps only overrides whose context is App.
            Assert.Equal(new[] { "cat-ov-disk" }, Field(Rows(_c.Get("Api/Overrides?objectId=" + App), "rows"), "id"));
            Assert.Equal("Logical Disk Free Space · Enabled", PulseJson.Str(Rows(_c.Get("Api/Overrides?objectId=" + App), "rows")[0], "name"));
            Assert.Contains("Microsoft.SQLServer.Windows.Overrides", Field(_c.List("Api/OverrideMps"), "key"));
            // The Overrides page counts the overrides of each pack in parentheses.
            Assert.Contains("SQL Server Overrides (1)", PipelineSite.Text(_c.Send(_c.Site.Admin, "Overrides")));
            Refused(_c.Site.Operator, "Overrides");
            Refused(_c.Site.Operator, "Api/OverrideAction", "{\"type\":\"SetOverrideEnabled\",\"id\":\"cat-ov-cpu\"}");
            Refused(_c.Site.Viewer, "Api/Overrides");
            var dest = _c.Get("Api/OverrideDestinations?workflowId=" + Cpu);
            // The family comes from the workflow's pack name; the first offer is that family's
            // Overrides pack.
            Assert.Equal("Microsoft.SQLServer.Windows", PulseJson.Str(dest, "family"));
            Assert.Equal("Microsoft.SQLServer.Windows.Overrides", PulseJson.Str(Rows(dest, "offer")[0], "name"));
        }

        [Fact]
        public void Override_changes_are_carried_out_by_the_service()
        {
            // Each action is posted and then the queue is run once, so the change is applied
            // before the next read.
            Func<string, Dictionary<string, object>> act = json => { var r = _c.Post("Api/OverrideAction", json); WorkQueue.RunOnce(); return r; };
            // Checked when the action is posted, before anything is queued.
            Assert.Contains("not a whole number", PulseJson.Str(act("{\"type\":\"CreateOverride\",\"workflowId\":\"" + Cpu + "\",\"property\":\"Threshold\",\"value\":\"lots\"}"), "error"));
            Assert.True(PulseJson.Bool(act("{\"type\":\"CreateOverride\",\"workflowId\":\"" + Cpu + "\",\"property\":\"Threshold\",\"value\":\"80\",\"contextKind\":\"object\","
                + "\"contextId\":\"" + Sql + "\",\"destinationMp\":\"Microsoft.SQLServer.Windows.Overrides\"}"), "ok"));
            var created = Rows(_c.Get("Api/Overrides?contextId=" + Sql), "rows").Single();
            // The context name is the host name, a backslash, then the instance.
            Assert.Equal("app01\\MSSQLSERVER", PulseJson.Str(created, "contextName"));
            Assert.Equal("SQL Server Overrides", PulseJson.Str(created, "mp"));
            var id = PulseJson.Str(created, "id");
            act("{\"type\":\"UpdateOverride\",\"id\":\"" + id + "\",\"value\":\"85\"}");
            act("{\"type\":\"SetOverrideEnabled\",\"id\":\"" + id + "\",\"enabled\":false}");
            // A disabled override is listed only with enabled=0.
            Assert.Equal("85", PulseJson.Str(Rows(_c.Get("Api/Overrides?enabled=0&contextId=" + Sql), "rows").Single(), "value"));
            // Refused when posted: a disabled override must be re-enabled before its value can
            // change.
            Assert.Contains("Restore the override first", PulseJson.Str(_c.Post("Api/OverrideAction", "{\"type\":\"UpdateOverride\",\"id\":\"" + id + "\",\"value\":\"1\"}"), "error"));
            act("{\"type\":\"DeleteOverride\",\"id\":\"" + id + "\"}");
            // After the delete no override has Sql as its context, as before this test.
            Assert.Empty(Rows(_c.Get("Api/Overrides?contextId=" + Sql), "rows"));
        }

        [Fact]
        public void Workflows_are_browsed_by_class_and_detailed()
        {
            var b = _c.Get("Api/WorkflowBrowse?classId=cat-cls-server");
            // Without classExact, workflows aimed at related classes are listed too; with it, only
            // those aimed at the class itself.
            Assert.Equal(new[] { "Collect Processor Queue Length", "Logical Disk Free Space" }, Field(Rows(b, "rows"), "Name"));
            Assert.Equal(new[] { "Collect Processor Queue Length" }, Field(Rows(_c.Get("Api/WorkflowBrowse?classId=cat-cls-server&classExact=true"), "rows"), "Name"));
            Assert.Equal(1L, PulseJson.Lng(Rows(_c.Get("Api/WorkflowBrowse?overridden=true&type=monitor&q=CPU"), "rows").Single(), "OverrideCount", 0));
            var d = _c.Get("Api/WorkflowDetail?id=" + Cpu);
            // Parameters keep their declared order.
            Assert.Equal(new[] { "Threshold", "Ratio" }, Field(Rows(d, "parameters"), "name"));
            Assert.Equal(1L, PulseJson.Lng(d, "overrideTotal", 0));
            Assert.Equal("SQL Server CPU Utilization", PulseJson.Str(_c.List("Api/Workflows?q=CPU").Single(), "name"));
            Refused(_c.Site.Viewer, "Api/WorkflowBrowse");
            Refused(_c.Site.Viewer, "Api/WorkflowDetail?id=" + Cpu);
            Refused(_c.Site.Viewer, "Api/Groups");
        }

        [Fact]
        public void Watchers_are_listed_saved_through_the_service_and_checked()
        {
            // Picked by id, because the next steps add another watcher to the shared site.
            var w = Rows(_c.Get("Api/Watchers"), "watchers").Single(x => PulseJson.Str(x, "id") == "cat-watch-intranet");
            Assert.Equal("https://intranet.contoso.local/", PulseJson.Str(w, "detail"));
            Assert.Equal(1L, PulseJson.Lng(w, "totalObjs", 0));
            // "shop" has no scheme, so it is not a full address.
            Assert.Contains("full address", PulseJson.Str(_c.Post("Api/SaveWatcher", "{\"kind\":\"website\",\"name\":\"Shop\",\"url\":\"shop\",\"watchers\":\"app01\"}"), "error"));
            // The duplicate differs only in case and spaces; the saved list is trimmed, lowercased
            // and holds each computer once.
            Assert.True(PulseJson.Bool(_c.Post("Api/SaveWatcher", "{\"kind\":\"port\",\"name\":\"Shop DB\",\"host\":\"sql01\",\"port\":1433,\"watchers\":[\"app01\",\" APP01 \",\"app02\"]}"), "queued"));
            WorkQueue.RunOnce();
            var saved = Rows(_c.Get("Api/Watchers"), "watchers").Single(x => PulseJson.Str(x, "name") == "Shop DB");
            Assert.Equal("sql01:1433", PulseJson.Str(saved, "detail"));
            Assert.Equal("app01,app02", PulseJson.Str(saved, "bagName"));
            // createdBy is the account of the admin who saved the watcher.
            Assert.Equal("CONTOSO\\admin", PulseJson.Str(saved, "createdBy"));
            Refused(_c.Site.Viewer, "Api/Watchers");
            Refused(_c.Site.Viewer, "Api/SaveWatcher", "{}");
        }

        [Fact]
        public void Subscriptions_are_listed_changed_through_the_service_and_refused_without_the_grant()
        {
            var subs = _c.List("Api/Subscriptions");
            // Severities come back as long values after the JSON round trip.
            Assert.Equal(new object[] { 2L }, PulseJson.Array(subs.Single(s => PulseJson.Str(s, "id") == "cat-subs-critical"), "severities"));
            var targets = _c.Get("Api/NotificationTargets");
            Assert.Equal("smtp.contoso.local:25", PulseJson.Str(Rows(targets, "channels").Single(), "detail"));
            Assert.Equal(2, Rows(targets, "subscribers").Count);
            Func<string, Dictionary<string, object>> act = json => { var r = _c.Post("Api/SubscriptionAction", json); WorkQueue.RunOnce(); return r; };
            act("{\"type\":\"SetSubscriptionEnabled\",\"id\":\"cat-subs-critical\",\"enabled\":false}");
            // Read straight from the repository, which shows that the queued change was applied.
            Assert.False(SubscriptionRepository.Get("cat-subs-critical").Enabled);
            Assert.True(PulseJson.Bool(act("{\"type\":\"CreateSubscription\",\"name\":\"Warnings\",\"channelIds\":[\"cat-ch-smtp\"],\"recipientIds\":[\"cat-sub-ops\"],"
                + "\"severities\":[1,2],\"newOnly\":true}"), "ok"));
            var created = _c.List("Api/Subscriptions").Single(s => PulseJson.Str(s, "name") == "Warnings");
            Assert.Equal(new object[] { 1L, 2L }, PulseJson.Array(created, "severities"));
            Assert.True(PulseJson.Bool(created, "newOnly"));
            // Recipients are shown as a name followed by the address in angle brackets.
            Assert.Equal("Ops Team <ops@contoso.local>", PulseJson.Str(created, "recipients"));
            act("{\"type\":\"DeleteSubscription\",\"id\":\"" + PulseJson.Str(created, "id") + "\"}");
            Assert.DoesNotContain(_c.List("Api/Subscriptions"), s => PulseJson.Str(s, "name") == "Warnings");
            Assert.Contains("<h1>Notifications</h1>", PipelineSite.Text(_c.Send(_c.Site.Admin, "Notifications")));
            // An operator manages only the subscriptions that notify them alone (RF-SCT-04).
            Assert.Equal(new[] { "cat-subs-mine" }, Field(_c.List("Api/Subscriptions", _c.Site.Operator), "id"));
            // An operator may not delete a subscription that notifies others as well.
            Assert.Contains("not yours to change", PulseJson.Str(_c.Post("Api/SubscriptionAction", "{\"type\":\"DeleteSubscription\",\"id\":\"cat-subs-critical\"}", _c.Site.Operator), "error"));
            // Recipients given as free addresses are refused for an operator.
            Assert.Contains("notify you only", PulseJson.Str(_c.Post("Api/SubscriptionAction", "{\"type\":\"CreateSubscription\",\"name\":\"x\",\"recipients\":[\"a@b\"]}", _c.Site.Operator), "error"));
            // Groups plus the operator's own address are allowed; the change is applied by the
            // queue run on the next line.
            _c.Post("Api/SubscriptionAction", "{\"type\":\"CreateSubscription\",\"name\":\"Mine too\",\"channelIds\":[\"cat-ch-smtp\"],\"groupIds\":[\"ops-grp-servers\"],\"ownAddress\":\"me@contoso.local\"}", _c.Site.Operator);
            WorkQueue.RunOnce();
            Assert.Contains("Mine too", Field(_c.List("Api/Subscriptions", _c.Site.Operator), "name"));
            Refused(_c.Site.Viewer, "Notifications");
            Refused(_c.Site.Viewer, "Api/Subscriptions");
            Refused(_c.Site.Viewer, "Api/SubscriptionAction", "{\"type\":\"DeleteSubscription\",\"id\":\"cat-subs-mine\"}");
        }
    }

    public class CatalogRuleTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with a fresh database.
        /// </summary>
        public CatalogRuleTests() { WebHost.FreshDb(); }

        [Fact]
        public void Task_accounts_parse_and_account_modes_follow_the_rules()
        {
            string d, u, e;
            // Surrounding spaces are trimmed and the account splits at the backslash into domain
            // and user.
            Assert.True(TaskAccountRules.TryParseAccount(" CONTOSO\\svc-task ", out d, out u, out e) && d == "CONTOSO" && u == "svc-task");
            // A name with @ has no domain part and is kept whole as the user.
            Assert.True(TaskAccountRules.TryParseAccount("svc@contoso.local", out d, out u, out e) && d == "" && u == "svc@contoso.local");
            // An empty user, more than one backslash, or characters like < and > are refused.
            Assert.False(TaskAccountRules.TryParseAccount("CONTOSO\\", out d, out u, out e));
            Assert.False(TaskAccountRules.TryParseAccount("a\\b\\c", out d, out u, out e));
            Assert.False(TaskAccountRules.TryParseAccount("bad<name>", out d, out u, out e));
            Assert.StartsWith("Enter the account", TaskAccountRules.TryParseAccount("", out d, out u, out e) ? "" : e);
            var one = new List<string> { "o1" };
            // Configured mode passes when the last flag is true and is "turned off" when it is
            // false; explicit mode is refused with a null scope and passes with a ScopeFilter.
            Assert.Null(TaskAccountRules.Problem("configured", "t", one, null, false, true));
            Assert.Contains("turned off", TaskAccountRules.Problem("configured", "t", one, null, true, false));
            Assert.Contains("Advanced Operator", TaskAccountRules.Problem("explicit", "t", one, null, false, true));
            Assert.Null(TaskAccountRules.Problem("explicit", "t", one, new ScopeFilter(), true, false));
            Assert.Contains("Unknown account mode", TaskAccountRules.Problem("other", "t", one, null, true, true));
            // "0" turns the predefined account off.
            SettingsRepository.Set("Tasks.PredefinedAccount", "0");
            Assert.False(TaskAccountRules.PredefinedEnabled());
            Assert.Null(TaskAccountRules.ParameterProblem(new[] { "Arguments", "Time_Out" }));
            // A parameter name may not start with a digit.
            Assert.Contains("'1bad' is not", TaskAccountRules.ParameterProblem(new[] { "ok", "1bad" }));
            // 33 parameter names are over the limit.
            Assert.Contains("at most", TaskAccountRules.ParameterProblem(Enumerable.Range(0, 33).Select(i => "p" + i)));
            Assert.NotNull(TaskGuards.For("Microsoft.SystemCenter.RestartHealthService"));
            Assert.Null(TaskGuards.For("Microsoft.Windows.Computer.IpConfig"));
        }

        [Fact]
        public void Watcher_rules_refuse_what_cannot_be_watched()
        {
            Func<string, string> problem = json => WatcherRules.Problem(PulseJson.Object(json));
            // The kind is matched without regard to case.
            Assert.Null(problem("{\"kind\":\"Website\",\"name\":\"Shop\",\"url\":\"https://shop/\",\"watchers\":\"a\"}"));
            Assert.Contains("website, a port or a service", problem("{\"kind\":\"ping\",\"name\":\"x\"}"));
            Assert.Equal("Name the watcher.", problem("{\"kind\":\"port\",\"name\":\" \"}"));
            // 70000 is above the highest port, 65535.
            Assert.Contains("65535", problem("{\"kind\":\"port\",\"name\":\"x\",\"host\":\"h\",\"port\":70000,\"watchers\":\"a\"}"));
            Assert.Contains("service name", problem("{\"kind\":\"service\",\"name\":\"x\"}"));
            // The timeout must be shorter than the interval, so 60 and 60 is refused.
            Assert.Contains("shorter than the interval", problem("{\"kind\":\"service\",\"name\":\"x\",\"serviceName\":\"W3SVC\",\"intervalSeconds\":60,\"timeoutSeconds\":60,\"watchers\":\"a\"}"));
            Assert.Contains("Pick the group", problem("{\"kind\":\"service\",\"name\":\"x\",\"serviceName\":\"W3SVC\",\"targetMode\":\"group\"}"));
            // "everywhere" needs no list of watchers.
            Assert.Null(problem("{\"kind\":\"service\",\"name\":\"x\",\"serviceName\":\"W3SVC\",\"targetMode\":\"everywhere\"}"));
            // A list of only separators names no computer.
            Assert.Contains("at least one computer", problem("{\"kind\":\"service\",\"name\":\"x\",\"serviceName\":\"W3SVC\",\"watchers\":\" , \"}"));
            Assert.Contains("Default Management Pack", problem("{\"kind\":\"service\",\"name\":\"x\",\"serviceName\":\"s\",\"targetMode\":\"everywhere\",\"destinationMp\":\"" + OverrideDestinations.DefaultPack + "\"}"));
            // Split on commas, trimmed, with empty entries and case-insensitive duplicates
            // dropped; the kept case is not asserted, hence ToLowerInvariant.
            Assert.Equal("a,b", WatcherRules.Watchers(PulseJson.Object("{\"watchers\":\" a, B ,,b \"}")).ToLowerInvariant());
        }

        [Fact]
        public void Override_destinations_follow_the_pack_identity_and_family_rules()
        {
            // Dotted segments of letters, digits and underscores; refused when a segment starts
            // with a digit, when a segment is empty, or when there is a space.
            Assert.Null(OverrideDestinations.IdentityProblem("Contoso.SQL_2019.Overrides"));
            Assert.NotNull(OverrideDestinations.IdentityProblem("1Contoso"));
            Assert.NotNull(OverrideDestinations.IdentityProblem("Contoso..SQL"));
            Assert.NotNull(OverrideDestinations.IdentityProblem("Contoso SQL"));
            Assert.Equal("Microsoft.SQLServer.Windows", OverrideDestinations.FamilyOf("Microsoft.SQLServer.Windows.Monitoring"));
            // The last segment is dropped, and so is a numeric segment before it.
            Assert.Equal("Microsoft.Windows.Server", OverrideDestinations.FamilyOf("Microsoft.Windows.Server.2016.Monitoring"));
            Assert.Null(OverrideDestinations.FamilyOf(" "));
            // The space becomes an underscore and the trailing dot is dropped.
            Assert.Equal("Contoso_Ltd", OverrideDestinations.SuggestIdentity("Contoso Ltd."));
            // A leading digit gets an underscore in front.
            Assert.Equal("_365Corp", OverrideDestinations.SuggestIdentity("365Corp"));
            Assert.Null(OverrideDestinations.SuggestIdentity("--"));
            Assert.Contains("try 'Contoso_Ltd'", OverrideDestinations.ValidateCompanyPrefix("Contoso Ltd"));
            // A sealed pack, an unsealed unrelated pack, and an unsealed pack of the SQL family.
            Db.Execute("INSERT INTO ManagementPack (Id, Name, DisplayName, Sealed) VALUES ('1', 'Microsoft.SQLServer.Windows.Monitoring', 'SQL', 1), "
                + "('2', 'Other.Overrides', 'Other', 0), ('3', 'Microsoft.SQLServer.Windows.Overrides.Dev', 'Dev', 0)");
            Assert.Contains("sealed", OverrideDestinations.ValidateDestination("Microsoft.SQLServer.Windows.Monitoring"));
            Assert.Null(OverrideDestinations.ValidateDestination("New.Pack"));
            // The existing-name check ignores case.
            Assert.Contains("already exists", OverrideDestinations.CreateMpProblem("other.overrides", "x"));
            SettingsRepository.Set("Overrides.CompanyPrefix", "Contoso");
            SettingsRepository.Set("Overrides.ManagementPack", "Other.Overrides");
            var ranked = OverrideDestinations.Rank("Microsoft.SQLServer.Windows.Monitoring");
            // Order: a new pack named from the company prefix (Create), then the configured pack,
            // then existing packs of the family.
            Assert.Equal(new[] { "Contoso.Microsoft.SQLServer.Windows.Overrides", "Other.Overrides", "Microsoft.SQLServer.Windows.Overrides.Dev" }, ranked.Select(o => o.Name));
            Assert.True(ranked[0].Create && ranked.All(o => o.Recommended));
            // An empty pack name gives nothing to create and nothing recommended.
            Assert.DoesNotContain(OverrideDestinations.Rank(""), o => o.Create || o.Recommended);
        }

        [Fact]
        public void Own_subscriptions_are_those_that_notify_the_caller_alone()
        {
            // s1 and s2 differ only in case, so both belong to the caller.
            Db.Execute("INSERT INTO NotificationSubscriber (Id, Name) VALUES ('s1', 'CONTOSO\\op'), ('s2', 'contoso\\OP'), ('s3', 'Team')");
            // Only 'a' notifies the caller alone; 'b' also notifies Team and 'c' notifies nobody.
            Db.Execute("INSERT INTO NotificationSubscription (Id, Name, RecipientIds) VALUES ('a', 'Mine', 's1,s2'), ('b', 'Shared', 's1,s3'), ('c', 'Nobody', '')");
            var own = SubscriptionOwnership.OwnSubscriberIds("CONTOSO\\op");
            Assert.Equal(new[] { "s1", "s2" }, own.OrderBy(x => x));
            Assert.Equal(new[] { "a" }, SubscriptionOwnership.Own("CONTOSO\\op").Select(s => s.Id));
            Assert.Empty(SubscriptionOwnership.Own(""));
            // An empty recipient list counts as the caller's own.
            Assert.True(SubscriptionOwnership.RecipientsAreOwn(new List<string>(), own));
            Assert.False(SubscriptionOwnership.RecipientsAreOwn(new List<string> { "s1", "s3" }, own));
            int status;
            // With the first flag false there is no problem; when it is true, 0 gives 400 and 2
            // gives 403, unless the third flag is true.
            Assert.Null(SubscriptionOwnership.ReachProblem(false, 0, false, out status));
            Assert.NotNull(SubscriptionOwnership.ReachProblem(true, 0, false, out status));
            Assert.Equal(400, status);
            Assert.NotNull(SubscriptionOwnership.ReachProblem(true, 2, false, out status));
            Assert.Equal(403, status);
            Assert.Null(SubscriptionOwnership.ReachProblem(true, 2, true, out status));
            var m = SubscriptionCriteria.Parse("<And><Expression><Or><Expression><SimpleExpression><ValueExpression><Property>Severity</Property></ValueExpression><Operator>Equal</Operator>"
                + "<ValueExpression><Value>2</Value></ValueExpression></SimpleExpression></Expression></Or></Expression><Expression><SimpleExpression><ValueExpression><Property>AlertName</Property>"
                + "</ValueExpression><Operator>Like</Operator><ValueExpression><Value>%disk%</Value></ValueExpression></SimpleExpression></Expression><Expression><SimpleExpression><ValueExpression>"
                + "<Property>CustomField3</Property></ValueExpression><Operator>Equal</Operator><ValueExpression><Value>web</Value></ValueExpression></SimpleExpression></Expression></And>");
            // Severity Equal 2 is collected, Like %disk% becomes a "contains disk" test, and
            // CustomField3 gives index 3.
            Assert.Equal(new[] { 2 }, m.Severities);
            Assert.Equal("disk", m.NameContains);
            Assert.Equal(3, m.CustomFields.Single().Index);
            // Unparsable criteria give an empty match instead of an exception.
            Assert.Empty(SubscriptionCriteria.Parse("<not xml").Severities);
        }
    }
}
