using System;
using System.Net;
using System.Text;
using IxneVel.Browsers;

namespace IxneVel.Utils
{
    /// <summary>
    /// Listens on a local port for the sign-in page's redirect, which carries the token in its
    /// query (?token=...).
    /// </summary>
    public static class LoginPortManager
    {
        private static HttpListener _listener;

        public static event Action<string> OnTokenReceived;

        /// <summary>
        /// Each call opens a listener on a new port (closing the previous one) and returns its address.
        /// </summary>
        public static string GetRedirectUri()
        {
            _listener?.Close();
            string redirectUri = $"http://localhost:{BrowserControlManager.AllocatePort()}/";
            _listener = new HttpListener();
            _listener.Prefixes.Add(redirectUri);
            _listener.Start();
            ListenForToken(_listener);
            return redirectUri;
        }

        private static async void ListenForToken(HttpListener listener)
        {
            try
            {
                var context = await listener.GetContextAsync();
                string token = context.Request.QueryString["token"];
                byte[] page = Encoding.UTF8.GetBytes("<html><body>Signed in. You can close this window.</body></html>");
                context.Response.ContentType = "text/html";
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
                listener.Close();
                OnTokenReceived?.Invoke(token);
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
            {
                // Closed by the next GetRedirectUri before a redirect arrived.
            }
        }
    }
}
