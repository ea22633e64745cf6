using System;
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;

namespace Pulse.Web.Infrastructure
{
    // The resolver a scoped dashboard is built on: a dashboard's chips (vars.hosts) are
    // COMPUTERS and GROUPS; this turns them into the fixed set every card on the page is
    // scoped to.
    //
    //   (a) the caller's scope is applied on top — a chip never widens what the caller
    //       may see.
    //   (b) group chips expand at RENDER-RESOLVE time, not save time, so a group's
    //       membership changing later changes the dashboard on the next view. Nothing is
    //       snapshotted.
    //   (c) per-chip isolation: an id that is not an object, is deleted, or is not in
    //       the caller's scope contributes NOTHING — a page of N-1 hosts renders, it does
    //       not fail.
    //   (d) only computers, unix boxes, groups and distributed applications are taken as
    //       chips; any other kind is dropped.
    public sealed class ResolvedHosts
    {
        // The hosts every card on the page renders against.
        public List<ScomObject> Hosts = new List<ScomObject>();
        // The surviving chips (the in-scope group chips included), for the page's
        // header — a scoped dashboard must say what it is scoped TO.
        public List<HostRef> Chips = new List<HostRef>();
        // True when a cap cut the host list; the page says so rather than silently
        // rendering empty cards for hosts that were never fetched.
        public bool Capped;
    }

    public static class HostScope
    {
        // A comma-separated id list as chips: trims, drops empties, dedupes by id
        // case-insensitively and caps at MaxChips. The chips carry ids only.
        public static List<HostRef> FromCsv(string hostsParam)
        {
            // Entries past the 20th distinct id are dropped without notice; duplicates are removed
            // before the cap, so they do not use up slots.
            return (hostsParam ?? "").Split(',')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(DashboardVars.MaxChips)
                .Select(id => new HostRef { id = id })
                .ToList();
        }

        /// <summary>Chips from the `hosts` entry of a config/spec dictionary.</summary>
        public static List<HostRef> ChipsFrom(Dictionary<string, object> cfg)
        {
            // A "hosts" entry that is not a list gives no chips.
            return DashboardVars.Chips(PulseJson.Array(cfg, "hosts"));
        }

        // Only computers and unix boxes are HOSTS; groups and distributed applications
        // are expanded to their members.
        private static bool IsHost(ScomObject o) { return o.Kind == "computer" || o.Kind == "unix"; }
        /// <summary>
        /// Groups and distributed applications are both expanded through the member search, never
        /// shown as hosts themselves.
        /// </summary>
        private static bool IsGroup(ScomObject o) { return o.Kind == "group" || o.Kind == "da"; }

        /// <summary>The chips' CURRENT names, for display. A host chip is named only when
        /// its host is in <paramref name="scope"/>, the caller's current grant; otherwise it
        /// is left out. Group chips are always named. Unknown, deleted or other-kind ids are
        /// left out, as are duplicates.</summary>
        public static List<HostRef> NamedChips(IList<HostRef> chips, ScopeFilter scope)
        {
            var named = new List<HostRef>();
            if (chips == null || chips.Count == 0) return named;
            // Built with the same bulk read and filter as Resolve, so the header names the same
            // chips the cards are built from.
            var byId = ObjectRepository.ByIds(chips.Select(c => c.id))
                .Where(o => !o.IsDeleted && (IsHost(o) || IsGroup(o)))
                .ToDictionary(o => o.Id, StringComparer.OrdinalIgnoreCase);
            // Group chips skip this check, so a group is named even when none of its members are
            // in scope.
            var inScope = ObjectRepository.FilterInScope(byId.Values.Where(IsHost).Select(o => o.Id), scope);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (HostRef c in chips)
            {
                ScomObject o;
                // The seen set is keyed by the object's id, not the posted one, so two spellings
                // of one id count as one chip.
                if (!byId.TryGetValue(c.id, out o) || !seen.Add(o.Id)) continue;
                if (IsHost(o) && !inScope.Contains(o.Id)) continue;
                named.Add(new HostRef { id = o.Id, name = o.DisplayName, kind = o.Kind });
            }
            return named;
        }

        /// <summary>Chips → hosts, in chip order, capped. A chip that does not resolve IN
        /// THIS CALLER'S SCOPE (removed, deleted, or simply not theirs)
        /// yields NOTHING rather than a phantom host (c).</summary>
        public static ResolvedHosts Resolve(IList<HostRef> chips, ScopeFilter scope, int cap = DashboardVars.MaxHosts)
        {
            var r = new ResolvedHosts();
            if (chips == null || chips.Count == 0) return r;
            // ONE bulk read of every chip, not a query per chip; nonexistent / deleted ids
            // simply don't appear — the per-chip isolation rule again.
            var byId = ObjectRepository.ByIds(chips.Select(c => c.id))
                .Where(o => !o.IsDeleted && (IsHost(o) || IsGroup(o)))
                .ToDictionary(o => o.Id, StringComparer.OrdinalIgnoreCase);
            // The host chips the caller's scope allows; group members are scoped by the
            // member search itself.
            var ambient = ObjectRepository.FilterInScope(byId.Values.Where(IsHost).Select(o => o.Id), scope);
            // A host reached first by a group and then by its own chip is listed as a chip again
            // but added to the pool only once.
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // hosts already in the pool
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);    // chips already walked
            foreach (HostRef c in chips)
            {
                ScomObject o;
                if (!byId.TryGetValue(c.id, out o) || !seen.Add(o.Id)) continue;
                if (IsHost(o))
                {
                    if (!ambient.Contains(o.Id)) continue;
                    r.Chips.Add(new HostRef { id = o.Id, name = o.DisplayName, kind = o.Kind });
                    if (added.Add(o.Id))
                    {
                        // The chip still shows in the header when the pool is full; only the host
                        // is left out, and Capped records that.
                        if (r.Hosts.Count < cap) r.Hosts.Add(o); else r.Capped = true;
                    }
                    continue;
                }
                // A GROUP chip: its members that are computers or unix boxes, searched
                // within the caller's scope, one more than the cap so a cut is noticed.
                r.Chips.Add(new HostRef { id = o.Id, name = o.DisplayName, kind = o.Kind });
                // Each group chip costs one search; with at most 20 chips that is at most 20
                // queries per render.
                var query = new ObjectQuery { GroupId = o.Id };
                query.Kinds = new List<string> { "computer", "unix" };
                query.Scope = scope;
                query.Sort = "name";
                // One more than the cap, so a group with more members than the cap still sets
                // Capped below.
                query.Limit = cap + 1;
                long total;
                foreach (ScomObject h in ObjectRepository.Search(query, out total))
                {
                    if (!added.Add(h.Id)) continue;   // a host two chips reach is ONE host
                    // The check runs after the dedupe so a member already in the pool never sets
                    // Capped by itself.
                    if (r.Hosts.Count >= cap) { r.Capped = true; break; }
                    r.Hosts.Add(h);
                }
            }
            return r;
        }
    }
}
