using System;
using System.Collections.Generic;
using Pulse.Data;

namespace Pulse.Web.Models
{
    /// <summary>The wire shape of one alert in a list or on its page; isNew marks alerts raised since the viewer's last visit.</summary>
    public class AlertVm
    {
        public string id, name, objectId, objectName, path, computer, classId, className, ruleId, mp, owner, ticket;
        public string raised, modified, modifiedBy, resolved, resolvedBy, ago;
        public int severity, priority, state, repeat;
        public bool monitor, open, isNew;
        public long? pending;

        /// <summary>
        /// With no lastVisit no alert is marked new, and one raised exactly at lastVisit is not new
        /// either. ago is worked out from the same formatted text as raised, so the two always
        /// agree.
        /// </summary>
        public static AlertVm From(Alert a, DateTime? lastVisit)
        {
            return new AlertVm
            {
                id = a.Id, name = a.Name, objectId = a.MonitoringObjectId, objectName = a.MonitoringObjectName, path = a.MonitoringObjectPath,
                computer = a.ComputerName, classId = a.ClassId, className = a.ClassName, ruleId = a.RuleId, mp = a.ManagementPack,
                owner = a.Owner, ticket = a.TicketId, raised = Db.Fmt(a.RaisedUtc), modified = Db.Fmt(a.LastModifiedUtc), modifiedBy = a.LastModifiedBy,
                resolved = Db.Fmt(a.ResolvedUtc), resolvedBy = a.ResolvedBy, ago = Db.Ago(Db.Fmt(a.RaisedUtc)),
                severity = a.Severity, priority = a.Priority, state = a.ResolutionState, repeat = a.RepeatCount,
                monitor = a.IsMonitorAlert, open = a.IsOpen, isNew = lastVisit.HasValue && a.RaisedUtc > lastVisit.Value,
                pending = a.PendingActionId
            };
        }
    }
}
