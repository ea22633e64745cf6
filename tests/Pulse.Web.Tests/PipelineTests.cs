using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using Pulse.Data;
using Pulse.Stubs.ScomService;
using Pulse.Web.Infrastructure;
using Xunit;

namespace Pulse.Web.Tests
{
    /// <summary>The app with the sample SCOM user roles loaded: CONTOSO\SCOM Admins are Administrators, CONTOSO\SCOM Operators Operators.</summary>
    public class PipelineSite : IDisposable
    {
        public readonly WebHost Web = new WebHost();
        /// <summary>
        /// The default fixture loads pipeline.json, which holds the sample roles named in the
        /// summary above.
        /// </summary>
        public PipelineSite() : this("pipeline.json") { }
        /// <summary>The app over a file or the folder (empty) of stubs/ScomService/inventory.</summary>
        protected PipelineSite(string inventory)
        {
            // Db.DatabasePath is static, so the data layer is pointed at the host's database
            // before the inventory is loaded into it.
            Db.DatabasePath = Web.DatabasePath;
            ScomInventory.LoadPath(Path.Combine(WebHost.Root, "stubs/ScomService/inventory", inventory));
        }
        public HttpClient Admin => Web.As("CONTOSO\\admin", "admin-pass");
        public HttpClient Operator => Web.As("CONTOSO\\operator", "operator-pass");
        public HttpClient Viewer => Web.As("CONTOSO\\viewer", "viewer-pass");
        public static HttpResponseMessage Post(HttpClient c, string path, string json)
        {
            return c.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
        }
        public static string Text(HttpResponseMessage r) { return r.Content.ReadAsStringAsync().Result; }
        public void Dispose() { Web.Dispose(); }
    }

    public class PipelineTests : IClassFixture<PipelineSite>
    {
        private readonly PipelineSite _site;
        /// <summary>
        /// xUnit builds a new instance for every test, and other fixtures point the static path at
        /// their own database, so each test points it back here.
        /// </summary>
        public PipelineTests(PipelineSite site) { _site = site; Db.DatabasePath = site.Web.DatabasePath; }

        [Fact]
        public void Landing_sends_a_user_without_roles_to_GetStarted_and_an_admin_to_the_health_board()
        {
            // The Redirect status and Location header can only be checked if the client does not
            // follow redirects. The viewer matches no SCOM role.
            var viewer = _site.Viewer.GetAsync("").Result;
            Assert.Equal(HttpStatusCode.Redirect, viewer.StatusCode);
            Assert.Equal("/GetStarted", viewer.Headers.Location.OriginalString);
            var admin = _site.Admin.GetAsync("").Result;
            Assert.Equal(HttpStatusCode.Redirect, admin.StatusCode);
            Assert.Contains("/Dashboards/", admin.Headers.Location.OriginalString);
        }

        [Fact]
        public void GetStarted_explains_the_missing_access_and_sends_a_user_with_access_home()
        {
            var page = PipelineSite.Text(_site.Viewer.GetAsync("GetStarted").Result);
            // The apostrophe arrives HTML-encoded as &#39;.
            Assert.Contains("hasn&#39;t been granted monitoring access", page);
            Assert.Contains("are ignored on this web server", page);   // the Administrators role's BUILTIN member, off the management server
            // The operator may be sent to either "/" or "/Home"; both count as home.
            Assert.Contains(_site.Operator.GetAsync("GetStarted").Result.Headers.Location.OriginalString, new[] { "/", "/Home" });
        }

