/*
 * Checks settings persistence, the browser view model, cookie arguments, language switching, the
 * log tail view, version comparison and tool installation. Real services run over files in
 * TempDir. A recording Host stands in for the browser control, and messenger messages are
 * collected in a list. The last tests use the installed yt-dlp and ffmpeg, and one edits the
 * process PATH and restores it afterwards.
 */
using CommunityToolkit.Mvvm.Messaging;
using TverDownloader.Helpers;
using TverDownloader.Services;
using TverDownloader.ViewModels;

namespace TverDownloader.Tests;

public class SettingsTests
{
    /// <summary>
    /// Records each browser call as a string so the order can be asserted.
    /// </summary>
    private sealed class Host : IBrowserHost
    {
        public List<string> Calls { get; } = new();
        public void Navigate(string url) => Calls.Add(url);
        public void GoBack() => Calls.Add("back");
        public void GoForward() => Calls.Add("forward");
        public void Reload() => Calls.Add("reload");
    }

    [Fact]
    public void Settings_survive_a_save_and_a_broken_file_gives_defaults()
    {
        using var dir = new TempDir();
        var saved = 0;
        dir.Settings.SettingsSaved += (_, _) => saved++;
        dir.Settings.Settings.DownloadFolder = "/videos";
        dir.Settings.Settings.WeekdayDramaUrls[3] = "https://tver.jp/series/abc";
        dir.Settings.Save();

        var again = new SettingsService(dir.File("settings.json"), dir.Log).Settings;
        // One Save raises exactly one SettingsSaved.
        Assert.Equal(1, saved);
        // The drama list keeps seven entries after the round trip.
        Assert.Equal(("/videos", "https://tver.jp/series/abc", 7), (again.DownloadFolder, again.WeekdayDramaUrls[3], again.WeekdayDramaUrls.Count));

        // Unparseable JSON makes a new service start from defaults.
        File.WriteAllText(dir.File("settings.json"), "{ broken");
        var fresh = new SettingsService(dir.File("settings.json"), dir.Log).Settings;
        Assert.Equal(new Models.AppSettings().DownloadFolder, fresh.DownloadFolder);
    }

    [Fact]
    public void Browser_normalises_addresses_drives_the_host_sends_pages_and_saves_weekday_lists()
    {
        using var dir = new TempDir();
        var messenger = new WeakReferenceMessenger();
        var sent = new List<object>();
        messenger.Register<EnqueueDownloadMessage>(sent, (r, m) => sent.Add(m));
        messenger.Register<NavigateMessage>(sent, (r, m) => sent.Add(m));
        var host = new Host();
        var vm = new BrowserViewModel(new BrowserService(dir.Settings), dir.Settings, messenger) { Host = host };

        vm.AddressText = " tver.jp/episodes/ep1 ";
        // The address is trimmed and given an https scheme.
        vm.NavigateCommand.Execute(null);
        vm.GoHomeCommand.Execute(null);
        vm.GoBackCommand.Execute(null);
        // Home goes to the TVer root page.
        Assert.Equal(new[] { "https://tver.jp/episodes/ep1", "https://tver.jp/", "back" }, host.Calls);

        vm.UpdateNavigationState("https://tver.jp/episodes/ep1", true, false, "Ep 1");
        Assert.True(vm.IsVideoPage);
        vm.SendToDownloadCommand.Execute(null);
        Assert.Equal("https://tver.jp/episodes/ep1", Assert.IsType<EnqueueDownloadMessage>(sent[0]).Url);
        // Sending to download also switches the menu to Downloads.
        Assert.Equal("Downloads", Assert.IsType<NavigateMessage>(sent[1]).MenuKey);

        vm.SaveToWeekdayCommand.Execute("d3");
        vm.SaveToWeekdayCommand.Execute("v7");
        vm.SaveToWeekdayCommand.Execute("x1");
        // Reloading from the file shows that the command saved the settings.
        var saved = new SettingsService(dir.File("settings.json"), dir.Log).Settings;
        Assert.Equal("https://tver.jp/episodes/ep1", saved.WeekdayDramaUrls[3]);
        Assert.DoesNotContain("https://tver.jp/episodes/ep1", saved.WeekdayUrls);
        // Only one drama slot was changed; "v7" and "x1" changed neither list.
        Assert.Equal(1, saved.WeekdayDramaUrls.Count(u => u != "https://tver.jp/"));
    }

