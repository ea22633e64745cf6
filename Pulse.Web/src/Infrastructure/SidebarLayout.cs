using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pulse.Data;

namespace Pulse.Web.Infrastructure
{
    /// <summary>
    /// One folder in the sidebar. Folders are not dashboards: they are identified by their own
    /// token in <see cref="SidebarLayout.Order"/> and named in the document itself. A dashboard
    /// therefore keeps its id no matter which folder holds it.
    /// </summary>
    public sealed class SidebarFolder
    {
        public SidebarFolder()
        {
            Open = true;
            // Set here so a folder deserialized without Items still has a list to work with.
            Items = new List<long>();
            Icon = "";
        }

        public string Id { get; set; }

        /// <summary>Free text.</summary>
        public string Name { get; set; }

        /// <summary>Collapsed state, so it survives a reload.</summary>
        public bool Open { get; set; }

        /// <summary>Member dashboard ids. A dashboard is in at most one folder; this is the authority.</summary>
        public List<long> Items { get; set; }

        /// <summary>Optional folder icon.</summary>
        public string Icon { get; set; }
    }

    /// <summary>
    /// Everything the custom sidebar knows about one user's layout.
    ///
    /// <see cref="Order"/> holds tokens: a bare number is a dashboard, <c>f:</c> a folder and
    /// <c>n:</c> a built-in destination. <see cref="Pinned"/> answers "which dashboards are in the
    /// top-level list" for every caller that has no reason to care about folders.
    ///
    /// This class is a pure value. Membership, locking and persistence stay in
    /// <see cref="DashboardSidebar"/>, which is why this half needs no database to test.
    /// </summary>
    public sealed class SidebarLayout
    {
        public SidebarLayout()
        {
            Order = new List<string>();
            Folders = new List<SidebarFolder>();
        }

        public List<string> Order { get; set; }
        public List<SidebarFolder> Folders { get; set; }

        /// <summary>
        /// Every dashboard token in <see cref="Order"/>, in display order.
        /// </summary>
        public IReadOnlyList<long> Pinned =>
            Order.Where(IsDashToken).Select(ParseDash).ToList();

        // --- tokens ------------------------------------------------------------------------

        public static string DashToken(long id) { return id.ToString(CultureInfo.InvariantCulture); }
        public static string FolderToken(string folderId) { return "f:" + folderId; }
        public static string NavToken(string key) { return "n:" + key; }

        public static bool IsFolderToken(string token)
        {
            return token != null && token.StartsWith("f:", StringComparison.Ordinal);
        }

        public static bool IsNavToken(string token)
        {
            return token != null && token.StartsWith("n:", StringComparison.Ordinal);
        }

        /// <summary>
        /// Strictly positive: a token that is zero, negative or not a number is no dashboard.
        /// </summary>
        public static bool IsDashToken(string token)
        {
            // Folder and nav prefixes are tested first; an id of 0 or below is never a dashboard.
            return !IsFolderToken(token) && !IsNavToken(token) && ParseDash(token) > 0;
        }

        // The id a token names, or 0 when it is not a number.
        private static long ParseDash(string token)
        {
            long id;
            return long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ? id : 0L;
        }

        /// <summary>
        /// The key an <c>n:</c> token names, or null if it names nothing a client may place.
        /// </summary>
        public static string NavKeyOf(string token)
        {
            if (!IsNavToken(token)) return null;
            // Case and surrounding spaces are ignored, so "n: Admin " names "admin".
            string key = token.Substring(2).Trim().ToLowerInvariant();
            return NavKeys.Contains(key) ? key : null;
        }

        /// <summary>
        /// Every built-in sidebar destination a client may place.
        /// </summary>
        public static readonly string[] NavKeys = new[]
        {
            // Missing destinations are appended to a layout in this order.
            "objects", "maintenance", "notifications", "rules", "overrides", "dashboards", "admin"
        };

        // --- queries -----------------------------------------------------------------------

        public bool InSidebar(long id)
        {
            // Checks both places because a dashboard may sit at top level or inside a folder.
            return Order.Contains(DashToken(id)) || Folders.Any(f => f.Items.Contains(id));
        }

        /// <summary>The folder a dashboard lives in, or null if it sits at top level (or is absent).</summary>
        public SidebarFolder FolderOf(long id)
        {
            return Folders.FirstOrDefault(f => f.Items.Contains(id));
        }

        public SidebarFolder Folder(string id)
        {
            return string.IsNullOrEmpty(id) ? null : Folders.FirstOrDefault(f => f.Id == id);
        }

        // --- mutation (assumes the per-user lock; see DashboardSidebar) ---------------------

        /// <summary>Removes a dashboard from the structure entirely.</summary>
        public void Remove(long id)
        {
            string token = DashToken(id);
            Order.RemoveAll(x => x == token);
            foreach (var f in Folders) f.Items.RemoveAll(i => i == id);
        }

