namespace Dormetra.Core;

/// <summary>
/// Outcome of one version check.
/// </summary>
public enum UpdateStatus
{
    UpToDate,
    UpdateAvailable,
    ForceUpdate
}
