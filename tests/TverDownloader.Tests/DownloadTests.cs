/*
 * Runs the app's download pipeline against clips served by LocalServer in a temporary folder. Each
 * test wires DownloadService, YtDlpService, FFmpegService and HistoryService to files inside
 * TempDir. The tests then poll task status until the run ends and assert the final status, the
 * file name, and what a fresh HistoryService reads back from disk. The last tests call the yt-dlp
 * error classifier and output parser directly on real stderr and sample lines.
 */
using TverDownloader.Helpers;
using TverDownloader.Models;
using TverDownloader.Services;

namespace TverDownloader.Tests;

public class DownloadTests
{
    [Fact]
    public async Task Queued_download_ends_completed_under_its_renamed_file_and_a_late_report_keeps_it_so()
    {
        using var dir = new TempDir();
        using var server = new LocalServer(new() { ["c.mp4"] = ("video/mp4", await LocalServer.MakeClipAsync(dir, dir.Log)) });
        // The chained assignment sets the download folder in settings and keeps the path for the
        // asserts.
        var folder = dir.Settings.Settings.DownloadFolder = dir.Sub("downloads");
        var ytDlp = new KeptProgress(new YtDlpService(dir.Settings, dir.Log));
        var history = new HistoryService(dir.File("history.json"), dir.Log);
        var service = new DownloadService(ytDlp, new FFmpegService(dir.Settings, dir.Log), dir.Settings, history, dir.Log, dir.File("queue.json"));

        // As an episode card sends it: title and series known before yt-dlp reports its own.
        var task = (await service.EnqueueAsync(server.BaseUrl + "c.mp4", null, "Episode Three", null, "My Show"))!;
        // Polls for up to 600 × 100 ms = 60 s. It relies on enum order: a status below Paused is
        // treated as unfinished.
        for (var i = 0; i < 600 && (task.IsActive || task.Status < DownloadStatus.Paused); i++) await Task.Delay(100);
        // Waits a further 400 ms before asserting, so work that follows the status change has time
        // to run.
        await Task.Delay(400);

        // Exactly one file must be left in the download folder.
        var file = Assert.Single(Directory.GetFiles(folder));
        Assert.StartsWith("My Show - ", Path.GetFileName(file));
        Assert.Equal(DownloadStatus.Completed, task.Status);
        Assert.Equal(file, task.FilePath);
        // yt-dlp's own output was parsed: its title reached the task, and the size came with 100%.
        Assert.Equal("c", task.Title);
        Assert.Contains(ytDlp.Seen, p => p.Percent == 100 && p.TotalBytes > 0);
        // Thumbnail conversion runs before the transfer and is not taken for post-processing.
        Assert.DoesNotContain(ytDlp.Seen.TakeWhile(p => p.Percent != 100), p => p.IsPostProcessing || p.IsMerging);
        // A new HistoryService reads the history file, so this checks what was written to disk.
        Assert.Equal(file, new HistoryService(dir.File("history.json"), dir.Log).FindCompletedFile(task.Url));

        // A post-processing report that is applied only after the run has ended changes nothing.
        var late = ytDlp.Seen.Last(p => p.IsPostProcessing && p.DestinationPath != null);
        // The late report names a different path from the final file, so applying it would be
        // visible if it took effect.
        Assert.NotEqual(file, late.DestinationPath);
        // Replays the report through the callback kept from the run, after the task has completed.
        ytDlp.Progress!(late);
        Assert.Equal(DownloadStatus.Completed, task.Status);
        Assert.Equal(file, task.FilePath);
    }

