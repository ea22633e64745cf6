using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;

namespace Pulse.Web.Controllers
{
    /// <summary>
    /// Browser sessions: the username-and-password page, the Windows and automatic (silent,
    /// single sign-on) paths, and signing out. While browser sessions are off, every action here
    /// sends the browser back to the site root.
    /// </summary>
    public class SignInController : Controller
    {
        /// <summary>
        /// The CSRF cookie is written by NewCsrf and cleared by Expire. Both use the same /SignIn
        /// path under the application; a browser only replaces or drops a cookie whose path matches
        /// the one it was written with.
        /// </summary>
        private const string CsrfCookie = "PulseSignInCsrf";

        /// <summary>
        /// The reasons the sign-in page can be sent to with, mapped to the note shown to the person.
        /// Any other value shows no note, because the value comes off the query string.
        /// </summary>
        private static readonly Dictionary<string, string> AutoNotes = new Dictionary<string, string>
        {
            { "refused", "Windows accepted your sign-in, but your account can't use SCOM Pulse right now." },
            { "account", "Sign in to continue." },
            { "grant", "Automatic sign-in didn't complete. Sign in below." },
            { "native", "This browser can sign in with Windows, but this server can't keep you signed in automatically. Use Sign in with Windows." },
            { "ended", "Your sessions were ended while you were being signed in. Sign in below." }
        };

        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // This runs before every action here, so a database integrity fault answers 503 even
            // to sign-out.
            if (Db.IntegrityFault != null)
            {
                filterContext.Result = new HttpStatusCodeResult(503, "SCOM Pulse database needs attention");
                return;
            }

            // With browser sessions off there is nothing to sign in to or out of.
            if (!SessionAuth.IsOn())
            {
                // Callers that send X-Pulse-Client: 1 get a JSON 409 instead of a redirect they
                // would otherwise follow silently.
                if (Request.Headers["X-Pulse-Client"] == "1")
                {
                    Response.StatusCode = 409;
                    // Without this, IIS may swap the JSON body for its own error page.
                    Response.TrySkipIisCustomErrors = true;
                    filterContext.Result = Content(
                        "{\"ok\":false,\"error\":\"The sign-in page is turned off: SCOM Pulse uses Windows sign-in, and there are no browser sessions to end.\"}",
                        "application/json");
                    return;
                }
                filterContext.Result = new RedirectResult(Url.Content("~/"));
                return;
            }

            // Pages here carry a fresh CSRF value and error text, so no copy of them is kept by
            // the browser or a proxy.
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.Cache.SetNoStore();
            base.OnActionExecuting(filterContext);
        }

        // ---------- sign in ----------

        [HttpGet]
        public ActionResult Index(string returnUrl, string sso, string auto, string why)
        {
            // Sign-out links here with sso=0, so the page is shown even while this request still
            // reads as a session.
            if (!string.Equals(sso, "0") && SessionAuth.Method(HttpContext) == "session")
            {
                var t = HttpContext.Items["pulse.auth.ticket"] as SessionTicket;
                if (t != null) { SessionAuth.WriteSession(HttpContext, t); }
                return Redirect(Target(returnUrl));
            }

            string note;
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            ViewBag.Note = why != null && AutoNotes.TryGetValue(why, out note) ? note : "";
            // The silent Windows attempt (see AutoSignIn.ShouldProbe).
            ViewBag.Probe = AutoSignIn.ShouldProbe(
                Request.IsSecureConnection, sso, auto, false,
                Request.Cookies["PulseSignedOut"] != null, AutoSignIn.Enabled());
            return Page(returnUrl, "", "");
        }

