using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;

namespace Pulse.Web.Controllers
{
    /// <summary>
    /// Diagnostic: shows what the token has, and resolves each configured group name
    /// to its SID with the result of an actual IsInRole.
    /// </summary>
    public class AccessController : PulseController
    {
        protected override bool ProvisionsDashboards => false;

        public ActionResult Index()
        {
            ViewBag.Title = "Your access";
            var principal = HttpContext.User;
            var wp = principal as WindowsPrincipal;
            // wi stays null for a non-Windows principal; the token list is then empty and the
            // authentication type blank.
            var wi = wp == null ? null : wp.Identity as WindowsIdentity;

            var tests = new List<GroupTest>();
            var machine = AccessHealth.CheckAdministrators();
            var onThisMachine = AccessHealth.MachineLocalTest();

            Action<string, List<string>> test = (where, names) =>
            {
                // Names are compared case-insensitively, so a name repeated in a setting or a role
                // is tested only once.
                foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // ByName marks an entry that names the signed-in account itself rather than a
                    // group.
                    var t = new GroupTest { Where = where, Name = name, ByName = name.Equals(CurrentUser.Name, StringComparison.OrdinalIgnoreCase) };

                    // A machine-local name is not tested unless this host is a management server.
                    if (! machine.HostIsManagementServer && onThisMachine(name))
                    {
                        // Ignored entries are still added with InRole false, so the page lists
                        // them instead of hiding them.
                        t.Ignored = true;
                        t.InRole = false;
                        tests.Add(t);
                        continue;
                    }

                    // BUILTIN\Administrators is the one well-known group the PRINCIPAL itself answers.
                    if (name.Equals(@"BUILTIN\Administrators", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("Administrators", StringComparison.OrdinalIgnoreCase))
                    {
                        // This group is answered by the principal, not by IsInRole with the name,
                        // and its SID is fixed.
                        t.InRole = TokenGroups.IsLocalAdministrator(principal);
                        t.Sid = "S-1-5-32-544";
                    }
                    else
                    {
                        // A failed lookup leaves Sid empty and records the error, but IsInRole is
                        // still tried below.
                        try { t.Sid = new NTAccount(name).Translate(typeof(SecurityIdentifier)).Value; }
                        catch (Exception x) { t.Error = "name lookup: " + x.GetBaseException().Message; }
                        // A principal that is not a WindowsPrincipal yields false here, not null;
                        // null is kept for IsInRole throwing.
                        try { t.InRole = wp != null && wp.IsInRole(name); }
                        catch (Exception x) { t.InRole = null; t.Error = (t.Error.Length > 0 ? t.Error + "; " : "") + "IsInRole: " + x.GetBaseException().Message; }
                    }
                    tests.Add(t);
                }
            };

            // The settings that grant authority ARE the diagnostic. Test them rather than guessing.
            test("Emergency admin exception", SettingsRepository.GetList("Auth.BreakGlass"));
            // Each role's members become their own test group, labelled with the display name when
            // present.
            foreach (var r in UserRoleRepository.All())
                test("SCOM role “" + (string.IsNullOrEmpty(r.DisplayName) ? r.Name : r.DisplayName) + "” (" + r.Profile + ")", r.Members.ToList());

            ViewBag.Tests = tests;

            // The raw token, for the case the name test and IsInRole disagree about a group.
            var sids = new List<string>();
            if (wi != null && wi.Groups != null)
                foreach (var g in wi.Groups)
                {
                    string name;
                    // A SID that cannot be translated is shown as its raw SID string, so no token
                    // group is dropped.
                    try { name = g.Translate(typeof(NTAccount)).Value; } catch { name = g.Value; }
                    sids.Add(name);
                }
            // Sorted case-insensitively so the list reads the same on every request.
            ViewBag.TokenGroups = sids.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

            ViewBag.PrincipalType = principal == null ? "(none)" : principal.GetType().Name;
            ViewBag.AuthType = wi == null ? "" : wi.AuthenticationType;
            ViewBag.AdminRoleCheck = machine;

            // The user roles of the management group that match this user.
            var scope = ScomRoleScope.Resolved(CurrentUser.Name, principal);
            // A null scope means no matching role, shown as an empty list.
            ViewBag.MatchedRoles = scope == null ? new List<string>() : scope.RoleNames.ToList();
            ViewBag.RoleCount = UserRoleRepository.Count();
            ViewBag.RoleStamp = SettingsRepository.Get("Sync.UserRolesStamp", "");
            return View();
        }

        public sealed class GroupTest
        {
            public string Where = "";
            public string Name = "";
            public bool ByName;
            /// <summary>null = IsInRole itself failed - see Error.</summary>
            public bool? InRole;
            /// <summary>A machine-local name that was not tested.</summary>
            public bool Ignored;
            public string Error = "";
            public string Sid = "";
        }
    }
}
