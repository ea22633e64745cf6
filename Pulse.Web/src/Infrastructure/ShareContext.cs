using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Caching;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;
using System.Web.SessionState;
using Pulse.Data;

namespace Pulse.Web.Infrastructure
{
    /// <summary>Turns a share slug into a known person (or a refusal)
    /// without going through the operator identity at all.
    ///
    /// Every outcome is handled here, at resolution time. Each refusal
    /// names its own reason, because "you are not allowed" is not the
    /// same sentence as "this link no longer exists".</summary>
    public static class ShareContext
    {
        public sealed class Outcome
        {
            /// <summary>The person to answer as, when access is granted.</summary>
            public PulseUser User;
            public ShareInfo Share;

            /// <summary>When set, the caller must respond with this instead: a
            /// challenge for a visitor who is not signed in, or a redirect to
            /// the ordinary dashboard for a Pulse user on the share's list.</summary>
            public bool Challenge;
            public string Redirect;

            public int    Status = 404;
            public string Title  = "Link not available";
            public string Message = "This shared view is not available. The link may have expired or been revoked.";
        }

        static Outcome Refuse(int status, string title, string message)
        {
            return new Outcome { Status = status, Title = title, Message = message };
        }

        public static Outcome Resolve(HttpContextBase ctx, RouteData route, bool authenticated)
        {
            var slug  = route.Values["slug"] as string;
            var token = route.Values["token"] as string;
            if (string.IsNullOrEmpty(slug))
                return Refuse(404, "Link not available", "This shared view is not available.");

            var share = ShareRepository.GetBySlug(slug);
            if (share == null)
                return Refuse(404, "Link not available",
                    "This shared view is not available. The link may have expired or been revoked.");

            // The outcome is built before the status checks, but only the challenge and redirect
            // paths return it without a User.
            var outcome = new Outcome { Share = share };

            // The order of the checks sets which reason is shown. A revoked link that is also
            // expired reads as revoked, and a paused one reads as paused.
            if (share.Status == "revoked")
                return Refuse(410, "Link revoked",
                    "This shared view has been revoked. Ask whoever gave you the link for a new one.");
            if (share.Status == "paused")
                return Refuse(423, "Link paused",
                    "This shared view is paused for the moment. Ask whoever gave you the link to resume it.");
            if (share.IsExpired)
                return Refuse(410, "Link expired",
                    "This shared view has expired. Ask whoever gave you the link for a new one.");

            // A folder share has no single dashboard, so it skips the existence check on
            // DashboardId.
            var dashboard = share.Kind == "folder" ? null : UserRepository.GetDashboard(share.DashboardId);
            if (share.Kind != "folder" && dashboard == null)
                return Refuse(404, "Link not available", "The dashboard behind this link no longer exists.");

            // An empty name stands for "not signed in"; the "link" audience never reads it.
            var visitor = authenticated ? ctx.User.Identity.Name : "";

            switch (share.Audience)
            {
                case "link":
                    // When anonymous links are turned off, a link share is refused even if its
                    // token is correct.
                    if (!SettingsRepository.GetBool("Share.AllowAnonymous", true))
                        return Refuse(404, "Link not available",
                            "Links that anyone can open are turned off on this server.");
                    // The token's shape is checked before the comparison, so malformed input never
                    // reaches TokenEquals.
                    if (share.HasToken && ShareRules.LooksLikeToken(token)
                        && ShareRules.TokenEquals(share.Token, token))
                        break;
                    // A wrong or missing token gets the same 404 as a slug that does not exist, so
                    // the link does not reveal that the share exists.
                    return Refuse(404, "Link not available",
                        "This shared view is not available. The link may have expired or been revoked.");

                case "windows":
                    // A visitor who is not signed in is asked to authenticate before membership is
                    // checked. The challenge carries no User.
                    if (!authenticated) { outcome.Challenge = true; return outcome; }
                    if (PulseController.InAny(ctx.User, visitor, share.AudienceEntries))
                        break;
                    return Refuse(403, "Not for you",
                        "This shared view is limited to specific people and groups, and your account is not among them.");

                case "pulse":
                    if (share.Kind == "folder")
                        return Refuse(404, "Link not available",
                            "A folder cannot be shared to Pulse users with their SCOM role. "
                            + "Ask whoever gave you the link to share the dashboards one by one.");
                    if (!authenticated) { outcome.Challenge = true; return outcome; }
                    if (!PulseController.InAny(ctx.User, visitor, share.AudienceEntries))
                        return Refuse(403, "Not for you",
                            "This dashboard is shared with specific SCOM Pulse users, and your account is not among them.");
                    // A Pulse user on the list lands on the dashboard itself
                    // rather than on the share's view of it.
                    outcome.Redirect = System.Web.VirtualPathUtility.ToAbsolute(
                        "~/Dashboards/View/" + share.DashboardId);
                    // The redirect path returns before CachedUser runs, so the user lands on their
                    // own dashboard under their own scope, not the publisher's.
                    return outcome;

                default:
                    return Refuse(404, "Link not available",
                        "This kind of share is not available in this release.");
            }

            // Only the "link" and "windows" audiences reach this point, so only they answer as the
            // publisher-scoped share user.
            var user = CachedUser(share);
            if (user == null)
                return Refuse(403, "Link not ready",
                    "This shared view would show everything in the management group and its publisher "
                    + "has not confirmed that. Ask them to open the share settings and confirm the scope.");

            outcome.User = user;
            return outcome;
        }

