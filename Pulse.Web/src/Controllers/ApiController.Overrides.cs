/*
 * JSON endpoints behind the override pages and the Create Override wizard: they search and list
 * overrides, turn create, update, enable, disable and delete requests into queued tasks, and
 * report a task run's progress. They also supply the wizard's pickers: workflows with their
 * parameters, destination management packs, groups, distributed applications and classes, plus the
 * notification subscriptions the user may manage. Most endpoints begin with an access gate whose
 * non-null result is returned as the response. OverrideAction then applies role, tier and scope
 * checks before it calls Enqueue, so no override is changed inside the request itself. Create and
 * update share ValueTypeError to check a value against the workflow parameter's declared type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;
using Pulse.Web.Models;

namespace Pulse.Web.Controllers
{
    public partial class ApiController : PulseController
    {
        // One task run, for progress polling. The run's object is re-checked against the
        // signed-in user's scope.
        [HttpGet]
        public ActionResult TaskRun(long id)
        {
            // The run is loaded first because its ObjectId is what the scope check needs; a
            // missing run is answered with 404 before scope is considered.
            var run = TaskRepository.GetRun(id);
            if (run == null) return JsonError("Not found", 404);
            if (!InScope(run.ObjectId)) return OutOfScope();
            return JsonOk(TaskRunVm.From(run));
        }

        // ---------------------------------------------------------------- overrides

        [HttpGet]
        public ActionResult Overrides(string text = null, string type = null, string contextKind = null, string contextId = null, string workflowId = null, string enabled = null, string mp = null, string sort = "modified", int limit = 300, int offset = 0, string objectId = null)
        {
            // Every endpoint here starts with a gate like this; a non-null result is the refusal
            // response and is returned unchanged.
            var denied = RequireMonitoringAccess();
            if (denied != null) return denied;
            // An objectId filter outside the user's scope refuses the whole search instead of
            // returning an empty page.
            if (!string.IsNullOrEmpty(objectId) && !InScope(objectId)) return OutOfScope();
            // Overrides on a whole class are not bound to an object, so only object and group
            // contexts are checked against a scoped user's reach.
            if (!string.IsNullOrEmpty(contextId) && CurrentUser.IsScoped
                && !string.Equals(contextKind, "class", StringComparison.OrdinalIgnoreCase) && !InScope(contextId))
                return OutOfScope();
            // Filters pass to the repository as given; limit and offset are not clamped here,
            // unlike in Workflows and Classes.
            var query = new OverrideQuery
            {
                Text = text,
                WorkflowType = type,
                ContextKind = contextKind,
                ContextId = contextId,
                ObjectId = objectId,
                WorkflowId = workflowId,
                ManagementPack = mp,
                Sort = sort,
                Limit = limit,
                Offset = offset
            };
            // Only "1"/"true" and "0"/"false" set the filter, compared case-sensitively; null,
            // "True" or anything else leaves Enabled unset, so both enabled and disabled overrides
            // come back.
            if (enabled == "1" || enabled == "true") query.Enabled = true;
            else if (enabled == "0" || enabled == "false") query.Enabled = false;
            long total;
            // total counts every match, while rows is only the page at offset/limit; disabled is
            // counted over that page, so with total 900 and limit 300 it covers at most 300 rows.
            var rows = OverrideRepository.Search(query, out total);
            return JsonOk(new
            {
                rows = rows.Select(OverrideVm.From),
                total = total,
                disabled = rows.Count(o => !o.Enabled)
            });
        }

        // Management packs that hold overrides, with how many each holds.
        [HttpGet]
        public ActionResult OverrideMps()
        {
            var denied = RequireMonitoringAccess();
            if (denied != null) return denied;
            // Each pack becomes a key, name and count entry for the filter list.
            return JsonOk(OverrideRepository.ManagementPackCounts().Select(m => new { key = m.Key, name = m.Name, count = m.Count }));
        }

        // Whether the signed-in user may change this override.
        private bool OverrideInScope(OverrideInfo ov)
        {
            // Class-wide or contextless overrides have no object to check, so the user's write
            // scope at the custom-override tier must be unrestricted (WriteScope returns null).
            // Object and group overrides instead need the context in scope and writable at the
            // advisor-recovery tier.
            if (string.Equals(ov.ContextKind, "class", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(ov.ContextId))
                return WriteScope(ScomTier.CustomOverride, "User_IsAuthor__Check", "ManagementPack__Set") == null;
            return InScope(ov.ContextId) && CanWriteObject(ov.ContextId, ScomTier.AdvisorRecovery,
                "User_IsAdvancedOperator__Check", "ManagementPack__Set");
        }

        // Changing or disabling an override that was authored on a whole class needs the
        // class-override tier.
        private ActionResult RequireClassOverrideTier(OverrideInfo ov)
        {
            // Returns null for object and group contexts so callers can use the same "if denied !=
            // null return denied" pattern.
            if (!string.Equals(ov.ContextKind, "class", StringComparison.OrdinalIgnoreCase)) return null;
            return RequireTier(ScomTier.CustomOverride, "Changing an override on a whole class");
        }

        [HttpPost]
        public ActionResult OverrideAction()
        {
            // The broad checks come before the body is read: the operator role, then the
            // advisor-recovery tier that every action below needs.
            var denied = RequireOperator();
            if (denied != null) return denied;
            // Every one of these changes a management pack.
            denied = RequireTier(ScomTier.AdvisorRecovery, "Creating or changing an override");
            if (denied != null) return denied;
            var body = ReadBodyObject();
            // The action name is read again later as the task type for delete, toggle and update,
            // so these case labels are also the queued task names.
            switch (PulseJson.Str(body, "type", ""))
            {
                case "CreateOverride":
                    // The workflow must be in the catalog and of a type in
                    // OverridableWorkflowTypes before any scope is checked.
                    var wf = CatalogRepository.GetWorkflow(PulseJson.Str(body, "workflowId", ""));
                    if (wf == null) return JsonError("Rule or monitor not found in the catalog.", 400);
                    if (!OverridableWorkflowTypes.Contains(wf.Type))
                        return JsonError("SCOM Pulse cannot create overrides for '" + wf.Type
                            + "' workflows yet. Use the Operations console for this one.", 400);
                    var contextId = PulseJson.Str(body, "contextId", "");
                    // contextKind defaults to "class" when absent, which takes the stricter class
                    // path; the comparisons are case-sensitive, so "Class" is treated as an object
                    // or group context.
                    var contextKind = PulseJson.Str(body, "contextKind", "class");
                    // For an object or group target, being in scope is not enough: the object must
                    // also be writable at the advisor-recovery tier, and failing that returns a
                    // read-only response instead of 403.
                    if (contextKind != "class" && !InScope(contextId)) return JsonError("Target is outside your scope.", 403);
                    if (contextKind != "class" && !CanWriteObject(contextId, ScomTier.AdvisorRecovery,
                        "User_IsAdvancedOperator__Check", "ManagementPack__Set")) return ReadOnlyHere(ScomTier.AdvisorRecovery);
                    // An override scoped to a whole class needs a higher tier than one on an
                    // object or group.
                    if (contextKind == "class")
                    {
                        denied = RequireTier(ScomTier.CustomOverride, "An override on a whole class");
                        if (denied != null) return denied;
                    }
                    // Even with the custom-override tier, a restricted write scope blocks
                    // class-wide overrides.
                    if (contextKind == "class" && WriteScope(ScomTier.CustomOverride, "User_IsAuthor__Check", "ManagementPack__Set") != null)
                        return JsonError("Your scope only allows overrides on specific objects or groups, not on a whole class.", 403);
                    // The value goes into manifest XML - a value that does not fit the
                    // parameter's type is refused here, explaining what the parameter takes.
                    var valueError = ValueTypeError(wf.Id, PulseJson.Str(body, "property", "Enabled"), PulseJson.Str(body, "value", ""));
                    // The property defaults to "Enabled" both here and in the payload below, so an
                    // absent property is validated as a Boolean.
                    if (valueError != null) return JsonError(valueError, 400);
                    // property and value are read again with the same defaults used in validation,
                    // so the queued payload carries exactly what was checked.
                    var create = new Dictionary<string, object>
                    {
                        { "workflowId", wf.Id },
                        { "workflowType", wf.Type },
                        { "property", PulseJson.Str(body, "property", "Enabled") },
                        { "value", PulseJson.Str(body, "value", "") },
                        { "contextKind", contextKind },
                        { "contextId", contextId },
                        { "enforced", PulseJson.Bool(body, "enforced", false) },
                        { "name", PulseJson.Str(body, "name", "") },
                        { "description", PulseJson.Str(body, "description", "") }
                    };
                    // A destination pack the operator named is validated before the task is queued.
                    var destBody = PulseJson.Str(body, "destinationMp", "").Trim();
                    // An empty or whitespace-only destinationMp leaves the key out of the payload;
                    // the trimmed name is both validated and stored.
                    if (destBody.Length > 0)
                    {
                        var destError = Pulse.Data.OverrideDestinations.ValidateDestination(destBody);
                        if (destError != null) return JsonError(destError, 400);
                        create["destinationMp"] = destBody;
                    }
                    // The override is not written here: a CreateOverride task keyed on the
                    // workflow is queued, and its id is returned for the client to follow.
                    var createId = Enqueue("CreateOverride", wf.Id, wf.Name, PulseJson.Serialize(create));
                    return JsonOk(new { ok = true, taskId = createId });
                // Delete and enable/disable share one path, and the payload carries the enabled
                // flag, which is false when absent, even for a delete.
                case "DeleteOverride":
                case "SetOverrideEnabled":
                    var ov = OverrideRepository.Get(PulseJson.Str(body, "id", ""));
                    if (ov == null) return JsonError("Override not found.", 404);
                    // Scope is checked against the stored override's own context, not against
                    // anything the request body supplies.
                    if (!OverrideInScope(ov)) return OutOfScope();
                    denied = RequireClassOverrideTier(ov);
                    if (denied != null) return denied;
                    // The task's label falls back to the workflow name when the override has no
                    // display name.
                    var toggleId = Enqueue(PulseJson.Str(body, "type", ""), ov.Id,
                        ov.DisplayName.Length > 0 ? ov.DisplayName : ov.WorkflowName, OverrideTogglePayload(ov, PulseJson.Bool(body, "enabled", false)));
                    return JsonOk(new { ok = true, taskId = toggleId });
                case "UpdateOverride":
                    var uov = OverrideRepository.Get(PulseJson.Str(body, "id", ""));
                    if (uov == null) return JsonError("Override not found.", 404);
                    if (!OverrideInScope(uov)) return OutOfScope();
                    denied = RequireClassOverrideTier(uov);
                    if (denied != null) return denied;
                    // A suspended override is refused before its payload is built.
                    if (!uov.Enabled) return JsonError("Restore the override first; a suspended override has no MP element to edit.", 400);
                    // value is validated only when the key is present, and always against the
                    // property stored on the override, so an update cannot switch the overridden
                    // parameter.
                    if (body.ContainsKey("value"))
                    {
                        // Same validation as create - the new value against the override's
                        // parameter.
                        var updateError = ValueTypeError(uov.WorkflowId, uov.Property, PulseJson.Str(body, "value", ""));
                        if (updateError != null) return JsonError(updateError, 400);
                    }
                    var updatePayload = OverrideUpdatePayload(uov, body);
                    // A body with none of value, name, description or enforced yields a null
                    // payload and is refused.
                    if (updatePayload == null) return JsonError("Nothing to change.", 400);
                    var updateId = Enqueue(PulseJson.Str(body, "type", ""), uov.Id,
                        uov.DisplayName.Length > 0 ? uov.DisplayName : uov.WorkflowName, updatePayload);
                    return JsonOk(new { ok = true, taskId = updateId });
                default:
                    return JsonError("Unknown action type.", 400);
            }
        }

        /// <summary>
        /// Payload for enable, disable and delete: the requested state plus the override's scope
        /// kind.
        /// </summary>
        internal static string OverrideTogglePayload(OverrideInfo ov, bool enabled)
        {
            return PulseJson.Serialize(new { enable = enabled, contextKind = ov.ContextKind });
        }

        // The new values to write into an override's MP element: only the
        // fields the request actually carried, plus the override's own scope kind.
        internal static string OverrideUpdatePayload(OverrideInfo ov, Dictionary<string, object> body)
        {
            // Only keys present in the body are copied; for example {value:"5", enforced:true}
            // gives {value:"5", enforced:true, contextKind:...} and leaves name and description
            // untouched.
            var update = new Dictionary<string, object>();
            foreach (var field in new[] { "value", "name", "description" })
                if (body.ContainsKey(field)) update[field] = PulseJson.Str(body, field, "");
            if (body.ContainsKey("enforced")) update["enforced"] = PulseJson.Bool(body, "enforced", false);
            if (update.Count == 0) return null;
            // contextKind is added after the emptiness check, so on its own it never counts as a
            // change.
            update["contextKind"] = ov.ContextKind;
            return PulseJson.Serialize(update);
        }

        // ---------------------------------------------------------------- subscriptions

        private bool ReachesAllSubscriptions(params string[] operations)
        {
            // The subscription check passes the signed-in user and the operations to ReachesAll.
            return ReachesAll(CurrentUser, operations);
        }

        [HttpGet]
        public ActionResult Subscriptions()
        {
            var denied = RequireMonitoringAccess();
            if (denied != null) return denied;
            // Operator profile and up reach every action there is - the whole store.
            if (ReachesAllSubscriptions("NotificationSubscription__Get"))
                return JsonOk(SubscriptionRepository.All().Select(SubscriptionVm.From).ToList());
            // A Delegated Administrator with Notification Management sees exactly their own,
            // filtered by the subscription owner.
            if (CurrentUser.Grants("NotificationSubscription__Set"))
                return JsonOk(SubscriptionOwnership.Own(CurrentUser.Name).Select(SubscriptionVm.From).ToList());
            // A user with neither the full read nor the set grant gets a 403 that names the roles
            // needed.
            return JsonError("Notification subscriptions need a SCOM user role that grants managing "
                + "them — the Operator profile or better, or a Delegated Administrator role with "
                + "Notification Management. Open /Access to see what your roles grant.", 403);
        }

        [HttpGet]
        public ActionResult Workflows(string q = null, string type = null, string classId = null, int limit = 30, string id = null, string targetClassId = null, int offset = 0)
        {
            var denied = RequireMonitoringAccess();
            if (denied != null) return denied;
            List<WorkflowInfo> rows;
            // A given id bypasses the search, so q, type, limit, offset and targetClassId are
            // ignored; an unknown id yields an empty list, not a 404.
            if (!string.IsNullOrEmpty(id))
            {
                var one = CatalogRepository.GetWorkflow(id);
                rows = one != null ? new List<WorkflowInfo> { one } : new List<WorkflowInfo>();
            }
            else
            {
                // targetClassId makes the picker targeted.
                rows = OverrideRepository.SearchWorkflows(q, type,
                    Math.Max(1, Math.Min(limit, 200)), targetClassId, offset);
            }
            // The wizard passes the selected target; workflows on that class or its
            // ancestors sort to the front.
            if (!string.IsNullOrEmpty(classId))
            {
                // Collects classId and its ancestors by following BaseId upward, stopping at an
                // empty BaseId or after 20 steps, which also bounds a cycle in the hierarchy.
                var chain = new HashSet<string>();
                var cur = classId;
                for (var i = 0; !string.IsNullOrEmpty(cur) && i++ < 20; cur = Db.ScalarString("SELECT BaseId FROM ScomClass WHERE Id = ?1", cur))
                    chain.Add(cur);
                // The reorder keeps order within each part: matches stay in search order at the
                // front, the rest follow, and a null ClassId never matches; with no matches the
                // list is left as it is.
                var onTarget = rows.Where(w => chain.Contains(w.ClassId ?? "")).ToList();
                if (onTarget.Count > 0) rows = onTarget.Concat(rows.Where(w => !chain.Contains(w.ClassId ?? ""))).ToList();
            }
            // Each workflow's parameter JSON is expanded through ParamList, so a missing or
            // unreadable set still arrives as an empty array.
            return JsonOk(rows.Select(w => new {
                id = w.Id,
                name = w.Name,
                type = w.Type,
                target = w.ClassName,
                targetId = w.ClassId,
                mp = w.ManagementPack,
                mpName = w.MpName,
                category = w.Category,
                // The workflow's parameters, for the override wizard.
                parameters = ParamList(w.ParametersJson)
            }));
        }

        // Destination management packs the "New override" wizard offers.
        // A workflow in an unsealed pack is recommended its own pack; for a sealed pack the
        // ranked destinations are offered, the recommended ones first.
        [HttpGet]
        public ActionResult OverrideDestinations(string workflowId)
        {
            var denied = RequireMonitoringAccess();
            if (denied != null) return denied;
            var wf = CatalogRepository.GetWorkflow(workflowId);
            if (wf == null) return JsonError("Rule or monitor not found in the catalog.", 404);
            // Without the workflow's management pack identity nothing can be recommended.
            if (string.IsNullOrEmpty(wf.MpName))
                return JsonOk(new {
                    recommended = (object)null,
                    offer = new object[0],
                    destinations = Pulse.Data.OverrideDestinations.Rank("").Where(o => !o.Create)
                        .Select(o => new { name = o.Name, displayName = o.DisplayName }),
                    message = "The catalog has not stamped this workflow's management pack identity yet — recommendations appear after the next catalog sync."
                });
            // The pack is matched by name without regard to case; if no pack matches, the code
            // falls through to ranking as if the pack were sealed.
            var mp = CatalogRepository.ManagementPacks().FirstOrDefault(m => string.Equals(m.Name, wf.MpName, StringComparison.OrdinalIgnoreCase));
            // An unsealed pack is the only recommendation, with empty offer and destinations
            // lists; its display name falls back to the pack name.
            if (mp != null && !mp.Sealed)
                return JsonOk(new
                {
                    recommended = new { name = mp.Name, displayName = string.IsNullOrEmpty(mp.DisplayName) ? mp.Name : mp.DisplayName },
                    offer = new object[0],
                    destinations = new object[0],
                    message = (object)null
                });
            // Recommended candidates form offer; destinations holds the remaining candidates not
            // flagged Create, so no name appears in both lists.
            var ranked = Pulse.Data.OverrideDestinations.Rank(wf.MpName);
            var offer = ranked.Where(o => o.Recommended).ToList();
            var offeredNames = new HashSet<string>(offer.Select(o => o.Name), StringComparer.OrdinalIgnoreCase);
            return JsonOk(new
            {
                recommended = (object)null,
                family = Pulse.Data.OverrideDestinations.FamilyOf(wf.MpName),
                offer = offer.Select(o => new { name = o.Name, displayName = o.DisplayName, reason = o.Reason,
                                                recommended = o.Recommended, overrides = o.OverrideCount, create = o.Create }),
                destinations = ranked.Where(o => !offeredNames.Contains(o.Name) && !o.Create)
                    .Select(o => new { name = o.Name, displayName = o.DisplayName }),
                message = (object)null
            });
        }

        // ---------------------------------------------------------------- parameters

        /// <summary>
        /// A workflow's parameters for the override wizard; an empty list when
        /// there are none or they cannot be read.
        /// </summary>
        private static object ParamList(string json)
        {
            // Null or empty JSON, a null result from deserializing and any parse failure all
            // become an empty list, so the wizard always gets an array.
            if (string.IsNullOrEmpty(json)) return new List<object>();
            try { return (object)PulseJson.Deserialize<List<TaskParam>>(json) ?? new List<object>(); }
            catch { return new List<object>(); }
        }

        /// <summary>
        /// Override values go into manifest XML, so a wrong-typed value is refused.
        /// Boolean parameters take true/false, integer ones a whole number and
        /// floating-point ones a finite number; anything else is passed through untouched.
        /// Returns the error message, or null when the value is acceptable.
        /// </summary>
        private static string ValueTypeError(string workflowId, string property, string value)
        {
            // With no property there is nothing to check against, so the value is accepted.
            if (string.IsNullOrEmpty(property)) return null;
            value = value ?? "";
            // 'Enabled' validates as Boolean without a parameter lookup.
            var boolProperty = property.Equals("Enabled", StringComparison.OrdinalIgnoreCase);
            string typeName = "";
            // Other properties look up the declared type in the workflow's catalog JSON; a missing
            // workflow, missing or unreadable JSON, or an unknown parameter name all let the value
            // through unchecked.
            if (!boolProperty)
            {
                var wf = CatalogRepository.GetWorkflow(workflowId);
                var paramsJson = wf != null ? wf.ParametersJson : null;
                if (string.IsNullOrEmpty(paramsJson)) return null;
                List<TaskParam> ps;
                try { ps = PulseJson.Deserialize<List<TaskParam>>(paramsJson); }
                catch { return null; }
                var param = (ps ?? new List<TaskParam>()).FirstOrDefault(p => p != null && string.Equals(p.name, property, StringComparison.OrdinalIgnoreCase));
                if (param == null) return null;
                // Types match by substring of the lower-cased name, so "Boolean" and "bool" both
                // count; bool is tested first, then int, then the floating types.
                typeName = (param.type ?? "").ToLowerInvariant();
                if (typeName.IndexOf("bool", StringComparison.Ordinal) >= 0) boolProperty = true;
            }
            if (boolProperty)
            {
                // Only true or false in any letter case pass; "1", "yes" or a padded " true" are
                // refused, whereas numbers below are trimmed first.
                if (value.Equals("true", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("false", StringComparison.OrdinalIgnoreCase)) return null;
                return "'" + value + "' is not valid for '" + property + "' — it takes True or False.";
            }
            if (typeName.IndexOf("int", StringComparison.Ordinal) >= 0)
            {
                long iv;
                // The value must fit a long: " 42 " passes after trimming, "-7" passes, and "4.2"
                // or "1e3" fail.
                if (!long.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out iv))
                    return "'" + value + "' is not a whole number — '" + property + "' takes an integer.";
                return null;
            }
            if (typeName.IndexOf("double", StringComparison.Ordinal) >= 0 || typeName.IndexOf("decimal", StringComparison.Ordinal) >= 0
                || typeName.IndexOf("float", StringComparison.Ordinal) >= 0 || typeName.IndexOf("real", StringComparison.Ordinal) >= 0)
            {
                double dv;
                // Invariant culture means "1.5" passes and "1,5" fails; exponents such as "1e3"
                // are allowed, and a parsed infinity or NaN is still refused.
                if (!double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out dv)
                    || double.IsInfinity(dv) || double.IsNaN(dv))
                    return "'" + value + "' is not a number — '" + property + "' takes a numeric value.";
                return null;
            }
            // Any other declared type, such as a string, is accepted as given.
            return null;
        }

        // ---------------------------------------------------------------- assignment targets

        // The groups the signed-in user can see, for the Create Override wizard's group targets.
        [HttpGet]
        public ActionResult Groups()
        {
            var denied = RequireMonitoringAccess();
            if (denied != null) return denied;
            // Groups include disabled ones, filtered to those the user may see; each entry carries
            // a kind so the wizard can tell groups from distributed applications.
            var groups = VisibleGroups(ObjectRepository.Groups(includeDisabled: true)).Select(g => new { id = g.Id, name = g.DisplayName, kind = "group" }).ToList();
            // Distributed applications are override targets too.
            long daTotal;
            // Distributed applications come from an object search limited to the current scope,
            // sorted by name and capped at 500, and each name gets a " (DA)" suffix.
            var das = ObjectRepository.Search(new ObjectQuery { Kind = "da", Sort = "name", Limit = 500, Scope = CurrentScope }, out daTotal)
                .Select(d => new { id = d.Id, name = d.DisplayName + " (DA)", kind = "da" });
            return JsonOk(groups.Concat(das).ToList());
        }

        [HttpGet]
        public ActionResult Classes(string q, int limit = 25, bool abstracts = false, bool withTracked = false, int offset = 0)
        {
            var denied = RequireMonitoringAccess();
            if (denied != null) return denied;
            // limit is clamped to 1..100 and a negative offset to 0; a null q searches with an
            // empty string.
            var rows = CatalogRepository.SearchClasses(q ?? "", Math.Max(1, Math.Min(limit, 100)), abstracts, Math.Max(0, offset));
            if (!withTracked)
                return JsonOk(rows.Select(c => new { id = c.Id, name = c.Name, displayName = c.DisplayName, mp = c.ManagementPack, isAbstract = c.IsAbstract }));
            // Carry tracked-ness in the same list: the Create Override wizard colours targets by it.
            var trackedNames = new HashSet<string>(SettingsRepository.GetList("Object.TrackedClasses"), StringComparer.OrdinalIgnoreCase);
            // Tracked status comes from the Object.TrackedClasses setting, passed as a
            // case-insensitive name set to ClassEffectivelyTracked for each class.
            return JsonOk(rows.Select(c => new { id = c.Id, name = c.Name, displayName = c.DisplayName, mp = c.ManagementPack,
                                                 isAbstract = c.IsAbstract, tracked = ObjectRepository.ClassEffectivelyTracked(c.Id, trackedNames) }));
        }

        [HttpGet]
        public ActionResult DerivedClasses(string id)
        {
            var denied = RequireMonitoringAccess();
            if (denied != null) return denied;
            // An unknown id is a 404 before derived classes are looked up; the class itself is
            // then removed from its derived list, unknown and abstract ones are dropped, and the
            // rest are sorted by name.
            if (CatalogRepository.GetClass(id) == null) return JsonError("Class not found.", 404);
            // The non-abstract classes derived from this one, for the wizard's
            // drill-down per target.
            var direct = CatalogRepository.DerivedClassIds(id).Where(x => x != id).Select(CatalogRepository.GetClass).Where(x => x != null && !x.IsAbstract).OrderBy(x => x.Name).ToList();
            return JsonOk(direct.Select(x => new { id = x.Id, name = x.Name, displayName = x.DisplayName, mp = x.ManagementPack }));
        }

        [HttpGet]
        public ActionResult ClassName(string id)
        {
            var denied = RequireMonitoringAccess();
            if (denied != null) return denied;
            var cls = CatalogRepository.GetClass(id);
            if (cls == null) return JsonError("Class not found.", 404);
            // displayName falls back to the class name when it is empty, so the caller always has
            // a label to show.
            return JsonOk(new
            {
                id = cls.Id,
                name = cls.Name,
                displayName = string.IsNullOrEmpty(cls.DisplayName) ? cls.Name : cls.DisplayName,
                mp = cls.ManagementPack
            });
        }
    }
}
