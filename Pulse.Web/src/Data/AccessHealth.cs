using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>Whether this web host can honour the SCOM Administrators role: its machine-local members
    /// (BUILTIN\Administrators and the like) only mean something on a management server.</summary>
    public partial class AdministratorsCheck
    {
        public bool HostIsManagementServer;
        public string HostName = "";
        public string ManagementServer = "";
        /// <summary>The members of the synced Administrator-profile roles.</summary>
        public List<string> Members = new List<string>();
        /// <summary>Those of them that are machine-local, and so ignored off the management server.</summary>
        public List<string> MachineLocalMembers = new List<string>();
        /// <summary>No member can sign in as a SCOM Administrator from this host.</summary>
        public bool NoUsableMember;
        public string Message = "";
    }

    public static partial class AccessHealth
    {
        private static readonly string[] LocalAuthorities = { "BUILTIN", "NT AUTHORITY", "NT SERVICE", ".", "LOCALHOST" };

        /// <summary>True when this web host is the management server the service reads from.</summary>
        public static bool HostIsManagementServer()
        {
            var ms = ServiceStatus.Read().ManagementServer.Trim();
            if (ms.Length == 0) return false;
            var shortName = ms.Split('.')[0];
            return shortName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The test for a machine-local principal: one of a built-in authority or of this host's own accounts.</summary>
        public static Func<string, bool> MachineLocalTest()
        {
            var host = Environment.MachineName;
            return p =>
            {
                var slash = (p ?? "").IndexOf('\\');
                if (slash <= 0) return false;
                var authority = p.Substring(0, slash);
                return LocalAuthorities.Contains(authority, StringComparer.OrdinalIgnoreCase) || authority.Equals(host, StringComparison.OrdinalIgnoreCase);
            };
        }

        /// <summary>Who the Administrator-profile roles let in from this host.</summary>
        public static AdministratorsCheck CheckAdministrators()
        {
            var local = MachineLocalTest();
            var check = new AdministratorsCheck
            {
                HostIsManagementServer = HostIsManagementServer(),
                HostName = Environment.MachineName,
                ManagementServer = ServiceStatus.Read().ManagementServer
            };
            check.Members = UserRoleRepository.All().Where(r => AuthPolicy.TierFromProfile(r.Profile) == ScomTier.Administrator)
                .SelectMany(r => r.Members).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            check.MachineLocalMembers = check.Members.Where(local).ToList();
            check.NoUsableMember = check.Members.Count > 0 && !check.HostIsManagementServer && check.MachineLocalMembers.Count == check.Members.Count;
            check.Message = check.Members.Count == 0
                ? "No SCOM Administrator role has been synced yet."
                : check.NoUsableMember
                    ? "Every member of the SCOM Administrators role is machine-local (" + string.Join(", ", check.MachineLocalMembers) + "), and this web server is not the management server, so nobody signs in here as a SCOM Administrator. Add a domain group to the role."
                    : check.MachineLocalMembers.Count > 0 && !check.HostIsManagementServer
                        ? "Machine-local members of the SCOM Administrators role (" + string.Join(", ", check.MachineLocalMembers) + ") are ignored on this web server."
                        : "The SCOM Administrators role can be matched from this web server.";
            return check;
        }
    }
}
