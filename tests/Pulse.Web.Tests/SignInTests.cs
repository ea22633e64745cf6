using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Pulse.Data;
using Pulse.Web.Infrastructure;
using Xunit;

namespace Pulse.Web.Tests
{
    public class SignInTests : IClassFixture<WebHost>
    {
        private readonly WebHost _web;
        /// <summary>
        /// The running app reads the same database file, so settings written here through
        /// SettingsRepository reach it between requests.
        /// </summary>
        public SignInTests(WebHost web) { _web = web; Db.DatabasePath = web.DatabasePath; }

        private static void Mode(string mode) { SettingsRepository.Set("Auth.SignInMode", mode); }

        [Fact]
        public void With_browser_sessions_off_every_action_goes_back_to_the_site_root()
        {
            Mode("off");
            var page = _web.Get("SignIn");
            Assert.Equal(HttpStatusCode.Found, page.StatusCode);
            // Location may come back absolute, so the loopback host and port prefix is stripped
            // before comparing with the site root.
            Assert.Equal("/", page.Headers.Location.OriginalString.Replace("http://127.0.0.1:" + _web.Port, ""));
            var req = new HttpRequestMessage(HttpMethod.Post, "SignIn/Out");
            // With X-Pulse-Client the action answers with JSON, 409 and "ok":false, instead of a
            // redirect.
            req.Headers.Add("X-Pulse-Client", "1");
            var api = _web.Client.SendAsync(req).Result;
            Assert.Equal((HttpStatusCode)409, api.StatusCode);
            Assert.Contains("\"ok\":false", api.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void The_sign_in_page_refuses_a_password_over_plain_http_and_the_probe_is_forbidden()
        {
            Mode("page");
            Assert.Contains("name=\"password\"", _web.Get("SignIn").Content.ReadAsStringAsync().Result);
            var post = _web.Client.PostAsync("SignIn", new FormUrlEncodedContent(new[] {
                new System.Collections.Generic.KeyValuePair<string, string>("username", "CONTOSO\\admin"),
                new System.Collections.Generic.KeyValuePair<string, string>("password", "admin-pass") })).Result;
            Assert.Contains("Password sign-in needs HTTPS", post.Content.ReadAsStringAsync().Result);
            // Only a live PulseSession cookie fails the test; one dated 1970 clears the cookie and
            // is allowed.
            Assert.Null(post.Headers.Contains("Set-Cookie") ? post.Headers.GetValues("Set-Cookie").FirstOrDefault(c => c.StartsWith("PulseSession=") && !c.Contains("1970")) : null);
            var probe = _web.Get("SignIn/Probe");
            Assert.Equal(HttpStatusCode.Forbidden, probe.StatusCode);
            Assert.Contains("forbidden", probe.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Sign_out_needs_the_header_and_sends_the_browser_to_the_sign_in_page()
        {
            Mode("page");
            // Without the X-Pulse header sign-out is refused with 403 before anything else
            // happens.
            Assert.Equal(HttpStatusCode.Forbidden, _web.Client.PostAsync("SignIn/Out", null).Result.StatusCode);
            var req = new HttpRequestMessage(HttpMethod.Post, "SignIn/Out");
            req.Headers.Add("X-Pulse", "1");
            var res = _web.Client.SendAsync(req).Result;
            Assert.Contains("/SignIn?sso=0", res.Content.ReadAsStringAsync().Result);
            // Windows identities carry no SID on Mono: signing out everywhere is refused for want of one.
            Assert.Equal(HttpStatusCode.Unauthorized, _web.As("CONTOSO\\admin", "admin-pass").PostAsync("SignIn/OutEverywhere", null).Result.StatusCode);
        }

        [Fact]
        public void An_anonymous_page_is_challenged_and_an_unknown_share_link_stays_404_without_one()
        {
            var page = _web.Get("");
            Assert.Equal(HttpStatusCode.Unauthorized, page.StatusCode);
            Assert.Equal("Basic", page.Headers.WwwAuthenticate.Single().Scheme);
            var share = _web.Get("s/no-such-share");
            Assert.Equal(HttpStatusCode.NotFound, share.StatusCode);
            // An unknown share link must not prompt for credentials, so the 404 carries no
            // challenge.
            Assert.Empty(share.Headers.WwwAuthenticate);
        }

        [Fact]
        public void Tickets_open_only_with_their_key_and_are_judged_by_epoch_and_age()
        {
            var key = new byte[32];
            var t = SessionPolicy.New("S-1-5-21-1-2-3-1001", "CONTOSO\\admin", "form", true, 1000, 7, 30, 4, 2);
            var sealedValue = SessionToken.Protect(t, key);
            var back = SessionToken.Unprotect(sealedValue, key);
            Assert.Equal(t.UserSid, back.UserSid);
            Assert.Equal(t.Absolute, back.Absolute);
            // Sealed under one key, the ticket does not open under any other key.
            Assert.Null(SessionToken.Unprotect(sealedValue, new byte[32].Select((b, i) => (byte)i).ToArray()));
            // Changing one character breaks the seal, and Unprotect returns null rather than a
            // ticket.
            Assert.Null(SessionToken.Unprotect(sealedValue.Substring(0, 10) + "A" + sealedValue.Substring(11), key));
            Assert.Null(SessionToken.Unprotect("no-dot", key));

            // One day after issue, inside the 7-day idle window with both epochs unchanged, the
            // ticket holds.
            Assert.Equal(SessionVerdict.Valid, SessionPolicy.Judge(back, 1000 + 86400, 4, 2));
            // Raising either epoch above the ticket's revokes every ticket issued before.
            Assert.Equal(SessionVerdict.Revoked, SessionPolicy.Judge(back, 1000, 5, 2));
            Assert.Equal(SessionVerdict.Revoked, SessionPolicy.Judge(back, 1000, 4, 3));
            // Seven full days without renewal end the idle window.
            Assert.Equal(SessionVerdict.Expired, SessionPolicy.Judge(back, 1000 + 7 * 86400, 4, 2));
            Assert.Equal(SessionVerdict.Malformed, SessionPolicy.Judge(new SessionTicket { Id = "x" }, 1000, 4, 2));

            // Sliding renewal moves the idle end on, never the absolute one.
            Assert.False(SessionPolicy.ShouldRenew(back, 1000 + 86400, 7));
            long late = 1000 + 29 * 86400;
            // Renewed on day 29 with 7 idle days, the idle end would pass the absolute one, so it
            // is held there.
            var slid = SessionPolicy.Renew(back, late, 7);
            Assert.Equal(back.Absolute, slid.Expires);
            Assert.Equal(SessionVerdict.PastAbsolute, SessionPolicy.Judge(slid, back.Absolute, 4, 2));
        }

        [Fact]
        public void The_throttle_locks_an_account_after_five_failures_whatever_its_spelling()
        {
            // The throttle is static and shared by every test, so it is cleared before and after.
            SignInThrottle.Reset();
            var now = DateTime.UtcNow;
            var names = new[] { "CONTOSO\\Operator", "operator", "operator@contoso.example", "OPERATOR", "contoso\\operator" };
            // Five spellings of one account from five addresses count as one account, so a sixth
            // try is refused.
            for (int i = 0; i < 5; i++) Assert.NotNull(SignInThrottle.Reserve("10.0.0." + i, names[i], now));
            Assert.Null(SignInThrottle.Reserve("10.0.0.9", "operator", now));
            // Once a full Window has passed, the account may try again.
            Assert.NotNull(SignInThrottle.Reserve("10.0.0.9", "operator", now + SignInThrottle.Window));
            var ok = SignInThrottle.Reserve("10.0.1.1", "admin", now);
            // A success clears the count, so five fresh attempts are all granted afterwards.
            SignInThrottle.Succeeded(ok);
            for (int i = 0; i < 5; i++) Assert.NotNull(SignInThrottle.Reserve("10.0.1." + (i + 2), "admin", now));
            SignInThrottle.Reset();
        }

        [Fact]
        public void The_automatic_sign_in_decides_in_its_contract_order_and_names_parse_strictly()
        {
            // With the first flag false the answer is Forbidden, whatever the later flags say.
            Assert.Equal(AutoAnswer.Forbidden, AutoSignIn.Auto(false, true, true, true, false, true, true));
            Assert.Equal(AutoAnswer.HasSession, AutoSignIn.Auto(true, true, true, false, false, true, true));
            Assert.Equal(AutoAnswer.Off, AutoSignIn.Auto(true, true, false, false, true, true, true));
            Assert.Equal(AutoAnswer.BadGrant, AutoSignIn.Auto(true, true, false, true, false, false, true));
            Assert.Equal(ProbeAnswer.Challenge, AutoSignIn.Probe(true, true, true, false, false, true));

            // Split returns domain and user. A UPN keeps a null domain and the whole name, and a
            // bare name is trimmed and given the default domain.
            Assert.Equal(new[] { "CONTOSO", "admin" }, PasswordLogon.Split("CONTOSO\\admin", "SRV", null));
            Assert.Equal(new[] { null, "admin@contoso.example" }, PasswordLogon.Split("admin@contoso.example", "SRV", null));
            Assert.Equal(new[] { "SRV", "admin" }, PasswordLogon.Split(" admin ", "SRV", null));
            // An empty user, a second separator or a domain outside the allowed list gives null.
            Assert.Null(PasswordLogon.Split("CONTOSO\\", "SRV", null));
            Assert.Null(PasswordLogon.Split("a\\b\\c", "SRV", null));
            Assert.Null(PasswordLogon.Split("OTHER\\admin", "SRV", new[] { "CONTOSO" }));
        }
    }
}
