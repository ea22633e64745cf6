using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pulse.Models;
using Pulse.ViewModels;
using Pulse.ViewModels.Graphing;
using Pulse.ViewModels.Grouping.Comparers;
using Pulse.ViewModels.Types;
using Pulse.Web;
using Pulse.Web.Exceptions;
using Syncfusion.DataSource.Extensions;
using Xunit;
using static Pulse.Client.Tests.LoopbackServer;

namespace Pulse.Client.Tests
{
    public class ClientTests
    {
        private static async Task<LoginViewModel> LogIn(string email)
        {
            var vm = new LoginViewModel { Username = email, Password = "secret" };
            vm.LoginCommand.Execute(null);
            // Busy going false marks the end of the login attempt, whether it succeeded or failed.
            await Until(() => !vm.Busy);
            return vm;
        }

        [Theory]
        [InlineData(422, "{\"email\":[\"is taken\",\"is odd\"],\"password\":[\"is short\"]}", "Username: is taken|Username: is odd|Password: is short")]
        [InlineData(500, "{\"error\":\"boom\"}", "{|  \"error\": \"boom\"|}")]
        public async Task Login_failure_shows_the_servers_message_and_clears_the_token(int status, string body, string message)
        {
            Routes(("POST /api/login", status, body));
            // Seeded so the test can see that a failed login clears an old token.
            Settings.Current.CurrentAuthToken = "old";
            var vm = await LogIn("ann@plant.test");

            Assert.Equal(message.Replace("|", Environment.NewLine), vm.ErrorMessage);
            Assert.Equal(string.Empty, Settings.Current.CurrentAuthToken);
        }

        [Fact]
        public async Task Replies_that_are_not_the_expected_json_are_malformed_responses()
        {
            // An HTML body on an error status and an empty body on a 200 both count as malformed,
            // and the exception keeps the raw body.
            Routes(("POST /api/login", 502, "<html>Bad gateway</html>"), ("PUT /api/machines/1", 200, ""));
            var ex = await Assert.ThrowsAsync<MalformedApiResponseException>(() => Api.Login("ann@plant.test", "secret"));
            Assert.Equal("<html>Bad gateway</html>", ex.ResponseBody);
            await Assert.ThrowsAsync<MalformedApiResponseException>(() => Api.Machines.UpdateMachine(1, true));
            Routes(("POST /api/connection", 200, "{\"url\":\"http://elsewhere/\"}"));
            await Assert.ThrowsAsync<MalformedApiResponseException>(() => Api.Login("ann@plant.test", "secret"));
        }

        [Fact]
        public async Task Api_still_asks_for_json_after_switching_server()
        {
            // A real server is used first so the Api has switched servers before the loopback
            // server records the Accept header.
            using (var server = new Pulse.Server.PulseServer(AppTests.DataFile))
            {
                Api.ConnectionServiceUrl = server.ConnectionServiceUrl;
                Assert.True((await Api.Login("ann@plant.test", "pulse-demo-1")).Success);
            }
            Routes(("POST /api/login", 200, "{\"token\":\"t1\"}"));
            await Api.Login("ann@plant.test", "secret");
            Assert.Equal("application/json", LastAccept);
        }

        private static string Machine(int id, string group, int speed, int expected, bool favourite) =>
            $"{{\"id\":{id},\"name\":\"M{id}\",\"group\":\"{group}\",\"current_speed\":{speed},\"expected_speed\":{expected},\"is_favourite\":{favourite.ToString().ToLower()},\"has_speed\":true}}";

