/*
 * Tests the local HTTP API directly: static files, token rules, creating and editing chat and
 * timer widgets and their validation, settings, chat logs, the application log and fonts. Create
 * finds a new widget's id as the only id listed after the POST that was not listed before, and
 * BackendTests uses it too. The Rules tests fill a widget kind up to its limit of eight and delete
 * every widget of that kind at the end. The chat-log tests sleep over a second before each new log
 * so that file names do not clash.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace dorlenex.Tests
{
    /// <summary>The local HTTP API's own jobs, called as the frontend and the widgets call them.</summary>
    [Collection("Server")]
    public class ServerTests
    {
        /// <summary>
        /// A widget list is a JSON array of objects, each with an "Id" property.
        /// </summary>
        public static string[] Ids(string endpoint) =>
            App.Call("GET", "/api/" + endpoint).Json.EnumerateArray().Select(w => w.GetProperty("Id").GetString()).ToArray();

        public static string Create(string endpoint)
        {
            var before = Ids(endpoint);
            Assert.Equal(200, App.Call("POST", "/api/" + endpoint).Status);
            // Single throws if the POST added no new id or more than one, which holds only because
            // tests run one at a time.
            return Ids(endpoint).Except(before).Single();
        }

        private static void DeleteAll(string endpoint)
        {
            foreach (string id in Ids(endpoint))
                Assert.Equal(200, App.Call("DELETE", $"/api/{endpoint}?id={id}").Status);
        }

        [Fact]
        public void StaticFilesAreServedFromTheFrontendFolder()
        {
            // Static files need no token. Below, /some/route gets the index page back, while
            // /missing.css gets 404.
            var index = App.Call("GET", "/", token: null);
            Assert.Equal(200, index.Status);
            Assert.Equal("text/html", index.Message.Content.Headers.ContentType.MediaType);
            Assert.Contains("<title>dorlenex</title>", index.Body);
            Assert.Contains("<title>Chat widget</title>", App.Call("GET", "/chat.html", token: null).Body);
            Assert.Contains("<title>dorlenex</title>", App.Call("GET", "/some/route", token: null).Body);

            // The file is written into the folder the program serves, so its content type can be
            // checked by its .js extension.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "frontend", "dorlenex", "dist", "app.js"), "1;");
            Assert.Equal("application/javascript", App.Call("GET", "/app.js", token: null).Message.Content.Headers.ContentType.MediaType);

            var missing = App.Call("GET", "/missing.css", token: null);
            Assert.Equal(404, missing.Status);
            Assert.Equal("Not found", missing.Body);
            // An encoded ../ path does not reach files outside the served folder and gets 404.
            Assert.Equal(404, App.Call("GET", "/..%2f..%2fdorlenex.exe.config", token: null).Status);
        }

        [Fact]
        public void ApiNeedsTheAccessTokenAndTakesTheWidgetTokenOnlyOnWidgetEndpoints()
        {
            // /api/version refuses a missing token, a wrong one and the widget token. The widget
            // token is also refused on the widget list but accepted on fonts. Login answers
            // without any token.
            Assert.Equal(403, App.Call("GET", "/api/version", token: null).Status);
            Assert.Equal(403, App.Call("GET", "/api/version", token: "wrong").Status);
            Assert.Equal(403, App.Call("GET", "/api/version", token: "widget").Status);
            Assert.Equal(403, App.Call("GET", "/api/chatWidget", token: "widget").Status);
            Assert.Equal(200, App.Call("GET", "/api/fonts", token: "widget").Status);
            Assert.Equal(200, App.Call("GET", "/api/fonts").Status);
            Assert.NotEqual(403, App.Call("GET", "/api/login", token: null).Status);

            var unknown = App.Call("GET", "/api/nothingHere");
            Assert.Equal(404, unknown.Status);
            Assert.Equal("Invalid API endpoint specified", unknown.Body);
            // A method an endpoint does not handle gets 404, the same as an unknown endpoint.
            Assert.Equal(404, App.Call("PUT", "/api/version").Status);
            Assert.Equal(404, App.Call("PATCH", "/api/chatWidget").Status);
        }

        [Fact]
        public void ChatWidgetsAreCreatedListedEditedAndDeleted()
        {
            string id = Create("chatWidget");
            var widget = App.Call("GET", "/api/chatWidget").Json.EnumerateArray().Single(w => w.GetProperty("Id").GetString() == id);
            // The widget URL carries the id and the widget token as "at". A new widget gets the
            // default name.
            Assert.Equal($"http://localhost:{App.Port}/chat.html?id={id}&at={App.WidgetToken}", widget.GetProperty("URL").GetString());
            Assert.Equal("Чат без имени", widget.GetProperty("Name").GetString());

            // The whole object is sent back with the new values. The URL in it is not saved, and
            // the settings still show a localhost URL.
            var edited = System.Text.Json.Nodes.JsonNode.Parse(widget.GetRawText());
            edited["Name"] = "Stream chat";
            edited["URL"] = "http://elsewhere.example/";
            Assert.Equal(200, App.Call("PUT", "/api/chatWidget", edited.ToJsonString()).Status);

            var settings = App.Call("GET", "/api/chatWidgetSettings?id=" + id, token: "widget").Json;
            Assert.Equal("Stream chat", settings.GetProperty("Name").GetString());
            Assert.StartsWith("http://localhost", settings.GetProperty("URL").GetString());
            Assert.Equal(JsonValueKind.False, settings.GetProperty("LogMessages").ValueKind);

            Assert.Equal(200, App.Call("DELETE", "/api/chatWidget?id=" + id).Status);
            Assert.DoesNotContain(id, Ids("chatWidget"));
            // Once the widget is deleted, its settings lookup answers 404.
            Assert.Equal(404, App.Call("GET", "/api/chatWidgetSettings?id=" + id, token: "widget").Status);
        }

        [Fact]
        public void ChatWidgetRules()
        {
            // Tops up from the current count to eight, so the next POST is the ninth and is
            // refused.
            for (int i = Ids("chatWidget").Length; i < 8; i++) Create("chatWidget");
            var ninth = App.Call("POST", "/api/chatWidget");
            Assert.Equal(400, ninth.Status);
            Assert.Contains("Maximum number of chat widgets (8)", ninth.Body);

            string id = Ids("chatWidget").First();
            // Wraps the given fields in braces and returns the response body. Each value below
            // lies just past an accepted range, such as FontSize 1025, a gap of -1 or 16385
            // characters of CSS.
            string Edit(string fields) => App.Call("PUT", "/api/chatWidget", "{" + fields + "}").Body;
            Assert.Contains("Id is required", Edit("\"Name\":\"x\""));
            Assert.Contains("Name is required", Edit($"\"Id\":\"{id}\""));
            Assert.Contains("FontSize must be between", Edit($"\"Id\":\"{id}\",\"Name\":\"x\",\"FontSize\":1025"));
            Assert.Contains("MessageGapSize must be between", Edit($"\"Id\":\"{id}\",\"Name\":\"x\",\"MessageGapSize\":-1"));
            Assert.Contains("CustomCSS cannot exceed", Edit($"\"Id\":\"{id}\",\"Name\":\"x\",\"CustomCSS\":\"{new string('a', 16385)}\""));
            Assert.Contains("Blacklist cannot exceed", Edit($"\"Id\":\"{id}\",\"Name\":\"x\",\"Blacklist\":\"{new string('a', 16385)}\""));
            // An unknown id gets 404, while broken or empty JSON and a missing id get 400.
            Assert.Equal(404, App.Call("PUT", "/api/chatWidget", "{\"Id\":\"no-such-id\",\"Name\":\"x\"}").Status);
            Assert.Equal(400, App.Call("PUT", "/api/chatWidget", "{not json").Status);
            Assert.Equal(400, App.Call("PUT", "/api/chatWidget", "").Status);
            Assert.Equal(400, App.Call("DELETE", "/api/chatWidget").Status);
            Assert.Equal(404, App.Call("DELETE", "/api/chatWidget?id=no-such-id").Status);
            Assert.Equal(400, App.Call("GET", "/api/chatWidgetSettings", token: "widget").Status);
            Assert.Equal(404, App.Call("GET", "/api/openWidget?id=no-such-id").Status);
            DeleteAll("chatWidget");
        }

        [Fact]
        public void TimerWidgetsAreCreatedListedEditedAndDeleted()
        {
            string id = Create("timerWidget");
            var timer = App.Call("GET", "/api/timerWidgetSettings?id=" + id, token: "widget").Json;
            // A new timer widget defaults to the stopwatch type and gets a timer.html URL.
            Assert.Equal("stopwatch", timer.GetProperty("Type").GetString());
            Assert.Equal($"http://localhost:{App.Port}/timer.html?id={id}&at={App.WidgetToken}",
                App.Call("GET", "/api/timerWidget").Json.EnumerateArray().Single(w => w.GetProperty("Id").GetString() == id).GetProperty("URL").GetString());

            // The type and format are changed to timer and dhms_colon, and the settings endpoint
            // then reads them back.
            Assert.Equal(200, App.Call("PUT", "/api/timerWidget", $"{{\"Id\":\"{id}\",\"Name\":\"Start\",\"Type\":\"timer\",\"Format\":\"dhms_colon\",\"TargetDate\":\"2030-01-01T00:00:00Z\"}}").Status);
            timer = App.Call("GET", "/api/timerWidgetSettings?id=" + id, token: "widget").Json;
            Assert.Equal("timer", timer.GetProperty("Type").GetString());
            Assert.Equal("dhms_colon", timer.GetProperty("Format").GetString());

            Assert.Equal(200, App.Call("DELETE", "/api/timerWidget?id=" + id).Status);
            Assert.Equal(404, App.Call("GET", "/api/timerWidgetSettings?id=" + id, token: "widget").Status);
        }

        [Fact]
        public void TimerWidgetRules()
        {
            for (int i = Ids("timerWidget").Length; i < 8; i++) Create("timerWidget");
            Assert.Contains("Maximum number of timer widgets (8)", App.Call("POST", "/api/timerWidget").Body);

            string id = Ids("timerWidget").First();
            // extra must start with a comma; Edit("timer", "ms", ",\"FontSize\":-1") sends
            // {"Id":"…","Name":"t","Type":"timer","Format":"ms","FontSize":-1}.
            string Edit(string type, string format, string extra = "") =>
                App.Call("PUT", "/api/timerWidget", $"{{\"Id\":\"{id}\",\"Name\":\"t\",\"Type\":\"{type}\",\"Format\":\"{format}\"{extra}}}").Body;
            // Which formats are valid depends on the type: hms_ms is refused for timer and dhms
            // for stopwatch. An accepted edit returns an empty body.
            Assert.Contains("Type must be", Edit("clock", "hms"));
            Assert.Contains("Invalid Format", Edit("timer", "hms_ms"));
            Assert.Contains("Invalid Format", Edit("stopwatch", "dhms"));
            Assert.Equal("", Edit("stopwatch", "hms_ms"));
            Assert.Contains("Color cannot exceed", Edit("timer", "ms", $",\"Color\":\"{new string('f', 257)}\""));
            Assert.Contains("TargetDate cannot exceed", Edit("timer", "ms", $",\"TargetDate\":\"{new string('1', 65)}\""));
            Assert.Contains("FontSize must be between", Edit("timer", "ms", ",\"FontSize\":-1"));
            Assert.Equal(404, App.Call("PUT", "/api/timerWidget", "{\"Id\":\"no-such-id\",\"Name\":\"t\",\"Type\":\"timer\",\"Format\":\"ms\"}").Status);
            Assert.Equal(404, App.Call("GET", "/api/openTimerWidget?id=no-such-id").Status);
            DeleteAll("timerWidget");
        }

        [Fact]
        public void SettingsAreReadAndSaved()
        {
            Assert.Equal("1.0.0", App.Call("GET", "/api/version").Body);

            // Saving returns the stored settings. A string in place of a bool gets 400. The proxy
            // is left enabled, which is the value BackendTests expects.
            Assert.Contains("\"disableTwitchWSProxy\":true", App.Call("POST", "/api/userSettings", "{\"disableTwitchWSProxy\":true}").Body);
            Assert.Contains("\"disableTwitchWSProxy\":true", App.Call("GET", "/api/userSettings").Body);
            Assert.Equal(400, App.Call("POST", "/api/userSettings", "{\"disableTwitchWSProxy\":\"yes\"}").Status);
            App.Call("POST", "/api/userSettings", "{\"disableTwitchWSProxy\":false}");
            Assert.Contains("\"disableTwitchWSProxy\":false", App.Call("GET", "/api/userSettings").Body);

            Assert.Contains("\"minimizeToTray\":true", App.Call("POST", "/api/minimizeToTray", "{\"minimizeToTray\":true}").Body);
            Assert.Contains("\"minimizeToTray\":true", App.Call("GET", "/api/minimizeToTray").Body);
            // The program runs in this process, so the saved value can also be read straight from
            // Controllers.Settings.
            Assert.True(Controllers.Settings.MinimizeToTrayEnabled);
            // A body without minimizeToTray gets 400.
            Assert.Equal(400, App.Call("POST", "/api/minimizeToTray", "{}").Status);
            App.Call("POST", "/api/minimizeToTray", "{\"minimizeToTray\":false}");
            Assert.False(Controllers.Settings.MinimizeToTrayEnabled);

            Assert.Contains("\"success\":true", App.Call("GET", "/api/resetWidgetSettings").Body);
        }

        /// <summary>
        /// The userId is derived from the username, so alice becomes alice-id. The call returns the
        /// response body.
        /// </summary>
        private static string Post(string service, string messageId, string username, string text) =>
            App.Call("POST", "/api/messages", JsonSerializer.Serialize(new { service, messageId, userId = username + "-id", username, text }), token: "widget").Body;

        [Fact]
        public void ChatLogIsWrittenListedAndDeleted()
        {
            Thread.Sleep(1100); // log files are named by the second
            Assert.Contains("\"enabled\":true", App.Call("POST", "/api/messagesLogStart").Body);
            Assert.Contains("\"enabled\":true", App.Call("GET", "/api/messagesLogStatus").Body);
            // The newline in this text is logged as a space, so the line reads "alice: hello
            // there".
            Post("twitch", "m1", "alice", "hello\nthere");
            Post("kick", "m2", "bob", "hi");
            Assert.Contains("\"enabled\":false", App.Call("POST", "/api/messagesLogStop").Body);
            // This message is posted after logging stopped and must not appear in the file.
            Post("kick", "m3", "bob", "not logged");

            // logs[0] is the newest log, and its file sits in AppPaths.Logs.
            string name = App.Call("GET", "/api/messagesLog").Json.GetProperty("logs")[0].GetProperty("Name").GetString();
            string text = File.ReadAllText(Path.Combine(AppPaths.Logs, name));
            Assert.Contains("] [twitch] [", text);
            Assert.Contains("[user:alice-id] alice: hello there", text);
            Assert.Contains("bob: hi", text);
            Assert.DoesNotContain("not logged", text);

            Assert.Equal(200, App.Call("POST", "/api/messagesLogDelete?name=" + name).Status);
            Assert.False(File.Exists(Path.Combine(AppPaths.Logs, name)));
        }

        [Fact]
        public void ChatLogRules()
        {
            Thread.Sleep(1100);
            App.Call("POST", "/api/messagesLogStart");
            // A repeated messageId is logged only once. An empty messageId is never treated as a
            // repeat, so both "no id" lines are kept.
            Post("twitch", "same", "alice", "first");
            Post("twitch", "same", "alice", "again");
            Post("twitch", "", "alice", "no id");
            Post("twitch", "", "alice", "no id");
            string name = App.Call("GET", "/api/messagesLog").Json.GetProperty("logs")[0].GetProperty("Name").GetString();
            string text = File.ReadAllText(Path.Combine(AppPaths.Logs, name));
            Assert.Contains("first", text);
            Assert.DoesNotContain("again", text);
            Assert.Equal(2, text.Split('\n').Count(l => l.Contains("no id")));

            Thread.Sleep(1100);
            // 33 messages of 64 KiB make 2112 KiB, which is past 2 MiB, so the log rolls over. The
            // earlier file, now logs[1], exceeds 2097152 - 71680 = 2025472 bytes, and the new
            // logs[0] holds the continuation header.
            string big = new string('x', 64 * 1024);
            for (int i = 0; i < 33; i++) Post("kick", "big" + i, "bob", big);
            var logs = App.Call("GET", "/api/messagesLog").Json.GetProperty("logs").EnumerateArray().ToList();
            Assert.Equal(name, logs[1].GetProperty("Name").GetString());
            Assert.True(logs[1].GetProperty("Size").GetInt64() > 2 * 1024 * 1024 - 70 * 1024);
            Assert.Contains("=== Лог продолжен", File.ReadAllText(Path.Combine(AppPaths.Logs, logs[0].GetProperty("Name").GetString())));
            App.Call("POST", "/api/messagesLogStop");

            // Delete accepts only existing log files in the log folder. A parent path, config.ini
            // and a missing log all get 400, and the database file is still there afterwards.
            Assert.Equal(400, App.Call("POST", "/api/messagesLogDelete?name=../dorlenex.db").Status);
            Assert.Equal(400, App.Call("POST", "/api/messagesLogDelete?name=config.ini").Status);
            Assert.Equal(400, App.Call("POST", "/api/messagesLogDelete?name=missing.log").Status);
            Assert.Equal(400, App.Call("GET", "/api/messagesLogOpen?name=..%2Fconfig.ini").Status);
            Assert.True(File.Exists(Path.Combine(AppPaths.Root, "dorlenex.db")));
            // A body that is not valid JSON gets 400 on the widget's message endpoint.
            Assert.Equal(400, App.Call("POST", "/api/messages", "{oops", token: "widget").Status);
        }

        [Fact]
        public void AppLogHoldsTheStart()
        {
            // The log must record the start and the same port that App read from the form.
            string logs = App.Call("GET", "/api/log").Json.GetProperty("logs").GetString();
            Assert.Contains("Application started.", logs);
            Assert.Contains("Server started on port: " + App.Port, logs);
        }

        [Fact]
        public void FontsAreInstalledFamiliesSortedWithoutDuplicates()
        {
            // Fonts come back sorted case-insensitively, with no two names that differ only by
            // case.
            var fonts = App.Call("GET", "/api/fonts", token: "widget").Json.EnumerateArray().Select(f => f.GetString()).ToList();
            Assert.NotEmpty(fonts);
            Assert.Equal(fonts.OrderBy(f => f, StringComparer.OrdinalIgnoreCase), fonts);
            Assert.Equal(fonts.Count, fonts.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        }
    }
}
