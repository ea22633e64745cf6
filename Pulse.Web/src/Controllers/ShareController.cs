using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;
using Pulse.Web.Models;

namespace Pulse.Web.Controllers
{
    // The Share viewer — what a link opens onto. A viewer of a shared link is not a user of the
    // app, so no dashboards are ever provisioned for them.
    public class ShareController : PulseController
    {
        protected override bool ProvisionsDashboards => false;

        // Card types a shared page can render. Anything with a block reason is excluded, never
        // partially shared: a silent scope hole is worse than a missing card.
        public static bool CardIsShareSafe(string type)
        {
            return CardBlockReason(type) == null;
        }

        // Why a card can't be shared, or null if it can. Kept next to CardIsShareSafe so the
        // publish-time validation message and the runtime filter can't drift apart.
        public static string CardBlockReason(string type)
        {
            // A null type is treated as empty and so is shareable unless a rule below matches it.
            type = type ?? "";
            // sql runs outside the scope filter, so it must never ride on a shared link.
            if (type == "sql") return "Custom SQL cards run outside the scope filter, so they never appear on a shared link.";
            if (type == "tasks") return "Task cards are for operators; a shared link cannot run tasks.";

            // The management-group inventory cards — agents, management servers and agent
            // certificates — are operator tools, not shareable health: they describe the systems
            // doing the monitoring rather than the things being monitored.
            if (type.StartsWith("mg-") || type.StartsWith("scommgmt-"))
                return "Management-group inventory cards (agents, management servers, certificates) are operator-only and are not shown on a shared link.";

            return null;
        }

        // The card's stored config for the viewer, or null when it has none. host-chart needs care:
        // its host IDs travel inside the config, so its NAMES must travel alongside (else a custom
        // title is wrong and a default one is blank), and its range comes from the dashboard's hours.
        public static System.Collections.Generic.Dictionary<string, object> CardConfigForShare(Dashboard d, string cardId)
        {
            // Headlines are expanded before the id match, so an id that exists only after
            // expansion is still found.
            var c = Pulse.Web.Infrastructure.CardLayout.ExpandHeadlines(Pulse.Data.PulseJson.Cards(d.LayoutJson));
            var card = c.FirstOrDefault(x => PulseJson.Str(x, "id", "") == cardId);
            if (card == null) return null;

            string type = PulseJson.Str(card, "type", "");

            if (type == "host-chart")
            {
                // Replaces whatever hosts the stored card carries with the dashboard's variable
                // hosts, each with id, name and kind, so the card and its title see the same list.
                card["hosts"] = DashboardVars.Parse(d.VarsJson).Select(h => new Dictionary<string, object>
                    { { "id", h.id }, { "name", h.name }, { "kind", h.kind } }).ToArray();
            }

            // Both chart types get the dashboard's hours; a card-level range is not used on a
            // shared link.
            if (type == "host-chart" || type == "perf")
                card["dashHours"] = DashboardVars.ParseHours(d.VarsJson);

            return card;
        }

        // The dashboards inside a shared folder, in the folder's own order. Only the folder's own
        // root ids — never a recursive walk — so a share cannot reach a nested folder or its
        // siblings. Dashboards whose row is gone (deleted since the folder was last edited) drop
        // out, and a folder left empty makes the viewer state that rather than guess.
        public static List<Dashboard> FolderDashboards(ShareInfo share)
        {
            var folder = DashboardSidebar.Load(share.Publisher).Folders.FirstOrDefault(f => f.Id == share.FolderId);
            // An unknown folder id gives an empty list, which the page turns into a "Nothing to
            // show" refusal rather than an error.
            if (folder == null) return new List<Dashboard>();

            // One query, then order by the folder rather than asking per item.
            var all = UserRepository.Dashboards(share.Publisher);
            // Ids are matched against one fetched list; an id listed twice in the folder yields
            // that dashboard twice.
            return folder.Items.Select(id => all.FirstOrDefault(d => d.Id == id))
                               .Where(d => d != null).ToList();
        }

