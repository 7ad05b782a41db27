/*
 * Shows a notice about missing permissions and offers to open Windows microphone privacy settings.
 * The window closes after that attempt or on dismissal.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace Dormetra.UI
{
    public partial class PermissionsRequiredWindow : Window
    {
        public PermissionsRequiredWindow(bool micGranted)
        {
            InitializeComponent();

            // When mic access is granted, the heading and description keep their XAML-defined
            // text.
            if (!micGranted)
            {
                HeadingText.Text = "Microphone access needed";
                DescriptionText.Text = "Dormetra needs Microphone access to capture your voice for transcription. Please enable it in Windows Settings.";
            }
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            ThemeManager.Apply(this);
        }

        private void OnOpenSettingsClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Deep-link to Windows Microphone privacy settings
                Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                // A failed launch is only logged; the window still closes below.
                App.Log($"[PermissionsRequired] Failed to open settings: {ex.Message}");
            }
            Close();
        }

        private void OnDismissClick(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
