using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Pulse.Data;

namespace Pulse.Web.Controllers
{
    public partial class ApiController : Pulse.Web.Infrastructure.PulseController
    {
        // ---------------------------------------------- administration

        [HttpGet]
        public ActionResult AdminInventory()
        {
            var denied = RequireAdministrationRead("The administration inventory");
            if (denied != null) return denied;
            // Each list is gated on its own read method, so a role-limited user gets an empty list rather than a
            // refusal of the whole screen.
            Func<string, bool> may = op => CurrentUser.Grants("ManagementGroupAdministration__Get", op);
            // An empty array rather than null, so the client always receives a list it can
            // iterate, and a denied section looks the same as an empty one.
            object none = new object[0];
            return JsonOk(new
            {
                channels = may("NotificationEndpoint__Get") ? AdminRepository.Channels().Select(c => new { id = c.Id, name = c.Name, displayName = c.DisplayName, kind = c.Kind, detail = c.Detail, config = Cfg(c.ConfigJson) }) : none,
                subscribers = may("NotificationRecipient__Get") ? AdminRepository.Subscribers().Select(s => new { id = s.Id, name = s.Name, devices = s.Devices, schedule = s.ScheduleSummary, config = Cfg(s.ConfigJson) }) : none,
                runAsAccounts = may("SecureData__Get") ? AdminRepository.RunAsAccounts().Select(a => new { id = a.Id, name = a.Name, description = a.Description, type = a.Type, userName = a.UserName, distribution = a.Distribution, lastModified = Db.Fmt(a.LastModified), config = Cfg(a.ConfigJson) }) : none,
                runAsProfiles = may("SecureData__Get") ? AdminRepository.RunAsProfiles().Select(p => new { id = p.Id, name = p.Name, displayName = p.DisplayName, description = p.Description, managementPack = p.ManagementPack, associations = p.Associations.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries), config = Cfg(p.ConfigJson) }) : none,
                resourcePools = may("ResourcePool__Get") ? AdminRepository.ResourcePools().Select(p => new { id = p.Id, name = p.Name, displayName = p.DisplayName, description = p.Description, dynamic = p.IsDynamic, members = p.Members, config = Cfg(p.ConfigJson) }) : none,
                connectors = may("Connector__Get") ? AdminRepository.Connectors().Select(c => new { id = c.Id, name = c.Name, displayName = c.DisplayName, description = c.Description, initialized = c.Initialized, internalConnector = c.IsInternal }) : none,
                // SCOM user roles. Each carries everything the editor needs up front (members, cache-resolved group
                // and class labels), so a single role can be opened without another call.
                userRoles = may("UserRole__Get") ? UserRoleRepository.All().Select(r => new
                {
                    id = r.Id, name = r.Name, displayName = r.DisplayName,
                    profile = r.Profile, system = r.IsSystem,
                    allGroups = r.AllGroups, allClasses = r.AllClasses, allTasks = r.AllTasks,
                    members = r.Members,
                    groupCount = r.GroupIds.Count, classCount = r.ClassIds.Count, taskCount = r.TaskIds.Count,
                    groups = NameObjects(r.GroupIds),
                    classes = NameClasses(r.ClassIds),
                    tasks = r.TaskIds
                }) : none,
                profiles = UserRoleRepository.Profiles(),
                isAgent = CurrentUser.MayQueue("SaveUserRole"),
                canAuthorGroups = CanAuthorGroups(CurrentUser),
                tier = CurrentUser.Tier.ToString(),
                scomProfile = CurrentUser.ScomProfile
            });
        }

        /// <summary>Settings JSON stored in the Pulse database -> dictionary. Empty config becomes an empty object.</summary>
        private static Dictionary<string, object> Cfg(string json)
        {
            return string.IsNullOrEmpty(json) ? new Dictionary<string, object>() : PulseJson.Object(json);
        }

        /// <summary>A stored-group id -> its display name from the Pulse object cache, falling back to the id so the
        /// editor still shows something (and can remove it) when the group is out of cache.</summary>
        private static List<object> NameObjects(List<string> ids)
        {
            return ids.Select(id =>
            {
                var o = ObjectRepository.Get(id);
                // The cast to object lets one list hold the anonymous rows.
                return (object)new { id = id, name = o == null ? id : o.DisplayName };
            }).ToList();
        }

