using System.Collections.Concurrent;
using System.IO;
using System.Text;
using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>다운로드 폴더에서 찾은 파일 정보.</summary>
public sealed record LocalFile(string Path, string Title, string? SeriesTitle, string? Label, string? Thumbnail);

/// <summary>
/// 다운로드 폴더에 저장된 영상 파일을 에피소드와 연결하는 인덱스. <br/>
/// 다운로드 폴더를 하위 폴더까지 스캔해 영상 파일과 같은 이름의 썸네일을 모으고, 파일 이름("시리즈 - 레이블 - 회차")과 폴더에서 시리즈·레이블·회차 제목을 얻는다. <br/>
/// 일치 판단은 '다운로드 기록의 파일 경로 → 제목 일치(같거나 포함 관계) → 파일 이름에 제목 포함' 순으로 한다. <br/>
/// 스캔 결과는 메모리에 캐시하며, 다운로드 폴더 변경·기록 갱신 후나 30초가 지나면 다시 스캔한다.
/// </summary>
public sealed class DownloadedFileIndex : IDownloadedFileIndex
{
    private static readonly string[] VideoExts = [".mp4", ".mkv", ".webm", ".ts", ".m4v", ".mov", ".avi"];
    private static readonly string[] ThumbExts = [".jpg", ".jpeg", ".png", ".webp"];
    private readonly ISettingsService _settings;
    private readonly IHistoryService _history;
    private readonly ILogService? _log;
    private readonly object _gate = new();
    private List<FileEntry> _files = [];
    private bool _dirty = true;
    private string? _scannedDir;
    private DateTime _lastScan = DateTime.MinValue;
    private static readonly TimeSpan ScanTtl = TimeSpan.FromSeconds(30);
    private readonly ConcurrentDictionary<string, bool> _existsMemo = new(StringComparer.OrdinalIgnoreCase);
    private int _changedFlushQueued;

    public DownloadedFileIndex(ISettingsService settings, IHistoryService history, ILogService? log = null)
    {
        _settings = settings;
        _history = history;
        _log = log;
        _history.Changed += (_, _) => MarkDirty();
    }

    public event EventHandler? Changed;

    private void MarkDirty()
    {
        _dirty = true;
        // Only the first MarkDirty in a burst schedules the delayed event; later calls within 500
        // ms only set _dirty and are folded into that one Changed.
        if (Interlocked.Exchange(ref _changedFlushQueued, 1) == 0)
            _ = RaiseChangedDelayed();
    }

