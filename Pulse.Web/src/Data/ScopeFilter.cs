using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>
    /// What one matched SCOM user role grants: its tier, the operations it may perform (null: every
    /// operation, an Administrator role) and the groups, classes and tasks it is limited to.
    /// </summary>
    public partial class ScopeClause
    {
        public string RoleId = "";
        public string RoleName = "";
        public ScomTier Tier;
        /// <summary>Null grants every operation.</summary>
        public HashSet<string> Operations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public bool AllGroups;
        public List<string> GroupIds = new List<string>();
        public bool AllClasses;
        public List<string> ClassIds = new List<string>();
        public bool AllTasks;
        public List<string> TaskIds = new List<string>();

        /// <summary>Bounded neither by groups nor by classes.</summary>
        public bool IsFullyOpen
        {
            get { return AllGroups && AllClasses; }
        }

        /// <summary>The clause of a SCOM Administrator: every operation, group, class and task.</summary>
        public static ScopeClause Open()
        {
            return new ScopeClause { RoleName = "Administrator", Tier = ScomTier.Admin, Operations = null, AllGroups = true, AllClasses = true, AllTasks = true };
        }

        public bool Grants(string operation)
        {
            return Operations == null || Operations.Contains(operation);
        }

        public bool AllowsTask(string taskId)
        {
            return AllTasks || TaskIds.Contains(taskId, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The scope a read or write is limited to. An object is in scope when it passes ANY clause (member of one
    /// of the clause's groups unless AllGroups, of one of its classes unless AllClasses) and, when OwnGroupIds
    /// is not empty, is a member of one of those too. A role-bounded filter with no clause holds nothing.
    /// Callers use null for "unscoped".
    /// </summary>
    public partial class ScopeFilter
    {
        public bool RoleBounded { get; set; }
        public List<ScopeClause> Clauses { get; set; } = new List<ScopeClause>();
        public List<string> OwnGroupIds { get; set; } = new List<string>();

        /// <summary>True when something limits it: a role bound without a fully open clause, or own groups.</summary>
        public bool IsScoped
        {
            get
            {
                if (RoleBounded && !(Clauses ?? new List<ScopeClause>()).Any(c => c.IsFullyOpen)) return true;
                return OwnGroupIds != null && OwnGroupIds.Count > 0;
            }
        }

        /// <summary>The same filter keeping only the clauses whose tier is the needed one or higher.</summary>
        public ScopeFilter ForTier(ScomTier need)
        {
            return With((Clauses ?? new List<ScopeClause>()).Where(c => c.Tier >= need));
        }

        /// <summary>The same filter keeping only the clauses that grant every one of the operations.</summary>
        public ScopeFilter ForOperations(params string[] operations)
        {
            return With((Clauses ?? new List<ScopeClause>()).Where(c => (operations ?? new string[0]).All(c.Grants)));
        }

        /// <summary>The same filter limited to one clause.</summary>
        public ScopeFilter Only(ScopeClause clause)
        {
            return With(new[] { clause });
        }

        /// <summary>A role-bounded filter of one clause over the groups (null: all) and classes (null: all), with own groups.</summary>
        public static ScopeFilter Single(IEnumerable<string> groupIds, IEnumerable<string> classIds, IEnumerable<string> ownGroupIds)
        {
            var c = new ScopeClause
            {
                Operations = null, Tier = ScomTier.Admin, AllTasks = true,
                AllGroups = groupIds == null, GroupIds = (groupIds ?? new string[0]).ToList(),
                AllClasses = classIds == null, ClassIds = (classIds ?? new string[0]).ToList()
            };
            return new ScopeFilter { RoleBounded = true, Clauses = new List<ScopeClause> { c }, OwnGroupIds = (ownGroupIds ?? new string[0]).ToList() };
        }

        /// <summary>Every group the filter names: the clauses' groups and the own groups, once each.</summary>
        public IEnumerable<string> AllGroupIds()
        {
            return (Clauses ?? new List<ScopeClause>()).Where(c => !c.AllGroups).SelectMany(c => c.GroupIds)
                .Concat(OwnGroupIds ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>The tasks the clauses that may execute tasks offer; null when one of them offers every task.</summary>
        public HashSet<string> OfferedTaskIds()
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in (Clauses ?? new List<ScopeClause>()).Where(c => c.Grants("Task__Execute")))
            {
                if (c.AllTasks) return null;
                ids.UnionWith(c.TaskIds);
            }
            return ids;
        }

        private ScopeFilter With(IEnumerable<ScopeClause> clauses)
        {
            return new ScopeFilter { RoleBounded = RoleBounded, Clauses = clauses.ToList(), OwnGroupIds = OwnGroupIds ?? new List<string>() };
        }
    }
}
