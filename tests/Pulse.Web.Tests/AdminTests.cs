using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Pulse.Data;
using Pulse.Stubs.ScomService;
using Xunit;

namespace Pulse.Web.Tests
{
    /// <summary>The app with the sample roles and the administration sample (stubs/ScomService/inventory/admin.json) loaded.</summary>
    public sealed class AdminSite : IDisposable
    {
        /// <summary>
        /// A class fixture, so all tests in AdminTests share one site and one database. A test that
        /// changes roles or settings puts them back.
        /// </summary>
        public readonly PipelineSite Site = new PipelineSite();
        public AdminSite() { ScomInventory.LoadPath(Path.Combine(WebHost.Root, "stubs/ScomService/inventory/admin.json")); }
        public HttpResponseMessage Send(string path, string json = null, HttpClient c = null)
        {
            c = c ?? Site.Admin;
            // GET when no body is given, POST otherwise. Requests go as the admin client unless
            // another client is passed.
            return json == null ? c.GetAsync(path).Result : PipelineSite.Post(c, path, json);
        }
        public Dictionary<string, object> Json(string path, string json = null, HttpClient c = null) { return PulseJson.Object(PipelineSite.Text(Send(path, json, c))); }
        public List<Dictionary<string, object>> List(string path) { return PulseJson.Deserialize<List<Dictionary<string, object>>>(PipelineSite.Text(Send(path))); }
        /// <summary>Posts with a confirm token minted for the intent and count.</summary>
        public Dictionary<string, object> Confirmed(string path, string intent, int count, string json)
        {
            // The token is minted for exactly this intent and count, so a request for a different
            // action or count needs a new one.
            var token = PulseJson.Str(Json("Api/ConfirmToken", "{\"intent\":\"" + intent + "\",\"count\":" + count + "}"), "token");
            // The token is spliced in by dropping the last character, so the json must be an
            // object that ends in '}' with nothing after it.
            return Json(path, json.Substring(0, json.Length - 1) + ",\"confirmToken\":\"" + token + "\"}");
        }
        public void Dispose() { Site.Dispose(); }
    }

    public class AdminTests : IClassFixture<AdminSite>
    {
        private readonly AdminSite _a;
        /// <summary>
        /// Points repository calls made by the tests at the database the site writes to, so both
        /// sides see the same rows.
        /// </summary>
        public AdminTests(AdminSite a) { _a = a; Db.DatabasePath = a.Site.Web.DatabasePath; }

        private static List<Dictionary<string, object>> Rows(Dictionary<string, object> o, string key) { return PulseJson.Array(o, key).Cast<Dictionary<string, object>>().ToList(); }
        /// <summary>
        /// The response body becomes the failure message, so a refusal shows its error instead of a
        /// bare missing-key failure.
        /// </summary>
        private static long Job(Dictionary<string, object> r) { Assert.True(r.ContainsKey("jobId"), PulseJson.Serialize(r)); return PulseJson.Lng(r, "jobId", 0); }
        /// <summary>
        /// Runs the queue once, then reads the action back as "Status: Result". In SQLite '||'
        /// gives NULL if either column is NULL.
        /// </summary>
        private static string Done(long actionId) { WorkQueue.RunOnce(); return Db.ScalarString("SELECT Status || ': ' || Result FROM Actions WHERE Id = ?1", actionId); }

        [Fact]
        public void Administration_pages_show_the_inventory_and_refuse_a_user_without_the_grant()
        {
            var page = PipelineSite.Text(_a.Send("Admin"));
            Assert.Contains("<td id=\"agents\">" + AdminRepository.AgentCount() + "</td>", page);
            Assert.Contains("<td id=\"pending\">" + AdminRepository.PendingCount() + "</td>", page);
            Assert.Contains("scom-gw01.dmz.contoso.local", PipelineSite.Text(_a.Send("ManagementServers")));
            Assert.Contains("Rules and monitors", PipelineSite.Text(_a.Send("Workflows?classId=cls-computer")));
            Assert.Equal(HttpStatusCode.Redirect, _a.Send("Admin?tab=servers").StatusCode);
            foreach (var path in new[] { "Admin", "ManagementServers" })
                Assert.Equal(HttpStatusCode.Forbidden, _a.Send(path, null, _a.Site.Viewer).StatusCode);
            foreach (var api in new[] { "Api/Agents", "Api/AdminInventory", "Api/HealthServices", "Api/AgentPushJobs", "Api/AgentPushServers", "Api/DbGrooming" })
                Assert.Equal(HttpStatusCode.Forbidden, _a.Send(api, null, _a.Site.Operator).StatusCode);
            // Every post carries the same valid body, so the refusal comes from the operator's
            // role and not from the input.
            foreach (var post in new[] { "AgentAction", "AgentPush", "AgentPushCheck", "AgentDiscover", "AgentPushCancel", "CreateMp", "DeleteMp", "ExportMp", "ImportMp", "RefreshAdmin", "DbGroomingAction", "AdminAction" })
                Assert.Equal(HttpStatusCode.Forbidden, _a.Send("Api/" + post, "{\"type\":\"ApproveAgent\",\"id\":\"pend-web03\"}", _a.Site.Operator).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, _a.Send("Api/GroupAction", "{\"type\":\"SaveGroup\",\"name\":\"x\"}", _a.Site.Viewer).StatusCode);
        }

