/*
 * Holds one download attempt's record (source URL, title, output file, timing, final status and
 * failure details) and derives whether it can be retried.
 */
using System;

namespace TverDownloader.Models;

public class DownloadHistoryEntry
{
    /// <summary>
    /// Defaults to a new GUID in "N" format, 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Url { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? FilePath { get; set; }
    public long? FileSizeBytes { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DownloadStatus FinalStatus { get; set; }
    public FailureReason FailureReason { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// True only for Failed or Cancelled; every other status gives false.
    /// </summary>
    public bool CanRetry => FinalStatus is DownloadStatus.Failed or DownloadStatus.Cancelled;
}
