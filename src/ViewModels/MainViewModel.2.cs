using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace TverDownloader.ViewModels;

public partial class MainViewModel : ViewModelBase, IRecipient<Services.NavigateMessage> {
    private readonly Services.ISettingsService _settings;

    public ObservableCollection<NavItem> NavItems { get; }

    [ObservableProperty] private NavItem? _selectedNavItem;
    [ObservableProperty] private ViewModelBase? _currentView;

    /// <summary>
    /// A visited item stays IsActivated, and exactly one item stays IsSelected. LastMenu is saved
    /// on every switch, including the initial selection in the constructor.
    /// </summary>
    partial void OnSelectedNavItemChanged(NavItem? value) {
        if (value == null) return;
        value.IsActivated = true;
        value.IsSelected = true;
        foreach (var item in NavItems) if (item != value) item.IsSelected = false;
        CurrentView = value.ViewModel;
        value.ViewModel.OnNavigatedTo();
        _settings.Settings.LastMenu = value.Key;
    }

    [ObservableProperty] private string _statusText = string.Empty;

    // IP 상태 (화면 우하단)
    [ObservableProperty] private string _ipStatusText = Helpers.Strings.Get("IP 확인 중...");
    [ObservableProperty] private Brush _ipStatusBrush = IpMutedBrush;

    /// <summary>
    /// Frozen brushes are read-only, so these static instances can be shared safely across threads.
    /// </summary>
    private static Brush FrozenBrush(byte r, byte g, byte b) {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush;
    }
    private static readonly Brush IpMutedBrush = FrozenBrush(100, 104, 127);
    private static readonly Brush IpOkBrush    = FrozenBrush(158, 206, 106);
    private static readonly Brush IpWarnBrush  = FrozenBrush(224, 175, 104);

    private (string Ip, string Country)? _ipResult;
    private bool _ipFailed;
    private int _ipCheckRunning;   // 0/1 (Interlocked 주고받기)
    private int _netChangeRunning; // 0/1
    private DateTime _lastNetChangeAt = DateTime.MinValue;

    public MainViewModel(Services.ISettingsService settings, IEnumerable<NavItem> navItems,
                         IMessenger messenger,
                         Services.IDownloadService? downloads = null) {
        _settings = settings;
        NavItems = new ObservableCollection<NavItem>(navItems);
        messenger.Register<Services.NavigateMessage>(this);

        var start = settings.Settings.StartupTab;
        // An empty value or "LastUsed" falls back to the last menu. An unknown key falls back to
        // the first item, which requires at least one item.
        if (string.IsNullOrEmpty(start) || start == "LastUsed") start = settings.Settings.LastMenu;
        SelectedNavItem = NavItems.FirstOrDefault(n => n.Key == start) ?? NavItems.First();

        // 진행 중인 다운로드가 있으면 사이드바의 '다운로드' 메뉴 옆에 개수 표시
        if (downloads != null) {
            downloads.TasksChanged += (_, _) => UpdateDownloadsBadge(downloads);
            UpdateDownloadsBadge(downloads);
        }

        // The IP text is rebuilt so it appears in the newly selected language.
        Helpers.Strings.Instance.LanguageChanged += (_, _) => {
            IpStatusText = RenderIpStatus();
        };

        // 네트워크 변경을 감지하여 실시간 갱신... (OS 이벤트 + 30초 폴링 병행)
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (_, _) => {
            _lastNetChangeAt = DateTime.UtcNow;
            _ = CheckAfterNetChangeAsync();
        };
        _ = IpMonitorLoopAsync();
    }

    private async Task IpMonitorLoopAsync() {
        // The first check runs at once, then again every 30 seconds for the life of the app.
        using var timer = new System.Threading.PeriodicTimer(TimeSpan.FromSeconds(30));
        await CheckIpAsync();
        while (await timer.WaitForNextTickAsync()) await CheckIpAsync();
    }

