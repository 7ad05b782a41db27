/*
 * Shows the app's icon in the Windows notification area through Shell_NotifyIcon and keeps its
 * image and tooltip in step with the engine's state. The constructor first creates a hidden
 * HwndSource window, because every shell call identifies the icon by that window's handle plus ID
 * 1. The shell then sends tray mouse events to that window as WM_TRAYICON, and WndProc turns them
 * into a show/hide toggle of TrayPopup on the dispatcher. Engine state events are marshalled to
 * the dispatcher and swap the icon handle, freeing the previous one. Dispose unsubscribes, removes
 * the icon and tears down the window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Dormetra.Core;

namespace Dormetra.UI
{
    /// <summary>
    /// Lightweight Win32 system-tray icon. No WinForms dependency.
    /// Uses Shell_NotifyIcon with a hidden message-only window to receive tray events.
    /// </summary>
    public sealed class TrayIcon : IDisposable
    {
        private readonly DormetraEngine _engine;
        /// <summary>
        /// Kept in a field so Dispose can unsubscribe the same delegate instance that was added.
        /// </summary>
        private readonly Action<EngineState> _stateChangedHandler;
        private TrayPopup? _popup;
        /// <summary>
        /// Handle of the hidden window; it is zero until CreateMessageWindow runs.
        /// </summary>
        private nint _hwnd;
        private HwndSource? _hwndSource;
        /// <summary>
        /// Icon handle currently shown. This class owns it and frees it with DestroyIcon when
        /// replacing it or disposing.
        /// </summary>
        private nint _currentIcon;

        // ── Win32 constants ──
        private const int WM_TRAYICON = 0x8001; // WM_USER+1
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_RBUTTONUP = 0x0205;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
        private const int NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4, NIF_INFO = 0x10;
        private const int NIIF_INFO = 1;
        private const int IMAGE_ICON = 1;
        private const int LR_LOADFROMFILE = 0x10;

        /// <summary>
        /// The layout must match the native Unicode struct. cbSize, from Marshal.SizeOf, tells the
        /// shell which struct version it is receiving. The ByValTStr strings are copied into fixed
        /// buffers of 128, 256 and 64 chars.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATA
        {
            public int cbSize;
            public nint hWnd;
            public int uID;
            public int uFlags;
            public int uCallbackMessage;
            public nint hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public int dwState;
            public int dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            public int uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public int dwInfoFlags;
        }

        [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIcon", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);

        [DllImport("user32.dll", EntryPoint = "LoadImage", CharSet = CharSet.Unicode)]
        private static extern nint LoadImage(nint hInst, string name, int type, int cx, int cy, int fuLoad);

        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIcon(nint handle);

        public TrayIcon(DormetraEngine engine)
        {
            _engine = engine;

            // The window must exist first, because AddTrayIcon puts _hwnd into the struct.
            CreateMessageWindow();
            AddTrayIcon();

            _stateChangedHandler = state =>
            {
                // BeginInvoke queues UpdateIcon on the application's dispatcher, whichever thread
                // raises the event.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(() => UpdateIcon(state));
            };

            _engine.OnStateChanged += _stateChangedHandler;
            // Replaces the icon loaded in AddTrayIcon and sets the "Dormetra – Ready" tooltip.
            UpdateIcon(EngineState.Idle);
        }

        private void CreateMessageWindow()
        {
            // WindowStyle 0 has no visible flag, so the window is never shown. Its only job is to
            // receive tray messages.
            var parameters = new HwndSourceParameters("DormetraTray")
            {
                Width = 0,
                Height = 0,
                PositionX = -100,
                PositionY = -100,
                WindowStyle = 0
            };
            _hwndSource = new HwndSource(parameters);
            _hwndSource.AddHook(WndProc);
            _hwnd = _hwndSource.Handle;
        }

        private void AddTrayIcon()
        {
            _currentIcon = LoadIconHandle("icon_idle");

            var nid = new NOTIFYICONDATA
            {
                cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = _hwnd,
                uID = 1,
                uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
                uCallbackMessage = WM_TRAYICON,
                hIcon = _currentIcon,
                szTip = "Dormetra"
            };

            // NIF_MESSAGE registers the callback. Without it, clicks would never reach WndProc.
            Shell_NotifyIcon(NIM_ADD, ref nid);
        }

        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg == WM_TRAYICON)
            {
                // The low word of lParam holds the mouse message.
                int mouseMsg = lParam.ToInt32() & 0xFFFF;
                // Left click, double-click and right click all do the same thing: toggle the
                // popup.
                if (mouseMsg == WM_LBUTTONUP || mouseMsg == WM_LBUTTONDBLCLK)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(ShowPopup);
                    handled = true;
                }
                else if (mouseMsg == WM_RBUTTONUP)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(ShowPopup);
                    handled = true;
                }
            }
            // Returns zero for every message. handled stays false for anything except the three
            // mouse cases, so other messages go on to default processing.
            return nint.Zero;
        }

        private void ShowPopup()
        {
            // A popup that was never created or has been closed is replaced. A popup that was only
            // hidden stays loaded and is reused.
            if (_popup == null || !_popup.IsLoaded)
            {
                _popup?.Close();
                _popup = new TrayPopup(_engine);
            }

            // Each click flips the popup: hide it when visible, show it otherwise.
            if (_popup.IsVisible)
            {
                _popup.Hide();
            }
            else
            {
                _popup.ShowAboveTray();
            }
        }

        private void UpdateIcon(EngineState state)
        {
            // Error and any unlisted state fall back to the idle icon.
            string iconName = state switch
            {
                EngineState.Recording => "icon_recording",
                EngineState.Transcribing => "icon_transcribing",
                _ => "icon_idle"
            };

            string tooltip = state switch
            {
                EngineState.Idle => "Ready",
                EngineState.Recording => "Listening…",
                EngineState.Transcribing => "Transcribing…",
                EngineState.Error => "Error",
                _ => "Ready"
            };

            var newIcon = LoadIconHandle(iconName);
            // If the new icon can't be loaded, nothing changes: the old icon and the old tooltip
            // both stay.
            if (newIcon == nint.Zero) return;

            // The old handle is destroyed only after the new one loaded, so a failed load never
            // leaves the tray icon pointing at a freed handle.
            if (_currentIcon != nint.Zero)
                DestroyIcon(_currentIcon);
            _currentIcon = newIcon;

            var nid = new NOTIFYICONDATA
            {
                cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = _hwnd,
                uID = 1,
                uFlags = NIF_ICON | NIF_TIP,
                hIcon = _currentIcon,
                szTip = $"Dormetra – {tooltip}"
            };

            Shell_NotifyIcon(NIM_MODIFY, ref nid);
        }

        /// <summary>Show a balloon tip from the tray icon.</summary>
        public void ShowBalloon(string title, string text)
        {
            // With only NIF_INFO set, the icon and tooltip are left alone. The title and text are
            // cut to the 64- and 256-char buffers.
            var nid = new NOTIFYICONDATA
            {
                cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = _hwnd,
                uID = 1,
                uFlags = NIF_INFO,
                szInfoTitle = title,
                szInfo = text,
                dwInfoFlags = NIIF_INFO
            };
            Shell_NotifyIcon(NIM_MODIFY, ref nid);
        }

        private static nint LoadIconHandle(string name)
        {
            try
            {
                // Icons are looked up as <app base dir>\Resources\<name>.ico.
                var path = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "Resources", $"{name}.ico");
                if (!System.IO.File.Exists(path)) return nint.Zero;

                // Loads a 16×16 icon from the file. It returns zero on failure, like the
                // missing-file and exception paths above.
                return LoadImage(nint.Zero, path, IMAGE_ICON, 16, 16, LR_LOADFROMFILE);
            }
            catch { return nint.Zero; }
        }

        public void Dispose()
        {
            // Teardown runs in this order: close the popup and unsubscribe, so no further
            // UpdateIcon calls can be queued. Then remove the tray entry, matched by hWnd and uID
            // 1, before freeing its icon handle and the window that owns it.
            _popup?.Close();
            _engine.OnStateChanged -= _stateChangedHandler;

            var nid = new NOTIFYICONDATA
            {
                cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = _hwnd,
                uID = 1
            };
            Shell_NotifyIcon(NIM_DELETE, ref nid);

            if (_currentIcon != nint.Zero)
                DestroyIcon(_currentIcon);

            _hwndSource?.RemoveHook(WndProc);
            _hwndSource?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
