/*
 * STAND-IN for the NetSparkleUpdater package's Windows Forms UI: the factory and the download
 * window that SparkleUpdater drives. The window holds a Button named "buttonCancel" and a Label
 * named "lblHeader", whose text becomes "Download Complete" or "Download Error" at the end.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater.UI.WinForms
{
    public class UIFactory
    {
        private readonly Icon _applicationIcon;

        public UIFactory(Icon applicationIcon)
        {
            _applicationIcon = applicationIcon;
        }

        public virtual IDownloadProgress CreateProgressWindow(string downloadTitle, string actionButtonTitleAfterDownload)
        {
            return new DownloadProgressWindow(downloadTitle, actionButtonTitleAfterDownload, _applicationIcon);
        }
    }

    public class DownloadProgressWindow : Form, IDownloadProgress
    {
        private readonly Label lblHeader = new Label { Name = "lblHeader", Location = new Point(12, 12), Size = new Size(360, 20) };
        private readonly ProgressBar progressDownload = new ProgressBar { Name = "progressDownload", Location = new Point(12, 40), Size = new Size(360, 20) };
        private readonly Button buttonCancel = new Button { Name = "buttonCancel", Text = "Cancel", Location = new Point(216, 72), Size = new Size(75, 23) };
        private readonly Button buttonAction = new Button { Name = "buttonAction", Location = new Point(297, 72), Size = new Size(75, 23), Visible = false };

        public event EventHandler InstallRequested;

        public DownloadProgressWindow(string downloadTitle, string actionButtonTitle, Icon icon)
        {
            Text = downloadTitle;
            Icon = icon;
            ClientSize = new Size(384, 107);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            lblHeader.Text = downloadTitle;
            buttonAction.Text = actionButtonTitle;
            buttonCancel.Click += (s, e) => Close();
            buttonAction.Click += (s, e) => { InstallRequested?.Invoke(this, EventArgs.Empty); Close(); };
            Controls.AddRange(new Control[] { lblHeader, progressDownload, buttonCancel, buttonAction });
        }

        public void OnDownloadProgressChanged(long bytesReceived, long totalBytes)
        {
            if (totalBytes > 0)
                progressDownload.Value = (int)Math.Min(100, bytesReceived * 100 / totalBytes);
        }

        public void FinishedDownloadSuccessfully()
        {
            progressDownload.Value = 100;
            lblHeader.Text = "Download Complete";
            buttonAction.Visible = true;
        }

        /// <summary>
        /// The message argument is ignored in this stub: only the header changes to the fixed error
        /// text and the bar is hidden, while the library's window shows the message to the user.
        /// </summary>
        public void DisplayErrorMessage(string message)
        {
            lblHeader.Text = "Download Error";
            progressDownload.Visible = false;
        }
    }
}
