using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Pulse.Data;
using Pulse.Stubs.ScomService;
using Pulse.Web.Controllers;
using Xunit;

namespace Pulse.Web.Tests
{
    /// <summary>The app with the sample roles and alerts loaded; CONTOSO\viewer is an Operator limited to the web servers group.</summary>
    public sealed class AlertsSite : IDisposable
    {
        public const string WebGroup = "0b1ec700-0000-4000-8000-000000000005";
        public readonly WebHost Web = new WebHost();
        public AlertsSite()
        {
            Db.DatabasePath = Web.DatabasePath;
            Load(true);
        }
        public static void Load(bool alerts)
        {
            ScomInventory.LoadPath(Path.Combine(WebHost.Root, "stubs/ScomService/inventory/pipeline.json"));
            if (alerts) ScomInventory.LoadPath(Path.Combine(WebHost.Root, "stubs/ScomService/inventory/alerts.json"));
            // Two backslashes in this verbatim string make one JSON escape, so the principal is
            // CONTOSO\viewer.
            ScomInventory.Load(@"{""UserRole"":[{""Id"":""role-web-ops"",""Name"":""WebOps"",""Profile"":""Operator"",""AllClasses"":true,""AllTasks"":true}],
                ""UserRolePrincipal"":[{""RoleId"":""role-web-ops"",""Principal"":""CONTOSO\\viewer""}],
                ""UserRoleScope"":[{""RoleId"":""role-web-ops"",""Kind"":""group"",""ScopeId"":""" + WebGroup + @"""}]}");
        }
        public HttpClient Admin => Web.As("CONTOSO\\admin", "admin-pass");
        public HttpClient Operator => Web.As("CONTOSO\\operator", "operator-pass");
        public HttpClient Scoped => Web.As("CONTOSO\\viewer", "viewer-pass");
        /// <summary>
        /// "00" pads to two digits, so Id(5) ends in "000000000005"; a number over 99 adds a digit
        /// and breaks the GUID shape.
        /// </summary>
        public static string Id(int n) { return "a1e27000-0000-4000-8000-0000000000" + n.ToString("00"); }
        public static HttpResponseMessage Post(HttpClient c, string path, object body)
        {
            return c.PostAsync(path, new StringContent(PulseJson.Serialize(body), Encoding.UTF8, "application/json")).Result;
        }
        public static Dictionary<string, object> Json(HttpResponseMessage r)
        {
            var text = r.Content.ReadAsStringAsync().Result;
            // A top-level JSON array is wrapped under "list" so every response reads as an object.
            return text.TrimStart().StartsWith("[") ? new Dictionary<string, object> { { "list", PulseJson.Deserialize<List<object>>(text) } } : PulseJson.Object(text);
        }
        public static Dictionary<string, object> Get(HttpClient c, string path) { return Json(c.GetAsync(path).Result); }
        public void Dispose() { Web.Dispose(); }
    }

    public class AlertsTests : IClassFixture<AlertsSite>
    {
        private readonly AlertsSite _site;
        /// <summary>
        /// Db.DatabasePath is static and the other test classes here point it at their own
        /// databases, so each test points it back at the fixture's before it calls Db or a
        /// repository directly.
        /// </summary>
        public AlertsTests(AlertsSite site) { _site = site; Db.DatabasePath = site.Web.DatabasePath; }

        /// <summary>
        /// -1 makes a missing total fail the assertion instead of passing as zero.
        /// </summary>
        private static long Total(Dictionary<string, object> page) { return PulseJson.Lng(page, "total", -1); }
        private static List<Dictionary<string, object>> Rows(Dictionary<string, object> o, string key) { return PulseJson.Array(o, key).Cast<Dictionary<string, object>>().ToList(); }

