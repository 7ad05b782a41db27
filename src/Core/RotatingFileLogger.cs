using System;
using System.IO;

namespace Dormetra.Core;

/// <summary>
/// Appends timestamped lines to Dormetra/logs/dormetra.log under the user's local AppData. Past
/// about 1 MB the file becomes dormetra.log.1 (replacing the older one) and a new file starts.
/// Thread-safe; never throws.
/// </summary>
public static class RotatingFileLogger
{
    private const long MaxBytes = 1024 * 1024;
    private static readonly object _lock = new();

    internal static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Dormetra", "logs", "dormetra.log");

    public static void Write(string msg)
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                var info = new FileInfo(LogPath);
                if (info.Exists && info.Length > MaxBytes)
                    File.Move(LogPath, LogPath + ".1", true);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {msg}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never take the app down.
        }
    }
}
