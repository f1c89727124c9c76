using System.Drawing;
using System.Windows.Forms;

namespace dorlenex
{
    partial class ExternalWarning
    {
        private System.ComponentModel.IContainer components = null;
        private Label labelHeader;
        private TextBox textBoxURL;
        private Button buttonOpen;
        private Button buttonOpenAndForget;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.labelHeader = new Label();
            this.textBoxURL = new TextBox();
            this.buttonOpen = new Button();
            this.buttonOpenAndForget = new Button();
            this.SuspendLayout();
            // 
            // labelHeader
            // 
            this.labelHeader.AutoSize = true;
            this.labelHeader.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
            this.labelHeader.Location = new Point(12, 9);
            this.labelHeader.Name = "labelHeader";
            this.labelHeader.Size = new Size(381, 20);
            this.labelHeader.TabIndex = 0;
            this.labelHeader.Text = "Вы собираетесь перейти по внешнему URL ";
            // 
            // textBoxURL
            // 
            this.textBoxURL.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.textBoxURL.Location = new Point(16, 44);
            this.textBoxURL.Name = "textBoxURL";
            this.textBoxURL.ReadOnly = true;
            this.textBoxURL.Size = new Size(377, 22);
            this.textBoxURL.TabIndex = 1;
            // 
            // buttonOpen
            // 
            this.buttonOpen.Location = new Point(16, 84);
            this.buttonOpen.Name = "buttonOpen";
            this.buttonOpen.Size = new Size(157, 23);
            this.buttonOpen.TabIndex = 2;
            this.buttonOpen.Text = "Открыть URL в браузере";
            this.buttonOpen.UseVisualStyleBackColor = true;
            this.buttonOpen.Click += new System.EventHandler(this.buttonOpen_Click);
            // 
            // buttonOpenAndForget
            // 
            this.buttonOpenAndForget.Location = new Point(179, 84);
            this.buttonOpenAndForget.Name = "buttonOpenAndForget";
            this.buttonOpenAndForget.Size = new Size(214, 23);
            this.buttonOpenAndForget.TabIndex = 3;
            this.buttonOpenAndForget.Text = "Открыть и не показывать снова";
            this.buttonOpenAndForget.UseVisualStyleBackColor = true;
            this.buttonOpenAndForget.Click += new System.EventHandler(this.buttonOpenAndForget_Click);
            // 
            // ExternalWarning
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(412, 121);
            this.Controls.Add(this.buttonOpenAndForget);
            this.Controls.Add(this.buttonOpen);
            this.Controls.Add(this.textBoxURL);
            this.Controls.Add(this.labelHeader);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ExternalWarning";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Переадресация";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
