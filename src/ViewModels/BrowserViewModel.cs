/*
 * View model behind an embedded browser page: it forwards navigation to a view-supplied host,
 * mirrors the state that host reports back, and can send the current page to the download queue or
 * store it as a weekday URL in settings. Navigation requested by messenger goes straight to the
 * host when one is attached; otherwise it is parked in PendingNavigationUrl. Every typed or
 * current URL passes through NormalizeUrl first, so invalid input only sets a status message.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using TverDownloader.Helpers;
using TverDownloader.Services;

namespace TverDownloader.ViewModels;

public partial class BrowserViewModel : ViewModelBase, IRecipient<BrowserNavigateMessage>
{
    private readonly IBrowserService _browser;
    private readonly ISettingsService _settings;
    private readonly IMessenger _messenger;

    [ObservableProperty] private string _currentUrl = "";
    [ObservableProperty] private string _addressText;
    [ObservableProperty] private bool _canGoBack;
    [ObservableProperty] private bool _canGoForward;
    [ObservableProperty] private bool _isVideoPage;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _pageTitle = "";

    /// <summary>
    /// Stays null until the view attaches a host; the back, forward, reload, home and navigate
    /// commands then do nothing.
    /// </summary>
    public IBrowserHost? Host { get; set; }

    /// <summary>
    /// Keeps only the latest URL received without a host, so an earlier pending request is
    /// overwritten.
    /// </summary>
    public string? PendingNavigationUrl { get; set; }

    public string UserDataFolder => _settings.Settings.WebViewUserDataFolder;
    public string HomeUrl => _browser.HomeUrl;

    public BrowserViewModel(IBrowserService browser, ISettingsService settings, IMessenger messenger)
    {
        _browser = browser;
        _settings = settings;
        _messenger = messenger;

        _addressText = browser.HomeUrl;

        messenger.Register<BrowserNavigateMessage>(this);
    }

    public void Receive(BrowserNavigateMessage message)
    {
        // Empty or unparseable URLs are dropped without any status message.
        var url = NormalizeUrl(message.Url);
        if (url == null) return;

        if (Host != null)
            Host.Navigate(url);
        else
            PendingNavigationUrl = url;
    }

    public void UpdateNavigationState(string url, bool canGoBack, bool canGoForward, string title)
    {
        CurrentUrl = url;
        // Overwrites whatever the user had typed with the URL the host actually reached; a null
        // title becomes an empty string.
        AddressText = url;
        CanGoBack = canGoBack;
        CanGoForward = canGoForward;
        PageTitle = title ?? "";
        IsVideoPage = _browser.IsVideoPage(url);
        StatusText = IsVideoPage ? Helpers.Strings.Get("영상 페이지가 감지되었습니다.") : "";
    }

    [RelayCommand]
    private void GoBack() => Host?.GoBack();

    [RelayCommand]
    private void GoForward() => Host?.GoForward();

    [RelayCommand]
    private void Reload() => Host?.Reload();

    [RelayCommand]
    private void GoHome() => Host?.Navigate(_browser.HomeUrl);

    [RelayCommand]
    private void Navigate()
    {
        var url = NormalizeUrl(AddressText);
        if (url == null)
        {
            StatusText = Helpers.Strings.Get("주소가 올바르지 않습니다.");
            return;
        }
        Host?.Navigate(url);
    }

    public void NotifyAddressCopied()
    {
        StatusText = Helpers.Strings.Get("주소를 클립보드에 복사했습니다.");
    }

    [RelayCommand]
    private void SendToDownload()
    {
        var url = NormalizeUrl(CurrentUrl);
        if (url == null)
        {
            StatusText = Helpers.Strings.Get("보낼 URL이 올바르지 않습니다.");
            return;
        }
        // Only the URL is filled in, and the view is switched to the Downloads page after the item
        // is queued.
        _messenger.Send(new EnqueueDownloadMessage(url, null, null, null, null));
        _messenger.Send(new NavigateMessage("Downloads"));
    }

    [RelayCommand]
    private void SaveToWeekday(string? param)
    {
        // The parameter is a kind letter and one digit: "d3" writes to index 3 of the drama list
        // and "v0" to index 0 of the other list, provided DayNames.All is long enough.
        if (param is not { Length: 2 }) return;
        var kind = param[..1];
        if (kind is not ("v" or "d")) return;
        if (!int.TryParse(param.AsSpan(1), out var day) || day < 0 || day >= DayNames.All.Length) return;

        var url = NormalizeUrl(CurrentUrl);
        if (url == null)
        {
            StatusText = Helpers.Strings.Get("저장할 주소가 올바르지 않습니다.");
            return;
        }

        var isDrama = kind == "d";
        var list = isDrama ? _settings.Settings.WeekdayDramaUrls : _settings.Settings.WeekdayUrls;
        while (list.Count < DayNames.All.Length) list.Add("https://tver.jp/");
        list[day] = url;
        _settings.Save();
        StatusText = Helpers.Strings.F("{0} {1} 주소로 저장했습니다.", DayNames.Get(day), Helpers.Strings.Get(isDrama ? "드라마" : "버라이어티"));
    }

    private static string? NormalizeUrl(string? raw)
    {
        var url = raw?.Trim() ?? "";
        if (url.Length == 0) return null;
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "https://" + url;
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.ToString() : null;
    }
}
