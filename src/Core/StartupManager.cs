using System;
using Microsoft.Win32;

namespace Dormetra.Core;

/// <summary>
/// Launch at sign-in through the per-user Run key (HKCU, no elevation needed).
/// </summary>
public static class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Dormetra";

    public static void Apply(bool launchAtStartup)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (!launchAtStartup)
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
                return;
            }
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath)) return;
            // Quoted so a path with spaces starts the right program.
            key.SetValue(ValueName, $"\"{exePath}\"");
        }
        catch (Exception ex)
        {
            RotatingFileLogger.Write($"[StartupManager] Apply({launchAtStartup}) failed: {ex.Message}");
        }
    }
}
