/*
 * Checks the download window that the running program opens when an update feed offers a newer
 * version. UpdateFeed.Start serves the feed from a local HttpListener, offering 999.0.0 with a
 * 4096-byte download and a signature the test expects to be refused. The test finds the window by
 * its header label, checks its texts, waits for the error header and confirms that no installer
 * file was left in the temp folder.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace dorlenex.Tests
{
    /// <summary>An appcast on this machine offering a newer version whose download has a signature that does not match.</summary>
    public static class UpdateFeed
    {
        public static string Start()
        {
            int port = App.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            string badSignature = Convert.ToBase64String(new byte[64]);
            // Version 999.0.0 is offered, and length 4096 matches the body served for every
            // non-.xml path.
            string feed = "<?xml version=\"1.0\"?><rss xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel><item><title>999</title>" +
                $"<enclosure url=\"http://localhost:{port}/dorlenex-setup.exe\" sparkle:version=\"999.0.0\" sparkle:edSignature=\"{badSignature}\" length=\"4096\"/></item></channel></rss>";
            // A background thread lets the endless accept loop end with the test process; requests
            // are served one at a time.
            new System.Threading.Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    // Paths ending in .xml get the feed, and every other path, the enclosure URL
                    // included, gets 4096 zero bytes.
                    byte[] body = context.Request.Url.AbsolutePath.EndsWith(".xml") ? Encoding.UTF8.GetBytes(feed) : new byte[4096];
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return $"http://localhost:{port}/appcast.xml";
        }
    }

    [Collection("Updates")]
    public class UpdaterTests
    {
        [Fact]
        public void NewerVersionOpensRussianDownloadWindowAndRefusesBadSignature()
        {
            // The shared app must report a port before its windows are searched.
            Assert.True(App.Port > 0);
            Form window = null;
            // The download window is recognized by holding a control named lblHeader, searched
            // recursively in each open form on the UI thread.
            App.WaitFor(() => (window = App.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.Find("lblHeader", true).Any()))) != null, 20000);

            Assert.Equal("Загрузка обновления dorlenex…", App.Ui(() => window.Text));
            Assert.Equal("Отмена", App.Ui(() => window.Controls.Find("buttonCancel", true)[0].Text));
            // The header switches to the error text once the download is refused, which allows
            // time for both the fetch and the check.
            App.WaitFor(() => App.Ui(() => window.Controls.Find("lblHeader", true)[0].Text) == "Ошибка загрузки", 20000);
            // After the refusal, no installer may be left in the temp folder.
            Assert.False(System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dorlenex-setup.exe")));
            App.Ui(() => window.Close());
        }
    }
}
