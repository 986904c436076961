using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using TverDownloader.Services;

namespace TverDownloader.Helpers;

/// <summary>
/// 파일 이름 템플릿({series_title} - {date} - {title}.{ext})과 완료 후처리(스테이징 이동, 시리즈 접두사).
/// </summary>
public static partial class FileNameHelper
{
    [GeneratedRegex(@"\{(?<name>[a-z_]+)\}")]
    private static partial Regex PlaceholderRegex();

    /// <summary>앱 템플릿 → yt-dlp 출력 템플릿.</summary>
    public static string ToYtDlpTemplate(string template)
    {
        if (string.IsNullOrWhiteSpace(template)) template = "{title}.{ext}";
        return PlaceholderRegex().Replace(template.Replace("%", "%%"), m => m.Groups["name"].Value switch
        {
            "series_title" => "%(series|)s",
            "date" => "%(upload_date>%Y.%m.%d|)s",
            var n => $"%({n})s",
        });
    }

    /// <summary>템플릿이 시리즈 이름으로 시작하면 true.</summary>
    public static bool UsesSeriesPrefix(string template) =>
        template.TrimStart().StartsWith("{series_title}", StringComparison.Ordinal);

    /// <summary>방송일 → 일본어 날짜 표기 (2024年5月1日).</summary>
    public static string FormatJpDate(DateTime date) => $"{date.Year}年{date.Month}月{date.Day}日";

    /// <summary>
    /// 스테이징 폴더의 결과물과 같은 이름의 부속 파일(썸네일·자막)을 다운로드 폴더로 옮긴다.
    /// 옮긴 결과물의 경로, 실패하면 null.
    /// </summary>
    public static string? MoveStagedFiles(string stagedPath, string destFolder, ILogService log)
    {
        try
        {
            var relative = Path.GetRelativePath(AppPaths.StagingOutDir, stagedPath);
            var dest = Path.Combine(destFolder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            foreach (var file in Siblings(stagedPath))
                File.Move(file, Path.Combine(Path.GetDirectoryName(dest)!, Path.GetFileName(file)), overwrite: true);
            return dest;
        }
        catch (Exception ex)
        {
            log.Error("스테이징 파일 이동 실패: " + stagedPath, ex);
            return null;
        }
    }

    /// <summary>
    /// 템플릿이 시리즈 접두사를 쓰는데 yt-dlp가 준 시리즈 이름(비어 있을 수 있음)이 작업의 시리즈와 다르면,
    /// 결과물과 부속 파일의 접두사를 작업의 시리즈 이름으로 바꾼다. 바꾼(또는 그대로인) 경로를 돌려준다.
    /// </summary>
    public static string? RenameCompletedFile(string? path, bool usesSeriesPrefix, ILogService log,
        string? title, string template, string? seriesTitle)
    {
        if (!usesSeriesPrefix || path == null || string.IsNullOrWhiteSpace(seriesTitle) || !File.Exists(path))
            return path;
        var afterSeries = template.TrimStart()["{series_title}".Length..];
        var next = afterSeries.IndexOf('{');
        var separator = next < 0 ? afterSeries : afterSeries[..next];
        var stem = Path.GetFileNameWithoutExtension(path);
        var cut = separator.Length > 0 ? stem.IndexOf(separator, StringComparison.Ordinal) : -1;
        var prefix = Sanitize(seriesTitle.Trim());
        if (cut < 0 || stem[..cut] == prefix) return path;

        var newStem = prefix + stem[cut..];
        var dir = Path.GetDirectoryName(path)!;
        try
        {
            foreach (var file in Siblings(path))
                File.Move(file, Path.Combine(dir, newStem + Path.GetFileName(file)[stem.Length..]));
            log.Info($"파일 이름 변경: {title} -> {newStem}");
            return Path.Combine(dir, newStem + Path.GetExtension(path));
        }
        catch (Exception ex)
        {
            log.Error("파일 이름 변경 실패: " + path, ex);
            return path;
        }
    }

    /// <summary>결과물과 같은 이름(확장자만 다름)의 파일들: 영상, 썸네일, 자막(예: name.ja.srt).</summary>
    private static IEnumerable<string> Siblings(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        return Directory.GetFiles(Path.GetDirectoryName(path)!)
            .Where(f => Path.GetFileName(f).StartsWith(stem + ".", StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>이 OS에서 못 쓰는 문자와 Windows에서 못 쓰는 문자.</summary>
    private static readonly HashSet<char> InvalidChars = [.. Path.GetInvalidFileNameChars(), .. "\\/:*?\"<>|"];

    private static string Sanitize(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
            sb.Append(InvalidChars.Contains(c) ? '_' : c);
        return sb.ToString();
    }
}
