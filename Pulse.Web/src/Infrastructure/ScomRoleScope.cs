/*
 * Turns a signed-in user's matched SCOM user roles into the tier, role, scope and task fields on
 * PulseUser. Apply checks the break-glass list first, then asks Cached. Cached returns null until
 * any roles are synced; otherwise it matches principals through MatchPrincipals, resolves them
 * through UserRoleRepository and caches the result under the lowercased name plus the role-sync
 * stamp. IsVerifiedAdministrator, Resolved and MatchedScomPrincipals read that same cache, and
 * Invalidate drops every entry carrying the key prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using Pulse.Data;
using Pulse.Web.Models;

namespace Pulse.Web.Infrastructure
{
    /// <summary>
    /// Role-first SCOM authorization: the caller's matched SCOM user roles decide the tier and the
    /// group/class/task scope. Resolutions are cached per user and role-sync stamp.
    /// </summary>
    public static class ScomRoleScope
    {
        /// <summary>
        /// Set as the only group id when a bounded user is granted no groups, so their list never
        /// matches the empty list the AllGroups case produces.
        /// </summary>
        public const string NothingGroupId = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// The Count check means an empty Auth.BreakGlass setting never matches, before any
        /// principal is tested through PulseController.InAny.
        /// </summary>
        public static bool IsBreakGlass(PulseUser user, IPrincipal principal)
        {
            var ids = SettingsRepository.GetList("Auth.BreakGlass");
            return ids.Count > 0 && PulseController.InAny(principal, user.Name, ids);
        }

        /// <summary>Applies the role-first model onto <paramref name="user"/>.</summary>
        public static void Apply(PulseUser user, IPrincipal principal)
        {
            // Share users return here with every role and scope field left as it was.
            if (user.IsShare) return;

            // Break-glass is checked before the role cache, so it grants Admin with open scope
            // even when no roles have been synced.
            if (IsBreakGlass(user, principal))
            {
                user.Role = PulseRole.Admin;
                user.Tier = ScomTier.Admin;
                user.RoleSource = "break-glass";
                user.ScopeBounded = false;
                user.ScopeClauses = new List<ScopeClause> { ScopeClause.Open() };
                user.TaskIds = null;
                return;
            }

            var resolved = Cached(user.Name, principal);
            // Cached returns null only on a cache miss while UserRoleRepository holds no roles, so
            // this flag means no roles have been synced yet.
            var synthesizedNothing = resolved == null;
            if (synthesizedNothing)
                resolved = new ResolvedRoleScope(); // synthesize Nothing (no roles synced yet)

            user.RoleSource = "scom-role";
            user.ScopeSource = "scom-role";
            user.ScomProfile = resolved.BestProfile ?? "";
            user.Tier = resolved.Tier;
            user.Role = AuthPolicy.RoleFromTier(resolved.Tier);
            user.MatchedRoles = resolved.Roles.ToList();

            // An administrator gets the same open scope as break-glass, but RoleSource stays
            // "scom-role".
            if (resolved.IsAdministrator)
            {
                user.ScopeBounded = false;
                user.ScopeClauses = new List<ScopeClause> { ScopeClause.Open() };
                user.TaskIds = null;
                return;
            }

            // Every path below this point is bounded, whether or not a monitoring role was found.
            user.ScopeBounded = true;
            if (!resolved.HasMonitoringRole)
            {
                // The message depends on the case: no synced roles comes first, then a matched
                // role whose permissions could not be read, then plain absence of a grant.
                user.MonitoringAccessMessage = synthesizedNothing
                    ? "Monitoring access is waiting for SCOM role verification. Refresh after the service synchronizes user roles."
                    : resolved.HasUnreadableRole
                        ? "Your sign-in matched a SCOM user role whose permissions SCOM Pulse could not read, so it grants nothing here yet. Open /Access for the role and the reason, and ask your SCOM Pulse administrator to check the service's role sync."
                        : "Your account hasn't been granted monitoring access. Ask your SCOM administrator to assign an appropriate SCOM user role.";
                // No monitoring role leaves the user with the sentinel group, no classes, no
                // clauses and an empty task set rather than a null one.
                user.ScopeGroupIds = new List<string> { NothingGroupId };
                user.ScopeClassIds = new List<string>();
                user.ScopeClauses = new List<ScopeClause>();
                user.TaskIds = new HashSet<string>();
            }
            else
            {
                user.ScopeClauses = resolved.Clauses.ToList();
                // AllGroups yields an empty list. Specific groups are copied. No groups at all
                // falls back to the sentinel id.
                user.ScopeGroupIds = resolved.AllGroups
                    ? new List<string>()
                    : (resolved.GroupIds.Count > 0 ? resolved.GroupIds.ToList() : new List<string> { NothingGroupId });
                // Unlike groups, an empty ClassIds is copied as it is, with no sentinel.
                user.ScopeClassIds = resolved.AllClasses ? new List<string>() : resolved.ClassIds.ToList();
                var filter = new ScopeFilter
                {
                    RoleBounded = true,
                    Clauses = user.ScopeClauses
                };
                // Offered task ids are derived from the same clauses the user was just given.
                user.TaskIds = filter.OfferedTaskIds();
            }
        }

        public static bool IsVerifiedAdministrator(string name, IPrincipal principal)
        {
            // An anonymous or missing principal is refused before the cache is read, so it cannot
            // reuse a cached administrator entry.
            if (principal == null || principal.Identity == null || !principal.Identity.IsAuthenticated)
                return false;
            var resolved = Cached(name, principal);
            return resolved != null && resolved.IsAdministrator;
        }

        public static ResolvedRoleScope Resolved(string name, IPrincipal principal) => Cached(name, principal);

        /// <summary>
        /// Minutes come from Auth.ScomRoleTtlMinutes, with 15 as the default. A value of 0 or below
        /// is raised to 1.
        /// </summary>
        private static int Ttl() => Math.Max(1, SettingsRepository.GetInt("Auth.ScomRoleTtlMinutes", 15));

        public static List<string> MatchedScomPrincipals(string name, IPrincipal principal)
        {
            var resolved = Cached(name, principal);
            return resolved == null ? new List<string>() : resolved.MatchedPrincipals.ToList();
        }

        /// <summary>Cached role-first resolution for the caller's Windows token; null until roles are synced.</summary>
        private static ResolvedRoleScope Cached(string name, IPrincipal principal)
        {
            var key = "pulse.rolescope." + name.ToLowerInvariant() + "|" + SettingsRepository.Get("Sync.UserRolesStamp", "");
            if (HttpRuntime.Cache[key] is ResolvedRoleScope c) return c;
            // Nothing is cached here, so every call retries until roles appear.
            if (UserRoleRepository.Count() == 0) return null;

            var resolved = UserRoleRepository.Resolve(
                MatchPrincipals(name, UserRoleRepository.AllPrincipals(),
                    p => PulseController.IsInRole(principal, p), TokenGroups.IsLocalAdministrator(principal),
                    AccessHealth.HostIsManagementServer(), AccessHealth.MachineLocalTest()));
            // The expiry is absolute, so an entry lives at most the TTL regardless of how often it
            // is read.
            HttpRuntime.Cache.Insert(key, resolved, null, DateTime.UtcNow.AddMinutes(Ttl()),
                System.Web.Caching.Cache.NoSlidingExpiration);
            return resolved;
        }

        /// <summary>The principals this user is matched against: their own identity and every
        /// synced role principal they hold. A machine-local principal counts only on the
        /// management server itself; BUILTIN\Administrators there counts only for a local
        /// administrator, any other machine-local one only on verified membership.</summary>
        internal static List<string> MatchPrincipals(
            string name,
            IEnumerable<string> rolePrincipals,
            Func<string, bool> inRole,
            bool localAdministrator,
            bool hostIsManagementServer,
            Func<string, bool> machineLocal)
        {
            // The user's own name is always the first entry, even when no role principal matches.
            var principals = new List<string> { name };
            foreach (var p in rolePrincipals)
            {
                // A role principal equal to the user's name, compared case-insensitively, is
                // skipped so it is not listed twice.
                if (p.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;

                if (machineLocal(p))
                {
                    // Off the management server a machine-local principal never reaches the matcher.
                    if (!hostIsManagementServer) continue;

                    // BUILTIN\Administrators is judged only by the localAdministrator flag, never
                    // by inRole.
                    if (p.Equals("BUILTIN\\Administrators", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!localAdministrator) continue;
                        principals.Add(p);
                        continue;
                    }

                    // Any other machine-local identity must still be a verified CURRENT membership.
                    if (inRole(p)) principals.Add(p);
                    continue;
                }

                // Non-local principals count only when inRole confirms membership.
                if (inRole(p)) principals.Add(p);
            }
            return principals;
        }

        public static void Invalidate()
        {
            // Matching keys are gathered first and removed after the loop, so the cache is not
            // changed while its enumerator walks it.
            var keys = new List<string>();
            var e = HttpRuntime.Cache.GetEnumerator();
            while (e.MoveNext())
            {
                var k = e.Key as string;
                if (k != null && k.StartsWith("pulse.rolescope.")) keys.Add(k);
            }
            foreach (var k in keys) HttpRuntime.Cache.Remove(k);
        }
    }
}
