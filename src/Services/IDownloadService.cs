/*
 * Declares the download queue's contract: an observable Tasks collection, enqueueing a URL with
 * optional title, thumbnail, date and series metadata, per-task pause, resume, cancel, retry,
 * remove and open actions, and a TasksChanged event.
 */
using System.Collections.ObjectModel;
using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>
/// Owns the download queue: enqueues jobs and drives their lifecycle.
/// </summary>
public interface IDownloadService
{
    ObservableCollection<DownloadTask> Tasks { get; }

    Task<DownloadTask?> EnqueueAsync(
        string url,
        string? thumbnailUrl = null,
        string? title = null,
        string? episodeDateText = null,
        string? seriesTitle = null);

    void Pause(DownloadTask task);

    void Resume(DownloadTask task);

    void Cancel(DownloadTask task);

    void Retry(DownloadTask task);

    void Remove(DownloadTask task);

    void OpenFile(DownloadTask task);

    void OpenFolder(DownloadTask task);

    event EventHandler? TasksChanged;
}
