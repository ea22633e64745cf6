using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>One maintenance-mode window of one object, as SCOM recorded it (open while EndUtc is null or ahead).</summary>
    public partial class MaintenanceWindow
    {
        public long Id { get; set; }
        public string ObjectId { get; set; }
        public string ObjectName { get; set; }
        public string ObjectKind { get; set; }
        public string ClassDisplayName { get; set; }
        public string HostComputer { get; set; }
        public DateTime StartUtc { get; set; }
        public DateTime? EndUtc { get; set; }
        public string Reason { get; set; }
        public string Comment { get; set; }
        public string User { get; set; }
        /// <summary>Where the window came from: "pulse", "schedule", "console", ...</summary>
        public string Source { get; set; }
        public bool Recursive { get; set; }
        /// <summary>For a group's window: how many of its members the window covered, e.g. "12 of 15".</summary>
        public string Coverage { get; set; }
        /// <summary>A few of the covered members' names.</summary>
        public string CoverageSample { get; set; }

        /// <summary>The columns <see cref="Read"/> expects, in order, over MaintenanceWindow aliased w.</summary>
        public const string Columns = "w.Id, w.ObjectId, w.ObjectName, w.ObjectKind, w.ClassDisplayName, w.HostComputer, w.StartUtc, w.EndUtc, "
            + "w.Reason, w.Comment, w.User, w.Source, w.Recursive, w.Coverage, w.CoverageSample";

        public static MaintenanceWindow Read(IDataRecord rd)
        {
            return new MaintenanceWindow
            {
                Id = rd.GetInt64(0), ObjectId = Db.Str(rd, 1), ObjectName = Db.Str(rd, 2), ObjectKind = Db.Str(rd, 3),
                ClassDisplayName = Db.Str(rd, 4), HostComputer = Db.Str(rd, 5),
                StartUtc = Db.Parse(Db.Str(rd, 6)) ?? DateTime.MinValue, EndUtc = Db.Parse(Db.Str(rd, 7)),
                Reason = Db.Str(rd, 8), Comment = Db.Str(rd, 9), User = Db.Str(rd, 10), Source = Db.Str(rd, 11),
                Recursive = !rd.IsDBNull(12) && rd.GetInt64(12) != 0, Coverage = Db.Str(rd, 13), CoverageSample = Db.Str(rd, 14)
            };
        }
    }

    /// <summary>How windows are shown: a recursive window (a group's, or a computer's) with the windows of the members
    /// it put into maintenance at the same time, by the same user with the same comment.</summary>
    public static partial class MaintenanceHistory
    {
        public class Entry
        {
            public MaintenanceWindow Window { get; set; }
            public List<MaintenanceWindow> Contained { get; set; }
        }

        /// <summary>Starts this close together count as one action.</summary>
        private static readonly TimeSpan Together = TimeSpan.FromMinutes(2);

        public static List<Entry> Group(List<MaintenanceWindow> windows)
        {
            var taken = new HashSet<long>();
            var entries = new Dictionary<long, Entry>();
            // Groups first, so a computer inside a group's window joins the group rather than standing for its own objects.
            foreach (var w in windows.Where(x => x.Recursive).OrderBy(x => IsGroup(x) ? 0 : 1))
            {
                if (taken.Contains(w.Id)) continue;
                var inside = windows.Where(x => x.Id != w.Id && !taken.Contains(x.Id) && !IsGroup(x)
                    && (x.StartUtc - w.StartUtc).Duration() <= Together && x.User == w.User && x.Comment == w.Comment
                    && (IsGroup(w) || string.Equals(x.HostComputer, w.ObjectName, StringComparison.OrdinalIgnoreCase))).ToList();
                if (inside.Count == 0) continue;
                taken.Add(w.Id);
                foreach (var x in inside) taken.Add(x.Id);
                entries[w.Id] = new Entry { Window = w, Contained = inside };
            }
            // The list keeps the order it came in; a contained window shows only inside its entry.
            return windows.Where(w => entries.ContainsKey(w.Id) || !taken.Contains(w.Id))
                .Select(w => entries.ContainsKey(w.Id) ? entries[w.Id] : new Entry { Window = w, Contained = new List<MaintenanceWindow>() }).ToList();
        }

        private static bool IsGroup(MaintenanceWindow w)
        {
            return w.ObjectKind == "group" || w.ObjectKind == "da";
        }

        /// <summary>The object's name, with its computer when it is an object on one ("SQL Agent on sql01").</summary>
        public static string Display(MaintenanceWindow w)
        {
            var hosted = !string.IsNullOrEmpty(w.HostComputer) && !IsGroup(w) && w.ObjectKind != "computer" && w.ObjectKind != "unix"
                && !string.Equals(w.HostComputer, w.ObjectName, StringComparison.OrdinalIgnoreCase);
            return hosted ? w.ObjectName + " on " + w.HostComputer : w.ObjectName;
        }

        /// <summary>Whole minutes the window has been in force: to its end, or to now while it is open.</summary>
        public static int ObservedMinutes(MaintenanceWindow w)
        {
            var now = DateTime.UtcNow;
            var until = w.EndUtc.HasValue && w.EndUtc.Value < now ? w.EndUtc.Value : now;
            return Math.Max(0, (int)Math.Round((until - w.StartUtc).TotalMinutes));
        }
    }
}
