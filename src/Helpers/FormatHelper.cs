/*
 * Converts yt-dlp size text to bytes, and formats byte counts, speeds and remaining seconds for
 * display.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TverDownloader.Helpers;

/// <summary>크기·속도·남은 시간 표시와 yt-dlp 크기 문자열 해석.</summary>
public static partial class FormatHelper
{
    [GeneratedRegex(@"^\s*(?<n>[\d.]+)\s*(?<u>[KMGT]?i?B)?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex SizeRegex();

    /// <summary>"1.89GiB", "850MiB", "3.2MB", "512B" → 바이트 수.</summary>
    public static bool TryParseYtDlpSize(string text, out double bytes)
    {
        bytes = 0;
        var m = SizeRegex().Match(text);
        if (!m.Success || !double.TryParse(m.Groups["n"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
            return false;
        var unit = m.Groups["u"].Value.ToUpperInvariant();
        // An i in the unit selects binary steps of 1024, otherwise decimal 1000: 850MiB gives 850
        // × 1024² and 3.2MB gives 3.2 × 1000².
        double k = unit.Contains('I') ? 1024 : 1000;
        // No unit means plain bytes; B maps to power 0, K to 1, M to 2 and so on.
        var power = unit.Length == 0 ? 0 : "BKMGT".IndexOf(unit[0]);
        bytes = n * Math.Pow(k, power);
        return true;
    }

    public static string FormatBytes(double bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        var i = 0;
        // Divides by 1024 until the value is below 1024 or the unit is TB, so 1536 gives 1.5 KB;
        // plain bytes are shown without a decimal.
        while (bytes >= 1024 && i < units.Length - 1) { bytes /= 1024; i++; }
        return i == 0 ? $"{bytes:0} {units[i]}" : $"{bytes:0.0} {units[i]}";
    }

    public static string FormatSpeed(double bytesPerSec) => FormatBytes(bytesPerSec) + "/s";

    /// <summary>초 → "4:48" 또는 "1:02:03".</summary>
    public static string FormatEta(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }
}
