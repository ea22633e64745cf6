// Stand-in for the service's administration work: agent jobs (push, repair, update, uninstall, assign, discover)
// with per-target progress, pending approvals, the proxy flag, management pack import/create/delete/export, group
// saves and deletes, grooming changes and inventory refreshes. The effects are written to the web app's tables as
// the real service's next sync would show them; no SCOM is contacted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Pulse.Data;

namespace Pulse.Stubs.ScomService
{
    public static partial class WorkQueue
    {
        private const string AgentVersion = "10.19.10050.0";

        private static readonly bool CredentialPipeRegistered = Poll(CredentialPipeEnd.EnsureStarted);

        // ---------- pending approvals, proxy flag, failovers ----------

        private static readonly bool ApproveRegistered = On("ApproveAgent", item =>
        {
            var p = AdminRepository.PendingAgent(item.TargetId);
            if (p == null) throw new InvalidOperationException("The pending entry is gone.");
            AddAgent(p.Name, p.ManagementServer, "");
            Db.Execute("DELETE FROM PendingAgent WHERE Id = ?1", p.Id);
            return "Approved " + p.Name + "; it reports to " + p.ManagementServer + ".";
        });

        private static readonly bool RejectRegistered = On("RejectAgent", item =>
        {
            Db.Execute("DELETE FROM PendingAgent WHERE Id = ?1", item.TargetId);
            return "Rejected " + item.TargetName + ".";
        });

        private static readonly bool ProxyRegistered = On("SetAgentProxy", item =>
        {
            var on = PulseJson.Bool(item.Payload, "enabled");
            Db.Execute("UPDATE ScomAgent SET ProxyingEnabled = ?2, ProxyJobId = NULL WHERE Id = ?1", item.TargetId, on);
            return "Agent proxying " + (on ? "enabled" : "disabled") + " on " + item.TargetName + ".";
        });

        private static readonly bool FailoversRegistered = On("FetchAgentFailovers", item =>
            string.Join("; ", PulseJson.Array(item.Payload, "ids").Select(id => AdminRepository.Agent(Convert.ToString(id))).Where(a => a != null)
                .Select(a => a.Name + ": primary " + a.PrimaryServer + ", failover " + (a.FailoverServers.Length > 0 ? a.FailoverServers : "none"))));

        // ---------- agent jobs ----------

        private static readonly bool JobsRegistered = new[] { "PushAgents", "RepairAgent", "UpdateAgents", "UninstallAgents", "AssignAgents", "DiscoverComputers" }
            .All(t => On(t, RunAgentJob));

        private static string RunAgentJob(WorkItem item)
        {
            var job = AgentPushRepository.Get(long.Parse(item.TargetId));
            if (job == null) throw new InvalidOperationException("Agent job " + item.TargetId + " not found.");
            Db.Execute("UPDATE AgentPushJob SET Status = 'Running', StartedUtc = ?2 WHERE Id = ?1", job.Id, Db.Now());
            // An explicit account is taken from the credential pipe once, used, and dropped.
            var credential = job.AccountMode == "explicit" ? CredentialPipeEnd.Take(job.CredentialHandle) : null;
            if (job.Kind == "discover") Discover(job);
            var failovers = string.Join(", ", job.Failovers.Values);
            foreach (var t in AgentPushRepository.Targets(job.Id).Where(t => t.Stage == "Queued"))
            {
                if (Db.ScalarLong("SELECT CancelRequested FROM AgentPushJob WHERE Id = ?1", job.Id) != 0)
                {
                    SetTarget(t.Id, "Cancelled", 0, "Cancelled before it started.", "", "");
                    continue;
                }
                if (job.AccountMode == "explicit" && credential == null)
                {
                    SetTarget(t.Id, "Failed", 0, "The install account's password was not available to the service (it restarted or the job waited too long).", "Credentials", "Run the push again and re-enter the password.");
                    continue;
                }
                SetTarget(t.Id, "Succeeded", 100, TargetEffect(job, t, failovers), "", "");
            }
            var done = AgentPushRepository.Get(job.Id);
            var status = done.CancelRequested && done.Succeeded == 0 ? "Cancelled" : done.Failed > 0 && done.Succeeded == 0 ? "Failed" : "Completed";
            var summary = done.Succeeded + " succeeded, " + done.Failed + " failed" + (done.CancelRequested ? ", cancelled" : "") + ".";
            Db.Execute("UPDATE AgentPushJob SET Status = ?2, CompletedUtc = ?3, Summary = ?4 WHERE Id = ?1", job.Id, status, Db.Now(), summary);
            if (status == "Failed") throw new InvalidOperationException(summary);
            return summary;
        }

