using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;
using Pulse.Web.Models;

namespace Pulse.Web.Controllers
{
    public class SettingsController : PulseController
    {
        /// <summary>Confirm intent for a save that changes identity settings, which move who can administer
        /// SCOM Pulse and what a share link exposes.</summary>
        public const string IdentityConfirmIntent = "SaveIdentitySettings";

        /// <summary>Confirm intent for a save that changes the audit-retention settings, since pruning
        /// deletes audit rows.</summary>
        public const string AuditConfirmIntent = "SaveAuditRetention";

        public ActionResult Index()
        {
            if (!CurrentUser.IsAdmin)
            {
                Response.StatusCode = 403;
                ViewBag.Title = "Settings";
                return View("~/Views/Admin/Forbidden.cshtml");
            }
            ViewBag.Title = "Settings";
            // A proxy's X-Forwarded-Proto header also counts as HTTPS, so the page can tell HTTPS
            // apart when TLS ends at a proxy.
            ViewBag.IsHttps = Request.IsSecureConnection ||
                string.Equals(Request.Headers["X-Forwarded-Proto"], "https", System.StringComparison.OrdinalIgnoreCase);
            ViewBag.AdminRoleCheck = AccessHealth.CheckAdministrators();
            var model = new SettingsModel
            {
                Settings = SettingsRepository.All(),
                Service = ServiceStatus.Read(),
                Groups = ObjectRepository.Groups(false),
                ResolutionStates = CatalogRepository.ResolutionStates(),
                Alerts = AlertRepository.Count(),
                OpenAlerts = AlertRepository.OpenCount(),
                Objects = ObjectRepository.Count(),
                Classes = CatalogRepository.ClassCount(),
                Workflows = CatalogRepository.WorkflowCount(),
                ManagementPacks = CatalogRepository.ManagementPackCount(),
                PerfSeries = PerfRepository.SeriesCount(),
                PerfSamples = PerfRepository.SampleCount(),
                PerfWarehouseSamples = PerfRepository.WarehouseSampleCount(),
                DatabasePath = Db.DatabasePath
            };
            // Each size and backup probe is best effort. On failure the model keeps its default,
            // so an unreadable file does not stop the page from loading.
            try { model.DatabaseBytes = new FileInfo(Db.DatabasePath).Length; } catch { }
            // A database with no -wal file reports 0 bytes of WAL.
            try { model.WalBytes = System.IO.File.Exists(Db.DatabasePath + "-wal") ? new FileInfo(Db.DatabasePath + "-wal").Length : 0; } catch { }
            try { model.LastGoodBackup = Db.LastKnownGoodBackup(null); } catch { }
            return View(model);
        }

