using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;

namespace Pulse.Web.Controllers
{
    /// <summary>
    /// Landing page for users without monitoring access: shows the access diagnosis.
    /// Users who already have access are sent on to Home.
    /// </summary>
    public class GetStartedController : PulseController
    {
        public ActionResult Index()
        {
            // Users who already have monitoring access never see this page; they are redirected
            // before any diagnosis is computed.
            if (CurrentUser.HasMonitoringAccess) return RedirectToAction("Index", "Home");

            ViewBag.Title = "Access status";
            // We still surface the diagnosis so a user who lands here can self-serve to Home.
            ViewBag.RolesSynced = UserRoleRepository.Count() > 0;
            ViewBag.AdminRoleCheck = AccessHealth.CheckAdministrators();
            return View();
        }
    }
}
