/*
 * STAND-IN for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms), used where the
 * real browser engine cannot run (Mono on Linux). EnsureCoreWebView2Async makes the CoreWebView2
 * stand-in and reports success; the control forwards its navigation events and paints the loaded
 * address and page title, so a screenshot shows what was loaded.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties { }

    public class WebView2 : Control, ISupportInitialize
    {
        private Color _defaultBackgroundColor = Color.White;

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public bool AllowExternalDrop { get; set; }
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        /// <summary>
        /// Only stored in this stub; the real control scales the page by this factor.
        /// </summary>
        public double ZoomFactor { get; set; } = 1;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get => _defaultBackgroundColor;
            set { _defaultBackgroundColor = value; Invalidate(); }
        }

        public void BeginInit() { }
        public void EndInit() { }

        /// <summary>
        /// The environment is ignored, and initialization completes at once, with the event raised
        /// before this method returns, while the real control starts its browser process
        /// asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.NavigationStarting += (s, e) => NavigationStarting?.Invoke(this, e);
                CoreWebView2.NavigationCompleted += (s, e) => { Invalidate(); NavigationCompleted?.Invoke(this, e); };
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs { IsSuccess = true });
            }
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (_defaultBackgroundColor.A == 255)
                e.Graphics.Clear(_defaultBackgroundColor);
            if (CoreWebView2 == null) return;
            Color text = _defaultBackgroundColor.GetBrightness() < 0.5f && _defaultBackgroundColor.A == 255 ? Color.White : Color.Black;
            TextRenderer.DrawText(e.Graphics, CoreWebView2.DocumentTitle + "\n" + CoreWebView2.Source, Font,
                new Rectangle(8, 40, Width - 16, Height - 48), text, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Stop();
            base.Dispose(disposing);
        }
    }
}
