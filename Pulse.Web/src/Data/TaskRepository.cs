using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>An agent task from the catalog (table Task), runnable on objects of its target class and the classes derived from it.</summary>
    public partial class TaskInfo
    {
        public string Id, Name, DisplayName, Description, TargetClassId, TargetClassName, ManagementPack, Category, ParametersJson;
    }

    /// <summary>One parameter of a task or workflow, as stored in ParametersJson (lower-case JSON names).</summary>
    public partial class TaskParam
    {
        public string name, type, defaultValue, description;
    }

    /// <summary>A task offered through an object hosted on a computer.</summary>
    public partial class HostedTask
    {
        public TaskInfo Task;
        public string ObjectId, ObjectName, ClassDisplayName;
    }

    /// <summary>A console task recorded in the snapshot for a class (table ConsoleTask); shown, never run.</summary>
    public partial class ConsoleTask
    {
        public string Id, Label, Description, ManagementPack, Category, Application;
    }

    /// <summary>One object's run of a task (table TaskRun). Status: Queued, Running, Succeeded, Failed.</summary>
    public partial class TaskRun
    {
        public long Id;
        public long? ActionId;
        public string TaskId, TaskName, ObjectId, ObjectName, BatchId, RequestedBy, ParametersJson, Status, Output, Error;
        public DateTime? RequestedUtc, StartedUtc, CompletedUtc;
    }

    public static partial class TaskRepository
    {
        private const string TaskColumns = "t.Id, t.Name, t.DisplayName, t.Description, t.TargetClassId, t.TargetClassName, t.ManagementPack, t.Category, t.ParametersJson";
        private const string RunColumns = "Id, ActionId, TaskId, TaskName, ObjectId, ObjectName, BatchId, RequestedBy, ParametersJson, Status, Output, Error, "
            + "RequestedUtc, StartedUtc, CompletedUtc";

        private static TaskInfo ReadTask(IDataRecord r)
        {
            return new TaskInfo
            {
                Id = Db.Str(r, 0), Name = Db.Str(r, 1), DisplayName = Db.Str(r, 2), Description = Db.Str(r, 3), TargetClassId = Db.Str(r, 4),
                TargetClassName = Db.Str(r, 5), ManagementPack = Db.Str(r, 6), Category = Db.Str(r, 7), ParametersJson = Db.Str(r, 8)
            };
        }

        private static TaskRun ReadRun(IDataRecord r)
        {
            return new TaskRun
            {
                Id = r.GetInt64(0), ActionId = r.IsDBNull(1) ? (long?)null : r.GetInt64(1), TaskId = Db.Str(r, 2), TaskName = Db.Str(r, 3),
                ObjectId = Db.Str(r, 4), ObjectName = Db.Str(r, 5), BatchId = Db.Str(r, 6), RequestedBy = Db.Str(r, 7),
                ParametersJson = Db.Str(r, 8), Status = Db.Str(r, 9), Output = Db.Str(r, 10), Error = Db.Str(r, 11),
                RequestedUtc = Db.Parse(Db.Str(r, 12)), StartedUtc = Db.Parse(Db.Str(r, 13)), CompletedUtc = Db.Parse(Db.Str(r, 14))
            };
        }

        // Each selected object with its class and every base class (ScomClass.BaseId), as chain(ObjectId, ClassId).
        private static string Chain(string objectFilter)
        {
            return "WITH RECURSIVE chain(ObjectId, ClassId, Depth) AS (SELECT Id, ClassId, 0 FROM ScomObject WHERE " + objectFilter
                + " UNION SELECT chain.ObjectId, c.BaseId, chain.Depth + 1 FROM ScomClass c JOIN chain ON c.Id = chain.ClassId "
                + "WHERE c.BaseId IS NOT NULL AND c.BaseId <> '' AND chain.Depth < 20) ";
        }

        private static string InList(int count, int first)
        {
            return "(" + string.Join(",", Enumerable.Range(first, Math.Max(count, 1)).Select(i => "?" + i)) + ")";
        }

        public static TaskInfo GetTask(string id)
        {
            return Db.Query("SELECT " + TaskColumns + " FROM Task t WHERE t.Id = ?1", ReadTask, id ?? "").FirstOrDefault();
        }

        /// <summary>The tasks that apply to at least one of the objects (their target class is the object's class or a base of it).</summary>
        public static List<TaskInfo> ForAllObjects(IEnumerable<string> objectIds)
        {
            var ids = (objectIds ?? new string[0]).Where(i => !string.IsNullOrEmpty(i)).Distinct().ToArray();
            if (ids.Length == 0) return new List<TaskInfo>();
            return Db.Query(Chain("Id IN " + InList(ids.Length, 1)) + "SELECT DISTINCT " + TaskColumns
                + " FROM Task t WHERE t.TargetClassId IN (SELECT ClassId FROM chain) ORDER BY t.DisplayName COLLATE NOCASE", ReadTask, ids.Cast<object>().ToArray());
        }

        /// <summary>Tasks of the objects hosted on a computer (not the computer itself), at most limit.</summary>
        public static List<HostedTask> ForHostedObjects(string hostComputer, int limit)
        {
            if (string.IsNullOrEmpty(hostComputer)) return new List<HostedTask>();
            return Db.Query(Chain("HostComputer = ?1 COLLATE NOCASE AND IsDeleted = 0 AND Kind NOT IN ('computer','unix')")
                + "SELECT DISTINCT " + TaskColumns + ", o.Id, o.DisplayName, o.ClassDisplayName FROM chain JOIN Task t ON t.TargetClassId = chain.ClassId "
                + "JOIN ScomObject o ON o.Id = chain.ObjectId ORDER BY o.DisplayName COLLATE NOCASE, t.DisplayName COLLATE NOCASE LIMIT ?2",
                r => new HostedTask { Task = ReadTask(r), ObjectId = Db.Str(r, 9), ObjectName = Db.Str(r, 10), ClassDisplayName = Db.Str(r, 11) },
                hostComputer, limit);
        }

        /// <summary>The console tasks recorded for the objects' classes and their bases.</summary>
        public static List<ConsoleTask> ConsoleTasksForObjects(List<string> objectIds)
        {
            var ids = (objectIds ?? new List<string>()).Where(i => !string.IsNullOrEmpty(i)).Distinct().ToArray();
            if (ids.Length == 0) return new List<ConsoleTask>();
            return Db.Query(Chain("Id IN " + InList(ids.Length, 1)) + "SELECT DISTINCT t.Id, t.Label, t.Description, t.ManagementPack, t.Category, t.Application "
                + "FROM ConsoleTask t WHERE t.TargetClassId IN (SELECT ClassId FROM chain) ORDER BY t.Label COLLATE NOCASE",
                r => new ConsoleTask { Id = Db.Str(r, 0), Label = Db.Str(r, 1), Description = Db.Str(r, 2), ManagementPack = Db.Str(r, 3),
                    Category = Db.Str(r, 4), Application = Db.Str(r, 5) }, ids.Cast<object>().ToArray());
        }

        /// <summary>Records one object's run of a task, Queued; returns its id.</summary>
        public static long CreateRun(string taskId, string taskName, string objectId, string objectName, string batchId, string requestedBy, string parametersJson)
        {
            using (var cn = Db.Open())
            {
                Db.Execute(cn, "INSERT INTO TaskRun (TaskId, TaskName, ObjectId, ObjectName, BatchId, RequestedBy, ParametersJson, Status, RequestedUtc) "
                    + "VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, 'Queued', ?8)", taskId, taskName, objectId, objectName, batchId, requestedBy, parametersJson, Db.Now());
                return Db.Query(cn, "SELECT last_insert_rowid()", r => r.GetInt64(0))[0];
            }
        }

        /// <summary>Ties runs to the queued action that carries them.</summary>
        public static void SetActionId(List<long> runIds, long actionId)
        {
            if (runIds == null || runIds.Count == 0) return;
            Db.Execute("UPDATE TaskRun SET ActionId = ?1 WHERE Id IN " + InList(runIds.Count, 2),
                new object[] { actionId }.Concat(runIds.Cast<object>()).ToArray());
        }

        public static TaskRun GetRun(long id)
        {
            return Db.Query("SELECT " + RunColumns + " FROM TaskRun WHERE Id = ?1", ReadRun, id).FirstOrDefault();
        }

        public static List<TaskRun> RunsForBatch(string batchId)
        {
            return Db.Query("SELECT " + RunColumns + " FROM TaskRun WHERE BatchId = ?1 ORDER BY Id", ReadRun, batchId ?? "");
        }

        /// <summary>An object's runs, newest first.</summary>
        public static List<TaskRun> RunsForObject(string objectId, int limit)
        {
            return Db.Query("SELECT " + RunColumns + " FROM TaskRun WHERE ObjectId = ?1 ORDER BY Id DESC LIMIT ?2", ReadRun, objectId ?? "", limit);
        }

        /// <summary>The runs on any of the objects, newest first.</summary>
        public static List<TaskRun> RunsForObjects(ICollection<string> objectIds)
        {
            var ids = (objectIds ?? new List<string>()).ToArray();
            if (ids.Length == 0) return new List<TaskRun>();
            return Db.Query("SELECT " + RunColumns + " FROM TaskRun WHERE ObjectId IN " + InList(ids.Length, 1) + " ORDER BY Id DESC", ReadRun, ids.Cast<object>().ToArray());
        }

        /// <summary>The newest runs, of one requester when requestedBy is given.</summary>
        public static List<TaskRun> RecentRuns(int limit, string requestedBy = null)
        {
            return Db.Query("SELECT " + RunColumns + " FROM TaskRun WHERE (?2 IS NULL OR RequestedBy = ?2 COLLATE NOCASE) ORDER BY Id DESC LIMIT ?1",
                ReadRun, limit, requestedBy);
        }
    }
}
