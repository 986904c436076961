using System.IO;

namespace TverDownloader.Services;

/// <summary>
/// 내장 브라우저(WebView2)의 시작 페이지와, 그 로그인 세션을 yt-dlp에 넘기는 쿠키 인자.
/// </summary>
public sealed class BrowserService : IBrowserService
{
    private readonly ISettingsService _settings;

    public BrowserService(ISettingsService settings) => _settings = settings;

    public string HomeUrl => "https://tver.jp/";

    /// <summary>
    /// yt-dlp --cookies-from-browser 값. WebView2는 Chromium(Edge) 프로필이므로 사용자 데이터 폴더의
    /// 기본 프로필을 edge:경로 로 넘긴다. 쿠키 전달을 끄면 빈 문자열.
    /// </summary>
    public string GetCookieArgument()
    {
        var s = _settings.Settings;
        if (!s.PassBrowserCookies) return "";
        return s.CookieSource == "Edge"
            ? "edge"
            : "edge:" + Path.Combine(s.WebViewUserDataFolder, "EBWebView", "Default");
    }

    public bool IsVideoPage(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Host.Equals("tver.jp", StringComparison.OrdinalIgnoreCase)
        && uri.AbsolutePath.StartsWith("/episodes/", StringComparison.OrdinalIgnoreCase);
}