    private string RenderIpStatus() {
        if (_ipResult is { } r) {
            return r.Country.Equals("JP", StringComparison.OrdinalIgnoreCase)
                ? Helpers.Strings.F("일본 IP ({0})", r.Ip)
                : Helpers.Strings.F("일본 외 IP ({0} {1})", r.Country, r.Ip);
        }
        return _ipFailed ? Helpers.Strings.Get("IP 확인 실패") : Helpers.Strings.Get("IP 확인 중...");
    }

    private void UpdateDownloadsBadge(Services.IDownloadService downloads) {
        var app = System.Windows.Application.Current;
        // TasksChanged can be raised off the UI thread, so the badge update is posted to the
        // dispatcher. Without an application dispatcher, it runs directly.
        if (app?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess()) {
            dispatcher.BeginInvoke(() => ApplyDownloadsBadge(downloads)); return;
        }
        ApplyDownloadsBadge(downloads);
    }
    private void ApplyDownloadsBadge(Services.IDownloadService downloads) {
        var item = NavItems.FirstOrDefault(n => n.Key == "Downloads");
        if (item == null) return;
        // Queued, Preparing, Downloading and Merging all count as running.
        var active = downloads.Tasks.Count(t => t.Status is Models.DownloadStatus.Downloading or Models.DownloadStatus.Preparing or Models.DownloadStatus.Merging or Models.DownloadStatus.Queued);
        var failed = downloads.Tasks.Count(t => t.Status == Models.DownloadStatus.Failed);

        item.BadgeText = active > 0 ? active.ToString() : "";
        item.FailedBadgeText = failed > 0 ? failed.ToString() : "";
    }

    // 네트워크 변경 직후: 라우팅 전환이 덜 끝난 시점의 조회를 방지하기 위해
    // 마지막 변경 후 2초가 지나면 확인하고, 그 사이 또 변경되었으면 다시 확인한다.
    private async Task CheckAfterNetChangeAsync() {
        // Only one waiter runs at a time. Later events just move _lastNetChangeAt, and the running
        // loop picks that up. For example, changes at 0 s and 1.5 s give one check at 3.5 s.
        if (Interlocked.Exchange(ref _netChangeRunning, 1) == 1) return;
        try {
            var stamp = _lastNetChangeAt;
            while (true) {
                var wait = stamp + TimeSpan.FromSeconds(2) - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) {
                    await Task.Delay(wait);
                    stamp = _lastNetChangeAt;
                    continue;
                }
                await CheckIpAsync();
                // If another change arrived during the check, the loop waits and checks again.
                if (_lastNetChangeAt == stamp) break;
                stamp = _lastNetChangeAt;
            }
        } finally { _netChangeRunning = 0; }
    }

    private async Task CheckIpAsync() {
        // A check that overlaps a running one is dropped, not queued.
        if (Interlocked.Exchange(ref _ipCheckRunning, 1) == 1) return;
        try {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var json = await Helpers.Http.IpCheck.GetStringAsync("https://api.country.is", cts.Token);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var ip = doc.RootElement.GetProperty("ip").GetString() ?? "";
            // A missing country becomes empty, which shows the warning brush.
            var country = doc.RootElement.TryGetProperty("country", out var c) ? c.GetString() ?? "" : "";
            var isJp = country.Equals("JP", StringComparison.OrdinalIgnoreCase);
            _ipResult = (ip, country);
            _ipFailed = false;
            IpStatusText = RenderIpStatus();
            IpStatusBrush = isJp ? IpOkBrush : IpWarnBrush;
        } catch {
            // The last successful result is kept. The failure text only shows before any check has
            // succeeded, and the brush is left unchanged.
            _ipFailed = true;
            IpStatusText = RenderIpStatus();
        } finally { _ipCheckRunning = 0; }
    }

    public void Receive(Services.NavigateMessage message) => Select(message.MenuKey);

    public void Select(string key) {
        var item = NavItems.FirstOrDefault(n => n.Key == key);
        if (item != null) SelectedNavItem = item;
    }
}
