/*
 * Provides the controller actions for agent deployment jobs and management pack operations. For
 * agent jobs, StartAgentJob resolves the primary and failover servers from the health-service
 * inventory and can deposit an explicit account's password through CredentialPipe under a new
 * handle. It then whitelists the options, stores the job with its targets, enqueues the matching
 * queue action and binds that action's id back to the job. The read endpoints list or show jobs,
 * narrowing to the caller's own jobs under a scoped role, and cancel records a request rather than
 * stopping work. The management pack actions check permissions and input, then enqueue inspect,
 * import, create, uninstall or export work; import runs in two steps through a staging folder
 * beside the database, and download serves a file the export job left in a sibling folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;

namespace Pulse.Web.Controllers
{
    public partial class ApiController : PulseController
    {
        /// <summary>
        /// Validates the primary/failover servers and the account mode, then records the job
        /// and queues the work item.
        /// Used by Push, Repair, Discover, Uninstall, Assign and Update.
        /// </summary>
        private ActionResult StartAgentJob(string kind, Dictionary<string, object?> body,
                                           List<AgentPushTarget> targets, string? defaultPrimaryName, string label)
        {
            // Both identifiers are optional, and the match below ignores an empty one, so a blank
            // id or name in the body cannot match a server whose id or name is also blank.
            string primaryId = PulseJson.Str(body, "primaryId").Trim();
            string primaryName = PulseJson.Str(body, "primaryName").Trim();
            // Loads up to 500 health services and keeps only those whose kind is not "agent"; the
            // primary and every failover must be found in this list.
            List<HealthServiceInfo> servers = AdminRepository.HealthServices(null, 500, 0, false)
                .Where(h => h.Kind != "agent").ToList();
            HealthServiceInfo? primary = servers.FirstOrDefault(h => (primaryId.Length > 0 && string.Equals(h.Id, primaryId, StringComparison.OrdinalIgnoreCase)) ||
                                                                     (primaryName.Length > 0 && string.Equals(h.Name, primaryName, StringComparison.OrdinalIgnoreCase)));
            // Fallback order is the caller's id or name, then the default name passed by the
            // calling action, then, only for repair, uninstall and update, the first server of
            // kind "managementserver"; other kinds fail without an explicit or default pick.
            if (primary == null && !string.IsNullOrEmpty(defaultPrimaryName))
                primary = servers.FirstOrDefault(h => string.Equals(h.Name, defaultPrimaryName, StringComparison.OrdinalIgnoreCase));
            if (primary == null && (kind == "repair" || kind == "uninstall" || kind == "update"))
                primary = servers.FirstOrDefault(h => h.Kind == "managementserver");
            // The error quotes whichever identifier the caller sent, preferring the name over the
            // id.
            if (primary == null)
                return JsonError(primaryName.Length > 0 || primaryId.Length > 0
                    ? "Management server '" + (primaryName.Length > 0 ? primaryName : primaryId) + "' is not in the inventory. Refresh the inventory and pick it again."
                    : "Pick the primary management server.");

            var failovers = new List<Dictionary<string, object?>>();
            // Each failover entry may be an object carrying "id", or a bare value whose string
            // form is matched against both server id and name.
            foreach (object? fo in PulseJson.Array(body, "failovers"))
            {
                var d = fo as Dictionary<string, object?>;
                string fid = d != null ? PulseJson.Str(d, "id") : fo!.ToString();
                HealthServiceInfo? fsvr = servers.FirstOrDefault(h => string.Equals(h.Id, fid, StringComparison.OrdinalIgnoreCase) ||
                                                                      string.Equals(h.Name, fid, StringComparison.OrdinalIgnoreCase));
                // A single unknown failover rejects the whole request before anything is stored or
                // sent.
                if (fsvr == null) return JsonError("Failover management server '" + fid + "' is not in the inventory.");
                // Drops the primary and duplicates by resolved id, so naming one server once by id
                // and once by name leaves a single entry, and listing the primary as a failover
                // adds nothing.
                if (fsvr.Id != primary.Id && failovers.All(x => (string)x["id"]! != fsvr.Id))
                    failovers.Add(new Dictionary<string, object?> { { "id", fsvr.Id }, { "name", fsvr.Name } });
            }

            // Anything other than exactly "explicit", including a missing value, selects "action".
            string accountMode = PulseJson.Str(body, "accountMode", "action") == "explicit" ? "explicit" : "action";
            string? accountDomain = null, accountUser = null;
            string accountUserLabel = "";
            string credHandle = "";
            if (accountMode == "explicit")
            {
                string? acctErr;
                if (!AgentPushInput.TryParseAccount(PulseJson.Str(body, "account"), out accountDomain, out accountUser, out acctErr))
                    return JsonError(acctErr!);
                string password = PulseJson.Str(body, "password");
                if (password.Length == 0) return JsonError("Enter the account's password (it is handed to the service in memory and never stored).");
                accountUserLabel = accountDomain + "\\" + accountUser;
                // The "N" format gives 32 hex digits without dashes; this handle is the only
                // reference to the deposited credential that is stored with the job.
                credHandle = Guid.NewGuid().ToString("N");
                try
                {
                    // The deposit must succeed before the job exists: any exception is returned as
                    // a 503 and no job row or queue entry is created.
                    CredentialPipe.Send(new CredentialPipe.Deposit
                    {
                        handle = credHandle, domain = accountDomain, user = accountUser,
                        password = password, requestedBy = CurrentUser.Name
                    }, 3000);
                }
                catch (Exception ex) { return JsonError(ex.Message, 503); }
                password = ""; // don't store it in the job options JSON
                // Removes the password from the caller's dictionary, so the body no longer carries
                // it once this method returns.
                body.Remove("password");
            }
            else
            {
                // The password key is removed in action mode too, where it is never read.
                body.Remove("password");
            }

            // options travel through to the executor (installPath, enableProxy, ldapDomain, ...)
            var options = body.ContainsKey("options") ? body["options"] as Dictionary<string, object?> : null;
            // opts is a whitelist: only installPath, enableProxy, verify and the three keys below
            // are copied, so any other key under "options" is dropped, and a missing or non-object
            // "options" leaves opts empty.
            var opts = new Dictionary<string, object?>();
            if (options != null)
            {
                string cleanPath = PulseJson.Str(options, "installPath").Trim();
                if (cleanPath.Length > 0)
                {
                    // Accepts a path of at most 200 characters, free of invalid path characters
                    // and starting with a drive letter, colon and backslash; "D:\Agents" passes,
                    // while "Agents" or "\\host\share" is rejected.
                    if (cleanPath.Length > 200 || cleanPath.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0 ||
                        !Regex.IsMatch(cleanPath, @"^[A-Za-z]:\\"))
                        return JsonError("The install path must be an absolute local path on the target, e.g. D:\\Program Files\\Microsoft Monitoring Agent.");
                    opts["installPath"] = cleanPath;
                }
                opts["enableProxy"] = PulseJson.Bool(options, "enableProxy");
                // verify is read with a default of true, so it stays on unless the caller sends
                // it; enableProxy uses PulseJson.Bool's own default.
                opts["verify"] = PulseJson.Bool(options, "verify", true);
                // These three are copied as sent, without type conversion, and only when present.
                foreach (string k in new[] { "ldapDomain", "ldapFilter", "computerType" })
                    if (options.ContainsKey(k)) opts[k] = options[k];
            }

            // The job row and its targets are created before queueing so the new jobId can go into
            // the payload and serve as the queue entry's key; AccountUser stays empty in action
            // mode.
            long jobId = AgentPushRepository.Create(new AgentPushJob
            {
                Kind = kind,
                RequestedBy = CurrentUser.Name,
                PrimaryServerId = primary.Id,
                PrimaryServerName = primary.Name,
                FailoverJson = PulseJson.Serialize(failovers),
                AccountMode = accountMode,
                AccountUser = accountMode == "explicit" ? accountDomain + "\\" + accountUser : "",
                CredentialHandle = credHandle,
                OptionsJson = PulseJson.Serialize(opts)
            }, targets);

            // The queued payload lists target inputs, failover names and the account label, but no
            // password; the executor gets the credential only through the handle stored on the
            // job.
            var payload = new Dictionary<string, object?>
            {
                { "jobId", jobId }, { "kind", kind }, { "targets", targets.Select(t => t.Input).ToList() },
                { "primary", primary.Name }, { "failovers", failovers.Select(f => (object?)f["name"]).ToList() },
                { "accountMode", accountMode }, { "accountUser", accountUserLabel }, { "options", opts },
                { "executesAs", "service account" }
            };
            // Maps the job kind to a queue action name; any kind not listed here, push included,
            // becomes "PushAgents".
            string queueAction = kind == "repair" ? "RepairAgent" : kind == "discover" ? "DiscoverComputers" : kind == "uninstall" ? "UninstallAgents" : kind == "assign" ? "AssignAgents" : kind == "update" ? "UpdateAgents" : "PushAgents";
            long actionId = Enqueue(queueAction, jobId.ToString(), label, PulseJson.Serialize(payload));
            // Links the job to its queue entry; this runs after Enqueue because the action id does
            // not exist before it.
            AgentPushRepository.BindAction(jobId, actionId);

            // The counts come from the Stage values already on the targets passed in, not from
            // anything computed here.
            int skipped = targets.Count(t => t.Stage == "Skipped");
            int queued = targets.Count(t => t.Stage == "Queued");
            return JsonOk(new { ok = true, jobId, actionId, preflightSkipped = skipped, queued });
        }

        [HttpGet]
        public ActionResult AgentPushJobs(int limit = 20)
        {
            ActionResult? denied = RequireAdministrationRead("Agent deployment", new[] { "Agent__Get" });
            if (denied != null) return denied;
            // Clamps limit to 1..100, so 0 becomes 1 and 500 becomes 100.
            var jobs = AgentPushRepository.Recent(Math.Min(Math.Max(1, limit), 100));
            // Filtering happens after the fetch, so a scoped user can receive fewer than limit
            // jobs even when more of their own exist.
            if (AdministrationReadScope(new[] { "Agent__Get" }) != null) // scoped role: only their own jobs
                jobs = jobs.Where(j => string.Equals(j.RequestedBy, CurrentUser.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            return JsonOk(jobs.Select(JobVm).ToList());
        }

        [HttpGet]
        public ActionResult AgentPushJob(long id)
        {
            ActionResult? denied = RequireAdministrationRead("Agent deployment", new[] { "Agent__Get" });
            if (denied != null) return denied;
            var job = AgentPushRepository.Get(id);
            if (job == null) return JsonError("Job not found.", 404);
            // Applies the same scoped-role rule as the list: a scoped reader sees only jobs whose
            // RequestedBy matches their name, ignoring case.
            if (AdministrationReadScope(new[] { "Agent__Get" }) != null && !string.Equals(job.RequestedBy, CurrentUser.Name, StringComparison.OrdinalIgnoreCase))
                return JsonError("This job was started by someone else, and your SCOM role for agents is limited to certain groups.", 403);
            // log is filled only when Preflight equals "managed", in which case it repeats Detail;
            // otherwise it is null.
            var targets = AgentPushRepository.Targets(id).Select(t => new
            {
                t.Id, t.Input, t.Name, t.Stage, t.Percent, t.Preflight, t.Summary, t.Detail,
                t.ErrorCode, t.ErrorClass, t.NextAction,
                updated = Db.Fmt(t.UpdatedUtc), final = t.IsFinal,
                log = t.Preflight == "managed" ? t.Detail : null
            }).ToList();
            return JsonOk(new { job = JobVm(job), targets });
        }

        /// <summary>
        /// One job shape shared by the list and detail endpoints; timestamps go through Db.Fmt and
        /// failovers expose only the Failovers map's values.
        /// </summary>
        private static object JobVm(AgentPushJob j) => new
        {
            j.Id, actionId = j.ActionId, j.Kind,
            j.Status,
            requestedBy = j.RequestedBy,
            requested = Db.Fmt(j.RequestedUtc), started = Db.Fmt(j.StartedUtc), completed = Db.Fmt(j.CompletedUtc),
            primary = j.PrimaryServerName, primaryId = j.PrimaryServerId,
            failovers = j.Failovers.Values.ToList(),
            accountMode = j.AccountMode, accountUser = j.AccountUser, j.Options,
            j.Total, j.Succeeded, j.Failed, j.InProgress, j.Summary,
            cancelRequested = j.CancelRequested, finished = j.IsFinished
        };

        [HttpPost]
        public ActionResult AgentPushCancel()
        {
            // Cancelling requires the PushAgents permission whatever the job's kind.
            ActionResult? denied = RequireAction("PushAgents", "Cancelling an agent push");
            if (denied != null) return denied;
            long id = PulseJson.Int(ReadBodyObject(), "id");
            var job = AgentPushRepository.Get(id);
            if (job == null) return JsonError("Job not found.", 404);
            // The finished check gives a clearer message; RequestCancel returning false covers
            // jobs that cannot be cancelled by the time of the request.
            if (job.IsFinished) return JsonError("This job has already finished.");
            if (!AgentPushRepository.RequestCancel(id)) return JsonError("This job can no longer be cancelled.");
            // Only the cancel request is recorded here; the job is not stopped by this action.
            ActionRepository.Record("CancelAgentPush", id.ToString(), "Cancel agent job " + id, "{}", CurrentUser.Name, true, "Cancel requested");
            return JsonOk(new { ok = true });
        }

        [HttpGet]
        public ActionResult ManagementPacks(string? text = null)
        {
            ActionResult denied = RequireRead();
            if (denied != null) return denied;
            var rows = CatalogRepository.ManagementPacks();
            // A blank or whitespace filter returns every pack; otherwise the trimmed text must
            // occur, ignoring case, in Name or DisplayName.
            if (!string.IsNullOrWhiteSpace(text))
            {
                string t = text.Trim();
                rows = rows.Where(m => m.Name.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       m.DisplayName.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }
            return JsonOk(rows.Select(m => new { m.Id, m.Name, m.DisplayName, m.Version, m.Sealed }).ToList());
        }

        // ---------------------------------------------------------------------------------
        // Import management pack — two steps: the uploaded file is staged and queued for
        // inspection first, then the staged file is queued for import.
        private static string StagingDir()
        {
            // The staging folder sits beside the database file, or under the temp path when that
            // directory cannot be determined; CreateDirectory leaves an existing folder in place.
            string dir = Path.Combine(Path.GetDirectoryName(Db.DatabasePath) ?? Path.GetTempPath(), "mp-import");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Deletes staged files last written more than two hours ago; errors on a single file or on
        /// the whole sweep are swallowed so an upload never fails because of cleanup.
        /// </summary>
        private static void SweepStaging()
        {
            try
            {
                foreach (string f in Directory.GetFiles(StagingDir()))
                    if (System.IO.File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddHours(-2))
                        try { System.IO.File.Delete(f); } catch { }
            }
            catch { }
        }

        [HttpPost]
        public ActionResult StageMp()
        {
            ActionResult denied = RequireAction("ImportManagementPack", "Importing a management pack");
            if (denied != null) return denied;
            if (Request.Files.Count == 0) return JsonError("No file uploaded.");
            var file = Request.Files[0];
            // GetFileName strips any directory part the client sent; the name is used only for
            // display and its extension, while the stored file gets a generated name.
            string fileName = Path.GetFileName(file.FileName ?? "");
            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            if (ext != ".xml" && ext != ".mp" && ext != ".mpb")
                return JsonError("Only .xml (unsealed), .mp (sealed) and .mpb (bundle) management packs can be imported.");
            // The upper limit is 50 * 1024 * 1024 = 52,428,800 bytes.
            if (file.ContentLength <= 0 || file.ContentLength > 50 * 1024 * 1024)
                return JsonError("The file is empty or larger than 50 MB.");
            SweepStaging();
            // The handle is 32 hex digits plus the lowercase extension, the exact shape ImportMp's
            // pattern accepts later.
            string handle = Guid.NewGuid().ToString("N") + ext;
            string stagedPath = Path.Combine(StagingDir(), handle);
            string hash;
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(stagedPath, FileMode.CreateNew, FileAccess.ReadWrite))
            {
                file.InputStream.CopyTo(fs);
                fs.Flush();
                // Rewinds to hash the bytes as written to disk; the result is 64 lowercase hex
                // characters without dashes.
                fs.Position = 0;
                hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
            long jobId = Enqueue("InspectManagementPack", "", fileName,
                PulseJson.Serialize(new { fileName, stagedPath, sha256 = hash, bytes = file.ContentLength }));
            // The client must send back the staged handle, and the hash, to ImportMp for the
            // second step.
            return JsonOk(new { ok = true, jobId, staged = handle, sha256 = hash });
        }

        [HttpPost]
        public ActionResult ImportMp()
        {
            ActionResult denied = RequireAction("ImportManagementPack", "Importing a management pack");
            if (denied != null) return denied;
            var body = ReadBodyObject();
            string staged = PulseJson.Str(body, "staged");
            string displayFile = Path.GetFileName(PulseJson.Str(body, "fileName") ?? "");
            // Only names shaped like a staging handle pass, so the value cannot hold separators or
            // "..", and the combined path stays inside the staging folder.
            if (!Regex.IsMatch(staged ?? "", @"^[0-9a-f]{32}\.(xml|mp|mpb)$"))
                return JsonError("Unknown staged file.");
            string stagedPath = Path.Combine(StagingDir(), staged!);
            // The staged file may have been removed by the two-hour sweep that runs on each new
            // upload.
            if (!System.IO.File.Exists(stagedPath)) return JsonError("The uploaded file is no longer staged — upload it again.");
            string hash = PulseJson.Str(body, "sha256"); // the hash returned when the file was staged
            long jobId = Enqueue("ImportManagementPack", "", displayFile,
                PulseJson.Serialize(new { fileName = displayFile, stagedPath, sha256 = hash,
                    bytes = new FileInfo(stagedPath).Length }));
            return JsonOk(new { ok = true, jobId, sha256 = hash });
        }

        [HttpPost]
        public ActionResult CreateMp()
        {
            ActionResult denied = RequireAction("CreateManagementPack", "Creating a management pack");
            if (denied != null) return denied;
            var body = ReadBodyObject();
            string name = PulseJson.Str(body, "name").Trim();
            string displayName = PulseJson.Str(body, "displayName").Trim();
            string description = PulseJson.Str(body, "description").Trim();
            // Reports the first problem: the override-pack check runs only when CreateMpProblem
            // returns null.
            string? error = Pulse.Data.OverrideDestinations.CreateMpProblem(name, displayName) ?? SettingsController.ValidateOverridesMp(name);
            if (error != null) return JsonError(error);
            long jobId = Enqueue("CreateManagementPack", "", name,
                PulseJson.Serialize(new { name, displayName, @description = description }));
            return JsonOk(new { ok = true, jobId });
        }

        /// <summary>Suggests a name for a new override pack, derived from the source pack and the company prefix.</summary>
        [HttpGet]
        public ActionResult CreateMpSuggest(string? source)
        {
            ActionResult denied = RequireAction("CreateManagementPack", "Creating a management pack");
            if (denied != null) return denied;
            // Without a source that yields a family, no name can be derived, so the request is
            // refused.
            string? family = Pulse.Data.OverrideDestinations.FamilyOf(source);
            if (string.IsNullOrEmpty(family))
                return JsonError("Pick a management pack to derive the name from.");
            string prefix = SettingsRepository.Get("Overrides.CompanyPrefix", "").Trim();
            string fallbackName = family + ".Overrides";
            // Dots become spaces for the display name, so family "A.B" gives "A.B.Overrides" and
            // "A B Overrides".
            string fallbackDisplay = family!.Replace(".", " ") + " Overrides";
            // With a prefix, the prefixed family name is returned when it is a valid identity;
            // otherwise the unprefixed fallback is returned with a warning, plus the identity
            // SuggestIdentity proposes when it gives one.
            if (prefix.Length > 0)
            {
                string prefixed = Pulse.Data.OverrideDestinations.FamilyPackName(prefix, family!);
                if (Pulse.Data.OverrideDestinations.IdentityProblem(prefixed) == null)
                    return JsonOk(new
                    {
                        name = prefixed,
                        displayName = Pulse.Data.OverrideDestinations.FamilyPackDisplayName(prefix, family!),
                        @namespaced = true,
                        warning = (string?)null
                    });
                string? hint = Pulse.Data.OverrideDestinations.SuggestIdentity(prefix);
                return JsonOk(new
                {
                    name = fallbackName,
                    displayName = fallbackDisplay,
                    @namespaced = false,
                    warning = "Your company prefix '" + prefix + "' cannot start a management pack identity, so it is left out of the suggested name" +
                        (hint != null ? " — set the prefix to '" + hint + "' in Settings → SCOM integration to namespace these packs." : ".")
                });
            }
            // Without a prefix, the fallback name is checked too, and its identity problem is
            // returned as the error.
            if (Pulse.Data.OverrideDestinations.IdentityProblem(fallbackName) != null)
                return JsonError(Pulse.Data.OverrideDestinations.IdentityProblem(fallbackName)!);
            return JsonOk(new { name = fallbackName, displayName = fallbackDisplay, @namespaced = false, warning = (string?)null });
        }

        [HttpPost]
        public ActionResult DeleteMp()
        {
            ActionResult denied = RequireAction("UninstallManagementPack", "Removing a management pack");
            if (denied != null) return denied;
            var body = ReadBodyObject();
            string id = PulseJson.Str(body, "id");
            // Looks up the pack by exact, case-sensitive id in the catalog's current list.
            ManagementPackInfo pack = CatalogRepository.ManagementPacks().FirstOrDefault(m => m.Id == id);
            if (pack == null) return JsonError("Management pack not found.", 404);
            // Removal has two gates: the typed name must equal the pack's name ignoring case, and
            // RequireConfirmToken must then pass.
            if (!string.Equals(PulseJson.Str(body, "confirmName").Trim(), pack.Name, StringComparison.OrdinalIgnoreCase))
                return JsonError("Type the management pack's exact name (" + pack.Name + ") to confirm removal.");
            ActionResult gate = RequireConfirmToken(body, "UninstallManagementPack", 1);
            if (gate != null) return gate;
            long jobId = Enqueue("UninstallManagementPack", pack.Id, pack.Name, "{}");
            return JsonOk(new { ok = true, jobId });
        }

        [HttpPost]
        public ActionResult ExportMp()
        {
            ActionResult denied = RequireAction("ExportManagementPack", "Exporting a management pack");
            if (denied != null) return denied;
            var body = ReadBodyObject();
            string id = PulseJson.Str(body, "id");
            ManagementPackInfo pack = CatalogRepository.ManagementPacks().FirstOrDefault(m => m.Id == id);
            if (pack == null) return JsonError("Management pack not found.", 404);
            // Sealed packs are refused here and again at download, so no export is queued for
            // them.
            if (pack.Sealed) return JsonError("Sealed management packs cannot be exported as XML.");
            long jobId = Enqueue("ExportManagementPack", pack.Id, pack.Name, "{}");
            return JsonOk(new { ok = true, jobId });
        }

        [HttpGet]
        public ActionResult ExportMpDownload(string id)
        {
            ActionResult denied = RequireAction("ExportManagementPack", "Exporting a management pack");
            if (denied != null) return denied;
            ManagementPackInfo pack = CatalogRepository.ManagementPacks().FirstOrDefault(m => m.Id == id);
            if (pack == null) return JsonError("Management pack not found.", 404);
            if (pack.Sealed) return JsonError("Sealed management packs cannot be exported as XML.");
            // The export folder sits beside the database file, or under "." when that directory
            // cannot be determined; the file is expected to be written by the queued export job.
            string folder = Path.Combine(Path.GetDirectoryName(Db.DatabasePath) ?? ".", "mp-export");
            string fileName = pack.Name + ".xml";
            string path = Path.GetFullPath(Path.Combine(folder, fileName));
            // Resolving the full path and requiring it to start with the folder plus a separator
            // keeps a pack name containing ".." or separators from reaching outside mp-export; an
            // absent file gives the same 404.
            if (!path.StartsWith(Path.GetFullPath(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                !System.IO.File.Exists(path))
                return JsonError("The export is not ready yet — run Export XML first, then download.", 404);
            // Reads the whole file into memory and returns it as application/xml under the pack's
            // name.
            return File(System.IO.File.ReadAllBytes(path), "application/xml", fileName);
        }
    }
}
