/*
 * STAND-IN for the NetSparkleUpdater package, which the package registry here does not serve.
 * It holds only what the program calls and does that work plainly: StartLoop reads an appcast
 * (RSS items with an <enclosure url="…" sparkle:version="…" sparkle:edSignature="…"/>) on a
 * background thread, at once when asked and then every checkFrequency. When the newest item is
 * newer than the running program, it opens the window made by UIFactory.CreateProgressWindow on
 * the UI thread, downloads the file and checks its Ed25519 signature against the public key given
 * to Ed25519Checker (BouncyCastle does the check). Only a verified file can be started.
 * The environment variable SPARKLE_APPCAST_URL, when set, replaces the appcast address.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NetSparkleUpdater.Enums
{
    public enum SecurityMode
    {
        OnlyVerifySoftwareDownloads
    }
}

namespace NetSparkleUpdater.Interfaces
{
    public interface ISignatureVerifier
    {
        bool VerifySignature(string signature, byte[] data);
    }

    public interface IDownloadProgress
    {
        event EventHandler InstallRequested;
        void Show();
        void OnDownloadProgressChanged(long bytesReceived, long totalBytes);
        void FinishedDownloadSuccessfully();
        void DisplayErrorMessage(string message);
    }
}

namespace NetSparkleUpdater.SignatureVerifiers
{
    public class Ed25519Checker : ISignatureVerifier
    {
        private readonly Ed25519PublicKeyParameters _publicKey;

        public Ed25519Checker(SecurityMode mode, string publicKeyBase64)
        {
            // The mode argument is ignored in this stub, which always demands a valid signature;
            // the library's Ed25519Checker uses the mode to decide when a missing or unchecked
            // signature is accepted.
            _publicKey = new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKeyBase64), 0);
        }

        public bool VerifySignature(string signature, byte[] data)
        {
            if (string.IsNullOrEmpty(signature)) return false;
            try
            {
                var signer = new Ed25519Signer();
                signer.Init(false, _publicKey);
                signer.BlockUpdate(data, 0, data.Length);
                return signer.VerifySignature(Convert.FromBase64String(signature));
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}

namespace NetSparkleUpdater
{
    public class SparkleUpdater
    {
        private static readonly XNamespace SparkleNs = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        private readonly string _appcastUrl;
        private readonly ISignatureVerifier _verifier;
        private readonly HttpClient _http = new HttpClient();
        private SynchronizationContext _ui;

        public UI.WinForms.UIFactory UIFactory { get; set; }
        /// <summary>
        /// RelaunchAfterUpdate is never read in this stub, so nothing restarts the program after
        /// the installer is started; the library relaunches the program when this is true.
        /// </summary>
        public bool RelaunchAfterUpdate { get; set; }
        public string CustomInstallerArguments { get; set; } = "";

        public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier)
        {
            _appcastUrl = Environment.GetEnvironmentVariable("SPARKLE_APPCAST_URL") ?? appcastUrl;
            _verifier = signatureVerifier;
        }

        /// <summary>
        /// forceInitialCheck is ignored in this stub, and no time of a last check is kept; the
        /// library uses it to run the first check even when less than checkFrequency has passed
        /// since the last one.
        /// </summary>
        public void StartLoop(bool doInitialCheck, bool forceInitialCheck, TimeSpan checkFrequency)
        {
            _ui = SynchronizationContext.Current ?? new System.Windows.Forms.WindowsFormsSynchronizationContext();
            var thread = new Thread(() =>
            {
                if (!doInitialCheck) Thread.Sleep(checkFrequency);
                while (true)
                {
                    CheckForUpdate();
                    Thread.Sleep(checkFrequency);
                }
            }) { IsBackground = true, Name = "SparkleUpdater" };
            thread.Start();
        }

        private void CheckForUpdate()
        {
            XElement enclosure;
            Version newest;
            try
            {
                var feed = XDocument.Parse(_http.GetStringAsync(_appcastUrl).GetAwaiter().GetResult());
                enclosure = feed.Descendants("enclosure")
                    .OrderByDescending(e => ParseVersion((string)e.Attribute(SparkleNs + "version")))
                    .FirstOrDefault();
                newest = ParseVersion((string)enclosure?.Attribute(SparkleNs + "version"));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Update check failed: " + ex.Message);
                return;
            }

            Version running = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
            if (enclosure == null || newest <= running)
            {
                Console.WriteLine("No update available.");
                return;
            }

            Console.WriteLine("Update available: " + newest);
            if (UIFactory == null) return;

            IDownloadProgress window = null;
            // Unlike the library, which first shows an update-available window where the user can
            // install, skip or postpone, this stub goes straight to the download window.
            _ui.Send(_ => { window = UIFactory.CreateProgressWindow("Downloading update", "Install"); window.Show(); }, null);
            Download((string)enclosure.Attribute("url"), (string)enclosure.Attribute(SparkleNs + "edSignature"), window);
        }

        private void Download(string url, string signature, IDownloadProgress window)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
            try
            {
                using (var response = _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();
                    long total = response.Content.Headers.ContentLength ?? -1;
                    using (var input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (var output = File.Create(path))
                    {
                        var buffer = new byte[81920];
                        long received = 0;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            received += read;
                            long done = received;
                            _ui.Post(_ => window.OnDownloadProgressChanged(done, total), null);
                        }
                    }
                }

                if (!_verifier.VerifySignature(signature, File.ReadAllBytes(path)))
                {
                    File.Delete(path);
                    throw new InvalidDataException("signature of the download is not valid");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Update download failed: " + ex.Message);
                _ui.Post(_ => window.DisplayErrorMessage(ex.Message), null);
                return;
            }

            window.InstallRequested += (s, e) => Process.Start(path, CustomInstallerArguments);
            _ui.Post(_ => window.FinishedDownloadSuccessfully(), null);
        }

        private static Version ParseVersion(string text)
        {
            return Version.TryParse(text, out Version v) ? v : new Version(0, 0);
        }
    }
}
