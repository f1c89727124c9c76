/*
 * Tests the program's jobs that reach the backend through the local HTTP API. They change the
 * backend's state by posting to its /stub/ routes: connect, revoke, reconnect and chat. Tests that
 * need a linked account call App.SignIn first, because other tests flush or revoke the link. Any
 * test that disconnects a service reconnects it in a finally block, so later tests find every
 * service connected. The WriteChatLog helper waits a little over a second before starting a log,
 * so each new log file gets its own name.
 */
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace dorlenex.Tests
{
    /// <summary>The jobs that go through BackendService to the backend stand-in.</summary>
    [Collection("Backend")]
    public class BackendTests
    {
        /// <summary>
        /// bool.ToString gives "False", so it is lowered to make a JSON literal; Connect("vk",
        /// false) posts {"service":"vk","connected":false}.
        /// </summary>
        private static void Connect(string service, bool connected) =>
            Assert.Equal(200, App.ToBackend("/stub/connect", $"{{\"service\":\"{service}\",\"connected\":{connected.ToString().ToLower()}}}").Status);

        /// <summary>
        /// The application log comes back as one string under "logs", and it grows for the whole
        /// run.
        /// </summary>
        private static string Log() => App.Call("GET", "/api/log").Json.GetProperty("logs").GetString();

        [Fact]
        public void AccountIsLinkedThroughTheDashboardAndFlushed()
        {
            // Flushing first makes the test start unlinked whatever earlier tests left; this
            // call's own status is not checked.
            App.Call("GET", "/api/flushUserAuth");
            Assert.Equal("{\"authenticated\":false}", App.Call("GET", "/api/status").Body);
            App.SignIn();
            Assert.Equal("{\"authenticated\":true}", App.Call("GET", "/api/status").Body);

            // Like login, this endpoint answers 500 with the backend dashboard URL in the body
            // instead of opening a browser.
            var dashboard = App.Call("GET", "/api/dashboard");
            Assert.Equal(500, dashboard.Status);
            Assert.Equal(App.Backend + "/dashboard/", dashboard.Body);

            Assert.Equal(200, App.Call("GET", "/api/flushUserAuth").Status);
            Assert.Equal("{\"authenticated\":false}", App.Call("GET", "/api/status").Body);
        }

        [Fact]
        public void AccountLinkErrors()
        {
            // An unknown token and a missing token both end, after redirects, at a URL carrying
            // appConnectionError=1.
            using (var response = App.Http.GetAsync($"http://localhost:{App.Port}/api/auth?token=never-issued").Result)
                Assert.Contains("appConnectionError=1", response.RequestMessage.RequestUri.Query);
            using (var response = App.Http.GetAsync($"http://localhost:{App.Port}/api/auth").Result)
                Assert.Contains("appConnectionError=1", response.RequestMessage.RequestUri.Query);

            App.SignIn();
            // After the backend revokes the link, status reports unauthenticated and the next API
            // call gets 403.
            App.ToBackend("/stub/revoke", "{}");
            Assert.Equal("{\"authenticated\":false}", App.Call("GET", "/api/status").Body);
            Assert.Equal(403, App.Call("GET", "/api/summaryList").Status); // the refused token was dropped
        }

        [Fact]
        public void NewChatWidgetTakesTheConnectedServices()
        {
            App.SignIn();
            // With vk off, the connected-services map reports vkvideo as false. A widget created
            // now copies that map, so its VkVideo flag is false while Twitch and Kick are true.
            Connect("vk", false);
            try
            {
                Assert.Equal("{\"twitch\":true,\"vkvideo\":false,\"kick\":true,\"youtube\":true}", App.Call("GET", "/api/chatWidgetConnectedServices").Body);
                string id = ServerTests.Create("chatWidget");
                var widget = App.Call("GET", "/api/chatWidgetSettings?id=" + id, token: "widget").Json;
                Assert.True(widget.GetProperty("Twitch").GetBoolean());
                Assert.False(widget.GetProperty("VkVideo").GetBoolean());
                Assert.True(widget.GetProperty("Kick").GetBoolean());
                // Deleted so the widget does not count against the chat widget limit in later
                // tests.
                App.Call("DELETE", "/api/chatWidget?id=" + id);
            }
            finally { Connect("vk", true); }
        }

        /// <summary>
        /// Opens a socket, reads a single frame of at most 4096 bytes and expects session_welcome.
        /// It returns payload.session.id, which the subscribe call needs.
        /// </summary>
        private static string WelcomedSession(string wsUrl)
        {
            var socket = new ClientWebSocket();
            socket.ConnectAsync(new Uri(wsUrl), CancellationToken.None).Wait();
            var buffer = new byte[4096];
            var result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
            var welcome = JsonSerializer.Deserialize<JsonElement>(Encoding.UTF8.GetString(buffer, 0, result.Count));
            Assert.Equal("session_welcome", welcome.GetProperty("metadata").GetProperty("message_type").GetString());
            return welcome.GetProperty("payload").GetProperty("session").GetProperty("id").GetString();
        }

        [Fact]
        public void TwitchInvitationSubscriptionBadgesBroadcasterAndAvatar()
        {
            App.SignIn();
            // With the proxy on, the invitation points at the program's own /twitchWsProxy route
            // with the widget token as "at", and it names the backend's user id 100001 and login
            // stub_streamer.
            var proxied = App.Call("GET", "/api/twitchChatInvitation", token: "widget").Json;
            Assert.Equal($"ws://localhost:{App.Port}/twitchWsProxy?at={App.WidgetToken}", proxied.GetProperty("websocketUrl").GetString());
            Assert.True(proxied.GetProperty("proxied").GetBoolean());
            Assert.Equal("100001", proxied.GetProperty("proxyInstanceId").GetString());
            Assert.Equal("stub_streamer", proxied.GetProperty("proxyListenerId").GetString());

            App.Call("POST", "/api/userSettings", "{\"disableTwitchWSProxy\":true}");
            string wsUrl = App.Call("GET", "/api/twitchChatInvitation", token: "widget").Json.GetProperty("wsUrl").GetString();
            App.Call("POST", "/api/userSettings", "{\"disableTwitchWSProxy\":false}");
            Assert.StartsWith(App.Backend.Replace("http", "ws"), wsUrl);

            // Only a session id that the backend has welcomed gives an enabled subscription.
            var subscribed = App.Call("POST", "/api/twitchChatSubscribe", $"{{\"sessionId\":\"{WelcomedSession(wsUrl)}\"}}", token: "widget").Json;
            Assert.Equal("enabled", subscribed.GetProperty("subscriptions")[0].GetProperty("status").GetString());

            Assert.True(App.Call("GET", "/api/twitchBadges", token: "widget").Json.GetProperty("data").GetArrayLength() > 0);
            Assert.Equal("100001", App.Call("GET", "/api/twitchChatBroadcasterData", token: "widget").Json.GetProperty("id").GetString());
            Assert.Equal("stub_streamer", App.Call("GET", "/api/twitchGetAvatar?userId=100001", token: "widget").Json.GetProperty("login").GetString());
        }

        [Fact]
        public void TwitchErrorsAreMapped()
        {
            App.SignIn();
            // A missing sessionId and an empty one get different messages. An id the backend never
            // issued gets 400.
            Assert.Contains("sessionId is required", App.Call("POST", "/api/twitchChatSubscribe", "{}", token: "widget").Body);
            Assert.Contains("sessionId cannot be empty", App.Call("POST", "/api/twitchChatSubscribe", "{\"sessionId\":\"\"}", token: "widget").Body);
            var unknown = App.Call("POST", "/api/twitchChatSubscribe", "{\"sessionId\":\"never-welcomed\"}", token: "widget");
            Assert.Equal(400, unknown.Status);
            Assert.Contains("Invalid sessionId", unknown.Body);
            Assert.Equal(400, App.Call("GET", "/api/twitchGetAvatar", token: "widget").Status);

            // With Twitch disconnected, the invitation names the missing account, and subscribe
            // answers 404 even for any session id.
            Connect("twitch", false);
            try
            {
                Assert.Contains("Twitch account not connected", App.Call("GET", "/api/twitchChatInvitation", token: "widget").Body);
                Assert.Equal(404, App.Call("POST", "/api/twitchChatSubscribe", "{\"sessionId\":\"x\"}", token: "widget").Status);
            }
            finally { Connect("twitch", true); }

            // The widget token is accepted on these endpoints elsewhere, so these 403 answers come
            // from the flushed link.
            App.Call("GET", "/api/flushUserAuth");
            Assert.Equal(403, App.Call("GET", "/api/twitchBadges", token: "widget").Status);
            Assert.Equal(403, App.Call("GET", "/api/twitchChatInvitation", token: "widget").Status);
        }

        [Fact]
        public void TwitchProxyFollowsUpstreamReconnectAndTakesNotifications()
        {
            App.SignIn();
            Assert.True(App.Call("GET", "/api/twitchChatInvitation", token: "widget").Json.GetProperty("proxied").GetBoolean());
            // Lines that are already in the log are counted first, so the wait below only passes
            // on a new reconnect.
            int reconnectsBefore = Log().Split('\n').Count(l => l.Contains("upstream reconnected, swapped sockets"));

            Assert.Equal(200, App.ToBackend("/stub/reconnect", "{}").Status);
            // Waits up to the default 10 seconds for the proxy to log that it swapped to the new
            // upstream socket.
            App.WaitFor(() => Log().Split('\n').Count(l => l.Contains("upstream reconnected, swapped sockets")) > reconnectsBefore);

            Assert.Equal(200, App.ToBackend("/stub/chat", "{\"service\":\"twitch\",\"username\":\"viewer\",\"text\":\"hi\"}").Status);
            // Half a second gives the proxy time to handle the chat frame before the whole log is
            // checked for lost-upstream or parse errors.
            Thread.Sleep(500);
            Assert.DoesNotContain("upstream lost", Log());
            Assert.DoesNotContain("failed to parse upstream frame", Log());
        }

        [Fact]
        public void VkInvitationAndStatus()
        {
            App.SignIn();
            Assert.StartsWith("channel:", App.Call("GET", "/api/vkChatInvitation", token: "widget").Json.GetProperty("channel").GetString());
            Assert.Equal("{\"connected\":true}", App.Call("GET", "/api/vkStatus", token: "widget").Body);
        }

        /// <summary>
        /// Each row pairs the route prefix with the display name used in errors; ("kick", "Kick")
        /// checks /api/kickStatus and "Kick account not connected".
        /// </summary>
        [Theory]
        [InlineData("kick", "Kick")]
        [InlineData("youtube", "YouTube")]
        public void ChatServiceStatusAndMessages(string service, string name)
        {
            App.SignIn();
            // A message injected at the backend must show up in the program's message list for
            // that service.
            App.ToBackend("/stub/chat", $"{{\"service\":\"{service}\",\"username\":\"fan\",\"text\":\"hello from {service}\"}}");
            Assert.Equal("{\"connected\":true}", App.Call("GET", $"/api/{service}Status", token: "widget").Body);
            var messages = App.Call("GET", $"/api/{service}Messages", token: "widget").Json.GetProperty("messages");
            Assert.Contains(messages.EnumerateArray(), m => m.GetProperty("text").GetString() == "hello from " + service);

            Connect(service, false);
            try
            {
                Assert.Equal("{\"connected\":false}", App.Call("GET", $"/api/{service}Status", token: "widget").Body);
                var refused = App.Call("GET", $"/api/{service}Messages", token: "widget");
                Assert.Equal(404, refused.Status);
                Assert.Contains(name + " account not connected", refused.Body);
            }
            finally { Connect(service, true); }
        }

        /// <summary>
        /// Each message gets a new GUID id so that none is dropped as a duplicate. Start and stop
        /// bracket the messages so that they land in one new log.
        /// </summary>
        private static void WriteChatLog(params string[] users)
        {
            Thread.Sleep(1100); // log files are named by the second
            App.Call("POST", "/api/messagesLogStart");
            foreach (string user in users)
                App.Call("POST", "/api/messages", JsonSerializer.Serialize(new { service = "twitch", messageId = Guid.NewGuid().ToString(), userId = "1", username = user, text = "msg" }), token: "widget");
            App.Call("POST", "/api/messagesLogStop");
        }

        [Fact]
        public void SummaryOfTheLatestChatLogIsCreatedListedAndRead()
        {
            App.SignIn();
            WriteChatLog("alice", "bob", "alice");
            // Without a name, the newest log is summarised. For alice, bob, alice that gives 3
            // messages, 2 users, and alice as the most active user.
            var summary = App.Call("POST", "/api/createSummary").Json;
            Assert.Equal(3, summary.GetProperty("messageCount").GetInt32());
            Assert.Equal(2, summary.GetProperty("userCount").GetInt32());
            Assert.Equal("alice", summary.GetProperty("mostActiveUser").GetString());

            string id = summary.GetProperty("id").GetString();
            Assert.Contains(App.Call("GET", "/api/summaryList").Json.GetProperty("summaries").EnumerateArray(), s => s.GetProperty("id").GetString() == id);
            // Reading the summary by id returns exactly the JSON that createSummary returned.
            Assert.Equal(summary.GetRawText(), App.Call("GET", "/api/summary?id=" + id).Body);

            // logs[0] is the newest log. After carol's log is written it is no longer the newest,
            // so a count of 3 shows that the name picked the older log.
            string name = App.Call("GET", "/api/messagesLog").Json.GetProperty("logs")[0].GetProperty("Name").GetString();
            WriteChatLog("carol");
            Assert.Equal(3, App.Call("POST", "/api/createSummary?name=" + name).Json.GetProperty("messageCount").GetInt32());
        }

        [Fact]
        public void SummaryErrorsAreMapped()
        {
            App.SignIn();
            // An unknown log name and a missing id get 400, while an unknown id gets 404.
            Assert.Equal(400, App.Call("POST", "/api/createSummary?name=missing.log").Status);
            Assert.Equal(400, App.Call("GET", "/api/summary").Status);
            Assert.Equal(404, App.Call("GET", "/api/summary?id=no-such-summary").Status);

            WriteChatLog("dave");
            // Five more summaries are accepted, and the next one is refused with 429 and the error
            // text.
            for (int i = 0; i < 5; i++) Assert.Equal(200, App.Call("POST", "/api/createSummary").Status);
            var limited = App.Call("POST", "/api/createSummary");
            Assert.Equal(429, limited.Status);
            Assert.Equal("Превышен лимит сводок.", limited.Json.GetProperty("error").GetString());

            // A fresh sign-in links a new backend account, so the summary limit reached above no
            // longer applies.
            App.SignIn();
            Thread.Sleep(1100);
            App.Call("POST", "/api/messagesLogStart");
            // A single message of 1100 KiB makes the log too large to summarise, and the backend
            // answers 413.
            App.Call("POST", "/api/messages", JsonSerializer.Serialize(new { service = "kick", messageId = "big", username = "eve", text = new string('x', 1100 * 1024) }), token: "widget");
            App.Call("POST", "/api/messagesLogStop");
            Assert.Equal(413, App.Call("POST", "/api/createSummary").Status);

            // After the revoke, the summary endpoints refuse with 403. After the flush,
            // createSummary and the widget's kickStatus are refused as well.
            App.ToBackend("/stub/revoke", "{}");
            Assert.Equal(403, App.Call("GET", "/api/summary?id=x").Status);
            Assert.Equal(403, App.Call("GET", "/api/summaryList").Status);
            App.Call("GET", "/api/flushUserAuth");
            Assert.Equal(403, App.Call("POST", "/api/createSummary").Status);
            Assert.Equal(403, App.Call("GET", "/api/kickStatus", token: "widget").Status);
        }
    }
}