    [Fact]
    public async Task Cancel_of_a_download_once_paused_in_the_queue_ends_cancelled_in_history()
    {
        using var dir = new TempDir();
        var clip = await LocalServer.MakeClipAsync(dir, dir.Log);
        // A 300 ms Pace and one download slot keep a.mp4 running, so b.mp4 waits in the queue.
        using var server = new LocalServer(new() { ["a.mp4"] = ("video/mp4", clip), ["b.mp4"] = ("video/mp4", clip) }) { Pace = TimeSpan.FromMilliseconds(300) };
        dir.Settings.Settings.DownloadFolder = dir.Sub("downloads");
        dir.Settings.Settings.MaxConcurrentDownloads = 1;
        var history = new HistoryService(dir.File("history.json"), dir.Log);
        var service = new DownloadService(new YtDlpService(dir.Settings, dir.Log), new FFmpegService(dir.Settings, dir.Log),
            dir.Settings, history, dir.Log, dir.File("queue.json"));
        // Polls for up to 300 × 50 ms = 15 s and returns quietly on timeout, leaving the asserts
        // to fail.
        async Task Until(Func<bool> done) { for (var i = 0; i < 300 && !done(); i++) await Task.Delay(50); }

        var q1 = (await service.EnqueueAsync(server.BaseUrl + "a.mp4"))!;
        var q2 = (await service.EnqueueAsync(server.BaseUrl + "b.mp4"))!;
        // Pauses and resumes q2 while it is still queued, then cancels q1 so q2 gets the only
        // slot.
        service.Pause(q2);
        Assert.Equal(DownloadStatus.Paused, q2.Status);
        service.Resume(q2);
        service.Cancel(q1);
        await Until(() => q2.Status == DownloadStatus.Downloading);
        service.Cancel(q2);
        await Until(() => !q2.IsActive);

        Assert.Equal(DownloadStatus.Cancelled, q2.Status);
        Assert.Equal(FailureReason.Cancelled, q2.FailureReason);
        // The history is reloaded from its file to check the persisted final status.
        Assert.Contains(new HistoryService(dir.File("history.json"), dir.Log).Entries,
            e => e.Url == q2.Url && e.FinalStatus == DownloadStatus.Cancelled);
    }

    [Fact]
    public async Task History_keeps_the_final_state_of_runs_whose_changes_wait_for_the_UI_thread()
    {
        using var dir = new TempDir();
        using var server = new LocalServer(new() { ["c.mp4"] = ("video/mp4", await LocalServer.MakeClipAsync(dir, dir.Log)) });
        dir.Settings.Settings.DownloadFolder = dir.Sub("downloads");
        var history = new HistoryService(dir.File("history.json"), dir.Log);
        var ui = new HeldUi();
        var service = ui.Build(() => new DownloadService(new YtDlpService(dir.Settings, dir.Log), new FFmpegService(dir.Settings, dir.Log),
            dir.Settings, history, dir.Log, dir.File("queue.json")));

        await service.EnqueueAsync(server.BaseUrl + "c.mp4");
        await service.EnqueueAsync(server.BaseUrl + "404");
        // Pumps the held UI work on every 100 ms poll, for up to 60 s, until both runs have a
        // history entry.
        for (var i = 0; i < 600 && history.Entries.Count < 2; i++) { ui.Pump(); await Task.Delay(100); }

        // OrderBy on a bool puts false first, so the 404 entry sorts second.
        Assert.Equal(new[] { (DownloadStatus.Completed, FailureReason.None), (DownloadStatus.Failed, FailureReason.NotFound) },
            history.Entries.OrderBy(e => e.Url.EndsWith("404")).Select(e => (e.FinalStatus, e.FailureReason)));
    }

    /// <summary>The app's yt-dlp service, keeping the progress callback and the reports it was given.</summary>
    private sealed class KeptProgress(IYtDlpService inner) : IYtDlpService
    {
        /// <summary>
        /// Holds the latest progress callback so a test can call it after the run has finished.
        /// </summary>
        public Action<YtDlpProgress>? Progress;
        public readonly List<YtDlpProgress> Seen = new();
        public string? ResolveExecutablePath() => inner.ResolveExecutablePath();
        public Task<string?> GetVersionAsync(string? exePath = null, CancellationToken ct = default) => inner.GetVersionAsync(exePath, ct);
        public Task<VideoInfo?> GetVideoInfoAsync(string url, string? cookieArg, CancellationToken ct = default) => inner.GetVideoInfoAsync(url, cookieArg, ct);
        public Task<EpisodeListResult> FetchEpisodeListAsync(string url, CancellationToken ct = default) => inner.FetchEpisodeListAsync(url, ct);