        /// <summary>A shareholder's containment, built from the scope of
        /// the PUBLISHER — not of any viewer.
        ///
        /// Everyone who opens a share gets the same answer, so it is built
        /// once per share and cached against what could change it: the
        /// share's own row and the sync that rebuilt the user roles.</summary>
        public static PulseUser CachedUser(ShareInfo share)
        {
            // Including UpdatedUtc and the role-sync stamp in the key means any edit to the share,
            // or any role rebuild, misses the old entry. The stale entry is left to expire on its
            // TTL.
            var key = "pulse.shareuser." + share.Id + "|" + share.UpdatedUtc
                + "|" + SettingsRepository.Get("Sync.UserRolesStamp", "");

            if (HttpRuntime.Cache[key] is PulseUser cached) return cached;

            var user = BuildUser(share);
            // A null build is not cached, so a scope the publisher has not acknowledged is checked
            // again on every request. It starts working as soon as the acknowledgement is saved.
            if (user != null)
                HttpRuntime.Cache.Insert(key, user, null,
                    DateTime.UtcNow.AddMinutes(Math.Max(1, SettingsRepository.GetInt("Auth.ScomRoleTtlMinutes", 15))),
                    Cache.NoSlidingExpiration);
            return user;
        }

        public static PulseUser BuildUser(ShareInfo share)
        {
            var principals = share.PublisherPrincipalList;
            // When no principals were stamped, the publisher's name is used alone, so role
            // resolution still has something to match.
            if (principals.Count == 0 && share.Publisher.Length > 0) principals.Add(share.Publisher);

            var own = share.ScopeGroupIdList;
            var user = new PulseUser
            {
                Name = "share:" + share.Id,
                ShortName = share.Slug,
                Role = PulseRole.User,
                RoleSource = "share",
                Tier = ScomTier.None,
                IsShare = true,
                ScopeSource = "share",
                ScopeBounded = true,
                ScopeClauses = new List<ScopeClause>(),
                ScopeGroupIds = new List<string>(),
                ScopeClassIds = new List<string>(),
                OwnGroupIds = new List<string>(),
                TaskIds = new HashSet<string>(),
                MatchedPrincipals = new List<string>()
            };

            if (AuthPolicy.IsBreakGlass(principals))
                user.ScopeClauses = new List<ScopeClause> { ScopeClause.Open() };
            else
            {
                // With no user roles synced at all, nothing is resolved, and the share falls
                // through to an empty clause list.
                var resolved = UserRoleRepository.Count() == 0
                    ? null : UserRoleRepository.Resolve(principals);
                if (resolved != null && resolved.HasMonitoringRole)
                    user.ScopeClauses = resolved.Clauses.ToList();
                // Otherwise nothing at all: a publisher with no SCOM role
                // cannot have one shared on their behalf.
            }

            // OwnGroupIds keeps the same list instance, while ScopeGroupIds gets a copy, so
            // changing one does not change the other.
            user.ScopeBounded = true;
            user.OwnGroupIds = own;
            user.ScopeGroupIds = own.ToList();
            // An unbounded scope stands only when the publisher acknowledged
            // sharing the whole management group.
            if (user.Scope == null && !share.WholeGroupAcknowledged) return null;
            return user;
        }

