using System;
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;
using Pulse.Web.Models;

namespace Pulse.Web.Infrastructure
{
    /// <summary>The dashboard sidebar — your starred dashboards above, your folders below.</summary>
    /// <remarks>
    /// The sidebar is kept per user in two preferences. The ORDER lives in <c>dash.pinned</c> (an
    /// ordered, comma-separated token list). The folders live as a JSON array in
    /// <c>dash.folders</c>. Each folder has a name, an open/closed state, an icon and member ids.
    /// A free-text name cannot safely share a comma-list.
    /// </remarks>
    public static class DashboardSidebar
    {
        public const string PinnedPref = "dash.pinned";
        public const string FoldersPref = "dash.folders";
        public const int MaxNameLength = 60;

        /// <summary>Reads the layout the sidebar renders: the ordered token list and the folders.</summary>
        public static SidebarLayout Load(string principal)
        {
            // Load is lenient: blank, zero, negative, unparsable and duplicate ids in the pinned
            // list are dropped, so a damaged preference still renders a sidebar.
            var l = new SidebarLayout();

            foreach (var raw in UserRepository.GetPref(principal, PinnedPref, "")
                                              .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = raw.Trim();
                // Folder and nav tokens carry a two-character prefix, so a token of length two or
                // less names nothing and is skipped; these tokens are kept even when repeated, and
                // only Normalize can settle them.
                if (SidebarLayout.IsFolderToken(t) || SidebarLayout.IsNavToken(t)) { if (t.Length > 2) l.Order.Add(t); }
                else if (long.TryParse(t, out var did) && did > 0 && !l.Order.Contains(SidebarLayout.DashToken(did))) l.Order.Add(SidebarLayout.DashToken(did));
            }

            var folders = UserRepository.GetPref(principal, FoldersPref, "");
            if (!string.IsNullOrWhiteSpace(folders))
            {
                try
                {
                    // A JSON null deserializes to null here; the fallback turns it into no folders
                    // instead of a NullReferenceException.
                    foreach (var f in PulseJson.Deserialize<List<Dictionary<string, object>>>(folders) ?? new List<Dictionary<string, object>>())
                    {
                        var folder = new SidebarFolder
                        {
                            Id = PulseJson.Str(f, "id", ""),
                            Name = PulseJson.Str(f, "name", ""),
                            Open = PulseJson.Bool(f, "open", true),
                            Icon = CleanIcon(PulseJson.Str(f, "icon", "")) ?? ""
                        };
                        // Folders without an id, and any later folder that reuses an id, are
                        // dropped, so folder ids stay unique.
                        if (folder.Id.Length == 0 || l.Folder(folder.Id) != null) continue;
                        // InSidebar is checked against what has already been loaded, so an id
                        // pinned at the top level or held by an earlier folder is never added
                        // again. A dashboard keeps its first place, order first and then earlier
                        // folders.
                        foreach (var item in PulseJson.Array(f, "items"))
                            if (item != null && long.TryParse(item.ToString(), out var did) && did > 0 && !l.InSidebar(did)) folder.Items.Add(did);
                        l.Folders.Add(folder);
                    }
                }
                catch { /* a corrupt folders pref renders as no further folders rather than a broken page */ }
            }

            // Normalize runs after both preferences are read, so the order tokens and the folders
            // are reconciled before anything renders.
            l.Normalize();
            return l;
        }

        public static void Save(string principal, SidebarLayout l)
        {
            // Normalize runs before writing, so a layout a caller has edited is reconciled before
            // it is persisted.
            l.Normalize();
            // Write the ORDER (with its folder/nav tokens) unconditionally, and clear the folders
            // pref when no folder is left.
            UserRepository.SetPref(principal, PinnedPref, string.Join(",", l.Order));
            // These keys match what Load reads back: id, name, open, icon and items.
            var rows = l.Folders.Select(f => new Dictionary<string, object>
                    { { "id", f.Id }, { "name", f.Name }, { "open", f.Open }, { "icon", f.Icon ?? "" },
                      { "items", f.Items } })
                .ToList();
            // An empty string, not "[]", marks no folders; Load treats blank as none.
            UserRepository.SetPref(principal, FoldersPref, rows.Count == 0 ? "" : PulseJson.Serialize(rows));
        }

        /// <summary>Adds a dashboard to the top of the sidebar — the "Star" action.
        /// Already-placed dashboards are left where the user put them.</summary>
        public static void PinNew(string principal, long id)
        {
            // Ids of zero or below are never stored, which matches Load dropping them.
            if (id <= 0) return;
            var l = Load(principal);
            // The user's placement is kept: an id already at the top level or in a folder is not
            // moved.
            if (l.InSidebar(id)) return;
            l.Place(id, "top");
            Save(principal, l);
        }

