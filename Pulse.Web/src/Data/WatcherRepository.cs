using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>A synthetic watcher (website, port or service check) that SCOM Pulse authored (table Watcher). ClassName is
    /// the class its instances are discovered as; WatcherName the comma-separated computers that run it.</summary>
    public partial class WatcherInfo
    {
        public string Id, Kind, Name, WatcherName, DestinationMp, ClassName, TargetMode, TargetName, ConfigJson, CreatedBy, CreatedUtc;
    }

    /// <summary>One discovered instance of a watcher class, with its host's health and maintenance state.</summary>
    public partial class WatcherInstanceRow
    {
        public string Id, ClassName, DisplayName, Host, LastSeenUtc;
        public int HealthState;
        public bool InMaintenance, IsDeleted;
    }

    public static partial class WatcherRepository
    {
        public static List<WatcherInfo> All()
        {
            return Db.Query("SELECT Id, Kind, Name, WatcherName, DestinationMp, ClassName, TargetMode, TargetName, ConfigJson, CreatedBy, CreatedUtc "
                + "FROM Watcher ORDER BY Name COLLATE NOCASE", r => new WatcherInfo
                {
                    Id = Db.Str(r, 0), Kind = Db.Str(r, 1), Name = Db.Str(r, 2), WatcherName = Db.Str(r, 3), DestinationMp = Db.Str(r, 4),
                    ClassName = Db.Str(r, 5), TargetMode = Db.Str(r, 6), TargetName = Db.Str(r, 7), ConfigJson = Db.Str(r, 8),
                    CreatedBy = Db.Str(r, 9), CreatedUtc = Db.Str(r, 10)
                });
        }
    }

    /// <summary>What a watcher posted by the watcher dialog must hold before it is queued.</summary>
    public static partial class WatcherRules
    {
        public static readonly string[] Kinds = { "website", "port", "service" };
        public static readonly string[] TargetModes = { "computers", "group", "everywhere" };
        public const int MaxWatchers = 50;

        /// <summary>The computers that run the watcher, from "watchers" (a list or a comma-separated text), trimmed,
        /// without repeats, joined by commas.</summary>
        public static string Watchers(Dictionary<string, object> body)
        {
            // A JSON array arrives as List<object>; any other value is read as comma-separated
            // text.
            var raw = body != null && body.ContainsKey("watchers") && body["watchers"] is List<object>
                ? PulseJson.Array(body, "watchers").Select(o => (o ?? "").ToString())
                : (PulseJson.Str(body, "watchers", "") ?? "").Split(',');
            // Blank entries and repeats that differ only in case are dropped, keeping the first
            // spelling: " a, ,A ,b" gives "a,b".
            return string.Join(",", raw.Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>Why the posted watcher cannot be saved, or null.</summary>
        public static string Problem(Dictionary<string, object> body)
        {
            // Kind is trimmed and lower-cased before the check, so " Website" is accepted.
            var kind = (PulseJson.Str(body, "kind", "") ?? "").Trim().ToLowerInvariant();
            if (!Kinds.Contains(kind)) return "Choose what to watch: a website, a port or a service.";
            var name = (PulseJson.Str(body, "name", "") ?? "").Trim();
            if (name.Length == 0) return "Name the watcher.";
            if (name.Length > 100) return "A watcher name is at most 100 characters.";
            if (name.IndexOfAny("<>&\"".ToCharArray()) >= 0) return "A watcher name cannot hold < > & or \".";
            var dest = (PulseJson.Str(body, "destinationMp", "") ?? "").Trim();
            // An empty destination skips the check.
            if (dest.Length > 0)
            {
                var destProblem = OverrideDestinations.ValidateDestination(dest);
                if (destProblem != null) return destProblem;
            }
            if (kind == "website")
            {
                Uri uri;
                // Only absolute http and https addresses pass; relative addresses and other
                // schemes are refused.
                if (!Uri.TryCreate((PulseJson.Str(body, "url", "") ?? "").Trim(), UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                    return "Enter the website's full address, starting with http:// or https://.";
            }
            else if (kind == "port")
            {
                if ((PulseJson.Str(body, "host", "") ?? "").Trim().Length == 0) return "Enter the host to connect to.";
                var port = PulseJson.Int(body, "port", 0);
                if (port < 1 || port > 65535) return "The port must be between 1 and 65535.";
            }
            else if ((PulseJson.Str(body, "serviceName", "") ?? "").Trim().Length == 0) return "Enter the Windows service name to watch.";
            var interval = PulseJson.Int(body, "intervalSeconds", 0);
            var timeout = PulseJson.Int(body, "timeoutSeconds", 0);
            // 0 means not given and passes; any other value must be from 60 to 86400 seconds.
            if (interval != 0 && (interval < 60 || interval > 86400)) return "The interval must be between 60 seconds and one day.";
            // A negative timeout is always refused. A timeout is compared with the interval only
            // when both are set: interval 60 refuses timeout 60 and accepts 59, while interval 0
            // accepts any timeout of 0 or more.
            if (timeout < 0 || (timeout > 0 && interval > 0 && timeout >= interval)) return "The timeout must be shorter than the interval.";
            var mode = (PulseJson.Str(body, "targetMode", "") ?? "").Trim().ToLowerInvariant();
            // With no targetMode posted, the watcher needs a list of computers.
            if (mode.Length == 0) mode = "computers";
            if (!TargetModes.Contains(mode)) return "Run the watcher from chosen computers, a group, or everywhere.";
            if (mode == "group" && (PulseJson.Str(body, "groupId", "") ?? "").Trim().Length == 0) return "Pick the group whose computers run the watcher.";
            if (mode == "computers")
            {
                // Counted after Watchers() drops repeats, so a duplicated name does not count
                // toward MaxWatchers.
                var count = Watchers(body).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length;
                if (count == 0) return "Pick at least one computer to run the watcher from.";
                if (count > MaxWatchers) return "A watcher runs from at most " + MaxWatchers + " computers; pick a group instead.";
            }
            return null;
        }
    }
}
