/*
 * Main loads the saved clouds, takes an optional port from the first argument, starts the personal
 * web server and runs the MainForm it then finds among the open forms. When that loop ends, or
 * when there is no MainForm, it ends every process in _processToClear. The cloud list and the
 * selection persist as JSON, with the selection stored as its index in the list. Setting
 * SelectedCloud, AddCloud and RefreshPersonalCloud each rewrite the file at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxneVel
{
    /// <summary>
    /// Starts the personal web server and MainForm, and keeps the clouds and the selected one in
    /// IxneVel/clouds.json in the user's application data folder.
    /// </summary>
    public static class Program
    {
        private const string CloudsConfigPath = "clouds.json";
        private const string PersonalCloudTitle = "Personal";

        /// <summary>
        /// A port given as the first argument; 0 lets MelvoVelServiceManager allocate one.
        /// </summary>
        public static int AllocatedPort;
        public static List<CloudItem> Clouds = new List<CloudItem>();
        /// <summary>
        /// Ended together with their children once Main's message loop returns.
        /// </summary>
        public static List<Process> _processToClear = new List<Process>();
        private static CloudItem _selectedCloud;

        public static CloudItem SelectedCloud
        {
            get => _selectedCloud;
            // Assigning a cloud that is not in Clouds saves index -1, which loads back as no
            // selection.
            set
            {
                _selectedCloud = value;
                SaveCloudsSilently();
            }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            LoadClouds();
            if (args.Length > 0)
            {
                // A non-numeric argument leaves AllocatedPort at 0.
                int.TryParse(args[0], out AllocatedPort);
            }

            MelvoVelServiceManager.Instance.StartMelvoVelService();

            // Without MainForm (the server could not be started) there is nothing to run.
            var mainForm = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            if (mainForm != null)
            {
                Application.Run(mainForm);
            }

            foreach (var process in _processToClear)
            {
                // Processes that have already exited are skipped. Any exception, including one
                // from a process that exits between the check and the kill, is logged so that the
                // rest are still ended.
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(true);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error ending process: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// On Mono, ApplicationData follows XDG_CONFIG_HOME, which the tests point at their own
        /// config folder.
        /// </summary>
        private static string CloudsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxneVel", CloudsConfigPath);

        public static void LoadClouds()
        {
            // Sets the field rather than the property, so loading never rewrites the file; with no
            // file the list stays empty and nothing is selected.
            Clouds = new List<CloudItem>();
            _selectedCloud = null;
            if (!File.Exists(CloudsFile)) return;

            var config = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(CloudsFile));
            Clouds = config["Clouds"]?.ToObject<List<CloudItem>>() ?? Clouds;
            int selected = config["SelectedCloud"]?.ToObject<int>() ?? -1;
            // The stored index picks the cloud: for example, 1 with two clouds gives the second,
            // while -1 or an index past the end gives none.
            _selectedCloud = selected >= 0 && selected < Clouds.Count ? Clouds[selected] : null;
        }

        public static void AddCloud(CloudItem cloud)
        {
            Clouds.Add(cloud);
            SaveCloudsSilently();
        }

        /// <summary>
        /// Failures are written to the console only.
        /// </summary>
        public static void SaveCloudsSilently()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CloudsFile));
                File.WriteAllText(CloudsFile, JsonConvert.SerializeObject(new { Clouds, SelectedCloud = Clouds.IndexOf(_selectedCloud) }, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving clouds: {ex.Message}");
            }
        }

        /// <summary>
        /// Points the personal cloud at this run's personal web server, adding it on first use.
        /// </summary>
        public static void RefreshPersonalCloud()
        {
            if (MelvoVelServiceManager.Instance.GetAllocatedPort() <= 0) return;

            var personal = Clouds.FirstOrDefault(c => c.Title == PersonalCloudTitle);
            if (personal == null)
            {
                personal = new CloudItem { Title = PersonalCloudTitle, Description = "The personal web server on this machine" };
                // Inserting at the front leaves the selection intact, because each save recomputes
                // its index from the list.
                Clouds.Insert(0, personal);
            }
            personal.Address = MelvoVelServiceManager.Instance.PersonalUrl;
            SaveCloudsSilently();
        }
    }
}
