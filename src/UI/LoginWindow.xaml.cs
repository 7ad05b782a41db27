/*
 * Runs the sign-in window: a Google or GitHub click asks CredentialManager for an auth URL and
 * opens it in the default browser. The window closes itself once OnAuthChanged fires and
 * IsLoggedIn is true. While Google sign-in is pending its button stays disabled, and a 60-second
 * timer owned by _resetCts re-enables it if no login has arrived. Closing cancels that timer and
 * unsubscribes the auth handler.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Navigation;
using Dormetra.Core;

namespace Dormetra.UI
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Kept in a field so OnClosed can remove this same delegate instance from the singleton's
        /// event.
        /// </summary>
        private readonly Action _authHandler;
        private CancellationTokenSource _resetCts;

        public LoginWindow()
        {
            InitializeComponent();
            Loaded += (_, _) =>
            {
                ThemeManager.Apply(this);
                Activate();
                // Turning Topmost on and then off lifts the window above the others without
                // leaving it pinned on top.
                Topmost = true;
                Topmost = false;
                Focus();
            };

            // Close automatically when login succeeds
            _authHandler = () =>
            {
                // Runs the check and Close through the window's dispatcher so they happen on the
                // UI thread; an auth change that leaves the user logged out is ignored.
                Dispatcher.BeginInvoke(() =>
                {
                    if (CredentialManager.Instance.IsLoggedIn)
                        Close();
                });
            };
            CredentialManager.Instance.OnAuthChanged += _authHandler;
        }

        protected override void OnClosed(EventArgs e)
        {
            _resetCts?.Cancel();
            _resetCts?.Dispose();
            // Without this, the singleton would keep a reference to the closed window, and its
            // handler would still run on later auth changes.
            CredentialManager.Instance.OnAuthChanged -= _authHandler;
            base.OnClosed(e);
        }

        private void OnGoogleSignInClick(object sender, RoutedEventArgs e)
        {
            try
            {
                SignInText.Text = "Signing in...";
                GoogleSignInBtn.IsEnabled = false;
                ErrorText.Visibility = Visibility.Collapsed;

                var url = CredentialManager.Instance.GetGoogleAuthUrl();
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

                // Re-enable if the browser is cancelled (no response in 60 s)
                _resetCts?.Cancel();
                // The earlier source was cancelled just above, so a repeated click restarts the 60
                // s wait, and NotOnCanceled skips the old timer's reset.
                _resetCts = new CancellationTokenSource();
                var token = _resetCts.Token;
                System.Threading.Tasks.Task.Delay(60_000, token).ContinueWith(_ =>
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (!CredentialManager.Instance.IsLoggedIn)
                        {
                            SignInText.Text = "Continue with Google";
                            GoogleSignInBtn.IsEnabled = true;
                        }
                    }),
                    System.Threading.Tasks.TaskContinuationOptions.NotOnCanceled);
            }
            catch (Exception ex)
            {
                // Reached when getting the URL or launching the browser throws; the button is
                // restored right away because no timer was started.
                ErrorText.Text = ex.Message;
                ErrorText.Visibility = Visibility.Visible;
                SignInText.Text = "Continue with Google";
                GoogleSignInBtn.IsEnabled = true;
            }
        }

        private void OnGitHubSignInClick(object sender, RoutedEventArgs e)
        {
            try
            {
                ErrorText.Visibility = Visibility.Collapsed;
                // Unlike the Google path, this neither disables a button nor starts a reset timer.
                var url = CredentialManager.Instance.GetGitHubAuthUrl();
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ErrorText.Text = ex.Message;
                ErrorText.Visibility = Visibility.Visible;
            }
        }

        private void OnNavigate(object sender, RequestNavigateEventArgs e)
        {
            if (ApiConstants.IsSafeUrl(e.Uri.AbsoluteUri))
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            // Set even when IsSafeUrl rejects the URI, so the hyperlink never navigates by its
            // default means.
            e.Handled = true;
        }
    }
}
