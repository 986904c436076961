namespace TverDownloader.Helpers;

public static class VersionHelper
{
    /// <summary>
    /// latest가 current보다 새 버전이면 true. 숫자 묶음끼리 비교한다(2024.10.07 &gt; 2024.9.30, "7.1" &gt; "7.0.2").
    /// current를 알 수 없으면 새 버전으로 본다.
    /// </summary>
    public static bool IsNewer(string? latest, string? current)
    {
        if (string.IsNullOrWhiteSpace(latest)) return false;
        if (string.IsNullOrWhiteSpace(current)) return true;
        var a = Parts(latest);
        var b = Parts(current);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    private static long[] Parts(string v) =>
        System.Text.RegularExpressions.Regex.Matches(v, @"\d+")
            .Select(m => long.TryParse(m.Value, out var n) ? n : 0).ToArray();
}
