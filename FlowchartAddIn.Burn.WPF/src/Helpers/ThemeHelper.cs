using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace FlowchartAddIn.Burn.WPF.Helpers
{
    /// <summary>Follows the Windows light or dark app setting with the window's background and text brushes.</summary>
    public static class ThemeHelper
    {
        private const string BackgroundBrushKey = "WindowBackgroundBrush";
        private const string ForegroundBrushKey = "WindowForegroundBrush";

        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        /// <summary>Windows stores 0 in AppsUseLightTheme for dark mode; a missing value means light.</summary>
        private static bool IsDarkTheme()
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue("AppsUseLightTheme") is int value && value == 0;
        }

        public static void ApplyTheme(ResourceDictionary resources)
        {
            var dark = IsDarkTheme();
            resources[BackgroundBrushKey] = new SolidColorBrush(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xF3, 0xF3, 0xF3));
            resources[ForegroundBrushKey] = new SolidColorBrush(dark ? Colors.White : Colors.Black);
        }

        /// <summary>Applies the theme again when the user changes it while the window is open.</summary>
        public static void RegisterWindowForThemeUpdates(Window window)
        {
            UserPreferenceChangedEventHandler handler = (_, e) =>
            {
                if (e.Category == UserPreferenceCategory.General)
                    window.Dispatcher.BeginInvoke(new System.Action(() => ApplyTheme(window.Resources)));
            };
            SystemEvents.UserPreferenceChanged += handler;
            window.Closed += (_, _) => SystemEvents.UserPreferenceChanged -= handler;
        }
    }
}