        [Fact]
        public void License_page_shows_the_trial_and_Apply_refuses_a_key_with_its_reason_and_audits_it()
        {
            var page = PipelineSite.Text(_site.Admin.GetAsync("License").Result);
            Assert.Contains("<td id=\"state\">Trial</td>", page);
            Assert.Contains("<td id=\"agents\">0</td>", page);
            var r = PipelineSite.Post(_site.Admin, "License/Apply", "{\"key\":\"ABCD-1234\"}");
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            Assert.Contains("signature cannot be verified", PipelineSite.Text(r));
            Assert.Equal("Refused: The license key's signature cannot be verified: this build holds no license public key.",
                Db.ScalarString("SELECT Result FROM Actions WHERE Type = 'ApplyLicense' AND RequestedBy = 'CONTOSO\\admin' ORDER BY Id DESC LIMIT 1"));
            // The operator is refused before any key is looked at.
            Assert.Equal(HttpStatusCode.Forbidden, PipelineSite.Post(_site.Operator, "License/Apply", "{\"key\":\"x\"}").StatusCode);
        }

        [Fact]
        public void Past_the_trial_pages_redirect_to_License_and_the_API_answers_403()
        {
            // The old start is saved and put back in finally, because the shared database would
            // otherwise leave the other tests past the trial.
            var start = SettingsRepository.Get("License.TrialStart", "");
            // TrialDays plus one day back puts the start one day past the trial: with a 30-day
            // trial, 31 days ago.
            SettingsRepository.Set("License.TrialStart", Db.Fmt(DateTime.UtcNow.AddDays(-LicensePolicyDays - 1)));
            try
            {
                // The redirect asserted below depends on this load leaving License.TrialStart as
                // set above.
                ScomInventory.Load(@"{""Settings"": [{""key"": ""License.TrialStart"", ""Value"": """ + Db.Fmt(DateTime.UtcNow) + @"""}]}");   // skipped however the column is spelled
                var page = _site.Admin; page.DefaultRequestHeaders.Remove("X-Pulse");
                // Access is a page that needs a licence, so past the trial it redirects, while
                // License itself still answers 200.
                var r = page.GetAsync("Access").Result;
                Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
                Assert.Equal("/License", r.Headers.Location.OriginalString);
                Assert.Equal(HttpStatusCode.OK, page.GetAsync("License").Result.StatusCode);
                var api = _site.Admin.GetAsync("Api/Status").Result;
                Assert.Equal(HttpStatusCode.Forbidden, api.StatusCode);
                // The 403 body flags the licence, so a client can tell a licence lock from a role
                // refusal.
                Assert.Contains("\"license\":true", PipelineSite.Text(api));
            }
            finally { SettingsRepository.Set("License.TrialStart", start); }
        }

        /// <summary>
        /// Read from the policy, so the test follows any change to the trial length.
        /// </summary>
        private static readonly int LicensePolicyDays = Pulse.Data.License.LicensePolicy.TrialDays;

        [Fact]
        public void Access_page_lists_the_matched_roles_or_says_none_matched()
        {
            var admin = PipelineSite.Text(_site.Admin.GetAsync("Access").Result);
            Assert.Contains("<li>Operations Manager Administrators (Administrator)</li>", admin);
            Assert.Contains("<td id=\"tier\">Administrator (SCOM role profile Administrator)</td>", admin);
            var viewer = PipelineSite.Text(_site.Viewer.GetAsync("Access").Result);
            Assert.Contains("None of the SCOM user roles matched your sign-in.", viewer);
            Assert.Contains("<td id=\"tier\">no monitoring profile</td>", viewer);
        }

        [Fact]
        public void A_POST_without_the_X_Pulse_header_is_refused()
        {
            // The POST is refused with 403 and the stated message before Settings/Refresh does
            // anything.
            var c = _site.Admin; c.DefaultRequestHeaders.Remove("X-Pulse");
            var r = PipelineSite.Post(c, "Settings/Refresh", "{}");
            Assert.Equal(HttpStatusCode.Forbidden, r.StatusCode);
            Assert.Contains("Missing X-Pulse header.", PipelineSite.Text(r));
        }
    }

    /// <summary>The rules the pipeline rests on: role matching, role resolution, tiers and scopes.</summary>
    public class RoleScopeRuleTests
    {
        /// <summary>
        /// A fresh database per test, with four roles: Admins; Web operators, scoped to group g1
        /// and task t1 over all classes; Readers over all groups and classes; and Broken, whose
        /// grant could not be read.
        /// </summary>
        public RoleScopeRuleTests()
        {
            WebHost.FreshDb();
            ScomInventory.Load(@"{""UserRole"": [
                {""Id"":""a"",""Name"":""Admins"",""Profile"":""Administrator""},
                {""Id"":""o"",""Name"":""Web operators"",""Profile"":""Operator"",""AllClasses"":true},
                {""Id"":""r"",""Name"":""Readers"",""Profile"":""ReadOnlyOperator"",""AllGroups"":true,""AllClasses"":true},
                {""Id"":""u"",""Name"":""Broken"",""Profile"":""Author"",""AllGroups"":true,""AllClasses"":true,""GrantState"":""Unreadable""}],
              ""UserRolePrincipal"": [{""RoleId"":""a"",""Principal"":""C\\Admins""},{""RoleId"":""o"",""Principal"":""C\\Ops""},
                {""RoleId"":""r"",""Principal"":""C\\Readers""},{""RoleId"":""u"",""Principal"":""C\\Broken""}],
              ""UserRoleScope"": [{""RoleId"":""o"",""Kind"":""group"",""ScopeId"":""g1""},{""RoleId"":""o"",""Kind"":""task"",""ScopeId"":""t1""}]}");
        }

        private static PulseUser UserOf(params string[] groups)
        {
            // A bare HttpContext writing to TextWriter.Null is enough for ResolveUser; no request
            // is served.
            var ctx = new System.Web.HttpContextWrapper(new System.Web.HttpContext(new System.Web.HttpRequest("", "http://localhost/", ""), new System.Web.HttpResponse(TextWriter.Null)));
            ctx.User = new GenericPrincipal(new GenericIdentity("C\\u" + string.Join("", groups), "Basic"), groups);
            // The cached role scope is dropped so the user resolves against the inventory loaded
            // in the constructor.
            ScomRoleScope.Invalidate();
            return PulseController.ResolveUser(ctx);
        }

        [Fact]
        public void Machine_local_principals_count_only_on_the_management_server()
        {
            var local = AccessHealth.MachineLocalTest();
            var roles = new[] { "BUILTIN\\Administrators", Environment.MachineName + "\\Ops", "C\\Ops" };
            // The user's own name always comes first. Only C\Ops survives every flag combination;
            // BUILTIN and the machine-local name are dropped unless their flag is set.
            Assert.Equal(new[] { "C\\u", "C\\Ops" }, ScomRoleScope.MatchPrincipals("C\\u", roles, p => true, true, false, local));
            Assert.Equal(new[] { "C\\u", Environment.MachineName + "\\Ops", "C\\Ops" }, ScomRoleScope.MatchPrincipals("C\\u", roles, p => true, false, true, local));
            Assert.Equal(roles.Prepend("C\\u"), ScomRoleScope.MatchPrincipals("C\\u", roles, p => true, true, true, local));
        }

        [Fact]
        public void Roles_resolve_to_tier_role_and_scope()
        {
            var admin = UserOf("C\\Admins");
            // An unscoped administrator has a null Scope, not an empty one.
            Assert.True(admin.IsAdmin && admin.HasTier(ScomTier.Administrator) && !admin.IsScoped && admin.Scope == null);

            var op = UserOf("C\\Ops");
            Assert.Equal(ScomTier.Operator, op.Tier);
            Assert.Equal(PulseRole.User, op.Role);
            Assert.True(op.CanAct && !op.IsAdmin && op.IsScoped);
            Assert.Equal(new[] { "g1" }, op.Scope.AllGroupIds());
            Assert.Equal(new[] { "t1" }, op.TaskIds);
            // Operators may queue alert, maintenance and task actions, but not authoring or
            // settings actions; an unknown type is refused.
            Assert.True(op.MayQueue("Acknowledge") && op.MayQueue("StartMaintenance") && op.MayQueue("RunTask"));
            Assert.False(op.MayQueue("CreateOverride") || op.MayQueue("SaveGroup") || op.MayQueue("SaveSettings") || op.MayQueue("NoSuchType"));
            Assert.NotNull(op.WriteScope(ScomTier.Alert, "Alert__Set"));
            // A filter with no clauses allows no writes for this operation.
            Assert.Empty(op.WriteScope(ScomTier.AdvisorRecovery, "ManagementPack__Set").Clauses);

            var reader = UserOf("C\\Readers");
            Assert.True(reader.HasMonitoringAccess && reader.HasTier(ScomTier.ReadOnly));
            Assert.False(reader.CanAct || reader.CanWrite || reader.HasTier(ScomTier.Alert));
            // A role over all groups and classes leaves the reader unscoped.
            Assert.Null(reader.Scope);

            var broken = UserOf("C\\Broken");
            // A grant that could not be read denies access and says why; it never counts as a
            // grant.
            Assert.False(broken.HasMonitoringAccess);
            Assert.Contains("could not read", broken.MonitoringAccessMessage);
            Assert.Equal(RoleGrantState.Unreadable, broken.MatchedRoles.Single().State);

            var nobody = UserOf("C\\Other");
            Assert.False(nobody.HasMonitoringAccess || nobody.CanAct);
            // A user with no roles gets the single NothingGroupId, so group filters match nothing
            // rather than receiving an empty list.
            Assert.Equal(new[] { ScomRoleScope.NothingGroupId }, nobody.ScopeGroupIds);
        }

        [Fact]
        public void Break_glass_makes_an_admin()
        {
            // Auth.BreakGlass names a principal that becomes an administrator whatever the SCOM
            // roles say.
            SettingsRepository.Set("Auth.BreakGlass", "C\\Emergency");
            var u = UserOf("C\\Emergency");
            Assert.Equal("break-glass", u.RoleSource);
            Assert.True(u.IsAdmin && u.HasTier(ScomTier.Administrator));
            Assert.Contains("emergency admin exception", u.TierLabel);
            // Read-only operators get no Pulse role, and the profile name is accepted in its
            // spaced, hyphenated form.
            Assert.Equal(PulseRole.None, AuthPolicy.RoleFromTier(ScomTier.ReadOnlyOperator));
            Assert.Equal(ScomTier.ReadOnlyOperator, AuthPolicy.TierFromProfile("Read-Only Operator"));
        }

        [Fact]
        public void Scope_filters_narrow_by_tier_operation_and_clause()
        {
            var open = ScopeClause.Open();
            var ops = new ScopeClause { Tier = ScomTier.Operator, GroupIds = { "g1" }, AllClasses = true, Operations = { "Task__Execute" }, TaskIds = { "t1" } };
            var f = new ScopeFilter { RoleBounded = true, Clauses = { open, ops } };
            // One open clause leaves the whole filter unscoped. Only(ops) keeps just the operator
            // clause and so is scoped.
            Assert.False(f.IsScoped);
            Assert.True(f.Only(ops).IsScoped);
            // Null means no task limit, because the open clause allows any task.
            Assert.Null(f.OfferedTaskIds());
            Assert.Equal(new[] { "t1" }, f.Only(ops).OfferedTaskIds());
            // Author keeps only the open clause; the ops clause is Operator-tier.
            Assert.Single(f.ForTier(ScomTier.Author).Clauses);
            Assert.Equal(2, f.ForOperations("Task__Execute").Clauses.Count);
            // Alert__Set is not among the ops clause's operations, so only the open clause is
            // left.
            Assert.Single(f.ForOperations("Alert__Set").Clauses);
            var own = new ScopeFilter { RoleBounded = false, Clauses = { open }, OwnGroupIds = { "g2" } };
            // A filter that is not role-bounded is still scoped by its own groups, even with an
            // open clause.
            Assert.True(own.IsScoped);
            Assert.Equal(new[] { "g2" }, own.AllGroupIds());
            // No class list means all classes.
            Assert.True(ScopeFilter.Single(new[] { "g3" }, null, null).Clauses.Single().AllClasses);
        }
    }
}
