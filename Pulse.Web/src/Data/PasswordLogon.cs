using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Pulse.Web.Infrastructure;

namespace Pulse.Data
{
    /// <summary>What the directory says of an account a session is restored for.</summary>
    public partial class AccountState
    {
        public string Upn { get; set; }
    }

    /// <summary>Windows checks the password: SCOM Pulse hashes and stores none.</summary>
    public static partial class PasswordLogon
    {
        private const int LogonNetworkCleartext = 8, ProviderDefault = 0;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string user, string domain, string password, int type, int provider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>The domain a bare user name belongs to: the server's own.</summary>
        public static string ServerDomain => Environment.UserDomainName;

        private static readonly char[] Forbidden = { '\\', '/', '"', '[', ']', ':', ';', '|', '=', ',', '+', '*', '?', '<', '>' };

        /// <summary>"DOMAIN\user", "user@upn.suffix" (Windows resolves it; no domain) or a bare "user" in
        /// <paramref name="defaultDomain"/>, as { domain, user }; null for a name that can name no account,
        /// or a domain outside <paramref name="allowedDomains"/> when that is given.</summary>
        public static string[] Split(string username, string defaultDomain, string[] allowedDomains)
        {
            var u = (username ?? "").Trim();
            if (u.Length == 0 || u.Length > 256) return null;
            string domain = defaultDomain, user = u;
            int slash = u.IndexOf('\\');
            if (slash >= 0) { domain = u.Substring(0, slash); user = u.Substring(slash + 1); }
            else if (u.IndexOf('@') > 0) domain = null;
            if (user.Length == 0 || user.IndexOfAny(Forbidden) >= 0 || (domain != null && (domain.Length == 0 || domain.IndexOfAny(Forbidden) >= 0)))
                return null;
            if (allowedDomains != null && domain != null && !allowedDomains.Contains(domain, StringComparer.OrdinalIgnoreCase)) return null;
            return new[] { domain, user };
        }

        /// <summary>The account's Windows identity when Windows accepts the password; else null, with the Windows
        /// error in <paramref name="code"/> (0 where this host has no Windows logon).</summary>
        public static WindowsIdentity Logon(string domain, string user, string password, out int code)
        {
            code = 0;
            IntPtr token;
            try
            {
                if (!LogonUser(user, domain, password, LogonNetworkCleartext, ProviderDefault, out token))
                {
                    code = Marshal.GetLastWin32Error();
                    return null;
                }
            }
            catch (DllNotFoundException) { return null; }
            catch (EntryPointNotFoundException) { return null; }
            try { return new WindowsIdentity(token); }
            finally { CloseHandle(token); }
        }

        /// <summary>An account of this server rather than of the domain.</summary>
        public static bool IsLocalAccount(WindowsIdentity id)
        {
            return id != null && id.Name.StartsWith(Environment.MachineName + "\\", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Asks the directory whether an account may still hold a session proven at a given time.</summary>
    public static partial class AccountCheck
    {
        public static AccountVerdict Check(string userSid, long provenAt, out AccountState state, out string problem)
        {
            state = null;
            problem = null;
            SearchResult found;
            try
            {
                var bytes = new byte[new SecurityIdentifier(userSid).BinaryLength];
                new SecurityIdentifier(userSid).GetBinaryForm(bytes, 0);
                using (var search = new DirectorySearcher(new DirectoryEntry(), "(objectSid=" + string.Concat(bytes.Select(b => "\\" + b.ToString("x2"))) + ")",
                    new[] { "userPrincipalName", "userAccountControl", "lockoutTime", "pwdLastSet" }))
                    found = search.FindOne();
            }
            catch (Exception ex)
            {
                problem = "the directory could not be read (" + ex.Message.Trim() + ")";
                return AccountVerdict.Unavailable;
            }
            if (found == null) { problem = "the account no longer exists"; return AccountVerdict.Rejected; }
            if ((Long(found, "userAccountControl") & 2) != 0) { problem = "the account is disabled"; return AccountVerdict.Rejected; }
            if (Long(found, "lockoutTime") > 0) { problem = "the account is locked out"; return AccountVerdict.Rejected; }
            var pwdSet = Long(found, "pwdLastSet");
            if (pwdSet > 0 && DateTimeOffset.FromFileTime(pwdSet).ToUnixTimeSeconds() > provenAt)
            {
                problem = "the password changed after the sign-in";
                return AccountVerdict.Rejected;
            }
            var upn = found.Properties["userPrincipalName"];
            state = new AccountState { Upn = upn.Count > 0 ? upn[0] as string ?? "" : "" };
            return AccountVerdict.Ok;
        }

        private static long Long(SearchResult r, string name)
        {
            var v = r.Properties[name];
            return v.Count > 0 ? Convert.ToInt64(v[0]) : 0;
        }
    }

    /// <summary>Windows tokens of restored sessions, kept a few minutes so that a request needs no new S4U logon.</summary>
    public static partial class TokenCache
    {
        private static readonly TimeSpan Life = TimeSpan.FromMinutes(10);
        private static readonly Dictionary<string, KeyValuePair<WindowsIdentity, DateTime>> Tokens =
            new Dictionary<string, KeyValuePair<WindowsIdentity, DateTime>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A copy of the cached token for the SID, else one from <paramref name="obtain"/>; null when none can be had.</summary>
        public static WindowsIdentity Acquire(string userSid, Func<WindowsIdentity> obtain)
        {
            lock (Tokens)
            {
                KeyValuePair<WindowsIdentity, DateTime> held;
                if (Tokens.TryGetValue(userSid, out held) && DateTime.UtcNow - held.Value < Life) return new WindowsIdentity(held.Key.Token);
            }
            WindowsIdentity fresh;
            try { fresh = obtain(); }
            catch (Exception) { return null; }
            if (fresh != null) Seed(userSid, fresh);
            return fresh;
        }

        public static void Seed(string userSid, WindowsIdentity id)
        {
            var copy = new WindowsIdentity(id.Token);
            lock (Tokens)
            {
                Forget(userSid);
                Tokens[userSid] = new KeyValuePair<WindowsIdentity, DateTime>(copy, DateTime.UtcNow);
            }
        }

        public static void Forget(string userSid)
        {
            lock (Tokens)
            {
                KeyValuePair<WindowsIdentity, DateTime> held;
                if (userSid == null || !Tokens.TryGetValue(userSid, out held)) return;
                Tokens.Remove(userSid);
                held.Key.Dispose();
            }
        }
    }
}
