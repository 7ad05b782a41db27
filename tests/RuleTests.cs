/*
 * Checks small rules of the models and helpers directly, without a stub server. These cover
 * language keys and lookup, AppSettings fallbacks and hotkey names, the audio ring buffer, URL
 * checks, update-state dates and snoozing, and log rotation. Several tests change shared
 * singletons such as UpdateState.Shared and AppSettings.Instance and leave them changed.
 */
using System;
using System.IO;
using System.Linq;
using Dormetra.Core;
using Dormetra.Models;
using Xunit;

namespace Dormetra.Tests;

public class SpeechLanguagesTests
{
    [Fact]
    public void EveryStorageKeyIsDistinct()
    {
        var keys = SpeechLanguages.All.Select(l => l.StorageKey).ToList();

        // Settings store a language by its StorageKey, and the settings window selects combo items
        // by it, so two languages with one key would make those lookups ambiguous.
        Assert.Equal(keys.Count, keys.Distinct().Count());
    }

    [Fact]
    public void FindByStorageKey()
    {
        Assert.Equal("English (UK)", SpeechLanguages.Find("en_uk")!.Name);
        Assert.Null(SpeechLanguages.Find("xx_unknown"));
    }

    [Fact]
    public void PromptedKeyIsStableBetweenRuns()
    {
        var spain = SpeechLanguages.All.Single(l => l.Name == "Spanish (Spain)");

        // The key is pinned to a fixed string so that a key saved in one run still resolves in the
        // next.
        Assert.Equal("es_0c87", spain.StorageKey);
    }
}

public class AppSettingsTests
{
    [Fact]
    public void UnknownLanguageKeyFallsBackToEnglish()
    {
        var settings = new AppSettings { SelectedLanguageKey = "no_such_language" };

        Assert.Equal("en_us", settings.SelectedLanguage.StorageKey);
    }

    [Fact]
    public void AutoDetectSendsNoLanguageCode()
    {
        var settings = new AppSettings { SelectedLanguageKey = "auto" };

        // Auto-detect gives a null LanguageCode rather than a code string.
        Assert.Null(settings.LanguageCode);
    }

    [Fact]
    public void OutputLanguageNameNeedsTranslationAndARealTarget()
    {
        // A name comes back only when translation is on and the target is an actual language; a
        // disabled toggle or an "auto" target both give null.
        Assert.Null(new AppSettings { TranslationEnabled = false, OutputLanguageKey = "es" }.OutputLanguageName);
        Assert.Null(new AppSettings { TranslationEnabled = true, OutputLanguageKey = "auto" }.OutputLanguageName);
        Assert.Equal("Portuguese", new AppSettings { TranslationEnabled = true, OutputLanguageKey = "pt" }.OutputLanguageName);
    }

    [Fact]
    public void HotkeyDisplayNames()
    {
        Assert.Equal("Ctrl+Win", AppSettings.GetHotkeyDisplayName(AppSettings.MOD_CONTROL, AppSettings.VK_LWIN));
        // A key with no modifier shows just the key's name.
        Assert.Equal("F9", AppSettings.GetHotkeyDisplayName(0, 0x78));
        // An unknown pair falls back to both values in hex, modifiers first.
        Assert.Equal("Hotkey 0x4+0x41", AppSettings.GetHotkeyDisplayName(0x4, 0x41));
    }
}

public class AudioRingBufferTests
{
    [Fact]
    public void ExtractAfterWrappingIsChronological()
    {
        var ring = new AudioRingBuffer(4);
        // Six samples, 0.1 to 0.6, go into a buffer with room for four, so the two oldest are
        // overwritten.
        for (int i = 1; i <= 6; i++) ring.Append(i / 10f);

        // Extraction starts at the oldest kept sample, not at index 0 of the storage.
        Assert.Equal(new[] { 0.3f, 0.4f, 0.5f, 0.6f }, ring.ExtractSamples());
    }

    [Fact]
    public void LoudIndicesAndSilence()
    {
        var ring = new AudioRingBuffer(8);
        ring.Append(0.001f);
        // A sample as small as 0.001 still counts as silence.
        Assert.True(ring.IsAllSilence);

        ring.Append(0.5f);
        ring.Append(0f);
        ring.Append(-0.5f);
        ring.Append(0f);

        Assert.False(ring.IsAllSilence);
        Assert.Equal(1, ring.FirstLoudIndex);
        // Index 0 is the quiet first sample, and index 3 holds -0.5, so loudness is judged by
        // magnitude and a negative peak counts as loud.
        Assert.Equal(3, ring.LastLoudIndex);
    }
}

public class AudioRecorderTests
{
    [Fact]
    public void FailedStartLeavesTheRecorderStopped()
    {
        // No capture device can open here, so the start fails.
        var recorder = new AudioRecorder();
        // Releasing the device calls winmm too, which only Windows has.
        try { recorder.StartRecording(); }
        catch (DllNotFoundException) { }

        // After the failed start, IsRecording must still be false.
        Assert.False(recorder.IsRecording);
    }
}

public class ApiConstantsTests
{
    [Fact]
    public void OnlyHttpsToListedHostsIsSafe()
    {
        Assert.True(ApiConstants.IsSafeUrl("https://voicehub.example/download"));
        // The same host over plain http is rejected.
        Assert.False(ApiConstants.IsSafeUrl("http://voicehub.example/download"));
        Assert.False(ApiConstants.IsSafeUrl("https://eu.api.voicehub.example/"));
        // A relative path has no scheme or host and is rejected.
        Assert.False(ApiConstants.IsSafeUrl("/download"));
    }
}

public class UpdateStateTests
{
    [Fact]
    public void DaysUntilForce()
    {
        var state = UpdateState.Shared;

        state.ForceDate = DateTime.UtcNow.Date.AddDays(3).ToString("yyyy-MM-dd");
        Assert.Equal(3, state.DaysUntilForce);
        state.ForceDate = DateTime.UtcNow.Date.ToString("yyyy-MM-dd");
        // A force date of today gives null, not zero.
        Assert.Null(state.DaysUntilForce);
        state.ForceDate = "not a date";
        Assert.Null(state.DaysUntilForce);
    }

    [Fact]
    public void SnoozeIsRememberedInSettings()
    {
        // Setting the snooze time to DateTime.MinValue clears any snooze left by an earlier test.
        AppSettings.Instance.UpdateReminderSnoozedAtUtc = DateTime.MinValue;
        Assert.False(UpdateState.Shared.IsSnoozed);

        UpdateState.Shared.Snooze();

        Assert.True(UpdateState.Shared.IsSnoozed);
    }
}

public class RotatingFileLoggerTests
{
    [Fact]
    public void LogMovesAsideOnceOverOneMegabyte()
    {
        RotatingFileLogger.Write("first line");
        // Padding takes the file just past 1 MiB (1,048,577 bytes more), so the next Write must
        // rotate it.
        File.AppendAllText(RotatingFileLogger.LogPath, new string('x', 1024 * 1024 + 1));

        RotatingFileLogger.Write("after rotation");

        // The rotated file keeps the old contents, and the new log holds only the line written
        // after rotation.
        Assert.True(new FileInfo(RotatingFileLogger.LogPath + ".1").Length > 1024 * 1024);
        Assert.EndsWith("after rotation" + Environment.NewLine, File.ReadAllText(RotatingFileLogger.LogPath));
        Assert.DoesNotContain("first line", File.ReadAllText(RotatingFileLogger.LogPath));
    }
}
