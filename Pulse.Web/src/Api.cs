/*
 * Runs a JSON web API client whose server address is found per email domain. Login and VerifyLogin
 * first post the email's domain to ConnectionServiceUrl and point the shared HttpClient at the
 * returned web_app_url. They then send credentials, and a successful response's token becomes that
 * client's default bearer header. The Machines and Users calls use paths relative to BaseAddress
 * and rely on that header, so a login call has to run first. Responses become Result or Result<T>,
 * whose Message is built from the JSON body by status code, and most unreadable bodies raise
 * MalformedApiResponseException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pulse.Extensions;
using Pulse.Models;
using Pulse.Web.Exceptions;

namespace Pulse.Web
{
    public static class Api
    {
        /// <summary>
        /// The one client shared by every call; ValidateEmailAndGetUri may swap it for a new
        /// instance, so callers read the field each time rather than keeping a reference.
        /// </summary>
        private static HttpClient _client;

        static Api()
        {
            _client = new HttpClient();
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Raised only by GetMachines on a 401, with a null sender.
        /// </summary>
        public static event EventHandler AuthorisationExpired;

        /// <summary>
        /// The connection service that maps an email domain to its server; settable so that a
        /// stand-in service on this machine can take its place.
        /// </summary>
        public static string ConnectionServiceUrl { get; set; } = "https://connection-service.example/api/connection";

        /// <summary>
        /// Sets or replaces the shared client's base address and returns nothing; any failure
        /// leaves as an exception, so Login and VerifyLogin stop before sending credentials.
        /// </summary>
        private static async Task ValidateEmailAndGetUri(string email)
        {
            string host;
            try
            {
                host = new System.Net.Mail.MailAddress(email).Host;
            }
            catch
            {
                throw new InvalidEmailAddressException();
            }

            // A separate short-lived client posts to the absolute ConnectionServiceUrl, so the
            // shared client's base address and headers play no part in this request.
            using (var client = new HttpClient())
            using (var requestBody = new StringContent(JsonConvert.SerializeObject(new
            {
                email_domain = host
            }), System.Text.Encoding.UTF8, "application/json"))
            using (var response = await client.PostAsync(ConnectionServiceUrl, requestBody).ConfigureAwait(false))
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        var uri = new Uri(JObject.Parse(responseBody)["web_app_url"].Value<string>());
                        // On the first login the shared client has no address yet and is set in
                        // place; an equal Uri keeps the existing client and its bearer header.
                        if (_client.BaseAddress == null)
                        {
                            // HttpClient refuses property changes once it has sent a request,
                            // which is why a different address later needs the new client below.
                            _client.BaseAddress = uri;
                        }
                        else if (_client.BaseAddress != uri)
                        {
                            // Existing default headers, including any bearer token, do not carry
                            // over to the replacement client; the Accept header is set again.
                            _client = new HttpClient();
                            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                            _client.BaseAddress = uri;
                        }
                    }
                    // A missing or empty web_app_url gives ArgumentException, one that is not an
                    // address UriFormatException.
                    catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is UriFormatException)
                    {
                        throw new MalformedApiResponseException(ex.Message, responseBody, ex);
                    }
                }
                else
                {
                    // Any non-success status from the connection service, a server error included,
                    // is reported as an unrecognised domain.
                    throw new UnrecognisedDomainException();
                }
            }
        }

        /// <summary>
        /// Shared by Login and VerifyLogin; the body must be JSON whatever the status, and only a
        /// success changes the shared client's state.
        /// </summary>
        private static async Task<Result<string>> ProcessResult(HttpResponseMessage response)
        {
            string responseBody = await response.Content.ReadAsStringAsync();
            JObject json;
            try
            {
                json = JObject.Parse(responseBody);
            }
            catch (JsonException ex)
            {
                throw new MalformedApiResponseException(ex.Message, responseBody, ex);
            }

            if (response.IsSuccessStatusCode)
            {
                // Storing the token as the default header is what authenticates every later
                // Machines and Users request.
                string token = json["token"].Value<string>();
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                return new Result<string>(true, response.StatusCode, token);
            }
            else
            {
                // A failed login keeps the previous default header and carries an empty token as
                // content.
                return new Result<string>(false, response.StatusCode, json, string.Empty);
            }
        }

        /// <summary>
        /// Order matters: the domain lookup must finish first so that the relative "/api/login"
        /// resolves against the right server.
        /// </summary>
        public static async Task<Result<string>> Login(string email, string password)
        {
            await ValidateEmailAndGetUri(email);

            using (var requestBody = new StringContent(JsonConvert.SerializeObject(new
            {
                email,
                password
            }), System.Text.Encoding.UTF8, "application/json"))
            using (var response = await _client.PostAsync("/api/login", requestBody).ConfigureAwait(false))
            {
                return await ProcessResult(response);
            }
        }

        public static async Task<Result<string>> VerifyLogin(string email, string authToken)
        {
            await ValidateEmailAndGetUri(email);

            // The stored token is dropped first; authToken travels only on this one request, and
            // the shared client gets a default token again only if ProcessResult sees a success.
            _client.DefaultRequestHeaders.Authorization = null;

            using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, "/api/verifylogin"))
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
            
                using (var response = await _client.SendAsync(requestMessage).ConfigureAwait(false))
                {
                    return await ProcessResult(response);
                }
            }
        }

        public static class Machines
        {
            /// <summary>
            /// Unlike UpdateMachine, a failed response never throws for an unreadable body; it
            /// gives a failed result with an empty list.
            /// </summary>
            public static async Task<Result<List<Machine>>> GetMachines()
            {
                using (var response = await _client.GetAsync("/api/machines").ConfigureAwait(false))
                {
                    string responseBody = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        try
                        {
                            return new Result<List<Machine>>(true, response.StatusCode, JsonConvert.DeserializeObject<List<Machine>>(responseBody));
                        }
                        catch (JsonException ex)
                        {
                            throw new MalformedApiResponseException(ex.Message, responseBody, ex);
                        }
                    }
                    else
                    {
                        // The event fires before the result is built, so handlers run while the
                        // caller is still awaiting.
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            AuthorisationExpired?.Invoke(null, EventArgs.Empty);
                        }
                        // A body that is not JSON, such as an empty 401, still gives the failed
                        // result, with an empty message.
                        JObject json = null;
                        try
                        {
                            json = JObject.Parse(responseBody);
                        }
                        catch (JsonException)
                        {
                        }
                        return new Result<List<Machine>>(false, response.StatusCode, json, new List<Machine>());
                    }
                }
            }

            public static async Task<Result> UpdateMachine(int id, bool? is_favourite = null)
            {
                // Null values are left out, so is_favourite null sends "{}" and true sends
                // {"is_favourite":true}.
                string content = JsonConvert.SerializeObject(new { is_favourite }, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                using (var httpContent = new StringContent(content, System.Text.Encoding.UTF8, "application/json"))
                using (var response = await _client.PutAsync($"/api/machines/{id}", httpContent).ConfigureAwait(false))
                {
                    string responseBody = await response.Content.ReadAsStringAsync();

                    JObject json;
                    try
                    {
                        // Both success and failure need a JSON body here; a non-JSON body throws
                        // even on an error status.
                        json = JObject.Parse(responseBody);
                    }
                    catch (JsonException ex)
                    {
                        throw new MalformedApiResponseException(ex.Message, responseBody, ex);
                    }
                    if (response.IsSuccessStatusCode)
                    {
                        return new Result(true, response.StatusCode, json);
                    }
                    else
                    {
                        return new Result(false, response.StatusCode, json);
                    }
                }
            }

            public static class Speeds
            {
                public static async Task<List<MachineSpeed>> GetSpeeds(int machineId, GraphScale scale)
                {
                    // The scale enum's name is lower-cased into the path; GetStringAsync throws
                    // HttpRequestException on a non-success status, so this call returns no Result
                    // and never raises AuthorisationExpired.
                    string responseBody = await _client.GetStringAsync($"/api/speeds/{scale.ToString().ToLower()}/{machineId}").ConfigureAwait(false);
                    try
                    {
                        return JsonConvert.DeserializeObject<List<MachineSpeed>>(responseBody);
                    }
                    catch (JsonException ex)
                    {
                        throw new MalformedApiResponseException(ex.Message, responseBody, ex);
                    }
                }
            }
        }

        public static class Users
        {
            public static async Task<Result> ChangePassword(string current_password, string new_password)
            {
                // With nulls ignored, a null password field is left out of the body rather than
                // sent as null.
                string content = JsonConvert.SerializeObject(new
                {
                    current_password,
                    new_password
                }, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                using (var httpContent = new StringContent(content, System.Text.Encoding.UTF8, "application/json"))
                using (var response = await _client.PostAsync("/api/user/changepassword", httpContent).ConfigureAwait(false))
                {
                    string responseBody = await response.Content.ReadAsStringAsync();

                    JObject json;
                    try
                    {
                        json = JObject.Parse(responseBody);
                    }
                    catch (JsonException ex)
                    {
                        throw new MalformedApiResponseException(ex.Message, responseBody, ex);
                    }
                    if (response.IsSuccessStatusCode)
                    {
                        return new Result(true, response.StatusCode, json);
                    }
                    else
                    {
                        return new Result(false, response.StatusCode, json);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Success and status come straight from the caller; Message holds the readable error text
    /// taken from the JSON body, or is empty when there is no body.
    /// </summary>
    public class Result
    {
        /// <summary>
        /// Turns JSON field keys into captions for 422 validation messages; keys not listed are
        /// shown as they are.
        /// </summary>
        private static readonly Dictionary<string, string> _fieldCaptions = new Dictionary<string, string>()
        {
            {  "email", "Username" },
            {  "password", "Password" }
        };

        public bool Success { get; }
        public HttpStatusCode StatusCode { get; }
        public string Message { get; }

        public Result(bool success, HttpStatusCode statusCode, JObject responseBody)
        {
            Success = success;
            StatusCode = statusCode;
            Message = ParseMessage(statusCode, responseBody);
        }

        /// <summary>
        /// Picks the message by status, and any exception while reading it falls back to the whole
        /// JSON text.
        /// </summary>
        private static string ParseMessage(HttpStatusCode statusCode, JObject responseBody)
        {
            if (responseBody == null)
                return string.Empty;

            try
            {
                switch (statusCode)
                {
                    case HttpStatusCode.BadRequest:
                    case HttpStatusCode.Unauthorized:
                    case HttpStatusCode.Forbidden:
                        {
                            // A missing or non-string "message" throws and lands in the catch,
                            // which returns the raw JSON.
                            return responseBody["message"].Value<string>();
                        }
                    case (HttpStatusCode)422:
                        {
                            if (responseBody.TryGetValue("message", out JToken token))
                            {
                                return token.Value<string>();
                            }
                            else
                            {
                                // Without a "message", each field's strings become lines;
                                // {"email":["is taken"],"password":["too short"]} gives "Username:
                                // is taken" and "Password: too short".
                                var fullMessage = new System.Text.StringBuilder();
                                foreach (var part in responseBody)
                                {
                                    part.Value.Values<string>().ForEach(m =>
                                    {
                                        fullMessage.Append(_fieldCaptions.ContainsKey(part.Key) ? _fieldCaptions[part.Key] : part.Key);
                                        fullMessage.Append(": ");
                                        fullMessage.AppendLine(m);
                                    });
                                }
                                // Trim removes the newline that AppendLine leaves after the last
                                // line.
                                return fullMessage.ToString().Trim();
                            }
                        }
                    default:
                        {
                            // Any other status, success included, shows the JSON text as the
                            // message.
                            return responseBody.ToString().Trim();
                        }
                }
            }
            catch
            {
                return responseBody.ToString().Trim();
            }
        }
    }

    public class Result<T> : Result
    {
        public T Content { get; }

        /// <summary>
        /// Passes a null body, so the message is empty; Login and VerifyLogin use it for successes.
        /// </summary>
        public Result(bool success, HttpStatusCode statusCode, T content)
            : this(success, statusCode, null, content)
        { }

        public Result(bool success, HttpStatusCode statusCode, JObject responseBody, T content)
            : base(success, statusCode, responseBody)
        {
            Content = content;
        }
    }
}