        [Fact]
        public void Inventory_lists_agents_servers_events_and_the_administration_cards()
        {
            var agents = _a.Json("Api/Agents");
            Assert.Equal(AdminRepository.AgentCount(), Rows(agents, "agents").Count);
            Assert.Equal("app01.contoso.local", PulseJson.Str(Rows(agents, "agents")[0], "Name"));
            Assert.Equal(AdminRepository.PendingCount(), Rows(agents, "pending").Count);
            // A duplicated id yields one row, not two.
            Assert.Single(Rows(_a.Json("Api/Agents?ids=ag-app02,ag-app02"), "agents"));
            var inv = _a.Json("Api/AdminInventory");
            Assert.Equal("Contoso SMTP", PulseJson.Str(Rows(inv, "channels")[0], "displayName"));
            Assert.True(PulseJson.Bool(Rows(inv, "connectors").Single(c => PulseJson.Str(c, "id") == "con-internal"), "internalConnector"));
            Assert.Equal(3, _a.List("Api/HealthServices?serversOnly=true").Count);
            Assert.Equal("7036", PulseJson.Str(Rows(_a.Json("Api/Events?objectId=adm-app02"), "events")[0], "number"));
            var servers = _a.Json("Api/AgentPushServers");
            Assert.Equal("scom-ms01.contoso.local", PulseJson.Str(Rows(servers, "servers")[0], "name"));
            Assert.Equal("gateway", PulseJson.Str(Rows(servers, "servers")[2], "kind"));
            var refresh = Job(_a.Json("Api/RefreshAdmin", "{}"));
            Assert.StartsWith("Done: Administration inventory refreshed", Done(refresh));
            // Deleting an internal connector is refused before anything is queued.
            var del = _a.Confirmed("Api/AdminAction", "DeleteConnector", 1, "{\"type\":\"DeleteConnector\",\"id\":\"con-internal\"}");
            // The default is true, so a reply without "ok" fails this check.
            Assert.False(PulseJson.Bool(del, "ok", true));
        }

        [Fact]
        public void A_role_limited_administration_reader_gets_only_the_lists_its_role_reads_and_no_events()
        {
            // Saved here and restored in finally, together with deleting the role rows, because
            // the database is shared with the other tests.
            var stamp = SettingsRepository.Get("Sync.UserRolesStamp", "");
            // This role grants only administration reads and endpoint reads: channels come back,
            // resource pools come back empty, and events are refused.
            ScomInventory.Load(@"{""UserRole"":[{""Id"":""r-admread"",""Name"":""Channel readers"",""AllGroups"":true,""AllClasses"":true,""Operations"":[""ManagementGroupAdministration__Get"",""NotificationEndpoint__Get""]}],
                ""UserRolePrincipal"":[{""RoleId"":""r-admread"",""Principal"":""CONTOSO\\viewer""}],""Settings"":[{""Key"":""Sync.UserRolesStamp"",""Value"":""r-admread""}]}");
            try
            {
                var inv = _a.Json("Api/AdminInventory", null, _a.Site.Viewer);
                Assert.NotEmpty(Rows(inv, "channels"));
                Assert.Empty(Rows(inv, "resourcePools"));
                Assert.Equal(HttpStatusCode.Forbidden, _a.Send("Api/Events?objectId=adm-app02", null, _a.Site.Viewer).StatusCode);
            }
            finally
            {
                Db.Execute("DELETE FROM UserRolePrincipal WHERE RoleId = 'r-admread'");
                Db.Execute("DELETE FROM UserRole WHERE Id = 'r-admread'");
                SettingsRepository.Set("Sync.UserRolesStamp", stamp);
            }
        }

