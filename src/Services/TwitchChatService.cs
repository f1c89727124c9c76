/*
 * Serves the Twitch chat API routes by relaying each request to a backend through
 * BackendService.RequestAsync and writing the result with Server.SendAPIResponse. The invitation
 * handler can swap the backend's invitation for one that points at the local Twitch WebSocket
 * proxy, unless settings disable the proxy. Failures become HTTP status codes by matching status
 * digits inside HttpRequestException message text. The handlers are async void, so a caller cannot
 * await them or see their exceptions; each one catches errors itself and answers the request.
 * IsConnectedAsync reuses the invitation endpoint as a connection probe.
 */
using dorlenex.Controllers;
using LiteDB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace dorlenex.Services
{
    /// <summary>
    /// Holds no state: every member is static and receives the request context and the database
    /// handle that BackendService needs.
    /// </summary>
    public class TwitchChatService
    {
        /// <summary>
        /// The backend request runs first in both modes, so authentication and 404 errors from it
        /// reach the catch blocks before any proxy logic runs.
        /// </summary>
        public static async void GetInvitation(HttpListenerContext context, Database db)
        {
            try
            {
                var json = await BackendService.RequestAsync("/app/twitchInvitation", db);

                string finalJson;
                // With the proxy disabled, the backend's invitation JSON is sent to the client
                // unchanged.
                if (dorlenex.Controllers.Settings.IsTwitchProxyDisabled(db))
                {
                    finalJson = json;
                }
                else
                {
                    var proxyWsUrl = TwitchWebSocketService.Instance.BuildClientWsUrl();
                    // An empty URL means the proxy has no client endpoint yet, so the backend's
                    // invitation is returned instead of failing the request.
                    if (string.IsNullOrEmpty(proxyWsUrl))
                    {
                        LogService.Write("TwitchChat GetInvitation: proxy not initialized, falling back to direct.");
                        finalJson = json;
                    }
                    else
                    {
                        // Ensure proxy connection and get instanceId
                        string proxyInstanceId = null;
                        string proxyListenerId = null;
                        try
                        {
                            // Unlike the empty-URL case, a failed connect does not fall back to
                            // the direct invitation; it answers 500 and stops. The returned id and
                            // login become the instance and listener ids in the response.
                            var proxyInfo = await TwitchWebSocketService.Instance.EnsureConnectedAsync(db);
                            proxyInstanceId = proxyInfo.id;
                            proxyListenerId = proxyInfo.login;
                        }
                        catch (Exception proxyEx)
                        {
                            LogService.Write("TwitchChat GetInvitation proxy connect failed: " + proxyEx.Message);
                            Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Twitch proxy unavailable" }));
                            return;
                        }

                        // The rewritten invitation carries none of the backend's fields, only the
                        // proxy URL, the proxied flag and the two ids.
                        var rewritten = new
                        {
                            websocketUrl = proxyWsUrl,
                            proxied = true,
                            proxyInstanceId,
                            proxyListenerId
                        };
                        // Property names are serialized exactly as written, for example
                        // websocketUrl and proxyInstanceId.
                        finalJson = JsonSerializer.Serialize(rewritten);
                        LogService.Write("TwitchChat GetInvitation: returned proxied invitation.");
                    }
                }

                Server.SendAPIResponse(context, 200, finalJson);
            }
            catch (UnauthorizedAccessException)
            {
                Server.SendAPIResponse(context, 403, JsonSerializer.Serialize(new { error = "Not authenticated" }));
            }
            catch (HttpRequestException exception)
            {
                // The status is found by substring, so any message text containing "404" is
                // reported as an unconnected Twitch account.
                if (exception.Message.Contains("404"))
                {
                    Server.SendAPIResponse(context, 404, JsonSerializer.Serialize(new { error = "Twitch account not connected" }));
                    return;
                }
                LogService.Write("TwitchChat GetInvitation error: " + exception.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Backend request failed" }));
            }
            catch (TimeoutException exception)
            {
                LogService.Write("TwitchChat GetInvitation timeout: " + exception.Message);
                Server.SendAPIResponse(context, 504, JsonSerializer.Serialize(new { error = "Request timeout" }));
            }
            catch (Exception exception)
            {
                LogService.Write("TwitchChat GetInvitation error: " + exception.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Internal server error" }));
            }
        }


        /// <summary>
        /// Reads a JSON body, requires a non-empty sessionId, passes an optional debugTwitchId
        /// along, and returns the backend's reply with status 200.
        /// </summary>
        public static async void Subscribe(HttpListenerContext context, Database db)
        {
            try
            {
                string requestBody;
                // The whole body is read synchronously into memory, and disposing the reader
                // closes the request input stream.
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    requestBody = reader.ReadToEnd();
                }

                // An empty body is rejected with 400 before any parsing, which separates it from
                // malformed JSON.
                if (string.IsNullOrEmpty(requestBody))
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new { error = "Request body is required" }));
                    return;
                }

                JsonElement data;
                // Any deserialization failure is answered with 400, whatever the exception type.
                try
                {
                    data = JsonSerializer.Deserialize<JsonElement>(requestBody);
                }
                catch
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new { error = "Invalid JSON in request body" }));
                    return;
                }

                // TryGetProperty requires a JSON object, so a body that parses but is not one,
                // such as [1], throws here and the general catch answers 500.
                if (!data.TryGetProperty("sessionId", out JsonElement sessionIdElement))
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new { error = "sessionId is required" }));
                    return;
                }

                // A JSON null gives null here and is rejected just below with 400. A non-string
                // value such as {"sessionId": 5} makes GetString throw, which ends in 500.
                string sessionId = sessionIdElement.GetString();
                if (string.IsNullOrEmpty(sessionId))
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new { error = "sessionId cannot be empty" }));
                    return;
                }

                // The field is optional, and an empty string counts as absent, so the backend
                // never receives an empty debugTwitchId.
                string debugTwitchId = null;
                if (data.TryGetProperty("debugTwitchId", out JsonElement debugTwitchIdElement))
                {
                    var v = debugTwitchIdElement.GetString();
                    if (!string.IsNullOrEmpty(v)) debugTwitchId = v;
                }

                // The backend reply is forwarded as is. Its exceptions go to the catch blocks
                // below.
                var result = await SubscribeViaBackendAsync(sessionId, db, debugTwitchId);
                Server.SendAPIResponse(context, 200, result);
            }
            catch (UnauthorizedAccessException)
            {
                Server.SendAPIResponse(context, 403, JsonSerializer.Serialize(new { error = "Not authenticated" }));
            }
            catch (NullReferenceException)
            {
                Server.SendAPIResponse(context, 403, JsonSerializer.Serialize(new { error = "Not authenticated" }));
            }
            catch (HttpRequestException exception)
            {
                // The codes are tested in the order 400, 404, 403, 502. A message containing both
                // "400" and "404" is therefore reported as an invalid sessionId.
                if (exception.Message.Contains("400"))
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new { error = "Invalid sessionId" }));
                    return;
                }
                if (exception.Message.Contains("404"))
                {
                    Server.SendAPIResponse(context, 404, JsonSerializer.Serialize(new { error = "Twitch not connected" }));
                    return;
                }
                if (exception.Message.Contains("403"))
                {
                    Server.SendAPIResponse(context, 403, JsonSerializer.Serialize(new { error = "Invalid token scope, reconnect required" }));
                    return;
                }
                if (exception.Message.Contains("502"))
                {
                    Server.SendAPIResponse(context, 502, JsonSerializer.Serialize(new { error = "Twitch API unreachable" }));
                    return;
                }
                LogService.Write("TwitchChat Subscribe error: " + exception.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Backend request failed" }));
            }
            catch (TimeoutException exception)
            {
                LogService.Write("TwitchChat Subscribe timeout: " + exception.Message);
                Server.SendAPIResponse(context, 504, JsonSerializer.Serialize(new { error = "Request timeout" }));
            }
            catch (Exception exception)
            {
                LogService.Write("TwitchChat Subscribe error: " + exception.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Internal server error" }));
            }
        }

        /// <summary>
        /// Can be called without an HTTP context, and backend exceptions propagate to the caller.
        /// The debugTwitchId key is added only when it has a value, so {"sessionId":"s"} is sent
        /// when it is absent.
        /// </summary>
        public static async Task<string> SubscribeViaBackendAsync(string sessionId, Database db, string debugTwitchId = null)
        {
            var body = new Dictionary<string, string> { { "sessionId", sessionId } };
            if (!string.IsNullOrEmpty(debugTwitchId)) body["debugTwitchId"] = debugTwitchId;
            return await BackendService.RequestAsync("/app/twitchSubscribe", db, body);
        }


        /// <summary>
        /// Passes the backend's badge data through unchanged.
        /// </summary>
        public static async void GetBadges(HttpListenerContext context, Database db)
        {
            try
            {
                var result = await BackendService.RequestAsync("/app/twitchBadges", db);
                Server.SendAPIResponse(context, 200, result);
            }
            catch (UnauthorizedAccessException)
            {
                Server.SendAPIResponse(context, 403, JsonSerializer.Serialize(new { error = "Not authenticated" }));
            }
            catch (NullReferenceException)
            {
                Server.SendAPIResponse(context, 403, JsonSerializer.Serialize(new { error = "Not authenticated" }));
            }
            catch (HttpRequestException exception)
            {
                // Only 502 gets its own answer here. Any other HTTP failure, including 404, is
                // logged and answered with 500.
                if (exception.Message.Contains("502"))
                {
                    Server.SendAPIResponse(context, 502, JsonSerializer.Serialize(new { error = "Twitch API unreachable" }));
                    return;
                }
                LogService.Write("TwitchChat Badges error: " + exception.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Backend request failed" }));
            }
            catch (TimeoutException exception)
            {
                LogService.Write("TwitchChat Badges timeout: " + exception.Message);
                Server.SendAPIResponse(context, 504, JsonSerializer.Serialize(new { error = "Request timeout" }));
            }
            catch (Exception exception)
            {
                LogService.Write("TwitchChat Badges error: " + exception.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Internal server error" }));
            }
        }


        /// <summary>
        /// Fetches the connected Twitch user through the backend's getUser query. The error mapping
        /// matches GetBadges.
        /// </summary>
        public static async void GetID(HttpListenerContext context, Database db)
        {
            try
            {
                var result = await BackendService.RequestAsync("/app/twitch?getUser=1", db);
                Server.SendAPIResponse(context, 200, result);
            }
            catch (UnauthorizedAccessException)
            {
                Server.SendAPIResponse(context, 403, JsonSerializer.Serialize(new { error = "Not authenticated" }));
            }
            catch (NullReferenceException)
            {
                Server.SendAPIResponse(context, 403, JsonSerializer.Serialize(new { error = "Not authenticated" }));
            }
            catch (HttpRequestException exception)
            {
                if (exception.Message.Contains("502"))
                {
                    Server.SendAPIResponse(context, 502, JsonSerializer.Serialize(new { error = "Twitch API unreachable" }));
                    return;
                }
                LogService.Write("Badges error: " + exception.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Backend request failed" }));
            }
            catch (TimeoutException exception)
            {
                LogService.Write("Badges timeout: " + exception.Message);
                Server.SendAPIResponse(context, 504, JsonSerializer.Serialize(new { error = "Request timeout" }));
            }
            catch (Exception exception)
            {
                LogService.Write("Badges error: " + exception.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Internal server error" }));
            }
        }


        public static async void GetAvatar(HttpListenerContext context, Database db)
        {
            try
            {
                // QueryString gives null when userId is missing, so a missing value and an empty
                // value both produce 400.
                string userId = context.Request.QueryString["userId"];
                if (string.IsNullOrEmpty(userId))
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new { error = "userId is required in query string" }));
                    return;
                }

                // Escaping keeps reserved characters in userId from changing the backend query.
                // For example, "a&b" is sent as "a%26b" rather than adding a second parameter.
                var result = await BackendService.RequestAsync("/app/twitchAvatar?userId=" + Uri.EscapeDataString(userId), db);
                Server.SendAPIResponse(context, 200, result);
            }
            catch (UnauthorizedAccessException)
            {
                Server.SendAPIResponse(context, 403, JsonSerializer.Serialize(new { error = "Not authenticated" }));
            }
            catch (NullReferenceException)
            {
                Server.SendAPIResponse(context, 403, JsonSerializer.Serialize(new { error = "Not authenticated" }));
            }
            catch (HttpRequestException exception)
            {
                if (exception.Message.Contains("502"))
                {
                    Server.SendAPIResponse(context, 502, JsonSerializer.Serialize(new { error = "Twitch API unreachable" }));
                    return;
                }
                LogService.Write("Avatar error: " + exception.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Backend request failed" }));
            }
            catch (TimeoutException exception)
            {
                LogService.Write("Avatar timeout: " + exception.Message);
                Server.SendAPIResponse(context, 504, JsonSerializer.Serialize(new { error = "Request timeout" }));
            }
            catch (Exception exception)
            {
                LogService.Write("Avatar error: " + exception.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Internal server error" }));
            }
        }


        /// <summary>
        /// Any successful backend reply counts as connected, whatever its content. False is
        /// returned for a message containing "404", for UnauthorizedAccessException and for
        /// NullReferenceException. Timeouts and other exceptions are not caught and reach the
        /// caller.
        /// </summary>
        public static async Task<bool> IsConnectedAsync(Database db)
        {
            try
            {
                await BackendService.RequestAsync("/app/twitchInvitation", db);
                return true;
            }
            catch (HttpRequestException exception)
            {
                if (exception.Message.Contains("404"))
                {
                    return false;
                }
                // Rethrowing with throw; keeps the original stack trace for HTTP failures other
                // than 404.
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (NullReferenceException)
            {
                return false;
            }
        }
    }
}
