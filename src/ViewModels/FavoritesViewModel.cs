/*
 * Shows the user's favorite TVer series and episodes as cards, adds new ones from a typed URL,
 * opens a detail view for one favorite, and queues downloads for all of them. The card list is
 * rebuilt whenever the favorites service or the downloaded-file index raises Changed, and each
 * time the view is navigated to. Cards are built on a pool thread and applied on the UI thread. A
 * generation counter makes sure only the newest rebuild is applied. The detail view is tracked by
 * _detailSource, DetailCard, DetailItems and HasDetail: OpenDetailAsync fills them and GoBack
 * clears them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TverDownloader.Models;
using TverDownloader.Services;
using TverDownloader.Helpers;
using CommunityToolkit.Mvvm.Messaging;

namespace TverDownloader.ViewModels;

public partial class FavoritesViewModel : ViewModelBase
{
    private readonly IFavoritesService _favorites;
    private readonly IEpisodeListService _listService;
    private readonly IDownloadedFileIndex _downloaded;
    private readonly IMessenger _messenger;

    [ObservableProperty] public partial ObservableCollection<EpisodeCardViewModel> Episodes { get; set; } = new();
    [ObservableProperty] public partial ObservableCollection<EpisodeCardViewModel> DetailItems { get; set; } = new();
    [ObservableProperty] public partial string StatusText { get; set; } = "";
    [ObservableProperty] public partial string NewUrl { get; set; } = "";

    [ObservableProperty] public partial string DetailTitle { get; set; } = "";
    /// <summary>일반(단일) URL을 해석했을 때의 상세 카드 — 에피소드 목록 화면과 같은 카드.</summary>
    [ObservableProperty] public partial EpisodeCardViewModel? DetailCard { get; set; }
    /// <summary>상세(단일 에피소드/시리즈) 표시 중 여부.</summary>
    [ObservableProperty] public partial bool HasDetail { get; set; }
    /// <summary>상세 화면에서 "돌아가기" — 목록으로 돌아간다.</summary>
    [RelayCommand]
    private void GoBack()
    {
        // Clearing _detailSource is what stops OnNavigatedTo from reopening the detail view later.
        _detailSource = null; HasDetail = false; DetailCard = null; DetailItems.Clear(); DetailTitle = "";
    }
    /// <summary>상세 화면을 연 원본 항목 — 화면에 돌아올 때 상세도 새로고침한다.</summary>
    private EpisodeItem? _detailSource;

    public FavoritesViewModel(IFavoritesService favorites, IEpisodeListService listService, IDownloadedFileIndex downloaded, IMessenger messenger)
    {
        _favorites = favorites; _listService = listService; _downloaded = downloaded; _messenger = messenger;
        _favorites.Changed += (_, _) => Rebuild();
        // The index raises Changed on a pool thread, so the rebuild is started on the UI thread.
        _downloaded.Changed += (_, _) => AppInvoke(Rebuild);
        // With no WPF Application (for example in tests), this first build runs synchronously
        // through RebuildCore.
        Rebuild();
    }

    public override void OnNavigatedTo()
    {
        Rebuild();
        // 상세 화면이 열린 채 목록으로 돌아오면 "이미 다운로드함"을 새로고침한다.
        if (_detailSource != null) _ = OpenDetailAsync(_detailSource);
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        var url = NewUrl.Trim();
        if (url.Length == 0) { StatusText = Strings.Get("URL을 입력하세요."); return; }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.Host.Equals("tver.jp", StringComparison.OrdinalIgnoreCase)
            || (!uri.AbsolutePath.StartsWith("/series/") && !uri.AbsolutePath.StartsWith("/episodes/")))
        { StatusText = Strings.Get("TVer 에피소드/시리즈 주소를 입력하세요. ") + Strings.Get("(예: https://tver.jp/series/srxjstc489)"); return; }
        url = uri.GetLeftPart(UriPartial.Path);
        if (_favorites.IsFavorite(url)) { StatusText = Strings.Get("이미 즐겨찾기에 있습니다."); return; }

        var isSeries = url.Contains("/series/");
        StatusText = Strings.Get("정보를 가져오는 중...");
        var r = await _listService.FetchAsync(url);
        // Only an item with a non-blank title supplies the fallback title, thumbnail and label.
        var first = r.Items.FirstOrDefault(i => !string.IsNullOrWhiteSpace(i.Title));

        EpisodeItem fav;
        string status;
        if (r.Success)
        {
            // A series favorite is keyed by its URL, and an episode by the fetched item's Id. The
            // title prefers the page title for a series and the item title for an episode, with
            // the URL as the last fallback in both cases.
            fav = new EpisodeItem
            {
                Id = isSeries ? url : (first?.Id ?? url),
                Title = isSeries ? (r.PageTitle ?? first?.SeriesTitle ?? first?.Title ?? url) : (first?.Title ?? r.PageTitle ?? url),
                Url = url,
                IsSeries = isSeries,
                SeriesTitle = first?.SeriesTitle,
                Thumbnail = first?.Thumbnail,
                Label = first?.Label,
            };
            status = Strings.Get("추가했습니다.");
        }
        else
        {
            // 시리즈 정보 조회 실패도 추가는 한다(서버 일시 오류 등).
            fav = new EpisodeItem { Id = url, Title = url, Url = url, IsSeries = isSeries };
            status = Strings.F("추가했지만 정보를 가져오지 못했습니다: {0}", r.Error);
        }

        // Toggle is used to add here, relying on the IsFavorite check made before the fetch.
        _favorites.Toggle(fav);
        NewUrl = "";
        StatusText = status;
    }

    private void Rebuild()
    {
        if (System.Windows.Application.Current is null) { RebuildCore(); return; }
        _ = RebuildAsync();
    }

    private int _rebuildGeneration;

    private async Task RebuildAsync()
    {
        // Only the newest rebuild applies its cards and clears IsBusy; an older one that ends later is dropped.
        var gen = ++_rebuildGeneration;
        IsBusy = true;
        try
        {
            // The favorites are copied to a list on the calling thread before the card building
            // moves to the pool.
            var favs = _favorites.Items.ToList();
            var cards = await Task.Run(() => favs.Select(BuildCard).ToList());
            if (gen != _rebuildGeneration) return;
            // The generation is checked before marshalling, not inside the delegate.
            AppInvoke(() => { ApplyCards(cards); IsBusy = false; });
        }
        catch { if (gen == _rebuildGeneration) IsBusy = false; }
    }

    /// <summary>즐겨찾기 하나를 카드 ViewModel로. (다운로드 색 표시 — 로컬 파일 조회는 백그라운드에서 불린다.)</summary>
    private EpisodeCardViewModel BuildCard(FavoriteItem f)
        => new(new EpisodeItem { Id = f.Id, Title = f.Title, Url = f.Url, SeriesTitle = f.SeriesTitle, Thumbnail = f.Thumbnail, Label = f.Label, IsSeries = f.IsSeries || f.Url.Contains("/series/") },
            _messenger, OpenDetailAsync, _favorites, isFavorite: true, showPlay: false, _downloaded);

    /// <summary>테스트용 동기 경로 — Application 없이도 돌도록 인라인으로 채운다.</summary>
    private void RebuildCore()
        => ApplyCards(_favorites.Items.Select(BuildCard).ToList());

    private void ApplyCards(List<EpisodeCardViewModel> cards)
    {
        // The whole collection is replaced instead of being edited in place, so bindings are
        // notified through the property setter.
        Episodes = new ObservableCollection<EpisodeCardViewModel>(cards);
        StatusText = Episodes.Count == 0 ? Strings.Get("즐겨찾기한 에피소드가 없습니다. 목록 카드의 ☆ 버튼으로 추가하세요.") : Strings.F("{0}개", Episodes.Count);
    }

    private async Task OpenDetailAsync(EpisodeItem item)
    {
        _detailSource = item;
        StatusText = Strings.Get("불러오는 중...");
        var r = await _listService.FetchAsync(item.Url);
        // Items with blank titles are dropped before both the single-card check and the list view.
        var items = r.Items.Where(i => !string.IsNullOrWhiteSpace(i.Title)).ToList();
        var isSeriesUrl = item.Url.Contains("/series/", StringComparison.OrdinalIgnoreCase);

        // A series URL that returns no titled items still goes on to an empty episode list, which
        // may then be filled with local-file cards. An episode URL with no titled items fails
        // instead.
        if (!r.Success || (items.Count == 0 && !isSeriesUrl))
        { StatusText = Strings.F("불러오기 실패: {0}", r.Error ?? Strings.Get("에피소드를 찾을 수 없습니다.")); return; }

        // 일반(단일) 에피소드 URL — 에피소드 목록 화면과 같은 카드로 보여준다.
        // (시리즈 URL은 에피소드가 하나뿐이어도 회차 목록으로 보여준다.)
        if (!isSeriesUrl && items.Count == 1 && !items[0].IsSeries)
        {
            // The single-episode card gets a play button, no open-detail callback, and isFavorite
            // false.
            DetailCard = await Task.Run(() => new EpisodeCardViewModel(items[0], _messenger, null, _favorites, false, showPlay: true, _downloaded));
            DetailItems.Clear();
        }
        else
        {
            // The page title, or else the favorite's title, is also the series title passed on to
            // match local files.
            var title = r.PageTitle ?? item.Title;
            var built = await Task.Run(() =>
            {
                // Each card gets OpenDetailAsync, so a series item in the list can open its own
                // detail.
                var list = items.Select(e => new EpisodeCardViewModel(e, _messenger, OpenDetailAsync, _favorites, false, false, _downloaded)).ToList();
                AppendLocalCards(list, title);
                return list;
            });
            DetailItems = new ObservableCollection<EpisodeCardViewModel>(built);
            DetailCard = null;
        }
        DetailTitle = r.PageTitle ?? item.Title;
        HasDetail = true;
        StatusText = "";
    }

    /// <summary>WPF 앱이면 디스패처(UI) 스레드에서, 아니면 즉시 실행.</summary>
    private static void AppInvoke(Action a)
    {
        var app = System.Windows.Application.Current;
        // Invoke is synchronous. When the caller is already on the UI thread, or there is no
        // Application, the action runs inline.
        if (app?.Dispatcher is { } d && !d.CheckAccess()) d.Invoke(a); else a();
    }

    /// <summary>이 폴더에서 온 다운로드 파일 중 현재 목록에 없는 것을 카드로 붙인다(예: 영구 라이브러리에서 지운 항목).
    /// 페치 타이틀과 로컬 파일 타이틀이 다를 수 있으니 경로로도 비교해 중복을 막는다.</summary>
    private void AppendLocalCards(ICollection<EpisodeCardViewModel> target, string? seriesTitle)
    {
        // The paths are collected case-insensitively. Unmatched receives this set so that files
        // already shown by a fetched card are not added twice.
        var taken = target.Where(c => c.DownloadedPath != null).Select(c => c.DownloadedPath!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Local cards get an Id of "local:" plus the path, an empty Url, no detail callback and no
        // favorites service.
        foreach (var f in _downloaded.Unmatched(seriesTitle, taken))
            target.Add(new EpisodeCardViewModel(
                new EpisodeItem { Id = "local:" + f.Path, Title = f.Title, Url = "", SeriesTitle = f.SeriesTitle ?? seriesTitle, Label = f.Label ?? Strings.Get("로컬 파일"), Thumbnail = f.Thumbnail, IsAvailable = true },
                _messenger, null, null, false, false, _downloaded, f.Path));
    }

    /// <summary>이 에피소드가 다운로드 폴더에 있는지.</summary>
    private bool IsDownloaded(EpisodeItem item) => !item.IsSeries && _downloaded.Find(item.Url, item.Title, item.SeriesTitle) != null;

    /// <summary>즐겨찾기 시리즈들의 모든 에피소드를 일괄 추가(이미 다운로드된 건 건너뜀).</summary>
    [RelayCommand]
    private async Task DownloadAll()
    {
        StatusText = Strings.Get("에피소드 목록을 확인하는 중...");
        var urls = new List<string>();
        var skipped = 0;
        var errors = 0;
        // Favorites are fetched one at a time. A failed fetch only increments errors.
        foreach (var f in _favorites.Items)
        {
            var r = await _listService.FetchAsync(f.Url);
            if (!r.Success) { errors++; continue; }
            // Series entries, unavailable items and items with blank titles are excluded.
            var eps = r.Items.Where(i => !i.IsSeries && i.IsAvailable && !string.IsNullOrWhiteSpace(i.Title)).ToList();
            // Fallback: if nothing passed the filter but the first item is an available non-series
            // entry, for example a single episode with a blank title, that item is queued alone.
            if (eps.Count == 0 && r.Items.Count > 0 && !r.Items[0].IsSeries && r.Items[0].IsAvailable)
                eps = new List<EpisodeItem> { r.Items[0] };
            foreach (var e in eps)
            {
                // Episodes already in the download folder are skipped, as are URLs already queued
                // from an earlier favorite in this run. The second case is counted as skipped too.
                if (IsDownloaded(e) || urls.Contains(e.Url)) { skipped++; continue; }
                urls.Add(e.Url);
                // One enqueue message is sent per episode. The urls list is used only to remove
                // duplicates and to count.
                _messenger.Send(new EnqueueDownloadMessage(e.Url, e.Thumbnail, e.Title, e.Label, e.SeriesTitle));
            }
        }
        // Example: 3 queued, 2 skipped and 1 fetch error give the queued message, then the skipped
        // note, then the failure note. When nothing is queued, the error count is not shown.
        StatusText = urls.Count == 0
            ? (skipped > 0 ? Strings.F("이미 다운로드된 {0}개를 제외하면 추가할 에피소드가 없습니다.", skipped) : Strings.Get("다운로드할 에피소드가 없습니다."))
            : Strings.F("{0}개를 대기열에 추가했습니다.", urls.Count) + (skipped > 0 ? Strings.F(" (이미 다운로드된 {0}개 제외)", skipped) : "")
                + (errors > 0 ? Strings.F(" — {0}개 목록 조회 실패", errors) : "");
    }
}
