/*
 * xUnit tests that run the app's forms on the test thread through Ui, whose timer records and
 * closes each modal dialog, so the assertions read dialog titles from Ui.Dialogs. The first test
 * instead launches IxneVel.exe under mono against a shell script that records its process id and
 * arguments. It checks the server command line and that a leftover TormeVan process is ended. The
 * other tests drive MainForm, CloudManagement, BrowserLog and the agent's tabbed browser by
 * setting control text, clicking buttons and calling non-public event methods, with a local
 * HttpListener serving titled pages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using IxneVel.Browsers;
using IxneVel.Browsers.VELRAVELPortableBrowser;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxneVel.Tests
{
    public class IxneVelTests
    {
        [Fact]
        public void Start_RunsTheServerOnTheAllocatedPort_AndShowsMainForm()
        {
            Ui.Start();
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string server = Path.Combine(folder, "fake-tormevan.sh");
            string argsFile = server + ".args";
            File.Delete(argsFile);
            // The script writes its own process id followed by its arguments, and exec keeps that
            // id for sleep so the process can be killed later.
            File.WriteAllText(server, $"#!/bin/sh\necho \"$$ $@\" > {argsFile}\nexec sleep 60\n");
            Process.Start("chmod", $"+x {server}").WaitForExit();
            File.WriteAllText(Path.Combine(folder, "nano-server.json"), new JObject { ["ProcName"] = server }.ToString());
            string leftover = Path.Combine(folder, "leftover", "TormeVan");
            Directory.CreateDirectory(Path.GetDirectoryName(leftover));
            // A copy of sleep named TormeVan acts as a server left from an earlier run; the
            // assertion below needs it to have ended.
            File.Copy("/bin/sleep", leftover, true);
            var oldServer = Process.Start(leftover, "60");

            var ixneVel = Process.Start(new ProcessStartInfo("mono", Path.Combine(folder, "IxneVel.exe")) { UseShellExecute = false });
            try
            {
                // Waiting for the trailing newline keeps a half-written file from being read.
                Ui.PumpUntil(() => File.Exists(argsFile) && File.ReadAllText(argsFile).EndsWith("\n"));
                // The fields are the process id, then --urls, then the URL, which still carries
                // the newline and so is trimmed.
                var args = File.ReadAllText(argsFile).Split(' ');
                Assert.Equal("--urls", args[1]);
                Assert.Matches(@"^http://personal\.agentsite\.example:[1-9][0-9]*$", args[2].Trim());
                // The server that an earlier run left behind is ended before the new one starts.
                Assert.True(oldServer.HasExited);
                // Main stays only in MainForm's message loop.
                Assert.False(ixneVel.WaitForExit(4000));
                // Killing the mono process below would not end the script's sleep, so it is ended
                // by id here.
                Process.GetProcessById(int.Parse(args[0])).Kill();
            }
            finally
            {
                ixneVel.Kill();
                if (!oldServer.HasExited) oldServer.Kill();
            }
        }

        [Fact]
        public void MainForm_OpensEveryScreen()
        {
            Ui.Start();
            // Nothing listens on port 1; the values only fill the label and give the agent a URL.
            using (var main = new MainForm { AllocatedPort = 1, FullPersonalWebServerUrl = "http://localhost:1" })
            {
                main.Show();
                // PerformClick on a button that opens a modal dialog returns only after Ui's timer
                // closes it, so Dialogs receives the titles in click order.
                foreach (var button in new[] { "btnCloudManagement", "btnFontTest", "btnBrowserLog", "btnAgent" })
                {
                    Ui.Find<Button>(main, button).PerformClick();
                }

                Assert.Equal(new[] { "Cloud Management", "Font Test - Outfit Font Demo" }, Ui.Dialogs);
                Assert.Single(Application.OpenForms.OfType<BrowserLog>());
                Assert.Single(Application.OpenForms.OfType<VELRAVELAgentTip>());
            }
        }

        [Fact]
        public void CloudManagement_AddsDefaultCloud_SignsInAndOut_AndKeepsItAcrossRestart()
        {
            Ui.Start();
            // Ui.Start pointed the settings folder at config/, so this clears any clouds that an
            // earlier test saved there.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "IxneVel", "clouds.json"));
            Program.LoadClouds();
            string path = Environment.GetEnvironmentVariable("PATH");
            // The stub folder goes first on PATH, so its programs are found before any installed
            // ones during sign-in.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Ui.RepoFolder, "stubs", "SignInBrowser") + ":" + path);
            using (var form = new CloudManagement())
            {
                form.Show();
                var add = Ui.Find<Button>(form, "btnAddCloud");
                Ui.Find<TextBox>(form, "txtCloudAddress").Text = "localhost:1/";
                add.PerformClick();
                // An address without a title is rejected with a Validation Error and adds nothing.
                Assert.Equal("Validation Error", Ui.Dialogs.Last());
                Assert.DoesNotContain(Program.Clouds, c => c.Title == "Acme");

                Ui.Find<TextBox>(form, "txtCloudTitle").Text = "Acme";
                Ui.Find<CheckBox>(form, "chkSetDefault").Checked = true;
                add.PerformClick();
                var cloud = Program.Clouds.Single(c => c.Title == "Acme");
                Assert.Equal("https://localhost:1", cloud.Address);
                Assert.Same(cloud, Program.SelectedCloud);

                // HandleLoginAction signs in a cloud that has no token; messages are pumped until
                // the token is set.
                Ui.Call(form, typeof(CloudManagement), "HandleLoginAction", cloud);
                Ui.PumpUntil(() => !string.IsNullOrEmpty(cloud.Token));
                // Reloading from disk shows that the token and the selection were saved, not only
                // held in memory.
                Program.LoadClouds();
                Assert.Equal(cloud.Token, Program.SelectedCloud.Token);
                Assert.Equal("Acme", Program.SelectedCloud.Title);

                // On a signed-in cloud the same action signs out, and the cleared token is saved
                // as well.
                Ui.Call(form, typeof(CloudManagement), "HandleLoginAction", Program.SelectedCloud);
                Assert.Equal("Logout", Ui.Dialogs.Last());
                Program.LoadClouds();
                Assert.Null(Program.SelectedCloud.Token);
            }
            Environment.SetEnvironmentVariable("PATH", path);
        }

        [Fact]
        public void BrowserLog_ShowsLogAndChromeProcesses_AndAppliesOnlyValidPorts()
        {
            Ui.Start();
            string chrome = Path.Combine(Path.GetTempPath(), "chrome.exe");
            // A copy of sleep named chrome.exe, so it appears in the log's Chrome process list
            // together with its command line.
            File.Copy("/bin/sleep", chrome, true);
            var process = Process.Start(chrome, "30");
            try
            {
                BrowserControlManager.AllocatePort();
                using (var log = new BrowserLog())
                {
                    log.Show();
                    string text = Ui.Find<RichTextBox>(log, "richTextBox1").Text;
                    Assert.Contains("Allocated port", text);
                    Assert.Contains($"Process ID: {process.Id}, Command Line: {chrome} 30", text);

                    var port = Ui.Find<TextBox>(log, "txtPort");
                    var apply = Ui.Find<Button>(log, "btnApplyPort");
                    port.Text = "9333";
                    // 9333 is expected to take effect as it is typed; the invalid 93x then leaves
                    // the port unchanged, and Apply reports Invalid Port.
                    port.Text = "93x";
                    apply.PerformClick();
                    Assert.Equal(9333, BrowserControlManager.Chrome.Port);
                    Assert.Equal("Invalid Port", Ui.Dialogs.Last());
                    port.Text = "9444";
                    apply.PerformClick();
                    Assert.Equal(9444, BrowserControlManager.Chrome.Port);
                    Assert.Equal("Success", Ui.Dialogs.Last());
                }
            }
            finally
            {
                process.Kill();
            }
        }

        [Fact]
        public void TabbedBrowser_OpensNewWindowsAsTabs_ClosesOnMiddleClick_NavigatesOnEnter_AndHandsStepsToTheAgent()
        {
            Ui.Start();
            int serverPort = BrowserControlManager.AllocatePort();
            string url = $"http://localhost:{serverPort}/";
            var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            // Each request gets a page titled "Page " plus its path, and the tab texts are checked
            // against these titles.
            ServePages(server);
            using (var agent = new VELRAVELAgentTip(url))
            {
                agent.Show();
                var browser = agent.Browser;
                var tab = (BrowserTabPage)browser.TabPages[0];
                var view = (WebView2)tab.pnlBrowser.Controls[0];
                var melvoVel = agent.Controls.OfType<WebView2>().Single();
                // Both WebView2 cores must be ready before any navigation or message posting.
                Ui.PumpUntil(() => view.CoreWebView2 != null && melvoVel.CoreWebView2 != null);

                tab.txtAddress.Text = $"localhost:{serverPort}/page";
                Ui.Call(tab.txtAddress, typeof(Control), "OnKeyPress", new KeyPressEventArgs('a'));
                Assert.Equal($"localhost:{serverPort}/page", tab.txtAddress.Text);
                Ui.Call(tab.txtAddress, typeof(Control), "OnKeyPress", new KeyPressEventArgs('\r'));
                Assert.Equal($"https://localhost:{serverPort}/page", tab.txtAddress.Text);
                tab.txtAddress.Text = url + "page";
                // A full http URL is kept as typed, and the tab text follows the loaded page's
                // title.
                Ui.Call(tab.txtAddress, typeof(Control), "OnKeyPress", new KeyPressEventArgs('\r'));
                Ui.PumpUntil(() => tab.Text == "Page /page");
                Assert.Equal(url + "page", tab.txtAddress.Text);

                // A window that the page asks for opens as a second tab.
                Assert.True(view.CoreWebView2.RequestNewWindowFromPage(url + "popup"));
                Assert.Equal(2, browser.TabCount);
                Ui.PumpUntil(() => browser.TabPages[1].Text == "Page /popup");

                // What an async void handler throws goes to the UI thread's context, which would end the program.
                var ui = SynchronizationContext.Current;
                var thrown = new Thrown();
                // Only the plain-text post runs under Thrown, so anything its handler throws is
                // collected instead of ending the test run; none is expected.
                SynchronizationContext.SetSynchronizationContext(thrown);
                view.CoreWebView2.PostWebMessageFromPage("\"plain text\"");
                SynchronizationContext.SetSynchronizationContext(ui);
                Assert.Empty(thrown.Exceptions);
                view.CoreWebView2.PostWebMessageFromPage("{\"action\":\"click\",\"tag\":\"A\"}");
                // A click step reaches the MelvoVel page wrapped as { step }, with a PNG
                // screenshot as a data URL whose decoded bytes start with the PNG signature.
                Ui.PumpUntil(() => melvoVel.CoreWebView2.PageInbox.Count == 1);
                var step = JObject.Parse(melvoVel.CoreWebView2.PageInbox[0])["step"];
                Assert.Equal("click", (string)step["action"]);
                var png = Convert.FromBase64String(((string)step["screenshot"]).Substring("data:image/png;base64,".Length));
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));

                var popup = (WebView2)((BrowserTabPage)browser.TabPages[1]).pnlBrowser.Controls[0];
                var header = browser.GetTabRect(1);
                // A left click on the second tab's header, then a middle click away from any
                // header, leave both tabs in place.
                Ui.Call(browser, typeof(Control), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, header.X + 2, header.Y + 2, 0));
                Ui.Call(browser, typeof(Control), "OnMouseDown", new MouseEventArgs(MouseButtons.Middle, 1, header.Right + 500, header.Y + 2, 0));
                Assert.Equal(2, browser.TabCount);
                // A middle click on the second tab's header closes that tab and disposes its
                // WebView2.
                Ui.Call(browser, typeof(Control), "OnMouseDown", new MouseEventArgs(MouseButtons.Middle, 1, header.X + 2, header.Y + 2, 0));
                Assert.Equal(1, browser.TabCount);
                Assert.True(popup.IsDisposed);
            }
            // Closing the listener ends ServePages' loop through the exception that its pending
            // GetContextAsync throws.
            server.Close();
        }

        /// <summary>
        /// Runs what is posted to it at once and keeps what that throws.
        /// </summary>
        private class Thrown : SynchronizationContext
        {
            public readonly List<Exception> Exceptions = new List<Exception>();

            /// <summary>
            /// Runs the callback at once on the posting thread rather than queueing it, so the test
            /// sees the exceptions before it moves on.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                try { d(state); }
                catch (Exception e) { Exceptions.Add(e); }
            }
        }

        /// <summary>
        /// Serves requests until the listener closes. The exceptions that closing raises are
        /// swallowed, because an async void method has no caller to receive them.
        /// </summary>
        private static async void ServePages(HttpListener server)
        {
            try
            {
                while (server.IsListening)
                {
                    var context = await server.GetContextAsync();
                    var page = Encoding.UTF8.GetBytes($"<html><head><title>Page {context.Request.Url.AbsolutePath}</title></head></html>");
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (HttpListenerException)
            {
            }
        }
    }
}