        [Fact]
        public void Open_and_closed_alerts_list_by_each_filter_with_facets_rail_and_paging()
        {
            var a = _site.Admin;
            var all = AlertsSite.Get(a, "Api/Alerts");
            Assert.Equal(18, Total(all));
            Assert.Equal(3, PulseJson.Lng(all, "critical", 0));
            Assert.Equal(3, Total(AlertsSite.Get(a, "Api/Alerts?state=closed")));
            Assert.Equal(3, Total(AlertsSite.Get(a, "Api/Alerts?sev=2")));
            Assert.Equal(3, Total(AlertsSite.Get(a, "Api/Alerts?kind=monitor")));
            Assert.Equal(2, Total(AlertsSite.Get(a, "Api/Alerts?computer=sql01.contoso.com")));
            Assert.Equal(16, Total(AlertsSite.Get(a, "Api/Alerts?groupId=" + AlertsSite.WebGroup)));
            Assert.Equal(3, Total(AlertsSite.Get(a, "Api/Alerts?text=kerberos&state=all")));
            // %5C is an encoded backslash.
            Assert.Equal(1, Total(AlertsSite.Get(a, "Api/Alerts?owner=CONTOSO%5Coperator")));
            // 17 unowned is the 18 open alerts less the one owned by CONTOSO\operator.
            Assert.Equal(17, Total(AlertsSite.Get(a, "Api/Alerts?unowned=true")));
            Assert.Equal(1, Total(AlertsSite.Get(a, "Api/Alerts?states=249")));
            // %25 is an encoded "%", so the first class pattern is a LIKE prefix.
            Assert.Equal(2, Total(AlertsSite.Get(a, "Api/Alerts?classLikes=Microsoft.SQLServer.%25,Microsoft.Windows.Computer&sev=2")));
            Assert.Equal(3, Total(AlertsSite.Get(a, "Api/Alerts?mp=Microsoft.SQLServer.Windows.Monitoring&state=all&since=2026-12-10T00:00:00Z")));
            // Offset 15 of 18 leaves 3 rows, while total still reports every match.
            var page = AlertsSite.Get(a, "Api/Alerts?sort=oldest&limit=5&offset=15");
            Assert.Equal(18, Total(page));
            Assert.Equal(3, Rows(page, "items").Count);
            Assert.Equal(AlertsSite.Id(1), PulseJson.Str(Rows(page, "items").Last(), "id"));

            var hosts = Rows(AlertsSite.Get(a, "Api/AlertFacets?groupBy=computer"), "rows");
            // 16 plus 2 covers all 18 open alerts.
            Assert.Equal("web01.contoso.com:16,sql01.contoso.com:2", string.Join(",", hosts.Select(r => PulseJson.Str(r, "key") + ":" + PulseJson.Str(r, "count"))));
            // Each rail panel leaves out its own selection: the severity panel still counts every severity.
            var rail = AlertsSite.Get(a, "Api/AlertRail?sev=2");
            // 14 plus 3 plus 1 is the full 18.
            Assert.Equal("1:14,2:3,0:1", string.Join(",", Rows(rail, "sev").Select(r => PulseJson.Str(r, "key") + ":" + PulseJson.Str(r, "count"))));
            Assert.Equal("Monitor", PulseJson.Str(Rows(rail, "kind")[0], "name"));
            Assert.Equal("IIS 10 Monitoring", PulseJson.Str(Rows(rail, "mp")[0], "name"));
            var packs = PulseJson.Array(AlertsSite.Get(a, "Api/AlertManagementPacks"), "list").Cast<Dictionary<string, object>>();
            Assert.Equal(14, packs.Where(p => PulseJson.Str(p, "key") == "Microsoft.Windows.InternetInformationServices.10.0.Monitoring").Select(p => PulseJson.Int(p, "count", 0)).Single());
        }

        [Fact]
        public void New_since_the_last_visit_counts_the_alerts_raised_after_it_and_follows_Mark_seen()
        {
            var a = _site.Admin;
            // The last visit is set so that exactly one sample alert was raised after it.
            Db.Execute("INSERT OR REPLACE INTO UserVisits (Principal, Page, LastUtc) VALUES (?1, 'alerts', ?2)", "CONTOSO\\admin", "2026-12-13T07:40:00Z");
            var page = AlertsSite.Get(a, "Api/Alerts");
            Assert.Equal(1, PulseJson.Lng(page, "sinceLastVisit", -1));
            Assert.Equal(1, Rows(page, "items").Count(r => PulseJson.Bool(r, "isNew")));
            AlertsSite.Post(a, "Api/MarkSeen", new { });
            Assert.Equal(0, PulseJson.Lng(AlertsSite.Get(a, "Api/Alerts"), "sinceLastVisit", -1));
        }

