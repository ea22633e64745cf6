using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;
using Pulse.Data;

namespace Pulse.Web.Infrastructure
{
    // Browser sessions that outlive Kerberos, without ever falling open.
    //
    // The browser holds only an opaque, signed, encrypted handle into a
    // server-side session that carries the Windows identity. Every request
    // re-reads the directory and the settings, so removing the account or
    // changing the policy takes effect on the next request.
    //
    // Any doubt is treated as no session: the person is asked, not admitted.
    public static class SessionAuth
    {
        // Names are shared with the forms login and the JavaScript; renaming any
        // of them is a contract change.
        public const string MarkerCookie   = "PulseSignIn";
        public const string NativeCookie   = "PulseNative";
        public const string SignedOutCookie= "PulseSignedOut";
        public const string ClientHeader   = "X-Pulse-Client";
        public const string SignInHeader   = "X-Pulse-SignIn";
        public const string AccountHeader  = "X-Pulse-Account";
        public const string ItemMethod     = "pulse.auth.method";
        public const string ItemTicket     = "pulse.auth.ticket";
        public const string ItemNative     = "pulse.auth.native";
        public const string ItemMarker     = "pulse.auth.marker";
        public const string ItemEpoch      = "pulse.auth.epoch";

        public const string ModeOff            = "off";
        public const string ModePage           = "page";
        public const string ModeWindows        = "windows";
        public const int    MarkerSlackDays    = 30;

        // ------------------------------------------------------------------
        // The decision. Runs in OnPostAuthenticate, after Windows has had its
        // chance to authenticate silently.
        // ------------------------------------------------------------------
        public static void OnPostAuthenticate(HttpContext context)
        {
            Decide(new HttpContextWrapper(context), context.User,
                   p => Install(context, p));
        }

        // Kept apart from the HttpContext so the decision can be walked through
        // without a live request.
        internal static void Decide(HttpContextBase ctx,
                                    IPrincipal user,
                                    Action<IPrincipal> install)
        {
            var req = ctx.Request;

            WindowsIdentity native = NativeIdentity(user);
            // Recorded even on plain HTTP, before any other check.
            if (native != null) ctx.Items[ItemNative] = native.Name;

            // Plain HTTP has no secure cookies, so there is nothing here to
            // classify or repair.
            if (!req.IsSecureConnection) return;

            // Turned off means this branch does nothing beyond refusing a page
            // drawn for a different account than the native one.
            if (!IsOn())
            {
                if (native != null
                    && !IsPublicAsset(req)
                    && PageAccountDiffers(req, native.Name))
                {
                    SignInRequired(ctx);
                }
                return;
            }

            // Stamped before use so issuing can be sure the policy did not
            // change in between.
            ctx.Items[ItemEpoch] = GlobalEpoch();

            // Public assets and the probe skip everything below, including the canonical redirect.
            if (IsPublicAsset(req)) return;
            if (IsProbePath(AppPath(req))) return;

            // Only the ordinary spelling of the application path may remain.
            string canonical = CanonicalAppUrl(req.ApplicationPath, req.RawUrl);
            // Only GET and HEAD page loads are redirected. Script fetches and other methods go on
            // with the spelling they used.
            if (canonical != null && IsGet(req)
                && Classify(req) != RequestKind.AppFetch)
            {
                ctx.Response.Redirect(canonical, false);
                ctx.ApplicationInstance.CompleteRequest();
                return;
            }

            string path = AppPath(req);
            bool isSignIn  = IsSignInPath(path);
            bool windowsSignIn = path.Equals("/SignIn/Windows", StringComparison.OrdinalIgnoreCase);

            if (req.Cookies[MarkerCookie] != null)
                ctx.Items[ItemMarker] = true;

            var session = req.Cookies["PulseSession"];
            if (session != null)
            {
                SessionTicket ticket = null;
                string why;
                WindowsIdentity proven;
                try
                {
                    proven = Restorer(session.Value, out ticket, out why);
                }
                catch (Exception ex)
                {
                    proven = null;
                    // Any failure to check counts as no session. Only the exception type goes into
                    // the reason.
                    why = "the session could not be checked (" + ex.GetType().Name + ")";
                }

                if (proven != null)
                {
                    // The page may have been drawn as one account and left
                    // running while another is signed in.
                    if (PageAccountDiffers(req, proven.Name))
                    {
                        // The restored identity is not installed, so it is disposed here.
                        proven.Dispose();
                        SignInRequired(ctx);
                        return;
                    }
                    install(new WindowsPrincipal(proven));
                    ctx.Items[ItemMethod] = "session";
                    ctx.Items[ItemTicket] = ticket;
                    int idleDays = SessionPolicy.IdleDays();
                    // A sliding renewal rewrites both cookies and replaces the ticket item with
                    // the new ticket.
                    if (SessionPolicy.ShouldRenew(ticket, SessionToken.Now(), idleDays))
                    {
                        SessionTicket slid = SessionPolicy.Renew(ticket, SessionToken.Now(), idleDays);
                        WriteSession(ctx, slid);
                        ctx.Items[ItemTicket] = slid;
                    }
                    return;
                }

                // Refuse writes the marker, so Unknown below sees the browser as signed out and
                // sends it to the sign-in page rather than to a Windows challenge.
                Refuse(ctx, install, why);

                // A session that has ended under a person who is still signed
                // into their workstation: the Windows sign-in path may use the
                // native identity.
                if (windowsSignIn && native != null)
                {
                    // The native principal, not the ended session, signs the person in through the
                    // Windows path.
                    install(user);
                    ctx.Items[ItemMethod] = ModeWindows;
                    return;
                }
                Unknown(ctx, path, isSignIn);
                return;
            }

            if (native != null)
            {
                // The marker outranks a live Windows sign-in. Only the Windows sign-in path may
                // take the native identity while it is present.
                if (HasMarker(ctx) && !windowsSignIn)
                {
                    // They asked not to be signed back in.
                    install(Anonymous());
                    Unknown(ctx, path, isSignIn);
                    return;
                }

                if (PageAccountDiffers(req, native.Name))
                {
                    SignInRequired(ctx);
                    return;
                }

                ctx.Items[ItemMethod] = ModeWindows;

                // Offered only outside the sign-in pages and only to a request
                // that has not already been refused the upgrade.
                if (!isSignIn && req.Cookies[NativeCookie] == null)
                {
                    RequestKind kind = Classify(req);
                    if (kind == RequestKind.Navigation || kind == RequestKind.AppFetch)
                    {
                        Upgrader(ctx, native, install);
                    }
                }
                return;
            }

            Unknown(ctx, path, isSignIn);
        }