        [Fact]
        public void Agent_actions_approve_update_proxy_assign_and_uninstall_through_the_service()
        {
            Assert.StartsWith("Done: Approved web03", Done(Job(_a.Json("Api/AgentAction", "{\"type\":\"ApproveAgent\",\"id\":\"pend-web03\"}"))));
            Assert.Contains(Rows(_a.Json("Api/Agents?text=web03"), "agents"), x => PulseJson.Str(x, "PrimaryServer") == "scom-ms01.contoso.local");
            // pend-app02 stays pending after this refusal; the update below is what clears it.
            Assert.Contains("cannot be approved", PulseJson.Str(_a.Json("Api/AgentAction", "{\"type\":\"ApproveAgent\",\"id\":\"pend-app02\"}"), "error"));

            // Update by the pending entry's id resolves to its agent and clears the entry.
            var update = _a.Json("Api/AgentAction", "{\"type\":\"UpdateAgents\",\"ids\":[\"pend-app02\"]}");
            Done(PulseJson.Lng(update, "actionId", 0));
            // The job's single target is the agent id, not the pending id that was sent.
            Assert.Equal(new[] { "ag-app02" }, AgentPushRepository.Targets(Job(update)).Select(t => t.Input));
            Assert.Null(AdminRepository.PendingAgent("pend-app02"));

            var proxy = Job(_a.Json("Api/AgentAction", "{\"type\":\"SetAgentProxy\",\"id\":\"ag-app01\",\"enabled\":true}"));
            // Checked before Done, because the flag is written to the inventory as soon as the
            // request is accepted. The queued action only reports afterwards.
            Assert.True(AdminRepository.Agent("ag-app01").ProxyingEnabled);
            Assert.StartsWith("Done: Agent proxying enabled", Done(proxy));
            Assert.Contains("failover scom-ms02", Done(Job(_a.Json("Api/AgentAction", "{\"type\":\"FetchAgentFailovers\",\"ids\":[\"ag-app01\"]}"))));

            // Assigning needs a primary server, and this is checked before anything is queued.
            Assert.Equal("Pick the primary management server.", PulseJson.Str(_a.Json("Api/AgentAction", "{\"type\":\"AssignAgents\",\"ids\":[\"ag-app01\"]}"), "error"));
            var assign = _a.Json("Api/AgentAction", "{\"type\":\"AssignAgents\",\"ids\":[\"ag-app01\"],\"primaryId\":\"hs-ms02\",\"primaryName\":\"scom-ms02.contoso.local\",\"failovers\":[\"hs-ms01\"]}");
            Done(PulseJson.Lng(assign, "actionId", 0));
            // The failover was sent as an id and is stored as the server's name.
            Assert.Equal("scom-ms01.contoso.local", AdminRepository.Agent("ag-app01").FailoverServers);

            // web03 was approved at the start of this test. Uninstalling it must remove it from
            // the agent list.
            var gone = Rows(_a.Json("Api/Agents?text=web03"), "agents")[0];
            var uninstall = _a.Json("Api/AgentAction", "{\"type\":\"UninstallAgents\",\"ids\":[\"" + PulseJson.Str(gone, "Id") + "\"]}");
            Assert.StartsWith("Done: 1 succeeded", Done(PulseJson.Lng(uninstall, "actionId", 0)));
            Assert.Empty(Rows(_a.Json("Api/Agents?text=web03"), "agents"));
        }