        [Fact]
        public void An_alert_opens_with_its_history_and_occurrences_as_JSON_and_as_a_page()
        {
            var a = _site.Admin;
            var alert = AlertsSite.Get(a, "Api/Alert?id=" + AlertsSite.Id(3));
            Assert.Equal("Web site is unavailable", PulseJson.Str((Dictionary<string, object>)alert["alert"], "name"));
            Assert.Equal("Looking at the app pool.", PulseJson.Str(Rows(alert, "oldHistory")[0], "comment"));
            Assert.Equal("Threshold", PulseJson.Str(Rows(alert, "context")[0], "Key"));
            var occ = AlertsSite.Get(a, "Api/AlertOccurrences?id=" + AlertsSite.Id(10));
            Assert.Equal(8, Rows(occ, "others").Count);
            Assert.Equal(11, PulseJson.Lng(occ, "overLimit", 0));
            var html = a.GetAsync("Alerts/Detail/" + AlertsSite.Id(6)).Result;
            Assert.Equal(HttpStatusCode.OK, html.StatusCode);
            var text = html.Content.ReadAsStringAsync().Result;
            Assert.Contains("Logical disk free space is low", text);
            Assert.Contains("Log files moved.", text);
            Assert.Equal(HttpStatusCode.NotFound, a.GetAsync("Alerts/Detail/" + Guid.NewGuid()).Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, a.GetAsync("Api/Alert?id=" + Guid.NewGuid()).Result.StatusCode);
        }

        [Fact]
        public void Acting_on_alerts_queues_work_the_service_completes_and_the_action_list_shows()
        {
            // Loading the samples again undoes the state and owner changes made here.
            try { Act(); }
            finally { AlertsSite.Load(true); }   // the other tests count the sample alerts as loaded
        }

        private void Act()
        {
            var o = _site.Operator;
            var r = AlertsSite.Json(AlertsSite.Post(o, "Api/AlertAction", new { type = "Resolve", ids = new[] { AlertsSite.Id(5) }, comment = "Restarted the agent." }));
            var actionId = PulseJson.Lng(r, "actionId", 0);
            Assert.True(actionId > 0);
            var pending = AlertRepository.Get(AlertsSite.Id(5));
            // The resolve shows at once as 255 and points at its queued action until the queue
            // runs.
            Assert.Equal(255, pending.ResolutionState);
            Assert.Equal(actionId, pending.PendingActionId);
            AlertsSite.Post(o, "Api/AlertAction", new { type = "SetResolutionState", state = 248, ids = new[] { AlertsSite.Id(4) } });
            AlertsSite.Post(o, "Api/AlertAction", new { type = "SetOwner", owner = "CONTOSO\\operator", ids = new[] { AlertsSite.Id(9) } });
            // State 3 is not a defined resolution state, so it is refused outright.
            Assert.Equal(HttpStatusCode.BadRequest, AlertsSite.Post(o, "Api/AlertAction", new { type = "SetResolutionState", state = 3, ids = new[] { AlertsSite.Id(4) } }).StatusCode);
            // At least the three queued actions run.
            Assert.True(WorkQueue.RunOnce() >= 3);

            var done = AlertsSite.Get(o, "Api/Action?id=" + actionId);
            Assert.Equal("Done", PulseJson.Str(done, "status"));
            Assert.Equal(1, PulseJson.Int(done, "items", 0));
            Assert.Equal("web", PulseJson.Str(done, "source"));
            Assert.Null(AlertRepository.Get(AlertsSite.Id(5)).PendingActionId);
            Assert.Equal(248, AlertRepository.Get(AlertsSite.Id(4)).ResolutionState);
            Assert.Equal("CONTOSO\\operator", AlertRepository.Get(AlertsSite.Id(9)).Owner);
            var mine = PulseJson.Array(AlertsSite.Get(o, "Api/Actions?mine=true"), "list").Cast<Dictionary<string, object>>().ToList();
            Assert.Contains(mine, x => PulseJson.Lng(x, "id", 0) == actionId && PulseJson.Str(x, "status") == "Done");
            // An Operator may list only their own actions.
            Assert.Equal(HttpStatusCode.Forbidden, o.GetAsync("Api/Actions").Result.StatusCode);
            Assert.Equal("Done", PulseJson.Str(Rows(AlertsSite.Get(o, "Api/ActionsStatus?ids=" + actionId), "list")[0], "status"));
            Assert.True(PulseJson.Bool(Rows(AlertsSite.Get(o, "Api/ActionItems?id=" + actionId), "rows")[0], "ok"));
            Assert.Equal(0, PulseJson.Int(AlertsSite.Get(o, "Api/Status"), "myPending", -1));

            // Ten alerts or more need a confirm token for that action and count, used once.
            var burst = Enumerable.Range(10, 12).Select(AlertsSite.Id).ToArray();
            // 428 means the twelve alerts need a confirm token.
            Assert.Equal(428, (int)AlertsSite.Post(o, "Api/AlertAction", new { type = "Acknowledge", ids = burst }).StatusCode);
            // The intent is "AlertAction:" plus the type, and the count must equal the number of
            // ids.
            var token = PulseJson.Str(AlertsSite.Json(AlertsSite.Post(o, "Api/ConfirmToken", new { intent = "AlertAction:Acknowledge", count = 12 })), "token");
            Assert.Equal(HttpStatusCode.OK, AlertsSite.Post(o, "Api/AlertAction", new { type = "Acknowledge", ids = burst, confirmToken = token }).StatusCode);
            // The token was used once already, so the same request is refused again.
            Assert.Equal(428, (int)AlertsSite.Post(o, "Api/AlertAction", new { type = "Acknowledge", ids = burst, confirmToken = token }).StatusCode);
            // The twelve acknowledged alerts stay pending until the queue runs again.
            Assert.Equal(12, Db.ScalarLong("SELECT COUNT(*) FROM Alerts WHERE ResolutionState = 249 AND Id LIKE 'a1e27000-%' AND PendingActionId IS NOT NULL"));
        }

