using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Controllers;
using Pulse.Web.Infrastructure;
using Xunit;

namespace Pulse.Web.Tests
{
    public class ShareTests : IClassFixture<DashboardSite>
    {
        private readonly DashboardSite _site;
        private readonly HttpClient _anon;
        /// <summary>
        /// Sharing is switched on, with no caching, for each test, because the tests below turn
        /// settings off and back on.
        /// </summary>
        public ShareTests(DashboardSite site)
        {
            _site = site;
            Db.DatabasePath = site.Web.DatabasePath;
            SettingsRepository.Set("Share.Enabled", "true");
            SettingsRepository.Set("Share.CacheSeconds", "0");
            // Sends no credentials and does not follow redirects, so 401 and 423 come back as they
            // are. X-Pulse is added because POSTs without it are refused.
            _anon = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = site.Web.Client.BaseAddress };
            _anon.DefaultRequestHeaders.Add("X-Pulse", "1");
        }

        /// <summary>
        /// Every board gets an alert-summary card "k" and a custom SQL card "q"; the dashboard id
        /// is merged into the share body before saving.
        /// </summary>
        private Dictionary<string, object> Publish(string name, object body)
        {
            var layout = new object[] { new { id = "k", type = "alert-summary" }, new { id = "q", type = "sql", sql = "SELECT 1" } };
            var id = PulseJson.Lng(DashboardSite.Post(_site.Admin, "Api/SaveDashboard", new { name, layout }), "id", 0);
            var b = PulseJson.Object(PulseJson.Serialize(body));
            b["dashboardId"] = id;
            return (Dictionary<string, object>)DashboardSite.Post(_site.Admin, "Api/SaveShare", b)["share"];
        }

        private static string PathOf(Dictionary<string, object> share) { return PulseJson.Str(share, "path"); }

        [Fact]
        public void A_link_share_opens_without_sign_in_and_shows_only_share_safe_cards()
        {
            var share = Publish("Wallboard", new { audience = "link", slug = "wall-board" });
            // Share paths have the form s/{slug}/{token}.
            Assert.StartsWith("s/wall-board/", PathOf(share));
            var page = _anon.GetAsync(PathOf(share)).Result;
            var html = page.Content.ReadAsStringAsync().Result;
            Assert.True(page.StatusCode == HttpStatusCode.OK, html);
            // The shared page warns that custom SQL cards run outside the scope filter.
            Assert.Contains("Custom SQL cards run outside the scope filter", html);
            var card = DashboardSite.Post(_anon, PathOf(share) + "/Api/ShareCard", new { id = "k" });
            Assert.True(card.ContainsKey("total"));
            // The SQL card is refused with 403 on a share; an unknown card id is 404.
            DashboardSite.Post(_anon, PathOf(share) + "/Api/ShareCard", new { id = "q" }, HttpStatusCode.Forbidden);
            DashboardSite.Post(_anon, PathOf(share) + "/Api/ShareCard", new { id = "gone" }, HttpStatusCode.NotFound);
            // The right slug with a token that is not the share's is 404, the same answer as an
            // unknown share.
            Assert.Equal(HttpStatusCode.NotFound, _anon.GetAsync("s/wall-board/" + ShareRules.NewToken()).Result.StatusCode);
            var status = DashboardSite.Json(_anon.GetAsync(PathOf(share) + "/Share/Status").Result);
            Assert.Equal("wall-board", PulseJson.Str(status, "slug"));
            Assert.True(DashboardSite.Json(_anon.GetAsync(PathOf(share) + "/Share/Stamp").Result).ContainsKey("state"));
            var visits = DashboardSite.Json(_site.Admin.GetAsync("Api/ShareVisits?id=" + PulseJson.Lng(share, "id", 0)).Result);
            // One hit is counted for the single visitor; the card, status and stamp calls above do
            // not add to it.
            Assert.Equal(1, PulseJson.Int((Dictionary<string, object>)PulseJson.Array(visits, "visitors")[0], "Hits", 0));
            var group = Db.ScalarString("SELECT Id FROM ScomObject WHERE Kind = 'group' ORDER BY Id LIMIT 1");
            // Limiting the share to one group must give fewer objects than the unlimited share.
            var narrow = Publish("Narrow", new { audience = "link", scopeGroupIds = new[] { group } });
            // -1 marks a missing total, so a failed call cannot pass the comparison.
            Func<Dictionary<string, object>, long> total = s => PulseJson.Lng(DashboardSite.Json(_anon.GetAsync(PathOf(s) + "/Api/ShareObjects?limit=500").Result), "total", -1);
            Assert.True(total(narrow) < total(share), total(narrow) + " of " + total(share));
        }