    private async Task RaiseChangedDelayed()
    {
        await Task.Delay(500).ConfigureAwait(false);
        // The flag is cleared before raising so a change made while handlers run schedules a fresh
        // event rather than being lost.
        Interlocked.Exchange(ref _changedFlushQueued, 0);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Invalidate()
    {
        lock (_gate) _dirty = true;
    }

    /// <summary>에피소드(URL)에 해당하는 다운로드 파일 경로를 찾는다. 없으면 null 반환.</summary>
    public string? Find(string episodeUrl, string? title = null, string? seriesTitle = null)
    {
        EnsureScanned();
        // 같은 URL의 완료 기록이 여러 개면 가장 마지막 것을 사용한다.
        var last = _history.Entries.LastOrDefault(e => e.Url == episodeUrl && e.FinalStatus == DownloadStatus.Completed && e.FilePath is not null);
        // File.Exists results are memoised until the next scan clears _existsMemo, so a file
        // deleted between scans can still be reported as present.
        if (last?.FilePath is not null && _existsMemo.GetOrAdd(last.FilePath, File.Exists))
            return last.FilePath;
        if (string.IsNullOrWhiteSpace(title)) return null;
        var titleKey = Normalize(title);
        // A title made only of symbols or spaces normalises to empty and would match every file
        // through Contains, so it is rejected.
        if (titleKey.Length == 0) return null;
        var seriesKey = string.IsNullOrWhiteSpace(seriesTitle) ? null : Normalize(seriesTitle);
        List<FileEntry> files;
        // Scan swaps in a new list instead of editing the old one, so the copied reference can be
        // read outside the lock.
        lock (_gate) files = _files;

        // 정규화한 제목이 같거나 한쪽이 다른 쪽을 포함하면 일치로 본다.
        bool Matches(string fileTitleKey) =>
            fileTitleKey.Length > 0 && (fileTitleKey == titleKey || titleKey.Contains(fileTitleKey) || fileTitleKey.Contains(titleKey));

        var hit = files.FirstOrDefault(f => Matches(f.TitleKey) && (seriesKey is null || SeriesMatches(f, seriesKey)));
        if (hit is not null) return hit.Path;

        // 제목 일치가 없으면 파일 이름 전체에 제목이 들어 있는 파일을 찾는다.
        return files.FirstOrDefault(f => f.NameKey.Contains(titleKey) && (seriesKey is null || SeriesMatches(f, seriesKey)))?.Path;
    }

    /// <summary>시리즈에 속하지만 matchedPaths에 없는, 디스크에 존재하는 파일 목록(경로순 정렬).</summary>
    public IReadOnlyList<LocalFile> Unmatched(string seriesTitle, ISet<string> matchedPaths)
    {
        if (string.IsNullOrWhiteSpace(seriesTitle)) return [];
        EnsureScanned();
        var seriesKey = Normalize(seriesTitle);
        List<FileEntry> files;
        lock (_gate) files = _files;
        return files
            .Where(f => !matchedPaths.Contains(f.Path) && SeriesMatches(f, seriesKey))
            .OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .Select(f => new LocalFile(f.Path, f.Title, f.SeriesTitle, f.Label, f.Thumbnail))
            .ToList();
    }

    /// <summary>다운로드 폴더 스캔을 미리 수행한다.</summary>
    public void Warmup() => EnsureScanned();

    private void EnsureScanned()
    {
        var dir = _settings.Settings.DownloadFolder;
        lock (_gate)
        {
            // A rescan happens when marked dirty, when the download folder setting changed, or
            // when 30 seconds have passed since the last scan.
            if (!_dirty && _scannedDir == dir && DateTime.Now - _lastScan < ScanTtl) return;
            // Scanning runs under the lock, so concurrent callers wait for one scan instead of
            // each walking the folder.
            _files = Scan(dir);
            _existsMemo.Clear();
            _scannedDir = dir;
            _lastScan = DateTime.Now;
            _dirty = false;
        }
    }

    private List<FileEntry> Scan(string dir)
    {
        var list = new List<FileEntry>();
        try
        {
            if (!Directory.Exists(dir)) return list;
            // 영상 파일과 썸네일 파일을 확장자로 구분한다 — 그 밖의 파일(*.part 등)은 제외된다.
            var videos = new List<string>();
            var thumbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                var ext = Path.GetExtension(p);
                if (VideoExts.Contains(ext, StringComparer.OrdinalIgnoreCase)) videos.Add(p);
                else if (ThumbExts.Contains(ext, StringComparer.OrdinalIgnoreCase)) thumbs.Add(p);
            }
            foreach (var v in videos)
            {
                var file = Path.GetFileNameWithoutExtension(v);
                // "시리즈 - [레이블 -] 회차" 규칙인 파일만 회차·시리즈 정보가 있다.
                string? series = null, label = null;
                // 파일 이름에서 시리즈·레이블을 뗀 회차 제목
                var title = file;
                var parts = file.Split(" - ");
                // Example: "Show - Ep - Part - 3" gives series "Show", label "Ep", title "Part -
                // 3"; a name with one separator keeps only the part after it as the title.
                if (parts.Length >= 3) { series = parts[0]; label = parts[1]; title = string.Join(" - ", parts.Skip(2)); }
                else if (parts.Length == 2) title = parts[1];
                var stem = Path.ChangeExtension(v, null);
                // Thumbnails are matched by the exact video path with the extension swapped,
                // checked in ThumbExts order, so .jpg is preferred over .png.
                var thumb = ThumbExts.Select(e => stem + e).FirstOrDefault(thumbs.Contains);
                // 파일 이름에 시리즈가 없으면 다운로드 폴더 아래 첫 폴더 이름을 시리즈로 쓴다.
                series ??= Path.GetRelativePath(dir, v).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries) is { Length: > 1 } rel ? rel[0] : null;
                // An absent series is stored as an empty key, which SeriesMatches treats as
                // unknown rather than as a match.
                list.Add(new FileEntry(Normalize(title), Normalize(file), Normalize(series ?? ""), v, title, series, label, thumb));
            }
        }
        catch (Exception ex)
        {
            // On failure the entries collected so far are still returned and the scan counts as
            // done, so retry waits for the TTL or the next invalidation.
            _log?.Error($"다운로드 폴더 스캔 실패: {dir}", ex);
        }
        return list;
    }

    // 파일 이름에 시리즈 정보가 들어 있거나, 시리즈 키끼리 한쪽이 다른 쪽을 포함하면 시리즈 일치로 본다.
    private static bool SeriesMatches(FileEntry f, string seriesKey) =>
        f.NameKey.Contains(seriesKey)
        || (f.SeriesKey.Length > 0 && (f.SeriesKey.Contains(seriesKey) || seriesKey.Contains(f.SeriesKey)));

    private static string Normalize(string s)
    {
        var b = new StringBuilder();
        // FormKC folds full-width and half-width forms together, and dropping every
        // non-letter/digit makes spaces, punctuation and separators irrelevant to matching.
        foreach (var ch in s.Normalize(NormalizationForm.FormKC).ToLowerInvariant())
            if (char.IsLetterOrDigit(ch)) b.Append(ch);
        return b.ToString();
    }

    private sealed record FileEntry(string TitleKey, string NameKey, string SeriesKey, string Path, string Title, string? SeriesTitle, string? Label, string? Thumbnail);
}
