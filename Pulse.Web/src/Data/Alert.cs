using System;
using System.Collections.Generic;

namespace Pulse.Data
{
    /// <summary>One SCOM alert in the cache (table Alerts); closed alerts have resolution state 255.</summary>
    public partial class Alert
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>0 information, 1 warning, 2 critical.</summary>
        public int Severity { get; set; }
        /// <summary>0 low, 1 medium, 2 high.</summary>
        public int Priority { get; set; }
        public int ResolutionState { get; set; }
        public bool IsMonitorAlert { get; set; }
        public string MonitoringObjectId { get; set; }
        public string MonitoringObjectName { get; set; }
        public string MonitoringObjectPath { get; set; }
        public string ComputerName { get; set; }
        public string ClassId { get; set; }
        public string ClassName { get; set; }
        /// <summary>The rule or monitor that raised the alert.</summary>
        public string RuleId { get; set; }
        public string ManagementPack { get; set; }
        public string Category { get; set; }
        public string Owner { get; set; }
        public string TicketId { get; set; }
        public int RepeatCount { get; set; }
        public DateTime RaisedUtc { get; set; }
        public DateTime? LastModifiedUtc { get; set; }
        public string LastModifiedBy { get; set; }
        public DateTime? ResolvedUtc { get; set; }
        public string ResolvedBy { get; set; }
        /// <summary>The alert context XML.</summary>
        public string Context { get; set; }
        /// <summary>Custom fields "1" to "10" that have a value.</summary>
        public Dictionary<string, string> CustomFields { get; set; }
        /// <summary>The queued action whose change is shown already but not yet applied in SCOM.</summary>
        public long? PendingActionId { get; set; }

        public bool IsOpen { get { return ResolutionState != AlertWriteRules.Closed; } }
    }

    /// <summary>One resolution-state change or comment in an alert's history.</summary>
    public partial class AlertHistoryEntry
    {
        public DateTime? TimeUtc { get; set; }
        public string ModifiedBy { get; set; }
        public string Comment { get; set; }
        public int? ResolutionState { get; set; }
    }

    /// <summary>What an alert list, count or facet asks for. Null members filter nothing; an empty list matches nothing.</summary>
    public partial class AlertQuery
    {
        /// <summary>"open" (the default), "closed" or "all".</summary>
        public string State { get; set; }
        public string Text { get; set; }
        public List<int> Severities { get; set; }
        public List<int> Priorities { get; set; }
        public List<int> ResolutionStates { get; set; }
        public bool? IsMonitorAlert { get; set; }
        public string ObjectId { get; set; }
        /// <summary>The host computer (or the object's path).</summary>
        public string Computer { get; set; }
        /// <summary>Alerts on members of this group.</summary>
        public string GroupId { get; set; }
        public string RuleId { get; set; }
        public string Owner { get; set; }
        public bool OnlyUnowned { get; set; }
        public DateTime? RaisedAfter { get; set; }
        public DateTime? RaisedBefore { get; set; }
        public string ClassId { get; set; }
        /// <summary>With ClassId: that class alone, not its derived classes.</summary>
        public bool ClassExact { get; set; }
        public string ClassName { get; set; }
        /// <summary>A LIKE pattern over the class name, escaped with Db.EscapeLike.</summary>
        public string ClassLike { get; set; }
        /// <summary>LIKE patterns over the class name (escaped with Db.EscapeLike); any one matches.</summary>
        public List<string> ClassLikes { get; set; }
        public string ManagementPack { get; set; }
        public bool HideMaintenance { get; set; }
        public ScopeFilter Scope { get; set; }
        /// <summary>score (default), newest, oldest, modified, closed, severity, repeat, name, object.</summary>
        public string Sort { get; set; }
        public int Limit { get; set; } = 200;
        public int Offset { get; set; }
    }

    /// <summary>One page of an alert search, with the counts of the whole filter.</summary>
    public partial class AlertPage
    {
        public List<Alert> Items { get; set; }
        public long Total { get; set; }
        public long Critical { get; set; }
        public long Warning { get; set; }
        public long Information { get; set; }
        /// <summary>Alerts still in resolution state New (0).</summary>
        public long New { get; set; }
    }

    /// <summary>A keyed count row: facets, rails, groupings and hourly series. Count2 is the critical share and
    /// Count3 the monitor share where a caller needs them.</summary>
    public partial class NameCount
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
        public int Count2 { get; set; }
        public int Count3 { get; set; }
    }

    /// <summary>Where the closed-alerts list resumes: the boundary row's closed and raised times and id.</summary>
    public partial class ClosedCursor
    {
        public string Closed { get; set; }
        public string Raised { get; set; }
        public string Id { get; set; }
    }
}