        [HttpPost]
        [ActionName("Index")]
        public ActionResult IndexPost(string username, string password, string persist, string returnUrl, string csrf)
        {
            // No exception: a password posted to plain-text HTTP can only fail, and a clear answer
            // beats a 403 that says nothing to the person whose password just went nowhere.
            if (!Request.IsSecureConnection)
            {
                // Over HTTPS only; the CSRF cookie is Secure and is never issued over HTTP.
                return Page(returnUrl, username, "Password sign-in needs HTTPS on this server. Use Sign in with Windows.");
            }
            // Both checks must pass: the post comes from this site, and the posted value equals
            // the cookie issued with the form.
            if (!SameOrigin() || !CsrfMatches(csrf))
            {
                return Page(returnUrl, username, "This sign-in form has expired. Try again.");
            }

            string client = ShareThrottle.ClientAddress(HttpContext);
            // Enter is outside the try, so a refused Enter is never paired with an Exit. After a
            // successful Enter, every return goes through the finally.
            if (!SignInThrottle.Enter())
            {
                return Page(returnUrl, username, "Too many sign-ins are being checked right now. Try again in a moment.");
            }
            try
            {
                string[] parsed = PasswordLogon.Split(username, PasswordLogon.ServerDomain, null);
                if (parsed == null || string.IsNullOrEmpty(password))
                {
                    // Every refusal before a session is granted uses this same wording. That
                    // covers a malformed name, a wrong password, a local account and a store
                    // fault, so the page never says which one it was.
                    return Page(returnUrl, username, "The user name or password is incorrect, or this account can't sign in right now.");
                }

                // Reserved AFTER the request is well-formed: a malformed name names no account,
                // so it has no account's budget to spend.
                SignInThrottle.Reservation hold = SignInThrottle.Reserve(client, username, DateTime.UtcNow);
                if (hold == null)
                {
                    return Page(returnUrl, username, "Too many sign-in attempts. Wait 15 minutes and try again.");
                }

                int code;
                WindowsIdentity id = PasswordLogon.Logon(parsed[0], parsed[1], password, out code);
                if (id == null)
                {
                    // The name here is only what was typed, so it is audited as not proven and
                    // recorded as anonymous. A code of 0 adds no Windows error to the text.
                    Audit("SignIn", username, false, "password sign-in failed" + (code != 0 ? " (Windows error " + code + ")" : ""), false);
                    return Page(returnUrl, username, "The user name or password is incorrect, or this account can't sign in right now.");
                }

                using (id)
                {
                    if (PasswordLogon.IsLocalAccount(id))
                    {
                        Audit("SignIn", id.Name, false, "refused: local accounts use Windows sign-in", true);
                        return Page(returnUrl, username, "The user name or password is incorrect, or this account can't sign in right now.");
                    }

                    // Reached only after Windows accepted the password and the account is not
                    // local.
                    SignInThrottle.Succeeded(hold);
                    // The store is consulted after Windows accepted the account. A store fault is
                    // answered with the general wording; any other refusal is named to the person.
                    bool storeFault;
                    string refusal = SessionAuth.SessionProblem(id, out storeFault);
                    if (refusal != null)
                    {
                        Audit("SignIn", id.Name, false, "refused: " + refusal, true);
                        if (storeFault) { return Page(returnUrl, username, "The user name or password is incorrect, or this account can't sign in right now."); }
                        SessionAuth.LogCapability(id.Name, refusal);
                        return Page(returnUrl, username,
                            "This server can't keep you signed in (" + refusal + "). Use Sign in with Windows, and ask your SCOM Pulse administrator to check the event log.");
                    }
                    // "on" is what an HTML checkbox posts by default. A null or any other value
                    // gives a session that is not kept.
                    bool persistent = persist == "on"
                                      || persist == "true"
                                      || persist == "1";
                    // A null ticket means the switch or every session ended while this
                    // (deliberately slow) verification ran, so this sign-in must not deliver a
                    // cookie the kill list is already cancelling.
                    SessionTicket granted = SessionAuth.Issue(HttpContext, id, "form", persistent);
                    if (granted == null)
                    {
                        Audit("SignIn", id.Name, false, "refused: the sign-in page was turned off, or every session ended, while this sign-in was checked", true);
                        return Page(returnUrl, username, "Sign-in settings changed while you were signing in. Try again.");
                    }
                    SessionAuth.Expire(HttpContext, "PulseSignedOut");
                    // The CSRF value is spent once the session is granted, so it can't be posted
                    // again.
                    Expire(CsrfCookie);
                    Audit("SignIn", id.Name, true, "signed in with a password" + (persistent ? "; kept signed in" : "") + "; session " + granted.Id, true);
                    return Redirect(Target(returnUrl));
                }
            }
            finally
            {
                SignInThrottle.Exit();
            }
        }

