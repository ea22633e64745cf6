/*
 * Defines view models for the web layer and a dashboard icon catalog. SubscriptionVm.From flattens
 * a stored subscription: it splits comma-separated fields into arrays and copies the lists of the
 * parsed criteria model into arrays. ObjectDetailModel, SettingsModel and InstantMmVm are field
 * bags, and some of their fields start non-null so readers need not check them. DashIcons keeps a
 * curated icon list indexed by key. TryParseFa and Token convert between short keys and
 * "style:name" tokens in both directions, and InnerHtml uses both lookups to turn any icon string
 * into HTML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using Pulse.Data;

namespace Pulse.Web.Models
{
    /// <summary>
    /// The string-array fields hold values that From splits out of comma-separated stored strings;
    /// the numeric and criteria fields come from the parsed criteria model.
    /// </summary>
    public class SubscriptionVm
    {
        public string id, name, description, criteria, recipients, modified;
        public string[] channels, groups, classes, channelIds, recipientIds;
        public int[] severities, priorities;
        public bool enabled, newOnly;
        public string nameContains;
        public string[] workflowIds;
        public object[] customFields;
        public bool criteriaEditable;
        /// <summary>
        /// The criteria string is parsed once and its collections copied into arrays. The display
        /// name falls back to Name when DisplayName is null or empty.
        /// </summary>
        public static SubscriptionVm From(SubscriptionInfo s)
        {
            var m = s.ParseCriteriaModel();
            // Splits on commas and drops empty pieces, so null gives an empty array and "a,,b,"
            // gives ["a","b"]; spaces are kept, so "a, b" gives ["a"," b"].
            Func<string, string[]> S = v => (v ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return new SubscriptionVm
            {
                id = s.Id,
                name = string.IsNullOrEmpty(s.DisplayName) ? s.Name : s.DisplayName,
                description = s.Description,
                criteria = s.Criteria,
                recipients = s.Recipients,
                modified = Db.Fmt(s.LastModified),
                enabled = s.Enabled,
                channels = S(s.Channels),
                groups = S(s.Groups),
                classes = S(s.Classes),
                channelIds = S(s.ChannelIds),
                recipientIds = S(s.RecipientIds),
                severities = m.Severities.ToArray(),
                priorities = m.Priorities.ToArray(),
                newOnly = m.NewOnly,
                nameContains = m.NameContains,
                workflowIds = m.WorkflowIds.ToArray(),
                customFields = m.CustomFields.Select(c => (object)new
                {
                    // Each custom field becomes an anonymous object with idx and value, boxed to
                    // object because the field type cannot name an anonymous type.
                    idx = c.Index,
                    value = c.Value
                }).ToArray(),
                criteriaEditable = s.CriteriaEditable
            };
        }
    }

    /// <summary>
    /// Props, Schedules, TaskRuns and WantFetch start as empty collections; every other list and
    /// reference stays null until assigned.
    /// </summary>
    public class ObjectDetailModel
    {
        public ScomObject Object;
        public Dictionary<string, string> Props = new Dictionary<string, string>();
        public List<Alert> OpenAlerts;
        public List<StateChange> StateChanges;
        public List<ScomObject> Groups, Members;
        public long MemberCount;
        public List<ScomObject> Hosted;
        public List<MaintenanceWindow> Maintenance;
        public List<PerfSeries> Perf;
        public List<NativeSchedule> Schedules = new List<NativeSchedule>();
        public List<TaskRun> TaskRuns = new List<TaskRun>();
        public List<PulseAction> Actions;
        public ScomClassInfo Class;
        public HealthSummary MemberHealth;
        public string HostObjectId;
        public DateTime? PropsFetched;
        public long OverrideCount;
        public List<string> WantFetch = new List<string>();
        public int UnhealthyUnitMonitors;
        public HealthServiceInfo Infrastructure;
        /// <summary>
        /// Returns null for a missing key instead of throwing.
        /// </summary>
        public string Prop(string key) => Props.TryGetValue(key, out var v) ? v : null;
        /// <summary>
        /// Tries the keys in order and returns the first non-empty value; for keys ("A","B") with
        /// A="" and B="x" it returns "x". It returns null when no key has a value or none are
        /// given.
        /// </summary>
        public string FirstProp(params string[] keys)
        {
            foreach (var k in keys)
            {
                var v = Prop(k);
                if (!string.IsNullOrEmpty(v)) return v;
            }
            return null;
        }
    }

    public class SettingsModel
    {
        public Dictionary<string, string> Settings;
        public ServiceStatus Service;
        public List<ScomObject> Groups;
        public List<KeyValuePair<int, string>> ResolutionStates;
        public long Alerts;
        public long OpenAlerts;
        public long Objects;
        public long Classes;
        public long Workflows;
        public long ManagementPacks;
        public long PerfSeries;
        public long PerfSamples;
        public long PerfWarehouseSamples;
        public string DatabasePath;
        public long DatabaseBytes;
        public long WalBytes;
        public string LastGoodBackup;
    }

    /// <summary>
    /// Strings default to empty rather than null, LookupMethod to "none", MatchResult to "nohost"
    /// and Candidates to an empty list; Error, Min, Target and Window stay null until set.
    /// </summary>
    public class InstantMmVm
    {
        public string Error;
        public string ComputerName = "";
        public string Tried = "";
        public string Action = "";
        public string CallerIp = "";
        public int? Min;
        public string Pending = "";
        public bool Enabled;
        public string ResolvedHost = "";
        public string LookupMethod = "none";
        public bool ReverseResolved;
        public bool LocalOpen;
        public string MatchResult = "nohost";
        public List<ScomObject> Candidates = new List<ScomObject>();
        public ScomObject Target;
        public MaintenanceWindow Window;
    }

    public static class DashIcons
    {
        public const int MaxKeyLength = 64;
        /// <summary>
        /// Marks icons drawn from their own inline SVG instead of a font class; TryParseFa accepts
        /// this style only for catalog entries that carry Svg.
        /// </summary>
        public const string OwnStyle = "pulse";

        /// <summary>
        /// The mask keeps the white rounded square and cuts out the black stroked path, so the
        /// filled currentColor tile shows the line as a see-through trace and follows the text
        /// color.
        /// </summary>
        public const string ScomSvg =
            "<svg viewBox=\"0 0 32 32\"><mask id=\"pulse-scom-mark\">" +
            "<rect x=\"2\" y=\"2\" width=\"28\" height=\"28\" rx=\"8\" fill=\"#fff\"/>" +
            "<path d=\"M6 17h5l2.5-6 4 12 3-9 2 3h3.5\" fill=\"none\" stroke=\"#000\" stroke-width=\"2.4\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>" +
            "</mask><rect x=\"2\" y=\"2\" width=\"28\" height=\"28\" rx=\"8\" fill=\"currentColor\" stroke=\"none\" mask=\"url(#pulse-scom-mark)\"/></svg>";

        /// <summary>
        /// The style must be one of three words; the name must be letter-and-digit runs joined by
        /// single hyphens. "solid:chart-line" matches, but "solid:-x" and "regular:gear" do not.
        /// Because the match ignores case, callers lowercase the captures.
        /// </summary>
        static readonly Regex FaToken = new Regex(
            "^(solid|brands|pulse):([a-z0-9]+(?:-[a-z0-9]+)*)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Key is the short catalog name; Style plus Name identify the font icon; Svg is set only
        /// for own icons; Group is "g" or "w", matching the catalog sections.
        /// </summary>
        public class Item
        {
            public string Key;
            public string Label;
            public string Style;
            public string Name;
            public string Group;
            public string Svg;
        }

        /// <summary>
        /// Token scans this array in order, so if two entries ever share a style and name, the
        /// first one's key wins.
        /// </summary>
        public static readonly Item[] All = new[]
        {
            // general
            I("grid", "table-cells", "Grid", "solid", "g"),
            I("star", "star", "Star", "solid", "g"),
            I("heart", "heart", "Health", "solid", "g"),
            I("gauge", "gauge-high", "Gauge", "solid", "g"),
            I("alert", "exclamation", "Alert", "solid", "g"),
            I("bell", "bell", "Alerts", "solid", "g"),
            I("bolt", "bolt", "Lightning", "solid", "g"),
            I("chart", "chart-column", "Chart", "solid", "g"),
            I("trend", "chart-line", "Trend", "solid", "g"),
            I("fire", "fire", "Fire", "solid", "g"),
            I("shield", "shield-halved", "Shield", "solid", "g"),
            I("gear", "gear", "Settings", "solid", "g"),
            I("disk", "floppy-disk", "Disk", "solid", "g"),
            I("signal", "satellite-dish", "Signal", "solid", "g"),
            I("compass", "compass", "Compass", "solid", "g"),
            I("siren", "bullhorn", "Siren", "solid", "g"),
            I("check", "check", "OK", "solid", "g"),
            I("lock", "lock", "Lock", "solid", "g"),
            I("flask", "flask", "Lab", "solid", "g"),
            I("box", "box", "Package", "solid", "g"),
            I("tag", "tag", "Tag", "solid", "g"),
            I("clock", "clock", "Clock", "solid", "g"),
            I("warn", "triangle-exclamation", "Warning", "solid", "g"),
            I("laptop", "laptop", "Laptop", "solid", "g"),
            I("toolbox", "toolbox", "Toolbox", "solid", "g"),
            I("target", "bullseye", "Target", "solid", "g"),
            I("files", "folder-tree", "Files", "solid", "g"),
            I("wrench", "wrench", "Wrench", "solid", "g"),
            // infrastructure / windows
            Own("scom", "SCOM", ScomSvg, "w"),
            I("windows", "windows", "Windows", "brands", "w"),
            I("linux", "linux", "Linux", "brands", "w"),
            I("groups", "users", "Groups", "solid", "w"),
            I("sharepoint", "share-nodes", "SharePoint", "solid", "w"),
            I("sql", "server", "SQL", "solid", "w"),
            I("database", "database", "Database", "solid", "w"),
            I("network", "network-wired", "Network", "solid", "w"),
            I("storage", "hard-drive", "Storage", "solid", "w"),
            I("exchange", "envelope", "Exchange", "solid", "w"),
            I("ad", "sitemap", "AD", "solid", "w"),
            I("iis", "globe", "IIS", "solid", "w"),
            I("cloud", "cloud", "Cloud", "solid", "w"),
            I("cluster", "circle-nodes", "Cluster", "solid", "w"),
            I("printer", "print", "Printers", "solid", "w"),
            I("apps", "cubes", "Apps", "solid", "w")
        };

        /// <summary>
        /// Parameter order differs from field order: name comes before label.
        /// </summary>
        static Item I(string key, string name, string label, string style, string group)
            => new Item { Key = key, Name = name, Label = label, Style = style, Group = group };

        /// <summary>
        /// Name is set to the key, so the token "pulse:scom" resolves back to this entry through
        /// TryGet.
        /// </summary>
        static Item Own(string key, string label, string svg, string group)
            => new Item { Key = key, Name = key, Label = label, Style = OwnStyle, Group = group, Svg = svg };

        /// <summary>
        /// Lookup ignores case; if two entries shared a key, the later one would replace the
        /// earlier.
        /// </summary>
        static readonly Dictionary<string, Item> ByKey =
            new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        static DashIcons()
        {
            foreach (var it in All) ByKey[it.Key] = it;
        }

        /// <summary>
        /// Returns false for null or empty keys without touching the dictionary.
        /// </summary>
        public static bool TryGet(string key, out Item item)
        {
            item = null;
            return !string.IsNullOrEmpty(key) && ByKey.TryGetValue(key, out item);
        }

        // Parse a curated key or a "<style>:<name>" token; pulse: only for own inline icons.
        public static bool TryParseFa(string icon, out string style, out string name)
        {
            // Clears both outputs first, so every false return leaves them null.
            style = null; name = null;
            if (string.IsNullOrEmpty(icon)) return false;
            // Curated keys win over tokens: "gear" gives ("solid","gear") and "scom" gives
            // ("pulse","scom").
            if (TryGet(icon, out var it)) { style = it.Style; name = it.Name; return true; }
            var m = FaToken.Match(icon);
            if (!m.Success) return false;
            // "Brands:Linux" becomes style "brands" and name "linux".
            style = m.Groups[1].Value.ToLowerInvariant();
            name = m.Groups[2].Value.ToLowerInvariant();
            // A pulse token must name a catalog entry that has Svg, so "pulse:gear" fails because
            // gear is a font icon.
            if (style == OwnStyle && (!TryGet(name, out var own) || own.Svg == null)) { style = name = null; return false; }
            return true;
        }

        /// <summary>
        /// Reverses TryParseFa: it returns the curated key when one matches, otherwise the
        /// lowercase "style:name" form, and null if either part is empty.
        /// </summary>
        public static string Token(string style, string name)
        {
            if (string.IsNullOrEmpty(style) || string.IsNullOrEmpty(name)) return null;
            style = style.ToLowerInvariant(); name = name.ToLowerInvariant();
            foreach (var it in All)
                if (it.Style == style && it.Name == name) return it.Key; // curated -> short form
            // For example, ("Solid","User") returns "solid:user"; the name is not checked against
            // FaToken here.
            return style + ":" + name;                                  // canonical token
        }

        // Renders <i class="fa-{style} fa-{name}"> for icon tokens. Unknown input is escaped.
        public static string InnerHtml(string icon)
        {
            // Empty or null input renders a built-in fallback SVG.
            if (string.IsNullOrEmpty(icon))
                return "<svg viewBox=\"0 0 24 24\"><rect x=\"3\" y=\"3\" width=\"8\" height=\"8\" rx=\"1.5\"/><rect x=\"13\" y=\"3\" width=\"8\" height=\"8\" rx=\"1.5\"/><rect x=\"3\" y=\"13\" width=\"8\" height=\"8\" rx=\"1.5\"/><path d=\"M17 13l1.2 2.5 2.8.4-2 2 .5 2.7-2.5-1.3-2.5 1.3.5-2.7-2-2 2.8-.4z\"/></svg>";
            // A curated own-icon key such as "scom" returns its SVG directly, before any token
            // parsing.
            if (TryGet(icon, out var it) && it.Svg != null) return it.Svg;
            // A "pulse:<name>" token renders the own icon's SVG, which TryParseFa has checked exists.
            if (TryParseFa(icon, out var style, out var name))
                return style == OwnStyle && TryGet(name, out var own) ? own.Svg : "<i class=\"fa-" + style + " fa-" + name + "\" aria-hidden=\"true\"></i>";
            // Input that is neither a catalog key nor a valid token is returned as encoded text,
            // so "<b>" becomes "&lt;b&gt;".
            return HttpUtility.HtmlEncode(icon);
        }
    }
}
