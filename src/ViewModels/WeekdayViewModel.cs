using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using TverDownloader.Helpers;
using TverDownloader.Models;
using TverDownloader.Services;

namespace TverDownloader.ViewModels;

public partial class WeekdayViewModel : ViewModelBase
{
    private readonly int _dayIndex;
    private readonly ISettingsService _settings;
    private readonly IEpisodeListService _listService;
    private readonly IFavoritesService _favorites;
    private readonly IDownloadedFileIndex _downloaded;
    private readonly IMessenger _messenger;
    private readonly string _dayTitle;
    private bool _loaded;
    private int _generation;

    public string DayTitle => Strings.Get(_dayTitle);

    /// <summary>Non-null when the user has drilled into a series (or other sub-page) from the grid.</summary>
    private string? _drilledUrl;

    /// <summary>Series context of the current drill-down, kept so local downloads can still be shown.</summary>
    private string? _drilledSeriesTitle;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SourceUrl))]
    private bool _isDrama;

    /// <summary>The page this weekday tab loads, derived from the variety/drama toggle.</summary>
    public string SourceUrl
    {
        get
        {
            var list = IsDrama ? _settings.Settings.WeekdayDramaUrls : _settings.Settings.WeekdayUrls;
            // An index outside the configured list counts as blank, and blank falls back to the
            // site root.
            var url = (_dayIndex >= 0 && _dayIndex < list.Count) ? list[_dayIndex] : "";
            return string.IsNullOrWhiteSpace(url) ? "https://tver.jp/" : url.Trim();
        }
    }

    [ObservableProperty]
    private ObservableCollection<EpisodeCardViewModel> _episodes = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private string _pageTitle = "";

    [ObservableProperty]
    private string _lastUpdatedText = "";

    [ObservableProperty]
    private bool _canGoBack;

    public WeekdayViewModel(int dayIndex, string dayTitle, ISettingsService settings, IEpisodeListService listService,
        IFavoritesService favorites, IDownloadedFileIndex downloaded, IMessenger messenger)
    {
        _dayIndex = dayIndex;
        _dayTitle = dayTitle;
        _settings = settings;
        _listService = listService;
        _favorites = favorites;
        _downloaded = downloaded;
        _messenger = messenger;
        // DayTitle is re-read through Strings whenever the language changes.
        Strings.Instance.LanguageChanged += (_, _) => OnPropertyChanged(nameof(DayTitle));
        // The index raises Changed on a pool thread: a loaded page is rebuilt from the list cache
        // on the UI thread, so download marks follow finished downloads.
        _downloaded.Changed += (_, _) =>
        {
            var reload = new Action(() => { if (_loaded) _ = LoadAsync(_drilledUrl); });
            if (System.Windows.Application.Current?.Dispatcher is { } d) d.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, reload);
            else reload();
        };
    }

    partial void OnIsLoadingChanged(bool value) => IsBusy = value;

    public override void OnNavigatedTo()
    {
        if (!_loaded)
        {
            // The first visit loads the weekday grid and nothing more.
            _ = LoadAsync();
            return;
        }

        // Returning to an already loaded tab: reload the drilled-in page, if any.
        if (_drilledUrl != null)
            _ = LoadAsync(_drilledUrl, forceRefresh: true);
    }

    [RelayCommand]
    private Task Refresh() => LoadAsync(_drilledUrl, forceRefresh: true);

    [RelayCommand]
    private Task GoBack() => LoadAsync();

    [RelayCommand]
    private Task ShowVariety() => SetCategoryAsync(drama: false);

    [RelayCommand]
    private Task ShowDrama() => SetCategoryAsync(drama: true);

    private Task SetCategoryAsync(bool drama)
    {
        // Choosing the current category again does not reload.
        if (IsDrama == drama)
            return Task.CompletedTask;

        IsDrama = drama;
        // Switching category discards any drill-down and returns to the weekday grid. A load still
        // running is retired by a forced one, so the new category's page is shown.
        _drilledUrl = null;
        CanGoBack = false;
        return LoadAsync(forceRefresh: IsLoading);
    }

    [RelayCommand]
    private void DownloadAll()
    {
        // Series cards, local-only cards (which have an empty URL) and unavailable episodes are
        // never queued.
        var queued = EnqueueUndownloaded(Episodes.Where(e => !e.IsSeries && !e.IsLocalOnly && e.IsAvailable), out var skipped);
        StatusText = queued.Count == 0
            ? (skipped > 0 ? Strings.F("이미 다운로드된 {0}개를 제외하면 추가할 에피소드가 없습니다.", skipped) : Strings.Get("다운로드할 에피소드가 없습니다."))
            : (skipped > 0
                ? Strings.F("{0}개를 대기열에 추가했습니다. (이미 다운로드된 {1}개 제외)", queued.Count, skipped)
                : Strings.F("{0}개를 대기열에 추가했습니다.", queued.Count));
    }

    /// <summary>
    /// Appends local-only cards for downloaded files belonging to this series that the
    /// webpage list didn't include (e.g., episodes that aired long ago). Only downloads
    /// whose paths aren't already shown by a web card are added, so newly downloaded
    /// episodes don't double up with their web entry.
    /// </summary>
    private void AppendLocalCards(ICollection<EpisodeCardViewModel> target, string? seriesTitle)
    {
        // Paths compare case-insensitively, so a web card's file is not shown again as a local
        // card.
        var shownPaths = target.Where(c => c.DownloadedPath != null)
            .Select(c => c.DownloadedPath!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var f in _downloaded.Unmatched(seriesTitle, shownPaths))
        {
            // The "local:" prefix plus the path keeps local card ids apart from web ids and from
            // each other.
            target.Add(new EpisodeCardViewModel(new EpisodeItem
            {
                Id = "local:" + f.Path,
                Title = f.Title,
                Url = "",
                SeriesTitle = f.SeriesTitle ?? seriesTitle,
                Label = f.Label ?? Strings.Get("로컬 파일"),
                Thumbnail = f.Thumbnail,
                IsAvailable = true
            }, _messenger, downloaded: _downloaded, localPath: f.Path));
        }
    }

    /// <summary>Enqueues the given episodes, skipping already-downloaded ones. Returns queued web
    /// URLs; <paramref name="skipped"/> counts how many were skipped because already downloaded.</summary>
    internal List<string> EnqueueUndownloaded(IEnumerable<EpisodeCardViewModel> items, out int skipped)
    {
        var queued = new List<string>();
        skipped = 0;
        foreach (var item in items)
        {
            if (item.IsDownloaded)
            {
                skipped++;
                continue;
            }

            // The same URL is queued only once. Repeats are neither sent nor counted in skipped,
            // which counts only already-downloaded items.
            if (queued.Contains(item.Url))
                continue;

            queued.Add(item.Url);
            _messenger.Send(new EnqueueDownloadMessage(item.Url, item.Thumbnail, item.Title, item.Label, item.SeriesTitle));
        }

        return queued;
    }

    [RelayCommand]
    private void OpenSourceInBrowser()
    {
        _messenger.Send(new BrowserNavigateMessage(_drilledUrl ?? SourceUrl));
        _messenger.Send(new NavigateMessage("Browser"));
    }

    /// <summary>Drills from a series card into that series' episode listing in place.</summary>
    private Task DrillToSeriesAsync(EpisodeItem item)
    {
        // Falls back to the card's own title when it has no series title.
        _drilledSeriesTitle = item.SeriesTitle ?? item.Title;
        return LoadAsync(item.Url, forceRefresh: true);
    }

    private async Task LoadAsync(string? urlOverride = null, bool forceRefresh = false)
    {
        // A plain load is ignored while another is running. Forced loads always start, and the
        // generation check retires the older one.
        if (IsLoading && !forceRefresh)
            return;

        _loaded = true;
        IsLoading = true;
        StatusText = "";

        // Drill-down state is switched before the fetch, so Refresh and Back act on the requested
        // page even if this load fails.
        _drilledUrl = urlOverride;
        if (urlOverride == null)
            _drilledSeriesTitle = null;
        CanGoBack = urlOverride != null;

        // Each load takes a new generation number. After every await, a result whose generation is
        // no longer current is dropped, so a slow earlier fetch can never overwrite a newer page.
        var gen = ++_generation;
        var url = urlOverride ?? SourceUrl;
        try
        {
            var result = await _listService.FetchAsync(url, forceRefresh);
            if (gen != _generation)
                return;

            if (!result.Success)
            {
                Episodes.Clear();
                PageTitle = "";
                StatusText = Strings.F("불러오기 실패: {0}", result.Error);
                return;
            }

            PageTitle = result.PageTitle ?? "";
            // Episode detail URLs get cards without a drill callback. Only series pages (drilled
            // in but not detail) get local-file cards appended.
            var detailMode = urlOverride?.Contains("/episodes/") == true;
            var items = result.Items.Where(i => !string.IsNullOrWhiteSpace(i.Title)).ToList();
            // Series context for local downloads: the page title, else an item's series, else the drilled-in series.
            var localTitle = result.PageTitle ?? items.FirstOrDefault(i => i.SeriesTitle != null)?.SeriesTitle ?? _drilledSeriesTitle;
            // Cards are built off the UI thread into a plain list. The bound collection is then
            // replaced in one assignment rather than changed item by item.
            var target = await Task.Run(() =>
            {
                var cards = items.Select(item => new EpisodeCardViewModel(item, _messenger,
                    detailMode ? null : DrillToSeriesAsync, _favorites, isAiring: urlOverride == null, isDetail: detailMode, downloaded: _downloaded)).ToList();
                if (urlOverride != null && !detailMode) // drilled series page: also show downloaded files not in the web list
                    AppendLocalCards(cards, localTitle);
                return cards;
            });
            if (gen != _generation)
                return;

            Episodes = new ObservableCollection<EpisodeCardViewModel>(target);
            StatusText = Episodes.Count == 0 ? Strings.Get("표시할 에피소드가 없습니다.") : Strings.F("{0}개 항목", Episodes.Count);
            LastUpdatedText = result.FetchedAt is { } t ? Strings.F("업데이트 {0}", t.LocalDateTime.ToString("yyyy-MM-dd HH:mm")) : "";
        }
        catch (Exception ex)
        {
            if (gen == _generation)
                StatusText = Strings.F("불러오기 실패: {0}", ex.Message);
        }
        finally
        {
            // Only the newest load clears the flag. A superseded load finishing first must not
            // hide the indicator of the load still running.
            if (gen == _generation)
                IsLoading = false;
        }
    }
}
