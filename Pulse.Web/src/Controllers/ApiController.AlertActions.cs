/*
 * Serves the JSON endpoints behind one alert's detail view, bulk alert actions, single-action
 * views and the admin audit log with its CSV or JSON-lines export. Alert detail loads the cached
 * alert and joins its monitoring object, host computer, health rollup, rule, related alerts and
 * recent actions into one response. AlertAction validates the request body, checks scope and write
 * permission, enqueues one action for the whole batch, then records the change on the local alert
 * rows and history under the new action's id. The action and audit endpoints share
 * RequireActionVisible or RequireAdmin, AuditQueryFrom for filter parsing, and ItemCounts for
 * per-action item and failure totals fetched in one batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Models;
using Pulse.Web.Infrastructure;

namespace Pulse.Web.Controllers
{
    public partial class ApiController : PulseController
    {
        // --------------------------------------------------------------- Alert detail

        [HttpGet]
        public ActionResult Alert(string id)
        {
            // The cache lookup comes before the scope check, so an id that is not cached gets a
            // 404 whatever the caller's scope.
            var a = AlertRepository.Get(id);
            if (a == null) return JsonError("Alert not found in the cache.", 404);
            if (!AlertInScope(id)) return OutOfScope();

            // This one visit time is passed to every AlertVm.From call below, for the main alert
            // and for related alerts alike.
            var lastVisit = UserRepository.LastVisit(CurrentUser.Name, "alerts");
            // Blank object or rule ids skip the lookup, so mo or rule stays null and its response
            // fields go out as null (groups as an empty array).
            var mo = string.IsNullOrEmpty(a.MonitoringObjectId) ? null : ObjectRepository.Get(a.MonitoringObjectId);
            var rule = string.IsNullOrEmpty(a.RuleId) ? null : CatalogRepository.GetWorkflow(a.RuleId);
            var history = AlertRepository.History(id);
            // hist is the fetch state for this alert's history, and the response only consults it
            // when no history rows are stored locally.
            var hist = FetchStateOf(id, "FetchAlertHistory", null, false);
            
            ScomObject host = null;
            // Computer and unix objects get no separate host. Other kinds look one up by the
            // object's HostComputer, or by the alert's ComputerName when that is blank, and host
            // stays null if no computer id is found.
            if (mo != null && mo.Kind != "computer" && mo.Kind != "unix")
            {
                var hostId = ObjectRepository.FindComputerId(string.IsNullOrEmpty(mo.HostComputer) ? a.ComputerName : mo.HostComputer);
                if (!string.IsNullOrEmpty(hostId)) host = ObjectRepository.Get(hostId);
            }

            var health = new List<object>();
            DateTime? healthFetched = null;
            int? rootHealth = null;
            if (mo != null)
            {
                var states = MonitorRepository.ForObject(mo.Id);
                healthFetched = MonitorRepository.LastFetched(mo.Id);
                // The shallowest aggregate monitor is taken as the object's overall health and
                // reported as healthState.
                var root = states.Where(m => m.IsAggregate).OrderBy(m => m.Depth).FirstOrDefault();
                if (root != null) rootHealth = root.HealthState;
                // Each category uses its shallowest aggregate monitor, or else the monitor with
                // the highest HealthState value. For example, with no aggregate and monitor states
                // 1 and 3, the one at 3 is reported. Categories with no monitors are left out, so
                // healthRoot holds zero to four entries.
                foreach (var cat in new[] { "AvailabilityHealth", "ConfigurationHealth", "PerformanceHealth", "SecurityHealth" })
                {
                    var node = states.Where(m => m.Category == cat && m.IsAggregate).OrderBy(m => m.Depth).FirstOrDefault()
                            ?? states.Where(m => m.Category == cat).OrderByDescending(m => m.HealthState).FirstOrDefault();
                    if (node != null) health.Add(new { category = cat, label = node.CategoryLabel, state = node.HealthState });
                }
            }

            // The fetch flags apply only when no history is stored. The related list asks for 8
            // alerts, but scoped users see only those in scope, so it can be shorter. Actions are
            // capped at 10.
            return JsonOk(new
            {
                alert = AlertVm.From(a, lastVisit),
                fetching = history.Count == 0 && hist.Pending,
                fetchFailed = history.Count == 0 && !hist.Pending && hist.Failed == null,
                fetchError = history.Count == 0 && hist.Failed != null ? hist.Failed.Result : null,
                description = a.Description,
                context = ContextToPairs(a.Context),
                customFields = a.CustomFields,
                oldHistory = history.Select(h => new { at = Db.Fmt(h.TimeUtc), by = h.ModifiedBy, comment = h.Comment, state = h.ResolutionState }).ToList(),
                related = AlertRepository.Related(a, 8).Where(r => !CurrentUser.IsScoped || AlertInScope(r.Id)).Select(r => AlertVm.From(r, lastVisit)).ToList(),
                monitoringObject = mo == null ? null : ObjectVm.From(mo),
                hostComputer = host == null ? null : ObjectVm.From(host),
                healthRoot = health,
                healthFetched = Db.Fmt(healthFetched),
                healthState = rootHealth,
                groups = mo == null ? new object[0] : ObjectRepository.GroupsContaining(mo.Id).Select(g => (object)new { id = g.Id, name = g.DisplayName }).ToArray(),
                rule = rule == null ? null : new { name = rule.Name, type = rule.Type, mp = rule.ManagementPack, cls = rule.ClassName, category = rule.Category, description = rule.Description },
                actions = ActionRepository.ForTarget(id, 10).Select(ActionVm.From).ToList(),
                resolutionStates = CatalogRepository.ResolutionStates().Select(s => new { v = s.Key, label = s.Value }).ToList()
            });
        }

        /// <summary>
        /// Turns the root element's child elements of the context XML into at most 40 name and text
        /// pairs. If parsing throws, the result is instead one "Context" pair holding the raw text.
        /// </summary>
        private static List<KeyValuePair<string, string>> ContextToPairs(string xml)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            // Blank or whitespace-only input returns an empty list without parsing.
            if (string.IsNullOrWhiteSpace(xml)) return pairs;
            try
            {
                var doc = new System.Xml.XmlDocument();
                // With no resolver, DTD and external entity references are not fetched while the
                // document loads.
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                // Count unnamed occurrences of each root tag so duplicates are unambiguous:
                // a singleton unnamed <Context> keeps its bare name, but a repeated one becomes
                // "Context 1", "Context 2" where it has no Name attribute.
                var totals = new Dictionary<string, int>();
                foreach (System.Xml.XmlNode n in doc.DocumentElement.ChildNodes)
                {
                    // Text, comment and other non-element children are neither counted nor listed.
                    if (n.NodeType != System.Xml.XmlNodeType.Element) continue;
                    // Only elements lacking a non-empty Name attribute are counted, since only
                    // those can need a number.
                    if (string.IsNullOrEmpty(n.Attributes != null && n.Attributes["Name"] != null ? n.Attributes["Name"].Value : null))
                    {
                        int c; totals.TryGetValue(n.Name, out c); totals[n.Name] = c + 1;
                    }
                }
                var seen = new Dictionary<string, int>();
                foreach (System.Xml.XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    if (node.NodeType != System.Xml.XmlNodeType.Element) continue;
                    var text = node.InnerText ?? "";
                    // Long values are cut to 500 characters, with an ellipsis appended.
                    if (text.Length > 500) text = text.Substring(0, 500) + "…";
                    var name = node.Attributes != null && node.Attributes["Name"] != null ? node.Attributes["Name"].Value : node.Name;
                    // An empty Name attribute falls back to the tag name and, because the
                    // attribute exists, is not numbered below.
                    if (string.IsNullOrEmpty(name)) name = node.Name;
                    if (node.Attributes == null || node.Attributes["Name"] == null)
                    {
                        int tot;
                        // For example, two unnamed Context elements and one Data element with
                        // Name="x" give "Context 1", "Context 2" and "x", while a lone unnamed
                        // Data element stays "Data".
                        if (totals.TryGetValue(node.Name, out tot) && tot > 1)
                        {
                            // The counter is incremented before the empty-text check, so a skipped
                            // whitespace-only element still uses up its number.
                            int c; seen.TryGetValue(node.Name, out c); seen[node.Name] = ++c;
                            name = node.Name + " " + c;
                        }
                    }
                    if (text.Trim().Length > 0) pairs.Add(new KeyValuePair<string, string>(name, text));
                    // Stops once 40 pairs are collected, and later elements are dropped.
                    if (pairs.Count >= 40) break;
                }
            }
            catch
            {
                // Any failure, not only a parse error, lands here. The raw XML is cut to 2000
                // characters plus an ellipsis.
                pairs.Add(new KeyValuePair<string, string>("Context", xml.Length > 2000 ? xml.Substring(0, 2000) + "…" : xml));
            }
            return pairs;
        }

        // ------------------------------------------------------------ Alert action

        [HttpPost]
        public ActionResult AlertAction()
        {
            // RequireOperator returns a response to send back when the caller may not act, or null
            // otherwise.
            var forbidden = RequireOperator();
            if (forbidden != null) return forbidden;

            var b = ReadBodyObject();
            var type = PulseJson.Str(b, "type", "");
            // IdListExact is given a cap of 500 and returns an error response when it rejects the
            // ids list.
            var err = IdListExact(b, "ids", 500, out var ids);
            if (err != null) return err;
            if (ids.Count == 0) return JsonError("No alerts selected.", 400);

            var comment = PulseJson.Str(b, "comment", "");
            int? resolution = null;
            string owner = null, ticket = null;
            Dictionary<int, string> fields = null;
            // This dictionary is serialized into the queued action, and the cases below add keys
            // that are specific to their type.
            var payload = new Dictionary<string, object> { { "ids", ids }, { "comment", comment } };

            // Each case sets at most one of resolution, owner, ticket or fields, and the rest stay
            // null for ApplyOptimistic. AddComment sets none of them. Unknown types are rejected
            // before any scope or write check.
            switch (type)
            {
                case "Acknowledge":
                    var ackErr = AlertWriteRules.ValidateAckState();
                    if (ackErr != null) return JsonError(ackErr, 400);
                    // Acknowledge uses the configured resolution state, 249 when the setting is
                    // absent.
                    resolution = SettingsRepository.GetInt("Alert.AckResolutionState", 249);
                    break;
                case "Resolve": resolution = 255; break;
                case "SetResolutionState":
                    // A missing state reads as -1 and is left to ValidateState to accept or
                    // refuse.
                    var st = PulseJson.Int(b, "state", -1);
                    var sErr = AlertWriteRules.ValidateState(st);
                    if (sErr != null) return JsonError(sErr, 400);
                    resolution = st; payload["state"] = st;
                    break;
                case "AddComment":
                    if (string.IsNullOrWhiteSpace(comment)) return JsonError("Comment is empty.", 400);
                    break;
                // Owner and ticket may be empty strings, and no check is made on them here.
                case "SetOwner": owner = PulseJson.Str(b, "owner", ""); payload["owner"] = owner; break;
                case "SetTicket": ticket = PulseJson.Str(b, "ticket", ""); payload["ticket"] = ticket; break;
                case "SetCustomFields":
                    fields = new Dictionary<int, string>();
                    // Only keys that parse to 1 through 10 are kept, null values become "", and
                    // values are cut to 255 characters. For example, keys "3", "12" and "a" keep
                    // only 3. Keys "3" and "03" both map to 3, so the later one wins.
                    if (b.TryGetValue("fields", out object fo) && fo is Dictionary<string, object> fd)
                        foreach (var f in fd)
                            if (int.TryParse(f.Key, out int n) && n >= 1 && n <= 10)
                            {
                                var v = f.Value == null ? "" : f.Value.ToString();
                                fields[n] = v.Length > 255 ? v.Substring(0, 255) : v;
                            }
                    if (fields.Count == 0) return JsonError("No custom fields to set.", 400);
                    // The payload stores field numbers back as string keys for serialization.
                    payload["fields"] = fields.ToDictionary(kv => kv.Key.ToString(), kv => (object)kv.Value);
                    break;
                default:
                    return JsonError("Unknown action type.", 400);
            }

            // Scope applies to the whole batch, so a single out-of-scope id refuses every alert.
            if (!AlertsInScope(ids)) return JsonError("One or more alerts are outside your scope.", 403);

            // Refused when alert writes are not possible here; a bulk change also needs a confirm token.
            if (!CanWriteAlerts(ids, ScomTier.Alert, new[] { "Alert__Set" })) return ReadOnlyHere(ScomTier.Alert);
            // Batches of 10 or more need a confirm token tied to the action type and the id count.
            if (ids.Count >= 10)
            {
                var confirmErr = RequireConfirmToken(b, "AlertAction:" + type, ids.Count);
                if (confirmErr != null) return confirmErr;
            }

            var first = AlertRepository.Get(ids[0]);
            // The action targets the first id. Three ids give a target name of "Name (+2 more)",
            // and if the first alert is not cached the name is empty even when more ids follow.
            var actionId = Enqueue(type, ids[0], first == null ? "" : first.Name + (ids.Count > 1 ? " (+" + (ids.Count - 1) + " more)" : ""), PulseJson.Serialize(payload));
            var now = Db.Now();
            
            // Any resolution of 255, whether from Resolve or from SetResolutionState with 255,
            // splits out monitor alerts. Those are applied with a null resolution, so their state
            // is not changed locally.
            HashSet<string> monitorIds = resolution == 255 ? AlertRepository.MonitorAlertIds(ids) : new HashSet<string>();
            if (monitorIds.Count > 0)
            {
                // regular can be empty when every id is a monitor alert, and then only the monitor
                // batch is applied.
                var regular = ids.Where(x => !monitorIds.Contains(x)).ToList();
                if (regular.Count > 0)
                    AlertRepository.ApplyOptimistic(regular, actionId, resolution, owner, ticket, CurrentUser.Name, fields, now);
                AlertRepository.ApplyOptimistic(monitorIds.ToList(), actionId, null, owner, ticket, CurrentUser.Name, fields, now);
            }
            else
            {
                AlertRepository.ApplyOptimistic(ids, actionId, resolution, owner, ticket, CurrentUser.Name, fields, now);
            }

            // A history row is written when there is a comment or a resolution. Monitor alerts get
            // one only with a comment, and never with a resolution. For example, Resolve without a
            // comment on one regular and one monitor alert writes history only for the regular
            // alert.
            if (!string.IsNullOrWhiteSpace(comment) || resolution != null)
                foreach (var one in ids)
                    if (!monitorIds.Contains(one) || !string.IsNullOrWhiteSpace(comment))
                        AlertRepository.AddLocalHistory(one, CurrentUser.Name, comment, monitorIds.Contains(one) ? null : resolution, now);
            // applied counts every id, including monitor alerts whose state was left unchanged
            // locally.
            return JsonOk(new { ok = true, actionId = actionId, applied = ids.Count });
        }

        // ---------------------------------------------------------- Action history

        private ActionResult RequireActionVisible(PulseAction a)
        {
            // Returns null when the action may be shown, otherwise the response to send. Share
            // users get 404 before the access check, as if the action did not exist. A null action
            // also gets 404, but only after that check. Admins see every action, and other users
            // see only their own, matched without regard to case.
            if (CurrentUser.IsShare) return JsonError("Not found", 404);
            var forbidden = RequireMonitoringAccess();
            if (forbidden != null) return forbidden;
            if (a == null) return JsonError("Not found", 404);
            if (CurrentUser.IsAdmin || a.RequestedBy.Equals(CurrentUser.Name, StringComparison.OrdinalIgnoreCase))
                return null;
            return JsonError("That action was requested by someone else.", 403);
        }

        [HttpGet]
        public ActionResult Action(long id)
        {
            var a = ActionRepository.Get(id);
            var forbidden = RequireActionVisible(a);
            if (forbidden != null) return forbidden;

            var vm = ActionVm.From(a);
            // ItemCounts maps an action id to its item and failed counts. When the id is absent,
            // vm keeps its defaults.
            if (ActionRepository.ItemCounts(new[] { id }).TryGetValue(id, out var counts)) { vm.items = counts.Key; vm.failed = counts.Value; }
            // The payload goes through RedactPayload before it is returned.
            vm.payload = ActionRepository.RedactPayload(a.Payload);
            vm.started = Db.Fmt(a.StartedUtc);
            vm.tier = a.EnqueuedTier;
            vm.profile = a.EnqueuedProfile;
            // source is "service" only when Mac equals "service", and "web" for anything else.
            vm.source = a.Mac == "service" ? "service" : "web";
            return JsonOk(vm);
        }

        // ---------------------------------------------------------------- Audit (admin)

        private static AuditQuery AuditQueryFrom(string text, string user, string type, string status, string from, string to, bool writesOnly, int limit, int offset)
        {
            // Dates with no zone are read as UTC, and a To date with no time covers its whole day. Text
            // that cannot be parsed leaves that bound unset rather than failing the query.
            DateTime df, dt;
            // Null or unparsable text fails TryParse and leaves the bound null. Any To value at
            // exactly midnight, even one written with an explicit time, is extended to 23:59:59 of
            // that day.
            return new AuditQuery
            {
                Text = text, User = user, Type = type, Status = status, WritesOnly = writesOnly,
                FromUtc = DateTime.TryParse(from, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out df) ? df : (DateTime?)null,
                ToUtc = DateTime.TryParse(to, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out dt) ? (dt.TimeOfDay == TimeSpan.Zero ? dt.AddDays(1).AddSeconds(-1) : dt) : (DateTime?)null,
                Limit = limit, Offset = offset
            };
        }

        [HttpGet]
        public ActionResult Audit(string text = null, string user = null, string type = null, string status = null, string from = null, string to = null, bool reads = false, int limit = 100, int offset = 0)
        {
            // Only admins may search the audit log.
            var forbidden = RequireAdmin();
            if (forbidden != null) return forbidden;
            // reads is inverted into WritesOnly, so the search returns only writes by default.
            var q = AuditQueryFrom(text, user, type, status, from, to, !reads, limit, offset);
            long total;
            // total is the full match count, while rows is a single page.
            var rows = ActionRepository.Search(q, out total);
            var vms = rows.Select(ActionVm.From).ToList();

            // One grouped query for the whole page, not per row, so opening a busy service
            // history with 200 rows does not turn into 200 database round trips.
            var counts = ActionRepository.ItemCounts(rows.Select(a => a.Id));
            // Actions missing from counts keep the view model's default items and failed values.
            foreach (var vm in vms)
            {
                if (counts.TryGetValue(vm.id, out var pair)) { vm.items = pair.Key; vm.failed = pair.Value; }
            }
            // The type and user facets are sent only for offset 0, and later pages get null.
            // Retention defaults to 90 days and the export path to "".
            return JsonOk(new
            {
                rows = vms,
                total = total,
                offset = q.Offset,
                types = offset == 0 ? ActionRepository.DistinctTypes().Select(x => new { name = x.Name, count = x.Count }).ToList() : null,
                users = offset == 0 ? ActionRepository.DistinctUsers().Select(x => new { name = x.Name, count = x.Count }).ToList() : null,
                retentionDays = SettingsRepository.GetInt("Audit.RetentionDays", 90),
                exportPath = SettingsRepository.Get("Audit.ExportPath", "")
            });
        }

        [HttpGet]
        public ActionResult AuditExport(string format = "csv", string text = null, string user = null, string type = null, string status = null, string from = null, string to = null, bool reads = false)
        {
            var forbidden = RequireAdmin();
            if (forbidden != null) return forbidden;
            // Pages are 500 rows, and the query object is reused, with only its Offset changing
            // per page.
            var q = AuditQueryFrom(text, user, type, status, from, to, !reads, 500, 0);
            var all = new List<PulseAction>();
            long total;
            // Reading stops on a short page or at 50000 rows, which matches the 100-page limit.
            // For example, 1200 matches read 500, 500 and 200 rows, and the loop stops after the
            // third page.
            for (int page = 0; page < 100; page++)
            {
                q.Offset = page * 500;
                var rows = ActionRepository.Search(q, out total);
                all.AddRange(rows);
                if (rows.Count < 500 || all.Count >= 50000) break;
            }
            // The stamp is the UTC time to the minute and appears in both file names.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmm");

            // JSON lines holds one serialized ExportRecord per line, "\n"-terminated, in UTF-8
            // without a byte-order mark.
            if (string.Equals(format, "jsonl", StringComparison.OrdinalIgnoreCase))
            {
                var sb = new System.Text.StringBuilder();
                foreach (var a in all)
                    sb.Append(PulseJson.Serialize(ActionRepository.ExportRecord(a))).Append('\n');
                return File(new System.Text.UTF8Encoding(false).GetBytes(sb.ToString()), "application/x-ndjson", "pulse-audit-" + stamp + ".jsonl");
            }

            // Values are formatted with the invariant culture. Text starting with =, +, - or @
            // gets a leading apostrophe, so spreadsheet programs show it as text rather than a
            // formula, for example "-5" becomes "'-5". Values containing a quote, comma, CR or LF
            // are wrapped in quotes with inner quotes doubled, so a"b becomes "a""b".
            Func<object, string> cell = v =>
            {
                var s = v == null ? "" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                if (s.Length > 0 && "=+-@".IndexOf(s[0]) >= 0) s = "'" + s;
                return s.IndexOfAny(new[] { '"', ',', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
            };
            var csv = new System.Text.StringBuilder();
            // The header's column order must match the cell array below, and rows end with CRLF.
            csv.Append("id,requested,started,completed,user,type,target,targetId,status,result,items,failed,tier,profile,payload\r\n");
            // Counted once for the whole export, not per exported row.
            var expCounts = ActionRepository.ItemCounts(all.Select(a => a.Id));
            foreach (var a in all)
            {
                // A missing id leaves c at its default, so the items and failed cells hold that
                // default value.
                expCounts.TryGetValue(a.Id, out var c);
                csv.Append(string.Join(",", new[]
                {
                    cell(a.Id), cell(Db.Fmt(a.RequestedUtc)), cell(Db.Fmt(a.StartedUtc)), cell(Db.Fmt(a.CompletedUtc)),
                    cell(a.RequestedBy), cell(a.Type), cell(a.TargetName), cell(a.TargetId), cell(a.Status), cell(a.Result),
                    cell(c.Key), cell(c.Value), cell(a.EnqueuedTier), cell(a.EnqueuedProfile),
                    cell(ActionRepository.RedactPayload(a.Payload))
                })).Append("\r\n");
            }
            // CsvBytes prepends the UTF-8 byte-order mark described above.
            return File(CsvBytes(csv.ToString()), "text/csv", "pulse-audit-" + stamp + ".csv");
        }

        // Excel needs the UTF-8 byte-order mark to open the file as UTF-8; without it names and
        // paths containing non-ASCII characters are misread as the local code page.
        internal static byte[] CsvBytes(string text)
        {
            // Encoding with true makes GetPreamble return the three-byte UTF-8 mark, and null text
            // yields that mark alone.
            var encoding = new System.Text.UTF8Encoding(true);
            var preamble = encoding.GetPreamble();
            var body = encoding.GetBytes(text ?? "");
            var all = new byte[preamble.Length + body.Length];
            System.Buffer.BlockCopy(preamble, 0, all, 0, preamble.Length);
            // The body is copied in right after the mark, so the array length is the preamble plus
            // the body.
            System.Buffer.BlockCopy(body, 0, all, preamble.Length, body.Length);
            return all;
        }

        [HttpGet]
        public ActionResult ActionItems(long id, bool failedOnly = false)
        {
            // Items get the same visibility rule as Action, and failedOnly is passed through to
            // Items to limit the rows.
            var a = ActionRepository.Get(id);
            var forbidden = RequireActionVisible(a);
            if (forbidden != null) return forbidden;
            return JsonOk(new
            {
                header = ActionVm.From(a),
                rows = ActionRepository.Items(id, failedOnly).Select(i => new
                {
                    id = i.TargetId, name = i.TargetName, ok = i.Ok, result = i.Result
                }).ToList()
            });
        }
    }

}
