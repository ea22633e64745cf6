using System;
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;
using Pulse.Data.License;
using Xunit;

namespace Pulse.Web.Tests
{
    public class StartTests
    {
        [Fact]
        public void The_app_starts_under_xsp4_and_creates_its_database_from_the_schema()
        {
            // Starts the app and disposes it at the end of the block.
            using (var web = new WebHost())
            {
                Db.DatabasePath = web.DatabasePath;
                Assert.Equal(1, Db.ScalarLong("SELECT COUNT(*) FROM sqlite_master WHERE name = 'Settings'"));
                // A start that creates the database records a readable trial start.
                Assert.NotNull(Db.Parse(SettingsRepository.Get("License.TrialStart", "")));
            }
        }
    }

    public class DbTests
    {
        public DbTests() { WebHost.FreshDb(); }

        [Fact]
        public void Dates_round_trip_as_sortable_utc_text()
        {
            var t = new DateTime(2024, 5, 1, 13, 45, 0, DateTimeKind.Utc);
            // Always UTC with a trailing Z, so text order matches time order.
            Assert.Equal("2024-05-01T13:45:00Z", Db.Fmt(t));
            Assert.Equal(t, Db.Parse(Db.Fmt(t)));
            // Text without a zone is read as UTC.
            Assert.Equal(DateTimeKind.Utc, Db.Parse("2024-05-01 13:45").Value.Kind);
            Assert.Null(Db.Parse("not a date"));
            Assert.Null(Db.Fmt(null));
            // The extra minute keeps the value clear of the three-hour boundary.
            Assert.Equal("3 hours ago", Db.Ago(Db.Fmt(DateTime.UtcNow.AddHours(-3).AddMinutes(-1))));
        }

        [Fact]
        public void Settings_typed_reads_and_increment()
        {
            // Commas, semicolons and newlines all separate list entries, and the entries are
            // trimmed.
            SettingsRepository.SetMany(new Dictionary<string, string> { { "L", "a, b;\nc" }, { "B", "yes" }, { "I", "x" } });
            Assert.Equal(new[] { "a", "b", "c" }, SettingsRepository.GetList("L"));
            Assert.True(SettingsRepository.GetBool("B", false));
            // A value that is not a number falls back to the default.
            Assert.Equal(7, SettingsRepository.GetInt("I", 7));
            Assert.Equal(1, SettingsRepository.Increment("E", null));
            var pending = new Dictionary<string, string> { { "E", "5" } };
            // With a pending dictionary the increment reads and writes there: 5 becomes 6, and the
            // stored E stays 1.
            Assert.Equal(6, SettingsRepository.Increment("E", pending));
            Assert.Equal("1", SettingsRepository.Get("E", ""));
        }

        [Fact]
        public void A_damaged_database_sets_the_integrity_fault()
        {
            // 8192 bytes of 'x' are not a SQLite database.
            System.IO.File.WriteAllText(Db.DatabasePath + ".bad", new string('x', 8192));
            Db.DatabasePath += ".bad";
            Db.Initialize();
            Assert.Contains("failed its integrity check", Db.IntegrityFault);
        }
    }

    public class PulseJsonTests
    {
        [Fact]
        public void Parsed_json_is_plain_and_typed_reads_fall_back_to_defaults()
        {
            var o = PulseJson.Object("{\"s\":\"x\",\"n\":\"42\",\"b\":1,\"a\":[1,{\"k\":true}],\"o\":{\"d\":2.5}}");
            Assert.Equal("x", PulseJson.Str(o, "s"));
            // A number in a string still reads as an int, and 1 reads as true.
            Assert.Equal(42, PulseJson.Int(o, "n", 0));
            Assert.True(PulseJson.Bool(o, "b"));
            Assert.IsType<Dictionary<string, object>>(PulseJson.Array(o, "a")[1]);
            // 2.5 read as a long gives 2.
            Assert.Equal(2, PulseJson.Lng((Dictionary<string, object>)o["o"], "d", 0));
            // A key holding another type falls back to the default.
            Assert.Equal("def", PulseJson.Str(o, "a", "def"));
            Assert.Equal(9, PulseJson.Int(o, "s", 9));
            Assert.Empty(PulseJson.Array(o, "missing"));
            Assert.Empty(PulseJson.Object("not json"));
        }

        [Fact]
        public void Serialize_writes_utc_dates_and_reads_back_typed_lists()
        {
            Assert.Equal("{\"at\":\"2024-05-01T13:45:00Z\",\"n\":null}", PulseJson.Serialize(new { at = new DateTime(2024, 5, 1, 13, 45, 0, DateTimeKind.Utc), n = (string)null }));
            var cards = PulseJson.Deserialize<List<Dictionary<string, object>>>("[{\"type\":\"perf\"},{\"type\":\"text\"}]");
            Assert.Equal(new[] { "perf", "text" }, cards.Select(c => PulseJson.Str(c, "type")));
            Assert.Equal(2, PulseJson.Cards("[{\"id\":\"a\"},{\"id\":\"b\"}]").Count);
            Assert.Empty(PulseJson.Cards("{broken"));
        }
    }

    public class LicenseTests
    {
        public LicenseTests() { WebHost.FreshDb(); }

        [Fact]
        public void Only_the_start_that_creates_the_database_starts_the_trial()
        {
            // The database is already there (FreshDb), as after a start, so this start writes no trial start.
            using (new WebHost(Db.DatabasePath))
                Assert.Equal("", SettingsRepository.Get("License.TrialStart", ""));
        }

        [Fact]
        public void A_start_later_than_now_or_unreadable_is_a_hard_stop_that_says_why()
        {
            // A start one minute ahead is not yet a hard stop.
            SettingsRepository.Set("License.TrialStart", Db.Fmt(DateTime.UtcNow.AddMinutes(1)));
            Assert.False(LicensePolicy.Evaluate().IsHardStop);
            SettingsRepository.Set("License.TrialStart", "9999-12-31");
            var ahead = LicensePolicy.Evaluate();
            Assert.True(ahead.IsHardStop);
            Assert.Contains("later than now", ahead.Message);
            SettingsRepository.Set("License.TrialStart", "soon");
            var unreadable = LicensePolicy.Evaluate();
            Assert.True(unreadable.IsHardStop);
            Assert.Contains("cannot be read", unreadable.Message);
        }

        [Fact]
        public void The_trial_runs_from_its_start_and_is_a_hard_stop_once_over()
        {
            // TrialDays minus 2 days have passed, so the message says 2 days are left.
            SettingsRepository.Set("License.TrialStart", Db.Fmt(DateTime.UtcNow.AddDays(-LicensePolicy.TrialDays + 2)));
            var running = LicensePolicy.Evaluate();
            Assert.Equal(LicenseState.Trial, running.State);
            Assert.False(running.IsHardStop);
            Assert.Contains("2 days left", running.Message);

            // One day past the end of the trial.
            SettingsRepository.Set("License.TrialStart", Db.Fmt(DateTime.UtcNow.AddDays(-LicensePolicy.TrialDays - 1)));
            var over = LicensePolicy.Evaluate();
            Assert.Equal(LicenseState.TrialOver, over.State);
            Assert.True(over.IsHardStop);

            // An empty trial start is a hard stop too.
            SettingsRepository.Set("License.TrialStart", "");
            Assert.True(LicensePolicy.Evaluate().IsHardStop);
        }
    }
}
