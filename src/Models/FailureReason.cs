namespace TverDownloader.Models;

/// <summary>
/// Why a download failed. Classified from the yt-dlp error output so the UI can show
/// an actionable message instead of a raw dump.
/// </summary>
public enum FailureReason
{
    /// <summary>
    /// None is the success value and maps to an empty user message.
    /// </summary>
    None,
    NetworkError,
    GeoRestricted,      // video is not available in this country
    LoginRequired,      // site requires an account login
    DrmProtected,       // DRM / Widevine / encrypted
    UnsupportedUrl,     // yt-dlp cannot parse this URL
    NotFound,           // 404 / video removed / expired
    AccessDenied,       // 403
    DiskFull,
    /// <summary>
    /// Cancelled and MissingTool do not come from yt-dlp output; the caller sets them.
    /// </summary>
    Cancelled,          // user cancelled
    MissingTool,        // yt-dlp or FFmpeg not available
    /// <summary>
    /// Unknown is the fallback for any nonzero exit whose output matches no known phrase.
    /// </summary>
    Unknown,
}
