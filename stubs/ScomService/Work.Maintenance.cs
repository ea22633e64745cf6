// Stand-in for the service's maintenance work: what SCOM does when asked to start or end maintenance mode on an object
// (and, recursively, on a group's members), and to save, enable, disable, stop, extend or delete one of its own
// maintenance schedules. The effect is written where the real service's sync would put it: ScomObject.InMaintenance,
// MaintenanceWindow rows and NativeSchedule rows.
using System;
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;

namespace Pulse.Stubs.ScomService
{
    public static partial class WorkQueue
    {
        private static readonly bool StartMaintenanceRegistered = On("StartMaintenance", item =>
        {
            var minutes = PulseJson.Int(item.Payload, "minutes", 60);
            var start = DateTime.UtcNow;
            // Any minute count is accepted here, including zero or a negative one. SCOM refuses a
            // maintenance window that ends less than five minutes after it starts.
            var end = start.AddMinutes(minutes);
            var targets = MaintenanceTargets(item);
            foreach (var id in targets)
            {
                Db.Execute("UPDATE ScomObject SET InMaintenance = 1, MaintenanceUntilUtc = ?2, MaintenanceActionId = NULL WHERE Id = ?1", id, end);
                // An object already in maintenance has its window moved, as SCOM updates the end of an active window.
                if (Db.Execute("UPDATE MaintenanceWindow SET EndUtc = ?2, Reason = ?3, Comment = ?4 WHERE ObjectId = ?1 AND (EndUtc IS NULL OR EndUtc > ?5)",
                        id, end, PulseJson.Str(item.Payload, "reason", "PlannedOther"), PulseJson.Str(item.Payload, "comment", ""), start) > 0) continue;
                Db.Execute("INSERT INTO MaintenanceWindow (ObjectId, ObjectName, ObjectKind, ClassDisplayName, HostComputer, StartUtc, EndUtc, Reason, Comment, User, Source, Recursive, Coverage) "
                    + "SELECT Id, DisplayName, Kind, ClassDisplayName, HostComputer, ?2, ?3, ?4, ?5, ?6, 'pulse', ?7, ?8 FROM ScomObject WHERE Id = ?1",
                    id, start, end, PulseJson.Str(item.Payload, "reason", "PlannedOther"), PulseJson.Str(item.Payload, "comment", ""),
                    RequestedBy(item), id == item.TargetId && PulseJson.Bool(item.Payload, "recursive", true),
                    id == item.TargetId && targets.Count > 1 ? (targets.Count - 1) + " of " + (targets.Count - 1) + " members" : "");
            }
            return item.TargetName + " is in maintenance mode until " + Db.Fmt(end) + (targets.Count > 1 ? " with " + (targets.Count - 1) + " members" : "") + ".";
        });

        private static readonly bool StopMaintenanceRegistered = On("StopMaintenance", item =>
        {
            var now = DateTime.UtcNow;
            foreach (var id in MaintenanceTargets(item))
            {
                Db.Execute("UPDATE ScomObject SET InMaintenance = 0, MaintenanceUntilUtc = NULL, MaintenanceActionId = NULL WHERE Id = ?1", id);
                Db.Execute("UPDATE MaintenanceWindow SET EndUtc = ?2 WHERE ObjectId = ?1 AND (EndUtc IS NULL OR EndUtc > ?2)", id, now);
            }
            return item.TargetName + " is out of maintenance mode.";
        });