    [Fact]
    public void Cookie_argument_follows_the_cookie_settings()
    {
        using var dir = new TempDir();
        var s = dir.Settings.Settings;
        var browser = new BrowserService(dir.Settings);
        s.WebViewUserDataFolder = "/wv";
        // By default the argument points at the Edge profile inside the WebView data folder.
        Assert.Equal("edge:" + Path.Combine("/wv", "EBWebView", "Default"), browser.GetCookieArgument());
        s.CookieSource = "Edge";
        Assert.Equal("edge", browser.GetCookieArgument());
        s.PassBrowserCookies = false;
        // Turning cookie passing off gives an empty argument, whatever the source.
        Assert.Equal("", browser.GetCookieArgument());
    }

    [Fact]
    public async Task Language_switches_to_english_and_back_and_the_log_shows_its_tail()
    {
        using var dir = new TempDir();
        var localization = new LocalizationService(dir.Log);
        Strings.Instance.SetProvider(localization);
        var changed = 0;
        Strings.Instance.LanguageChanged += (_, _) => changed++;
        localization.SetLanguage("en");
        Assert.Equal(("Downloads", "Monday"), (Strings.Get("다운로드"), DayNames.Get(1)));
        localization.SetLanguage("ko");
        // Two switches raised LanguageChanged twice.
        Assert.Equal(("다운로드", 2), (Strings.Get("다운로드"), changed));

        var log = new LogService(dir.Sub("log2"));
        var vm = new LogViewModel(log);
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(("", false), (vm.LogText, vm.StatusText == ""));
        // About 6000 × 90 characters of log, far more than the view shows.
        for (var i = 0; i < 6000; i++) log.Info($"line {i} " + new string('x', 80));
        await vm.RefreshCommand.ExecuteAsync(null);
        // The view shows only the tail, marked with a leading ellipsis.
        Assert.StartsWith("…", vm.LogText);
        Assert.Contains("line 5999 ", vm.LogText);
        Assert.DoesNotContain("line 0 ", vm.LogText);
        Assert.Equal(("", false), (vm.StatusText, vm.IsBusy));
    }

    [Theory]
    [InlineData("2024.10.07", "2024.9.30", true)]
    [InlineData("7.0.2", "7.1", false)]
    [InlineData("7.1", "7.1.0", false)]
    [InlineData("7.1", null, true)]
    public void Newer_versions_compare_by_number(string latest, string? current, bool newer) =>
        Assert.Equal(newer, VersionHelper.IsNewer(latest, current));

    [Fact]
    public async Task Tool_versions_are_read_from_the_installed_yt_dlp_and_ffmpeg()
    {
        using var dir = new TempDir();
        Assert.Matches(@"^\d{4}\.\d{2}\.\d{2}", await new YtDlpService(dir.Settings, dir.Log).GetVersionAsync());
        Assert.Matches(@"^\d+\.\d+", await new FFmpegService(dir.Settings, dir.Log).GetVersionAsync());
    }

    [Fact]
    public async Task FFmpeg_installs_from_its_zip_on_a_fresh_install()
    {
        using var dir = new TempDir();
        var build = dir.Sub("build/bin");
        // Packs the ffmpeg found on PATH into a zip laid out as build/bin/ffmpeg.exe.
        File.Copy(YtDlpService.FindOnPath("ffmpeg")!, Path.Combine(build, "ffmpeg.exe"));
        System.IO.Compression.ZipFile.CreateFromDirectory(dir.File("build"), dir.File("ffmpeg.zip"));
        using var server = new LocalServer(new() { ["ffmpeg.zip"] = ("application/zip", File.ReadAllBytes(dir.File("ffmpeg.zip"))) });
        dir.Settings.Settings.FFmpegDownloadUrl = server.BaseUrl + "ffmpeg.zip";
        if (Directory.Exists(AppPaths.TempDir)) Directory.Delete(AppPaths.TempDir, true);
        // No ffmpeg on PATH, as on a fresh Windows install.
        var path = Environment.GetEnvironmentVariable("PATH")!;
        // Removes every PATH directory that holds ffmpeg, so the service must install from the
        // zip.
        Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator,
            path.Split(Path.PathSeparator).Where(d => !File.Exists(Path.Combine(d, "ffmpeg")))));
        try
        {
            AppPaths.EnsureDirectories();
            Assert.True(await new FFmpegService(dir.Settings, dir.Log).EnsureInstalledAsync());
            Assert.True(File.Exists(Path.Combine(AppPaths.DataDir, "ffmpeg", "ffmpeg.exe")));
        }
        finally
        {
            // PATH is process-wide, so it is restored and the installed copy deleted even when the
            // test fails.
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(AppPaths.FFmpegDir, true);
        }
    }
}