        [Fact]
        public void Push_checks_its_input_queues_a_job_the_service_completes_and_can_be_cancelled()
        {
            // Names are split on commas, line breaks and spaces. Each gets a preflight result in
            // input order: already managed, a management server, an invalid name, pending
            // approval, and ok.
            var check = Rows(_a.Json("Api/AgentPushCheck", "{\"text\":\"app01.contoso.local, scom-ms01\\nbad_name!\\nweb04.contoso.local new01.contoso.local\"}"), "targets");
            Assert.Equal(new[] { "managed", "managementserver", "invalid", "pending", "ok" }, check.Select(t => PulseJson.Str(t, "preflight")));

            // A primary or failover given by name must match a server in the inventory.
            Assert.Equal("Management server 'scom-ms09' is not in the inventory. Refresh the inventory and pick it again.",
                PulseJson.Str(_a.Json("Api/AgentPush", "{\"targets\":[\"new01.contoso.local\"],\"primaryName\":\"scom-ms09\"}"), "error"));
            Assert.Equal("Failover management server 'scom-ms09' is not in the inventory.",
                PulseJson.Str(_a.Json("Api/AgentPush", "{\"targets\":[\"new01.contoso.local\"],\"primaryId\":\"hs-ms01\",\"failovers\":[\"scom-ms09\"]}"), "error"));
            // When every target fails preflight, nothing is queued and the request is refused.
            Assert.Contains("None of these computers can be pushed to",
                PulseJson.Str(_a.Json("Api/AgentPush", "{\"targets\":[\"app01.contoso.local\"],\"primaryId\":\"hs-ms01\"}"), "error"));

            // Failovers are accepted as objects or as plain ids, and the primary listed among them
            // is dropped, as the stored job shows. A password sent without an explicit account
            // mode is not used.
            var push = _a.Json("Api/AgentPush", "{\"targets\":[\"new01.contoso.local\",\"app01.contoso.local\"],\"primaryId\":\"hs-ms01\",\"failovers\":[{\"id\":\"hs-ms02\"},\"hs-ms01\"],\"password\":\"ignored\"}");
            Assert.Equal(1, PulseJson.Int(push, "queued", 0));
            Assert.Equal(1, PulseJson.Int(push, "preflightSkipped", 0));
            var id = Job(push);
            Assert.StartsWith("Done: 1 succeeded", Done(PulseJson.Lng(push, "actionId", 0)));
            var job = _a.Json("Api/AgentPushJob?id=" + id);
            Assert.Equal("Completed", PulseJson.Str((Dictionary<string, object>)job["job"], "Status"));
            Assert.Equal(new[] { "scom-ms02.contoso.local" }, PulseJson.Array((Dictionary<string, object>)job["job"], "failovers"));
            // The already-installed target is not pushed; it is recorded as Skipped with the
            // AlreadyInstalled class.
            Assert.Equal(new[] { "Succeeded", "Skipped" }, Rows(job, "targets").Select(t => PulseJson.Str(t, "Stage")));
            Assert.Equal("AlreadyInstalled", PulseJson.Str(Rows(job, "targets")[1], "ErrorClass"));
            Assert.Contains(Rows(_a.Json("Api/Agents?text=new01"), "agents"), x => PulseJson.Str(x, "FailoverServers") == "scom-ms02.contoso.local");
            Assert.Contains(_a.List("Api/AgentPushJobs"), j => PulseJson.Lng(j, "Id", 0) == id);
            // A finished job cannot be cancelled.
            Assert.Equal("This job has already finished.", PulseJson.Str(_a.Json("Api/AgentPushCancel", "{\"id\":" + id + "}"), "error"));

            var second = _a.Json("Api/AgentPush", "{\"targets\":[\"new02.contoso.local\"],\"primaryName\":\"scom-gw01.dmz.contoso.local\"}");
            // Cancelled before the queue runs, so when the action does run the job ends Cancelled
            // and no agent is created.
            Assert.True(PulseJson.Bool(_a.Json("Api/AgentPushCancel", "{\"id\":" + Job(second) + "}"), "ok"));
            Done(PulseJson.Lng(second, "actionId", 0));
            Assert.Equal("Cancelled", AgentPushRepository.Get(Job(second)).Status);
            Assert.Null(AdminRepository.Agents("new02", 10, 0, out _).FirstOrDefault());
        }

        [Fact]
        public void An_explicit_push_account_reaches_the_service_through_the_credential_pipe_and_is_never_stored()
        {
            WorkQueue.RunOnce();   // starts the service's end of the pipe
            // An account with no domain part is refused before anything is queued.
            Assert.Equal("Enter the account as DOMAIN\\user or user@domain.",
                PulseJson.Str(_a.Json("Api/AgentPush", "{\"targets\":[\"new03.contoso.local\"],\"primaryId\":\"hs-ms01\",\"accountMode\":\"explicit\",\"account\":\"nobody\",\"password\":\"x\"}"), "error"));
            var push = _a.Json("Api/AgentPush", "{\"targets\":[\"new03.contoso.local\"],\"primaryId\":\"hs-ms01\",\"accountMode\":\"explicit\",\"account\":\"CONTOSO\\\\svc-push\",\"password\":\"Pa55-w0rd-xyz\"}");
            Assert.StartsWith("Done: 1 succeeded", Done(PulseJson.Lng(push, "actionId", 0)));
            Assert.Equal("CONTOSO\\svc-push", AgentPushRepository.Get(Job(push)).AccountUser);
            // The database and its WAL file are read as raw bytes with shared access, since the
            // site keeps them open. The password must appear in neither, although the account name
            // is stored.
            foreach (var f in new[] { Db.DatabasePath, Db.DatabasePath + "-wal" }.Where(File.Exists))
                using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var m = new MemoryStream()) { s.CopyTo(m); Assert.DoesNotContain("Pa55-w0rd-xyz", Encoding.UTF8.GetString(m.ToArray())); }
        }