        /// <summary>One line for the share settings page, saying how wide
        /// this link actually is — which depends on the publisher's
        /// present-day SCOM role, and so is a thing to look at rather
        /// than a sentence that never changes.</summary>
        public static string Describe(ShareInfo share)
        {
            var user = CachedUser(share);
            if (user == null)
                return "nothing — the publisher's scope has changed since it was published; "
                    + "edit and save the link to republish it";
            // A null Scope only comes back when the publisher acknowledged sharing the whole
            // group. Any other null scope is refused earlier by BuildUser.
            if (user.Scope == null) return "everything in the management group";

            var parts = new List<string>();
            if (user.ScopeBounded)
            {
                if (user.ScopeClauses.Count == 0)
                    parts.Add("nothing — the publisher currently has no SCOM role");
                else if (!user.ScopeClauses.Any(c => c.IsFullyOpen))
                    parts.Add("what the publisher's " + user.ScopeClauses.Count + " SCOM role"
                        + (user.ScopeClauses.Count == 1 ? "" : "s") + " allow"
                        + (user.ScopeClauses.Count == 1 ? "s" : ""));
            }
            if (user.OwnGroupIds.Count > 0)
            {
                // At most four names are shown. With 7 groups and 4 names found, the label reads
                // "A, B, C, D and 3 more".
                var named = ObjectRepository.ByIds(user.OwnGroupIds).Select(g => g.DisplayName).Take(4).ToList();
                var label = named.Count == 0
                    ? user.OwnGroupIds.Count + " group" + (user.OwnGroupIds.Count == 1 ? "" : "s")
                    : string.Join(", ", named) + (user.OwnGroupIds.Count > named.Count
                        ? " and " + (user.OwnGroupIds.Count - named.Count) + " more" : "");
                // "narrowed to" is used when a role phrase comes before the groups, and "only"
                // when the groups are the whole description.
                parts.Add((parts.Count > 0 ? "narrowed to " : "only ") + label);
            }
            // This is reached when the clauses include a fully open one and no groups are set.
            if (parts.Count == 0) return "everything in the management group";
            return string.Join(", ", parts);
        }

        /// <summary>Records the principals of a user who publishes shares,
        /// at most once every ten minutes per user.</summary>
        public static void StampPublisher(PulseUser user, IPrincipal principal)
        {
            try
            {
                var key = "pulse.share.stamp." + user.Name.ToLowerInvariant();
                // The cache entry is inserted before the database work. A lookup or write that
                // then fails is not retried for ten minutes.
                if (HttpRuntime.Cache[key] != null) return;

                HttpRuntime.Cache.Insert(key, "1", null,
                    DateTime.UtcNow.AddMinutes(10), Cache.NoSlidingExpiration);

                // Only worth a database write for someone who actually
                // has shares.
                if (ShareRepository.ByPublisher(user.Name).Count == 0) return;

                ShareRepository.StampPublisher(user.Name,
                    PulseController.PublisherPrincipals(user, principal));
            }
            catch
            {
                /* telemetry, not a request */
            }
        }

        /// <summary>Who is arriving on a share.
        ///
        /// The name only means something for a Windows share — an anonymous
        /// link names nobody, so it is left empty.</summary>
        public static string ViewerName(HttpContextBase ctx, ShareInfo share)
        {
            if (share.Audience != "windows") return "";
            var id = ctx.User == null ? null : ctx.User.Identity;
            // A missing name on an authenticated identity is turned into an empty string, never
            // null.
            return id != null && id.IsAuthenticated ? (id.Name ?? "") : "";
        }

        public static string Agent(HttpContextBase ctx)
        {
            var ua = ctx.Request.UserAgent ?? "";
            // The order of these checks matters. Edge user agents also contain "Chrome/", and
            // Chrome's also contain "Safari/", so the more specific token is tested first.
            if (ua.IndexOf("Edg/", StringComparison.OrdinalIgnoreCase) >= 0) return "Edge";
            if (ua.IndexOf("Chrome/", StringComparison.OrdinalIgnoreCase) >= 0)
                return ua.IndexOf("Mobile", StringComparison.OrdinalIgnoreCase) >= 0 ? "Chrome (mobile)" : "Chrome";
            if (ua.IndexOf("Firefox/", StringComparison.OrdinalIgnoreCase) >= 0) return "Firefox";
            if (ua.IndexOf("Safari/", StringComparison.OrdinalIgnoreCase) >= 0)
                return ua.IndexOf("Mobile", StringComparison.OrdinalIgnoreCase) >= 0 ? "Safari (mobile)" : "Safari";
            // An empty user agent stays empty; anything that is not recognised becomes "Other".
            return ua.Length == 0 ? "" : "Other";
        }
    }

    /// <summary>Slows a share down without changing what it shows.
    /// Two separate brakes: one on how fast a share id can be asked
    /// for at all, and a harsher one on how many FAILURES a single
    /// caller can cause — so guessing is the thing that gets
    /// expensive, not reading a share that exists.</summary>
    public static class ShareThrottle
    {
        static readonly object Lock = new object();

