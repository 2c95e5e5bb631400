/*
 * Runs one browser-based login at a time and stores the returned token on a CloudItem.
 * PerformLoginAsync claims a lock-guarded in-progress flag and creates a shared
 * TaskCompletionSource. It subscribes OnTokenReceivedHandler to LoginPortManager.OnTokenReceived,
 * then opens {Address}/pages/login with the redirect URI from LoginPortManager. It waits up to
 * five minutes for the handler to complete the task. The finally block undoes the subscription,
 * the shared task source and the flag, in that order, so the next call starts from clean static
 * state.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxneVel.Utils;

namespace IxneVel
{
    public static class LoginService
    {
        /// <summary>
        /// True from the moment a call claims it until that call's finally block. It is only read
        /// or written under _loginLock.
        /// </summary>
        private static bool _isLoginInProgress = false;
        private static readonly object _loginLock = new object();
        /// <summary>
        /// Non-null only while a login is waiting. Both the event handler and the timeout callback
        /// null-check it because they can run after cleanup.
        /// </summary>
        private static TaskCompletionSource<string> _tokenCompletionSource = null;

        /// <summary>
        /// Never throws to the caller. It returns true only when a non-empty token was stored and
        /// saved, and false for a duplicate request, an empty token, a timeout or any exception.
        /// </summary>
        public static async Task<bool> PerformLoginAsync(CloudItem cloud)
        {
            lock (_loginLock)
            {
                if (_isLoginInProgress)
                {
                    Console.WriteLine("Login already in progress, skipping duplicate request");
                    // Returns before the try block, so the finally does not run and the flag owned
                    // by the running login stays set.
                    return false;
                }
                _isLoginInProgress = true;
            }

            try
            {
                // Created before the event subscription so a token that arrives at once already
                // has a task to complete.
                _tokenCompletionSource = new TaskCompletionSource<string>();

                // Subscribe to token received event
                LoginPortManager.OnTokenReceived += OnTokenReceivedHandler;

                // Get unique redirect URI for this login session
                string redirectUri = LoginPortManager.GetRedirectUri();
                Console.WriteLine($"Using redirect URI: {redirectUri}");

                // Open browser for login using actual cloud address
                string baseAddress = cloud.Address.TrimEnd('/');
                string loginUrl = $"{baseAddress}/pages/login?redirect_uri={Uri.EscapeDataString(redirectUri)}";

                Console.WriteLine($"Opening login URL: {loginUrl}");

                // Open URL in default browser
                var psi = new ProcessStartInfo
                {
                    FileName = loginUrl,
                    UseShellExecute = true
                };
                try
                {
                    // UseShellExecute makes the OS open the URL with its registered handler. If
                    // both this call and the xdg-open call fail, the exception reaches the outer
                    // catch and the method returns false.
                    Process.Start(psi);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Mono hands a URL to no browser itself, so it goes to xdg-open, the desktop's opener.
                    Process.Start("xdg-open", $"\"{loginUrl}\"");
                }

                // Wait for token with timeout
                using var tokenTimeout = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(5));
                // After five minutes this cancels the task, and awaiting a canceled task throws
                // TaskCanceledException, which the OperationCanceledException catch below handles.
                tokenTimeout.Token.Register(() =>
                {
                    _tokenCompletionSource?.TrySetCanceled();
                });

                try
                {
                    string token = await _tokenCompletionSource.Task;

                    // A null or empty token counts as failure and leaves cloud.Token unchanged.
                    if (!string.IsNullOrEmpty(token))
                    {
                        cloud.Token = token;
                        // Persists the new token so it survives a restart, in the same way as the
                        // logout path in CloudManagement.
                        Program.SaveCloudsSilently();
                        Console.WriteLine($"Successfully stored token for {cloud.Title}");
                        return true;
                    }
                    else
                    {
                        Console.WriteLine($"No token received for {cloud.Title}");
                        return false;
                    }
                }
                catch (OperationCanceledException)
                {
                    Console.WriteLine($"Login timeout for {cloud.Title}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Catches anything else, such as a null cloud.Address or a failed process start,
                // and logs the full exception.
                Console.WriteLine($"Login error for {cloud.Title}: {ex}");
                return false;
            }
            finally
            {
                // Unsubscribe from events
                LoginPortManager.OnTokenReceived -= OnTokenReceivedHandler;
                // The flag is released only after the field is nulled. Otherwise a new call could
                // create its task source and then have this cleanup overwrite it with null.
                _tokenCompletionSource = null;

                // Release login lock
                lock (_loginLock)
                {
                    _isLoginInProgress = false;
                }
            }
        }

        private static void OnTokenReceivedHandler(string token)
        {
            // TrySetResult ignores any token after the task has already finished or been canceled,
            // and the null check covers events that arrive after cleanup.
            _tokenCompletionSource?.TrySetResult(token);
        }

        public static bool IsLoginInProgress()
        {
            // Reads the flag under the same lock that PerformLoginAsync uses to set and clear it.
            lock (_loginLock)
            {
                return _isLoginInProgress;
            }
        }
    }
}
