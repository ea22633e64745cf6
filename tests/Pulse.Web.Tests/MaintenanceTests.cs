using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Pulse.Data;
using Pulse.Stubs.ScomService;
using Xunit;

namespace Pulse.Web.Tests
{
    /// <summary>The app with the sample roles and the maintenance sample (stubs/ScomService/inventory/maintenance.json) loaded.</summary>
    public sealed class MaintenanceSite : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the site exists before the
        /// maintenance sample is loaded.
        /// </summary>
        public readonly PipelineSite Site = new PipelineSite();
        public MaintenanceSite() { ScomInventory.LoadPath(Path.Combine(WebHost.Root, "stubs/ScomService/inventory/maintenance.json")); }
        public Dictionary<string, object> Get(string path, HttpClient c = null) { return PulseJson.Object(PipelineSite.Text((c ?? Site.Operator).GetAsync(path).Result)); }
        public Dictionary<string, object> Post(string path, string json, HttpClient c = null) { return PulseJson.Object(PipelineSite.Text(PipelineSite.Post(c ?? Site.Operator, path, json))); }
        public void Dispose() { Site.Dispose(); }
    }

    public class MaintenanceTests : IClassFixture<MaintenanceSite>
    {
        private readonly MaintenanceSite _m;
        public MaintenanceTests(MaintenanceSite m) { _m = m; Db.DatabasePath = m.Site.Web.DatabasePath; }

        private static List<Dictionary<string, object>> Rows(Dictionary<string, object> o, string key) { return PulseJson.Array(o, key).Cast<Dictionary<string, object>>().ToList(); }

        [Fact]
        public void Calendar_and_overview_show_a_week_of_windows_and_schedule_runs()
        {
            var cal = _m.Get("Api/MaintenanceCalendar?from=2026-11-08T00:00:00Z");
            Assert.Equal("2026-11-15T00:00:00Z", PulseJson.Str(cal, "to"));
            Assert.Equal(new[] { "2026-11-10T22:00:00Z" }, Rows(cal, "native").Select(n => PulseJson.Str(n, "start")));   // second Tuesday, 22:00 GMT
            Assert.Contains(Rows(cal, "windows"), w => PulseJson.Str(w, "name") == "Web Servers");
            var o = _m.Get("Api/MaintenanceOverview");
            Assert.Equal("Disk replacement", PulseJson.Str(Rows(o, "active").Single(w => PulseJson.Str(w, "name") == "web02.contoso.local"), "comment"));
            var group = Rows(o, "recent").Single(e => PulseJson.Str((Dictionary<string, object>)e["group"], "name") == "Web Servers");
            // The group's recent entry folds in the two objects it contained.
            Assert.Equal(2, PulseJson.Array(group, "contained").Count);
            Assert.Equal("London", PulseJson.Str((Dictionary<string, object>)o["timeZone"], "concise"));
        }

        [Fact]
        public void Maintenance_starts_now_and_ends_through_the_service()
        {
            Assert.True(PulseJson.Bool(_m.Post("Api/BulkObjectAction", "{\"type\":\"StartMaintenance\",\"objectIds\":[\"4d41494e-0000-4000-8000-000000000004\"],\"minutes\":30,\"comment\":\"reboot\"}"), "ok"));
            // The start is only queued, and the object stays pending until a queue pass applies
            // it.
            Assert.Equal("starting", MaintenanceRepository.PendingMaintenance()["4d41494e-0000-4000-8000-000000000004"]);
            WorkQueue.RunOnce();
            Assert.Equal(1, Db.ScalarLong("SELECT InMaintenance FROM ScomObject WHERE Id = '4d41494e-0000-4000-8000-000000000004'"));
            Assert.Contains(Rows(_m.Get("Api/MaintenanceOverview"), "active"), w => PulseJson.Str(w, "objectId") == "4d41494e-0000-4000-8000-000000000004" && PulseJson.Str(w, "comment") == "reboot");
            _m.Post("Api/BulkObjectAction", "{\"type\":\"StopMaintenance\",\"objectIds\":[\"4d41494e-0000-4000-8000-000000000004\"]}");
            // Stopping also goes through the queue before the flag clears.
            WorkQueue.RunOnce();
            Assert.Equal(0, Db.ScalarLong("SELECT InMaintenance FROM ScomObject WHERE Id = '4d41494e-0000-4000-8000-000000000004'"));
            // Recent history can be searched by the window comment.
            Assert.Contains(Rows(_m.Get("Api/MaintenanceOverview?text=reboot"), "recent"), e => PulseJson.Str((Dictionary<string, object>)e["group"], "objectId") == "4d41494e-0000-4000-8000-000000000004");
        }

        [Fact]
        public void A_schedule_is_previewed_across_a_clock_change_created_edited_disabled_enabled_and_deleted()
        {
            var tz = ScheduleTimeZone.Find("Europe/London");
            var change = DateTime.UtcNow.Date.AddDays(3);
            while (tz.GetUtcOffset(change.AddHours(12)) == tz.GetUtcOffset(change.AddDays(-1).AddHours(12))) change = change.AddDays(1);
            var form = "\"name\":\"Daily web\",\"objectIds\":[\"4d41494e-0000-4000-8000-000000000001\"],\"durationMinutes\":60,\"start\":\"" + change.AddDays(-2).ToString("yyyy-MM-dd") + " 09:00\",\"recurrence\":{\"kind\":\"daily\"}";
            var p = _m.Post("Api/SchedulePreview", "{\"id\":\"\"," + form + "}");
            var offsets = Rows(p, "occurrences").Select(o => PulseJson.Str((Dictionary<string, object>)o["local"], "offset")).ToList();
            Assert.Equal(3, offsets.Count);
            // The first and third runs sit on either side of the change, so their offsets differ
            // while all start at 09:00 local.
            Assert.NotEqual(offsets[0], offsets[2]);
            Assert.All(Rows(p, "occurrences"), o => Assert.EndsWith("09:00", PulseJson.Str((Dictionary<string, object>)o["local"], "local")));
            Assert.Contains("The clocks change", PulseJson.Str(p, "note"));

            // Schedule actions are queued, so each is followed by one queue pass before the
            // database is checked.
            Func<string, Dictionary<string, object>> act = json => { var r = _m.Post("Api/NativeScheduleAction", json); WorkQueue.RunOnce(); return r; };
            var saved = act("{\"type\":\"SaveNativeSchedule\",\"id\":\"\"," + form + "}"); Assert.True(PulseJson.Bool(saved, "ok"), PulseJson.Serialize(saved));
            var id = Db.ScalarString("SELECT Id FROM NativeSchedule WHERE Name = 'Daily web'");
            // This edit leaves out start and recurrence. The listing below shows the daily
            // recurrence kept and only the duration changed, to 90 minutes.
            act("{\"type\":\"SaveNativeSchedule\",\"id\":\"" + id + "\",\"name\":\"Daily web\",\"objectIds\":[\"4d41494e-0000-4000-8000-000000000001\"],\"durationMinutes\":90}");
            var native = _m.Get("Api/NativeSchedules");
            Assert.Equal(3, PulseJson.Lng(native, "recurring", -1));   // the disabled nightly window recurs too
            var listed = Rows(native, "schedules").Single(s => PulseJson.Str(s, "id") == id);
            Assert.Equal("1 h 30 min", PulseJson.Str(listed, "durationText"));
            Assert.Equal("Daily at 09:00", PulseJson.Str(listed, "recurrenceText"));
            act("{\"type\":\"SetNativeScheduleEnabled\",\"id\":\"" + id + "\",\"enabled\":false}");
            Assert.Equal(0, Db.ScalarLong("SELECT Enabled FROM NativeSchedule WHERE Id = ?1", id));
            act("{\"type\":\"SetNativeScheduleEnabled\",\"id\":\"" + id + "\",\"enabled\":true}");
            Assert.Equal(1, Db.ScalarLong("SELECT Enabled FROM NativeSchedule WHERE Id = ?1", id));
            act("{\"type\":\"DeleteNativeSchedule\",\"id\":\"" + id + "\"}");
            Assert.Null(MaintenanceRepository.GetNative(id));
            Assert.Equal("Pick at least one object.", PulseJson.Str(_m.Post("Api/NativeScheduleAction", "{\"type\":\"SaveNativeSchedule\",\"name\":\"x\"}"), "error"));
        }

        [Fact]
        public void Scoped_lists_keep_only_windows_and_schedules_of_objects_in_scope()
        {
            var web = ScopeFilter.Single(new[] { "4d41494e-0000-4000-8000-000000000006" }, null, null);
            Assert.Contains(MaintenanceRepository.ActiveWindows(50, web), w => w.ObjectName == "web02.contoso.local");
            Assert.All(MaintenanceRepository.ActiveWindows(50, web).Concat(MaintenanceRepository.RecentWindows(50, web, null)), w => Assert.Contains("web", w.ObjectName.ToLowerInvariant()));
            Assert.Equal(new[] { "Patch Tuesday web servers" }, MaintenanceRepository.Native(web).Select(s => s.Name));
            // The count must agree with the list, which holds as long as the list stays under its
            // limit of 50.
            Assert.Equal(MaintenanceRepository.ActiveWindows(50, web).Count, MaintenanceRepository.ActiveWindowCount(web));
        }

        [Fact]
        public void Pasted_computer_names_are_matched()
        {
            // The header row is skipped and the first column read. A trailing dot is dropped and
            // SQL01 repeats sql01, so it is reported as a duplicate. Bare web01 is ambiguous, a
            // group name lands in groups and an unknown name is unresolved.
            var r = _m.Post("Api/MatchComputers", "{\"text\":\"ComputerName,Owner\\nweb01.contoso.local,ops\\nsql01.contoso.local.,dba\\nSQL01,x\\nweb01,x\\nWeb Servers,ops\\nnope01,x\"}");
            Assert.Equal(new[] { "4d41494e-0000-4000-8000-000000000001", "4d41494e-0000-4000-8000-000000000004" }, Rows(r, "matched").Select(o => PulseJson.Str(o, "id")));
            Assert.Equal("4d41494e-0000-4000-8000-000000000006", PulseJson.Str(Rows(r, "groups").Single(), "id"));
            Assert.Equal(new object[] { "SQL01" }, PulseJson.Array(r, "duplicates"));
            Assert.Equal("web01", PulseJson.Str(Rows(r, "ambiguous").Single(), "name"));
            Assert.Equal(new object[] { "nope01" }, PulseJson.Array(r, "unresolved"));
        }

        [Fact]
        public void InstantMM_is_off_by_default_refused_cross_site_and_works_once_enabled()
        {
            var url = "Api/InstantMM?ComputerName=web01.contoso.local&Min=20";
            var off = _m.Site.Operator.GetAsync(url).Result;
            Assert.Equal(HttpStatusCode.Forbidden, off.StatusCode);
            Assert.Contains("InstantMM is disabled", PipelineSite.Text(off));
            Assert.Contains("turned off", PipelineSite.Text(_m.Site.Operator.GetAsync("Maintenance/InstantMM?ComputerName=web01").Result));
            SettingsRepository.Set("Maintenance.InstantMMEnabled", "1");
            var cross = new HttpRequestMessage(HttpMethod.Get, url);
            // Enabling the feature does not lift the cross-site refusal.
            cross.Headers.Add("Sec-Fetch-Site", "cross-site");
            Assert.Equal(HttpStatusCode.Forbidden, _m.Site.Operator.SendAsync(cross).Result.StatusCode);
            var page = PipelineSite.Text(_m.Site.Operator.GetAsync("Maintenance/InstantMM?ComputerName=web01.contoso.local").Result);
            Assert.Contains("<h2 id=\"target\">web01.contoso.local</h2>", page);
            // The answer reports maintenance already in effect, so the queue must be worked while
            // the request is open; the timer runs a pass every half second.
            using (var service = new Timer(_ => WorkQueue.RunOnce(), null, 500, 500))
            {
                var ok = _m.Site.Operator.GetAsync(url).Result;
                Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
                Assert.StartsWith("OK: web01.contoso.local is in maintenance mode until", PipelineSite.Text(ok));
            }
            Assert.Equal(1, Db.ScalarLong("SELECT InMaintenance FROM ScomObject WHERE Id = '4d41494e-0000-4000-8000-000000000001'"));
        }
    }

    public class ScheduleRuleTests
    {
        /// <summary>
        /// A Windows id; a later test requires it to give the same zone as Europe/London.
        /// </summary>
        private static readonly TimeZoneInfo London = ScheduleTimeZone.Find("GMT Standard Time");
        /// <summary>
        /// A fixed now keeps past-start checks and first runs stable.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2027, 1, 4, 12, 0, 0, DateTimeKind.Utc);

        private static SchedulePreview.Result Compute(string json, NativeSchedule existing = null, int count = 4)
        {
            return SchedulePreview.Compute(PulseJson.Object(json), existing, London, Now, count);
        }

        private static string[] Runs(SchedulePreview.Result r) { return r.OccurrencesUtc.Select(u => Db.Fmt(u)).ToArray(); }

        [Fact]
        public void Recurrences_expand_to_their_days_at_the_local_start_time()
        {
            // Every two weeks on Monday and Thursday, starting on a Monday, gives two runs, a
            // skipped week, then two more. The order of days in the input does not matter. London
            // is on GMT here, so 22:00 local is 22:00 UTC.
            Assert.Equal(new[] { "2027-01-04T22:00:00Z", "2027-01-07T22:00:00Z", "2027-01-18T22:00:00Z", "2027-01-21T22:00:00Z" },
                Runs(Compute("{\"durationMinutes\":60,\"start\":\"2027-01-04 22:00\",\"recurrence\":{\"kind\":\"weekly\",\"interval\":2,\"days\":[\"Thu\",\"Mon\"]}}")));
            // Day 31 skips February. The March run is an hour earlier in UTC because the clocks
            // have gone forward.
            Assert.Equal(new[] { "2027-01-31T02:00:00Z", "2027-03-31T01:00:00Z" },
                Runs(Compute("{\"durationMinutes\":60,\"start\":\"2027-01-10 02:00\",\"recurrence\":{\"kind\":\"monthly\",\"interval\":1,\"day\":31}}", null, 2)));
            var last = Compute("{\"durationMinutes\":60,\"start\":\"2027-01-05 02:00\",\"recurrence\":{\"kind\":\"monthlyRelative\",\"week\":\"last\",\"weekday\":\"Sun\"}}", null, 3);
            // The third run falls after the spring change, so 02:00 local is 01:00 UTC.
            Assert.Equal(new[] { "2027-01-31T02:00:00Z", "2027-02-28T02:00:00Z", "2027-03-28T01:00:00Z" }, Runs(last));
            Assert.Equal("Monthly on the last Sun at 02:00", last.RecurrenceText);
            var once = Compute("{\"durationMinutes\":45,\"start\":\"2027-02-01 08:00\",\"end\":\"2027-03-01 08:00\"}");
            // A one-off with an end still runs once.
            Assert.Equal(new[] { "2027-02-01T08:00:00Z" }, Runs(once));
            Assert.Equal("Once on 2027-02-01 at 08:00 (London time), for 45 min.", once.Sentence);
        }

        [Fact]
        public void Time_zones_accept_Windows_and_IANA_ids_and_runs_keep_their_wall_clock_across_a_change()
        {
            Assert.Equal(TimeZoneInfo.FindSystemTimeZoneById("Europe/London").Id, London.Id);
            Assert.Equal(ScheduleTimeZone.Find("Europe/Berlin").Id, ScheduleTimeZone.Find("W. Europe Standard Time").Id);
            Assert.Null(ScheduleTimeZone.Find("Nowhere Standard Time"));
            Assert.Equal("BST", ScheduleTimeZone.NameAt(London, new DateTime(2027, 7, 1)));
            Assert.Equal("UTC+01:00", ScheduleTimeZone.OffsetLabel(London, new DateTime(2027, 7, 1)));
            // 01:30 on 2027-03-28 does not exist in London; 01:30 on 2027-10-31 happens twice (the first, BST, is taken).
            Assert.Equal(new DateTime(2027, 3, 28, 1, 30, 0), ScheduleTimeZone.FromWallClock(new DateTime(2027, 3, 28, 1, 30, 0), London));
            // On the autumn night 01:30 local is taken as BST, one hour ahead, so it is 00:30 UTC.
            Assert.Equal(new DateTime(2027, 10, 31, 0, 30, 0), ScheduleTimeZone.FromWallClock(new DateTime(2027, 10, 31, 1, 30, 0), London));
            var daily = Compute("{\"durationMinutes\":30,\"start\":\"2027-03-26 01:30\",\"recurrence\":{\"kind\":\"daily\"}}");
            // On the skipped day the run keeps 01:30 UTC, which is 02:30 BST, an hour late. From
            // the next day 01:30 local is 00:30 UTC.
            Assert.Equal(new[] { "2027-03-26T01:30:00Z", "2027-03-27T01:30:00Z", "2027-03-28T01:30:00Z", "2027-03-29T00:30:00Z" }, Runs(daily));
            Assert.Equal("The clocks change between 2027-03-27 and 2027-03-28: runs keep their London time of 01:30, so in UTC they move from 01:30 to 00:30. "
                + "A run at a time the clocks skip starts an hour later.", daily.Note);

            WebHost.FreshDb();
            SettingsRepository.Set("Maintenance.TimeZone", "Pacific Standard Time");
            // Describe reads Maintenance.TimeZone. A Windows id is confirmed and mapped to its
            // IANA zone; an unknown one is unconfirmed with a reason.
            var d = ScheduleTimeZone.Describe();
            Assert.True(d.Confirmed);
            Assert.Equal("America/Los_Angeles", d.Zone.Id);
            SettingsRepository.Set("Maintenance.TimeZone", "Mars/Olympus");
            Assert.False(ScheduleTimeZone.Describe().Confirmed);
            Assert.Contains("'Mars/Olympus' is not a time zone", ScheduleTimeZone.Describe().Why);
        }

        [Fact]
        public void An_edit_keeps_what_it_leaves_out_and_flags_what_it_changes()
        {
            var stored = new NativeSchedule
            {
                IsRecurring = true, RecurrenceEditable = true, DurationMinutes = 60, RecurrenceJson = "{\"kind\":\"daily\",\"interval\":1}", RecurrenceText = "Daily at 09:00",
                ActiveStartUtc = new DateTime(2026, 6, 1, 8, 0, 0, DateTimeKind.Utc), NextRunUtc = new DateTime(2027, 1, 5, 9, 0, 0, DateTimeKind.Utc)
            };
            var kept = Compute("{\"durationMinutes\":120}", stored, 2);
            // MinValue together with StartChanged false means the edit kept the stored start.
            Assert.Equal(DateTime.MinValue, kept.Timing.StartUtc);
            Assert.False(kept.Timing.StartChanged);
            Assert.False(kept.Timing.SeriesEndChanged);
            Assert.Equal(120, kept.Timing.DurationMinutes);
            Assert.Equal(new[] { "2027-01-05T09:00:00Z", "2027-01-06T09:00:00Z" }, Runs(kept));   // 09:00 BST at the start is 09:00 GMT in winter
            var moved = Compute("{\"start\":\"2027-01-10 06:00\",\"end\":\"2027-01-20 06:00\"}", stored, 20);
            Assert.True(moved.Timing.StartChanged && moved.Timing.SeriesEndChanged);
            // A start and end ten days apart give 11 daily runs, fewer than the 20 asked for.
            Assert.Equal(11, moved.OccurrencesUtc.Count);
            stored.RecurrenceEditable = false;
            // Changing the recurrence is refused once the stored one is not editable.
            Assert.Contains("Operations console", Assert.Throws<InvalidOperationException>(() => Compute("{\"recurrence\":{\"kind\":\"daily\"}}", stored)).Message);
            // An end before now is allowed but yields no runs and this note.
            Assert.Equal("No run falls after now: the schedule has ended.", Compute("{\"end\":\"2026-07-01 00:00\"}", stored).Note);
        }

        /// <summary>
        /// Messages are compared in full because they are shown on the form. In the last case 1500
        /// minutes is 1 day 1 h, longer than the 1 day between the Monday and Tuesday runs.
        /// </summary>
        [Theory]
        [InlineData("{\"durationMinutes\":2,\"start\":\"2027-02-01 08:00\"}", "A maintenance window lasts from 5 minutes to 30 days (43200 minutes).")]
        [InlineData("{\"durationMinutes\":60}", "Pick the date and time the schedule starts.")]
        [InlineData("{\"durationMinutes\":60,\"start\":\"1 Feb\"}", "'1 Feb' is not a date and time; write it as yyyy-MM-dd HH:mm.")]
        [InlineData("{\"durationMinutes\":60,\"start\":\"2027-01-01 08:00\"}", "The start 2027-01-01 08:00 (London time) is in the past.")]
        [InlineData("{\"durationMinutes\":60,\"start\":\"2027-03-28 01:15\"}", "2027-03-28 01:15 does not exist in London: the clocks go forward then. Pick another start time.")]
        [InlineData("{\"durationMinutes\":60,\"start\":\"2027-02-01 08:00\",\"end\":\"2027-02-01 07:00\"}", "The schedule must end after its first run starts.")]
        [InlineData("{\"durationMinutes\":60,\"start\":\"2027-02-01 08:00\",\"recurrence\":{\"kind\":\"hourly\"}}", "Repeat must be once, daily, weekly, monthly or monthlyRelative, not 'hourly'.")]
        [InlineData("{\"durationMinutes\":60,\"start\":\"2027-02-01 08:00\",\"recurrence\":{\"kind\":\"daily\",\"interval\":100}}", "Repeat every 1 to 99 days.")]
        [InlineData("{\"durationMinutes\":60,\"start\":\"2027-02-01 08:00\",\"recurrence\":{\"kind\":\"weekly\",\"days\":[\"Fun\"]}}", "'Fun' is not a day of the week.")]
        [InlineData("{\"durationMinutes\":60,\"start\":\"2027-02-01 08:00\",\"recurrence\":{\"kind\":\"monthly\",\"day\":32}}", "The day of the month must be 1 to 31.")]
        [InlineData("{\"durationMinutes\":60,\"start\":\"2027-02-01 08:00\",\"recurrence\":{\"kind\":\"monthlyRelative\",\"week\":\"fifth\"}}", "Pick which week of the month: first, second, third, fourth or last.")]
        [InlineData("{\"durationMinutes\":1500,\"start\":\"2027-02-01 08:00\",\"recurrence\":{\"kind\":\"weekly\",\"days\":[\"Mon\",\"Tue\"]}}", "A window of 1 day 1 h would still be open when the next run starts. Shorten it to at most 1 day.")]
        public void Invalid_schedules_are_refused_with_the_form_message(string json, string message)
        {
            // Compute reports every refusal by throwing InvalidOperationException.
            Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => Compute(json)).Message);
        }
    }

    public class MaintenanceRuleTests
    {
        private static ScomObject Pc(string id, string name, string kind = "computer") { return new ScomObject { Id = id, Name = name, DisplayName = name, Kind = kind }; }

        [Fact]
        public void InstantMM_resolves_by_name_or_reverse_DNS_and_refuses_cross_site_loads()
        {
            // The inventory ignores the names passed in. web01 names two computers; sql01 names
            // one computer and one non-computer object, which does not count.
            Func<List<string>, List<ScomObject>> inv = names => new List<ScomObject> { Pc("1", "web01.contoso.local"), Pc("2", "web01.dev.contoso.local"), Pc("3", "sql01.contoso.local"), Pc("4", "sql01.contoso.local", "object") };
            Func<string, string> dns = ip => ip == "10.0.0.3" ? "SQL01.contoso.local" : ip;
            // A bare name matches the first label of a computer's name.
            Assert.Equal("3", InstantMm.Resolve("sql01", "", dns, inv).Target.Id);
            var ambiguous = InstantMm.Resolve("web01", "", dns, inv);
            // Two matches give status 409 with both candidates.
            Assert.Equal(new object[] { "ambiguous", 409, 2 }, new object[] { ambiguous.MatchResult, ambiguous.Status, ambiguous.Candidates.Count });
            var reverse = InstantMm.Resolve(null, "10.0.0.3", dns, inv);
            // The IP resolves to an upper-case name that still matches sql01.
            Assert.Equal(new object[] { "3", "reverse-dns", true, "SQL01.contoso.local" }, new object[] { reverse.Target.Id, reverse.LookupMethod, reverse.ReverseResolved, reverse.ResolvedHost });
            // The fake DNS echoes an unknown IP, which matches nothing, so the status is 404.
            Assert.Equal(404, InstantMm.Resolve(null, "10.0.0.9", dns, inv).Status);
            Assert.Equal("none", InstantMm.Resolve("web09.contoso.local", "", dns, inv).MatchResult);
            // An IPv4-mapped IPv6 loopback address counts as loopback.
            Assert.True(InstantMm.IsLoopback("::ffff:127.0.0.1") && !InstantMm.IsLoopback("10.0.0.1"));
            Assert.NotNull(InstantMm.CrossSiteRefusal("cross-site", "document"));
            // Same-origin is refused too when the destination is not a document. A direct
            // navigation (none) and missing headers pass.
            Assert.NotNull(InstantMm.CrossSiteRefusal("same-origin", "image"));
            Assert.Null(InstantMm.CrossSiteRefusal("none", "document"));
            Assert.Null(InstantMm.CrossSiteRefusal(null, null));
            // Minutes are clamped to 5..43200, the same range as a schedule's duration.
            Assert.Equal(new[] { 5, 43200 }, new[] { InstantMm.ClampMinutes(1), InstantMm.ClampMinutes(99999) });
        }

        [Fact]
        public void Names_comments_durations_and_history_groups()
        {
            // Line breaks, commas and semicolons all split. Leading backslashes and a trailing $
            // are stripped, blanks are skipped, and SRV01 is dropped as a repeat of srv01.
            Assert.Equal(new[] { "srv01", "srv02", "srv03", "srv04" }, ComputerNames.ParseList("srv01\r\nsrv02, srv03;SRV01\n\\\\srv04$\n\n"));
            // With a header row the FQDN column wins over Name; quotes and trailing dots are
            // stripped.
            Assert.Equal(new[] { "a.contoso.local", "b" }, ComputerNames.ParseList("Owner;FQDN;Name\nx;a.contoso.local.;A\ny;\"b\";B"));
            string tool;
            // The text after the dash and "via" is the tool; without the dash the whole text stays
            // the comment.
            Assert.Equal("Disk swap", ScheduleComment.Split("Disk swap — via InstantMM", out tool));
            Assert.Equal("InstantMM", tool);
            Assert.Equal("", ScheduleComment.UserText("via InstantMM"));
            Assert.Equal("patched via WSUS", ScheduleComment.Split("patched via WSUS", out tool));
            // 1680 minutes is 28 h, written as 1 day 4 h.
            Assert.Equal(new[] { "45 min", "1 h 30 min", "1 day 4 h" }, new[] { 45, 90, 1680 }.Select(ScheduleText.Duration));
            var t = new DateTime(2026, 11, 10, 22, 0, 0, DateTimeKind.Utc);
            Func<long, string, string, string, int, MaintenanceWindow> w = (id, name, kind, host, sec) => new MaintenanceWindow
                { Id = id, ObjectName = name, ObjectKind = kind, HostComputer = host, StartUtc = t.AddSeconds(sec), EndUtc = t.AddHours(2), User = "u", Comment = "c", Recursive = true };
            var rows = MaintenanceHistory.Group(new List<MaintenanceWindow> { w(1, "web01", "computer", "web01", 30), w(2, "Web", "group", "", 0), w(3, "web02", "computer", "web02", 30),
                                                                              w(4, "IIS", "object", "web01", 600), w(5, "Agent", "object", "sql01", 900) });
            // The computer windows starting 30 s after the group window are folded into it. The
            // object windows, starting 10 and 15 minutes later, stay rows of their own, shown with
            // their host.
            Assert.Equal(new[] { "Web:web01,web02", "IIS on web01:", "Agent on sql01:" },
                rows.Select(e => MaintenanceHistory.Display(e.Window) + ":" + string.Join(",", e.Contained.Select(c => c.ObjectName))));
            // Observed minutes run from start to end, so two hours gives 120.
            Assert.Equal(120, MaintenanceHistory.ObservedMinutes(w(1, "x", "computer", "", 0)));
        }
    }
}
