using System;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Dormetra.Models;

namespace Dormetra.Core;

/// <summary>
/// Asks /v1/version whether this build is current, still allowed, or must be replaced, fills
/// <see cref="UpdateState.Shared"/> and raises <see cref="OnUpdateChecked"/>.
/// </summary>
public static class UpdateChecker
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
    private static Timer? _timer;

    public static event Action<UpdateInfo>? OnUpdateChecked;

    /// <summary>This build's version in three parts, e.g. 1.0.0.</summary>
    public static string AppVersion { get; } =
        (typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    /// <summary>Checks now and again every few hours while the app runs.</summary>
    public static void CheckInBackground()
    {
        _timer ??= new Timer(_ => _ = CheckNowAsync(), null, TimeSpan.Zero, CheckInterval);
    }

    /// <summary>One check. A failure is logged and raises nothing.</summary>
    internal static async Task CheckNowAsync()
    {
        try
        {
            var url = $"{ApiConstants.EffectiveApiBase}/v1/version?platform=windows&current={Uri.EscapeDataString(AppVersion)}";
            var answer = await HttpService.Client.GetFromJsonAsync<VersionResponse>(url).ConfigureAwait(false)
                ?? throw new InvalidOperationException("empty answer");

            var current = Version.Parse(AppVersion);
            var status =
                Version.TryParse(answer.MinimumVersion, out var minimum) && current < minimum ? UpdateStatus.ForceUpdate
                : Version.TryParse(answer.LatestVersion, out var latest) && current < latest ? UpdateStatus.UpdateAvailable
                : UpdateStatus.UpToDate;

            var state = UpdateState.Shared;
            state.UpdateAvailable = status != UpdateStatus.UpToDate;
            state.ForceUpdate = status == UpdateStatus.ForceUpdate;
            state.LatestVersion = answer.LatestVersion;
            state.UpdateUrl = answer.DownloadUrl ?? "";
            state.WarningDate = answer.WarningDate;
            state.ForceDate = answer.ForceDate;

            AppSettings.Instance.LastVersionCheckUtc = DateTimeOffset.UtcNow;
            AppSettings.Instance.Save();

            RotatingFileLogger.Write($"[UpdateChecker] {AppVersion} → {status} (latest {answer.LatestVersion})");
            OnUpdateChecked?.Invoke(new UpdateInfo(status, AppVersion, answer.LatestVersion ?? AppVersion, answer.DownloadUrl ?? ""));
        }
        catch (Exception ex)
        {
            RotatingFileLogger.Write($"[UpdateChecker] Check failed: {ex.Message}");
        }
    }

    private sealed record VersionResponse(string? LatestVersion, string? MinimumVersion, string? DownloadUrl,
        string? WarningDate, string? ForceDate);
}