        // Ends the session without asking for a name and without stopping the
        // request.
        public static void Refuse(HttpContext context, string why)
        {
            Refuse(new HttpContextWrapper(context),
                   p => Install(context, p), why);
        }

        internal static void Refuse(HttpContextBase ctx,
                                    Action<IPrincipal> install,
                                    string why)
        {
            ClearSession(ctx);
            WriteMarker(ctx, MarkerCookie);
            ctx.Items[ItemMarker] = true;
            // A missing reason is stored as an empty string.
            ctx.Items["pulse.auth.refused"] = why ?? "";
            install(Anonymous());
        }

        // ------------------------------------------------------------------
        // A native Windows sign-in may become a remembered session.
        // ------------------------------------------------------------------
        private static void Upgrade(HttpContextBase ctx, WindowsIdentity native, Action<IPrincipal> install)
        {
            bool settled;
            string problem;
            // A failure while preparing counts as unsettled, so it leads to the native-cookie
            // branch, never to anonymous.
            try { problem = SessionProblem(native, out settled); }
            catch (Exception ex) { settled = false; problem = "the session could not be prepared (" + ex.GetType().Name + ")"; }

            if (problem == null)
            {
                Issue(ctx, native, "sso", true);
                return;
            }

            // A definitive answer from the directory: the person is treated
            // as anonymous. Otherwise the failure is remembered for this
            // browser and logged.
            if (settled)
            {
                // Clears the "windows" method set before the upgrade, so nothing reports a sign-in
                // for this request.
                ctx.Items.Remove(ItemMethod);
                install(Anonymous());
                Unknown(ctx, AppPath(ctx.Request), false);
            }
            else
            {
                // A directory that gave no answer is not held against the person. Windows sign-in
                // continues, and this browser stops being offered the upgrade.
                WriteMarker(ctx, NativeCookie);
                LogCapability(native.Name, problem);
            }
        }

        // ------------------------------------------------------------------
        // Any exception thrown during the decision must leave the request
        // with no identity.
        // ------------------------------------------------------------------
        public static void FailClosed(HttpContext context)
        {
            FailClosed(new HttpContextWrapper(context),
                       p => Install(context, p));
        }

        internal static void FailClosed(HttpContextBase ctx,
                                        Action<IPrincipal> install)
        {
            try
            {
                // The same exemptions as Decide. These requests end anonymous with no further
                // answer.
                if (!ctx.Request.IsSecureConnection || !IsOn()
                    || IsPublicAsset(ctx.Request) || IsProbePath(AppPath(ctx.Request)))
                {
                    install(Anonymous());
                    return;
                }
                // A session cookie that was present when the decision threw is ended and the
                // marker is written, as in Decide.
                if (ctx.Request.Cookies["PulseSession"] != null)
                    Refuse(ctx, install, "the session could not be checked");
                else
                    install(Anonymous());

                // Removes items Decide may have set before it threw, so Method reports nothing.
                ctx.Items.Remove(ItemMethod);
                ctx.Items.Remove(ItemTicket);
                string path = AppPath(ctx.Request);
                Unknown(ctx, path, IsSignInPath(path));
            }
            catch { install(Anonymous()); }
        }