        public Task<ProcessResult> RunDownloadAsync(DownloadTask task, string outputFolder, string fileNameTemplate, string quality,
            string container, string? ffmpegPath, string? cookieArg, bool saveThumbnail, bool saveSubtitles,
            Action<YtDlpProgress> onProgress, CancellationToken ct = default)
        {
            Progress = onProgress;
            // Records each report before forwarding it to the service's own callback.
            return inner.RunDownloadAsync(task, outputFolder, fileNameTemplate, quality, container, ffmpegPath, cookieArg,
                saveThumbnail, saveSubtitles, p => { Seen.Add(p); onProgress(p); }, ct);
        }
    }

    [Fact]
    public async Task Failed_downloads_are_classified_from_real_yt_dlp_errors()
    {
        using var dir = new TempDir();
        using var server = new LocalServer(new() { ["page.html"] = ("text/html", "<html><body>no video</body></html>"u8.ToArray()) });
        var ytDlp = new YtDlpService(dir.Settings, dir.Log);
        async Task<FailureReason> Run(string url)
        {
            // Runs with the best format into mp4, no ffmpeg path and no cookies, and without
            // thumbnail or subtitle saving.
            var r = await ytDlp.RunDownloadAsync(new DownloadTask { Url = url }, dir.Sub("out"), "{title}.{ext}", "best", "mp4",
                null, null, false, false, _ => { });
            // Every case must fail, so the classifier always sees an error exit.
            Assert.NotEqual(0, r.ExitCode);
            return YtDlpErrorClassifier.Classify(r.Stderr, r.ExitCode);
        }

        Assert.Equal(FailureReason.NotFound, await Run(server.BaseUrl + "404"));
        Assert.Equal(FailureReason.AccessDenied, await Run(server.BaseUrl + "403"));
        // A page with no video is expected to be classed as an unsupported URL.
        Assert.Equal(FailureReason.UnsupportedUrl, await Run(server.BaseUrl + "page.html"));
    }

    [Theory]
    [InlineData("[download]  45.2% of    1.89GiB at    3.46MiB/s ETA 04:48", 45.2, 288.0)]
    [InlineData("[download]  11.7% of   25.62KiB at  Unknown B/s ETA Unknown", 11.7, null)]
    public void Progress_lines_give_percent_size_and_eta(string line, double pct, double? eta)
    {
        Assert.True(YtDlpOutputParser.TryParse(line, out var p));
        Assert.Equal(pct, p.Percent);
        Assert.True(p.TotalBytes > 0);
        Assert.Equal(eta, p.EtaSeconds);
        Assert.Equal(eta != null, p.SpeedBytesPerSec > 0);
        // Downloaded bytes come from the total and the percent, for example 1.89 GiB × 45.2 / 100.
        Assert.Equal(p.TotalBytes * pct / 100, p.DownloadedBytes);
    }

    [Fact]
    public void Output_lines_mark_merge_already_downloaded_and_unrelated_text()
    {
        Assert.True(YtDlpOutputParser.TryParse("[Merger] Merging formats into \"/d/a.mp4\"", out var merge));
        Assert.True(merge.IsMerging);
        // The quotes around the merge target are stripped.
        Assert.Equal("/d/a.mp4", merge.DestinationPath);
        Assert.True(YtDlpOutputParser.TryParse("[download] /d/a.mp4 has already been downloaded", out var done));
        Assert.True(done.AlreadyDownloaded);
        // An already-downloaded line counts as 100%.
        Assert.Equal(100, done.Percent);
        // Extractor chatter is rejected.
        Assert.False(YtDlpOutputParser.TryParse("[generic] clip: Downloading webpage", out _));
    }
}
