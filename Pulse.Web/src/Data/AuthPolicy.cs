using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>How SCOM profiles map to tiers, operations and SCOM Pulse roles, and the emergency admin list.</summary>
    public static partial class AuthPolicy
    {
        /// <summary>SCOM's own user-role profiles, lowest first.</summary>
        public static readonly string[] Profiles = { "ReadOnlyOperator", "Operator", "AdvancedOperator", "Author", "Administrator" };

        /// <summary>
        /// Static fields initialise in the order written, so these three arrays must stay in this
        /// order: each later one concatenates the one above and would throw at type load if that
        /// one were still null.
        /// </summary>
        private static readonly string[] OperatorOps =
        {
            "Alert__Set", "MonitoringObject_MaintenanceMode__Set", "MonitoringObject_Health__Reset", "Task__Execute",
            "NotificationSubscription__Set", "NotificationSubscription__Delete"
        };
        /// <summary>
        /// Cumulative: the 6 Operator operations plus 2 gives 8 here, and Author below has 10.
        /// </summary>
        private static readonly string[] AdvancedOperatorOps = OperatorOps.Concat(new[] { "User_IsAdvancedOperator__Check", "ManagementPack__Set" }).ToArray();
        private static readonly string[] AuthorOps = AdvancedOperatorOps.Concat(new[] { "User_IsAuthor__Check", "ManagementPack__Get" }).ToArray();

        /// <summary>The tier a SCOM profile name gives ("Read-Only Operator" and "ReadOnlyOperator" alike); unknown profiles give None.</summary>
        public static ScomTier TierFromProfile(string profile)
        {
            // Null becomes "", and spaces and hyphens go before matching: "Read-Only Operator" and
            // "readonly-operators" both become "readonlyoperator(s)". Unknown text falls to None.
            switch ((profile ?? "").Replace(" ", "").Replace("-", "").Trim().ToLowerInvariant())
            {
                case "administrator": case "administrators": return ScomTier.Administrator;
                case "author": case "authors": return ScomTier.Author;
                case "advancedoperator": case "advancedoperators": return ScomTier.AdvancedOperator;
                case "operator": case "operators": return ScomTier.Operator;
                case "readonlyoperator": case "readonlyoperators": return ScomTier.ReadOnlyOperator;
                default: return ScomTier.None;
            }
        }

        /// <summary>The operations a profile grants when SCOM lists none for the role (an Administrator's are all, so none are listed).</summary>
        public static List<string> OperationsOfProfile(string profile)
        {
            // Administrator, ReadOnlyOperator and unknown profiles all get an empty list from the
            // default branch.
            switch (TierFromProfile(profile))
            {
                // ToList hands back a new list each call, so callers can change it without
                // touching the shared arrays.
                case ScomTier.Author: return AuthorOps.ToList();
                case ScomTier.AdvancedOperator: return AdvancedOperatorOps.ToList();
                case ScomTier.Operator: return OperatorOps.ToList();
                default: return new List<string>();
            }
        }

        /// <summary>Administrator and up administer SCOM Pulse; Operator and up may act; below that nothing is acted on.</summary>
        public static PulseRole RoleFromTier(ScomTier tier)
        {
            // Relies on ScomTier values rising with privilege; Operator, AdvancedOperator and
            // Author all become User.
            if (tier >= ScomTier.Administrator) return PulseRole.Admin;
            if (tier >= ScomTier.Operator) return PulseRole.User;
            return PulseRole.None;
        }

        /// <summary>True when one of the principals is on the emergency admin list (setting Auth.BreakGlass).</summary>
        public static bool IsBreakGlass(IEnumerable<string> principals)
        {
            // The setting is read again on every call, so a change to the list applies at once.
            var list = SettingsRepository.GetList("Auth.BreakGlass");
            // An empty list always gives false. Null principals count as none, and names compare
            // ordinal and case-insensitively.
            return list.Count > 0 && (principals ?? new string[0]).Any(p => list.Contains(p, StringComparer.OrdinalIgnoreCase));
        }
    }

    /// <summary>What each queued action type needs: its kind, the minimum tier and the SCOM operations.</summary>
    public partial class ActionRule
    {
        /// <summary>"Write" changes SCOM, "ReadFetch" only refreshes the cache, "AuditOnly" is recorded, never queued.</summary>
        public string Kind = "Write";
        public ScomTier MinTier;
        /// <summary>
        /// An empty list here means the tier alone decides, because All over no operations is true.
        /// </summary>
        public string[] Operations = new string[0];
        /// <summary>What the refusal says is needed.</summary>
        public string Needs = "";
    }

    public static partial class ActionPolicy
    {
        /// <summary>
        /// Ordinal keys: "acknowledge" does not find the "Acknowledge" rule.
        /// </summary>
        private static readonly Dictionary<string, ActionRule> Rules = new Dictionary<string, ActionRule>(StringComparer.Ordinal);

        /// <summary>
        /// Runs once, before the first use of ActionPolicy, so Rules is full before any lookup.
        /// </summary>
        static ActionPolicy()
        {
            Add("Write", ScomTier.Alert, "alert updates (Operator)", new[] { "Alert__Set" },
                "Acknowledge", "Resolve", "SetResolutionState", "AddComment", "SetOwner", "SetTicket", "SetCustomFields");
            Add("Write", ScomTier.RectifyScomUser, "maintenance mode (Operator)", new[] { "MonitoringObject_MaintenanceMode__Set" },
                "StartMaintenance", "StopMaintenance", "SaveNativeSchedule", "DeleteNativeSchedule", "SetNativeScheduleEnabled", "StopNativeSchedule", "ExtendNativeSchedule");
            Add("Write", ScomTier.Operations, "health reset (Operator)", new[] { "MonitoringObject_Health__Reset" },
                "ResetHealth", "RecalculateHealth", "ResetMonitor", "RecalculateMonitor");
            Add("Write", ScomTier.Operator, "task execution (Operator)", new[] { "Task__Execute" }, "RunTask", "RunRecovery", "RunDiagnostic");
            Add("Write", ScomTier.Control, "notification subscriptions (Operator)", new[] { "NotificationSubscription__Set" },
                "CreateSubscription", "UpdateSubscription", "SetSubscriptionEnabled");
            Add("Write", ScomTier.Control, "notification subscriptions (Operator)", new[] { "NotificationSubscription__Delete" }, "DeleteSubscription");
            Add("Write", ScomTier.AdvisorRecovery, "overrides (Advanced Operator)", new[] { "User_IsAdvancedOperator__Check", "ManagementPack__Set" },
                "CreateOverride", "UpdateOverride", "SetOverrideEnabled", "DeleteOverride");
            Add("Write", ScomTier.Author, "authoring (Author)", new[] { "User_IsAuthor__Check", "ManagementPack__Set" },
                "SaveGroup", "DeleteGroup", "SaveWatcher", "CreateManagementPack");
            Add("Write", ScomTier.Administrator, "management pack administration (Administrator)", new[] { "ManagementPack__Import" },
                "ImportManagementPack", "UninstallManagementPack");
            Add("ReadFetch", ScomTier.Administrator, "management pack administration (Administrator)", new[] { "ManagementPack__Import" }, "InspectManagementPack");
            Add("ReadFetch", ScomTier.Author, "management pack reads (Author)", new[] { "ManagementPack__Get" }, "ExportManagementPack");
            Add("Write", ScomTier.None, "agent administration (Administrator)", new[] { "Agent__Set" },
                "ApproveAgent", "RejectAgent", "UpdateAgents", "RepairAgent", "UninstallAgents", "AssignAgents", "SetAgentProxy", "PushAgents", "DiscoverComputers");
            Add("ReadFetch", ScomTier.None, "agent reads (Administration)", new[] { "Agent__Get" }, "FetchAgentFailovers");
            Add("Write", ScomTier.None, "notification channels (Administrator)", new[] { "NotificationEndpoint__Set" }, "SaveChannel", "DeleteChannel");
            Add("Write", ScomTier.None, "notification subscribers (Administrator)", new[] { "NotificationRecipient__Set" }, "SaveSubscriber", "DeleteSubscriber");
            Add("Write", ScomTier.None, "user roles (Administrator)", new[] { "UserRole__Set" }, "SaveUserRole", "DeleteUserRole");
            Add("Write", ScomTier.None, "resource pools (Administrator)", new[] { "ResourcePool__Set" }, "SavePool", "DeletePool");
            Add("Write", ScomTier.None, "Run As accounts (Administrator)", new[] { "SecureData__Set" },
                "SaveRunAsAssociation", "RemoveRunAsAssociation", "SetRunAsDistribution", "UpdateRunAsAccount", "DeleteRunAsAccount");
            Add("Write", ScomTier.None, "connectors (Administrator)", new[] { "Connector__Set" }, "DeleteConnector");
            Add("Write", ScomTier.None, "database grooming (Administrator)", new[] { "GlobalSettings__Set" }, "SetDbGrooming");
            Add("ReadFetch", ScomTier.None, "database grooming reads (Administration)", new[] { "GlobalSettings__Get" }, "RefreshDbGrooming");
            Add("ReadFetch", ScomTier.None, "the Administration read", new[] { "ManagementGroupAdministration__Get" }, "RefreshAdmin");
            // No operations are listed, so a clause passes on its tier alone.
            Add("ReadFetch", ScomTier.Administrator, "the Administrator profile", new string[0], "TestWarehouse", "RefreshAll", "RefreshCatalog");
            Add("ReadFetch", ScomTier.ReadOnly, "monitoring read access", new string[0],
                "FetchEvents", "FetchMonitors", "FetchMonitorHistory", "FetchEffectiveConfig", "FetchRelations", "FetchKnowledge",
                "FetchAlertHistory", "FetchObjectDetail", "RefreshGroup", "TrackClass", "FetchPerf");
            Add("AuditOnly", ScomTier.None, "nothing: recorded only", new string[0], "ApplyLicense", "SaveSettings");
        }

        /// <summary>
        /// Every type in one call shares the same operations array instance.
        /// </summary>
        private static void Add(string kind, ScomTier tier, string needs, string[] operations, params string[] types)
        {
            // The indexer overwrites, so a type added twice keeps the rule from its last Add.
            foreach (var t in types) Rules[t] = new ActionRule { Kind = kind, MinTier = tier, Needs = needs, Operations = operations };
        }

        public static IEnumerable<string> KnownTypes
        {
            // The live key collection of Rules, not a copy.
            get { return Rules.Keys; }
        }

        /// <summary>The rule for an action type; null for a type SCOM Pulse does not know.</summary>
        public static ActionRule RuleFor(string type)
        {
            ActionRule r;
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            return type != null && Rules.TryGetValue(type, out r) ? r : null;
        }

        /// <summary>The SCOM operations an action type needs (none for an unknown type).</summary>
        public static string[] OperationsFor(string type)
        {
            var r = RuleFor(type);
            // Hands back the rule's own array, not a copy.
            return r == null ? new string[0] : r.Operations;
        }

        /// <summary>The clauses (one per matched role) that meet the tier and grant every operation.</summary>
        public static IEnumerable<ScopeClause> RolesGranting(List<ScopeClause> clauses, ScomTier minTier, string[] operations)
        {
            // Null clauses give an empty result; null operations leave only the tier test. ToList
            // fixes the result at call time.
            return (clauses ?? new List<ScopeClause>()).Where(c => c.Tier >= minTier && (operations ?? new string[0]).All(c.Grants)).ToList();
        }
    }
}
