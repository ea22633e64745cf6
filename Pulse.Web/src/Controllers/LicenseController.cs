using System;
using System.Collections.Generic;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Data.License;
using Pulse.Web.Infrastructure;

namespace Pulse.Web.Controllers
{
    // The agent count is displayed as STATE, not used as a gate.
    /// <summary>The license key editor. Applying a key requires admin.</summary>
    public class LicenseController : PulseController
    {
        protected override bool ProvisionsDashboards => false;

        public ActionResult Index()
        {
            ViewBag.Title = "License";
            ViewBag.AgentCount = AdminRepository.AgentCount();
            ViewBag.TrialStart = SettingsRepository.Get("License.TrialStart", "");
            return View();
        }

        /// <summary>
        /// Validate and apply a license key. On failure, returns the specific reason.
        /// Either way, logs an "ApplyLicense" action.
        ///</summary>
        [HttpPost]
        public ActionResult Apply()
        {
            // The admin gate runs before the body is read, so non-admins get the gate result and
            // no action is recorded.
            var gate = RequireAdmin();
            if (gate != null) return gate;

            // A missing key, a null value and a whitespace-only key all end as an empty string and
            // get the same 400.
            var body = (PulseJson.Str(ReadBodyObject(), "key", "") ?? "").Trim();
            if (body.Length == 0) return JsonError("Paste a license key first.", 400);

            string reason;
            bool ok = LicensePolicy.Apply(body, out reason);

            // Agent count is environment STATE, not a gate condition.

            var state = LicensePolicy.Evaluate();
            // On refusal every license field is blanked or zeroed, so the audit detail carries
            // only the agent count and key length.
            var detail = new Dictionary<string, object>{
                {"licenseId", ok ? state.LicenseId.ToString() : ""},
                {"type", ok ? state.LicenseType : ""},
                {"customer", ok ? state.Customer : ""},
                {"expires", ok && state.ExpiresUtc.HasValue ? state.ExpiresUtc.Value.ToString("yyyy-MM-dd") : ""},
                {"maxAgents", ok ? state.MaxAgents : 0},
                {"agentCount", AdminRepository.AgentCount()},
                {"keyLength", body.Length}        // not the key itself, but its size, for sanity
            };
            // The action is recorded on success and on refusal alike, and before the response is
            // chosen, so a refused key still leaves an audit entry with its reason.
            ActionRepository.Record("ApplyLicense", "", ok ? state.Customer : "",
                PulseJson.Serialize(detail), CurrentUser.Name, ok,
                ok ? "License applied: " + state.StateLabel + ", " + state.Customer
                      + ", expires " + (state.ExpiresUtc.HasValue ? state.ExpiresUtc.Value.ToString("yyyy-MM-dd") : "—")
                   : "Refused: " + reason);

            // The refusal reason goes to the caller unchanged, the same text that was written to
            // the audit record.
            if (!ok) return JsonError(reason, 400);
            return JsonOk(new{
                ok = true,
                state = state.State.ToString(),
                stateLabel = state.StateLabel,
                message = state.Message,
                customer = state.Customer,
                expires = state.ExpiresUtc.HasValue ? state.ExpiresUtc.Value.ToString("yyyy-MM-dd") : "",
                licenseId = state.LicenseId.ToString()
            });
        }
    }
}
