/*
 * Serves the JSON endpoints for notification subscriptions and for maintenance schedules and
 * windows. NotificationTargets and SubscriptionAction check access first. A caller who reaches all
 * subscriptions gets full detail. A caller who holds only the grant is limited to their own
 * subscriber ids, and OwnRequestProblem checks and reshapes that caller's body before the switch
 * validates it. Subscription changes are queued through Enqueue as serialized payloads; only the
 * enabled flag is also written straight to the repository. The maintenance endpoints read within
 * the current scope and render every instant in the one zone from ScheduleTimeZone.Describe,
 * through ZoneInfo and At.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using Pulse.Data;
using Pulse.Web.Infrastructure;

namespace Pulse.Web.Controllers {
  public partial class ApiController : PulseController {
    // Channels and subscribers for the subscription form. Someone who cannot read all subscribers
    // gets channels without details and only their own subscriber records.
    [HttpGet]
    public ActionResult NotificationTargets() {
      // A non-null result is a ready refusal, so it returns before any subscription grant is
      // looked at.
      var denied = RequireMonitoringAccess();
      if (denied != null) return denied;
      // Full reach needs both read operations; only then are channel details and every subscriber
      // exposed.
      var reachesAll = ReachesAllSubscriptions(new[] { "NotificationRecipient__Get", "NotificationEndpoint__Get" });
      // Without full reach, the caller still gets the form if a role grants setting subscriptions;
      // otherwise the request ends with 403.
      if (!reachesAll && !CurrentUser.Grants(new[] { "NotificationSubscription__Set" }))
        return JsonError("Notification channels and subscribers need a SCOM user role that grants managing subscriptions. Open /Access to see what your roles grant.", 403);
      // The limited reply keeps the same shape as the full one, with detail blanked to an empty
      // string and subscribers reduced to the caller's own records.
      if (!reachesAll) {
        return JsonOk(new {
          channels = AdminRepository.Channels().Select(c => new { c.Id, c.DisplayName, c.Kind, detail = "" }).ToList(),
          subscribers = SubscriptionOwnership.OwnSubscribers(CurrentUser.Name)
            .Select(s => new { s.Id, s.Name, s.Devices, s.ScheduleSummary }).ToList()
        });
      }
      return JsonOk(new {
        channels = AdminRepository.Channels().Select(c => new { c.Id, c.DisplayName, c.Kind, detail = c.Detail }).ToList(),
        subscribers = AdminRepository.Subscribers()
          .Select(s => new { s.Id, s.Name, s.Devices, s.ScheduleSummary }).ToList()
      });
    }

    [HttpPost]
    public ActionResult SubscriptionAction() {
      // The "type" field selects both the grant to check and the switch branch; a missing type
      // reads as an empty string and falls to the default branch.
      var body = ReadBodyObject();
      var type = PulseJson.Str(body, "type", "");
      // Only a delete needs the delete operation; every other type, unknown ones included, is
      // checked against the set operation.
      var operation = type == "DeleteSubscription" ? "NotificationSubscription__Delete" : "NotificationSubscription__Set";
      // own stays null for full-reach callers; a non-null set marks a restricted caller for every
      // later branch, even when the set is empty.
      HashSet<string> own = null;
      if (!ReachesAllSubscriptions(new[] { operation })) {
        if (!CurrentUser.Grants(new[] { operation }))
          return JsonError("Managing notification subscriptions needs a SCOM user role that grants it — the Operator profile or better, or a Delegated Administrator role with Notification Management — and none of your roles does. Open /Access to see what each of your roles grants.", 403);
        own = SubscriptionOwnership.OwnSubscriberIds(CurrentUser.Name);
      }
      // The write rate is checked only after access is settled, so a request refused with 403
      // returns before CheckWriteRate runs.
      var limited = CheckWriteRate();
      if (limited != null) return limited;
      if (own != null) {
        // OwnRequestProblem can rewrite the body, adding ownSubscriber or recipientIds, so the
        // create checks below see the reshaped request.
        var ownProblem = OwnRequestProblem(type, body, own, out var status);
        if (ownProblem != null) return JsonError(ownProblem, status);
        // For create and update the whole body is serialized, so the flag travels with it; delete
        // and enable build their own payload and copy it separately.
        body["operatorOwned"] = true;
      }

      switch (type) {
        case "CreateSubscription": {
          var name = PulseJson.Str(body, "name", "").Trim();
          if (name.Length == 0) return JsonError("Name is required.", 400);
          // Each id list is read with a cap of 500; an ownSubscriber entry alone is enough, since
          // it stands for an address the sync will turn into a subscriber.
          if (IdList(body, "recipientIds", 500).Count == 0 && IdList(body, "recipients", 500).Count == 0 && !body.ContainsKey("ownSubscriber"))
            return JsonError("Pick at least one subscriber or enter an address.", 400);
          var problem = CriteriaPayloadProblem(body);
          if (problem != null) return JsonError(problem, 400);
          // type is dropped so the queued payload holds only subscription fields; the empty second
          // argument is the subscription id, which does not exist yet.
          body.Remove("type");
          var queued = Enqueue("CreateSubscription", "", name, PulseJson.Serialize(body));
          return JsonOk(new { ok = true, id = queued });
        }
        case "DeleteSubscription":
        // Both actions share the lookup; enabled defaults to false, so a SetSubscriptionEnabled
        // request without "enabled" disables the subscription.
        case "SetSubscriptionEnabled": {
          var sub = SubscriptionRepository.Get(PulseJson.Str(body, "id", ""));
          if (sub == null) return JsonError("Subscription not found.", 404);
          var enabled = PulseJson.Bool(body, "enabled", false);
          var payload = new Dictionary<string, object> { { "enabled", enabled } };
          if (own != null) payload["operatorOwned"] = true;
          var queued = Enqueue(type, sub.Id, sub.DisplayName, PulseJson.Serialize(payload));
          // Only the enable toggle is written to the repository at once; a delete waits for the
          // queued item.
          if (type == "SetSubscriptionEnabled") SubscriptionRepository.SetEnabled(sub.Id, enabled);
          return JsonOk(new { ok = true, id = queued });
        }
        case "UpdateSubscription": {
          var sub = SubscriptionRepository.Get(PulseJson.Str(body, "id", ""));
          if (sub == null) return JsonError("Subscription not found.", 404);
          var problem = CriteriaPayloadProblem(body);
          if (problem != null) return JsonError(problem, 400);
          body.Remove("type");
          body.Remove("id");
          // After type and id are removed, a body left with nothing, or with only operatorOwned,
          // has no field to change; for example {type, id, operatorOwned} leaves just
          // {operatorOwned}.
          if (body.Keys.All(k => k == "operatorOwned")) return JsonError("Nothing to change.", 400);
          var queued = Enqueue(type, sub.Id, sub.DisplayName, PulseJson.Serialize(body));
          return JsonOk(new { ok = true, id = queued });
        }
        default:
          return JsonError("Unknown action type.", 400);
      }
    }

    // Validate before queueing so the caller gets a useful message now; errors carry the HTTP status
    // the action returns.
    private string OwnRequestProblem(string type, Dictionary<string, object> body, HashSet<string> own, out int status) {
      // 403 is the default; only the missing-address case sets 400 here, and ReachProblem sets its
      // own status through the out parameter.
      status = 403;
      if (type == "DeleteSubscription" || type == "SetSubscriptionEnabled" || type == "UpdateSubscription") {
        // A subscription that is not found passes this check, and the switch then answers 404.
        var sub = SubscriptionRepository.Get(PulseJson.Str(body, "id", ""));
        if (sub != null && !SubscriptionOwnership.IsOwn(sub, own))
          return "That subscription notifies other people, so it is not yours to change. You can manage only subscriptions that notify you alone.";
      }
      if (type == "CreateSubscription" || type == "UpdateSubscription") {
        // Restricted callers may not name free addresses or Cc recipients at all, whatever ids
        // they send.
        if (IdList(body, "recipients", 500).Count > 0 || IdList(body, "ccRecipientIds", 500).Count > 0) return
          "Your subscriptions notify you only — other addresses and Cc recipients need a SCOM administrator.";
        // Every chosen subscriber id must be one of the caller's own.
        if (!SubscriptionOwnership.RecipientsAreOwn(IdList(body, "recipientIds", 500), own)) return
          "Your subscriptions notify you only — pick your own subscriber record.";
        ShapeOwnSubscriber(body, CurrentUser.Name);
        // With no typed address and no chosen ids, a create falls back to all of the caller's own
        // records; for own = {"a"}, recipientIds becomes ["a"].
        if (!body.ContainsKey("ownSubscriber") && type == "CreateSubscription" && own.Count > 0 && IdList(body, "recipientIds", 500).Count == 0)
          body["recipientIds"] = own.Cast<object>().ToList();
        // Reached only when the caller has no own record and typed no address, so there is nothing
        // to notify.
        if (type == "CreateSubscription" && IdList(body, "recipientIds", 500).Count == 0 && !body.ContainsKey("ownSubscriber")) {
          status = 400; return "Enter the e-mail address SCOM should notify you at.";
        }
        // A null WriteScope means writes are unbounded; when bounded, groupIds are read and
        // GroupsCoveredBy runs only if at least one group was named, and ReachProblem decides from
        // these three facts.
        var scope = WriteScope(ScomTier.Control, new[] { "NotificationSubscription__Set" });
        var scopeBounded = scope != null;
        var groupIds = scopeBounded ? IdList(body, "groupIds", 500) : new List<string>();
        var problem = SubscriptionOwnership.ReachProblem(scopeBounded, groupIds.Count, scopeBounded && groupIds.Count > 0 && GroupsCoveredBy(groupIds, scope), out status);
        if (problem != null) return problem;
      }
      return null;
    }

    // Say which subscriber record the sync must create or reuse, built from the typed address,
    // the caller's own name and the first chosen channel.
    internal static void ShapeOwnSubscriber(Dictionary<string, object> body, string principal) {
      // Any ownSubscriber sent by the client is dropped first, so the only entry that can survive
      // is the one built here from ownAddress.
      body.Remove("ownSubscriber");
      var address = PulseJson.Str(body, "ownAddress", "").Trim();
      body.Remove("ownAddress");
      // The channel is the first of at most 50 channelIds, or an empty string when none was
      // chosen.
      if (address.Length > 0) body["ownSubscriber"] = new Dictionary<string, object> {
        { "name", principal },
        { "address", address },
        { "channelId", IdList(body, "channelIds", 50).FirstOrDefault() ?? "" }
      };
    }

    private static string CriteriaPayloadProblem(Dictionary<string, object> body) {
      var workflowIds = PulseJson.Array(body, "workflowIds");
      // More than 20 workflow ids are refused before any single id is parsed.
      if (workflowIds.Count > 20)
        return "At most " + 20 + " rules/monitors per subscription; this request named " + workflowIds.Count + ". Scope by group or class instead.";
      foreach (var id in workflowIds) {
        // A null entry becomes an empty string and fails to parse, so it is reported as not an id.
        if (!Guid.TryParse((id ?? "").ToString(), out _))
          return "'" + id + "' is not a rule or monitor id.";
      }
      foreach (var field in PulseJson.Array(body, "customFields")) {
        var row = field as Dictionary<string, object>;
        // Only the index is checked here; a missing index reads as 0 and is refused by the range
        // test below.
        if (row == null) return "Each custom-field row needs an index (1–10) and a value.";
        var index = PulseJson.Int(row, "index", 0);
        if (index < 1 || index > 10)
          return "Custom fields are numbered 1 to 10; there is no Custom Field " + index + ".";
      }
      return null;
    }

    // The zone schedules are evaluated in, and where it came from.
    internal static object ZoneInfo(ScheduleTimeZone.ZoneSource zone) {
      // now is sampled once, so abbr, offset and offsetMinutes all describe the same instant; for
      // a zone at UTC+5:30, offsetMinutes is 330.
      var tz = zone.Zone; var now = DateTime.UtcNow;
      return new {
        id = tz.Id, standardName = tz.StandardName,
        concise = ScheduleTimeZone.ConciseName(tz), full = ScheduleTimeZone.FullName(tz),
        abbr = ScheduleTimeZone.NameAt(tz, now), offset = ScheduleTimeZone.OffsetLabel(tz, now),
        offsetMinutes = (int)tz.GetUtcOffset(now).TotalMinutes,
        source = zone.Source, confirmed = zone.Confirmed, why = zone.Why, stored = zone.StoredId,
        reconfirm = !zone.Confirmed
      };
    }

    public static string ZoneDisplayName(TimeZoneInfo tz) {
      return ScheduleTimeZone.FullName(tz);
    }

    // A local wall-clock and offset for one UTC instant in the given zone.
    internal static object At(TimeZoneInfo tz, DateTime? utc) {
      // A missing instant gives null rather than an object, so the client can tell "never" apart
      // from a time.
      if (!utc.HasValue) return null;
      // SpecifyKind only relabels the value as UTC without shifting its ticks, so stored values
      // are taken to be UTC already.
      var u = DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc);
      return new { utc = Db.Fmt(u), local = ScheduleTimeZone.FmtWallClock(ScheduleTimeZone.ToWallClock(u, tz)),
                   abbr = ScheduleTimeZone.NameAt(tz, u), offset = ScheduleTimeZone.OffsetLabel(tz, u),
                   offsetMinutes = (int)tz.GetUtcOffset(u).TotalMinutes };
    }

    // Native maintenance schedules.
    [HttpGet]
    public ActionResult NativeSchedules() {
      // Schedules are limited to the caller's current scope, and every count below is taken over
      // this same list.
      var list = MaintenanceRepository.Native(CurrentScope);
      var now = DateTime.UtcNow;
      var src = ScheduleTimeZone.Describe();
      var tz = src.Zone;

      // Targets are looked up in one batch and keyed case-insensitively; ids with no row are
      // counted as targetsNotDisplayed instead of being listed.
      var targetsById = ObjectRepository.ByIds(list.SelectMany(s => s.TargetIds).Distinct())
        .ToDictionary(o => o.Id, StringComparer.OrdinalIgnoreCase);

      // Occurrences of enabled schedules over the next seven days.
      var upcoming = list.Where(s => s.Enabled)
        .SelectMany(s => NativeOccurrences.Expand(s, now, now.AddDays(7), tz).Select(u => new { S = s, Start = u })).ToList();

      // upcoming is sorted by start and cut to 30, while upcomingCount keeps the full count.
      // Scheduled counts only enabled schedules whose next run lies ahead. The first maintenance
      // count covers computer and unix objects only; the second covers every kind.
      return JsonOk(new {
        timeZone = ZoneInfo(src),
        now = Db.Fmt(now),
        schedules = list.Select(s => {
          // Split separates the comment text from the tool it names; the raw comment is also
          // returned unchanged.
          var comment = ScheduleComment.Split(s.Comment, out var tool);
          var state = NativeScheduleState.Of(s, now);
          // Each schedule lists its next three occurrences, independently of the seven-day window
          // used for upcoming.
          var next = NativeOccurrences.Next(s, now, 3, tz);
          return new {
            id = s.Id, name = s.Name, enabled = s.Enabled, status = s.Status,
            isRecurring = s.IsRecurring, recurrenceText = RecurrenceTextOf(s, tz),
            durationMinutes = s.DurationMinutes, recursive = s.Recursive,
            durationText = ScheduleText.Duration(s.DurationMinutes),
            recurrenceKind = s.RecurrenceKind, recurrenceEditable = s.RecurrenceEditable,
            reason = s.Reason, reasonLabel = ReasonLabel(s.Reason),
            comment = s.Comment,
            commentText = comment, commentTool = tool, user = s.User,
            targetNames = s.TargetNames, targetIds = s.TargetIds.Count,
            targetsShown = s.TargetIds.Where(targetsById.ContainsKey).Select(id => targetsById[id])
              .Select(o => new { id = o.Id, name = o.DisplayName, className = o.ClassDisplayName, kind = o.Kind, host = o.HostComputer }),
            targetsNotDisplayed = s.TargetIds.Count(id => !targetsById.ContainsKey(id)),
            recurrenceJson = s.RecurrenceJson,
            state, stateLabel = NativeScheduleState.Label(state),
            lastRun = Db.Fmt(s.LastRunUtc), lastRunAt = At(tz, s.LastRunUtc),
            nextRun = Db.Fmt(s.NextRunUtc), nextRunAt = At(tz, s.NextRunUtc),
            end = Db.Fmt(s.EndUtc), endAt = At(tz, s.EndUtc),
            activeStart = Db.Fmt(s.ActiveStartUtc), activeStartAt = At(tz, s.ActiveStartUtc),
            activeEnd = Db.Fmt(s.ActiveEndUtc), activeEndAt = At(tz, s.ActiveEndUtc),
            hasActiveAnchor = s.ActiveStartUtc.HasValue,
            lastModified = Db.Fmt(s.LastModified),
            occurrences = next.Select(u => new { start = Db.Fmt(u), end = Db.Fmt(u.AddMinutes(s.DurationMinutes)), at = At(tz, u) })
          };
        }),
        total = list.Count,
        running = list.Count(s => s.Status == "Running"),
        scheduled = list.Count(s => s.Enabled && s.NextRunUtc.HasValue && s.NextRunUtc.Value > now),
        disabled = list.Count(s => !s.Enabled),
        recurring = list.Count(s => s.IsRecurring),
        upcomingCount = upcoming.Count,
        upcoming = upcoming.OrderBy(o => o.Start).Take(30)
          .Select(o => new { id = o.S.Id, name = o.S.Name, durationMinutes = o.S.DurationMinutes,
                             durationText = ScheduleText.Duration(o.S.DurationMinutes), targets = o.S.TargetIds.Count,
                             start = Db.Fmt(o.Start), end = Db.Fmt(o.Start.AddMinutes(o.S.DurationMinutes)),
                             at = At(tz, o.Start) }),
        objectsInMaintenance = Db.ScalarLong("SELECT COUNT(*) FROM ScomObject WHERE InMaintenance = 1 AND IsDeleted = 0 " +
          "AND Kind IN ('computer','unix')"),
        objectsInMaintenanceAny = Db.ScalarLong("SELECT COUNT(*) FROM ScomObject WHERE InMaintenance = 1 AND IsDeleted = 0")
      });
    }

    // Live maintenance windows plus a searchable history of recently ended ones.
    [HttpGet]
    public ActionResult MaintenanceOverview(string text = null, int limit = 40) {
      var scope = CurrentScope;
      var now = DateTime.UtcNow;
      var pending = MaintenanceRepository.PendingMaintenance();
      var src = ScheduleTimeZone.Describe();
      var tz = src.Zone;

      // remainingMinutes is rounded and floored at 0, so an end 90.4 minutes away gives 90 and a
      // past end gives 0; an open-ended window gives null. stopping is the pending state for the
      // object, or "" when none is pending.
      Func<MaintenanceWindow, object> win = w => new {
        id = w.Id, objectId = w.ObjectId, name = w.ObjectName,
        display = MaintenanceHistory.Display(w), host = w.HostComputer,
        kind = w.ObjectKind, className = w.ClassDisplayName,
        start = Db.Fmt(w.StartUtc), end = Db.Fmt(w.EndUtc), endAt = At(tz, w.EndUtc),
        remainingMinutes = w.EndUtc.HasValue ? Math.Max(0, (int)Math.Round((w.EndUtc.Value - now).TotalMinutes)) : (int?)null,
        durationMinutes = MaintenanceHistory.ObservedMinutes(w),
        reason = w.Reason, reasonLabel = ReasonLabel(w.Reason),
        comment = ScheduleComment.UserText(w.Comment), rawComment = w.Comment, author = w.User,
        source = w.Source, recursive = w.Recursive, coverage = w.Coverage,
        coverageSample = w.CoverageSample,
        stopping = pending.ContainsKey(w.ObjectId ?? "") ? pending[w.ObjectId] : "",
        open = w.EndUtc == null || w.EndUtc > now
      };
      // The active list is capped at 50 rows, while activeCount is a separate, uncapped count.
      var active = MaintenanceRepository.ActiveWindows(50, scope);
      // limit comes from the client; clamp to sane bounds.
      var recent = MaintenanceRepository.RecentWindows(Math.Max(1, Math.Min(limit, 500)), scope, text);
      // Group nests each recent window with the windows it contains, and both levels are projected
      // through win.
      var rows = MaintenanceHistory.Group(recent);
      // recentLimited is true when the rows filled the clamped limit; for a limit of 1000, clamped
      // to 500, 500 rows set it.
      return JsonOk(new {
        now = Db.Fmt(now), timeZone = ZoneInfo(src),
        active = active.Select(win),
        activeCount = MaintenanceRepository.ActiveWindowCount(scope),
        pendingStarts = pending.Count(p => p.Value == "starting"),
        pendingStops = pending.Count(p => p.Value == "stopping"),
        recent = rows.Select(e => new {
          group = win(e.Window),
          contained = e.Contained.Select(win)
        }),
        recentTotal = recent.Count,
        recentLimited = recent.Count >= Math.Max(1, Math.Min(limit, 500))
      });
    }

    public static string RecurrenceTextOf(NativeSchedule s, TimeZoneInfo tz) {
      // A schedule with no active anchor but with a next run and recurrence JSON is described from
      // that JSON at the next run's wall-clock time.
      if (!s.ActiveStartUtc.HasValue && s.NextRunUtc.HasValue && (s.RecurrenceJson ?? "").Length > 0)
        return ScheduleText.Describe(s.RecurrenceJson, ScheduleTimeZone.ToWallClock(s.NextRunUtc.Value, tz));
      // Without an anchor or JSON, the stored text is normalized; with an anchor, it is returned
      // exactly as stored.
      if (!s.ActiveStartUtc.HasValue)
        return ScheduleText.NormalizeLegacy(s.RecurrenceText);
      return s.RecurrenceText;
    }

    // "PlannedOther" -> "Planned Other".
    public static string ReasonLabel(string reason) {
      if (string.IsNullOrEmpty(reason)) return "";
      // A space goes before every capital and Trim removes the leading one; consecutive capitals
      // split apart, so "OS" gives "O S".
      return Regex.Replace(reason, "([A-Z])", " $1").Trim();
    }

    // The incoming target ids plus those of the stored schedule; null when the schedule is gone.
    internal static List<string> NativeSaveScopeIds(string id, List<string> incoming) {
      // The incoming list is copied so the caller's list is not changed; an empty id means a new
      // schedule, so only the incoming targets count.
      var ids = new List<string>(incoming);
      if (!string.IsNullOrEmpty(id)) {
        var existing = MaintenanceRepository.GetNative(id);
        if (existing == null) return null;
        ids.AddRange(existing.TargetIds);
      }
      // Duplicates are removed case-insensitively, and the first spelling of each id is kept.
      return ids.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
  }
}
