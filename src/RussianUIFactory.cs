/*
 * Wraps NetSparkle's WinForms factory so the update download window appears in Russian. It
 * overrides the title and button text and relabels named child controls after the base window is
 * built.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.UI.WinForms;

namespace dorlenex
{
    class RussianUIFactory : UIFactory
    {
        public RussianUIFactory(Icon applicationIcon) : base(applicationIcon)
        {
        }

        public override IDownloadProgress CreateProgressWindow(string downloadTitle, string actionButtonTitleAfterDownload)
        {
            // The caller's title and button text are ignored in favour of fixed Russian strings.
            var window = base.CreateProgressWindow(
                "Загрузка обновления dorlenex…",
                "Установить");

            if (window is Form form)
            {
                // The search covers nested controls. If no control has this name, the English text
                // stays.
                var cancelButton = form.Controls.Find("buttonCancel", true).FirstOrDefault();
                if (cancelButton != null)
                    cancelButton.Text = "Отмена";

                var header = form.Controls.Find("lblHeader", true).FirstOrDefault();
                if (header != null)
                {
                    // The library sets the header later, when the download ends, so the text is
                    // swapped as it changes. The Russian text raises TextChanged again but matches
                    // neither branch, so there is no loop.
                    header.TextChanged += (s, e) =>
                    {
                        if (header.Text == "Download Complete")
                            header.Text = "Загрузка завершена";
                        else if (header.Text == "Download Error")
                            header.Text = "Ошибка загрузки";
                    };
                }
            }

            return window;
        }
    }
}