        // The request item as well as the cookie, so a marker written during
        // this request counts too.
        private static bool HasMarker(HttpContextBase ctx)
        {
            return ctx.Items[ItemMarker] != null || ctx.Request.Cookies[MarkerCookie] != null;
        }

        private static bool PageAccountDiffers(HttpRequestBase req, string resolvedName)
        {
            return PageAccountDiffers(req.Headers[AccountHeader], resolvedName);
        }

        // The header is taken to be URL-encoded, by the same convention as the
        // query string it copies.
        public static bool PageAccountDiffers(string header, string resolvedName)
        {
            // A request without the header does not claim an account, so it never counts as
            // differing.
            if (string.IsNullOrEmpty(header)) return false;
            string asked;
            try
            {
                // HttpUtility's decoder rather than Uri.UnescapeDataString:
                // the latter does not turn a plus into a space. Invalid UTF-8
                // or a stray percent sign counts as a different account.
                byte[] raw = HttpUtility.UrlDecodeToBytes(header.Trim());
                // The second argument makes invalid UTF-8 throw, which the catch turns into a
                // different account.
                asked = new System.Text.UTF8Encoding(false, true).GetString(raw);
                // UrlDecodeToBytes keeps a percent sign that is not followed by two hex digits
                // instead of failing, so it is looked for in the raw header and treated as a
                // different account.
                if (System.Text.RegularExpressions.Regex.IsMatch(
                    header, @"%(?![0-9A-Fa-f]{2})")) return true;
            }
            catch { return true; }
            // A null resolved name is compared as "".
            return !string.Equals(asked, resolvedName ?? "", StringComparison.OrdinalIgnoreCase);
        }

        private static void Unknown(HttpContextBase ctx, string path, bool isSignIn)
        {
            // The sign-in pages and share links answer for themselves.
            if (isSignIn || IsSharePath(path)) return;

            var kind = Classify(ctx.Request);
            bool marked = HasMarker(ctx);

            // A signed-out browser asking for a page with GET is sent to sign in.
            if (marked && kind == RequestKind.Other && IsGet(ctx.Request))
                kind = RequestKind.Navigation;

            // A browser that has not signed out, and either failed an upgrade before or runs under
            // Windows mode, is expected to answer a Windows challenge. For a fetch nothing is
            // written here, and the request goes on anonymous.
            bool expectsChallenge = !marked
                && (ctx.Request.Cookies[NativeCookie] != null
                    || SignInMode() == ModeWindows);

            if (kind == RequestKind.AppFetch)
            {
                if (!expectsChallenge) SignInRequired(ctx);
                return;
            }

            if (kind == RequestKind.Navigation)
            {
                if (expectsChallenge)
                {
                    ChallengeWithForm(ctx);
                    return;
                }
                ctx.Response.Redirect(SignInUrl(ctx.Request, ctx.Request.RawUrl, false), false);
                ctx.ApplicationInstance.CompleteRequest();
                return;
            }
        }

        // ------------------------------------------------------------------
        // The gate's view of the same decision. Returns false when the request
        // is not being given an answer.
        // ------------------------------------------------------------------
        public static bool AskToSignIn(HttpContextBase ctx)
        {
            if (!ctx.Request.IsSecureConnection || !IsOn()) return false;

            var kind = Classify(ctx.Request);
            bool marked = HasMarker(ctx);

            if (marked && kind == RequestKind.Other && IsGet(ctx.Request))
                kind = RequestKind.Navigation;

            bool expectsChallenge = !marked
                && (ctx.Request.Cookies[NativeCookie] != null
                    || SignInMode() == ModeWindows);

            // The same rules as Unknown, except that a request expecting a Windows challenge gets
            // false here rather than the form 401.
            if (kind == RequestKind.AppFetch && !expectsChallenge)
            {
                SignInRequired(ctx);
                return true;
            }

            if (kind == RequestKind.Navigation && !expectsChallenge)
            {
                ctx.Response.Redirect(SignInUrl(ctx.Request, ctx.Request.RawUrl, false), false);
                ctx.ApplicationInstance.CompleteRequest();
                return true;
            }
            return false;
        }

        private static bool IsGet(HttpRequestBase req)
        {
            // HEAD is treated like GET.
            return req.HttpMethod == "GET" || req.HttpMethod == "HEAD";
        }