        [Fact]
        public async Task Refresh_follows_the_servers_machine_list_and_reports_connection_problems()
        {
            Routes(("POST /api/login", 200, "{\"token\":\"t1\"}"), ("GET /api/speeds/hour/1", 200, "[]"),
                ("GET /api/machines", 200, $"[{Machine(1, "A", 50, 100, true)},{Machine(2, "A", 150, 100, false)},{Machine(3, "B", 100, 100, false)}]"));
            await Api.Login("ann@plant.test", "secret");
            var vm = new MainViewModel();
            await vm.Refresh();

            Assert.Equal(new[] { "M1", "M2", "M3" }, vm.Machines.Select(m => m.Name));
            // The list starts on favourites, where only M1 at 50 of 100 counts. With all three
            // machines, 50, 150 and 100 against 100 each give 100%.
            Assert.Equal("50%", vm.SpeedSummary);
            vm.SwitchFavouritesCommand.Execute(null);
            Assert.Equal("100%", vm.SpeedSummary);

            var first = vm.Machines[0];
            Routes(("GET /api/machines", 200, $"[{Machine(1, "A", 90, 100, true)}]"));
            await vm.Refresh();
            // The refresh updates the machine that is already in the list rather than replacing
            // it, and it drops M2 and M3.
            Assert.Same(first, Assert.Single(vm.Machines));
            Assert.Equal("90%", first.Percentage.Text);

            Routes(("GET /api/machines", 500, "{}"));
            // A failed refresh keeps the last list and raises HasConnectionProblem.
            await vm.Refresh();
            Assert.True(vm.HasConnectionProblem);
            Assert.Single(vm.Machines);
            Routes(("GET /api/machines", 401, ""));
            Assert.False((await Api.Machines.GetMachines()).Success);
        }

        [Fact]
        public void A_new_run_tells_bindings_that_the_last_result_is_gone()
        {
            // The second run never completes, so the notice about Result has to come when the run
            // starts.
            var runs = new Queue<Task<int>>(new[] { Task.FromResult(1), new TaskCompletionSource<int>().Task });
            var speeds = new NotifyTaskCompletion<int>(() => runs.Dequeue(), true);
            var changed = new List<string>();
            speeds.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            speeds.Update();
            Assert.Contains(nameof(speeds.Result), changed);
        }

        [Fact]
        public void Percentage_is_rounded_down_and_coloured_by_target()
        {
            var p = new Percentage();
            // 199 of 200 is 99.5%, which is shown as 99 because it is rounded down.
            p.SetValues(199, 200);
            Assert.Equal(("99%", Percentage.BelowTarget), (p.Text, p.Colour));
            p.SetValues(200, 200);
            Assert.Equal(("100%", Percentage.OnTarget), (p.Text, p.Colour));
            // With an expected value of 0 the text is empty.
            p.SetValues(10, 0);
            Assert.Equal(string.Empty, p.Text);
        }

        [Fact]
        public void Moving_average_covers_the_scales_trailing_window()
        {
            var start = new DateTime(2026, 1, 1);
            // Points run newest first, minute 19 down to 0, with a speed of ten times the minute.
            var speeds = Enumerable.Range(0, 20).Reverse()
                .Select(i => new MachineSpeed { DateTime = start.AddMinutes(i), AverageSpeed = i * 10 }).ToList();
            SimpleMovingAverage.Calculate(speeds, GraphScale.Hour);
            // At the hour scale minute 15 averages minutes 6 to 15: (60 + … + 150) / 10 = 105.
            // Minute 0 has only itself, giving 0.
            Assert.Equal(105, speeds.Single(s => s.DateTime == start.AddMinutes(15)).MovingAverage);
            Assert.Equal(0, speeds.Single(s => s.DateTime == start).MovingAverage);

            SimpleMovingAverage.Calculate(speeds, GraphScale.Day);
            // At the day scale the window reaches back to minute 0: (0 + … + 150) / 16 = 75.
            Assert.Equal(75, speeds.Single(s => s.DateTime == start.AddMinutes(15)).MovingAverage);
        }

        [Fact]
        public void Groups_are_in_natural_order_with_ungrouped_last()
        {
            var groups = new[] { "Line 10", "", "line 2", "Assembly", "Line 2b" }
                .Select(k => new GroupResult(k, new object[0])).ToList();
            groups.Sort(new MachineViewGroupComparer());
            Assert.Equal(new[] { "Assembly", "line 2", "Line 2b", "Line 10", "" }, groups.Select(g => (string)g.Key));
        }
    }
}
