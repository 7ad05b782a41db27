/*
 * Shows a small window in the bottom-right corner announcing a newer version and how many days
 * remain before the update is required. Download opens the given URL only if
 * ApiConstants.IsSafeUrl accepts it, otherwise a fixed site. Snooze records the snooze through
 * UpdateState.Shared before closing, while Dismiss closes without recording anything.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Dormetra.Core;
using Button = System.Windows.Controls.Button;

namespace Dormetra.UI
{
    public partial class UpdateSnoozeBanner : Window
    {
        private readonly string _updateUrl;

        public UpdateSnoozeBanner(string latestVersion, int daysLeft, string updateUrl)
        {
            _updateUrl = updateUrl;

            InitializeComponent();
            // Picks singular or plural, so 1 gives "1 day" and 3 gives "3 days".
            string dayWord = daysLeft == 1 ? "1 day" : $"{daysLeft} days";
            MessageText.Text = $"Dormetra v{latestVersion} is available. Update required in {dayWord}.";

            Loaded += (_, _) =>
            {
                var workArea = SystemParameters.WorkArea;
                // Placement uses the declared Width and Height, not measured sizes, so it depends
                // on the window having a fixed size.
                Left = workArea.Right - Width - 8;
                Top = workArea.Bottom - Height - 8;
            };
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e) =>
            ThemeManager.Apply(this);

        private void OnDownload(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(ApiConstants.IsSafeUrl(_updateUrl) ? _updateUrl : "https://dormetra.example/") { UseShellExecute = true });
            Close();
        }

        /// <summary>Grey text link: hides the popup and snoozes reminders.</summary>
        private void OnSnooze(object sender, MouseButtonEventArgs e)
        {
            UpdateState.Shared.Snooze();
            Close();
        }

        private void OnDismiss(object sender, RoutedEventArgs e) => Close();
    }
}
