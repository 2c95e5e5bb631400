/*
 * Starts a local TormeVan server process on an allocated port and opens the main form pointed at
 * it, through one lazily created shared instance. StartMelvoVelService first kills a running
 * tormevan process. It then takes the port from Program.AllocatedPort or BrowserControlManager,
 * finds and launches the executable with its output echoed to the console, and finally builds the
 * URL and shows MainForm. PersonalUrl is shared state: the launch reads it as a base ending in a
 * colon, and only afterwards is it rewritten to include the port. StopMelvoVelService kills the
 * started process and disposes any browser launch timer.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using IxneVel.Browsers;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace IxneVel
{
    public class MelvoVelServiceManager
    {
        /// <summary>
        /// Created on the first read of Instance; the private constructor keeps other code from
        /// making more.
        /// </summary>
        private static MelvoVelServiceManager _instance;

        public static MelvoVelServiceManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MelvoVelServiceManager();
                }
                return _instance;
            }
        }

        private Process _melvovelProcess;
        private int _allocatedPort;
        private System.Windows.Forms.Timer _browserLaunchTimer;

        // Configuration constants
        private const string NanoServerConfigPath = "nano-server.json";
        /// <summary>
        /// Holds the base ending in a colon until StartMelvoVelService appends the port;
        /// LaunchDefaultBrowser and MainForm use the full form.
        /// </summary>
        public string PersonalUrl = "http://personal.agentsite.example:";

        private MelvoVelServiceManager()
        {
        }

        public void StartMelvoVelService()
        {
            try
            {
                // Kill existing processes
                KillExistingMelvoVelProcesses();

                // Allocate port
                _allocatedPort = Program.AllocatedPort > 0 ? Program.AllocatedPort : BrowserControlManager.AllocatePort();

                // Start TormeVan process
                StartTormeVanProcess();

                // Must run after StartTormeVanProcess, whose --urls argument appends the port to
                // the bare base itself; with port 5123, both end up as the base followed by 5123.
                PersonalUrl = "http://personal.agentsite.example:" + _allocatedPort;

                var mainForm = new MainForm();
                mainForm.AllocatedPort = _allocatedPort;
                mainForm.FullPersonalWebServerUrl = this.PersonalUrl;
                mainForm.Show();
            }
            catch (Exception ex)
            {
                // Any failure, including a cancelled file dialog, is only logged, so no form is
                // shown and the caller sees no exception.
                Console.WriteLine($"Error starting MelvoVel service: {ex.Message}");
            }
        }

        private void KillExistingMelvoVelProcesses()
        {
            var processes = Process.GetProcesses();
            foreach (var process in processes)
            {
                try
                {
                    if (process is null) continue;

                    // ToLower makes the name match case-insensitive; the break stops after the
                    // first match, and Kill(true) also ends that process's child processes.
                    if (process.ProcessName?.ToLower() is "tormevan")
                    {
                        process.Kill(true);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A process that exits or refuses access during the loop is logged and
                    // skipped.
                    Console.WriteLine($"Error killing existing process: {ex.Message}");
                    continue;
                }
            }
        }

        private void StartTormeVanProcess()
        {
            var originalFile = new FileInfo(Application.ExecutablePath);
            var workingFolder = originalFile?.Directory;
            string nanoServerPath = Path.Combine(workingFolder.FullName, "LocalWS", "TormeVan.exe");
            string configPath = Path.Combine(originalFile.Directory.FullName, NanoServerConfigPath);

            // Lookup order: LocalWS\TormeVan.exe beside the application, then the ProcName path
            // saved in nano-server.json, then a file dialog whose choice is saved for later runs.
            if (!File.Exists(nanoServerPath))
            {
                if (File.Exists(configPath))
                {
                    var configJson = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(configPath));
                    // A missing ProcName leaves null here; File.Exists(null) returns false, so the
                    // dialog is shown next.
                    nanoServerPath = configJson["ProcName"]?.ToString();
                }

                if (!File.Exists(nanoServerPath))
                {
                    var openFileDialog = new OpenFileDialog();
                    openFileDialog.Filter = "Executable VELRAVEL Server (*.exe)|*.exe";

                    if (openFileDialog.ShowDialog() is DialogResult.OK)
                    {
                        File.WriteAllText(configPath, JsonConvert.SerializeObject(new { ProcName = openFileDialog.FileName }));
                        nanoServerPath = openFileDialog.FileName;
                    }
                    else
                    {
                        // Propagates to StartMelvoVelService, which logs it.
                        throw new FileNotFoundException("TormeVan.exe not found and user cancelled file selection.");
                    }
                }
            }

            // Output can only be redirected with UseShellExecute off; Arguments relies on
            // PersonalUrl still being the bare base.
            var startInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                WorkingDirectory = new FileInfo(nanoServerPath).Directory.FullName,
                FileName = nanoServerPath,
                Arguments = $"--urls {PersonalUrl}{_allocatedPort}",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            try
            {
                _melvovelProcess = new Process();
                _melvovelProcess.StartInfo = startInfo;
                _melvovelProcess.OutputDataReceived += TormeVanProcess_OutputDataReceived;
                _melvovelProcess.ErrorDataReceived += TormeVanProcess_ErrorDataReceived;
                _melvovelProcess.Exited += TormeVanProcess_Exited;
                // Exited fires only with this set; the two read-line calls must come after Start.
                _melvovelProcess.EnableRaisingEvents = true;
                _melvovelProcess.Start();
                _melvovelProcess.BeginOutputReadLine();
                _melvovelProcess.BeginErrorReadLine();

                Program._processToClear.Add(_melvovelProcess);

                Console.WriteLine($"TormeVan started on port {_allocatedPort}");

                // Give the server time to start
                Thread.Sleep(2000);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error starting TormeVan: {ex.Message}");
                // Rethrows so that StartMelvoVelService skips building the URL and showing the
                // form.
                throw;
            }
        }

        private void ScheduleBrowserLaunch()
        {
            _browserLaunchTimer = new System.Windows.Forms.Timer();
            _browserLaunchTimer.Interval = 1000; // 1 second delay
            // The Windows Forms timer ticks on the UI thread; stopping and disposing it inside the
            // first tick makes it fire once.
            _browserLaunchTimer.Tick += (sender, e) =>
            {
                LaunchDefaultBrowser();
                _browserLaunchTimer.Stop();
                _browserLaunchTimer.Dispose();
            };
            _browserLaunchTimer.Start();
        }

        private void LaunchDefaultBrowser()
        {
            try
            {
                // UseShellExecute lets the shell open the URL in the default browser.
                var startInfo = new ProcessStartInfo(PersonalUrl)
                {
                    UseShellExecute = true
                };
                Process.Start(startInfo);
                Console.WriteLine($"Launched default browser to {PersonalUrl}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error launching browser: {ex.Message}");
            }
        }

        private void TormeVanProcess_Exited(object sender, EventArgs e)
        {
            Console.WriteLine("TormeVan process exited");
        }


        private void TormeVanProcess_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Data is null when the stream closes; empty lines are dropped as well.
            if (string.IsNullOrEmpty(e.Data) is false)
            {
                Console.WriteLine($"TormeVan Error: {e.Data}");
            }
        }

        private void TormeVanProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data) is false)
            {
                Console.WriteLine($"TormeVan Output: {e.Data}");
            }
        }

        public void StopMelvoVelService()
        {
            try
            {
                // Kill() here ends only this process, unlike the tree kill at startup; the
                // HasExited check skips a process that has already quit.
                if (_melvovelProcess != null && !_melvovelProcess.HasExited)
                {
                    _melvovelProcess.Kill();
                }

                // Null when ScheduleBrowserLaunch never ran.
                _browserLaunchTimer?.Stop();
                _browserLaunchTimer?.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error stopping MelvoVel service: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns 0 until StartMelvoVelService has assigned a port.
        /// </summary>
        public int GetAllocatedPort()
        {
            return _allocatedPort;
        }
    }
}
