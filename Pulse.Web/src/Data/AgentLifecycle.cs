using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pulse.Data
{
    /// <summary>Checks on agent lifecycle batches (uninstall, assign) made before anything is queued.</summary>
    public static partial class AgentLifecycle
    {
        /// <summary>Trimmed ids, blanks dropped, each once (compared without case), in the order given.</summary>
        public static List<string> DedupeIds(IEnumerable<string> ids)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string>();
            foreach (var raw in ids ?? new string[0])
            {
                var id = (raw ?? "").Trim();
                if (id.Length > 0 && seen.Add(id)) list.Add(id);
            }
            return list;
        }

        /// <summary>Refusal for an uninstall batch, on the ids alone; null when it may go on.</summary>
        public static string UninstallProblem(List<string> ids)
        {
            if (ids == null || ids.Count == 0) return "Pick at least one agent to uninstall.";
            if (ids.Count > 200) return "At most 200 agents per uninstall; split the list.";
            return null;
        }

        /// <summary>Refusal for an uninstall batch once its agents are resolved: every id must name a known agent, and no
        /// agent may be a management server or gateway (their agent goes with the server role).</summary>
        public static string UninstallProblem(List<string> ids, List<ScomAgentInfo> agents, List<string> serverNames)
        {
            var first = UninstallProblem(ids);
            if (first != null) return first;
            agents = agents ?? new List<ScomAgentInfo>();
            var missing = ids.Where(id => !agents.Any(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase))).ToList();
            if (missing.Count > 0)
                return missing.Count + " of the agents picked " + (missing.Count == 1 ? "is" : "are") + " no longer in the inventory (" + string.Join(", ", missing.Take(3)) + (missing.Count > 3 ? ", …" : "") + "). Refresh the inventory and pick again.";
            var servers = new HashSet<string>((serverNames ?? new List<string>()).Select(s => s ?? ""), StringComparer.OrdinalIgnoreCase);
            var onServer = agents.Where(a => servers.Contains(a.Name) || servers.Contains(a.DisplayName)).Select(a => a.Name).ToList();
            if (onServer.Count > 0)
                return string.Join(", ", onServer) + (onServer.Count == 1 ? " is a management server or gateway" : " are management servers or gateways") + " — its agent cannot be uninstalled from here.";
            return null;
        }

        /// <summary>Refusal for assigning agents to a primary management server; null when it may go on.</summary>
        public static string AssignProblem(string primaryId, List<string> ids)
        {
            if (string.IsNullOrWhiteSpace(primaryId)) return "Pick the primary management server.";
            if (ids == null || ids.Count == 0) return "Pick at least one agent to assign.";
            if (ids.Count > 200) return "At most 200 agents per assignment; split the list.";
            return null;
        }
    }

    /// <summary>What an agent push accepts: the typed computer list and the explicit install account.</summary>
    public static partial class AgentPushInput
    {
        private static readonly Regex Label = new Regex(@"^(?!-)[A-Za-z0-9-]{1,63}(?<!-)$");

        /// <summary>The names in a pasted list (one per line, or separated by commas, semicolons or spaces), trimmed, each once.</summary>
        public static List<string> Parse(string text)
        {
            return AgentLifecycle.DedupeIds((text ?? "").Split(new[] { '\r', '\n', ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>A NetBIOS name (up to 15 characters), a DNS name (labels of letters, digits and hyphens, up to 253 characters)
        /// or a dotted IPv4 address.</summary>
        public static bool IsValidName(string name)
        {
            name = (name ?? "").Trim().TrimEnd('.');
            if (name.Length == 0 || name.Length > 253) return false;
            if (Regex.IsMatch(name, @"^\d{1,3}(\.\d{1,3}){3}$"))
                return name.Split('.').All(p => int.Parse(p) <= 255);
            var labels = name.Split('.');
            if (labels.Length == 1 && name.Length > 15) return false;
            // An all-digit last label would be a malformed address rather than a name.
            if (labels.Length > 1 && labels[labels.Length - 1].All(char.IsDigit)) return false;
            return labels.All(l => Label.IsMatch(l));
        }

        /// <summary>Reads DOMAIN\user or user@domain; the domain is required, since a push installs over the network.</summary>
        public static bool TryParseAccount(string account, out string domain, out string user, out string error)
        {
            domain = user = null;
            error = null;
            var a = (account ?? "").Trim();
            int slash = a.IndexOf('\\'), at = a.LastIndexOf('@');
            if (slash > 0 && slash == a.LastIndexOf('\\')) { domain = a.Substring(0, slash); user = a.Substring(slash + 1); }
            else if (slash < 0 && at > 0) { user = a.Substring(0, at); domain = a.Substring(at + 1); }
            if (string.IsNullOrWhiteSpace(domain) || string.IsNullOrWhiteSpace(user))
            {
                error = "Enter the account as DOMAIN\\user or user@domain.";
                domain = user = null;
                return false;
            }
            if (user.IndexOfAny("\"/\\[]:;|=,+*?<>@".ToCharArray()) >= 0 || domain.IndexOfAny("\"/\\[]:;|=,+*?<>@ ".ToCharArray()) >= 0 || user.Length > 104 || domain.Length > 255)
            {
                error = "The account name holds characters a Windows account cannot have.";
                domain = user = null;
                return false;
            }
            return true;
        }
    }
}
