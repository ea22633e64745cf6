using System.Collections.Generic;
using System.Linq;
using Pulse.Data;

namespace Pulse.Web.Infrastructure
{
    // The authenticated user.
    public class PulseUser
    {
        public string Name;
        public string ShortName;
        public PulseRole Role;
        public string RoleSource;     // which fact resolved it
        public List<string> ScopeGroupIds;    // groups this user's roles grant
        public List<string> ScopeClassIds;    // class granular scopes
        public HashSet<string> TaskIds;       // tasks this user's roles may run
        public string ScopeSource;

        // The user's SCOM operator tier.
        public ScomTier Tier;
        public bool ScopeBounded;             // some role carries Scope
        public string ScomProfile = "";       // the SCOM role(s) behind the tier
        public List<ScopeClause> ScopeClauses = new List<ScopeClause>();
        public List<string> OwnGroupIds = new List<string>();

        public bool IsShare;                        // an uncredentialled browse session
        public List<string> MatchedPrincipals = new List<string>();
        public string MonitoringAccessMessage = "";

        public ScopeFilter Scope
        {
            get
            {
                var s = new ScopeFilter
                {
                    RoleBounded = ScopeBounded,
                    Clauses = ScopeClauses ?? new List<ScopeClause>(),
                    OwnGroupIds = OwnGroupIds ?? new List<string>(),
                };
                // Returning null rather than an empty filter lets callers treat an unscoped user
                // as seeing everything.
                return s.IsScoped ? s : null;   // null = no filter (list-existing pages)
            }
        }

        public bool IsScoped
        {
            get
            {
                // A bounded role with no fully open clause scopes the user;
                // otherwise only the user's own groups do.
                if (ScopeBounded && !(ScopeClauses ?? new List<ScopeClause>()).Any(c => c.IsFullyOpen))
                    return true;
                // An unbounded role, or a bounded one with a fully open clause, still counts as
                // scoped once the user owns a group.
                return OwnGroupIds != null && OwnGroupIds.Count > 0;
            }
        }

        // Monitoring read access: shares, unbounded roles, or bounded roles
        // that carry at least one scope clause.
        public bool HasMonitoringAccess
            => IsShare || !ScopeBounded || (ScopeClauses != null && ScopeClauses.Count > 0);

        public List<MatchedRole> MatchedRoles = new List<MatchedRole>();

        // The scope a named write may act within, narrowed to the tier and the
        // operations it needs; null when nothing narrows it.
        public ScopeFilter WriteScope(ScomTier need, params string[] operations)
        {
            // Narrowing by tier comes before narrowing by operation, and only when operations are
            // given.
            var s = new ScopeFilter
            {
                RoleBounded = ScopeBounded,
                Clauses = ScopeClauses ?? new List<ScopeClause>(),
                OwnGroupIds = OwnGroupIds ?? new List<string>(),
            }.ForTier(need);
            if (operations != null && operations.Length > 0) s = s.ForOperations(operations);
            return s.IsScoped ? s : null;
        }

        // Explicit, operation-specific SCOM privileges, evaluated only from the
        // user's own clauses. A share never grants them.
        public bool Grants(params string[] operations) =>
            !IsShare && ActionPolicy.RolesGranting(ScopeClauses, ScomTier.None, operations).Any();

        /// <summary>
        /// False for shares, unknown action types and AuditOnly rules; otherwise some clause must
        /// meet the rule's minimum tier and operations.
        /// </summary>
        public bool MayQueue(string actionType)
        {
            var rule = ActionPolicy.RuleFor(actionType);
            if (IsShare || rule == null || rule.Kind == "AuditOnly") return false;
            return ActionPolicy.RolesGranting(ScopeClauses, rule.MinTier, rule.Operations).Any();
        }

        // Surface gate: write actions exist for this user at all. Shares and
        // ReadFetch actions are not write capability.
        private bool? _canWrite;
        public bool CanWrite
        {
            get
            {
                // Computed once per instance and cached, so later changes to clauses or IsShare
                // are not reflected.
                if (_canWrite == null)
                    _canWrite = !IsShare && ActionPolicy.KnownTypes.Any(type =>
                    {
                        // RuleFor is assumed non-null for every known type; a null rule would
                        // throw here.
                        var r = ActionPolicy.RuleFor(type);
                        return r.Kind != "ReadFetch" && r.Kind != "AuditOnly" && MayQueue(type);
                    });
                return _canWrite.Value;
            }
        }

        // Reading administration needs the SCOM management group administration privilege.
        public bool CanReadAdministration => Grants("ManagementGroupAdministration__Get");

        /// <summary>
        /// Role comparisons rely on PulseRole's numeric order, with None as the lowest.
        /// </summary>
        public bool CanAct => !IsShare && Role > PulseRole.None;   // page-level
        public bool IsAdmin => !IsShare && Role == PulseRole.Admin;

        /// <summary>
        /// Tier comparison likewise depends on ScomTier being ordered from None upward.
        /// </summary>
        public bool HasTier(ScomTier need) => !IsShare && Tier >= need;
        /// <summary>
        /// A non-empty SCOM profile takes precedence over the break-glass note.
        /// </summary>
        public string TierLabel =>
            (Tier == ScomTier.AdvancedOperator ? "Advanced Operator"
           : Tier == ScomTier.ReadOnlyOperator ? "Read-Only Operator"
           : Tier == ScomTier.None ? "no monitoring profile"
           : Tier.ToString())
            + (ScomProfile.Length > 0 ? $" (SCOM role profile {ScomProfile})"
           : RoleSource == "break-glass" ? " (emergency admin exception)" : "");
    }
}