        // ~100 requests a second for ONE share is far beyond any real
        // dashboard's refresh multiplied by the people on it, so this
        // only ever trips on abuse.
        public const int PerSharePerMinute = 6000;
        public const int FailuresPerMinute = 10;

        /// <returns>The ready-made 429 response, or null when the
        /// request may proceed.</returns>
        public static System.Web.Mvc.ActionResult Check(HttpContextBase ctx, long shareId)
        {
            // The per-caller limit is never lower than FailuresPerMinute. A setting of 0 or 5
            // still gives 10 requests a minute.
            var failLimit = Math.Max(FailuresPerMinute,
                SettingsRepository.GetInt("Share.RateLimitPerMinute", 300));

            var ip = ClientAddress(ctx);
            // The per-share bucket is bumped first. When it trips, the || stops the per-caller
            // bucket from being charged for that request.
            if (Bump("pulse.share.rate." + shareId, PerSharePerMinute)
                || Bump("pulse.share.ip." + shareId + "|" + ip, failLimit))
                return TooMany(ctx, "This shared view is being requested too quickly. Try again in a minute.");
            return null;
        }

        /// <summary>A slug that did not resolve. The per-share brake above
        /// only ever counts share ids that exist, so without this a caller
        /// walking made-up ids would never trip it. Charged to the caller
        /// rather than the id, because an id that does not exist has no
        /// bucket of its own worth keeping.</summary>
        public static void CountFailure(HttpContextBase ctx)
        {
            Bump("pulse.share.fail." + ClientAddress(ctx), FailuresPerMinute);
        }

        /// <summary>Whether the caller has caused too many failed lookups in
        /// the last minute, so a guess can be turned away before it reaches
        /// the database.</summary>
        public static bool IsBlocked(HttpContextBase ctx)
        {
            var key = "pulse.share.fail." + ClientAddress(ctx);
            lock (Lock)
            {
                var times = HttpRuntime.Cache[key] as List<DateTime>;
                if (times == null) return false;
                var now = DateTime.UtcNow;
                // This prunes exactly as Bump does, so a caller who has stopped failing is
                // unblocked a minute after the failures, even while the two-minute entry is still
                // cached.
                times.RemoveAll(t => now - t > TimeSpan.FromMinutes(1));
                // The comparison uses the fixed FailuresPerMinute rather than the setting, which
                // matches the limit CountFailure records against.
                return times.Count >= FailuresPerMinute;
            }
        }

        static ActionResult TooMany(HttpContextBase ctx, string message)
        {
            ctx.Response.StatusCode = 429;
            ctx.Response.AppendHeader("Retry-After", "60");
            ctx.Response.TrySkipIisCustomErrors = true;
            ctx.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            return new JsonTextResult(PulseJson.Serialize(new { ok = false, message = message, paused = true }));
        }

        static bool Bump(string key, int limit)
        {
            var now = DateTime.UtcNow;
            // One lock covers every bucket. The cached List<DateTime> is changed in place, and
            // without the lock two requests could change the same list at once.
            lock (Lock)
            {
                var times = HttpRuntime.Cache[key] as List<DateTime>;
                if (times == null)
                {
                    times = new List<DateTime>();
                    // The list is stored with a two-minute sliding expiry, so a bucket nobody
                    // touches disappears on its own. Any bucket still in use is kept alive by each
                    // read.
                    HttpRuntime.Cache.Insert(key, times, null,
                        Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(2));
                }
                // Entries older than one minute are dropped before counting, so this is a sliding
                // one-minute window. With a limit of 10, an eleventh call inside the same minute
                // returns true and is not recorded; the caller is refused and the list does not
                // grow past the limit.
                times.RemoveAll(t => now - t > TimeSpan.FromMinutes(1));
                if (times.Count >= limit) return true;
                times.Add(now);
                return false;
            }
        }

        /// <summary>The address a request is charged to.
        ///
        /// UserHostAddress is right for the common case — IIS serving
        /// directly, no proxy in front of it. Behind one, every request
        /// appears to come from the same place and the brake stops
        /// distinguishing anyone, so the forwarded address is believed
        /// ONLY when the connection is from a proxy the operator named.
        /// Trusting X-Forwarded-For from anyone would let a caller pick
        /// an arbitrary address and sidestep the brake entirely.</summary>
        public static string ClientAddress(HttpContextBase ctx)
        {
            var remote = ctx.Request.UserHostAddress ?? "";
            var trusted = SettingsRepository.GetList("Share.TrustedProxies");
            // Addresses are compared case-insensitively, so an IPv6 proxy address written in
            // either case still matches.
            if (trusted.Count == 0 || !trusted.Contains(remote, StringComparer.OrdinalIgnoreCase))
                return remote;

            // The proxy appends the address it received the request from,
            // so the LAST entry is the one it vouches for.
            var hops = (ctx.Request.Headers["X-Forwarded-For"] ?? "")
                .Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            // With no usable X-Forwarded-For entries, the request is charged to the proxy's own
            // address.
            return hops.Count > 0 ? hops[hops.Count - 1] : remote;
        }
    }