        private static string TargetEffect(AgentPushJob job, AgentPushTarget t, string failovers)
        {
            var agent = AdminRepository.Agent(t.Input);
            switch (job.Kind)
            {
                case "repair":
                    return "Repaired the agent on " + t.Name + ".";
                case "update":
                    Db.Execute("UPDATE ScomAgent SET Version = ?2, LastModified = ?3 WHERE Id = ?1", t.Input, AgentVersion, Db.Now());
                    Db.Execute("DELETE FROM PendingAgent WHERE Name = ?1 COLLATE NOCASE", t.Name);
                    return "Updated " + t.Name + " to " + AgentVersion + ".";
                case "uninstall":
                    Db.Execute("DELETE FROM ScomAgent WHERE Id = ?1", t.Input);
                    Db.Execute("DELETE FROM HealthService WHERE Id = ?1", t.Input);
                    return "Uninstalled the agent from " + t.Name + ".";
                case "assign":
                    Db.Execute("UPDATE ScomAgent SET PrimaryServer = ?2, FailoverServers = ?3, LastModified = ?4 WHERE Id = ?1", t.Input, job.PrimaryServerName, failovers, Db.Now());
                    return t.Name + " now reports to " + job.PrimaryServerName + (failovers.Length > 0 ? " (failover " + failovers + ")" : "") + ".";
                case "discover":
                    return "Found " + t.Name + " (no agent).";
                default:
                    var id = AddAgent(t.Input, job.PrimaryServerName, failovers);
                    Db.Execute("UPDATE AgentPushTarget SET Name = ?2 WHERE Id = ?1", t.Id, t.Input);
                    return "Installed agent " + AgentVersion + " on " + t.Input + ", reporting to " + job.PrimaryServerName + " (agent " + id + ").";
            }
        }

        // Discovery lists the computers SCOM knows that have no agent yet, matching the name filter.
        private static void Discover(AgentPushJob job)
        {
            var filter = PulseJson.Str(job.Options, "ldapFilter", "").Replace("*", "");
            var found = Db.Query("SELECT Name FROM ScomObject o WHERE Kind = 'computer' AND IsDeleted = 0 AND Name LIKE ?1 ESCAPE '\\' "
                + "AND NOT EXISTS (SELECT 1 FROM ScomAgent a WHERE a.Name = o.Name COLLATE NOCASE) ORDER BY Name", rd => Db.Str(rd, 0), "%" + Db.EscapeLike(filter) + "%");
            foreach (var n in found)
                Db.Execute("INSERT INTO AgentPushTarget (JobId, Input, Name, UpdatedUtc) VALUES (?1, ?2, ?2, ?3)", job.Id, n, Db.Now());
        }

        private static string AddAgent(string name, string primary, string failovers)
        {
            var id = System.Guid.NewGuid().ToString();
            var host = Db.ScalarString("SELECT Id FROM ScomObject WHERE Name = ?1 COLLATE NOCASE AND Kind = 'computer'", name) ?? "";
            Db.Execute("INSERT INTO ScomAgent (Id, Name, DisplayName, Domain, Version, HealthState, PrimaryServer, FailoverServers, InstallTime, LastModified, HostObjectId) "
                + "VALUES (?1, ?2, ?2, ?3, ?4, 1, ?5, ?6, ?7, ?7, ?8)", id, name, name.Contains(".") ? name.Substring(name.IndexOf('.') + 1).ToUpperInvariant() : "",
                AgentVersion, primary ?? "", failovers ?? "", Db.Now(), host);
            Db.Execute("INSERT INTO HealthService (Id, Name, Kind, HostObjectId, HealthState) VALUES (?1, ?2, 'agent', ?3, 1)", id, name, host);
            return id;
        }

        private static void SetTarget(long id, string stage, int percent, string summary, string errorClass, string next)
        {
            Db.Execute("UPDATE AgentPushTarget SET Stage = ?2, Percent = ?3, Summary = ?4, ErrorClass = ?5, NextAction = ?6, UpdatedUtc = ?7 WHERE Id = ?1",
                id, stage, percent, summary, errorClass, next, Db.Now());
        }

        // ---------- management packs ----------

