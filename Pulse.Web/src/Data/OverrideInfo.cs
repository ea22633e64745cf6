/*
 * Turns rows of the Override table into OverrideInfo objects and builds filtered, sorted, paged
 * queries over them. Search collects WHERE fragments and their positional parameters in one shared
 * list, so each placeholder number is the position of the argument just added. The same arguments
 * serve the COUNT query and then, with limit and offset appended, the page query.
 * ManagementPackCounts totals overrides per MpName, and SearchWorkflows hands the wizard's picker
 * filters to WorkflowRepository.Search.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>One override from the catalog (table Override): a workflow property set to a value for a context
    /// (a whole class, a group or one object), stored in management pack MpName.</summary>
    public partial class OverrideInfo
    {
        public string Id, DisplayName, WorkflowId, WorkflowName, WorkflowType, Property, Value, ContextKind, ContextId,
            ContextName, ManagementPack, MpName, Description;
        public bool Enabled, Enforced;
        public DateTime? LastModified;
    }

    /// <summary>Filters of the overrides list. Enabled null = both.</summary>
    public partial class OverrideQuery
    {
        public string Text, WorkflowType, ContextKind, ContextId, ObjectId, WorkflowId, ManagementPack, Sort;
        public bool? Enabled;
        public int Limit = 300, Offset;
    }

    /// <summary>A management pack that holds overrides, with how many.</summary>
    public partial class OverrideMpCount
    {
        public string Key, Name;
        public long Count;
    }

    public static partial class OverrideRepository
    {
        /// <summary>
        /// The column order here must match the indexes 0 to 15 that Read uses, so a column added
        /// here needs a matching change there.
        /// </summary>
        private const string Columns = "Id, DisplayName, WorkflowId, WorkflowName, WorkflowType, Property, Value, ContextKind, ContextId, "
            + "ContextName, ManagementPack, MpName, Description, Enabled, Enforced, LastModified";

        /// <summary>
        /// Enabled and Enforced are true only when the stored text is exactly "1"; LastModified
        /// comes from Db.Parse of column 15's text.
        /// </summary>
        private static OverrideInfo Read(IDataRecord r)
        {
            return new OverrideInfo
            {
                Id = Db.Str(r, 0), DisplayName = Db.Str(r, 1), WorkflowId = Db.Str(r, 2), WorkflowName = Db.Str(r, 3),
                WorkflowType = Db.Str(r, 4), Property = Db.Str(r, 5), Value = Db.Str(r, 6), ContextKind = Db.Str(r, 7),
                ContextId = Db.Str(r, 8), ContextName = Db.Str(r, 9), ManagementPack = Db.Str(r, 10), MpName = Db.Str(r, 11),
                Description = Db.Str(r, 12), Enabled = Db.Str(r, 13) == "1", Enforced = Db.Str(r, 14) == "1",
                LastModified = Db.Parse(Db.Str(r, 15))
            };
        }

        public static OverrideInfo Get(string id)
        {
            // A null id is sent as the empty string, and when no row matches, the result is null.
            return Db.Query("SELECT " + Columns + " FROM Override WHERE Id = ?1", Read, id ?? "").FirstOrDefault();
        }

        /// <summary>One page of overrides matching the query; total is the count over all pages.</summary>
        public static List<OverrideInfo> Search(OverrideQuery q, out long total)
        {
            var args = new List<object>();
            var where = new List<string>();
            // p appends a value and returns its 1-based placeholder: the first call gives "?1",
            // the second "?2".
            Func<object, string> p = v => { args.Add(v); return "?" + args.Count; };
            if (!string.IsNullOrWhiteSpace(q.Text))
            {
                // The trimmed text goes through Db.EscapeLike and is wrapped in % so it can match
                // anywhere in any of the five columns, which all share this one placeholder.
                var t = p("%" + Db.EscapeLike(q.Text.Trim()) + "%");
                where.Add("(DisplayName LIKE " + t + " ESCAPE '\\' OR WorkflowName LIKE " + t + " ESCAPE '\\' OR Property LIKE " + t
                    + " ESCAPE '\\' OR ContextName LIKE " + t + " ESCAPE '\\' OR Value LIKE " + t + " ESCAPE '\\')");
            }
            if (!string.IsNullOrEmpty(q.WorkflowType)) where.Add("WorkflowType = " + p(q.WorkflowType) + " COLLATE NOCASE");
            if (!string.IsNullOrEmpty(q.ContextKind)) where.Add("ContextKind = " + p(q.ContextKind) + " COLLATE NOCASE");
            if (!string.IsNullOrEmpty(q.ContextId)) where.Add("ContextId = " + p(q.ContextId));
            if (!string.IsNullOrEmpty(q.WorkflowId)) where.Add("WorkflowId = " + p(q.WorkflowId));
            if (!string.IsNullOrEmpty(q.ManagementPack))
            {
                // One argument is tested against both MpName and ManagementPack, ignoring case.
                var mp = p(q.ManagementPack);
                where.Add("(MpName = " + mp + " COLLATE NOCASE OR ManagementPack = " + mp + " COLLATE NOCASE)");
            }
            if (q.Enabled.HasValue) where.Add("Enabled = " + p(q.Enabled.Value));
            // Overrides that reach an object: set on it, or on its class or one of the class's bases.
            if (!string.IsNullOrEmpty(q.ObjectId))
            {
                // ClassChainSql is given args.Count + 1, the number the class id will get once the
                // next statement adds it, so nothing may add an argument between the two.
                var o = p(q.ObjectId);
                where.Add("(ContextId = " + o + " OR (ContextKind = 'class' AND ContextId IN "
                    + WorkflowRepository.ClassChainSql(args.Count + 1) + "))");
                // When no ScomObject row has this id, the empty string is used as the class id.
                args.Add(Db.ScalarString("SELECT ClassId FROM ScomObject WHERE Id = ?1", q.ObjectId) ?? "");
            }
            var filter = where.Count == 0 ? "" : " WHERE " + string.Join(" AND ", where);
            // The total is counted before limit and offset are added, so it uses only the filter
            // arguments and covers all pages.
            total = Db.ScalarLong("SELECT COUNT(*) FROM Override" + filter, args.ToArray());
            string order;
            switch ((q.Sort ?? "").ToLowerInvariant())
            {
                case "name": order = "DisplayName COLLATE NOCASE, Id"; break;
                case "workflow": order = "WorkflowName COLLATE NOCASE, Id"; break;
                case "mp": order = "ManagementPack COLLATE NOCASE, Id"; break;
                case "context": order = "ContextName COLLATE NOCASE, Id"; break;
                // Any other or missing sort shows the newest first; Id breaks ties so rows keep
                // one order from page to page.
                default: order = "LastModified DESC, Id"; break;
            }
            // A limit of 0 or less becomes 300 and one above 5000 becomes 5000; a negative offset
            // becomes 0. With two filter arguments the page query ends "LIMIT ?3 OFFSET ?4".
            args.Add(q.Limit <= 0 ? 300 : Math.Min(q.Limit, 5000));
            args.Add(Math.Max(0, q.Offset));
            return Db.Query("SELECT " + Columns + " FROM Override" + filter + " ORDER BY " + order + " LIMIT ?" + (args.Count - 1)
                + " OFFSET ?" + args.Count, Read, args.ToArray());
        }

        /// <summary>Management packs that hold overrides, with how many each holds, by name.</summary>
        public static List<OverrideMpCount> ManagementPackCounts()
        {
            // Rows are grouped by MpName exactly as stored; MAX picks one ManagementPack per group
            // as the name, and the key stands in when that is empty.
            return Db.Query("SELECT MpName, MAX(ManagementPack), COUNT(*) FROM Override GROUP BY MpName ORDER BY MAX(ManagementPack) COLLATE NOCASE",
                rd => new OverrideMpCount { Key = Db.Str(rd, 0), Name = Db.Str(rd, 1).Length > 0 ? Db.Str(rd, 1) : Db.Str(rd, 0), Count = rd.GetInt64(2) });
        }

        /// <summary>Workflows for the override wizard's picker: by text and type; with a target class, those that
        /// target that class or one of its bases.</summary>
        public static List<WorkflowInfo> SearchWorkflows(string text, string type, int limit, string targetClassId, int offset)
        {
            // An empty type or target class id is passed on as null rather than as an empty
            // string.
            return WorkflowRepository.Search(new WorkflowQuery
            {
                Text = text, Type = string.IsNullOrEmpty(type) ? null : type, ClassId = string.IsNullOrEmpty(targetClassId) ? null : targetClassId,
                Limit = limit, Offset = offset
            });
        }
    }
}
