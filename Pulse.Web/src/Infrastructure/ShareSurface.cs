using System;
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;

namespace Pulse.Web.Infrastructure
{
    /// <summary>
    /// Marks a share-endpoint action method as hardened for anonymous use. <see cref="ShareSurface"/>
    /// refuses any allowlisted action that lacks this attribute (fail-closed, by reflective
    /// inspection at request time).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class ShareSafeAttribute : Attribute { }

    /// <summary>
    /// The anonymous "Get Link" share surface: closed until Share.Enabled is true, and then open
    /// only to the exact allowlisted, marker-carrying read endpoints.
    /// </summary>
    public static class ShareSurface
    {
        /// <summary>The exact controller/action pairs a link viewer may reach once enabled.
        /// Admission is two-part: this allowlist AND a [ShareSafeAttribute] marker checked at
        /// request time by reflection (<see cref="IsAllowed"/>).</summary>
        private static readonly HashSet<string> Allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Share/Dashboard",
            "Share/Tile",
            "Share/Alert",
            "Share/Object",
            "Share/Status",
            "Share/Stamp",
            "Api/ShareCard",
            "Api/ShareAlerts",
            "Api/ShareAlert",
            "Api/ShareAlertFacets",
            "Api/ShareAlertRail",
            "Api/ShareAlertOccurrences",
            "Api/ShareKnowledge",
            "Api/ShareObjects",
            "Api/ShareObject",
            "Api/ShareMonitors",
            "Api/SharePerf",
            "Api/SharePerfSamples",
            "Api/ShareObjectDetail",
            "Api/ShareClasses"
        };

        /// <summary>Static routes a link viewer may reach (Brand/Logo only).</summary>
        private static readonly HashSet<string> StaticAllowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Brand/Logo"
        };

        public static bool Enabled => SettingsRepository.GetBool("Share.Enabled", false);

        /// <summary>True when sharing is enabled, the pair is allowlisted and the action carries
        /// exactly one <see cref="ShareSafeAttribute"/>.</summary>
        public static bool IsAllowed(string controller, string action, System.Web.Mvc.ActionDescriptor ad)
        {
            if (!Enabled) return false;
            if (!Allowed.Contains(controller + "/" + action)) return false;
            // Fail closed: a share-reachable action without the hardening marker is refused.
            return ad != null && ad.GetCustomAttributes(typeof(ShareSafeAttribute), false).Length == 1;
        }

        /// <summary>The allowlist half alone (<see cref="IsAllowed"/> without its posture and
        /// marker checks).</summary>
        public static bool IsShareOnly(string controller, string action)
            => Allowed.Contains(controller + "/" + action);

        /// <summary>The static-route allowlist plus the marker check.</summary>
        public static bool IsStaticAllowed(string controller, string action, System.Web.Mvc.ActionDescriptor ad)
        {
            // Static routes skip the Enabled check, so Brand/Logo stays reachable even when
            // sharing is turned off; the marker is still required.
            if (!StaticAllowed.Contains(controller + "/" + action)) return false;
            return ad != null && ad.GetCustomAttributes(typeof(ShareSafeAttribute), false).Length == 1;
        }

        /// <summary>Every allowlisted name — actions and static routes — sorted.</summary>
        public static List<string> Names()
            => Allowed.Concat(StaticAllowed).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>The Api/Share* action names with the "Api/Share" prefix removed, sorted.</summary>
        public static List<string> ClientNames()
            => Allowed.Where(x => x.StartsWith("Api/Share")).Select(x => x.Substring("Api/Share".Length))
                .OrderBy(x => x).ToList();

        /// <summary>An unauthenticated request that reached a share action outside the share
        /// surface means the IIS configuration drifted. Logs a warning, at most once per minute.</summary>
        public static void LogDrift(System.Web.HttpContextBase ctx, string controller, string action)
        {
            try
            {
                const string key = "pulse.share.drift";
                // The cache entry is a one-minute throttle across all controllers and actions, so
                // drift from other paths within that minute is not logged.
                if (System.Web.HttpRuntime.Cache[key] != null) return;
                System.Web.HttpRuntime.Cache.Insert(key, "1", null,
                    DateTime.UtcNow.AddMinutes(1), System.Web.Caching.Cache.NoSlidingExpiration);
                // If writing to the event log fails, for example because the source is not
                // registered, the empty catch keeps the refusal itself from failing.
                System.Diagnostics.EventLog.WriteEntry("SCOM Pulse",
                    "An unauthenticated request reached " + controller + "/" + action + " from "
                    + (ctx.Request.UserHostAddress ?? "?") + ". SCOM Pulse refused it (404). Anonymous "
                    + "Authentication is enabled on a path other than the shared-dashboard surface "
                    + "(/s) — run PulseSetup.exe -verify to repair the IIS site.",
                    System.Diagnostics.EventLogEntryType.Warning, 41);
            }
            catch { }
        }

        /// <summary>The single refusal renderer: sets the HTTP status and returns either a JSON
        /// body (API calls) or a small plain page with the title and message.</summary>
        public static System.Web.Mvc.ActionResult Refusal(System.Web.Mvc.Controller c, int status, string title, string message, bool isApi)
        {
            c.Response.StatusCode = status;
            // TrySkipIisCustomErrors stops IIS from replacing this body with its own error page
            // for 4xx and 5xx statuses.
            c.Response.TrySkipIisCustomErrors = true;
            c.Response.Cache.SetCacheability(System.Web.HttpCacheability.NoCache);
            // The flag records that the refusal has already been rendered for this request.
            c.HttpContext.Items["pulse.share.rendered"] = true;
            if (isApi)
                return new JsonTextResult(PulseJson.Serialize(new { unauthorized = false, message = message, notFound = true }));
            return new System.Web.Mvc.ContentResult { Content = PlainPage(title, message), ContentType = "text/html; charset=utf-8" };
        }

        /// <summary>The link viewer's small standalone page, themed by OS preference only.</summary>
        public static string PlainPage(string title, string message)
            => "<!doctype html><html><head><meta charset=\"utf-8\">"
             + "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
             + "<meta name=\"robots\" content=\"noindex,nofollow\"><meta name=\"referrer\" content=\"no-referrer\">"
             + "<title>" + System.Web.HttpUtility.HtmlEncode(title) + "</title>"
             + "<style>body{font:15px/1.5 Segoe UI,system-ui,sans-serif;margin:0;background:#f3f4f6;color:#111}"
             + "@media(prefers-color-scheme:dark){body{background:#111318;color:#e5e7eb}main{background:#1b1e26!important;box-shadow:none!important}}"
             + "main{max-width:36rem;margin:14vh auto;background:#fff;border-radius:10px;padding:28px 32px;box-shadow:0 2px 12px rgba(0,0,0,.08);text-align:center}"
             + "h1{font-size:20px;margin:0 0 8px}p{margin:0;opacity:.85}</style></head><body><main>"
             + "<h1>" + System.Web.HttpUtility.HtmlEncode(title) + "</h1><p>" + System.Web.HttpUtility.HtmlEncode(message) + "</p></main></body></html>";
    }
}