        public static string CleanName(string name)
        {
            name = (name ?? "").Trim();
            // Null means the name is unusable, so callers can refuse it. A name made only of
            // whitespace also becomes null.
            if (name.Length == 0) return null;
            // Longer names are cut to MaxNameLength, not refused. With 60, a name of 75 characters
            // keeps its first 60.
            return name.Length <= MaxNameLength ? name : name.Substring(0, MaxNameLength);
        }

        public static string CleanIcon(string icon) => DashboardVm.CleanIcon(icon ?? "");

        /// <summary>Shared shape the controller hands to the JS: the pinned ids and ordered
        /// tokens plus the folders.</summary>
        public static object Vm(SidebarLayout l) => new
        {
            pinned = l.Pinned,
            order = l.Order,
            folders = l.Folders.Select(f => new { id = f.Id, name = f.Name, open = f.Open, icon = f.Icon ?? "", items = f.Items }).ToList()
        };
    }

    /// <summary>The built-in sidebar slots, in their default order — a starting point the user
    /// can rearrange, rename or empty.</summary>
    public static class DefaultSidebar
    {
        private static Entry Dash(string kind) => new Entry { Kind = kind };
        private static Entry Nav(string key) => new Entry { Nav = key };
        private static Entry Folder(string name, string icon, params string[] kinds)
            => new Entry { FolderName = name, FolderIcon = icon, FolderKinds = kinds };

        private sealed class Entry
        {
            public string Kind;        // a built-in single-monitor dashboard…
            public string Nav;         // …a core nav entry…
            public string FolderName;  // …or a built-in folder, with its default icon
            public string FolderIcon;
            public string[] FolderKinds;

            public bool IsFolder => FolderName != null;
        }

        /// <summary>The slots in default sidebar order: dashboards, nav entries and folders
        /// interleaved. A dashboard kind listed in a folder belongs inside that folder.</summary>
        private static readonly Entry[] Spec = new[]
        {
            Dash("health"), Dash("alerts"), Dash("mp-windows"),
            Nav("maintenance"), Nav("objects"), Dash("mp-winperf"), Dash("mp-winhost"),
            Folder("Active Directory", "ad", "mp-ad", "mp-adperf"),
            Folder("DNS", "network", "mp-dns", "mp-dnsperf"),
            Folder("SQL", "database", "mp-sqlperf", "mp-sql"),
            Folder("IIS", "iis", "mp-iis", "mp-iisperf"),
            Folder("Linux/Unix", "linux", "mp-unix", "mp-unixperf", "mp-unixhost"),
            Folder("SCOM", "scom", "mp-scommgmt", "mp-mgperf", "mp-mg"),
            Nav("notifications"), Nav("rules"),
            Nav("overrides"), Nav("dashboards"), Nav("admin")
        };

        /// <summary>Every built-in nav key in default order.</summary>
        public static IEnumerable<string> NavOrder => Spec.Where(e => e.Nav != null).Select(e => e.Nav);

        /// <summary>The built-in folders, for re-creating a deleted one in place.</summary>
        public static IEnumerable<KeyValuePair<string, string>> Folders =>
            Spec.Where(e => e.IsFolder).Select(e => new KeyValuePair<string, string>(e.FolderName, e.FolderIcon));

        /// <summary>A fresh user's sidebar: just the built-in nav entries, top-level, in default
        /// order.</summary>
        public static SidebarLayout Initial()
        {
            var l = new SidebarLayout();
            l.Order.AddRange(NavOrder.Select(SidebarLayout.NavToken));
            l.Normalize();
            return l;
        }

        /// <summary>True when a dashboard <paramref name="kind"/> belongs somewhere in the
        /// sidebar's default model: its own slot or one of a folder's kinds.</summary>
        public static bool HasSlot(string kind) => IndexOfKind(kind) >= 0;

        /// <summary>Index of the default slot a dashboard <paramref name="kind"/> belongs in
        /// (its own slot, or a folder slot naming it), or -1.</summary>
        private static int IndexOfKind(string kind)
        {
            if (string.IsNullOrEmpty(kind)) return -1;
            for (var i = 0; i < Spec.Length; i++)
            {
                var e = Spec[i];
                // A folder slot matches any kind in its FolderKinds, so a kind listed there
                // resolves to the folder's index and not to a slot of its own. The first match in
                // Spec wins.
                if (e.Kind == kind || (e.IsFolder && e.FolderKinds.Contains(kind))) return i;
            }
            return -1;
        }