        [Fact]
        public void A_scoped_user_sees_and_acts_on_the_alerts_of_their_groups_only()
        {
            var v = _site.Scoped;
            Assert.Equal(16, Total(AlertsSite.Get(v, "Api/Alerts")));
            Assert.Equal(HttpStatusCode.Forbidden, v.GetAsync("Api/Alert?id=" + AlertsSite.Id(4)).Result.StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, v.GetAsync("Alerts/Detail/" + AlertsSite.Id(4)).Result.StatusCode);
            // One out-of-scope alert refuses the whole batch.
            Assert.Equal(HttpStatusCode.Forbidden, AlertsSite.Post(v, "Api/AlertAction", new { type = "AddComment", comment = "x", ids = new[] { AlertsSite.Id(2), AlertsSite.Id(4) } }).StatusCode);
            Assert.Equal(HttpStatusCode.OK, AlertsSite.Post(v, "Api/AlertAction", new { type = "AddComment", comment = "seen", ids = new[] { AlertsSite.Id(2) } }).StatusCode);
        }

        [Fact]
        public void A_saved_view_is_saved_used_shared_and_deleted()
        {
            var a = _site.Admin; var o = _site.Operator;
            var saved = AlertsSite.Json(AlertsSite.Post(a, "Api/SaveAlertView", new { name = "Critical web", criteria = new { sev = "2", groupId = AlertsSite.WebGroup }, shared = true }));
            var view = (Dictionary<string, object>)saved["view"];
            var id = PulseJson.Str(view, "id");
            Assert.True(PulseJson.Bool(view, "mine"));
            var theirs = Rows(AlertsSite.Get(o, "Api/AlertViews"), "items").Single(v => PulseJson.Str(v, "id") == id);
            Assert.False(PulseJson.Bool(theirs, "canEdit"));
            Assert.Equal("2", PulseJson.Str((Dictionary<string, object>)theirs["criteria"], "sev"));
            // Only the owner may overwrite a shared view.
            Assert.Equal(HttpStatusCode.Forbidden, AlertsSite.Post(o, "Api/SaveAlertView", new { id, name = "Mine now", criteria = new { } }).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, AlertsSite.Post(o, "Api/DeleteAlertView?id=" + id, new { }).StatusCode);
            // Another user may still pick a shared view as their last view.
            Assert.Equal(HttpStatusCode.OK, AlertsSite.Post(o, "Api/SaveAlertLastView", new { id }).StatusCode);
            Assert.Equal(id, PulseJson.Str(AlertsSite.Get(o, "Api/AlertViews"), "lastViewId"));
            var used = o.GetAsync("Alerts?view=" + id).Result;
            Assert.Equal(HttpStatusCode.OK, used.StatusCode);
            Assert.Contains("Critical web", used.Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.OK, AlertsSite.Post(a, "Api/DeleteAlertView?id=" + id, new { }).StatusCode);
            Assert.DoesNotContain(Rows(AlertsSite.Get(o, "Api/AlertViews"), "items"), v => PulseJson.Str(v, "id") == id);
        }

