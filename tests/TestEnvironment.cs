using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The stand-in's address, the settings file and the signed-in account are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dormetra.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Points the user folders at a temp folder before any test touches settings, sign-in or logs,
    /// so no run writes into the real user's folders.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTempUserFolders()
    {
        var home = Path.Combine(Path.GetTempPath(), $"dormetra-tests-{Environment.ProcessId}");
        Environment.SetEnvironmentVariable("HOME", home);
        // GetFolderPath answers "" for a folder that does not exist, so both are created.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, ".local", "share")).FullName);
    }
}
