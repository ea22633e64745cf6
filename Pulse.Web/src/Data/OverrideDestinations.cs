using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Pulse.Data
{
    /// <summary>A management pack the "New override" wizard may write into; Create = a pack to be created.</summary>
    public partial class DestinationOption
    {
        public string Name, DisplayName, Reason;
        public bool Recommended, Create;
        public long OverrideCount;
    }

    /// <summary>
    /// Where overrides go: management pack identity rules, the "family" of a sealed pack
    /// (Microsoft.SQLServer.Windows.Monitoring → Microsoft.SQLServer.Windows) and the ranked unsealed packs
    /// offered as destinations, the family's own overrides pack first.
    /// </summary>
    public static partial class OverrideDestinations
    {
        /// <summary>The Default Management Pack: never a destination.</summary>
        public const string DefaultPack = "Microsoft.SystemCenter.OperationsManager.DefaultUser";

        private static readonly Regex Identity = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z0-9_]+)*$");
        // Trailing name parts that say what a pack holds rather than what it monitors.
        private static readonly HashSet<string> RoleParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Library", "Monitoring", "Discovery", "Discoveries", "Monitors", "Rules", "Views", "Reports", "Reporting",
            "Presentation", "Overrides", "Override", "Tasks", "Internal", "Base", "Common", "Core", "Mp"
        };

        /// <summary>Why a management pack identity is not valid, or null.</summary>
        public static string IdentityProblem(string name)
        {
            name = name ?? "";
            if (name.Trim().Length == 0) return "Enter a management pack name.";
            if (name.Length > 255) return "A management pack name is at most 255 characters.";
            if (!Identity.IsMatch(name))
                return "'" + name + "' is not a valid management pack identity: it must start with a letter or underscore and hold only "
                    + "letters, digits and underscores, in parts joined by single dots.";
            return null;
        }

        /// <summary>Why the company prefix cannot start override pack names, or null.</summary>
        public static string ValidateCompanyPrefix(string prefix)
        {
            prefix = (prefix ?? "").Trim();
            if (prefix.Length > 64) return "The company prefix is at most 64 characters.";
            if (IdentityProblem(prefix) != null)
            {
                var hint = SuggestIdentity(prefix);
                return "The company prefix '" + prefix + "' cannot start a management pack identity"
                    + (hint != null ? " — try '" + hint + "'." : ": use letters, digits and underscores, starting with a letter.");
            }
            return null;
        }

        /// <summary>The nearest valid identity to a typed prefix ("Contoso Ltd." → "Contoso_Ltd"), or null when nothing usable is left.</summary>
        public static string SuggestIdentity(string prefix)
        {
            var parts = Regex.Split((prefix ?? "").Trim(), @"\.+").Select(p => Regex.Replace(Regex.Replace(p.Trim(), @"[^A-Za-z0-9_]+", "_"), "_+", "_").Trim('_'))
                .Where(p => p.Length > 0).ToList();
            if (parts.Count == 0) return null;
            var s = string.Join(".", parts);
            if (char.IsDigit(s[0])) s = "_" + s;
            return IdentityProblem(s) == null ? s : null;
        }

        /// <summary>What a pack monitors, without its role and version parts; null for a blank name.</summary>
        public static string FamilyOf(string mpName)
        {
            var parts = (mpName ?? "").Trim().Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            while (parts.Count > 1 && (RoleParts.Contains(parts[parts.Count - 1]) || Regex.IsMatch(parts[parts.Count - 1], @"^(\d+|R\d+|SP\d+|v\d+)$", RegexOptions.IgnoreCase)))
                parts.RemoveAt(parts.Count - 1);
            return parts.Count == 0 ? null : string.Join(".", parts);
        }

        /// <summary>The overrides pack name of a family under a company prefix: Contoso.Microsoft.SQLServer.Overrides.</summary>
        public static string FamilyPackName(string prefix, string family)
        {
            return prefix.Trim() + "." + family + ".Overrides";
        }

        /// <summary>"Contoso Microsoft SQLServer Overrides".</summary>
        public static string FamilyPackDisplayName(string prefix, string family)
        {
            return prefix.Trim() + " " + family.Replace(".", " ") + " Overrides";
        }

        /// <summary>Why a new management pack cannot be created with this name, or null.</summary>
        public static string CreateMpProblem(string name, string displayName)
        {
            var problem = IdentityProblem(name);
            if (problem != null) return problem;
            if (string.IsNullOrWhiteSpace(displayName)) return "Enter a display name for the management pack.";
            if (CatalogRepository.ManagementPacks().Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)))
                return "A management pack named '" + name + "' already exists.";
            return null;
        }

        /// <summary>Why a destination named by the operator cannot take the override, or null (a pack not yet in
        /// the catalog is created by the service).</summary>
        public static string ValidateDestination(string name)
        {
            var problem = IdentityProblem(name);
            if (problem != null) return problem;
            if (string.Equals(name, DefaultPack, StringComparison.OrdinalIgnoreCase))
                return "Overrides must not be written into the Default Management Pack. Pick a dedicated unsealed management pack.";
            var mp = CatalogRepository.ManagementPacks().FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (mp != null && mp.Sealed) return "'" + name + "' is sealed and cannot hold overrides. Pick an unsealed management pack.";
            return null;
        }

        /// <summary>The unsealed packs that can hold overrides for a workflow of pack mpName: the family's overrides
        /// pack and the configured overrides pack recommended (or offered for creation when missing), then the
        /// others by how many overrides they hold. A blank mpName ranks every unsealed pack, none recommended.</summary>
        public static List<DestinationOption> Rank(string mpName)
        {
            var counts = OverrideRepository.ManagementPackCounts().GroupBy(c => c.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Sum(c => c.Count), StringComparer.OrdinalIgnoreCase);
            var options = CatalogRepository.ManagementPacks()
                .Where(m => !m.Sealed && !string.Equals(m.Name, DefaultPack, StringComparison.OrdinalIgnoreCase))
                .Select(m => new DestinationOption
                {
                    Name = m.Name, DisplayName = string.IsNullOrEmpty(m.DisplayName) ? m.Name : m.DisplayName,
                    OverrideCount = counts.ContainsKey(m.Name) ? counts[m.Name] : 0
                }).ToList();
            var family = FamilyOf(mpName);
            // The family's overrides pack first, then the configured pack, then the family's other packs.
            var first = new List<string>();
            if (family != null)
            {
                var prefix = SettingsRepository.Get("Overrides.CompanyPrefix", "").Trim();
                var prefixed = prefix.Length > 0 && IdentityProblem(FamilyPackName(prefix, family)) == null;
                first.Add(prefixed ? FamilyPackName(prefix, family) : family + ".Overrides");
                Recommend(options, first[0], prefixed ? FamilyPackDisplayName(prefix, family) : family.Replace(".", " ") + " Overrides",
                    "Holds the overrides for " + family + ".");
                var configured = SettingsRepository.Get("Overrides.ManagementPack", "SCOMPulse.Overrides").Trim();
                if (configured.Length > 0 && !string.Equals(configured, first[0], StringComparison.OrdinalIgnoreCase))
                {
                    first.Add(configured);
                    Recommend(options, configured, configured, "The overrides management pack set in Settings.");
                }
                // Other unsealed packs of the same family are worth a look too.
                foreach (var o in options.Where(o => !o.Recommended && o.Name.StartsWith(family + ".", StringComparison.OrdinalIgnoreCase)))
                {
                    o.Recommended = true;
                    o.Reason = "Already holds overrides for this family.";
                }
            }
            Func<DestinationOption, int> place = o =>
            {
                var i = first.FindIndex(n => string.Equals(n, o.Name, StringComparison.OrdinalIgnoreCase));
                return i >= 0 ? i : o.Recommended ? first.Count : first.Count + 1;
            };
            return options.OrderBy(place).ThenByDescending(o => o.OverrideCount).ThenBy(o => o.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static void Recommend(List<DestinationOption> options, string name, string displayName, string reason)
        {
            var existing = options.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Recommended = true;
                existing.Reason = reason;
                return;
            }
            // A sealed pack of that name cannot hold overrides, and an invalid name cannot be created.
            if (IdentityProblem(name) != null || CatalogRepository.ManagementPacks().Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)))
                return;
            options.Add(new DestinationOption { Name = name, DisplayName = displayName, Recommended = true, Create = true, Reason = reason + " It is created with the override." });
        }
    }
}
