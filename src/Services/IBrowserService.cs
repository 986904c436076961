namespace TverDownloader.Services;

/// <summary>
/// Provides the embedded browser and hands its cookies to yt-dlp so downloads
/// can reuse the logged-in session.
/// </summary>
public interface IBrowserService
{
    /// <summary>
    /// Returns the yt-dlp argument to pass the embedded browser's cookies.
    /// </summary>
    string GetCookieArgument();

    /// <summary>True when the URL points at a playable video page.</summary>
    bool IsVideoPage(string url);

    /// <summary>
    /// Start page for the embedded browser.
    /// </summary>
    string HomeUrl { get; }
}
