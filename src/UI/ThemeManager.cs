/*
 * Provides the app's light and dark colour palette, chosen by the Windows "apps use light theme"
 * setting, and pushes it into a window as frozen brushes. Every colour property re-reads that
 * setting through IsDarkMode. Apply copies those colours and many extra state-specific shades into
 * the window's resource dictionary under fixed string keys, which XAML can look up by name.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace Dormetra.UI
{
    public static class ThemeManager
    {
        /// <summary>
        /// Reads HKCU\...\Themes\Personalize\AppsUseLightTheme on every access, with no caching. It
        /// is dark only when the value is a DWORD equal to 0. A missing key, a missing value, a
        /// non-int value or any exception all give light (false).
        /// </summary>
        public static bool IsDarkMode
        {
            get
            {
                try
                {
                    using var key = Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                    var val = key?.GetValue("AppsUseLightTheme");
                    return val is int i && i == 0; // 0 = dark, 1 = light
                }
                catch { return false; }
            }
        }

        // ── Colours ──
        public static Color BgPrimary   => IsDarkMode ? Color.FromRgb(30, 30, 30)    : Color.FromRgb(255, 255, 255);
        public static Color BgSecondary => IsDarkMode ? Color.FromRgb(39, 39, 39)    : Color.FromRgb(248, 248, 248);
        public static Color BgTertiary  => IsDarkMode ? Color.FromRgb(44, 44, 44)    : Color.FromRgb(255, 255, 255);
        public static Color Border      => IsDarkMode ? Color.FromRgb(56, 56, 56)    : Color.FromRgb(240, 240, 240);
        public static Color TextPrimary => IsDarkMode ? Color.FromRgb(255,255,255)   : Color.FromRgb(0, 0, 0);
        public static Color TextSecondary => IsDarkMode ? Color.FromRgb(166,166,166) : Color.FromRgb(89, 89, 89);
        public static Color TextTertiary  => IsDarkMode ? Color.FromRgb(115,115,115) : Color.FromRgb(140, 140, 140);
        /// <summary>
        /// Green, Accent and Dark are the same in both modes.
        /// </summary>
        public static Color Green       => Color.FromRgb(0x22, 0xA9, 0x4E);
        public static Color Accent      => Color.FromRgb(0xFF, 0xC5, 0x74);
        public static Color Dark        => Color.FromRgb(0x1D, 0x23, 0x34);

        /// <summary>
        /// Freezing makes the brush read-only, which lets WPF share it across threads and skip
        /// change tracking.
        /// </summary>
        public static SolidColorBrush Brush(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>Apply theme to a window by overriding its resource dictionary brushes.</summary>
        public static void Apply(Window window)
        {
            // The mode is read once into a local, so every hand-picked shade below comes from one
            // branch. The palette properties read just after it query the registry on their own.
            bool dark = IsDarkMode;
            SolidColorBrush FrozenBrush(Color color)
            {
                var b = new SolidColorBrush(color);
                b.Freeze();
                return b;
            }
            // Each palette property is read once into a local. Each local then feeds two brushes:
            // the window background and its resource entry.
            var bgP = BgPrimary;
            var bgS = BgSecondary;
            var bgT = BgTertiary;
            var brd = Border;
            var txP = TextPrimary;
            var txS = TextSecondary;
            var txT = TextTertiary;

            // Set directly because the window's own Background may not be bound to the BgPrimary
            // resource.
            window.Background = FrozenBrush(bgP);

            // Assigning by key replaces any existing entry. Elements using DynamicResource on
            // these keys pick up the new brush, while StaticResource lookups already resolved keep
            // the old one. Calling Apply again after a theme change re-themes the window this way.
            var resources = window.Resources;
            resources["BgPrimary"]   = FrozenBrush(bgP);
            resources["BgSecondary"] = FrozenBrush(bgS);
            resources["BgTertiary"]  = FrozenBrush(bgT);
            // The palette's Border colour is stored under the key "BorderColor", not "Border".
            resources["BorderColor"] = FrozenBrush(brd);
            resources["TextPrimary"] = FrozenBrush(txP);
            resources["TextSecondary"] = FrozenBrush(txS);
            resources["TextTertiary"]  = FrozenBrush(txT);
            resources["GreenBrush"] = FrozenBrush(Green);
            resources["AccentBrush"] = FrozenBrush(Accent);
            resources["DarkBrush"]  = FrozenBrush(Dark);

            // Derived hover/pressed backgrounds
            resources["HoverBg"] = FrozenBrush(dark ? Color.FromRgb(51,51,51) : Color.FromRgb(249,250,251));
            resources["PressedBg"] = FrozenBrush(dark ? Color.FromRgb(58,58,58) : Color.FromRgb(240,240,240));

            // Button colors
            resources["ButtonBg"] = FrozenBrush(dark ? Color.FromRgb(44,44,44) : Color.FromRgb(255,255,255));
            resources["ButtonBorder"] = FrozenBrush(dark ? Color.FromRgb(56,56,56) : Color.FromRgb(217,217,217));
            resources["ButtonText"] = FrozenBrush(dark ? Color.FromRgb(255,255,255) : Color.FromRgb(60,64,67));
            // In light mode the call-to-action background equals the Dark palette colour
            // (0x1D,0x23,0x34 = 29,35,52).
            resources["CtaButtonBg"] = FrozenBrush(dark ? Color.FromRgb(74,82,104) : Color.FromRgb(29,35,52));
            resources["CtaButtonHoverBg"] = FrozenBrush(dark ? Color.FromRgb(90,98,120) : Color.FromRgb(45,53,72));

            // Separators
            resources["SeparatorBrush"] = FrozenBrush(dark ? Color.FromRgb(51,51,51) : Color.FromRgb(227,227,228));

            // Selected state
            resources["SelectedItemBg"] = FrozenBrush(dark ? Color.FromRgb(26,58,42) : Color.FromRgb(240,253,244));
            resources["CircleStroke"] = FrozenBrush(dark ? Color.FromRgb(74,74,74) : Color.FromRgb(209,213,219));
            resources["CircleFill"] = FrozenBrush(dark ? Color.FromRgb(44,44,44) : Color.FromRgb(255,255,255));
            resources["ProgressTrack"] = FrozenBrush(dark ? Color.FromRgb(56,56,56) : Color.FromRgb(235,235,235));

            // Links
            resources["LinkBrush"] = FrozenBrush(dark ? Color.FromRgb(96,165,250) : Color.FromRgb(0,122,255));

            // Avatar
            resources["AvatarBg"] = FrozenBrush(dark ? Color.FromRgb(30,58,95) : Color.FromRgb(219,234,254));
            resources["AvatarFg"] = FrozenBrush(dark ? Color.FromRgb(147,197,253) : Color.FromRgb(29,78,216));

            // Update banner
            resources["UpdateBannerBg"] = FrozenBrush(dark ? Color.FromRgb(58,52,26) : Color.FromRgb(255,243,205));
            resources["UpdateBannerFg"] = FrozenBrush(dark ? Color.FromRgb(255,215,96) : Color.FromRgb(133,100,4));
            resources["UpdateBannerBorder"] = FrozenBrush(dark ? Color.FromRgb(74,66,26) : Color.FromRgb(255,221,160));
            resources["UpdateBannerHoverBg"] = FrozenBrush(dark ? Color.FromRgb(74,68,32) : Color.FromRgb(255,232,160));

            // Radio / status
            resources["RadioActive"] = FrozenBrush(dark ? Color.FromRgb(255,197,116) : Color.FromRgb(29,35,52));
            resources["RadioInactive"] = FrozenBrush(dark ? Color.FromRgb(102,102,102) : Color.FromRgb(153,153,153));
            resources["ErrorText"] = FrozenBrush(dark ? Color.FromRgb(255,107,107) : Color.FromRgb(255,59,48));
            resources["HardLimitBannerBg"] = FrozenBrush(dark ? Color.FromRgb(63,26,26) : Color.FromRgb(254,242,242));
            resources["HardLimitText"] = FrozenBrush(dark ? Color.FromRgb(252,107,107) : Color.FromRgb(255,59,48));
        }
    }
}