        /// <summary>Why an overrides management pack cannot be honoured, or null. Refusing here keeps the
        /// stored setting from naming a pack that cannot hold overrides.</summary>
        internal static string ValidateOverridesMp(string name)
        {
            name = (name ?? "").Trim();
            // The name is trimmed first, so a name made only of spaces is refused as empty.
            if (name.Length == 0) return "The overrides management pack name cannot be empty.";
            // This is a substring match in any case, so any name containing the Default Management
            // Pack's name is refused.
            if (name.IndexOf("Microsoft.SystemCenter.OperationsManager.DefaultUser",
                    StringComparison.OrdinalIgnoreCase) >= 0)
                return "Overrides must not be written into the Default Management Pack. Pick a dedicated "
                    + "unsealed MP (the default is SCOMPulse.Overrides).";
            var problem = OverrideDestinations.IdentityProblem(name);
            if (problem != null) return problem;
            var existing = CatalogRepository.ManagementPacks().FirstOrDefault(m =>
                string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            // An MP that does not exist yet is accepted. Only an existing MP that is sealed is
            // refused.
            if (existing != null && existing.Sealed)
                return "'" + name + "' is sealed and cannot hold overrides. Pick an unsealed management pack.";
            return null;
        }

        /// <summary>Hard floors on the audit-retention settings, or null. The retention cannot go below
        /// 7 days and the floor below 1 day, so a stray field value cannot erase the audit trail.</summary>
        internal static string AuditSettingsError(Dictionary<string, string> values)
        {
            string raw;
            if (values.TryGetValue("Audit.RetentionDays", out raw))
            {
                int days;
                if (!int.TryParse(raw.Trim(), out days))
                    return "Keep audit log (days) must be a whole number of days.";
                // The lower bounds are 7 for retention and 1 for the floor. An absent key is not
                // checked, and a non-numeric value is refused.
                if (days < 7)
                    return "Keep audit log (days) cannot be less than " + 7
                           + ". The audit trail is the record of what admins did, including this change "
                           + "— SCOM Pulse does not let it be erased on demand.";
            }
            if (values.TryGetValue("Audit.RetentionFloorDays", out raw))
            {
                int floor;
                if (!int.TryParse(raw.Trim(), out floor))
                    return "Audit floor (days) must be a whole number of days.";
                if (floor < 1)
                    return "Audit floor (days) cannot be less than "
                           + 1 + ". Rows younger than the floor are "
                           + "never pruned; a floor of 0 would let a retention change take effect the "
                           + "same minute.";
            }
            return null;
        }

        /// <summary>Why a storage path in a save is not usable, or null. The alert audit export and the
        /// database backup are written by the service account, so a path outside the data folder needs the
        /// SCOM Administrator profile. <paramref name="status"/> is the HTTP status when one comes back
        /// (the tier refusal is a 403, not a 400).</summary>
        internal static string StoragePathError(Dictionary<string, string> values, PulseUser user,
            string dataDir, out int status)
        {
            // The status is 400 unless a tier refusal below sets it to 403. Callers read it only
            // when a message comes back.
            status = 400;
            string raw;
            // An empty value skips the checks, so clearing the export path or the backup folder is
            // never tier-gated here.
            if (values.TryGetValue("Audit.ExportPath", out raw) && raw.Length > 0)
            {
                var problem = StoragePaths.AuditExportError(raw, dataDir);
                if (problem != null) return problem;
                // The tier check runs on the full path, so relative segments such as ".." cannot
                // make a path outside dataDir look like it is inside.
                if (!StoragePaths.IsUnder(Path.GetFullPath(raw.Trim()), dataDir) && !user.HasTier(ScomTier.Administrator))
                {
                    status = 403;
                    return "An audit export outside the data folder (" + dataDir + ") needs the SCOM "
                           + "Administrator profile or better; your effective profile is " + user.TierLabel
                           + ". The service account writes that file, and SCOM Pulse does not let a settings "
                           + "save send it somewhere your SCOM role could not.";
                }
            }
            if (values.TryGetValue("Backup.Path", out raw) && raw.Length > 0)
            {
                var problem = StoragePaths.BackupFolderError(raw, dataDir);
                if (problem != null) return problem;
                if (!StoragePaths.IsUnder(Path.GetFullPath(raw.Trim()), dataDir) && !user.HasTier(ScomTier.Administrator))
                {
                    status = 403;
                    return "A backup folder outside the data folder (" + dataDir + ") needs the SCOM "
                           + "Administrator profile or better; your effective profile is " + user.TierLabel
                           + ". The service account writes those files, and SCOM Pulse does not let a settings "
                           + "save send it somewhere your SCOM role could not.";
                }
            }
            return null;
        }

        /// <summary>Comparison form for a saved setting: line breaks are normalised to LF and the value
        /// is trimmed.</summary>
        internal static string NormalizeSettingValue(string v)
        {
            // Example: " a\r\nb\r" becomes "a\nb". Null becomes "", so a missing value and an
            // empty one compare equal.
            return (v ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        }

        /// <summary>The identity keys whose value actually changes in this save (after NormalizeSettingValue,
        /// which is also why spacing differences never fire a gate nobody can clear).</summary>
        internal static List<string> ChangedIdentityKeys(Dictionary<string, string> values)
        {
            // Keys in "values" have already been filtered through Editable. A key with no stored
            // setting compares against "", so setting a new key to empty or whitespace counts as
            // no change.
            return values.Keys.Where(k => IdentityKeys.Contains(k)
                && NormalizeSettingValue(values[k]) != NormalizeSettingValue(SettingsRepository.Get(k, ""))).ToList();
        }

        /// <summary>Why an identity change is refused, or null. It needs the SCOM Administrator profile,
        /// and a user signed in through the break-glass list cannot remove themselves from it.</summary>
        internal static string RefuseIdentityChange(PulseUser user, System.Security.Principal.IPrincipal principal,
            Dictionary<string, string> changed)
        {
            // An empty change set is never refused, so callers can pass the filtered identity map
            // without checking it first.
            if (changed.Count == 0) return null;
            if (!user.HasTier(ScomTier.Administrator))
                return "Changing who can administer SCOM Pulse needs the SCOM Administrator profile; your "
                       + "effective profile is " + user.TierLabel + ".";
            string breakGlass;
            // A user whose role comes from "break-glass" and whose own name or principal is
            // missing from the new list would lose access with this save. The save is refused so
            // the user does not end up locked out.
            if (user.RoleSource == "break-glass" && changed.TryGetValue("Auth.BreakGlass", out breakGlass)
                && !InAny(principal, user.Name, ParseList(breakGlass)))
                return "You are signed in through an emergency admin exception, and this change would remove "
                       + "it — your access would end with this click. Have a SCOM Administrator remove the "
                       + "entry, or keep " + user.Name + " on the list.";
            return null;
        }

        [HttpPost]
        public ActionResult Save()
        {
            var denied = RequireAdmin();
            if (denied != null) return denied;
            var changed = ReadBodyObject();
            var values = new Dictionary<string, string>();
            foreach (var kv in changed)
            {
                // Any key outside Editable is ignored without an error. A key is stored under
                // Editable's spelling, so the checks below find it in any letter case. Values are
                // trimmed, and null becomes "".
                string key;
                if (!Editable.TryGetValue(kv.Key, out key)) continue;
                values[key] = kv.Value == null ? "" : kv.Value.ToString().Trim();
            }

            // Identity settings are gated on SCOM Administrator and held to a confirm token. Unchanged
            // identity keys are dropped, so a save with no identity changes is not gated.
            var identityKeys = ChangedIdentityKeys(values);
            // Identity keys whose normalised value matches the stored one are removed here, so
            // "identity" below holds only real changes and the gate, the confirm token and the
            // role re-read fire only for those.
            foreach (var k in values.Keys.Where(k => IdentityKeys.Contains(k)).Except(identityKeys).ToList())
                values.Remove(k);
            // A save is refused as empty after each round of dropping unchanged keys, so a
            // resubmitted form with no real changes writes nothing and records nothing.
            if (values.Count == 0) return JsonError("Nothing to save.");
            var identity = values.Where(kv => IdentityKeys.Contains(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            // The old values are read before SetMany so the audit detail can show before and
            // after. Reading them after the write would record the new value twice.
            var identityBefore = identity.Keys.ToDictionary(k => k, k => SettingsRepository.Get(k, ""),
                StringComparer.OrdinalIgnoreCase);
            if (identity.Count > 0)
            {
                var refused = RefuseIdentityChange(CurrentUser, HttpContext.User, identity);
                if (refused != null) return JsonError(refused, 403);
                // The token is checked against the intent and the number of changed identity keys,
                // so a confirmation given for one identity change does not cover a save that
                // changes two.
                var confirm = RequireConfirmToken(changed, IdentityConfirmIntent, identity.Count);
                if (confirm != null) return confirm;
            }

            // Data source keys: unchanged ones are dropped, so the form resubmitting every field is not
            // a data source change.
            foreach (var k in values.Keys.Where(k => WarehouseKeys.Contains(k)
                && NormalizeSettingValue(values[k]) == NormalizeSettingValue(SettingsRepository.Get(k, ""))).ToList())
                values.Remove(k);
            if (values.Count == 0) return JsonError("Nothing to save.");

            // The tier and the allowed values are checked only when a source key really changed.
            // An unchanged invalid value that is already stored is not rechecked here.
            if (values.Keys.Any(WarehouseKeys.Contains))
            {
                var dsDenied = RequireTier(ScomTier.Administrator, "Changing SCOM data sources");
                if (dsDenied != null) return dsDenied;
                string om;
                if (values.TryGetValue("Reads.OperationsManager", out om)
                    && om != "sql" && om != "sdk")
                    return JsonError("Operations Manager reads must use sql or sdk.");
                string warehouseEnabled;
                if (values.TryGetValue("Warehouse.Enabled", out warehouseEnabled)
                    && warehouseEnabled.Length > 0 && warehouseEnabled.ToLowerInvariant() != "off")
                    return JsonError("Warehouse.Enabled is empty (on) or off.");
                string perfSrc;
                if (values.TryGetValue("Perf.Source", out perfSrc)
                    && perfSrc.ToLowerInvariant() != "sdk" && perfSrc.ToLowerInvariant() != "warehouse")
                    return JsonError("Performance source must be sdk or warehouse.");
            }

            if (values.TryGetValue("Maintenance.InstantMMEnabled", out var instantMMRaw))
                values["Maintenance.InstantMMEnabled"] = instantMMRaw == "1" || instantMMRaw.Equals("true", StringComparison.OrdinalIgnoreCase) ? "1" : "";

            // The alert audit export and the database backup both create files from the service account.
            int pathStatus;
            // Both path checks run before the audit-retention gate, so a bad export path is
            // refused before any confirm token is used up.
            var pathProblem = StoragePathError(values, CurrentUser, StoragePaths.DataDirectory(null), out pathStatus);
            if (pathProblem != null) return JsonError(pathProblem, pathStatus);

            // Audit-retention keys that did not change are dropped; changed ones are checked against the
            // floors and need a confirm token.
            var auditKeys = values.Keys.Where(k => AuditKeys.Contains(k)
                && NormalizeSettingValue(values[k]) == NormalizeSettingValue(SettingsRepository.Get(k, ""))).ToList();
            foreach (var k in auditKeys) values.Remove(k);
            if (values.Count == 0) return JsonError("Nothing to save.");
            // Which of those actually changed is recorded with them, from values read before the write.
            var auditKeyList = values.Keys.Where(AuditKeys.Contains).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
            // The before values are taken now, ahead of the write, for both the audit detail and
            // the EventLog entry.
            var auditBefore = auditKeyList.ToDictionary(k => k, k => SettingsRepository.Get(k, ""), StringComparer.OrdinalIgnoreCase);
            if (auditKeyList.Count > 0)
            {
                var refused = AuditSettingsError(values);
                if (refused != null) return JsonError(refused, 400);
                // The token comes from the "auditConfirmToken" body field and is bound to this
                // intent and key count. It is checked only after the floors pass, so a value that
                // would be refused anyway is turned away first.
                if (!ConsumeConfirmToken(PulseJson.Str(changed, "auditConfirmToken", ""), AuditConfirmIntent, auditKeyList.Count))
                    return JsonError("Changing the audit trail's retention needs an explicit confirmation ("
                        + AuditConfirmIntent + ", " + auditKeyList.Count + "). Confirm it in SCOM Pulse and "
                        + "try again.", 428);
            }

            // Validate the pieces that would otherwise fail later or silently mis-target a write.
            if (values.ContainsKey("Overrides.ManagementPack"))
            {
                var mpProblem = ValidateOverridesMp(values["Overrides.ManagementPack"]);
                if (mpProblem != null) return JsonError(mpProblem);
            }
            if (values.ContainsKey("Overrides.CompanyPrefix")
                && values["Overrides.CompanyPrefix"].Length > 0)
            {
                var prefixProblem = OverrideDestinations.ValidateCompanyPrefix(values["Overrides.CompanyPrefix"]);
                if (prefixProblem != null) return JsonError(prefixProblem);
            }
            // When present, Alert.AckResolutionState must parse. The next block can then rely on
            // TryParse succeeding.
            if (values.ContainsKey("Alert.AckResolutionState")
                && !int.TryParse(values["Alert.AckResolutionState"], out _))
                return JsonError("Alert.AckResolutionState must be a number.");
            // The acknowledge default must itself be a state that may be written.
            if (values.ContainsKey("Alert.AckResolutionState")
                && int.TryParse(values["Alert.AckResolutionState"], out var ackState))
            {
                var ackProblem = AlertWriteRules.ValidateState(ackState);
                if (ackProblem != null) return JsonError("Alert.AckResolutionState: " + ackProblem);
            }
            if (values.ContainsKey("Alert.OperatorStates"))
            {
                var numbers = (values["Alert.OperatorStates"] ?? "")
                    .Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                var states = new List<int>();
                foreach (var item in numbers)
                {
                    int state;
                    if (!int.TryParse(item, out state)) return JsonError("Alert.OperatorStates: '" + item + "' is not a resolution state number.");
                    states.Add(state);
                }
                // 255 is taken out of the operator list before validation and is never stored in
                // it.
                states.RemoveAll(v => v == AlertWriteRules.Closed);
                int defaultState;
                // When the same save has no acknowledge state, the stored one is used (249 if none
                // is set), so the operator states are always checked against the default that will
                // be in force.
                if (!values.ContainsKey("Alert.AckResolutionState") || !int.TryParse(values["Alert.AckResolutionState"], out defaultState))
                    defaultState = SettingsRepository.GetInt("Alert.AckResolutionState", AlertWriteRules.DefaultAck);
                var err = AlertWriteRules.ValidateOperatorStates(states, defaultState);
                if (err != null) return JsonError("Resolution states people may set: " + err);
                // The list is stored without duplicates and in ascending order. Example: "250;
                // 249,250" becomes "249,250".
                values["Alert.OperatorStates"] = string.Join("," , states.Distinct().OrderBy(v => v));
            }
            if (values.ContainsKey("Site.DefaultTheme") &&
                !IsTheme(values["Site.DefaultTheme"]))
                return JsonError("Choose Automatic, Light, or Dark for the default theme.");
            if (values.ContainsKey("Site.Name"))
            {
                var siteProblem = SiteBrand.NameError(values["Site.Name"]);
                if (siteProblem != null) return JsonError(siteProblem, 400);
                // The name is validated before it is normalised, so the error refers to what the
                // user typed.
                values["Site.Name"] = SiteBrand.NormalizeName(values["Site.Name"]);
            }
            // Everything above is validation, and nothing is written until every check has passed.
            // After this point a failure cannot undo the write.
            SettingsRepository.SetMany(values);
            // Identity and audit-retention changes are recorded with the values they replaced and what
            // they replaced them with.
            var detail = new
            {
                keys = values.Keys.ToList(),
                identity = identity.Count == 0 ? null : identity.Keys
                    .Select(k => new { key = k, before = identityBefore[k], after = identity[k] }).ToList(),
                auditRetention = auditKeyList.Count == 0 ? null : auditKeyList
                    .Select(k => new { key = k, before = auditBefore[k], after = values[k] }).ToList()
            };
            ActionRepository.Record("SaveSettings", "", "", PulseJson.Serialize(detail), CurrentUser.Name, true,
                values.Count + " setting(s) changed"
                    + (identity.Count > 0 ? " (" + identity.Count + " identity; SCOM user roles re-read requested)" : "")
                    + (auditKeyList.Count > 0 ? " (" + auditKeyList.Count + " audit retention)" : ""));
            // Retention lives in the same database as the trail, so a change to it also leaves a record
            // in the EventLog.
            if (auditKeyList.Count > 0) LogAuditSettingChange(CurrentUser.Name, auditKeyList, auditBefore, values);
            // The role cache is invalidated on every save, not only on identity saves.
            ScomRoleScope.Invalidate();
            var requested = false;
            if (identity.Count > 0)
            {
                // A timestamp is stored so the service re-reads SCOM user roles. The response
                // reports this as roleRefreshRequested.
                SettingsRepository.Set("Sync.RefreshRequested", Db.Now());
                requested = true;
            }
            return JsonOk(new { saved = true, count = values.Count, roleRefreshRequested = requested });
        }

        /// <summary>An EventLog record of an audit-retention settings change. Best effort: settings are
        /// saved before this runs and an EventLog failure must not fail the request.</summary>
        private static void LogAuditSettingChange(string who, List<string> keys,
            Dictionary<string, string> before, Dictionary<string, string> after)
        {
            try
            {
                // A key is in both maps whenever it is in auditKeyList, because it was copied from
                // "values".
                var changes = string.Join("; ", keys.Select(k => k + ": '" + before[k] + "' -> '" + after[k] + "'"));
                // The export is counted as off only when this save clears the export path. An
                // export path left empty from earlier is not reported as off.
                var exportOff = keys.Contains("Audit.ExportPath", StringComparer.OrdinalIgnoreCase)
                    && after["Audit.ExportPath"].Trim().Length == 0;
                EventLog.WriteEntry("SCOM Pulse",
                    (who ?? "?") + " changed how long SCOM Pulse keeps its audit trail. " + changes + ". "
                    + (exportOff
                        ? "The JSONL export is now OFF: pruned actions are deleted rather than moved to a file outside the database."
                        : "Pruned actions are still appended to the JSONL export before deletion.")
                    + " The trail itself is under Administration -> Audit.",
                    EventLogEntryType.Warning, 43);
            }
            catch { }
        }

        internal static bool IsTheme(string theme)
        {
            // The match is exact and case-sensitive, so "Dark" is refused.
            return theme == "automatic" || theme == "light" || theme == "dark";
        }

        [HttpPost]
        public ActionResult TestWarehouse()
        {
            var denied = RequireAdmin();
            if (denied != null) return denied;
            denied = RequireTier(ScomTier.Administrator, "Testing the Data Warehouse connection");
            if (denied != null) return denied;
            var configured = SettingsRepository.Get("Warehouse.Server", "").Trim();
            // With no Warehouse.Server configured, the queued action is labelled so the service
            // resolves the server from SCOM.
            var id = Enqueue("TestWarehouse", "", configured.Length > 0 ? configured : "(resolve from SCOM)", "{}");
            return JsonOk(new { queued = true, actionId = id });
        }

        /// <summary>Ask the service to check its SCOM database read access. Asynchronous: the service
        /// picks up the request and writes the result back to the settings.</summary>
        [HttpPost]
        public ActionResult TestReadAccess()
        {
            var denied = RequireAdmin();
            if (denied != null) return denied;
            denied = RequireTier(ScomTier.Administrator, "Testing SCOM database access");
            if (denied != null) return denied;
            // Each request stores a new GUID. The service is seen as busy until it copies that
            // GUID into Reads.ProbeCompleted.
            SettingsRepository.Set("Reads.ProbeRequested", Guid.NewGuid().ToString("N"));
            return JsonOk(new { queued = true });
        }

        [HttpGet]
        public ActionResult ReadAccessStatus()
        {
            var denied = RequireAdmin();
            if (denied != null) return denied;
            return JsonOk(new
            {
                busy = SettingsRepository.Get("Reads.ProbeRequested", "") != SettingsRepository.Get("Reads.ProbeCompleted", ""),
                summary = SettingsRepository.Get("Reads.ProbeSummary", "")
            });
        }

        [HttpPost]
        public ActionResult ComparePerformanceSources()
        {
            var denied = RequireAdmin();
            if (denied != null) return denied;
            denied = RequireTier(ScomTier.Administrator, "Comparing performance database sources");
            if (denied != null) return denied;
            // Cool down between runs.
            var at = Db.Parse(SettingsRepository.Get("Perf.CompareRequestedUtc", ""));
            // An unparsable or missing timestamp skips the cooldown. A run is allowed at most
            // every five minutes, measured in UTC.
            if (at.HasValue && DateTime.UtcNow - at.Value < TimeSpan.FromMinutes(5))
                return JsonError("Please wait five minutes between performance comparisons. The previous result remains available.", 429);
            // The token and the time are written together, so the cooldown and the busy flag start
            // from the same request.
            SettingsRepository.SetMany(new Dictionary<string, string>
            {
                { "Perf.CompareRequested", Guid.NewGuid().ToString("N") },
                { "Perf.CompareRequestedUtc", Db.Now() }
            });
            return JsonOk(new { queued = true });
        }

        [HttpGet]
        public ActionResult PerformanceComparisonStatus()
        {
            var denied = RequireAdmin();
            if (denied != null) return denied;
            return JsonOk(new
            {
                busy = SettingsRepository.Get("Perf.CompareRequested", "") !=
                    SettingsRepository.Get("Perf.CompareCompleted", ""),
                summary = SettingsRepository.Get("Perf.CompareSummary", ""),
                at = SettingsRepository.Get("Perf.CompareUtc", "")
            });
        }

        [HttpPost]
        public ActionResult UploadLogo()
        {
            var denied = RequireAdmin();
            if (denied != null) return denied;
            var file = Request.Files.Count > 0 ? Request.Files[0] : null;
            // Both a missing upload and an empty one are refused.
            if (file == null || file.ContentLength <= 0) return JsonError("Choose an image file.");
            const int logoMaxBytes = 512 * 1024;
            // ContentLength is checked before the body is read, so an oversized file is never
            // copied into memory. The limit is 512 KB, which is 524,288 bytes.
            if (file.ContentLength > logoMaxBytes)
                return JsonError("The image must be " + (logoMaxBytes / 1024) + " KB or smaller.");
            byte[] data;
            using (var ms = new System.IO.MemoryStream())
            {
                file.InputStream.CopyTo(ms);
                data = ms.ToArray();
            }
            var saveError = SiteBrand.Save(data);
            if (saveError != null) return JsonError(saveError);
            // Logo changes are recorded under SaveSettings with the key Site.Logo, just like
            // ordinary settings saves.
            ActionRepository.Record("SaveSettings", "", "", "{\"keys\":[\"Site.Logo\"]}", CurrentUser.Name, true, "Site logo replaced");
            return JsonOk(new { saved = true });
        }

        [HttpPost]
        public ActionResult RemoveLogo()
        {
            var denied = RequireAdmin();
            if (denied != null) return denied;
            SiteBrand.Clear();
            ActionRepository.Record("SaveSettings", "", "", "{\"keys\":[\"Site.Logo\"]}", CurrentUser.Name, true, "Site logo removed");
            return JsonOk(new { removed = true });
        }

        [HttpPost]
        public ActionResult Refresh(string what = "all")
        {
            var denied = RequireAdmin();
            if (denied != null) return denied;
            // Any value other than "catalog" queues a full refresh.
            var id = Enqueue(what == "catalog" ? "RefreshCatalog" : "RefreshAll", "", "", "{}");
            return JsonOk(new { queued = true, actionId = id });
        }

        internal static readonly HashSet<string> Editable = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Alert.PollSeconds", "Alert.FullSyncMinutes", "Alert.RetentionDays",
            "Object.PollSeconds", "Object.FullSyncMinutes",
            "Group.SyncBatch", "Group.SyncMinutes", "Group.WatchedSyncMinutes", "Catalog.SyncMinutes",
            "Perf.PollSeconds", "Perf.WatchedPollSeconds", "Perf.RetentionDays", "Perf.DefaultHours",
            "Audit.RetentionDays", "Object.TrackedClasses", "Health.KeyGroups",
            "Alert.AckResolutionState", "Alert.OperatorStates", "Alert.ActionComment",
            "Site.Name", "Site.DefaultTheme", "Site.ScomWebConsoleUrl",
            "Overrides.ManagementPack", "Overrides.CompanyPrefix",
            "Notification.From",
            "Task.RunRetentionDays", "Auth.ScomRoleTtlMinutes", "Alert.RescoreSeconds",
            "Audit.RetentionFloorDays", "Audit.ExportPath",
            "Auth.BreakGlass",
            "Backup.Path", "Backup.IntervalHours", "Backup.Keep", "Db.IntegrityCheckHours",
            "Reads.OperationsManager", "Warehouse.Enabled", "Warehouse.RetentionDays", "Perf.Source",
            "Maintenance.InstantMMEnabled", "Share.Enabled", "Share.AllowAnonymous", "Share.AllowEmbedding",
            "Share.MaxLifetimeDays", "Share.RequireExpiry", "Share.DefaultRefreshSeconds",
            "Share.RateLimitPerMinute", "Share.CacheSeconds",
            "Share.VisitRetentionDays", "Share.RevalidateDays", "Share.TrustedProxies"
        };

        internal static readonly HashSet<string> WarehouseKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // The warehouse and management-server source keys. Changing them needs the SCOM
            // Administrator profile.
            "Reads.OperationsManager", "Warehouse.Enabled", "Warehouse.RetentionDays", "Perf.Source"
        };

        /// <summary>The keys that move who can administer SCOM Pulse, or what an anonymous share link
        /// exposes. A save changing one is refused below the SCOM Administrator profile and held behind
        /// RequireConfirmToken.</summary>
        internal static readonly HashSet<string> IdentityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Auth.BreakGlass", "Auth.ScomRoleTtlMinutes", "Share.Enabled", "Share.AllowAnonymous"
        };

        /// <summary>Keys <see cref="Save"/> treats as an audit-retention change: a change is checked
        /// against hard floors, needs a confirm token and is also written to the EventLog.</summary>
        internal static readonly HashSet<string> AuditKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Audit.RetentionDays", "Audit.RetentionFloorDays", "Audit.ExportPath"
        };
    }
}
