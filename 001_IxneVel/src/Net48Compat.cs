using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace IxneVel
{
    /// <summary>
    /// Members that newer .NET has and net48 (run on Mono) lacks.
    /// </summary>
    public static class Net48Compat
    {
        extension(TextBox box)
        {
            /// <summary>
            /// A grey hint shown over the box while it is empty; Text stays empty.
            /// </summary>
            public string PlaceholderText
            {
                get => box.Controls["placeholder"]?.Text;
                set
                {
                    var hint = new Label { Name = "placeholder", Text = value, ForeColor = SystemColors.GrayText, BackColor = box.BackColor, Dock = DockStyle.Fill };
                    hint.Click += (s, e) => box.Focus();
                    box.TextChanged += (s, e) => hint.Visible = box.TextLength == 0;
                    box.Controls.Add(hint);
                }
            }
        }

        extension(Process process)
        {
            /// <summary>
            /// With entireProcessTree, the children (read from /proc, where Mono runs) are ended first.
            /// </summary>
            public void Kill(bool entireProcessTree)
            {
                string children = $"/proc/{process.Id}/task/{process.Id}/children";
                if (entireProcessTree && File.Exists(children))
                {
                    foreach (var id in File.ReadAllText(children).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        Process.GetProcessById(int.Parse(id)).Kill(true);
                    }
                }
                process.Kill();
            }
        }
    }
}