        [Fact]
        public void The_audit_lists_filters_and_exports_CSV_for_admins()
        {
            // The target starts with "=" and the payload holds a password, so the export is
            // checked for both below.
            ActionRepository.Record("SaveSettings", "", "=HYPERLINK(\"x\")", "{\"password\":\"hunter2\"}", "CONTOSO\\admin", true, "1 setting(s) changed");
            var a = _site.Admin;
            var audit = AlertsSite.Get(a, "Api/Audit?type=SaveSettings");
            Assert.Equal(1, Total(audit));
            // A from and to on the same day take in the whole of that UTC day.
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            Assert.Equal(1, Total(AlertsSite.Get(a, "Api/Audit?type=SaveSettings&from=" + today + "&to=" + today)));
            Assert.Contains(Rows(audit, "types"), t => PulseJson.Str(t, "name") == "SaveSettings");
            Assert.Equal(HttpStatusCode.Forbidden, _site.Operator.GetAsync("Api/Audit").Result.StatusCode);
            var csv = a.GetAsync("Api/AuditExport?type=SaveSettings").Result;
            Assert.Equal("text/csv", csv.Content.Headers.ContentType.MediaType);
            var bytes = csv.Content.ReadAsByteArrayAsync().Result;
            // The CSV starts with a UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3).ToArray());
            // Skip the three BOM bytes; rows end in CRLF, so a header and one record give two
            // lines.
            var lines = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.StartsWith("id,requested,started,completed,user,type,target,", lines[0]);
            Assert.Equal(2, lines.Length);
            // The export prefixes the formula with an apostrophe so a spreadsheet reads it as
            // text, and doubles the embedded quotes as CSV requires.
            Assert.Contains(",\"'=HYPERLINK(\"\"x\"\")\",", lines[1]);
            Assert.DoesNotContain("hunter2", lines[1]);
        }

        [Fact]
        public void Left_rail_counts_keep_to_the_scope_and_the_group()
        {
            Assert.True(PulseJson.Lng(AlertsSite.Get(_site.Admin, "Api/ViewCounts"), "sql", -1) >= 1);
            Assert.Equal(0, PulseJson.Lng(AlertsSite.Get(_site.Scoped, "Api/ViewCounts"), "sql", -1));
            // The admin sees SQL alerts, but none lie in the web group.
            Assert.Equal(0, PulseJson.Lng(AlertsSite.Get(_site.Admin, "Api/ViewCounts?groupId=" + AlertsSite.WebGroup), "sql", -1));
        }
    }

    /// <summary>
    /// A host of its own keeps this burst of 61 writes away from the shared fixture.
    /// </summary>
    public class WriteRateTests : IDisposable
    {
        private readonly WebHost _web = new WebHost();
        public void Dispose() { _web.Dispose(); }

        [Fact]
        public void The_61st_write_in_a_minute_is_refused_with_429()
        {
            Db.DatabasePath = _web.DatabasePath;
            // The rate test needs roles but no alerts.
            AlertsSite.Load(false);
            var admin = _web.As("CONTOSO\\admin", "admin-pass");
            for (int i = 0; i < 60; i++) Assert.Equal(HttpStatusCode.OK, AlertsSite.Post(admin, "Api/ConfirmToken", new { intent = "x" }).StatusCode);
            Assert.Equal(429, (int)AlertsSite.Post(admin, "Api/ConfirmToken", new { intent = "x" }).StatusCode);
            // Reads stay allowed after the write limit is reached.
            Assert.Equal(HttpStatusCode.OK, admin.GetAsync("Api/Status").Result.StatusCode);
        }
    }

    /// <summary>The rules the alert jobs rest on, in process.</summary>
    public class AlertRuleTests
    {
        public AlertRuleTests()
        {
            // Each test rebuilds its data, since the tests below change settings, inventory and
            // rows.
            WebHost.FreshDb();
            AlertsSite.Load(true);
        }

        private static long Count(AlertQuery q) { return AlertRepository.Search(q).Total; }

