namespace Dormetra.Core {
    /// <summary>
    /// Information about available updates.
    /// </summary>
    public record UpdateInfo(UpdateStatus Status, string CurrentVersion, string LatestVersion, string DownloadUrl);
}
