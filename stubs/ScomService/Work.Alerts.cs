// Stand-in for the service's alert work: what SCOM does when asked to change alerts (resolution state, owner, ticket,
// custom fields, comment). The effect is written where the real service's sync would put it: the Alerts row (the
// pending mark cleared), an AlertHistory row as SCOM records it, and one ActionItems row per alert. SCOM closes a
// monitor alert only when its monitor is healthy again, so a resolve fails on those.
using System;
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;

namespace Pulse.Stubs.ScomService
{
    public static partial class WorkQueue
    {
        private static readonly bool AlertsRegistered = RegisterAlerts();

        private static bool RegisterAlerts()
        {
            foreach (var type in new[] { "Acknowledge", "Resolve", "SetResolutionState", "AddComment", "SetOwner", "SetTicket", "SetCustomFields" })
                On(type, UpdateAlerts);
            return true;
        }

        private static string UpdateAlerts(WorkItem item)
        {
            var p = item.Payload;
            int? state = null;
            if (item.Type == "Acknowledge") state = SettingsRepository.GetInt("Alert.AckResolutionState", 249);
            else if (item.Type == "Resolve") state = 255;
            else if (item.Type == "SetResolutionState") state = PulseJson.Int(p, "state", -1);
            if (state.HasValue && (state < 0 || state > 255)) throw new InvalidOperationException("SCOM has no resolution state " + state + ".");
            var by = Db.ScalarString("SELECT RequestedBy FROM Actions WHERE Id = ?1", item.Id) ?? "";
            var comment = PulseJson.Str(p, "comment", "");
            var fields = p.ContainsKey("fields") ? PulseJson.Object(PulseJson.Serialize(p["fields"])) : null;
            int ok = 0, failed = 0;
            foreach (var id in PulseJson.Array(p, "ids").Select(x => Convert.ToString(x)))
            {
                var row = Db.Query("SELECT Name, IsMonitorAlert FROM Alerts WHERE Id = ?1", rd => new { Name = Db.Str(rd, 0), Monitor = rd.GetInt64(1) != 0 }, id).FirstOrDefault();
                string result;
                bool done = row != null && !(state == 255 && row.Monitor);
                if (row == null) result = "SCOM has no alert " + id + ".";
                else if (!done) result = "A monitor alert closes when its monitor is healthy again; reset the monitor's health instead.";
                else
                {
                    Db.Execute("UPDATE Alerts SET ResolutionState = COALESCE(?2, ResolutionState), Owner = COALESCE(?3, Owner), TicketId = COALESCE(?4, TicketId), "
                        + "ResolvedUtc = CASE WHEN ?2 = 255 THEN COALESCE(ResolvedUtc, ?5) ELSE ResolvedUtc END, ResolvedBy = CASE WHEN ?2 = 255 THEN ?6 ELSE ResolvedBy END, "
                        + "LastModifiedUtc = ?5, LastModifiedBy = ?6, PendingActionId = NULL WHERE Id = ?1",
                        id, state, p.ContainsKey("owner") ? PulseJson.Str(p, "owner", "") : null, p.ContainsKey("ticket") ? PulseJson.Str(p, "ticket", "") : null, Db.Now(), by);
                    foreach (var f in fields ?? new Dictionary<string, object>())
                        Db.Execute("UPDATE Alerts SET CustomFields = json_set(CASE WHEN json_valid(CustomFields) THEN CustomFields ELSE '{}' END, ?2, ?3) WHERE Id = ?1",
                            id, "$.\"" + f.Key + "\"", Convert.ToString(f.Value));
                    // SCOM's own history row replaces the one the web app wrote while the change was queued.
                    Db.Execute("DELETE FROM AlertHistory WHERE AlertId = ?1 AND IsLocal = 1", id);
                    if (state.HasValue || comment.Length > 0)
                        Db.Execute("INSERT INTO AlertHistory (AlertId, TimeUtc, ModifiedBy, Comment, ResolutionState, IsLocal) VALUES (?1, ?2, ?3, ?4, ?5, 0)",
                            id, Db.Now(), by, comment, state);
                    result = "Updated in SCOM.";
                }
                if (row != null && !done) Db.Execute("UPDATE Alerts SET PendingActionId = NULL WHERE Id = ?1", id);
                Db.Execute("INSERT INTO ActionItems (ActionId, TargetId, TargetName, Ok, Result) VALUES (?1, ?2, ?3, ?4, ?5)", item.Id, id, row == null ? "" : row.Name, done, result);
                if (done) ok++; else failed++;
            }
            if (ok == 0 && failed > 0) throw new InvalidOperationException("No alert was changed (" + failed + " refused by SCOM).");
            return ok + " alert(s) updated" + (failed > 0 ? ", " + failed + " refused" : "") + ".";
        }
    }
}
