// Stand-in for Microsoft.Web.WebView2.Core, which needs Windows' native WebView2 runtime. Navigation
// fetches the page over HTTP for its final address and <title>; a capture draws the control as an image;
// nothing is rendered and no script runs. What a page would do is reached through PostWebMessageFromPage
// and RequestNewWindowFromPage, and what the host posts to the page is kept in PageInbox.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CapturePreviewImageFormat
    {
        Png,
        Jpeg
    }

    public class CoreWebView2
    {
        private readonly Control _view;

        internal CoreWebView2(Control view)
        {
            _view = view;
        }

        /// <summary>
        /// Internal and a Uri in this stub, while the library's CoreWebView2.Source is a public
        /// string; the WebView2 stub reads it from here.
        /// </summary>
        internal Uri Source { get; private set; }
        public string DocumentTitle { get; private set; } = string.Empty;
        public List<string> PageInbox { get; } = new List<string>();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        internal event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public async void Navigate(string uri)
        {
            Source = new Uri(uri);
            bool isSuccess = true;
            string html = string.Empty;
            try
            {
                using (var response = await WebRequest.CreateHttp(Source).GetResponseAsync())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    Source = response.ResponseUri;
                    html = await reader.ReadToEndAsync();
                }
            }
            catch (WebException)
            {
                isSuccess = false;
            }
            var title = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            DocumentTitle = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : Source.AbsoluteUri;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess));
        }

        /// <summary>
        /// Draws the host control with DrawToBitmap at no less than 1×1 pixels and finishes at
        /// once, rather than capturing rendered page content as the library does.
        /// </summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (var bitmap = new Bitmap(Math.Max(1, _view.Width), Math.Max(1, _view.Height)))
            {
                _view.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return Task.CompletedTask;
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => PageInbox.Add(webMessageAsJson);

        /// <summary>
        /// What a page's window.chrome.webview.postMessage(object) does.
        /// </summary>
        public void PostWebMessageFromPage(string webMessageAsJson) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(webMessageAsJson));

        /// <summary>
        /// What a page's window.open(uri) or target="_blank" link does; returns whether the host handled it.
        /// </summary>
        public bool RequestNewWindowFromPage(string uri)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, args);
            return args.Handled;
        }
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Always true in this stub; the library reports false when the runtime fails to start.
        /// </summary>
        public bool IsSuccess => true;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
        public bool IsSuccess { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) => WebMessageAsJson = webMessageAsJson;
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }
}
