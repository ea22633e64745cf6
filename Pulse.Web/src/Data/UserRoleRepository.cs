using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>A SCOM user role as the service synced it (tables UserRole, UserRolePrincipal, UserRoleScope).</summary>
    public partial class UserRole
    {
        public string Id = "";
        public string Name = "";
        public string DisplayName = "";
        /// <summary>The SCOM profile: Administrator, Author, AdvancedOperator, Operator, ReadOnlyOperator, ...</summary>
        public string Profile = "";
        public bool IsSystem;
        public List<string> Members = new List<string>();
        public bool AllGroups;
        public List<string> GroupIds = new List<string>();
        public bool AllClasses;
        public List<string> ClassIds = new List<string>();
        public bool AllTasks;
        public List<string> TaskIds = new List<string>();
        /// <summary>The operations SCOM lists for the role; null when the service stored none, then the profile's apply.</summary>
        public List<string> Operations;
        public RoleGrantState GrantState;
        /// <summary>Why the grants are unreadable or silent, as the service recorded it.</summary>
        public string GrantNote = "";
    }

    /// <summary>One SCOM user role a caller matched, with whether it grants anything.</summary>
    public partial class MatchedRole
    {
        public string Id = "";
        public string Name = "";
        public string Profile = "";
        public ScomTier Tier;
        public RoleGrantState State;
        public string Note = "";
        /// <summary>The caller's principals that are members of the role.</summary>
        public List<string> Through = new List<string>();
    }

    /// <summary>What a caller's matched SCOM user roles add up to. A new instance is "nothing matched".</summary>
    public partial class ResolvedRoleScope
    {
        public List<MatchedRole> Roles = new List<MatchedRole>();
        public List<ScopeClause> Clauses = new List<ScopeClause>();
        public List<string> MatchedPrincipals = new List<string>();
        public ScomTier Tier = ScomTier.None;
        public string BestProfile = "";
        public bool IsAdministrator;
        public bool AllGroups;
        public List<string> GroupIds = new List<string>();
        public bool AllClasses;
        public List<string> ClassIds = new List<string>();

        /// <summary>A role that grants something (a readable role with a monitoring profile) matched.</summary>
        public bool HasMonitoringRole
        {
            get { return IsAdministrator || Clauses.Count > 0; }
        }

        public bool HasUnreadableRole
        {
            get { return Roles.Any(r => r.State == RoleGrantState.Unreadable); }
        }

        public IEnumerable<string> RoleNames
        {
            get { return Roles.Select(r => r.Name + " (" + r.Profile + (r.State == RoleGrantState.Granted ? "" : ", " + r.State.ToString().ToLowerInvariant()) + ")"); }
        }
    }

    /// <summary>The SCOM user roles the service synced, and what a set of principals resolves to through them.</summary>
    public static partial class UserRoleRepository
    {
        private const string Columns = "Id, Name, DisplayName, Profile, IsSystem, AllGroups, AllClasses, AllTasks, Operations, GrantState, GrantNote";

        public static int Count()
        {
            return (int)Db.ScalarLong("SELECT COUNT(*) FROM UserRole");
        }

        public static List<UserRole> All()
        {
            var roles = Db.Query("SELECT " + Columns + " FROM UserRole ORDER BY COALESCE(NULLIF(DisplayName, ''), Name)", Read);
            var byId = roles.ToDictionary(r => r.Id, StringComparer.OrdinalIgnoreCase);
            foreach (var m in Db.Query("SELECT RoleId, Principal FROM UserRolePrincipal ORDER BY Principal", rd => new[] { Db.Str(rd, 0), Db.Str(rd, 1) }))
            {
                UserRole r;
                if (byId.TryGetValue(m[0], out r)) r.Members.Add(m[1]);
            }
            foreach (var s in Db.Query("SELECT RoleId, Kind, ScopeId FROM UserRoleScope ORDER BY ScopeId", rd => new[] { Db.Str(rd, 0), Db.Str(rd, 1), Db.Str(rd, 2) }))
            {
                UserRole r;
                if (!byId.TryGetValue(s[0], out r)) continue;
                if (s[1] == "group") r.GroupIds.Add(s[2]);
                else if (s[1] == "class") r.ClassIds.Add(s[2]);
                else if (s[1] == "task") r.TaskIds.Add(s[2]);
            }
            return roles;
        }

        public static UserRole Get(string id)
        {
            return All().FirstOrDefault(r => r.Id.Equals(id ?? "", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Every principal that is a member of some role.</summary>
        public static IEnumerable<string> AllPrincipals()
        {
            return Db.Query("SELECT DISTINCT Principal FROM UserRolePrincipal ORDER BY Principal", rd => Db.Str(rd, 0));
        }

        /// <summary>The profiles a role can carry: SCOM's own, and any other a synced role names.</summary>
        public static List<string> Profiles()
        {
            return AuthPolicy.Profiles.Concat(Db.Query("SELECT DISTINCT Profile FROM UserRole WHERE Profile <> ''", rd => Db.Str(rd, 0)))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>What the roles whose members include one of the principals grant together.</summary>
        public static ResolvedRoleScope Resolve(List<string> principals)
        {
            var mine = new HashSet<string>(principals ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var result = new ResolvedRoleScope();
            var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var role in All())
            {
                var through = role.Members.Where(mine.Contains).ToList();
                if (through.Count == 0) continue;
                matched.UnionWith(through);
                var tier = AuthPolicy.TierFromProfile(role.Profile);
                var m = new MatchedRole { Id = role.Id, Name = string.IsNullOrEmpty(role.DisplayName) ? role.Name : role.DisplayName, Profile = role.Profile, Tier = tier, State = role.GrantState, Note = role.GrantNote, Through = through };
                result.Roles.Add(m);
                if (m.State != RoleGrantState.Granted) continue;
                if (tier == ScomTier.Administrator)
                {
                    result.IsAdministrator = true;
                    result.Clauses.Add(ScopeClause.Open());
                }
                else
                {
                    var ops = role.Operations ?? AuthPolicy.OperationsOfProfile(role.Profile);
                    // A role below the read-only profile that names no operation is not a monitoring role.
                    if (tier < ScomTier.ReadOnlyOperator && ops.Count == 0) { m.State = RoleGrantState.Silent; continue; }
                    result.Clauses.Add(new ScopeClause
                    {
                        RoleId = role.Id, RoleName = m.Name, Tier = tier,
                        Operations = new HashSet<string>(ops, StringComparer.OrdinalIgnoreCase),
                        AllGroups = role.AllGroups, GroupIds = role.GroupIds.ToList(),
                        AllClasses = role.AllClasses, ClassIds = role.ClassIds.ToList(),
                        AllTasks = role.AllTasks, TaskIds = role.TaskIds.ToList()
                    });
                }
                if (tier > result.Tier) { result.Tier = tier; result.BestProfile = role.Profile; }
            }
            result.AllGroups = result.Clauses.Any(c => c.AllGroups);
            result.AllClasses = result.Clauses.Any(c => c.AllClasses);
            result.GroupIds = result.Clauses.Where(c => !c.AllGroups).SelectMany(c => c.GroupIds).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            result.ClassIds = result.Clauses.Where(c => !c.AllClasses).SelectMany(c => c.ClassIds).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            result.MatchedPrincipals = matched.ToList();
            return result;
        }

        private static UserRole Read(System.Data.IDataRecord rd)
        {
            var ops = Db.Str(rd, 8);
            RoleGrantState state;
            return new UserRole
            {
                Id = Db.Str(rd, 0), Name = Db.Str(rd, 1), DisplayName = Db.Str(rd, 2), Profile = Db.Str(rd, 3),
                IsSystem = Db.Str(rd, 4) == "1", AllGroups = Db.Str(rd, 5) == "1", AllClasses = Db.Str(rd, 6) == "1", AllTasks = Db.Str(rd, 7) == "1",
                Operations = ops.Length == 0 ? null : PulseJson.Deserialize<List<string>>(ops),
                GrantState = Enum.TryParse(Db.Str(rd, 9), true, out state) ? state : RoleGrantState.Granted,
                GrantNote = Db.Str(rd, 10)
            };
        }
    }
}
