/*
 * Drives the main window: menu selection, the badges on the downloads menu entry, and an on-screen
 * status for whether the public IP is in Japan. Selection changes come from the bound property or
 * from a NavigateMessage, and each one runs the enter/leave hooks of the item view models. IP
 * checks come from a 30-second loop and from a debounced network-change handler. Both funnel into
 * one gated check that caches the last success, so the text can be redrawn when the language
 * changes.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TverDownloader.Models;

namespace TverDownloader.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using TverDownloader.Services;

public partial class MainViewModel : ViewModelBase, IRecipient<NavigateMessage>
{
    private readonly ISettingsService _settings;

    [ObservableProperty]
    private NavItem _selectedNavItem = null!;

    [ObservableProperty]
    private ViewModelBase _currentView = null!;

    public ObservableCollection<NavItem> NavItems { get; }

    /// <summary>
    /// A frozen brush is immutable, so these shared static instances can be used from any thread.
    /// </summary>
    private static Brush FrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    // Tokyo Night 팔레트.
    private static readonly Brush IpMutedBrush = FrozenBrush(0x64, 0x68, 0x7F);  // #64687F 확인 중
    private static readonly Brush IpOkBrush    = FrozenBrush(0x9E, 0xCE, 0x6A);  // #9ECE6A 일본 IP
    private static readonly Brush IpWarnBrush  = FrozenBrush(0xE0, 0xAF, 0x68);  // #E0AF68 일본 외

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private string _ipStatusText = Helpers.Strings.Get("IP 확인 중...");

    [ObservableProperty]
    private Brush _ipStatusBrush = IpMutedBrush;

    // IP 확인 결과 — 자동 확인(시작 시 + 주기 + 네트워크 변경 시).
    // null = 아직 확인 전. 언어 전환 때 같은 값으로 다시 그리려고 보관한다.
    private (string Ip, string Country)? _ipResult;
    /// <summary>
    /// This flag only affects the text while no result has ever been cached.
    /// </summary>
    private bool _ipFailed;
    private int _ipCheckRunning;   // 확인 메서드 실행 중 여부(원자적 진입 게이트)
    private int _netChangeRunning; // 네트워크 변경 loop 실행 중 여부(원자적 진입 게이트)
    private int _badgeUpdateQueued; // 배지 갱신 Dispatcher 작업 대기 중 여부(원자적 플래그)
    /// <summary>
    /// This is the item that will receive OnNavigatedFrom on the next switch to a different item.
    /// </summary>
    private NavItem? _activeNavItem;

    public MainViewModel(
        ISettingsService settings,
        IEnumerable<NavItem> navItems,
        IMessenger messenger,
        IDownloadService? downloads = null)
    {
        _settings = settings;
        NavItems = new ObservableCollection<NavItem>(navItems);

        messenger.Register(this);

        // An empty StartupTab or "LastUsed" falls back to the last menu. A key that matches no
        // item falls back to the first item, so at least one item must be supplied.
        var start = settings.Settings.StartupTab;
        if (string.IsNullOrEmpty(start) || start == "LastUsed")
        {
            start = settings.Settings.LastMenu;
        }

        // Assigning the property runs OnSelectedNavItemChanged, which shows the view and calls its
        // OnNavigatedTo.
        SelectedNavItem = NavItems.FirstOrDefault(n => n.Key == start)
            ?? NavItems.First();

        if (downloads is not null)
        {
            downloads.TasksChanged += (_, _) => UpdateDownloadsBadge(downloads);
            UpdateDownloadsBadge(downloads);
        }

        // 언어를 바꾸면 IP 상태 문구를 새 언어로 다시 그린다.
        Helpers.Strings.Instance.LanguageChanged += (_, _) => IpStatusText = RenderIpStatus();

        // 네트워크가 바뀌면 안정화를 기다린 뒤 IP를 다시 확인한다.
        NetworkChange.NetworkAddressChanged += (_, _) =>
        {
            // The timestamp is written before the handler launches. If a debounce loop is already
            // running, it will see the newer time and extend its wait.
            _lastNetChangeAt = DateTime.UtcNow;
            _ = CheckAfterNetChangeAsync();
        };
        // The loop is not awaited. Its do-while performs the first check immediately, before the
        // first 30-second wait.
        _ = IpMonitorLoopAsync();
    }

    // 주기 IP 확인 — 30초마다 다시 확인해 NetworkAddressChanged를 놓쳐도 조금 늦게 따라온다.
    private async Task IpMonitorLoopAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        do
        {
            await CheckIpAsync();
        }
        while (await timer.WaitForNextTickAsync());
    }

    // 현재 표시 상태(캐시·실패)를 현재 언어로 그린다.
    // 캐시가 없으면 실패 여부에 따라 '확인 실패' 또는 '확인 중'.
    private string RenderIpStatus() => _ipResult is { } r
        ? (r.Country.Equals("JP", StringComparison.OrdinalIgnoreCase)
            ? Helpers.Strings.F("일본 IP ({0})", r.Ip)
            : Helpers.Strings.F("일본 외 IP ({0} {1})", r.Country, r.Ip))
        : (_ipFailed
            ? Helpers.Strings.Get("IP 확인 실패")
            : Helpers.Strings.Get("IP 확인 중..."));

    private void UpdateDownloadsBadge(IDownloadService downloads)
    {
        // TasksChanged가 UI가 아닌 스레드에서 들어오면 UI 스레드로 넘긴다.
        // Application이 없으면 그 자리에서 바로 반영한다.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no Application, or when already on the UI thread, the badge is applied
        // synchronously.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // 연달아 들어와도 큐에 쌓이지 않게 원자 플래그로 1건만 예약한다.
            if (Interlocked.Exchange(ref _badgeUpdateQueued, 1) == 1)
            {
                return;
            }
            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // 작업이 실제 실행된 이 시점에서 플래그부터 내려 뒤늦게 들어온
                // 이벤트가 새로 예약할 수 있게 한다.
                Interlocked.Exchange(ref _badgeUpdateQueued, 0);
                ApplyDownloadsBadge(downloads);
            }));
            return;
        }

        ApplyDownloadsBadge(downloads);
    }

    private void ApplyDownloadsBadge(IDownloadService downloads)
    {
        // Example: two Downloading, one Queued and one Failed task give BadgeText "3" and
        // FailedBadgeText "1". A count of zero gives empty text.
        var downloadsNav = NavItems.FirstOrDefault(n => n.Key == "Downloads");
        if (downloadsNav is null)
        {
            return;
        }
        var active = downloads.Tasks.Count(t => t.Status is DownloadStatus.Queued or DownloadStatus.FetchingInfo or DownloadStatus.Downloading or DownloadStatus.Merging);
        var failed = downloads.Tasks.Count(t => t.Status is DownloadStatus.Failed);
        downloadsNav.BadgeText = active > 0 ? active.ToString() : "";
        downloadsNav.FailedBadgeText = failed > 0 ? failed.ToString() : "";
    }

    private DateTime _lastNetChangeAt = DateTime.MinValue;

    // 네트워크 변경 직후엔 VPN·NIC 전환이 완료된 게 아니어서 확인이 이전 상태값을
    // 관측할 수 있다. 그래서 마지막 변경으로부터 안정화 시간(2초)이 지난 뒤 확인한다.
    private async Task CheckAfterNetChangeAsync()
    {
        // Only one debounce loop runs at a time. Later events just move _lastNetChangeAt forward,
        // and the running loop picks that up.
        if (Interlocked.Exchange(ref _netChangeRunning, 1) == 1)
        {
            return; // 변경이 연달아 와도 확인을 겹쳐 띄우지 않게
        }
        try
        {
            var stamp = _lastNetChangeAt;
            const int stableMs = 2000;
            while (true)
            {
                // Example: a change at T checked at T+0.5s waits 1.5s. If another change arrives
                // at T+1s, the wait is recomputed from the new stamp.
                var remain = stamp.AddMilliseconds(stableMs) - DateTime.UtcNow;
                if (remain > TimeSpan.Zero)
                {
                    await Task.Delay(remain);
                    stamp = _lastNetChangeAt;
                    continue;   // 기다리는 동안 또 바뀌었으면 그 시점부터 다시 기다린다
                }
                // A check started before the change would answer for the old network: wait it out first.
                while (Volatile.Read(ref _ipCheckRunning) == 1) await Task.Delay(100);
                await CheckIpAsync();
                if (_lastNetChangeAt != stamp)
                {
                    stamp = _lastNetChangeAt;
                    continue;   // 확인하는 동안 변경이 또 있었다. 끝난 뒤 다시 세운다
                }
                break;
            }
        }
        finally
        {
            _netChangeRunning = 0;
        }
    }

    private async Task CheckIpAsync()
    {
        if (Interlocked.Exchange(ref _ipCheckRunning, 1) == 1)
        {
            return; // 이미 실행 중
        }
        try
        {
            // A timeout cancels the request, and the cancellation exception lands in the catch
            // block as an ordinary failure.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var doc = JsonDocument.Parse(await Helpers.Http.IpCheck.GetStringAsync(
                "https://api.country.is", cts.Token));
            // A missing "ip" property throws and counts as a failure. A missing "country" becomes
            // an empty string, which is treated as outside Japan.
            var ip = doc.RootElement.GetProperty("ip").GetString() ?? "";
            var country = doc.RootElement.TryGetProperty("country", out var c)
                ? (c.GetString() ?? "") : "";
            var isJp = country.Equals("JP", StringComparison.OrdinalIgnoreCase);
            // 성공 때만 캐시를 갱신한다. 계속 실패하면 마지막으로 알려진 상태가 남는다.
            _ipResult = (ip, country);
            _ipFailed = false;
            IpStatusText = RenderIpStatus();
            IpStatusBrush = isJp ? IpOkBrush : IpWarnBrush;
        }
        catch
        {
            // 끊김·VPN 전환 중의 일시 실패도 흡수해 기동을 보호한다.
            _ipFailed = true;
            // If an earlier check succeeded, RenderIpStatus still shows that cached result. The
            // failure text appears only when nothing has ever succeeded.
            IpStatusText = RenderIpStatus();
            // IpStatusBrush는 건드리지 않는다(마지막으로 알려진 상태의 색을 유지).
        }
        finally
        {
            // The gate is released on every path, so the next periodic or network-triggered check
            // can run.
            _ipCheckRunning = 0;
        }
    }

    public void Receive(NavigateMessage message) => Select(message.MenuKey);

    public void Select(string key)
    {
        // Unknown keys are ignored, and the current selection stays.
        var item = NavItems.FirstOrDefault(n => n.Key == key);
        if (item is not null)
        {
            SelectedNavItem = item;
        }
    }

    // 메뉴 전환 시 이전 항목의 선택을 풀고 떠남을 알린 뒤, 새 항목을 활성화해 화면에 띄운다.
    partial void OnSelectedNavItemChanged(NavItem value)
    {
        if (value is null)
        {
            return;
        }

        // Reselecting the current item skips the leave hook, but it still sets the view and calls
        // OnNavigatedTo again, which for example refreshes the log view.
        if (!ReferenceEquals(_activeNavItem, value))
        {
            if (_activeNavItem is not null)
            {
                _activeNavItem.IsSelected = false;
                _activeNavItem.ViewModel.OnNavigatedFrom();
            }

            _activeNavItem = value;
        }

        // IsActivated is only ever set here and never cleared, so it marks items that have been
        // shown at least once.
        value.IsActivated = true;
        if (!value.IsSelected)
        {
            value.IsSelected = true;
        }

        CurrentView = value.ViewModel;
        value.ViewModel.OnNavigatedTo();
        // Recording the key lets a StartupTab of "LastUsed" reopen this menu.
        _settings.Settings.LastMenu = value.Key;
    }
}
