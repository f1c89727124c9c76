// STAND-IN for the program's remote backend (Server.backendURL): the dashboard sign-in, the chat
// services' status and messages, a Twitch EventSub-style WebSocket and chat summaries, all kept in
// memory. It runs on .NET (not Mono, whose HttpListener has no server-side WebSocket):
//     dotnet run --project stubs/backend -- PORT [PID to exit with]
// and the program is pointed at it by config.ini: [Server] BackendURL=http://localhost:PORT
// Stand-in only, under /stub: POST /stub/chat {service, username, text} gives it a chat message,
// POST /stub/reconnect asks every Twitch session to reconnect, POST /stub/connect
// {service, connected} connects or disconnects a service, POST /stub/revoke forgets all app tokens.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

const int MaxSummaryBytes = 1024 * 1024;
const int MaxSummariesPerToken = 5;
const string BroadcasterId = "100001";
const string BroadcasterLogin = "stub_streamer";

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
if (args.Length > 1) // a second argument names a process whose end ends this one (the tests')
    _ = Task.Run(async () =>
    {
        while (System.Diagnostics.Process.GetProcesses().Any(p => p.Id == int.Parse(args[1]))) await Task.Delay(1000);
        Environment.Exit(0);
    });
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://localhost:{port}");
var app = builder.Build();
app.UseWebSockets();

var temporaryTokens = new ConcurrentDictionary<string, bool>();
var appTokens = new ConcurrentDictionary<string, int>(); // token -> summaries made with it
var connected = new ConcurrentDictionary<string, bool>(new[] { "twitch", "vk", "kick", "youtube" }.Select(s => KeyValuePair.Create(s, true)));
var messages = new ConcurrentDictionary<string, ConcurrentQueue<object>>();
var twitchUsers = new ConcurrentDictionary<string, string>(new[] { KeyValuePair.Create(BroadcasterId, BroadcasterLogin) });
var sessions = new ConcurrentDictionary<string, TwitchSession>();
var summaries = new ConcurrentDictionary<string, object>();

string BaseUrl(HttpContext ctx) => $"http://{ctx.Request.Host}";
IResult NotConnected(string service) => connected[service] ? null : Results.NotFound(new { error = service + " account not connected" });

// Every app API call but the token exchange needs a token this stand-in issued.
app.Use(async (ctx, next) =>
{
    string path = ctx.Request.Path.Value ?? "";
    if (path.StartsWith("/dashboard/api/app") && path != "/dashboard/api/app/exchange")
    {
        string auth = ctx.Request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ") || !appTokens.ContainsKey(auth.Substring(7)))
        {
            ctx.Response.StatusCode = 401;
            return;
        }
    }
    await next();
});

// The dashboard page that /api/login opens: signing in there sends the user back to the program.
app.MapGet("/dashboard/", (HttpContext ctx) =>
{
    string returnPort = ctx.Request.Query["rp"];
    if (int.TryParse(returnPort, out int rp))
    {
        string temporary = Guid.NewGuid().ToString("N");
        temporaryTokens[temporary] = true;
        return Results.Redirect($"http://localhost:{rp}/api/auth?token={temporary}");
    }
    string text = ctx.Request.Query["appConnectionDone"] == "1" ? "The app is connected."
        : ctx.Request.Query["appConnectionError"] == "1" ? "The app could not be connected." : "Dashboard";
    return Results.Content($"<!doctype html><html><head><title>{text}</title></head><body><h1>{text}</h1></body></html>", "text/html");
});

app.MapPost("/dashboard/api/app/exchange", async (HttpContext ctx) =>
{
    var body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
    string temporary = body.TryGetProperty("temporaryToken", out var t) ? t.GetString() : null;
    if (temporary == null || !temporaryTokens.TryRemove(temporary, out _))
        return Results.BadRequest(new { error = "unknown or used temporary token" });
    string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
    appTokens[token] = 0;
    return Results.Ok(new { token });
});

app.MapGet("/dashboard/api/app", () => Results.Ok(new { ok = true }));

// Twitch
app.MapGet("/dashboard/api/app/twitchInvitation", (HttpContext ctx) =>
    NotConnected("twitch") ?? Results.Ok(new { wsUrl = BaseUrl(ctx).Replace("http://", "ws://") + "/eventsub" }));

