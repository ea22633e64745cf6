using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>A class of the SCOM catalog (table ScomClass). For a group class, GroupKind is how its membership is
    /// defined (dynamic, static, sealed, defaultmp) and GroupRulesJson its stored rules or explicit members.</summary>
    public partial class ScomClassInfo
    {
        public string Id = "", BaseId = "", Name = "", DisplayName = "", ManagementPack = "", Description = "", GroupKind = "", GroupRulesJson = "";
        public bool IsAbstract;

        internal const string Columns = "Id, BaseId, Name, DisplayName, ManagementPack, Description, IsAbstract, GroupKind, GroupRulesJson";

        internal static ScomClassInfo Read(IDataRecord r)
        {
            return new ScomClassInfo
            {
                Id = Db.Str(r, 0), BaseId = Db.Str(r, 1), Name = Db.Str(r, 2), DisplayName = Db.Str(r, 3), ManagementPack = Db.Str(r, 4),
                Description = Db.Str(r, 5), IsAbstract = AdminRepository.Int(r, 6) != 0, GroupKind = Db.Str(r, 7), GroupRulesJson = Db.Str(r, 8)
            };
        }
    }

    /// <summary>An imported management pack (table ManagementPack).</summary>
    public partial class ManagementPackInfo
    {
        public string Id = "", Name = "", DisplayName = "", Version = "";
        public bool Sealed;
    }

    /// <summary>The SCOM catalog as the service mirrors it: classes, management packs, workflows and alert resolution states.</summary>
    public static partial class CatalogRepository
    {
        public static long ClassCount()
        {
            return Db.ScalarLong("SELECT COUNT(*) FROM ScomClass");
        }

        public static ScomClassInfo GetClass(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return Db.Query("SELECT " + ScomClassInfo.Columns + " FROM ScomClass WHERE Id = ?1", ScomClassInfo.Read, id).FirstOrDefault();
        }

        public static ScomClassInfo GetClassByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return Db.Query("SELECT " + ScomClassInfo.Columns + " FROM ScomClass WHERE Name = ?1 COLLATE NOCASE LIMIT 1", ScomClassInfo.Read, name).FirstOrDefault();
        }

        public static string ClassIdByName(string name)
        {
            var c = GetClassByName(name);
            return c == null ? null : c.Id;
        }

        /// <summary>The class and every class derived from it, at any depth (at most 20 levels).</summary>
        public static List<string> DerivedClassIds(string id)
        {
            return Db.Query("WITH RECURSIVE d(Id, Depth) AS (SELECT ?1, 0 UNION SELECT c.Id, d.Depth + 1 FROM ScomClass c JOIN d ON c.BaseId = d.Id COLLATE NOCASE "
                + "WHERE d.Depth < 20) SELECT DISTINCT Id FROM d", r => Db.Str(r, 0), id ?? "");
        }

        /// <summary>The group classes (those with a group kind), by class name.</summary>
        public static Dictionary<string, ScomClassInfo> GroupClassesByName()
        {
            var map = new Dictionary<string, ScomClassInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in Db.Query("SELECT " + ScomClassInfo.Columns + " FROM ScomClass WHERE GroupKind <> ''", ScomClassInfo.Read))
                map[c.Name] = c;
            return map;
        }

        /// <summary>Classes whose name or display name contains q; abstract ones only when asked for.</summary>
        public static List<ScomClassInfo> SearchClasses(string q, int limit, bool abstracts, int offset)
        {
            var t = "%" + Db.EscapeLike((q ?? "").Trim()) + "%";
            return Db.Query("SELECT " + ScomClassInfo.Columns + " FROM ScomClass WHERE (Name LIKE ?1 ESCAPE '\\' OR DisplayName LIKE ?1 ESCAPE '\\') AND (?2 = 1 OR IsAbstract = 0) "
                + "ORDER BY CASE WHEN DisplayName = '' THEN Name ELSE DisplayName END COLLATE NOCASE LIMIT ?3 OFFSET ?4",
                ScomClassInfo.Read, t, abstracts, Math.Max(0, limit), Math.Max(0, offset));
        }

        public static List<ManagementPackInfo> ManagementPacks()
        {
            return Db.Query("SELECT Id, Name, DisplayName, Version, Sealed FROM ManagementPack ORDER BY CASE WHEN DisplayName = '' THEN Name ELSE DisplayName END COLLATE NOCASE",
                r => new ManagementPackInfo { Id = Db.Str(r, 0), Name = Db.Str(r, 1), DisplayName = Db.Str(r, 2), Version = Db.Str(r, 3), Sealed = AdminRepository.Int(r, 4) != 0 });
        }

        public static long ManagementPackCount()
        {
            return Db.ScalarLong("SELECT COUNT(*) FROM ManagementPack");
        }

        /// <summary>Whether a pack with this name, or whose name starts with it followed by a dot, is imported.</summary>
        public static bool HasManagementPack(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return Db.ScalarLong("SELECT COUNT(*) FROM ManagementPack WHERE Name = ?1 COLLATE NOCASE OR Name LIKE ?2 ESCAPE '\\'", name, Db.EscapeLike(name) + ".%") > 0;
        }

        public static WorkflowInfo GetWorkflow(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return Db.Query("SELECT " + WorkflowInfo.Columns + " FROM Workflow w WHERE w.Id = ?1", WorkflowInfo.Read, id).FirstOrDefault();
        }

        public static long WorkflowCount()
        {
            return Db.ScalarLong("SELECT COUNT(*) FROM Workflow");
        }

        /// <summary>The alert resolution states, by value: the mirrored ones, or SCOM's two built-in ones (New, Closed) before the first sync.</summary>
        public static List<KeyValuePair<int, string>> ResolutionStates()
        {
            var rows = Db.Query("SELECT Value, Name FROM ResolutionState ORDER BY Value", r => new KeyValuePair<int, string>(AdminRepository.Int(r, 0), Db.Str(r, 1)));
            if (rows.Count > 0) return rows;
            return new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(0, "New"), new KeyValuePair<int, string>(AlertWriteRules.Closed, "Closed") };
        }
    }
}