        private static List<object> NameClasses(List<string> ids)
        {
            return ids.Select(id =>
            {
                var c = CatalogRepository.GetClass(id);
                // Label order is display name, then class name, then the raw id, so the editor
                // never shows a blank entry.
                return (object)new { id = id, name = c == null ? id : (string.IsNullOrEmpty(c.DisplayName) ? c.Name : c.DisplayName) };
            }).ToList();
        }

        [HttpPost]
        public ActionResult AdminAction()
        {
            var body = ReadBodyObject();
            var type = PulseJson.Str(body, "type");
            // An unknown type answers with the administration-read refusal when the caller lacks
            // that right, so only a reader learns that the type is unknown (400).
            if (!AdminWriteTypes.Contains(type)) return RequireAdministrationRead("Administration writes") ?? JsonError("Unknown administration action.", 400);
            // Each card type has its own method.
            var actionDenied = RequireAction(type, "This administration change");
            if (actionDenied != null) return actionDenied;

            var id = PulseJson.Str(body, "id");
            // Prove the object exists before the write is queued - and take its display name in the same
            // read. AdminActionLabel is the existence check (null means the item is gone), so a stale browser
            // tab gets a clean refusal.
            var adminLabel = AdminActionLabel(type, body, id);
            if (adminLabel == null) return JsonError("That item no longer exists. Refresh the inventory.", 404);
            // A destructive change needs a confirm token minted first; this POST echoes it back.
            if (DestructiveAdminTypes.Contains(type))
            {
                var denied = RequireConfirmToken(body, type, 1);
                if (denied != null) return denied;
            }
            // An internal connector cannot be removed.
            if (type == "DeleteConnector")
            {
                // A missing connector falls through here because AdminActionLabel has already
                // returned 404 for it.
                var doomed = AdminRepository.Connector(id);
                if (doomed != null && doomed.IsInternal)
                    return JsonError(ScomConnectors.CannotRemove(doomed.Name), 403);
            }
            // A Run As password must never reach the job queue; a body carrying a credential is refused.
            if (body.ContainsKey("password") || body.ContainsKey("secureData"))
                return JsonError("SCOM Pulse never handles Run As credentials. Set or rotate the password in the Operations console.", 400);
            // The whole posted body becomes the job payload, which is why credential keys are
            // refused before this line.
            var jobId = Enqueue(type, id, adminLabel, PulseJson.Serialize(body));
            return JsonOk(new { ok = true, jobId = jobId });
        }

        /// <summary>The human label for an administration write's target, taken from the live inventory.
        /// Returns null when the addressed item does not exist - the caller refuses with a 404 rather
        /// than queueing a write whose target has vanished. Types without a case get an empty label.</summary>
        private static string AdminActionLabel(string type, Dictionary<string, object> body, string id)
        {
            switch (type)
            {
                case "SaveChannel":
                    // Save types take their label from the posted body and do no lookup, so a
                    // create with no stored row still passes.
                    return PulseJson.Str(body, "displayName");
                case "DeleteChannel":
                    { var c = AdminRepository.Channel(id); return c == null ? null : c.DisplayName; }
                case "SaveSubscriber":
                    return PulseJson.Str(body, "name");
                case "DeleteSubscriber":
                    { var s = AdminRepository.Subscriber(id); return s == null ? null : s.Name; }
                case "SaveUserRole":
                    return PulseJson.Str(body, "displayName");
                case "DeleteUserRole":
                    { var r = UserRoleRepository.Get(id); return r == null ? null : r.DisplayName; }
                case "SavePool":
                    return PulseJson.Str(body, "displayName");
                case "DeletePool":
                    { var p = AdminRepository.ResourcePool(id); return p == null ? null : p.DisplayName; }
                case "SaveRunAsAssociation": case "RemoveRunAsAssociation":
                    { var prof = AdminRepository.RunAsProfile(PulseJson.Str(body, "profileId")); return prof == null ? null : prof.DisplayName; }
                case "SetRunAsDistribution": case "UpdateRunAsAccount": case "DeleteRunAsAccount":
                    { var acct = AdminRepository.RunAsAccount(string.IsNullOrEmpty(id) ? PulseJson.Str(body, "accountId") : id); return acct == null ? null : acct.Name; }
                case "DeleteConnector":
                    { var c = AdminRepository.Connector(id); return c == null ? null : c.DisplayName; }
                default:
                    // The default is an empty string, not null, so a write type with no case here
                    // passes the existence check and is queued with a blank label.
                    return "";
            }
        }

