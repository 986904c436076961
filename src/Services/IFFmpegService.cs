using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>
/// Management of the embedded FFmpeg binary (video and audio are served separately,
/// so merging needs FFmpeg). Resolves the executable yt-dlp should use.
/// </summary>
public interface IFFmpegService
{
    /// <summary>Absolute path to the embedded ffmpeg.exe, or null when not installed.</summary>
    string? ResolveExecutablePath();

    /// <summary>
    /// Whether the embedded ffmpeg.exe is present, so merging of separate video and audio streams
    /// can run.
    /// </summary>
    bool IsInstalled { get; }

    /// <summary>Version text, or null when not installed/unreadable.</summary>
    Task<string?> GetVersionAsync(CancellationToken ct = default);

    /// <summary>
    /// Installs FFmpeg into the embedded folder when missing.
    /// Progress lines are forwarded to <paramref name="progress"/>. Returns true on success.
    /// </summary>
    Task<bool> EnsureInstalledAsync(IProgress<string>? progress = null, CancellationToken ct = default);

    /// <summary>Compares the local version with the latest release.</summary>
    Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default);

    /// <summary>Replaces the embedded binary with the latest release. Returns true on success.</summary>
    Task<bool> UpdateAsync(IProgress<string>? progress = null, CancellationToken ct = default);
}
