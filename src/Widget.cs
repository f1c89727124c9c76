/*
 * Hosts one web page in a WebView2 inside a borderless-capable form and keeps every navigation
 * away from that page out of the view, routing it through ShowExternalWarning instead. Widget_Load
 * first restores saved bounds, opacity and click-through from the database, then creates the
 * browser and navigates; Widget_FormClosing writes the same values back. Click-through mode is one
 * flag, _clickThrough, read by CreateParams, the hover timer, OnActivated and NavigationCompleted.
 * ToggleClickThrough flips it, applies transparency and recreates the window handle so the new
 * extended styles take effect. A polling timer shows the opacity slider only while the cursor is
 * near the Options button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using dorlenex.Controllers;
using dorlenex.Models;
using LiteDB;


namespace dorlenex
{
    /// <summary>
    /// One instance per widget; _widgetId selects the saved window state row in _db that is read at
    /// load and written on closing.
    /// </summary>
    public class Widget : Form
    {
        /// <summary>
        /// Set once by CleanupWebView2 so cleanup runs only once; the overlay methods also check it
        /// and skip touching the browser afterwards.
        /// </summary>
        private bool webViewDisposed;
        /// <summary>
        /// Starts at MinValue, so the first Options click is never inside the 300 ms suppression
        /// window.
        /// </summary>
        private DateTime _menuClosedAt = DateTime.MinValue;
        private readonly Database _db;
        private readonly string _widgetId;
        private bool _clickThrough;
        /// <summary>
        /// Used by OnActivated to ignore activations within 500 ms of turning click-through on.
        /// </summary>
        private DateTime _clickThroughEnabledAt = DateTime.MinValue;
        /// <summary>
        /// Id of the injected style element, letting ApplyOverlayCss find an existing one instead
        /// of adding a second, and remove it again.
        /// </summary>
        private const string OverlayStyleId = "__lt_overlay_transparent__";
        private System.Windows.Forms.Timer _opacityHoverTimer;
        /// <summary>
        /// Win32 extended window styles; together they make the window layered and let mouse input
        /// pass through to whatever lies below.
        /// </summary>
        private const int WS_EX_LAYERED = 0x00080000;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private System.ComponentModel.IContainer components;
        private Microsoft.Web.WebView2.WinForms.WebView2 webView;
        private System.Windows.Forms.Button optionsBtn;
        private System.Windows.Forms.ContextMenuStrip contextMenuStripWidget;
        private System.Windows.Forms.ToolStripMenuItem switchBorderItem;
        private System.Windows.Forms.ToolStripMenuItem reloadWidgetItem;
        private System.Windows.Forms.ToolStripMenuItem clickThroughItem;
        private System.Windows.Forms.TrackBar trackBarOpacityControl;
        /// <summary>
        /// Background colour to restore when leaving overlay mode, because overlay replaces
        /// BackColor with the key colour.
        /// </summary>
        private System.Drawing.Color _savedBackColor = System.Drawing.SystemColors.Control;
        /// <summary>
        /// Used as both BackColor and TransparencyKey, so every form pixel painted in it becomes
        /// see-through.
        /// </summary>
        private static readonly System.Drawing.Color OverlayKeyColor = System.Drawing.Color.Magenta;
        /// <summary>
        /// The only address allowed to load inside the view; NavigationStarting compares every
        /// navigation against it.
        /// </summary>
        private string url = "";

        /// <summary>
        /// Builds the controls only; url stays empty and _db and _widgetId stay unset.
        /// </summary>
        public Widget()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fields are assigned before InitializeComponent because Widget_Load, hooked there, reads
        /// them through RestoreWindowState and Navigate.
        /// </summary>
        public Widget(string widgetURL, Database db, string widgetId)
        {
            this.url = widgetURL;
            this._db = db;
            this._widgetId = widgetId;
            this.Icon = dorlenex.Properties.Resources.icon;
            InitializeComponent();

            // Closing saves state and stops the page; Closed releases the timer and the browser.
            FormClosing += Widget_FormClosing;
            FormClosed += Widget_FormClosed;
        }

        /// <summary>
        /// Async void: once an await yields, the form is already shown; any exception is written to
        /// the console and shown to the user in a message box, and the view stays empty.
        /// </summary>
        private async void Widget_Load(object sender, EventArgs e)
        {
            try
            {
                switchBorderItem.Click += SwitchBorder;
                reloadWidgetItem.Click += ReloadWidget;
                clickThroughItem.Click += clickThroughItem_Click;
                contextMenuStripWidget.Closed += (s, e2) => _menuClosedAt = DateTime.UtcNow;
                trackBarOpacityControl.Visible = false;
                // Таймер, который поддерживает trackBarOpacityControl видимым, пока
                // курсор над кнопкой Options или над слайдером.
                _opacityHoverTimer = new System.Windows.Forms.Timer();
                _opacityHoverTimer.Interval = 150;
                _opacityHoverTimer.Tick += OpacityHoverTimer_Tick;
                _opacityHoverTimer.Start();
                // Runs before the browser exists, so a restored click-through mode cannot inject
                // its CSS yet; NavigationCompleted applies it after the first successful load.
                RestoreWindowState();

                // The environment uses AppPaths.WebView2Folder as its user data folder;
                // CoreWebView2 stays null until EnsureCoreWebView2Async completes.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebView2Folder, null);
                
                await webView.EnsureCoreWebView2Async(env);

                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;

                // Handlers and settings are attached before Navigate so the very first navigation
                // already passes through NavigationStarting.
                webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
                webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                webView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
                webView.CoreWebView2.DocumentTitleChanged += CoreWebView2_DocumentTitleChanged;
                webView.CoreWebView2.Navigate(url);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error initializing WebView2: " + ex.Message + "\n\n" + ex.StackTrace);
                MessageBox.Show(this, "Не удалось загрузить виджет: " + ex.Message, "dorlenex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Save the live window state even when the user closes the window via
        /// the title-bar X.
        /// </summary>
        private void Widget_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // When maximized or minimized, RestoreBounds gives the normal-size rectangle, so
                // reopening never starts with a maximized-size frame.
                Rectangle bounds = WindowState == FormWindowState.Normal
                    ? this.Bounds
                    : this.RestoreBounds;

                dorlenex.Controllers.Settings.SaveWidgetWindowState(
                    _db, _widgetId,
                    bounds.X, bounds.Y, bounds.Width, bounds.Height,
                    this.Opacity, _clickThrough
                );
            }
            catch (Exception ex)
            {
                Console.WriteLine($"FormClosing save state error: {ex}");
            }

            // Stop navigation early to reduce lag when closing.
            try
            {
                if (webView != null && webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.Stop();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"FormClosing WebView2 stop error: {ex}");
            }
        }

        /// <summary>
        /// The timer is stopped and unhooked before disposal so a queued Tick cannot touch controls
        /// that are being torn down.
        /// </summary>
        private void Widget_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Гарантированный cleanup таймера и WebView2 при закрытии формы.
            if (_opacityHoverTimer != null)
            {
                _opacityHoverTimer.Stop();
                _opacityHoverTimer.Tick -= OpacityHoverTimer_Tick;
                _opacityHoverTimer.Dispose();
                _opacityHoverTimer = null;
            }
            CleanupWebView2();
        }

        /// <summary>
        /// Release the WebView2 (and its CoreWebView2Environment bound to
        /// AppPaths.WebView2Folder).
        /// </summary>
        private void CleanupWebView2()
        {
            // Guard against a second call; the flag is set before any work, so even a failing
            // first attempt is not repeated.
            if (webViewDisposed) return;
            webViewDisposed = true;

            try
            {
                if (webView != null)
                {
                    if (webView.CoreWebView2 != null)
                    {
                        try
                        {
                            // Handlers are detached before Dispose so no browser event reaches
                            // this form while the control is going away.
                            webView.CoreWebView2.NavigationStarting -= CoreWebView2_NavigationStarting;
                            webView.CoreWebView2.NavigationCompleted -= CoreWebView2_NavigationCompleted;
                            webView.CoreWebView2.NewWindowRequested -= CoreWebView2_NewWindowRequested;
                            webView.CoreWebView2.DocumentTitleChanged -= CoreWebView2_DocumentTitleChanged;
                        }
                        catch { }

                        try { webView.CoreWebView2.Stop(); } catch { }
                    }

                    try { webView.Dispose(); }
                    catch (Exception ex) { Console.WriteLine($"WebView2 Dispose error: {ex}"); }

                    // Clearing the field makes the null checks in the overlay and title methods
                    // return early from now on.
                    webView = null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"WebView2 cleanup failed: {ex}");
            }
        }

        private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Compared as URIs, since the browser reports the stored address in its normalized
            // form: only that address loads in place; every other URI, including the page's own
            // redirects and links, is cancelled and handed to ShowExternalWarning.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri target) || target != new Uri(url))
            {
                e.Cancel = true;
                ShowExternalWarning(e.Uri);
            }
        }

        private void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Title is also updated from CoreWebView2.DocumentTitleChanged,
            // because it can change dynamically for SPA / PWA pages.
            if (e.IsSuccess)
            {
                UpdateTitleFromDocument();
                if (_clickThrough) ApplyOverlayCss(true);
            }
        }

        private void CoreWebView2_DocumentTitleChanged(object sender, object e)
        {
            UpdateTitleFromDocument();
        }

        private void UpdateTitleFromDocument()
        {
            try
            {
                string docTitle = webView?.CoreWebView2?.DocumentTitle;
                // Empty titles are ignored, keeping the previous caption, initially "dorlenex
                // widget".
                if (!string.IsNullOrEmpty(docTitle))
                {
                    this.Text = docTitle;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to read document title: " + ex.Message);
            }
        }

        private void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking it handled stops WebView2 from opening its own popup window; the URI takes
            // the same path as a cancelled navigation.
            e.Handled = true;
            ShowExternalWarning(e.Uri);
        }

        private void ShowExternalWarning(string uri)
        {
            // BeginInvoke queues the work, so the WebView2 handler returns with Cancel or Handled
            // already set before any modal dialog blocks the UI thread.
            this.BeginInvoke(new Action(() =>
            {
                // open external urls directly if user chose to always open them
                var externalUrlModelEntity = _db.instance.GetCollection<dorlenex.Models.ExternalUrlChoiceModel>(
                    "widgetexternalurlchoice", BsonAutoId.ObjectId).FindOne(Query.All());
                // Only the first stored choice document is read; with none stored, or AlwaysOpen
                // false, the warning dialog is shown.
                if (externalUrlModelEntity != null && externalUrlModelEntity.AlwaysOpen)
                {
                    AppAuth.OpenBrowser(uri);
                    return;
                }
                // Shown modally with this form as owner and disposed when it closes.
                using (var warningForm = new ExternalWarning(uri, this._db))
                {
                    warningForm.ShowDialog(this);
                }
            }));
        }

        private void SwitchBorder(object sender, EventArgs e)
        {
            if (this.FormBorderStyle == FormBorderStyle.None)
            {
                this.FormBorderStyle = FormBorderStyle.Sizable;
            }
            else
            {
                this.FormBorderStyle = FormBorderStyle.None;
            }
        }

        private async void ReloadWidget(object sender, EventArgs e)
        {
            if (webView == null || this.webViewDisposed || webView.CoreWebView2 == null) return;
            await webView.CoreWebView2.ExecuteScriptAsync("window.location.reload();");
        }

        private void RestoreWindowState()
        {
            var state = dorlenex.Controllers.Settings.GetWidgetWindowState(this._db, this._widgetId);
            if (state == null)
            {
                return;
            }

            // A zero or negative size means no usable bounds were stored, and the designer default
            // of CenterScreen stays in force.
            if (state.Width > 0 && state.Height > 0)
            {
                var bounds = new Rectangle(state.X, state.Y, state.Width, state.Height);
                if (IsVisibleOnAnyScreen(bounds))
                {
                    this.StartPosition = FormStartPosition.Manual;
                    this.Bounds = bounds;
                }
            }

            // Same 0.5–1.0 range the slider produces (50–100 divided by 100); values outside it
            // are ignored and the form stays fully opaque.
            if (state.Opacity >= 0.5 && state.Opacity <= 1.0)
            {
                this.Opacity = state.Opacity;
                trackBarOpacityControl.Value = (int)Math.Round(state.Opacity * 100);
            }

            // _clickThrough starts false, so one toggle turns it on.
            if (state.ClickThrough)
            {
                ToggleClickThrough();
            }
        }

        /// <summary>
        /// True when any part of the rectangle overlaps a monitor; a window saved at X = -3000 with
        /// a single monitor spanning 0–1920 fails and falls back to centering.
        /// </summary>
        private static bool IsVisibleOnAnyScreen(Rectangle bounds)
        {
            foreach (Screen screen in Screen.AllScreens)
            {
                if (screen.Bounds.IntersectsWith(bounds)) return true;
            }
            return false;
        }

        /// <summary>
        /// Menu handler; the item has CheckOnClick, but ToggleClickThrough resets Checked from
        /// _clickThrough, so the tick always matches the real mode.
        /// </summary>
        private void clickThroughItem_Click(object sender, EventArgs e)
        {
            ToggleClickThrough();
        }

        /// <summary>
        /// Публичный toggle click-through. Внутри ставит _clickThrough, меняет
        /// стили, перерисовывает.
        /// </summary>
        public void ToggleClickThrough()
        {
            _clickThrough = !_clickThrough;

            // Leaving click-through always returns to a sizable border, whatever border the user
            // had chosen before.
            FormBorderStyle = _clickThrough ? FormBorderStyle.None : FormBorderStyle.Sizable;
            TopMost = _clickThrough;

            clickThroughItem.Checked = _clickThrough;
            optionsBtn.Visible = !_clickThrough;
            // The slider is hidden on both edges; while click-through is on, the hover timer skips
            // its work, so it stays hidden.
            trackBarOpacityControl.Visible = false;

            if (_clickThrough)
            {
                _clickThroughEnabledAt = DateTime.UtcNow;
            }

            ApplyOverlayTransparency(_clickThrough);

            if (this.IsHandleCreated)
            {
                // Extended styles are read only when the handle is created, so the handle must be
                // rebuilt for CreateParams to add or drop the click-through styles.
                this.RecreateHandle();
            }
        }

        private void ApplyOverlayTransparency(bool on)
        {
            if (on)
            {
                // В overlay фон формы совпадает с TransparencyKey и становится прозрачным.
                _savedBackColor = this.BackColor;
                this.BackColor = OverlayKeyColor;
                this.TransparencyKey = OverlayKeyColor;
            }
            else
            {
                // The key is cleared before BackColor is restored, so the form is not transparent
                // while it still holds the key colour.
                this.TransparencyKey = System.Drawing.Color.Empty;
                this.BackColor = _savedBackColor;
            }
            // WebView2 background тоже должен быть прозрачным — иначе его белый фон
            // закроет всё, и CSS-инжект ниже не поможет.
            try
            {
                if (webView != null && !this.webViewDisposed)
                {
                    webView.DefaultBackgroundColor = on
                        ? System.Drawing.Color.Transparent
                        : System.Drawing.Color.White;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Overlay WebView2 background error: " + ex.Message);
            }
            ApplyOverlayCss(on);
        }

        /// <summary>
        /// Script is not awaited; the method returns before it runs in the page. When off, it only
        /// removes the style element, leaving other page styles intact.
        /// </summary>
        private void ApplyOverlayCss(bool on)
        {
            try
            {
                if (webView == null || this.webViewDisposed || webView.CoreWebView2 == null) return;
                // В overlay — transparent только на html/body.
                string js = on
                    ? "(function(){var s=document.getElementById('" + OverlayStyleId + "');if(!s){s=document.createElement('style');s.id='" + OverlayStyleId + "';(document.head||document.documentElement).appendChild(s);}" +
                      "s.textContent='html,body{background:transparent !important;}';})();"
                    : "(function(){var s=document.getElementById('" + OverlayStyleId + "');if(s)s.remove();})();";
                webView.CoreWebView2.ExecuteScriptAsync(js);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Overlay CSS inject error: " + ex.Message);
            }
        }

        /// <summary>
        /// Activating the form while in click-through mode turns the mode off, giving the user a
        /// way back; activations within 500 ms of enabling, as the handle is recreated, are
        /// ignored.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            if (_clickThrough)
            {
                if ((DateTime.UtcNow - _clickThroughEnabledAt).TotalMilliseconds > 500)
                {
                    ToggleClickThrough();
                }
            }
        }

        /// <summary>
        /// Read by Windows Forms whenever the handle is created, which is why ToggleClickThrough
        /// recreates it.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                if (this._clickThrough)
                {
                    cp.ExStyle = cp.ExStyle | Widget.WS_EX_TRANSPARENT | Widget.WS_EX_LAYERED;
                }
                return cp;
            }
        }

        private void optionsBtn_Click(object sender, EventArgs e)
        {
            // Suppress the immediate-reopen after an item click on the parent
            // context menu: the same WM_LBUTTONDOWN activates the widget and
            // then lands on Options, re-opening the menu we just closed.
            if ((DateTime.UtcNow - _menuClosedAt).TotalMilliseconds < 300) return;
            // The menu opens at the cursor's screen position instead of being anchored to the
            // button.
            contextMenuStripWidget.Show(new Point(Cursor.Position.X, Cursor.Position.Y));
        }

        private void trackBarOpacityControl_Scroll(object sender, EventArgs e)
        {
            if (trackBarOpacityControl.Value == 0)
            {
                return;
            }
            // Divided by 100.0, not 100, because integer division would give 0: slider 75 becomes
            // 75 / 100 = 0.75 opacity.
            this.Opacity = trackBarOpacityControl.Value / 100.0;
        }

        /// <summary>
        /// Polled every 150 ms instead of using mouse events, because the cursor can leave over the
        /// WebView2, which does not raise the form's mouse events.
        /// </summary>
        private void OpacityHoverTimer_Tick(object sender, EventArgs e)
        {
            if (_clickThrough || !IsHandleCreated)
            {
                return;
            }
            // Держим trackBar видимым пока курсор над union Options + trackBar с запасом 12 px,
            // прячем когда курсор ушёл дальше.
            Rectangle region = Rectangle.Union(optionsBtn.Bounds, trackBarOpacityControl.Bounds);
            region.Inflate(12, 12);
            bool shouldBeVisible = this.RectangleToScreen(region).Contains(Cursor.Position);
            if (trackBarOpacityControl.Visible != shouldBeVisible)
            {
                trackBarOpacityControl.Visible = shouldBeVisible;
            }
        }

        /// <summary>
        /// components owns the context menu, which was created with it as container, so disposing
        /// it releases the menu.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The slider runs from 50 to 100 starting at 100, matching the 0.5–1.0 opacity range; it
        /// is added to Controls first, so it sits in front of the button and the docked browser.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.webView = new Microsoft.Web.WebView2.WinForms.WebView2();
            this.optionsBtn = new System.Windows.Forms.Button();
            this.contextMenuStripWidget = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.switchBorderItem = new System.Windows.Forms.ToolStripMenuItem();
            this.reloadWidgetItem = new System.Windows.Forms.ToolStripMenuItem();
            this.clickThroughItem = new System.Windows.Forms.ToolStripMenuItem();
            this.trackBarOpacityControl = new System.Windows.Forms.TrackBar();
            ((System.ComponentModel.ISupportInitialize)(this.webView)).BeginInit();
            this.contextMenuStripWidget.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarOpacityControl)).BeginInit();
            this.SuspendLayout();
            // 
            // webView
            // 
            this.webView.AllowExternalDrop = true;
            this.webView.CreationProperties = null;
            this.webView.DefaultBackgroundColor = System.Drawing.Color.White;
            this.webView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webView.Location = new System.Drawing.Point(0, 0);
            this.webView.Name = "webView";
            this.webView.Size = new System.Drawing.Size(384, 761);
            this.webView.TabIndex = 0;
            this.webView.ZoomFactor = 1D;
            // 
            // optionsBtn
            // 
            this.optionsBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.optionsBtn.BackColor = System.Drawing.Color.Black;
            this.optionsBtn.ForeColor = System.Drawing.Color.White;
            this.optionsBtn.Location = new System.Drawing.Point(364, 0);
            this.optionsBtn.Name = "optionsBtn";
            this.optionsBtn.Size = new System.Drawing.Size(20, 24);
            this.optionsBtn.TabIndex = 1;
            this.optionsBtn.TabStop = false;
            this.optionsBtn.Text = "≡";
            this.optionsBtn.UseVisualStyleBackColor = false;
            this.optionsBtn.Click += new System.EventHandler(this.optionsBtn_Click);
            // 
            // contextMenuStripWidget
            // 
            this.contextMenuStripWidget.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.switchBorderItem,
            this.reloadWidgetItem,
            this.clickThroughItem});
            this.contextMenuStripWidget.Name = "contextMenuStripWidget";
            this.contextMenuStripWidget.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.contextMenuStripWidget.ShowImageMargin = false;
            this.contextMenuStripWidget.Size = new System.Drawing.Size(195, 70);
            // 
            // switchBorderItem
            // 
            this.switchBorderItem.Name = "switchBorderItem";
            this.switchBorderItem.Size = new System.Drawing.Size(194, 22);
            this.switchBorderItem.Text = "Скрыть/отобразить рамку";
            // 
            // reloadWidgetItem
            // 
            this.reloadWidgetItem.Name = "reloadWidgetItem";
            this.reloadWidgetItem.Size = new System.Drawing.Size(194, 22);
            this.reloadWidgetItem.Text = "Перезагрузить виджет";
            // 
            // clickThroughItem
            // 
            this.clickThroughItem.CheckOnClick = true;
            this.clickThroughItem.Name = "clickThroughItem";
            this.clickThroughItem.Size = new System.Drawing.Size(194, 22);
            this.clickThroughItem.Text = "Режим невидимки";
            // 
            // trackBarOpacityControl
            // 
            this.trackBarOpacityControl.BackColor = System.Drawing.SystemColors.WindowText;
            this.trackBarOpacityControl.LargeChange = 1;
            this.trackBarOpacityControl.Location = new System.Drawing.Point(0, 0);
            this.trackBarOpacityControl.Margin = new System.Windows.Forms.Padding(0);
            this.trackBarOpacityControl.Maximum = 100;
            this.trackBarOpacityControl.Minimum = 50;
            this.trackBarOpacityControl.Name = "trackBarOpacityControl";
            this.trackBarOpacityControl.Size = new System.Drawing.Size(70, 45);
            this.trackBarOpacityControl.TabIndex = 2;
            this.trackBarOpacityControl.TickStyle = System.Windows.Forms.TickStyle.None;
            this.trackBarOpacityControl.Value = 100;
            this.trackBarOpacityControl.Scroll += new System.EventHandler(this.trackBarOpacityControl_Scroll);
            // 
            // Widget
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(384, 761);
            this.Controls.Add(this.trackBarOpacityControl);
            this.Controls.Add(this.optionsBtn);
            this.Controls.Add(this.webView);
            this.Name = "Widget";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "dorlenex widget";
            this.Load += new System.EventHandler(this.Widget_Load);
            ((System.ComponentModel.ISupportInitialize)(this.webView)).EndInit();
            this.contextMenuStripWidget.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.trackBarOpacityControl)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
