using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>Saved views of the alerts page (the first generation of the saved-view endpoints), kept with every
    /// other saved view through UserRepository under page "alerts".</summary>
    public static partial class AlertViewStore
    {
        public const string Page = "alerts";

        /// <summary>The user's own alert views, then the shared ones of others.</summary>
        public static List<SavedView> List(string user)
        {
            return UserRepository.Views(user, Page).Where(v => v.Page == Page && (v.IsShared || Owns(v, user)))
                .OrderBy(v => Owns(v, user) ? 0 : 1).ThenBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static bool Owns(SavedView v, string user)
        {
            return v != null && string.Equals(v.Owner, user, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True for text that can name a saved view: a positive whole number.</summary>
        public static bool IsViewId(string text)
        {
            long id;
            return !string.IsNullOrEmpty(text) && text.Length <= 18 && text.All(char.IsDigit) && long.TryParse(text, out id) && id > 0;
        }

        /// <summary>Creates (id 0) or updates a view. Only the owner or an admin may update; a name and criteria are required.</summary>
        public static SavedView Save(string user, bool isAdmin, long id, string name, Dictionary<string, object> criteria, string columns, bool shared)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) throw new ArgumentException("Name is required.");
            if (name.Length > 80) name = name.Substring(0, 80);
            if (criteria == null) throw new ArgumentException("Criteria must be a JSON object.");
            var owner = user;
            if (id > 0)
            {
                var existing = UserRepository.GetView(id);
                if (existing == null || existing.Page != Page) throw new ArgumentException("View not found.");
                if (!Owns(existing, user) && !isAdmin) throw new UnauthorizedAccessException("Only the owner can change this view.");
                owner = existing.Owner;
            }
            var view = new SavedView
            {
                Name = name, QueryJson = PulseJson.Serialize(criteria), ColumnsJson = (columns ?? "").Length > 2000 ? columns.Substring(0, 2000) : (columns ?? ""),
                IsShared = shared, Description = "", Folder = "", GroupId = "", GroupName = ""
            };
            return UserRepository.GetView(UserRepository.SaveView(id, owner, Page, view));
        }

        /// <summary>False when the view does not exist, is not an alerts view, or belongs to someone else (admins may delete any).</summary>
        public static bool Delete(long id, string user, bool isAdmin)
        {
            var v = UserRepository.GetView(id);
            if (v == null || v.Page != Page || (!Owns(v, user) && !isAdmin)) return false;
            return UserRepository.DeleteView(id, user, isAdmin);
        }
    }
}
