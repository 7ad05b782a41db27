/*
 * Connects the settings controls to AppSettings.Instance. The constructor fills the controls from
 * the stored values, and each change handler writes one value back and calls Save right away. The
 * _loading flag stops the handlers from saving while the constructor is still setting controls.
 * One table maps the hotkey radios to their modifier and key pairs. Loading uses it to check the
 * stored pair, and a newly checked radio uses it to store its pair before the engine reloads its
 * hotkey.
 */
using System.Windows;
using System.Windows.Controls;
using Dormetra.Core;
using Dormetra.Models;

namespace Dormetra.UI
{
    /// <summary>
    /// The user's choices from <see cref="AppSettings"/>. Every change is saved at once; a hotkey
    /// change is registered again through the engine.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private readonly DormetraEngine _engine;
        /// <summary>
        /// Each row holds a radio with the modifier flags and virtual key it stands for. If the
        /// stored pair matches no row, every radio is left unchecked.
        /// </summary>
        private readonly (RadioButton Radio, int Modifiers, int Key)[] _hotkeys;
        /// <summary>Set while the saved values are put into the controls, so that raises no save.</summary>
        private bool _loading = true;

        public SettingsWindow(DormetraEngine engine)
        {
            _engine = engine;
            InitializeComponent();
            // The table is built after InitializeComponent, because the named radio fields are
            // assigned only there.
            _hotkeys = new[]
            {
                (HotkeyCtrlWinRadio, AppSettings.MOD_CONTROL, AppSettings.VK_LWIN),
                (HotkeyAltSpaceRadio, AppSettings.MOD_ALT, AppSettings.VK_SPACE),
                (HotkeyAltF7Radio, AppSettings.MOD_ALT, AppSettings.VK_F7),
                (HotkeyAltF8Radio, AppSettings.MOD_ALT, AppSettings.VK_F8),
            };
            // _loading is already true from its initializer, so any event raised by
            // InitializeComponent or LoadSettings returns before saving. It is cleared only once
            // the controls hold the stored values.
            LoadSettings();
            _loading = false;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e) => ThemeManager.Apply(this);

        private void LoadSettings()
        {
            var settings = AppSettings.Instance;
            foreach (var lang in SpeechLanguages.All)
            {
                var displayText = lang.Code == "auto" ? $"{lang.Name} (all languages)" : lang.Name;
                var item = new ComboBoxItem { Content = displayText, Tag = lang.StorageKey };
                LanguageCombo.Items.Add(item);
                // The match uses the resolved SelectedLanguage, so an unknown stored key selects
                // whichever language SelectedLanguage falls back to.
                if (lang.StorageKey == settings.SelectedLanguage.StorageKey)
                    LanguageCombo.SelectedItem = item;

                // Auto-detect is an input-only choice.
                if (lang.Code == "auto") continue;
                var output = new ComboBoxItem { Content = lang.Name, Tag = lang.StorageKey };
                OutputLanguageCombo.Items.Add(output);
                if (lang.StorageKey == settings.OutputLanguageKey)
                    OutputLanguageCombo.SelectedItem = output;
            }
            // An output key that matches no item, such as "auto", selects the first item. Because
            // _loading is still true, this choice is not saved, and the stored key stays unchanged
            // until the user picks one.
            if (OutputLanguageCombo.SelectedIndex < 0)
                OutputLanguageCombo.SelectedIndex = 0;

            TranslationToggle.IsChecked = settings.TranslationEnabled;
            OutputLanguageCombo.IsEnabled = settings.TranslationEnabled;
            foreach (var (radio, modifiers, key) in _hotkeys)
                radio.IsChecked = settings.HotkeyModifiers == modifiers && settings.HotkeyKey == key;
            LaunchAtStartupToggle.IsChecked = settings.LaunchAtStartup;
        }

        private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || LanguageCombo.SelectedItem is not ComboBoxItem item) return;
            AppSettings.Instance.SelectedLanguageKey = item.Tag?.ToString() ?? "en_us";
            AppSettings.Instance.Save();
        }

        private void OnTranslationToggleChanged(object sender, RoutedEventArgs e)
        {
            // The combo's enabled state follows the toggle even during loading; only the save is
            // skipped then.
            OutputLanguageCombo.IsEnabled = TranslationToggle.IsChecked == true;
            if (_loading) return;
            AppSettings.Instance.TranslationEnabled = TranslationToggle.IsChecked == true;
            AppSettings.Instance.Save();
        }

        private void OnOutputLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || OutputLanguageCombo.SelectedItem is not ComboBoxItem item) return;
            AppSettings.Instance.OutputLanguageKey = item.Tag?.ToString() ?? "es";
            AppSettings.Instance.Save();
        }

        private void OnHotkeyChecked(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            foreach (var (radio, modifiers, key) in _hotkeys)
            {
                // Only the sender's row is stored, and Save runs before the engine is asked to
                // reload the hotkey.
                if (radio != sender) continue;
                AppSettings.Instance.HotkeyModifiers = modifiers;
                AppSettings.Instance.HotkeyKey = key;
                AppSettings.Instance.Save();
                _engine.ReloadHotkey();
            }
        }

        private void OnLaunchAtStartupChanged(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            AppSettings.Instance.LaunchAtStartup = LaunchAtStartupToggle.IsChecked == true;
            AppSettings.Instance.Save();
            // The startup entry is applied from the value just stored and saved.
            StartupManager.Apply(AppSettings.Instance.LaunchAtStartup);
        }
    }
}
