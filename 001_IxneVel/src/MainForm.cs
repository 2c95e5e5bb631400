/*
 * A window with a label for the personal web server and four buttons that open the other screens.
 * The label is filled once on Load from AllocatedPort and FullPersonalWebServerUrl, so both must
 * be set before the form is shown, and later changes to them do not reach it. Cloud Management and
 * Font Test open as modal dialogs that are disposed on close. Each click on Agent or Browser Log
 * opens another modeless window owned by this form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using IxneVel.Browsers.VELRAVELPortableBrowser;
using IxneVel.Utils;

namespace IxneVel
{
    /// <summary>
    /// The main window: shows the personal web server and opens every other screen.
    /// </summary>
    public class MainForm : Form
    {
        public int AllocatedPort { get; set; }
        public string FullPersonalWebServerUrl { get; set; }

        private Label lblServer;
        private Button btnCloudManagement;
        private Button btnAgent;
        private Button btnBrowserLog;
        private Button btnFontTest;

        public MainForm()
        {
            InitializeComponent();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            lblServer.Text = $"Personal web server: {FullPersonalWebServerUrl} (port {AllocatedPort})";
        }

        private void btnCloudManagement_Click(object sender, EventArgs e)
        {
            using (var cloudManagement = new CloudManagement())
            {
                cloudManagement.ShowDialog(this);
            }
        }

        private void btnAgent_Click(object sender, EventArgs e)
        {
            // The URL is read at click time, not at load.
            new VELRAVELAgentTip(FullPersonalWebServerUrl).Show(this);
        }

        private void btnBrowserLog_Click(object sender, EventArgs e)
        {
            new BrowserLog().Show(this);
        }

        private void btnFontTest_Click(object sender, EventArgs e)
        {
            using (var fontTest = new FontTestForm())
            {
                fontTest.ShowDialog(this);
            }
        }

        private Button AddButton(string name, string text, int top, EventHandler click)
        {
            var button = new Button
            {
                Name = name,
                Text = text,
                Location = new Point(20, top),
                Size = new Size(260, 36),
                Font = FontManager.GetOutfitFont(10, FontStyle.Regular)
            };
            button.Click += click;
            Controls.Add(button);
            return button;
        }

        /// <summary>
        /// The buttons sit 46 pixels apart (36 high plus a 10 pixel gap), from 70 to 208, and the
        /// 270 pixel client height leaves 26 pixels below the last one.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.lblServer = new Label
            {
                Name = "lblServer",
                Location = new Point(20, 20),
                Size = new Size(460, 40),
                Font = FontManager.GetOutfitFont(9, FontStyle.Regular)
            };
            this.Controls.Add(this.lblServer);
            this.btnCloudManagement = AddButton("btnCloudManagement", "Cloud Management", 70, btnCloudManagement_Click);
            this.btnAgent = AddButton("btnAgent", "Agent", 116, btnAgent_Click);
            this.btnBrowserLog = AddButton("btnBrowserLog", "Browser Log", 162, btnBrowserLog_Click);
            this.btnFontTest = AddButton("btnFontTest", "Font Test", 208, btnFontTest_Click);
            this.ClientSize = new Size(500, 270);
            this.Name = "MainForm";
            this.Text = "IxneVel";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Load += new EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
        }
    }
}
