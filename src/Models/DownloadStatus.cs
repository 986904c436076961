namespace TverDownloader.Models;

/// <summary>
/// Lifecycle state of a download task.
/// Queued → FetchingInfo → Downloading → Merging → Completed
/// Paused / Failed / Cancelled are terminal-ish states the user can act on.
/// </summary>
public enum DownloadStatus
{
    Queued,
    FetchingInfo,
    Downloading,
    Merging,        // yt-dlp is merging separate video+audio streams with FFmpeg
    /// <summary>
    /// Paused sits outside the forward chain and is left only by a user action.
    /// </summary>
    Paused,
    Completed,
    Failed,
    Cancelled,
}
