// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms), which needs Windows'
// native WebView2 runtime. It renders nothing; the page behind it is CoreWebView2 (CoreWebView2.cs).
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source => CoreWebView2?.Source;

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// As with the runtime, initialization completes later on the UI thread, after the caller
        /// has attached its handlers.
        /// </summary>
        public async Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 != null) return;
            await Task.Yield();
            CoreWebView2 = new CoreWebView2(this);
            CoreWebView2.NavigationCompleted += (sender, e) => NavigationCompleted?.Invoke(this, e);
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
        }

        /// <summary>
        /// There is no script engine here: the script is not run and the result is JSON null.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");
    }
}