        /// <summary>
        /// "Sign in with Windows": the browser's Windows identity becomes a session. Nothing the
        /// person typed is needed: the password is never asked for.
        /// </summary>
        [HttpGet]
        public ActionResult Windows(string returnUrl)
        {
            if (SessionAuth.Method(HttpContext) == "session")
            {
                return Redirect(Target(returnUrl));
            }

            // An anonymous identity authorises nothing and is never taken as proof of who this
            // browser is.
            var win = User != null ? User.Identity as WindowsIdentity : null;
            if (win == null || !win.IsAuthenticated || win.IsAnonymous)
            {
                return Challenge(returnUrl);
            }
            // Over plain HTTP no session is issued, and the browser goes on without one.
            if (!Request.IsSecureConnection)
            {
                return Redirect(Target(returnUrl));
            }

            if (PasswordLogon.IsLocalAccount(win))
            {
                return NativeOnly(returnUrl, win.Name, "local accounts use Windows sign-in only");
            }

            bool storeFault;
            string refusal = SessionAuth.SessionProblem(win, out storeFault);
            // A store fault ends here with a 403. Any other refusal still lets Windows sign-in
            // through, without a long-lived session.
            if (refusal != null && storeFault)
            {
                // No session is granted, and the fact is audited.
                Audit("SignIn", win.Name, false, "refused: " + refusal, true);
                Response.StatusCode = 403;
                Response.TrySkipIisCustomErrors = true;
                return Content(Plain("This account can't sign in",
                    "Windows accepted your sign-in, but your account can't use SCOM Pulse right now: " + refusal + "."),
                    "text/html");
            }
            if (refusal != null)
            {
                SessionAuth.LogCapability(win.Name, refusal);
                return NativeOnly(returnUrl, win.Name, refusal);
            }

            // A Windows sign-in is always kept: there is no remember-me form on this click.
            SessionTicket t = SessionAuth.Issue(HttpContext, win, "sso", true);
            if (t == null)
            {
                Audit("SignIn", win.Name, false, "refused: the sign-in page was turned off, or every session ended, while this sign-in was checked", true);
                return Page(returnUrl, "", "Sign-in settings changed while you were signing in. Try again.");
            }
            SessionAuth.Expire(HttpContext, "PulseSignedOut");
            Audit("SignIn", win.Name, true, "signed in with Windows; session " + t.Id, true);
            return Redirect(Target(returnUrl));
        }

        /// <summary>
        /// Windows sign-in where no long-lived session can be issued: the browser is marked as
        /// signed in natively, the sign-in and signed-out markers are expired, and the reason is
        /// sent in a response header.
        /// </summary>
        private ActionResult NativeOnly(string returnUrl, string name, string why)
        {
            SessionAuth.WriteMarker(HttpContext, "PulseNative");
            SessionAuth.Expire(HttpContext, "PulseSignIn");
            SessionAuth.Expire(HttpContext, "PulseSignedOut");
            Response.AppendHeader("X-Pulse-Session-Unavailable", why);
            Audit("SignIn", name, true, "signed in with Windows; no long-lived session: " + why, true);
            return Redirect(Target(returnUrl));
        }