        // --- The page ---------------------------------------------------------------------

        // Board cards minus anything that can't leave an operator's session, with a reason per
        // blocked card.
        static DashboardVm Vm(Dashboard d, out List<string> blocked, string onlyCardId = null)
        {
            var layout = Pulse.Web.Infrastructure.CardLayout.ExpandHeadlines(PulseJson.Cards(d.LayoutJson));
            blocked = new List<string>();
            var keep = new List<Dictionary<string, object>>();

            foreach (var c in layout)
            {
                // Filtering happens before the block check, so a tile request reports at most the
                // one card it asked for.
                if (onlyCardId != null && PulseJson.Str(c, "id", "") != onlyCardId) continue;

                string reason = CardBlockReason(PulseJson.Str(c, "type", ""));
                if (reason == null) keep.Add(c);
                else blocked.Add((PulseJson.Str(c, "title", "").Length > 0 ? PulseJson.Str(c, "title", "") : PulseJson.Str(c, "type", "")) + ": " + reason);
            }

            var vm = DashboardVm.From(d);
            vm.layout = keep.ToArray();
            return vm;
        }

        // The stuff _Layout and the partials read off ViewBag. Everything is set for a shared page,
        // because none of it may fall back to a default value when a key is absent.
        void Prepare(ShareInfo share, Dashboard d, Pulse.Web.Models.DashboardVm vm)
        {
            ViewBag.Share = share;
            ViewBag.ShareRoot = Url.Content("~/" + share.Path);
            ViewBag.ShareBadge = "Published " + Db.Ago(share.CreatedUtc) + " — " + ShareContext.Describe(share);
            ViewBag.SiteName = SettingsRepository.Get("Site.Name", "SCOM Pulse");
            ViewBag.Title = d != null ? d.Name : share.Slug;

            // Every editing/operational affordance is off.
            ViewBag.CanEdit = false;
            ViewBag.Edit = false;
            ViewBag.HeadStill = true;
            ViewBag.ScopedAlerts = false;
            ViewBag.Sub = null;

            PrepareDashboardPage();
            ViewBag.Templates = new object[0];
            ViewBag.Dashboard = vm;

            // Without a dashboard the chips are empty and hours is 0.
            var chips = d != null ? HostScope.NamedChips(DashboardVars.Parse(d.VarsJson), CurrentScope) : new List<HostRef>();
            int hours = d != null ? DashboardVars.ParseHours(d.VarsJson) : 0;
            // locked keeps the viewer from changing the host scope; host and perfHours repeat
            // chips and hours for readers that use those keys.
            ViewBag.HostScope = new
            {
                chips = chips,
                hours = hours,
                key = "default",
                host = chips,
                perfHours = hours,
                locked = true
            };

            // The ancestor list goes in as a CSP frame-ancestors directive.
            Response.AppendHeader("Content-Security-Policy", "frame-ancestors " + ShareRules.FrameAncestorsHeader(share.FrameAncestors));
            // The page itself is never cached, so a republished board is picked up on the next load.
            Response.Cache.SetCacheability(System.Web.HttpCacheability.NoCache);

            // Each page render records a visit with viewer name, client address and agent; the
            // polled JSON endpoints do not call this.
            ShareRepository.Touch(share.Id, ShareContext.ViewerName(HttpContext, share), ShareThrottle.ClientAddress(HttpContext), ShareContext.Agent(HttpContext));
        }

