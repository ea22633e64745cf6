using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>One monitored object as the service mirrors it from SCOM (table ScomObject).
    /// Health: 0 unmonitored, 1 healthy, 2 warning, 3 critical.</summary>
    public partial class ScomObject
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string ClassId { get; set; }
        public string ClassName { get; set; }
        public string ClassDisplayName { get; set; }
        /// <summary>"computer", "unix", "group", "da" or "object".</summary>
        public string Kind { get; set; }
        /// <summary>SCOM's path: the hosting chain, e.g. "SQL01.contoso.com;MSSQLSERVER".</summary>
        public string Path { get; set; }
        /// <summary>The computer the object is hosted on (its own name for a computer).</summary>
        public string HostComputer { get; set; }
        public int HealthState { get; set; }
        public bool IsAvailable { get; set; }
        public bool InMaintenance { get; set; }
        public DateTime? MaintenanceUntilUtc { get; set; }
        public bool IsDeleted { get; set; }
        public bool AgentManaged { get; set; }
        /// <summary>A group whose membership sync is switched off.</summary>
        public bool Disabled { get; set; }
        public int TotalAlerts { get; set; }
        public int TotalCritical { get; set; }
        public DateTime? LastModifiedUtc { get; set; }

        /// <summary>The columns <see cref="Read"/> expects, in order, over ScomObject aliased o.</summary>
        public const string Columns = "o.Id, o.Name, o.DisplayName, o.ClassId, o.ClassName, o.ClassDisplayName, o.Kind, o.Path, o.HostComputer, "
            + "o.HealthState, o.IsAvailable, o.InMaintenance, o.MaintenanceUntilUtc, o.IsDeleted, o.AgentManaged, o.Disabled, "
            + "o.TotalAlerts, o.TotalCritical, o.LastModifiedUtc";

        public static ScomObject Read(IDataRecord rd)
        {
            return new ScomObject
            {
                Id = Db.Str(rd, 0), Name = Db.Str(rd, 1), DisplayName = Db.Str(rd, 2), ClassId = Db.Str(rd, 3),
                ClassName = Db.Str(rd, 4), ClassDisplayName = Db.Str(rd, 5), Kind = Db.Str(rd, 6), Path = Db.Str(rd, 7),
                HostComputer = Db.Str(rd, 8), HealthState = rd.IsDBNull(9) ? 0 : Convert.ToInt32(rd.GetValue(9)),
                IsAvailable = Flag(rd, 10), InMaintenance = Flag(rd, 11), MaintenanceUntilUtc = Db.Parse(Db.Str(rd, 12)),
                IsDeleted = Flag(rd, 13), AgentManaged = Flag(rd, 14), Disabled = Flag(rd, 15),
                TotalAlerts = rd.IsDBNull(16) ? 0 : Convert.ToInt32(rd.GetValue(16)),
                TotalCritical = rd.IsDBNull(17) ? 0 : Convert.ToInt32(rd.GetValue(17)),
                LastModifiedUtc = Db.Parse(Db.Str(rd, 18))
            };
        }

        public static bool Flag(IDataRecord rd, int i)
        {
            return !rd.IsDBNull(i) && Convert.ToInt64(rd.GetValue(i)) != 0;
        }

        /// <summary>A path for display: its segments joined with " › ", repeats of the previous segment dropped
        /// ("SQL01;SQL01;MSSQLSERVER" reads "SQL01 › MSSQLSERVER").</summary>
        public static string CollapsePath(string path)
        {
            var parts = new List<string>();
            foreach (var p in (path ?? "").Split(';').Select(x => x.Trim()).Where(x => x.Length > 0))
                if (parts.Count == 0 || !parts[parts.Count - 1].Equals(p, StringComparison.OrdinalIgnoreCase)) parts.Add(p);
            return string.Join(" › ", parts);
        }
    }

    /// <summary>The filter of an object search (<see cref="ObjectRepository.Search"/>). Blank members do not filter.</summary>
    public partial class ObjectQuery
    {
        /// <summary>Words matched against name, display name, path and class.</summary>
        public string Text { get; set; }
        public string Kind { get; set; }
        public List<string> Kinds { get; set; }
        /// <summary>A class name: the class and its derived classes unless <see cref="ClassExact"/>.</summary>
        public string ClassName { get; set; }
        public string ClassId { get; set; }
        public bool ClassExact { get; set; }
        /// <summary>A LIKE pattern on the class name (escaped with \).</summary>
        public string ClassLike { get; set; }
        public string GroupId { get; set; }
        public List<int> HealthStates { get; set; }
        public bool OnlyUnhealthy { get; set; }
        public bool OnlyInMaintenance { get; set; }
        public bool HideMaintenance { get; set; }
        /// <summary>With it, objects of classes outside Object.TrackedClasses that the service fetched on demand show too.</summary>
        public bool IncludeUntracked { get; set; }
        public bool AgentManaged { get; set; }
        /// <summary>"health" (worst first), "name", "class" or "alerts".</summary>
        public string Sort { get; set; } = "health";
        public int Limit { get; set; } = 200;
        public int Offset { get; set; }
        public ScopeFilter Scope { get; set; }
    }

    /// <summary>Health counts of a set of objects (a kind, a class, a group); Key/Kind/TargetId say which.</summary>
    public partial class HealthSummary
    {
        public string Key { get; set; }
        public string Label { get; set; }
        /// <summary>"kind", "class", "prefix" or "group".</summary>
        public string Kind { get; set; }
        public string TargetId { get; set; }
        public int Total { get; set; }
        public int Healthy { get; set; }
        public int Warning { get; set; }
        public int Critical { get; set; }
        public int Unmonitored { get; set; }
        public int InMaintenance { get; set; }
    }

    /// <summary>One health state change of an object or of one of its monitors (table StateChange).</summary>
    public partial class StateChange
    {
        public long Id { get; set; }
        public string ObjectId { get; set; }
        public string ObjectName { get; set; }
        public string MonitorId { get; set; }
        public string MonitorName { get; set; }
        public int OldState { get; set; }
        public int NewState { get; set; }
        public string OldOperationalState { get; set; }
        public string NewOperationalState { get; set; }
        public DateTime TimeUtc { get; set; }
        /// <summary>The monitor's context XML at the change.</summary>
        public string Context { get; set; }

        public const string Columns = "c.Id, c.ObjectId, c.ObjectName, c.MonitorId, c.MonitorName, c.OldState, c.NewState, "
            + "c.OldOperationalState, c.NewOperationalState, c.TimeUtc, c.Context";

        public static StateChange Read(IDataRecord rd)
        {
            return new StateChange
            {
                Id = rd.GetInt64(0), ObjectId = Db.Str(rd, 1), ObjectName = Db.Str(rd, 2), MonitorId = Db.Str(rd, 3),
                MonitorName = Db.Str(rd, 4), OldState = rd.IsDBNull(5) ? 0 : Convert.ToInt32(rd.GetValue(5)),
                NewState = rd.IsDBNull(6) ? 0 : Convert.ToInt32(rd.GetValue(6)), OldOperationalState = Db.Str(rd, 7),
                NewOperationalState = Db.Str(rd, 8), TimeUtc = Db.Parse(Db.Str(rd, 9)) ?? DateTime.MinValue, Context = Db.Str(rd, 10)
            };
        }
    }

    /// <summary>One relationship edge between two objects (table ObjectRelation), e.g. "Hosts", "Contains".</summary>
    public partial class ObjectRelation
    {
        public string SourceId { get; set; }
        public string TargetId { get; set; }
        public string Kind { get; set; }
    }
}
