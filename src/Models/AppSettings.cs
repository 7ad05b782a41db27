/*
 * Holds the user's preferences as one lazily loaded, process-wide instance stored as JSON under
 * the roaming application data folder. The first read of Instance runs Load, which deserializes
 * the file and falls back to a default object when the file is missing, holds a JSON null, or
 * fails to parse or read. Language properties turn the stored keys into a SpeechLanguage through
 * SpeechLanguages. GetHotkeyDisplayName turns a modifier and key pair into a label. Save writes
 * the whole object back through a temporary file.
 */
using System;
using System.IO;
using System.Text.Json;
using Dormetra.Core;

namespace Dormetra.Models
{
    public sealed class AppSettings
    {
        /// <summary>
        /// These are Windows hotkey modifier bits and virtual-key codes. Modifiers combine as
        /// flags, so the label checks test single bits with &amp; and not equality, except the
        /// function-key case, which needs no modifier at all.
        /// </summary>
        private const int MOD_NONE = 0x0;
        internal const int MOD_ALT = 0x1;
        internal const int MOD_CONTROL = 0x2;
        internal const int VK_SPACE = 0x20;
        internal const int VK_LWIN = 0x5B;
        private const int VK_F1 = 0x70;
        internal const int VK_F7 = 0x76;
        internal const int VK_F8 = 0x77;
        private const int VK_F24 = 0x87;

        public static AppSettings Instance => _lazy.Value;

        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Dormetra", "settings.json");

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode runs Load at most once, even when several threads
        /// reach Instance together. Every caller then shares and mutates the same object.
        /// </summary>
        private static readonly Lazy<AppSettings> _lazy = new(Load);
        private static readonly object _saveLock = new();

        /// <summary>
        /// Together these default the hotkey to Alt+F7 when the settings file does not set it.
        /// </summary>
        public int HotkeyModifiers { get; set; } = MOD_ALT;
        public int HotkeyKey { get; set; } = VK_F7;

        public string SelectedLanguageKey { get; set; } = "en_us";

        /// <summary>
        /// Key of the language to translate transcription into.
        /// </summary>
        public string OutputLanguageKey { get; set; } = "es";

        public bool LaunchAtStartup { get; set; } = true;

        public bool TranslationEnabled { get; set; } = false;

        /// <summary>True once the user has completed the first-run onboarding flow.</summary>
        public bool HasCompletedOnboarding { get; set; } = false;

        /// <summary>When the app last checked for a new version.</summary>
        public DateTimeOffset LastVersionCheckUtc { get; set; } = DateTimeOffset.MinValue;

        /// <summary>When the update reminder was last snoozed.</summary>
        public DateTime UpdateReminderSnoozedAtUtc { get; set; } = DateTime.MinValue;

        /// <summary>
        /// A key missing from SpeechLanguages falls back to "en_us" and then to the first listed
        /// language, so a stale or hand-edited key still resolves to a language.
        /// </summary>
        public SpeechLanguage SelectedLanguage =>
            SpeechLanguages.Find(SelectedLanguageKey) ?? SpeechLanguages.Find("en_us") ?? SpeechLanguages.All[0];

        /// <summary>
        /// Language code sent with transcription requests, or null for auto-detection.
        /// </summary>
        public string LanguageCode
        {
            get
            {
                var code = SelectedLanguage.Code;
                if (code == "auto") return null;
                return code;
            }
        }

        public string LanguagePrompt => SelectedLanguage.Prompt;

        public string SpellingVariant => SelectedLanguage.Spelling;

        /// <summary>
        /// The English name of the language to translate transcription into, or null for no translation.
        /// </summary>
        public string OutputLanguageName
        {
            get
            {
                if (!TranslationEnabled) return null;
                var lang = SpeechLanguages.Find(OutputLanguageKey);
                if (lang == null || lang.Code == "auto") return null;
                // Only the text before " (" is kept. For example, a name "Portuguese (Brazil)"
                // becomes "Portuguese", and a name without a parenthesis comes back whole.
                return lang.Name.Split(" (")[0].Trim();
            }
        }

        /// <summary>
        /// Human-readable hotkey label (modifier from <see cref="HotkeyModifiers"/>, trigger from <see cref="HotkeyKey"/>).
        /// Used by the tray popup.
        /// </summary>
        public static string GetHotkeyDisplayName(int modifiers, int key)
        {
            if ((modifiers & MOD_CONTROL) != 0 && key == VK_LWIN)
                return "Ctrl+Win";

            if ((modifiers & MOD_ALT) != 0 && key == VK_SPACE)
                return "Alt+Space";
            if ((modifiers & MOD_ALT) != 0 && key == VK_F7)
                return "Alt+F7";
            if ((modifiers & MOD_ALT) != 0 && key == VK_F8)
                return "Alt+F8";

            // With no modifier, F1 through F24 are numbered from VK_F1. For example, key 0x76
            // gives 0x76 - 0x70 + 1 = 7, so the label is "F7".
            if (modifiers == MOD_NONE && key >= VK_F1 && key <= VK_F24)
                return $"F{key - VK_F1 + 1}";

            if ((modifiers & MOD_CONTROL) != 0 && (modifiers & MOD_ALT) != 0 && key == 'A')
                return "Ctrl+Alt+A";
            if ((modifiers & MOD_CONTROL) != 0 && (modifiers & MOD_ALT) != 0 && key == 'T')
                return "Ctrl+Alt+T";

            // Any other pair falls through to a hex label. For example, modifiers 0x2 with key
            // 0x41 gives "Hotkey 0x2+0x41".
            return $"Hotkey 0x{modifiers:X}+0x{key:X}";
        }

        private static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    // Properties missing from the JSON keep their initializer defaults. Reading
                    // uses default serializer options, which match the property names Save writes.
                    return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                }
            }
            catch (Exception ex)
            {
                RotatingFileLogger.Write($"[AppSettings] Load failed, using defaults: {ex.Message}");
            }
            return new AppSettings();
        }

        public void Save()
        {
            try
            {
                // CreateDirectory does nothing if the folder already exists, so this call is
                // harmless on every save after the first.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                lock (_saveLock)
                {
                    // The JSON is written to a side file and then moved over the real one. A write
                    // that fails partway leaves the previous settings file in place. The lock
                    // keeps two concurrent saves from writing the same temporary file at once.
                    var tmp = SettingsPath + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(this, WriteOptions));
                    File.Move(tmp, SettingsPath, true);
                }
            }
            catch (Exception ex)
            {
                // Don't crash the engine if settings can't be persisted.
                RotatingFileLogger.Write($"[AppSettings] Save failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Indentation only changes the saved layout. Load reads the file the same way either way.
        /// </summary>
        private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    }
}
