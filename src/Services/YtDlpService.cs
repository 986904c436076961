/*
 * Runs an external yt-dlp executable through ProcessRunner for version checks, single-video
 * metadata, flat playlist listing and downloads. Each run first resolves the executable,
 * preferring the bundled AppPaths copy and then searching PATH, unless a path is given. The info
 * and listing calls parse yt-dlp's JSON stdout. Downloads build an argument list from settings and
 * options, pass stdout lines to a progress parser, and keep the last stderr lines for error
 * reporting. The UTF-8 environment overrides are applied to the info, listing and download runs.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using TverDownloader.Helpers;
using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>
/// yt-dlp 실행·조회. ProcessRunner로 stdout/stderr를 실시간 수신합니다.
/// 목록 조회는 <c>--flat-playlist -J</c>, 다운로드는 <c>--newline --progress</c>.
/// </summary>
public sealed class YtDlpService : IYtDlpService
{
    /// <summary>
    /// Read only for TempFolderMode when building download arguments.
    /// </summary>
    private readonly ISettingsService _settings;
    private readonly ILogService _log;

    public YtDlpService(ISettingsService settings, ILogService log)
    {
        _settings = settings;
        _log = log;
    }

    public string? ResolveExecutablePath()
    {
        // The bundled copy wins over any yt-dlp on PATH, and on PATH the .exe name is tried before
        // the bare name.
        if (File.Exists(AppPaths.YtDlpPath)) return AppPaths.YtDlpPath;
        return FindOnPath("yt-dlp.exe") ?? FindOnPath("yt-dlp");
    }

    /// <summary>
    /// Returns the first directory in PATH order that contains exeName, or null when PATH is empty
    /// or none does.
    /// </summary>
    internal static string? FindOnPath(string exeName)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path)) return null;
        foreach (var dir in path.Split(Path.PathSeparator))
        {
            // An exception from one entry is swallowed so the remaining entries are still
            // searched.
            try
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                // Entries are trimmed so spaces around separators do not break the lookup.
                var candidate = Path.Combine(dir.Trim(), exeName);
                if (File.Exists(candidate)) return candidate;
            }
            catch
            {
                // 잘못된 PATH 항목은 건너뜁니다.
            }
        }
        return null;
    }

    // 외부 yt-dlp 프로세스에 강제할 환경 변수입니다(앱 자신의 환경은 그대로 둡니다).
    // PYTHONUTF8은 콘솔 코드페이지를 따르지 않고 모든 입출력을 UTF-8로 처리해
    // 파일명·로그가 깨지지 않게 합니다.
    private static readonly Dictionary<string, string> Env = new()
    {
        ["PYTHONUTF8"] = "1",
        ["PYTHONIOENCODING"] = "utf-8",
    };

    /// <summary>
    /// Returns null when no executable exists or the exit code is non-zero; runs with a 30-second
    /// timeout and without the Env overrides.
    /// </summary>
    public async Task<string?> GetVersionAsync(string? exePath = null, CancellationToken ct = default)
    {
        var path = exePath ?? ResolveExecutablePath();
        if (path is null || !File.Exists(path)) return null;
        var result = await ProcessRunner.RunAsync(path, new[] { "--version" }, timeout: TimeSpan.FromSeconds(30), ct: ct).ConfigureAwait(false);
        // Trimming and then splitting keeps only the first line, e.g. a version followed by a
        // newline yields just the version text.
        return result.ExitCode == 0 ? result.Stdout.Trim().Split('\n').FirstOrDefault()?.Trim() : null;
    }

    /// <summary>
    /// With -J and --no-playlist, yt-dlp prints one video's JSON. This method returns null when
    /// there is no executable, the exit code is non-zero, the output is empty, or deserialization
    /// fails, and logs the cause.
    /// </summary>
    public async Task<VideoInfo?> GetVideoInfoAsync(string url, string? cookieArg, CancellationToken ct = default)
    {
        var exe = ResolveExecutablePath();
        if (exe is null) return null;

        var args = new List<string> { "-J", "--no-playlist", "--no-warnings", "--encoding", "UTF-8" };
        AppendCookieArgs(args, cookieArg);
        args.Add(url);

        var result = await ProcessRunner.RunAsync(exe, args, timeout: TimeSpan.FromSeconds(90), environmentOverrides: Env, ct: ct).ConfigureAwait(false);
        if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.Stdout))
        {
            _log.Warn($"영상 정보 조회 실패 (exit={result.ExitCode}): {FirstLine(result.Stderr)}");
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<VideoInfo>(result.Stdout);
        }
        catch (Exception ex)
        {
            _log.Error("영상 정보 JSON 파싱에 실패했습니다.", ex);
            return null;
        }
    }

    /// <summary>
    /// Reports failures through Error on the result instead of throwing, including a missing
    /// executable.
    /// </summary>
    public async Task<EpisodeListResult> FetchEpisodeListAsync(string url, CancellationToken ct = default)
    {
        var result = new EpisodeListResult();
        var exe = ResolveExecutablePath();
        if (exe is null)
        {
            result.Error = "yt-dlp를 찾을 수 없습니다.";
            return result;
        }

        // --flat-playlist lists entries without resolving each one, and -J prints the whole list
        // as one JSON document.
        var args = new List<string>
        {
            "--flat-playlist", "-J", "--no-warnings", "--encoding", "UTF-8",
            url,
        };

        var process = await ProcessRunner.RunAsync(exe, args, timeout: TimeSpan.FromMinutes(2), environmentOverrides: Env, ct: ct).ConfigureAwait(false);
        if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(process.Stdout))
        {
            var err = FirstLine(process.Stderr);
            // Uses the first line of stderr as the message, or an exit-code message when stderr is
            // empty.
            result.Error = string.IsNullOrEmpty(err) ? $"목록 조회 실패 (exit={process.ExitCode})" : err;
            _log.Warn("에피소드 목록 조회 실패: " + result.Error);
            return result;
        }

        try
        {
            // Stdout is parsed twice: once by EpisodeListParser for the items, and once here to
            // read the top-level title. If only the second parse fails, Items stays set but Error
            // is also set.
            result.Items = EpisodeListParser.Parse(process.Stdout);
            using var doc = JsonDocument.Parse(process.Stdout);
            // A title that is neither a string nor null throws, and the catch reports that as a
            // parse failure.
            if (doc.RootElement.TryGetProperty("title", out var t)) result.PageTitle = t.GetString();
        }
        catch (Exception ex)
        {
            _log.Error("에피소드 목록 JSON 파싱에 실패했습니다.", ex);
            result.Error = "목록 파싱에 실패했습니다.";
        }
        return result;
    }

    public async Task<ProcessResult> RunDownloadAsync(DownloadTask task, string outputFolder,
        string fileNameTemplate, string quality, string container, string? ffmpegPath,
        string? cookieArg, bool saveThumbnail, bool saveSubtitles,
        Action<YtDlpProgress> onProgress, CancellationToken ct = default)
    {
        // Unlike the other methods, this one throws when yt-dlp cannot be found.
        var exe = ResolveExecutablePath() ?? throw new FileNotFoundException("yt-dlp 실행 파일을 찾을 수 없습니다.");
        var args = BuildDownloadArguments(task.Url, outputFolder, fileNameTemplate, quality, container, ffmpegPath, cookieArg, saveThumbnail, saveSubtitles);

        _log.Info("yt-dlp 시작: " + exe + " " + FormatArgsForLog(args));

        // 실패 시 원인 분석을 위해 마지막 stderr 라인을 보관합니다.
        var stderrTail = new Queue<string>();
        var result = await ProcessRunner.RunAsync(
            exe, args,
            onStdoutLine: line =>
            {
                // stdout으로 진행률과 --print 출력이 옵니다. 진행률 파서를 시도합니다.
                if (YtDlpOutputParser.TryParse(line, out var prog)) onProgress(prog);
            },
            onStderrLine: line =>
            {
                // Keeps at most the last 40 stderr lines; each line beyond 40 drops the oldest.
                stderrTail.Enqueue(line);
                if (stderrTail.Count > 40) stderrTail.Dequeue();
                _log.Debug("[yt-dlp:err] " + line);
            },
            ct: ct, environmentOverrides: Env).ConfigureAwait(false);

        // The returned Stderr holds only the kept tail, joined with newlines.
        result.Stderr = string.Join('\n', stderrTail);
        return result;
    }

    public List<string> BuildDownloadArguments(string url, string outputFolder, string fileNameTemplate,
        string quality, string container, string? ffmpegPath, string? cookieArg,
        bool saveThumbnail = false, bool saveSubtitles = false)
    {
        // -P temp:                    … 조각 클립 등 중간 파일
        // -P home: + -o 템플릿        … 최종 결과물 위치
        // 임시 폴더 설정과 저장 위치(UNC 여부)에 따라 스테이징 폴더를 사용합니다.
        var tempMode = _settings.Settings.TempFolderMode;
        // Only "exe" mode uses AppPaths.TempDir for temp files; every other mode uses the staging
        // temp folder.
        bool useStagingTemp = tempMode != "exe";
        // Final output is staged when the mode is "local", or when staging temp is used and
        // outputFolder is a network path. For example, "exe" with a UNC folder writes straight
        // there, while any other non-local mode with a UNC folder stages it.
        bool stageOut = tempMode == "local"
                        || (useStagingTemp && AppPaths.IsNetworkPath(outputFolder));
        // The --print templates write tagged lines such as MOVED:<path> or TITLE:<title> to
        // stdout, where RunDownloadAsync feeds them to YtDlpOutputParser; after_move reports the
        // final path after the file moves to home.
        var args = new List<string>
        {
            "--newline", "--progress", "--no-playlist",
            "--no-warnings", "--no-quiet",
            "--encoding", "UTF-8",
            // 파일명에 쓸 수 없는 문자를 대체 기호로 치환합니다.
            "--windows-filenames", "--trim-filenames", "150",
            "--continue",                                // 이어 받기
            "--retries", "10", "--fragment-retries", "10", "--concurrent-fragments", "8",
            "-f", FormatSelector(quality),
            "-P", "temp:" + (useStagingTemp ? AppPaths.StagingTempDir : AppPaths.TempDir),
            "-P", "home:" + (stageOut ? AppPaths.StagingOutDir : outputFolder),
            "-o", SanitizeTemplate(fileNameTemplate),
            "--print", "after_move:MOVED:%(filepath)s",
            // 다운로드 전에 메타데이터도 같이 출력합니다.
            "--print", "before_dl:TITLE:%(title)s",
            "--print", "before_dl:THUMB:%(thumbnail)s",
            "--print", "before_dl:DATE:%(upload_date>%Y.%m.%d)s",
            "--print", "before_dl:SERIES:%(series|)s",
        };

        if (saveThumbnail)
        {
            args.Add("--write-thumbnail");
            // ffmpeg가 있으면 jpg로 변환하고, 없으면 원본 형식 그대로 저장됩니다.
            if (!string.IsNullOrWhiteSpace(ffmpegPath) && File.Exists(ffmpegPath))
            {
                // Thumbnail conversion is added only when the ffmpeg path points to an existing
                // file.
                args.Add("--convert-thumbnails");
                args.Add("jpg");
            }
        }

        if (saveSubtitles)
        {
            args.Add("--write-subs");
            if (!string.IsNullOrWhiteSpace(ffmpegPath) && File.Exists(ffmpegPath))
            {
                // ffmpeg가 있으면 SRT 형식의 별도 파일로 변환합니다.
                args.Add("--convert-subs");
                args.Add("srt");
            }
        }

        // An empty container adds no merge option, leaving yt-dlp's default.
        if (!string.IsNullOrWhiteSpace(container))
        {
            args.Add("--merge-output-format");
            args.Add(container);
        }

        // The ffmpeg location is passed only when that file exists; otherwise no location is
        // given.
        if (!string.IsNullOrWhiteSpace(ffmpegPath) && File.Exists(ffmpegPath))
        {
            args.Add("--ffmpeg-location");
            args.Add(ffmpegPath);
        }

        // Cookies and then the URL come last, after every other option.
        AppendCookieArgs(args, cookieArg);
        args.Add(url);
        return args;
    }

    /// <summary>
    /// Each height caps both the separate video stream and the single-file fallback, e.g. "1080"
    /// picks the best video up to 1080p plus the best audio, or else the best single file up to
    /// 1080p. Any unlisted value, including empty, picks the best overall.
    /// </summary>
    private static string FormatSelector(string quality)
    {
        return quality switch
        {
            "2160" => "bv*[height<=2160]+ba/b[height<=2160]",
            "1440" => "bv*[height<=1440]+ba/b[height<=1440]",
            "1080" => "bv*[height<=1080]+ba/b[height<=1080]",
            "720" => "bv*[height<=720]+ba/b[height<=720]",
            "480" => "bv*[height<=480]+ba/b[height<=480]",
            "worst" => "wv*+wa/w",
            _ => "bv*+ba/b",                              // 최고(기본)
        };
    }

    private static string SanitizeTemplate(string template) => FileNameHelper.ToYtDlpTemplate(template);

    private static void AppendCookieArgs(List<string> args, string? cookieArg)
    {
        // A blank cookieArg adds nothing; otherwise its value is passed as the browser spec for
        // --cookies-from-browser.
        if (string.IsNullOrWhiteSpace(cookieArg)) return;
        args.Add("--cookies-from-browser");
        args.Add(cookieArg);
    }

    /// <summary>
    /// Returns the trimmed first line, or an empty string for empty text.
    /// </summary>
    private static string FirstLine(string text) =>
        text.Split('\n').FirstOrDefault()?.Trim() ?? string.Empty;

    /// <summary>
    /// Wraps arguments containing spaces or percent signs in quotes, so the log line reads like a
    /// command line.
    /// </summary>
    private static string FormatArgsForLog(IEnumerable<string> args) =>
        string.Join(' ', args.Select(a => a.Contains(' ') || a.Contains('%') ? "\"" + a + "\"" : a));
}
