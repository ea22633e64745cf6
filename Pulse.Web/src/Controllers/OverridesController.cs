using System.Linq;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;

namespace Pulse.Web.Controllers
{
    // The overrides page: the overridable-monitors catalog, read from a cache
    // whose last sync time is shown on the page.
    public class OverridesController : PulseController
    {
        public ActionResult Index(string objectId = null, string workflowId = null)
        {
            ViewBag.Title = "Overrides";
            // Shares always fail this check, since HasTier refuses them whatever their tier.
            if (!CurrentUser.HasTier(ScomTier.AdvancedOperator))
            {
                // The status is set before returning the view so the forbidden page is served as a
                // 403, not a 200.
                Response.StatusCode = 403;
                return View("~/Views/Admin/Forbidden.cshtml");
            }
            ViewBag.ObjectId = objectId;
            ViewBag.WorkflowId = workflowId;
            ViewBag.Mps = OverrideRepository.ManagementPackCounts(); // dropdown: management packs
            // Saved column choices are keyed by user name and the page key "overrides".
            ViewBag.Columns = ApiController.GetColumnPref(CurrentUser.Name, "overrides");
            ViewBag.CatalogSync = Db.Fmt(ServiceStatus.Read().CatalogLastSync);
            return View();
        }
    }
}