        [HttpGet]
        public ActionResult HealthServices(string q = null, int limit = 100, int offset = 0, bool serversOnly = false)
        {
            var denied = RequireAdministrationRead("The management server list", "ManagementServer__Get");
            if (denied != null) return denied;
            // A limited user sees only the servers in the scope they hold, on every call shape.
            var servers = AdminRepository.HealthServices(q, Math.Max(1, Math.Min(limit, 500)), offset, serversOnly, AdministrationReadScope("ManagementServer__Get"));
            return JsonOk(servers.Select(h => new { id = h.Id, name = h.Name, kind = h.Kind, pool = h.PoolObjectId }));
        }

        [HttpPost]
        public ActionResult RefreshAdmin()
        {
            var denied = RequireAction("RefreshAdmin", "Refreshing the administration inventory");
            if (denied != null) return denied;
            // Optional; an empty body refreshes everything.
            var agentsOnly = PulseJson.Bool(ReadBodyObject(), "agentsOnly", false);
            var jobId = Enqueue("RefreshAdmin", "", "", PulseJson.Serialize(new { agentsOnly = agentsOnly }));
            return JsonOk(new { ok = true, jobId = jobId });
        }

        // ---------------------------------------------- groups (author-only writes)

        [HttpPost]
        public ActionResult GroupAction()
        {
            var denied = RequireOperator();
            if (denied != null) return denied;
            denied = RequireTier(ScomTier.Author, "Group authoring");
            if (denied != null) return denied;

            var body = ReadBodyObject();
            var type = PulseJson.Str(body, "type");
            // An empty id after trimming means a new group on SaveGroup.
            var id = PulseJson.Str(body, "id").Trim();

            if (type == "DeleteGroup")
            {
                var group = ObjectRepository.Get(id);
                if (group == null) return JsonError("Group not found.", 404);
                // Scope is checked before write rights, so a group outside the caller's scope gets
                // the out-of-scope answer rather than a read-only one.
                if (!InScope(group.Id)) return OutOfScope();
                // RequireTier says what the credential's tier is; this says what the caller can actually write through.
                if (!CanWriteObject(group.Id, ScomTier.Author, "User_IsAuthor__Check", "ManagementPack__Set")) return ReadOnlyHere(ScomTier.Author);
                // Confirm first, then this POST echoes the minted token back.
                var gate = RequireConfirmToken(body, type, 1);
                if (gate != null) return gate;
                // A delete carries no payload beyond the id, so the job data is an empty object.
                var jobId = Enqueue(type, id, group.DisplayName, "{}");
                return JsonOk(new { ok = true, jobId });
            }

            if (type != "SaveGroup") return JsonError("Unknown action type.", 400);

            var name = PulseJson.Str(body, "name").Trim();
            var data = new Dictionary<string, object> { { "id", id }, { "name", name } };
            ScomObject existing = null;
            // The destination management pack is taken only for a new group; an existing group
            // stays in its own pack.
            if (id.Length == 0)
                data["destinationMp"] = PulseJson.Str(body, "destinationMp").Trim();
            else
            {
                existing = ObjectRepository.Get(id);
                if (existing == null) return JsonError("Group not found.", 404);
                if (!InScope(existing.Id)) return OutOfScope();
                if (!CanWriteObject(existing.Id, ScomTier.Author, "User_IsAuthor__Check", "ManagementPack__Set")) return ReadOnlyHere(ScomTier.Author);
            }
            // Membership arrives one of two ways:
            //   rules     - a dynamic membership, each rule an object type, property, operator and value.
            //   memberIds - explicit members; every added id is checked against the caller's write scope.
            object rulesJson;
            // When rules are absent the value stays null, and HasRules decides whether it is the
            // rules path.
            body.TryGetValue("rules", out rulesJson);
            if (GroupPopulator.HasRules(rulesJson))
            {
                var rules = new List<object>();
                foreach (var r in (System.Collections.IEnumerable)rulesJson)
                {
                    var row = r as Dictionary<string, object>;
                    // One malformed row refuses the whole save, so a partial rule set is never
                    // queued.
                    if (row == null) return JsonError("Each membership rule needs an object type.", 400);
                    rules.Add(new Dictionary<string, object>
                    {
                        { "classId", PulseJson.Str(row, "classId") },
                        { "property", PulseJson.Str(row, "property") },
                        { "op", PulseJson.Str(row, "op", "Equal") },
                        { "value", PulseJson.Str(row, "value") }
                    });
                }
                // A membership rule can match any object in the management group, so it is refused on a group
                // that decides the caller's own scope - changing it would widen the caller's access.
                if (existing != null)
                {
                    var decides = GroupsThatDecideTheCallersScope(new[] { existing.Id });
                    // A null result means no group decides the caller's scope, so the rules change
                    // is allowed.
                    if (decides != null && decides.Contains(existing.Id))
                        return JsonError("This group is inside a SCOM user role of yours that is limited to groups, and a membership rule can match objects anywhere in the management group — changing it would widen your own access. An Author or Administrator whose role is not limited to groups can change the rules.", 403);
                }
                data["rules"] = rules;
            }
            else
            {
                // At most 5000 member ids are read from the body.
                var memberIds = IdList(body, "memberIds", 5000);
                data["memberIds"] = memberIds;
                var memberTierQueries = new[] { "User_IsAuthor__Check", "ManagementPack__Set" };
                var memberScope = WriteScope(ScomTier.Author, memberTierQueries);
                // A null write scope means unrestricted, so members are not checked at all.
                if (memberScope != null)
                {
                    // The explicit members currently stored: for a brand-new group there are none, so every posted
                    // member is new; for an existing one a re-save of the stored ids is not mistaken for an addition.
                    var existingClass = existing == null ? null : CatalogRepository.GetClassByName(existing.ClassName);
                    if (!AddedMembersInScope(memberIds,
                            existingClass == null ? "" : existingClass.GroupRulesJson, memberScope))
                        return JsonError("One or more members are outside your scope.", 403);
                }
            }
            // Description is set only when the key is sent, so a save that omits it sends no
            // description.
            if (body.ContainsKey("description")) data["description"] = PulseJson.Str(body, "description");

            // A rule set a dynamic group cannot evaluate is refused here rather than queued.
            var problem = GroupRules.Problem(data);
            if (problem != null) return JsonError(problem, 400);

            // The posted name, trimmed, is the job's label.
            return JsonOk(new { ok = true, jobId = Enqueue(type, id, name, PulseJson.Serialize(data)) });
        }

