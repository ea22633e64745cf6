using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Pulse.Web.Infrastructure
{
    /// <summary>Local-administrator evaluation that reads the authorisation token's actual groups,
    /// rather than relying on role checks alone.</summary>
    internal static class TokenGroups
    {
        /// <summary>
        /// TokenGroups in the TOKEN_INFORMATION_CLASS enumeration.
        /// </summary>
        private const int TokenGroupsClass = 2;

        private static readonly SecurityIdentifier LocalAdmins =
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(
            IntPtr tokenHandle, int tokenInformationClass, IntPtr tokenInformation, int tokenInformationLength, out int returnLength);

        // One SID_AND_ATTRIBUTES entry of the TOKEN_GROUPS array.
        [StructLayout(LayoutKind.Sequential)]
        private struct SidAndAttributes
        {
            public IntPtr Sid;
            public uint Attributes;
        }

        /// <summary>True when the token of <paramref name="identity"/> holds <paramref name="sid"/> as a group.</summary>
        public static bool TokenHasGroup(WindowsIdentity identity, SecurityIdentifier sid)
        {
            if (identity == null || identity.Token == IntPtr.Zero) return false;

            int length;
            // This first call is expected to fail; it only reports the buffer size the group list
            // needs.
            GetTokenInformation(identity.Token, TokenGroupsClass, IntPtr.Zero, 0, out length);
            if (length <= 0) return false;

            IntPtr buffer = Marshal.AllocHGlobal(length);
            try
            {
                if (!GetTokenInformation(identity.Token, TokenGroupsClass, buffer, length, out length)) return false;

                int count = Marshal.ReadInt32(buffer);
                int entrySize = Marshal.SizeOf(typeof(SidAndAttributes));
                // The entries begin one pointer size in: 4 bytes on 32-bit, and 8 on 64-bit, where
                // the count is padded to align the pointers.
                var firstEntry = new IntPtr(buffer.ToInt64() + IntPtr.Size); // after the DWORD GroupCount and its padding
                for (int g = 0; g < count; g++)
                {
                    var entry = (SidAndAttributes)Marshal.PtrToStructure(
                        new IntPtr(firstEntry.ToInt64() + (long)g * entrySize), typeof(SidAndAttributes));
                    // Each Sid points into the same buffer, so it is read before the buffer is
                    // freed in finally.
                    try { if (new SecurityIdentifier(entry.Sid).Equals(sid)) return true; }
                    catch { /* a malformed SID in one entry must not deny the membership a later entry might give */ }
                }
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>True when the caller holds the local built-in Administrators group in their token's actual
        /// memberships.
        /// Reads TOKEN_GROUPS as well as `WindowsPrincipal.IsInRole`: under UAC the latter evaluates the
        /// filtered token and reports FALSE for a split-token administrator.</summary>
        public static bool IsLocalAdministrator(System.Security.Principal.IPrincipal principal)
        {
            var windows = principal as WindowsPrincipal;
            if (windows == null) return false;

            // A genuinely elevated token also satisfies the plain membership check, so callers do not depend on
            // which path succeeds on a given host.
            try { if (windows.IsInRole(WindowsBuiltInRole.Administrator)) return true; } catch { }

            // The group entries are compared without their attribute flags, so a deny-only
            // Administrators entry on a filtered token still counts.
            try { return TokenHasGroup(windows.Identity as WindowsIdentity, LocalAdmins); }
            catch { return false; }
        }
    }
}
