using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Dormetra.Core;
using Dormetra.Models;
using Dormetra.UI;

namespace Dormetra;

public partial class App : Application
{
    private DormetraEngine? _engine;
    private TrayIcon? _trayIcon;
    private Window? _hiddenWindow;
    private RecordingOverlay? _overlay;
    private System.Threading.Mutex? _singleInstanceMutex;
    private System.Threading.CancellationTokenSource? _pipeCts;
    private string _pendingUpdateUrl = "";
    private string _pendingLatestVersion = "";
    // True for the first 10 seconds after startup — a force update found then shows the
    // modal at once instead of the deferred notification.
    private volatile bool _isLaunchCheck = true;
    // When a force update arrives while dictation is active, we defer showing the
    // blocking modal until the user's current session ends.
    private volatile bool _pendingForceUpdate;
    private System.Windows.Threading.DispatcherTimer? _forceRetryTimer;
    private volatile bool _forceUpdateInFlight;
    private Window? _snoozeBanner;

    private const string MutexName  = "Dormetra_SingleInstance_ai.dormetra.app";
    // "Dormetra_DeepLink_ai.dormetra.app" — app ID suffix prevents conflict with other Dormetra builds.
    // User SID suffix prevents another local user from squatting the same pipe name.
    private static readonly string PipeName =
        "Dormetra_DeepLink_ai.dormetra.app_" +
        (WindowsIdentity.GetCurrent().User?.Value ?? "unknown");
    // Max accepted deep-link length. A valid OAuth deep link is ~300 chars; 4 KB is 10x headroom
    // while still preventing a runaway payload from any same-user process from inflating memory.
    private const int MaxDeepLinkLength = 4096;

    // Shared write logger — delegates to RotatingFileLogger.
    public static void Log(string msg) => RotatingFileLogger.Write(msg);

