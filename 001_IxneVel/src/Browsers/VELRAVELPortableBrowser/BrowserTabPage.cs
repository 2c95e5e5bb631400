/*
 * Hosts one web page in a tab: an address bar with buttons sits above an embedded WebView2 view.
 * The constructor builds the layout and starts the view's asynchronous startup, and the remaining
 * handlers run once that startup finishes. The page can post JSON objects to the host. Each posted
 * object gets a PNG screenshot of the view attached and is sent on to ParentAgent. Requests to
 * open new windows are routed to ParentBrowser, which opens them as new tabs.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace IxneVel.Browsers.VELRAVELPortableBrowser;
public class BrowserTabPage : TabPage
{
    /// <summary>
    /// Read only when the WebView2 finishes starting up, so it can be set after construction, as
    /// AddNewTab does in its object initializer.
    /// </summary>
    public string UrlToNavigate { get; set; } = null;
    public VELRAVELAgentTip ParentAgent { get; set; }

    public MelvoVelTabbedBrowser ParentBrowser { get; set; } = null;
    private WebView2 InternalView = new WebView2()
    {
        Dock = DockStyle.Fill,
    };
    public Panel pnlTop = new Panel()
    {
        Dock = DockStyle.Top,
        Height = 25,
        Width = 20
    };
    /// <summary>
    /// The top padding keeps the view below the area at the top of the page.
    /// </summary>
    public Panel pnlBrowser = new Panel()
    {
        Dock = DockStyle.Fill,
        BackColor = Color.White,
        Padding = new Padding()
        {
            Top = 50
        }
    };
    public TextBox txtAddress = new TextBox()
    { Dock = DockStyle.Fill };
    public Button btnGo = new Button()
    { Text = "Go", Dock = DockStyle.Right, Height = 40 };
    public Button btnStop = new Button()
    { Text = "Stop", Dock = DockStyle.Right, Height = 15,Width = 40 };
    public Button btnPrev = new Button()
    { Text = "<", Dock = DockStyle.Right, Height = 15,Width = 20 };
    public Button btnNext = new Button()
    { Text = ">", Dock = DockStyle.Right, Height = 15, Width = 20 };
    private IContainer components = null;

    public BrowserTabPage()
    {
        InitializeComponent();
        Controls.Add(pnlTop);
        Controls.Add(pnlBrowser);
        pnlTop.Controls.Add(txtAddress);
        pnlTop.Controls.Add(btnGo);
        pnlTop.Controls.Add(btnStop);
        pnlTop.Controls.Add(btnPrev);
        pnlTop.Controls.Add(btnNext);

        pnlBrowser.Controls.Add(InternalView);

        // Startup is asynchronous, and CoreWebView2 stays null until InitializationCompleted
        // fires, so handlers that touch it are attached in that callback.
        InternalView.EnsureCoreWebView2Async();
        InternalView.NavigationCompleted += InternalView_NavigationCompleted;
        InternalView.CoreWebView2InitializationCompleted += InternalView_CoreWebView2InitializationCompleted;
    
    
        txtAddress.KeyPress += TxtAddress_KeyPress;
    }

    private void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Opens the requested URI in a sibling tab of this page, and marking the request Handled
        // stops the view from opening its own popup window.
        ParentBrowser.AddNewTab(e.Uri);
        e.Handled = true;
    }

    private void InternalView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        InternalView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
        InternalView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
        if (!String.IsNullOrWhiteSpace(UrlToNavigate))
        {
            InternalView.CoreWebView2.Navigate(UrlToNavigate);
        }
    }

    /// <summary>
    /// The screenshot is captured before the message is parsed, so it shows the view as it was when
    /// the message arrived.
    /// </summary>
    private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string screenShot = String.Empty;
        using (var stream = new MemoryStream())
        {
            await InternalView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
            screenShot = Convert.ToBase64String(stream.ToArray());
        }
        
        var step = JsonConvert.DeserializeObject(e.WebMessageAsJson) as JObject;
        // Only an object is a step; a string or other value posted by the page is ignored.
        if (step == null) return;
        // Adds the image as a data URL, a base64 string after the "data:image/png;base64," prefix,
        // next to the fields the page posted.
        step.Add("screenshot", "data:image/png;base64,"+screenShot);
        // The agent receives a wrapper object of the form {"step": {...page fields...,
        // "screenshot": "data:..."}}.
        ParentAgent.AddScreenshotStepToMelvoVel(JObject.FromObject(new
        {
            step = step,
        }));
    }

    private void InternalView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // A new document drops any script run in the previous one, so the sidebar script is
        // injected again after every navigation.
        InternalView.ExecuteScriptAsync(BrowserControlManager.InjectedScripts.SidebarScript);
        txtAddress.Text = InternalView.Source.AbsoluteUri;
        // Replaces the tab caption, for example the initial "Start here", with the loaded page's
        // title.
        this.Text = InternalView.CoreWebView2.DocumentTitle;
    }

    private void TxtAddress_KeyPress(object sender, KeyPressEventArgs e)
    {
        // Only the Enter key, which arrives as a carriage return, triggers navigation.
        if (e.KeyChar == '\r')
        {
            if (!txtAddress.Text.StartsWith("http://")
                && !txtAddress.Text.StartsWith("https://"))
            {
                txtAddress.Text = $"https://{txtAddress.Text}";
            }
            InternalView.CoreWebView2.Navigate(txtAddress.Text);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Sets only a default name and a 505x413 size, and layout is suspended while these are
    /// applied.
    /// </summary>
    private void InitializeComponent()
    {
        SuspendLayout();
        Name = "BrowserTabPage";
        Size = new Size(505, 413);
        ResumeLayout(false);
    }
}