        // ------------------------------------------------------------------
        // Tells the administrator why long-lived sessions cannot be offered.
        // Rate-limited in the cache because the condition repeats on every
        // request.
        // ------------------------------------------------------------------
        public static void LogCapability(string who, string problem)
        {
            try
            {
                string key = "pulse.signin.capability";
                // At most one entry per ten minutes per process, whoever the account is.
                if (HttpRuntime.Cache[key] != null) return;
                HttpRuntime.Cache.Insert(key, "1", null,
                    DateTime.UtcNow.AddMinutes(10), System.Web.Caching.Cache.NoSlidingExpiration);

                System.Diagnostics.EventLog.WriteEntry(
                    "SCOM Pulse",
                    "SCOM Pulse could not start a long-lived browser session for " + who + ": " + problem +
                    ". The person can still use Windows sign-in. Long-lived sessions need the web site's" +
                    " application pool identity to read the account in Active Directory and to obtain a" +
                    " Windows token for it (Kerberos S4U).",
                    System.Diagnostics.EventLogEntryType.Warning, 42);
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // The read that decides a session, re-taken on every request.
        // ------------------------------------------------------------------
        public static WindowsIdentity Restore(string raw, out SessionTicket ticket, out string why)
        {
            ticket = SessionToken.Unprotect(raw, SessionToken.Key);
            if (ticket == null) { why = "the session cookie is not one this server wrote"; return null; }

            SessionVerdict v = SessionPolicy.Judge(
                ticket, SessionToken.Now(), GlobalEpoch(), UserEpoch(ticket.UserSid));
            if (v != SessionVerdict.Valid) { why = "the session is " + v.ToString().ToLowerInvariant(); return null; }

            AccountState account;
            string problem;
            if (AccountCheck.Check(ticket.UserSid, ticket.Issued, out account, out problem) != AccountVerdict.Ok)
            {
                // A failed account check also drops any cached token for that SID.
                TokenCache.Forget(ticket.UserSid);
                why = problem;
                return null;
            }

            string upn = account.Upn;
            WindowsIdentity proven = TokenCache.Acquire(ticket.UserSid,
                () => string.IsNullOrEmpty(upn) ? null : new WindowsIdentity(upn));
            why = proven == null ? "the account's Windows token could not be obtained" : null;
            return proven;
        }

        // ------------------------------------------------------------------
        // Whether a session can be offered at all. `definitive` is set only
        // when the directory gave a rejecting answer rather than no answer.
        // ------------------------------------------------------------------
        public static string SessionProblem(WindowsIdentity proven, out bool definitive)
        {
            return SessionProblem(proven, SessionToken.Now(), out definitive);
        }

        public static string SessionProblem(WindowsIdentity proven, long provenAt,
                                            out bool definitive)
        {
            definitive = false;
            // Local accounts are turned away before any directory lookup, and never definitively.
            if (PasswordLogon.IsLocalAccount(proven))
                return "local accounts use Windows sign-in only";

            string sid = proven.User.Value;
            AccountState account;
            string problem;
            switch (AccountCheck.Check(sid, provenAt, out account, out problem))
            {
                case AccountVerdict.Rejected:
                    definitive = true;
                    return problem;
                case AccountVerdict.Unavailable:
                    return problem;
            }

            // The name Restore will impersonate by, resolved the same way it
            // resolves it, so this cannot pass where Restore would fail.
            string upn = account.Upn;
            if (string.IsNullOrEmpty(upn)) return "the account has no name to restore it by";

            // The token obtained by name must be for the same account.
            try
            {
                // The token obtained by name is used only to compare SIDs and is disposed straight
                // away.
                using (WindowsIdentity test = new WindowsIdentity(upn))
                {
                    if (test.User == null || test.User.Value != sid)
                        return "the account's Windows token could not be obtained for " + upn;
                }
            }
            catch (Exception ex)
            {
                // The exception text becomes part of the problem, which LogCapability writes to
                // the event log.
                return "this server cannot obtain Windows tokens for " + upn
                    + " (" + ex.Message.Trim() + ")";
            }

            return null;
        }

        // ------------------------------------------------------------------
        // Issuing takes the lock the epoch changes hold, so a ticket cannot
        // carry an epoch that a reset has just replaced.
        // ------------------------------------------------------------------
        public static SessionTicket Issue(HttpContextBase ctx, WindowsIdentity proven, string method, bool persist)
        {
            string sid = proven.User.Value;
            var read = ctx.Items[ItemEpoch] as long?;
            SessionTicket t;
            // Increments of both epochs happen under this same lock, so the check and the New that
            // follows cannot straddle a reset.
            lock (EpochLock)
            {
                // Decide stamps the epoch only on HTTPS with sign-in on, so a missing stamp
                // refuses to issue. Comparing it under EpochLock means an EndEverySession that ran
                // between the decision and now makes this return null rather than issue a ticket
                // for the old epoch.
                if (!IsOn() || read == null || GlobalEpoch() != read.Value) return null;
                t = SessionPolicy.New(sid, proven.Name, method, persist,
                    SessionToken.Now(), SessionPolicy.IdleDays(), SessionPolicy.AbsoluteDays(),
                    read.Value, UserEpoch(sid));
            }
            // Seeded after the lock is released, and only once a ticket exists.
            TokenCache.Seed(sid, proven);
            WriteSession(ctx, t);
            // Once a session is written, the earlier upgrade failure no longer applies.
            Expire(ctx, NativeCookie);
            return t;
        }

        // Automatic sign-in already has a Windows identity and the two epochs
        // read at the decision.
        public static SessionTicket IssueAutomatic(HttpContextBase ctx, WindowsIdentity proven, long provenAt,
                                                   long globalEpoch, long userEpoch)
        {
            string sid = proven.User.Value;
            SessionTicket t;
            lock (EpochLock)
            {
                if (!IsOn() || GlobalEpoch() != globalEpoch || UserEpoch(sid) != userEpoch)
                    return null;
                t = SessionPolicy.New(sid, proven.Name, "sso", true,
                    SessionToken.Now(), SessionPolicy.IdleDays(), SessionPolicy.AbsoluteDays(),
                    globalEpoch, userEpoch);
                // Restore passes Issued to AccountCheck, so a ticket from automatic sign-in is
                // measured from the earlier of the proof and the issue, never from a moment after
                // the proof.
                t.Issued = Math.Min(provenAt, t.Renewed);
            }
            TokenCache.Seed(sid, proven);
            WriteSession(ctx, t);
            Expire(ctx, NativeCookie);
            return t;
        }

        public static long GlobalEpoch()
        {
            long v;
            // An unparseable setting counts as epoch 0.
            return long.TryParse(SettingsRepository.Get("Auth.SessionEpoch", "0"), out v) ? v : 0;
        }

        public static long UserEpoch(string userSid)
        {
            KeyValuePair<long, DateTime> entry;
            DateTime now = DateTime.UtcNow;
            // A cached per-user epoch is reused for up to five seconds. EndAllSessions replaces it
            // at once in this process.
            if (UserEpochs.TryGetValue(userSid, out entry) && now - entry.Value < UserEpochTtl) return entry.Key;
            // An unparseable or absent preference counts as epoch 0. The read and the cache write
            // hold the lock EndAllSessions holds, so a stale read cannot overwrite its new epoch.
            long v;
            lock (EpochLock)
            {
                long.TryParse(UserRepository.GetPref(userSid, "auth.epoch", "0"), out v);
                UserEpochs[userSid] = new KeyValuePair<long, DateTime>(v, now);
            }
            return v;
        }

        public static void EndAllSessions(string userSid)
        {
            lock (EpochLock)
            {
                // One preference, read then written, under the same lock that
                // issuing holds.
                long v;
                long.TryParse(UserRepository.GetPref(userSid, "auth.epoch", "0"), out v);
                v++;
                UserRepository.SetPref(userSid, "auth.epoch", v.ToString());
                // Refreshes this process's cache so the ended sessions are refused on the very
                // next request here.
                UserEpochs[userSid] = new KeyValuePair<long, DateTime>(v, DateTime.UtcNow);
            }
            // Drops the cached token so no restored session reuses it.
            TokenCache.Forget(userSid);
        }

        public static long EndEverySession()
        {
            // Null values: the increment is saved on its own rather than as part of a larger save.
            lock (EpochLock) { return SettingsRepository.Increment("Auth.SessionEpoch", (IDictionary<string, string>)null); }
        }

        // Ends every session as part of a larger settings save.
        public static void SaveEndingEverySession(IDictionary<string, string> values)
        {
            lock (EpochLock)
            {
                // The incremented epoch is written into the values being saved, so the save and
                // the reset are one write under the lock.
                values["Auth.SessionEpoch"] =
                    SettingsRepository.Increment("Auth.SessionEpoch", values).ToString();
            }
        }

        // A stored value the server does not recognise counts as off.
        public static string NormalizeMode(string stored)
        {
            // Compared case-sensitively, so "Page" counts as off.
            return stored == ModePage || stored == ModeWindows ? stored : ModeOff;
        }

        public static string SignInMode()
        {
            try
            {
                return NormalizeMode(SettingsRepository.Get("Auth.SignInMode", ModeOff));
            }
            catch { return ModeOff; }
        }

        public static bool IsOn()
        {
            return SignInMode() != ModeOff;
        }

        // ------------------------------------------------------------------
        // How a request is to be answered, read from what the browser says
        // about itself.
        // ------------------------------------------------------------------
        public static RequestKind Classify(HttpRequestBase req)
        {
            return Classify(req.HttpMethod,
                req.Headers[ClientHeader],
                req.Headers["Accept"],
                req.Headers["Sec-Fetch-Mode"],
                req.Headers["Sec-Fetch-Dest"]);
        }

        public static RequestKind Classify(string method, string client,
            string accept, string fetchMode, string fetchDest)
        {
            // The client header marks the application's own script fetches, whatever else they
            // send.
            if (client == "1") return RequestKind.AppFetch;

            // Checked before the method so a POST from a frame is still named
            // as embedded.
            string dest = (fetchDest ?? "").Trim().ToLowerInvariant();
            if (dest == "iframe" || dest == "frame" || dest == "embed" || dest == "object")
                return RequestKind.Embedded;

            bool get  = string.Equals(method, "GET",  StringComparison.OrdinalIgnoreCase);
            bool head = string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase);
            if (!get && !head) return RequestKind.Other;

            // Fetch Metadata (https://www.w3.org/TR/fetch-metadata/).
            if (string.Equals((fetchMode ?? "").Trim(), "navigate", StringComparison.OrdinalIgnoreCase))
                return RequestKind.Navigation;

            // A browser old enough not to send Fetch Metadata at all.
            if ((accept ?? "").IndexOf("text/html", StringComparison.OrdinalIgnoreCase) >= 0)
                return RequestKind.Navigation;

            // Any other GET or HEAD, such as an image or an unmarked fetch, is neither a page nor
            // an app fetch.
            return RequestKind.Other;
        }

        // ------------------------------------------------------------------
        // What a fetcher is given instead of a WWW-Authenticate challenge.
        // ------------------------------------------------------------------
        public static void SignInRequired(HttpContextBase ctx)
        {
            var resp = ctx.Response;
            resp.Clear();
            resp.StatusCode = 403;
            resp.TrySkipIisCustomErrors = true;
            resp.Cache.SetCacheability(HttpCacheability.NoCache);
            resp.Cache.SetNoStore();
            // The header and the signInRequired flag let the script tell an ended session from
            // another 403.
            resp.AppendHeader(SignInHeader, "required");
            resp.ContentType = "application/json; charset=utf-8";
            resp.Write("{\"ok\":false,\"error\":\"Your session has ended. Sign in again.\",\"signInRequired\":true}");
            ctx.ApplicationInstance.CompleteRequest();
        }

        // ------------------------------------------------------------------
        // A 401 whose body sends the person on to the forms sign-in.
        // ------------------------------------------------------------------
        public static void ChallengeWithForm(HttpContextBase ctx)
        {
            var resp = ctx.Response;
            resp.Clear();
            resp.StatusCode = 401;
            resp.TrySkipIisCustomErrors = true;
            resp.Cache.SetCacheability(HttpCacheability.NoCache);
            resp.Cache.SetNoStore();
            resp.ContentType = "text/html; charset=utf-8";
            // Encoded because the URL sits in both the refresh meta and the link attribute.
            string url = HttpUtility.HtmlAttributeEncode(SignInUrl(ctx.Request, ctx.Request.RawUrl, true));
            resp.Write("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">"
                + "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">"
                + "<title>Sign in · SCOM Pulse</title>"
                + "<meta http-equiv=\"refresh\" content=\"0;url=" + url + "\">"
                + "<style>:root{color-scheme:light dark}body{font:15px/1.5 -apple-system,'Segoe UI',sans-serif;display:flex;min-height:90vh;align-items:center;justify-content:center}</style>"
                + "</head><body><p>Windows sign-in didn't complete in this browser. <a href=\"" + url
                + "\">Sign in with your user name and password</a>.</p></body></html>");
            ctx.ApplicationInstance.CompleteRequest();
        }

        // ------------------------------------------------------------------
        // Writing, and the path rules that keep the markers working.
        // ------------------------------------------------------------------

        public static void WriteSession(HttpContextBase ctx, SessionTicket t)
        {
            // The session cookie is persistent only when the ticket asks for
            // it. The marker lives a month past the session's outer edge.
            SetCookie(ctx, "PulseSession", SessionToken.Protect(t, SessionToken.Key),
                      t.Persist ? (DateTime?)DateTimeOffset.FromUnixTimeSeconds(t.Expires).UtcDateTime
                                : null);
            // The marker value comes from the SID. It outlives the session's absolute end by 30
            // days.
            SetCookie(ctx, MarkerCookie, AutoSignIn.MarkerValue(t.UserSid),
                      DateTimeOffset.FromUnixTimeSeconds(t.Absolute).UtcDateTime.AddDays(MarkerSlackDays));
        }

        public static void ClearSession(HttpContextBase ctx)
        {
            Expire(ctx, "PulseSession");
        }

        public static void WriteMarker(HttpContextBase ctx, string name)
        {
            // A valid existing marker value is kept rather than replaced.
            string value = "1";
            if (name == MarkerCookie)
            {
                var existing = ctx.Request.Cookies[MarkerCookie];
                // Keeps a marker value AutoSignIn recognises rather than overwriting it with "1".
                if (existing != null && AutoSignIn.IsMarkerValue(existing.Value)) value = existing.Value;
            }
            // NativeCookie lasts only for the browser session. Other markers last 395 days.
            SetCookie(ctx, name, value,
                      name == NativeCookie ? (DateTime?)null : DateTime.UtcNow.AddDays(395));
        }

        public static void WriteSignedOut(HttpContextBase ctx)
        {
            SetCookie(ctx, SignedOutCookie, "1", null);
        }

        public static void Expire(HttpContextBase ctx, string name)
        {
            // An empty value dated 1970 makes the browser drop the cookie.
            SetCookie(ctx, name, "", Epoch);
        }

        // The cookie path, given the application path it is set relative to.
        public static string CookiePath(string applicationPath)
        {
            // "/Pulse/" gives "/Pulse". "/" and null give "/".
            string value = (applicationPath ?? "/").TrimEnd('/');
            return value.Length == 0 ? "/" : value;
        }

        private static void SetCookie(HttpContextBase ctx, string name, string value, DateTime? expiresUtc)
        {
            string path = CookiePath(ctx.Request.ApplicationPath);

            // One cookie on the wire per name and path per request.
            var pending = ctx.Items["pulse.auth.cookies"] as Dictionary<string, string>;
            if (pending == null)
                ctx.Items["pulse.auth.cookies"] = pending = new Dictionary<string, string>();

            // The key is the name and path, so a later write in the same request replaces an
            // earlier one.
            pending[name + "|" + path] = CookieHeader(name, value, path, expiresUtc);
            if (path != "/")
                pending[name + "|" + path + "/"] = CookieHeader(name, "", path + "/", Epoch);

            // Rebuilt in full: a cookie not managed here goes out untouched, in
            // the order it was going to go out in.
            var kept = (ctx.Response.Headers.GetValues("Set-Cookie") ?? new string[0])
                .Where(h => !Managed.Any(m => h.StartsWith(m + "=", StringComparison.Ordinal)))
                .ToList();
            ctx.Response.Headers.Remove("Set-Cookie");
            foreach (var header in kept.Concat(pending.Values))
                ctx.Response.AppendHeader("Set-Cookie", header);
        }

        // Secure and HttpOnly because every consumer is server-side over TLS.
        // SameSite=Lax so a link from elsewhere arrives signed in.
        internal static string CookieHeader(string name, string value, string path, DateTime? expiresUtc)
        {
            // "R" formats in RFC 1123 form without converting, which is why callers pass UTC.
            return name + "=" + value + "; Path=" + path + "; Secure; HttpOnly; SameSite=Lax"
                 + (expiresUtc == null ? "" : "; Expires=" + expiresUtc.Value.ToString("R"));
        }

        // The app-root-relative path of a request, e.g. "/CurUsage.aspx".
        public static string AppPath(HttpRequestBase req)
        {
            string rel = req.AppRelativeCurrentExecutionFilePath ?? "~/";
            // "~/CurUsage.aspx" gives "/CurUsage.aspx". A null path gives "/".
            return rel.StartsWith("~") ? rel.Substring(1) : rel;
        }

        private static bool IsSignInPath(string path)
        {
            return path.Equals("/SignIn", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/SignIn/", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsProbePath(string path)
        {
            return path.Equals("/SignIn/Probe", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/SignIn/Probe/", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSharePath(string path)
        {
            return path.Equals("/s", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/s/", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPublicAsset(HttpRequestBase req)
        {
            string path = AppPath(req);
            return path.StartsWith("/Content/", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/Scripts/", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/favicon.svg", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/Brand/Logo", StringComparison.OrdinalIgnoreCase);
        }

        // The sign-in URL that remembers where the person was going.
        public static string SignInUrl(HttpRequestBase req, string returnTo, bool formOnly = false)
        {
            string app = (req.ApplicationPath ?? "/").TrimEnd('/');
            string safe = SafeReturnUrl(req.ApplicationPath, returnTo);

            var parts = new List<string>();
            if (safe.Length > 0) parts.Add("returnUrl=" + HttpUtility.UrlEncode(safe));
            if (formOnly) parts.Add("sso=0");

            // With "/Pulse", returnTo "/Pulse/CurUsage.aspx" and formOnly gives
            // "/Pulse/SignIn?returnUrl=%2fPulse%2fCurUsage.aspx&sso=0". A refused return address
            // is left out entirely.
            return app + "/SignIn" + (parts.Count > 0 ? "?" + string.Join("&", parts) : "");
        }

        // Accepts only a root-relative path inside the application, with no
        // scheme, authority, backslash, dot segment or double encoding, and
        // not a sign-in page itself.
        public static string SafeReturnUrl(string applicationPath, string raw)
        {
            string app = (applicationPath ?? "/").TrimEnd('/');

            string input = (raw ?? "").Trim();
            // Empty input and anything over 2000 characters give "", which SignInUrl leaves out.
            if (input.Length == 0 || input.Length > 2000) return "";
            if (input.IndexOfAny(new char[]{'\\', '\r', '\n', '\t', '\0'}) >= 0) return "";
            // Single-slash paths only: a browser reads "//host/..." as another origin.
            if (!input.StartsWith("/") || input.StartsWith("//")) return "";
            if (input.Contains("://")) return "";

            // Only the part before '?' or '#' is decoded and tested. The query and fragment go
            // back unchanged inside input.
            string pathPart = input.Split(new[] { '?', '#' })[0];

            string decoded;
            try { decoded = Uri.UnescapeDataString(pathPart); }
            catch { return ""; }
            // A path that still changes when decoded again was double-encoded and is refused.
            // "%252e%252e" decodes to "%2e%2e" and then to "..", which would otherwise slip past
            // the dot-segment test.
            if (decoded != Uri.UnescapeDataString(decoded)) return "";
            if (decoded.IndexOfAny(new char[]{'\\', '\r', '\n', '\t', '\0'}) >= 0 || decoded.Contains("//")) return "";
            if (decoded.Split('/').Any(seg => seg == ".." || seg == ".")) return "";

            if (app.Length > 0
                && !decoded.Equals(app, StringComparison.OrdinalIgnoreCase)
                && !decoded.StartsWith(app + "/", StringComparison.OrdinalIgnoreCase)) return "";

            // For the root application app is "", so local is the whole decoded path.
            string local = decoded.Substring(app.Length);
            if (local.Equals("/SignIn", StringComparison.OrdinalIgnoreCase)
                || local.StartsWith("/SignIn/", StringComparison.OrdinalIgnoreCase)) return "";

            // The application path in its own spelling.
            if (app.Length > 0)
            {
                // The raw input, not the decoded one, must begin with the application path, so an
                // encoded spelling of it is refused. The prefix is then rewritten, so "/pulse/x"
                // under "/Pulse" becomes "/Pulse/x".
                if (!input.StartsWith(app, StringComparison.OrdinalIgnoreCase)) return "";
                input = app + input.Substring(app.Length);
            }
            return input;
        }

        // The address with the application path in its own spelling, or null
        // when it already has it.
        public static string CanonicalAppUrl(string applicationPath, string rawUrl)
        {
            string app = (applicationPath ?? "/").TrimEnd('/');
            string url = rawUrl ?? "";
            // Null for the root application, for a URL outside the application, and for one
            // already spelled exactly. With "/Pulse", "/pulse/CurUsage.aspx" gives
            // "/Pulse/CurUsage.aspx".
            if (app.Length == 0 || url.Length < app.Length
                || !url.StartsWith(app, StringComparison.OrdinalIgnoreCase)
                || url.StartsWith(app, StringComparison.Ordinal)) return null;
            // "/PulseX" only shares a prefix with "/Pulse" and is left alone. Only a '/', a '?' or
            // the end may follow the application path.
            if (url.Length > app.Length && url[app.Length] != '/' && url[app.Length] != '?') return null;
            return app + url.Substring(app.Length);
        }

        // The Windows identity the browser proved on its own, if any.
        public static WindowsIdentity NativeIdentity(IPrincipal p)
        {
            WindowsIdentity id = p != null ? p.Identity as WindowsIdentity : null;
            if (id == null || !id.IsAuthenticated || id.IsAnonymous || string.IsNullOrEmpty(id.Name)) return null;
            string type = id.AuthenticationType ?? "";
            // Only Negotiate, NTLM and Kerberos sign-ins count as native. Anything else is ignored
            // here.
            if (!type.Equals("Negotiate", StringComparison.OrdinalIgnoreCase)
                && !type.Equals("NTLM", StringComparison.OrdinalIgnoreCase)
                && !type.Equals("Kerberos", StringComparison.OrdinalIgnoreCase)) return null;
            return id;
        }

        private static WindowsPrincipal Anonymous()
        {
            // An anonymous Windows identity reports IsAuthenticated as false.
            return new WindowsPrincipal(WindowsIdentity.GetAnonymous());
        }

        private static void Install(HttpContext context, IPrincipal principal)
        {
            context.User = principal;
            // Both are set, so code reading either principal sees the same one.
            Thread.CurrentPrincipal = principal;
        }

        public static string Method(HttpContextBase ctx)
        {
            if (ctx == null) return "";
            return ctx.Items[ItemMethod] as string ?? "";
        }

        /// <summary>
        /// Replaceable so Decide can be walked through without a directory or a token service.
        /// </summary>
        internal static RestoreFn Restorer = Restore;

        internal static Action<HttpContextBase, WindowsIdentity, Action<IPrincipal>> Upgrader = Upgrade;

        private static readonly ConcurrentDictionary<string, KeyValuePair<long, DateTime>> UserEpochs =
            new ConcurrentDictionary<string, KeyValuePair<long, DateTime>>(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan UserEpochTtl = TimeSpan.FromSeconds(5);
        private static readonly object EpochLock = new object();
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly string[] Managed = { "PulseSession", "PulseSignIn", "PulseNative", "PulseSignedOut" };

        internal delegate WindowsIdentity RestoreFn(string raw, out SessionTicket ticket, out string why);
    }
}
