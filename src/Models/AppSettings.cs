using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;
using System.IO;
using TverDownloader.Helpers;
using TverDownloader.Services;
using System.Linq;

namespace TverDownloader.Models;

public partial class AppSettings : ObservableObject
{
    // 기본 다운로드 폴더: %USERPROFILE%\Videos\TverDownloader
    [ObservableProperty]
    private string _downloadFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "TverDownloader");

    /// <summary>
    /// Placeholders in braces are filled per episode; ext comes from the chosen container, for
    /// example mp4.
    /// </summary>
    [ObservableProperty] private string _fileNameTemplate = "{series_title} - {date} - {title}.{ext}";
    [ObservableProperty] private string _preferredQuality = "best";
    [ObservableProperty] private string _preferredContainer = "mp4";

    /// <summary>
    /// Backing field is set directly here, so this default bypasses the clamp and must itself stay
    /// within 1 to 8.
    /// </summary>
    private int _maxConcurrentDownloads = 2;
    public int MaxConcurrentDownloads
    {
        get => _maxConcurrentDownloads;
        // Values outside 1 to 8 are clamped rather than rejected, so a setter or loaded value of 0
        // becomes 1 and 20 becomes 8; the property raises change only when the clamped value
        // differs.
        set => SetProperty(ref _maxConcurrentDownloads, Math.Clamp(value, 1, 8));
    }

    [ObservableProperty] private bool _saveThumbnail = true;
    [ObservableProperty] private bool _saveSubtitles = true;
    [ObservableProperty] private bool _autoUpdateYtDlp = true;
    [ObservableProperty] private bool _autoUpdateFFmpeg = true;

    // 마지막으로 업데이트(또는 체크) 받은 시각.
    [ObservableProperty] private DateTime _lastYtDlpUpdateCheck = DateTime.MinValue;
    /// <summary>
    /// MinValue means no check has happened yet, so any elapsed-time comparison against it treats
    /// the check as overdue.
    /// </summary>
    [ObservableProperty] private DateTime _lastFFmpegUpdateCheck = DateTime.MinValue;

    // 마지막으로 활성화했던 탭 메뉴 태그
    [ObservableProperty] private string _lastMenu = "Browser";

    // 창 크기 (윈도우 닫을 때 저장, 열 때 복원)
    [ObservableProperty] private double _windowWidth = 1280;
    /// <summary>
    /// Width and height are stored as WPF device-independent units, not pixels.
    /// </summary>
    [ObservableProperty] private double _windowHeight = 800;

    // 앱 시작 시 열릴 탭
    [ObservableProperty] private string _startupTab = "LastUsed";

    // 썸네일 표시 크기
    [ObservableProperty] private string _thumbnailSize = "medium";

    // 썸네일 호버 미리보기 사용 여부
    [ObservableProperty] private bool _thumbnailHoverPreview = true;

    // 임시폴더 저장 위치 모드: auto / local / exe
    [ObservableProperty] private string _tempFolderMode = "auto";

    // Windows 시작 시 자동 실행 여부
    [ObservableProperty] private bool _runAtStartup = false;

    // 테마: light / dark
    [ObservableProperty] private string _theme = "dark";

    // 인터페이스 언어: ko / en
    [ObservableProperty] private string _language = "ko";

    // 내장 브라우저 사용자 데이터 폴더 (다운로드 폴더가 아닌 AppData에 저장)
    [ObservableProperty] private string _webViewUserDataFolder = AppPaths.DefaultWebViewDir;

    // 브라우저 로그인 세션 사용 (WebView2와 yt-dlp 다운로드에 공유)
    [ObservableProperty] private bool _passBrowserCookies = true;

    // yt-dlp --cookies-from-browser 로 쿠키를 가져올 브라우저 종류
    [ObservableProperty] private string _cookieSource = "WebView2";

    /// <summary>
    /// Null when no cookie source has been marked broken; holds a source name otherwise.
    /// </summary>
    [ObservableProperty] private string? _brokenCookieSource;

    // 요일별 스케줄 URL (일요일=0 ... 토요일=6, DayNames와 같은 순서)
    [ObservableProperty]
    private ObservableCollection<string> _weekdayUrls = new(Enumerable.Repeat("https://tver.jp/", DayNames.All.Length));

    // 드라마 요일별 스케줄 URL
    [ObservableProperty]
    private ObservableCollection<string> _weekdayDramaUrls = new(Enumerable.Repeat("https://tver.jp/", DayNames.All.Length));

    /// <summary>ffmpeg 릴리스 zip 다운로드 URL. 기본값은 gyan.dev 최신. 필요시 사용자가 교체 가능.</summary>
    [ObservableProperty] private string _fFmpegDownloadUrl = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";
}
