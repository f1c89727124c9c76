/*
 * STAND-IN for the WebView2 runtime (Microsoft.Web.WebView2.Core), used where the real browser
 * engine cannot run (Mono on Linux). It holds only the members the program uses. It runs no
 * script: Navigate raises NavigationStarting (a handler may cancel), fetches the page over HTTP,
 * takes Source and DocumentTitle (the page's <title>) from it and raises DocumentTitleChanged and
 * NavigationCompleted. There is no browser process, so BrowserProcessId is 0.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions { }

    public enum CoreWebView2BrowserProcessExitKind { Normal, Failed }

    public enum CoreWebView2WebErrorStatus { Unknown, ConnectionAborted, CannotConnect, OperationCanceled, ErrorHttpInvalidServerResponse }

    [Flags]
    public enum CoreWebView2PdfToolbarItems { None = 0, Save = 1, Print = 2, SaveAs = 4 }

    public class CoreWebView2BrowserProcessExitedEventArgs : EventArgs
    {
        public int BrowserProcessId { get; set; }
        public CoreWebView2BrowserProcessExitKind BrowserProcessExitKind { get; set; }
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
        public Exception InitializationException { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
        public int HttpStatusCode { get; set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public CoreWebView2PdfToolbarItems HiddenPdfToolbarItems { get; set; }
    }

    public class CoreWebView2Environment
    {
#pragma warning disable CS0067 // there is no browser process that could exit
        public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs> BrowserProcessExited;
#pragma warning restore CS0067

        public string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // browserExecutableFolder and options are ignored and no runtime is looked for, so
            // this never fails; the real CreateAsync throws when no WebView2 runtime can be found.
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private CancellationTokenSource _navigation;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
#pragma warning disable CS0067 // raised by pages' scripts and menus, which the stand-in does not run
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
#pragma warning restore CS0067

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public uint BrowserProcessId => 0;
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public List<string> DocumentCreatedScripts { get; } = new List<string>();
        public List<string> ExecutedScripts { get; } = new List<string>();

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            DocumentCreatedScripts.Add(javaScript);
            return Task.FromResult(Guid.NewGuid().ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            ExecutedScripts.Add(javaScript);
            // Scripts are only recorded, never run, so every call gives the JSON text null, which
            // WebView2 returns only for a script whose result is null or undefined.
            return Task.FromResult("null");
        }

        public void Stop()
        {
            _navigation?.Cancel();
        }

        public async void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;

            Stop();
            var navigation = _navigation = new CancellationTokenSource();
            var completed = new CoreWebView2NavigationCompletedEventArgs();
            string title = DocumentTitle;
            try
            {
                using (var response = await Http.GetAsync(uri, navigation.Token))
                {
                    string body = await response.Content.ReadAsStringAsync();
                    completed.HttpStatusCode = (int)response.StatusCode;
                    completed.IsSuccess = response.IsSuccessStatusCode;
                    completed.WebErrorStatus = response.IsSuccessStatusCode ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse;
                    Match match = Regex.Match(body, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    title = match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value.Trim()) : "";
                }
            }
            catch (Exception) when (navigation.IsCancellationRequested)
            {
                // A cancelled navigation, whether through Stop or a newer Navigate, raises no
                // NavigationCompleted in this stub, while WebView2 reports it with IsSuccess false
                // and WebErrorStatus OperationCanceled.
                return;
            }
            catch (Exception)
            {
                completed.WebErrorStatus = CoreWebView2WebErrorStatus.CannotConnect;
            }

            Source = uri;
            if (title != DocumentTitle)
            {
                DocumentTitle = title;
                DocumentTitleChanged?.Invoke(this, null);
            }
            NavigationCompleted?.Invoke(this, completed);
        }
    }
}
