/*
 * Runs the program and checks what it does at start and on exit. `Run` launches the built exe
 * under mono with its config folder pointed at a given directory. It then reads the child's
 * standard output until the port line appears, and the HTTP checks go to that port. The first test
 * starts the program twice on one folder: first it checks the written config and the refused
 * preflight, then, after adding a developer flag to the file, it checks that CORS is answered. The
 * exit test closes the in-process main window and checks through the API that a running stopwatch
 * was stopped with its elapsed time kept.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace dorlenex.Tests
{
    /// <summary>The program started as a user starts it: its exe under mono, in a data folder of its own.</summary>
    [Collection("A start")]
    public class StartTests
    {
        private static (Process process, int port) Run(string data)
        {
            // The exe path is quoted so a folder with spaces stays one argument, and stdout is
            // redirected so the port line can be read.
            var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dorlenex.exe")}\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
            // The child writes its config under this folder (the test reads
            // data/dorlenex/config.ini), so each run works on its own files.
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = data;
            // The update feed URL names a free port that nothing is started on here, so this copy
            // of the program gets no feed.
            info.EnvironmentVariables["SPARKLE_APPCAST_URL"] = $"http://localhost:{App.FreePort()}/appcast.xml";
            var process = Process.Start(info);
            var lines = new BlockingCollection<string>();
            // Output is drained on a background task because ReadLine blocks, and a full, unread
            // pipe could stall the child.
            Task.Run(() => { string line; while ((line = process.StandardOutput.ReadLine()) != null) lines.Add(line); });
            Match started = Match.Empty;
            // Each predicate call waits up to 100 ms for one line and keeps the latest regex match
            // in started, so a line such as "Server started on port: 8081" yields 8081.
            App.WaitFor(() => lines.TryTake(out string line, 100) && (started = Regex.Match(line, @"Server started on port: (\d+)")).Success, 30000);
            return (process, int.Parse(started.Groups[1].Value));
        }

        private static HttpResponseMessage Send(string method, int port, string token) =>
            App.Http.SendAsync(new HttpRequestMessage(new HttpMethod(method), $"http://localhost:{port}/api/version")
            { Headers = { { "Authorization", "Bearer " + token } } }).Result;

        [Fact]
        public void FirstRunWritesConfigWithThreeTokensAndDeveloperModeAddsCors()
        {
            // A new folder per run (the N format gives 32 hex digits) means no config.ini exists
            // yet, so the first-run path is taken.
            string data = Path.Combine(Path.GetTempPath(), "dorlenex-start-" + Guid.NewGuid().ToString("N"));
            string ini = Path.Combine(data, "dorlenex", "config.ini");
            var (process, port) = Run(data);
            // The file is read as soon as Run returns, so it must already exist by the time the
            // port line is printed.
            string config = File.ReadAllText(ini);
            string access = Regex.Match(config, @"^WebAccessToken=([0-9a-f]{32})$", RegexOptions.Multiline).Groups[1].Value;
            try
            {
                var tokens = Regex.Matches(config, @"^(WebAccessToken|WebWidgetToken|DatabaseToken)=([0-9a-f]{32})$", RegexOptions.Multiline)
                    .Cast<Match>().Select(m => m.Groups[2].Value).ToList();
                // Three distinct values mean one token per key, with none repeated.
                Assert.Equal(3, tokens.Distinct().Count());
                Assert.True(port >= 8081);
                Assert.Equal(200, (int)Send("GET", port, access).StatusCode);
                Assert.Equal(403, (int)Send("OPTIONS", port, "").StatusCode);
                Assert.False(Send("GET", port, access).Headers.Contains("Access-Control-Allow-Origin"));
            }
            finally { process.Kill(); process.WaitForExit(); }

            // Developer=1 is inserted only if the [Security] header is followed by a bare \n; with
            // other line endings the file is written back unchanged.
            File.WriteAllText(ini, config.Replace("[Security]\n", "[Security]\nDeveloper=1\n"));
            (process, port) = Run(data);
            try
            {
                var options = Send("OPTIONS", port, "");
                Assert.Equal(200, (int)options.StatusCode);
                Assert.Equal("*", options.Headers.GetValues("Access-Control-Allow-Origin").Single());
                // The token from the first run still works, so the restart on the same folder kept
                // the stored tokens.
                Assert.Equal(200, (int)Send("GET", port, access).StatusCode);
                // /api/log answers with JSON whose logs property is one string, and that string
                // must contain the developer-mode message.
                Assert.Contains("Entered developer mode.", JsonSerializer.Deserialize<JsonElement>(
                    App.Http.SendAsync(new HttpRequestMessage(HttpMethod.Get, $"http://localhost:{port}/api/log") { Headers = { { "Authorization", "Bearer " + access } } })
                    .Result.Content.ReadAsStringAsync().Result).GetProperty("logs").GetString());
            }
            finally { process.Kill(); process.WaitForExit(); }
        }
    }

    [Collection("Z exit")]
    public class ExitTests
    {
        [Fact]
        public void ClosingTheMainWindowPausesRunningStopwatches()
        {
            string id = ServerTests.Create("timerWidget");
            // The stopwatch started 5000 ms ago with 1000 ms already counted, so once stopped it
            // must hold at least 1000 + 5000 = 6000 ms.
            long startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 5000;
            Assert.Equal(200, App.Call("PUT", "/api/timerWidget",
                $"{{\"Id\":\"{id}\",\"Name\":\"t\",\"Type\":\"stopwatch\",\"Format\":\"hms\",\"IsRunning\":true,\"StartedAt\":{startedAt},\"AccumulatedMs\":1000}}").Status);

            App.Ui(() => App.MainForm.Close());
            JsonElement timer = default;
            // The settings are read with the widget token and read again until IsRunning turns
            // false; the last response is kept in timer.
            App.WaitFor(() => !(timer = App.Call("GET", "/api/timerWidgetSettings?id=" + id, token: "widget").Json).GetProperty("IsRunning").GetBoolean());
            Assert.True(timer.GetProperty("AccumulatedMs").GetInt64() >= 6000);
        }
    }
}
