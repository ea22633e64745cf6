using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pulse.Data
{
    /// <summary>
    /// Which account a task may run under. "configured": the account the task's Run As profile sets (the predefined
    /// account), unless an administrator turned that off (Tasks.PredefinedAccount). "explicit": an account and password
    /// the operator types, deposited with the service and never stored; it needs a profile that may run tasks as
    /// another account, and for a role limited by scope, clauses that let this task run on every target.
    /// </summary>
    public static partial class TaskAccountRules
    {
        public const int MaxParameters = 32;
        private static readonly Regex ParameterName = new Regex(@"^[A-Za-z_][A-Za-z0-9_.\-]{0,63}$");
        private static readonly char[] AccountForbidden = "\"/[]:;|=,+*?<>".ToCharArray();

        /// <summary>Whether tasks may run under the predefined (configured) account; on unless turned off in Settings.</summary>
        public static bool PredefinedEnabled()
        {
            return SettingsRepository.GetBool("Tasks.PredefinedAccount", true);
        }

        /// <summary>Why this account mode cannot run the task on these targets, or null when it can.</summary>
        public static string Problem(string mode, string taskId, IList<string> targets, ScopeFilter scope, bool mayUseOtherAccount, bool predefinedEnabled)
        {
            if (targets == null || targets.Count == 0) return "Choose at least one target.";
            if (mode == "configured")
                return predefinedEnabled ? null
                    : "Running tasks under the predefined Run As account is turned off in SCOM Pulse's settings. Supply an account to run this task.";
            if (mode != "explicit") return "Unknown account mode '" + mode + "'.";
            if (!mayUseOtherAccount)
                return "Running a task under another account needs the SCOM Advanced Operator profile or better.";
            if (scope != null && scope.RoleBounded)
            {
                var wanted = targets.Where(t => !string.IsNullOrEmpty(t)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var reached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in (scope.Clauses ?? new List<ScopeClause>()).Where(c => c.Grants("Task__Execute") && c.AllowsTask(taskId)))
                    foreach (var id in ObjectRepository.FilterInScope(wanted, scope.Only(c))) reached.Add(id);
                if (wanted.Any(t => !reached.Contains(t)))
                    return "Your SCOM user roles do not let you run this task on every selected object, so it cannot run under another account here.";
            }
            return null;
        }

        /// <summary>Why the task parameters cannot be relayed, or null.</summary>
        public static string ParameterProblem(IEnumerable<string> names)
        {
            var list = (names ?? new string[0]).ToList();
            if (list.Count > MaxParameters) return "A task takes at most " + MaxParameters + " parameter overrides; this request named " + list.Count + ".";
            foreach (var n in list)
                if (n == null || !ParameterName.IsMatch(n)) return "'" + n + "' is not a task parameter name.";
            return null;
        }

        /// <summary>Splits "DOMAIN\user" or "user@domain.tld" (domain "" for the UPN form and for a bare user name).</summary>
        public static bool TryParseAccount(string account, out string domain, out string user, out string error)
        {
            domain = ""; user = ""; error = null;
            account = (account ?? "").Trim();
            if (account.Length == 0) { error = "Enter the account as DOMAIN\\user or user@domain."; return false; }
            int slash = account.IndexOf('\\');
            if (slash >= 0)
            {
                domain = account.Substring(0, slash).Trim();
                user = account.Substring(slash + 1).Trim();
                if (domain.Length == 0 || user.Length == 0 || user.IndexOf('\\') >= 0 || user.IndexOf('@') >= 0)
                { error = "'" + account + "' is not an account: use DOMAIN\\user or user@domain."; domain = user = ""; return false; }
            }
            else
            {
                user = account;
                int at = user.IndexOf('@');
                if (at == 0 || at == user.Length - 1 || (at > 0 && user.IndexOf('@', at + 1) >= 0))
                { error = "'" + account + "' is not an account: use DOMAIN\\user or user@domain."; user = ""; return false; }
            }
            if (user.IndexOfAny(AccountForbidden) >= 0 || domain.IndexOfAny(AccountForbidden) >= 0 || user.Length > 104 || domain.Length > 255)
            { error = "The account name holds characters Windows does not allow in account names."; domain = user = ""; return false; }
            return true;
        }
    }

    /// <summary>Tasks that change or stop what they run on. Running one needs the confirm-token round trip.</summary>
    public static partial class TaskGuards
    {
        private static readonly Regex Disruptive = new Regex(
            @"(restart|reboot|shut\s*down|shutdown|stop|kill|terminate|uninstall|remove|delete|reset|flush|clear|purge|disable|repair|failover)",
            RegexOptions.IgnoreCase);

        /// <summary>The warning for a guarded task, or null when the task is not guarded.</summary>
        public static string For(string taskName)
        {
            var m = Disruptive.Match(taskName ?? "");
            if (!m.Success) return null;
            return "This task can " + m.Value.ToLowerInvariant() + " something on its targets. Confirm to run it.";
        }
    }
}