app.MapPost("/dashboard/api/app/twitchSubscribe", async (HttpContext ctx) =>
{
    if (NotConnected("twitch") is IResult notConnected) return notConnected;
    var body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
    string sessionId = body.TryGetProperty("sessionId", out var s) ? s.GetString() : null;
    if (sessionId == null || !sessions.TryGetValue(sessionId, out var session))
        return Results.BadRequest(new { error = "unknown session" });
    session.Subscribed = true;
    string twitchId = body.TryGetProperty("debugTwitchId", out var d) ? d.GetString() : BroadcasterId;
    return Results.Ok(new
    {
        subscriptions = new[] { new { type = "channel.chat.message", status = "enabled", broadcaster_user_id = twitchId } },
        twitchId,
        twitchLogin = twitchUsers.GetValueOrDefault(twitchId, BroadcasterLogin)
    });
});

app.MapGet("/dashboard/api/app/twitchBadges", () => NotConnected("twitch") ?? Results.Ok(new
{
    data = new[] { "broadcaster", "moderator", "subscriber", "vip" }.Select(set => new
    {
        set_id = set,
        versions = new[] { new { id = "1", title = set, image_url_1x = $"/badges/{set}/1.png" } }
    })
}));

app.MapGet("/dashboard/api/app/twitch", (HttpContext ctx) => NotConnected("twitch") ??
    (ctx.Request.Query["getUser"] == "1" ? Results.Ok(new { id = BroadcasterId, login = BroadcasterLogin }) : Results.Ok(new { connected = true })));

app.MapGet("/dashboard/api/app/twitchAvatar", (string userId) =>
    NotConnected("twitch") ?? (twitchUsers.TryGetValue(userId ?? "", out string login)
        ? Results.Ok(new { userId, login, avatarUrl = $"/avatars/{login}.png" })
        : Results.NotFound(new { error = "unknown user" })));

// The EventSub-style socket: a welcome with a session id, then each Twitch chat message.
app.Map("/eventsub", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
    string sessionId = ctx.Request.Query["reconnect"];
    if (sessionId == null || !sessions.ContainsKey(sessionId)) sessionId = Guid.NewGuid().ToString();
    var session = sessions.GetOrAdd(sessionId, _ => new TwitchSession());
    // A reconnect only points the session at the new socket and leaves the old connection open,
    // while Twitch closes the old connection once the new one has been welcomed.
    session.Socket = socket;
    // Unlike Twitch, this stub never sends session_keepalive messages despite the 30-second
    // keepalive_timeout_seconds it announces, and it does not close a session that has made no
    // subscription within ten seconds of the welcome.
    await session.SendAsync(socket, new
    {
        metadata = new { message_id = Guid.NewGuid(), message_type = "session_welcome", message_timestamp = DateTime.UtcNow },
        payload = new { session = new { id = sessionId, status = "connected", keepalive_timeout_seconds = 30 } }
    });
    var buffer = new byte[1024];
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            // Anything the client sends other than a close frame is read and dropped; Twitch
            // instead closes a connection that sends it traffic.
            if ((await socket.ReceiveAsync(buffer, ctx.RequestAborted)).MessageType == WebSocketMessageType.Close)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
    }
    catch (Exception) { }
    if (session.Socket == socket) sessions.TryRemove(sessionId, out _);
});

// VK, Kick, YouTube
app.MapGet("/dashboard/api/app/vkInvitation", () => NotConnected("vk") ?? Results.Ok(new { channel = "channel:" + BroadcasterLogin, token = Guid.NewGuid().ToString("N") }));
foreach (string service in new[] { "vk", "kick", "youtube" })
    app.MapGet($"/dashboard/api/app/{service}Status", () => Results.Ok(new { connected = connected[service] }));
foreach (string service in new[] { "kick", "youtube" })
    app.MapGet($"/dashboard/api/app/{service}Messages", () =>
        NotConnected(service) ?? Results.Ok(new { messages = messages.GetOrAdd(service, _ => new ConcurrentQueue<object>()).ToArray() }));

