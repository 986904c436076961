/*
 * Keeps a queue of download tasks, runs a configured number of yt-dlp downloads at a time and
 * reflects their progress and outcome on each task. Tasks come from EnqueueAsync or are restored
 * from a JSON queue file at construction. Schedule moves Queued tasks from the pending list into
 * the active map under one lock and starts RunTaskAsync for each. A run prepares the folder,
 * downloads (once more without cookies on a cookie store error), moves and renames the result and
 * records history. Progress reports are merged per task and applied to the UI in delayed batches,
 * while task and collection changes are posted to the UI context captured at construction.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using TverDownloader.Helpers;
using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>
/// TVer 다운로드 대기열을 관리한다. 동시에 최대 N개의 yt-dlp 프로세스를 실행하고
/// 진행률을 DownloadTask에 반영한다. 컬렉션과 작업 상태 변경은 UI 스레드로 넘겨 수행한다.
/// </summary>
public sealed class DownloadService : IDownloadService
{
    private readonly IYtDlpService _ytDlp;
    private readonly IFFmpegService _ffmpeg;
    private readonly ISettingsService _settings;
    private readonly IHistoryService _history;
    private readonly ILogService _log;
    private readonly string _queueFile;
    /// <summary>
    /// Captured at construction; OnUi posts here when called from another thread, and runs actions
    /// inline when this is null.
    /// </summary>
    private readonly SynchronizationContext? _uiContext;
    /// <summary>
    /// Used only by OnUiBackground, to post progress flushes at Background priority.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher? _uiDispatcher;
    /// <summary>
    /// Makes the message about skipping a broken cookie source appear once per service instance,
    /// not once per run.
    /// </summary>
    private bool _cookieSkipLogged;
    /// <summary>
    /// Newest queue JSON waiting to be written; the writer takes and clears it, so when several
    /// saves arrive quickly only the latest snapshot reaches the disk.
    /// </summary>
    private string? _pendingQueueJson;
    /// <summary>
    /// 1 while a background writer is scheduled or running, 0 otherwise; switched with Interlocked
    /// so at most one writer loop runs at a time.
    /// </summary>
    private int _persistActive;

    /// <summary>
    /// Every task shown in the list, newest first; changed through OnUi so the collection is only
    /// modified on the UI context.
    /// </summary>
    public ObservableCollection<DownloadTask> Tasks { get; } = new();

    /// <summary>
    /// Tasks waiting for a slot, oldest first; Schedule scans it from the front. Guarded by
    /// _schedGate like the other collections below.
    /// </summary>
    private readonly List<DownloadTask> _pending = new();
    /// <summary>
    /// One entry per running task, from the moment Schedule picks it until RunTaskAsync's finally
    /// block; Pause and Cancel look up the token source here.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _active = new();
    /// <summary>
    /// Marks a cancellation as coming from Pause, so RunTaskAsync's cancellation branch sets Paused
    /// instead of Cancelled.
    /// </summary>
    private readonly HashSet<string> _pauseRequested = new();
    /// <summary>
    /// A released task stays in _active, so it can still be paused or cancelled, but Schedule no
    /// longer counts it against MaxConcurrent.
    /// </summary>
    private readonly HashSet<string> _slotReleased = new(); // 이 ID의 현재 실행이 동시 실행 슬롯을 해제했는지
    /// <summary>
    /// Single lock for _pending, _active, _pauseRequested, _slotReleased and _progressSlots.
    /// </summary>
    private readonly object _schedGate = new();

    /// <summary>진행 이벤트 폭주 방지를 위한 작업별 UI 플러시 주기.</summary>
    private sealed class ProgressSlot
    {
        /// <summary>
        /// 1 while a flush for this slot is queued; set with CompareExchange in OnProgress, so only
        /// one flush waits at a time.
        /// </summary>
        public int Posted;
        /// <summary>
        /// Reports merged since the last flush; FlushProgress swaps in a fresh object each time.
        /// </summary>
        public YtDlpProgress Latest = new();
        public DateTime LastFlush = DateTime.MinValue;
    }

    /// <summary>
    /// Created on a task's first progress report and removed in RunTaskAsync's finally block.
    /// </summary>
    private readonly Dictionary<string, ProgressSlot> _progressSlots = new();
    private const int ProgressFlushMs = 150;

    /// <summary>
    /// Raised after status changes, enqueue, removal and the end of each run; the call in
    /// RunTaskAsync's finally block is not marshalled, so handlers may run off the UI thread.
    /// </summary>
    public event EventHandler? TasksChanged;

    /// <summary>
    /// yt-dlp 인자에 주입할 쿠키 인자 문자열을 공급한다(브라우저 쿠키 / cookies.txt).
    /// </summary>
    public Func<string?>? CookieArgumentProvider { get; set; }

    /// <summary>
    /// The thread that constructs the service decides where OnUi and OnUiBackground deliver work,
    /// since the context and dispatcher are read here.
    /// </summary>
    public DownloadService(IYtDlpService ytDlp, IFFmpegService ffmpeg,
        ISettingsService settings, IHistoryService history, ILogService log,
        string? queueFile = null)
    {
        _ytDlp = ytDlp;
        _ffmpeg = ffmpeg;
        _settings = settings;
        _history = history;
        _log = log;
        _queueFile = queueFile ?? AppPaths.QueueFile;
        _uiContext = SynchronizationContext.Current;
        _uiDispatcher = System.Windows.Application.Current?.Dispatcher;
        // 동시 다운로드 수·재시도 횟수 설정이 저장되면 대기열을 즉시 재평가한다.
        _settings.SettingsSaved += (_, _) => Schedule();
        // Runs last because restoring calls WireCommands and PersistQueue, which need every field
        // above to be set.
        RestoreInterruptedTasks();
    }

    /// <summary>
    /// 직전 실행에서 중단된(다운로드 중·대기 중이던) 작업을 디스크에서 복원한다.
    /// 다운로드 중이던 작업은 일시 정지 상태로 넣어 사용자가 재개(yt-dlp -c로 이어받기)하도록 한다.
    /// </summary>
    private void RestoreInterruptedTasks()
    {
        try
        {
            if (!File.Exists(_queueFile)) return;
            // A file holding an empty list or JSON null is deleted so the next start does not read
            // it again.
            var items = JsonSerializer.Deserialize<List<QueuedItem>>(File.ReadAllText(_queueFile));
            if (items == null || items.Count == 0)
            {
                File.Delete(_queueFile);
                return;
            }

            foreach (var item in items)
            {
                // Queued also counts as active, so a task that was only waiting comes back Paused
                // and is not started automatically; Paused and Failed keep their saved status.
                var wasActive = item.LastStatus is DownloadStatus.Queued or DownloadStatus.FetchingInfo
                    or DownloadStatus.Downloading or DownloadStatus.Merging;
                // Restored tasks go into Tasks but not into _pending, so nothing runs until the
                // user calls Resume or Retry.
                var task = new DownloadTask
                {
                    Url = item.Url,
                    Title = string.IsNullOrEmpty(item.Title) ? item.Url : item.Title,
                    ThumbnailUrl = item.ThumbnailUrl,
                    EpisodeDateText = item.EpisodeDateText,
                    SeriesTitle = item.SeriesTitle,
                    AddedAt = item.AddedAt,
                    Status = wasActive ? DownloadStatus.Paused : item.LastStatus,
                    ErrorMessage = wasActive
                        ? Strings.Get("이전 실행에서 중단되었습니다. 재개하려면 재개 버튼을 누르세요.")
                        : (item.ErrorMessage ?? ""),
                    FailureReason = item.FailureReason,
                };
                // Wired before being added so later status changes persist the queue and raise
                // TasksChanged.
                WireCommands(task);
                Tasks.Add(task);
            }
            _log.Info($"이전 세션의 중단된 작업 {items.Count}개를 복구했습니다.");
            // Rewrites the file so the saved active statuses are replaced by the Paused statuses
            // just assigned.
            PersistQueue();
        }
        catch (Exception ex)
        {
            // Any failure, corrupt JSON included, is logged and the file is removed, so the next
            // start begins with an empty queue.
            _log.Error("작업 복구 실패", ex);
            try { File.Delete(_queueFile); } catch { }
        }
    }

    /// <summary>
    /// Snapshots tasks that are not Completed or Cancelled into QueuedItem records, so finished and
    /// cancelled work is dropped from the file and is not restored.
    /// </summary>
    private void PersistQueue()
    {
        List<QueuedItem> items;
        string json;
        try
        {
            // If enumerating or copying the tasks throws, this save is skipped after logging,
            // leaving the previous file in place.
            items = Tasks.Where(t => t.Status is DownloadStatus.Queued or DownloadStatus.FetchingInfo
                    or DownloadStatus.Downloading or DownloadStatus.Merging or DownloadStatus.Paused
                    or DownloadStatus.Failed)
                .Select(t => new QueuedItem
                {
                    Url = t.Url,
                    Title = t.Title,
                    ThumbnailUrl = t.ThumbnailUrl,
                    EpisodeDateText = t.EpisodeDateText,
                    SeriesTitle = t.SeriesTitle,
                    AddedAt = t.AddedAt,
                    LastStatus = t.Status,
                    ErrorMessage = t.ErrorMessage,
                    FailureReason = t.FailureReason,
                }).ToList();
        }
        catch (Exception ex)
        {
            _log.Error("작업 큐 저장 실패", ex);
            return;
        }
        json = JsonSerializer.Serialize(items);
        // UI 스레드에서 호출되면 파일 쓰기를 스레드풀로 넘기고 가장 최근의 JSON만 쓴다.
        // 그 밖의 경우(동기화 컨텍스트가 없는 콘솔 테스트 등)에는 즉시 동기 저장한다.
        if (_uiContext is not System.Windows.Threading.DispatcherSynchronizationContext
            || SynchronizationContext.Current != _uiContext)
        {
            // Synchronous path for callers off the UI thread or outside a WPF dispatcher context;
            // write errors are logged and not rethrown.
            try { AtomicFileWriter.WriteAllText(_queueFile, json); }
            catch (Exception ex) { _log.Error("작업 큐 저장 실패", ex); }
            return;
        }
        // The JSON is stored before the flag is claimed, so a writer that is already looping picks
        // it up on its next pass.
        Volatile.Write(ref _pendingQueueJson, json);
        // Only the caller that switches the flag from 0 to 1 starts a writer; others rely on the
        // running loop.
        if (Interlocked.Exchange(ref _persistActive, 1) == 0)
            _ = Task.Run(WritePendingQueue);
    }

    /// <summary>
    /// Loops taking and clearing the pending JSON until none remains; a failed write is logged and
    /// the loop goes on with any newer JSON.
    /// </summary>
    private void WritePendingQueue()
    {
        try
        {
            while (true)
            {
                var json = Interlocked.Exchange(ref _pendingQueueJson, null);
                if (json == null) return;
                try { AtomicFileWriter.WriteAllText(_queueFile, json); }
                catch (Exception ex) { _log.Error("작업 큐 저장 실패", ex); }
            }
        }
        finally
        {
            // Clearing the flag first means a save stored after this point starts its own writer;
            // the recheck below covers JSON stored between the loop's last read and this write.
            Volatile.Write(ref _persistActive, 0);
            // finally 직전 쓴 값을 놓치지 않도록 꼭 한 번 재확인한다.
            if (_pendingQueueJson != null && Interlocked.Exchange(ref _persistActive, 1) == 0)
                _ = Task.Run(WritePendingQueue);
        }
    }

    /// <summary>
    /// Shape of one task in the queue file, read back by RestoreInterruptedTasks.
    /// </summary>
    private sealed class QueuedItem
    {
        public string Url { get; set; } = "";
        public string Title { get; set; } = "";
        public string? ThumbnailUrl { get; set; }
        public string? EpisodeDateText { get; set; }
        public string? SeriesTitle { get; set; }
        public DateTime AddedAt { get; set; }
        public DownloadStatus LastStatus { get; set; }
        public string? ErrorMessage { get; set; }
        public FailureReason FailureReason { get; set; }
    }

    /// <summary>
    /// Returns an already completed task: null when the URL is not absolute http or https or is
    /// already waiting or running, otherwise the new task, which is inserted and scheduled on the
    /// UI context.
    /// </summary>
    public Task<DownloadTask?> EnqueueAsync(string url, string? thumbnailUrl = null, string? title = null,
        string? episodeDateText = null, string? seriesTitle = null)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            _log.Warn("잘못된 URL이 입력되었습니다: " + url);
            return Task.FromResult<DownloadTask?>(null);
        }
        // Compares against uri.ToString(), the same normalized form stored in Url; a URL whose
        // earlier task is Completed, Failed or Cancelled can be added again.
        if (Tasks.Any(t => t.Url == uri.ToString()
            && (t.Status is DownloadStatus.Queued or DownloadStatus.FetchingInfo or DownloadStatus.Downloading
                or DownloadStatus.Merging or DownloadStatus.Paused)))
        {
            _log.Warn($"이미 대기열에 있는 URL입니다: {uri}");
            return Task.FromResult<DownloadTask?>(null);
        }

        var task = new DownloadTask
        {
            Url = uri.ToString(),
            Title = string.IsNullOrWhiteSpace(title) ? uri.ToString() : title.Trim(),
            ThumbnailUrl = thumbnailUrl,
            EpisodeDateText = episodeDateText != null && episodeDateText.Any(char.IsDigit) ? episodeDateText : null,
            SeriesTitle = string.IsNullOrWhiteSpace(seriesTitle) ? null : seriesTitle
        };
        WireCommands(task);

        // TVer ライブ(/live/...)は終わりのないストリーミングで yt-dlp が完走しない →
        // 대기열에 넣어도 계속 진행 중인 것처럼 보이므로 안내해 두고 처리하지 않는다.
        var isLive = uri.Host.Equals("tver.jp", StringComparison.OrdinalIgnoreCase)
            && uri.AbsolutePath.StartsWith("/live/", StringComparison.OrdinalIgnoreCase);

        // 컬렉션 변경은 UI 스레드에서 수행한다.
        OnUi(() =>
        {
            // Live URLs are still inserted so the user sees the failure, but they never enter
            // _pending and are never run.
            Tasks.Insert(0, task); // 新規追加はリストの先頭へ
            if (!isLive)
            {
                lock (_schedGate) { _pending.Add(task); }
                TasksChanged?.Invoke(this, EventArgs.Empty);
                Schedule();
            }
        });

        if (isLive)
        {
            // Fail posts after the insert above, so on the UI context the task is in the list
            // before it becomes Failed.
            Fail(task, FailureReason.UnsupportedUrl, Strings.Get("라이브 방송은 다운로드할 수 없습니다."));
            return Task.FromResult<DownloadTask?>(task);
        }

        _log.Info("다운로드 대기열에 추가: " + task.Url);
        return Task.FromResult<DownloadTask?>(task);
    }

    /// <summary>
    /// Every Status change on a task persists the queue and raises TasksChanged; the commands route
    /// the row's buttons to this service.
    /// </summary>
    private void WireCommands(DownloadTask task)
    {
        task.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DownloadTask.Status))
            {
                PersistQueue();
                TasksChanged?.Invoke(this, EventArgs.Empty);
            }
        };
        task.PauseCommand = new RelayCommand(() => Pause(task));
        task.ResumeCommand = new RelayCommand(() => Resume(task));
        task.CancelCommand = new RelayCommand(() => Cancel(task));
        task.RetryCommand = new RelayCommand(() => Retry(task));
        task.OpenFileCommand = new RelayCommand(() => OpenFile(task));
        task.OpenFolderCommand = new RelayCommand(() => OpenFolder(task));
        task.RemoveCommand = new RelayCommand(() => Remove(task));
        task.CopyUrlCommand = new RelayCommand(() =>
        {
            // Clipboard failures are ignored, since the copy is a convenience with nothing to fall
            // back to.
            try { System.Windows.Clipboard.SetText(task.Url); } catch { }
        });
    }

    /// <summary>
    /// The setting is clamped, so 0 gives 1 and 12 gives 8.
    /// </summary>
    private int MaxConcurrent => Math.Clamp(_settings.Settings.MaxConcurrentDownloads, 1, 8);

    // ---------- スケジューリング ----------

    private void Schedule()
    {
        // Tasks are picked under the lock but started after it is released, so RunTaskAsync's
        // synchronous start never runs while _schedGate is held.
        var toStart = new List<(DownloadTask Task, CancellationTokenSource Cts)>();
        lock (_schedGate)
        {
            // Walks backwards so RemoveAt does not shift indices still to be visited; paused or
            // cancelled entries left in the list are dropped.
            for (var i = _pending.Count - 1; i >= 0; i--)
            {
                var s = _pending[i].Status;
                if (s is DownloadStatus.Paused or DownloadStatus.Cancelled)
                    _pending.RemoveAt(i);
            }
            // Tasks in FFmpeg merging or post-processing are still in _active but free their slot,
            // so they are excluded here.
            var activeSlots = _active.Keys.Count(id => !_slotReleased.Contains(id));
            // Iterates a copy because matching tasks are removed from _pending; non-Queued entries
            // stay put. With a limit of 2, one downloading and one merging task, activeSlots is 1
            // and one more task starts.
            foreach (var task in _pending.ToList())
            {
                if (activeSlots >= MaxConcurrent) break;
                if (task.Status != DownloadStatus.Queued) continue;
                _pending.Remove(task);
                var cts = new CancellationTokenSource();
                // Registered before starting so Pause or Cancel right after scheduling already
                // finds the token source.
                _active[task.Id] = cts;
                toStart.Add((task, cts));
                activeSlots++;
            }
        }
        foreach (var (task, cts) in toStart)
            _ = RunTaskAsync(task, cts);
    }

    /// <summary>
    /// Runs one download end to end; every exit path goes through the finally block, which releases
    /// the task's per-run state and schedules the next tasks.
    /// </summary>
    private async Task RunTaskAsync(DownloadTask task, CancellationTokenSource cts)
    {
        try
        {
            OnUi(() =>
            {
                task.IsActive = true;
                task.Status = DownloadStatus.FetchingInfo;
                task.ErrorMessage = string.Empty;
            });

            // A cookie source recorded as broken by an earlier run is dropped here, so it is not
            // tried again.
            var cookieArg = CookieArgumentProvider?.Invoke();
            if (!string.IsNullOrEmpty(cookieArg)
                && string.Equals(cookieArg, _settings.Settings.BrokenCookieSource, StringComparison.Ordinal))
            {
                cookieArg = null;
                if (!_cookieSkipLogged)
                {
                    _cookieSkipLogged = true;
                    _log.Info("읽지 못하는 쿠키 저장소를 건너뛰고 쿠키 없이 진행합니다.");
                }
            }
            var ffmpegPath = _ffmpeg.ResolveExecutablePath();
            var s = _settings.Settings;
            string? driveRoot = null;
            FailureReason? preambleReason = null;
            string? preambleMessage = null;
            // 폴더 생성과 디스크 용량 확인은 디스크 I/O라 UI 스레드에서는 스레드풀에서 돌린 뒤 기다린다
            // (지연된 네트워크 드라이브에서는 여기서 잠시 멈출 수 있다 — UI 스레드에서 돌리면 창 전체가 먹통이 된다).
            void PrepareFolder()
            {
                try
                {
                    // Only UnauthorizedAccessException is turned into a failure reason; other
                    // exceptions from creating the folder reach the outer catch and fail the task
                    // as Unknown.
                    Directory.CreateDirectory(s.DownloadFolder);
                }
                catch (UnauthorizedAccessException)
                {
                    preambleReason = FailureReason.AccessDenied;
                    preambleMessage = Strings.Get("다운로드 폴더에 쓰기 권한이 없습니다. 설정에서 저장 위치를 변경하세요.");
                    return;
                }
                try
                {
                    // The root of the full path, for example "D:\" for "D:\Videos", is where free
                    // space is measured.
                    driveRoot = Path.GetPathRoot(Path.GetFullPath(s.DownloadFolder));
                    if (driveRoot != null)
                    {
                        var free = new DriveInfo(driveRoot).AvailableFreeSpace;
                        // The fixed minimum is 512 MiB, 536,870,912 bytes; a failed space check
                        // only logs a warning and the run continues.
                        if (free < 512L * 1024 * 1024)
                        {
                            preambleReason = FailureReason.DiskFull;
                            preambleMessage = Strings.F("디스크 공간이 부족합니다. 여유 {0}, 최소 필요 {1}", FormatHelper.FormatBytes(free), FormatHelper.FormatBytes(512L * 1024 * 1024));
                        }
                    }
                }
                catch (Exception ex) { _log.Warn("디스크 용량 확인 실패: " + ex.Message); }
            }
            // The folder work moves to the thread pool only when the captured context is WPF's;
            // otherwise it runs inline.
            if (_uiContext is System.Windows.Threading.DispatcherSynchronizationContext)
                await Task.Run(PrepareFolder).ConfigureAwait(false);
            else
                PrepareFolder();
            if (preambleReason != null) { Fail(task, preambleReason.Value, preambleMessage!); return; }

            // Captured by Progress across both attempts, these hold the newest destination and
            // title reported by yt-dlp for the completion step.
            string? lastDest = null;
            string? lastTitle = null;
            // The space check on reported size runs once per run, on the first report carrying
            // TotalBytes, and is not repeated by the cookie-less retry.
            var sizeChecked = false;
            var earlyFailed = false;

            void Progress(YtDlpProgress p)
            {
                if (p.DestinationPath != null) lastDest = p.DestinationPath;
                if (p.Title is { Length: > 0 }) lastTitle = p.Title;
                if (p.TotalBytes.HasValue && !sizeChecked)
                {
                    sizeChecked = true;
                    if (driveRoot != null)
                    {
                        try
                        {
                            var free = new DriveInfo(driveRoot).AvailableFreeSpace;
                            // Twice the reported size is required, with 512 MiB as the floor: a 1
                            // GiB download needs 2 GiB free, a 100 MiB one needs 512 MiB.
                            var required = Math.Max((long)(p.TotalBytes.Value * 2), 512L * 1024 * 1024);
                            if (free < required)
                            {
                                earlyFailed = true;
                                Fail(task, FailureReason.DiskFull, Strings.F("디스크 공간이 부족합니다. 여유 {0}, 필요 {1}", FormatHelper.FormatBytes(free), FormatHelper.FormatBytes(required)));
                                // Cancelling stops yt-dlp; earlyFailed then makes the code after
                                // the run return before the cancellation branch could overwrite
                                // Failed.
                                cts.Cancel();
                                return;
                            }
                        }
                        catch (Exception ex) { _log.Warn("디스크 용량 확인 실패: " + ex.Message); }
                    }
                }
                // Every report, even ones that only update captured values, goes through the
                // throttled UI path.
                OnProgress(task, p);
                // FFmpeg 결합·후처리가 시작되면 네트워크 다운로드는 끝났으므로 동시 실행 슬롯을 비운다.
                if (p.IsMerging || p.IsPostProcessing)
                    ReleaseSlotForMerge(task);
            }

            // Both attempts share the token and the Progress callback, so Pause, Cancel and the
            // size check apply to the retry too.
            var result = await _ytDlp.RunDownloadAsync(task, s.DownloadFolder, s.FileNameTemplate,
                s.PreferredQuality, s.PreferredContainer, ffmpegPath, cookieArg,
                s.SaveThumbnail, s.SaveSubtitles,
                Progress,
                cts.Token).ConfigureAwait(false);

            // 브라우저 쿠키 저장소를 읽지 못하면 쿠키 없이 한 번 더 시도한다
            // 재시도가 성공할 수도 있으므로(쿠키는 선택 사항) 바로 실패 처리하지 않는다.
            if (result.ExitCode != 0 && !cts.IsCancellationRequested
                && !string.IsNullOrEmpty(cookieArg) && IsCookieDbError(result.Stderr))
            {
                // Recording the source makes later runs drop it at their start instead of failing
                // first.
                _settings.Settings.BrokenCookieSource = cookieArg;
                _log.Warn("브라우저 쿠키 저장소를 읽지 못했습니다. 쿠키 없이 재시도합니다.");
                OnUi(() => task.ErrorMessage = Strings.Get("브라우저 쿠키 저장소를 읽지 못했습니다. 쿠키 없이 다시 시도합니다..."));
                result = await _ytDlp.RunDownloadAsync(task, s.DownloadFolder, s.FileNameTemplate,
                    s.PreferredQuality, s.PreferredContainer, ffmpegPath, null,
                    s.SaveThumbnail, s.SaveSubtitles,
                    Progress,
                    cts.Token).ConfigureAwait(false);
            }
            // Persists after the run, posted to the UI context so the save sees the statuses
            // already posted.
            OnUi(PersistQueue);

            // Started false means the process could not be launched at all, which is reported as a
            // missing tool.
            if (!result.Started)
            {
                Fail(task, FailureReason.MissingTool, result.StartError ?? "실행 실패");
                return;
            }
            if (earlyFailed) return; // 진행 보고 중 디스크 공간 경고로 이미 실패 처리됨

            // Cancellation came from Pause, Cancel or Remove; the pause mark is consumed here, so
            // a later cancel of the same task is not taken for a pause.
            if (cts.IsCancellationRequested)
            {
                bool paused;
                lock (_schedGate) paused = _pauseRequested.Remove(task.Id);
                // A paused task is left out of history; only a real cancel is recorded.
                OnUi(() => task.Status = paused ? DownloadStatus.Paused : DownloadStatus.Cancelled);
                if (!paused)
                {
                    OnUi(() => task.FailureReason = FailureReason.Cancelled);
                    RecordHistory(task);
                }
                return;
            }

            if (result.ExitCode == 0)
            {
                // 스테이징 저장 시 yt-dlp는 스테이징 폴더를 목적지로 보고하므로,
                // 완료 후처리(이동 + 접두사 변경) 전에 결과 파일의 실제 스테이징 경로가 필요하다 —
                // 접두사를 바꾸면 스테이징 쪽의 원래 이름으로는 찾을 수 없게 된다.
                var completedPath = lastDest ?? task.FilePath;
                _log.Debug("완료 후처리 대상: " + (completedPath ?? "(없음)"));
                // Only paths under the staging folder are moved; if the move fails the file stays
                // in staging and completion continues with that path.
                if (completedPath != null && completedPath.StartsWith(AppPaths.StagingOutDir, StringComparison.OrdinalIgnoreCase))
                {
                    var moved = FileNameHelper.MoveStagedFiles(completedPath, s.DownloadFolder, _log);
                    if (moved != null) completedPath = moved;
                    else _log.Warn("스테이징 파일 이동 실패 — 로컬에 남아있습니다: " + completedPath);
                }
                // The rename may return null, in which case the unrenamed path is kept as the
                // final file.
                var finalPath = FileNameHelper.RenameCompletedFile(completedPath,
                    FileNameHelper.UsesSeriesPrefix(s.FileNameTemplate), _log, lastTitle ?? task.Title,
                    s.FileNameTemplate, task.SeriesTitle);
                var dest = finalPath ?? completedPath;
                // Progress reaches 100 only here, since ApplyProgress caps it at 99.9 while
                // downloading.
                OnUi(() =>
                {
                    task.FilePath = dest;
                    task.Status = DownloadStatus.Completed;
                    task.Progress = 100;
                    task.ErrorMessage = string.Empty;
                    task.CompletedAt = DateTime.Now;
                    task.Speed = string.Empty;
                    task.Eta = string.Empty;
                    task.SpeedBytesPerSec = 0;
                });
                RecordHistory(task, dest, lastTitle);
                _log.Info("다운로드 완료: " + (lastTitle ?? task.Title) + " -> " + dest);
                return;
            }

            // Both streams are classified together; the message shows the user text for the reason
            // plus the last error line, when there is one.
            var reason = YtDlpErrorClassifier.Classify(result.Stderr + "\n" + result.Stdout, result.ExitCode);
            var message = LastErrorLine(result.Stderr);
            Fail(task, reason, string.IsNullOrEmpty(message)
                ? YtDlpErrorClassifier.ToUserMessage(reason)
                : YtDlpErrorClassifier.ToUserMessage(reason) + "\n" + message);
        }
        catch (Exception ex)
        {
            _log.Error("다운로드 작업 오류: " + task.Url, ex);
            // An exception after cancellation is logged only, leaving whatever status was already
            // posted.
            if (!cts.IsCancellationRequested)
                Fail(task, FailureReason.Unknown, ex.Message);
        }
        finally
        {
            // Clears every per-run entry, including an unconsumed pause mark, so a later run of
            // the same task starts clean.
            lock (_schedGate)
            {
                _active.Remove(task.Id);
                _slotReleased.Remove(task.Id);
                _progressSlots.Remove(task.Id);
                _pauseRequested.Remove(task.Id);
            }
            OnUi(() => task.IsActive = false);
            // Scheduling after the removal lets the freed slot be filled at once.
            Schedule();
            TasksChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    // ---------- 진행률 적용 ----------

    /// <summary>다운로드가 FFmpeg 단계에 들어가면 네트워크 동시 실행 슬롯을 반환한다.</summary>
    private void ReleaseSlotForMerge(DownloadTask task)
    {
        // Add returns false if the slot was already released, so repeated merging reports
        // reschedule only once.
        lock (_schedGate)
        {
            if (!_slotReleased.Add(task.Id)) return;
        }
        _log.Debug("다운로드 완료 단계 진입 — 네트워크 슬롯 해제: " + task.Url);
        // This may start another download while this task is still merging.
        Schedule();
    }

    /// <summary>
    /// yt-dlp는 진행 이벤트를 초당 수십 번 올려보내므로, UI에는 필드별 최신 값만 합쳐 두었다가
    /// 작업별로 주기(150ms)가 지났을 때 한 번만 올린다(이벤트 폭주 방지).
    /// </summary>
    private void OnProgress(DownloadTask task, YtDlpProgress p)
    {
        ProgressSlot slot;
        lock (_schedGate)
        {
            // The slot is created lazily under the shared lock; later reports reuse it until the
            // run ends.
            if (!_progressSlots.TryGetValue(task.Id, out slot!))
                _progressSlots[task.Id] = slot = new ProgressSlot();
        }
        int elapsedMs;
        lock (slot)
        {
            MergeProgress(slot.Latest, p);
            elapsedMs = (int)(DateTime.UtcNow - slot.LastFlush).TotalMilliseconds;
        }
        // Only the first report since the last flush schedules one; later reports merge into
        // Latest and are applied by that same flush.
        if (Interlocked.CompareExchange(ref slot.Posted, 1, 0) != 0) return;
        // If the last flush was 40 ms ago the flush waits 110 ms; if it was 200 ms ago it is
        // posted immediately.
        var delayMs = ProgressFlushMs - elapsedMs;
        if (delayMs <= 0)
        {
            OnUiBackground(() => FlushProgress(task, slot));
            return;
        }
        // Task.Delay's continuation runs on the thread pool and then posts the flush to the
        // dispatcher.
        _ = Task.Delay(delayMs).ContinueWith(_ =>
            OnUiBackground(() => FlushProgress(task, slot)));
    }

    /// <summary>합쳐 둔 최신 진행률을 UI에 적용한다. 적용 중 새로 들어온 값은 다음 주기에 처리한다.</summary>
    private void FlushProgress(DownloadTask task, ProgressSlot slot)
    {
        YtDlpProgress latest;
        bool more;
        lock (slot)
        {
            // Taking the accumulator and swapping in an empty one lets reports arriving during the
            // apply collect separately.
            latest = slot.Latest;
            slot.Latest = new YtDlpProgress();
            slot.LastFlush = DateTime.UtcNow;
        }
        // Applied outside the slot lock so progress reports from yt-dlp are not blocked while the
        // UI is updated.
        ApplyProgress(task, latest);
        // Cleared before the check below, so a report arriving after the check schedules its own
        // flush.
        Volatile.Write(ref slot.Posted, 0);
        lock (slot)
        {
            // Only a new percentage, path or merging flag triggers an immediate extra flush; speed
            // or size alone waits until the next report schedules one.
            more = !ReferenceEquals(slot.Latest, latest)
                && (slot.Latest.Percent != null || slot.Latest.DestinationPath != null
                    || slot.Latest.IsMerging || slot.Latest.IsPostProcessing);
            if (more) Volatile.Write(ref slot.Posted, 1);
        }
        // 적용하는 동안 의미 있는 값이 새로 들어왔으면 곧바로 한 번 더 플러시한다.
        if (more) OnUiBackground(() => FlushProgress(task, slot));
    }

    /// <summary>진행 보고를 필드별 최신 값으로 합친다(null은 이전 값 유지).</summary>
    internal static void MergeProgress(YtDlpProgress acc, YtDlpProgress p)
    {
        // Null fields keep the earlier value and flags are ORed, so a merging signal seen between
        // flushes is not lost; RawLine is always the newest, even if null.
        acc.Percent = p.Percent ?? acc.Percent;
        acc.DownloadedBytes = p.DownloadedBytes ?? acc.DownloadedBytes;
        acc.TotalBytes = p.TotalBytes ?? acc.TotalBytes;
        acc.SpeedBytesPerSec = p.SpeedBytesPerSec ?? acc.SpeedBytesPerSec;
        acc.EtaSeconds = p.EtaSeconds ?? acc.EtaSeconds;
        acc.DestinationPath = p.DestinationPath ?? acc.DestinationPath;
        acc.Title = p.Title ?? acc.Title;
        acc.ThumbnailUrl = p.ThumbnailUrl ?? acc.ThumbnailUrl;
        acc.EpisodeDateText = p.EpisodeDateText ?? acc.EpisodeDateText;
        acc.SeriesTitle = p.SeriesTitle ?? acc.SeriesTitle;
        acc.IsMerging |= p.IsMerging;
        acc.IsPostProcessing |= p.IsPostProcessing;
        acc.IsDestination |= p.IsDestination;
        acc.AlreadyDownloaded |= p.AlreadyDownloaded;
        acc.RawLine = p.RawLine;
    }

    /// <summary>
    /// Moves the status from FetchingInfo to Downloading on the first report and to Merging once
    /// FFmpeg work is reported, copying reported fields onto the task.
    /// </summary>
    private void ApplyProgress(DownloadTask task, YtDlpProgress p)
    {
        // A flush that lands after the run has ended or been paused leaves the task as it stands.
        if (task.Status is DownloadStatus.Completed or DownloadStatus.Failed or DownloadStatus.Cancelled
            or DownloadStatus.Paused) return;
        if (p.Title is { Length: > 0 }) task.Title = p.Title;
        // A thumbnail from the report is used only when the task has none yet.
        if (p.ThumbnailUrl is { Length: > 0 } && string.IsNullOrEmpty(task.ThumbnailUrl))
            task.ThumbnailUrl = p.ThumbnailUrl;
        if (p.SeriesTitle is { Length: > 0 })
            task.SeriesTitle = p.SeriesTitle;
        // yyyy.MM.dd 형식으로 온 방송일은 일본어 날짜 표기로 바꾼다
        if (p.EpisodeDateText != null
            && DateTime.TryParseExact(p.EpisodeDateText, "yyyy.MM.dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var epDate))
            task.EpisodeDateText = FileNameHelper.FormatJpDate(epDate);
        // The first report of a run marks the download as started.
        if (task.Status == DownloadStatus.FetchingInfo)
            task.Status = DownloadStatus.Downloading;
        if (p.IsMerging || p.IsPostProcessing)
            task.Status = DownloadStatus.Merging;
        if (p.DestinationPath != null)
            task.FilePath = p.DestinationPath;
        // Percent is applied only while Downloading, so merging reports do not move the bar; 100
        // is reported as 99.9.
        if (p.Percent.HasValue && task.Status == DownloadStatus.Downloading)
        {
            task.Progress = Math.Min(99.9, p.Percent.Value);
            // A progressing download clears an earlier notice, such as the one shown before the
            // cookie-less retry.
            if (!string.IsNullOrEmpty(task.ErrorMessage))
                task.ErrorMessage = string.Empty;
        }
        if (p.TotalBytes.HasValue)
        {
            task.TotalBytes = p.TotalBytes.Value;
            task.Size = FormatHelper.FormatBytes(p.TotalBytes.Value);
        }
        if (p.DownloadedBytes.HasValue)
            task.DownloadedBytes = p.DownloadedBytes.Value;
        if (p.SpeedBytesPerSec.HasValue)
        {
            task.SpeedBytesPerSec = p.SpeedBytesPerSec.Value;
            task.Speed = FormatHelper.FormatSpeed(p.SpeedBytesPerSec.Value);
        }
        if (p.EtaSeconds.HasValue)
            task.Eta = FormatHelper.FormatEta(p.EtaSeconds.Value);
    }

    /// <summary>
    /// Status is assigned last so the PropertyChanged handler persists a queue that already holds
    /// the reason and message.
    /// </summary>
    private void Fail(DownloadTask task, FailureReason reason, string message)
    {
        OnUi(() =>
        {
            task.FailureReason = reason;
            task.ErrorMessage = message;
            task.Status = DownloadStatus.Failed;
        });
        // Called after the posted state change, so the history entry is also posted after it.
        RecordHistory(task);
        _log.Warn($"다운로드 실패 ({reason}): {task.Url} — {message}");
    }

    private void RecordHistory(DownloadTask task, string? filePath = null, string? title = null)
    {
        // The size is read on the calling thread; a missing file or a read error leaves it null.
        var path = filePath ?? task.FilePath;
        long? size = null;
        try { if (path != null && File.Exists(path)) size = new FileInfo(path).Length; } catch { }
        // Added on the UI thread after the state changes posted before it, so the entry holds the
        // run's final status, reason and message.
        OnUi(() => _history.Add(new DownloadHistoryEntry
        {
            Url = task.Url,
            Title = title ?? task.Title,
            FilePath = path,
            FileSizeBytes = size,
            StartedAt = task.AddedAt,
            CompletedAt = task.CompletedAt ?? DateTime.Now,
            FinalStatus = task.Status,
            FailureReason = task.FailureReason,
            ErrorMessage = task.ErrorMessage,
        }));
    }

    // ---------- 操作 ----------

    public void Pause(DownloadTask task)
    {
        // A running task is cancelled and RunTaskAsync turns the cancellation into Paused; a
        // waiting task is taken out of the queue and paused directly on the UI context.
        if (!task.CanPause) return;
        CancellationTokenSource? cts;
        // Only a running task is marked, so a pause made in the queue leaves no mark for a later cancel.
        lock (_schedGate) { if (_active.TryGetValue(task.Id, out cts)) _pauseRequested.Add(task.Id); }
        if (cts != null)
            cts.Cancel();
        else
            // 아직 실행되지 않은 큐에서 일시 정지한 항목도 재개할 수 있게 한다(실행 전 일시정지)
            OnUi(() =>
            {
                lock (_schedGate) { _pending.Remove(task); }
                task.Status = DownloadStatus.Paused;
            });
        _log.Info("일시 정지: " + task.Url);
    }

    public void Resume(DownloadTask task)
    {
        // Puts the task at the end of the pending list, so it waits behind tasks already queued.
        if (task.Status != DownloadStatus.Paused) return;
        OnUi(() =>
        {
            task.Status = DownloadStatus.Queued;
            lock (_schedGate) { _pending.Add(task); }
            Schedule();
        });
        _log.Info("재개: " + task.Url);
    }

    public void Cancel(DownloadTask task)
    {
        // No pause mark is set, so a running task's cancellation ends as Cancelled and is recorded
        // in history.
        if (!task.CanCancel) return;
        CancellationTokenSource? cts;
        lock (_schedGate) _active.TryGetValue(task.Id, out cts);
        if (cts != null)
            cts.Cancel();
        else
            OnUi(() =>
            {
                lock (_schedGate) { _pending.Remove(task); }
                task.Status = DownloadStatus.Cancelled;
                task.FailureReason = FailureReason.Cancelled;
            });
        _log.Info("취소: " + task.Url);
    }

    /// <summary>
    /// Resets progress and error state and restarts the task as new; AddedAt is reset, so its next
    /// history entry starts from the retry.
    /// </summary>
    public void Retry(DownloadTask task)
    {
        if (!task.CanRetry) return;
        OnUi(() =>
        {
            task.Status = DownloadStatus.Queued;
            task.Progress = 0;
            task.Speed = string.Empty;
            task.Eta = string.Empty;
            task.SpeedBytesPerSec = 0;
            task.TotalBytes = 0;
            task.DownloadedBytes = 0;
            task.ErrorMessage = string.Empty;
            task.FailureReason = FailureReason.None;
            // History uses AddedAt as the start time, so this makes the next entry reflect the
            // retried run.
            task.AddedAt = DateTime.Now;
            lock (_schedGate) { _pending.Add(task); }
            Schedule();
        });
        _log.Info("재시도: " + task.Url);
    }

    public void Remove(DownloadTask task)
    {
        // A running or waiting task is cancelled first; a running one finishes its cancellation
        // after leaving the list, and its finally block still releases its state.
        if (task.IsActive || task.Status == DownloadStatus.Queued) Cancel(task);
        OnUi(() =>
        {
            lock (_schedGate) { _pending.Remove(task); }
            Tasks.Remove(task);
            PersistQueue();
            TasksChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Opens the file with its associated application through the shell; nothing happens if the
    /// file no longer exists.
    /// </summary>
    public void OpenFile(DownloadTask task)
    {
        try
        {
            if (task.FilePath != null && File.Exists(task.FilePath))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(task.FilePath) { UseShellExecute = true });
        }
        catch (Exception ex) { _log.Error("파일 열기에 실패했습니다.", ex); }
    }

    public void OpenFolder(DownloadTask task)
    {
        try
        {
            // "/select," opens the folder with the file highlighted, the quotes keeping paths with
            // spaces intact; without the file, the download folder is opened.
            if (task.FilePath != null && File.Exists(task.FilePath))
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + task.FilePath + "\"");
            else if (Directory.Exists(_settings.Settings.DownloadFolder))
                System.Diagnostics.Process.Start("explorer.exe", _settings.Settings.DownloadFolder);
        }
        catch (Exception ex) { _log.Error("폴더 열기에 실패했습니다.", ex); }
    }

    /// <summary>쿠키 저장소를 읽지 못했을 때만 참(쿠키 없이 재시도하기 위해 사용).</summary>
    private static bool IsCookieDbError(string stderr) =>
        stderr.Contains("decrypt", StringComparison.OrdinalIgnoreCase)
        || (stderr.Contains("cookie", StringComparison.OrdinalIgnoreCase)
            && (stderr.Contains("Could not copy", StringComparison.OrdinalIgnoreCase)
                || stderr.Contains("database is locked", StringComparison.OrdinalIgnoreCase)
                || stderr.Contains("unable to open database", StringComparison.OrdinalIgnoreCase)
                || stderr.Contains("could not find", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Returns the last line starting with ERROR, ignoring case and surrounding spaces: "WARNING:
    /// a\nERROR: b\nextra" gives "ERROR: b".
    /// </summary>
    private static string LastErrorLine(string stderr)
    {
        // Splits on '\n' only; a trailing '\r' is removed by Trim below.
        var lines = stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var l = lines[i].Trim();
            if (l.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
                return l;
        }
        // With no ERROR line, the last line is shown.
        return lines.Length > 0 ? lines[^1].Trim() : string.Empty;
    }

    /// <summary>
    /// Posts when a context exists and the caller is off it; on the context, or with no context at
    /// all, the action runs inline.
    /// </summary>
    private void OnUi(Action action)
    {
        if (_uiContext != null && SynchronizationContext.Current != _uiContext)
            _uiContext.Post(_ => action(), null);
        else
            action();
    }

    /// <summary>진행 이벤트를 합산한 UI 플러시 전용. Background 우선순위라 일반 작업보다 뒤로 밀린다.</summary>
    private void OnUiBackground(Action action)
    {
        // Compares against the captured context, so a caller already on the UI context runs the
        // flush inline rather than at Background priority.
        if (_uiDispatcher != null && SynchronizationContext.Current != _uiContext)
            _uiDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, action);
        else
            action();
    }
}
