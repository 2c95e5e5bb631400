/*
 * Builds a fixed demo dialog entirely in code. Each control takes a font from
 * FontManager.GetOutfitFont at various sizes and styles, and one label reports whether
 * FontManager.OutfitFamily loaded. The Close button carries DialogResult.OK, so it ends the dialog
 * when the form is shown modally.
 */
using System.Drawing;
using System.Windows.Forms;
using IxneVel.Utils;

namespace IxneVel
{
    public class FontTestForm : Form
    {
        public FontTestForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            // Form properties
            this.Text = "Font Test - Outfit Font Demo";
            this.Size = new Size(600, 400);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // Create labels with different font sizes
            var titleLabel = new Label
            {
                Text = "Outfit Font Test",
                Location = new Point(20, 20),
                Size = new Size(300, 30),
                Font = FontManager.GetOutfitFont(16, FontStyle.Bold)
            };

            var subtitleLabel = new Label
            {
                Text = "This form demonstrates the Outfit font system",
                Location = new Point(20, 60),
                Size = new Size(400, 20),
                Font = FontManager.GetOutfitFont(10, FontStyle.Regular)
            };

            var buttonTest = new Button
            {
                Text = "Test Button",
                Location = new Point(20, 100),
                Size = new Size(120, 35),
                Font = FontManager.GetOutfitFont(9, FontStyle.Bold),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };

            var textBoxTest = new TextBox
            {
                Text = "Sample text input",
                Location = new Point(20, 150),
                Size = new Size(200, 25),
                Font = FontManager.GetOutfitFont(9, FontStyle.Regular)
            };

            // Font info label
            var fontInfoLabel = new Label
            {
                Text = $"Font Information:\n{GetFontInfo()}",
                Location = new Point(20, 200),
                Size = new Size(500, 120),
                Font = FontManager.GetOutfitFont(8, FontStyle.Regular),
                ForeColor = Color.Gray
            };

            var closeButton = new Button
            {
                Text = "Close",
                Location = new Point(500, 330),
                Size = new Size(80, 30),
                Font = FontManager.GetOutfitFont(9, FontStyle.Regular),
                DialogResult = DialogResult.OK
            };

            // Add controls
            this.Controls.AddRange(new Control[]
            {
                titleLabel,
                subtitleLabel,
                buttonTest,
                textBoxTest,
                fontInfoLabel,
                closeButton
            });

            this.ResumeLayout(false);
        }

        /// <summary>
        /// Only the first two lines depend on FontManager; the numbered fallback chain is constant
        /// text and is not read from FontManager.
        /// </summary>
        private string GetFontInfo()
        {
            var info = new System.Text.StringBuilder();
            info.AppendLine($"Outfit Available: {(FontManager.OutfitFamily != null ? "Yes" : "No")}");
            info.AppendLine($"Outfit Name: {FontManager.OutfitFamily?.Name ?? "Not Available"}");
            info.AppendLine();
            info.AppendLine("Fallback Chain:");
            info.AppendLine("1. Outfit (if available)");
            info.AppendLine("2. Segoe UI");
            info.AppendLine("3. Tahoma");
            info.AppendLine("4. Microsoft Sans Serif");
            info.AppendLine("5. Arial");

            return info.ToString();
        }
    }
}
