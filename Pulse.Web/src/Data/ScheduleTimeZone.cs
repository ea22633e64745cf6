using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>The time zone native schedules run in (the management servers' zone, which the service records in
    /// Maintenance.TimeZone as the server names it: a Windows id such as "GMT Standard Time", or an IANA id),
    /// and how times in it are written.</summary>
    public static partial class ScheduleTimeZone
    {
        public class ZoneSource
        {
            public TimeZoneInfo Zone { get; set; }
            /// <summary>"management server" when Maintenance.TimeZone names a known zone, else "web server".</summary>
            public string Source { get; set; }
            public bool Confirmed { get; set; }
            public string Why { get; set; }
            public string StoredId { get; set; }
        }

        // Windows zone ids as a management server reports them, to the IANA ids a Linux/Mono host knows.
        private static readonly Dictionary<string, string> WindowsIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "UTC", "Etc/UTC" }, { "Coordinated Universal Time", "Etc/UTC" },
            { "GMT Standard Time", "Europe/London" }, { "Greenwich Standard Time", "Atlantic/Reykjavik" },
            { "W. Europe Standard Time", "Europe/Berlin" }, { "Romance Standard Time", "Europe/Paris" },
            { "Central Europe Standard Time", "Europe/Budapest" }, { "Central European Standard Time", "Europe/Warsaw" },
            { "E. Europe Standard Time", "Europe/Chisinau" }, { "FLE Standard Time", "Europe/Kiev" },
            { "GTB Standard Time", "Europe/Bucharest" }, { "Russian Standard Time", "Europe/Moscow" },
            { "Eastern Standard Time", "America/New_York" }, { "Central Standard Time", "America/Chicago" },
            { "Mountain Standard Time", "America/Denver" }, { "US Mountain Standard Time", "America/Phoenix" },
            { "Pacific Standard Time", "America/Los_Angeles" }, { "Alaskan Standard Time", "America/Anchorage" },
            { "Hawaiian Standard Time", "Pacific/Honolulu" }, { "Atlantic Standard Time", "America/Halifax" },
            { "E. South America Standard Time", "America/Sao_Paulo" }, { "India Standard Time", "Asia/Kolkata" },
            { "China Standard Time", "Asia/Shanghai" }, { "Tokyo Standard Time", "Asia/Tokyo" },
            { "Singapore Standard Time", "Asia/Singapore" }, { "AUS Eastern Standard Time", "Australia/Sydney" },
            { "New Zealand Standard Time", "Pacific/Auckland" }, { "South Africa Standard Time", "Africa/Johannesburg" },
            { "Arabian Standard Time", "Asia/Dubai" }, { "Israel Standard Time", "Asia/Jerusalem" }
        };

        public static ZoneSource Describe()
        {
            var stored = SettingsRepository.Get("Maintenance.TimeZone", "").Trim();
            var zone = Find(stored);
            if (zone != null)
                return new ZoneSource { Zone = zone, Source = "management server", Confirmed = true, StoredId = stored,
                                        Why = "The management servers run in " + stored + "; schedules are shown in that zone." };
            return new ZoneSource
            {
                Zone = TimeZoneInfo.Local, Source = "web server", Confirmed = false, StoredId = stored,
                Why = stored.Length == 0
                    ? "The management servers' time zone is not known yet, so schedules are shown in this web server's zone until the service records it."
                    : "'" + stored + "' is not a time zone this web server knows, so schedules are shown in this web server's zone."
            };
        }

        public static TimeZoneInfo Resolve()
        {
            return Describe().Zone;
        }

        /// <summary>The zone for an IANA or Windows id; null when neither is known here.</summary>
        public static TimeZoneInfo Find(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            string mapped;
            foreach (var candidate in new[] { id.Trim(), WindowsIds.TryGetValue(id.Trim(), out mapped) ? mapped : null })
            {
                if (candidate == null) continue;
                try { return TimeZoneInfo.FindSystemTimeZoneById(candidate); }
                catch (TimeZoneNotFoundException) { }
                catch (InvalidTimeZoneException) { }
            }
            return null;
        }

        /// <summary>"London" for Europe/London, the id itself otherwise.</summary>
        public static string ConciseName(TimeZoneInfo tz)
        {
            var slash = tz.Id.LastIndexOf('/');
            return (slash >= 0 ? tz.Id.Substring(slash + 1) : tz.Id).Replace('_', ' ');
        }

        /// <summary>"(UTC+00:00) Europe/London"; a Windows display name is kept as it is.</summary>
        public static string FullName(TimeZoneInfo tz)
        {
            if (tz.DisplayName.StartsWith("(UTC", StringComparison.Ordinal)) return tz.DisplayName;
            var b = tz.BaseUtcOffset;
            return "(UTC" + (b < TimeSpan.Zero ? "-" : "+") + b.ToString(@"hh\:mm", CultureInfo.InvariantCulture) + ") " + tz.Id;
        }

        /// <summary>The zone's name at that instant: "GMT" in winter and "BST" in summer for London.</summary>
        public static string NameAt(TimeZoneInfo tz, DateTime utc)
        {
            return tz.IsDaylightSavingTime(DateTime.SpecifyKind(utc, DateTimeKind.Utc)) ? tz.DaylightName : tz.StandardName;
        }

        /// <summary>"UTC+01:00" at that instant.</summary>
        public static string OffsetLabel(TimeZoneInfo tz, DateTime utc)
        {
            var o = tz.GetUtcOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc));
            return "UTC" + (o < TimeSpan.Zero ? "-" : "+") + o.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
        }

        public static DateTime ToWallClock(DateTime utc, TimeZoneInfo tz)
        {
            return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), tz), DateTimeKind.Unspecified);
        }

        /// <summary>A wall-clock time in the zone to UTC. A time the clocks skip runs once they have gone forward
        /// (01:30 on London's spring change runs at 02:30 BST); a time they pass twice runs at the first pass.</summary>
        public static DateTime FromWallClock(DateTime local, TimeZoneInfo tz)
        {
            local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            if (tz.IsInvalidTime(local))
                return TimeZoneInfo.ConvertTimeToUtc(local.AddHours(1), tz);
            if (tz.IsAmbiguousTime(local))
                return DateTime.SpecifyKind(local - tz.GetAmbiguousTimeOffsets(local).Max(), DateTimeKind.Utc);
            return TimeZoneInfo.ConvertTimeToUtc(local, tz);
        }

        public static string FmtWallClock(DateTime local)
        {
            return local.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }
    }
}
