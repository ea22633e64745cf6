using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace Pulse.Data
{
    /// <summary>Instant Maintenance Mode: the GET link a SCOM console task or a server's own script opens to put one
    /// computer into maintenance (off by default: Maintenance.InstantMMEnabled).</summary>
    public static partial class InstantMm
    {
        public class Resolution
        {
            public ScomObject Target { get; set; }
            public List<ScomObject> Candidates { get; set; } = new List<ScomObject>();
            public string Error { get; set; }
            public int Status { get; set; } = 200;
            /// <summary>The name (or address) that was looked up.</summary>
            public string Tried { get; set; } = "";
            public string ResolvedHost { get; set; } = "";
            public bool ReverseResolved { get; set; }
            /// <summary>"name", "reverse-dns" or "none".</summary>
            public string LookupMethod { get; set; } = "none";
            /// <summary>"unique", "ambiguous", "none" or "nohost".</summary>
            public string MatchResult { get; set; } = "nohost";
        }

        /// <summary>5 minutes to 30 days, as every other maintenance start.</summary>
        public static int ClampMinutes(int minutes)
        {
            return Math.Max(5, Math.Min(minutes, 43200));
        }

        /// <summary>The refusal for a request the browser marks as coming from another site, or as loaded by a page
        /// (an image, script or frame) rather than opened; null when it may run. Scripts send no such headers.</summary>
        public static string CrossSiteRefusal(string fetchSite, string fetchDest)
        {
            var site = (fetchSite ?? "").Trim().ToLowerInvariant();
            var dest = (fetchDest ?? "").Trim().ToLowerInvariant();
            if (site == "cross-site")
                return "Refused: this InstantMM link was opened from another site. Open it from the SCOM console, a bookmark or the address bar.";
            if (dest.Length > 0 && dest != "document" && dest != "empty")
                return "Refused: InstantMM changes maintenance mode, so it runs only when opened as a page, not loaded as " + dest + ".";
            return null;
        }

        public static bool IsLoopback(string ip)
        {
            IPAddress a;
            if (!IPAddress.TryParse((ip ?? "").Trim(), out a)) return false;
            if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
            return IPAddress.IsLoopback(a);
        }

        /// <summary>The plain-text answer once the action is done.</summary>
        public static string OkText(bool stopping, string name, DateTime? untilUtc, TimeZoneInfo tz, string result)
        {
            var text = stopping || !untilUtc.HasValue
                ? "OK: " + name + " is out of maintenance mode."
                : "OK: " + name + " is in maintenance mode until " + ScheduleTimeZone.FmtWallClock(ScheduleTimeZone.ToWallClock(untilUtc.Value, tz))
                  + " (" + ScheduleTimeZone.ConciseName(tz) + " time, " + ScheduleTimeZone.OffsetLabel(tz, untilUtc.Value) + ").";
            return string.IsNullOrWhiteSpace(result) ? text : text + "\n" + result.Trim();
        }

        /// <summary>The computer to act on: the passed name, else the reverse DNS name of the caller's address.
        /// A full name matches an object's name; a short name also matches the first label of an FQDN.</summary>
        public static Resolution Resolve(string computerName, string callerIp, Func<string, string> reverseDns,
                                         Func<List<string>, List<ScomObject>> lookup)
        {
            var r = new Resolution();
            var name = ComputerNames.Normalize(computerName);
            if (name.Length > 0)
            {
                r.LookupMethod = "name";
            }
            else
            {
                var ip = (callerIp ?? "").Trim();
                r.Tried = ip;
                if (ip.Length == 0)
                    return Fail(r, "nohost", 400, "No ComputerName was given and the caller's address is unknown.");
                r.LookupMethod = "reverse-dns";
                try { name = ComputerNames.Normalize(reverseDns(ip)); }
                catch (Exception) { name = ""; }
                // A reverse lookup that finds nothing gives back the address itself.
                if (name.Length == 0 || name == ip)
                    return Fail(r, "nohost", 404, "No ComputerName was given and the caller's address " + ip + " has no DNS name. Pass ?ComputerName=<FQDN>.");
                r.ReverseResolved = true;
                r.ResolvedHost = name;
            }
            r.Tried = name;
            var dot = name.IndexOf('.');
            var names = dot > 0 ? new List<string> { name, name.Substring(0, dot) } : new List<string> { name };
            var found = (lookup(names) ?? new List<ScomObject>()).Where(o => o.Kind == "computer" || o.Kind == "unix").ToList();
            var exact = found.Where(o => Same(o.DisplayName, name) || Same(o.Name, name)).ToList();
            var matches = exact.Count > 0 || dot > 0 ? exact : found.Where(o => Same(Short(o.DisplayName), name) || Same(Short(o.Name), name)).ToList();
            r.Candidates = matches.GroupBy(o => o.Id).Select(g => g.First()).ToList();
            if (r.Candidates.Count == 1)
            {
                r.Target = r.Candidates[0];
                r.MatchResult = "unique";
                return r;
            }
            if (r.Candidates.Count > 1)
                return Fail(r, "ambiguous", 409, "'" + name + "' matches " + r.Candidates.Count + " computers: "
                    + string.Join(", ", r.Candidates.Select(o => o.DisplayName)) + ". Pass the full name.");
            return Fail(r, "none", 404, "No computer named '" + name + "' is in SCOM.");
        }

        private static Resolution Fail(Resolution r, string match, int status, string error)
        {
            r.MatchResult = match; r.Status = status; r.Error = error;
            return r;
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a ?? "", b, StringComparison.OrdinalIgnoreCase);
        }

        private static string Short(string fqdn)
        {
            var s = fqdn ?? "";
            var dot = s.IndexOf('.');
            return dot > 0 ? s.Substring(0, dot) : s;
        }
    }

    /// <summary>Sorts a pasted list of names into matched objects, groups, duplicates, ambiguous and unresolved names.</summary>
    public static partial class TargetMatch
    {
        public class Ambiguity
        {
            public string Name { get; set; }
            public List<object> Candidates { get; set; }
        }

        public class Report
        {
            public List<ScomObject> Matched { get; set; } = new List<ScomObject>();
            public List<ScomObject> Groups { get; set; } = new List<ScomObject>();
            /// <summary>Names that found an object another name of the list had already found.</summary>
            public List<string> Duplicates { get; set; } = new List<string>();
            public List<Ambiguity> Ambiguous { get; set; } = new List<Ambiguity>();
            public List<string> Unresolved { get; set; } = new List<string>();
        }

        /// <summary>A name finds the objects whose name or display name it is; a name without a dot also finds FQDNs that
        /// start with it. One object is a match, several are ambiguous, none falls back to a group of that name.</summary>
        public static Report Classify(List<string> names, List<ScomObject> matched, List<ScomObject> groups)
        {
            var report = new Report();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in names)
            {
                var hits = Find(name, matched);
                if (hits.Count > 1)
                {
                    report.Ambiguous.Add(new Ambiguity { Name = name, Candidates = hits.Select(o => (object)new
                        { id = o.Id, name = o.DisplayName, @class = o.ClassDisplayName, host = o.HostComputer }).ToList() });
                    continue;
                }
                if (hits.Count == 1)
                {
                    if (seen.Add(hits[0].Id)) report.Matched.Add(hits[0]);
                    else report.Duplicates.Add(name);
                    continue;
                }
                var group = (groups ?? new List<ScomObject>()).FirstOrDefault(g => string.Equals(g.DisplayName, name, StringComparison.OrdinalIgnoreCase)
                                                                                  || string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
                if (group == null) report.Unresolved.Add(name);
                else if (seen.Add(group.Id)) report.Groups.Add(group);
                else report.Duplicates.Add(name);
            }
            return report;
        }

        private static List<ScomObject> Find(string name, List<ScomObject> objects)
        {
            Func<string, bool> same = v => string.Equals(v ?? "", name, StringComparison.OrdinalIgnoreCase);
            var exact = (objects ?? new List<ScomObject>()).Where(o => same(o.DisplayName) || same(o.Name)).ToList();
            if (exact.Count == 0 && name.IndexOf('.') < 0)
                exact = (objects ?? new List<ScomObject>()).Where(o => (o.DisplayName ?? "").StartsWith(name + ".", StringComparison.OrdinalIgnoreCase)).ToList();
            return exact.GroupBy(o => o.Id).Select(g => g.First()).ToList();
        }
    }

    /// <summary>Computer names as people paste them: one a line (or comma/semicolon separated), or a CSV whose header
    /// has a Name / ComputerName / FQDN column.</summary>
    public static partial class ComputerNames
    {
        private static readonly string[] Columns = { "fqdn", "dnshostname", "computername", "computer", "hostname", "name" };
        private static readonly char[] Separators = { ',', ';', '\t' };

        /// <summary>Trimmed, without quotes, a leading "\\" or a trailing "$" or "."; "" when nothing is left.</summary>
        public static string Normalize(string name)
        {
            var s = (name ?? "").Trim().Trim('"', '\'').Trim();
            s = s.TrimStart('\\').TrimEnd('$', '.').Trim();
            return s;
        }

        public static List<string> ParseList(string text)
        {
            var lines = (text ?? "").Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
                .Where(l => l.Trim().Length > 0).ToList();
            var names = new List<string>();
            if (lines.Count == 0) return names;
            var header = lines[0].Split(Separators).Select(c => Normalize(c).ToLowerInvariant()).ToList();
            var column = Columns.Select(c => header.IndexOf(c)).FirstOrDefault(i => i >= 0);
            if (header.Any(Columns.Contains))
            {
                foreach (var line in lines.Skip(1))
                {
                    var cells = line.Split(Separators);
                    if (column < cells.Length) names.Add(Normalize(cells[column]));
                }
            }
            else
            {
                foreach (var line in lines)
                    names.AddRange(line.Split(Separators).Select(Normalize));
            }
            return names.Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
