using TverDownloader.Helpers;
using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>
/// Wraps the embedded yt-dlp.exe: resolve its path, query version, fetch metadata,
/// and run downloads with progress streaming.
/// </summary>
public interface IYtDlpService
{
    /// <summary>
    /// Returns null when yt-dlp.exe cannot be found.
    /// </summary>
    string? ResolveExecutablePath();

    /// <summary>
    /// The optional path lets a caller check a specific binary instead of the resolved one.
    /// </summary>
    Task<string?> GetVersionAsync(string? exePath = null, CancellationToken ct = default);

    /// <summary>
    /// Gets the video title / upload date / thumbnail.
    /// </summary>
    Task<VideoInfo?> GetVideoInfoAsync(string url, string? cookieArg, CancellationToken ct = default);

    /// <summary>
    /// Expands a program/series URL into its episode list.
    /// </summary>
    Task<EpisodeListResult> FetchEpisodeListAsync(string url, CancellationToken ct = default);

    /// <summary>
    /// Runs the actual download, streaming yt-dlp's output lines.
    /// Returns the process result for exit-code/stderr classification.
    /// </summary>
    Task<ProcessResult> RunDownloadAsync(
        DownloadTask task,
        string outputFolder,
        string fileNameTemplate,
        string quality,
        string container,
        string? ffmpegPath,
        string? cookieArg,
        bool saveThumbnail,
        bool saveSubtitles,
        Action<YtDlpProgress> onProgress,
        CancellationToken ct = default);
}
