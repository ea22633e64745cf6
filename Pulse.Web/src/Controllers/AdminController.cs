/*
 * Gates and fills the administration landing page: Index first calls RequireOperatorPage, which
 * yields either a 403 Forbidden view or null to continue, then redirects the servers tab and loads
 * the counts the view shows.
 */
using System;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;

namespace Pulse.Web.Controllers
{
    /// <summary>Administration landing page with agent, pending and management pack counts.</summary>
    public class AdminController : PulseController
    {
        public ActionResult Index(string tab = "agents")
        {
            var denied = RequireOperatorPage();
            if (denied != null) return denied;
            if (string.Equals(tab, "servers", StringComparison.OrdinalIgnoreCase))
                return RedirectToAction("Index", "ManagementServers");
            ViewBag.Title = "Administration";
            // A user who may open administration but not see it always lands on the groups tab,
            // whatever tab was asked for.
            if (! PulseController.CanSeeAdministration(CurrentUser))
                tab = "groups";
            ViewBag.Tab = tab;
            var agentRead = AdministrationReadScope(new[] { "Agent__Get" });
            long matchingAgents = 0;
            // With a read scope, the agent count is the matching total reported by the scoped
            // query and pending is shown as zero; without one, unscoped totals are used.
            if (agentRead != null)
                AdminRepository.Agents(null, 1, 0, out matchingAgents, null, agentRead);
            ViewBag.AgentCount = agentRead == null ? AdminRepository.AgentCount() : matchingAgents;
            ViewBag.PendingCount = agentRead == null ? AdminRepository.PendingCount() : 0L;
            ViewBag.MpCount = CatalogRepository.ManagementPackCount();
            ViewBag.CatalogSync = Db.Fmt(ServiceStatus.Read().CatalogLastSync);
            return View();
        }

        /// <summary>Direct URLs must not bypass the administration check.</summary>
        private ActionResult RequireOperatorPage()
        {
            // Null signals access granted, so Index goes on to render the page.
            if (PulseController.CanOpenAdministration(CurrentUser))
                return null;
            Response.StatusCode = 403;
            ViewBag.Title = "Administration";
            return View("Forbidden");
        }
    }
}
