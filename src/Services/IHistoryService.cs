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

    void Add(DownloadHistoryEntry entry);

    void Clear();

    event EventHandler? Changed;
}
