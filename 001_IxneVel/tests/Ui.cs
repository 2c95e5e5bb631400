using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxneVel.Tests
{
    /// <summary>
    /// Runs forms on the test's thread: the WinForms synchronization context, and a timer that
    /// records the title of each modal dialog (message boxes included) and closes it; the user's
    /// settings go to config/ in the test folder.
    /// </summary>
    internal static class Ui
    {
        public static readonly List<string> Dialogs = new List<string>();
        private static System.Windows.Forms.Timer _closer;

        public static void Start()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config"));
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Dialogs.Clear();
            _closer?.Dispose();
            _closer = new System.Windows.Forms.Timer { Interval = 100 };
            _closer.Tick += (s, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    Dialogs.Add(form.Text);
                    form.Close();
                }
            };
            _closer.Start();
        }

        public static void PumpUntil(Func<bool> done, int milliseconds = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        public static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true).Single();

        /// <summary>
        /// Calls a non-public method, e.g. a control's OnKeyPress, as the event loop would.
        /// </summary>
        public static void Call(object target, Type type, string method, params object[] args) =>
            type.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);

        public static string RepoFolder
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
                return dir.FullName;
            }
        }
    }
}