        /// <summary>
        /// The silent single sign-on probe (<see cref="AutoSignIn"/> holds the rules). Every
        /// negative answer is JSON with a reason; a positive one carries a protected grant that
        /// <see cref="Auto"/> redeems.
        /// </summary>
        [HttpGet]
        public ActionResult Probe()
        {
            WindowsIdentity native = SessionAuth.NativeIdentity(User);
            // An Origin or Sec-Fetch-Site header naming another site turns the probe away, even
            // when the X-Pulse-Probe header is set.
            bool marked = Request.Headers["X-Pulse-Probe"] == "1" && SameOriginIfSent();
            // Only the proofs for the native identity this request actually carries are looked at.
            bool continuity = native != null && native.User != null
                              && Continuity(native.User.Value);

            switch (AutoSignIn.Probe(Request.IsSecureConnection, marked, AutoSignIn.Enabled(),
                Request.Cookies["PulseSignedOut"] != null, native != null, continuity))
            {
                case ProbeAnswer.Forbidden:
                    return ProbeJson(403, new { ok = false, reason = "forbidden" });
                case ProbeAnswer.Off:
                    return ProbeJson(200, new { ok = false, reason = "off" });
                case ProbeAnswer.SignedOut:
                    return ProbeJson(200, new { ok = false, reason = "signedOut" });
                case ProbeAnswer.Challenge:
                    return ProbeJson(401, new { ok = false, reason = "windows" });
                case ProbeAnswer.Account:
                    return ProbeJson(200, new { ok = false, reason = "account" });
            }

            bool storeFault;
            string problem;
            // A throw is not a store fault, so the answer is "native" rather than "refused".
            // storeFault is set here because an out argument is not definitely assigned after a
            // throw.
            try { problem = SessionAuth.SessionProblem(native, out storeFault); }
            catch (Exception ex)
            {
                storeFault = false;
                problem = "the session could not be prepared (" + ex.GetType().Name + ")";
            }
            if (problem != null && storeFault)
            {
                Audit("SignIn", native.Name, false, "automatic Windows sign-in refused: " + problem, true);
                return ProbeJson(200, new { ok = false, reason = "refused", note = AutoNotes["refused"] });
            }
            if (problem != null)
            {
                SessionAuth.LogCapability(native.Name, problem);
                return ProbeJson(200, new { ok = false, reason = "native" });
            }

            AccountState state;
            string detail;
            AccountCheck.Check(native.User.Value, SessionToken.Now(), out state, out detail);
            // The grant carries the epoch this request was checked against; sessions that were
            // switched off or ended since then get no grant.
            long? epoch = HttpContext.Items["pulse.auth.epoch"] as long?;
            // Sign-out everywhere or switching sessions off during the checks above changes these
            // values, so the grant is not issued against a stale epoch.
            if (!epoch.HasValue || !SessionAuth.IsOn() || SessionAuth.GlobalEpoch() != epoch.Value)
            {
                return ProbeJson(200, new { ok = false, reason = "off" });
            }
            return ProbeJson(200, new
            {
                ok = true,
                grant = AutoSignIn.Protect(AutoSignIn.NewGrant(
                    native, state != null ? state.Upn : "", SessionToken.Now(), epoch.Value), AutoSignIn.GrantKey)
            });
        }

