/*
 * Provides a light and dark colour palette for the plug-in's Eto controls, plus a notice when the
 * mode changes. The dark flag is detected on first use and then checked again on every Rhino idle
 * event. When the flag flips, ThemeChanged fires so subscribers such as the collapsible group box
 * and the slider can restyle. Each colour property reads IsDarkMode at the moment of the call and
 * returns one of two fixed RGB values. Callers must therefore read the properties again after
 * ThemeChanged rather than keep earlier results. AccentBlue is the one colour that is the same in
 * both modes.
 */
using System;
using Eto.Drawing;
using Rhino;

namespace RhinoPerspectiveMatch.UI
{
    public static class PerspectiveTheme
    {
        /// <summary>
        /// Holds the last detected mode; the idle handler compares each new detection against it.
        /// </summary>
        private static bool _isDark;
        /// <summary>
        /// Set before hooking Idle, so later EnsureInitialized calls do not add the handler a
        /// second time.
        /// </summary>
        private static bool _initialized;

        public static event Action ThemeChanged;

        public static bool IsDarkMode
        {
            get
            {
                // Reading this property can itself trigger the first detection and the Idle
                // subscription.
                EnsureInitialized();
                return _isDark;
            }
        }

        /// <summary>
        /// The first call detects the mode and subscribes to Idle; every later call returns at
        /// once.
        /// </summary>
        public static void EnsureInitialized()
        {
            if (_initialized) return;
            _initialized = true;

            _isDark = DetectDarkMode();

            RhinoApp.Idle += OnRhinoIdle;
        }

        /// <summary>
        /// Detection runs on every idle tick, but the event fires only when the result differs from
        /// the stored flag.
        /// </summary>
        private static void OnRhinoIdle(object sender, EventArgs e)
        {
            bool currentDark = DetectDarkMode();
            if (currentDark != _isDark)
            {
                _isDark = currentDark;
                ThemeChanged?.Invoke();
            }
        }

        /// <summary>
        /// Tries Rhino's own dark-mode flag first. If that throws, it judges by the frame
        /// background brightness. If both throw, it assumes dark mode.
        /// </summary>
        public static bool DetectDarkMode()
        {
            // 1. Authoritative: Use Rhino's global dark mode flag
            try
            {
                return Rhino.Runtime.HostUtils.RunningInDarkMode;
            }
            catch { }

            // 2. Fallback to Frame Background Color (Contrast-based heuristic)
            try
            {
                var frameBgColor = Rhino.ApplicationSettings.AppearanceSettings.FrameBackgroundColor;
                // Brightness here is the average of the largest and smallest RGB components over
                // 255. A frame colour of (40, 40, 40) gives about 0.16, so it reads as dark.
                return frameBgColor.GetBrightness() < 0.5f;
            }
            catch { }

            return true;
        }

        // A/B Slider Rail and Fill Colors
        public static Color SliderTrackBg => IsDarkMode ? Color.FromArgb(54, 54, 57) : Color.FromArgb(230, 232, 236);
        public static Color SliderFillBg => IsDarkMode ? Color.FromArgb(112, 112, 118) : Color.FromArgb(166, 172, 184);
        public static Color SliderBorder => IsDarkMode ? Color.FromArgb(72, 72, 78) : Color.FromArgb(195, 198, 206);
        public static Color SliderText => IsDarkMode ? Color.FromArgb(255, 255, 255) : Color.FromArgb(20, 25, 35);

        // Card Percentage Badge Colors
        public static Color SliderBadgeBg => IsDarkMode ? Color.FromArgb(37, 37, 40) : Color.FromArgb(248, 248, 250);
        /// <summary>
        /// The badge border is light in dark mode and dark in light mode, so it contrasts with the
        /// badge fill in either case.
        /// </summary>
        public static Color SliderBadgeBorder => IsDarkMode ? Color.FromArgb(220, 220, 226) : Color.FromArgb(70, 70, 75);
        public static Color SliderBadgeText => IsDarkMode ? Color.FromArgb(255, 255, 255) : Color.FromArgb(20, 20, 25);

        // Panel Backgrounds
        public static Color PanelBg => IsDarkMode ? Color.FromArgb(53, 55, 62) : Color.FromArgb(236, 238, 243);
        public static Color HeaderBg => IsDarkMode ? Color.FromArgb(38, 40, 46) : Color.FromArgb(248, 250, 253);
        public static Color HeaderBorder => IsDarkMode ? Color.FromArgb(68, 70, 78) : Color.FromArgb(210, 214, 222);

        // Collapsible GroupBox Colors
        public static Color CollapsibleHeaderBg => IsDarkMode ? Color.FromArgb(43, 45, 52) : Color.FromArgb(242, 244, 248);
        public static Color CollapsibleHeaderText => IsDarkMode ? Color.FromArgb(235, 235, 235) : Color.FromArgb(25, 30, 40);
        public static Color CollapsibleBodyBg => IsDarkMode ? Color.FromArgb(33, 34, 39) : Color.FromArgb(255, 255, 255);
        public static Color CollapsibleBorder => IsDarkMode ? Color.FromArgb(68, 70, 78) : Color.FromArgb(205, 208, 216);

        // Typography Colors
        public static Color TextPrimary => IsDarkMode ? Color.FromArgb(240, 240, 245) : Color.FromArgb(25, 30, 40);
        public static Color LabelText => IsDarkMode ? Color.FromArgb(220, 222, 228) : Color.FromArgb(35, 40, 50);
        public static Color TextMuted => IsDarkMode ? Color.FromArgb(150, 155, 165) : Color.FromArgb(85, 90, 100);

        // Thumbnail Preview Background
        public static Color ThumbnailBg => IsDarkMode ? Color.FromArgb(26, 27, 31) : Color.FromArgb(232, 235, 240);

        public static Color AccentBlue => Color.FromArgb(0, 122, 204);

        /// <summary>
        /// Button state colours cover idle, hover, checked and locked; the checked and locked
        /// states each pair a fill with a matching border.
        /// </summary>
        public static Color ButtonIdleBg => IsDarkMode ? Color.FromArgb(38, 40, 45) : Color.FromArgb(235, 237, 242);
        public static Color ButtonHoverGold => IsDarkMode ? Color.FromArgb(80, 68, 28) : Color.FromArgb(255, 242, 205);
        public static Color ButtonCheckedGreen => IsDarkMode ? Color.FromArgb(35, 75, 45) : Color.FromArgb(205, 238, 215);
        public static Color ButtonCheckedGreenBorder => IsDarkMode ? Color.FromArgb(62, 138, 82) : Color.FromArgb(90, 175, 115);
        public static Color ButtonLockedRed => IsDarkMode ? Color.FromArgb(85, 35, 38) : Color.FromArgb(252, 218, 220);
        public static Color ButtonLockedRedBorder => IsDarkMode ? Color.FromArgb(160, 65, 70) : Color.FromArgb(220, 110, 115);
        public static Color ButtonBorder => IsDarkMode ? Color.FromArgb(82, 84, 94) : Color.FromArgb(184, 188, 198);
    }
}