        [Fact]
        public void Alert_filters_parse_to_the_rows_they_mean()
        {
            Assert.Equal(0, Count(new AlertQuery { Severities = new List<int>() }));   // every entry unreadable: nothing, not everything
            // The 18 open alerts plus the 3 closed ones give 21.
            Assert.Equal(21, Count(new AlertQuery { State = "all" }));
            // EscapeLike makes "_" and "%" match literally; unescaped, "Microsoft_Windows" would
            // match "Microsoft.Windows" through the single-character wildcard.
            Assert.Equal(3, Count(new AlertQuery { ClassLike = Db.EscapeLike("Microsoft.Windows.Comp") + "%" }));
            Assert.Equal(0, Count(new AlertQuery { ClassLike = Db.EscapeLike("Microsoft_Windows") + "%" }));
            Assert.Equal(0, Count(new AlertQuery { ClassLike = Db.EscapeLike("Microsoft%Computer") + "%" }));
            // Microsoft.Windows.Computer derives from System.Entity.
            ScomInventory.Load(@"{""ScomClass"":[{""Id"":""cls-entity"",""Name"":""System.Entity""},{""Id"":""cls-computer"",""BaseId"":""cls-entity"",""Name"":""Microsoft.Windows.Computer""}]}");
            Assert.Equal(3, Count(new AlertQuery { ClassId = "cls-entity" }));   // derived classes count unless ClassExact
            Assert.Equal(0, Count(new AlertQuery { ClassId = "cls-entity", ClassExact = true }));
            Db.Execute("UPDATE ScomObject SET InMaintenance = 1 WHERE Id = '0b1ec700-0000-4000-8000-000000000002'");
            Assert.Equal(4, Count(new AlertQuery { HideMaintenance = true }));

            var q = new AlertQuery { RaisedAfter = DateTime.UtcNow.AddHours(-1) };
            ApiController.ApplyAge(q, "36h");                         // a wider newer-than window never loosens a tighter bound
            Assert.True(q.RaisedAfter > DateTime.UtcNow.AddHours(-2));
            // Older than 1.5 days puts RaisedBefore at about now minus 36 hours; the range allows
            // 0.1 hours either way.
            ApiController.ApplyAge(q, "old1.5d");
            Assert.InRange(q.RaisedBefore.Value, DateTime.UtcNow.AddHours(-36.1), DateTime.UtcNow.AddHours(-35.9));
            var before = q.RaisedBefore;
            // Zero, a negative amount, an unknown unit, a missing number and a bad number are all
            // ignored and leave the bound as it was.
            foreach (var bad in new[] { "0h", "-5d", "10w", "h", "oldx" }) ApiController.ApplyAge(q, bad);
            Assert.Equal(before, q.RaisedBefore);
            var storm = new AlertQuery();
            ApiController.ApplyAge(storm, "15m");                     // minutes: the storm window
            Assert.InRange(storm.RaisedAfter.Value, DateTime.UtcNow.AddMinutes(-15.5), DateTime.UtcNow.AddMinutes(-14.5));
        }

        [Fact]
        public void Write_rules_offer_and_accept_only_defined_states_people_may_set()
        {
            Assert.Equal(new[] { 0, 247, 248, 249, 250, 254, 255 }, AlertWriteRules.OfferedStates());
            Assert.Null(AlertWriteRules.ValidateState(250));
            Assert.Contains("not defined", AlertWriteRules.ValidateState(3));
            Assert.Contains("0 to 255", AlertWriteRules.ValidateState(256));
            SettingsRepository.Set("Alert.OperatorStates", "248,249");
            // 255 stays on offer even when the setting leaves it out.
            Assert.Equal(new[] { 248, 249, 255 }, AlertWriteRules.OfferedStates());
            Assert.Contains("not one of the states", AlertWriteRules.ValidateState(250));
            Assert.Null(AlertWriteRules.ValidateAckState());
            // An acknowledge state of 255 is refused because it is the Closed state.
            SettingsRepository.Set("Alert.AckResolutionState", "255");
            Assert.Contains("Closed", AlertWriteRules.ValidateAckState());
            // The operator states must include the acknowledge state, 249 here.
            Assert.Null(AlertWriteRules.ValidateOperatorStates(new List<int> { 248, 249 }, 249));
            Assert.Contains("must be one of them", AlertWriteRules.ValidateOperatorStates(new List<int> { 248 }, 249));
            Assert.Contains("not defined", AlertWriteRules.ValidateOperatorStates(new List<int> { 5 }, 249));
        }