        /// <summary>
        /// Redeems the grant the probe produced. The decision order is hostile-input order:
        /// same-site, proof intact and young, and only then the work that obtains a Windows token.
        /// Every failure lands on the username-and-password page with the right wording.
        /// </summary>
        [HttpPost]
        public ActionResult Auto(string grant, string returnUrl)
        {
            bool https = Request.IsSecureConnection;
            bool signedOut = Request.Cookies["PulseSignedOut"] != null;
            bool already = SessionAuth.Method(HttpContext) == "session";

            // The grant is not read yet, so true, true stand in for "fresh" and "continuous". Only
            // the request-level answers (same site, HTTPS, already signed in, signed out, enabled)
            // can decide here.
            AutoAnswer pre = AutoSignIn.Auto(https, SameOrigin(),
                already, AutoSignIn.Enabled(), signedOut, true, true);
            if (pre == AutoAnswer.HasSession)
            {
                return Redirect(Target(returnUrl));
            }
            if (pre != AutoAnswer.Proceed)
            {
                return AutoFallback(returnUrl, null);
            }

            long now = SessionToken.Now();
            ProbeGrant g = AutoSignIn.Unprotect(grant, AutoSignIn.GrantKey);
            // Consume runs only for a grant that unprotected and is fresh, because && stops at the
            // first false.
            bool fresh = g != null && AutoSignIn.Fresh(g, now, AutoSignIn.Instance)
                         && AutoSignIn.Consume(g, now);
            // The request-level inputs already passed above, so they are fixed here and only
            // freshness and continuity decide. g is non-null whenever fresh is true, so g.UserSid
            // is only read then.
            AutoAnswer part = AutoSignIn.Auto(https, true, false, true, false, fresh,
                fresh && Continuity(g.UserSid));
            if (part == AutoAnswer.BadGrant) { return AutoFallback(returnUrl, "grant"); }
            if (part == AutoAnswer.Account)
            {
                // Recorded, so an operator sees the shared-PC confusion in the audit too.
                Audit("SignIn", g.Name, false,
                    "automatic Windows sign-in stopped: this browser was signed in as another account", true);
                return AutoFallback(returnUrl, "account");
            }

            WindowsIdentity provenPrincipal = null;
            try
            {
                provenPrincipal = S4U(g.Upn);
                // The token must belong to the SID the probe saw. A mismatch throws into the catch
                // below, so it is audited and answered as "native", like any token failure.
                if (provenPrincipal.User == null
                    || !string.Equals(provenPrincipal.User.Value, g.UserSid, StringComparison.OrdinalIgnoreCase))
                {
                    throw new SecurityException("the Windows token obtained for " + g.Upn + " is another account's");
                }

                bool fault;
                string problem = SessionAuth.SessionProblem(provenPrincipal, g.Issued, out fault);
                if (problem != null)
                {
                    Audit("SignIn", g.Name, false, "automatic Windows sign-in refused: " + problem, true);
                    if (!fault) { SessionAuth.LogCapability(g.Name, problem); }
                    return AutoFallback(returnUrl, fault ? "refused" : "native");
                }

                string stale = HttpContext.Items["pulse.auth.refused"] as string;
                // The epochs the probe read go with the grant, so sessions ended since then are
                // not renewed.
                SessionTicket granted = SessionAuth.IssueAutomatic(
                    HttpContext, provenPrincipal, g.Issued, g.GlobalEpoch, g.UserEpoch);
                if (granted == null)
                {
                    // Only under a concurrent sign-out, which is the cancellation working: the
                    // refreshed session is not delivered over a sign-out that already happened.
                    Audit("SignIn", g.Name, false,
                        "automatic Windows sign-in stopped: sessions were ended after Windows signed the browser in", true);
                    return AutoFallback(returnUrl, "ended");
                }
                Audit("SignIn", g.Name, true,
                    "signed in with Windows automatically"
                    + (stale != null ? "; previous session refused: " + stale : "")
                    + "; session " + granted.Id, true);
                return Redirect(Target(returnUrl));
            }
            catch (Exception ex)
            {
                // This also catches the SecurityException thrown above for a token of another
                // account.
                string why = "this server cannot obtain Windows tokens for " + g.Upn
                    + " (" + ex.Message.Trim() + ")";
                Audit("SignIn", g.Name, false, "automatic Windows sign-in refused: " + why, true);
                SessionAuth.LogCapability(g.Name, why);
                return AutoFallback(returnUrl, "native");
            }
            finally
            {
                // The finally disposes the token on every return and on a throw alike.
                if (provenPrincipal != null) { provenPrincipal.Dispose(); }
            }
        }

        /// <summary>
        /// A Windows token (S4U) for the account named in the grant. The caller checks its SID
        /// against the grant before the token is used.
        /// </summary>
        private static WindowsIdentity S4U(string upn)
        {
            // This constructor throws when no token can be obtained. The caller's catch relies on
            // that.
            return new WindowsIdentity(upn);
        }

