/*
 * Covers the weekday list view model, the episode list cache, season JSON parsing, the fallback to
 * yt-dlp for other sites, and favourites that persist. TableList stands in for the web list
 * service. It answers by URL, counts calls and can be held on a task, so tests can overlap
 * requests. Real DownloadedFileIndex, HistoryService and FavoritesService instances work over
 * files in TempDir.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using TverDownloader.Models;
using TverDownloader.Services;
using TverDownloader.ViewModels;

namespace TverDownloader.Tests;

/// <summary>An episode source answering from a table by URL, counting its calls; it answers once Hold ends.</summary>
public sealed class TableList(Func<string, EpisodeListResult> answer) : IEpisodeListService
{
    /// <summary>
    /// Counts every call, including ones that then wait on Hold or are cancelled.
    /// </summary>
    public int Calls;
    /// <summary>
    /// Completed by default, so answers come at once. A test swaps in an unfinished task to hold
    /// every new call.
    /// </summary>
    public Task Hold = Task.CompletedTask;
    public async Task<EpisodeListResult> FetchAsync(string url, bool forceRefresh = false, CancellationToken ct = default)
    {
        Calls++;
        // WaitAsync lets one caller's cancellation end its wait even while Hold is still pending.
        await Hold.WaitAsync(ct);
        return answer(url);
    }

    public static EpisodeListResult Of(params EpisodeItem[] items) => new() { Items = items.ToList() };
    public static EpisodeItem Ep(string id, string title, string series = "Show") =>
        new() { Id = id, Title = title, SeriesTitle = series, Url = "https://tver.jp/episodes/" + id };
}

public class ListTests
{
    /// <summary>
    /// A series item whose URL the table maps to its own episode list.
    /// </summary>
    private static readonly EpisodeItem Series = new() { Id = "s1", Title = "Show", IsSeries = true, Url = "https://tver.jp/series/s1" };

    [Fact]
    public async Task Weekday_loads_marks_downloaded_drills_goes_back_and_downloads_the_rest()
    {
        using var dir = new TempDir();
        var s = dir.Settings.Settings;
        s.DownloadFolder = dir.Sub("downloads");
        // Files named series, date label and title let the index match Alpha with no history
        // entry.
        File.WriteAllText(Path.Combine(s.DownloadFolder, "Show - 1月1日 - Alpha.mp4"), "");
        // Matches no web episode, so it appears only as a local-only card inside the series.
        File.WriteAllText(Path.Combine(s.DownloadFolder, "Show - 12月1日 - Old one.mp4"), "");
        s.WeekdayUrls[1] = "https://tver.jp/monday";
        s.WeekdayDramaUrls[1] = "https://tver.jp/monday-drama";
        // The series URL gives Beta, the Monday drama URL gives Drama, and every other URL gives
        // the series card, Alpha and Beta.
        var inner = new TableList(url => url == Series.Url ? TableList.Of(TableList.Ep("e2", "Beta"))
            : url == s.WeekdayDramaUrls[1] ? TableList.Of(TableList.Ep("d1", "Drama"))
            : TableList.Of(Series, TableList.Ep("e1", "Alpha"), TableList.Ep("e2", "Beta")));
        var messenger = new WeakReferenceMessenger();
        var sent = new List<object>();
        // The list itself is the recipient, so every received message is recorded in order.
        messenger.Register<EnqueueDownloadMessage>(sent, (r, m) => sent.Add(m));
        messenger.Register<BrowserNavigateMessage>(sent, (r, m) => sent.Add(m));
        var index = new DownloadedFileIndex(dir.Settings, new HistoryService(dir.File("history.json"), dir.Log), dir.Log);
        var vm = new WeekdayViewModel(1, "월요일", dir.Settings, new CachedEpisodeListService(inner, dir.Sub("cache"), dir.Log),
            new FavoritesService(dir.File("favorites.json"), dir.Log), index, messenger);

        await vm.RefreshCommand.ExecuteAsync(null);
        // The series card is never looked up, Alpha matches its file and Beta has none.
        Assert.Equal(new[] { false, true, false }, vm.Episodes.Select(e => e.IsDownloaded));
        vm.DownloadAllCommand.Execute(null);
        // Only Beta is sent; the series card and the already-downloaded Alpha are left out.
        Assert.Equal("https://tver.jp/episodes/e2", Assert.IsType<EnqueueDownloadMessage>(Assert.Single(sent)).Url);

        // The first card is the series, and drilling replaces the list with its episodes.
        await vm.Episodes[0].DrillCommand.ExecuteAsync(null);
        Assert.True(vm.CanGoBack);
        // Inside the series, the web episode is joined by both local files of the same show.
        Assert.Equal(new[] { "Beta", "Old one", "Alpha" }, vm.Episodes.Select(e => e.Title));
        Assert.True(vm.Episodes[1].IsLocalOnly);
        await vm.GoBackCommand.ExecuteAsync(null);
        Assert.False(vm.CanGoBack);
        // Going back restores the three Monday cards.
        Assert.Equal(3, vm.Episodes.Count);

        vm.OpenSourceInBrowserCommand.Execute(null);
        // The source URL of the open page, Monday's list, is sent as the last message.
        Assert.Equal("https://tver.jp/monday", Assert.IsType<BrowserNavigateMessage>(sent[^1]).Url);

        // Switching to drama while the grid is still loading shows the drama page.
        var hold = new TaskCompletionSource();
        inner.Hold = hold.Task;
        var refresh = vm.RefreshCommand.ExecuteAsync(null);
        // Starts the drama page while the Monday refresh is still held.
        var drama = vm.ShowDramaCommand.ExecuteAsync(null);
        hold.SetResult();
        await Task.WhenAll(refresh, drama);
        // After both finish, only the later request's list is shown.
        Assert.Equal(new[] { "Drama" }, vm.Episodes.Select(e => e.Title));
    }

    [Fact]
    public async Task Weekday_cards_follow_a_finished_download_from_the_cache()
    {
        using var dir = new TempDir();
        var folder = dir.Settings.Settings.DownloadFolder = dir.Sub("downloads");
        File.WriteAllText(Path.Combine(folder, "Show - Beta.mp4"), "");
        var inner = new TableList(_ => TableList.Of(TableList.Ep("e1", "Alpha"), TableList.Ep("e2", "Beta")));
        var history = new HistoryService(dir.File("history.json"), dir.Log);
        var vm = new WeekdayViewModel(1, "월요일", dir.Settings, new CachedEpisodeListService(inner, dir.Sub("cache"), dir.Log),
            new FavoritesService(dir.File("favorites.json"), dir.Log), new DownloadedFileIndex(dir.Settings, history, dir.Log), new WeakReferenceMessenger());
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(new[] { false, true }, vm.Episodes.Select(e => e.IsDownloaded));

        // e1 finishes: its file is saved and its history entry written, as a download ends.
        var file = Path.Combine(folder, "Show - 1.mp4");
        File.WriteAllText(file, "");
        history.Add(new DownloadHistoryEntry { Url = vm.Episodes[0].Url, FilePath = file, FinalStatus = DownloadStatus.Completed });
        // Polls for up to 60 × 50 ms = 3 s.
        for (var i = 0; i < 60 && !vm.Episodes[0].IsDownloaded; i++) await Task.Delay(50);

        Assert.True(vm.Episodes[0].IsDownloaded);
        // One call proves the card updated without a new fetch.
        Assert.Equal(1, inner.Calls);
    }

    [Fact]
    public async Task Cache_serves_fresh_copies_refetches_on_force_or_expiry_and_keeps_no_errors()
    {
        using var dir = new TempDir();
        var fail = false;
        var inner = new TableList(_ => fail ? new EpisodeListResult { Error = "down" } : TableList.Of(TableList.Ep("e1", "Alpha")));
        var cache = new CachedEpisodeListService(inner, dir.Sub("cache"), dir.Log);
        const string url = "https://tver.jp/series/s1";

        await cache.FetchAsync(url);
        await cache.FetchAsync(url);
        // A new service over the same cache folder also answers without a call.
        await new CachedEpisodeListService(inner, dir.File("cache"), dir.Log).FetchAsync(url);
        Assert.Equal(1, inner.Calls);
        await cache.FetchAsync(url, forceRefresh: true);
        Assert.Equal(2, inner.Calls);

        fail = true;
        // The forced call fails (call 3), but the earlier cached copy is returned as a success.
        var stale = await cache.FetchAsync(url, forceRefresh: true);
        Assert.True(stale.Success);
        var empty = new CachedEpisodeListService(inner, dir.Sub("other"), dir.Log);
        Assert.False((await empty.FetchAsync(url)).Success);
        // With nothing cached, both failures reach the source (calls 4 and 5), so errors are not
        // kept.
        Assert.False((await empty.FetchAsync(url)).Success);
        Assert.Equal(5, inner.Calls);

        fail = false;
        // MaxAge is static, so it is restored in finally; the zero age makes the cached copy
        // expired.
        CachedEpisodeListService.MaxAge = TimeSpan.Zero;
        try { await cache.FetchAsync(url); }
        finally { CachedEpisodeListService.MaxAge = TimeSpan.FromHours(6); }
        Assert.Equal(6, inner.Calls);

        // Two callers share one fetch: the one that gives up leaves the other its list.
        var hold = new TaskCompletionSource();
        inner.Hold = hold.Task;
        using var quit = new CancellationTokenSource();
        var first = cache.FetchAsync("https://tver.jp/series/s2", ct: quit.Token);
        var second = cache.FetchAsync("https://tver.jp/series/s2");
        // Cancels the first caller while the shared fetch is still held.
        quit.Cancel();
        hold.SetResult();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);
        Assert.True((await second).Success);
        // Only one call was made for both callers of s2.
        Assert.Equal(7, inner.Calls);
    }

    [Fact]
    public void Season_json_gives_episodes_and_live_items_and_skips_others()
    {
        using var doc = JsonDocument.Parse("""
            {"result":{"contents":[
              {"type":"episode","content":{"id":"ep1","title":" First ","seriesTitle":"Show","thumbnailPath":"/images/ep1.jpg",
                "broadcastDateLabel":"1月1日(月)放送分","isEndingSoon":true,"duration":1440}},
              {"type":"episode","content":{"id":"ep2","title":"Gone","isAvailable":false}},
              {"type":"live","content":{"id":"lv1","title":"Now"}},
              {"type":"series","content":{"id":"s1","title":"Other"}},
              {"type":"episode","content":{"id":"ep3"}}]}}
            """);
        var items = TVerListService.ParseSeasonEpisodes(doc.RootElement);

        // The series entry and ep3, which has no title, are skipped.
        Assert.Equal(new[] { "ep1", "ep2", "lv1" }, items.Select(i => i.Id));
        var first = items[0];
        // The title is trimmed, the URL is built from the id and the thumbnail path gets the
        // static host.
        Assert.Equal(("First", "https://tver.jp/episodes/ep1", "https://statics.tver.jp/images/ep1.jpg", "1月1日(月)放送分"),
            (first.Title, first.Url, first.Thumbnail, first.Label));
        // An item with no isAvailable field counts as available.
        Assert.True(first.IsEndingSoon && first.IsAvailable);
        Assert.False(items[1].IsAvailable);
        Assert.True(items[2].IsLive);
        Assert.Equal("https://tver.jp/live/lv1", items[2].Url);
        // Live items get a live URL and a fixed label.
        Assert.Equal("ライブ", items[2].Label);
    }

    [Fact]
    public async Task Non_tver_lists_fall_back_to_yt_dlp()
    {
        using var dir = new TempDir();
        using var server = new LocalServer(new()
        {
            ["list.html"] = ("text/html", "<html><head><title>Monday</title></head><body><video src=\"/a.mp4\"></video><video src=\"/b.mp4\"></video></body></html>"u8.ToArray()),
        });
        var list = new TVerListService(new YtDlpService(dir.Settings, dir.Log), dir.Log);

        var result = await list.FetchAsync(server.BaseUrl + "list.html");

        Assert.True(result.Success, result.Error);
        Assert.Equal("Monday", result.PageTitle);
        // Relative video sources become absolute URLs on the server.
        Assert.Equal(new[] { server.BaseUrl + "a.mp4", server.BaseUrl + "b.mp4" }, result.Items.Select(i => i.Url));
    }

    [Fact]
    public void Favourite_toggles_from_a_card_persist_and_reload()
    {
        using var dir = new TempDir();
        var favorites = new FavoritesService(dir.File("favorites.json"), dir.Log);
        // The card is built with only a favourites service, so its other options take their
        // defaults.
        var card = new EpisodeCardViewModel(TableList.Ep("e1", "Alpha"), new WeakReferenceMessenger(), favorites: favorites);

        card.ToggleFavoriteCommand.Execute(null);
        Assert.True(card.IsFavorite);
        // A new service reads the favourites file, showing the toggle was saved.
        var reloaded = new FavoritesService(dir.File("favorites.json"), dir.Log);
        Assert.Equal("Alpha", Assert.Single(reloaded.Items).Title);
        // A card over the reloaded service starts as favourite from its URL alone.
        Assert.True(new EpisodeCardViewModel(TableList.Ep("e1", "Alpha"), new WeakReferenceMessenger(), favorites: reloaded).IsFavorite);

        card.ToggleFavoriteCommand.Execute(null);
        Assert.False(card.IsFavorite);
        // The second toggle removes the item from the file.
        Assert.Empty(new FavoritesService(dir.File("favorites.json"), dir.Log).Items);
    }
}
