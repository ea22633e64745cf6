using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using Pulse.Data;
using Pulse.Stubs.ScomService;
using Pulse.Web.Controllers;
using Pulse.Web.Infrastructure;
using Xunit;

namespace Pulse.Web.Tests
{
    public class SettingsTests : IClassFixture<PipelineSite>
    {
        private readonly PipelineSite _site;
        /// <summary>
        /// The static database path is pointed back at this fixture for each test, because other
        /// fixtures change it.
        /// </summary>
        public SettingsTests(PipelineSite site) { _site = site; Db.DatabasePath = site.Web.DatabasePath; }

        /// <summary>
        /// Posts as the admin, asserts the status and returns the body for message checks.
        /// </summary>
        private string Save(string json, HttpStatusCode expect)
        {
            var r = PipelineSite.Post(_site.Admin, "Settings/Save", json);
            Assert.Equal(expect, r.StatusCode);
            return PipelineSite.Text(r);
        }

        [Fact]
        public void An_admin_reads_and_saves_each_setting_group()
        {
            Assert.Contains("<legend>Performance sources</legend>", PipelineSite.Text(_site.Admin.GetAsync("Settings").Result));
            // Values arrive as strings. The name is trimmed and inner runs of space are collapsed,
            // so "  Contoso   Pulse " becomes "Contoso Pulse"; "true" is stored as "1".
            Save("{\"Site.Name\":\"  Contoso   Pulse \",\"Share.MaxLifetimeDays\":\"30\",\"Maintenance.InstantMMEnabled\":\"true\",\"Perf.Source\":\"warehouse\"}", HttpStatusCode.OK);
            Assert.Equal("Contoso Pulse", SettingsRepository.Get("Site.Name", ""));
            Assert.Equal("1", SettingsRepository.Get("Maintenance.InstantMMEnabled", ""));
            Assert.Equal("warehouse", SettingsRepository.Get("Perf.Source", ""));
            Assert.Equal("30", SettingsRepository.Get("Share.MaxLifetimeDays", ""));
            // A sign-in setting needs a confirmation first, then re-reads the SCOM user roles.
            Assert.Contains("SaveIdentitySettings, 1", Save("{\"Auth.ScomRoleTtlMinutes\":\"5\"}", (HttpStatusCode)428));
            // The token is asked for with the same intent and count as the refusal reported.
            var token = PulseJson.Str(PulseJson.Object(PipelineSite.Text(PipelineSite.Post(_site.Admin, "Api/ConfirmToken", "{\"intent\":\"SaveIdentitySettings\",\"count\":1}"))), "token");
            // The same save is repeated with the token; this time it succeeds and asks for a role
            // refresh.
            Assert.Contains("\"roleRefreshRequested\":true", Save("{\"Auth.ScomRoleTtlMinutes\":\"5\",\"confirmToken\":\"" + token + "\"}", HttpStatusCode.OK));
            // The saved name shows up in the page title.
            Assert.Contains("<title>Settings — Contoso Pulse</title>", PipelineSite.Text(_site.Admin.GetAsync("Settings").Result));
        }

        [Fact]
        public void A_bad_value_is_answered_with_its_message()
        {
            Assert.Contains("Performance source must be sdk or warehouse.", Save("{\"Perf.Source\":\"cache\"}", HttpStatusCode.BadRequest));
            // Theme values are matched by case: "Dark" is refused here, while IsTheme accepts
            // "dark".
            Assert.Contains("Choose Automatic, Light, or Dark", Save("{\"Site.DefaultTheme\":\"Dark\"}", HttpStatusCode.BadRequest));
            Assert.Contains("The site name cannot be empty.", Save("{\"Site.Name\":\" \"}", HttpStatusCode.BadRequest));
            Assert.Contains("cannot be less than 7", Save("{\"Audit.RetentionDays\":\"3\"}", HttpStatusCode.BadRequest));
            // Setting keys are matched without regard to case, so the lower- and upper-case keys
            // get the same rules.
            Assert.Contains("cannot be less than 7", Save("{\"audit.retentiondays\":\"3\"}", HttpStatusCode.BadRequest));
            Assert.Contains("Performance source must be sdk or warehouse.", Save("{\"PERF.SOURCE\":\"cache\"}", HttpStatusCode.BadRequest));
            // Unknown keys are dropped, which leaves nothing to save rather than failing on the
            // key.
            Assert.Contains("Nothing to save.", Save("{\"Unknown.Key\":\"1\"}", HttpStatusCode.BadRequest));
        }

        [Fact]
        public void A_non_admin_is_refused()
        {
            var page = _site.Operator.GetAsync("Settings").Result;
            Assert.Equal(HttpStatusCode.Forbidden, page.StatusCode);
            // The page itself is refused with a message, not only the Save call.
            Assert.Contains("Your SCOM user roles do not allow this page.", PipelineSite.Text(page));
            Assert.Equal(HttpStatusCode.Forbidden, PipelineSite.Post(_site.Operator, "Settings/Save", "{\"Site.Name\":\"x\"}").StatusCode);
        }

