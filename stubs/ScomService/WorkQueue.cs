// Stand-in for the service's work loop: takes the Actions the web app queued (Status 'Queued'), marks them Running,
// then Done with the handler's result text (or Failed with its error), as the web app reads a finished item. A type
// without a handler ends Failed: the stand-in does not pretend to have done work it cannot do.
// Areas add handlers for their action types, and polls for settings handshakes, in Work.<Area>.cs files:
//     private static readonly bool MaintenanceRegistered = On("StartMaintenance", item => { ...; return "result"; });
using System;
using System.Collections.Generic;
using Pulse.Data;

namespace Pulse.Stubs.ScomService
{
    public sealed class WorkItem
    {
        public long Id;
        public string Type, TargetId, TargetName, PayloadJson;
        public Dictionary<string, object> Payload;
    }

    public static partial class WorkQueue
    {
        private static Dictionary<string, Func<WorkItem, string>> _handlers;
        private static List<Action> _polls;
        private static Dictionary<string, Func<WorkItem, string>> Handlers => _handlers ?? (_handlers = new Dictionary<string, Func<WorkItem, string>>(StringComparer.OrdinalIgnoreCase));
        private static List<Action> Polls => _polls ?? (_polls = new List<Action>());

        private static bool On(string type, Func<WorkItem, string> handler) { Handlers[type] = handler; return true; }
        private static bool Poll(Action poll) { Polls.Add(poll); return true; }

        /// <summary>Carries out every queued item and runs the polls; returns how many items it completed.</summary>
        public static int RunOnce()
        {
            foreach (var poll in Polls) poll();
            var queued = Db.Query("SELECT Id, Type, TargetId, TargetName, Payload FROM Actions WHERE Status = 'Queued' ORDER BY Id",
                rd => new WorkItem { Id = rd.GetInt64(0), Type = Db.Str(rd, 1), TargetId = Db.Str(rd, 2), TargetName = Db.Str(rd, 3), PayloadJson = Db.Str(rd, 4) });
            int done = 0;
            foreach (var item in queued)
            {
                if (Db.Execute("UPDATE Actions SET Status = 'Running', StartedUtc = ?2 WHERE Id = ?1 AND Status = 'Queued'", item.Id, Db.Now()) == 0) continue;
                item.Payload = PulseJson.Object(item.PayloadJson);
                string status = "Done", result;
                try
                {
                    Func<WorkItem, string> handler;
                    if (!Handlers.TryGetValue(item.Type, out handler))
                        throw new InvalidOperationException("The SCOM service stand-in does not carry out " + item.Type + " work.");
                    result = handler(item);
                }
                catch (Exception ex)
                {
                    status = "Failed";
                    result = ex.Message;
                }
                Db.Execute("UPDATE Actions SET Status = ?2, Result = ?3, CompletedUtc = ?4 WHERE Id = ?1", item.Id, status, result, Db.Now());
                done++;
            }
            return done;
        }
    }
}