        /// <summary>
        /// Moves a dashboard to a target: "top" for the top list, f:&lt;id&gt; for a folder.
        /// Returns false when the folder does not exist. Placing into a folder removes the
        /// top-level token; placing at top removes the folder membership. Any other target
        /// removes the dashboard from the sidebar.
        /// </summary>
        public bool Place(long id, string target)
        {
            target = target ?? "";
            string token = DashToken(id);
            if (target == "top")
            {
                // A dashboard ALREADY at the top stays exactly where it is rather than moving
                // to the bottom.
                if (Order.Contains(token))
                {
                    // Also drops any stray folder membership, leaving the dashboard in exactly one
                    // place.
                    foreach (var f in Folders) f.Items.RemoveAll(i => i == id);
                    return true;
                }
                Remove(id);
                Order.Add(token);
                return true;
            }
            if (target.StartsWith("f:", StringComparison.Ordinal))
            {
                var f = Folder(target.Substring(2));
                // An unknown folder changes nothing.
                if (f == null) return false;
                // Already here: leave its position inside the folder untouched, so a repeated
                // move does not send it to the end of the folder.
                if (f.Items.Contains(id))
                {
                    Order.RemoveAll(x => x == token); // tidy: it is not a top-level dash
                    foreach (var other in Folders) if (!object.ReferenceEquals(other, f))
                            other.Items.RemoveAll(i => i == id);
                    return true;
                }
                Remove(id);
                f.Items.Add(id);
                return true;
            }
            // Any other target, including an empty or null one, unpins the dashboard.
            Remove(id);
            return true;
        }

        /// <summary>
        /// Inserts a dashboard after the <paramref name="at"/>-th dashboard token of the top list,
        /// at the very start when <paramref name="at"/> is zero or less, and at the end when there
        /// are fewer dashboards.
        /// </summary>
        public void InsertPin(int at, long id)
        {
            Remove(id);
            // For example, at 2 with top-level tokens "5", "f:f1", "7", "9" inserts after "7";
            // folder and nav tokens are not counted.
            if (at <= 0) { Order.Insert(0, DashToken(id)); return; }
            int pin = 0;
            for (int i = 0; i < Order.Count; i++) if (IsDashToken(Order[i]))
            { if (++pin == at) { Order.Insert(i + 1, DashToken(id)); return; } }
            // Reached when there are fewer than at dashboard tokens.
            Order.Add(DashToken(id));
        }

        /// <summary>
        /// The drag-and-drop order of the top-level dashboards: they take this order within the slots they
        /// already hold. Ids not at top level are ignored; top-level ones left out follow in their old order.
        /// </summary>
        public void SetPinnedOrder(List<long> order)
        {
            var now = Pinned;
            var next = (order ?? new List<long>()).Where(now.Contains).Distinct().Concat(now.Where(id => order == null || !order.Contains(id))).ToList();
            for (int i = 0, k = 0; i < Order.Count; i++) if (IsDashToken(Order[i])) Order[i] = DashToken(next[k++]);
        }

        public SidebarFolder CreateFolder(string name, string icon = "")
        {
            int n = 0;
            // Ids follow the pattern f<n>; with folders f1 and f3 the next is f4. Ids that do not
            // fit the pattern are ignored, and the counter never reuses a gap below the maximum.
            foreach (var f in Folders) { int k; if (f.Id.StartsWith("f", StringComparison.Ordinal)
                                                   && int.TryParse(f.Id.Substring(1), out k) && k > n) n = k; }
            var folder = new SidebarFolder { Id = "f" + (n + 1), Name = name, Open = true, Icon = icon ?? "" };
            Folders.Add(folder);
            Order.Add(FolderToken(folder.Id));
            return folder;
        }

        /// <summary>
        /// Deletes a folder. Its dashboards are NOT deleted: with <paramref name="keepItems"/> they
        /// fall back to top level at the folder's slot, in the folder's order; otherwise they
        /// simply stop being in the sidebar.
        /// </summary>
        public bool DeleteFolder(string id, bool keepItems)
        {
            var folder = Folder(id);
            if (folder == null) return false;
            string token = FolderToken(id);
            int at = Order.IndexOf(token);
            Order.RemoveAll(x => x == token);
            Folders.Remove(folder);
            if (keepItems)
            {
                // An index of -1 means the folder had no token in Order; its items go to the end.
                if (at < 0 || at > Order.Count) at = Order.Count;
                // Items already elsewhere in the sidebar are not re-added, and duplicate ids
                // inside the folder collapse.
                Order.InsertRange(at, folder.Items.Where(i => !InSidebar(i)).Distinct()
                    .Select(DashToken));
            }
            return true;
        }

        /// <summary>
        /// The flat id-list shape: the given dashboards first, then every folder and destination
        /// in its current order.
        /// </summary>
        public void Rearrange(List<long> pinned, List<KeyValuePair<string, List<long>>> folders)
        {
            var sequence = new List<string>();
            foreach (long id in pinned ?? new List<long>()) sequence.Add(DashToken(id));
            // Dashboards left out of pinned still come back after these tokens through the
            // omitted-items pass of the other overload.
            foreach (string tok in Order) if (!IsDashToken(tok)) sequence.Add(tok); // keep folders and navs placed
            Rearrange(sequence, folders);
        }

