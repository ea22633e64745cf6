using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Pulse.Data
{
    /// <summary>A notification channel (table NotificationChannel): e-mail, IM, SMS or command.</summary>
    public partial class ChannelInfo
    {
        public string Id, Name, DisplayName, Kind, Detail, ConfigJson;
    }

    /// <summary>A notification subscription (table NotificationSubscription). Criteria is SCOM's alert criteria
    /// expression (XML); the id/name lists are comma-separated.</summary>
    public partial class SubscriptionInfo
    {
        public string Id, Name, DisplayName, Description, Criteria, Channels, ChannelIds, Recipients, RecipientIds, Groups, Classes;
        public bool Enabled, CriteriaEditable;
        public DateTime? LastModified;

        /// <summary>The parts of the criteria the subscription form edits.</summary>
        public SubscriptionCriteria ParseCriteriaModel()
        {
            return SubscriptionCriteria.Parse(Criteria);
        }
    }

    /// <summary>One "Custom Field n equals value" condition.</summary>
    public partial class CustomFieldCriterion
    {
        public int Index;
        public string Value;
    }

    /// <summary>The subscription form's view of an alert criteria expression: severities, priorities, new alerts only
    /// (resolution state 0), alert name contains, named rules/monitors and custom fields.</summary>
    public partial class SubscriptionCriteria
    {
        public List<int> Severities = new List<int>(), Priorities = new List<int>();
        public bool NewOnly;
        public string NameContains = "";
        public List<string> WorkflowIds = new List<string>();
        public List<CustomFieldCriterion> CustomFields = new List<CustomFieldCriterion>();

        /// <summary>Reads every SimpleExpression (property, operator, value) of the criteria; unreadable text gives an empty model.</summary>
        public static SubscriptionCriteria Parse(string criteria)
        {
            var m = new SubscriptionCriteria();
            if (string.IsNullOrWhiteSpace(criteria)) return m;
            XElement root;
            try { root = XElement.Parse(criteria); }
            catch (System.Xml.XmlException) { return m; }
            foreach (var e in root.DescendantsAndSelf().Where(x => x.Name.LocalName == "SimpleExpression"))
            {
                var values = e.Elements().Where(x => x.Name.LocalName == "ValueExpression").ToList();
                var prop = values.SelectMany(v => v.Elements()).FirstOrDefault(x => x.Name.LocalName == "Property");
                var val = values.SelectMany(v => v.Elements()).FirstOrDefault(x => x.Name.LocalName == "Value");
                var op = e.Elements().FirstOrDefault(x => x.Name.LocalName == "Operator");
                if (prop == null || val == null) continue;
                string p = prop.Value.Trim(), v = val.Value.Trim(), o = op == null ? "Equal" : op.Value.Trim();
                int n;
                bool isInt = int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
                if (p == "Severity" && isInt) m.Severities.Add(n);
                else if (p == "Priority" && isInt) m.Priorities.Add(n);
                else if (p == "ResolutionState" && isInt && n == 0 && o == "Equal") m.NewOnly = true;
                else if ((p == "AlertName" || p == "Name") && o == "Like") m.NameContains = v.Trim('%');
                else if ((p == "ProblemId" || p == "RuleId" || p == "MonitorId") && !m.WorkflowIds.Contains(v)) m.WorkflowIds.Add(v);
                else if (p.StartsWith("CustomField", StringComparison.Ordinal) && int.TryParse(p.Substring(11), out n))
                    m.CustomFields.Add(new CustomFieldCriterion { Index = n, Value = v });
            }
            return m;
        }
    }

    public static partial class SubscriptionRepository
    {
        private const string Columns = "Id, Name, DisplayName, Description, Criteria, Channels, ChannelIds, Recipients, RecipientIds, Groups, Classes, "
            + "Enabled, CriteriaEditable, LastModified";

        private static SubscriptionInfo Read(IDataRecord r)
        {
            return new SubscriptionInfo
            {
                Id = Db.Str(r, 0), Name = Db.Str(r, 1), DisplayName = Db.Str(r, 2), Description = Db.Str(r, 3), Criteria = Db.Str(r, 4),
                Channels = Db.Str(r, 5), ChannelIds = Db.Str(r, 6), Recipients = Db.Str(r, 7), RecipientIds = Db.Str(r, 8),
                Groups = Db.Str(r, 9), Classes = Db.Str(r, 10), Enabled = Db.Str(r, 11) == "1", CriteriaEditable = Db.Str(r, 12) == "1",
                LastModified = Db.Parse(Db.Str(r, 13))
            };
        }

        public static List<SubscriptionInfo> All()
        {
            return Db.Query("SELECT " + Columns + " FROM NotificationSubscription ORDER BY COALESCE(NULLIF(DisplayName,''), Name) COLLATE NOCASE", Read);
        }

        public static SubscriptionInfo Get(string id)
        {
            return Db.Query("SELECT " + Columns + " FROM NotificationSubscription WHERE Id = ?1", Read, id ?? "").FirstOrDefault();
        }

        /// <summary>Records an enable change locally, ahead of the service's sync.</summary>
        public static void SetEnabled(string id, bool enabled)
        {
            Db.Execute("UPDATE NotificationSubscription SET Enabled = ?2 WHERE Id = ?1", id, enabled);
        }
    }

    /// <summary>
    /// Subscriptions a Delegated Administrator with Notification Management may manage: those that notify
    /// them alone, through subscriber records named after their own sign-in.
    /// </summary>
    public static partial class SubscriptionOwnership
    {
        private static readonly char[] Comma = { ',' };

        private static List<string> Ids(string list)
        {
            return (list ?? "").Split(Comma, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        /// <summary>The subscriber records named after the principal.</summary>
        public static List<SubscriberInfo> OwnSubscribers(string principal)
        {
            return AdminRepository.Subscribers().Where(s => string.Equals((s.Name ?? "").Trim(), (principal ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                && (principal ?? "").Trim().Length > 0).ToList();
        }

        public static HashSet<string> OwnSubscriberIds(string principal)
        {
            return new HashSet<string>(OwnSubscribers(principal).Select(s => s.Id), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>True when the subscription has recipients and every one of them is the caller's own.</summary>
        public static bool IsOwn(SubscriptionInfo sub, HashSet<string> own)
        {
            var ids = Ids(sub.RecipientIds);
            return ids.Count > 0 && own != null && ids.All(own.Contains);
        }

        /// <summary>The subscriptions that notify the principal alone.</summary>
        public static List<SubscriptionInfo> Own(string principal)
        {
            var own = OwnSubscriberIds(principal);
            return own.Count == 0 ? new List<SubscriptionInfo>() : SubscriptionRepository.All().Where(s => IsOwn(s, own)).ToList();
        }

        /// <summary>True when every chosen subscriber id is one of the caller's own (none chosen passes).</summary>
        public static bool RecipientsAreOwn(List<string> recipientIds, HashSet<string> own)
        {
            return (recipientIds ?? new List<string>()).All(id => own != null && own.Contains(id));
        }

        /// <summary>For a caller whose subscription write is bounded to groups: the subscription must be scoped to
        /// groups, all inside that bound. Status is 400 for a missing choice, 403 for a group beyond reach.</summary>
        public static string ReachProblem(bool scopeBounded, int groupCount, bool groupsCovered, out int status)
        {
            status = 403;
            if (!scopeBounded) return null;
            if (groupCount == 0)
            {
                status = 400;
                return "Your SCOM user role reaches only some groups — scope the subscription to one or more of them.";
            }
            if (!groupsCovered) return "One or more chosen groups are outside the groups your SCOM user role reaches.";
            return null;
        }
    }
}