    /// <summary>Keeps a rendered share card under the share's own key.
    ///
    /// Everyone who opens a share is told the same thing, so caching it
    /// here cannot show one person another's answer — and it is what
    /// stops a popular share from turning every refresh interval into
    /// the same trip through SCOM.</summary>
    public static class ShareCardCache
    {
        /// <summary>The cache key for one card of one share.</summary>
        public static string Key(ShareInfo share, long layoutVersion, string cardId)
        {
            return "pulse.sharecard." + share.Id + "|" + share.UpdatedUtc
                + "|" + SettingsRepository.Get("Sync.UserRolesStamp", "")
                // The layout version makes a changed layout miss the cache
                // rather than being answered from what was cached before.
                + "|" + layoutVersion + "|" + cardId;
        }

        /// <summary>Returns the cached answer, or produces and caches one.</summary>
        public static System.Web.Mvc.ActionResult Wrap(ShareInfo share, long layoutVersion,
            string cardId, Func<System.Web.Mvc.ActionResult> produce)
        {
            var seconds = SettingsRepository.GetInt("Share.CacheSeconds", 10);
            // A setting of zero or below turns caching off entirely; every request produces a
            // fresh result.
            if (seconds <= 0) return produce();

            var key = Key(share, layoutVersion, cardId);
            // A hit is rebuilt from the stored JSON text alone, so anything the producer set on
            // the response is not replayed.
            if (HttpRuntime.Cache[key] is string cached)
                return new JsonTextResult(cached);

            var result = produce();
            // Only a successful JSON answer is cached. Any other status, or a different result
            // type, is returned uncached, so an error is never replayed for the rest of the
            // window.
            if (result is JsonTextResult j && HttpContext.Current != null
                && HttpContext.Current.Response.StatusCode == 200)
            {
                HttpRuntime.Cache.Insert(key, j.Json, null,
                    DateTime.UtcNow.AddSeconds(Math.Min(3600, seconds)), Cache.NoSlidingExpiration);
            }
            return result;
        }
    }

    /// <summary>What a shared layout is allowed to ask SCOM for.
    ///
    /// When the share's list cards name groups, a card may only ask
    /// about those groups and the objects in them.</summary>
    public sealed class ShareQueryBound
    {
        static readonly HashSet<string> ListTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "alerts", "state"
        };

        /// <summary>null = unbounded; otherwise the only groups a card may
        /// ask about.</summary>
        public HashSet<string> GroupIds;

        const string Outside = "That is outside what this shared view shows.";