        private static readonly bool InspectRegistered = On("InspectManagementPack", item =>
        {
            var mp = ReadPack(PulseJson.Str(item.Payload, "stagedPath", ""), PulseJson.Str(item.Payload, "fileName", ""));
            return mp.Name + " " + mp.Version + (mp.Sealed ? " (sealed)" : " (unsealed)") + " is ready to import.";
        });

        private static readonly bool ImportRegistered = On("ImportManagementPack", item =>
        {
            var path = PulseJson.Str(item.Payload, "stagedPath", "");
            var mp = ReadPack(path, PulseJson.Str(item.Payload, "fileName", ""));
            var existing = Db.ScalarString("SELECT Id FROM ManagementPack WHERE Name = ?1 COLLATE NOCASE", mp.Name);
            Db.Execute("INSERT OR REPLACE INTO ManagementPack (Id, Name, DisplayName, Version, Sealed) VALUES (?1, ?2, ?3, ?4, ?5)",
                existing ?? System.Guid.NewGuid().ToString(), mp.Name, mp.DisplayName, mp.Version, mp.Sealed);
            File.Delete(path);
            return "Imported " + mp.Name + " " + mp.Version + ".";
        });

        private static readonly bool CreateMpRegistered = On("CreateManagementPack", item =>
        {
            var name = PulseJson.Str(item.Payload, "name", "");
            if (Db.ScalarLong("SELECT COUNT(*) FROM ManagementPack WHERE Name = ?1 COLLATE NOCASE", name) > 0)
                throw new InvalidOperationException("A management pack named " + name + " already exists.");
            Db.Execute("INSERT INTO ManagementPack (Id, Name, DisplayName, Version, Sealed) VALUES (?1, ?2, ?3, '1.0.0.0', 0)",
                System.Guid.NewGuid().ToString(), name, PulseJson.Str(item.Payload, "displayName", ""));
            return "Created " + name + ".";
        });

        private static readonly bool DeleteMpRegistered = On("UninstallManagementPack", item =>
        {
            Db.Execute("DELETE FROM ManagementPack WHERE Id = ?1", item.TargetId);
            return "Removed " + item.TargetName + ".";
        });