        // Only ADDED member ids are checked against the caller's scope, in one batch. Ids already stored are
        // passed unchecked, so a re-save of what the editor showed does not require the caller to hold them all.
        internal static bool AddedMembersInScope(List<string> memberIds, string currentRulesJson, ScopeFilter scope)
        {
            var added = GroupRules.AddedMemberIds(memberIds, GroupRules.ExplicitMemberIds(currentRulesJson));
            // Nothing added means nothing to check, and no query is run.
            if (added.Count == 0) return true;
            // Every added id must survive the scope filter. If even one is missing from the
            // result, the whole save is refused.
            return ObjectRepository.FilterInScope(added, scope).Count == added.Count;
        }

        // One Pulse group, as the cache knows it, becomes one row in the administration grid: its membership
        // kind and badge, whether it is editable and why not, its member count and when its members were last
        // synchronized (null when never).
        private object GroupRow(ScomObject g, ScomClassInfo c, string editBlock, long? memberCount, string membersSyncedUtc)
        {
            // A class that is unknown or has no group kind gives an empty kind, so the row is
            // neither sealed nor a default-pack group.
            var kind = c == null || c.GroupKind == null ? "" : c.GroupKind;
            return new
            {
                id = g.Id, name = g.DisplayName, @class = g.ClassName,
                managementPack = c == null ? "" : (c.ManagementPack ?? ""),
                sealed_ = kind == "sealed",
                defaultManagementPack = kind == "defaultmp",
                membership = kind,
                membershipBadge = GroupRules.Badge(kind),
                editable = editBlock.Length == 0,
                editBlock = editBlock,
                health = g.HealthState,
                memberCount = memberCount,
                membersSyncedUtc = membersSyncedUtc,
                sealedMembership = g.ClassName.StartsWith("Pulse.Group.", StringComparison.Ordinal)
            };
        }

