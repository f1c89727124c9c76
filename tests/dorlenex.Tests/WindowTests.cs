/*
 * Drives the program's own windows inside the test process. Every step that touches a form goes
 * through App.Ui, and private fields are read by name through App.Field, so renaming a field
 * breaks these tests. Widget windows are opened through the HTTP API, and Open tells the new form
 * apart by comparing the open Widget forms before and after the call. The tests cover the main
 * window's page and tray behaviour, a widget's menu, opacity slider and click-through mode, the
 * saving and reset of a widget's window state, and the dialog for links that leave a widget. Each
 * widget test ends by closing its window and deleting the widget it created.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace dorlenex.Tests
{
    /// <summary>The program's own windows under Xvfb, with the WebView2 stand-in as their browser.</summary>
    [Collection("Windows")]
    public class WindowTests
    {
        /// <summary>
        /// A private field is cast after reading, so a null field gives a null view, which the tray
        /// test relies on.
        /// </summary>
        private static WebView2 View(Form form, string field) => App.Ui(() => (WebView2)App.Field(form, field));
        private static T Control<T>(Form form, string field) => App.Ui(() => (T)App.Field(form, field));
        /// <summary>
        /// PerformClick raises the item's click handler as a user's choice would.
        /// </summary>
        private static void Click(Form form, string item) => App.Ui(() => Control<ToolStripItem>(form, item).PerformClick());

        /// <summary>
        /// The open widgets are listed before the API call so that the window it opens can be told
        /// apart from those already shown; the title must then reach the expected text.
        /// </summary>
        private static Widget Open(string endpoint, string id, string title)
        {
            var before = App.Ui(() => Application.OpenForms.OfType<Widget>().ToList());
            Assert.Equal("{\"success\":true}", App.Call("GET", $"/api/{endpoint}?id={id}").Body);
            Widget widget = null;
            App.WaitFor(() => (widget = App.Ui(() => Application.OpenForms.OfType<Widget>().Except(before).FirstOrDefault())) != null);
            App.WaitFor(() => App.Ui(() => widget.Text) == title);
            return widget;
        }

        [Fact]
        public void MainWindowShowsTheAppPageWithTheTokenAndKeepsNavigationOnIt()
        {
            var main = App.MainForm;
            // Startup counts as over only once both the progress bar and the version label are
            // hidden.
            App.WaitFor(() => App.Ui(() => !Control<ProgressBar>(main, "startupProgressBar").Visible && !Control<Label>(main, "dorlenexVersionLabel").Visible), 20000);
            var page = View(main, "appWebView").CoreWebView2;
            Assert.Equal($"http://localhost:{App.Port}/", page.Source);
            Assert.Equal("dorlenex", page.DocumentTitle);
            // The first script run in each new document sets window.accessToken to the app's
            // access token, and the second mentions F12, while dev tools stay disabled.
            Assert.Equal($"window.accessToken = \"{App.AccessToken}\";", page.DocumentCreatedScripts[0]);
            Assert.Contains("F12", page.DocumentCreatedScripts[1]);
            Assert.False(page.Settings.AreDevToolsEnabled);

            // An outside address is requested first and then an app page, and only the app page
            // ends up as the source.
            App.Ui(() => page.Navigate("http://elsewhere.example/"));
            App.Ui(() => page.Navigate($"http://localhost:{App.Port}/chat.html"));
            App.WaitFor(() => page.DocumentTitle == "Chat widget");
            Assert.Equal($"http://localhost:{App.Port}/chat.html", page.Source);
        }

        [Fact]
        public void MinimizedMainWindowGoesToTrayDropsTheBrowserAfterAMinuteAndRebuildsIt()
        {
            var main = App.MainForm;
            App.Call("POST", "/api/minimizeToTray", "{\"minimizeToTray\":true}");
            try
            {
                App.Ui(() => main.WindowState = FormWindowState.Minimized); // the window manager (openbox) minimizes it
                // With minimize-to-tray on, minimizing hides the form and shows the tray icon.
                App.WaitFor(() => App.Ui(() => !main.Visible));
                Assert.True(Control<NotifyIcon>(main, "trayIcon").Visible);
                var menu = Control<ContextMenuStrip>(main, "trayMenu");
                Assert.Equal(new[] { "Отобразить", "Выйти" }, App.Ui(() => menu.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray()));

                // Moving the private minimizedTime a minute back makes the program count a minute
                // of minimized time without the test waiting; the browser field must then become
                // null.
                App.Ui(() => typeof(Main).GetField("minimizedTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, DateTime.Now.AddSeconds(-60)));
                App.WaitFor(() => View(main, "appWebView") == null, 10000);

                // The first tray item shows the window again, which must build a new browser on
                // the root page with the token script.
                App.Ui(() => menu.Items[0].PerformClick());
                App.WaitFor(() => View(main, "appWebView")?.CoreWebView2?.Source == $"http://localhost:{App.Port}/");
                Assert.Equal($"window.accessToken = \"{App.AccessToken}\";", View(main, "appWebView").CoreWebView2.DocumentCreatedScripts[0]);
                Assert.False(Control<NotifyIcon>(main, "trayIcon").Visible);
            }
            finally
            {
                // The setting and the window are restored in finally so that later tests find the
                // main window shown and minimize-to-tray off.
                App.Call("POST", "/api/minimizeToTray", "{\"minimizeToTray\":false}");
                App.Ui(() => { main.WindowState = FormWindowState.Normal; main.Show(); });
            }
        }

        [Fact]
        public void WidgetWindowShowsTheWidgetWithItsMenuAndOpacitySlider()
        {
            string id = ServerTests.Create("chatWidget");
            var widget = Open("openWidget", id, "Chat widget");
            var page = View(widget, "webView").CoreWebView2;
            // A widget page gets its id and the widget token as "at", not the access token.
            Assert.Equal($"http://localhost:{App.Port}/chat.html?id={id}&at={App.WidgetToken}", page.Source);

            // The border item toggles, giving None first and then Sizable again.
            Click(widget, "switchBorderItem");
            Assert.Equal(FormBorderStyle.None, App.Ui(() => widget.FormBorderStyle));
            Click(widget, "switchBorderItem");
            Assert.Equal(FormBorderStyle.Sizable, App.Ui(() => widget.FormBorderStyle));
            Click(widget, "reloadWidgetItem");
            // Reload is done by a script run in the page and recorded in ExecutedScripts.
            Assert.Contains("window.location.reload();", page.ExecutedScripts);

            var slider = Control<TrackBar>(widget, "trackBarOpacityControl");
            var button = Control<Button>(widget, "optionsBtn");
            // Hovering over the options button shows the slider, and moving to the lower left of
            // the client area hides it again.
            App.Ui(() => Cursor.Position = widget.PointToScreen(new Point(button.Left + 5, button.Top + 5)));
            App.WaitFor(() => App.Ui(() => slider.Visible));
            App.Ui(() => Cursor.Position = widget.PointToScreen(new Point(10, widget.ClientSize.Height - 10)));
            App.WaitFor(() => App.Ui(() => !slider.Visible));
            App.Ui(() =>
            {
                slider.Value = 70;
                // Setting Value from code does not raise Scroll, so the handler is invoked
                // directly; a value of 70 gives an opacity of 0.7.
                typeof(Widget).GetMethod("trackBarOpacityControl_Scroll", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(widget, new object[] { slider, EventArgs.Empty });
            });
            Assert.Equal(0.7, App.Ui(() => widget.Opacity), 2);

            App.Ui(() => widget.Close());
            App.Call("DELETE", "/api/chatWidget?id=" + id);
        }

        [Fact]
        public void ClickThroughModeIsToggledAndEndsWhenTheWindowIsActivated()
        {
            string id = ServerTests.Create("chatWidget");
            var widget = Open("openWidget", id, "Chat widget");
            Click(widget, "clickThroughItem");
            App.Ui(() =>
            {
                Assert.True((bool)App.Field(widget, "_clickThrough"));
                Assert.True(widget.TopMost);
                Assert.Equal(FormBorderStyle.None, widget.FormBorderStyle);
                Assert.Equal(Color.Magenta, widget.TransparencyKey);
                Assert.False(Control<Button>(widget, "optionsBtn").Visible);
                Assert.True(Control<ToolStripMenuItem>(widget, "clickThroughItem").Checked);
            });
            // The page's own background is changed by a script that runs in it.
            Assert.Contains(View(widget, "webView").CoreWebView2.ExecutedScripts, s => s.Contains("background:transparent"));

            // OnActivated is protected, so it is invoked by reflection to act as an activation
            // without the window manager.
            Action activate = () => App.Ui(() => typeof(Form).GetMethod("OnActivated", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(widget, new object[] { EventArgs.Empty }));
            activate();
            Assert.True(App.Ui(() => (bool)App.Field(widget, "_clickThrough")), "activation right after turning it on is ignored");
            // The 600 ms pause must outlast the period after switching on during which activation
            // is ignored.
            Thread.Sleep(600);
            activate();
            App.Ui(() =>
            {
                Assert.False((bool)App.Field(widget, "_clickThrough"));
                Assert.Equal(FormBorderStyle.Sizable, widget.FormBorderStyle);
                // Color.Empty means the window no longer has a transparency key.
                Assert.Equal(Color.Empty, widget.TransparencyKey);
                Assert.True(Control<Button>(widget, "optionsBtn").Visible);
            });

            App.Ui(() => widget.Close());
            App.Call("DELETE", "/api/chatWidget?id=" + id);
        }

        [Fact]
        public void WidgetWindowStateIsSavedOnCloseRestoredOnOpenAndReset()
        {
            string id = ServerTests.Create("timerWidget");
            var widget = Open("openTimerWidget", id, "Timer widget");
            // Under X11 the form's bounds follow the window manager's answers, which can come late
            // and in either order, so they are set again until they hold.
            var saved = new Rectangle(100, 120, 300, 400);
            App.WaitFor(() => { App.Ui(() => widget.Bounds = saved); Thread.Sleep(300); return App.Ui(() => widget.Bounds) == saved; });
            App.Ui(() => widget.Opacity = 0.8);
            // Closing the window stores its bounds and opacity for this widget id.
            App.Ui(() => widget.Close());

            widget = Open("openTimerWidget", id, "Timer widget");
            App.Ui(() =>
            {
                // The reopened window takes the stored bounds and opacity.
                Assert.Equal(saved, widget.Bounds);
                Assert.Equal(0.8, widget.Opacity, 2);
            });
            // Under Mono a recreated window handle raises Load again, so a window opened with
            // click-through restored would recurse: here the saved flag itself is checked.
            Click(widget, "clickThroughItem");
            App.Ui(() => widget.Close());
            // The database comes from the closed widget's private _db field so that the stored
            // state can be read directly.
            var db = (Database)App.Field(widget, "_db");
            Assert.True(Controllers.Settings.GetWidgetWindowState(db, id).ClickThrough);

            // The reset removes the stored state, so the next open falls back to defaults: other
            // bounds, opacity 1.0 and no click-through.
            Assert.Equal(200, App.Call("GET", "/api/resetWidgetSettings").Status);
            Assert.Null(Controllers.Settings.GetWidgetWindowState(db, id));
            widget = Open("openTimerWidget", id, "Timer widget");
            App.Ui(() =>
            {
                Assert.NotEqual(saved, widget.Bounds);
                Assert.Equal(1.0, widget.Opacity, 2);
                Assert.False((bool)App.Field(widget, "_clickThrough"));
            });
            App.Ui(() => widget.Close());
            App.Call("DELETE", "/api/timerWidget?id=" + id);
        }

        [Fact]
        public void NavigationAwayFromTheWidgetGoesToTheExternalLinkDialogUntilAlwaysOpenIsChosen()
        {
            string id = ServerTests.Create("chatWidget");
            var widget = Open("openWidget", id, "Chat widget");
            var page = View(widget, "webView").CoreWebView2;
            string widgetUrl = page.Source;
            try
            {
                // Leaving the widget's page opens the ExternalWarning dialog while the page stays
                // on the widget URL.
                App.Ui(() => page.Navigate("https://elsewhere.example/page"));
                ExternalWarning dialog = null;
                App.WaitFor(() => (dialog = App.Ui(() => Application.OpenForms.OfType<ExternalWarning>().FirstOrDefault())) != null);
                Assert.Equal(widgetUrl, page.Source);
                Assert.Equal("https://elsewhere.example/page", App.Ui(() => Control<TextBox>(dialog, "textBoxURL").Text));
                Assert.Equal("Открыть URL в браузере", App.Ui(() => Control<Button>(dialog, "buttonOpen").Text));
                var forget = Control<Button>(dialog, "buttonOpenAndForget");
                Assert.Equal("Открыть и не показывать снова", App.Ui(() => forget.Text));

                // The choice is stored first; opening the browser then fails under Mono.
                var error = Record.Exception(() => App.Ui(() => forget.PerformClick()));
                // Record.Exception keeps what the click throws, and ToString includes inner
                // exceptions, so the message may come from any level.
                Assert.Contains("Failed to open browser", error.ToString());
                App.Ui(() => dialog.Close());

                // With the choice stored, a second outside link opens no dialog and the page still
                // stays on the widget.
                App.Ui(() => page.Navigate("https://elsewhere.example/other"));
                Thread.Sleep(1000); // the stored choice goes straight to the browser, which does not open under Mono
                Assert.Empty(App.Ui(() => Application.OpenForms.OfType<ExternalWarning>().ToList()));
                Assert.Equal(widgetUrl, page.Source);
            }
            finally
            {
                // Cleanup sits in finally so that the widget is closed and deleted even when a
                // step above throws.
                App.Ui(() => widget.Close());
                App.Call("DELETE", "/api/chatWidget?id=" + id);
            }
        }
    }
}
