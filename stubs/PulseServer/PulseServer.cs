// Stand-in for the Pulse server that the mobile client calls (it is not in this repository) and for
// the connection service that maps an e-mail domain to that server. It serves both on 127.0.0.1 with
// the request and response shapes Api.cs reads. Users, machines and speed samples are loaded from a
// JSON file (pulse-data.json); favourites, passwords and sessions then change in memory only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Pulse.Server
{
    public sealed class PulseServer : IDisposable
    {
        /// <summary>
        /// The window each scale covers, in minutes; samples are averaged into 60 buckets of it.
        /// </summary>
        private static readonly Dictionary<string, int> _scaleMinutes = new Dictionary<string, int>
        {
            { "hour", 60 }, { "day", 1440 }, { "week", 10080 }, { "month", 43200 }, { "year", 525600 }
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly JsonObject _data;
        private readonly Dictionary<string, (JsonObject user, DateTime expires)> _sessions = new Dictionary<string, (JsonObject, DateTime)>();

        public PulseServer(string dataFile, int port = 0)
        {
            _data = JsonNode.Parse(File.ReadAllText(dataFile)).AsObject();
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Listen);
        }

        public string Url { get; }

        /// <summary>
        /// Where the client's connection lookup goes (Api.ConnectionServiceUrl).
        /// </summary>
        public string ConnectionServiceUrl => Url + "api/connection";

        /// <summary>
        /// Ends every session, as the lapse of their lifetime would.
        /// </summary>
        public void ExpireSessions()
        {
            lock (_lock)
            {
                _sessions.Clear();
            }
        }

        /// <summary>
        /// What the plant reports about a machine, such as its current speed; the next machine list
        /// carries it.
        /// </summary>
        public void Update(int machineId, string field, JsonNode value)
        {
            lock (_lock)
            {
                FindMachine(machineId)[field] = value;
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            (int status, JsonNode body) reply;
            try
            {
                var request = context.Request;
                var text = new StreamReader(request.InputStream).ReadToEnd();
                var body = text.Trim().Length == 0 ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? throw new JsonException();
                var header = request.Headers["Authorization"] ?? string.Empty;
                var token = header.StartsWith("Bearer ") ? header.Substring(7).Trim() : null;
                lock (_lock)
                {
                    reply = Route(request.HttpMethod, request.Url.AbsolutePath.TrimEnd('/'), token, body);
                }
            }
            catch (JsonException)
            {
                reply = (400, Message("The request body is not a JSON object."));
            }
            catch (Exception ex)
            {
                reply = (500, Message(ex.Message));
            }

            var bytes = Encoding.UTF8.GetBytes(reply.body.ToJsonString());
            context.Response.StatusCode = reply.status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, JsonNode) Route(string method, string path, string token, JsonObject body)
        {
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            int id = 0;
            Func<JsonObject, (int, JsonNode)> handler = null;
            switch (method + " " + path)
            {
                case "POST /api/connection":
                    return Connection(body);
                case "POST /api/login":
                    return Login(body);
                case "POST /api/verifylogin":
                    handler = user => (200, new JsonObject { ["token"] = NewSession(user) });
                    break;
                case "GET /api/machines":
                    handler = user => (200, new JsonArray(_data["machines"].AsArray().Select(m => MachineFor(m.AsObject(), user)).ToArray()));
                    break;
                case "POST /api/user/changepassword":
                    handler = user => ChangePassword(user, body);
                    break;
                default:
                    if (method == "PUT" && parts.Length == 3 && parts[1] == "machines" && int.TryParse(parts[2], out id))
                    {
                        handler = user => UpdateMachine(user, id, body);
                    }
                    else if (method == "GET" && parts.Length == 4 && parts[1] == "speeds" && int.TryParse(parts[3], out id))
                    {
                        handler = user => Speeds(parts[2], id);
                    }
                    break;
            }
            if (parts.FirstOrDefault() != "api" || handler == null)
                return (404, Message("Not found."));

            if (token == null || !_sessions.TryGetValue(token, out var session) || session.expires < DateTime.UtcNow)
                return (401, Message("Your session has ended. Please log in again."));

            return handler(session.user);
        }

        private (int, JsonNode) Connection(JsonObject body)
        {
            var domain = Text(body, "email_domain");
            if (domain.Length == 0)
                return (422, Errors(("email_domain", "is required")));

            return _data["domains"].AsArray().Any(d => string.Equals((string)d, domain, StringComparison.OrdinalIgnoreCase))
                ? (200, new JsonObject { ["web_app_url"] = Url })
                : (404, Message("Unknown domain."));
        }

        private (int, JsonNode) Login(JsonObject body)
        {
            var email = Text(body, "email");
            var password = Text(body, "password");
            var missing = new[] { ("email", email), ("password", password) }.Where(f => f.Item2.Length == 0).Select(f => (f.Item1, "is required")).ToArray();
            if (missing.Length != 0)
                return (422, Errors(missing));

            var user = _data["users"].AsArray().Select(u => u.AsObject())
                .FirstOrDefault(u => string.Equals((string)u["email"], email, StringComparison.OrdinalIgnoreCase));
            if (user == null || (string)user["password"] != password)
                return (401, Message("The e-mail address or password is incorrect."));

            return (200, new JsonObject { ["token"] = NewSession(user) });
        }

        private (int, JsonNode) ChangePassword(JsonObject user, JsonObject body)
        {
            var current = Text(body, "current_password");
            var replacement = Text(body, "new_password");
            var errors = new List<(string, string)>();
            if (current.Length == 0)
                errors.Add(("current_password", "is required"));
            if (replacement.Length < 8)
                errors.Add(("new_password", "must be at least 8 characters"));
            if (errors.Count != 0)
                return (422, Errors(errors.ToArray()));
            if ((string)user["password"] != current)
                return (400, Message("The current password is incorrect."));

            user["password"] = replacement;
            return (200, Message("Your password has been changed."));
        }

        private (int, JsonNode) UpdateMachine(JsonObject user, int id, JsonObject body)
        {
            var machine = FindMachine(id);
            if (machine == null)
                return (404, Message("No such machine."));

            if (body.TryGetPropertyValue("is_favourite", out var value))
            {
                var kind = value?.GetValueKind();
                if (kind != JsonValueKind.True && kind != JsonValueKind.False)
                    return (422, Errors(("is_favourite", "must be true or false")));

                var favourites = user["favourites"].AsArray();
                var existing = favourites.FirstOrDefault(f => (int)f == id);
                if ((bool)value && existing == null)
                {
                    favourites.Add(id);
                }
                else if (!(bool)value && existing != null)
                {
                    favourites.Remove(existing);
                }
            }
            return (200, MachineFor(machine, user));
        }

        /// <summary>
        /// The machine's samples within the scale's window, averaged into 60 buckets, oldest first.
        /// </summary>
        private (int, JsonNode) Speeds(string scale, int id)
        {
            if (!_scaleMinutes.TryGetValue(scale, out var window))
                return (404, Message("Unknown scale."));
            if (FindMachine(id) == null)
                return (404, Message("No such machine."));

            var bucket = window / 60;
            var now = Minute(DateTime.Now);
            var points = _data["speeds"].AsArray()
                .Select(s => s.AsArray().Select(v => (int)v).ToArray())
                .Where(s => s[0] == id && s[1] < window)
                .GroupBy(s => s[1] / bucket)
                .OrderByDescending(g => g.Key)
                .Select(g =>
                {
                    var samples = g.OrderByDescending(s => s[1]).ToList();
                    return (JsonNode)new JsonObject
                    {
                        ["machine_id"] = id,
                        ["datetime"] = Local(now.AddMinutes(-g.Key * bucket)),
                        ["avg_speed"] = (int)Math.Round(samples.Average(s => s[2])),
                        ["min_speed"] = samples.Min(s => s[3]),
                        ["max_speed"] = samples.Max(s => s[4]),
                        ["opening_speed"] = samples.First()[5],
                        ["closing_speed"] = samples.Last()[6]
                    };
                });
            return (200, new JsonArray(points.ToArray()));
        }

        /// <summary>
        /// The stored machine as this user sees it: with their favourite flag, and the time its
        /// status last changed in local time without an offset, as the client expects.
        /// </summary>
        private static JsonObject MachineFor(JsonObject machine, JsonObject user)
        {
            var result = machine.DeepClone().AsObject();
            result.Remove("status_minutes_ago");
            result["status_last_changed"] = Local(DateTime.Now.AddMinutes(-(int)machine["status_minutes_ago"]));
            result["is_favourite"] = user["favourites"].AsArray().Any(f => (int)f == (int)machine["id"]);
            return result;
        }

        private JsonObject FindMachine(int id) =>
            _data["machines"].AsArray().Select(m => m.AsObject()).FirstOrDefault(m => (int)m["id"] == id);

        private string NewSession(JsonObject user)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            _sessions[token] = (user, DateTime.UtcNow.AddMinutes((int)_data["token_lifetime_minutes"]));
            return token;
        }

        private static string Text(JsonObject body, string key) =>
            body.TryGetPropertyValue(key, out var value) && value?.GetValueKind() == JsonValueKind.String ? (string)value : string.Empty;

        private static JsonObject Message(string message) => new JsonObject { ["message"] = message };

        private static JsonObject Errors(params (string field, string error)[] errors)
        {
            var result = new JsonObject();
            foreach (var field in errors.GroupBy(e => e.field))
            {
                result[field.Key] = new JsonArray(field.Select(e => (JsonNode)e.error).ToArray());
            }
            return result;
        }

        private static DateTime Minute(DateTime time) => new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0);

        private static string Local(DateTime time) => time.ToString("yyyy-MM-dd'T'HH:mm:ss");
    }
}
