namespace Pulse.Web.Controllers
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Web.Mvc;

    using Pulse.Data;
    using Pulse.Web.Infrastructure;
    using Pulse.Web.Models;

    public partial class ApiController : PulseController
    {
        /// <summary>Delete a saved view. Only the owner (or an admin) can.</summary>
        [HttpPost]
        public ActionResult DeleteView(long id)
        {
            var view = UserRepository.GetView(id);
            if (view == null) return JsonError("View not found.", 404);
            // DeleteView itself enforces owner-or-admin. The lookup before it lets a missing view
            // answer 404 rather than 403.
            if (!UserRepository.DeleteView(id, CurrentUser.Name, CurrentUser.IsAdmin))
                return JsonError("Only the owner can delete this view.", 403);

            // A deleted view can't stay pinned.
            var pins = PinnedViewIds(CurrentUser.Name);
            // Pins are stored as comma-joined id strings, so the id is compared as a string. The
            // pref is rewritten only if the view was actually pinned.
            if (pins.Remove(id.ToString()))
                UserRepository.SetPref(CurrentUser.Name, ViewPinnedPref, string.Join(",", pins));
            return JsonOk(new { ok = true });
        }

        /// <summary>Every custom Dashboard the caller can see.</summary>
        [HttpGet]
        public ActionResult Dashboards()
        {
            var rows = UserRepository.Dashboards(CurrentUser.Name).Select(DashboardVm.From);
            return JsonOk(rows.ToList());
        }

        /// <summary>One custom Dashboard, with its cards in full.</summary>
        [HttpGet]
        public ActionResult Dashboard(long id)
        {
            var d = UserRepository.GetDashboard(id);
            // A dashboard the caller may not see answers 404, the same as a missing one, so its
            // existence is not revealed.
            if (d == null || (!d.IsShared && !d.Owner.Equals(CurrentUser.Name, StringComparison.OrdinalIgnoreCase) && !CurrentUser.IsAdmin))
                return JsonError("Not found", 404);
            return JsonOk(DashboardVm.From(d));
        }

        /// <summary>
        /// Create or update a custom Dashboard. The card layout comes off the client already built, so it is checked
        /// before it is stored.
        /// </summary>
        [HttpPost]
        public ActionResult SaveDashboard()
        {
            var body = ReadBodyObject();
            var name = DashboardVm.CleanName(PulseJson.Str(body, "name", ""));
            if (name == null) return JsonError("Give the dashboard a name (up to 80 characters).", 400);

            // Sharing is for editors — a viewer can still author a private dashboard.
            var shared = PulseJson.Bool(body, "shared", false) && CurrentUser.CanAct;

            body.TryGetValue("layout", out var rawLayout);
            // The layout is checked before any lookup or write. A bad layout changes nothing.
            var layoutError = CardLayout.Validate(rawLayout, out var layout);
            if (layoutError != null) return JsonError(layoutError, 400);

            var wantsIcon = body.ContainsKey("icon");
            // A missing `icon` leaves icon null, so an update keeps the stored icon and a create
            // stores "".
            var icon = wantsIcon ? DashboardVm.CleanIcon(PulseJson.Str(body, "icon", "")) : null;

            if (wantsIcon && icon == null) return JsonError("That icon is not valid — pick a single symbol.", 400);

            // The dashboard's own scope.
            string vars = null;
            if (body.ContainsKey("vars"))
            {
                var bad0 = DashboardVars.Clean(body["vars"], out vars);
                if (bad0 != null) return JsonError(bad0, 400);
                // The cleaned vars are parsed and re-serialized, so the stored hosts are in their
                // named-chip form against the caller's current scope. The hours are carried over
                // as parsed.
                vars = DashboardVars.Serialize(HostScope.NamedChips(DashboardVars.Parse(vars), CurrentScope), DashboardVars.ParseHours(vars));
            }
            long id = PulseJson.Int(body, "id", 0);
            if (id > 0)
            {
                var existing = UserRepository.GetDashboard(id);
                if (existing == null) return JsonError("Not found", 404);
                // Only the owner (or an admin) may edit.
                if (!existing.Owner.Equals(CurrentUser.Name, StringComparison.OrdinalIgnoreCase) && !CurrentUser.IsAdmin)
                    return JsonError("Only the owner can edit this dashboard.", 403);
                // vars stays null when the body had no `vars`, so the update receives null for
                // them.
                UserRepository.UpdateDashboard(id, name, layout, shared, icon ?? existing.Icon, vars);
                // Newly saved vars replace the caller's own scope override.
                if (vars != null) UserRepository.SetPref(CurrentUser.Name, "dash.vars." + id, "");
            }
            else
            {
                id = UserRepository.CreateDashboard(CurrentUser.Name, name, layout, shared, icon ?? "", "", null, vars ?? "");
                // A new dashboard appears in the sidebar straight away.
                DashboardSidebar.PinNew(CurrentUser.Name, id);
                return JsonOk(new { ok = true, id, created = true });
            }
            return JsonOk(new { ok = true, id });
        }

        /// <summary>
        /// Rename and/or re-icon a dashboard from its page header. Only the owner (or an admin) can.
        /// </summary>
        [HttpPost]
        public ActionResult DashboardMeta()
        {
            var body = ReadBodyObject();
            var id = PulseJson.Int(body, "id", 0);
            var d = id > 0 ? UserRepository.GetDashboard(id) : null;
            if (d == null) return JsonError("Not found", 404);
            if (!d.Owner.Equals(CurrentUser.Name, StringComparison.OrdinalIgnoreCase) && !CurrentUser.IsAdmin)
                return JsonError("Only the owner can change this dashboard.", 403);

            // Each field is only touched if sent — renaming must not wipe the icon.
            string name = null;
            if (body.ContainsKey("name"))
            {
                name = DashboardVm.CleanName(PulseJson.Str(body, "name", ""));
                if (name == null) return JsonError("Give the dashboard a name (up to 80 characters).", 400);
            }
            string icon = null;
            if (body.ContainsKey("icon"))
            {
                icon = DashboardVm.CleanIcon(PulseJson.Str(body, "icon", ""));
                if (icon == null) return JsonError("That icon is not valid — pick a single symbol.", 400);
            }
            UserRepository.UpdateDashboardMeta(id, name, icon);
            // The reply merges sent values with stored ones, so the header always gets both name
            // and icon.
            return JsonOk(new { ok = true, id, name = name ?? d.Name, icon = icon ?? d.Icon });
        }

        /// <summary>
        /// Save the caller's custom-Dashboard order and re-order their sidebar pins into the same relative order.
        /// Returns the saved order.
        /// </summary>
        [HttpPost]
        public ActionResult DashboardOrder()
        {
            var order = IdList(ReadBodyObject(), "order", 500)
                .Select(s => long.TryParse(s, out var v) ? v : 0L).Where(v => v > 0).ToList();
            // The saved order returned by the repository drives the pin reorder below, not the
            // posted list.
            var saved = UserRepository.ReorderDashboards(CurrentUser.Name, order);

            // Bring the sidebar pins along: the pinned dashboards take this order within the slots they already hold.
            var pinned = UserRepository.GetPref(CurrentUser.Name, "dash.pinned", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var mineOrdered = saved.Select(o => o.ToString()).Where(pinned.Contains).ToList();
            // A single pinned dashboard has no other pin to swap with, so the pref is written only
            // when at least two move.
            if (mineOrdered.Count > 1)
            {
                var slots = pinned.Select((p, i) => new { p, i }).Where(x => mineOrdered.Contains(x.p)).Select(x => x.i).ToList();
                for (var k = 0; k < slots.Count; k++) pinned[slots[k]] = mineOrdered[k];
                UserRepository.SetPref(CurrentUser.Name, "dash.pinned", string.Join(",", pinned));
            }
            return JsonOk(new { ok = true, order = saved, pinned });
        }

        /// <summary>
        /// Save one dashboard's own scope, the order of the pinned dashboards, a dashboard's place in the sidebar,
        /// or the caller's home dashboard.
        /// </summary>
        [HttpPost]
        public ActionResult DashboardPref()
        {
            var body = ReadBodyObject();
            // ONE dashboard's hosts or hours — sent alone, touching no other field.
            var scoped = body.ContainsKey("hosts") || body.ContainsKey("hours") || PulseJson.Bool(body, "resetVars", false);
            if (scoped)
            {
                var scopedId = PulseJson.Int(body, "id", 0);
                var scopedDash = scopedId > 0 ? UserRepository.GetDashboard(scopedId) : null;
                if (scopedDash == null || !CanSee(scopedDash)) return JsonError("Not found", 404);

                // resetVars stores "", which clears this user's override for the dashboard.
                string scopedVars = "";
                if (!PulseJson.Bool(body, "resetVars", false))
                {
                    var bad = DashboardVars.Clean(body, out scopedVars);
                    if (bad != null) return JsonError(bad, 400);
                }
                // The scope is saved as the caller's own pref, never on the dashboard, so any
                // viewer who can see it may set one.
                UserRepository.SetPref(CurrentUser.Name, "dash.vars." + scopedId, scopedVars);
                return JsonOk(new { ok = true, vars = HostScope.NamedChips(DashboardVars.Parse(scopedVars), CurrentScope), hours = DashboardVars.ParseHours(scopedVars) });
            }

            var layout = DashboardSidebar.Load(CurrentUser.Name);

            // Drag-and-drop: the new order of the pinned dashboards.
            if (body.TryGetValue("order", out var rawOrder) && rawOrder is System.Collections.IEnumerable)
            {
                var order = IdList(body, "order", 500).Select(s => long.TryParse(s, out var v) ? v : 0L).Where(v => v > 0).ToList();
                layout.SetPinnedOrder(order);
                DashboardSidebar.Save(CurrentUser.Name, layout);
                return JsonOk(new { ok = true, order = layout.Pinned });
            }

            // `home` without an id clears the home dashboard outright.
            var id = PulseJson.Int(body, "id", 0);
            // An id of 0 together with `home` clears the home dashboard before any dashboard
            // lookup. So this works even after the dashboard has gone.
            if (id == 0 && body.ContainsKey("home"))
            {
                UserRepository.SetPref(CurrentUser.Name, "dash.home", "");
                return JsonOk(new { ok = true, home = false });
            }
            var d = id > 0 ? UserRepository.GetDashboard(id) : null;
            if (d == null || (!d.IsShared && !d.Owner.Equals(CurrentUser.Name, StringComparison.OrdinalIgnoreCase) && !CurrentUser.IsAdmin))
                return JsonError("Not found", 404);
            var token = id.ToString();
            var changed = false;

            // `place` and `pinned` are exclusive: when both are sent, only `place` applies.
            if (body.ContainsKey("place"))
            {
                if (!layout.Place(id, PulseJson.Str(body, "place", ""))) return JsonError("That folder no longer exists.", 404);
                changed = true;
            }
            else if (body.ContainsKey("pinned"))
            {
                if (PulseJson.Bool(body, "pinned", false))
                {
                    // Pinning something already in the sidebar, even inside a folder, leaves it
                    // where it is. Only a dashboard absent from the sidebar goes to "top".
                    if (!layout.InSidebar(id)) layout.Place(id, "top");
                }
                else layout.Remove(id);
                changed = true;
            }
            // The sidebar is written only when a placement op ran. A home-only request leaves it
            // untouched.
            if (changed) DashboardSidebar.Save(CurrentUser.Name, layout);

            if (body.ContainsKey("home"))
                UserRepository.SetPref(CurrentUser.Name, "dash.home", PulseJson.Bool(body, "home", false) ? token : "");

            var folder = layout.FolderOf(id);
            return JsonOk(new
            {
                ok = true,
                pinned = layout.InSidebar(id),
                topPinned = layout.Pinned.Contains(id),
                folder = folder != null ? folder.Id : "",
                folderName = folder != null ? folder.Name : "",
                home = UserRepository.GetPref(CurrentUser.Name, "dash.home", "") == token
            });
        }

        /// <summary>
        /// The sidebar's folders — create, rename, delete, open/closed, and the whole saved arrangement in one go
        /// (folders, order, contents), which is what a drag-and-drop and a folder create/delete save.
        /// </summary>
        [HttpPost]
        public ActionResult DashSidebar()
        {
            var body = ReadBodyObject();
            var op = PulseJson.Str(body, "op", "");
            var layout = DashboardSidebar.Load(CurrentUser.Name);
            var id = PulseJson.Str(body, "id", "");
            // Only a create sends its new folder back.
            object createdFolder = null;

            switch (op)
            {
                case "create":
                    var createName = DashboardSidebar.CleanName(PulseJson.Str(body, "name", ""));
                    if (createName == null) return JsonError("Give the folder a name (up to 60 characters).", 400);
                    // The 50-folder cap is checked before the folder is built.
                    if (layout.Folders.Count >= 50)
                        return JsonError("That is a lot of folders — 50 is the limit.", 400);
                    var cleanIcon = DashboardSidebar.CleanIcon(PulseJson.Str(body, "icon", ""));
                    if (cleanIcon == null) return JsonError(BadFolderIcon, 400);
                    var created = layout.CreateFolder(createName, cleanIcon);
                    // The created folder is returned whole, so the page can draw it straight away.
                    createdFolder = new { id = created.Id, name = created.Name, open = created.Open, icon = created.Icon, items = created.Items };
                    // Created from a dashboard's row: that dashboard goes straight in.
                    long createDid = PulseJson.Int(body, "dashboardId", 0);
                    // The new folder is placed straight into the layout that is saved below, in
                    // the same write.
                    if (createDid > 0)
                        layout.Place(createDid, "f:" + created.Id);
                    break;

                case "rename":
                    var renamed = layout.Folder(id);
                    if (renamed == null) return JsonError("Folder not found.", 404);
                    var renameName = DashboardSidebar.CleanName(PulseJson.Str(body, "name", ""));
                    if (renameName == null) return JsonError("Give the folder a name (up to 60 characters).", 400);
                    if (body.ContainsKey("icon"))
                    {
                        var cleanIcon2 = DashboardSidebar.CleanIcon(PulseJson.Str(body, "icon", ""));
                        if (cleanIcon2 == null) return JsonError(BadFolderIcon, 400);
                        renamed.Icon = cleanIcon2;
                    }
                    renamed.Name = renameName;
                    break;

                case "delete":
                    // With `keep`, the folder's dashboards stay in the sidebar.
                    if (!layout.DeleteFolder(id, PulseJson.Bool(body, "keep", false))) return JsonError("Folder not found.", 404);
                    break;

                case "toggle":
                    var toggled = layout.Folder(id);
                    if (toggled == null) return JsonError("Folder not found.", 404);
                    // A missing `open` means open.
                    toggled.Open = PulseJson.Bool(body, "open", true);
                    break;

                case "layout":
                    // The full arrangement: the sidebar order and each folder's contents. Without `order`, the
                    // top-level list is read from `pinned`.
                    var folders = new List<KeyValuePair<string, List<long>>>();
                    // Non-object entries in `folders` are skipped. Items that are null, unparsable
                    // or not above zero are dropped.
                    foreach (var f in PulseJson.Array(body, "folders"))
                        if (f is Dictionary<string, object> fd)
                            folders.Add(new KeyValuePair<string, List<long>>(
                                PulseJson.Str(fd, "id", ""),
                                PulseJson.Array(fd, "items").Select(x => x != null && long.TryParse(x.ToString(), out var v) ? v : 0L).Where(v => v > 0).ToList()));
                    // A full `order` may hold folder tokens as well as ids, so it allows 600
                    // entries. The `pinned` fallback holds ids only, up to 500, with non-positive
                    // and unparsable entries dropped.
                    if (body.ContainsKey("order"))
                        layout.Rearrange(IdList(body, "order", 600), folders);
                    else
                        layout.Rearrange(IdList(body, "pinned", 500).Select(s => long.TryParse(s, out var v) ? v : 0L).Where(v => v > 0).ToList(), folders);
                    break;

                // The whole arrangement from the editor — order, folders and each folder's contents in one save.
                // Folders the caller doesn't already have get fresh ids.
                case "save":
                    // Ownership is checked against the caller's own dashboards only. Shared
                    // dashboards from others cannot be placed through this op.
                    var own = new HashSet<long>(UserRepository.Dashboards(CurrentUser.Name).Select(d => d.Id));
                    var next = new SidebarLayout();
                    var ids = new HashSet<string>(layout.Folders.Select(f => f.Id));
                    var seq = 0;
                    // The highest numeric suffix among the caller's existing "f" ids seeds new
                    // ids. With "f3" and "f12" present, the next fresh folder is "f13", so no id
                    // is ever reused.
                    foreach (var fid in ids)
                        if (fid.StartsWith("f", StringComparison.Ordinal) && int.TryParse(fid.Substring(1), out var n) && n > seq) seq = n;

                    // Posted folder id → the id it is stored under, for the order's folder tokens.
                    var keep = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Each folder's posted members, added once the order is in.
                    var contents = new List<KeyValuePair<SidebarFolder, List<long>>>();
                    foreach (var o in PulseJson.Array(body, "folders"))
                    {
                        if (!(o is Dictionary<string, object> f)) continue;
                        var fname = DashboardSidebar.CleanName(PulseJson.Str(f, "name", ""));
                        if (fname == null) return JsonError("Every folder needs a name (up to 60 characters).", 400);
                        if (next.Folders.Count >= 50) return JsonError("That is a lot of folders — 50 is the limit.", 400);
                        var givenId = PulseJson.Str(f, "id", "");
                        var theId = givenId;
                        // A posted id is kept only if the caller already has it and no earlier
                        // posted folder took it. Otherwise the folder gets a fresh id, so a
                        // duplicate or forged id cannot merge two folders.
                        if (!ids.Contains(theId) || next.Folder(theId) != null) theId = "f" + (++seq);
                        // Only the first folder posted under an id is mapped, so order tokens
                        // naming that id point at that folder.
                        if (givenId.Length > 0 && !keep.ContainsKey(givenId)) keep[givenId] = theId;
                        var folderIcon = DashboardSidebar.CleanIcon(PulseJson.Str(f, "icon", ""));
                        if (folderIcon == null) return JsonError(BadFolderIcon, 400);
                        var folder = new SidebarFolder { Id = theId, Name = fname, Open = PulseJson.Bool(f, "open", true), Icon = folderIcon };
                        next.Folders.Add(folder);
                        contents.Add(new KeyValuePair<SidebarFolder, List<long>>(folder, PulseJson.Array(f, "items").Select(x => x != null && long.TryParse(x.ToString(), out var v) ? v : 0L).Where(v => v > 0).ToList()));
                    }
                    // The order is the canonical list: the sidebar is rebuilt from exactly what it names.
                    foreach (var t in body.ContainsKey("order") ? IdList(body, "order", 600) : IdList(body, "pinned", 500))
                    {
                        if (SidebarLayout.IsFolderToken(t))
                        {
                            // The two-character token prefix is dropped to look up the posted
                            // folder id. It is then re-tokened under the stored id.
                            if (keep.TryGetValue(t.Substring(2), out var nf) && !next.Order.Contains(SidebarLayout.FolderToken(nf))) next.Order.Add(SidebarLayout.FolderToken(nf));
                        }
                        else if (SidebarLayout.IsNavToken(t))
                        {
                            var k = SidebarLayout.NavKeyOf(t);
                            if (k != null && !next.Order.Contains(SidebarLayout.NavToken(k))) next.Order.Add(SidebarLayout.NavToken(k));
                        }
                        else if (long.TryParse(t, out var did) && did > 0 && own.Contains(did) && !next.InSidebar(did)) next.Order.Add(SidebarLayout.DashToken(did));
                    }
                    // A folder's members go in unless the order already placed them.
                    foreach (var pair in contents)
                        foreach (var did in pair.Value)
                            if (own.Contains(did) && !next.InSidebar(did)) pair.Key.Items.Add(did);
                    // Normalize runs before the new layout replaces the loaded one and is saved.
                    next.Normalize();
                    layout = next;
                    break;

                default:
                    return JsonError("Unknown sidebar operation.", 400);
            }
            // Every successful op ends in one save of the whole layout. An error return above
            // saves nothing.
            DashboardSidebar.Save(CurrentUser.Name, layout);
            return JsonOk(new { ok = true, sidebar = DashboardSidebar.Vm(layout), folder = createdFolder });
        }

        /// <summary>Delete a custom Dashboard. Only its owner (or an admin) can.</summary>
        [HttpPost]
        public ActionResult DeleteDashboard(long id)
        {
            var d = UserRepository.GetDashboard(id);
            if (d == null) return JsonError("Not found", 404);
            if (!d.Owner.Equals(CurrentUser.Name, StringComparison.OrdinalIgnoreCase) && !CurrentUser.IsAdmin)
                return JsonError("Only the owner can delete this dashboard.", 403);
            UserRepository.DeleteDashboard(id);
            // A deleted dashboard must not linger in the caller's sidebar or stay their home.
            var layout = DashboardSidebar.Load(CurrentUser.Name);
            // Save runs only when the dashboard was actually in the sidebar.
            if (layout.InSidebar(id)) { layout.Remove(id); DashboardSidebar.Save(CurrentUser.Name, layout); }
            // Only the deleting user's sidebar and home are cleaned here.
            if (UserRepository.GetPref(CurrentUser.Name, "dash.home", "") == id.ToString())
                UserRepository.SetPref(CurrentUser.Name, "dash.home", "");
            return JsonOk(new { ok = true });
        }

        /// <summary>Save the Alert Viewer's density, fit and per-column width preferences (per user, never the shared view).</summary>
        [HttpPost]
        public ActionResult AlertDisplayPref()
        {
            // A share session has no personal prefs to write to, so it is refused before the body
            // is read.
            if (CurrentUser.IsShare) return JsonError("Sign in to save personal display settings.", 403);
            var body = ReadBodyObject();

            string density = null;
            string widths = null;
            if (body.ContainsKey("density"))
            {
                density = PulseJson.Str(body, "density", "");
                // Only these three values are accepted. Anything else fails the request before any
                // pref is written.
                if (density != "compact" && density != "standard" && density != "comfortable")
                    return JsonError("Unknown density.", 400);
            }
            if (body.TryGetValue("widths", out var rawWidths))
            {
                // Widths must be a JSON object of at most 50 entries.
                if (!(rawWidths is Dictionary<string, object> wIn) || wIn.Count > 50)
                    return JsonError("Invalid column widths.", 400);
                var clean = new Dictionary<string, double>();
                foreach (var kv in wIn)
                {
                    if (kv.Key.Length == 0 || kv.Key.Length > 32 || !kv.Key.All(c => char.IsLetterOrDigit(c) || c == '_'))
                        return JsonError("Invalid column key.", 400);
                    // Values are parsed with the invariant culture, so 120.5 reads the same on any
                    // server locale. Widths must fall between 36 and 10000 inclusive. NaN and
                    // infinities are rejected.
                    if (!double.TryParse(Convert.ToString(kv.Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var w)
                        || double.IsNaN(w) || double.IsInfinity(w) || w < 36 || w > 10000)
                        return JsonError("Invalid column width.", 400);
                    clean[kv.Key] = w;
                }
                widths = PulseJson.Serialize(clean);
            }
            string fit = null;
            if (body.ContainsKey("fit"))
            {
                fit = PulseJson.Str(body, "fit", "");
                if (fit != "on" && fit != "off") return JsonError("Unknown fit setting.", 400);
            }

            // The writes come only after every sent field has validated, so a bad field never
            // leaves a half-saved set. Unsent fields keep their stored values.
            if (fit != null) UserRepository.SetPref(CurrentUser.Name, "alerts.display.fit", fit);
            if (density != null) UserRepository.SetPref(CurrentUser.Name, "alerts.display.density", density);
            if (widths != null) UserRepository.SetPref(CurrentUser.Name, "alerts.display.widths", widths);
            return JsonOk(new { ok = true });
        }

        /// <summary>
        /// The column layout saved for a list page — "" when the caller hasn't picked one,
        /// so a page can fall back to its own default.
        /// </summary>
        public static string GetColumnPref(string principal, string page)
            => UserRepository.GetPref(principal, ColumnPrefPrefix + page, "");

        /// <summary>
        /// Save one list page's column layout in the user's server-side prefs, so it follows the user across browsers.
        /// </summary>
        [HttpPost]
        public ActionResult ColumnPref()
        {
            var body = ReadBodyObject();
            var page = PulseJson.Str(body, "page", "");
            // The page name is matched against ColumnPages without regard to case.
            if (!ColumnPages.Contains(page, StringComparer.OrdinalIgnoreCase)) return JsonError("Unknown list page.", 400);

            // Whatever was posted, keep only short identifier-shaped keys, at most 40 of them.
            var keys = new List<string>();
            // A non-array `columns`, or a missing one, saves an empty list, which reads back as ""
            // so the page uses its default.
            if (body.TryGetValue("columns", out var raw) && raw is IEnumerable && !(raw is string))
                keys = ((IEnumerable)raw).Cast<object>().Select(Convert.ToString).Where(s =>
                        !string.IsNullOrEmpty(s) && s.Length <= 32 && s.All(c => char.IsLetterOrDigit(c) || c == '_')
                    ).Distinct(StringComparer.Ordinal).Take(40).ToList();

            // The key is stored in lower case regardless of how the page was posted.
            UserRepository.SetPref(CurrentUser.Name, ColumnPrefPrefix + page.ToLowerInvariant(), string.Join(",", keys));
            return JsonOk(new { ok = true, columns = keys });
        }

        [HttpPost]
        public ActionResult Card()
        {
            var cfg = ReadBodyObject();
            return CardFor(cfg);
        }

        /// <summary>
        /// The look-back a card charts: the dashboard's own hours when set, else the card's, held to 1..8760.
        /// </summary>
        internal static int ChartHours(Dictionary<string, object> cfg)
        {
            int dashHours = PulseJson.Int(cfg, "dashHours", 0);
            // A dashHours below 1 means "not set", so the card's own hours apply, defaulting to
            // 24.
            var hours = dashHours >= 1 ? dashHours : PulseJson.Int(cfg, "hours", 24);
            // Example: hours 100000 gives 8760, and hours 0 or negative gives 1.
            return Math.Max(1, Math.Min(hours, 8760));
        }
    }
}
