/*
 * Manages the list of clouds held in Program.Clouds. It shows each cloud in a details ListView
 * with Title, Address, Status and Actions columns. A left click on the Actions cell logs in
 * through LoginService or logs out by clearing the token, and a double-click makes the row's cloud
 * Program.SelectedCloud and closes the form with OK. The lower panel normalizes a typed address
 * into a new CloudItem and passes it to Program.AddCloud. A null or empty Token is treated as
 * logged out everywhere in the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxneVel
{
    public class CloudManagement : Form
    {
        private Panel panel1;
        private ListView lvClouds;
        private ColumnHeader colTitle;
        private ColumnHeader colAddress;
        private ColumnHeader colStatus;
        private ColumnHeader colActions;
        private Label lblClouds;
        private Panel panel2;
        private Button btnAddCloud;
        private Label label1;
        private TextBox txtCloudTitle;
        private TextBox txtCloudAddress;
        private Label label2;
        private CheckBox chkSetDefault;
        private System.ComponentModel.IContainer components = null;

        public CloudManagement()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Calls Program.RefreshPersonalCloud before the list is built, so the rows reflect
        /// Program.Clouds after that update.
        /// </summary>
        private void CloudManagement_Load(object sender, EventArgs e)
        {
            // Refresh cloud list to get latest data
            Program.RefreshPersonalCloud();

            RefreshCloudList();
        }

        /// <summary>
        /// Rebuilds every row from Program.Clouds. The subitems must be added in column order,
        /// because the click handler reads index 3 as the Actions cell. Tag keeps the CloudItem
        /// itself, so the handlers act on the shared object rather than a copy of the row text.
        /// </summary>
        private void RefreshCloudList()
        {
            lvClouds.Items.Clear();

            foreach (var cloud in Program.Clouds)
            {
                var item = new ListViewItem(cloud.Title);
                item.SubItems.Add(cloud.Address);
                // Status and Actions both derive from Token. For example, a cloud with Token ""
                // shows "Not Logged In" and "Login".
                item.SubItems.Add(string.IsNullOrEmpty(cloud.Token) ? "Not Logged In" : "Logged In");
                item.SubItems.Add(string.IsNullOrEmpty(cloud.Token) ? "Login" : "Logout");
                item.Tag = cloud;
                lvClouds.Items.Add(item);
            }
        }

        private void lvClouds_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                var hitTest = lvClouds.HitTest(e.Location);
                if (hitTest.Item != null && hitTest.SubItem != null)
                {
                    // SubItems[0] is the item text (Title), so index 3 is the fourth column,
                    // Actions. The clicked subitem is compared by reference to this cell.
                    var actionsColumn = hitTest.Item.SubItems[3];
                    if (hitTest.SubItem == actionsColumn)
                    {
                        var cloud = hitTest.Item.Tag as CloudItem;
                        if (cloud != null)
                        {
                            HandleLoginAction(cloud);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Toggles login state. It is async void because it runs from a UI event, and the code
        /// after the await resumes on the UI thread, where RefreshCloudList may touch the ListView.
        /// </summary>
        private async void HandleLoginAction(CloudItem cloud)
        {
            if (string.IsNullOrEmpty(cloud.Token))
            {
                // Perform login
                bool success = await LoginService.PerformLoginAsync(cloud);
                // PerformLoginAsync returns false for a duplicate request, an empty token, a
                // five-minute timeout or any error, so all of these show the same failure message.
                if (success)
                {
                    RefreshCloudList();
                }
                else
                {
                    MessageBox.Show($"Login failed for {cloud.Title}. Please try again.", "Login Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                // Logout
                cloud.Token = null;
                // Saves right after clearing the token so the logout persists before the list is
                // redrawn.
                Program.SaveCloudsSilently();
                RefreshCloudList();

                MessageBox.Show($"Logged out from {cloud.Title}", "Logout", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void lvClouds_DoubleClick(object sender, EventArgs e)
        {
            if (lvClouds.SelectedItems.Count > 0)
            {
                // Only the first selected row is used.
                var selectedItem = lvClouds.SelectedItems[0];
                var cloud = selectedItem.Tag as CloudItem;
                if (cloud != null)
                {
                    Program.SelectedCloud = cloud;
                    MessageBox.Show($"Selected cloud: {cloud.Title}", "Cloud Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Setting DialogResult to OK lets a caller that opened this form with
                    // ShowDialog tell a chosen cloud apart from a plain close.
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
            }
        }

        private void btnAddCloud_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtCloudTitle.Text) || string.IsNullOrWhiteSpace(txtCloudAddress.Text))
            {
                MessageBox.Show("Please enter both title and address.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Clean up the address
            string address = txtCloudAddress.Text.Trim();
            if (!address.StartsWith("http://") && !address.StartsWith("https://"))
            {
                address = "https://" + address;
            }
            address = address.TrimEnd('/');

            // The new cloud has no Token, so it is listed as "Not Logged In" until the user logs
            // in.
            var newCloud = new CloudItem
            {
                Title = txtCloudTitle.Text.Trim(),
                Address = address
            };

            Program.AddCloud(newCloud);

            // Set as default if requested
            if (chkSetDefault.Checked)
            {
                // The new cloud is made current only when the box is ticked; otherwise
                // Program.SelectedCloud is left as it was.
                Program.SelectedCloud = newCloud;
            }

            // Clear form
            txtCloudTitle.Clear();
            txtCloudAddress.Clear();
            chkSetDefault.Checked = false;

            // Refresh list
            RefreshCloudList();

            MessageBox.Show($"Cloud '{newCloud.Title}' added successfully!\nAddress: {newCloud.Address}", "Cloud Added", MessageBoxButtons.OK, MessageBoxIcon.Information);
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
            this.panel1 = new Panel();
            this.lvClouds = new ListView();
            this.colTitle = new ColumnHeader();
            this.colAddress = new ColumnHeader();
            this.colStatus = new ColumnHeader();
            this.colActions = new ColumnHeader();
            this.lblClouds = new Label();
            this.panel2 = new Panel();
            this.txtCloudAddress = new TextBox();
            this.label2 = new Label();
            this.txtCloudTitle = new TextBox();
            this.btnAddCloud = new Button();
            this.label1 = new Label();
            this.chkSetDefault = new CheckBox();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.lvClouds);
            this.panel1.Controls.Add(this.lblClouds);
            this.panel1.Location = new Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(700, 200);
            this.panel1.TabIndex = 0;
            // 
            // lvClouds
            // 
            this.lvClouds.Columns.AddRange(new ColumnHeader[] { this.colTitle, this.colAddress, this.colStatus, this.colActions });
            this.lvClouds.FullRowSelect = true;
            this.lvClouds.GridLines = true;
            this.lvClouds.Location = new Point(15, 35);
            this.lvClouds.Name = "lvClouds";
            this.lvClouds.Size = new Size(670, 150);
            this.lvClouds.TabIndex = 3;
            this.lvClouds.UseCompatibleStateImageBehavior = false;
            this.lvClouds.View = View.Details;
            this.lvClouds.DoubleClick += new EventHandler(this.lvClouds_DoubleClick);
            this.lvClouds.MouseClick += new MouseEventHandler(this.lvClouds_MouseClick);
            // 
            // colTitle
            // 
            this.colTitle.Text = "Title";
            this.colTitle.Width = 150;
            // 
            // colAddress
            // 
            this.colAddress.Text = "Address";
            this.colAddress.Width = 250;
            // 
            // colStatus
            // 
            this.colStatus.Text = "Status";
            this.colStatus.Width = 100;
            // 
            // colActions
            // 
            this.colActions.Text = "Actions";
            this.colActions.Width = 150;
            // 
            // lblClouds
            // 
            this.lblClouds.AutoSize = true;
            this.lblClouds.Location = new Point(15, 13);
            this.lblClouds.Name = "lblClouds";
            this.lblClouds.Size = new Size(95, 15);
            this.lblClouds.TabIndex = 2;
            this.lblClouds.Text = "Available Clouds";
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.txtCloudAddress);
            this.panel2.Controls.Add(this.label2);
            this.panel2.Controls.Add(this.txtCloudTitle);
            this.panel2.Controls.Add(this.btnAddCloud);
            this.panel2.Controls.Add(this.label1);
            this.panel2.Controls.Add(this.chkSetDefault);
            this.panel2.Location = new Point(12, 230);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(700, 150);
            this.panel2.TabIndex = 1;
            // 
            // txtCloudAddress
            // 
            this.txtCloudAddress.Location = new Point(18, 83);
            this.txtCloudAddress.Name = "txtCloudAddress";
            this.txtCloudAddress.PlaceholderText = "e.g. https://cloud.example";
            this.txtCloudAddress.Size = new Size(400, 23);
            this.txtCloudAddress.TabIndex = 7;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(15, 65);
            this.label2.Name = "label2";
            this.label2.Size = new Size(52, 15);
            this.label2.TabIndex = 6;
            this.label2.Text = "Address:";
            // 
            // txtCloudTitle
            // 
            this.txtCloudTitle.Location = new Point(18, 31);
            this.txtCloudTitle.Name = "txtCloudTitle";
            this.txtCloudTitle.PlaceholderText = "e.g. My company cloud";
            this.txtCloudTitle.Size = new Size(400, 23);
            this.txtCloudTitle.TabIndex = 5;
            // 
            // btnAddCloud
            // 
            this.btnAddCloud.Location = new Point(450, 50);
            this.btnAddCloud.Name = "btnAddCloud";
            this.btnAddCloud.Size = new Size(100, 30);
            this.btnAddCloud.TabIndex = 4;
            this.btnAddCloud.Text = "Add Cloud";
            this.btnAddCloud.UseVisualStyleBackColor = true;
            this.btnAddCloud.Click += new EventHandler(this.btnAddCloud_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(15, 13);
            this.label1.Name = "label1";
            this.label1.Size = new Size(29, 15);
            this.label1.TabIndex = 2;
            this.label1.Text = "Title";
            // 
            // chkSetDefault
            // 
            this.chkSetDefault.Location = new Point(18, 112);
            this.chkSetDefault.Name = "chkSetDefault";
            this.chkSetDefault.Size = new Size(191, 24);
            this.chkSetDefault.TabIndex = 8;
            this.chkSetDefault.Text = "Set as default";
            // 
            // CloudManagement
            // 
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(730, 400);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.MaximizeBox = false;
            this.Name = "CloudManagement";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Cloud Management";
            this.Load += new EventHandler(this.CloudManagement_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