        [Fact]
        public void Discovery_queues_a_scan_that_lists_computers_without_an_agent()
        {
            // A domain holding '=' is refused before a scan is queued.
            Assert.Equal("Enter the domain to scan (NetBIOS or DNS name).", PulseJson.Str(_a.Json("Api/AgentDiscover", "{\"domain\":\"a=b\"}"), "error"));
            var r = _a.Json("Api/AgentDiscover", "{\"domain\":\"contoso.local\",\"filter\":\"file*\",\"primaryName\":\"scom-ms02.contoso.local\"}");
            Done(PulseJson.Lng(r, "actionId", 0));
            Assert.Equal(new[] { "file01.contoso.local" }, AgentPushRepository.Targets(Job(r)).Select(t => t.Name));
            // The name filter is kept in the job's options under "ldapFilter".
            Assert.Equal("file*", PulseJson.Str(AgentPushRepository.Get(Job(r)).Options, "ldapFilter"));
        }

        [Fact]
        public void Management_packs_are_staged_imported_created_exported_and_deleted()
        {
            var xml = "<ManagementPack><Manifest><Identity><ID>Contoso.Test.Pack</ID><Version>1.2.0.0</Version></Identity><Name>Contoso Test</Name></Manifest></ManagementPack>";
            var file = new ByteArrayContent(Encoding.UTF8.GetBytes(xml));
            file.Headers.ContentDisposition = System.Net.Http.Headers.ContentDispositionHeaderValue.Parse("form-data; name=\"file\"; filename=\"Contoso.Test.Pack.xml\"");
            var form = new MultipartFormDataContent { file };
            var staged = PulseJson.Object(PipelineSite.Text(_a.Site.Admin.PostAsync("Api/StageMp", form).Result));
            Assert.Contains("is ready to import", Done(Job(staged)));
            // The import must send back the staged name and hash it got from staging.
            var import = _a.Json("Api/ImportMp", "{\"staged\":\"" + PulseJson.Str(staged, "staged") + "\",\"fileName\":\"Contoso.Test.Pack.xml\",\"sha256\":\"" + PulseJson.Str(staged, "sha256") + "\"}");
            Assert.Equal("Done: Imported Contoso.Test.Pack 1.2.0.0.", Done(Job(import)));
            Assert.Equal("1.2.0.0", PulseJson.Str(_a.List("Api/ManagementPacks?text=contoso.test")[0], "Version"));
            // A staged name that points outside the staging area counts as unknown.
            Assert.Equal("Unknown staged file.", PulseJson.Str(_a.Json("Api/ImportMp", "{\"staged\":\"../pulse.db\"}"), "error"));

            Done(Job(_a.Json("Api/CreateMp", "{\"name\":\"Contoso.Sql.Overrides\",\"displayName\":\"Contoso SQL Overrides\"}")));
            Assert.False(CatalogRepository.ManagementPacks().Single(m => m.Name == "Contoso.Sql.Overrides").Sealed);
            Assert.Equal("Contoso.Sql.Overrides", PulseJson.Str(_a.Json("Api/CreateMpSuggest?source=Contoso.Sql.Monitoring"), "name"));

            Assert.Equal("Sealed management packs cannot be exported as XML.", PulseJson.Str(_a.Json("Api/ExportMp", "{\"id\":\"mp-system\"}"), "error"));
            File.Delete(Path.Combine(Path.GetDirectoryName(Db.DatabasePath), "mp-export", "Contoso.Groups.xml"));   // test databases share /tmp
            // The export file is deleted first, so this 404 shows that the download only exists
            // once the export job has run.
            Assert.Equal(HttpStatusCode.NotFound, _a.Send("Api/ExportMpDownload?id=mp-groups").StatusCode);
            Done(Job(_a.Json("Api/ExportMp", "{\"id\":\"mp-groups\"}")));
            Assert.Contains("<ID>Contoso.Groups</ID>", PipelineSite.Text(_a.Send("Api/ExportMpDownload?id=mp-groups")));

            var id = CatalogRepository.ManagementPacks().Single(m => m.Name == "Contoso.Test.Pack").Id;
            Assert.StartsWith("Type the management pack's exact name", PulseJson.Str(_a.Json("Api/DeleteMp", "{\"id\":\"" + id + "\",\"confirmName\":\"x\"}"), "error"));
            // The confirmation name matches after trimming and ignoring case.
            Done(Job(_a.Confirmed("Api/DeleteMp", "UninstallManagementPack", 1, "{\"id\":\"" + id + "\",\"confirmName\":\" contoso.test.pack \"}")));
            Assert.Empty(_a.List("Api/ManagementPacks?text=contoso.test"));
        }

