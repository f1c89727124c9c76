/*
 * Runs one shared Twitch WebSocket connection on behalf of many local widget sockets.
 * HandleClientAsync checks a widget's token and path, accepts it, makes sure the upstream exists
 * through EnsureUpstreamAsync, sends it a fixed welcome and registers it. ConnectAndSubscribeAsync
 * gets the upstream URL from the backend, waits for session_welcome, has the backend create
 * subscriptions and records the identity. PumpUpstreamAsync then relays every notification frame
 * to all registered widgets. The widget list, the upstream socket with its connect task, and the
 * idle timer each sit under their own lock. Once the last widget leaves, a 60-second timer drops
 * the upstream. Initialize must run first, or every widget is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace dorlenex.Services
{
  public sealed class TwitchWebSocketService {
    /// <summary>
    /// Single process-wide instance; the private constructor blocks any other.
    /// </summary>
    public static readonly TwitchWebSocketService Instance = new TwitchWebSocketService();
    private const string ProxyPath = "/twitchWsProxy";
    /// <summary>
    /// 60000 ms, so the upstream is dropped 60 seconds after the widget count reaches zero, unless
    /// a widget joins first.
    /// </summary>
    private const int IdleTimeoutMs = 60000;
    /// <summary>
    /// Each widget gets this in place of the real upstream welcome, so widgets only ever see the
    /// literal session id "proxy".
    /// </summary>
    private const string SyntheticWelcome = "{\"metadata\":{\"message_type\":\"session_welcome\"},\"payload\":{\"session\":{\"id\":\"proxy\"}}}";
    /// <summary>
    /// Port 0 and a null token both mean Initialize has not run yet; BuildClientWsUrl then returns
    /// an empty string and HandleClientAsync refuses every widget.
    /// </summary>
    private int _port = 0;
    private string _widgetToken = null;
    private readonly object _clientsLock = new object();
    private readonly List<ProxyClient> _clients = new List<ProxyClient>();
    private readonly object _connectLock = new object();
    /// <summary>
    /// Holds the connect attempt that is running or already done, so widgets arriving together all
    /// await the same attempt instead of opening several upstreams.
    /// </summary>
    private Task _connectTask = null;
    /// <summary>
    /// Set only after the subscriptions are confirmed; null means there is no usable upstream, even
    /// when _connectTask has completed.
    /// </summary>
    private ClientWebSocket _upstream = null;
    /// <summary>
    /// Volatile because the connect path writes these while EnsureConnectedAsync readers take no
    /// lock.
    /// </summary>
    private volatile string _twitchId = null;
    private volatile string _twitchLogin = null;
    private readonly object _idleLock = new object();
    private System.Threading.Timer _idleTimer = null;
     private TwitchWebSocketService() {}

    /// <summary>
    /// No validation here; calling it again replaces the values that later URL builds and token
    /// checks use.
    /// </summary>
    public void Initialize(int port, string widgetToken) {
      this._port = port;
      this._widgetToken = widgetToken;
    }

    public string BuildClientWsUrl() {
      if (this._port == 0 || string.IsNullOrEmpty(this._widgetToken)) return string.Empty;

      return "ws://localhost:" + this._port + ProxyPath + "?at=" + this._widgetToken;
    }

    // WS HANDLER / WIDGET FACING
    public async void HandleClientAsync(HttpListenerContext context, Database db) {
      // Lives for the whole of one widget connection: it checks the token, then the path, accepts
      // the socket, ensures the upstream, sends the welcome, registers the widget, reads until
      // close, and finally deregisters and may arm the idle timer.
      string at = context.Request.QueryString["at"];
      if (string.IsNullOrEmpty(this._widgetToken) || at != this._widgetToken) {
        LogService.Write("Twitch WS Proxy: rejected unauthorized/unknown WS request.");
        try { context.Response.StatusCode = 403; context.Response.Close(); } catch {}
        return;
      }
      // The path must match exactly, so a trailing slash or a different case also gets 403.
      if (context.Request.Url.AbsolutePath != ProxyPath) {
        LogService.Write("Twitch WS Proxy: rejected unauthorized/unknown WS request.");
        try { context.Response.StatusCode = 403; context.Response.Close(); } catch {}
        return;
      }

      HttpListenerWebSocketContext wsContext;
      try {
        wsContext = await context.AcceptWebSocketAsync(null);
      } catch (Exception ex) {
        LogService.Write("Twitch WS Proxy: WebSocket accept failed: " + ex.Message);
        try { context.Response.StatusCode = 500; context.Response.Close(); } catch {}
        return;
      }

      ProxyClient client = new ProxyClient(wsContext.WebSocket);
      // Cancels any pending idle teardown before connecting, because this widget only joins the
      // list after the welcome, and a timer firing meanwhile would find zero widgets and drop the
      // upstream it is about to use.
      this.CancelIdleTimer();

      LogService.Write("Twitch WS Proxy: widget connecting...");
      try {
        // On failure this widget is closed with InternalServerError and the idle timer is re-armed
        // if no widgets remain.
        await this.EnsureUpstreamAsync(db);
      } catch (Exception ex) {
        LogService.Write("Twitch WS Proxy: upstream connection failed: " + ex.Message);
        try { await client.Socket.CloseAsync(WebSocketCloseStatus.InternalServerError, "upstream unavailable", CancellationToken.None); } catch {}
        try { client.Socket.Dispose(); } catch {}
        this.MaybeStartIdleTimer();
        return;
      }

      try {
        // The welcome goes out before the widget joins the list, so broadcasts cannot reach it
        // ahead of the welcome.
        await client.SendAsync(Encoding.UTF8.GetBytes(SyntheticWelcome));
      } catch (Exception ex) {
        LogService.Write("Twitch WS Proxy: failed to send welcome to widget: " + ex.Message);
        try { client.Socket.Dispose(); } catch {}
        this.MaybeStartIdleTimer();
        return;
      }

      int total;
      lock (this._clientsLock) {
        this._clients.Add(client);
        total = this._clients.Count;
      }
      LogService.Write("Twitch WS Proxy: widget connected (total " + total + ").");

      // Returns once the widget closes, errors or is aborted; anything the widget sends is
      // discarded.
      await this.ClientReadLoopAsync(client);
      this.RemoveClient(client);
      this.MaybeStartIdleTimer();
    }

    /// <summary>
    /// Starts a new connect only if none exists, or the last one faulted, was canceled, or finished
    /// with no live upstream. Otherwise it hands back the existing task, even one still running.
    /// Example: two widgets arrive together; the first creates the task and the second gets that
    /// same task.
    /// </summary>
    private Task EnsureUpstreamAsync(Database db) {
      lock (this._connectLock) {
        if (this._connectTask == null
            || (this._connectTask.IsCompleted && (this._connectTask.IsFaulted || this._connectTask.IsCanceled || this._upstream == null))) {
          this._connectTask = this.ConnectAndSubscribeAsync(db);
        }
        return this._connectTask;
      }
    }

    // UPSTREAM
    private async Task ConnectAndSubscribeAsync(Database db) {
      LogService.Write("Twitch WS Proxy: establishing upstream Twitch connection...");

      // The backend reply must carry a non-empty wsUrl string, or the connect fails before any
      // socket is opened.
      string invitationJson = await BackendService.RequestAsync("/app/twitchInvitation", db);
      var doc = JsonSerializer.Deserialize<JsonElement>(invitationJson);
      string wsUrl = doc.TryGetProperty("wsUrl", out var wsEl) ? wsEl.GetString() : null;
      if (string.IsNullOrEmpty(wsUrl)) throw new Exception("backend invitation did not contain wsUrl");

      ClientWebSocket ws = new ClientWebSocket();
      try {
        // The 15-second limit covers the socket connect and the wait for the welcome; the
        // subscribe call further down does not take this token.
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15))) {
          await ws.ConnectAsync(new Uri(wsUrl), cts.Token);
          string sessionId = await this.WaitForWelcomeAsync(ws, cts.Token);
          if (string.IsNullOrEmpty(sessionId)) throw new Exception("upstream closed before session_welcome");
          LogService.Write("Twitch WS Proxy: upstream welcomed, session established.");

          // Subscriptions are validated before the identity is captured, so an incomplete
          // subscription set fails the whole connect.
          string subResult = await TwitchChatService.SubscribeViaBackendAsync(sessionId, db);
          this.ValidateSubscriptions(subResult);
          this.CaptureIdentity(subResult);
          LogService.Write("Twitch WS Proxy: subscriptions enabled.");
        }
      } catch {
        try { ws.Abort(); ws.Dispose(); } catch {}
        throw;
      }

      // _upstream is published only after every step has succeeded, which is what lets
      // EnsureUpstreamAsync reuse the completed task.
      lock (this._connectLock) { this._upstream = ws; }
      // Not awaited: the pump runs in the background for the life of the socket, so the connect
      // task completes here.
      this.PumpUpstreamAsync(ws, db);
    }

    /// <summary>
    /// Reads whole messages, skipping any that fail to parse or are not session_welcome, including
    /// a welcome that lacks the id. Returns null if the socket closes; cancellation throws from the
    /// receive.
    /// </summary>
    private async Task<string> WaitForWelcomeAsync(WebSocket socket, CancellationToken ct) {
      byte[] buffer = new byte[8192];
      while (true) {
        string msg = await ReceiveTextAsync(socket, buffer, ct);
        if (msg == null) return null;
        try {
          var el = JsonSerializer.Deserialize<JsonElement>(msg);
          var mt = el.GetProperty("metadata").GetProperty("message_type").GetString();
          if (mt == "session_welcome") {
            return el.GetProperty("payload").GetProperty("session").GetProperty("id").GetString();
          }
        } catch {}
      }
    }

    /// <summary>
    /// Returns the identity recorded by the last successful subscription. Either value may be null,
    /// because CaptureIdentity only logs a missing field.
    /// </summary>
    public async Task<(string id, string login)> EnsureConnectedAsync(Database db) {
      await this.EnsureUpstreamAsync(db);
      return (this._twitchId, this._twitchLogin);
    }

    /// <summary>
    /// Never throws. A numeric twitchId is kept as its raw text, so 12345 becomes "12345". Each
    /// field is overwritten only when its key is present, so earlier values otherwise remain. Parse
    /// or type errors are logged.
    /// </summary>
    private void CaptureIdentity(string json) {
      try {
        var obj = JsonSerializer.Deserialize<JsonElement>(json);
        if (obj.TryGetProperty("twitchId", out var idEl)) {
          this._twitchId = idEl.ValueKind == JsonValueKind.Number ? idEl.GetRawText() : idEl.GetString();
        }
        if (obj.TryGetProperty("twitchLogin", out var loginEl)) {
          this._twitchLogin = loginEl.GetString();
        }
        if (string.IsNullOrEmpty(this._twitchId) || string.IsNullOrEmpty(this._twitchLogin)) {
          // When a field is missing, the log shows the top-level key names so the actual response
          // shape can be seen.
          string keys = obj.ValueKind == JsonValueKind.Object
            ? string.Join(", ", obj.EnumerateObject().Select(p => p.Name))
            : obj.ValueKind.ToString();
          LogService.Write("Twitch WS Proxy: identity incomplete (twitchId='" + this._twitchId + "', twitchLogin='" + this._twitchLogin + "'). Subscribe response keys: [" + keys + "]");
        } else {
          LogService.Write("Twitch WS Proxy: captured identity twitchLogin='" + this._twitchLogin + "'.");
        }
      } catch (Exception ex) {
        LogService.Write("Twitch WS Proxy: failed to capture identity: " + ex.Message);
      }
    }

    /// <summary>
    /// Throws unless subscriptions is a non-empty array whose every entry has status exactly
    /// "enabled"; a missing status counts as not enabled. Example:
    /// [{"status":"enabled"},{"status":"pending"}] fails on the second entry.
    /// </summary>
    private void ValidateSubscriptions(string json) {
      var doc = JsonSerializer.Deserialize<JsonElement>(json);
      if (!doc.TryGetProperty("subscriptions", out var subs) || subs.ValueKind != JsonValueKind.Array || subs.GetArrayLength() == 0) {
        throw new Exception("no subscriptions returned by backend");
      }
      foreach (var s in subs.EnumerateArray()) {
        string status = s.TryGetProperty("status", out var sEl) ? sEl.GetString() : null;
        if (status != "enabled") throw new Exception("not all subscriptions are enabled");
      }
    }

    // UPSTREAM READ / BROADCAST
    private async Task PumpUpstreamAsync(ClientWebSocket socket, Database db) {
      // Handles frames one at a time and awaits each broadcast before the next read. When the loop
      // ends, only the socket that is still current clears the shared state and closes the
      // widgets.
      byte[] buffer = new byte[16384];
      Exception pumpError = null;
      try {
        while (socket.State == WebSocketState.Open) {
          // No token, so the loop ends only on a close frame, an error, or an Abort from the idle
          // timer or a reconnect.
          string msg = await ReceiveTextAsync(socket, buffer, CancellationToken.None);
          if (msg == null) break;
          await this.ProcessUpstreamFrameAsync(msg, db, socket);
        }
      } catch (Exception ex) {
        pumpError = ex;
      }

      bool lost = false;
      lock (this._connectLock) {
        // The reference check separates a real loss from a socket already replaced by a reconnect
        // or cleared by the idle timer; in those cases widgets stay connected.
        if (ReferenceEquals(this._upstream, socket)) {
          this._upstream = null;
          this._connectTask = null;
          lost = true;
        }
      }
      try { socket.Dispose(); } catch {}

      if (lost) {
        LogService.Write("Twitch WS Proxy: upstream lost (" + (pumpError?.Message ?? "closed") + "), closing widgets so they reconnect.");
        // Aborting the widgets ends their read loops, so each HandleClientAsync cleans up and
        // re-arms the idle timer. Because _connectTask is now null, the next widget starts a fresh
        // connect.
        this.CloseAllClients("upstream lost");
      } else {
        LogService.Write("Twitch WS Proxy: upstream pump stopped (shutdown or reconnect).");
      }
    }

    /// <summary>
    /// Frames without a parsable metadata.message_type are logged and dropped. Only
    /// session_reconnect and notification cause any action; every other type is ignored.
    /// </summary>
    private async Task ProcessUpstreamFrameAsync(string message, Database db, ClientWebSocket socket) {
      string type;
      try {
        var el = JsonSerializer.Deserialize<JsonElement>(message);
        type = el.GetProperty("metadata").GetProperty("message_type").GetString();
      } catch (Exception ex) {
        LogService.Write("Twitch WS Proxy: failed to parse upstream frame: " + ex.Message);
        return;
      }

      switch (type) {
        case "session_reconnect": {
          string reconnectUrl = null;
          try {
            // Parsed again because the first parse kept only the type.
            var el = JsonSerializer.Deserialize<JsonElement>(message);
            reconnectUrl = el.GetProperty("payload").GetProperty("session").GetProperty("reconnect_url").GetString();
          } catch {}
          if (!string.IsNullOrEmpty(reconnectUrl)) {
            LogService.Write("Twitch WS Proxy: upstream requested reconnect.");
            // Not awaited, so this pump keeps reading the old socket while the new one comes up. A
            // missing reconnect_url silently ignores the request.
            this.ReconnectAsync(reconnectUrl, db, socket);
          }
          break;
        }
        case "notification":
          await this.BroadcastAsync(message);
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// Connects to the given URL and waits up to 15 seconds for a welcome; unlike
    /// ConnectAndSubscribeAsync, it makes no subscribe call. On failure it logs and leaves the old
    /// socket as the upstream.
    /// </summary>
    private async Task ReconnectAsync(string reconnectUrl, Database db, ClientWebSocket oldSocket) {
      ClientWebSocket ws = new ClientWebSocket();
      try {
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15))) {
          await ws.ConnectAsync(new Uri(reconnectUrl), cts.Token);
          string welcomeId = await this.WaitForWelcomeAsync(ws, cts.Token);
          if (string.IsNullOrEmpty(welcomeId)) throw new Exception("reconnect closed before session_welcome");
        }
      } catch (Exception ex) {
        LogService.Write("Twitch WS Proxy: reconnect failed: " + ex.Message);
        try { ws.Abort(); ws.Dispose(); } catch {}
        return;
      }

      // Swapped before the old socket is closed, so when the old pump stops its reference check
      // fails and the widgets are left alone.
      lock (this._connectLock) { this._upstream = ws; }
      LogService.Write("Twitch WS Proxy: upstream reconnected, swapped sockets.");
      this.PumpUpstreamAsync(ws, db);
      try {
        // A graceful close is tried first, with Abort as the fallback.
        await oldSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "reconnect", CancellationToken.None);
      } catch {
        try { oldSocket.Abort(); } catch {}
      }
    }

    /// <summary>
    /// Encodes the message once and sends it one widget at a time to a copy of the list taken under
    /// the lock, so widgets can join or leave during the sends. A widget whose send fails is
    /// removed and disposed, and the rest still receive the message.
    /// </summary>
    private async Task BroadcastAsync(string message) {
      byte[] bytes = Encoding.UTF8.GetBytes(message);
      List<ProxyClient> snapshot;
      lock (this._clientsLock) { snapshot = new List<ProxyClient>(this._clients); }

      foreach (var client in snapshot) {
        try {
          await client.SendAsync(bytes);
        } catch (Exception ex) {
          LogService.Write("Twitch WS Proxy: broadcast to widget failed: " + ex.Message);
          this.RemoveClient(client);
        }
      }
    }

    // WIDGET CONNECTION MANAGEMENT
    private async Task ClientReadLoopAsync(ProxyClient client) {
      // Only drains the widget socket; the small buffer is enough because the content is never
      // used. Ends on a close frame, which is answered with a close, on a non-open state, or on an
      // exception such as an abort from CloseAllClients.
      byte[] buffer = new byte[4096];
      try {
        while (client.Socket.State == WebSocketState.Open) {
          WebSocketReceiveResult result = await client.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
          if (result.MessageType == WebSocketMessageType.Close) {
            try { await client.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None); } catch {}
            return;
          }
        }
      } catch (Exception ex) {
        LogService.Write("Twitch WS Proxy: widget read loop ended: " + ex.Message);
      }
    }

    /// <summary>
    /// Can run twice for one widget, after a failed broadcast and again after its read loop. The
    /// second call removes nothing, logs nothing and only disposes again.
    /// </summary>
    private void RemoveClient(ProxyClient client) {
      bool removed;
      int remaining;
      lock (this._clientsLock) {
        removed = this._clients.Remove(client);
        remaining = this._clients.Count;
      }
      if (removed) {
        LogService.Write("Twitch WS Proxy: widget disconnected (total " + remaining + ").");
      }
      try { client.Socket.Dispose(); } catch {}
    }

    /// <summary>
    /// The list is emptied under the lock and sockets are aborted outside it, so the later
    /// RemoveClient calls from HandleClientAsync find nothing and log nothing.
    /// </summary>
    private void CloseAllClients(string reason) {
      List<ProxyClient> snapshot;
      lock (this._clientsLock) {
        snapshot = new List<ProxyClient>(this._clients);
        this._clients.Clear();
      }
      foreach (var client in snapshot) {
        try {
          client.Socket.Abort();
          client.Socket.Dispose();
        } catch {}
      }
      if (snapshot.Count > 0) {
        LogService.Write("Twitch WS Proxy: closed " + snapshot.Count + " widget(s) due to: " + reason + ".");
      }
    }

    // TIMER MGMT
    private void CancelIdleTimer() {
      // Does nothing when no timer is pending.
      lock (this._idleLock) {
        if (this._idleTimer != null) {
          this._idleTimer.Dispose();
          this._idleTimer = null;
        }
      }
    }

    /// <summary>
    /// Arms only when no widgets remain, and restarts the countdown if a timer is already pending.
    /// The timer fires once because the period is Infinite.
    /// </summary>
    private void MaybeStartIdleTimer() {
      bool zero;
      lock (this._clientsLock) { zero = this._clients.Count == 0; }
      if (!zero) return;

      lock (this._idleLock) {
        if (this._idleTimer != null) this._idleTimer.Dispose();
        this._idleTimer = new System.Threading.Timer(this.OnIdleElapsed, null, IdleTimeoutMs, Timeout.Infinite);
      }
      LogService.Write("Twitch WS Proxy: no widgets connected, idle timer started (60s).");
    }

    /// <summary>
    /// Runs on a timer thread. It rechecks the count because a widget may have joined since arming.
    /// The upstream is taken and the state cleared under the lock and the socket is aborted outside
    /// it; that socket's pump then sees it is no longer current and only logs.
    /// </summary>
    private void OnIdleElapsed(object state) {
      bool zero;
      lock (this._clientsLock) { zero = this._clients.Count == 0; }
      if (!zero) return;

      ClientWebSocket socket;
      lock (this._connectLock) {
        socket = this._upstream;
        this._upstream = null;
        this._connectTask = null;
      }
      if (socket != null) {
        LogService.Write("Twitch WS Proxy: idle for 60s, disconnecting upstream Twitch connection.");
        try {
          socket.Abort();
          socket.Dispose();
        } catch {}
      }
      this.CancelIdleTimer();
    }

    /// <summary>
    /// Joins fragments until EndOfMessage, so a message larger than the buffer arrives over several
    /// reads and is concatenated. A close frame returns null. Decoding is bounded by Length because
    /// GetBuffer can return a larger array.
    /// </summary>
    private static async Task<string> ReceiveTextAsync(WebSocket socket, byte[] buffer, CancellationToken ct) {
      using (var ms = new MemoryStream()) {
        WebSocketReceiveResult result;
        do {
          result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
          if (result.MessageType == WebSocketMessageType.Close) return null;
          ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
      }
    }

    /// <summary>
    /// Wraps a widget socket with a one-slot semaphore, because a WebSocket allows only one send at
    /// a time and broadcasts can overlap, for example from two pumps during a reconnect.
    /// </summary>
    private sealed class ProxyClient {
      public WebSocket Socket { get; }
      private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
      public ProxyClient(WebSocket socket) { this.Socket = socket; }
      public async Task SendAsync(byte[] bytes) {
        await this._sendLock.WaitAsync();
        try {
          // A socket that is not open is skipped without error; the read-loop path removes it.
          if (this.Socket.State == WebSocketState.Open) {
            await this.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
          }
        } finally {
          this._sendLock.Release();
        }
      }
    }
  }           
}