        // ---------------------------------------------- group explorer

        [HttpGet]
        public ActionResult AdminGroups()
        {
            var denied = RequireRead();
            if (denied != null) return denied;

            var classes = CatalogRepository.GroupClassesByName();
            var counts = ObjectRepository.MemberCounts();
            // When a group's members were last synchronized, shown beside the member count so that an empty
            // group and a never-synchronized one can be told apart.
            var synced = ObjectRepository.GroupSyncTimes();
            var groups = VisibleGroups(ObjectRepository.Groups(false));
            var canAuthor = CanAuthorGroups(CurrentUser);
            var writeScope = WriteScope(ScomTier.Author, "User_IsAuthor__Check", "ManagementPack__Set");
            // One scope check for the whole grid's writability, not one per row. Null means unrestricted.
            HashSet<string> writable = null;
            // A non-author gets an empty set, so no row is writable; null means every row is
            // writable.
            if (!canAuthor)
                writable = new HashSet<string>();
            else if (writeScope != null)
                writable = new HashSet<string>(
                    ObjectRepository.FilterInScope(groups.Select(g => g.Id), writeScope),
                    StringComparer.OrdinalIgnoreCase);
            // Groups that decide the caller's own scope: a dynamic one among them cannot have its rules changed.
            var decidesScope = canAuthor ? GroupsThatDecideTheCallersScope(groups.Select(g => g.Id)) : null;

            return JsonOk(groups.Select(g =>
            {
                classes.TryGetValue(g.ClassName, out ScomClassInfo c);
                long n;
                string syncedUtc;
                var showSynced = synced.TryGetValue(g.Id, out syncedUtc);
                // Count shown: the cached count; otherwise 0 when the group has been synchronized;
                // otherwise null, meaning never synchronized.
                var showCount = counts.TryGetValue(g.Id, out n) ? (Nullable<long>)n
                    : (showSynced ? (Nullable<long>)0 : null);
                var kind = c == null || c.GroupKind == null ? "" : c.GroupKind;
                // A row is writable only when the caller can author and the group is inside the
                // write scope, or no write scope applies.
                var reason = GroupRules.Reason(kind, canAuthor && (writable == null || writable.Contains(g.Id)));
                // The scope-deciding block is added only when no other reason already blocks the
                // row, and only for dynamic groups, since a static group's explicit members are
                // checked against the scope instead.
                if (reason.Length == 0 && kind == "dynamic" && decidesScope != null && decidesScope.Contains(g.Id))
                    reason = "This group is inside a SCOM user role of yours that is limited to groups, and a membership rule can match objects anywhere in the management group — changing it would widen your own access. An Author or Administrator whose role is not limited to groups can change the rules.";
                return GroupRow(g, c, reason, showCount, showSynced ? syncedUtc : null);
            }).ToList());
        }

