using System.Net;
using System.Net.Sockets;

namespace IxneVel.Browsers
{
    /// <summary>
    /// Local ports, the Chrome control port, the log shown by BrowserLog and the scripts injected
    /// into browser pages.
    /// </summary>
    public static class BrowserControlManager
    {
        public static string Log { get; private set; } = string.Empty;

        /// <summary>
        /// A port that is free on this machine now; the system picks it.
        /// </summary>
        public static int AllocatePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Log += $"Allocated port {port}\n";
            return port;
        }

        public static class Chrome
        {
            private static int _port = 9222;

            /// <summary>
            /// The port Chrome's remote debugging listens on.
            /// </summary>
            public static int Port
            {
                get => _port;
                set
                {
                    _port = value;
                    Log += $"Chrome control port set to {value}\n";
                }
            }
        }

        public static class InjectedScripts
        {
            /// <summary>
            /// Posts each click on the page to the host as a step object; a page keeps one copy.
            /// </summary>
            public const string SidebarScript = @"(function () {
    if (window.__velravelSidebar || !window.chrome || !window.chrome.webview) return;
    window.__velravelSidebar = true;
    document.addEventListener('click', function (e) {
        var el = e.target;
        window.chrome.webview.postMessage({
            action: 'click',
            tag: el.tagName,
            id: el.id || null,
            text: (el.innerText || el.value || '').trim().substring(0, 200),
            url: location.href,
            title: document.title
        });
    }, true);
})();";
        }
    }
}
