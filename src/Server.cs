/*
 * Runs a localhost HTTP server that serves the built frontend files and routes /api/ requests to
 * controller and service classes. Start opens the database and binds the first free port from 8081
 * upward. It then gives the port and widget token to the widgets and the websocket service, and
 * begins an asynchronous accept loop in which each callback queues the next accept before handling
 * its own request. HandleRequest hands websocket upgrades to the websocket service, serves static
 * files for non-API paths, and for API paths checks the bearer token before switching on the
 * endpoint name and HTTP method. Stop clears the running flag and closes the listener, which ends
 * the accept loop.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using LiteDB;
using dorlenex.Controllers;
using dorlenex.Models;
using dorlenex.Services;

namespace dorlenex
{
    public sealed class Server : IDisposable
    {
        /// <summary>
        /// Endpoints in this list skip the Authorization check entirely, so they can be reached
        /// with no token at all.
        /// </summary>
        private static readonly string[] _publicEndpoints = new[] { "login", "auth" };
        /// <summary>
        /// Endpoints here accept either the access token or the widget token; every API endpoint in
        /// neither list needs the access token. Names are matched exactly and case-sensitively
        /// against the path after /api/.
        /// </summary>
        private static readonly string[] _widgetEndpoints = new[] { "chatWidgetSettings", "timerWidgetSettings", "twitchChatInvitation", "twitchChatSubscribe", "twitchBadges", "twitchChatBroadcasterData", "twitchGetAvatar", "vkChatInvitation", "vkStatus", "kickStatus", "kickMessages", "youtubeStatus", "youtubeMessages", "fonts", "messages" };

        /// <summary>
        /// Set only after a listener starts in Start and set back to null by Stop; the accept
        /// callbacks read it and give up when it is null.
        /// </summary>
        private HttpListener _listener;
        /// <summary>
        /// Checked by BeginAccept and OnContextReceived so callbacks that finish after Stop do
        /// nothing.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Created in Start and passed to each controller call; it stays null until then, which
        /// PauseStopwatchesForShutdown checks for.
        /// </summary>
        private Database db;
        /// <summary>
        /// When true, API responses carry open CORS headers and OPTIONS requests are answered with
        /// an empty 200 before any token check.
        /// </summary>
        private bool _devMode = false;

        /// <summary>
        /// Both tokens are set in Start and compared against the bearer token by
        /// ValidateAuthorization.
        /// </summary>
        private string _webAccessToken;    // Controller UI and API
        private string _webWidgetToken;    // Widget’s separate hidden token

        /// <summary>
        /// Holds the port that bound; it stays 0 until Start succeeds.
        /// </summary>
        public int Port { get; private set; }
        public static string backendURL = "https://chat-backend.example";

        public Server(bool devMode)
        {
            _devMode = devMode;
        }

        /// <summary>
        /// Starts the server. Increments port if needed.
        /// </summary>
        public void Start(string webAccessToken, string webWidgetToken, string databaseToken)
        {
            // Ports are tried in order from 8081 up to 8081 + 4095 = 12176; the first one whose
            // listener starts is kept.
            const int startPort = 8081;
            const int maxAttempts = 4096;

            // Calling Start twice without Stop in between throws rather than binding a second
            // listener.
            if (_isRunning)
                throw new InvalidOperationException("Server is already running.");

            _webAccessToken = webAccessToken;
            _webWidgetToken = webWidgetToken;
            // The database and the tray setting are loaded before the port search; the same
            // database object is then kept and handed to every request.
            db = new Database(databaseToken);
            Controllers.Settings.LoadMinimizeToTraySetting(db);

            for (int i = 0; i < maxAttempts; i++)
            {
                int port = startPort + i;
                string prefix = $"http://localhost:{port}/";

                // A fresh listener is made for each attempt and closed in the catch below when its
                // Start fails.
                HttpListener listener = new HttpListener();
                listener.Prefixes.Add(prefix);

                try
                {
                    // Start throws HttpListenerException when the prefix can't be bound, for
                    // example because the port is taken, which moves the loop on to the next port.
                    listener.Start();
                    _listener = listener;
                    _isRunning = true;
                    Port = port;

                    // The widgets and websocket service get the bound port and widget token before
                    // the first accept is queued, so they are set before any request arrives on
                    // this listener.
                    ChatWidget.Initialize(port, _webWidgetToken);
                    TimerWidget.Initialize(port, _webWidgetToken);
                    TwitchWebSocketService.Instance.Initialize(port, _webWidgetToken);

                    // Starts the accept loop; Start returns right after, and requests are then
                    // handled on callback threads.
                    BeginAccept();

                    LogService.Write("Server started on port: " + port);

                    return;
                }
                catch (HttpListenerException)
                {
                    // Port in use, try next
                    listener.Close();
                }
            }

            // Reached only after all 4096 ports failed to bind.
            throw new InvalidOperationException("Could not find a free port.");
        }

        /// <summary>
        /// Queues one asynchronous accept; OnContextReceived calls this again for each request, so
        /// one accept stays pending while the server runs. The two exceptions mean the listener was
        /// stopped or closed between the check and the call, and they end the loop quietly.
        /// </summary>
        private void BeginAccept()
        {
            if (!_isRunning || _listener == null)
                return;

            try
            {
                _listener.BeginGetContext(OnContextReceived, null);
            }
            catch (ObjectDisposedException)
            {
                // Listener stopped
            }
            catch (HttpListenerException)
            {
                // Listener stopped
            }
        }

        /// <summary>
        /// Completes a pending accept, queues the next one, then handles this request on the
        /// callback's own thread.
        /// </summary>
        private void OnContextReceived(IAsyncResult ar)
        {
            HttpListenerContext context = null;

            try
            {
                // After Stop the pending callback still fires; this check lets it return without
                // touching the closed listener.
                if (!_isRunning || _listener == null)
                    return;

                context = _listener.EndGetContext(ar);

                // Continue accepting next connection
                BeginAccept();

                // BeginAccept runs before handling so a slow handler doesn't hold up other
                // connections; requests can therefore run at the same time on different threads
                // and share db.
                HandleRequest(context);
            }
            catch (ObjectDisposedException)
            {
                // Listener stopped
            }
            catch (HttpListenerException)
            {
                // Listener stopped, or the client went away while its response was written
                if (context != null)
                    try { context.Response.Abort(); } catch { }
            }
            catch
            {
                // Any other error from a handler becomes a 500 if the response can still be
                // changed; each step has its own try because the response may already be sent or
                // closed.
                if (context != null)
                {
                    try { context.Response.StatusCode = 500; } catch { }
                    try { context.Response.Close(); } catch { }
                }
            }
        }

        /// <summary>
        /// The extension is lowercased first, so ".PNG" and ".png" give the same type; anything not
        /// listed, or a path with no extension, gets application/octet-stream.
        /// </summary>
        private string GetContentType(string filePath)
        {
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            switch (ext)
            {
                case ".html": return "text/html";
                case ".css": return "text/css";
                case ".js": return "application/javascript";
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".svg": return "image/svg+xml";
                case ".ico": return "image/x-icon";
                case ".json": return "application/json";
                case ".csv": return "text/csv";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// Picks one of three routes: websocket upgrade, static file, or API call. Each route
        /// writes and closes the response itself or through a controller.
        /// </summary>
        private void HandleRequest(HttpListenerContext context)
        {
            // Websocket requests skip the Server header, the token check and routing; the
            // websocket service gets the context and database, and this method returns right after
            // the handoff without waiting for the session.
            if (context.Request.IsWebSocketRequest)
            {
                TwitchWebSocketService.Instance.HandleClientAsync(context, db);
                return;
            }

            context.Response.Headers["Server"] = "dorlenex/1.0";

            // The prefix test is case-sensitive and needs the trailing slash, so "/api" alone or
            // "/API/status" go down the static file route.
            bool isAPIRequest = context.Request.Url.AbsolutePath.StartsWith("/api/");
            if (isAPIRequest == false)
            {
                // URL slashes become the platform's directory separator so the path can be
                // combined with the base folder.
                string relativePath = context.Request.Url.AbsolutePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                // Any path with no dot is treated as a frontend route and gets index.html; for
                // example "/settings" gets index.html, while "/assets/app.js" is looked up as
                // assets/app.js under dist.
                if (context.Request.Url.AbsolutePath == "/" || !context.Request.Url.AbsolutePath.Contains("."))
                    relativePath = "index.html";

                // GetFullPath normalizes both the base folder and the requested file so the prefix
                // test below compares resolved paths.
                string baseDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "frontend", "dorlenex", "dist"));
                string fullPath = Path.GetFullPath(Path.Combine(baseDirectory, relativePath));

                // The resolved file must lie inside the dist folder. Adding the separator stops a
                // sibling folder such as dist-old from passing the prefix test. Anything outside
                // gets a 404.
                if (!fullPath.StartsWith(baseDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                    !fullPath.Equals(baseDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    Generate404(context);
                    return;
                }

                if (File.Exists(fullPath))
                {
                    try
                    {
                        // The whole file is read into memory so its length is known before the
                        // headers are sent.
                        byte[] fileBytes = File.ReadAllBytes(fullPath);
                        context.Response.StatusCode = 200;
                        context.Response.ContentType = GetContentType(fullPath);
                        context.Response.ContentLength64 = fileBytes.Length;
                        // These three headers tell browsers not to cache, so each load fetches the
                        // current file from disk.
                        context.Response.AddHeader("Cache-Control", "no-store, no-cache, must-revalidate, max-age=0");
                        context.Response.AddHeader("Pragma", "no-cache");
                        context.Response.AddHeader("Expires", "0");
                        context.Response.OutputStream.Write(fileBytes, 0, fileBytes.Length);
                        context.Response.OutputStream.Close();
                    }
                    catch (Exception ex)
                    {
                        // Read or write errors are printed and answered with 404; if that write
                        // also fails, the exception goes up to OnContextReceived's catch.
                        Console.WriteLine($"Error serving file {fullPath}: {ex.Message}");
                        Generate404(context);
                    }
                }
                else
                {
                    Generate404(context);
                }
                // Non-API requests always end here, whatever happened with the file.
                return;
            }

            // Parsing the relative API endpoint
            string apiEndpoint = context.Request.Url.AbsolutePath.Substring("/api/".Length).TrimEnd('/');

            // Every API response, including 403s and preflight answers, carries this header, which
            // stops pages from other origins from framing it.
            context.Response.AddHeader("X-Frame-Options", "SAMEORIGIN");

            if (_devMode)
            {
                context.Response.AddHeader("Access-Control-Allow-Origin", "*");
                context.Response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Client");
                context.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");

                // Preflight requests are answered here without a token check, since browsers send
                // them without the Authorization header.
                if (context.Request.HttpMethod == "OPTIONS")
                {
                    context.Response.StatusCode = 200;
                    context.Response.ContentLength64 = 0;
                    context.Response.OutputStream.Close();
                    return;
                }
            }

            // Matching is exact: "/api/chatWidgetSettings/" matches because trailing slashes were
            // trimmed above, but "/api/ChatWidgetSettings" matches neither list and so needs the
            // access token.
            bool isPublicEndpoint = Array.Exists(_publicEndpoints, endpoint => endpoint == apiEndpoint);
            bool isWidgetEndpoint = Array.Exists(_widgetEndpoints, endpoint => endpoint == apiEndpoint);

            // Validating the authorization header for protected endpoints
            if (!isPublicEndpoint)
            {
                // Widget endpoints call ValidateAuthorization with the widget token allowed; all
                // other protected endpoints accept only the access token.
                if (!(isWidgetEndpoint
                    ? ValidateAuthorization(context, allowWidgetToken: true)
                    : ValidateAuthorization(context)))
                {
                    // A failed check ends the request here with 403, before any controller runs.
                    context.Response.StatusCode = 403; // Forbidden
                    var errorBytes = Encoding.UTF8.GetBytes("");
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    context.Response.ContentLength64 = errorBytes.Length;
                    context.Response.OutputStream.Write(errorBytes, 0, errorBytes.Length);
                    context.Response.OutputStream.Close();
                    return;
                }
            }

            // Routing goes by name, then by method. Names not listed here, and listed names called
            // with an unsupported method, get the invalid-endpoint 404. Cases such as status,
            // vkStatus, kickStatus, youtubeStatus, log and the widget settings reads call their
            // handler for any method.
            switch (apiEndpoint)
            {
                case "login":
                    // The login page handler is given this server's bound port.
                    AppAuth.OpenAuthPage(context, this.Port);
                    break;
                case "auth":
                    AppAuth.AcceptToken(context, db);
                    break;
                case "dashboard":
                    AppAuth.OpenDashboardPage(context);
                    break;
                case "status":
                    AppAuth.GetAuthStatus(context, db);
                    break;

                // One endpoint name covers list, create, edit and delete, chosen by the HTTP
                // method.
                case "chatWidget":
                    if (context.Request.HttpMethod == "GET")
                        ChatWidget.List(context, db);
                    else if (context.Request.HttpMethod == "POST")
                        ChatWidget.Create(context, db);
                    else if (context.Request.HttpMethod == "PUT")
                        ChatWidget.Edit(context, db);
                    else if (context.Request.HttpMethod == "DELETE")
                        ChatWidget.Delete(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "chatWidgetSettings":
                    ChatWidget.Get(context, db);
                    break;
                case "chatWidgetConnectedServices":
                    ChatWidget.GetConnectedServices(context, db);
                    break;
                case "openWidget":
                    ChatWidget.Open(context, db);
                    break;
                case "timerWidget":
                    if (context.Request.HttpMethod == "GET")
                        TimerWidget.List(context, db);
                    else if (context.Request.HttpMethod == "POST")
                        TimerWidget.Create(context, db);
                    else if (context.Request.HttpMethod == "PUT")
                        TimerWidget.Edit(context, db);
                    else if (context.Request.HttpMethod == "DELETE")
                        TimerWidget.Delete(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "timerWidgetSettings":
                    TimerWidget.Get(context, db);
                    break;
                case "openTimerWidget":
                    TimerWidget.Open(context, db);
                    break;
                case "twitchChatInvitation":
                    if (context.Request.HttpMethod == "GET")
                        TwitchChatService.GetInvitation(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "twitchChatSubscribe":
                    if (context.Request.HttpMethod == "POST")
                        TwitchChatService.Subscribe(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "twitchBadges":
                    if (context.Request.HttpMethod == "GET")
                        TwitchChatService.GetBadges(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "twitchChatBroadcasterData":
                    if (context.Request.HttpMethod == "GET")
                        TwitchChatService.GetID(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "twitchGetAvatar":
                    if (context.Request.HttpMethod == "GET")
                        TwitchChatService.GetAvatar(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "vkChatInvitation":
                    if (context.Request.HttpMethod == "GET")
                        VKLiveChatService.GetInvitation(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "vkStatus":
                    VKLiveChatService.GetStatus(context, db);
                    break;
                case "kickStatus":
                    KickChatService.GetStatus(context, db);
                    break;
                case "kickMessages":
                    if (context.Request.HttpMethod == "GET")
                        KickChatService.GetMessages(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "youtubeStatus":
                    YouTubeChatService.GetStatus(context, db);
                    break;
                case "youtubeMessages":
                    if (context.Request.HttpMethod == "GET")
                        YouTubeChatService.GetMessages(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "userSettings":
                    if (context.Request.HttpMethod == "GET")
                        Settings.GetUserSettings(context, db);
                    else if (context.Request.HttpMethod == "POST")
                        Settings.SetUserSettings(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "minimizeToTray":
                    if (context.Request.HttpMethod == "GET")
                        Settings.GetMinimizeToTray(context, db);
                    else if (context.Request.HttpMethod == "POST")
                        Settings.SetMinimizeToTray(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "resetWidgetSettings":
                    if (context.Request.HttpMethod == "GET")
                        Settings.ResetWidgetWindowStates(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "flushUserAuth":
                    if (context.Request.HttpMethod == "GET")
                        Settings.FlushUserAuth(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "version":
                    if (context.Request.HttpMethod == "GET")
                        Settings.GetAppVersion(context);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "createDesktopShortcut":
                    if (context.Request.HttpMethod == "GET")
                        Settings.CreateDesktopShortcut(context);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "createSummary":
                    if (context.Request.HttpMethod == "POST")
                        Summary.Create(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "summary":
                    if (context.Request.HttpMethod == "GET")
                        Summary.Get(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "summaryList":
                    if (context.Request.HttpMethod == "GET")
                        Summary.List(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "log":
                    AppLogs.List(context);
                    break;
                // messages is also in the widget list, so a POST here is accepted with the widget
                // token as well as the access token.
                case "messages":
                    if (context.Request.HttpMethod == "POST")
                        Message.Receive(context);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "messagesLog":
                    if (context.Request.HttpMethod == "GET")
                        Message.List(context);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "messagesLogStatus":
                    if (context.Request.HttpMethod == "GET")
                        Message.Status(context);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "messagesLogStart":
                    if (context.Request.HttpMethod == "POST")
                        Message.Start(context);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "messagesLogStop":
                    if (context.Request.HttpMethod == "POST")
                        Message.Stop(context);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "messagesLogOpen":
                    if (context.Request.HttpMethod == "GET")
                        Message.Open(context);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "messagesLogDelete":
                    if (context.Request.HttpMethod == "POST")
                        Message.Delete(context);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "messagesLogOpenFolder":
                    if (context.Request.HttpMethod == "GET")
                        Message.OpenFolder(context);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;
                case "fonts":
                    if (context.Request.HttpMethod == "GET")
                        FontService.GetFonts(context, db);
                    else
                        GenerateInvalidAPIEndpointResponse(context);
                    break;

                default:
                    GenerateInvalidAPIEndpointResponse(context);
                    break;
            }
        }

        /// <summary>
        /// Same 404 status as Generate404 but with its own text body; the response is closed
        /// afterwards and can't be written again.
        /// </summary>
        private void GenerateInvalidAPIEndpointResponse(HttpListenerContext context)
        {
            context.Response.StatusCode = 404;
            string responseString = "Invalid API endpoint specified";
            byte[] buffer = Encoding.UTF8.GetBytes(responseString);
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.OutputStream.Close();
        }

        /// <summary>
        /// Writes and closes a plain-text 404 for missing or out-of-folder static files and for
        /// file read errors.
        /// </summary>
        private void Generate404(HttpListenerContext context)
        {
            context.Response.StatusCode = 404;
            string responseString = "Not found";
            byte[] buffer = Encoding.UTF8.GetBytes(responseString);
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.OutputStream.Close();
        }

        /// <summary>
        /// Returns true only for an Authorization header made of Bearer and a token equal to the
        /// access token, or to the widget token when allowWidgetToken is set. The scheme match
        /// ignores case and the token is trimmed, so "bearer  abc " yields "abc".
        /// </summary>
        private bool ValidateAuthorization(HttpListenerContext context, bool allowWidgetToken = false)
        {
            string authorizationHeaderValue = context.Request.Headers["Authorization"];

            if (string.IsNullOrEmpty(authorizationHeaderValue))
            {
                return false;
            }

            // Ensure header is in "Bearer <token>" format
            if (!authorizationHeaderValue.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Extract token from header
            string token = authorizationHeaderValue.Substring("Bearer ".Length).Trim();

            // Validate token against the one generated during startup
            if (token == _webAccessToken)
            {
                return true;
            }

            // Endpoint is in _widgetEndpoints
            if (allowWidgetToken && token == _webWidgetToken)
            {
                return true;
            }

            return false;
        }

        // Flush timers to DB on app close if they are running
        public void PauseStopwatchesForShutdown()
        {
            // Does nothing before Start, while db is still null; otherwise the timer controller
            // stops its running stopwatches in the database.
            if (db != null)
                dorlenex.Controllers.TimerWidget.StopRunningStopwatches(db);
        }

        /// <summary>
        /// Stops the server.
        /// </summary>
        public void Stop()
        {
            // The flag is cleared first so accept callbacks that complete during or after closing
            // return early instead of using the listener.
            _isRunning = false;

            if (_listener != null)
            {
                try
                {
                    // Stop and Close are wrapped separately so a failure in one doesn't skip the
                    // other.
                    _listener.Stop();
                }
                catch
                {
                    // Ignore: listener may already be stopped/disposed
                }
                try
                {
                    _listener.Close();
                }
                catch
                {
                    // Ignore: listener may already be stopped/disposed
                }

                // Clearing the field makes a second Stop a no-op, and with _isRunning false Start
                // may be called again.
                _listener = null;
            }
        }

        /// <summary>
        /// Disposes the server.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// The JSON and text helpers share WriteResponse and differ only in content type; being
        /// static, they need just the context, not a server instance.
        /// </summary>
        public static void SendAPIResponse(HttpListenerContext context, int statusCode, string body)
        {
            WriteResponse(context, statusCode, "application/json; charset=utf-8", body);
        }

        public static void SendTextResponse(HttpListenerContext context, int statusCode, string body)
        {
            WriteResponse(context, statusCode, "text/plain; charset=utf-8", body);
        }

        /// <summary>
        /// A null body is sent as an empty one. The three caught exception types are swallowed so a
        /// closed stream or a vanished client doesn't raise in the caller; client and network
        /// failures also abort the connection. Other exceptions still propagate.
        /// </summary>
        private static void WriteResponse(HttpListenerContext context, int statusCode, string contentType, string body)
        {
            try
            {
                byte[] buffer = Encoding.UTF8.GetBytes(body ?? string.Empty);
                context.Response.StatusCode = statusCode;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = buffer.Length;
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                context.Response.OutputStream.Close();
            }
            catch (InvalidOperationException)
            {
                // The response stream is already closed.
            }
            catch (HttpListenerException)
            {
                // The client may disconnect before the response is sent.
                try { context.Response.Abort(); } catch { }
            }
            catch (IOException)
            {
                // The underlying network stream may be unavailable during shutdown.
                try { context.Response.Abort(); } catch { }
            }
        }

        /// <summary>
        /// Returns the token of the first document in the appauthtoken collection, or null when the
        /// collection is empty or reading it throws.
        /// </summary>
        public static string GetAppToken(Database db)
        {
            try
            {
                return db.instance.GetCollection<AppAuthTokenModel>("appauthtoken", BsonAutoId.ObjectId)
                    .FindOne(Query.All())?.Token;
            }
            catch
            {
                return null;
            }
        }
    }
}
