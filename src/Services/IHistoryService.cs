using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>
/// Persisted list of successful downloads, read by the history page.
/// </summary>
public interface IHistoryService
{
    /// <summary>
    /// Entries are changed only through Add and Clear, which raise Changed.
    /// </summary>
    IReadOnlyList<DownloadHistoryEntry> Entries { get; }

    /// <summary>같은 URL로 마지막에 완료된 다운로드의 파일. 없으면 null.</summary>
    string? FindCompletedFile(string url);

    void Add(DownloadHistoryEntry entry);

    void Clear();

    event EventHandler? Changed;
}