        [Fact]
        public void Rotating_retires_old_links_and_status_and_delete_close_them()
        {
            var share = Publish("Rotated", new { audience = "link" });
            var id = PulseJson.Lng(share, "id", 0);
            var rotated = (Dictionary<string, object>)DashboardSite.Post(_site.Admin, "Api/RotateShare", new { id })["share"];
            // Rotation gives the share a new token, and the old path stops working at once.
            Assert.Equal(HttpStatusCode.NotFound, _anon.GetAsync(PathOf(share)).Result.StatusCode);
            Assert.Equal(HttpStatusCode.OK, _anon.GetAsync(PathOf(rotated)).Result.StatusCode);
            // Rotating every share first needs a confirmation token, so the first call gets 428.
            DashboardSite.Post(_site.Admin, "Api/RotateAllShares", new { }, (HttpStatusCode)428);
            var token = PulseJson.Str(DashboardSite.Post(_site.Admin, "Api/ConfirmToken", new { intent = "RotateAllShares" }), "token");
            Assert.True(PulseJson.Int(DashboardSite.Post(_site.Admin, "Api/RotateAllShares", new { confirmToken = token }), "rotated", 0) >= 1);
            Assert.Equal(HttpStatusCode.NotFound, _anon.GetAsync(PathOf(rotated)).Result.StatusCode);
            var now = PathOf((Dictionary<string, object>)DashboardSite.Post(_site.Admin, "Api/ShareStatus", new { id, status = "paused" })["share"]);
            // A paused share answers 423 and a revoked one 410; both differ from an unknown link's
            // 404.
            Assert.Equal((HttpStatusCode)423, _anon.GetAsync(now).Result.StatusCode);
            DashboardSite.Post(_site.Admin, "Api/ShareStatus", new { id, status = "revoked" });
            Assert.Equal(HttpStatusCode.Gone, _anon.GetAsync(now).Result.StatusCode);
            // Only an administrator may delete a share.
            DashboardSite.Post(_site.Operator, "Api/DeleteShare", new { id }, HttpStatusCode.Forbidden);
            DashboardSite.Post(_site.Admin, "Api/DeleteShare", new { id });
            Assert.Null(ShareRepository.Get(id));
        }

        [Fact]
        public void A_windows_share_asks_for_sign_in_and_admits_only_its_audience()
        {
            var share = Publish("For viewer", new { audience = "windows", audienceList = new[] { "CONTOSO\\viewer" } });
            // A windows-audience share asks anonymous callers to sign in. A signed-in user outside
            // the audience list is refused, whatever roles they hold.
            Assert.Equal(HttpStatusCode.Unauthorized, _anon.GetAsync(PathOf(share)).Result.StatusCode);
            Assert.Equal(HttpStatusCode.OK, _site.Web.As("CONTOSO\\viewer", "viewer-pass").GetAsync(PathOf(share)).Result.StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, _site.Operator.GetAsync(PathOf(share)).Result.StatusCode);
            var list = DashboardSite.Json(_site.Admin.GetAsync("Api/Shares").Result);
            Assert.Contains(PulseJson.Array(list, "shares").Cast<Dictionary<string, object>>(), s => PulseJson.Str(s, "slug") == PulseJson.Str(share, "slug"));
        }

        [Fact]
        public void The_share_surface_refuses_everything_outside_its_allowlist_and_throttles_guessing()
        {
            var share = Publish("Surface", new { audience = "link" });
            // Under a share prefix, any route not on the allowlist is 404, even for a signed-in
            // admin.
            foreach (var path in new[] { "/Api/Dashboards", "/Api/Alerts", "/Dashboards/Index", "/Settings/Index" })
                Assert.Equal(HttpStatusCode.NotFound, _anon.GetAsync(PathOf(share) + path).Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, PipelineSite.Post(_site.Admin, PathOf(share) + "/Api/SaveDashboard", "{}").StatusCode);
            // The share page cannot be reached outside an s/ path.
            Assert.Equal(HttpStatusCode.NotFound, _site.Admin.GetAsync("Share/Dashboard").Result.StatusCode);
            var guesser = new HttpClient { BaseAddress = _anon.BaseAddress };   // another caller behind the trusted proxy
            guesser.DefaultRequestHeaders.Add("X-Forwarded-For", "10.9.9.9");
            SettingsRepository.Set("Share.TrustedProxies", "127.0.0.1");
            try
            {
                // One full minute's worth of failed guesses gets even a valid link refused with
                // 429 for this caller.
                for (int i = 0; i < ShareThrottle.FailuresPerMinute; i++) guesser.GetAsync("s/no-such-" + i + "/" + ShareRules.NewToken()).Wait();
                Assert.Equal((HttpStatusCode)429, guesser.GetAsync(PathOf(share)).Result.StatusCode);
                Assert.Equal(HttpStatusCode.OK, _anon.GetAsync(PathOf(share)).Result.StatusCode);
            }
            finally { SettingsRepository.Set("Share.TrustedProxies", ""); }
        }

