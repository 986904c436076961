/*
 * Backs the downloads tab by wrapping a download service's task collection and exposing commands
 * to enqueue a URL, resume or retry tasks, and clear completed or failed ones. Bulk-action flags
 * refresh whenever the collection changes and again every second from a dispatcher timer. Each
 * tick also rebuilds the transfer summary and runs the shutdown-when-done check. Shutdown is
 * scheduled only after pending work was seen while the option was on and then none remains; new
 * pending work or switching the option off aborts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TverDownloader.Helpers;
using TverDownloader.Models;
using TverDownloader.Services;

namespace TverDownloader.ViewModels;

/// <summary>
/// 다운로드 탭. URL 입력 바와 작업 목록을 제공한다.
/// </summary>
public partial class DownloadsViewModel : ViewModelBase
{
    private readonly IDownloadService _service;
    private readonly System.Windows.Threading.DispatcherTimer _summaryTimer;
    [ObservableProperty] private bool _hasTasks;
    [ObservableProperty] private bool _hasActiveTransfers;
    [ObservableProperty] private bool _hasRetryable;
    [ObservableProperty] private bool _hasCompleted;
    [ObservableProperty] private bool _hasFailed;
    [ObservableProperty] private bool _shutdownWhenDone;
    private bool _sawPendingSinceArm;
    private bool _shutdownScheduled;

    /// <summary>현재 다운로드 작업 목록(서비스가 소유하는 동일 컬렉션).</summary>
    public ObservableCollection<DownloadTask> Tasks => _service.Tasks;

    [ObservableProperty] private string _urlInput = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _transferSummary = "";

    public DownloadsViewModel(IDownloadService service)
    {
        _service = service;
        // CollectionChanged fires on adds and removes, not on status changes inside existing
        // tasks, so the timer's per-second refresh is what picks up status transitions.
        _service.Tasks.CollectionChanged += (_, _) =>
        {
            HasTasks = _service.Tasks.Count > 0;
            UpdateBulkState();
        };
        HasTasks = _service.Tasks.Count > 0;
        UpdateBulkState();

        // DispatcherTimer raises Tick on the UI dispatcher, so properties bound to the view are
        // updated on that thread.
        _summaryTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _summaryTimer.Tick += (_, _) => UpdateTransferSummary();
        _summaryTimer.Start();
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        var raw = UrlInput.Trim();
        if (raw.Length == 0)
        {
            StatusText = Strings.Get("URL을 입력하세요.");
            return;
        }

        // A null result means the service rejected the input, so the text stays in the box for the
        // user to correct.
        var t = await _service.EnqueueAsync(raw, null, null, null, null);
        StatusText = t != null
            ? Strings.Get("대기열에 추가했습니다.")
            : Strings.Get("올바른 URL이 아닙니다. https:// 로 시작하는 주소를 입력하세요.");
        if (t != null) UrlInput = "";
    }

    [RelayCommand]
    private void RetryAll()
    {
        // The tasks are snapshotted before resuming or retrying because those calls may change the
        // collection or task state. A task that can resume is resumed even if it could also be
        // retried.
        foreach (var t in _service.Tasks.Where(t => t.CanResume || t.CanRetry).ToList())
        {
            if (t.CanResume) _service.Resume(t);   // 임시 파일이 있으면 이어받기
            else _service.Retry(t);                 // 아예 못 받은 것은 처음부터
        }
    }

    [RelayCommand]
    private void ClearCompleted()
    {
        // Removing items while enumerating the live collection would throw, so matches are copied
        // to a list first.
        foreach (var t in _service.Tasks.Where(t => t.Status == DownloadStatus.Completed).ToList())
            _service.Remove(t);
    }

    [RelayCommand]
    private void ClearFailed()
    {
        foreach (var t in _service.Tasks.Where(t => t.Status == DownloadStatus.Failed).ToList())
            _service.Remove(t);
    }

    private void UpdateBulkState()
    {
        HasRetryable = _service.Tasks.Any(t => t.CanResume || t.CanRetry);
        HasCompleted = _service.Tasks.Any(t => t.Status == DownloadStatus.Completed);
        HasFailed = _service.Tasks.Any(t => t.Status == DownloadStatus.Failed);
    }

    internal void UpdateTransferSummary()
    {
        UpdateBulkState();
        UpdateShutdownSchedule();
        var active = _service.Tasks.Where(t => t.Status == DownloadStatus.Downloading).ToList();
        HasActiveTransfers = active.Count > 0;
        if (active.Count == 0) { TransferSummary = ""; return; }

        var parts = new List<string> { Strings.F("진행 중 {0}개", active.Count) };
        double speed = active.Sum(t => t.SpeedBytesPerSec);
        if (speed > 0) parts.Add(FormatHelper.FormatSpeed(speed));

        // Tasks that have already received at least their reported total contribute zero. For
        // example, 10 MB remaining at a combined 2 MB/s gives an ETA of 5 seconds.
        double remainingBytes = active.Sum(t => Math.Max(0d, t.TotalBytes - t.DownloadedBytes));
        if (speed > 0 && remainingBytes > 0)
            parts.Add(Strings.F("남은 시간 {0}", FormatHelper.FormatEta(remainingBytes / speed)));

        TransferSummary = string.Join("   ·   ", parts);
    }

    /// <summary>완료 후 컴퓨터 종료가 켜진 경우, 모든 대기/진행 중 항목이 끝났는지 감시한다. 새 항목이 추가되면 예약을 취소한다.</summary>
    private void UpdateShutdownSchedule()
    {
        bool pending = _service.Tasks.Any(t => t.Status is DownloadStatus.Queued or DownloadStatus.Downloading
                                                or DownloadStatus.FetchingInfo or DownloadStatus.Merging);
        // The flag records pending work only while the option is on. If work is pending while the
        // option is off, the flag is reset to false.
        if (pending) _sawPendingSinceArm = ShutdownWhenDone;

        if (_shutdownScheduled)
        {
            // Once shutdown is scheduled, an idle list needs no action. Any task returning to a
            // pending state cancels the schedule.
            if (!pending) return;
            _shutdownScheduled = false;
            SystemShutdown.Abort();
            StatusText = Strings.Get("새 다운로드가 추가되어 컴퓨터 종료 예약을 취소했습니다.");
            return;
        }
        // Requiring a previously seen pending task keeps a shutdown from being scheduled the
        // moment the option is ticked on an idle list.
        if (ShutdownWhenDone && _sawPendingSinceArm && !pending)
        {
            _shutdownScheduled = true;
            SystemShutdown.Schedule(60);
            StatusText = Strings.Get("모든 다운로드가 완료되었습니다. 60초 후 컴퓨터가 종료됩니다. 취소하려면 '완료 후 컴퓨터 종료'를 해제하세요.");
        }
    }

    public int ActiveCount => _service.Tasks.Count(t => t.Status is DownloadStatus.Queued
                                                                  or DownloadStatus.Downloading
                                                                  or DownloadStatus.FetchingInfo or DownloadStatus.Merging);

    /// <summary>
    /// Switching the option on does nothing here, because the next timer tick handles arming.
    /// Switching it off clears the seen-pending history and aborts any scheduled shutdown.
    /// </summary>
    partial void OnShutdownWhenDoneChanged(bool value)
    {
        if (value) return;
        _sawPendingSinceArm = false;
        if (_shutdownScheduled)
        {
            _shutdownScheduled = false;
            SystemShutdown.Abort();
            StatusText = Strings.Get("컴퓨터 종료 예약을 취소했습니다.");
        }
    }
}
