/*
 * Builds a fixed catalog of dashboard templates once, when the type is first initialized. Each
 * template has a key, display text, optional management-pack prefixes and a list of card
 * dictionaries made by the small factories at the bottom of the class. Build assembles the catalog
 * through T, which stamps card ids, and through C, Top and HC, which turn flat key/value argument
 * lists into card dictionaries where a null value deletes a default. Get and AutoSeed read the
 * list directly, while ForClient projects each template for the browser and asks Detected for its
 * scope text. Detected keeps a lock-guarded, five-minute cache of which template keys have a
 * matching pack, and InvalidateDetection drops that cache so the next call rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Web.Infrastructure
{
    /// <summary>
    /// Operator-facing dashboards — opinionated starting points around the themes
    /// operators actually ask for, each a card layout shaped like the built-in
    /// Overview. Whether a template's management pack is present is reported
    /// through Detected / InvalidateDetection.
    /// </summary>
    public static class DashboardTemplates
    {
        // Fixed object-type ids — the ids the dedicated dashboards filter by.
        private const string WinComputer = "ea99500d-8d52-fc52-b5a5-10dcd1e9d2bd";
        /// <summary>
        /// The class and group ids in this block are copied unchanged into cards as classId or
        /// groupId, next to a label in classLabel or groupName. Nothing here checks that an id and
        /// its label agree, so the two must be kept in step by hand.
        /// </summary>
        private const string WinServerGroup = "6aae6166-5693-98bb-7a34-4e8ab3030636";
        private const string AdDcRole = "bcd0fc21-423e-a059-f3c1-b218bbda7f90";
        private const string AdComponent = "19680fcb-a2a3-26d4-bad5-f695576567ce";
        private const string AdTopologyRoot = "2e99e65e-ba92-05b6-88a2-858831aad96d";
        private const string DnsServer = "8033f5b1-9bf1-91e9-387b-7295b2c41a95";
        private const string DnsZone = "e35d5f13-45ab-4323-cf89-f86e2b4d0c1b";
        private const string DnsForwarder = "96e179d0-cffd-26dd-af49-c106a8b8e9a2";
        private const string DnsAlertsGroup = "8870fab0-5f96-bb9a-9cc6-3ba17b280bfd";
        // IIS MP class ids.
        private const string IisWebServer = "c2dbd9a8-c677-5ec7-735e-bc703e84b743";
        /// <summary>
        /// The web-server class id feeds the per-server counter cards, while the site and pool ids
        /// feed both state lists and per-site or per-pool counter cards.
        /// </summary>
        private const string IisWebSite = "294f206e-08aa-6dc1-1bd7-a72ce272f365";
        private const string IisAppPool = "ee95a5f2-5bef-ad42-8e3c-be8f2f53ab8d";
        private const string IisServerGroup = "f37790e5-1cb5-cab0-62b9-ef69fe75543d";
        // UNIX/Linux MP class ids.
        private const string UnixComputer = "360e5a02-bc9e-0000-2614-1972e304088a";
        private const string UnixDisk = "c8a05205-6ebf-e64e-d626-665345b03d14";
        private const string UnixGroup = "013e1c7d-9045-93bf-f2f2-4d1f9b7ca356";
        private const string SqlEngine = "7fd72e20-713b-f232-3ac9-b4d32f292505";
        private const string SqlDb = "dc27d475-4aa7-e698-e009-d6ba948f014a";
        private const string SqlAlertsGroup = "b84cf824-fbe1-a792-3501-f387fc1525aa";
        private const string OmMsClass = "9189a49e-b2de-cab0-2e4f-4925b68e335d";
        /// <summary>
        /// Each Om*Class id travels with its Om*Label constant, so every Top call on that class
        /// shows the same label text; they need to be changed in pairs.
        /// </summary>
        private const string OmMsLabel = "Management Server";
        private const string OmHsClass = "ab4c891f-3359-3fb6-0704-075fbfe36710";
        private const string OmHsLabel = "Health Service";
        private const string OmCfgClass = "ce5aab88-c883-5508-f8a4-48b2962ff178";
        private const string OmCfgLabel = "Management Configuration Service";

        /// <summary>
        /// Static field initializers run in textual order, so Build runs before DetectSync,
        /// DetectTtl and the detection fields below are assigned. Build must therefore not call
        /// Detected, or it would lock on a null object and throw ArgumentNullException. The list is
        /// built once per process and then shared by every caller.
        /// </summary>
        public static readonly IReadOnlyList<DashboardTemplate> All = Build();

        /// <summary>
        /// A linear scan with an ordinal, case-sensitive key comparison. An unknown or null key
        /// yields null, so callers must check the result before reading its cards.
        /// </summary>
        public static DashboardTemplate Get(string key) =>
            All.FirstOrDefault(t => t.Key == key);

        /// <summary>Templates that name management packs to detect.</summary>
        public static IEnumerable<DashboardTemplate> AutoSeed() =>
            All.Where(t => t.DetectMpPrefixes != null);

        /// <summary>
        /// The result is keyed by template key, so ToDictionary would throw ArgumentException on a
        /// duplicate. Every key passed to T in Build, plus "health", is distinct. Each value is an
        /// anonymous object with the display fields, the cards after CardLayout.ExpandHeadlines,
        /// and a Scope sentence.
        /// </summary>
        public static Dictionary<string, object> ForClient() =>
            All.ToDictionary(t => t.Key, t => (object)new {
                // Scope picks one of three texts. Templates without prefixes, such as "alerts" or
                // "state", get the configure-later hint; the rest ask Detected. The first Detected
                // call after expiry pays for the catalog lookups, and the later templates in this
                // same projection read the freshly built set.
                t.Name,
                t.Icon,
                t.Desc,
                t.OperatorOnly,
                Cards = CardLayout.ExpandHeadlines(t.Cards),
                Scope = t.DetectMpPrefixes == null ? "Configure scope after choosing"
                    : Detected(t) ? "Management pack detected" : "Required management pack not detected"
            });

        /// <summary>
        /// Guards both the cached set and its timestamp, so a reader never pairs one refresh's set
        /// with another's time, and only one thread rebuilds after expiry.
        /// </summary>
        private static readonly object DetectSync = new object();
        /// <summary>
        /// Detection results are reused for five minutes. A pack that appears within that window is
        /// reported missing until the TTL lapses or InvalidateDetection runs.
        /// </summary>
        private static readonly TimeSpan DetectTtl = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Holds the keys of templates with at least one matching prefix; null means not built yet
        /// or invalidated.
        /// </summary>
        private static HashSet<string> _detected;
        /// <summary>
        /// The UTC time of the last rebuild; it is only read while _detected is non-null.
        /// </summary>
        private static DateTime _detectedUtc;

        /// <summary>Does the catalog carry any of the template's management packs? Cached briefly and shared across the packs it names.</summary>
        public static bool Detected(DashboardTemplate t)
        {
            // A null template, or one without prefixes, reports false without touching the cache;
            // such templates are never members of the set anyway.
            if (t == null || t.DetectMpPrefixes == null) return false;
            // The rebuild happens inside the lock, so concurrent callers after expiry wait for one
            // refresh instead of each querying the catalog.
            lock (DetectSync)
            {
                // Rebuilds when the set was never built, was invalidated, or is older than the
                // TTL. For a set built at time t, a call at t+4m59s reuses it and a call at
                // t+5m01s rebuilds.
                if (_detected == null || DateTime.UtcNow - _detectedUtc > DetectTtl)
                {
                    // Detection is computed for every prefixed template at once, not just for t,
                    // so one refresh answers all calls for the next five minutes.
                    var set = new HashSet<string>();
                    // Memoizes each prefix's lookup result for this refresh only. Several
                    // templates share one prefix array: winMps is used by "windows", "winperf" and
                    // "winhost", and unixMps by "unix", "unixperf" and "unixhost". So each prefix
                    // is looked up at most once per refresh.
                    var mpCache = new Dictionary<string, bool>();
                    foreach (var x in All.Where(x => x.DetectMpPrefixes != null))
                        foreach (var p in x.DetectMpPrefixes)
                        {
                            // TryGetValue also succeeds for cached false entries, so a miss is
                            // reused as well as a hit.
                            if (!mpCache.TryGetValue(p, out var hit))
                                mpCache[p] = hit = Pulse.Data.CatalogRepository.HasManagementPack(p);
                            // The first matching prefix is enough: the template is added and its
                            // remaining prefixes are not queried for it. For unixMps, a hit on the
                            // first prefix means the other three are never asked in that pass.
                            if (hit) { set.Add(x.Key); break; }
                        }
                    // Set and timestamp are replaced together under the lock. If HasManagementPack
                    // throws, this line is never reached, the previous set and time stay in place,
                    // and the exception reaches the caller.
                    _detected = set; _detectedUtc = DateTime.UtcNow;
                }
                // Membership is by key, so any DashboardTemplate instance carrying the same key
                // gets the same answer.
                return _detected.Contains(t.Key);
            }
        }

        /// <summary>
        /// Lets a caller that knows the catalog has changed force the next Detected call to
        /// rebuild, rather than waiting out the five-minute TTL.
        /// </summary>
        public static void InvalidateDetection()
        {
            // Only the set is cleared. The stale timestamp does no harm because Detected tests for
            // null before comparing times.
            lock (DetectSync) _detected = null;
        }

        /// <summary>
        /// Card order in each template is the order passed to T, and that order also fixes the
        /// generated ids. Inserting a card therefore shifts the id of every later card that has no
        /// explicit id.
        /// </summary>
        private static IReadOnlyList<DashboardTemplate> Build()
        {
            // Templates are appended in display order; Get and ForClient enumerate them in this
            // same order.
            var all = new List<DashboardTemplate>();

            // Operator console — full width, no stats/noisy cards above it.
            all.Add(T("alerts", "Alerts console", "bell",
                "The edge-to-edge alerts console — the grid fills the page with the docked summary pane underneath, like the built-in Alerts view. Scope it to a group, class or team and share it.", null, false,
                C("alerts", 12, "Alerts", "sev", "2,1", "state", "open", "sort", "score", "height", "auto", "pageSize", 100)));
            // The full Overview — the built-in Overview layout as a starting point.
            all.Add(new DashboardTemplate { Key = "health", Name = "Operations Overview", Icon = "gauge",
                Desc = "The built-in Operations Overview as a starting point — KPI strip, alerts raised, open alerts by owner, the computer-state ribbon, needs-attention shortlist, infrastructure tiles, maintenance.",
                Cards = HealthDashboard.DefaultLayout() });

            // The three cards receive ids "critical-0", "critical-1" and "critical-2" from T. The
            // summary card has a null title, so C leaves its "title" key out, and its width of 4
            // pairs with the noisy card's 8 on one row.
            all.Add(T("critical", "Critical Alerts", "alert", "Everything critical, front and centre — for a wall monitor or an on-call screen.", null, false,
                C("alert-summary", 4, null),
                C("top-noisy", 8, "Noisiest sources · 24h", "limit", 8, "hours", 24),
                C("alerts", 12, "Open critical alerts", "sev", "2", "state", "open", "height", "lg")));

            // The empty "health" value is stored as an empty string, not removed, because C only
            // deletes keys whose value is null.
            all.Add(T("state", "State view", "grid", "One full-width object state list — a classic SCOM state view you can scope to a class and/or group, filter by health and personalise.", null, false,
                C("state", 12, "Object state", "kind", "computer", "health", "", "sort", "health", "height", "auto", "pageSize", 100)));

            // Both prefixes are tried in order, and a match on either marks the template detected.
            // The same array object is reused by "winperf" and "winhost".
            string[] winMps = { "Microsoft.Windows.Server.2", "Microsoft.Windows.Server.10" };
            // The two disk cards override Top's defaults. "w", 6 makes them a side-by-side pair,
            // and "limit", null removes the default limit of 5 rather than storing null. Traced,
            // the first becomes type "top-counter", w 6, classId WinComputer, counter "% Free
            // Space", dir "asc", byInstance true, unit "%", with no limit key.
            all.Add(T("windows", "Windows Servers", "windows", "The ops estate view — KPI strip, every server with CPU / memory / worst-disk / network cells, the fullest and slowest disks, and every open Windows Server alert.", winMps, false,
                C("win-kpis", 12, "Windows estate"),
                C("win-servers", 12, "Servers"),
                Top(WinComputer, "Windows Computer", "Disks · least free space", "% Free Space", "dir", "asc", "byInstance", true, "unit", "%", "w", 6, "limit", null),
                Top(WinComputer, "Windows Computer", "Disks · slowest", "Avg. Disk sec/Transfer", "dir", "desc", "byInstance", true, "w", 6, "limit", null),
                C("alerts", 12, "Open Windows Server alerts", "groupId", WinServerGroup, "groupName", "Windows Server Instances Group", "sev", "2,1", "state", "open", "height", "md")));

            // Attached as the "note" value of the read IOPS card below, so that card carries its
            // own guidance when its collection rule is still off.
            string winDiskNote = "The Windows Server MP ships the IOPS collection rules disabled — enable “Collection Rule for Disk Reads Per Second” (and Writes) on Logical Disk with an override, then Collect now.";
            // Cards where a low reading is the bad one pass "dir", "asc"; the rest leave dir
            // unset. The disk-busy card ranks "% Idle Time" ascending, with an "invert" value of
            // 100 and a "% busy" unit, so the fields it stores differ from its title.
            all.Add(T("winperf", "Windows Performance", "chart", "A counter board over every Windows server — CPU, memory, disk and network, each counter ranked worst-first across the estate with sparklines. Everything here is collected by the out-of-the-box Windows Server MP; the disk IOPS card says so when its rule is still disabled.", winMps, false,
                C("win-kpis", 12, "Windows estate"),
                Top(WinComputer, "Windows Computer", "CPU · busiest", "% Processor Time", "unit", "%"),
                Top(WinComputer, "Windows Computer", "CPU · processor queue", "Processor Queue Length"),
                Top(WinComputer, "Windows Computer", "Memory · most used", "PercentMemoryUsed", "unit", "%"),
                Top(WinComputer, "Windows Computer", "Memory · least available", "Available MBytes", "dir", "asc", "unit", "MB"),
                Top(WinComputer, "Windows Computer", "Memory · paging", "Pages/sec", "unit", "/s"),
                Top(WinComputer, "Windows Computer", "Disks · least free space", "% Free Space", "dir", "asc", "byInstance", true, "unit", "%"),
                Top(WinComputer, "Windows Computer", "Disks · slowest", "Avg. Disk sec/Transfer", "byInstance", true),
                Top(WinComputer, "Windows Computer", "Disks · longest queue", "Current Disk Queue Length", "byInstance", true),
                Top(WinComputer, "Windows Computer", "Disks · busiest", "% Idle Time", "dir", "asc", "byInstance", true, "unit", "% busy", "invert", 100),
                Top(WinComputer, "Windows Computer", "Disks · read IOPS", "Disk Reads/sec", "byInstance", true, "unit", "/s", "note", winDiskNote),
                Top(WinComputer, "Windows Computer", "Network · busiest adapters", "Network Adapter\\Bytes Total/sec", "byInstance", true, "unit", "B/s"),
                Top(WinComputer, "Windows Computer", "Network · bandwidth used", "PercentBandwidthUsedTotal", "byInstance", true, "unit", "%")));

            // A single prefix, shared by "ad" and "adperf".
            string[] adMps = { "Microsoft.Windows.Server.AD" };
            // Directory health is a state card filtered by classId rather than a counter, and the
            // alert grid is scoped by groupId and groupName instead of by severity alone.
            all.Add(T("ad", "AD Servers", "sql", "The identity team's estate view — KPI strip, every domain controller with LDAP / authentication / replication cells, NTLM and FSMO-bind leaderboards, the monitor-backed directory facts (domains, sites, SYSVOL, DNS) as live state, and every open alert on the AD estate.", adMps, false,
                C("ad-kpis", 12, "AD estate"),
                C("ad-dcs", 12, "Domain controllers"),
                Top(AdDcRole, "Active Directory Domain Controller Computer Role", "Authentication · NTLM/sec", "NTLM Authentications", "dir", "desc", "unit", "/s", "w", 6, "limit", null),
                Top(AdDcRole, "Active Directory Domain Controller Computer Role", "FSMO · PDC bind latency", "Op Master PDC Last Bind", "dir", "desc", "unit", "ms", "w", 6, "limit", null),
                C("state", 12, "Directory health — domains, sites, SYSVOL, DNS", "classId", AdComponent, "classLabel", "Active Directory Service Component", "health", "", "sort", "health", "height", "md", "pageSize", 100),
                C("alerts", 12, "Open alerts · AD estate", "groupId", AdTopologyRoot, "groupName", "Active Directory Topology Root", "sev", "2,1", "state", "open", "height", "md")));

            // Every card here keeps Top's default width of 4 and limit of 5. Only the last one
            // reverses the order, with "dir", "asc", because less free space is worse.
            all.Add(T("adperf", "AD Performance", "chart", "A counter board over every domain controller — LDAP responsiveness, Kerberos vs NTLM authentication load, replication traffic and queue, and LSASS / NTDS resources, each ranked worst-first with sparklines. The ADDS MP collects all of these out of the box.", adMps, false,
                C("ad-kpis", 12, "AD estate"),
                Top(AdDcRole, "Active Directory Domain Controller Computer Role", "LDAP · slowest bind", "Active Directory Last Bind", "unit", "ms"),
                Top(AdDcRole, "Active Directory Domain Controller Computer Role", "LDAP · searches/sec", "LDAP Searches/sec", "unit", "/s"),
                Top(AdDcRole, "Active Directory Domain Controller Computer Role", "LDAP · client sessions", "LDAP Client Sessions"),
                Top(AdDcRole, "Active Directory Domain Controller Computer Role", "Authentication · Kerberos/sec", "Kerberos Authentications", "unit", "/s"),
                Top(AdDcRole, "Active Directory Domain Controller Computer Role", "Authentication · NTLM/sec", "NTLM Authentications", "unit", "/s"),
                Top(AdDcRole, "Active Directory Domain Controller Computer Role", "Authentication · KDC TGS/sec", "KDC TGS Requests", "unit", "/s"),
                Top(AdDcRole, "Active Directory Domain Controller Computer Role", "Replication · queue depth", "AD Replication Queue"),
                Top(AdDcRole, "Active Directory Domain Controller Computer Role", "Replication · inbound", "DRA Inbound Bytes Total/sec", "unit", "B/s"),
                Top(AdDcRole, "Active Directory Domain Controller Computer Role", "Replication · outbound", "DRA Outbound Bytes Total/sec", "unit", "B/s"),
                Top(AdDcRole, "Active Directory Domain Controller Computer Role", "GC · search time", "Global Catalog Search Time", "unit", "ms"),
                Top(AdDcRole, "Active Directory Domain Controller Computer Role", "Process CPU · lsass / dns", "% Processor Time", "byInstance", true, "unit", "%"),
                Top(AdDcRole, "Active Directory Domain Controller Computer Role", "NTDS · database drive free", "Database Drive Free Space", "dir", "asc")));

            // A single prefix, shared by "dns" and "dnsperf".
            string[] dnsMps = { "Microsoft.Windows.DNSServer" };
            // The zone and forwarder state lists sit side by side at width 6 each, between the two
            // half-width counter cards and the full-width alert grid.
            all.Add(T("dns", "DNS Server", "sql", "The DNS estate in ten seconds — KPI strip leading with query load and failure, every DNS server with its zones and query / recursion / update / transfer cells, the busiest and most failure-prone servers, zone and forwarder health as live state, and every open DNS alert.", dnsMps, false,
                C("dns-kpis", 12, "DNS estate"),
                C("dns-servers", 12, "DNS servers"),
                Top(DnsServer, "Windows DNS Server", "Servers · queries/sec", "Total Query Received/sec", "dir", "desc", "unit", "/s", "w", 6, "limit", null),
                Top(DnsServer, "Windows DNS Server", "Servers · recursion failures/sec", "Recursive Query Failure/sec", "dir", "desc", "unit", "/s", "w", 6, "limit", null),
                C("state", 6, "Zone health — state, resolution, transfers", "classId", DnsZone, "classLabel", "Windows DNS Zone", "health", "", "sort", "health", "height", "md", "pageSize", 100),
                C("state", 6, "Forwarders — upstream resolution", "classId", DnsForwarder, "classLabel", "Windows DNS Forwarder", "health", "", "sort", "health", "height", "md", "pageSize", 100),
                C("alerts", 12, "Open DNS alerts", "groupId", DnsAlertsGroup, "groupName", "DNS Server alerts", "sev", "2,1", "state", "open", "height", "md")));

            // Shared by the three running-total cards, and by the zone card with an extra sentence
            // appended, so the wording stays identical everywhere it appears.
            string dnsTotalsNote = "This counter is a running total since the DNS service last started (how the DNS MP collects it) — the sparkline shows growth, a flat line means nothing new.";
            // The last card switches from DnsServer to DnsZone, so it ranks zones rather than
            // servers and carries its own "dir", "desc".
            all.Add(T("dnsperf", "DNS Performance", "chart", "A counter board over every DNS server — query and response load, recursion health, dynamic updates, zone transfers and the TCP/UDP split, each ranked worst-first with sparklines, plus the busiest zones. The DNS 2016 MP collects all of these out of the box.", dnsMps, false,
                C("dns-kpis", 12, "DNS estate"),
                Top(DnsServer, "Windows DNS Server", "Queries received/sec", "Total Query Received/sec", "unit", "/s"),
                Top(DnsServer, "Windows DNS Server", "Responses sent/sec", "Total Response Sent/sec", "unit", "/s"),
                Top(DnsServer, "Windows DNS Server", "Recursive queries/sec", "Recursive Queries/sec", "unit", "/s"),
                Top(DnsServer, "Windows DNS Server", "Recursion · failures/sec", "Recursive Query Failure/sec", "unit", "/s"),
                Top(DnsServer, "Windows DNS Server", "Recursion · timeouts/sec", "Recursive TimeOut/sec", "unit", "/s"),
                Top(DnsServer, "Windows DNS Server", "Dynamic updates received/sec", "Dynamic Update Received/sec", "unit", "/s"),
                Top(DnsServer, "Windows DNS Server", "Dynamic updates rejected · total", "Dynamic Update Rejected", "note", dnsTotalsNote),
                Top(DnsServer, "Windows DNS Server", "Secure update failures · total", "Secure Update Failure", "note", dnsTotalsNote),
                Top(DnsServer, "Windows DNS Server", "Zone transfer failures · total", "Zone Transfer Failure", "note", dnsTotalsNote),
                Top(DnsServer, "Windows DNS Server", "UDP queries/sec", "UDP Query Received/sec", "unit", "/s"),
                Top(DnsServer, "Windows DNS Server", "TCP queries/sec", "TCP Query Received/sec", "unit", "/s"),
                Top(DnsZone, "Windows DNS Zone", "Zones · queries · total", "QueriesReceived", "dir", "desc", "note", dnsTotalsNote + " Zones appear once “Windows DNS Zone” is tracked — new installs track it out of the box.")));

            // A single prefix, shared by "iis" and "iisperf".
            string[] iisMps = { "Microsoft.Windows.InternetInformationServices" };
            // Carried by both per-site counter cards below, so each explains on its own why it may
            // show no rows.
            string iisPerSiteNote = "The IIS MP ships its per-site collection rules disabled — enable “Web Service Current Connections” (and the Bytes rules) on Web Site with an override, then Collect now. There is no per-site requests/sec rule in the MP: request rate is a server-level counter.";
            // The site and pool state lists pair at width 6. The two per-site counter cards then
            // pair at width 6 with no limit, and both carry iisPerSiteNote.
            all.Add(T("iis", "IIS Web Servers", "sql", "The web estate in ten seconds — KPI strip leading with what's stopped, every IIS server with its sites and pools and request / connection / throughput cells, site and pool availability as live state, the busiest sites, and every open IIS alert.", iisMps, false,
                C("iis-kpis", 12, "IIS estate"),
                C("iis-servers", 12, "IIS servers"),
                C("state", 6, "Web sites — stopped first", "classId", IisWebSite, "classLabel", "IIS Web Site", "health", "", "sort", "health", "height", "md", "pageSize", 100),
                C("state", 6, "Application pools — stopped first", "classId", IisAppPool, "classLabel", "IIS Application Pool", "health", "", "sort", "health", "height", "md", "pageSize", 100),
                Top(IisWebSite, "IIS Web Site", "Sites · most connections", "Current Connections", "dir", "desc", "w", 6, "limit", null, "note", iisPerSiteNote),
                Top(IisWebSite, "IIS Web Site", "Sites · throughput", "Bytes Total/sec", "dir", "desc", "unit", "B/s", "w", 6, "limit", null, "note", iisPerSiteNote),
                C("alerts", 12, "Open IIS alerts", "groupId", IisServerGroup, "groupName", "IIS Server Group", "sev", "2,1", "state", "open", "height", "md")));

            // Used as the note on the four ASP.NET cards of "iisperf".
            string iisAspNetNote = "The IIS MP ships its ASP.NET collection rules disabled — enable this rule on IIS Web Server with an override, then Collect now.";
            // Used as the note on the two application-pool queue cards of "iisperf".
            string iisQueueNote = "The IIS MP ships its per-pool queue rules disabled — enable “HTTP Service Request Queues CurrentQueueSize” (and RejectionRate) on Application Pool with an override, then Collect now.";
            // The server-level cards keep Top's defaults. The last two switch the class to
            // IisAppPool and rank descending, so the deepest queues and highest rejection rates
            // come first.
            all.Add(T("iisperf", "IIS Performance", "chart", "A counter board over every IIS server — request rate, connections and throughput out of the box, plus the HTTP-queue and ASP.NET saturation signals once their rules are enabled, each ranked worst-first with sparklines. The IIS MP collects only the server-wide Web Service counters by default; every card whose rule ships disabled says so.", iisMps, false,
                C("iis-kpis", 12, "IIS estate"),
                Top(IisWebServer, "IIS Web Server", "Requests/sec", "Total Method Requests/sec", "unit", "/s"),
                Top(IisWebServer, "IIS Web Server", "Current connections", "Current Connections"),
                Top(IisWebServer, "IIS Web Server", "Connection attempts/sec", "Connection Attempts/sec", "unit", "/s"),
                Top(IisWebServer, "IIS Web Server", "Throughput · total", "Bytes Total/sec", "unit", "B/s"),
                Top(IisWebServer, "IIS Web Server", "Throughput · sent", "Bytes Sent/sec", "unit", "B/s"),
                Top(IisWebServer, "IIS Web Server", "Throughput · received", "Bytes Received/sec", "unit", "B/s"),
                Top(IisWebServer, "IIS Web Server", "ASP.NET · requests/sec", "Requests/Sec", "unit", "/s", "note", iisAspNetNote),
                Top(IisWebServer, "IIS Web Server", "ASP.NET · requests queued", "Requests Queued", "note", iisAspNetNote),
                Top(IisWebServer, "IIS Web Server", "ASP.NET · request wait time", "Request Wait Time", "unit", "ms", "note", iisAspNetNote),
                Top(IisWebServer, "IIS Web Server", "ASP.NET · runtime errors/sec", "Errors Total/Sec", "unit", "/s", "note", iisAspNetNote),
                Top(IisAppPool, "IIS Application Pool", "App pools · queue depth", "CurrentQueueSize", "dir", "desc", "note", iisQueueNote),
                Top(IisAppPool, "IIS Application Pool", "App pools · rejection rate", "RejectionRate", "dir", "desc", "note", iisQueueNote)));

            // Four prefixes; a template using them counts as detected as soon as any one matches,
            // checked in this order. The array is shared by "unix", "unixperf" and "unixhost".
            string[] unixMps = { "Microsoft.Linux.", "Microsoft.AIX.", "Microsoft.Solaris.", "Microsoft.HPUX." };
            // The mount and CPU counter cards pair at width 6 with no limit. The mount state list
            // is filtered by the UnixDisk class, and the alert grid by the UnixGroup group.
            all.Add(T("unix", "Unix/Linux Servers", "sql", "The Linux team's estate view — KPI strip leading with silent agents and the fullest mount, every host with its mount points and CPU / memory / swap / worst-mount / network cells, the fullest mounts and busiest hosts, mount health as live state, and every open UNIX/Linux alert.", unixMps, false,
                C("unix-kpis", 12, "UNIX/Linux estate"),
                C("unix-hosts", 12, "Hosts"),
                Top(UnixComputer, "UNIX/Linux Computer", "Mounts · fullest", "% Used Space", "dir", "desc", "byInstance", true, "unit", "%", "w", 6, "limit", null),
                Top(UnixComputer, "UNIX/Linux Computer", "Hosts · busiest CPU", "% Processor Time", "dir", "desc", "unit", "%", "w", 6, "limit", null),
                C("state", 12, "Mount points — worst first", "classId", UnixDisk, "classLabel", "Logical Disk (UNIX/Linux)", "health", "", "sort", "health", "height", "md", "pageSize", 100),
                C("alerts", 12, "Open UNIX/Linux alerts", "groupId", UnixGroup, "groupName", "UNIX/Linux Computer Group", "sev", "2,1", "state", "open", "height", "md")));

            // Attached only to the "Disks · slowest" card of "unixperf".
            string unixDiskLatNote = "The UNIX/Linux MPs collect disk latency on Physical Disk objects, but ship that DISCOVERY disabled — no physical disks are discovered, so nothing is collected. Enable the “Physical Disk” discovery (Universal Linux) with an override, then Collect now. Values are seconds, shown in ms.";
            // Per-mount, per-disk and per-interface cards pass byInstance true so each instance
            // ranks separately. Cards where a low value is worse pass "dir", "asc".
            all.Add(T("unixperf", "Unix/Linux Performance", "chart", "A counter board over every UNIX/Linux host — CPU beside I/O wait, memory beside swap, per-mount space and inodes and I/O, and per-interface throughput, each ranked worst-first with sparklines. The UNIX/Linux MPs collect all of these out of the box; the disk-latency card says what to enable for the one that needs a discovery override.", unixMps, false,
                C("unix-kpis", 12, "UNIX/Linux estate"),
                Top(UnixComputer, "UNIX/Linux Computer", "CPU · busiest", "% Processor Time", "unit", "%"),
                Top(UnixComputer, "UNIX/Linux Computer", "CPU · I/O wait", "% IO Wait Time", "unit", "%"),
                Top(UnixComputer, "UNIX/Linux Computer", "CPU · system time", "% Privileged Time", "unit", "%"),
                Top(UnixComputer, "UNIX/Linux Computer", "Memory · most used", "% Used Memory", "unit", "%"),
                Top(UnixComputer, "UNIX/Linux Computer", "Memory · least available", "Available MBytes Memory", "dir", "asc", "unit", "MB"),
                Top(UnixComputer, "UNIX/Linux Computer", "Memory · paging", "Pages/sec", "unit", "/s"),
                Top(UnixComputer, "UNIX/Linux Computer", "Swap · most used", "% Used Swap Space", "unit", "%"),
                Top(UnixComputer, "UNIX/Linux Computer", "Swap · least available", "Available MBytes Swap", "dir", "asc", "unit", "MB"),
                Top(UnixComputer, "UNIX/Linux Computer", "Mounts · fullest", "% Used Space", "byInstance", true, "unit", "%"),
                Top(UnixComputer, "UNIX/Linux Computer", "Mounts · least free", "Free Megabytes", "dir", "asc", "byInstance", true, "unit", "MB"),
                Top(UnixComputer, "UNIX/Linux Computer", "Mounts · inodes used", "% Used Inodes", "byInstance", true, "unit", "%"),
                Top(UnixComputer, "UNIX/Linux Computer", "Mounts · busiest", "Disk Transfers/sec", "byInstance", true, "unit", "/s"),
                Top(UnixComputer, "UNIX/Linux Computer", "Disks · slowest", "Avg. Disk sec/Transfer", "byInstance", true, "note", unixDiskLatNote),
                Top(UnixComputer, "UNIX/Linux Computer", "Network · busiest interfaces", "Bytes Total/sec", "byInstance", true, "unit", "B/s"),
                Top(UnixComputer, "UNIX/Linux Computer", "Network · received", "Bytes Received/Sec", "byInstance", true, "unit", "B/s"),
                Top(UnixComputer, "UNIX/Linux Computer", "Network · sent", "Bytes Sent/Sec", "byInstance", true, "unit", "B/s")));

            // A single prefix, shared by "sql" and "sqlperf".
            string[] mssqlMps = { "Microsoft.SQLServer." };
            // The database cards use the SqlDb class with half-width pairs and no limit, while the
            // instance list and KPI strip take no class at all.
            all.Add(T("sql", "SQL Server", "sql", "The DBA estate view — KPI strip, every instance with its databases and key counters, the tightest and busiest databases, and every open SQL alert.", mssqlMps, false,
                C("sql-kpis", 12, "SQL estate"),
                C("sql-instances", 12, "Instances"),
                Top(SqlDb, "MSSQL: Generic DB", "Databases · least free space", "DB Available Space Total (%)", "dir", "asc", "unit", "%", "w", 6, "limit", null),
                Top(SqlDb, "MSSQL: Generic DB", "Databases · busiest", "DB Transactions/sec", "dir", "desc", "unit", "/s", "w", 6, "limit", null),
                C("alerts", 12, "Open SQL alerts", "groupId", SqlAlertsGroup, "groupName", "SQL Server Alerts Scope Group", "sev", "2,1", "state", "open", "height", "md")));

            // "Page life expectancy" and "Buffer cache hit ratio" pass "dir", "asc" because a low
            // value is the worrying one. Every other card keeps the default order and width.
            all.Add(T("sqlperf", "SQL Performance", "chart", "A counter board over every DB Engine — activity, memory, CPU and contention, each counter ranked across the estate with sparklines. The out-of-the-box SQL MP collects all of these.", mssqlMps, false,
                C("sql-kpis", 12, "SQL estate"),
                Top(SqlEngine, "MSSQL: Generic DB Engine", "Transactions/sec", "Transactions/sec", "unit", "/s"),
                Top(SqlEngine, "MSSQL: Generic DB Engine", "User connections", "User Connections"),
                Top(SqlEngine, "MSSQL: Generic DB Engine", "Logins/sec", "Logins/sec", "unit", "/s"),
                Top(SqlEngine, "MSSQL: Generic DB Engine", "Page life expectancy", "Page life expectancy", "unit", "s", "dir", "asc"),
                Top(SqlEngine, "MSSQL: Generic DB Engine", "Buffer cache hit ratio", "Buffer cache hit ratio", "unit", "%", "dir", "asc"),
                Top(SqlEngine, "MSSQL: Generic DB Engine", "Stolen server memory", "Stolen Server Memory (MB)", "unit", "MB"),
                Top(SqlEngine, "MSSQL: Generic DB Engine", "CPU utilization", "CPU Utilization (%)", "unit", "%"),
                Top(SqlEngine, "MSSQL: Generic DB Engine", "SQL compilations/sec", "SQL Compilations/sec", "unit", "/s"),
                Top(SqlEngine, "MSSQL: Generic DB Engine", "SQL re-compilations/sec", "SQL Re-Compilations/sec", "unit", "/s"),
                Top(SqlEngine, "MSSQL: Generic DB Engine", "Lock waits/sec", "Lock Waits/sec", "unit", "/s"),
                Top(SqlEngine, "MSSQL: Generic DB Engine", "Average lock wait", "Average Wait Time (ms)", "unit", "ms"),
                Top(SqlEngine, "MSSQL: Generic DB Engine", "Deadlocks/sec", "Number of Deadlocks/sec", "unit", "/s")));
            // "mg" and "mgperf" detect on this single prefix. Together with "scommgmt", they are
            // the only templates built with operatorOnly set to true.
            string[] mgMps = { "Microsoft.SystemCenter.Library" };
            // Each of these note strings is reused on more than one card across "mg" and "mgperf",
            // so the explanations stay word-for-word the same.
            string omBatchNote = "Avg. Batch Size is how many items each Operations DB bulk insert carries (cap 1000). A sustained climb means the DB is not keeping up with insertion — the same story event 2115 tells. The standard fix list: pre-size the OpsDB, daily reindex, and hunt the noisiest collection rules on this board.";
            string omProcNote = "Avg. Processing Time is how long each Operations DB bulk insert takes. Growth here (with 2115 events on the management server) points at the SQL tier — storage latency, missing reindex — not at SCOM itself.";
            string omDwNote = "The DW writer batches by dataset (alert / performance / state / event). Rising batch processing time backs the warehouse writers up; Dropped Data Item Count and Total Error Count on the same object are the honest data-loss signals.";
            string omDropNote = "Items the management server accepted from agents but had to drop before the database writers took them — the counter behind the event 2115/8000 family. Anything sustained above zero is data loss.";
            // The noisy-rules card uses 168 hours, the 7 × 24 behind its "7d" title, and the
            // alert-volume card uses 48 to match "48h". The two write cards replace the default
            // limit of 5 with 7 and 6. The platform alert grid filters by a "classLikes" pattern
            // instead of a group id.
            all.Add(T("mg", "Management Group", "network", "Is SCOM itself healthy? Management servers with their queues and write throughput, the agent estate, the Ops DB / Data Warehouse watchers, every platform alert and the Pulse sync — the board that replaces the console's Operations Manager folder.", mgMps, true,
                C("mg-kpis", 12, "Management group"),
                C("mg-infra", 8, "Monitoring infrastructure"),
                C("mg-agents", 4, "Agent health", "limit", 8, "showPending", true),
                C("mg-servers", 12, "Management servers"),
                Top(OmMsClass, OmMsLabel, "DB writes · avg batch size", "OpsMgr DB Write Action Modules\\Avg. Batch Size", "byInstance", true, "w", 6, "limit", 7, "note", omBatchNote),
                Top(OmMsClass, OmMsLabel, "DW writer · batch processing time", "OpsMgr DW Writer Module\\Avg. Batch Processing Time, ms", "byInstance", true, "unit", "ms", "w", 6, "limit", 6, "note", omDwNote),
                C("alerts", 12, "Platform alerts — Operations Manager self-monitoring", "classLikes", "Microsoft.SystemCenter.%", "sev", "2,1", "state", "open", "height", "md"),
                C("top-noisy", 6, "Noisiest rules · 7d", "limit", 10, "hours", 168),
                C("alert-volume", 6, "Alert volume · 48h", "hours", 48),
                C("text", 12, "Platform runbook", "text", "### Monitoring platform\nEscalation contacts, patching windows, links to SCOM console runbooks.\n\n**Data Warehouse retention and grooming** live on the [Data warehouse admin tab](Admin?tab=warehouse) — verdicts, per-dataset retention and Groom now.\n\n**Field guide:** watch send-queue % used and the DB/DW write batching on this board — rising batch sizes mean the SQL tier is behind; config churn shows up as 21025 events and constant group-recalculation; grey agents are silence, not health.")));

            // Per-class cards pass "limit", null, removing the row limit, while the per-instance
            // writer cards keep explicit limits of 7 or 6. The dropped-items card prepends a
            // running-total sentence to omDwNote.
            all.Add(T("mgperf", "SCOM Performance", "chart", "A counter board over the monitoring platform itself — every health service's workflow load and send queue, the management servers' ingestion and DB / Data Warehouse write throughput, and the Config service process, each ranked worst-first with sparklines. Every counter here was verified flowing from the out-of-the-box Operations Manager MP.", mgMps, true,
                C("mg-kpis", 12, "Management group"),
                Top(OmHsClass, OmHsLabel, "Workflow count", "Workflow Count", "limit", null),
                Top(OmHsClass, OmHsLabel, "Health service CPU", "agent processor utilization", "unit", "%", "limit", null),
                Top(OmHsClass, OmHsLabel, "Send queue · % used", "Send Queue % Used", "unit", "%", "limit", null, "note", "The send queue fills when a health service cannot deliver to its management server (or the MS to the databases). Sustained growth here is the first sign of a backlog — before anything greys out."),
                Top(OmHsClass, OmHsLabel, "Send queue · size", "Send Queue Size", "unit", "B", "limit", null),
                Top(OmMsClass, OmMsLabel, "Ingestion · items accepted/sec", "Bind Data Source Item Incoming Rate", "unit", "/s", "limit", null),
                Top(OmMsClass, OmMsLabel, "Ingestion · items dropped/sec", "Bind Data Source Item Drop Rate", "unit", "/s", "limit", null, "note", omDropNote),
                Top(OmMsClass, OmMsLabel, "DB writes · avg batch size", "OpsMgr DB Write Action Modules\\Avg. Batch Size", "byInstance", true, "limit", 7, "note", omBatchNote),
                Top(OmMsClass, OmMsLabel, "DB writes · avg processing time", "OpsMgr DB Write Action Modules\\Avg. Processing Time", "byInstance", true, "limit", 7, "note", omProcNote),
                Top(OmMsClass, OmMsLabel, "DW writer · batch processing time", "OpsMgr DW Writer Module\\Avg. Batch Processing Time, ms", "byInstance", true, "unit", "ms", "limit", 6, "note", omDwNote),
                Top(OmMsClass, OmMsLabel, "DW writer · data items/sec", "OpsMgr DW Writer Module\\Data Items/sec", "byInstance", true, "unit", "/s", "limit", 6),
                Top(OmMsClass, OmMsLabel, "DW writer · dropped items · total", "OpsMgr DW Writer Module\\Dropped Data Item Count", "byInstance", true, "limit", 6, "note", "A running total per dataset — the sparkline shows growth; a flat line means nothing new was lost. " + omDwNote),
                Top(OmMsClass, OmMsLabel, "DW writer · errors · total", "OpsMgr DW Writer Module\\Total Error Count", "byInstance", true, "limit", 6),
                Top(OmCfgClass, OmCfgLabel, "Config service · CPU", "Percent Processor Time", "unit", "%", "limit", null),
                Top(OmCfgClass, OmCfgLabel, "Config service · memory", "Private Bytes", "unit", "B", "limit", null)));

            // SCOM Management — the community SCOM.Management pack; its tasks run from this board.
            string[] scomMps = { "SCOM.Management" };
            // Mixes card types. The rollup cards choose their data with "cls" and "prop" pairs
            // (and "prop2" for a second property), and the two task cards name a className and an
            // "mp" instead of a classId. Widths run 6+6, then 4+4+4, then 12, then 4+4.
            all.Add(T("scommgmt", "SCOM Management", "toolbox", "The SCOM platform admin's workbench, from Jordan Avery's SCOM Management MP — who is behind on version or update rollup (with the update levers beside it), certificates about to expire, TLS and AD-integration posture, agents with no failover or a blocked path to their management server, pending approvals, and the pack's delegated agent-surgery tasks — every run gated, confirmed and audited.", scomMps, true,
                C("scommgmt-kpis", 12, "SCOM Management"),
                C("scommgmt-rollup", 6, "Agents · version + update rollup", "cls", "agent", "prop", "AgentVersion", "prop2", "UpdateRollup"),
                C("scommgmt-certs", 6, "Certificates · soonest expiry first"),
                C("scommgmt-rollup", 4, "Servers · TLS 1.2 enforced", "cls", "server", "prop", "TLS12Enforced"),
                C("scommgmt-rollup", 4, "Agents · AD integration", "cls", "agent", "prop", "ADIntEnabled"),
                C("scommgmt-rollup", 4, "Action accounts", "cls", "both", "prop", "ActionAccount"),
                C("scommgmt-fleet", 12, "Fleet inventory"),
                C("mg-agents", 4, "Agent health & pending", "limit", 8, "showPending", true),
                C("tasks", 4, "Agent tasks", "className", "SCOM.Management.Agent.Class", "classLabel", "SCOM Agent Management Class", "mp", "SCOM Management"),
                C("tasks", 4, "Server & Health Service tasks", "className", "SCOM.Management.Server.Class", "classLabel", "SCOM Server Management Class", "mp", "SCOM Management"),
                C("alerts", 12, "SCOM Management alerts", "classLikes", "SCOM.Management%", "sev", "2,1", "state", "open", "height", "md"),
                C("text", 12, "Delegation, with receipts", "text", "### Why this board exists\nJordan Avery built the [SCOM Management MP](https://git.example/javery/SCOM.Management) so operators could do routine agent surgery — flush or restart a Health Service, fix a management-group assignment, approve pending agents — without holding SCOM Administrator rights. The console could never gate or audit those tasks per-task; Pulse can.\n\n**How the gating works here:** every Run goes through the ordinary task pipeline — your SCOM role's task scope, the ScomTier ceiling, and the action audit trail. Guarded tasks ask before they run: deleting an agent, installing software and MG/AD surgery get an explicit, server-confirmed go-ahead, and **Run Any PowerShell** demands the Administrator tier plus the target's name typed. Hover a task's Run button to see its gate; every run lands in the audit trail with a name on it.\n\n**Version cleanup:** pair the version rollup above with [Admin → Agents](Admin?tab=agents) (approve pending updates, push, repair) and the pack's *Set Agent Remotely Manageable* task, which frees a manually-installed agent for remote management.")));

            // Host health metrics — one picker controls every chart: pick servers
            // (or a group) and each chart overlays them, one line per host.
            all.Add(T("winhost", "Windows Host Metrics", "windows", "Pick the servers (or a group) at the top and every chart overlays them, one line per host — CPU beside its queue, memory beside paging, then one line per volume and per adapter. All out-of-the-box Windows Server MP counters.", winMps, false,
                HC("CPU · % Processor Time", "% Processor Time", "unit", "%"),
                HC("CPU · processor queue", "Processor Queue Length"),
                HC("Memory · % used", "PercentMemoryUsed", "unit", "%"),
                HC("Memory · available", "Available MBytes", "unit", "MB"),
                HC("Memory · paging", "Pages/sec", "unit", "/s"),
                HC("Disks · % free space per volume", @"LogicalDisk\% Free Space", "instances", "all", "unit", "%"),
                HC("Disks · latency per volume", @"LogicalDisk\Avg. Disk sec/Transfer", "instances", "all"),
                HC("Network · bytes/sec per adapter", @"Network Adapter\Bytes Total/sec", "instances", "all", "unit", "B/s")));
            // Mirrors "winhost" chart for chart. The per-mount and per-interface charts pass
            // "instances", "all" to override HC's totalled default.
            all.Add(T("unixhost", "Unix/Linux Host Metrics", "linux", "Pick the hosts (or a group) at the top and every chart overlays them, one line per host — CPU beside I/O wait, memory beside swap, then one line per mount point and per interface. All out-of-the-box UNIX/Linux MP counters.", unixMps, false,
                HC("CPU · % Processor Time", "% Processor Time", "unit", "%"),
                HC("CPU · I/O wait", "% IO Wait Time", "unit", "%"),
                HC("Memory · % used", "% Used Memory", "unit", "%"),
                HC("Memory · available", "Available MBytes Memory", "unit", "MB"),
                HC("Swap · % used", "% Used Swap Space", "unit", "%"),
                HC("Mounts · % used per mount point", @"Logical Disk\% Used Space", "instances", "all", "unit", "%"),
                HC("Mounts · transfers/sec per mount point", @"Logical Disk\Disk Transfers/sec", "instances", "all", "unit", "/s"),
                HC("Network · bytes/sec per interface", @"Network Adapter\Bytes Total/sec", "instances", "all", "unit", "B/s")));

            // The list is returned as IReadOnlyList, but the card dictionaries inside stay
            // mutable, and All and Get hand out these same objects.
            return all;
        }

        /// <summary>
        /// Builds one template. detect becomes DetectMpPrefixes, so passing null keeps the template
        /// out of AutoSeed and makes Detected report false for it.
        /// </summary>
        private static DashboardTemplate T(string key, string name, string icon, string desc,
            string[] detect, bool operatorOnly, params Dictionary<string, object>[] cards)
        {
            var list = new List<Dictionary<string, object>>();
            // The index counts every card, including any that bring their own id, so ids follow
            // argument position: the fifth card of "windows" is "windows-4".
            for (int i = 0; i < cards.Length; i++)
            {
                // The id is written into the caller's own dictionary. No C, Top or HC call in
                // Build supplies "id", so every card built through T gets a generated one.
                if (!cards[i].ContainsKey("id")) cards[i]["id"] = key + "-" + i;
                // Card order in the template is argument order.
                list.Add(cards[i]);
            }
            // Key must be unique across the catalog for ForClient to succeed.
            return new DashboardTemplate { Key = key, Name = name, Icon = icon, Desc = desc,
                DetectMpPrefixes = detect, OperatorOnly = operatorOnly, Cards = list };
        }

        /// <summary>A host-chart card over one counter: instances totalled and 24 hours by default.</summary>
        private static Dictionary<string, object> HC(string title, string counter, params object[] kv)
        {
            // Starts from C with width 6, all instances totalled and a 24-hour window, then
            // applies kv on top. For example, "instances", "all" plus "unit", "%" turns a chart
            // into one line per volume with a percent unit.
            var c = C("host-chart", 6, title, "counter", counter, "instances", "total", "hours", 24);
            // Unlike C and Top, a null value here is stored as null rather than removing the key;
            // no HC call in Build passes null. An unpaired trailing element is ignored.
            for (int i = 0; i + 1 < kv.Length; i += 2) c[(string)kv[i]] = kv[i + 1];
            return c;
        }

        /// <summary>
        /// Builds one card from a type, a width and alternating key/value arguments. Every key must
        /// be a string, or the cast throws InvalidCastException.
        /// </summary>
        private static Dictionary<string, object> C(string type, int w, string title, params object[] kv)
        {
            // "type" and "w" are always present; every later key is optional.
            var c = new Dictionary<string, object> { ["type"] = type, ["w"] = w };
            // A null title leaves the key absent, as with the "alert-summary" card in "critical".
            if (title != null) c["title"] = title;
            // Pairs are read two at a time, and the loop stops before an unpaired trailing
            // element, so a kv of length 5 applies two pairs and drops the fifth item. A later
            // pair with the same key overwrites an earlier one.
            for (int i = 0; i + 1 < kv.Length; i += 2)
                if (kv[i + 1] == null) c.Remove((string)kv[i]); else c[(string)kv[i]] = kv[i + 1];
            return c;
        }

        /// <summary>
        /// Makes a ranked counter card over one class. The class id, label and counter are fixed
        /// first with width 4 and limit 5, then the caller's kv pairs override them.
        /// </summary>
        private static Dictionary<string, object> Top(string classId, string classLabel, string title,
            string counter, params object[] kv)
        {
            // These defaults pass through C's null-removing loop, so a null classLabel or counter
            // would leave that key out rather than store null.
            var c = C("top-counter", 4, title, "classId", classId, "classLabel", classLabel, "counter", counter, "limit", 5);
            // A second pass with the caller's pairs, where the later value wins. "w", 6 replaces
            // 4, and "limit", null removes the default 5 instead of storing null.
            for (int i = 0; i + 1 < kv.Length; i += 2)
                if (kv[i + 1] == null) c.Remove((string)kv[i]); else c[(string)kv[i]] = kv[i + 1];
            // The returned dictionary still lacks "id"; T assigns it from the card's position.
            return c;
        }
    }
}
