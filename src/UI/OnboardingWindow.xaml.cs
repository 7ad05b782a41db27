/*
 * Drives a three-step first-run wizard whose current page is held in _step. Step 1 picks the
 * speech language, and optionally turns on translation with an output language. Step 2 picks one
 * of four hotkeys. Step 3 is a try-it text box. Language and translation choices are written to
 * AppSettings and saved as soon as they change. The hotkey is saved, and the engine reloaded, only
 * when moving from step 2 to step 3. UpdateStepUI re-derives every panel, button and step
 * indicator from _step after each change. Finishing sets HasCompletedOnboarding and closes with
 * DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dormetra.Core;
using Dormetra.Models;

namespace Dormetra.UI
{
    public partial class OnboardingWindow : Window
    {
        /// <summary>
        /// Ranges from 1 to TotalSteps; OnBackClick never takes it below 1, and OnNextClick never
        /// sets it above 3.
        /// </summary>
        private int _step = 1;
        private const int TotalSteps = 3;
        private readonly DormetraEngine _engine;

        public OnboardingWindow(DormetraEngine engine)
        {
            _engine = engine;
            InitializeComponent();
            ThemeManager.Apply(this);

            PopulateLanguages();
            LoadOnboardingTranslation();
            UpdateStepUI();
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            ThemeManager.Apply(this);
            UpdateStepUI();
        }

        /// <summary>
        /// Fills the input-language combo with one item per SpeechLanguages entry, each tagged with
        /// its StorageKey, and then chooses the starting selection.
        /// </summary>
        private void PopulateLanguages()
        {
            foreach (var lang in SpeechLanguages.All)
            {
                var displayText = lang.Code == "auto" ? $"{lang.Name} (all languages)" : lang.Name;
                LanguageCombo.Items.Add(new ComboBoxItem { Content = displayText, Tag = lang.StorageKey });
            }

            // A first run always starts on item 0, whatever key is stored; a repeat visit instead
            // looks for the item whose Tag matches SelectedLanguageKey.
            if (!AppSettings.Instance.HasCompletedOnboarding)
            {
                LanguageCombo.SelectedIndex = 0; // auto-detect
            }
            else
            {
                var currentKey = AppSettings.Instance.SelectedLanguageKey;
                for (int i = 0; i < LanguageCombo.Items.Count; i++)
                {
                    if (LanguageCombo.Items[i] is ComboBoxItem item &&
                        item.Tag?.ToString() == currentKey)
                    {
                        LanguageCombo.SelectedIndex = i;
                        break;
                    }
                }

                // SelectedIndex is still -1 when no item's Tag matches the stored key, so the
                // selection falls back to the first entry.
                if (LanguageCombo.SelectedIndex < 0)
                    LanguageCombo.SelectedIndex = 0;
            }

            UpdateLanguageHint();
        }

        private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LanguageCombo.SelectedItem is ComboBoxItem item)
            {
                // An item with no Tag is saved as "en_us". Each change is saved immediately rather
                // than when the wizard ends.
                var key = item.Tag?.ToString() ?? "en_us";
                AppSettings.Instance.SelectedLanguageKey = key;
                AppSettings.Instance.Save();
                UpdateLanguageHint();
            }
        }

        private void UpdateLanguageHint()
        {
            var lang = AppSettings.Instance.SelectedLanguage;
            LanguageHint.Text = lang.Code == "auto"
                ? "Dormetra will automatically detect any of 100+ supported languages."
                : $"Optimized for {lang.Name}. You can change this anytime in Settings.";
        }

        private void LoadOnboardingTranslation()
        {
            OnboardingTranslationToggle.IsChecked = AppSettings.Instance.TranslationEnabled;
            OnboardingTranslationLanguagePanel.Visibility =
                AppSettings.Instance.TranslationEnabled
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            // While this flag is set, OnOnboardingOutputLanguageChanged returns at once, so
            // clearing and refilling the combo cannot overwrite OutputLanguageKey.
            _suppressOnboardingOutputLangEvent = true;
            OnboardingOutputLanguageCombo.Items.Clear();
            var currentOutputKey = AppSettings.Instance.OutputLanguageKey;
            int outputIndex = 0;

            for (int i = 0; i < SpeechLanguages.All.Count; i++)
            {
                var lang = SpeechLanguages.All[i];
                // The auto entry is skipped because it is not a usable output language. As a
                // result, combo positions differ from positions in SpeechLanguages.All.
                if (lang.Code == "auto") continue;

                OnboardingOutputLanguageCombo.Items.Add(new ComboBoxItem
                {
                    Content = lang.Name,
                    Tag = lang.StorageKey
                });

                // Items.Count - 1 is the item's combo position. For example, with All = [auto,
                // en_us, es] and a stored key of "es", the index is 1, not 2. If no key matches,
                // outputIndex stays 0, the first real language.
                if (lang.StorageKey == currentOutputKey)
                    outputIndex = OnboardingOutputLanguageCombo.Items.Count - 1;
            }

            OnboardingOutputLanguageCombo.SelectedIndex = outputIndex;
            _suppressOnboardingOutputLangEvent = false;
        }

        private bool _suppressOnboardingOutputLangEvent;

        private void OnOnboardingTranslationToggleChanged(object sender, RoutedEventArgs e)
        {
            // A null IsChecked counts as off, because only true enables translation.
            AppSettings.Instance.TranslationEnabled = OnboardingTranslationToggle.IsChecked == true;
            AppSettings.Instance.Save();
            OnboardingTranslationLanguagePanel.Visibility =
                AppSettings.Instance.TranslationEnabled
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        private void OnOnboardingOutputLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressOnboardingOutputLangEvent) return;
            if (OnboardingOutputLanguageCombo.SelectedItem is ComboBoxItem item)
            {
                AppSettings.Instance.OutputLanguageKey = item.Tag?.ToString() ?? "es";
                AppSettings.Instance.Save();
            }
        }

        private void SaveHotkeySelection()
        {
            var settings = AppSettings.Instance;
            // Maps the checked radio to a modifier and virtual-key pair. If none is checked, the
            // stored hotkey keeps its old values, though Save still runs.
            if (HotkeyCtrlWinRadio.IsChecked == true)
            {
                settings.HotkeyModifiers = AppSettings.MOD_CONTROL;
                settings.HotkeyKey = AppSettings.VK_LWIN;
            }
            else if (HotkeyAltSpaceRadio.IsChecked == true)
            {
                settings.HotkeyModifiers = AppSettings.MOD_ALT;
                settings.HotkeyKey = AppSettings.VK_SPACE;
            }
            else if (HotkeyAltF7Radio.IsChecked == true)
            {
                settings.HotkeyModifiers = AppSettings.MOD_ALT;
                settings.HotkeyKey = AppSettings.VK_F7;
            }
            else if (HotkeyAltF8Radio.IsChecked == true)
            {
                settings.HotkeyModifiers = AppSettings.MOD_ALT;
                settings.HotkeyKey = AppSettings.VK_F8;
            }
            settings.Save();
        }

        private void OnTryItFocus(object sender, RoutedEventArgs e)
        {
            UpdateHotkeyDisplay();
            TryItTextBox.Tag = "focused";
            UpdatePlaceholder();
        }

        private void OnTryItBlur(object sender, RoutedEventArgs e)
        {
            TryItTextBox.Tag = "blurred";
            UpdatePlaceholder();
        }

        private void OnTryItTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePlaceholder();
        }

        private void UpdatePlaceholder()
        {
            // The placeholder shows only while the box is empty; the null check guards against it
            // not yet being assigned.
            if (TryItPlaceholder != null)
                TryItPlaceholder.Visibility = string.IsNullOrEmpty(TryItTextBox.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnNextClick(object sender, RoutedEventArgs e)
        {
            if (_step == 1)
            {
                // Step 1 needs no saving, because language and translation changes were already
                // persisted by their own handlers.
                _step = 2;
                UpdateStepUI();
            }
            else if (_step == 2)
            {
                // The saved hotkey must be in AppSettings before ReloadHotkey runs, so that step
                // 3's try-it area responds to the new combination.
                SaveHotkeySelection();
                _engine.ReloadHotkey();
                UpdateHotkeyDisplay();
                _step = 3;
                UpdateStepUI();
                // Focus the Try-It area so the user can immediately engage the hotkey
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                    new System.Func<bool?>(() => TryItTextBox?.Focus()));
                return;
            }
            else if (_step == TotalSteps)
            {
                // Mark onboarding complete and close
                AppSettings.Instance.HasCompletedOnboarding = true;
                // Setting DialogResult closes a window shown with ShowDialog and hands true back
                // to its caller; the explicit Close follows.
                AppSettings.Instance.Save();

                DialogResult = true;
                Close();
                return;
            }
        }

        private void UpdateHotkeyDisplay()
        {
            // Stays "your hotkey" when no radio is checked. Choosing Alt + F7, for example, gives
            // the placeholder "Press and hold Alt + F7".
            string display = "your hotkey";
            if (HotkeyCtrlWinRadio.IsChecked == true) display = "Ctrl + Win";
            else if (HotkeyAltSpaceRadio.IsChecked == true) display = "Alt + Space";
            else if (HotkeyAltF7Radio.IsChecked == true) display = "Alt + F7";
            else if (HotkeyAltF8Radio.IsChecked == true) display = "Alt + F8";

            SelectedHotkeyDisplay.Text = display;
            if (TryItSubtitle != null)
                TryItSubtitle.Text = $"Click the field below, then hold {display} and speak.";
            if (TryItPlaceholder != null)
                TryItPlaceholder.Text = $"Press and hold {display}";
            UpdatePlaceholder();
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            // Going back does not undo settings that were already saved, such as the hotkey stored
            // on the way to step 3.
            if (_step > 1)
            {
                _step--;
                UpdateStepUI();
            }
        }

        /// <summary>
        /// Everything here is recomputed from _step, so it can be called any number of times,
        /// including from both the constructor and the Loaded handler.
        /// </summary>
        private void UpdateStepUI()
        {
            // Show correct panel for current step
            Step1Panel.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
            Step2Panel.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
            TryItPanel.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;

            // Back button
            BackBtn.Visibility = _step > 1 ? Visibility.Visible : Visibility.Collapsed;

            // Update Next button label
            NextBtn.Content = _step == TotalSteps ? "✓ Done" : "Continue";

            // Update step circles
            UpdateCircle(Step1Circle, Step1Text, _step, 1);
            UpdateCircle(Step2Circle, Step2Text, _step, 2);
            UpdateCircle(Step3Circle, Step3Text, _step, 3);

            // Completed steps show gold check icon (Fluent style)

            // Update step labels
            Step2Label.Foreground = _step >= 2 ? GetTextPrimary() : GetTextSecondary();
            Step2Label.FontWeight = _step == 2 ? FontWeights.SemiBold : FontWeights.Normal;
            Step3Label.Foreground = _step >= 3 ? GetTextPrimary() : GetTextSecondary();
            Step3Label.FontWeight = _step == 3 ? FontWeights.SemiBold : FontWeights.Normal;
        }

        /// <summary>
        /// Freezing makes the shared static brush immutable, so every window instance can use the
        /// same object.
        /// </summary>
        private static readonly SolidColorBrush AccentBrush = CreateFrozen(Color.FromRgb(255, 197, 116));

        private static SolidColorBrush CreateFrozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            if (brush.CanFreeze) brush.Freeze();
            return brush;
        }

        private SolidColorBrush GetTextPrimary() => (SolidColorBrush)Resources["TextPrimary"];
        private SolidColorBrush GetTextSecondary() => (SolidColorBrush)Resources["TextSecondary"];
        private SolidColorBrush GetCtaButtonBg() => (SolidColorBrush)Resources["CtaButtonBg"];
        private SolidColorBrush GetBorderColor() => (SolidColorBrush)Resources["BorderColor"];
        private SolidColorBrush GetDarkBrush() => (SolidColorBrush)Resources["DarkBrush"];

        /// <summary>
        /// Picks one of three looks from the step's position relative to the current one. With
        /// currentStep 2: circle 1 shows a check, circle 2 shows "2" on the accent fill, and circle
        /// 3 shows "3" on the border colour.
        /// </summary>
        private void UpdateCircle(Border circle, TextBlock text, int currentStep, int thisStep)
        {
            if (thisStep < currentStep)
            {
                // Completed – Fluent gold check
                circle.Background = GetCtaButtonBg();
                circle.BorderBrush = null;
                circle.BorderThickness = new Thickness(0);
                text.Text = "✓";
                text.Foreground = AccentBrush;
            }
            else if (thisStep == currentStep)
            {
                // Active – gold filled with dark text (Fluent)
                circle.Background  = AccentBrush;
                circle.BorderBrush = null;
                circle.BorderThickness = new Thickness(0);
                text.Text = thisStep.ToString();
                text.Foreground = GetDarkBrush();
            }
            else
            {
                // Future – subtle bg + number visible
                circle.Background  = GetBorderColor();
                circle.BorderBrush = null;
                circle.BorderThickness = new Thickness(0);
                text.Text = thisStep.ToString();
                text.Foreground = GetTextSecondary();
            }
        }
    }
}
