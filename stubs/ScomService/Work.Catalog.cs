// Stand-in for the service's catalog work: what SCOM does when asked to run an agent task on objects, to create,
// change, suspend or delete an override, to save a watcher, and to create, change, enable or delete a notification
// subscription. The effect is written where the real service's sync would put it: TaskRun, Override, Watcher,
// NotificationSubscription and NotificationSubscriber rows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Pulse.Data;

namespace Pulse.Stubs.ScomService
{
    public static partial class WorkQueue
    {
        // Each target's run gets its output; the account is the one named in the payload (never its password).
        private static readonly bool RunTaskRegistered = On("RunTask", item =>
        {
            var task = TaskRepository.GetTask(PulseJson.Str(item.Payload, "taskId", ""));
            if (task == null) throw new InvalidOperationException("SCOM has no task " + PulseJson.Str(item.Payload, "taskId", "") + ".");
            var account = "the predefined Run As account";
            if (PulseJson.Str(item.Payload, "accountMode", "") == "explicit")
            {
                // The password was deposited over the credential pipe under the handle; it is taken once and never kept.
                if (CredentialPipeEnd.Take(PulseJson.Str(item.Payload, "credentialHandle", "")) == null)
                {
                    Db.Execute("UPDATE TaskRun SET Status = 'Failed', Error = ?2, CompletedUtc = ?3 WHERE BatchId = ?1",
                        PulseJson.Str(item.Payload, "batchId", ""), "The task credentials expired before the task ran. Run it again and re-enter the password.", Db.Now());
                    throw new InvalidOperationException("The task credentials expired before the task ran.");
                }
                account = PulseJson.Str(item.Payload, "account", "");
            }
            var parameters = item.Payload.ContainsKey("parameters") ? item.Payload["parameters"] as Dictionary<string, object> : null;
            var runs = TaskRepository.RunsForBatch(PulseJson.Str(item.Payload, "batchId", ""));
            // Every target is marked Succeeded with a composed output and nothing runs anywhere.
            // In SCOM a task runs on each target's agent, and each run can fail or time out on its
            // own.
            foreach (var run in runs)
            {
                var output = task.DisplayName + " ran on " + run.ObjectName + " as " + account
                    + (parameters != null && parameters.Count > 0 ? " with " + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)) : "") + ".";
                Db.Execute("UPDATE TaskRun SET Status = 'Succeeded', Output = ?2, StartedUtc = ?3, CompletedUtc = ?3 WHERE Id = ?1", run.Id, output, Db.Now());
            }
            return task.DisplayName + " ran on " + runs.Count + " target(s).";
        });

        private static readonly bool CreateOverrideRegistered = On("CreateOverride", item =>
        {
            var p = item.Payload;
            var wf = CatalogRepository.GetWorkflow(PulseJson.Str(p, "workflowId", ""));
            if (wf == null) throw new InvalidOperationException("SCOM has no workflow " + PulseJson.Str(p, "workflowId", "") + ".");
            var kind = PulseJson.Str(p, "contextKind", "class");
            var contextId = kind == "class" && PulseJson.Str(p, "contextId", "").Length == 0 ? wf.ClassId : PulseJson.Str(p, "contextId", "");
            var contextName = kind == "class"
                ? Db.ScalarString("SELECT COALESCE(NULLIF(DisplayName,''), Name) FROM ScomClass WHERE Id = ?1", contextId)
                : Db.ScalarString("SELECT DisplayName FROM ScomObject WHERE Id = ?1", contextId);
            var mp = PulseJson.Str(p, "destinationMp", "");
            if (mp.Length == 0) mp = SettingsRepository.Get("Overrides.ManagementPack", "SCOMPulse.Overrides");
            var id = System.Guid.NewGuid().ToString();
            // The destination pack is used by name with no check that it exists or is unsealed.
            // SCOM accepts an override only in an unsealed management pack.
            Db.Execute("INSERT INTO Override (Id, DisplayName, WorkflowId, WorkflowName, WorkflowType, Property, Value, ContextKind, ContextId, ContextName, "
                + "ManagementPack, MpName, Description, Enabled, Enforced, LastModified) VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, "
                + "COALESCE((SELECT NULLIF(DisplayName,'') FROM ManagementPack WHERE Name = ?11), ?11), ?11, ?12, 1, ?13, ?14)",
                id, PulseJson.Str(p, "name", ""), wf.Id, wf.Name, wf.Type, PulseJson.Str(p, "property", "Enabled"), PulseJson.Str(p, "value", ""),
                kind, contextId ?? "", contextName ?? "", mp, PulseJson.Str(p, "description", ""), PulseJson.Bool(p, "enforced", false), Db.Now());
            return "Override on " + wf.Name + " written to " + mp + ".";
        });

        private static readonly bool SetOverrideEnabledRegistered = On("SetOverrideEnabled", item =>
        {
            var enable = PulseJson.Bool(item.Payload, "enable", false);
            if (Db.Execute("UPDATE Override SET Enabled = ?2, LastModified = ?3 WHERE Id = ?1", item.TargetId, enable, Db.Now()) == 0)
                throw new InvalidOperationException("SCOM has no override " + item.TargetId + ".");
            return item.TargetName + (enable ? " restored." : " suspended.");
        });

        private static readonly bool DeleteOverrideRegistered = On("DeleteOverride", item =>
        {
            if (Db.Execute("DELETE FROM Override WHERE Id = ?1", item.TargetId) == 0)
                throw new InvalidOperationException("SCOM has no override " + item.TargetId + ".");
            return item.TargetName + " deleted.";
        });

        private static readonly bool UpdateOverrideRegistered = On("UpdateOverride", item =>
        {
            var p = item.Payload;
            if (Db.ScalarLong("SELECT COUNT(*) FROM Override WHERE Id = ?1", item.TargetId) == 0)
                throw new InvalidOperationException("SCOM has no override " + item.TargetId + ".");
            foreach (var f in new[] { "value", "name", "description", "enforced" }.Where(p.ContainsKey))
            {
                var column = f == "name" ? "DisplayName" : f == "value" ? "Value" : f == "description" ? "Description" : "Enforced";
                Db.Execute("UPDATE Override SET " + column + " = ?2, LastModified = ?3 WHERE Id = ?1", item.TargetId,
                    f == "enforced" ? (object)PulseJson.Bool(p, f, false) : PulseJson.Str(p, f, ""), Db.Now());
            }
            return item.TargetName + " updated.";
        });

        private static readonly bool SaveWatcherRegistered = On("SaveWatcher", item =>
        {
            var p = item.Payload;
            var kind = PulseJson.Str(p, "kind", "");
            var name = PulseJson.Str(p, "name", "");
            var className = "SCOMPulse.Watcher." + kind + "." + new string(name.Where(char.IsLetterOrDigit).ToArray());
            var mode = PulseJson.Str(p, "targetMode", "");
            var config = PulseJson.Serialize(new
            {
                url = PulseJson.Str(p, "url", ""), word = PulseJson.Str(p, "word", ""), host = PulseJson.Str(p, "host", ""), port = PulseJson.Int(p, "port", 0),
                serviceName = PulseJson.Str(p, "serviceName", ""), ignoreDisabled = PulseJson.Bool(p, "ignoreDisabled", true),
                intervalSeconds = PulseJson.Int(p, "intervalSeconds", 0), timeoutSeconds = PulseJson.Int(p, "timeoutSeconds", 0)
            });
            var mp = PulseJson.Str(p, "destinationMp", "");
            Db.Execute("INSERT OR REPLACE INTO Watcher (Id, Kind, Name, WatcherName, DestinationMp, ClassName, TargetMode, TargetName, ConfigJson, CreatedBy, CreatedUtc) "
                + "VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11)", className, kind, name, PulseJson.Str(p, "bag", ""),
                mp.Length > 0 ? mp : SettingsRepository.Get("Overrides.ManagementPack", "SCOMPulse.Overrides"), className, mode,
                mode == "group" ? PulseJson.Str(p, "groupName", "") : "", config, RequestedBy(item), Db.Now());
            return "Watcher " + name + " saved as " + className + ".";
        });

        private static readonly bool CreateSubscriptionRegistered = On("CreateSubscription", item =>
        {
            var id = System.Guid.NewGuid().ToString();
            Db.Execute("INSERT INTO NotificationSubscription (Id, Name, DisplayName, Enabled, LastModified) VALUES (?1, ?2, ?2, 1, ?3)",
                id, PulseJson.Str(item.Payload, "name", ""), Db.Now());
            WriteSubscription(id, item.Payload);
            return "Subscription " + PulseJson.Str(item.Payload, "name", "") + " created.";
        });

        private static readonly bool UpdateSubscriptionRegistered = On("UpdateSubscription", item =>
        {
            if (SubscriptionRepository.Get(item.TargetId) == null) throw new InvalidOperationException("SCOM has no subscription " + item.TargetId + ".");
            WriteSubscription(item.TargetId, item.Payload);
            return item.TargetName + " updated.";
        });

        private static readonly bool SetSubscriptionEnabledRegistered = On("SetSubscriptionEnabled", item =>
        {
            var enabled = PulseJson.Bool(item.Payload, "enabled", false);
            if (Db.Execute("UPDATE NotificationSubscription SET Enabled = ?2, LastModified = ?3 WHERE Id = ?1", item.TargetId, enabled, Db.Now()) == 0)
                throw new InvalidOperationException("SCOM has no subscription " + item.TargetId + ".");
            return item.TargetName + (enabled ? " enabled." : " disabled.");
        });

        private static readonly bool DeleteSubscriptionRegistered = On("DeleteSubscription", item =>
        {
            if (Db.Execute("DELETE FROM NotificationSubscription WHERE Id = ?1", item.TargetId) == 0)
                throw new InvalidOperationException("SCOM has no subscription " + item.TargetId + ".");
            return item.TargetName + " deleted.";
        });

        // Writes the fields a create or update carries: names, channels, subscribers (creating the caller's own subscriber
        // record from a typed address), groups, classes and the alert criteria SCOM keeps as an expression.
        private static void WriteSubscription(string id, Dictionary<string, object> p)
        {
            var own = p.ContainsKey("ownSubscriber") ? p["ownSubscriber"] as Dictionary<string, object> : null;
            var recipientIds = CatalogIds(p, "recipientIds");
            if (own != null)
            {
                var name = PulseJson.Str(own, "name", "");
                var address = PulseJson.Str(own, "address", "");
                var existing = Db.ScalarString("SELECT Id FROM NotificationSubscriber WHERE Name = ?1 COLLATE NOCASE AND Devices = ?2", name, address);
                if (existing == null)
                {
                    existing = System.Guid.NewGuid().ToString();
                    Db.Execute("INSERT INTO NotificationSubscriber (Id, Name, Devices, ScheduleSummary) VALUES (?1, ?2, ?3, 'Always')", existing, name, address);
                }
                recipientIds.Add(existing);
            }
            var set = new Dictionary<string, object>();
            if (p.ContainsKey("name")) { set["Name"] = PulseJson.Str(p, "name", ""); set["DisplayName"] = set["Name"]; }
            if (p.ContainsKey("description")) set["Description"] = PulseJson.Str(p, "description", "");
            if (p.ContainsKey("channelIds"))
            {
                var ids = CatalogIds(p, "channelIds");
                set["ChannelIds"] = string.Join(",", ids);
                set["Channels"] = string.Join(",", ids.Select(c => Db.ScalarString("SELECT DisplayName FROM NotificationChannel WHERE Id = ?1", c) ?? c));
            }
            if (p.ContainsKey("recipientIds") || own != null)
            {
                set["RecipientIds"] = string.Join(",", recipientIds.Distinct(StringComparer.OrdinalIgnoreCase));
                set["Recipients"] = string.Join(", ", recipientIds.Distinct(StringComparer.OrdinalIgnoreCase).Select(r =>
                    Db.Query("SELECT Name, Devices FROM NotificationSubscriber WHERE Id = ?1", rd => Db.Str(rd, 0) + " <" + Db.Str(rd, 1) + ">", r).FirstOrDefault() ?? r));
            }
            if (p.ContainsKey("groupIds")) set["Groups"] = string.Join(",", CatalogIds(p, "groupIds"));
            if (p.ContainsKey("classIds")) set["Classes"] = string.Join(",", CatalogIds(p, "classIds"));
            if (new[] { "severities", "priorities", "newOnly", "nameContains", "workflowIds", "customFields" }.Any(p.ContainsKey))
                set["Criteria"] = CriteriaXml(p);
            set["LastModified"] = Db.Now();
            var columns = set.Keys.ToList();
            Db.Execute("UPDATE NotificationSubscription SET " + string.Join(", ", columns.Select((c, i) => c + " = ?" + (i + 2))) + " WHERE Id = ?1",
                new object[] { id }.Concat(columns.Select(c => set[c])).ToArray());
        }

        private static List<string> CatalogIds(Dictionary<string, object> p, string key)
        {
            return PulseJson.Array(p, key).Where(o => o != null).Select(o => o.ToString()).Where(s => s.Length > 0).ToList();
        }

        // The alert criteria as SCOM stores them: an And of Or groups of simple expressions.
        private static string CriteriaXml(Dictionary<string, object> p)
        {
            Func<string, string, string, string> expr = (prop, op, value) => "<SimpleExpression><ValueExpression><Property>" + prop + "</Property></ValueExpression><Operator>"
                + op + "</Operator><ValueExpression><Value>" + SecurityElement.Escape(value) + "</Value></ValueExpression></SimpleExpression>";
            Func<IEnumerable<string>, string> or = parts => { var l = parts.ToList(); return l.Count == 0 ? "" : l.Count == 1 ? "<Expression>" + l[0] + "</Expression>"
                : "<Expression><Or>" + string.Join("", l.Select(x => "<Expression>" + x + "</Expression>")) + "</Or></Expression>"; };
            var groups = new List<string>
            {
                or(CatalogIds(p, "severities").Select(s => expr("Severity", "Equal", s))),
                or(CatalogIds(p, "priorities").Select(s => expr("Priority", "Equal", s))),
                PulseJson.Bool(p, "newOnly", false) ? or(new[] { expr("ResolutionState", "Equal", "0") }) : "",
                PulseJson.Str(p, "nameContains", "").Length > 0 ? or(new[] { expr("AlertName", "Like", "%" + PulseJson.Str(p, "nameContains", "") + "%") }) : "",
                or(CatalogIds(p, "workflowIds").Select(w => expr("ProblemId", "Equal", w))),
                or(PulseJson.Array(p, "customFields").OfType<Dictionary<string, object>>()
                    .Select(f => expr("CustomField" + PulseJson.Int(f, "index", 0), "Equal", PulseJson.Str(f, "value", ""))))
            }.Where(g => g.Length > 0).ToList();
            return "<And>" + string.Join("", groups) + "</And>";
        }
    }
}
