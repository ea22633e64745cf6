/*
 * Builds the rules-and-monitors page, answering users without monitoring access with status 403
 * and a forbidden view; otherwise it passes the filter arguments, column preferences, lookup
 * lists, class label and catalog sync time through ViewBag.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;

namespace Pulse.Web.Controllers
{
    public class WorkflowsController : PulseController
    {
        public ActionResult Index(string type = null, string classId = null, string mp = null, string q = null)
        {
            // The title is set before the access check, so the forbidden view gets it too.
            ViewBag.Title = "Rules and monitors"; if (!CurrentUser.HasMonitoringAccess) { Response.StatusCode = 403; return View("~/Views/Admin/Forbidden.cshtml"); }
            ViewBag.Type = type; ViewBag.ClassId = classId; ViewBag.Mp = mp; ViewBag.Query = q;
            ViewBag.Columns = ApiController.GetColumnPref(CurrentUser.Name, "workflows");
            ViewBag.ManagementPacks = WorkflowRepository.ManagementPacks();
            ViewBag.Categories = WorkflowRepository.Categories();
            var cls = string.IsNullOrEmpty(classId) ? null : CatalogRepository.GetClass(classId);
            // An empty string is used when no class is given or found, and Name when DisplayName
            // is empty.
            ViewBag.ClassName = cls == null ? "" : (string.IsNullOrEmpty(cls.DisplayName) ? cls.Name : cls.DisplayName);
            ViewBag.CatalogSync = Db.Fmt(ServiceStatus.Read().CatalogLastSync);
            return View();
        }
    }
}