        // One group's definition for the inline editor panel: its grid row, its rules when dynamic, and its
        // member classes and explicit members when static.
        [HttpGet]
        public ActionResult GroupInfo(string id)
        {
            var denied = RequireRead();
            if (denied != null) return denied;

            var group = ObjectRepository.Get(id);
            // An object that exists but is not a group answers as not found.
            if (group == null || group.Kind != "group") return JsonError("Group not found.", 404);
            if (!InScope(group.Id)) return OutOfScope();

            var cls = CatalogRepository.GetClassByName(group.ClassName);
            var kind = cls == null ? "" : (cls.GroupKind ?? "");
            var editBlock = GroupEditBlock(group, kind, GroupsThatDecideTheCallersScope(new[] { group.Id }));
            // Empty or unparsable-to-null rule JSON becomes an empty list, so the loops below need
            // no null check.
            var stored = (cls != null && cls.GroupRulesJson.Length > 0
                    ? PulseJson.Deserialize<List<Dictionary<string, object>>>(cls.GroupRulesJson)
                    : null)
                ?? new List<Dictionary<string, object>>();
            // Rules are returned only for dynamic groups; for static groups the same stored rows
            // describe member classes instead.
            var rules = kind == "dynamic" ? stored : new List<Dictionary<string, object>>();
            var memberClasses = new List<object>();
            var members = new List<object>();
            if (kind == "static")
            {
                var seenClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var rule in stored)
                {
                    var classId = PulseJson.Str(rule, "classId");
                    // Each class is listed once, compared case-insensitively, and rows without a
                    // class are skipped.
                    if (classId.Length > 0 && seenClasses.Add(classId))
                    {
                        var ruleClass = CatalogRepository.GetClass(classId);
                        // The catch-all System.Entity class is hidden. A class not found in the
                        // catalog is still listed with its stored label.
                        if (ruleClass == null || ruleClass.Name != "System.Entity")
                            memberClasses.Add(new { id = classId, label = PulseJson.Str(rule, "classLabel") });
                    }
                }
                var memberIds = GroupRules.ExplicitMemberIds(cls != null ? cls.GroupRulesJson : "");
                var cached = ObjectRepository.ByIds(memberIds).ToDictionary(o => o.Id, o => o, StringComparer.OrdinalIgnoreCase);
                // Members keep their stored order. Ids missing from the cache are still returned,
                // with a placeholder, so the editor keeps them on re-save.
                foreach (var memberId in memberIds)
                {
                    ScomObject member;
                    if (cached.TryGetValue(memberId, out member))
                        members.Add(new { id = member.Id, name = member.DisplayName, @class = member.ClassDisplayName, health = member.HealthState });
                    else
                        members.Add(new { id = memberId, name = "Object " + memberId, @class = "not in the Pulse cache — kept", health = 0 });
                }
            }
            var syncedUtc = ObjectRepository.GroupSyncTime(group.Id);
            // A member count is reported only for a group that has synchronized, so a null count
            // means never synchronized and not empty.
            var gridRow = GroupRow(group, cls, editBlock,
                syncedUtc == null ? (Nullable<long>)null : ObjectRepository.MemberCount(group.Id), syncedUtc);

            return JsonOk(new
            {
                row = gridRow,
                id = group.Id,
                name = group.DisplayName,
                membership = kind,
                managementPack = cls == null ? "" : (cls.ManagementPack ?? ""),
                editable = editBlock.Length == 0,
                editBlock = editBlock,
                description = cls == null ? "" : (cls.Description ?? ""),
                rules = rules,
                classes = memberClasses,
                members = members
            });
        }

        // ---------------------------------------------- events

        [HttpGet]
        public ActionResult Events(string objectId, int limit = 100)
        {
            var denied = RequireRead();
            if (denied != null) return denied;
            if (ObjectRepository.Get(objectId) == null) return JsonError("Object not found.", 404);
            if (!InScope(objectId)) return OutOfScope();

            DateTime? fetchedUtc;
            // The limit is capped at 500 but has no lower bound here.
            var events = AdminRepository.Events(objectId, Math.Min(limit, 500), out fetchedUtc);
            // A completed fetch that found nothing still counts as fresh.
            var completed = ActionRepository.LastCompleted(objectId, "FetchEvents");
            // A fetch that completed after the newest stored event time moves the fetch time
            // forward. For example, events last stored at 10:00 and a fetch that completed at
            // 10:04 with nothing new gives a fetch time of 10:04.
            if (completed.HasValue && (!fetchedUtc.HasValue || completed.Value > fetchedUtc.Value))
                fetchedUtc = completed;
            // Stale means never fetched, or more than 5 minutes since the last fetch.
            var stale = !fetchedUtc.HasValue || DateTime.UtcNow - fetchedUtc.Value > TimeSpan.FromMinutes(5);
            var state = FetchStateOf(objectId, "FetchEvents", null, false, null);

            return JsonOk(new
            {
                events = events.Select(e => new { id = e.Id, time = Db.Fmt(e.TimeUtc), number = e.Number, level = e.Level, channel = e.Channel, publisher = e.Publisher, description = e.Description }),
                fetchedUtc = Db.Fmt(fetchedUtc),
                pending = stale && state.Pending,
                shouldFetch = stale && !state.Pending && state.Failed == null,
                error = state.Failed != null && events.Count == 0 ? state.Failed.Result : null
            });
        }
    }
}