    // ── Startup ───────────────────────────────────────────────────────────────

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Log unhandled exceptions before they crash silently
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                Log($"[FATAL] Unhandled exception: {ex}");
        };
        DispatcherUnhandledException += (_, args) =>
        {
            Log($"[FATAL] Dispatcher exception: {args.Exception}");
            args.Handled = false; // show the crash
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log($"[WARN] Unobserved task exception: {args.Exception}");
            args.SetObserved();
        };

        base.OnStartup(e);

        // Requesting initial ownership only takes effect when this call creates the mutex; a
        // second copy gets createdNew false and owns nothing. It is created before any await, so
        // the UI thread owns it and OnExit can release it from the same thread.
        _singleInstanceMutex = new System.Threading.Mutex(true, MutexName, out bool createdNew);
        if (!createdNew)
        {
            // Forward deep link to running instance via named pipe if present, then exit.
            if (e.Args.Length > 0 && e.Args[0].StartsWith("dormetra://"))
            {
                var url = e.Args[0];
                if (url.Length > MaxDeepLinkLength)
                {
                    Log($"[App] Deep link too long ({url.Length} chars) — skipping forward");
                }
                else
                {
                    try
                    {
                        // Out here pairs with the listener's In direction. Connect waits up to
                        // 3000 ms for a free server instance and throws TimeoutException if none
                        // appears; the catch logs it and this copy still exits, dropping the link.
                        using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                        client.Connect(timeout: 3000);
                        using var writer = new StreamWriter(client) { AutoFlush = true };
                        // The listener reads exactly one line, so the newline written here marks
                        // the end of the payload.
                        await writer.WriteLineAsync(url);
                    }
                    catch (Exception pipeEx)
                    {
                        Log($"[App] Failed to forward deep link: {pipeEx.Message}");
                    }
                }
            }
            // This instance does not own the mutex, so it must not release it on exit.
            _singleInstanceMutex.Dispose();
            // Nulling the field makes OnExit skip ReleaseMutex, which throws ApplicationException
            // for a mutex this thread does not own.
            _singleInstanceMutex = null;
            Shutdown();
            return;
        }

        // Started before the login and onboarding dialogs so a link forwarded from a browser
        // callback still reaches HandleDeepLink while those dialogs are open.
        StartPipeListener();

        // Register dormetra:// protocol so Windows routes OAuth callbacks to this binary
        EnsureProtocolRegistration();

        // If launched via deep link
        if (e.Args.Length > 0 && e.Args[0].StartsWith("dormetra://"))
            HandleDeepLink(e.Args[0]);

        var settings = AppSettings.Instance;

        // Show login first if not authenticated
        if (!CredentialManager.Instance.IsLoggedIn)
        {
            var loginWindow = new LoginWindow();
            // ShowDialog blocks here but keeps pumping messages, so dispatched deep links can
            // complete sign-in meanwhile; IsLoggedIn is checked again after it closes.
            loginWindow.ShowDialog();
            if (!CredentialManager.Instance.IsLoggedIn)
            {
                Shutdown();
                return;
            }
        }

        try
        {
            await StartEngineAsync();

            // Show onboarding on first launch — returns false if user closed without completing
            bool freshInstall = false;
            if (!settings.HasCompletedOnboarding)
            {
                var onboarding = new OnboardingWindow(_engine!);
                bool? result = onboarding.ShowDialog();
                // Only an explicit true counts as completion; closing the window yields false or
                // null and ends the app.
                if (result != true)
                {
                    Shutdown();
                    return;
                }
                freshInstall = true;
            }

            // Apply launch startup setting
            StartupManager.Apply(settings.LaunchAtStartup);

            if (freshInstall)
            {
                var hotkeyName = AppSettings.GetHotkeyDisplayName(
                    settings.HotkeyModifiers, settings.HotkeyKey);
                _trayIcon?.ShowBalloon(
                    "Dormetra is ready!",
                    $"Hold {hotkeyName} to start talking. Your words will appear wherever you type.");
            }
            else
            {
                // Returning user restarting — show settings so they don't think the app disappeared
                if (_engine != null)
                    new SettingsWindow(_engine).Show();
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Dormetra failed to start: {ex.Message}",
                "Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    private void StartPipeListener()
    {
        _pipeCts = new System.Threading.CancellationTokenSource();
        var ct = _pipeCts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The server uses maxNumberOfServerInstances 1, so each connection gets a
                    // fresh instance that the using disposes at the end of the iteration, freeing
                    // the name for the next one. A sender arriving during processing waits in
                    // Connect.
                    var pipeSecurity = new PipeSecurity();
                    var currentUser = WindowsIdentity.GetCurrent().User
                        ?? throw new InvalidOperationException("WindowsIdentity.GetCurrent().User was null");
                    // The only allow rule is for the current user's SID, the same SID baked into
                    // PipeName.
                    pipeSecurity.AddAccessRule(new PipeAccessRule(
                        currentUser, PipeAccessRights.ReadWrite, AccessControlType.Allow));

                    using var server = NamedPipeServerStreamAcl.Create(
                        PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous, 0, 0, pipeSecurity);
                    // Cancelling the token in OnExit surfaces here as OperationCanceledException,
                    // which ends the loop.
                    await server.WaitForConnectionAsync(ct);
                    using var reader = new StreamReader(server);
                    // Only the first line is read; anything after it is ignored. A client that
                    // disconnects before writing yields null.
                    var url = await reader.ReadLineAsync();

                    // Reject empty/null and enforce upper bound.
                    // An empty string would pass the scheme check (StartsWith("") == true)
                    // and flow through to HandleDeepLink. A very long string would make
                    // Uri.TryCreate + string comparisons allocate unnecessarily.
                    if (string.IsNullOrEmpty(url))
                    {
                        Log("[App] PipeListener: rejected empty/null payload");
                        continue;
                    }
                    if (url.Length > MaxDeepLinkLength)
                    {
                        Log($"[App] PipeListener: rejected oversized payload ({url.Length} chars)");
                        continue;
                    }

                    if (url.StartsWith("dormetra://"))
                        Dispatcher.BeginInvoke(() => HandleDeepLink(url));
                    else
                        Log("[App] PipeListener: rejected payload with unexpected scheme");
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { Log($"[App] PipeListener error: {ex.Message}"); }
            }
        }, ct);
    }

    private async Task StartEngineAsync()
    {
        // The zero-size hidden window supplies the HWND passed to the engine and the Activated
        // event used below.
        _hiddenWindow = new Window
        {
            Width = 0, Height = 0,
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
            Visibility = Visibility.Hidden
        };
        // WindowInteropHelper.Handle stays zero until the window has been shown, so this must
        // precede the StartAsync call.
        _hiddenWindow.Show();

        _engine = new DormetraEngine();

        _trayIcon = new TrayIcon(_engine);

        _overlay = new RecordingOverlay();
        _overlay.SetLevelProvider(() => _engine.CurrentLevel);

        // Log engine messages through the shared App log
        _engine.OnLog += msg => Log(msg);

        // Refresh subscription info whenever we come back from browser (e.g. upgrade/topup links)
        _hiddenWindow.Activated += async (_, _) =>
        {
            if (CredentialManager.Instance.IsLoggedIn)
                await CredentialManager.Instance.RefreshUserInfoAsync();
        };

        // OAuth callback now arrives as a dormetra:// protocol link — handled in HandleDeepLink.

        _engine.OnStateChanged += state =>
            Dispatcher.BeginInvoke(() => _overlay?.ShowState(state));

        _engine.OnError += msg =>
            Dispatcher.BeginInvoke(() => _overlay?.ShowError(msg));

        _engine.OnHardLimitReached += () =>
            Dispatcher.BeginInvoke(() => new LimitReachedWindow().Show());

        _engine.OnPermissionRequired += micGranted =>
            Dispatcher.BeginInvoke(() => new PermissionsRequiredWindow(micGranted).Show());

        await _engine.StartAsync(new System.Windows.Interop.WindowInteropHelper(_hiddenWindow).Handle);

        // Version enforcement: check on startup and wire the OnUpdateChecked event
        // so HandleForceUpdate fires after every check.
        UpdateChecker.OnUpdateChecked += OnUpdateChecked;
        // Watch for idle state in case a force update was deferred to the current session end.
        _engine.OnStateChanged += OnEngineStateChangedForForceUpdate;

        // Set before the check starts so a result arriving within 10 seconds takes the
        // immediate-modal path; the reset runs on a pool thread, which is why the field is
        // volatile.
        _isLaunchCheck = true;
        UpdateChecker.CheckInBackground();
        _ = Task.Run(async () =>
        {
            // After the launch check settles (10s), clear the launch flag.
            await Task.Delay(TimeSpan.FromSeconds(10));
            _isLaunchCheck = false;
        });

        // Quiet auth ping — reports 401 separately from network failure.
        _ = Task.Run(async () =>
        {
            try
            {
                var token = await CredentialManager.Instance.GetAccessTokenAsync();
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var request = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Get, $"{ApiConstants.EffectiveApiBase}/v1/auth/ping");
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                var response = await HttpService.Client.SendAsync(request, cts.Token);
                // Any HTTP response, 401 included, is logged as a status code; only transport
                // failures and the 10-second timeout reach the catch.
                Log($"[StartupCheck] Auth ping → {(int)response.StatusCode}");
            }
            catch (Exception ex)
            {
                Log($"[StartupCheck] Auth ping failed: {ex.Message}");
            }
        });
    }

    private void OnUpdateChecked(UpdateInfo info)
    {
        if (info.Status == UpdateStatus.ForceUpdate)
        {
            // Update results can arrive on a background thread, so the handling is moved to the
            // dispatcher.
            Dispatcher.BeginInvoke(() => HandleForceUpdate(info));
        }
        else if (info.Status == UpdateStatus.UpdateAvailable)
        {
            Dispatcher.BeginInvoke(() => ShowSnoozeBannerIfNeeded());
        }
    }

    private void HandleForceUpdate(UpdateInfo info)
    {
        // At launch, show the blocking modal right away.
        if (_isLaunchCheck)
        {
            ShowForceUpdateModal(info.DownloadUrl, info.LatestVersion);
            return;
        }

        // Subsequent checks happen in background while the user is actively using the app.
        // Only interrupt during idle periods — use the deferred pattern so we
        // never yank the app away while someone is mid-session.
        var engineState = _engine?.State;
        // Only Recording and Transcribing count as busy; every other state goes straight to the
        // warned countdown.
        if (engineState is EngineState.Recording or EngineState.Transcribing)
        {
            Log("[App] Force update detected but engine is busy — deferring");
            _pendingForceUpdate     = true;
            _pendingUpdateUrl       = info.DownloadUrl;
            _pendingLatestVersion   = info.LatestVersion;
            // Poll every 5 min so overnight idle sessions still get the force update.
            // The state-change handler is the primary trigger; this is a safety net.
            _forceRetryTimer?.Stop();
            if (_forceRetryTimer != null)
                _forceRetryTimer.Tick -= OnForceRetryTick;
            _forceRetryTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            _forceRetryTimer.Tick += OnForceRetryTick;
            _forceRetryTimer.Start();
        }
        else
        {
            _ = ShowForceUpdateWithNotificationAsync(info.DownloadUrl, info.LatestVersion);
        }
    }

    private void OnForceRetryTick(object? sender, EventArgs e)
    {
        // The state-change path may already have consumed the pending update.
        if (!_pendingForceUpdate) return;
        var busy = _engine?.State is EngineState.Recording or EngineState.Transcribing;
        if (!busy)
        {
            _pendingForceUpdate = false;
            _forceRetryTimer?.Stop();
            _forceRetryTimer = null;
            Log("[App] Engine idle on retry — firing deferred force update");
            _ = ShowForceUpdateWithNotificationAsync(_pendingUpdateUrl, _pendingLatestVersion);
        }
    }

    private void OnEngineStateChangedForForceUpdate(EngineState state)
    {
        if (!_pendingForceUpdate) return;
        // Only a transition into Idle releases a deferred update; other state changes keep
        // waiting.
        if (state != EngineState.Idle) return;

        _pendingForceUpdate = false;
        _forceRetryTimer?.Stop();
        _forceRetryTimer = null;
        Log("[App] Engine idle — firing deferred force update modal");
        _ = ShowForceUpdateWithNotificationAsync(_pendingUpdateUrl, _pendingLatestVersion);
    }

    private async Task ShowForceUpdateWithNotificationAsync(string updateUrl, string latestVersion)
    {
        // Claim the in-flight slot — prevents two 5-min timer ticks from both
        // racing through the 30s delay and firing duplicate modals.
        if (_forceUpdateInFlight) return;
        // Reset in finally, so after this countdown ends, including a re-deferral, a later trigger
        // can start a new one.
        _forceUpdateInFlight = true;
        try
        {
            // Tray balloon warns the user before the modal appears.
            _trayIcon?.ShowBalloon(
                "Update Required",
                "Dormetra needs to restart for a required update. Save your work.");

            // Gives the user 30 seconds after the balloon; engine state is checked again
            // afterwards because dictation may have begun.
            await Task.Delay(TimeSpan.FromSeconds(30));
            await Dispatcher.InvokeAsync(() =>
            {
                var state = _engine?.State;
                if (state is EngineState.Recording or EngineState.Transcribing)
                {
                    Log("[App] Engine became busy during 30s wait — re-deferring force update");
                    // Re-arming the pending flag lets the next Idle transition fire the update
                    // again.
                    _pendingForceUpdate = true;
                    _pendingUpdateUrl = updateUrl;
                    _pendingLatestVersion = latestVersion;
                    return;
                }
                ShowForceUpdateModal(updateUrl, latestVersion);
            });
        }
        finally
        {
            _forceUpdateInFlight = false;
        }
    }

    private void ShowForceUpdateModal(string updateUrl, string latestVersion)
    {
        // The download page opens before the blocking message box; a URL that fails IsSafeUrl
        // falls back to the site root.
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(
                ApiConstants.IsSafeUrl(updateUrl) ? updateUrl : "https://vendor.example/")
            { UseShellExecute = true });

        System.Windows.MessageBox.Show(
            $"Dormetra v{latestVersion} is required. Your current version is no longer supported.\n\n" +
            "Please download the latest version to continue.",
            "Update Required",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);

        // Shutdown runs OnExit, which releases the single-instance mutex.
        Shutdown();
    }

    private void ShowSnoozeBannerIfNeeded()
    {
        var state = UpdateState.Shared;
        if (!state.UpdateAvailable || state.ForceUpdate || state.IsSnoozed) return;

        var days = state.DaysUntilForce;
        // Show the snooze banner only while more than one day remains before forcing.
        if (days is null or <= 1) return;
        if (string.IsNullOrEmpty(state.LatestVersion)) return;

        // Close any existing snooze banner before showing a new one.
        _snoozeBanner?.Close();
        _snoozeBanner = null;

        var banner = new UI.UpdateSnoozeBanner(state.LatestVersion!, days.Value, state.UpdateUrl);
        _snoozeBanner = banner;
        // The field is cleared only if it still refers to this banner, so a replaced banner
        // closing later leaves the newer one tracked.
        banner.Closed += (_, _) =>
        {
            if (_snoozeBanner == banner)
                _snoozeBanner = null;
        };
        banner.Show();
    }

    // ── Deep link protocol registration ──────────────────────────────────────

    private static void EnsureProtocolRegistration()
    {
        try
        {
            var exePath = Environment.ProcessPath
                ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath)) return;

            // Per-user registration under HKCU needs no elevation and is rewritten on every start
            // so the command follows the current executable path.
            using var key = Microsoft.Win32.Registry.CurrentUser
                .CreateSubKey(@"Software\Classes\dormetra");
            key.SetValue("", "URL:Dormetra Protocol");
            // An empty "URL Protocol" value is what marks the key as a URL scheme handler for
            // Windows.
            key.SetValue("URL Protocol", "");

            using var cmd = Microsoft.Win32.Registry.CurrentUser
                .CreateSubKey(@"Software\Classes\dormetra\shell\open\command");
            // Both the executable path and %1 are quoted so paths and links with spaces arrive
            // whole, the link as e.Args[0].
            cmd.SetValue("", $"\"{exePath}\" \"%1\"");
        }
        catch (Exception ex)
        {
            Log($"[App] Protocol registration failed: {ex.Message}");
        }
    }

    private async void HandleDeepLink(string url)
    {
        try
        {
            // A malformed link throws UriFormatException here, which is logged; hosts other than
            // the three below are ignored.
            var uri = new Uri(url);
            if (uri.Host == "auth" && (
                uri.AbsolutePath.StartsWith("/callback") ||
                uri.AbsolutePath.StartsWith("/github-callback") ||
                uri.AbsolutePath.StartsWith("/microsoft-callback")))
            {
                await CredentialManager.Instance.HandleAuthCallbackAsync(uri);

                // Once logged in with onboarding done, present the settings window.
                if (CredentialManager.Instance.IsLoggedIn &&
                    AppSettings.Instance.HasCompletedOnboarding &&
                    _engine != null)
                {
                    Dispatcher.BeginInvoke(() => new SettingsWindow(_engine).Show());
                }
            }
            else if (uri.Host == "plan-updated")
            {
                // Checkout succeeded — re-fetch subscription
                await CredentialManager.Instance.RefreshUserInfoAsync();
                Dispatcher.BeginInvoke(() => MainWindow?.Activate());
            }
            else if (uri.Host == "upgrade")
            {
                // Open the pricing page
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example/upgrade") { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            Log($"[App] DeepLink error: {ex.Message}");
        }
    }

    // ── Exit ──────────────────────────────────────────────────────────────────

    protected override void OnExit(ExitEventArgs e)
    {
        // UpdateChecker's event is static, so it is unhooked first to stop results calling into an
        // app that is shutting down.
        UpdateChecker.OnUpdateChecked -= OnUpdateChecked;
        if (_forceRetryTimer != null)
        {
            _forceRetryTimer.Stop();
            _forceRetryTimer.Tick -= OnForceRetryTick;
            _forceRetryTimer = null;
        }
        _snoozeBanner?.Close();
        if (_engine != null)
            _engine.OnStateChanged -= OnEngineStateChangedForForceUpdate;
        _pipeCts?.Cancel();
        _engine?.Stop();
        _trayIcon?.Dispose();
        _overlay?.Close();
        _hiddenWindow?.Close();
        // A second copy nulled this field, so only the owning instance releases the mutex.
        _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }
}
