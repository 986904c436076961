/*
 * WPF application entry that builds the logger, settings, localization and the download, list and
 * favorites services at startup, then wires them into navigation entries whose view models are
 * created through factory delegates. The shared AppSettings object is the hub: its PropertyChanged
 * events drive theme, language and auto-start, the window writes its size into it on close, and
 * OnExit saves it. After the main window is shown, four background jobs start without being
 * awaited: the tool install/update check, the list and thumbnail warmup, a 30-minute list refresh
 * loop, and idle-time view prewarming.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using TverDownloader.Helpers;
using TverDownloader.Models;
using TverDownloader.Services;
using TverDownloader.ViewModels;

namespace TverDownloader;

/// <summary>
/// 앱 시작/종료 처리와 서비스 생성.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Assigned in OnStartup; OnExit reaches Settings through a null-conditional call in case
    /// startup failed before this assignment.
    /// </summary>
    public ISettingsService Settings { get; private set; } = null!;
    public ILogService Log { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Must run before LogService is created, because the log writes into LogsDir.
        AppPaths.EnsureDirectories();

        Log = new LogService(AppPaths.LogsDir);
        // Set before WarmupListsAsync prefetches thumbnails, so cache failures can be logged.
        ThumbnailCache.Log = Log;
        Log.Info($"=== TVer Downloader {AppVersion.String} 시작 ===");

        // 최초 1회 이전 형식 저장 폴더/목록 마이그레이션
        AppPaths.MigrateLegacyData(Log);

        // Setting Handled keeps the application running after a UI-thread exception; the user sees
        // the message and the full exception goes to the log.
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error("처리되지 않은 UI 예외", args.Exception);
            args.Handled = true;
            MessageBox.Show(
                $"{Strings.Get("예기치 않은 오류가 발생했습니다. 자세한 내용은 로그를 확인하세요.")}\n\n{args.Exception.Message}",
                Strings.Get("오류"), MessageBoxButton.OK, MessageBoxImage.Error);
        };

        // Catches exceptions from the fire-and-forget tasks started below, whose results are
        // discarded with the underscore and never awaited.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error("처리되지 않은 비동기 예외", args.Exception);
            args.SetObserved();
        };

        // This handler only logs; unlike the dispatcher handler above, it has no way to keep the
        // process alive.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Log.Error($"치명적 예외: {args.ExceptionObject}");
        };

        // ──────────── 서비스 ────────────
        Settings = new SettingsService(AppPaths.SettingsFile, Log);

        // 썸네일 크기를 설정과 연동
        ThumbnailSizing.Instance.Bind(Settings.Settings);
        // Applied from the loaded settings before any window exists, so the first frame already
        // uses the saved theme.
        ThemeService.Apply(Settings.Settings.Theme);

        var localization = new LocalizationService(Log);
        // The provider is installed before the language is set, so Strings lookups resolve through
        // this localization service from then on.
        Strings.Instance.SetProvider(localization);
        localization.SetLanguage(Settings.Settings.Language);
        // Keeps runtime changes in sync: each of the three properties is checked separately, and
        // any other property change is ignored.
        Settings.Settings.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(AppSettings.RunAtStartup))
                AutoStart.Apply(Settings.Settings.RunAtStartup, Log);
            if (args.PropertyName == nameof(AppSettings.Theme))
                ThemeService.Apply(Settings.Settings.Theme);
            if (args.PropertyName == nameof(AppSettings.Language))
                localization.SetLanguage(Settings.Settings.Language);
        };
        if (Settings.Settings.RunAtStartup) AutoStart.Apply(true, Log); // 경로 변경 대비 재등록

        var history = new HistoryService(AppPaths.HistoryFile, Log);
        var ffmpeg = new FFmpegService(Settings, Log);
        var ytDlp = new YtDlpService(Settings, Log);
        var ytDlpUpdate = new YtDlpUpdateService(ytDlp, Settings, Log);
        var browser = new BrowserService(Settings);

        // The cookie argument comes from a delegate, so each call sees the browser service's state
        // at that moment rather than at startup.
        var downloads = new DownloadService(ytDlp, ffmpeg, Settings, history, Log)
        {
            CookieArgumentProvider = () => browser.GetCookieArgument()
        };

        var messenger = WeakReferenceMessenger.Default;
        // Any view model can send EnqueueDownloadMessage; the enqueue task is not awaited, so its
        // completion and errors are not observed here.
        messenger.Register<EnqueueDownloadMessage>(this, (_, m) =>
            _ = downloads.EnqueueAsync(m.Url, m.ThumbnailUrl, m.Title, m.EpisodeDateText, m.SeriesTitle));

        // Runs before the window is shown, so a missing runtime is reported in a modal box ahead
        // of the main UI.
        CheckWebView2Runtime();

        // ──────────── 뷰모델 / 화면 ────────────
        var browserVm = new BrowserViewModel(browser, Settings, messenger);

        // The browser view model is created once above and returned by every Factory call; the
        // other entries build their view model only when the factory runs.
        var navItems = new List<NavItem>
        {
            new() { Key = "Browser", Title = "TVer 브라우저", IconGlyph = "\uE774",
                    Factory = () => browserVm }
        };

        // 요일별 화면 (ViewModel이 같이 갖는 목록 서비스를 만들기 위해 DataTemplate 의존 없이 등록)
        var dayNames = DayNames.All;
        // The file index, list service and favorites are shared by all weekday views and the
        // favorites view, so a list cached for one view is reused by the others.
        var fileIndex = new DownloadedFileIndex(Settings, history, Log);
        var listService = new CachedEpisodeListService(new TVerListService(ytDlp, Log), AppPaths.CacheDir, Log);
        var favorites = new FavoritesService(AppPaths.FavoritesFile, Log);
        for (var i = 0; i < dayNames.Length; i++)
        {
            // The for variable is shared by every iteration; without this copy each factory would
            // see the final value dayNames.Length and index past the array.
            var day = i;
            navItems.Add(new NavItem
            {
                Key = $"Day{day}",
                Title = dayNames[day],
                IconGlyph = "\uE787",
                Indent = new Thickness(22, 0, 0, 0),
                Factory = () => new WeekdayViewModel(day, dayNames[day], Settings, listService, favorites, fileIndex, messenger)
            });
        }

        navItems.Add(new NavItem
        {
            Key = "Favorites",
            Title = "즐겨찾기",
            IconGlyph = "\uE735",
            Indent = new Thickness(22, 0, 0, 0),
            Factory = () => new FavoritesViewModel(favorites, listService, fileIndex, messenger)
        });

        navItems.AddRange(new[]
        {
            new NavItem { Key = "Downloads", Title = "다운로드", IconGlyph = "\uE896",
                          Factory = () => new DownloadsViewModel(downloads) },
            new NavItem { Key = "Log", Title = "로그", IconGlyph = "\uE90C",
                          Factory = () => new LogViewModel(Log) },
            new NavItem { Key = "Settings", Title = "설정", IconGlyph = "\uE713",
                          Factory = () => new SettingsViewModel(Settings, ytDlp, ffmpeg, ytDlpUpdate, messenger) },
            new NavItem { Key = "About", Title = "프로그램 정보", IconGlyph = "\uE946",
                          Factory = () => new AboutViewModel() },
        });

        // MainViewModel receives the full ordered nav list: browser, the weekday days, favorites,
        // then downloads, log, settings and about.
        var main = new MainViewModel(Settings, navItems, messenger, downloads);

        // ──────────── 창 ────────────
        var window = new MainWindow { DataContext = main };
        var s = Settings.Settings;
        // Saved sizes are clamped between the window minimum and 4000; for example, with a
        // MinWidth of 800 a saved width of 300 becomes 800 and 5000 becomes 4000.
        window.Width = Math.Clamp(s.WindowWidth, window.MinWidth, 4000);
        window.Height = Math.Clamp(s.WindowHeight, window.MinHeight, 4000);
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.Closing += (_, _) =>
        {
            // 최대화/최소화 상태가 아닌 실제 크기 저장 (종료 시 설정 파일에 기록됨)
            var rect = window.RestoreBounds;
            // A restore rectangle below the minimum, such as an empty one, is skipped so the
            // previously saved size remains.
            if (rect.Width >= window.MinWidth && rect.Height >= window.MinHeight)
            {
                s.WindowWidth = rect.Width;
                s.WindowHeight = rect.Height;
            }
        };
        MainWindow = window;
        window.Show();

        // None of these are awaited; each catches its own exceptions, and PrewarmViews only queues
        // work for dispatcher idle time.
        _ = RunStartupChecksAsync(ytDlp, ffmpeg, ytDlpUpdate, Settings, messenger, Log);
        _ = WarmupListsAsync(listService, fileIndex, Settings, Log, navItems);
        _ = PeriodicListRefreshAsync(listService, Settings, Log);
        PrewarmViews(navItems);
    }

    /// <summary>창 크기·마지막 메뉴·업데이트 확인 시각처럼 실행 중에 바뀐 설정을 종료 때 기록한다.</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // Writes settings changed during the run, including the window size stored by the Closing
        // handler and the update-check timestamps.
        Settings?.Save();
        base.OnExit(e);
    }

    /// <summary>
    /// 앱이 켜져 있는 동안 목록을 30분마다 새로 받아온다.
    /// TVer 편성은 자주 바뀌지 않으므로 여유 있는 주기로 충분하다.
    /// </summary>
    private static async Task PeriodicListRefreshAsync(IEpisodeListService listService, ISettingsService settings, ILogService log)
    {
        // Never exits, so the loop runs for the life of the process.
        while (true)
        {
            // The delay comes first, so the first forced refresh happens 30 minutes after startup;
            // WarmupListsAsync covers the initial load.
            await Task.Delay(TimeSpan.FromMinutes(30)).ConfigureAwait(false);
            try
            {
                var urls = settings.Settings.WeekdayUrls.Concat(settings.Settings.WeekdayDramaUrls)
                    .Select(u => string.IsNullOrWhiteSpace(u) ? "https://tver.jp/" : u.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Allows at most two forced fetches at once; the semaphore is disposed only after
                // WhenAll completes, because that await sits inside its scope.
                using var gate = new SemaphoreSlim(2);
                await Task.WhenAll(urls.Select(async url =>
                {
                    await gate.WaitAsync().ConfigureAwait(false);
                    // Per-URL failures are swallowed so one bad list does not stop the others or
                    // end the refresh loop.
                    try { await listService.FetchAsync(url, forceRefresh: true).ConfigureAwait(false); }
                    catch { }
                    finally { gate.Release(); }
                })).ConfigureAwait(false);
                log.Debug("요일 목록 주기 갱신 완료");
            }
            catch (Exception ex) { log.Debug($"목록 주기 갱신 오류: {ex.Message}"); }
        }
    }

    /// <summary>
    /// 앱이 한가할 때 화면을 백그라운드에서 미리 만들어 둔다.
    /// 처음 이동했을 때 화면 생성·XAML 해석 지연이 생기지 않도록 하기 위함이다.
    /// 브라우저는 WebView2 초기화가 무거우므로 맨 마지막에 만든다.
    /// </summary>
    private static void PrewarmViews(IReadOnlyList<NavItem> navItems)
    {
        // Browser entries are moved to the end; e.g. Browser, Day0…Day6, Favorites, Downloads
        // becomes Day0…Day6, Favorites, Downloads, Browser.
        var queue = new Queue<NavItem>(navItems.Where(n => n.Key != "Browser").Concat(navItems.Where(n => n.Key == "Browser")));
        // Each step handles one item and then reschedules itself at ApplicationIdle, so input and
        // rendering run between items instead of one long blocking pass.
        Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(Step));

        void Step()
        {
            if (queue.Count == 0) return;
            var item = queue.Dequeue();
            // Only items not yet activated are changed, so an entry the user has already opened is
            // left as it is.
            if (!item.IsActivated)
                item.IsActivated = true;
            Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(Step));
        }
    }

    /// <summary>
    /// 앱 시작 직후 빈 화면으로 보이지 않도록, 백그라운드에서 파일 색인과
    /// 요일 목록을 미리 받아 둔다. 시작 화면 로딩을 방해하지 않으려고 약간 쉰 뒤 시작한다.
    /// 썸네일까지 미리 받아 두어 처음 보여지는 화면에서 카드 영역이 0.x초간 비어 보이는 현상을 줄인다.
    /// </summary>
    private static async Task WarmupListsAsync(
        IEpisodeListService listService,
        IDownloadedFileIndex fileIndex,
        ISettingsService settings,
        ILogService log,
        IReadOnlyList<NavItem> navItems)
    {
        try
        {
            // A one-second pause lets the first screen load before the warmup traffic starts.
            await Task.Delay(1000).ConfigureAwait(false);
            // The file index is built on the thread pool before lists are fetched, so views
            // initialized below can apply it without waiting.
            await Task.Run(fileIndex.Warmup).ConfigureAwait(false);

            var urls = settings.Settings.WeekdayUrls.Concat(settings.Settings.WeekdayDramaUrls)
                .Select(u => string.IsNullOrWhiteSpace(u) ? "https://tver.jp/" : u.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // 썸네일도 함께 미리 받되,
            // 네트워크를 과하게 점유하지 않도록 한 번에 3개씩만 진행한다.
            using var gate = new SemaphoreSlim(3);
            await Task.WhenAll(urls.Select(async url =>
            {
                await gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    var result = await listService.FetchAsync(url).ConfigureAwait(false);
                    // Only the first 15 thumbnails per list are prefetched, and PrefetchAsync is
                    // not awaited, so the gate of 3 limits list fetches but not thumbnail
                    // downloads.
                    foreach (var thumb in result.Items.Take(15).Select(i => i.Thumbnail))
                        ThumbnailCache.PrefetchAsync(thumb);
                }
                catch (Exception ex) { log.Debug($"목록 예열 실패: {url} — {ex.Message}"); }
                finally { gate.Release(); }
            })).ConfigureAwait(false);

            // 요일별 화면도 첫 진입 때 빈 화면으로 보이지 않도록 미리 초기화한다(백그라운드).
            // 위 목록 캐시 덕분에 곧장 채워진다(네트워크 대기 없이 색인만 적용).
            _ = Task.WhenAll(navItems.Where(n => n.Key.StartsWith("Day", StringComparison.Ordinal) || n.Key == "Favorites")
                                     .Select(n => Task.Run(() => n.ViewModel.OnNavigatedTo())));

            // Logged once the view initialization tasks have been started, not after they finish.
            log.Debug("요일 목록 예열 완료");
        }
        catch (Exception ex) { log.Debug($"목록 예열 중 오류: {ex.Message}"); }
    }

    /// <summary>WebView2 Runtime 설치 여부를 확인하고, 없으면 설치를 안내한다.</summary>
    private void CheckWebView2Runtime()
    {
        try
        {
            // Runtime이 없으면 예외를 던지지 않고 null/빈 값을 반환한다.
            var version = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
            // The runtime check relies on an empty result rather than an exception, so a missing
            // runtime takes this branch.
            if (string.IsNullOrEmpty(version))
            {
                Log.Warn("WebView2 Runtime이 설치되어 있지 않습니다.");
                MessageBox.Show(
                    $"{Strings.Get("Microsoft Edge WebView2 Runtime이 설치되어 있지 않습니다.")}\n" +
                    $"{Strings.Get("내장 브라우저 기능을 사용하려면 설치가 필요합니다.")}\n\n" +
                    $"{Strings.Get("설치 관리자를 다운로드하시겠습니까?")}\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703",
                    Strings.Get("WebView2 Runtime 필요"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                Log.Info($"WebView2 Runtime 버전: {version}");
            }
        }
        catch (Exception ex)
        {
            // A failed check is only logged; startup continues and the browser view may still fail
            // later.
            Log.Error("WebView2 Runtime 확인 실패", ex);
        }
    }

    /// <summary>
    /// 시작 시 설치/업데이트를 필요한 사항만 끝낸다.
    /// 이미 설치돼 있어도 매번 저장소를 확인하던 일을 줄이기 위해,
    /// 새로 설치해야 하는 경우를 빼면 하루에 한 번만 확인한다.
    /// </summary>
    private static async Task RunStartupChecksAsync(
        IYtDlpService ytDlp,
        IFFmpegService ffmpeg,
        IYtDlpUpdateService ytDlpUpdate,
        ISettingsService settings,
        IMessenger messenger,
        ILogService log)
    {
        try
        {
            // Today is midnight, so a stored check time earlier than it means no check yet today;
            // e.g. last checked yesterday 23:50 lets a check run at 00:10.
            var today = DateTime.Today;

            // yt-dlp
            if (ytDlp.ResolveExecutablePath() is null)
            {
                log.Info("yt-dlp가 없어 자동 설치를 시작합니다.");
                await ytDlpUpdate.EnsureInstalledAsync().ConfigureAwait(false);
                // Recording the time after a fresh install makes later starts on the same day skip
                // the update check.
                settings.Settings.LastYtDlpUpdateCheck = DateTime.Now;
            }
            else if (settings.Settings.AutoUpdateYtDlp)
            {
                // yt-dlp는 자주 바뀌므로 하루 1회 확인한다.
                if (settings.Settings.LastYtDlpUpdateCheck < today)
                {
                    // The timestamp is set before the update runs, so a failed update still counts
                    // as today's attempt and is not retried until tomorrow.
                    settings.Settings.LastYtDlpUpdateCheck = DateTime.Now;
                    var r = await ytDlpUpdate.UpdateAsync().ConfigureAwait(false);
                    // The version is logged only for a successful check with nothing to update; a
                    // successful run that found an update logs nothing here.
                    if (r.Success && !string.IsNullOrEmpty(r.CurrentVersion) && !r.UpdateAvailable)
                        log.Info($"yt-dlp 버전: {r.CurrentVersion}");
                    else if (!r.Success)
                        log.Warn($"yt-dlp 자동 업데이트 실패: {r.ErrorMessage}");
                }
                else log.Debug("yt-dlp 업데이트 확인: 오늘 이미 확인했습니다.");
            }

            // FFmpeg (새 릴리스 확인은 하루 1회로 제한)
            if (!ffmpeg.IsInstalled)
            {
                log.Info("FFmpeg이 없어 자동 설치를 시작합니다.");
                var ok = await ffmpeg.EnsureInstalledAsync().ConfigureAwait(false);
                log.Info($"FFmpeg 자동 설치 결과: {ok}");
                // As with yt-dlp, a fresh install counts as today's check whether or not it
                // succeeded.
                settings.Settings.LastFFmpegUpdateCheck = DateTime.Now;
            }
            else if (settings.Settings.AutoUpdateFFmpeg)
            {
                if (settings.Settings.LastFFmpegUpdateCheck < today)
                {
                    // Stamped before the attempt, so a failure waits until the next day to retry.
                    settings.Settings.LastFFmpegUpdateCheck = DateTime.Now;
                    var ok = await ffmpeg.UpdateAsync().ConfigureAwait(false);
                    if (!ok) log.Warn("FFmpeg 자동 업데이트에 실패했습니다. 기존 버전으로 계속 실행합니다.");
                }
                else log.Debug("FFmpeg 업데이트 확인: 오늘 이미 확인했습니다.");
            }

            // Sent after both tools are handled so listeners can refresh their tool status.
            messenger.Send(new ToolStatusChangedMessage());
        }
        catch (Exception ex)
        {
            // An exception ends the remaining checks; for example, a yt-dlp failure skips the
            // FFmpeg step and the status message.
            log.Error("시작 검사 중 오류", ex);
        }
    }
}
