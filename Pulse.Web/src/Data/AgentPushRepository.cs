using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>One agent job (push, repair, update, uninstall, assign or discover) and its progress, from its targets.
    /// The password of an explicit account never lives here: only the handle the credential pipe holds it under.</summary>
    public partial class AgentPushJob
    {
        /// <summary>
        /// Id, ActionId and the counters are filled only by ReadJob; Create ignores them and the
        /// status it is given.
        /// </summary>
        public long Id;
        public long? ActionId;
        public string Kind = "install", Status = "Queued", RequestedBy = "", Summary = "";
        public DateTime? RequestedUtc, StartedUtc, CompletedUtc;
        public string PrimaryServerId = "", PrimaryServerName = "", FailoverJson = "[]";
        public string AccountMode = "action", AccountUser = "", CredentialHandle = "", OptionsJson = "{}";
        public bool CancelRequested;
        public int Total, Succeeded, Failed, InProgress;

        /// <summary>The failover servers, id → name, in the order picked.</summary>
        public Dictionary<string, string> Failovers
        {
            get
            {
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Empty or unreadable JSON gives an empty map. Ids are compared ignoring case, so
                // a repeated id keeps the last name, and an entry without an id is stored under
                // "".
                foreach (var f in PulseJson.Deserialize<List<Dictionary<string, object>>>(FailoverJson) ?? new List<Dictionary<string, object>>())
                    d[PulseJson.Str(f, "id", "")] = PulseJson.Str(f, "name", "");
                return d;
            }
        }

        public Dictionary<string, object> Options
        {
            get { return PulseJson.Object(OptionsJson); }
        }

        /// <summary>The service has finished with the job: completed, failed or cancelled.</summary>
        public bool IsFinished
        {
            get { return AgentPushRepository.FinishedStates.Contains(Status); }
        }
    }

    /// <summary>One computer of an agent job. Preflight is what the check found (ok, invalid, managed, managementserver, pending);
    /// Stage is where the work is (Queued, Running, Succeeded, Failed, Skipped, Cancelled).</summary>
    public partial class AgentPushTarget
    {
        public long Id, JobId;
        public string Input = "", Name = "", Stage = "Queued", Preflight = "ok", Summary = "", Detail = "";
        public string ErrorCode = "", ErrorClass = "", NextAction = "";
        public int Percent;
        public DateTime? UpdatedUtc;

        public bool IsFinal
        {
            get { return AgentPushRepository.FinalStages.Contains(Stage); }
        }
    }

    public static partial class AgentPushRepository
    {
        /// <summary>
        /// Job statuses and target stages are separate sets. RequestCancel repeats FinishedStates
        /// in its SQL, so a change here must be made there too.
        /// </summary>
        internal static readonly HashSet<string> FinishedStates = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Completed", "Failed", "Cancelled" };
        internal static readonly HashSet<string> FinalStages = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Succeeded", "Failed", "Skipped", "Cancelled" };

        /// <summary>
        /// Column order must match the ordinals in ReadJob. The four counts come from the targets
        /// on every read; InProgress counts both Queued and Running targets.
        /// </summary>
        private const string JobColumns = "j.Id, j.ActionId, j.Kind, j.Status, j.RequestedBy, j.RequestedUtc, j.StartedUtc, j.CompletedUtc, j.PrimaryServerId, "
            + "j.PrimaryServerName, j.FailoverJson, j.AccountMode, j.AccountUser, j.CredentialHandle, j.OptionsJson, j.Summary, j.CancelRequested, "
            + "(SELECT COUNT(*) FROM AgentPushTarget t WHERE t.JobId = j.Id), "
            + "(SELECT COUNT(*) FROM AgentPushTarget t WHERE t.JobId = j.Id AND t.Stage = 'Succeeded'), "
            + "(SELECT COUNT(*) FROM AgentPushTarget t WHERE t.JobId = j.Id AND t.Stage = 'Failed'), "
            + "(SELECT COUNT(*) FROM AgentPushTarget t WHERE t.JobId = j.Id AND t.Stage IN ('Queued', 'Running'))";

        private static AgentPushJob ReadJob(IDataRecord r)
        {
            return new AgentPushJob
            {
                Id = r.GetInt64(0), ActionId = r.IsDBNull(1) ? (long?)null : r.GetInt64(1), Kind = Db.Str(r, 2), Status = Db.Str(r, 3),
                RequestedBy = Db.Str(r, 4), RequestedUtc = Db.Parse(Db.Str(r, 5)), StartedUtc = Db.Parse(Db.Str(r, 6)), CompletedUtc = Db.Parse(Db.Str(r, 7)),
                PrimaryServerId = Db.Str(r, 8), PrimaryServerName = Db.Str(r, 9), FailoverJson = Db.Str(r, 10), AccountMode = Db.Str(r, 11),
                AccountUser = Db.Str(r, 12), CredentialHandle = Db.Str(r, 13), OptionsJson = Db.Str(r, 14), Summary = Db.Str(r, 15),
                CancelRequested = AdminRepository.Int(r, 16) != 0, Total = AdminRepository.Int(r, 17), Succeeded = AdminRepository.Int(r, 18),
                Failed = AdminRepository.Int(r, 19), InProgress = AdminRepository.Int(r, 20)
            };
        }

        /// <summary>Records a job and its targets in one transaction; returns the job id.</summary>
        public static long Create(AgentPushJob job, List<AgentPushTarget> targets)
        {
            using (var cn = Db.Open())
            using (var tx = cn.BeginTransaction())
            {
                // A new job always starts Queued with no start or end time, whatever job.Status
                // holds; ActionId is set later through BindAction.
                Db.Execute(cn, "INSERT INTO AgentPushJob (Kind, Status, RequestedBy, RequestedUtc, PrimaryServerId, PrimaryServerName, FailoverJson, "
                    + "AccountMode, AccountUser, CredentialHandle, OptionsJson) VALUES (?1, 'Queued', ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10)",
                    job.Kind, job.RequestedBy ?? "", Db.Now(), job.PrimaryServerId ?? "", job.PrimaryServerName ?? "", job.FailoverJson ?? "[]",
                    job.AccountMode ?? "action", job.AccountUser ?? "", job.CredentialHandle ?? "", job.OptionsJson ?? "{}");
                // This must run before the target inserts, because each insert moves
                // last_insert_rowid on this connection.
                long id = Db.Query(cn, "SELECT last_insert_rowid()", r => r.GetInt64(0))[0];
                // Null targets record a job with no targets. If any insert throws, the transaction
                // is disposed without Commit, so no job is left without its targets.
                foreach (var t in targets ?? new List<AgentPushTarget>())
                    Db.Execute(cn, "INSERT INTO AgentPushTarget (JobId, Input, Name, Stage, Preflight, Summary, Detail, ErrorCode, ErrorClass, NextAction, UpdatedUtc) "
                        + "VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11)",
                        id, t.Input ?? "", t.Name ?? "", t.Stage ?? "Queued", t.Preflight ?? "ok", t.Summary ?? "", t.Detail ?? "",
                        t.ErrorCode ?? "", t.ErrorClass ?? "", t.NextAction ?? "", Db.Now());
                tx.Commit();
                return id;
            }
        }

        public static void BindAction(long jobId, long actionId)
        {
            Db.Execute("UPDATE AgentPushJob SET ActionId = ?2 WHERE Id = ?1", jobId, actionId);
        }

        public static AgentPushJob Get(long id)
        {
            return Db.Query("SELECT " + JobColumns + " FROM AgentPushJob j WHERE j.Id = ?1", ReadJob, id).FirstOrDefault();
        }

        /// <summary>The newest jobs first.</summary>
        public static List<AgentPushJob> Recent(int limit)
        {
            // A negative limit becomes 0 and returns an empty list.
            return Db.Query("SELECT " + JobColumns + " FROM AgentPushJob j ORDER BY j.Id DESC LIMIT ?1", ReadJob, Math.Max(0, limit));
        }

        public static List<AgentPushTarget> Targets(long jobId)
        {
            // Ordering by Id gives the targets in the order Create inserted them.
            return Db.Query("SELECT Id, JobId, Input, Name, Stage, Percent, Preflight, Summary, Detail, ErrorCode, ErrorClass, NextAction, UpdatedUtc "
                + "FROM AgentPushTarget WHERE JobId = ?1 ORDER BY Id", r => new AgentPushTarget
                {
                    Id = r.GetInt64(0), JobId = r.GetInt64(1), Input = Db.Str(r, 2), Name = Db.Str(r, 3), Stage = Db.Str(r, 4),
                    Percent = AdminRepository.Int(r, 5), Preflight = Db.Str(r, 6), Summary = Db.Str(r, 7), Detail = Db.Str(r, 8),
                    ErrorCode = Db.Str(r, 9), ErrorClass = Db.Str(r, 10), NextAction = Db.Str(r, 11), UpdatedUtc = Db.Parse(Db.Str(r, 12))
                }, jobId);
        }

        /// <summary>Asks the service to stop the job; false when it has already finished or a cancel is already asked.</summary>
        public static bool RequestCancel(long id)
        {
            // The guarded update lets only one caller flip the flag. An unknown id also returns
            // false.
            return Db.Execute("UPDATE AgentPushJob SET CancelRequested = 1 WHERE Id = ?1 AND CancelRequested = 0 AND Status NOT IN ('Completed', 'Failed', 'Cancelled')", id) > 0;
        }
    }
}
