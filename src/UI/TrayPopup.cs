/*
 * Shows the tray popup: engine status, the last transcription, account details and weekly word
 * usage, plus buttons that open other windows or quit. The constructor subscribes stored handlers
 * to engine and credential events, and each handler queues its update onto the window's
 * dispatcher, whichever thread raises the event. It also fills every section once, since the
 * events only report later changes. ShowAboveTray refreshes state and usage and places the window
 * above the tray. Losing focus hides the window instead of closing it, so the same instance and
 * its subscriptions are reused until OnClosed removes the handlers.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dormetra.Core;
using Dormetra.Models;

namespace Dormetra.UI
{
    public partial class TrayPopup : Window
    {
        private readonly DormetraEngine _engine;
        /// <summary>
        /// Starts at 2500 and is replaced by the fetched limit. A negative limit means unlimited,
        /// which keeps both the usage bar and the hard-limit banner hidden.
        /// </summary>
        private int _wordLimit = 2500;
        private int _wordsUsed;
        /// <summary>
        /// The handlers are kept in fields so OnClosed can remove the exact delegate instances.
        /// Unsubscribing a new lambda would match nothing and leave the closed window attached to
        /// the engine.
        /// </summary>
        private readonly Action<EngineState> _stateHandler;
        private readonly Action<string> _transcribedHandler;
        private readonly Action<int> _usageHandler;
        private readonly Action _authHandler;

        public TrayPopup(DormetraEngine engine)
        {
            _engine = engine;
            InitializeComponent();
            // The theme is applied at Loaded, once the window's visual tree exists.
            Loaded += (_, _) => ThemeManager.Apply(this);
            _stateHandler = state => Dispatcher.BeginInvoke(new Action(() => UpdateStatus(state)));
            _transcribedHandler = text => Dispatcher.BeginInvoke(new Action(() => UpdateLastTranscription(text)));
            _usageHandler = status => Dispatcher.BeginInvoke(new Action(() => UpdateHardLimit(status)));
            _authHandler = () => Dispatcher.BeginInvoke(new Action(() => UpdateAccount()));
            _engine.OnStateChanged += _stateHandler;
            _engine.OnTranscribed += _transcribedHandler;
            _engine.OnUsageStatusChanged += _usageHandler;
            CredentialManager.Instance.OnAuthChanged += _authHandler;

            VersionText.Text = $"v{UpdateChecker.AppVersion}";
            UpdateStatus(_engine.State);
            UpdateLastTranscription(_engine.LastTranscription);
            UpdateAccount();
            UpdateHotkeyHint();
            // The usage fetch is started and not awaited, so the constructor returns at once. The
            // results land later through the dispatcher.
            _ = LoadUsageAsync();
        }

        public void ShowAboveTray()
        {
            UpdateStatus(_engine.State);
            UpdateAccount();
            _ = LoadUsageAsync();

            // Position above the system tray, bottom-right
            var workArea = SystemParameters.WorkArea;
            // Left assumes a 320-wide window with an 8-unit gap from the right edge. Top starts at
            // the work-area bottom and is corrected once the real height is known.
            Left = workArea.Right - 320 - 8;
            Top = workArea.Bottom;

            Show();
            Activate();

            // Adjust top after layout so ActualHeight is accurate
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
            {
                // If layout still reports zero height, 400 is used so the window sits roughly
                // above the tray instead of below the screen.
                var h = ActualHeight > 0 ? ActualHeight : 400;
                Top = workArea.Bottom - h - 8;
            }));
        }

        /// <summary>
        /// Hiding rather than closing keeps the event subscriptions alive for the next
        /// ShowAboveTray.
        /// </summary>
        private void OnDeactivated(object sender, EventArgs e) => Hide();

        protected override void OnClosed(EventArgs e)
        {
            _engine.OnStateChanged -= _stateHandler;
            _engine.OnTranscribed -= _transcribedHandler;
            _engine.OnUsageStatusChanged -= _usageHandler;
            CredentialManager.Instance.OnAuthChanged -= _authHandler;
            base.OnClosed(e);
        }

        private void UpdateStatus(EngineState state)
        {
            // Show "Sign in to use Dormetra" when not logged in
            if (!CredentialManager.Instance.IsLoggedIn)
            {
                // The state argument is ignored while signed out, so the sign-in prompt replaces
                // every engine status.
                StatusText.Text = "Sign in to use Dormetra";
                StatusText.Foreground = ThemeManager.Brush(ThemeManager.TextSecondary);
                return;
            }

            var (statusText, statusColor) = state switch
            {
                EngineState.Recording    => ("Listening\u2026",    Color.FromRgb(0xFF, 0x3B, 0x30)),
                EngineState.Transcribing => ("Transcribing\u2026", Color.FromRgb(0xFF, 0x95, 0x00)),
                EngineState.Error        => ("Ready",              ThemeManager.TextSecondary),
                _                        => ("Ready",              Color.FromRgb(0x22, 0xA9, 0x4E)),
            };
            StatusText.Text = statusText;
            StatusText.Foreground = ThemeManager.Brush(statusColor);
        }

        private void UpdateLastTranscription(string text)
        {
            // Both null and empty text collapse the section, so no empty panel is shown.
            if (string.IsNullOrEmpty(text))
            {
                LastTranscriptionSection.Visibility = Visibility.Collapsed;
            }
            else
            {
                LastTranscriptionText.Text = text;
                LastTranscriptionSection.Visibility = Visibility.Visible;
            }
        }

        private void UpdateHotkeyHint()
        {
            HotkeyHintText.Text = AppSettings.GetHotkeyDisplayName(
                AppSettings.Instance.HotkeyModifiers,
                AppSettings.Instance.HotkeyKey);
        }

        private void UpdateAccount()
        {
            var cred = CredentialManager.Instance;
            if (cred.IsLoggedIn)
            {
                AccountSignedInSection.Visibility = Visibility.Visible;
                AccountSignedOutSection.Visibility = Visibility.Collapsed;
                AccountName.Text = cred.UserName ?? cred.UserEmail ?? "Account";
                AccountPlan.Text = cred.TrialActive ? "Pro Trial" : CultureInfo.CurrentCulture.TextInfo.ToTitleCase(cred.UserPlan ?? "free");

                var initial = cred.UserName ?? cred.UserEmail ?? "?";
                // The avatar uses the first character, upper-cased. For example, "j…" gives "J".
                // An empty name or email falls back to "?".
                AvatarInitial.Text = initial.Length > 0 ? initial[..1].ToUpper() : "?";

                // Only absolute https picture addresses are loaded. Any other value shows the
                // initial circle instead.
                if (!string.IsNullOrEmpty(cred.UserPicture) &&
                    Uri.TryCreate(cred.UserPicture, UriKind.Absolute, out var picUri) &&
                    picUri.Scheme == Uri.UriSchemeHttps)
                {
                    try
                    {
                        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                        bitmap.BeginInit();
                        bitmap.UriSource = new Uri(cred.UserPicture);
                        // The image is decoded at 56 pixels wide to fit the small avatar. If
                        // setting up the bitmap throws, the catch below falls back to the initial
                        // circle.
                        bitmap.DecodePixelWidth = 56;
                        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                        AvatarImageBrush.ImageSource = bitmap;
                        AvatarImageBorder.Visibility = Visibility.Visible;
                        AvatarCircle.Visibility = Visibility.Collapsed;
                    }
                    catch (Exception ex)
                    {
                        App.Log($"[TrayPopup] Avatar load failed: {ex.Message}");
                        AvatarImageBorder.Visibility = Visibility.Collapsed;
                        AvatarCircle.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    AvatarImageBorder.Visibility = Visibility.Collapsed;
                    AvatarCircle.Visibility = Visibility.Visible;
                }

                if (cred.TrialActive)
                {
                    TrialSection.Visibility = Visibility.Visible;
                    TrialText.Text = $"{cred.TrialDaysLeft} days left on Pro";
                }
                else
                {
                    TrialSection.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                AccountSignedInSection.Visibility = Visibility.Collapsed;
                AccountSignedOutSection.Visibility = Visibility.Visible;
                TrialSection.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdateHardLimit(int status)
        {
            // The hard-limit banner appears only when the status equals 3 and the limit is not
            // unlimited; it then also hides the usage bar. Other statuses do not re-show the usage
            // bar here; LoadUsageAsync sets its visibility.
            HardLimitSection.Visibility = (status == 3 && _wordLimit >= 0) ? Visibility.Visible : Visibility.Collapsed;
            if (status == 3 && _wordLimit >= 0)
                UsageSection.Visibility = Visibility.Collapsed;
        }

        private async System.Threading.Tasks.Task LoadUsageAsync()
        {
            var usage = await UsageService.FetchUsageAsync();
            await Dispatcher.InvokeAsync(() =>
            {
                // A fetch that finishes after the window has unloaded, or that returned null,
                // leaves the current values untouched.
                if (!IsLoaded) return;
                if (usage == null) return;

                _wordsUsed = usage.WordsUsed;
                _wordLimit = usage.WordLimit;

                var isUnlimited = _wordLimit < 0;
                UsageSection.Visibility = isUnlimited ? Visibility.Collapsed : Visibility.Visible;

                // The fraction is capped at 1. For example, 2100 of 2500 words gives 0.84, which
                // takes the first colour branch below. 3000 of 2500 gives 1.0, a full bar.
                var progress = isUnlimited ? 0.0 : Math.Min((double)_wordsUsed / _wordLimit, 1.0);
                UsageText.Text = isUnlimited ? $"{_wordsUsed:N0} words this week" : $"{_wordsUsed:N0} / {_wordLimit:N0} words this week";
                // The bar width depends on UsageSection's measured width, which is only valid
                // after the section has become visible and been laid out. That is why this step is
                // deferred to Render priority.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                {
                    UsageBar.Width = UsageSection.ActualWidth * progress;

                    if (progress > 0.8)
                        UsageBar.Background = ThemeManager.Brush(Color.FromRgb(0xFF, 0x95, 0x00));
                    else
                        UsageBar.Background = ThemeManager.Brush(Color.FromRgb(0x22, 0xA9, 0x4E));
                }));
            });
        }

        private void OnCopyClick(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_engine.LastTranscription))
            {
                // If the clipboard is locked by another process, SetText throws ExternalException.
                // It is swallowed, so the click simply does nothing.
                try { Clipboard.SetText(_engine.LastTranscription); }
                catch (ExternalException) { }
            }
        }

        private void OnUpgradeClick(object sender, RoutedEventArgs e)
        {
            Hide();
            // Shell execute opens the page in the default browser instead of starting it as a
            // program.
            Process.Start(new ProcessStartInfo("https://dormetra.example/upgrade") { UseShellExecute = true });
        }

        private void OnSignInClick(object sender, RoutedEventArgs e)
        {
            Hide();
            new LoginWindow().Show();
        }

        private void OnSignOutClick(object sender, RoutedEventArgs e)
        {
            CredentialManager.Instance.Logout();
            // The status and account panels are refreshed straight after logout, so the popup
            // switches to the signed-out view at once.
            UpdateStatus(_engine.State);
            UpdateAccount();
        }

        private void OnSettingsClick(object sender, RoutedEventArgs e)
        {
            Hide();
            new SettingsWindow(_engine).Show();
        }

        private void OnQuitClick(object sender, RoutedEventArgs e)
        {
            // The engine is stopped before the application shuts down.
            _engine.Stop();
            Application.Current.Shutdown();
        }
    }
}
