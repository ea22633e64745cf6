using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Pulse.Host;
using Pulse.Server;
using Pulse.Views;
using Pulse.Web;
using Xunit;
using static Pulse.Host.Screen;

namespace Pulse.Client.Tests
{
    /// <summary>
    /// Each job of the app, worked through its pages on the stand-in platform, against a fresh
    /// stand-in server loaded from the sample data.
    /// </summary>
    public class AppTests
    {
        public static readonly string DataFile = Path.Combine(AppContext.BaseDirectory, "pulse-data.json");
        private static readonly Platform _platform = Platform.Init();

        /// <summary>
        /// Every test gets a new server loaded from the sample data, so changes a test makes
        /// (speeds, favourites, passwords, expired sessions) never reach another test.
        /// </summary>
        private static void Run(Func<App, PulseServer, Task> use)
        {
            using (var server = new PulseServer(DataFile))
            {
                // Set before the App is created, because starting the app can already check a
                // saved session against the server.
                Api.ConnectionServiceUrl = server.ConnectionServiceUrl;
                _platform.Run(async () =>
                {
                    var app = new App();
                    _platform.LoadApplication(app);
                    app.SendStart();
                    try
                    {
                        await use(app, server);
                    }
                    finally
                    {
                        // In finally so the app is put to sleep even when an assertion fails. Only
                        // this first app is covered; a test that makes another App has to put it
                        // to sleep itself.
                        app.SendSleep();
                    }
                });
            }
        }

        /// <summary>
        /// Logs in; with a first row given, waits for the machine list to show it.
        /// </summary>
        private static async Task LogIn(string email, string password, string firstRow = "Press 1")
        {
            Type(0, email);
            Type(1, password);
            Press("Login");
            await Settled();
            // Pass null when the login is expected to fail: the login page stays up, and waiting
            // for a list row would never end.
            if (firstRow != null)
            {
                // Waits for a row as well as the view, so the assertions that follow see a list
                // that has already been filled.
                await Until(() => Visible is MainView && Lines().Any(l => l.StartsWith(firstRow)));
            }
        }

        private static async Task Open(string menuItem)
        {
            // The menu icon is pressed only when the menu is closed, which is judged by its About
            // entry being on screen.
            if (!Lines().Contains("[About Pulse]"))
            {
                PressIcon("ic_menu_white_36dp.png");
            }
            Press(menuItem);
            // Any page other than the list ends the wait, including the login page that Log Out
            // leads to.
            await Until(() => !(Visible is MainView));
        }

        [Fact]
        public void Log_in_shows_the_clients_or_the_servers_reason_for_a_refusal() => Run(async (app, server) =>
        {
            // Cleared first so the loop can show that no refused attempt leaves a token behind.
            Settings.Current.CurrentAuthToken = string.Empty;
            foreach (var (email, password, message) in new[] { ("ann.plant.test", "pulse-demo-1", "Invalid email address."),
                ("ann@elsewhere.test", "pulse-demo-1", "Invalid email address."), ("ann@plant.test", "wrong", "The e-mail address or password is incorrect.") })
            {
                await LogIn(email, password, null);
                Assert.Equal(message, Lines().Last());
                Assert.Equal(string.Empty, Settings.Current.CurrentAuthToken);
            }
            await LogIn("ann@plant.test", "pulse-demo-1");
            Assert.IsType<MainView>(Visible);
            Assert.NotEmpty(Settings.Current.CurrentAuthToken);
        });

        [Fact]
        public void The_list_refreshes_every_second_and_switches_between_favourites_and_all() => Run(async (app, server) =>
        {
            await LogIn("ann@plant.test", "pulse-demo-1");
            await Settled();
            Assert.Equal(new[] { "94%", "Favourites | All |  >", "Filler A | 96% | 240", "Press 1 | 92% | 92" }, Lines().Where(l => !l.StartsWith("(") && !l.Contains(':')));
            // The delay is longer than the one-second refresh, so at least one refresh has picked
            // up the new speed.
            server.Update(1, "current_speed", 64);
            await Task.Delay(1200);
            Assert.Contains("Press 1 | 64% | 64", Lines());
            Tap("All");
            Assert.Equal(new[] { "67%", "All | Favourites |  >", "Line 1", "Press 1 | 64% | 64", "Press 2 | 0% | 0", "Line 2", "Filler A | 96% | 240", "Labeller | 0" },
                Lines().Where(l => !l.StartsWith("(") && !l.Contains(':')));
        });

        [Fact]
        public void A_401_from_the_server_sends_the_user_back_to_login() => Run(async (app, server) =>
        {
            await LogIn("ann@plant.test", "pulse-demo-1");
            server.ExpireSessions();
            await Until(() => Visible is LoginView, 3);
        });

