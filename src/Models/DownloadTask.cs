/*
 * Observable state for one queued download: identity and metadata, status, progress figures and
 * the resulting file, plus command slots filled in from outside. Changing Status raises change
 * notifications for the four Can flags, which are derived from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TverDownloader.Models;

/// <summary>
/// 다운로드 대기열의 작업 하나. DownloadService가 상태·진행률을 갱신하고 명령을 연결한다.
/// </summary>
public partial class DownloadTask : ObservableObject
{
    /// <summary>
    /// Generated as a 32-digit hex GUID on construction, and it has no setter.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");

    [ObservableProperty] private string _url = string.Empty;
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string? _thumbnailUrl;
    [ObservableProperty] private string? _episodeDateText;
    [ObservableProperty] private string? _seriesTitle;
    [ObservableProperty] private DateTime _addedAt = DateTime.Now;
    [ObservableProperty] private DateTime? _completedAt;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPause), nameof(CanResume), nameof(CanCancel), nameof(CanRetry))]
    private DownloadStatus _status = DownloadStatus.Queued;

    /// <summary>yt-dlp 프로세스가 이 작업으로 실행 중인지.</summary>
    [ObservableProperty] private bool _isActive;

    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _speed = string.Empty;
    [ObservableProperty] private string _eta = string.Empty;
    [ObservableProperty] private string _size = string.Empty;
    [ObservableProperty] private double _speedBytesPerSec;
    [ObservableProperty] private double _totalBytes;
    [ObservableProperty] private double _downloadedBytes;
    [ObservableProperty] private string? _filePath;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private FailureReason _failureReason;

    /// <summary>
    /// Pausing is allowed before and during the download but not while Merging, whereas cancelling
    /// also covers Merging and Paused.
    /// </summary>
    public bool CanPause => Status is DownloadStatus.Queued or DownloadStatus.FetchingInfo or DownloadStatus.Downloading;
    public bool CanResume => Status == DownloadStatus.Paused;
    public bool CanCancel => Status is DownloadStatus.Queued or DownloadStatus.FetchingInfo
        or DownloadStatus.Downloading or DownloadStatus.Merging or DownloadStatus.Paused;
    /// <summary>
    /// Retry is offered only for Failed or Cancelled tasks.
    /// </summary>
    public bool CanRetry => Status is DownloadStatus.Failed or DownloadStatus.Cancelled;

    /// <summary>
    /// These stay null until something assigns them.
    /// </summary>
    public IRelayCommand? PauseCommand { get; set; }
    public IRelayCommand? ResumeCommand { get; set; }
    public IRelayCommand? CancelCommand { get; set; }
    public IRelayCommand? RetryCommand { get; set; }
    public IRelayCommand? RemoveCommand { get; set; }
    public IRelayCommand? OpenFileCommand { get; set; }
    public IRelayCommand? OpenFolderCommand { get; set; }
    public IRelayCommand? CopyUrlCommand { get; set; }
}