        [Fact]
        public void Groups_are_listed_created_with_members_and_deleted_through_the_service()
        {
            var groups = _a.List("Api/AdminGroups");
            var app = groups.Single(g => PulseJson.Str(g, "id") == "adm-grp-app");
            Assert.Equal("Explicit", PulseJson.Str(app, "membershipBadge"));
            Assert.Equal(2, PulseJson.Int(app, "memberCount", 0));
            Assert.True(PulseJson.Bool(app, "editable"));
            var info = _a.Json("Api/GroupInfo?id=adm-grp-sql");
            Assert.Equal("Like", PulseJson.Str(Rows(info, "rules")[0], "op"));

            Assert.StartsWith("Rule 1: 'Bogus'", PulseJson.Str(_a.Json("Api/GroupAction", "{\"type\":\"SaveGroup\",\"id\":\"adm-grp-sql\",\"name\":\"SQL\",\"rules\":[{\"classId\":\"cls-computer\",\"property\":\"DisplayName\",\"op\":\"Bogus\",\"value\":\"x\"}]}"), "error"));
            Assert.Equal("Pick the unsealed management pack the new group is saved in.", PulseJson.Str(_a.Json("Api/GroupAction", "{\"type\":\"SaveGroup\",\"id\":\"\",\"name\":\"New\",\"memberIds\":[]}"), "error"));
            Done(Job(_a.Json("Api/GroupAction", "{\"type\":\"SaveGroup\",\"id\":\"\",\"name\":\"File Servers\",\"destinationMp\":\"Contoso.Groups\",\"memberIds\":[\"adm-file01\"]}")));
            var created = _a.List("Api/AdminGroups").Single(g => PulseJson.Str(g, "name") == "File Servers");
            Assert.Equal(1, PulseJson.Int(created, "memberCount", 0));
            var members = Rows(_a.Json("Api/GroupInfo?id=" + PulseJson.Str(created, "id")), "members");
            Assert.Equal("file01.contoso.local", PulseJson.Str(members.Single(), "name"));

            // 428 is the answer to a delete that has no confirm token.
            Assert.Equal(428, (int)_a.Send("Api/GroupAction", "{\"type\":\"DeleteGroup\",\"id\":\"" + PulseJson.Str(created, "id") + "\"}").StatusCode);
            Done(Job(_a.Confirmed("Api/GroupAction", "DeleteGroup", 1, "{\"type\":\"DeleteGroup\",\"id\":\"" + PulseJson.Str(created, "id") + "\"}")));
            Assert.DoesNotContain(_a.List("Api/AdminGroups"), g => PulseJson.Str(g, "name") == "File Servers");
        }

        [Fact]
        public void Grooming_changes_are_confirmed_shown_at_once_and_applied_by_the_service()
        {
            var fields = Rows(_a.Json("Api/DbGrooming"), "fields");
            Assert.Equal(2, PulseJson.Int(fields.Single(f => PulseJson.Str(f, "key") == "PerformanceSignature"), "current", 0));
            Assert.Equal("Event data must be between 1 and 30 days.", PulseJson.Str(_a.Json("Api/DbGroomingAction", "{\"type\":\"SetDbGrooming\",\"settings\":{\"EventData\":45}}"), "error"));
            // 7 equals the current value, so the request is refused as making no change.
            Assert.StartsWith("Nothing changed", PulseJson.Str(_a.Json("Api/DbGroomingAction", "{\"type\":\"SetDbGrooming\",\"settings\":{\"EventData\":7}}"), "error"));
            // A real change without a confirm token gets 428.
            Assert.Equal(428, (int)_a.Send("Api/DbGroomingAction", "{\"type\":\"SetDbGrooming\",\"settings\":{\"EventData\":5}}").StatusCode);
            var set = _a.Confirmed("Api/DbGroomingAction", "SetDbGrooming", 1, "{\"type\":\"SetDbGrooming\",\"settings\":{\"EventData\":5,\"PerformanceData\":7}}");
            // Only EventData differs from its current value, so one change is counted.
            Assert.Equal(1, PulseJson.Int(set, "changed", 0));
            // The new value is shown before the queued request runs.
            Assert.Equal(5, PulseJson.Int(Rows(_a.Json("Api/DbGrooming"), "fields").Single(f => PulseJson.Str(f, "key") == "EventData"), "current", 0));
            Assert.StartsWith("Done: Set 1 grooming", Done(PulseJson.Lng(set, "reqId", 0)));
            Assert.NotEqual("", PulseJson.Str((Dictionary<string, object>)_a.Json("Api/DbGrooming")["meta"], "settingsUtc"));
        }