        [Fact]
        public void A_machine_shows_its_detail_and_history_and_its_favourite_flag_is_kept_by_the_server() => Run(async (app, server) =>
        {
            await LogIn("ann@plant.test", "pulse-demo-1");
            Tap("All");
            Tap("Press 2");
            await Until(() => Visible is MachineView);
            // Intersect keeps the screen's order and drops every other line, so this checks both
            // that these rows are present and their order.
            Assert.Equal(new[] { "Status | Stopped", "Maximum | 120 | 120%", "Job | J-1043", "Quantity | 1200", "[Add to favourites]" },
                Lines().Intersect(new[] { "Status | Stopped", "Maximum | 120 | 120%", "Job | J-1043", "Quantity | 1200", "[Add to favourites]" }));
            Press("Add to favourites");
            await Until(() => Lines().Contains("[Remove from favourites]"));

            Press("History");
            foreach (var scale in new[] { "Hour", "Day", "Week", "Month", "Year" })
            {
                Press(scale);
                await Settled();
                Assert.Contains(Lines(), l => l.Contains("<" + scale + ">"));
                // The last line is the chart summary, and it must count at least one point for
                // every scale.
                Assert.Matches(@"^\(chart of [1-9]\d* points\)$", Lines().Last());
            }

            Back();
            await Until(() => Visible is MainView);
            Tap("Favourites");
            // The flag is shown after a fresh read of the list, so it comes from the server and
            // not from this page.
            Assert.Contains("Press 2 | 0% | 0", Lines());
        });

        [Fact]
        public void Change_password_checks_the_new_one_then_the_current_one_at_the_server() => Run(async (app, server) =>
        {
            // Bob's list has no "Press 1" row, so the wait is for the header line instead.
            await LogIn("bob@plant.test", "bobs-password", "Favourites");
            await Open("Change Password");
            void Fill(string current, string replacement, string confirmation)
            {
                Type(0, current);
                Type(1, replacement);
                Type(2, confirmation);
                Press("Change Password");
            }
            // A new password that is both too short and unconfirmed gets both messages at once.
            Fill("bobs-password", "short", "shorter");
            await Settled();
            Assert.Contains("The length of 'New Password' must be at least 8 characters. You entered 5 characters.", Lines());
            Assert.Contains("The passwords do not match.", Lines());
            // The new password now passes the checks, so the refusal comes from the current
            // password.
            Fill("not-bobs", "long enough", "long enough");
            await Settled();
            Assert.Equal("The current password is incorrect.", Lines().Last());
            Fill("bobs-password", "long enough", "long enough");
            await Settled();
            Assert.Equal("[Change Password]", Lines().Last());
            // Logging in with the new password at the server proves the change was stored.
            Assert.True((await Api.Login("bob@plant.test", "long enough")).Success);
        });

        [Fact]
        public void About_shows_the_version_and_the_licence_texts() => Run(async (app, server) =>
        {
            await LogIn("ann@plant.test", "pulse-demo-1");
            await Open("About Pulse");
            Assert.Matches(@"^Version \d+\.\d+\.\d+$", Lines()[1]);
            Tap("NewtonSoft.Json", "Show");
            Assert.Contains("NewtonSoft.Json | Hide", Lines());
            Assert.Contains(Lines(), l => l.StartsWith("Permission is hereby granted, free of charge"));
        });

        [Fact]
        public void Log_out_returns_to_login_and_forgets_the_session() => Run(async (app, server) =>
        {
            await LogIn("ann@plant.test", "pulse-demo-1");
            await Open("Log Out");
            Assert.IsType<LoginView>(Visible);
            Assert.Equal(string.Empty, Settings.Current.CurrentAuthToken);
        });

        [Fact]
        public void A_saved_session_is_checked_at_start_and_on_resume() => Run(async (app, server) =>
        {
            await LogIn("ann@plant.test", "pulse-demo-1");
            var token = Settings.Current.CurrentAuthToken;
            app.SendSleep();
            app.SendResume();
            // A resume checks the saved session and replaces the token, so waiting for a different
            // token shows the check ran.
            await Until(() => Settings.Current.CurrentAuthToken != token);

            var restarted = new App();
            _platform.LoadApplication(restarted);
            restarted.SendStart();
            // The token saved by the first app is enough to start straight on the list, without
            // logging in.
            Assert.IsType<MainView>(Visible);

            server.ExpireSessions();
            restarted.SendSleep();
            restarted.SendResume();
            await Until(() => Visible is LoginView);
            // Run's finally puts only the first app to sleep.
            restarted.SendSleep();
        });
    }
}
