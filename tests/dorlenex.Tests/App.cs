/*
 * Starts the program once for the whole test run and gives the tests ways to reach it. The lazy
 * Port is the trigger: its first read runs Start, which prepares a temporary data folder, launches
 * the backend process from the repository's stubs folder and waits for it, writes config.ini with
 * fresh tokens, copies the frontend pages, then runs Program.Main on its own thread and takes the
 * port from the main form. Call, MainForm and Ui all read Port, so any of them starts the program
 * first, while ToBackend does not. ByName orders the collections, which run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("dorlenex.Tests.ByName", "dorlenex.Tests")]

namespace dorlenex.Tests
{
    /// <summary>
    /// The program as a user runs it, once for the whole test run: Program.Main on its own UI
    /// thread with a fresh data folder (XDG_CONFIG_HOME), config.ini pointing it at the backend
    /// stand-in (started here) and the updater at a local feed. Tests call its HTTP API.
    /// </summary>
    public static class App
    {
        /// <summary>
        /// Located by walking up from the test binaries to the folder holding dorlenex.sln. If no
        /// ancestor has it, dir becomes null and the loop throws a NullReferenceException.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// One client serves both the program and the backend. Its default handler follows
        /// redirects, so a response's RequestMessage is the last request in the chain.
        /// </summary>
        public static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// The tokens and Backend stay null until Port has been read once, because only Start sets
        /// them.
        /// </summary>
        public static string AccessToken { get; private set; }
        public static string WidgetToken { get; private set; }
        public static string Backend { get; private set; }
        /// <summary>
        /// Lazy runs Start once even under concurrent reads. Lazy also caches an exception thrown
        /// by Start, so every later read of Port rethrows it instead of retrying.
        /// </summary>
        private static readonly Lazy<int> _port = new Lazy<int>(Start);
        public static int Port => _port.Value;
        /// <summary>
        /// The comparison makes Start run before Program.MainForm is read.
        /// </summary>
        public static Main MainForm => Port > 0 ? Program.MainForm : null;

        private static int Start()
        {
            string data = Path.Combine(Path.GetTempPath(), "dorlenex-tests-" + Guid.NewGuid().ToString("N"));
            // The program reads XDG_CONFIG_HOME in this same process, so its data and config.ini
            // go into the dorlenex subfolder of this fresh temporary folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", data);
            Directory.CreateDirectory(Path.Combine(data, "dorlenex"));
            Environment.SetEnvironmentVariable("SPARKLE_APPCAST_URL", UpdateFeed.Start());

            // The program maps backend errors by looking for their status code anywhere in the error text, URL included.
            int backendPort = FreePort();
            while (new[] { "400", "401", "403", "404", "413", "429", "502" }.Any(backendPort.ToString().Contains)) backendPort = FreePort();
            // The loop above redraws any port whose digits contain one of the listed codes. For
            // example, 40123 contains 401 and is replaced.
            Backend = "http://localhost:" + backendPort;
            // The backend gets its port and this test process's id as arguments. It is run from
            // the Debug net10.0 build output, so that project must be built first.
            Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(RepoRoot, "stubs", "backend", "bin", "Debug", "net10.0", "backend.dll")}\" {backendPort} {Process.GetCurrentProcess().Id}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Connection failures while the backend is still starting count as not ready. The poll
            // gives up with a TimeoutException after 30 seconds.
            WaitFor(() => { try { return Http.GetAsync(Backend + "/dashboard/").Result.IsSuccessStatusCode; } catch { return false; } }, 30000);

            AccessToken = Program.GenerateToken();
            WidgetToken = Program.GenerateToken();
            // This must be written before Main runs so the program starts with these tokens and
            // this backend URL.
            File.WriteAllText(Path.Combine(data, "dorlenex", "config.ini"),
                $"[Security]\nWebAccessToken={AccessToken}\nWebWidgetToken={WidgetToken}\nDatabaseToken={Program.GenerateToken()}\n[Server]\nBackendURL={Backend}\n");
            CopyFrontend(AppDomain.CurrentDomain.BaseDirectory);

            // Main is non-public, so it is invoked by reflection with no arguments. WinForms needs
            // an STA thread, and a background thread does not keep the test process alive.
            var ui = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            // A created handle is needed before Ui can Invoke on the form.
            WaitFor(() => Program.MainForm != null && Program.MainForm.IsHandleCreated, 30000);
            // The port comes from the private WebAppPath field, which is the address the program
            // serves on, and that port becomes App.Port.
            string webAppPath = (string)Field(Program.MainForm, "WebAppPath");
            return new Uri(webAppPath).Port;
        }

        /// <summary>
        /// Copies only the *.html pages and overwrites existing copies. The target is the dist
        /// folder under exeFolder, the same folder where ServerTests later writes app.js.
        /// </summary>
        public static void CopyFrontend(string exeFolder)
        {
            string dist = Path.Combine(exeFolder, "frontend", "dorlenex", "dist");
            Directory.CreateDirectory(dist);
            foreach (string page in Directory.GetFiles(Path.Combine(RepoRoot, "stubs", "frontend"), "*.html"))
                File.Copy(page, Path.Combine(dist, Path.GetFileName(page)), true);
        }

        /// <summary>
        /// For token, "access" sends AccessToken, "widget" sends WidgetToken, null sends no header,
        /// and any other text is sent as is, so "wrong" becomes "Bearer wrong". Every method except
        /// GET gets a JSON body, and an empty string stands in for a null body. The call blocks on
        /// the result.
        /// </summary>
        public static Response Call(string method, string path, string body = null, string token = "access")
        {
            var request = new HttpRequestMessage(new HttpMethod(method), $"http://localhost:{Port}{path}");
            if (token != null)
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + (token == "access" ? AccessToken : token == "widget" ? WidgetToken : token));
            if (method != "GET")
                request.Content = new StringContent(body ?? "", Encoding.UTF8, "application/json");
            using (var response = Http.SendAsync(request).Result)
                return new Response((int)response.StatusCode, response.Content.ReadAsStringAsync().Result, response);
        }

        /// <summary>
        /// Posts straight to the backend and skips the program. Tests use this to change backend
        /// state. It does not start the program, and Backend is null until Port has been read.
        /// </summary>
        public static Response ToBackend(string path, string json)
        {
            using (var response = Http.PostAsync(Backend + path, new StringContent(json, Encoding.UTF8, "application/json")).Result)
                return new Response((int)response.StatusCode, response.Content.ReadAsStringAsync().Result, response);
        }

        /// <summary>Links the program to a new backend account as a user does: login, the dashboard, back to auth.</summary>
        public static void SignIn()
        {
            var login = Call("GET", "/api/login");
            Assert.Equal(500, login.Status); // no browser opens under Mono: the program answers the dashboard URL
            // The client follows redirects, so the final URL's query shows whether linking ended
            // in appConnectionDone.
            using (var dashboard = Http.GetAsync(login.Body).Result)
                Assert.Contains("appConnectionDone=1", dashboard.RequestMessage.RequestUri.Query);
        }

        /// <summary>
        /// Invoke runs the delegate on the UI thread and blocks until it returns.
        /// </summary>
        public static T Ui<T>(Func<T> action) => (T)MainForm.Invoke(action);
        public static void Ui(Action action) => MainForm.Invoke(action);

        /// <summary>
        /// Finds non-public instance fields only. An unknown name gives a null FieldInfo and
        /// throws.
        /// </summary>
        public static object Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        /// <summary>
        /// The condition is checked before the clock, so a condition that is already true returns
        /// without sleeping. Otherwise it is polled every 50 ms until timeoutMs has passed.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("condition not met in time");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Port 0 lets the system choose a free loopback port. The listener is stopped at once so
        /// that the port is free for the caller.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "dorlenex.sln"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    public class Response
    {
        public int Status { get; }
        public string Body { get; }
        public HttpResponseMessage Message { get; }
        public Response(int status, string body, HttpResponseMessage message) { Status = status; Body = body; Message = message; }
        /// <summary>
        /// The body is parsed again on every read, and a body that is not JSON throws.
        /// </summary>
        public JsonElement Json => JsonSerializer.Deserialize<JsonElement>(Body);
    }

    /// <summary>Runs the test collections in the order of their names, so that "Z exit" closes the program last.</summary>
    public class ByName : ITestCollectionOrderer
    {
        /// <summary>
        /// Ordinal order puts "Backend" before "Server" and "Z exit" after both.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(System.Collections.Generic.IEnumerable<Xunit.Abstractions.ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
    }
}