        [Fact]
        public void Service_tests_are_queued_and_their_status_comes_back_from_the_service()
        {
            // The warehouse server is set so the finished action reports this host.
            SettingsRepository.Set("Warehouse.Server", "127.0.0.1");
            // The test is only queued here; its id is used to read the result once the queue has
            // run.
            var id = PulseJson.Lng(PulseJson.Object(PipelineSite.Text(PipelineSite.Post(_site.Admin, "Settings/TestWarehouse", "{}"))), "actionId", 0);
            Assert.Equal(HttpStatusCode.OK, PipelineSite.Post(_site.Admin, "Settings/TestReadAccess", "{}").StatusCode);
            Assert.Equal(HttpStatusCode.OK, PipelineSite.Post(_site.Admin, "Settings/ComparePerformanceSources", "{}").StatusCode);
            // A second comparison while the first is still queued is refused with 429.
            Assert.Equal((HttpStatusCode)429, PipelineSite.Post(_site.Admin, "Settings/ComparePerformanceSources", "{}").StatusCode);
            // Read access still reports busy because nothing has been processed yet.
            Assert.Contains("\"busy\":true", PipelineSite.Text(_site.Admin.GetAsync("Settings/ReadAccessStatus").Result));
            // One pass of the queue finishes every action queued above, so all statuses read not
            // busy afterwards.
            WorkQueue.RunOnce();
            Assert.Equal("Done", Db.ScalarString("SELECT Status FROM Actions WHERE Id = ?1", id));
            Assert.Contains("Connected to the Data Warehouse on 127.0.0.1.", PipelineSite.Text(_site.Admin.GetAsync("Api/Action?id=" + id).Result));
            Assert.Contains("\"busy\":false", PipelineSite.Text(_site.Admin.GetAsync("Settings/ReadAccessStatus").Result));
            Assert.Contains("\"busy\":false", PipelineSite.Text(_site.Admin.GetAsync("Settings/PerformanceComparisonStatus").Result));
        }