        private static int IndexOfFolderName(string name)
        {
            for (var i = 0; i < Spec.Length; i++)
                if (Spec[i].IsFolder && string.Equals(Spec[i].FolderName, name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>Places a dashboard per the default order: its own slot lands before the first
        /// higher-ranked top-level entry; a kind that belongs in a built-in folder goes inside that
        /// folder — the folder is created in place, closed, if it is missing — before the first
        /// member that ranks higher. Returns false for a kind with no default slot.</summary>
        public static bool Place(SidebarLayout l, long id, string kind, Func<long, string> kindOf)
        {
            var at = IndexOfKind(kind);
            // Any previous copy of the id is removed first, so placing it again moves it and never
            // duplicates it.
            if (at < 0 || id <= 0) return false;
            l.Remove(id);
            var entry = Spec[at];

            if (!entry.IsFolder)
            {
                l.Order.Insert(InsertionPoint(l, at, kindOf), SidebarLayout.DashToken(id));
                return true;
            }
            else
            {
                // The folder is found by name, ignoring case. If the user has two folders with the
                // same name, the first one wins.
                var folder = l.Folders.FirstOrDefault(f => string.Equals(f.Name, entry.FolderName, StringComparison.OrdinalIgnoreCase));
                if (folder == null)
                {
                    // The insertion point is worked out before CreateFolder, so the new folder's
                    // own token does not change the ranks.
                    var slot = InsertionPoint(l, at, kindOf);
                    folder = l.CreateFolder(entry.FolderName, entry.FolderIcon);
                    folder.Open = false;
                    var token = SidebarLayout.FolderToken(folder.Id);
                    // CreateFolder may already have added the token, so it is removed and inserted
                    // again at the chosen slot. The slot is clamped because the order can be
                    // shorter after the removal.
                    l.Order.Remove(token);
                    l.Order.Insert(Math.Min(slot, l.Order.Count), token);
                }
                var mine = Array.IndexOf(entry.FolderKinds, kind);
                // Members are ranked by their kind's position inside the folder; a kind that is
                // unknown or not in this folder inherits the rank of its right-hand neighbour
                // through Ranks.
                var member = Ranks(folder.Items.Select(i => Array.IndexOf(entry.FolderKinds, kindOf(i) ?? "")).ToList())
                    .FindIndex(r => r > mine);
                folder.Items.Insert(member < 0 ? folder.Items.Count : member, id);
            }
            l.Normalize();
            return true;
        }

        /// <summary>The order index for a new default slot: before the first top-level entry with
        /// a higher rank — a dashboard card by its kind, a nav or folder by its slot — else the
        /// end.</summary>
        private static int InsertionPoint(SidebarLayout l, int at, Func<long, string> kindOf)
        {
            var ranks = new List<int>();
            foreach (var t in l.Order)
            {
                // A nav token ranks at the index of its own Spec slot, which is -1 for a key that
                // is not built in.
                if (SidebarLayout.IsNavToken(t)) ranks.Add(Array.FindIndex(Spec, e => e.Nav == SidebarLayout.NavKeyOf(t)));
                else if (SidebarLayout.IsFolderToken(t))
                {
                    var f = l.Folder(t.Substring(2));
                    // A folder ranks at its built-in slot; a user folder or a missing folder ranks
                    // -1 and so takes its neighbour's rank.
                    ranks.Add(f == null ? -1 : IndexOfFolderName(f.Name));
                }
                else ranks.Add(long.TryParse(t, out var id) ? IndexOfKind(kindOf(id) ?? "") : -1);
            }
            // The strict > places the new entry after every entry of equal rank. With ranks
            // [0,2,8] and at=5, the result is index 2.
            var idx = Ranks(ranks).FindIndex(r => r > at);
            return idx < 0 ? l.Order.Count : idx;
        }

        /// <summary>Unranked entries (blank/unknown) inherit the rank of the nearest ranked entry
        /// to their RIGHT; trailing ones rank last.</summary>
        private static List<int> Ranks(List<int> raw)
        {
            var next = int.MaxValue;
            for (var i = raw.Count - 1; i >= 0; i--)
            {
                // The list is changed in place and returned. For example, [-1,3,-1,7,-1] becomes
                // [3,3,7,7,MaxValue].
                if (raw[i] < 0) raw[i] = next; else next = raw[i];
            }
            return raw;
        }
    }
}