        /// <summary>
        /// The full-fidelity shape: tokens in board order, with a position for every member of each
        /// posted folder. Only dashboards already in the layout are accepted, none twice, and
        /// anything the client omitted is kept, so a stale page can neither unpin nor duplicate.
        /// </summary>
        public void Rearrange(List<string> order, List<KeyValuePair<string, List<long>>> folders)
        {
            // Only ids already in the layout count, whatever the request names.
            var known = new HashSet<long>(Pinned.Concat(Folders.SelectMany(f => f.Items)));

            var placed = new HashSet<long>();
            // Folder and nav tokens share one set because their prefixes can never collide.
            var seenFolders = new HashSet<string>(StringComparer.Ordinal);

            var next = new List<string>();
            foreach (string tok in order ?? new List<string>())
            {
                if (IsFolderToken(tok))
                {
                    var f = Folder(tok.Substring(2));
                    if (f != null && seenFolders.Add(FolderToken(f.Id))) next.Add(FolderToken(f.Id));
                }
                else if (IsNavToken(tok))
                {
                    string key = NavKeyOf(tok);
                    if (key != null && seenFolders.Add(NavToken(key))) next.Add(NavToken(key));
                }
                else
                {
                    long id = ParseDash(tok);
                    // Unknown ids are dropped, and so is a second copy of one, so a request can
                    // never add a dashboard.
                    if (id > 0 && known.Contains(id) && placed.Add(id)) next.Add(DashToken(id));
                }
            }

            // Each posted folder with the members it held before the request.
            var postedFolders = new Dictionary<SidebarFolder, List<long>>();
            foreach (var pair in folders ?? new List<KeyValuePair<string, List<long>>>())
            {
                var f = Folder(pair.Key);
                // Each folder is taken from its first posting only; an id already placed at top
                // level is not also added to a folder.
                if (f == null || postedFolders.ContainsKey(f)) continue;
                postedFolders[f] = f.Items;
                var items = new List<long>();
                foreach (long id in pair.Value ?? new List<long>())
                    if (known.Contains(id) && placed.Add(id)) items.Add(id);
                f.Items = items;
            }
            // Members a posted folder left out, and the request placed nowhere else, stay in it
            // after the posted ones, in their previous order.
            foreach (var pf in postedFolders)
                foreach (long id in pf.Value) if (placed.Add(id)) pf.Key.Items.Add(id);
            // A folder the client omitted keeps its contents but loses duplicates,
            // so an id cannot appear twice in the document however the page was assembled.
            foreach (var f in Folders)
            {
                if (postedFolders.ContainsKey(f)) continue;
                var kept = new List<long>();
                // Ids placed earlier in the request win over the same ids still listed in an
                // omitted folder.
                foreach (long id in f.Items) if (placed.Add(id)) kept.Add(id);
                f.Items = kept;
            }

            foreach (string kept in Order)
            {
                // Anything the client omitted follows what it posted, in its previous order.
                if (IsDashToken(kept)) { long id = ParseDash(kept); if (placed.Add(id)) next.Add(kept); continue; }
                // Omitted folder and nav tokens keep their old relative order after the posted
                // ones.
                if (seenFolders.Add(kept)) next.Add(kept);
            }

            Order = next;
            // Normalize also adds any folder or nav token that is still missing.
            Normalize();
        }

        /// <summary>
        /// Keeps the document self-consistent however it got into this state, so a client bug
        /// cannot write a layout the server then trusts on the next request.
        /// </summary>
        public void Normalize()
        {
            var seenTokens = new HashSet<string>(StringComparer.Ordinal);
            var nextOrder = new List<string>();
            foreach (string tok in Order)
            {
                // Dashboard tokens are rewritten to their canonical number, so "007" and "7" count
                // as one token. Folder tokens that point at no folder are dropped.
                string canonical = IsFolderToken(tok) ? (Folder(tok.Substring(2)) != null ? tok : null)
                    : IsNavToken(tok) ? (NavKeyOf(tok) != null ? NavToken(NavKeyOf(tok)) : null)
                    : (ParseDash(tok) > 0 ? DashToken(ParseDash(tok)) : null);
                if (canonical != null && seenTokens.Add(canonical)) nextOrder.Add(canonical);
            }
            // Every folder needs a position, or it exists but the sidebar never draws it.
            foreach (var f in Folders)
            {
                string tok = FolderToken(f.Id);
                if (seenTokens.Add(tok)) nextOrder.Add(tok);
            }
            // Built-in destinations are not user content, so a layout written before they existed
            // simply gains them at the end.
            foreach (string key in NavKeys)
            {
                string tok = NavToken(key);
                if (seenTokens.Add(tok)) nextOrder.Add(tok);
            }
            Order = nextOrder;
            // Folders in document order of their token.
            Folders = Folders.OrderBy(f => Order.IndexOf(FolderToken(f.Id))).ToList();
        }
    }
}