        /// <summary>
        /// Whether the session and sign-in cookies this browser carries prove the same account as
        /// <paramref name="provenSid"/>.
        /// </summary>
        private bool Continuity(string provenSid)
        {
            HttpCookie sessionCookie = Request.Cookies["PulseSession"];
            HttpCookie signInCookie = Request.Cookies["PulseSignIn"];
            // Presence is passed apart from the value, so a cookie that is present but empty is
            // not treated as absent.
            return AutoSignIn.Continuity(sessionCookie != null ? sessionCookie.Value : null, sessionCookie != null,
                signInCookie != null ? signInCookie.Value : null, signInCookie != null, provenSid,
                v => SessionToken.Unprotect(v, SessionToken.Key));
        }

        /// <summary>
        /// Everywhere the automatic path lands the browser somewhere a person can act on:
        /// the username-and-password page, with its returnUrl kept and the reason named.
        /// </summary>
        private ActionResult AutoFallback(string returnUrl, string why)
        {
            string to = SafeReturn(returnUrl);
            var args = new List<string>();
            // For example, returnUrl "/pulse/Alerts" and why "grant" give
            // "?returnUrl=%2fpulse%2fAlerts&auto=0&why=grant". why is not encoded, and callers
            // pass only fixed words.
            if (to.Length > 0) { args.Add("returnUrl=" + HttpUtility.UrlEncode(to)); }
            // auto=0 is always sent. Index hands it to AutoSignIn.ShouldProbe.
            args.Add("auto=0");
            if (!string.IsNullOrEmpty(why)) { args.Add("why=" + why); }
            return Redirect(Url.Action("Index", "SignIn") + "?" + string.Join("&", args));
        }

