/*
 * Shows a diagnostic window for the Chrome control connection and lets the user change the port it
 * uses. On load it fills the port box from BrowserControlManager.Chrome.Port, writes
 * BrowserControlManager.Log into the text area, then adds the process ID and command line of every
 * running chrome.exe, found with a WMI query. Both port handlers write straight to the shared
 * BrowserControlManager.Chrome.Port. The text box changes it silently on each parsable edit, and
 * the button changes it with feedback.
 */
using System;
using System.Drawing;
using System.Management;
using System.Windows.Forms;
using IxneVel.Browsers;

namespace IxneVel
{
    public class BrowserLog : Form
    {
        private Panel pnlPort;
        private Panel pnlLog;
        private Label label1;
        private RichTextBox richTextBox1;
        private Label lblPort;
        private TextBox txtPort;
        private Button btnApplyPort;
        private System.ComponentModel.IContainer components = null;

        public BrowserLog()
        {
            InitializeComponent();
        }

        private void BrowserLog_Load(object sender, EventArgs e)
        {
            // WQL query over Win32_Process. The ORDER BY is absent, so processes are listed in
            // whatever order WMI returns them.
            string searchQuery = "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'chrome.exe'";

            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(searchQuery);

            // Setting Text raises txtPort_TextChanged, which parses this same value and writes it
            // back to the port unchanged.
            txtPort.Text = BrowserControlManager.Chrome.Port.ToString();

            // Assigning SelectedText inserts at the caret and leaves nothing selected, so each
            // later += reads an empty selection and appends its text after what was inserted.
            richTextBox1.SelectedText = BrowserControlManager.Log;

            using ManagementObjectCollection processes = searcher.Get();
            foreach (ManagementObject process in processes)
            {
                // WMI can return null for either property, for example a CommandLine the current
                // account may not read, so "N/A" is shown instead.
                string processId = process["ProcessId"]?.ToString() ?? "N/A";
                string commandLine = process["CommandLine"]?.ToString() ?? "N/A";

                richTextBox1.SelectedText += $"\n\nProcess ID: {processId}, Command Line: {commandLine}\n\n";
            }
        }

        /// <summary>
        /// Updates the port on every edit that parses. Text that does not parse, such as "" or
        /// "92a2", leaves the previous port in place.
        /// </summary>
        private void txtPort_TextChanged(object sender, EventArgs e)
        {
            if (int.TryParse(txtPort.Text, out int port))
            {
                BrowserControlManager.Chrome.Port = port;
            }
        }

        private void btnApplyPort_Click(object sender, EventArgs e)
        {
            // int.TryParse accepts any Int32 text, so "-5" passes this check just as "9222" does.
            if (!int.TryParse(txtPort.Text, out int port))
            {
                MessageBox.Show("Please enter a valid port number.", "Invalid Port", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            BrowserControlManager.Chrome.Port = port;

            MessageBox.Show("Successfully changed the port.\nYou can close the Browser Log window and try again.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.pnlPort = new Panel();
            this.btnApplyPort = new Button();
            this.txtPort = new TextBox();
            this.lblPort = new Label();
            this.pnlLog = new Panel();
            this.richTextBox1 = new RichTextBox();
            this.label1 = new Label();
            this.pnlPort.SuspendLayout();
            this.pnlLog.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlPort
            // 
            this.pnlPort.Controls.Add(this.btnApplyPort);
            this.pnlPort.Controls.Add(this.txtPort);
            this.pnlPort.Controls.Add(this.lblPort);
            this.pnlPort.Dock = DockStyle.Top;
            this.pnlPort.Location = new Point(0, 0);
            this.pnlPort.Name = "pnlPort";
            this.pnlPort.Size = new Size(842, 44);
            this.pnlPort.TabIndex = 2;
            // 
            // btnApplyPort
            // 
            this.btnApplyPort.Location = new Point(153, 6);
            this.btnApplyPort.Name = "btnApplyPort";
            this.btnApplyPort.Size = new Size(75, 23);
            this.btnApplyPort.TabIndex = 2;
            this.btnApplyPort.Text = "Apply";
            this.btnApplyPort.UseVisualStyleBackColor = true;
            this.btnApplyPort.Click += new EventHandler(this.btnApplyPort_Click);
            // 
            // txtPort
            // 
            this.txtPort.Location = new Point(47, 6);
            this.txtPort.Name = "txtPort";
            this.txtPort.Size = new Size(100, 23);
            this.txtPort.TabIndex = 1;
            this.txtPort.TextChanged += new EventHandler(this.txtPort_TextChanged);
            // 
            // lblPort
            // 
            this.lblPort.AutoSize = true;
            this.lblPort.Location = new Point(12, 9);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new Size(29, 15);
            this.lblPort.TabIndex = 0;
            this.lblPort.Text = "Port";
            // 
            // pnlLog
            // 
            this.pnlLog.Controls.Add(this.richTextBox1);
            this.pnlLog.Controls.Add(this.label1);
            this.pnlLog.Dock = DockStyle.Fill;
            this.pnlLog.Location = new Point(0, 44);
            this.pnlLog.Name = "pnlLog";
            this.pnlLog.Size = new Size(842, 422);
            this.pnlLog.TabIndex = 3;
            // 
            // richTextBox1
            // 
            this.richTextBox1.Dock = DockStyle.Fill;
            this.richTextBox1.Location = new Point(0, 15);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new Size(842, 407);
            this.richTextBox1.TabIndex = 3;
            this.richTextBox1.Text = "";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Dock = DockStyle.Top;
            this.label1.Location = new Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(35, 15);
            this.label1.TabIndex = 2;
            this.label1.Text = "Logs:";
            // 
            // BrowserLog
            // 
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(842, 466);
            this.Controls.Add(this.pnlLog);
            this.Controls.Add(this.pnlPort);
            this.Name = "BrowserLog";
            this.Text = "BrowserLog";
            this.Load += new EventHandler(this.BrowserLog_Load);
            this.pnlPort.ResumeLayout(false);
            this.pnlPort.PerformLayout();
            this.pnlLog.ResumeLayout(false);
            this.pnlLog.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