        [Fact]
        public void Scope_limits_counts_and_lists_to_the_members_of_the_scoped_groups()
        {
            var web = ScopeFilter.Single(new[] { AlertsSite.WebGroup }, null, null);
            Assert.Equal(16, Count(new AlertQuery { Scope = web }));
            // A duplicated id counts once, and Id(4) lies outside the web group, so only Id(1)
            // counts; with a null scope both count.
            Assert.Equal(1, AlertRepository.CountInScope(new[] { AlertsSite.Id(1), AlertsSite.Id(1), AlertsSite.Id(4) }, web));
            Assert.Equal(2, AlertRepository.CountInScope(new[] { AlertsSite.Id(1), AlertsSite.Id(4) }, null));
            // A scope naming an unknown group counts nothing.
            Assert.Equal(0, AlertRepository.OpenCounts(ScopeFilter.Single(new[] { "no-such-group" }, null, null))[2]);
        }

        [Fact]
        public void The_queue_reuses_pending_fetches_expires_orphans_counts_mine_and_redacts_secrets()
        {
            var old = ActionRepository.Enqueue("FetchEvents", "o1", "o1", "{}", "C\\ann", new List<string> { "C\\ann" }, "Operator", "Operator");
            Db.Execute("UPDATE Actions SET RequestedUtc = ?1 WHERE Id = ?2", DateTime.UtcNow.AddMinutes(-10), old);
            var done = ActionRepository.Record("FetchEvents", "o1", "o1", "{}", "C\\ann", true, "ok");
            // The finished fetch lies outside the one-hour window.
            Db.Execute("UPDATE Actions SET RequestedUtc = ?1 WHERE Id = ?2", DateTime.UtcNow.AddHours(-2), done);
            // A pending fetch is found however old it is; a finished one only within the window.
            Assert.Equal(new[] { old }, ActionRepository.RecentFetches("o1", "FetchEvents", DateTime.UtcNow.AddHours(-1)).Select(a => a.Id));
            // The principal matches regardless of case; the pending action counts in the first
            // number.
            Assert.Equal(new KeyValuePair<int, int>(1, 0), ActionRepository.MyCounts("c\\ANN", TimeSpan.FromHours(1), 0));
            // Only the 10-minute-old pending fetch is older than the 5-minute limit; it expires as
            // Failed and moves to the second count.
            Assert.Equal(1, ActionRepository.ExpireOrphaned(TimeSpan.FromMinutes(5), "not picked up"));
            Assert.Equal("Failed", ActionRepository.Get(old).Status);
            Assert.Equal(new KeyValuePair<int, int>(0, 1), ActionRepository.MyCounts("C\\ann", TimeSpan.FromHours(1), 0));
            // With the expired action's id as the last argument it is left out of both counts.
            Assert.Equal(new KeyValuePair<int, int>(0, 0), ActionRepository.MyCounts("C\\ann", TimeSpan.FromHours(1), old));
            // Matching keys are redacted inside nested arrays too, whatever their case; other
            // values are kept.
            Assert.Equal("{\"user\":\"x\",\"creds\":[{\"Password\":\"[redacted]\"}],\"run_as_token\":\"[redacted]\"}",
                ActionRepository.RedactPayload("{\"user\":\"x\",\"creds\":[{\"Password\":\"p\"}],\"run_as_token\":\"t\"}"));
        }

        [Fact]
        public void A_confirm_token_is_good_once_for_its_user_intent_and_count_until_it_expires()
        {
            var t = ConfirmTokenRepository.Issue("C\\ann", "AlertAction:Resolve", 12);
            Assert.False(ConfirmTokenRepository.Consume(t, "C\\bob", "AlertAction:Resolve", 12));
            Assert.False(ConfirmTokenRepository.Consume(t, "C\\ann", "AlertAction:Acknowledge", 12));
            Assert.False(ConfirmTokenRepository.Consume(t, "C\\ann", "AlertAction:Resolve", 11));
            // The user matches regardless of case, but the intent and count must match exactly;
            // the token works once.
            Assert.True(ConfirmTokenRepository.Consume(t, "c\\ANN", "AlertAction:Resolve", 12));
            Assert.False(ConfirmTokenRepository.Consume(t, "C\\ann", "AlertAction:Resolve", 12));
            var old = ConfirmTokenRepository.Issue("C\\ann", "x", 1);
            // This expires every token not yet used, including the one just issued.
            Db.Execute("UPDATE ConfirmTokens SET ExpiresUtc = ?1 WHERE UsedUtc IS NULL", DateTime.UtcNow.AddSeconds(-1));
            Assert.False(ConfirmTokenRepository.Consume(old, "C\\ann", "x", 1));
            // An empty token is never accepted.
            Assert.False(ConfirmTokenRepository.Consume("", "C\\ann", "x", 1));
        }
    }
}
