using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxneVel.Browsers.VELRAVELPortableBrowser;

/// <summary>
/// The agent: MelvoVel (the personal web server's page) beside the tabbed browser; each step a
/// tab records is posted to the MelvoVel page as a web message.
/// </summary>
public class VELRAVELAgentTip : Form
{
    private WebView2 MelvoVelView = new WebView2()
    {
        Dock = DockStyle.Fill,
    };
    public MelvoVelTabbedBrowser Browser = new MelvoVelTabbedBrowser()
    {
        Dock = DockStyle.Right,
        Width = 700
    };

    public VELRAVELAgentTip(string melvoVelUrl)
    {
        Text = "VELRAVEL Agent";
        Size = new Size(1200, 700);
        Controls.Add(MelvoVelView);
        Controls.Add(Browser);

        MelvoVelView.CoreWebView2InitializationCompleted += (sender, e) => MelvoVelView.CoreWebView2.Navigate(melvoVelUrl);
        MelvoVelView.EnsureCoreWebView2Async();

        Browser.ParentAgent = this;
        Browser.AddNewTab(null);
    }

    /// <summary>
    /// Takes { "step": { ..., "screenshot": "data:image/png;base64,..." } } to the MelvoVel page.
    /// </summary>
    public void AddScreenshotStepToMelvoVel(JObject step)
    {
        MelvoVelView.CoreWebView2?.PostWebMessageAsJson(step.ToString(Formatting.None));
    }
}
