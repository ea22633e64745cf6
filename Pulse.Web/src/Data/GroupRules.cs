using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>
    /// The rules of group authoring. A group's membership is of one kind: dynamic (membership rules the group
    /// populator evaluates), static (explicit members), sealed (defined in a sealed pack) or defaultmp (stored in the
    /// Default Management Pack). Stored rules (ScomClass.GroupRulesJson) are a JSON array of rows: a membership rule
    /// {classId, classLabel, property, op, value}, or an explicit member {classId, classLabel, memberId}.
    /// </summary>
    public static partial class GroupRules
    {
        /// <summary>The comparison operators a membership rule may use.</summary>
        public static readonly string[] Operators = { "Equal", "NotEqual", "Greater", "Less", "GreaterEqual", "LessEqual",
            "Like", "NotLike", "MatchesRegularExpression", "DoesNotMatchRegularExpression", "Contains", "DoesNotContain" };

        /// <summary>The short label the groups grid shows for a membership kind.</summary>
        public static string Badge(string kind)
        {
            switch (kind ?? "")
            {
                case "dynamic": return "Dynamic";
                case "static": return "Explicit";
                case "sealed": return "Sealed";
                case "defaultmp": return "Default MP";
                default: return "";
            }
        }

        /// <summary>Why a group cannot be edited here, or "" when it can.</summary>
        public static string Reason(string kind, bool canWrite)
        {
            switch (kind ?? "")
            {
                case "sealed": return "This group is defined in a sealed management pack; its membership can only change with a new version of that pack.";
                case "defaultmp": return "This group is stored in the Default Management Pack, which SCOM Pulse does not write to. Recreate it in a dedicated unsealed pack.";
                case "dynamic":
                case "static":
                    return canWrite ? "" : "You can see this group but not change it: changing a group needs a SCOM user role with the Author profile or better that covers it.";
                default: return "SCOM Pulse has not read how this group's membership is defined yet — it appears after the next catalog sync.";
            }
        }

        /// <summary>The explicit members in stored rules, each once, in stored order.</summary>
        public static List<string> ExplicitMemberIds(string rulesJson)
        {
            List<Dictionary<string, object>> rows;
            try { rows = PulseJson.Deserialize<List<Dictionary<string, object>>>(rulesJson); }
            catch (Exception) { rows = null; }
            return AgentLifecycle.DedupeIds((rows ?? new List<Dictionary<string, object>>()).Select(r => PulseJson.Str(r, "memberId", "")));
        }

        /// <summary>The posted members that are not among the stored ones.</summary>
        public static List<string> AddedMemberIds(List<string> posted, List<string> stored)
        {
            var had = new HashSet<string>(stored ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            return AgentLifecycle.DedupeIds(posted).Where(id => !had.Contains(id)).ToList();
        }

        /// <summary>Refusal for a group save (name, destination pack of a new group, and each rule), or null.</summary>
        public static string Problem(Dictionary<string, object> data)
        {
            var name = (PulseJson.Str(data, "name", "") ?? "").Trim();
            if (name.Length == 0) return "Give the group a name.";
            if (name.Length > 256) return "Keep the group name under 256 characters.";
            if (PulseJson.Str(data, "id", "").Length == 0 && PulseJson.Str(data, "destinationMp", "").Trim().Length == 0)
                return "Pick the unsealed management pack the new group is saved in.";
            object rules;
            if (data != null && data.TryGetValue("rules", out rules) && rules is IEnumerable && !(rules is string))
            {
                int n = 0;
                foreach (var r in (IEnumerable)rules)
                {
                    var row = r as IDictionary<string, object>;
                    n++;
                    if (row == null || PulseJson.Str(row, "classId", "").Length == 0) return "Rule " + n + ": each membership rule needs an object type.";
                    if (PulseJson.Str(row, "property", "").Length == 0) return "Rule " + n + ": pick the property the rule compares.";
                    var op = PulseJson.Str(row, "op", "");
                    if (!Operators.Contains(op, StringComparer.OrdinalIgnoreCase)) return "Rule " + n + ": '" + op + "' is not an operator a membership rule can use.";
                    if (PulseJson.Str(row, "value", "").Length == 0) return "Rule " + n + ": enter the value to compare with.";
                    if (op.IndexOf("RegularExpression", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        try { new System.Text.RegularExpressions.Regex(PulseJson.Str(row, "value", "")); }
                        catch (ArgumentException) { return "Rule " + n + ": the value is not a valid regular expression."; }
                    }
                }
                if (n == 0) return "Add at least one membership rule.";
                if (n > 50) return "At most 50 membership rules per group.";
            }
            return null;
        }
    }

    /// <summary>What the group populator (SCOM's dynamic membership module) is given.</summary>
    public static partial class GroupPopulator
    {
        /// <summary>True when the posted rules are a list with at least one entry; otherwise membership is explicit.</summary>
        public static bool HasRules(object rules)
        {
            var list = rules as IEnumerable;
            return list != null && !(rules is string) && list.Cast<object>().Any();
        }
    }
}
