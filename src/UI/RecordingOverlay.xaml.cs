using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Dormetra.Core;

namespace Dormetra.UI
{
    /// <summary>
    /// Small topmost strip at the bottom centre of the screen that shows the dictation state and
    /// the microphone level. It never takes focus, so the text lands in the user's window.
    /// </summary>
    public partial class RecordingOverlay : Window
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        /// <summary>Speech rarely has an RMS level above about 0.25, so it is scaled to fill the bar.</summary>
        private const double LevelScale = 4.0;

        private readonly DispatcherTimer _levelTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
        private readonly DispatcherTimer _errorTimer = new() { Interval = TimeSpan.FromSeconds(3) };
        private Func<float>? _levelProvider;

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern nint GetWindowLongPtr(nint hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

        public RecordingOverlay()
        {
            InitializeComponent();
            _levelTimer.Tick += (_, _) => UpdateLevel();
            _errorTimer.Tick += (_, _) =>
            {
                _errorTimer.Stop();
                Hide();
            };
            SourceInitialized += (_, _) =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                var style = GetWindowLongPtr(hwnd, GWL_EXSTYLE);
                SetWindowLongPtr(hwnd, GWL_EXSTYLE, style | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            };
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e) => ThemeManager.Apply(this);

        public void SetLevelProvider(Func<float> levelProvider) => _levelProvider = levelProvider;

        public void ShowState(EngineState state)
        {
            switch (state)
            {
                case EngineState.Recording:
                    ShowMessage("Listening\u2026", showLevel: true);
                    _levelTimer.Start();
                    break;
                case EngineState.Transcribing:
                    _levelTimer.Stop();
                    ShowMessage("Transcribing\u2026", showLevel: false);
                    break;
                case EngineState.Idle:
                    _levelTimer.Stop();
                    // An error message stays up until its own timer hides it.
                    if (!_errorTimer.IsEnabled) Hide();
                    break;
            }
        }

        public void ShowError(string message)
        {
            _levelTimer.Stop();
            ShowMessage(message, showLevel: false);
            _errorTimer.Start();
        }

        private void ShowMessage(string text, bool showLevel)
        {
            _errorTimer.Stop();
            StatusText.Text = text;
            LevelTrack.Visibility = showLevel ? Visibility.Visible : Visibility.Collapsed;
            LevelBar.Width = 0;
            var workArea = SystemParameters.WorkArea;
            Left = workArea.Left + (workArea.Width - Width) / 2;
            Top = workArea.Bottom - Height - 24;
            Show();
        }

        private void UpdateLevel()
        {
            var level = _levelProvider?.Invoke() ?? 0f;
            LevelBar.Width = LevelTrack.Width * Math.Min(1.0, level * LevelScale);
        }

        protected override void OnClosed(EventArgs e)
        {
            _levelTimer.Stop();
            _errorTimer.Stop();
            base.OnClosed(e);
        }
    }
}
