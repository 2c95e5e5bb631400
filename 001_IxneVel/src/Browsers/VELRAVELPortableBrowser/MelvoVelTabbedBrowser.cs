/*
 * A tab strip whose pages are each a BrowserTabPage sharing one ParentAgent. Pages call AddNewTab
 * when their view asks for a new window. A middle click on a tab header removes that tab and
 * disposes it.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
namespace IxneVel.Browsers.VELRAVELPortableBrowser;
public class MelvoVelTabbedBrowser : TabControl
{
    public VELRAVELAgentTip ParentAgent { get; set; }
    private IContainer components = null;
    public MelvoVelTabbedBrowser()
    {
        InitializeComponent();
        MouseDown += MelvoVelTabbedBrowser_MouseDown;
        // The strip has no pages yet when this runs, so the index is -1 and no tab is selected.
        SelectedIndex = TabPages.Count - 1;
    }

    internal void AddNewTab(string uri)
    {
        // The new tab is added but not selected. If uri is null or whitespace, the page stays
        // blank.
        TabPages.Add(new BrowserTabPage()
        {
            ParentAgent = ParentAgent,
            Text="Start here",
            ParentBrowser = this,
            UrlToNavigate = uri
        });
    }

    private void MelvoVelTabbedBrowser_MouseDown(object sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Middle)
        {
            for (int i = 0; i < TabCount; i++)
            {
                // Hit-tests the click point against each tab header in turn.
                if (GetTabRect(i).Contains(e.Location))
                {
                    var page = TabPages[i];
                    TabPages.RemoveAt(i);
                    // Disposing the page also disposes its child controls, including its web view.
                    // The loop stops after the first hit because removing a tab shifts the indexes
                    // of the tabs after it.
                    page.Dispose();
                    break;
                }
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) { components.Dispose(); }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new Container();
    }
}
