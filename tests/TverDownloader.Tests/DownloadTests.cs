using TverDownloader.Helpers;
using TverDownloader.Models;
using TverDownloader.Services;

namespace TverDownloader.Tests;

public class DownloadTests
{
    [Fact]
    public async Task Download_runs_yt_dlp_parses_progress_and_is_recorded_in_history()
    {
        using var dir = new TempDir();
        using var server = new LocalServer(new() { ["clip.mp4"] = ("video/mp4", await LocalServer.MakeClipAsync(dir, dir.Log)) });
        var s = dir.Settings.Settings;
        s.DownloadFolder = dir.Sub("downloads");
        var ytDlp = new YtDlpService(dir.Settings, dir.Log);
        var ffmpeg = new FFmpegService(dir.Settings, dir.Log).ResolveExecutablePath();
        var task = new DownloadTask { Url = server.BaseUrl + "clip.mp4" };
        var seen = new List<YtDlpProgress>();

        var result = await ytDlp.RunDownloadAsync(task, s.DownloadFolder, s.FileNameTemplate, s.PreferredQuality,
            s.PreferredContainer, ffmpeg, null, s.SaveThumbnail, s.SaveSubtitles, seen.Add);

        Assert.Equal(0, result.ExitCode);
        Assert.Equal(FailureReason.None, YtDlpErrorClassifier.Classify(result.Stderr, result.ExitCode));
        Assert.Equal("clip", seen.Single(p => p.Title != null).Title);
        Assert.Contains(seen, p => p.Percent == 100 && p.TotalBytes > 0);
        var moved = seen.Last(p => p.DestinationPath != null).DestinationPath!;
        Assert.StartsWith(s.DownloadFolder, moved);
        Assert.True(File.Exists(moved));

        var history = new HistoryService(dir.File("history.json"), dir.Log);
        history.Add(new DownloadHistoryEntry { Url = task.Url, FilePath = moved, FinalStatus = DownloadStatus.Completed, StartedAt = DateTime.Now });
        var reloaded = new HistoryService(dir.File("history.json"), dir.Log);
        Assert.Equal(moved, reloaded.FindCompletedFile(task.Url));
        Assert.Equal(moved, new DownloadedFileIndex(dir.Settings, reloaded, dir.Log).Find(task.Url));
    }

    [Fact]
    public async Task Failed_downloads_are_classified_from_real_yt_dlp_errors()
    {
        using var dir = new TempDir();
        using var server = new LocalServer(new() { ["page.html"] = ("text/html", "<html><body>no video</body></html>"u8.ToArray()) });
        var ytDlp = new YtDlpService(dir.Settings, dir.Log);
        async Task<FailureReason> Run(string url)
        {
            var r = await ytDlp.RunDownloadAsync(new DownloadTask { Url = url }, dir.Sub("out"), "{title}.{ext}", "best", "mp4",
                null, null, false, false, _ => { });
            Assert.NotEqual(0, r.ExitCode);
            return YtDlpErrorClassifier.Classify(r.Stderr, r.ExitCode);
        }

        Assert.Equal(FailureReason.NotFound, await Run(server.BaseUrl + "404"));
        Assert.Equal(FailureReason.AccessDenied, await Run(server.BaseUrl + "403"));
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
        Assert.Equal(p.TotalBytes * pct / 100, p.DownloadedBytes);
    }

    [Fact]
    public void Output_lines_mark_merge_already_downloaded_and_unrelated_text()
    {
        Assert.True(YtDlpOutputParser.TryParse("[Merger] Merging formats into \"/d/a.mp4\"", out var merge));
        Assert.True(merge.IsMerging);
        Assert.Equal("/d/a.mp4", merge.DestinationPath);
        Assert.True(YtDlpOutputParser.TryParse("[download] /d/a.mp4 has already been downloaded", out var done));
        Assert.True(done.AlreadyDownloaded);
        Assert.Equal(100, done.Percent);
        Assert.False(YtDlpOutputParser.TryParse("[generic] clip: Downloading webpage", out _));
    }
}