        [ShareSafe]
        public ActionResult Dashboard(string slug, string token = null, long? dash = null)
        {
            // Every action reads the link from CurrentShare; the slug and token parameters are
            // only bound here and are not consulted again in this method.
            var share = CurrentShare;
            Dashboard d;

            if (share.Kind == "folder")
            {
                var dashboards = FolderDashboards(share);
                if (dashboards.Count == 0) return ShareSurface.Refusal(this, 404, "Nothing to show", "The folder behind this link has no dashboards in it.", false);

                // An unknown or foreign dash id quietly falls back to the folder's first dashboard
                // rather than refusing, so a stale nav link still opens something from this
                // folder.
                d = (dash.HasValue ? dashboards.FirstOrDefault(x => x.Id == dash.Value) : null) ?? dashboards[0];

                // The folder's dashboards, in the folder's order, are the viewer's own navigation —
                // the sidebar a shared page would otherwise be missing entirely.
                ViewBag.ShareNav = dashboards.Select(x => new NavItem { Id = x.Id, Name = x.Name, Active = x.Id == d.Id }).ToList();
            }
            else
            {
                d = UserRepository.GetDashboard(share.DashboardId);
            }

            // Both branches end here: a folder's pick is never null, so this refusal only fires
            // when a single-dashboard link points at a deleted row.
            if (d == null) return ShareSurface.Refusal(this, 404, "Link not available", "The dashboard behind this link no longer exists.", false);

            List<string> blocked;
            var vm = Vm(d, out blocked);
            Prepare(share, d, vm);
            ViewBag.BlockedCards = blocked;
            return View("~/Views/Share/Dashboard.cshtml");
        }
        public sealed class NavItem { public long Id; public string Name = ""; public bool Active; }

        // --- The tile — iframed into someone else's page ----------------------------------

        [ShareSafe]
        public ActionResult Tile(string slug, string card, string token = null)
        {
            var share = CurrentShare;
            // For a folder, the card may be on any of its dashboards.
            Dashboard d = share.Kind == "folder"
                ? FolderDashboards(share).FirstOrDefault(x =>
                    Pulse.Web.Infrastructure.CardLayout.ExpandHeadlines(PulseJson.Cards(x.LayoutJson)).Any(c => PulseJson.Str(c, "id", "") == card))
                : UserRepository.GetDashboard(share.DashboardId);
            if (d == null) return ShareSurface.Refusal(this, 404, "Link not available", "The dashboard behind this link no longer exists.", false);

            List<string> blocked;
            // Passing the card id narrows the layout to that one card, so an id that exists but is
            // blocked leaves an empty layout with exactly one entry in blocked.
            var vm = Vm(d, out blocked, card);
            // Empty layout means either the card was blocked or no longer exists; the first
            // blocked reason is shown when there is one, otherwise the card is treated as gone.
            if (vm.layout.Length == 0) return ShareSurface.Refusal(this, 404, "Tile not available", blocked.Count > 0 ? blocked[0] : "That card is no longer on the dashboard.", false);

            Prepare(share, d, vm);
            // Safe to index: the empty-layout case returned above.
            string title = PulseJson.Str((Dictionary<string, object>)vm.layout[0], "title", "");
            if (title.Length > 0) ViewBag.Title = title;
            // The iframe page is Layout + Dashboard.cshtml, so a custom class is how it tells the
            // tile page apart from a whole dashboard.
            ViewBag.BodyClass = "share-tile" + (Request.QueryString["hideTitleBar"] == "1" ? " hide-title" : "");
            // A lone card shows no blocked-card notes.
            ViewBag.BlockedCards = new List<string>();
            return View("~/Views/Share/Dashboard.cshtml");
        }

        // --- Drill-down en route ----------------------------------------------------------

        [ShareSafe]
        public ActionResult Alert(string slug, string id, string token = null)
        {
            var share = CurrentShare;
            // This check runs before any lookup, so with drill-down off no alert id is ever
            // resolved.
            if (!share.Interaction) return ShareSurface.Refusal(this, 403, "Not on this link", "Drill-down is turned off for this shared view.", false);

            var alert = string.IsNullOrEmpty(id) ? null : AlertRepository.Get(id);
            // A missing alert and one outside the scope get the same 404 and wording, so the
            // response never reveals whether an out-of-scope id exists.
            if (alert == null || !AlertInScope(alert.Id)) return ShareSurface.Refusal(this, 404, "Not on this link", "That alert is not part of this shared view.", false);

            var d = share.Kind == "folder" ? FolderDashboards(share).FirstOrDefault() : UserRepository.GetDashboard(share.DashboardId);
            List<string> blocked;
            Prepare(share, d, d == null ? new DashboardVm { id = 0, name = share.Slug, layout = new object[0] } : Vm(d, out blocked));
            ViewBag.Title = alert.Name;
            ViewBag.AlertId = alert.Id;
            ViewBag.BodyClass = "alert-page";
            ViewBag.LastVisit = "";
            return View("~/Views/Alerts/Detail.cshtml");
        }