        private static readonly bool ExportMpRegistered = On("ExportManagementPack", item =>
        {
            var mp = CatalogRepository.ManagementPacks().FirstOrDefault(m => m.Id == item.TargetId);
            if (mp == null) throw new InvalidOperationException("The management pack is gone.");
            var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Db.DatabasePath)), "mp-export");
            Directory.CreateDirectory(folder);
            new XElement("ManagementPack", new XAttribute("SchemaVersion", "2.0"),
                new XElement("Manifest", new XElement("Identity", new XElement("ID", mp.Name), new XElement("Version", mp.Version)),
                    new XElement("Name", mp.DisplayName))).Save(Path.Combine(folder, mp.Name + ".xml"));
            return "Exported " + mp.Name + ".";
        });

        // Unsealed packs are XML with a manifest; a sealed .mp or a bundle is named by its file here.
        private static ManagementPackInfo ReadPack(string path, string fileName)
        {
            if (!File.Exists(path)) throw new InvalidOperationException("The staged file is gone; upload it again.");
            if (!path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                return new ManagementPackInfo { Name = Path.GetFileNameWithoutExtension(fileName), DisplayName = Path.GetFileNameWithoutExtension(fileName), Version = "1.0.0.0", Sealed = true };
            XElement manifest;
            try { manifest = XElement.Load(path).Elements().FirstOrDefault(e => e.Name.LocalName == "Manifest"); }
            catch (System.Xml.XmlException ex) { throw new InvalidOperationException("Not a management pack: " + ex.Message); }
            var identity = manifest == null ? null : manifest.Elements().FirstOrDefault(e => e.Name.LocalName == "Identity");
            var id = identity == null ? null : (string)identity.Elements().FirstOrDefault(e => e.Name.LocalName == "ID");
            if (string.IsNullOrEmpty(id)) throw new InvalidOperationException("Not a management pack: the manifest has no identity.");
            return new ManagementPackInfo
            {
                Name = id, Version = (string)identity.Elements().FirstOrDefault(e => e.Name.LocalName == "Version") ?? "1.0.0.0",
                DisplayName = (string)manifest.Elements().FirstOrDefault(e => e.Name.LocalName == "Name") ?? ""
            };
        }

        // ---------- groups ----------

        private static readonly bool SaveGroupRegistered = On("SaveGroup", item =>
        {
            var p = item.Payload;
            var id = PulseJson.Str(p, "id", "");
            var name = PulseJson.Str(p, "name", "");
            var rules = PulseJson.Array(p, "rules").OfType<Dictionary<string, object>>().ToList();
            var members = PulseJson.Array(p, "memberIds").Select(Convert.ToString).ToList();
            var stored = rules.Count > 0 ? rules : ObjectRepository.ByIds(members).Select(o => new Dictionary<string, object>
                { { "classId", o.ClassId }, { "classLabel", o.ClassDisplayName }, { "memberId", o.Id } }).ToList();
            string classId;
            if (id.Length == 0)
            {
                id = System.Guid.NewGuid().ToString();
                classId = System.Guid.NewGuid().ToString();
                var className = "UINameSpace" + classId.Replace("-", "") + ".Group";
                Db.Execute("INSERT INTO ScomClass (Id, BaseId, Name, DisplayName, ManagementPack, Description, GroupKind, GroupRulesJson) VALUES (?1, '', ?2, ?3, ?4, ?5, ?6, ?7)",
                    classId, className, name, PulseJson.Str(p, "destinationMp", ""), PulseJson.Str(p, "description", ""), rules.Count > 0 ? "dynamic" : "static", PulseJson.Serialize(stored));
                Db.Execute("INSERT INTO ScomObject (Id, Name, DisplayName, ClassId, ClassName, ClassDisplayName, Kind) VALUES (?1, ?2, ?2, ?3, ?4, ?2, 'group')", id, name, classId, className);
            }
            else
            {
                classId = Db.ScalarString("SELECT ClassId FROM ScomObject WHERE Id = ?1", id);
                Db.Execute("UPDATE ScomObject SET Name = ?2, DisplayName = ?2 WHERE Id = ?1", id, name);
                Db.Execute("UPDATE ScomClass SET DisplayName = ?2, GroupRulesJson = ?3, Description = CASE WHEN ?4 IS NULL THEN Description ELSE ?4 END WHERE Id = ?1",
                    classId, name, PulseJson.Serialize(stored), p.ContainsKey("description") ? PulseJson.Str(p, "description", "") : null);
            }
            if (rules.Count == 0)
            {
                Db.Execute("DELETE FROM GroupMember WHERE GroupId = ?1", id);
                foreach (var m in members) Db.Execute("INSERT OR IGNORE INTO GroupMember (GroupId, ObjectId) VALUES (?1, ?2)", id, m);
                Db.Execute("INSERT OR REPLACE INTO GroupSync (GroupId, SyncedUtc) VALUES (?1, ?2)", id, Db.Now());
            }
            return "Saved group " + name + ".";
        });

        private static readonly bool DeleteGroupRegistered = On("DeleteGroup", item =>
        {
            Db.Execute("UPDATE ScomObject SET IsDeleted = 1 WHERE Id = ?1", item.TargetId);
            Db.Execute("DELETE FROM GroupMember WHERE GroupId = ?1", item.TargetId);
            return "Deleted group " + item.TargetName + ".";
        });

        // ---------- grooming, inventory ----------

        private static readonly bool SetGroomingRegistered = On("SetDbGrooming", item =>
        {
            var settings = PulseJson.Object(PulseJson.Serialize(item.Payload.ContainsKey("settings") ? item.Payload["settings"] : null));
            foreach (var kv in settings)
                Db.Execute("INSERT OR REPLACE INTO DbGrooming (Key, Days, RequestId, UpdatedUtc) VALUES (?1, ?2, ?3, ?4)", kv.Key, PulseJson.Lng(settings, kv.Key, 0), item.Id, Db.Now());
            SettingsRepository.Set("OpsDb.Grooming.SettingsUtc", Db.Now());
            return "Set " + settings.Count + " grooming setting(s).";
        });

        private static readonly bool RefreshGroomingRegistered = On("RefreshDbGrooming", item =>
        {
            foreach (var f in DbGroomingRules.Fields)
                Db.Execute("INSERT OR IGNORE INTO DbGrooming (Key, Days, UpdatedUtc) VALUES (?1, ?2, ?3)", f.Key, f.DefaultDays, Db.Now());
            SettingsRepository.Set("OpsDb.Grooming.SettingsUtc", Db.Now());
            return "Read " + DbGroomingRules.Fields.Count + " grooming settings.";
        });

        private static readonly bool RefreshAdminRegistered = On("RefreshAdmin", item =>
        {
            SettingsRepository.Set("Sync.Catalog.Last", Db.Now());
            return "Administration inventory refreshed: " + AdminRepository.AgentCount() + " agents, " + AdminRepository.PendingCount() + " pending.";
        });
    }
}