        [Fact]
        public void Sharing_turned_off_refuses_all_of_it()
        {
            var share = Publish("Off", new { audience = "link" });
            // With sharing off, links and cards are 404 and new shares are refused with 403;
            // finally turns it back on for the other tests.
            SettingsRepository.Set("Share.Enabled", "false");
            try
            {
                Assert.Equal(HttpStatusCode.NotFound, _anon.GetAsync(PathOf(share)).Result.StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, PipelineSite.Post(_anon, PathOf(share) + "/Api/ShareCard", "{\"id\":\"k\"}").StatusCode);
                DashboardSite.Post(_site.Admin, "Api/SaveShare", new { dashboardId = PulseJson.Lng(share, "dashboardId", 0), audience = "link" }, HttpStatusCode.Forbidden);
            }
            finally { SettingsRepository.Set("Share.Enabled", "true"); }
        }

        [Fact]
        public void A_shared_host_chart_draws_the_boards_hosts()
        {
            // Takes the first counter on a computer or unix host, named as object\counter.
            var perf = Db.Query("SELECT s.Id, s.ObjectId, s.ObjectName || '\\' || s.CounterName FROM PerfSeries s JOIN ScomObject o ON o.Id = s.ObjectId WHERE o.Kind IN ('computer', 'unix') LIMIT 1",
                r => new { id = r.GetInt64(0), host = Db.Str(r, 1), counter = Db.Str(r, 2) }).Single();
            var layout = new[] { new { id = "h", type = "host-chart", counter = perf.counter } };
            // The board's hosts variable pins the host, so the chart must resolve to exactly that
            // one series.
            var id = PulseJson.Lng(DashboardSite.Post(_site.Admin, "Api/SaveDashboard", new { name = "Hosts", layout, vars = new { hosts = new[] { new { id = perf.host } } } }), "id", 0);
            var share = (Dictionary<string, object>)DashboardSite.Post(_site.Admin, "Api/SaveShare", new { dashboardId = id, audience = "link" })["share"];
            var card = DashboardSite.Post(_anon, PathOf(share) + "/Api/ShareCard", new { id = "h" });
            Assert.False(PulseJson.Bool(card, "ambiguous"), PulseJson.Serialize(card));
            Assert.Equal(perf.id, PulseJson.Lng((Dictionary<string, object>)PulseJson.Array(card, "series").Single(), "seriesId", 0));
        }
    }

    public class ShareRuleTests
    {
        public ShareRuleTests() { WebHost.FreshDb(); }

        private static ShareInfo Valid()
        {
            // A share that passes every rule; each case below breaks one field of a copy.
            return new ShareInfo { Slug = "ops-wall", Audience = "link", Token = ShareRules.NewToken(), RefreshSeconds = 30 };
        }

        [Fact]
        public void Share_rules_check_name_secret_audience_expiry_and_embedding()
        {
            // Lower-case, punctuation dropped, spaces made hyphens: "  Ops Wall #2!! " gives
            // "ops-wall-2".
            Assert.Equal("ops-wall-2", ShareRules.Slugify("  Ops Wall #2!! "));
            Assert.NotNull(ShareRules.SlugProblem("ab"));
            // "ab" is too short and upper case is refused.
            Assert.NotNull(ShareRules.SlugProblem("Ops-Wall"));
            Assert.Null(ShareRules.Problem(Valid()));
            var t = ShareRules.NewToken();
            Assert.True(ShareRules.LooksLikeToken(t) && ShareRules.TokenEquals(t, t));
            // Two empty tokens never compare equal, so an empty token matches nothing.
            Assert.False(ShareRules.TokenEquals(t, t.Substring(1)) || ShareRules.LooksLikeToken("short") || ShareRules.TokenEquals("", ""));
            var cases = new List<Action<ShareInfo>>
            {
                s => s.Audience = "everyone", s => s.Token = "", s => { s.Audience = "windows"; s.AudienceList = ""; },
                s => s.ExpiresUtc = Db.Fmt(DateTime.UtcNow.AddMinutes(-1)), s => s.RefreshSeconds = 1, s => s.FrameAncestors = "https://intranet.contoso.local",
                s => { s.Kind = "folder"; s.Audience = "pulse"; s.AudienceList = "x"; }
            };
            foreach (var c in cases) { var s = Valid(); c(s); Assert.NotNull(ShareRules.Problem(s)); }
            // With embedding allowed and a 7-day maximum life, an expiry 2 days out passes.
            SettingsRepository.SetMany(new Dictionary<string, string> { { "Share.AllowEmbedding", "true" }, { "Share.MaxLifetimeDays", "7" } });
            var e = Valid(); e.FrameAncestors = "https://intranet.contoso.local 'self'"; e.ExpiresUtc = Db.Fmt(DateTime.UtcNow.AddDays(2));
            Assert.Null(ShareRules.Problem(e));
            Assert.Equal("https://intranet.contoso.local 'self'", ShareRules.FrameAncestorsHeader(e.FrameAncestors));
            // javascript: is not allowed as a frame ancestor.
            e.FrameAncestors = "javascript:x"; Assert.NotNull(ShareRules.Problem(e));
            // An empty expiry fails once a maximum life is set.
            e.FrameAncestors = ""; e.ExpiresUtc = ""; Assert.NotNull(ShareRules.Problem(e));
            // With no ancestors the header forbids all framing.
            Assert.Equal("'none'", ShareRules.FrameAncestorsHeader(""));
        }

        [Fact]
        public void Share_repository_names_rotates_and_counts_visits()
        {
            // FreeSlug gives the plain slug while it is free and "-2" once it is taken, whatever
            // the case.
            var a = Valid(); a.Slug = ShareRepository.FreeSlug("Ops Wall"); a.Id = ShareRepository.Insert(a);
            Assert.Equal("ops-wall", a.Slug);
            Assert.Equal("ops-wall-2", ShareRepository.FreeSlug("ops wall"));
            var w = Valid(); w.Slug = "win-share"; w.Audience = "windows"; w.Token = ""; w.Id = ShareRepository.Insert(w);
            // Only the link share is rotated; the windows share keeps its empty token.
            Assert.Equal(1, ShareRepository.RotateAll());
            Assert.NotEqual(a.Token, ShareRepository.Get(a.Id).Token);
            // Slug lookup ignores case.
            Assert.Equal("", ShareRepository.GetBySlug("WIN-SHARE").Token);
            // Two addresses over three touches give 2 sessions and 3 hits, 2 of them from
            // 10.0.0.1.
            ShareRepository.Touch(a.Id, "", "10.0.0.1", "Firefox");
            ShareRepository.Touch(a.Id, "", "10.0.0.1", "Firefox");
            ShareRepository.Touch(a.Id, "", "10.0.0.2", "Firefox");
            var sum = ShareRepository.Summaries()[a.Id];
            Assert.Equal(2, sum.Sessions);
            Assert.Equal(3, sum.Hits);
            Assert.Equal(2, ShareRepository.Visits(a.Id, 10).First(v => v.Ip == "10.0.0.1").Hits);
            ShareRepository.Delete(a.Id);
            // Deleting a share also removes its visit summary.
            Assert.False(ShareRepository.Summaries().ContainsKey(a.Id));
        }

        [Fact]
        public void The_share_surface_admits_only_allowlisted_actions_that_carry_the_marker()
        {
            SettingsRepository.Set("Share.Enabled", "true");
            // Builds the descriptors through reflection, as MVC does when it routes a request.
            Func<Type, string, ActionDescriptor> ad = (t, name) => new ReflectedActionDescriptor(t.GetMethods().First(m => m.Name == name), name, new ReflectedControllerDescriptor(t));
            Assert.True(ShareSurface.IsAllowed("Api", "ShareCard", ad(typeof(ApiController), "ShareCard")));
            Assert.True(ShareSurface.IsAllowed("Share", "Dashboard", ad(typeof(ShareController), "Dashboard")));
            Assert.False(ShareSurface.IsAllowed("Api", "Shares", ad(typeof(ApiController), "Shares")));
            // The right route name on a different method is refused, so the check looks at the
            // method, not just the name.
            Assert.False(ShareSurface.IsAllowed("Api", "ShareCard", ad(typeof(ApiController), "Card")));
            // Every allowlisted Api or Share name must resolve to a method that carries the
            // marker.
            foreach (var name in ShareSurface.Names().Where(n => n.StartsWith("Api/") || n.StartsWith("Share/")))
            {
                var t = name.StartsWith("Api/") ? typeof(ApiController) : typeof(ShareController);
                Assert.True(ShareSurface.IsAllowed(name.Split('/')[0], name.Split('/')[1], ad(t, name.Split('/')[1])), name);
            }
            SettingsRepository.Set("Share.Enabled", "false");
            // With sharing off, even an allowlisted action is refused.
            Assert.False(ShareSurface.IsAllowed("Api", "ShareCard", ad(typeof(ApiController), "ShareCard")));
        }
    }
}
