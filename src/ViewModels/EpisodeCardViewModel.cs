/*
 * Wraps one EpisodeItem as a list card and exposes its data plus commands for the view. The
 * constructor settles local-only, downloaded and favourite state once, so a card does not follow
 * later changes to the download folder by itself. Download and Open only send messenger messages;
 * other receivers enqueue the download or switch to the browser. Play starts the downloaded file
 * through the shell, ToggleFavorite goes through the favourites service, and Drill hands the item
 * to a callback supplied by the owning list.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using TverDownloader.Helpers;
using TverDownloader.Models;
using TverDownloader.Services;

namespace TverDownloader.ViewModels;

/// <summary>
/// 목록 카드 하나. 다운로드·재생/열기·즐겨찾기·시리즈 들어가기 명령을 갖는다.
/// 다운로드 여부는 만들 때 한 번 조회한다(목록은 백그라운드에서 카드를 만든다).
/// </summary>
public partial class EpisodeCardViewModel : ObservableObject
{
    private readonly EpisodeItem _item;
    private readonly IMessenger _messenger;
    private readonly Func<EpisodeItem, Task>? _onDrill;
    private readonly IFavoritesService? _favorites;

    public EpisodeCardViewModel(EpisodeItem item, IMessenger messenger, Func<EpisodeItem, Task>? onDrill = null,
        IFavoritesService? favorites = null, bool isFavorite = false, bool showPlay = false,
        IDownloadedFileIndex? downloaded = null, string? localPath = null, bool isAiring = false, bool isDetail = false)
    {
        _item = item;
        _messenger = messenger;
        _onDrill = onDrill;
        _favorites = favorites;
        // A card counts as local-only exactly when a local path is passed in.
        IsLocalOnly = localPath != null;
        ShowPlay = showPlay;
        IsAiring = isAiring;
        IsDetail = isDetail;
        // A given local path wins. Otherwise series items and a missing index give null, and only
        // then is the index searched by URL, title and series title. For example, a series card
        // with an index gets null, so it never shows as downloaded.
        DownloadedPath = localPath ?? (item.IsSeries || downloaded is null ? null : downloaded.Find(item.Url, item.Title, item.SeriesTitle));
        // The backing field is set directly, so no change notification fires during construction.
        // The card is favourite if the caller says so or the service knows the URL.
        _isFavorite = isFavorite || (favorites?.IsFavorite(item.Url) ?? false);
    }

    public string Url => _item.Url;
    public string Title => _item.Title;
    public string? SeriesTitle => _item.SeriesTitle;
    public string? Label => _item.Label;
    public string? Thumbnail => _item.Thumbnail;
    /// <summary>
    /// Computed through ThumbnailCache.Resolve on every read, with no change notification of its
    /// own.
    /// </summary>
    public string? ThumbnailSource => ThumbnailCache.Resolve(Thumbnail);
    public bool IsSeries => _item.IsSeries;
    public bool IsAvailable => _item.IsAvailable;
    public bool IsEndingSoon => _item.IsEndingSoon;

    /// <summary>웹 목록에 없고 다운로드 폴더에만 있는 파일의 카드.</summary>
    public bool IsLocalOnly { get; }
    public bool ShowPlay { get; }
    /// <summary>요일 편성표(방송 중 목록)의 카드.</summary>
    public bool IsAiring { get; }
    /// <summary>단일 에피소드 상세 페이지의 카드.</summary>
    public bool IsDetail { get; }
    /// <summary>
    /// A local-only card cannot be favourited, even when a service is present.
    /// </summary>
    public bool CanFavorite => _favorites != null && !IsLocalOnly;
    public bool CanDrill => _onDrill != null;

    public string? DownloadedPath { get; }
    public bool IsDownloaded => DownloadedPath != null;

    [ObservableProperty] private bool _isFavorite;

    [RelayCommand]
    private void Download() =>
        _messenger.Send(new EnqueueDownloadMessage(Url, Thumbnail, Title, Label, SeriesTitle));

    /// <summary>다운로드한 파일을 기본 플레이어로 재생한다.</summary>
    [RelayCommand]
    private void Play()
    {
        if (DownloadedPath is null) return;
        // The shell opens the file with its associated program. Any exception is swallowed, so a
        // failed start leaves the card unchanged.
        try { Process.Start(new ProcessStartInfo(DownloadedPath) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>원본 페이지를 내장 브라우저에서 연다.</summary>
    [RelayCommand]
    private void Open()
    {
        if (string.IsNullOrEmpty(Url)) return;
        // The page address goes out before the menu switch, so the browser already has its target
        // when it is shown.
        _messenger.Send(new BrowserNavigateMessage(Url));
        _messenger.Send(new NavigateMessage("Browser"));
    }

    [RelayCommand]
    private void ToggleFavorite()
    {
        // Takes the state from Toggle's result rather than flipping locally, so the card matches
        // what the service stored.
        if (_favorites != null) IsFavorite = _favorites.Toggle(_item);
    }

    [RelayCommand]
    private Task Drill() => _onDrill?.Invoke(_item) ?? Task.CompletedTask;
}