        private ActionResult ProbeJson(int status, object body)
        {
            Response.StatusCode = status;
            Response.TrySkipIisCustomErrors = true;
            return Json(body, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Sec-Fetch-Site and Origin may be absent (not every client sends them), but when one is
        /// present it has to name this site: a probe cannot be caused from another document.
        /// </summary>
        private bool SameOriginIfSent()
        {
            string site = Request.Url.Scheme + "://" + Request.Url.Authority;
            string origin = Request.Headers["Origin"];
            if (!string.IsNullOrEmpty(origin) && !string.Equals(origin, site, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string sec = Request.Headers["Sec-Fetch-Site"];
            // Only "same-origin" passes; "same-site" and "cross-site" are refused.
            return string.IsNullOrEmpty(sec) || string.Equals(sec, "same-origin", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Windows refused (or this is a browser that was never signed in at all): a 401 with an
        /// explanation and a link to the username-and-password form.
        /// </summary>
        private ActionResult Challenge(string returnUrl)
        {
            Response.StatusCode = 401;
            Response.TrySkipIisCustomErrors = true;
            string signIn = Url.Action("Index", "SignIn", new { returnUrl = SafeReturn(returnUrl) });
            return Content(Plain("Windows sign-in didn't complete",
                "This browser didn't sign in with your Windows account. <a href=\"" + HttpUtility.HtmlAttributeEncode(signIn) + "\">Sign in with your user name and password</a> instead."),
                "text/html");
        }

        // ---------- sign out ----------

        /// <summary>
        /// The end of a browser session: ends every session of the account, clears this
        /// browser's session and, over HTTPS, writes the sign-in and signed-out markers, then
        /// names the sign-in page as the next place to go.
        /// </summary>
        [HttpPost]
        public ActionResult Out()
        {
            // A plain cross-site form post can't add a custom header, so this header marks a
            // request made by the page's own script.
            if (Request.Headers["X-Pulse"] != "1")
            {
                Response.StatusCode = 403;
                return Json(new { ok = false, error = "Missing X-Pulse header." });
            }

            var held = HttpContext.Items["pulse.auth.ticket"] as SessionTicket;
            if (held != null)
            {
                SessionAuth.EndAllSessions(held.UserSid);
                Audit("SignOut", held.Name, true, "signed out; every session of this account ended", true);
            }

            SessionAuth.ClearSession(HttpContext);
            if (Request.IsSecureConnection)
            {
                SessionAuth.WriteMarker(HttpContext, "PulseSignIn");
                SessionAuth.WriteSignedOut(HttpContext);
            }

            // sso=0 keeps Index from treating this browser as still signed in.
            return Json(new { ok = true, redirect = Url.Action("Index", "SignIn", new { sso = "0" }) });
        }

        /// <summary>
        /// "Log out everywhere": ends every session this account holds, not just the one it was
        /// clicked in. This browser's own session is cleared here as well when it has one.
        /// </summary>
        [HttpPost]
        public ActionResult OutEverywhere()
        {
            if (Request.Headers["X-Pulse"] != "1")
            {
                Response.StatusCode = 403;
                return Json(new { ok = false, error = "Missing X-Pulse header." });
            }

            WindowsIdentity provenWho = User != null ? User.Identity as WindowsIdentity : null;
            if (provenWho == null || !provenWho.IsAuthenticated || provenWho.IsAnonymous
                || provenWho.User == null)
            {
                // No verified identity to end: ask the browser to sign in, or refuse.
                if (SessionAuth.AskToSignIn(HttpContext)) { return new EmptyResult(); }
                return new HttpUnauthorizedResult();
            }

            // The account comes from the request's Windows identity, not from a session ticket.
            SessionAuth.EndAllSessions(provenWho.User.Value);
            Audit("SignOut", provenWho.Name, true, "signed out of every browser (from /Access)", true);

            bool held = SessionAuth.Method(HttpContext) == "session";
            if (held)
            {
                SessionAuth.ClearSession(HttpContext);
                SessionAuth.WriteMarker(HttpContext, "PulseSignIn");
                SessionAuth.WriteSignedOut(HttpContext);
            }

            return Json(new
            {
                ok = true,
                // The sign-in page only when THIS browser held a session; otherwise the client
                // stays where it is.
                redirect = held ? Url.Action("Index", "SignIn", new { sso = "0" }) : null
            });
        }

        // ---------- rendering ----------

        private ActionResult Page(string returnUrl, string username, string error)
        {
            ViewBag.ReturnUrl = SafeReturn(returnUrl);
            ViewBag.Username = username ?? "";
            ViewBag.Error = error ?? "";
            ViewBag.Https = Request.IsSecureConnection;
            ViewBag.SiteName = SafeSetting("Site.Name", "SCOM Pulse");
            ViewBag.Refused = HttpContext.Items["pulse.auth.refused"] as string ?? "";
            ViewBag.Csrf = Request.IsSecureConnection ? NewCsrf() : "";
            if (error.Length > 0) { Response.StatusCode = 200; }
            return View("Index");
        }

        private string SafeReturn(string raw) { return SessionAuth.SafeReturnUrl(Request.ApplicationPath, raw); }

        private string Target(string returnUrl)
        {
            string to = SafeReturn(returnUrl);
            // An empty or rejected returnUrl sends the browser to the site root.
            return to.Length > 0 ? to : Url.Content("~/");
        }

        /// <summary>
        /// Origin when present, else Referer: some browsers present no Origin on a top-level
        /// form post.
        /// </summary>
        private bool SameOrigin()
        {
            // Unlike SameOriginIfSent, a post with neither Origin nor Referer fails here.
            string site = Request.Url.Scheme + "://" + Request.Url.Authority;
            string origin = Request.Headers["Origin"];
            if (!string.IsNullOrEmpty(origin))
            {
                return string.Equals(origin, site, StringComparison.OrdinalIgnoreCase);
            }
            string referer = Request.Headers["Referer"];
            return !string.IsNullOrEmpty(referer)
                && (referer.Equals(site, StringComparison.OrdinalIgnoreCase)
                    || referer.StartsWith(site + "/", StringComparison.OrdinalIgnoreCase));
        }

        // ---------- double submission ----------

        private string NewCsrf()
        {
            // The value is 24 bytes from a cryptographic generator, encoded for the cookie and the
            // form field alike.
            byte[] bytes = new byte[24];
            string value;
            using (var rng = new RNGCryptoServiceProvider()) { rng.GetBytes(bytes); }
            value = SessionToken.B64(bytes);
            // For example, ApplicationPath "/" gives "/SignIn", and "/pulse/" gives
            // "/pulse/SignIn".
            string path = (Request.ApplicationPath ?? "/").TrimEnd('/') + "/SignIn";
            Response.AppendHeader("Set-Cookie", CsrfCookie + "=" + value + "; Path=" + path + "; Secure; HttpOnly; SameSite=Strict");
            return value;
        }

        private bool CsrfMatches(string posted)
        {
            HttpCookie cookie = Request.Cookies[CsrfCookie];
            // Without the empty checks, an empty cookie and an empty field would compare equal.
            if (cookie == null || string.IsNullOrEmpty(cookie.Value) || string.IsNullOrEmpty(posted)) { return false; }
            byte[] a = Encoding.ASCII.GetBytes(cookie.Value), b = Encoding.ASCII.GetBytes(posted);
            if (a.Length != b.Length) { return false; }
            // Every byte is compared whatever the first difference, so the time taken doesn't show
            // where the values part. Only a length difference returns early.
            int diff = 0;
            for (int i = 0; i < a.Length; i++) { diff |= a[i] ^ b[i]; }
            return diff == 0;
        }

        private void Expire(string name)
        {
            string path = (Request.ApplicationPath ?? "/").TrimEnd('/') + "/SignIn";
            // The path must match the one NewCsrf wrote, or the browser keeps the cookie. The 1970
            // expiry makes it drop the cookie at once.
            Response.AppendHeader("Set-Cookie", name + "=; Path=" + path + "; Secure; HttpOnly; SameSite=Strict; Expires=Thu, 01 Jan 1970 00:00:00 GMT");
        }

        /// <summary>
        /// Only the sign-in page's title wanted the settings database, and a sign-in page that
        /// fails to open because the settings could not be read is worse than one that does not
        /// name the server. Whatever the reason the title could not be read, the page still opens.
        /// </summary>
        private static string SafeSetting(string key, string dflt)
        {
            try { return SettingsRepository.Get(key, dflt); }
            catch { return dflt; }
        }

        // ---------- audit ----------

        /// <summary>
        /// Sign-in and sign-out are recorded in the same Actions table as management changes, so
        /// who signed in is one query. A name that is not proven is recorded as anonymous.
        /// </summary>
        private void Audit(string type, string who, bool ok, string result, bool proven = true)
        {
            string name = (who ?? "").Trim();
            // Names are capped at 256 characters and user agents at 200 before they are stored.
            if (name.Length > 256) { name = name.Substring(0, 256); }
            try
            {
                ActionRepository.Record(type, "", name,
                    PulseJson.Serialize(new
                    {
                        ip = ShareThrottle.ClientAddress(HttpContext),
                        ua = (Request.UserAgent ?? "").Length > 200 ? Request.UserAgent.Substring(0, 200) : (Request.UserAgent ?? "")
                    }),
                    proven && name.Length > 0 ? name : "anonymous", ok, result);
            }
            catch { }
        }

        private static string Plain(string title, string bodyHtml)
        {
            return "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">" +
                   "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
                   "<title>" + HttpUtility.HtmlEncode(title) + " · SCOM Pulse</title>" +
                   "<style>:root{color-scheme:light dark}body{margin:0;font:15px/1.5 -apple-system,'Segoe UI',sans-serif;" +
                   "min-height:100vh;display:flex;align-items:center;justify-content:center;background:#f6f7f9;color:#121721}" +
                   "@media (prefers-color-scheme:dark){body{background:#12151a;color:#e6eaf1}}" +
                   "main{max-width:460px;padding:32px}h1{font-size:19px;margin:0 0 8px}a{color:#5b74e8}</style></head>" +
                   "<body><main><h1>" + HttpUtility.HtmlEncode(title) + "</h1><p>" + bodyHtml + "</p></main></body></html>";
        }
    }
}