        [Fact]
        public void Queued_administration_writes_change_the_inventory_and_unknown_work_fails()
        {
            Func<Dictionary<string, object>> night = () => Rows(_a.Json("Api/AdminInventory"), "subscribers").SingleOrDefault(s => PulseJson.Str(s, "name") == "Night shift");
            Assert.StartsWith("Done: ", Done(Job(_a.Json("Api/AdminAction", "{\"type\":\"SaveSubscriber\",\"name\":\"Night shift\",\"devices\":\"night@contoso.local\"}"))));
            Assert.Equal("night@contoso.local", PulseJson.Str(night(), "devices"));
            Assert.StartsWith("Done: ", Done(Job(_a.Confirmed("Api/AdminAction", "DeleteSubscriber", 1, "{\"type\":\"DeleteSubscriber\",\"id\":\"" + PulseJson.Str(night(), "id") + "\"}"))));
            Assert.Null(night());
            // A work type with no handler fails instead of staying queued.
            Assert.StartsWith("Failed: ", Done(ActionRepository.Enqueue("NoSuchWork", "", "", "{}", "CONTOSO\\admin", new List<string>(), "Admin", "Administrator")));
        }
    }

    public class AdminRuleTests
    {
        [Fact]
        public void Push_input_reads_lists_names_and_accounts()
        {
            // Commas, semicolons and whitespace separate names. Duplicates are dropped ignoring
            // case, and the first spelling is kept.
            Assert.Equal(new[] { "a.contoso.local", "B", "10.0.0.1" }, AgentPushInput.Parse(" a.contoso.local,\r\nB; b\t10.0.0.1 "));
            foreach (var ok in new[] { "WEB01", "web-01.contoso.local", "10.0.0.255", "host." }) Assert.True(AgentPushInput.IsValidName(ok), ok);
            // Names are refused for length, a leading hyphen, an underscore, an octet over 255, an
            // empty label, an all-digit last label, or a space. "host." with a trailing dot is
            // accepted.
            foreach (var bad in new[] { "", "averyveryverylongname", "-web", "web_01", "10.0.0.256", "a..b", "host.123", "we b" }) Assert.False(AgentPushInput.IsValidName(bad), bad);
            string d, u, e;
            Assert.True(AgentPushInput.TryParseAccount("CONTOSO\\svc", out d, out u, out e));
            Assert.Equal("CONTOSO|svc", d + "|" + u);
            Assert.True(AgentPushInput.TryParseAccount("svc@contoso.local", out d, out u, out e));
            Assert.Equal("contoso.local|svc", d + "|" + u);
            // A missing domain, a missing user or a second backslash is refused.
            foreach (var bad in new[] { "svc", "\\svc", "A\\B\\c", "CONTOSO\\" }) Assert.False(AgentPushInput.TryParseAccount(bad, out d, out u, out e), bad);
            Assert.Contains("cannot have", AgentPushInput.TryParseAccount("CONTOSO\\a*b", out d, out u, out e) ? "" : e);
        }

        [Fact]
        public void Lifecycle_batches_dedupe_ids_and_refuse_servers_missing_agents_and_oversize_lists()
        {
            // Ids are trimmed and compared ignoring case, and empty and null ids are dropped. The
            // first spelling is kept: " a" becomes "a" and "A" is dropped.
            Assert.Equal(new List<string> { "a", "B" }, AgentLifecycle.DedupeIds(new[] { " a", "A", "", null, "B" }));
            Assert.NotNull(AgentLifecycle.UninstallProblem(new List<string>()));
            // 201 ids are over the limit of 200.
            Assert.Contains("At most 200", AgentLifecycle.UninstallProblem(Enumerable.Range(0, 201).Select(i => "x" + i).ToList()));
            var agents = new List<ScomAgentInfo> { new ScomAgentInfo { Id = "1", Name = "ms01.contoso.local" } };
            // Matching against management server names ignores case.
            Assert.Contains("management server", AgentLifecycle.UninstallProblem(new List<string> { "1" }, agents, new List<string> { "MS01.contoso.local" }));
            // The message counts the ids that are no longer in the inventory.
            Assert.Contains("no longer in the inventory (2)", AgentLifecycle.UninstallProblem(new List<string> { "1", "2" }, agents, new List<string>()));
            Assert.Null(AgentLifecycle.UninstallProblem(new List<string> { "1" }, agents, new List<string> { "ms02.contoso.local" }));
            Assert.Equal("Pick at least one agent to assign.", AgentLifecycle.AssignProblem("hs-1", new List<string>()));
        }

        [Fact]
        public void Group_rules_check_saves_edit_blocks_and_member_changes()
        {
            Func<string, Dictionary<string, object>> data = json => PulseJson.Object(json);
            Assert.Null(GroupRules.Problem(data("{\"id\":\"g\",\"name\":\"G\",\"rules\":[{\"classId\":\"c\",\"property\":\"Name\",\"op\":\"MatchesRegularExpression\",\"value\":\"^web\\\\d+\"}]}")));
            Assert.Equal("Give the group a name.", GroupRules.Problem(data("{\"id\":\"g\",\"name\":\" \"}")));
            Assert.Equal("Rule 1: the value is not a valid regular expression.", GroupRules.Problem(data("{\"id\":\"g\",\"name\":\"G\",\"rules\":[{\"classId\":\"c\",\"property\":\"Name\",\"op\":\"MatchesRegularExpression\",\"value\":\"(\"}]}")));
            Assert.Equal("Rule 2: pick the property the rule compares.", GroupRules.Problem(data("{\"id\":\"g\",\"name\":\"G\",\"rules\":[{\"classId\":\"c\",\"property\":\"Name\",\"op\":\"Equal\",\"value\":\"x\"},{\"classId\":\"c\",\"op\":\"Equal\",\"value\":\"x\"}]}")));
            Assert.Equal("", GroupRules.Reason("dynamic", true));
            Assert.Contains("not change it", GroupRules.Reason("static", false));
            Assert.Contains("sealed", GroupRules.Reason("sealed", true));
            Assert.Contains("Default Management Pack", GroupRules.Reason("defaultmp", true));
            Assert.NotEqual("", GroupRules.Reason("", true));
            // Only entries with a memberId count. Rule entries are skipped, and "A" is dropped as
            // a repeat of "a".
            var stored = GroupRules.ExplicitMemberIds("[{\"memberId\":\"a\"},{\"classId\":\"c\",\"property\":\"Name\"},{\"memberId\":\"A\"},{\"memberId\":\"b\"}]");
            Assert.Equal(new List<string> { "a", "b" }, stored);
            // Text that is not JSON gives an empty list rather than an exception.
            Assert.Empty(GroupRules.ExplicitMemberIds("not json"));
            // Ids already stored, ignoring case, and repeats are left out, so only "c" is added.
            Assert.Equal(new List<string> { "c" }, GroupRules.AddedMemberIds(new List<string> { "B", "c", "c" }, stored));
            Assert.False(GroupPopulator.HasRules(new List<object>()));
            // A string holding one entry is not counted, while a list holding one entry is.
            Assert.False(GroupPopulator.HasRules("[{}]"));
            Assert.True(GroupPopulator.HasRules(new List<object> { new Dictionary<string, object>() }));
        }

        [Fact]
        public void Grooming_rules_take_known_whole_day_settings_in_range()
        {
            Func<string, Dictionary<string, object>> body = json => PulseJson.Object(json);
            // A whole number given as a string is accepted, and 30 is inside the range.
            Assert.Null(DbGroomingRules.Validate(body("{\"settings\":{\"EventData\":1,\"PerformanceSignature\":\"30\"}}")));
            Assert.Equal("Send at least one grooming setting.", DbGroomingRules.Validate(body("{\"settings\":{}}")));
            Assert.Equal("'Bogus' is not a grooming setting.", DbGroomingRules.Validate(body("{\"settings\":{\"Bogus\":3}}")));
            Assert.Equal("Event data must be a whole number of days.", DbGroomingRules.Validate(body("{\"settings\":{\"EventData\":2.5}}")));
            Assert.Equal("Event data must be a whole number of days.", DbGroomingRules.Validate(body("{\"settings\":{\"EventData\":true}}")));
            Assert.Equal("Event data must be between 1 and 30 days.", DbGroomingRules.Validate(body("{\"settings\":{\"EventData\":0}}")));
            // The changes are not listed in the order the request gave them.
            Assert.Equal(new[] { "EventData=3", "PerformanceSignature=4" }, DbGroomingRules.Changes(body("{\"settings\":{\"PerformanceSignature\":4,\"EventData\":3}}")).Select(c => c.Key + "=" + c.Value));
        }

        [Fact]
        public void The_credential_pipe_refuses_clearly_when_no_service_listens()
        {
            WebHost.FreshDb();
            // After a fresh database with no service started, sending is refused with an
            // InvalidOperationException.
            var ex = Assert.Throws<InvalidOperationException>(() => CredentialPipe.Send(new CredentialPipe.Deposit { handle = "h", user = "u", password = "p" }, 300));
            Assert.Contains("not accepting credentials", ex.Message);
        }
    }
}