        [ShareSafe]
        public ActionResult Object(string slug, string id, string token = null)
        {
            var share = CurrentShare;
            if (!share.Interaction) return ShareSurface.Refusal(this, 403, "Not on this link", "Drill-down is turned off for this shared view.", false);

            var obj = string.IsNullOrEmpty(id) ? null : ObjectRepository.Get(id);
            // As with alerts, a missing object and an out-of-scope one are refused identically.
            if (obj == null || !InScope(obj.Id)) return ShareSurface.Refusal(this, 404, "Not on this link", "That object is not part of this shared view.", false);

            var d = share.Kind == "folder" ? FolderDashboards(share).FirstOrDefault() : UserRepository.GetDashboard(share.DashboardId);
            List<string> blocked;
            Prepare(share, d, d == null ? new DashboardVm { id = 0, name = share.Slug, layout = new object[0] } : Vm(d, out blocked));
            var model = ObjectsController.BuildDetail(obj, CurrentScope, true); // the operator's own object page, minus everything that acts on it
            ViewBag.GroupsJson = Pulse.Data.PulseJson.Serialize(model.Groups.Select(g => new { id = g.Id, name = g.DisplayName }));
            ViewBag.Title = obj.DisplayName;
            ViewBag.CanAct = false;
            return View("~/Views/Objects/Detail.cshtml", model);
        }

        // --- Live, on open ----------------------------------------------------------------

        [ShareSafe]
        public ActionResult Status(string slug, string token = null)
        {
            var share = CurrentShare;
            var s = ServiceStatus.Read();
            // A single-dashboard link whose row is gone reports an empty dashboards array instead
            // of failing.
            var dashes = share.Kind == "folder" ? FolderDashboards(share) : new List<Dashboard> { UserRepository.GetDashboard(share.DashboardId) }.Where(x => x != null).ToList();

            return JsonOk(new
            {
                exists = true,
                slug = share.Slug,
                kind = share.Kind,
                status = share.Status,
                expires = share.ExpiresUtc,
                refreshSeconds = share.RefreshSeconds,

                // The same stamp a viewer already trusted, unchanged in shape.
                state = s.State,
                heartbeat = Db.Fmt(s.Heartbeat),
                alertLastSync = Db.Fmt(s.AlertLastSync),
                objectLastSync = Db.Fmt(s.ObjectLastSync),
                perfLastSync = SettingsRepository.Get("Sync.Perf.Last", ""),

                // What the page has to be rebuilt from once it notices the board changed.
                dashboards = dashes.Select(x => new
                {
                    id = x.Id,
                    name = x.Name,
                    tiles = Pulse.Web.Infrastructure.CardLayout.ExpandHeadlines(PulseJson.Cards(x.LayoutJson)).Count,
                    updated = Db.Fmt(x.UpdatedUtc),
                    version = x.LayoutVersion
                }),

                // The viewer's context, described for the page.
                context = ShareContext.Describe(share)
            });
        }

        // Polled often. Kept to the stamp values, and records no visit.
        [ShareSafe]
        public ActionResult Stamp(string slug, string token = null)
        {
            var s = ServiceStatus.Read();
            // Unlike Status, this never touches the share or the dashboards, so it costs one
            // status read and one setting read per poll.
            return JsonOk(new { exists = true, state = s.State, alertLastSync = Db.Fmt(s.AlertLastSync), objectLastSync = Db.Fmt(s.ObjectLastSync), perfLastSync = SettingsRepository.Get("Sync.Perf.Last", "") });
        }
    }
}