        [Fact]
        public void A_logo_is_uploaded_served_and_removed()
        {
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
            var form = new MultipartFormDataContent { { new ByteArrayContent(png), "logo", "logo.png" } };
            // The served logo must come back byte for byte, so the upload is stored as sent.
            Assert.Equal(HttpStatusCode.OK, _site.Admin.PostAsync("Settings/UploadLogo", form).Result.StatusCode);
            // A user with no monitoring roles can still fetch the logo.
            var logo = _site.Viewer.GetAsync("Brand/Logo").Result;
            Assert.Equal("image/png", logo.Content.Headers.ContentType.MediaType);
            Assert.Equal(png, logo.Content.ReadAsByteArrayAsync().Result);
            var text = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 60, 115, 118, 103 }), "logo", "x.svg" } };
            // The rejection message lists the allowed formats.
            Assert.Contains("must be a PNG, JPEG, GIF or WebP", PipelineSite.Text(_site.Admin.PostAsync("Settings/UploadLogo", text).Result));
            Assert.Equal(HttpStatusCode.OK, PipelineSite.Post(_site.Admin, "Settings/RemoveLogo", "{}").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, _site.Viewer.GetAsync("Brand/Logo?v=2").Result.StatusCode);
        }

        [Fact]
        public void The_service_is_asked_for_a_refresh()
        {
            // what=catalog queues an action of type RefreshCatalog.
            var id = PulseJson.Lng(PulseJson.Object(PipelineSite.Text(PipelineSite.Post(_site.Admin, "Settings/Refresh?what=catalog", "{}"))), "actionId", 0);
            Assert.Equal("RefreshCatalog", Db.ScalarString("SELECT Type FROM Actions WHERE Id = ?1", id));
            WorkQueue.RunOnce();
            Assert.Equal("Done", Db.ScalarString("SELECT Status FROM Actions WHERE Id = ?1", id));
            // Running the action records the sync time in the service status.
            Assert.NotNull(ServiceStatus.Read().CatalogLastSync);
        }
    }

    /// <summary>The checks Save applies before it writes anything.</summary>
    public class SettingsSaveRuleTests
    {
        /// <summary>
        /// A fresh database per test; these call the rule helpers directly, with no HTTP.
        /// </summary>
        public SettingsSaveRuleTests() { WebHost.FreshDb(); }

        /// <summary>
        /// The role source defaults to scom-role; "break-glass" is passed where the emergency admin
        /// rules apply.
        /// </summary>
        private static PulseUser User(ScomTier tier, string source = "scom-role") { return new PulseUser { Name = "C\\me", Tier = tier, RoleSource = source }; }

        [Fact]
        public void Audit_retention_has_hard_floors()
        {
            // " 7 " passes after trimming, and a floor of 1 is the lowest allowed.
            Assert.Null(SettingsController.AuditSettingsError(new Dictionary<string, string> { { "Audit.RetentionDays", " 7 " }, { "Audit.RetentionFloorDays", "1" } }));
            Assert.Contains("whole number", SettingsController.AuditSettingsError(new Dictionary<string, string> { { "Audit.RetentionDays", "7.5" } }));
            Assert.Contains("less than 1", SettingsController.AuditSettingsError(new Dictionary<string, string> { { "Audit.RetentionFloorDays", "0" } }));
        }

        [Fact]
        public void Storage_paths_outside_the_data_folder_need_the_Administrator_profile()
        {
            // Passing null gives the default data directory.
            var data = StoragePaths.DataDirectory(null);
            int status;
            var inside = new Dictionary<string, string> { { "Backup.Path", Path.Combine(data, "backup") }, { "Audit.ExportPath", Path.Combine(data, "audit.jsonl") } };
            Assert.Null(SettingsController.StoragePathError(inside, User(ScomTier.Operator), data, out status));
            // GetFullPath makes the path rooted on whichever platform runs the test.
            var outside = new Dictionary<string, string> { { "Backup.Path", Path.GetFullPath("/opt/pulse-backup") } };
            // An Author is refused with 403; the same path passes for an Administrator.
            Assert.Contains("needs the SCOM Administrator profile", SettingsController.StoragePathError(outside, User(ScomTier.Author), data, out status));
            Assert.Equal(403, status);
            Assert.Null(SettingsController.StoragePathError(outside, User(ScomTier.Administrator), data, out status));
            // A relative path is refused with 400 whatever the tier.
            Assert.Contains("must be a full path", SettingsController.StoragePathError(new Dictionary<string, string> { { "Audit.ExportPath", "audit.jsonl" } }, User(ScomTier.Admin), data, out status));
            Assert.Equal(400, status);
            // A storage path may sit inside the data folder but not be the folder itself.
            Assert.Contains("own, not the data folder", SettingsController.StoragePathError(new Dictionary<string, string> { { "Backup.Path", data } }, User(ScomTier.Admin), data, out status));
            // Paths are compared as whole segments, so a sibling folder sharing the prefix is
            // outside, and ".." is resolved first.
            Assert.False(StoragePaths.IsUnder(data + "2", data));
            Assert.True(StoragePaths.IsUnder(Path.Combine(data, "a", "..", "b"), data));
        }

        [Fact]
        public void Identity_changes_need_an_Administrator_and_cannot_lock_out_the_break_glass_user()
        {
            SettingsRepository.Set("Share.Enabled", "1");
            // Values are compared with the stored ones after trimming, so " 1 " against "1" is no
            // change; Site.Name is not a sign-in key.
            Assert.Empty(SettingsController.ChangedIdentityKeys(new Dictionary<string, string> { { "Share.Enabled", " 1 " }, { "Site.Name", "x" } }));
            var change = new Dictionary<string, string> { { "Auth.BreakGlass", "C\\other" } };
            var p = new GenericPrincipal(new GenericIdentity("C\\me"), new string[0]);
            Assert.Contains("needs the SCOM Administrator profile", SettingsController.RefuseIdentityChange(User(ScomTier.Author), p, change));
            Assert.Null(SettingsController.RefuseIdentityChange(User(ScomTier.Administrator), p, change));
            // A break-glass user may not save a list that leaves them out.
            Assert.Contains("your access would end", SettingsController.RefuseIdentityChange(User(ScomTier.Admin, "break-glass"), p, change));
            // The list is split on ';' and matched without regard to case, so "c\ME" keeps "C\me"
            // in.
            Assert.Null(SettingsController.RefuseIdentityChange(User(ScomTier.Admin, "break-glass"), p, new Dictionary<string, string> { { "Auth.BreakGlass", "C\\other; c\\ME" } }));
        }

        [Fact]
        public void Site_name_and_theme_rules()
        {
            // Tabs and runs of spaces collapse to one space, and the ends are trimmed.
            Assert.Equal("A B", SiteBrand.NormalizeName(" A \t B "));
            Assert.Null(SiteBrand.NameError("Contoso Pulse"));
            // 60 characters is the limit; 61 fails.
            Assert.Contains("60 characters", SiteBrand.NameError(new string('x', 61)));
            Assert.Contains("control characters", SiteBrand.NameError("a\u0007b"));
            Assert.True(SettingsController.IsTheme("dark") && !SettingsController.IsTheme("Dark"));
            // The default override management pack is refused as the overrides target.
            Assert.Contains("Default Management Pack", SettingsController.ValidateOverridesMp("Microsoft.SystemCenter.OperationsManager.DefaultUser"));
        }
    }
}
