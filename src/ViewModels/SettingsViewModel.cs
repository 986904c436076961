/*
 * The view model behind the settings screen gives pickers their option lists, binds directly to
 * the shared settings object and exposes commands that save settings, pick the download folder,
 * record the window size, open the log folder and update the tools. Tool versions and paths are
 * loaded on the first navigation and again for every ToolStatusChangedMessage. The two tool
 * commands send that message after each attempt, so the labels refresh after an update. The tool
 * commands share ToolBusy, and each returns at once while the other is running. Option labels come
 * from Strings and are re-read when the language changes.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using TverDownloader.Helpers;
using TverDownloader.Services;

namespace TverDownloader.ViewModels;

public partial class SettingsViewModel : ViewModelBase, IRecipient<ToolStatusChangedMessage>
{
    private readonly ISettingsService _settings;
    private readonly IYtDlpService _ytDlp;
    private readonly IFFmpegService _ffmpeg;
    private readonly IYtDlpUpdateService _ytDlpUpdate;
    private readonly IMessenger _messenger;

    /// <summary>
    /// Set for the whole run of either tool command and cleared in its finally block.
    /// </summary>
    [ObservableProperty] private bool _toolBusy;
    /// <summary>
    /// Only OnNavigatedTo checks this flag; Receive refreshes every time.
    /// </summary>
    private bool _versionsLoaded;

    /// <summary>
    /// Bindings read and write this object in place, so the screen edits the same instance the
    /// service holds.
    /// </summary>
    public Models.AppSettings Settings => _settings.Settings;

    /// <summary>
    /// Pairs the stored key with a translation key. Value is looked up on every read, so
    /// RefreshLabel only has to raise a change for bound controls to show the new language.
    /// </summary>
    public sealed class SettingOption : ObservableObject
    {
        public string Key { get; }
        private readonly string _labelKey;
        public SettingOption(string key, string labelKey) { Key = key; _labelKey = labelKey; }
        public string Value => Strings.Get(_labelKey);
        public void RefreshLabel() => OnPropertyChanged(nameof(Value));
    }

    /// <summary>
    /// The first item of each pair is what goes into settings; the second is only passed to
    /// Strings.Get for display.
    /// </summary>
    private static readonly (string Key, string LabelKey)[] StartupTabKeys =
    {
        ("LastUsed", "마지막 사용 탭"), ("Browser", "TVer 브라우저"),
        ("Day0", "일요일"), ("Day1", "월요일"), ("Day2", "화요일"), ("Day3", "수요일"),
        ("Day4", "목요일"), ("Day5", "금요일"), ("Day6", "토요일"),
        ("Favorites", "즐겨찾기"), ("Downloads", "다운로드"), ("Settings", "설정"), ("About", "프로그램 정보")
    };
    public SettingOption[] StartupTabOptions { get; } = StartupTabKeys.Select(k => new SettingOption(k.Key, k.LabelKey)).ToArray();

    private static readonly (string Key, string LabelKey)[] ThemeKeys =
        { ("dark", "다크"), ("light", "라이트") };
    public SettingOption[] ThemeOptions { get; } = ThemeKeys.Select(k => new SettingOption(k.Key, k.LabelKey)).ToArray();

    private static readonly (string Key, string LabelKey)[] ThumbnailSizeKeys = new[]
    {
        ("tiny", "아주 작게"), ("small", "작게"), ("medium", "보통"), ("large", "크게"), ("xlarge", "아주 크게")
    };
    public SettingOption[] ThumbnailSizeOptions { get; } = ThumbnailSizeKeys.Select(k => new SettingOption(k.Key, k.LabelKey)).ToArray();

    private static readonly (string Key, string LabelKey)[] TempFolderModeKeys = new[]
    {
        ("auto", "자동 (네트워크 경로는 로컬에서 작업)"),
        ("local", "로컬 임시 폴더 (항상)"),
        ("exe", "실행 폴더의 temp (exe와 같은 위치)")
    };
    public SettingOption[] TempFolderModeOptions { get; } = TempFolderModeKeys.Select(k => new SettingOption(k.Key, k.LabelKey)).ToArray();

    // 언어 목록은 Strings.Languages에서 파생(단일 소스) — 새 언어 추가 시 ko/en이 자동 반영된다.
    public List<KeyValuePair<string, string>> LanguageOptions { get; } =
        Strings.Instance.Languages.Select(l => new KeyValuePair<string, string>(l.Code, l.Name)).ToList();

    /// <summary>
    /// These plain strings are shown as they are and are not translated, so the language handler
    /// leaves them alone.
    /// </summary>
    public string[] QualityOptions { get; } = ["best", "2160", "1440", "1080", "720", "480", "worst"];
    public string[] ContainerOptions { get; } = ["mp4", "mkv"];
    public string[] CookieSourceOptions { get; } = ["WebView2", "Edge"];

    [ObservableProperty] private string _statusText = "";

    [ObservableProperty] private string _ytDlpVersion = Strings.Get("확인 중...");
    [ObservableProperty] private string _ffmpegVersion = Strings.Get("확인 중...");
    [ObservableProperty] private string _ytDlpPath = "";
    [ObservableProperty] private string _ffmpegPath = "";
    [ObservableProperty] private string _toolProgress = "";

    public SettingsViewModel(ISettingsService settings, IYtDlpService ytDlp, IFFmpegService ffmpeg,
        IYtDlpUpdateService ytDlpUpdate, IMessenger messenger)
    {
        _settings = settings;
        _ytDlp = ytDlp;
        _ffmpeg = ffmpeg;
        _ytDlpUpdate = ytDlpUpdate;
        _messenger = messenger;
        // Messages sent by this class's own tool commands also arrive here.
        messenger.Register<ToolStatusChangedMessage>(this);
        // 언어가 다시 로드되면 선택지 라벨들도 새 번역으로 갱신한다.
        Strings.Instance.LanguageChanged += (_, _) =>
        {
            foreach (var o in StartupTabOptions) o.RefreshLabel();
            foreach (var o in ThemeOptions) o.RefreshLabel();
            foreach (var o in ThumbnailSizeOptions) o.RefreshLabel();
            foreach (var o in TempFolderModeOptions) o.RefreshLabel();
        };
    }

    public override void OnNavigatedTo()
    {
        // 버전 정보를 아직 불러오지 않았으면 불러온다.
        if (!_versionsLoaded) _ = RefreshVersionsAsync();
    }

    public void Receive(ToolStatusChangedMessage message) => _ = RefreshVersionsAsync();

    /// <summary>
    /// Both version queries start before either is awaited, so they run at the same time. A null
    /// result is shown as not installed.
    /// </summary>
    private async Task RefreshVersionsAsync()
    {
        var ytDlpTask = _ytDlp.GetVersionAsync();
        var ffmpegTask = _ffmpeg.GetVersionAsync();
        var ytDlpVersion = await ytDlpTask;
        var ffmpegVersion = await ffmpegTask;
        // If either await throws, this stays false and the next OnNavigatedTo tries again.
        _versionsLoaded = true;
        // The continuation after await may not run on the UI thread, so the bound properties are
        // set through the dispatcher.
        AppInvoke(() =>
        {
            YtDlpVersion = ytDlpVersion ?? Strings.Get("설치되지 않음");
            FfmpegVersion = ffmpegVersion ?? Strings.Get("설치되지 않음");
            YtDlpPath = _ytDlp.ResolveExecutablePath() ?? "";
            FfmpegPath = _ffmpeg.ResolveExecutablePath() ?? "";
        });
    }

    /// <summary>
    /// Runs the action synchronously on the dispatcher when called from another thread. It runs
    /// directly when already on the UI thread or when there is no Application.
    /// </summary>
    private static void AppInvoke(Action a)
    {
        var app = System.Windows.Application.Current;
        if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess()) app.Dispatcher.Invoke(a);
        else a();
    }

    [RelayCommand]
    private void BrowseDownloadFolder()
    {
        // Falls back to the user's Videos folder when the saved folder is empty or no longer
        // exists.
        var dlg = new OpenFolderDialog
        {
            Title = Strings.Get("다운로드 폴더 선택"),
            InitialDirectory = Directory.Exists(Settings.DownloadFolder)
                ? Settings.DownloadFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
        };
        if (dlg.ShowDialog() == true)
        {
            Settings.DownloadFolder = dlg.FolderName;
            // Settings is the same instance, so this change notification is what makes bindings
            // through it re-read DownloadFolder.
            OnPropertyChanged(nameof(Settings));
            Save();
        }
    }

    [RelayCommand]
    private void Save()
    {
        _settings.Save();
        // The 24-hour time stamp, such as 14:05:09, makes repeated saves visibly different.
        StatusText = Strings.F("저장되었습니다. ({0})", DateTime.Now.ToString("HH:mm:ss"));
    }

    /// <summary>
    /// Both counter commands change the value in place and do not call Save.
    /// </summary>
    [RelayCommand]
    private void IncreaseConcurrent() => Settings.MaxConcurrentDownloads += 1;

    [RelayCommand]
    private void DecreaseConcurrent() => Settings.MaxConcurrentDownloads -= 1;

    [RelayCommand]
    private void SaveCurrentWindowSize()
    {
        var win = Application.Current?.MainWindow;
        if (win is null)
        {
            StatusText = Strings.Get("창 정보를 가져올 수 없습니다.");
            return;
        }
        // When maximized, Left, Top, Width and Height describe the maximized window, so
        // RestoreBounds supplies the normal size. For example, 1280.4×719.6 is stored as 1280×720.
        var bounds = win.WindowState == WindowState.Maximized ? win.RestoreBounds : new Rect(win.Left, win.Top, win.Width, win.Height);
        Settings.WindowWidth = Math.Round(bounds.Width);
        Settings.WindowHeight = Math.Round(bounds.Height);
        Save();
        // This replaces the status text that Save just set.
        StatusText = Strings.F("현재 창 크기를 저장했습니다. ({0}×{1})", Settings.WindowWidth, Settings.WindowHeight);
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        try
        {
            // Creating the folder first gives Explorer an existing path to open. Any failure is
            // swallowed without a status message.
            Directory.CreateDirectory(AppPaths.LogsDir);
            Process.Start("explorer.exe", AppPaths.LogsDir);
        }
        catch { /* noop */ }
    }

    [RelayCommand]
    private async Task CheckYtDlpUpdateAsync()
    {
        if (ToolBusy) return;
        ToolBusy = true;
        StatusText = "";
        // Progress is created on the UI thread and posts its callbacks back there, so ToolProgress
        // can be set from the service's reports.
        var progress = new Progress<string>(s => ToolProgress = s);
        try
        {
            ToolProgress = Strings.Get("업데이트 확인 중...");
            var check = await _ytDlpUpdate.CheckForUpdateAsync();
            if (!check.Success)
            {
                StatusText = Strings.F("확인 실패: {0}", check.ErrorMessage);
            }
            else if (!check.UpdateAvailable)
            {
                StatusText = Strings.F("최신 버전입니다. ({0})", check.CurrentVersion);
            }
            else
            {
                StatusText = Strings.F("새 버전 {0} 설치 중...", check.LatestVersion);
                var result = await _ytDlpUpdate.UpdateAsync(progress);
                StatusText = result.Success
                    ? Strings.F("yt-dlp {0}(으)로 업데이트했습니다.", result.CurrentVersion)
                    : Strings.F("업데이트 실패: {0}", result.ErrorMessage);
            }
            // Sent for every outcome, including a failed check, so the version labels refresh. If
            // a call throws, nothing is sent, but the finally block still clears the busy state.
            _messenger.Send(new ToolStatusChangedMessage());
        }
        finally { ToolBusy = false; ToolProgress = ""; }
    }

    [RelayCommand]
    private async Task InstallFfmpegAsync()
    {
        if (ToolBusy) return;
        ToolBusy = true;
        var progress = new Progress<string>(s => ToolProgress = s);
        try
        {
            // There is no separate check step here. StatusText is not cleared first, so the
            // previous message stays until this result replaces it.
            var ok = await _ffmpeg.UpdateAsync(progress);
            StatusText = ok ? Strings.Get("FFmpeg가 최신 상태입니다.") : Strings.Get("FFmpeg 설치/업데이트에 실패했습니다. 로그를 확인하세요.");
            _messenger.Send(new ToolStatusChangedMessage());
        }
        finally { ToolBusy = false; ToolProgress = ""; }
    }
}
