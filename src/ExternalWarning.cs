/*
 * Asks the user to confirm an external URL before passing it to AppAuth.OpenBrowser. The
 * constructor stores the URL and database, builds the controls and shows the URL. Both buttons
 * open the page and close the form, and one also saves an always-open choice.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LiteDB;
using dorlenex.Controllers;
using dorlenex.Models;

namespace dorlenex
{
    public partial class ExternalWarning : Form
    {
        String pageURL = String.Empty;
        private readonly Database _db;

        public ExternalWarning(String url, Database db)
        {
            pageURL = url;
            _db = db;
            Icon = Properties.Resources.icon;
            InitializeComponent();
            // This must follow InitializeComponent, which creates textBoxURL.
            textBoxURL.Text = pageURL;
        }

        //Both button Open functions have the same behaviour
        private void OpenPage()
        {
            AppAuth.OpenBrowser(pageURL);
        }

        //Open external url and close the form
        private void buttonOpen_Click(object sender, EventArgs e)
        {
            OpenPage();
            Close();
        }

        private void buttonOpenAndForget_Click(object sender, EventArgs e)
        {
            //Update settings
            var col = _db.instance.GetCollection<ExternalUrlChoiceModel>("widgetexternalurlchoice", BsonAutoId.ObjectId);
            // Clearing first keeps one ExternalUrlChoiceModel record, so repeated clicks never add
            // duplicates.
            col.DeleteAll();
            col.Insert(new ExternalUrlChoiceModel() { AlwaysOpen = true });

            OpenPage();
            Close();
        }
    }
}