        /// <summary>The set a share is clamped to, read off its dashboards:
        /// the union of the groups its list cards name. A list card naming
        /// no group, or no list card at all, leaves the share unbounded.</summary>
        public static ShareQueryBound For(IEnumerable<Dashboard> dashboards)
        {
            HashSet<string> ids = null;
            bool sawList = false;

            foreach (var d in dashboards)
            {
                List<Dictionary<string, object>> cards;
                // A dashboard whose layout does not parse is skipped, so it adds no groups.
                try { cards = PulseJson.Cards(d.LayoutJson); }
                catch { continue; }

                foreach (var c in cards)
                {
                    if (!ListTypes.Contains(PulseJson.Str(c, "type", ""))) continue;
                    var g = PulseJson.Str(c, "groupId", "");
                    // One list card without a group leaves the whole share unbounded, even if
                    // other cards name groups. The method returns right away.
                    if (string.IsNullOrEmpty(g)) return new ShareQueryBound { GroupIds = null };
                    sawList = true;
                    (ids ?? (ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase))).Add(g);
                }
            }
            // Without any list card, the result stays unbounded.
            return new ShareQueryBound { GroupIds = sawList ? ids : null };
        }

        /// <summary>null = allowed; otherwise why the group is refused.</summary>
        public string Problem(string groupId)
        {
            if (GroupIds == null) return null;
            // Once the share is bounded, a card naming no group is refused.
            return string.IsNullOrEmpty(groupId) || !GroupIds.Contains(groupId) ? Outside : null;
        }

        /// <summary>A card addressing one object is held to the share's
        /// GROUPS, not to the one group the card happens to name: the test
        /// is membership in any of the groups this share contains.</summary>
        public string Problem(string groupId, string objectId, string computer)
        {
            if (GroupIds == null) return null;
            if (string.IsNullOrEmpty(objectId) && string.IsNullOrEmpty(computer))
                return Problem(groupId);
            // The object is accepted when it belongs to any of the share's groups, not only the
            // group the card names.
            return ObjectRepository.InAnyGroup(objectId, computer, GroupIds) ? null : Outside;
        }
    }

    /// <summary>Checks and normalises a dashboard's card layout before it
    /// is stored, and splits headline strips into one tile per metric.</summary>
    public static class CardLayout
    {
        /// <summary>The most cards a dashboard may hold. This also bounds
        /// the work a saved layout costs to serve, since every card is a
        /// query of its own.</summary>
        public const int MaxCards = 200;
        public const int MaxIdLength = 40;

        static readonly HashSet<string> ShippedHeadlineTitles = new HashSet<string>(new[]
        {
            "Overview", "Windows estate", "AD estate", "DNS estate", "IIS estate",
            "UNIX/Linux estate", "SQL estate", "Management group", "SCOM Management",
            "Deep SQL", "KPIs", "KPI tiles", "Summary", "Headlines"
        }, StringComparer.OrdinalIgnoreCase);

        // The card types a layout may contain.
        public static readonly HashSet<string> KnownTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "ad-dcs", "ad-kpis", "alert-bars", "alert-list", "alert-summary", "alert-volume",
            "alerts", "attention", "attention-now", "counter-profile", "deepsql-instances",
            "deepsql-kpis", "dns-kpis", "dns-servers", "group-health", "health-tile", "host-chart",
            "iis-kpis", "iis-servers", "infra-tiles", "kpis", "maintenance", "mg-agents", "mg-infra",
            "mg-kpis", "mg-servers", "perf", "ribbon", "scommgmt-certs", "scommgmt-fleet",
            "scommgmt-kpis", "scommgmt-rollup", "sql", "sql-instances", "sql-kpis", "state",
            "state-changes", "tasks", "text", "top-counter", "top-noisy", "unhealthy", "unix-hosts",
            "unix-kpis", "win-kpis", "win-servers"
        };

        /// <summary>The headline card types, mapped to the metrics each can
        /// render. A tile naming a metric its type does not offer is refused
        /// by <see cref="Validate"/>.</summary>
        public static readonly Dictionary<string, string[]> SummaryMetrics = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "kpis", new[] { "Open critical alerts", "Open warning alerts", "Unowned", "New alerts", "Computers healthy" } },
            { "mg-kpis", new[] { "Management servers", "Agents", "Platform alerts", "Platform warnings", "Hottest send queue", "Service status" } },
            { "scommgmt-kpis", new[] { "Agents", "Behind on version", "Certificates", "TLS 1.2 enforced", "Resilience gaps", "MP alerts" } },
            { "win-kpis", new[] { "Windows servers", "Critical alerts", "Warnings", "Lowest disk free space", "Busiest CPU" } },
            { "ad-kpis", new[] { "Domain controllers", "AD critical alerts", "AD warnings", "Slowest LDAP bind", "Replication queue" } },
            { "dns-kpis", new[] { "DNS servers", "Zones", "DNS critical alerts", "DNS warnings", "Busiest server", "Recursion failures" } },
            { "iis-kpis", new[] { "IIS servers", "Web sites", "App pools", "IIS critical alerts", "IIS warnings", "Busiest server", "Most connections" } },
            { "unix-kpis", new[] { "UNIX/Linux hosts", "Silent hosts", "Mount points", "UNIX/Linux critical", "UNIX/Linux warnings", "Fullest mount", "Busiest host" } },
            { "sql-kpis", new[] { "SQL instances", "Databases", "SQL critical alerts", "SQL warnings", "Lowest DB free space" } },
            { "deepsql-kpis", new[] { "Deep-monitored instances", "Worst wait class now", "Blocked sessions", "Longest running query", "Slowest file write", "Deep SQL critical alerts", "Deep SQL warnings" } }
        };

        public static readonly int[] Widths = { 3, 4, 6, 8, 12 };
        public static readonly string[] NumericFields = { "limit", "hours", "pageSize" };

        /// <summary>Letters, digits, '-' and '_', up to MaxIdLength characters.</summary>
        static readonly System.Text.RegularExpressions.Regex IdShape =
            new System.Text.RegularExpressions.Regex(
                "^[A-Za-z0-9_-]{1," + MaxIdLength + "}$",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>Replaces a headline strip with one tile per metric, as
        /// long as the result stays within MaxCards. A card that already
        /// names a metric is left as it is.
        ///
        /// Ids are rewritten for every tile after the first: one card id is
        /// one stream, and siblings sharing one id would all be answered by
        /// the same one.</summary>
        public static List<Dictionary<string, object>> ExpandHeadlines(IEnumerable<Dictionary<string, object>> layout)
        {
            var cards = layout.ToList();
            // Every id in the submitted layout is seeded first, so a minted tile id never takes an
            // id the client already used.
            var seen = new HashSet<string>(cards.Select(c => PulseJson.Str(c, "id", "")), StringComparer.Ordinal);
            var output = new List<Dictionary<string, object>>();
            // "left" counts the cards not yet handled. Together with output.Count it keeps
            // expansion from pushing later cards past MaxCards. With 195 cards, the first a
            // 5-metric strip, the check is 0+5+194=199, so the strip is expanded.
            int left = cards.Count;

            foreach (var card in cards)
            {
                left--;
                string[] metrics;
                if (!SummaryMetrics.TryGetValue(PulseJson.Str(card, "type", ""), out metrics)
                    || PulseJson.Str(card, "metric", "").Length > 0
                    || output.Count + metrics.Length + left > MaxCards)
                {
                    output.Add(card);
                    continue;
                }

                for (int i = 0; i < metrics.Length; i++)
                {
                    // Each tile is a shallow copy of the card, so it inherits every other field,
                    // including group and options.
                    var tile = new Dictionary<string, object>(card);
                    var id = PulseJson.Str(card, "id", "");
                    // The first tile keeps the card's id when it has one; the
                    // others get "tile" followed by 28 hex characters of a hash,
                    // with a counter appended on a collision.
                    var prior = id;
                    if (i > 0 || prior.Length == 0)
                    {
                        string n;
                        int o;
                        // The hash input includes the tile index and output position, so tiles
                        // from the same card get different ids. The ids are the same from one run
                        // to the next for the same layout.
                        var basis = prior + "|" + PulseJson.Str(card, "type", "") + "|" + i + "|" + output.Count;
                        using (var sha = System.Security.Cryptography.SHA256.Create())
                            id = "tile" + BitConverter.ToString(
                                sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(basis)))
                                .Replace("-", "").Substring(0, 28).ToLowerInvariant();
                        n = id;
                        o = 0;
                        while (!seen.Add(id)) id = n + (++o);
                    }
                    tile["id"] = id;
                    tile["metric"] = metrics[i];
                    // The first tile keeps the card's own title when the operator
                    // wrote one; otherwise each tile is named after its metric.
                    var title = PulseJson.Str(card, "title", "");
                    tile["title"] = i == 0 && title.Length > 0
                        && !ShippedHeadlineTitles.Contains(title) ? card["title"] : metrics[i];
                    // "Service status" is the one full-width, non-compact tile.
                    tile["compact"] = metrics[i] != "Service status";
                    tile["w"] = metrics[i] == "Service status" ? 12 : 3;
                    output.Add(tile);
                }
            }
            return output;
        }

        /// <summary>Normalises a card list for storage. Returns null, or an error
        /// naming what is wrong.
        ///
        /// Invalid input does not drop the card; the save is refused and the
        /// caller says what to fix.</summary>
        public static string Validate(object layoutRaw, out string json)
        {
            json = null;
            var cards = new List<Dictionary<string, object>>();

            if (layoutRaw != null)
            {
                var list = layoutRaw as System.Collections.IEnumerable;
                // A string is itself an IEnumerable of characters, so it is turned away here
                // explicitly.
                if (list == null || layoutRaw is string)
                    return "The dashboard layout must be a list of cards.";

                foreach (var item in list)
                {
                    var c = item as Dictionary<string, object>;
                    if (c == null) return "Card " + (cards.Count + 1) + " is not a card object.";
                    cards.Add(c);
                    // The count is checked while reading, so an oversized layout is refused
                    // without walking the rest of it.
                    if (cards.Count > MaxCards)
                        return "A dashboard can hold up to " + MaxCards + " cards.";
                }
            }

            var ids = new HashSet<string>(StringComparer.Ordinal);
            // Every id the client supplied is gathered before any are minted, so minting can skip
            // ids that appear later in the list.
            var claimed = new HashSet<string>(
                cards.Select(c =>
                {
                    object v;
                    return c.TryGetValue("id", out v) && v != null ? v.ToString() : "";
                }), StringComparer.Ordinal);

            for (int i = 0; i < cards.Count; i++)
            {
                var c = cards[i];
                var where = "Card " + (i + 1);

                object idRaw;
                var id = c.TryGetValue("id", out idRaw) && idRaw != null ? idRaw.ToString() : "";
                if (id.Length == 0)
                {
                    // A fresh, unused id rather than an empty one, skipping every
                    // id already present in the submitted layout so a minted id
                    // can never collide with one the client issued.
                    var n = i;
                    // The step is the card count, so minted ids for different positions cannot
                    // meet. For example, card 2 of 5 tries c2, then c7, then cc.
                    do { id = "c" + n.ToString("x"); n += cards.Count; }
                    while (ids.Contains(id) || claimed.Contains(id));
                    c["id"] = id;
                }
                else if (!IdShape.IsMatch(id))
                    return where + " has an id that is not letters, digits, '-' or '_' (up to "
                        + MaxIdLength + " characters).";

                // Duplicates are refused rather than renamed: two cards sharing
                // an id would share one stream.
                if (!ids.Add(id))
                    return where + " repeats the card id '" + id + "'.";

                object typeRaw;
                var type = c.TryGetValue("type", out typeRaw) && typeRaw != null ? typeRaw.ToString() : "";
                if (!KnownTypes.Contains(type))
                    return where + " has an unknown card type '" + Trim(type) + "'.";

                // Only the headline types (SummaryMetrics) are checked for their
                // metric; every other type is passed through untouched.
                var metric = PulseJson.Str(c, "metric", "");
                string[] metrics;
                // A headline card without a metric is accepted here; ExpandHeadlines decides what
                // happens to it.
                if (SummaryMetrics.TryGetValue(type, out metrics) && metric.Length > 0
                    && !metrics.Contains(metric))
                    return where + " has an unknown summary metric '" + Trim(metric) + "'.";

                object wRaw;
                if (c.TryGetValue("w", out wRaw) && wRaw != null)
                {
                    int w;
                    if (!TryInt(wRaw, out w) || Array.IndexOf(Widths, w) < 0)
                        return where + " has a width of '" + Trim(wRaw.ToString()) + "'; widths are 3, 4, 6, 8 or 12.";
                    // The width is stored back as an int, so a string "6" or a double 6.0 is saved
                    // as 6.
                    c["w"] = w;
                }

                foreach (var key in NumericFields)
                {
                    object v;
                    if (c.TryGetValue(key, out v) && v != null)
                    {
                        int n;
                        if (!TryInt(v, out n))
                            return where + " has a " + key + " of '" + Trim(v.ToString()) + "'; it must be a whole number.";
                        c[key] = n;
                    }
                }

                // dashHours is always dropped from a stored card.
                c.Remove("dashHours");

                // A host chart stores no host count; its instances setting is
                // either "all" or "total".
                if (type == "host-chart")
                {
                    c.Remove("hosts");
                    object instances;
                    // Any value other than exactly "all", including a missing one, is stored as
                    // "total".
                    c["instances"] = c.TryGetValue("instances", out instances)
                        && instances != null && instances.ToString() == "all" ? "all" : "total";
                }
            }

            json = PulseJson.Serialize(cards);
            return null;
        }

        static bool TryInt(object v, out int n)
        {
            n = 0;
            if (v is int) { n = (int)v; return true; }
            if (v is long)
            {
                long l = (long)v;
                if (l < int.MinValue || l > int.MaxValue) return false;
                n = (int)l;
                return true;
            }
            if (v is decimal)
            {
                decimal d = (decimal)v;
                // Fractions and values outside the int range are refused, not rounded. For
                // example, 3.5 and 3e10 both fail.
                if (d != Math.Floor(d) || d < int.MinValue || d > int.MaxValue) return false;
                n = (int)d;
                return true;
            }
            if (v is double)
            {
                double d = (double)v;
                if (d != Math.Floor(d) || d < int.MinValue || d > int.MaxValue) return false;
                n = (int)d;
                return true;
            }
            // A bool is refused before the fallback, because "True" would otherwise reach
            // int.TryParse.
            if (v is bool) return false; // true/false is not a number
            // The invariant culture makes parsing independent of the server's locale. Leading and
            // trailing spaces are trimmed first.
            return int.TryParse((v.ToString() ?? "").Trim(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out n);
        }

        static string Trim(string s)
        {
            s = s ?? "";
            // Echoed values are cut to MaxIdLength characters plus an ellipsis, so an error
            // message stays short whatever was submitted.
            return s.Length <= MaxIdLength ? s : s.Substring(0, MaxIdLength) + "…";
        }
    }

    /// <summary>A host named by a user, resolved to the SCOM managed
    /// entity it is.</summary>
    public sealed class HostRef
    {
        public string id = "";
        public string name = "";
        public string kind = "";
    }
}
