/*
 * Carries the outcome of checking for or installing a tool update: a success flag, the current and
 * latest versions, release notes, error text and download addresses.
 */
namespace TverDownloader.Models;

/// <summary>도구(yt-dlp / FFmpeg) 업데이트 확인·설치 결과.</summary>
public class UpdateCheckResult
{
    public bool Success { get; set; }
    public string CurrentVersion { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
    public bool UpdateAvailable { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string ReleaseNotes { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    /// <summary>SHA-256 합계 파일의 주소. 없으면 null.</summary>
    public string? Sha256SumsUrl { get; set; }
}
