using Dormetra.Models;

using System;
using System.Net.Http;
using System.Text.Json;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dormetra.Core;

/// <summary>
/// Shared update-availability state — bindable from any window.
/// </summary>
public sealed class UpdateState : INotifyPropertyChanged
{
    /// <summary>
    /// There is one instance, so every window binds to the same state.
    /// </summary>
    public static UpdateState Shared { get; } = new();

    private UpdateState() { }

    private bool _updateAvailable;
    private bool _forceUpdate;
    private string? _latestVersion;
    private string _updateUrl = "";

    private string? _warningDate;
    private string? _forceDate;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool UpdateAvailable
    {
        get => _updateAvailable;
        // Raises PropertyChanged only on an actual change, as every setter here does.
        set { if (_updateAvailable != value) { _updateAvailable = value; OnPropertyChanged(); } }
    }

    public bool ForceUpdate
    {
        get => _forceUpdate;
        set { if (_forceUpdate != value) { _forceUpdate = value; OnPropertyChanged(); } }
    }

    public string? LatestVersion
    {
        get => _latestVersion;
        set { if (_latestVersion != value) { _latestVersion = value; OnPropertyChanged(); } }
    }

    public string UpdateUrl
    {
        get => _updateUrl;
        set { if (_updateUrl != value) { _updateUrl = value; OnPropertyChanged(); } }
    }

    /// <summary>Raw warning date (e.g. "2025-07-10"). Null if unknown.</summary>
    public string? WarningDate
    {
        get => _warningDate;
        set { if (_warningDate != value) { _warningDate = value; OnPropertyChanged(); } }
    }

    /// <summary>Raw force date. Null if unknown.</summary>
    public string? ForceDate
    {
        get => _forceDate;
        // DaysUntilForce is computed from this field, so its bindings must be notified separately.
        set { if (_forceDate != value) { _forceDate = value; OnPropertyChanged(); OnPropertyChanged(nameof(DaysUntilForce)); } }
    }

    /// <summary>Parsed force date, or null if not set/unparseable.</summary>
    public DateTime? ForceDateParsed
    {
        get
        {
            if (string.IsNullOrEmpty(_forceDate)) return null;

            // Try ISO 8601 first (handles "2026-06-19T00:00:00Z" etc.); a value without a zone,
            // such as "2026-06-19", is read as UTC.
            if (System.DateTime.TryParse(_forceDate,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal |
                    System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var dt)) return dt;

            // Fallback: date-only "2026-06-19" → midnight UTC
            if (System.DateTime.TryParseExact(_forceDate, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal |
                    System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out dt)) return dt;

            // Unparseable text gives null, so DaysUntilForce is null as well.
            return null;
        }
    }

    /// <summary>Days remaining until force date. Null if no force date set or already past.</summary>
    public int? DaysUntilForce
    {
        get
        {
            var d = ForceDateParsed;
            if (d is null) return null;
            // Compares calendar days in UTC and ignores time of day. A force date three days ahead
            // gives 3, and the same day gives 0, which returns null.
            var diff = (int)(d.Value.ToUniversalTime().Date - System.DateTime.UtcNow.Date).TotalDays;
            return diff > 0 ? diff : null;
        }
    }

    /// <summary>True when the soft reminder has been snoozed (24h cooldown not elapsed).</summary>
    public bool IsSnoozed
    {
        get
        {
            var snoozedAt = AppSettings.Instance.UpdateReminderSnoozedAtUtc;
            // MinValue marks a reminder that was never snoozed.
            if (snoozedAt == DateTime.MinValue) return false;
            return (DateTime.UtcNow - snoozedAt).TotalHours < 24;
        }
    }

    public void Snooze()
    {
        AppSettings.Instance.UpdateReminderSnoozedAtUtc = DateTime.UtcNow;
        AppSettings.Instance.Save();
        RotatingFileLogger.Write("[UpdateState] Update reminder snoozed for 24 hours");
        // IsSnoozed is computed, so only this call raises its change. The 24 hours running out
        // raises nothing.
        OnPropertyChanged(nameof(IsSnoozed));
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new(propertyName));
}
