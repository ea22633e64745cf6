using System;
using System.Linq;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;
using Pulse.Web.Models;

namespace Pulse.Web.Controllers
{
    public class MaintenanceController : PulseController
    {
        /// <summary>
        /// The objectId and now values are only passed to the view as presets; nothing is looked up
        /// or started here.
        /// </summary>
        public ActionResult Index(string objectId = null, bool now = false)
        {
            ViewBag.Title = "Maintenance";
            ViewBag.PresetObjectId = objectId;
            ViewBag.StartNow = now;
            return View();
        }

        /// <summary>Instant Maintenance Mode landing page. Identifies the target from the
        /// passed name or the caller's address and renders the view for the in-scope
        /// match.</summary>
        public ActionResult InstantMM(string ComputerName = null, int? Min = null, string MMAction = null)
        {
            ViewBag.Title = "Instant MM";
            var vm = new InstantMmVm
            {
                ComputerName = (ComputerName ?? "").Trim(),
                Min          = Min,
                Action       = (MMAction ?? "").Trim(),
                CallerIp     = Request.UserHostAddress ?? ""
            };

            // Maintenance.InstantMMEnabled (default OFF) tells the view whether the flow
            // is enabled, so the link in SCOM still resolves visibly rather than 404-ing.
            vm.Enabled = SettingsRepository.GetBool("Maintenance.InstantMMEnabled", false);

            // When the caller IP is loopback AND no name was passed, render the
            // local-open page instead of resolving the caller.
            if (vm.ComputerName.Length == 0 && InstantMm.IsLoopback(vm.CallerIp))
            {
                // LocalOpen stops the flow before any reverse DNS or object lookup runs.
                vm.LocalOpen    = true;
                vm.LookupMethod = "none";
                return View(vm);  // ComputerName = "" triggers LocalOpen render
            }

            // Reverse DNS is passed in as a delegate, so lookup failures are left to Resolve to
            // turn into Tried or Error state.
            var resolution = InstantMm.Resolve(
                vm.ComputerName, vm.CallerIp,
                reverseDns: ip => System.Net.Dns.GetHostEntry(ip).HostName,
                lookup:     ObjectRepository.ByNames);

            vm.Tried           = resolution.Tried;
            vm.ReverseResolved = resolution.ReverseResolved;
            vm.Error           = resolution.Error;
            vm.ResolvedHost    = resolution.ResolvedHost;
            vm.LookupMethod    = resolution.LookupMethod;
            vm.MatchResult     = resolution.MatchResult;

            // Scope-filter candidates. A name that resolves to an out-of-scope object
            // gets rejected with an explicit error so the operator understands why.
            vm.Candidates = resolution.Candidates.Where(c => InScope(c.Id)).ToList();
            if (resolution.Target != null)
            {
                if (!InScope(resolution.Target.Id))
                {
                    // On scope rejection, Target, Window and Pending stay unset, so the view shows
                    // no maintenance state for that object.
                    vm.Error       = "'" + resolution.Target.DisplayName + "' is outside your scope.";
                    vm.MatchResult = "none";   // override after scope rejection
                }
                else
                {
                    // A fresh read is preferred; if the object can no longer be fetched, the
                    // resolved Target is kept so the page still renders.
                    vm.Target  = ObjectRepository.Get(resolution.Target.Id) ?? resolution.Target;
                    vm.Window  = ObjectRepository.CurrentWindow(vm.Target.Id);
                    var pending = MaintenanceRepository.PendingMaintenance();
                    // Hosts with no pending maintenance get an empty string rather than null.
                    vm.Pending = pending.ContainsKey(vm.Target.Id) ? pending[vm.Target.Id] : "";
                }
            }

            return View(vm);
        }
    }
}
