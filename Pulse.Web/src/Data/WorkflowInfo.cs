using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>A rule, monitor or other workflow from the catalog (table Workflow).</summary>
    public partial class WorkflowInfo
    {
        public string Id, Name, Type, ClassId, ClassName, ManagementPack, MpName, Category, Description,
            ParametersJson, AlertInfoJson;
        public bool Enabled;
        /// <summary>Overrides stored for this workflow (filled by the searches).</summary>
        public long OverrideCount;

        /// <summary>The columns <see cref="Read"/> maps, in order, for "SELECT " + Columns + " FROM Workflow w".</summary>
        public const string Columns = "w.Id, w.Name, w.Type, w.ClassId, w.ClassName, w.ManagementPack, w.MpName, w.Category, w.Description, "
            + "w.Enabled, w.ParametersJson, w.AlertInfoJson, (SELECT COUNT(*) FROM Override o WHERE o.WorkflowId = w.Id)";

        public static WorkflowInfo Read(IDataRecord r)
        {
            return new WorkflowInfo
            {
                Id = Db.Str(r, 0), Name = Db.Str(r, 1), Type = Db.Str(r, 2), ClassId = Db.Str(r, 3), ClassName = Db.Str(r, 4),
                ManagementPack = Db.Str(r, 5), MpName = Db.Str(r, 6), Category = Db.Str(r, 7), Description = Db.Str(r, 8),
                Enabled = !r.IsDBNull(9) && Convert.ToInt64(r.GetValue(9)) != 0, ParametersJson = Db.Str(r, 10),
                AlertInfoJson = Db.Str(r, 11), OverrideCount = r.IsDBNull(12) ? 0 : Convert.ToInt64(r.GetValue(12))
            };
        }
    }

    /// <summary>Filters of the rules-and-monitors browser.</summary>
    public partial class WorkflowQuery
    {
        public string Text, Type, ClassId, ManagementPack, Category, Enabled, Sort;
        public bool ClassExact, OverriddenOnly;
        /// <summary>
        /// Limit is 100 unless set.
        /// </summary>
        public int Offset, Limit = 100;
    }

    public static partial class WorkflowRepository
    {
        /// <summary>The class and its base classes (ScomClass.BaseId), as a SQL set over parameter ?N.</summary>
        internal static string ClassChainSql(int n)
        {
            // The walk starts at the class itself at depth 0 and follows BaseId upward. Depth < 20
            // stops it after 20 steps, so a BaseId cycle cannot recurse without end. UNION drops
            // repeated rows.
            return "(WITH RECURSIVE chain(Id, Depth) AS (SELECT ?" + n + ", 0 UNION SELECT c.BaseId, chain.Depth + 1 FROM ScomClass c "
                + "JOIN chain ON c.Id = chain.Id WHERE c.BaseId IS NOT NULL AND c.BaseId <> '' AND chain.Depth < 20) SELECT Id FROM chain)";
        }

        private static string Where(WorkflowQuery q, List<object> args)
        {
            var where = new List<string>();
            // Each value gets the next placeholder number in the order it is added, so args must
            // already hold exactly the parameters numbered before it.
            Func<object, string> p = v => { args.Add(v); return "?" + args.Count; };
            if (!string.IsNullOrWhiteSpace(q.Text))
            {
                // One pattern serves all three LIKEs. The Id comparison uses the trimmed text
                // unescaped, for an exact match.
                var t = p("%" + Db.EscapeLike(q.Text.Trim()) + "%");
                where.Add("(w.Name LIKE " + t + " ESCAPE '\\' OR w.Description LIKE " + t + " ESCAPE '\\' OR w.ClassName LIKE " + t
                    + " ESCAPE '\\' OR w.Id = " + p(q.Text.Trim()) + ")");
            }
            if (!string.IsNullOrEmpty(q.Type)) where.Add("w.Type = " + p(q.Type) + " COLLATE NOCASE");
            if (!string.IsNullOrEmpty(q.ClassId))
                where.Add(q.ClassExact ? "w.ClassId = " + p(q.ClassId) : "w.ClassId IN " + ClassChainSql(AddArg(args, q.ClassId)));
            if (!string.IsNullOrEmpty(q.ManagementPack))
            {
                var mp = p(q.ManagementPack);
                where.Add("(w.MpName = " + mp + " COLLATE NOCASE OR w.ManagementPack = " + mp + " COLLATE NOCASE)");
            }
            if (!string.IsNullOrEmpty(q.Category)) where.Add("w.Category = " + p(q.Category) + " COLLATE NOCASE");
            // Any other Enabled value, including null, applies no filter.
            if (q.Enabled == "1" || q.Enabled == "true") where.Add("w.Enabled = 1");
            else if (q.Enabled == "0" || q.Enabled == "false") where.Add("w.Enabled = 0");
            if (q.OverriddenOnly) where.Add("EXISTS (SELECT 1 FROM Override o WHERE o.WorkflowId = w.Id)");
            return where.Count == 0 ? "" : " WHERE " + string.Join(" AND ", where);
        }

        private static int AddArg(List<object> args, object v)
        {
            args.Add(v);
            return args.Count;
        }

        /// <summary>One page of workflows matching the query.</summary>
        public static List<WorkflowInfo> Search(WorkflowQuery q)
        {
            var args = new List<object>();
            var where = Where(q, args);
            string order;
            switch ((q.Sort ?? "").ToLowerInvariant())
            {
                case "type": order = "w.Type, w.Name"; break;
                case "class": order = "w.ClassName, w.Name"; break;
                case "mp": order = "w.ManagementPack, w.Name"; break;
                case "overrides": order = "13 DESC, w.Name"; break;
                default: order = "w.Name"; break;
            }
            // The limit is at least 1 and the offset at least 0. Both go after the filter
            // parameters, so they are ?(Count-1) and ?Count.
            args.Add(Math.Max(1, q.Limit));
            args.Add(Math.Max(0, q.Offset));
            // COLLATE NOCASE binds only to the last sort key, so case is ignored for w.Name but
            // not for Type, ClassName or ManagementPack.
            return Db.Query("SELECT " + WorkflowInfo.Columns + " FROM Workflow w" + where + " ORDER BY " + order + " COLLATE NOCASE LIMIT ?"
                + (args.Count - 1) + " OFFSET ?" + args.Count, WorkflowInfo.Read, args.ToArray());
        }

        /// <summary>How many workflows match the query (all pages).</summary>
        public static long Count(WorkflowQuery q)
        {
            var args = new List<object>();
            // Uses the same filter as Search, with no paging, so the total matches the pages.
            return Db.ScalarLong("SELECT COUNT(*) FROM Workflow w" + Where(q, args), args.ToArray());
        }

        /// <summary>Matches per workflow type over the whole filtered set.</summary>
        public static List<KeyValuePair<string, long>> TypeCounts(WorkflowQuery q)
        {
            var args = new List<object>();
            return Db.Query("SELECT w.Type, COUNT(*) FROM Workflow w" + Where(q, args) + " GROUP BY w.Type ORDER BY w.Type",
                rd => new KeyValuePair<string, long>(Db.Str(rd, 0), rd.GetInt64(1)), args.ToArray());
        }

        /// <summary>The management packs that hold workflows, by name.</summary>
        public static List<string> ManagementPacks()
        {
            return Db.Query("SELECT DISTINCT ManagementPack FROM Workflow WHERE ManagementPack <> '' ORDER BY ManagementPack COLLATE NOCASE", rd => Db.Str(rd, 0));
        }

        /// <summary>The workflow categories in the catalog.</summary>
        public static List<string> Categories()
        {
            return Db.Query("SELECT DISTINCT Category FROM Workflow WHERE Category <> '' ORDER BY Category COLLATE NOCASE", rd => Db.Str(rd, 0));
        }
    }
}