// Summaries of a chat log in the program's log format: [time] [service] [hash] [user:id] name: text
var logLine = new Regex(@"^\[[^\]]*\] \[[^\]]*\] \[[0-9a-f]{8}\] \[user:[^\]]*\] (.*?): ", RegexOptions.Multiline);
app.MapPost("/dashboard/api/app/createSummary", async (HttpContext ctx) =>
{
    string token = ctx.Request.Headers.Authorization.ToString().Substring(7);
    var body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
    string text = body.TryGetProperty("messages", out var m) ? m.GetString() ?? "" : "";
    if (Encoding.UTF8.GetByteCount(text) > MaxSummaryBytes)
        return Results.Json(new { error = $"a log may hold at most {MaxSummaryBytes} bytes" }, statusCode: 413);
    if (appTokens.AddOrUpdate(token, 1, (_, n) => n + 1) > MaxSummariesPerToken)
        return Results.Json(new { error = $"at most {MaxSummariesPerToken} summaries per connection" }, statusCode: 429);

    var users = logLine.Matches(text).Select(x => x.Groups[1].Value).ToList();
    var mostActive = users.GroupBy(u => u).OrderByDescending(g => g.Count()).FirstOrDefault();
    var summary = new
    {
        id = Guid.NewGuid().ToString("N"),
        createdAt = DateTime.UtcNow,
        messageCount = users.Count,
        userCount = users.Distinct().Count(),
        mostActiveUser = mostActive?.Key,
        mostActiveUserMessages = mostActive?.Count() ?? 0,
        summary = $"{users.Count} messages from {users.Distinct().Count()} users; most active: {mostActive?.Key ?? "nobody"}."
    };
    summaries[summary.id] = summary;
    return Results.Ok(summary);
});
app.MapGet("/dashboard/api/app/summaryList", () => Results.Ok(new { summaries = summaries.Values }));
app.MapGet("/dashboard/api/app/summary", (string id) =>
    summaries.TryGetValue(id ?? "", out var summary) ? Results.Ok(summary) : Results.NotFound(new { error = "no such summary" }));

// Stand-in controls
app.MapPost("/stub/chat", async (HttpContext ctx) =>
{
    var body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
    string service = body.GetProperty("service").GetString(), username = body.GetProperty("username").GetString(), text = body.GetProperty("text").GetString();
    string userId = ((uint)username.GetHashCode() % 900000 + 200000).ToString(), messageId = Guid.NewGuid().ToString();
    if (service == "twitch")
    {
        twitchUsers[userId] = username;
        // The event carries only these fields; Twitch's channel.chat.message event also has
        // message fragments, badges, color and more.
        foreach (var session in sessions.Values.Where(s => s.Subscribed))
            await session.SendAsync(session.Socket, new
            {
                metadata = new { message_id = Guid.NewGuid(), message_type = "notification", message_timestamp = DateTime.UtcNow, subscription_type = "channel.chat.message" },
                payload = new
                {
                    subscription = new { type = "channel.chat.message", status = "enabled" },
                    @event = new { broadcaster_user_id = BroadcasterId, chatter_user_id = userId, chatter_user_login = username, chatter_user_name = username, message_id = messageId, message = new { text } }
                }
            });
    }
    else if (service == "kick" || service == "youtube")
        messages.GetOrAdd(service, _ => new ConcurrentQueue<object>()).Enqueue(new { id = messageId, userId, username, text, time = DateTime.UtcNow });
    else
        return Results.BadRequest(new { error = "service must be twitch, kick or youtube" });
    return Results.Ok(new { messageId });
});

app.MapPost("/stub/reconnect", async (HttpContext ctx) =>
{
    foreach (var (id, session) in sessions)
        await session.SendAsync(session.Socket, new
        {
            metadata = new { message_id = Guid.NewGuid(), message_type = "session_reconnect", message_timestamp = DateTime.UtcNow },
            payload = new { session = new { id, status = "reconnecting", reconnect_url = BaseUrl(ctx).Replace("http://", "ws://") + "/eventsub?reconnect=" + id } }
        });
    return Results.Ok(new { sessions = sessions.Count });
});

app.MapPost("/stub/connect", async (HttpContext ctx) =>
{
    var body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
    string service = body.GetProperty("service").GetString();
    if (!connected.ContainsKey(service)) return Results.BadRequest(new { error = "unknown service" });
    connected[service] = body.GetProperty("connected").GetBoolean();
    return Results.Ok(connected);
});

app.MapPost("/stub/revoke", () => { appTokens.Clear(); return Results.Ok(); });

Console.WriteLine($"Backend stand-in listening on http://localhost:{port}");
app.Run();

class TwitchSession
{
    private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
    public WebSocket Socket;
    public bool Subscribed;

    public async Task SendAsync(WebSocket socket, object frame)
    {
        await _sendLock.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { _sendLock.Release(); }
    }
}
