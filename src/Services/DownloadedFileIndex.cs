/*
 * Finds the downloaded video file for an episode, first through the history's completed-file path
 * if that file still exists, then by comparing normalized title and series keys parsed from file
 * and folder names. A scan of the download folder builds an entry list and a title-key dictionary
 * under _gate. A rescan happens when history changes, when the folder setting changes, or when the
 * last scan is older than 30 seconds. Find answers and existence checks are memoized per scan. A
 * burst of history changes produces one Changed event and one messenger message 500 ms later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;

namespace TverDownloader.Services;

/// <summary>
/// ダウンロード済みのローカルファイルを引く索引。
/// 履歴 DB とダウンロード先のフォルダを突き合わせて、ファイルへの参照を 1 本に決める。
/// </summary>
/// <remarks>
/// 照合は 2 段:
///  1. 履歴 DB の <b>エピソード URL</b> でファイルを引く。そのファイルがもう無ければ 2 へ。
///  2. フォルダを走査した結果から <b>ファイル名のタイトル</b> で引く。
///
/// この索引は読むだけで書き換えない。
/// </remarks>
public sealed class DownloadedFileIndex : IDownloadedFileIndex
{
    /// <summary>
    /// Extensions are compared ignoring case during the scan.
    /// </summary>
    private static readonly string[] VideoExts = { ".mp4", ".mkv", ".webm", ".ts", ".m4v", ".mov", ".avi" };
    /// <summary>
    /// A scan older than this is redone on the next lookup even when nothing marked the index
    /// dirty, which picks up files added outside the history.
    /// </summary>
    private static readonly TimeSpan ScanTtl = TimeSpan.FromSeconds(30);

    /// <summary>
    /// 隣に保存されたサムネの拡張子。この順で最初に見つかったものを使う。
    /// </summary>
    private static readonly string[] ThumbExts = { ".jpg", ".jpeg", ".png", ".webp" };

    private readonly ISettingsService _settings;
    private readonly IHistoryService _history;
    private readonly ILogService? _log;
    /// <summary>
    /// Guards the scan results, _dirty, _scannedDir and _lastScan, and scans run inside it, so
    /// concurrent callers wait for a single scan.
    /// </summary>
    private readonly object _gate = new();
    // 走査結果。差し替えは _gate の内側で行い、読む側も _gate の中で参照を取り出してから使う。
    private List<FileEntry> _files = new();
    /// <summary>
    /// Maps a normalized title key to its entries in scan order, and entries with an empty key are
    /// left out.
    /// </summary>
    private Dictionary<string, List<FileEntry>> _byTitle = new();
    // 履歴が変わったら次に引く時に走査し直す。
    private bool _dirty = true;
    /// <summary>
    /// The folder of the last scan; a different DownloadFolder setting forces a rescan.
    /// </summary>
    private string? _scannedDir;
    private DateTime _lastScan = DateTime.MinValue;
    // 走査ごとに捨てる結果メモ。
    private readonly ConcurrentDictionary<string, bool> _existsMemo = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Misses are stored as null too, so a failed lookup is not searched again until the next scan.
    /// </summary>
    private readonly ConcurrentDictionary<string, string?> _findMemo = new(StringComparer.Ordinal);
    // 短時間の同一要求を 1 回にまとめる。
    private int _changedFlushQueued;

    public DownloadedFileIndex(ISettingsService settings, IHistoryService history, ILogService? log = null)
    {
        _settings = settings;
        _history = history;
        _log = log;
        // The subscription lasts as long as the index does.
        _history.Changed += (_, _) => MarkDirty();
    }

    public event EventHandler? Changed;

    /// <summary>
    /// 履歴の変更を受けて索引を失効させ (= 次に引く時に再スキャン)、
    /// <see cref="Changed"/> の通知を少し遅らせて 1 回にまとめる。
    /// </summary>
    private void MarkDirty()
    {
        // Only marks the index stale, and the rescan itself waits for the next lookup.
        _dirty = true;
        // Only the call that flips the flag from 0 to 1 starts the delayed raise; for example,
        // three history changes within 100 ms give one Changed event.
        if (Interlocked.Exchange(ref _changedFlushQueued, 1) == 0)
        {
            _ = RaiseChangedDelayed();
        }
    }

    private async Task RaiseChangedDelayed()
    {
        // After ConfigureAwait(false) the event fires on a thread-pool thread, so UI handlers must
        // marshal themselves.
        await Task.Delay(500).ConfigureAwait(false);
        // The flag is reset before raising, so a change that arrives while handlers run queues a
        // new notification.
        Interlocked.Exchange(ref _changedFlushQueued, 0);
        Changed?.Invoke(this, EventArgs.Empty);
        WeakReferenceMessenger.Default.Send(new DownloadedFilesChangedMessage());
    }

    public void Invalidate()
    {
        // Unlike MarkDirty, this raises no event.
        lock (_gate) _dirty = true;
    }

    public string? Find(string episodeUrl, string? title = null, string? seriesTitle = null)
    {
        // Scanning first matters because a rescan clears the memo that is read next.
        EnsureScanned();
        // 同じ URL・タイトル・シリーズの組は当たりも外れもメモして 1 回で答える。
        var key = $"{episodeUrl}\n{title ?? ""}\n{seriesTitle ?? ""}";
        if (_findMemo.TryGetValue(key, out var cached)) return cached;
        var result = FindCore(episodeUrl, title, seriesTitle);
        _findMemo[key] = result;
        return result;
    }

    private string? FindCore(string episodeUrl, string? title, string? seriesTitle)
    {
        // ① 履歴の URL で引く。記録されたファイルがもう無いときは ② に落ちる。
        var downloaded = _history.FindCompletedFile(episodeUrl);
        // The existence check is memoized per scan, so a file deleted after its first check still
        // counts as present until the next rescan.
        if (downloaded is not null && _existsMemo.GetOrAdd(downloaded, File.Exists))
        {
            return downloaded;
        }

        // ② ファイル名のタイトルで引く。
        if (string.IsNullOrWhiteSpace(title)) return null;
        var titleKey = Normalize(title);
        // A title made only of symbols or spaces normalizes to empty, and no name match is tried.
        if (titleKey.Length == 0) return null;

        // A blank series means no series filter in the steps below.
        var seriesKey = string.IsNullOrWhiteSpace(seriesTitle) ? null : Normalize(seriesTitle);

        List<FileEntry> files;
        List<FileEntry>? exact;
        lock (_gate)
        {
            // References are taken under the lock; scans replace these collections instead of
            // mutating them, so the snapshots stay consistent outside it.
            files = _files;
            _byTitle.TryGetValue(titleKey, out exact);
        }

        // 2-1. タイトル完全一致。シリーズが分かっているときはシリーズも一致すること。
        if (exact is not null)
        {
            // Takes the first entry in scan order that passes the series filter.
            var byExact = exact.FirstOrDefault(f => seriesKey is null || SeriesMatches(f, seriesKey));
            if (byExact is not null) return byExact.Path;
        }

        // 2-2. タイトルキー同士の包含マッチ (シリーズ指定時はシリーズも一致すること)。
        var byContain = files.FirstOrDefault(f =>
            MatchTitle(f.TitleKey) && (seriesKey is null || SeriesMatches(f, seriesKey)));
        // Containment works either way; for example, title "Episode 1" gives key "episode1", which
        // matches a file title key of "episode1special".
        if (byContain is not null) return byContain.Path;

        // 2-3. ファイル名全体にタイトルを含むもの (シリーズ指定時はシリーズも一致すること)。
        return files.FirstOrDefault(f => f.NameKey.Contains(titleKey) &&
            (seriesKey is null || SeriesMatches(f, seriesKey)))?.Path;

        // Empty file keys are excluded because an empty string is contained in every key.
        bool MatchTitle(string fileTitleKey) =>
            fileTitleKey.Length > 0 &&
            (fileTitleKey == titleKey || titleKey.Contains(fileTitleKey) || fileTitleKey.Contains(titleKey));
    }

    /// <summary>
    /// Matches when the whole normalized file name contains the series key, or when the series
    /// taken from the name or folder contains it or is contained in it.
    /// </summary>
    private static bool SeriesMatches(FileEntry f, string seriesKey) =>
        f.NameKey.Contains(seriesKey) ||
        (f.SeriesKey.Length > 0 && (f.SeriesKey.Contains(seriesKey) || seriesKey.Contains(f.SeriesKey)));

    public IReadOnlyList<LocalFile> Unmatched(string? seriesTitle, ISet<string> matchedPaths)
    {
        // A blank series returns an empty list without scanning.
        if (string.IsNullOrWhiteSpace(seriesTitle)) return Array.Empty<LocalFile>();
        EnsureScanned();
        var seriesKey = Normalize(seriesTitle);
        List<FileEntry> files;
        lock (_gate) files = _files;
        // シリーズに一致し、照合済みでないファイルをパス順で返す。
        return files.Where(f => !matchedPaths.Contains(f.Path) && SeriesMatches(f, seriesKey))
                    .OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
                    .Select(f => new LocalFile(f.Path, f.Title, f.SeriesTitle, f.Label, f.Thumbnail))
                    .ToList();
    }

    // 索引を前もって作っておく。
    public void Warmup() => EnsureScanned();

    private void EnsureScanned()
    {
        // Read outside the lock and compared with the folder of the last scan.
        var dir = _settings.Settings.DownloadFolder;
        lock (_gate)
        {
            // The old results are kept only when the index is clean, the folder is unchanged and
            // the scan is younger than ScanTtl.
            if (!_dirty && _scannedDir == dir && DateTime.Now - _lastScan < ScanTtl) return;
            // The whole recursive file walk runs under the lock and blocks other lookups
            // meanwhile.
            _files = Scan(dir);
            var byTitle = new Dictionary<string, List<FileEntry>>();
            foreach (var f in _files)
            {
                if (f.TitleKey.Length == 0) continue;
                if (!byTitle.TryGetValue(f.TitleKey, out var list)) byTitle[f.TitleKey] = list = new();
                list.Add(f);
            }
            _byTitle = byTitle;
            // Memos are cleared so they never outlive the file list they were computed from.
            _existsMemo.Clear();
            _findMemo.Clear();
            _scannedDir = dir;
            _lastScan = DateTime.Now;
            _dirty = false;
        }
    }

    private List<FileEntry> Scan(string dir)
    {
        var result = new List<FileEntry>();
        try
        {
            // A missing folder gives an empty index, and unreadable subfolders are skipped. Any
            // other exception below is logged and keeps the entries gathered before it.
            if (!Directory.Exists(dir)) return result;

            var videos = new List<string>();
            var thumbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.EnumerateFiles(dir, "*",
                new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }))
            {
                var ext = Path.GetExtension(file);
                if (VideoExts.Contains(ext, StringComparer.OrdinalIgnoreCase)) videos.Add(file);
                else if (ThumbExts.Contains(ext, StringComparer.OrdinalIgnoreCase)) thumbs.Add(file);
            }

            foreach (var video in videos)
            {
                // ファイル名は「シリーズ - 話数 - タイトル」の形を想定する。
                var name = Path.GetFileNameWithoutExtension(video);
                string? series = null;
                string? label = null;
                var title = name;
                // For "Show - #3 - Title - Part" there are four parts: series "Show", label "#3",
                // title "Title - Part"; for "Show - Title" only the title is kept, and a single
                // part uses the whole name.
                var parts = name.Split(" - ");
                if (parts.Length >= 3)
                {
                    series = parts[0];
                    label = parts[1];
                    title = string.Join(" - ", parts.Skip(2));
                }
                else if (parts.Length == 2)
                {
                    title = parts[1];
                }

                var stem = Path.ChangeExtension(video, null);
                // The thumbnail must share the video's path without extension, is tried in
                // ThumbExts order, and is looked up ignoring case.
                var thumbnail = ThumbExts.Select(e => stem + e).FirstOrDefault(thumbs.Contains);

                // ファイル名にシリーズが無ければ最上位のフォルダ名を使う。
                if (series is null)
                {
                    // For a video at "A/B/x.mp4" under the folder, the series is "A"; a video
                    // directly in the folder has one segment and keeps no series.
                    var segments = Path.GetRelativePath(dir, video)
                        .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
                    if (segments.Length > 1) series = segments[0];
                }

                // A missing series is stored as an empty key, so SeriesMatches relies only on the
                // full name for that entry.
                result.Add(new FileEntry(Normalize(title), Normalize(name), Normalize(series ?? ""),
                    video, title, series, label, thumbnail));
            }
        }
        catch (Exception ex)
        {
            _log?.Error($"다운로드 폴더 스캔 실패: {dir}", ex);
        }
        return result;
    }

    // 照合キー: NFKC で正規化して小文字にし、文字と数字だけを残す。
    private static string Normalize(string s)
    {
        // NFKC folds full-width letters and digits to their plain forms before lowercasing, so
        // "ＡＢ１" becomes "ab1"; spaces and punctuation are then dropped.
        var normalized = s.Normalize(NormalizationForm.FormKC).ToLowerInvariant();
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The three keys are used only for matching, and the remaining fields are copied into
    /// LocalFile.
    /// </summary>
    private sealed record FileEntry(
        string TitleKey,
        string NameKey,
        string SeriesKey,
        string Path,
        string Title,
        string? SeriesTitle,
        string? Label,
        string? Thumbnail);
}
