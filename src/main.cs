/*
 * Starts a desktop shell that shows a locally served web frontend inside a WebView2 window.
 * Program.Main allows only one instance per session through a named mutex, writes an INI file with
 * random tokens on first run, checks the tokens, starts Server and then runs the Main form with
 * the access token and the server's port. Main creates one WebView2 environment, puts the token
 * into each document as window.accessToken, lets navigation only stay under the frontend base
 * address, and moves a startup progress bar toward targets that each stage raises. After 60
 * seconds minimized the WebView2 control is disposed, and it is rebuilt at the last URL when the
 * window is restored. Closing stops the timers and the tray icon, disposes the control and kills
 * the browser process by its saved PID; the isClosing, webViewDisposed and webViewDestroyed flags
 * make most late callbacks return early.
 */
using LiteDB;
using LiteDB.Engine;
using Microsoft.Extensions.Configuration;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using NetSparkleUpdater;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace dorlenex
{
    /// <summary>
    /// Window that hosts the frontend, drives the startup progress bar, optionally hides to the
    /// tray, and drops the WebView2 control during a long minimize to rebuild it on restore.
    /// </summary>
    public class Main : Form
    {
        /// <summary>
        /// Passed through JsonSerializer and injected as window.accessToken into each new document;
        /// null is turned into an empty string first.
        /// </summary>
        private readonly string WebAppToken;
        /// <summary>
        /// When true, dev tools stay enabled and the keyboard-blocking script and the context-menu
        /// suppression are not installed.
        /// </summary>
        private readonly bool IsDevMode = false;

        /// <summary>
        /// Created once in Main_Load with AppPaths.WebView2Folder as the user data folder, and
        /// reused by RestoreWebView so a rebuilt control uses the same folder.
        /// </summary>
        private CoreWebView2Environment webViewEnvironment;
        /// <summary>
        /// Set first thing in Main_FormClosing; handlers and timer ticks check it so work that
        /// arrives during teardown does nothing.
        /// </summary>
        private bool isClosing = false;
        /// <summary>
        /// Set only by CleanupWebView2 and never cleared, unlike webViewDestroyed, which a restore
        /// clears.
        /// </summary>
        private bool webViewDisposed = false;

        /// <summary>
        /// Refreshed after each successful initialization and read by KillWebView2Process; while it
        /// is still 0 no kill is attempted.
        /// </summary>
        private int webViewBrowserPid;

        /// <summary>
        /// Replaced in the constructor. It is also the prefix that appWebView_NavigationStarting
        /// requires of every navigation.
        /// </summary>
        private string WebAppPath = "http://localhost:8081/";
        private Timer progressTimer;
        /// <summary>
        /// Ceiling the progress bar climbs toward; each stage raises it: 50 at start, 70 before
        /// initialization, 95 after initialization, 100 after a successful navigation.
        /// </summary>
        private int progressTargetValue = 50;

        private Timer minimizeTimer;
        /// <summary>
        /// Recorded when the window first becomes minimized; MinimizeTimer_Tick measures the
        /// minimized time from it.
        /// </summary>
        private DateTime minimizedTime;
        private bool isMinimized = false;
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        private bool isHiddenToTray = false;
        /// <summary>
        /// True while the control is disposed because of a long minimize; RestoreWebView clears it
        /// and CleanupWebView2 resets it.
        /// </summary>
        private bool webViewDestroyed = false;
        /// <summary>
        /// The CoreWebView2.Source saved by DestroyWebView, so RestoreWebView can return to the
        /// same page instead of the start address.
        /// </summary>
        private string lastNavigatedUrl = null;

        /// <summary>
        /// Listens for keydown in the capture phase (the final true). It cancels Ctrl or Meta
        /// combined with P, S, U, F, H, G or J, Ctrl+Shift+I, and F12, by calling preventDefault
        /// and stopPropagation.
        /// </summary>
        private string specialActionPreventionJS = @"document.addEventListener(""keydown"",(function(e){var t=function(){return e.preventDefault(),e.stopPropagation(),!1};if(e.ctrlKey||e.metaKey){if(-1!==[""p"",""s"",""u"",""f"",""h"",""g"",""j""].indexOf(e.key.toLowerCase()))return t();if(e.shiftKey&&(""i""===e.key.toLowerCase()||""j""===e.key.toLowerCase()))return t()}if(""F12""===e.key)return t()}),!0)";
        /// <summary>
        /// Update checker created in the constructor; it runs its own check loop for as long as the
        /// process lives.
        /// </summary>
        private SparkleUpdater _sparkle;

        private System.ComponentModel.IContainer components = null;
        private Microsoft.Web.WebView2.WinForms.WebView2 appWebView;
        private ProgressBar startupProgressBar;
        private Label dorlenexVersionLabel;

        /// <summary>
        /// Sets up the updater, picks the frontend address, stores the token and dev flag, builds
        /// the controls, and wires the form events. The WebView2 itself is started later in
        /// Main_Load.
        /// </summary>
        public Main(string webAccessToken, int webServerPort, bool devMode, string customFrontendURL)
        {
            Icon = Properties.Resources.icon;

            // Setup software updater within our application instance. It will periodically check for and notify us of software updates.
            _sparkle = new SparkleUpdater(
                "https://updates.example/dashboard/appcast.xml",
                new NetSparkleUpdater.SignatureVerifiers.Ed25519Checker(NetSparkleUpdater.Enums.SecurityMode.OnlyVerifySoftwareDownloads, "v7lEqtfbFgXysQOQgtJNkQv3/JzzTUY9W/SFgHG+UN8=")
            )
            {
                UIFactory = new RussianUIFactory(Properties.Resources.icon),
                RelaunchAfterUpdate = false,
                CustomInstallerArguments = "/S",
            };
            // Signatures are checked for downloaded installers only. The installer gets the "/S"
            // argument, the app is not relaunched afterward, and checks repeat every seven days.
            _sparkle.StartLoop(true, true, TimeSpan.FromDays(7));

            WebAppPath = string.Format("http://localhost:{0}/", webServerPort);

            if (!String.IsNullOrWhiteSpace(customFrontendURL))
            {
                if (customFrontendURL.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    WebAppPath = customFrontendURL;
                }
            }

            WebAppToken = webAccessToken;
            IsDevMode = devMode;

            // Must run before the lines below, which touch appWebView and the version label that
            // it creates.
            InitializeComponent();

            // Set black background color to prevent white flash
            this.BackColor = System.Drawing.Color.FromArgb(13, 13, 18);
            appWebView.BackColor = System.Drawing.Color.FromArgb(13, 13, 18);
            appWebView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(13, 13, 18);

            // Set version label based on assembly version
            var version = System.Reflection.Assembly.GetExecutingAssembly()
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";

            // Uses the informational version attribute and falls back to "0.0.0" when the assembly
            // has none.
            dorlenexVersionLabel.Text = "dorlenex " + version;

            progressTimer = new Timer();
            // A 50 ms tick gives about 20 progress updates per second; see ProgressTimer_Tick for
            // the step size.
            progressTimer.Interval = 50;
            progressTimer.Tick += ProgressTimer_Tick;

            // The 60-second limit is checked only on ticks, so the control is actually destroyed
            // between 60 and 65 seconds after minimizing.
            minimizeTimer = new Timer();
            minimizeTimer.Interval = 5000; // Check every 5 seconds
            minimizeTimer.Tick += MinimizeTimer_Tick;

            // Events are wired last, so no handler can fire before the timers and controls above
            // exist.
            Load += Main_Load;
            Resize += Main_Resize;
            FormClosing += Main_FormClosing;
            FormClosed += Main_FormClosed;
        }

        /// <summary>
        /// Async void startup. It starts the bar at 10, creates the environment, subscribes the
        /// control events, waits for the core, and then injects scripts and navigates. Any await
        /// can resume after the window has started closing, so the flags are checked again
        /// afterward, and disposal exceptions are swallowed.
        /// </summary>
        private async void Main_Load(object sender, EventArgs e)
        {
            try
            {
                if (isClosing || webViewDisposed)
                    return;

                startupProgressBar.Value = 10;
                progressTargetValue = 50;
                progressTimer.Start();

                // A null browser executable folder means the installed WebView2 runtime is used.
                webViewEnvironment = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebView2Folder);
                webViewEnvironment.BrowserProcessExited += WebViewEnvironment_BrowserProcessExited;

                // Subscribe to events before initialization
                appWebView.CoreWebView2InitializationCompleted += appWebView_CoreWebView2InitializationCompleted;
                appWebView.NavigationStarting += appWebView_NavigationStarting;
                appWebView.NavigationCompleted += appWebView_NavigationCompleted;

                progressTargetValue = 70;
                await appWebView.EnsureCoreWebView2Async(webViewEnvironment);

                // EnsureCoreWebView2Async may finish after a close began or after initialization
                // failed; in either case nothing more is set up.
                if (isClosing || webViewDisposed || appWebView == null || appWebView.CoreWebView2 == null)
                    return;

                // BrowserProcessId is unsigned in the API and is cast to int for storage and for
                // Process.GetProcessById.
                webViewBrowserPid = (int)appWebView.CoreWebView2.BrowserProcessId;
                Console.WriteLine($"WebView2 browser PID: {webViewBrowserPid}");

                // Safely serialize the token for JavaScript injection to prevent injection attacks
                string safeTokenJson = JsonSerializer.Serialize(WebAppToken ?? string.Empty);
                // Registered before Navigate, so it runs in each new document (reloads included)
                // before the page's own scripts. A token abc becomes window.accessToken = "abc";.
                await appWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync($"window.accessToken = {safeTokenJson};");

                if (!IsDevMode)
                {
                    await appWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(specialActionPreventionJS);
                }

                // This navigation also passes through appWebView_NavigationStarting, and
                // WebAppPath matches its own prefix.
                appWebView.CoreWebView2.Navigate(WebAppPath);
            }
            catch (ObjectDisposedException)
            {
                // Form was disposed during async operation, silently ignore
            }
            catch (Exception ex)
            {
                Console.WriteLine($"WebView2 initialization error: {ex}");
            }
        }

        /// <summary>
        /// Raised by EnsureCoreWebView2Async in both Main_Load and RestoreWebView. It applies
        /// settings to the new CoreWebView2 and moves the bar target to 95. On failure it only
        /// logs, so the bar stays short of 100.
        /// </summary>
        private void appWebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                if (isClosing || webViewDisposed)
                    return;

                if (!e.IsSuccess || appWebView == null || appWebView.CoreWebView2 == null)
                {
                    Console.WriteLine($"WebView2 initialization failed: {e.InitializationException}");
                    return;
                }

                progressTargetValue = 95;

                appWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                appWebView.CoreWebView2.Settings.AreDevToolsEnabled = IsDevMode;
                appWebView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                appWebView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;

                // Each of these two settings is in its own try, so a failure on either does not
                // skip the context-menu hookup below.
                try { appWebView.CoreWebView2.Settings.IsPinchZoomEnabled = false; } catch { }
                try { appWebView.CoreWebView2.Settings.HiddenPdfToolbarItems = CoreWebView2PdfToolbarItems.Print | CoreWebView2PdfToolbarItems.Save | CoreWebView2PdfToolbarItems.SaveAs; } catch { }

                if (!IsDevMode)
                {
                    // The handler is attached to this CoreWebView2 instance; a rebuilt control
                    // gets a new instance, so this runs again on each initialization.
                    appWebView.CoreWebView2.ContextMenuRequested += appWebView_ContextMenuRequested;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"WebView2 settings error: {ex}");
            }
        }

        private void appWebView_ContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            // Marking the request handled without adding a menu means no context menu is shown.
            e.Handled = true;
        }

        private void appWebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                if (isClosing || webViewDisposed)
                {
                    e.Cancel = true;
                    return;
                }

                if (!e.Uri.StartsWith(WebAppPath, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("Navigation blocked: " + e.Uri);
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"NavigationStarting error: {ex}");
                e.Cancel = true;
            }
        }

        /// <summary>
        /// A successful navigation moves the target to 100, which lets ProgressTimer_Tick finish
        /// and hide the bar. A failed one only logs, so the target stays where it was and the bar
        /// stays visible.
        /// </summary>
        private void appWebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                if (isClosing || webViewDisposed || appWebView == null || appWebView.CoreWebView2 == null)
                    return;

                if (!e.IsSuccess)
                {
                    Console.WriteLine($"Navigation failed with error code: {e.WebErrorStatus}");
                    return;
                }

                // Let the progress bar run to completion
                if (startupProgressBar != null)
                {
                    progressTargetValue = 100;
                }
            }
            catch (ObjectDisposedException)
            {
                // Form was disposed during async operation, silently ignore
            }
            catch (Exception ex)
            {
                Console.WriteLine($"NavigationCompleted error: {ex}");
            }
        }

        /// <summary>
        /// Moves the bar toward progressTargetValue: in steps of a fifth of the gap while the gap
        /// is over 20, then 1 per tick, capped at the target. For example, from 10 toward 50 the
        /// value goes 18, 24, 29, 33, then 34, 35 and so on.
        /// </summary>
        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (isClosing || webViewDisposed || startupProgressBar == null)
                {
                    progressTimer?.Stop();
                    return;
                }

                if (startupProgressBar.Value < progressTargetValue)
                {
                    int difference = progressTargetValue - startupProgressBar.Value;
                    int incrementStep;

                    if (difference > 20) incrementStep = Math.Max(1, difference / 5);
                    else incrementStep = 1;

                    startupProgressBar.Value = Math.Min(startupProgressBar.Value + incrementStep, progressTargetValue);
                }

                // This is the only place that hides the bar and the version label, and it happens
                // only after a successful navigation has allowed 100.
                if (startupProgressBar.Value >= 100)
                {
                    progressTimer.Stop();
                    startupProgressBar.Visible = false;
                    dorlenexVersionLabel.Hide();
                }
            }
            catch (ObjectDisposedException)
            {
                progressTimer?.Stop();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Progress timer error: {ex}");
                progressTimer?.Stop();
            }
        }

        /// <summary>
        /// On the first minimize it records the time and starts the poll timer, and it hides to the
        /// tray if the setting allows. Any non-minimized resize after a minimize undoes all of that
        /// and rebuilds the control if it was destroyed.
        /// </summary>
        private void Main_Resize(object sender, EventArgs e)
        {
            if (isClosing)
                return;

            if (WindowState == FormWindowState.Minimized)
            {
                if (!isMinimized)
                {
                    isMinimized = true;
                    minimizedTime = DateTime.Now;
                    minimizeTimer.Start();
                    Console.WriteLine("Form minimized, starting timer...");
                }

                // The setting is read at each minimize, so a change takes effect the next time the
                // window is minimized.
                if (Controllers.Settings.MinimizeToTrayEnabled && !isHiddenToTray)
                {
                    isHiddenToTray = true;
                    EnsureTrayIcon();
                    trayIcon.Visible = true;
                    this.Hide();
                    Console.WriteLine("Hidden to tray.");
                }
            }
            else
            {
                // Guarded by isMinimized, so ordinary resizes or maximizes of a visible window do
                // not reset the timer or trigger a restore.
                if (isMinimized)
                {
                    isMinimized = false;
                    minimizeTimer.Stop();
                    Console.WriteLine("Form restored, stopping timer.");

                    isHiddenToTray = false;
                    if (trayIcon != null)
                        trayIcon.Visible = false;

                    if (webViewDestroyed)
                    {
                        RestoreWebView();
                    }
                }
            }
        }

        /// <summary>
        /// Creates the tray icon and its menu only once; they are reused across minimizes and
        /// disposed in Main_FormClosing.
        /// </summary>
        private void EnsureTrayIcon()
        {
            if (trayIcon != null)
                return;

            trayMenu = new ContextMenuStrip();
            // The first item brings the window back; the second closes the application through
            // ExitFromTray.
            trayMenu.Items.Add("Отобразить", null, (s, e) => ShowFromTray());
            trayMenu.Items.Add("Выйти", null, (s, e) => ExitFromTray());

            trayIcon = new NotifyIcon()
            {
                Icon = Properties.Resources.icon,
                Text = "dorlenex",
                ContextMenuStrip = trayMenu,
                Visible = false
            };

            trayIcon.MouseClick += TrayIcon_MouseClick;
        }

        private void TrayIcon_MouseClick(object sender, MouseEventArgs e)
        {
            // Only a left click restores; a right click opens the attached ContextMenuStrip.
            if (e.Button == MouseButtons.Left)
            {
                ShowFromTray();
            }
        }

        /// <summary>
        /// Setting WindowState to Normal raises Resize, and that is what clears isMinimized, stops
        /// the poll timer and calls RestoreWebView if the control was destroyed.
        /// </summary>
        private void ShowFromTray()
        {
            if (isClosing)
                return;

            isHiddenToTray = false;
            if (trayIcon != null)
                trayIcon.Visible = false;

            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        /// <summary>
        /// Close runs the full Main_FormClosing and Main_FormClosed teardown, even while the window
        /// is hidden.
        /// </summary>
        private void ExitFromTray()
        {
            if (trayIcon != null)
                trayIcon.Visible = false;

            Close();
        }

        /// <summary>
        /// Polls every 5 s while minimized. For example, minimized at 12:00:00, the tick at
        /// 12:01:00 finds 60 s elapsed and destroys the control. It stops itself if the window was
        /// restored, is closing, or the control is already gone.
        /// </summary>
        private void MinimizeTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (!isMinimized || isClosing || webViewDestroyed)
                {
                    minimizeTimer.Stop();
                    return;
                }

                if ((DateTime.Now - minimizedTime).TotalSeconds >= 60)
                {
                    minimizeTimer.Stop();
                    Console.WriteLine("Form minimized for 1 minute, destroying WebView2...");
                    DestroyWebView();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"MinimizeTimer error: {ex}");
                minimizeTimer.Stop();
            }
        }

        /// <summary>
        /// Saves the current URL, detaches the handlers, stops loading and disposes the control. It
        /// keeps webViewEnvironment so RestoreWebView can build a new control on it, and it does
        /// nothing if already destroyed or closing.
        /// </summary>
        private void DestroyWebView()
        {
            if (webViewDestroyed || isClosing)
                return;

            try
            {
                // Save current URL before destroying
                if (appWebView != null && appWebView.CoreWebView2 != null)
                {
                    lastNavigatedUrl = appWebView.CoreWebView2.Source;
                    Console.WriteLine($"Saving current URL: {lastNavigatedUrl}");
                }

                // Unsubscribe from events
                if (appWebView != null)
                {
                    try
                    {
                        appWebView.NavigationCompleted -= appWebView_NavigationCompleted;
                        appWebView.NavigationStarting -= appWebView_NavigationStarting;
                        appWebView.CoreWebView2InitializationCompleted -= appWebView_CoreWebView2InitializationCompleted;
                    }
                    catch { }

                    if (appWebView.CoreWebView2 != null)
                    {
                        try
                        {
                            if (!IsDevMode)
                            {
                                appWebView.CoreWebView2.ContextMenuRequested -= appWebView_ContextMenuRequested;
                            }
                            appWebView.CoreWebView2.Stop();
                        }
                        catch { }
                    }

                    try
                    {
                        appWebView.Dispose();
                        appWebView = null;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"WebView2 Dispose error during destroy: {ex}");
                    }
                }

                // Set even when Dispose threw above, since that exception is caught inside; a
                // later restore then creates a new control.
                webViewDestroyed = true;
                Console.WriteLine("WebView2 destroyed successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"DestroyWebView error: {ex}");
            }
        }

        /// <summary>
        /// Mirrors Main_Load but reuses the saved environment and navigates to lastNavigatedUrl
        /// when one was saved. The bar restarts from 10, and the saved URL still passes through the
        /// prefix check in appWebView_NavigationStarting.
        /// </summary>
        private async void RestoreWebView()
        {
            if (!webViewDestroyed || isClosing)
                return;

            try
            {
                Console.WriteLine("Restoring WebView2...");

                // Recreate WebView2 control
                appWebView = new Microsoft.Web.WebView2.WinForms.WebView2();
                // Cleared at once, so a restore that comes again while this one awaits adds no second control
                webViewDestroyed = false;
                appWebView.Dock = DockStyle.Fill;
                appWebView.BackColor = System.Drawing.Color.FromArgb(13, 13, 18);
                appWebView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(13, 13, 18);

                // Ensure proper z-order: add WebView2 first, then progress bar on top
                this.Controls.Add(appWebView);
                // Controls added later start at the back of the z-order, so the new control is
                // brought forward first and the bar is raised above it next.
                appWebView.BringToFront();

                // Ensure progress bar is on top of WebView2
                if (startupProgressBar != null)
                {
                    startupProgressBar.BringToFront();
                    startupProgressBar.Value = 10;
                    startupProgressBar.Visible = true;
                    progressTargetValue = 50;
                    progressTimer.Start();
                }

                // Subscribe to events before initialization
                appWebView.CoreWebView2InitializationCompleted += appWebView_CoreWebView2InitializationCompleted;
                appWebView.NavigationStarting += appWebView_NavigationStarting;
                appWebView.NavigationCompleted += appWebView_NavigationCompleted;

                progressTargetValue = 70;
                await appWebView.EnsureCoreWebView2Async(webViewEnvironment);

                // The window may have started closing while initialization was awaited, so nothing
                // more is done then.
                if (isClosing || appWebView == null || appWebView.CoreWebView2 == null)
                    return;

                webViewBrowserPid = (int)appWebView.CoreWebView2.BrowserProcessId;
                Console.WriteLine($"Restored WebView2 browser PID: {webViewBrowserPid}");

                // Safely serialize the token for JavaScript injection to prevent injection attacks
                string safeTokenJson = JsonSerializer.Serialize(WebAppToken ?? string.Empty);
                await appWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync($"window.accessToken = {safeTokenJson};");

                if (!IsDevMode)
                {
                    await appWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(specialActionPreventionJS);
                }

                // Navigate to saved URL or default
                string urlToNavigate = string.IsNullOrEmpty(lastNavigatedUrl) ? WebAppPath : lastNavigatedUrl;
                appWebView.CoreWebView2.Navigate(urlToNavigate);

                Console.WriteLine("WebView2 restored and navigated to: " + urlToNavigate);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"RestoreWebView error: {ex}");
            }
        }

        /// <summary>
        /// Never sets e.Cancel, so closing always goes ahead. isClosing is set before anything else
        /// so that ticks and callbacks arriving during teardown exit early; the timers and tray
        /// objects are disposed and set to null.
        /// </summary>
        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            isClosing = true;

            // Stop timers first
            if (minimizeTimer != null)
            {
                minimizeTimer.Stop();
                minimizeTimer.Dispose();
                minimizeTimer = null;
            }

            if (progressTimer != null)
            {
                progressTimer.Stop();
                progressTimer.Dispose();
                progressTimer = null;
            }

            // Dispose tray icon
            if (trayIcon != null)
            {
                trayIcon.MouseClick -= TrayIcon_MouseClick;
                trayIcon.Visible = false;
                trayIcon.Dispose();
                trayIcon = null;
            }

            if (trayMenu != null)
            {
                trayMenu.Dispose();
                trayMenu = null;
            }

            // Stop navigation immediately
            try
            {
                if (appWebView != null && appWebView.CoreWebView2 != null)
                {
                    appWebView.CoreWebView2.Stop();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"FormClosing WebView2 stop error: {ex}");
            }
        }

        /// <summary>
        /// The PID saved earlier is still usable here even though CleanupWebView2 has set
        /// appWebView to null.
        /// </summary>
        private void Main_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Dispose WebView2 first to save window state
            CleanupWebView2();

            // Force kill WebView2 browser process
            KillWebView2Process();
        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process has that ID. The process-name
        /// check keeps a reused PID from killing an unrelated program, and the wait is limited to 2
        /// seconds.
        /// </summary>
        private void KillWebView2Process()
        {
            if (webViewBrowserPid <= 0)
                return;

            try
            {
                var process = Process.GetProcessById(webViewBrowserPid);
                if (process != null && !process.HasExited && process.ProcessName.Contains("msedgewebview2"))
                {
                    Console.WriteLine($"Force killing WebView2 process: PID={webViewBrowserPid}");
                    process.Kill();
                    process.WaitForExit(2000);
                }
            }
            catch (ArgumentException)
            {
                // Process already exited
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to kill WebView2 process: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs once, guarded by webViewDisposed. Clearing webViewDestroyed stops RestoreWebView
        /// from acting afterward. If the control was already destroyed (appWebView null), only the
        /// environment handler is detached and the reference dropped.
        /// </summary>
        private void CleanupWebView2()
        {
            if (webViewDisposed)
                return;

            webViewDisposed = true;
            webViewDestroyed = false;

            try
            {
                if (appWebView != null)
                {
                    // Unsubscribe from events
                    try
                    {
                        appWebView.NavigationCompleted -= appWebView_NavigationCompleted;
                        appWebView.NavigationStarting -= appWebView_NavigationStarting;
                        appWebView.CoreWebView2InitializationCompleted -= appWebView_CoreWebView2InitializationCompleted;
                    }
                    catch { }

                    if (appWebView.CoreWebView2 != null)
                    {
                        try
                        {
                            if (!IsDevMode)
                            {
                                appWebView.CoreWebView2.ContextMenuRequested -= appWebView_ContextMenuRequested;
                            }
                        }
                        catch { }

                        // Stop any ongoing navigation
                        try
                        {
                            appWebView.CoreWebView2.Stop();
                        }
                        catch { }
                    }

                    // Dispose WebView2 control (this will save window state)
                    try
                    {
                        appWebView.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"WebView2 Dispose error: {ex}");
                    }

                    appWebView = null;
                }

                // Unsubscribe from environment events
                if (webViewEnvironment != null)
                {
                    try
                    {
                        webViewEnvironment.BrowserProcessExited -= WebViewEnvironment_BrowserProcessExited;
                    }
                    catch { }

                    webViewEnvironment = null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"WebView2 cleanup failed: {ex}");
            }
        }

        private void WebViewEnvironment_BrowserProcessExited(object sender, CoreWebView2BrowserProcessExitedEventArgs e)
        {
            // Only logs; the exit does not trigger a restart or any state change.
            Console.WriteLine($"WebView2 browser exited. PID={e.BrowserProcessId}, Kind={e.BrowserProcessExitKind}");
        }

        /// <summary>
        /// After a normal close, appWebView is already null here, so only the designer components
        /// are disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (appWebView != null)
                {
                    appWebView.Dispose();
                    appWebView = null;
                }

                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the controls. The label and bar are added before the docked WebView2, so they
        /// sit in front of it. The background colors set here are overwritten in the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.appWebView = new Microsoft.Web.WebView2.WinForms.WebView2();
            this.startupProgressBar = new System.Windows.Forms.ProgressBar();
            this.dorlenexVersionLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.appWebView)).BeginInit();
            this.SuspendLayout();
            // 
            // appWebView
            // 
            this.appWebView.AllowExternalDrop = true;
            this.appWebView.BackColor = System.Drawing.SystemColors.Control;
            this.appWebView.CreationProperties = null;
            this.appWebView.DefaultBackgroundColor = System.Drawing.Color.White;
            this.appWebView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.appWebView.Location = new System.Drawing.Point(0, 0);
            this.appWebView.Name = "appWebView";
            this.appWebView.Size = new System.Drawing.Size(484, 661);
            this.appWebView.TabIndex = 0;
            this.appWebView.ZoomFactor = 1D;
            // 
            // startupProgressBar
            // 
            this.startupProgressBar.Location = new System.Drawing.Point(10, 10);
            this.startupProgressBar.Name = "startupProgressBar";
            this.startupProgressBar.Size = new System.Drawing.Size(462, 30);
            this.startupProgressBar.TabIndex = 1;
            // 
            // dorlenexVersionLabel
            // 
            this.dorlenexVersionLabel.AutoSize = true;
            this.dorlenexVersionLabel.BackColor = System.Drawing.Color.Transparent;
            this.dorlenexVersionLabel.ForeColor = System.Drawing.SystemColors.ButtonFace;
            this.dorlenexVersionLabel.Location = new System.Drawing.Point(12, 43);
            this.dorlenexVersionLabel.Name = "dorlenexVersionLabel";
            this.dorlenexVersionLabel.Size = new System.Drawing.Size(45, 13);
            this.dorlenexVersionLabel.TabIndex = 2;
            this.dorlenexVersionLabel.Text = "dorlenex";
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(484, 661);
            this.Controls.Add(this.dorlenexVersionLabel);
            this.Controls.Add(this.startupProgressBar);
            this.Controls.Add(this.appWebView);
            this.MinimumSize = new System.Drawing.Size(500, 700);
            this.Name = "Main";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "dorlenex";
            ((System.ComponentModel.ISupportInitialize)(this.appWebView)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }

    /// <summary>
    /// Entry point: enforces a single instance, prepares the INI configuration, starts Server, then
    /// runs Main until the window closes.
    /// </summary>
    static class Program
    {
        // Holds the global mutex so the second instance can detect it.
        private static Mutex _singleInstanceMutex;

        // Property to reference the main form in the application.
        public static Main MainForm { get; private set; }

        // Helper to get a token
        internal static string GenerateToken()
        {
            // Generate a secure token
            int tokenLength = 16;
            // Builds 16 random bytes as 32 lowercase hex characters; for example, byte 0x0A
            // becomes "0a".
            using (var rng = new RNGCryptoServiceProvider())
            {
                byte[] tokenBuffer = new byte[tokenLength];
                rng.GetBytes(tokenBuffer);
                var sb = new StringBuilder(tokenLength * 2);
                foreach (byte b in tokenBuffer)
                    sb.AppendFormat("{0:x2}", b);
                return sb.ToString();
            }
        }

        [STAThread]
        static void Main()
        {
            // Ensure only a single instance runs
            bool isNewInstance;
            // The name is scoped to the current session by "Local\". If the mutex already exists,
            // isNewInstance is false and this process only shows a message and returns.
            _singleInstanceMutex = new Mutex(true, @"Local\dorlenex_single_instance", out isNewInstance);
            if (!isNewInstance)
            {
                MessageBox.Show("У вас уже открыта копия dorlenex. Закройте предыдущую копию для открытия новой.", "Не удалось запустить dorlenex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Console.WriteLine("Starting dorlenex...");
            Services.LogService.Write("Application started.");
            Services.LogService.Write("Data root: " + AppPaths.Root);
            Services.LogService.Write("Config: " + AppPaths.ConfigIni);
            Services.LogService.Write("Database: " + AppPaths.Database);
            Services.LogService.Write("WebView2 folder: " + AppPaths.WebView2Folder);
            Services.LogService.Write("Logs folder: " + AppPaths.Logs);

            // Create a default INI file if it doesn't exist
            string iniPath = AppPaths.ConfigIni;
            // Written only when the file is missing and never regenerated, so a file that lacks a
            // token makes the checks below throw. The 1024 blank lines push the Security section
            // far below the notice.
            if (!File.Exists(iniPath))
            {
                File.WriteAllText(iniPath,
                    "[Notice]\n" +
                    "Important=DO NOT SHARE THIS FILE WITH ANYBODY! DO NOT SHOW ON YOUR LIVESTREAM!\n" +
                    new String('\n', 1024) +
                    "[Security]\n" +
                    $"WebAccessToken={GenerateToken()}\n" +
                    $"WebWidgetToken={GenerateToken()}\n" +
                    $"DatabaseToken={GenerateToken()}\n" +
                    "[Info]\n" +
                    $"ConfigVersion=1\n" +
                    $"FirstRun={DateTime.UtcNow:O}\n" +
                    $"ExePath={AppDomain.CurrentDomain.BaseDirectory}"
                );
                Services.LogService.Write("Created INI configuration file.");
            }

            // Read the INI configuration file
            IConfigurationBuilder builder = new ConfigurationBuilder()
                .AddIniFile(iniPath);
            // The configuration is read once, so edits to the INI take effect only on the next
            // start.
            IConfigurationRoot configuration = builder.Build();

            var securityConfig = configuration.GetSection("Security");
            // Any missing or empty token throws here, before the server or UI starts, and ends
            // startup.
            if (string.IsNullOrEmpty(securityConfig["WebAccessToken"]))
                throw new Exception("WebAccessToken is missing in config.ini");
            if (string.IsNullOrEmpty(securityConfig["WebWidgetToken"]))
                throw new Exception("WebWidgetToken is missing in config.ini");
            if (string.IsNullOrEmpty(securityConfig["DatabaseToken"]))
                throw new Exception("DatabaseToken is missing in config.ini");
            Services.LogService.Write("Got security tokens.");

            bool developerMode = false;
            // Only the exact string "1" turns developer mode on; values such as "true" leave it
            // off.
            if (securityConfig["Developer"] == "1")
            {
                developerMode = true;
            }

            if (developerMode)
            {
                Services.LogService.Write("Entered developer mode.");
            }

            Server dorlenexServer = new Server(developerMode);
            // The server is started before the window, and its Port is passed to Main afterward to
            // build the frontend address.
            dorlenexServer.Start(securityConfig["WebAccessToken"], securityConfig["WebWidgetToken"], securityConfig["DatabaseToken"]);
            Services.LogService.Write("Web server started.");

            // Allow selecting the server to load the frontend from

            var serverConfig = configuration.GetSection("Server");
            string customFrontendURL = "";
            // Passed as-is to Main, which accepts it only if it starts with "http".
            if (!string.IsNullOrEmpty(serverConfig["CustomFrontendURL"]))
            {
                customFrontendURL = serverConfig["CustomFrontendURL"];
                Console.WriteLine("Custom frontend server specified: " + customFrontendURL);
                Services.LogService.Write("Custom frontend server was specified.");
            }
            if (!string.IsNullOrEmpty(serverConfig["BackendURL"]))
            {
                // Overrides the static Server.backendURL when a value is present.
                Server.backendURL = serverConfig["BackendURL"];
                Services.LogService.Write("Custom backend server was specified.");
            }

            // The mutex is released automatically when the process exits.

            // Start the application
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Application.Run blocks until the window closes; the lines after it run during
            // shutdown.
            MainForm = new Main(securityConfig["WebAccessToken"], dorlenexServer.Port, developerMode, customFrontendURL);
            Application.Run(MainForm);
            Services.LogService.Write("Created UI.");

            // Pause all Stopwatches
            dorlenexServer.PauseStopwatchesForShutdown();
            Services.LogService.Write("Paused running stopwatches on exit.");
        }
    }
}