        // The object, and a group's members when the request is recursive (SCOM's default).
        private static List<string> MaintenanceTargets(WorkItem item)
        {
            if (Db.ScalarLong("SELECT COUNT(*) FROM ScomObject WHERE Id = ?1", item.TargetId) == 0)
                throw new InvalidOperationException("SCOM has no object " + item.TargetId + ".");
            var ids = new List<string> { item.TargetId };
            if (PulseJson.Bool(item.Payload, "recursive", true))
                ids.AddRange(Db.Query("SELECT ObjectId FROM GroupMember WHERE GroupId = ?1", rd => Db.Str(rd, 0), item.TargetId));
            return ids.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string RequestedBy(WorkItem item)
        {
            return Db.ScalarString("SELECT RequestedBy FROM Actions WHERE Id = ?1", item.Id) ?? "";
        }

        private static readonly bool SaveScheduleRegistered = On("SaveNativeSchedule", item =>
        {
            var existing = MaintenanceRepository.GetNative(item.TargetId);
            if (item.TargetId.Length > 0 && existing == null) throw new InvalidOperationException("SCOM has no schedule " + item.TargetId + ".");
            var tz = ScheduleTimeZone.Resolve();
            var r = SchedulePreview.Compute(item.Payload, existing, tz, DateTime.UtcNow, 1);
            var id = existing != null ? existing.Id : System.Guid.NewGuid().ToString();
            var start = r.Timing.StartUtc == DateTime.MinValue ? existing.ActiveStartUtc : r.Timing.StartUtc;
            var targets = PulseJson.Array(item.Payload, "objectIds").Select(Convert.ToString).ToList();
            var names = string.Join(", ", targets.Select(t => Db.ScalarString("SELECT DisplayName FROM ScomObject WHERE Id = ?1", t) ?? t));
            var rule = PulseJson.Object(r.RecurrenceJson);
            Db.Execute("INSERT OR REPLACE INTO NativeSchedule (Id, Name, Enabled, Status, IsRecurring, DurationMinutes, Recursive, RecurrenceKind, RecurrenceEditable, "
                + "RecurrenceJson, RecurrenceText, Reason, Comment, User, TargetIds, TargetNames, LastRunUtc, NextRunUtc, EndUtc, ActiveStartUtc, ActiveEndUtc, LastModified) "
                + "VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, 1, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19, ?20, ?21)",
                id, PulseJson.Str(item.Payload, "name", ""), existing == null || existing.Enabled, existing != null ? existing.Status : "Waiting",
                PulseJson.Str(rule, "kind", "once") != "once", r.Timing.DurationMinutes, PulseJson.Bool(item.Payload, "recursive", true),
                PulseJson.Str(rule, "kind", "once"), r.RecurrenceJson, r.RecurrenceText, PulseJson.Str(item.Payload, "reason", "PlannedOther"),
                PulseJson.Str(item.Payload, "comment", ""), RequestedBy(item), PulseJson.Serialize(targets), names,
                existing != null ? existing.LastRunUtc : null, r.OccurrencesUtc.Count > 0 ? (DateTime?)r.OccurrencesUtc[0] : null,
                existing != null ? existing.EndUtc : null, start, r.Timing.SeriesEndUtc, DateTime.UtcNow);
            return "Schedule " + id + " saved: " + r.Sentence;
        });

        private static readonly bool ScheduleEnabledRegistered = On("SetNativeScheduleEnabled", item =>
        {
            var enabled = PulseJson.Bool(item.Payload, "enabled", false);
            ScheduleUpdate(item, "Enabled = ?2", enabled);
            return item.TargetName + (enabled ? " enabled." : " disabled.");
        });

        private static readonly bool DeleteScheduleRegistered = On("DeleteNativeSchedule", item =>
        {
            if (Db.Execute("DELETE FROM NativeSchedule WHERE Id = ?1", item.TargetId) == 0) throw new InvalidOperationException("SCOM has no schedule " + item.TargetId + ".");
            return item.TargetName + " deleted.";
        });

        private static readonly bool StopScheduleRegistered = On("StopNativeSchedule", item =>
        {
            ScheduleUpdate(item, "Status = 'Waiting', EndUtc = NULL, LastRunUtc = COALESCE(LastRunUtc, ?2)", DateTime.UtcNow);
            return "The running window of " + item.TargetName + " ended.";
        });

        private static readonly bool ExtendScheduleRegistered = On("ExtendNativeSchedule", item =>
        {
            var end = Db.Parse(PulseJson.Str(item.Payload, "endUtc", ""));
            ScheduleUpdate(item, "EndUtc = ?2", end);
            return "The running window of " + item.TargetName + " now ends " + Db.Fmt(end) + ".";
        });

        private static void ScheduleUpdate(WorkItem item, string set, object value)
        {
            if (Db.Execute("UPDATE NativeSchedule SET " + set + ", LastModified = ?3 WHERE Id = ?1", item.TargetId, value, DateTime.UtcNow) == 0)
                throw new InvalidOperationException("SCOM has no schedule " + item.TargetId + ".");
        }
    }
}
