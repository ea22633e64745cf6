// The host's part of the mobile client, in place of Android's MainActivity and iOS's AppDelegate,
// which call Forms.Init and LoadApplication(new App()). It starts the stand-in server and platform,
// then works the app through its pages as a user would and prints what each page shows.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Pulse.Server;
using Pulse.Views;
using Pulse.Web;
using Xamarin.Forms;
using static Pulse.Host.Screen;

namespace Pulse.Host
{
    public static class Program
    {
        private const string Menu = "ic_menu_white_36dp.png";

        public static void Main(string[] args)
        {
            using (var server = new PulseServer(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "pulse-data.json")))
            {
                Console.WriteLine($"Stand-in server on {server.Url}");
                Api.ConnectionServiceUrl = server.ConnectionServiceUrl;
                var platform = Platform.Init();
                platform.Run(() => Use(platform, server));
            }
        }

        private static void Show(string step)
        {
            Console.WriteLine();
            Console.WriteLine($"-- {step}");
            Console.WriteLine(Describe());
        }

        /// <summary>
        /// The menu stays open while its pages are shown, as the drawer does on a phone.
        /// </summary>
        private static void OpenMenu()
        {
            if (!Lines().Contains("[About Pulse]"))
            {
                PressIcon(Menu);
            }
        }

        private static async Task LogIn(string email, string password)
        {
            Type(0, email);
            Type(1, password);
            Press("Login");
            await Settled();
        }

        private static async Task Use(Platform platform, PulseServer server)
        {
            var app = new App();
            platform.LoadApplication(app);
            app.SendStart();
            Show("Start: no saved session");

            await LogIn("ann.plant.test", "pulse-demo-1");
            Show("Log in with a malformed e-mail");
            await LogIn("ann@elsewhere.test", "pulse-demo-1");
            Show("Log in from an unknown domain");
            await LogIn("ann@plant.test", "wrong");
            Show("Log in with a wrong password");
            await LogIn("ann@plant.test", "pulse-demo-1");
            await Until(() => Lines().Any(l => l.StartsWith("Press 1")));
            await Settled();
            Show("Log in: the favourites");

            server.Update(1, "current_speed", 64);
            await Task.Delay(1500);
            Show("A second later, after the plant reported Press 1 at 64");

            Tap("All");
            Show("Switch to all machines");

            Tap("Press 2");
            await Until(() => Visible is MachineView);
            Show("Open Press 2");
            Press("Add to favourites");
            await Until(() => Lines().Contains("[Remove from favourites]"));
            Show("Add it to the favourites (the server keeps it; the next refresh shows it)");

            Press("History");
            foreach (var scale in new[] { "Hour", "Day", "Week", "Month", "Year" })
            {
                Press(scale);
                await Settled();
                Show("History by " + scale);
            }

            Back();
            await Until(() => Visible is MainView);
            Tap("Favourites");
            Show("Back, and to the favourites (a new favourite's chart loads at the next whole minute)");

            OpenMenu();
            Show("Open the menu");
            Press("Change Password");
            await Until(() => Visible is ChangePasswordView);
            Type(0, "pulse-demo-1");
            Type(1, "short");
            Type(2, "shorter");
            Press("Change Password");
            await Settled();
            Show("Change password: too short, and not matching");
            Type(0, "not-my-password");
            Type(1, "new-password-2");
            Type(2, "new-password-2");
            Press("Change Password");
            await Settled();
            Show("Change password: wrong current password");
            Type(0, "pulse-demo-1");
            Press("Change Password");
            await Settled();
            Show("Change password: accepted (no error shown)");
            Back();
            await Until(() => Visible is MainView);

            OpenMenu();
            Press("About Pulse");
            await Until(() => Visible is AboutView);
            Show("About Pulse");
            Tap("NewtonSoft.Json", "Show");
            Show("Show the NewtonSoft.Json licence");
            Back();
            await Until(() => Visible is MainView);

            var token = Settings.Current.CurrentAuthToken;
            app.SendSleep();
            await Task.Delay(1500);
            app.SendResume();
            await Until(() => Settings.Current.CurrentAuthToken != token);
            Show("Sleep and resume: the server checked the session and renewed its token");

            server.ExpireSessions();
            await Until(() => Visible is LoginView);
            Show("The session ended at the server: the next refresh got 401");

            await LogIn("ann@plant.test", "new-password-2");
            await Until(() => Lines().Any(l => l.StartsWith("Press 1")));
            await Settled();
            Show("Log in with the new password");
            app.SendSleep();
            server.ExpireSessions();
            app.SendResume();
            await Until(() => Visible is LoginView);
            Show("Resume after the session ended");

            await LogIn("ann@plant.test", "new-password-2");
            await Until(() => Visible is MainView);
            OpenMenu();
            Press("Log Out");
            await Until(() => Visible is LoginView);
            Show("Log out");
        }
    }
}
