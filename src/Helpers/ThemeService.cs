/*
 * Replaces the application's shared brush resources with dark or light colours. Any theme value
 * other than light gets the dark palette, and nothing happens when no application is running.
 */
using System.Windows;
using System.Windows.Media;

namespace TverDownloader.Helpers;

/// <summary>
/// 다크/라이트 테마. App.xaml 리소스의 브러시를 바꾸며, 화면은 DynamicResource로 참조한다.
/// </summary>
public static class ThemeService
{
    public static void Apply(string theme)
    {
        if (Application.Current is not { } app) return;
        var dark = theme != "light";
        // Tokyo Night / Tokyo Night Day
        Set(app, "WindowBackground", dark ? "#1A1B26" : "#E1E2E7");
        Set(app, "PanelBackground", dark ? "#24283B" : "#FFFFFF");
        Set(app, "TextForeground", dark ? "#C0CAF5" : "#3760BF");
        Set(app, "SubtleForeground", dark ? "#787C99" : "#6172B0");
        Set(app, "AccentBrush", dark ? "#7AA2F7" : "#2E7DE9");
        Set(app, "BorderBrush", dark ? "#3B4261" : "#C4C8DA");
        Set(app, "FailedBrush", dark ? "#F7768E" : "#F52A65");
    }

    /// <summary>
    /// Each call stores a new brush under the key, so DynamicResource references pick up the change
    /// immediately.
    /// </summary>
    private static void Set(Application app, string key, string color) =>
        app.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
}
