// Stand-in for the service's administration work: agent jobs (push, repair, update, uninstall, assign, discover)
// with per-target progress, pending approvals, the proxy flag, management pack import/create/delete/export, group
// saves and deletes (a dynamic group's members from its rules), grooming changes, inventory refreshes and the
// administration writes (channels, subscribers, user roles, resource pools, Run As accounts and profiles,
// connectors). The effects are written to the web app's tables as the real service's next sync would show them; no
// SCOM is contacted.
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
        /// <summary>
        /// Every install and update in this stub records this one fixed version, whatever the
        /// management server would actually deploy.
        /// </summary>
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

        /// <summary>
        /// Every queued target that is not cancelled and has its credential ends Succeeded at 100
        /// percent in one pass. This stub never reaches the computer, so none of the per-target
        /// failures a real push meets, such as an unreachable host or access denied, can happen
        /// here.
        /// </summary>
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
                // Repair only reports success in this stub; the stored agent row is left as it
                // was, whereas a real repair reinstalls the agent on the computer.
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

        // Discovery lists the computers SCOM knows in the domain scanned that have no agent yet, matching the name filter.
        private static void Discover(AgentPushJob job)
        {
            var filter = PulseJson.Str(job.Options, "ldapFilter", "").Replace("*", "");
            var domain = PulseJson.Str(job.Options, "ldapDomain", "");
            var found = Db.Query("SELECT Name FROM ScomObject o WHERE Kind = 'computer' AND IsDeleted = 0 AND Name LIKE ?1 ESCAPE '\\' "
                + "AND NOT EXISTS (SELECT 1 FROM ScomAgent a WHERE a.Name = o.Name COLLATE NOCASE) ORDER BY Name", rd => Db.Str(rd, 0), "%" + Db.EscapeLike(filter) + "%");
            foreach (var n in found.Where(n => InDomain(n, domain)))
                Db.Execute("INSERT INTO AgentPushTarget (JobId, Input, Name, UpdatedUtc) VALUES (?1, ?2, ?2, ?3)", job.Id, n, Db.Now());
        }

        // A DNS domain holds the computers whose name is host.domain (not those of its child domains); a NetBIOS name
        // the computers whose DNS domain begins with it.
        private static bool InDomain(string computer, string domain)
        {
            var dns = computer.IndexOf('.') < 0 ? "" : computer.Substring(computer.IndexOf('.') + 1);
            return dns.Equals(domain, StringComparison.OrdinalIgnoreCase)
                || (domain.IndexOf('.') < 0 && dns.Split('.')[0].Equals(domain, StringComparison.OrdinalIgnoreCase));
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
            // Removed here without the dependency check SCOM makes; SCOM refuses to delete a pack
            // that other imported packs still reference.
            Db.Execute("DELETE FROM ManagementPack WHERE Id = ?1", item.TargetId);
            return "Removed " + item.TargetName + ".";
        });

        private static readonly bool ExportMpRegistered = On("ExportManagementPack", item =>
        {
            var mp = CatalogRepository.ManagementPacks().FirstOrDefault(m => m.Id == item.TargetId);
            if (mp == null) throw new InvalidOperationException("The management pack is gone.");
            var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Db.DatabasePath)), "mp-export");
            Directory.CreateDirectory(folder);
            // Only the manifest's identity and name are written here, while SCOM's export writes
            // the pack's full contents.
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
                Db.Execute("UPDATE ScomClass SET DisplayName = ?2, GroupRulesJson = ?3, Description = CASE WHEN ?4 IS NULL THEN Description ELSE ?4 END, GroupKind = ?5 WHERE Id = ?1",
                    classId, name, PulseJson.Serialize(stored), p.ContainsKey("description") ? PulseJson.Str(p, "description", "") : null, rules.Count > 0 ? "dynamic" : "static");
            }
            if (rules.Count > 0) return "Saved group " + name + " with " + PopulateGroup(id, PulseJson.Serialize(rules)) + " members.";
            Db.Execute("DELETE FROM GroupMember WHERE GroupId = ?1", id);
            foreach (var m in members) Db.Execute("INSERT OR IGNORE INTO GroupMember (GroupId, ObjectId) VALUES (?1, ?2)", id, m);
            Db.Execute("INSERT OR REPLACE INTO GroupSync (GroupId, SyncedUtc) VALUES (?1, ?2)", id, Db.Now());
            return "Saved group " + name + ".";
        });

        private static readonly bool DeleteGroupRegistered = On("DeleteGroup", item =>
        {
            Db.Execute("UPDATE ScomObject SET IsDeleted = 1 WHERE Id = ?1", item.TargetId);
            Db.Execute("DELETE FROM GroupMember WHERE GroupId = ?1", item.TargetId);
            return "Deleted group " + item.TargetName + ".";
        });

        /// <summary>Sets every dynamic group's members from its stored rules, as SCOM's group populator keeps them.</summary>
        public static void PopulateDynamicGroups()
        {
            var groups = Db.Query("SELECT o.Id, c.GroupRulesJson FROM ScomObject o JOIN ScomClass c ON c.Id = o.ClassId WHERE o.Kind = 'group' AND o.IsDeleted = 0 AND c.GroupKind = 'dynamic'",
                rd => new[] { Db.Str(rd, 0), Db.Str(rd, 1) });
            foreach (var g in groups) PopulateGroup(g[0], g[1]);
        }

        // A dynamic group's members are the objects of each rule's class (or a class derived from it) that pass every
        // rule of that class (the wizard's And group), over all the classes; explicit member rows are ignored here.
        private static int PopulateGroup(string groupId, string rulesJson)
        {
            var rules = PulseJson.Deserialize<List<Dictionary<string, object>>>(rulesJson) ?? new List<Dictionary<string, object>>();
            var members = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var byClass in rules.Where(r => PulseJson.Str(r, "property", "").Length > 0).GroupBy(r => PulseJson.Str(r, "classId", ""), StringComparer.OrdinalIgnoreCase))
            {
                var cls = CatalogRepository.GetClass(byClass.Key);
                if (cls == null) throw new InvalidOperationException("SCOM has no class " + byClass.Key + " for a membership rule.");
                long total;
                var objects = ObjectRepository.Search(new ObjectQuery { ClassName = cls.Name, IncludeUntracked = true, Limit = 5000 }, out total);
                members.UnionWith(objects.Where(o => o.Id != groupId && byClass.All(r => RuleHolds(o, r))).Select(o => o.Id));
            }
            Db.Execute("DELETE FROM GroupMember WHERE GroupId = ?1", groupId);
            foreach (var m in members) Db.Execute("INSERT OR IGNORE INTO GroupMember (GroupId, ObjectId) VALUES (?1, ?2)", groupId, m);
            Db.Execute("INSERT OR REPLACE INTO GroupSync (GroupId, SyncedUtc) VALUES (?1, ?2)", groupId, Db.Now());
            return members.Count;
        }

        // One rule {property, op, value} on an object: the property is the object's own (DisplayName, Name, Path,
        // HostComputer, ...) or a discovered one; numbers compare as numbers, text without case; Like takes % and _.
        private static bool RuleHolds(ScomObject o, Dictionary<string, object> rule)
        {
            var property = PulseJson.Str(rule, "property", "");
            var op = PulseJson.Str(rule, "op", "Equal");
            var want = PulseJson.Str(rule, "value", "");
            if (!GroupRules.Operators.Contains(op, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("'" + op + "' is not an operator a membership rule can use.");
            var own = typeof(ScomObject).GetProperty(property, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            var value = own != null ? Convert.ToString(own.GetValue(o), System.Globalization.CultureInfo.InvariantCulture)
                : PulseJson.Str(PulseJson.Object(Db.ScalarString("SELECT PropertiesJson FROM ObjectDetail WHERE ObjectId = ?1", o.Id)), property, null);
            if (value == null) return false;
            double a, b;
            var cmp = double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out a)
                && double.TryParse(want, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out b)
                ? a.CompareTo(b) : string.Compare(value, want, StringComparison.OrdinalIgnoreCase);
            var like = "^" + System.Text.RegularExpressions.Regex.Escape(want).Replace("%", ".*").Replace("_", ".") + "$";
            switch (op.ToLowerInvariant())
            {
                case "equal": return cmp == 0;
                case "notequal": return cmp != 0;
                case "greater": return cmp > 0;
                case "less": return cmp < 0;
                case "greaterequal": return cmp >= 0;
                case "lessequal": return cmp <= 0;
                case "like": return System.Text.RegularExpressions.Regex.IsMatch(value, like, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                case "notlike": return !System.Text.RegularExpressions.Regex.IsMatch(value, like, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                case "matchesregularexpression": return System.Text.RegularExpressions.Regex.IsMatch(value, want);
                case "doesnotmatchregularexpression": return !System.Text.RegularExpressions.Regex.IsMatch(value, want);
                case "contains": return value.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0;
                default: return value.IndexOf(want, StringComparison.OrdinalIgnoreCase) < 0;   // DoesNotContain
            }
        }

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

        // ---------- administration writes (Api/AdminAction: the payload is the posted body) ----------

        private static readonly bool AdminWritesRegistered = RegisterAdminWrites();

        private static bool RegisterAdminWrites()
        {
            On("SaveChannel", item => Saved(item, SaveRow("NotificationChannel", "channel", item, "name=Name", "displayName=DisplayName", "kind=Kind", "detail=Detail", "config=ConfigJson")));
            On("DeleteChannel", item => DeleteRow("NotificationChannel", "channel", item));
            On("SaveSubscriber", item => Saved(item, SaveRow("NotificationSubscriber", "subscriber", item, "name=Name", "devices=Devices", "schedule=ScheduleSummary", "config=ConfigJson")));
            On("DeleteSubscriber", item => DeleteRow("NotificationSubscriber", "subscriber", item));
            On("SavePool", item => Saved(item, SaveRow("ResourcePool", "resource pool", item, "name=Name", "displayName=DisplayName", "description=Description", "dynamic=IsDynamic", "members=Members", "config=ConfigJson")));
            On("DeletePool", item =>
            {
                // The pools SCOM creates itself are defined in sealed packs.
                if ((Db.ScalarString("SELECT Name FROM ResourcePool WHERE Id = ?1", item.TargetId) ?? "").StartsWith("Microsoft.SystemCenter.", StringComparison.Ordinal))
                    throw new InvalidOperationException(item.TargetName + " is defined in a sealed management pack and cannot be deleted.");
                return DeleteRow("ResourcePool", "resource pool", item);
            });
            On("DeleteConnector", item => DeleteRow("Connector", "connector", item));
            On("SaveUserRole", SaveUserRole);
            On("DeleteUserRole", item =>
            {
                var role = UserRoleRepository.Get(item.TargetId);
                if (role == null) throw new InvalidOperationException("SCOM has no user role " + item.TargetId + ".");
                if (role.IsSystem) throw new InvalidOperationException(role.DisplayName + " is a built-in SCOM user role and cannot be deleted.");
                foreach (var table in new[] { "UserRolePrincipal", "UserRoleScope" }) Db.Execute("DELETE FROM " + table + " WHERE RoleId = ?1", role.Id);
                Db.Execute("DELETE FROM UserRole WHERE Id = ?1", role.Id);
                NewRoleStamp();
                return "Deleted user role " + role.DisplayName + ".";
            });
            On("UpdateRunAsAccount", item =>
            {
                var account = RunAsAccountOf(item);
                item.Payload["id"] = account.Id;
                SaveRow("RunAsAccount", "Run As account", item, "name=Name", "description=Description", "userName=UserName");
                Db.Execute("UPDATE RunAsAccount SET LastModified = ?2 WHERE Id = ?1", account.Id, Db.Now());
                return "Updated Run As account " + PulseJson.Str(item.Payload, "name", account.Name) + ".";
            });
            On("SetRunAsDistribution", item =>
            {
                var account = RunAsAccountOf(item);
                var distribution = PulseJson.Str(item.Payload, "distribution", "");
                if (distribution.Length == 0) throw new InvalidOperationException("The distribution (More secure or Less secure) is missing.");
                Db.Execute("UPDATE RunAsAccount SET Distribution = ?2, LastModified = ?3 WHERE Id = ?1", account.Id, distribution, Db.Now());
                return account.Name + " is now distributed " + distribution + ".";
            });
            On("DeleteRunAsAccount", item =>
            {
                var account = RunAsAccountOf(item);
                // Its associations go with it.
                foreach (var profile in AdminRepository.RunAsProfiles())
                    SetAssociations(profile, Associations(profile).Where(a => !a.StartsWith(account.Name + " \u2192 ", StringComparison.Ordinal)));
                Db.Execute("DELETE FROM RunAsAccount WHERE Id = ?1", account.Id);
                return "Deleted Run As account " + account.Name + ".";
            });
            On("SaveRunAsAssociation", item =>
            {
                var profile = RunAsProfileOf(item);
                var line = AssociationLine(item);
                SetAssociations(profile, Associations(profile).Where(a => a != line).Concat(new[] { line }));
                return profile.DisplayName + ": " + line + ".";
            });
            On("RemoveRunAsAssociation", item =>
            {
                var profile = RunAsProfileOf(item);
                var line = PulseJson.Str(item.Payload, "association", "").Length > 0 ? PulseJson.Str(item.Payload, "association", "") : AssociationLine(item);
                if (!Associations(profile).Contains(line)) throw new InvalidOperationException(profile.DisplayName + " has no association " + line + ".");
                SetAssociations(profile, Associations(profile).Where(a => a != line));
                return profile.DisplayName + ": removed " + line + ".";
            });
            return true;
        }

        // Creates the row (a new id when the payload has none) or changes the one named, setting each column whose
        // payload key ("key=Column") is present. Returns its id.
        private static string SaveRow(string table, string what, WorkItem item, params string[] keyColumns)
        {
            var p = item.Payload;
            var id = PulseJson.Str(p, "id", "");
            if (id.Length == 0)
            {
                id = System.Guid.NewGuid().ToString();
                Db.Execute("INSERT INTO " + table + " (Id) VALUES (?1)", id);
                if (!p.ContainsKey("name")) p["name"] = PulseJson.Str(p, "displayName", "");
            }
            else if (Db.ScalarLong("SELECT COUNT(*) FROM " + table + " WHERE Id = ?1", id) == 0)
                throw new InvalidOperationException("SCOM has no " + what + " " + id + ".");
            foreach (var kc in keyColumns.Select(k => k.Split('=')).Where(kc => p.ContainsKey(kc[0])))
            {
                var v = p[kc[0]];
                Db.Execute("UPDATE " + table + " SET " + kc[1] + " = ?2 WHERE Id = ?1", id,
                    v is Dictionary<string, object> ? PulseJson.Serialize(v) : v is List<object> ? string.Join(",", (List<object>)v) : v ?? "");
            }
            return id;
        }

        private static string DeleteRow(string table, string what, WorkItem item)
        {
            if (Db.Execute("DELETE FROM " + table + " WHERE Id = ?1", item.TargetId) == 0)
                throw new InvalidOperationException("SCOM has no " + what + " " + item.TargetId + ".");
            return "Deleted " + what + " " + item.TargetName + ".";
        }

        // A role: its names and profile, its members (principals) and what it is limited to (ids, or {id, name} as
        // Api/AdminInventory answers them). The web app's role cache is keyed on the sync stamp, which changes.
        private static string SaveUserRole(WorkItem item)
        {
            var p = item.Payload;
            var id = SaveRow("UserRole", "user role", item, "name=Name", "displayName=DisplayName", "profile=Profile", "allGroups=AllGroups", "allClasses=AllClasses", "allTasks=AllTasks");
            if (p.ContainsKey("members"))
            {
                Db.Execute("DELETE FROM UserRolePrincipal WHERE RoleId = ?1", id);
                foreach (var m in PulseJson.Array(p, "members")) Db.Execute("INSERT OR IGNORE INTO UserRolePrincipal (RoleId, Principal) VALUES (?1, ?2)", id, Convert.ToString(m));
            }
            foreach (var kind in new[] { "group", "class", "task" }.Where(k => p.ContainsKey(k + (k == "class" ? "es" : "s"))))
            {
                Db.Execute("DELETE FROM UserRoleScope WHERE RoleId = ?1 AND Kind = ?2", id, kind);
                foreach (var s in PulseJson.Array(p, kind + (kind == "class" ? "es" : "s")))
                    Db.Execute("INSERT OR IGNORE INTO UserRoleScope (RoleId, Kind, ScopeId) VALUES (?1, ?2, ?3)", id, kind,
                        s is Dictionary<string, object> ? PulseJson.Str((Dictionary<string, object>)s, "id", "") : Convert.ToString(s));
            }
            NewRoleStamp();
            return Saved(item, id);
        }

        private static string Saved(WorkItem item, string id)
        {
            return "Saved " + item.TargetName + " (" + id + ").";
        }

        private static void NewRoleStamp()
        {
            SettingsRepository.Set("Sync.UserRolesStamp", (SettingsRepository.GetInt("Sync.UserRolesStamp", 0) + 1).ToString());
        }

        // Run As writes name the account by id (or accountId) and the profile by profileId; an association is stored as
        // one line "account → target" (the target's name, or all targeted objects), which a removal may name as it is.
        private static RunAsAccountInfo RunAsAccountOf(WorkItem item)
        {
            var id = PulseJson.Str(item.Payload, "id", "").Length > 0 ? PulseJson.Str(item.Payload, "id", "") : PulseJson.Str(item.Payload, "accountId", "");
            var account = AdminRepository.RunAsAccount(id);
            if (account == null) throw new InvalidOperationException("SCOM has no Run As account " + id + ".");
            return account;
        }

        private static RunAsProfileInfo RunAsProfileOf(WorkItem item)
        {
            var profile = AdminRepository.RunAsProfile(PulseJson.Str(item.Payload, "profileId", ""));
            if (profile == null) throw new InvalidOperationException("SCOM has no Run As profile " + PulseJson.Str(item.Payload, "profileId", "") + ".");
            return profile;
        }

        private static string AssociationLine(WorkItem item)
        {
            var targetId = PulseJson.Str(item.Payload, "targetId", "");
            var target = targetId.Length == 0 ? "All targeted objects"
                : Db.ScalarString("SELECT DisplayName FROM ScomObject WHERE Id = ?1 UNION ALL SELECT COALESCE(NULLIF(DisplayName,''), Name) FROM ScomClass WHERE Id = ?1", targetId);
            if (target == null) throw new InvalidOperationException("SCOM has no object, group or class " + targetId + ".");
            return RunAsAccountOf(item).Name + " \u2192 " + target;
        }

        private static List<string> Associations(RunAsProfileInfo profile)
        {
            return profile.Associations.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private static void SetAssociations(RunAsProfileInfo profile, IEnumerable<string> lines)
        {
            Db.Execute("UPDATE RunAsProfile SET Associations = ?2 WHERE Id = ?1", profile.Id, string.Join("\n", lines));
        }
    }
}
