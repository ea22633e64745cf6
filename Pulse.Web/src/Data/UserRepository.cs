using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>
    /// What belongs to one signed-in user: their dashboards (and those shared with everyone), saved views,
    /// preferences (sidebar, home, pins, scopes) and visit stamps. A principal is the user's login name or SID;
    /// owners and principals compare without regard to case.
    /// </summary>
    public static partial class UserRepository
    {
        private const string DashboardColumns = "Id, Owner, Name, Icon, Kind, IsShared, LayoutJson, VarsJson, LayoutVersion, UpdatedUtc";

        private static Dashboard ReadDashboard(IDataRecord r)
        {
            return new Dashboard
            {
                Id = Convert.ToInt64(r.GetValue(0), CultureInfo.InvariantCulture),
                Owner = Db.Str(r, 1),
                Name = Db.Str(r, 2),
                Icon = Db.Str(r, 3),
                Kind = Db.Str(r, 4),
                IsShared = Db.Str(r, 5) == "1",
                LayoutJson = Db.Str(r, 6),
                VarsJson = Db.Str(r, 7),
                LayoutVersion = r.IsDBNull(8) ? 0 : Convert.ToInt64(r.GetValue(8), CultureInfo.InvariantCulture),
                UpdatedUtc = Db.Parse(Db.Str(r, 9))
            };
        }

        // ---------- dashboards ----------

        /// <summary>The dashboards a user sees in lists: their own (built-ins first, then their saved order) and every shared one.</summary>
        public static List<Dashboard> Dashboards(string principal)
        {
            return Db.Query("SELECT " + DashboardColumns + " FROM Dashboards WHERE Owner = ?1 OR IsShared = 1"
                + " ORDER BY (Owner = ?1) DESC, COALESCE(BuiltInOrder, 0), SortOrder, Id", ReadDashboard, principal ?? "");
        }

        public static Dashboard GetDashboard(long id)
        {
            return Db.Query("SELECT " + DashboardColumns + " FROM Dashboards WHERE Id = ?1", ReadDashboard, id).FirstOrDefault();
        }

        /// <summary>The user's own built-in dashboard of a kind ("health", "alerts", "mp-…"), or null.</summary>
        public static Dashboard GetDashboardByKind(string principal, string kind)
        {
            return Db.Query("SELECT " + DashboardColumns + " FROM Dashboards WHERE Owner = ?1 AND Kind = ?2 ORDER BY Id LIMIT 1",
                ReadDashboard, principal ?? "", kind ?? "").FirstOrDefault();
        }

        /// <summary>Stores a new dashboard at the end of its owner's order and returns its id.</summary>
        public static long CreateDashboard(string owner, string name, string layoutJson, bool isShared, string icon,
            string kind = "", int? builtInOrder = null, string varsJson = "", string iconImage = "")
        {
            var now = Db.Now();
            return Convert.ToInt64(Db.Scalar(
                "INSERT INTO Dashboards (Owner, Name, Icon, IconImage, Kind, IsShared, LayoutJson, VarsJson, LayoutVersion, BuiltInOrder, SortOrder, CreatedUtc, UpdatedUtc)"
                + " VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, 1, ?9, (SELECT COALESCE(MAX(SortOrder), 0) + 1 FROM Dashboards WHERE Owner = ?1), ?10, ?10);"
                + " SELECT last_insert_rowid()",
                owner ?? "", name ?? "", icon ?? "", iconImage ?? "", kind ?? "", isShared, layoutJson ?? "[]", varsJson ?? "", builtInOrder, now),
                CultureInfo.InvariantCulture);
        }

        /// <summary>Saves a dashboard's name, layout, sharing and icon; <paramref name="varsJson"/> null keeps the stored scope.
        /// The layout version goes up by one.</summary>
        public static void UpdateDashboard(long id, string name, string layoutJson, bool isShared, string icon, string varsJson = null)
        {
            Db.Execute("UPDATE Dashboards SET Name = ?2, LayoutJson = ?3, IsShared = ?4, Icon = ?5, VarsJson = COALESCE(?6, VarsJson),"
                + " LayoutVersion = LayoutVersion + 1, UpdatedUtc = ?7 WHERE Id = ?1",
                id, name ?? "", layoutJson ?? "[]", isShared, icon ?? "", varsJson, Db.Now());
        }

        /// <summary>Renames and/or re-icons a dashboard; a null value leaves that field as it is.</summary>
        public static void UpdateDashboardMeta(long id, string name, string icon)
        {
            Db.Execute("UPDATE Dashboards SET Name = COALESCE(?2, Name), Icon = COALESCE(?3, Icon), UpdatedUtc = ?4 WHERE Id = ?1",
                id, name, icon, Db.Now());
        }

        public static void DeleteDashboard(long id)
        {
            Db.Execute("DELETE FROM Dashboards WHERE Id = ?1", id);
        }

        /// <summary>Puts the user's own dashboards in the given order (ids they don't own are ignored; ones left out
        /// follow in their previous order) and returns the order saved.</summary>
        public static List<long> ReorderDashboards(string principal, List<long> order)
        {
            var own = Db.Query("SELECT Id FROM Dashboards WHERE Owner = ?1 ORDER BY COALESCE(BuiltInOrder, 0), SortOrder, Id",
                r => Convert.ToInt64(r.GetValue(0), CultureInfo.InvariantCulture), principal ?? "");
            var saved = (order ?? new List<long>()).Where(own.Contains).Distinct().Concat(own.Where(id => !(order ?? new List<long>()).Contains(id))).ToList();
            using (var cn = Db.Open())
            using (var tx = cn.BeginTransaction())
            {
                for (int i = 0; i < saved.Count; i++)
                    Db.Execute(cn, "UPDATE Dashboards SET SortOrder = ?2, BuiltInOrder = NULL WHERE Id = ?1", saved[i], i + 1);
                tx.Commit();
            }
            return saved;
        }

        // ---------- saved views ----------

        private const string ViewColumns = "Id, Owner, Name, Page, QueryJson, ColumnsJson, Description, Folder, GroupId, GroupName, DashboardId, IsShared, CreatedUtc, UpdatedUtc";

        private static SavedView ReadView(IDataRecord r)
        {
            return new SavedView
            {
                Id = Convert.ToInt64(r.GetValue(0), CultureInfo.InvariantCulture),
                Owner = Db.Str(r, 1), Name = Db.Str(r, 2), Page = Db.Str(r, 3), QueryJson = Db.Str(r, 4), ColumnsJson = Db.Str(r, 5),
                Description = Db.Str(r, 6), Folder = Db.Str(r, 7), GroupId = Db.Str(r, 8), GroupName = Db.Str(r, 9),
                DashboardId = r.IsDBNull(10) ? 0 : Convert.ToInt32(r.GetValue(10), CultureInfo.InvariantCulture),
                IsShared = Db.Str(r, 11) == "1",
                CreatedUtc = Db.Parse(Db.Str(r, 12)), UpdatedUtc = Db.Parse(Db.Str(r, 13))
            };
        }

        /// <summary>The views of one page a user sees: their own first, then shared ones, each by name.</summary>
        public static List<SavedView> Views(string principal, string page)
        {
            return Db.Query("SELECT " + ViewColumns + " FROM SavedViews WHERE Page = ?2 AND (Owner = ?1 OR IsShared = 1)"
                + " ORDER BY (Owner = ?1) DESC, Name COLLATE NOCASE, Id", ReadView, principal ?? "", page ?? "");
        }

        /// <summary>Every view a user sees, whatever the page.</summary>
        public static List<SavedView> AllViews(string principal)
        {
            return Db.Query("SELECT " + ViewColumns + " FROM SavedViews WHERE Owner = ?1 OR IsShared = 1"
                + " ORDER BY (Owner = ?1) DESC, Page, Name COLLATE NOCASE, Id", ReadView, principal ?? "");
        }

        public static SavedView GetView(long id)
        {
            return Db.Query("SELECT " + ViewColumns + " FROM SavedViews WHERE Id = ?1", ReadView, id).FirstOrDefault();
        }

        /// <summary>Inserts (id 0) or updates a view; an update keeps the owner, page and dashboard. Returns the id.</summary>
        public static long SaveView(long id, string owner, string page, SavedView v)
        {
            var now = Db.Now();
            if (id > 0)
            {
                Db.Execute("UPDATE SavedViews SET Name = ?2, QueryJson = ?3, ColumnsJson = ?4, Description = ?5, Folder = ?6, GroupId = ?7,"
                    + " GroupName = ?8, IsShared = ?9, UpdatedUtc = ?10 WHERE Id = ?1",
                    id, v.Name ?? "", v.QueryJson ?? "{}", v.ColumnsJson ?? "", v.Description ?? "", v.Folder ?? "", v.GroupId ?? "",
                    v.GroupName ?? "", v.IsShared, now);
                return id;
            }
            return Convert.ToInt64(Db.Scalar(
                "INSERT INTO SavedViews (Owner, Name, Page, QueryJson, ColumnsJson, Description, Folder, GroupId, GroupName, DashboardId, IsShared, CreatedUtc, UpdatedUtc)"
                + " VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?12); SELECT last_insert_rowid()",
                owner ?? "", v.Name ?? "", page ?? "alerts", v.QueryJson ?? "{}", v.ColumnsJson ?? "", v.Description ?? "", v.Folder ?? "",
                v.GroupId ?? "", v.GroupName ?? "", v.DashboardId, v.IsShared, now), CultureInfo.InvariantCulture);
        }

        /// <summary>Deletes a view when the caller owns it or is an admin; false otherwise (or when it is gone).</summary>
        public static bool DeleteView(long id, string principal, bool isAdmin)
        {
            return Db.Execute("DELETE FROM SavedViews WHERE Id = ?1 AND (?3 = 1 OR Owner = ?2)", id, principal ?? "", isAdmin) > 0;
        }

        // ---------- preferences and visits ----------

        /// <summary>One preference of a user; a missing one gives <paramref name="defaultValue"/>.</summary>
        public static string GetPref(string principal, string key, string defaultValue = "")
        {
            return Db.ScalarString("SELECT Value FROM UserPrefs WHERE Principal = ?1 AND Key = ?2", principal ?? "", key ?? "") ?? defaultValue;
        }

        public static void SetPref(string principal, string key, string value)
        {
            Db.Execute("INSERT INTO UserPrefs (Principal, Key, Value) VALUES (?1, ?2, ?3)"
                + " ON CONFLICT(Principal, Key) DO UPDATE SET Value = excluded.Value", principal ?? "", key ?? "", value ?? "");
        }

        /// <summary>When the user last marked a page seen (null if never).</summary>
        public static DateTime? LastVisit(string principal, string page)
        {
            return Db.Parse(Db.ScalarString("SELECT LastUtc FROM UserVisits WHERE Principal = ?1 AND Page = ?2", principal ?? "", page ?? ""));
        }

        public static void StampVisit(string principal, string page)
        {
            Db.Execute("INSERT INTO UserVisits (Principal, Page, LastUtc) VALUES (?1, ?2, ?3)"
                + " ON CONFLICT(Principal, Page) DO UPDATE SET LastUtc = excluded.LastUtc", principal ?? "", page ?? "", Db.Now());
        }
    }
}
