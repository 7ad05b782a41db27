/*
 * Shows a weekly-limit notice. On load it applies the theme and puts the first word of the user's
 * name in the heading. The upgrade action opens a web page, and both actions close the window.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Dormetra.UI
{
    public partial class LimitReachedWindow : Window
    {
        public LimitReachedWindow()
        {
            InitializeComponent();
            // Theming and the personal heading wait for Loaded, when the visual tree exists.
            Loaded += OnWindowLoaded;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            ThemeManager.Apply(this);

            var fullName = Core.CredentialManager.Instance.UserName;
            if (!string.IsNullOrWhiteSpace(fullName))
            {
                // Splits on single spaces, so "Ana Lee" gives "Ana".
                var firstName = fullName.Split(' ')[0];
                HeadingText.Text = $"{firstName}, you've hit your weekly limit";
            }
        }

        private void OnUpgradeClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the address to the operating system, which opens the
                // default browser.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo("https://upgrade-portal.example/upgrade")
                    {
                        UseShellExecute = true
                    });
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the window still closes below.
                App.Log($"[LimitReached] Failed to open upgrade URL: {ex.Message}");
            }
            Close();
        }

        private void OnDismissClick(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
