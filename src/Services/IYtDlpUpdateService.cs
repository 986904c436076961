using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>
/// Keeps the embedded yt-dlp binary installed and up to date.
/// </summary>
public interface IYtDlpUpdateService
{
    /// <summary>Compares the local version with the latest release.</summary>
    Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default);

    /// <summary>Updates yt-dlp (log lines forwarded to <paramref name="progress"/>).</summary>
    Task<UpdateCheckResult> UpdateAsync(IProgress<string>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Ensures the yt-dlp executable is on disk. Returns the executable path, or null on failure.
    /// </summary>
    Task<string?> EnsureInstalledAsync(IProgress<string>? progress = null, CancellationToken ct = default);
}
