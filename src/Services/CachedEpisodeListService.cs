/*
 * Wraps another episode list source and answers from an in-memory map first, then a JSON file on
 * disk, then the wrapped source. Copies younger than MaxAge are returned at once, while older disk
 * copies are kept only as a fallback for when the fetch fails or comes back empty. Concurrent
 * requests for the same URL share one inner fetch through _inFlight, and the entry is dropped once
 * that fetch ends. Successful non-empty results go into memory and onto disk, and disk write
 * errors are only logged.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TverDownloader.Services;

/// <summary>
/// エピソード一覧取得(<see cref="IEpisodeListService"/>)の結果をキャッシュする装飾。
/// </summary>
/// <remarks>メモリ(起動中) → ディスク(JSON、<see cref="MaxAge"/> 以内) → ネット の順。
/// 取得に失敗したときや結果が空のときは、古いキャッシュがあればそれを返す。</remarks>
public sealed class CachedEpisodeListService : IEpisodeListService
{
    /// <summary>
    /// Compact JSON, with the same options used to read and to write the cache files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    /// <summary>
    /// この時間内なら取りに行かずキャッシュを使う。
    /// </summary>
    internal static TimeSpan MaxAge { get; set; } = TimeSpan.FromHours(6);

    private readonly IEpisodeListService _inner;
    private readonly string _cacheDir;
    private readonly ILogService? _log;
    /// <summary>
    /// Keys are compared ignoring case, so URLs that differ only in letter case share one memory
    /// entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, EpisodeListResult> _memory = new(
        StringComparer.OrdinalIgnoreCase);

    // 同じ URL を同時に取りに行かない。
    private readonly ConcurrentDictionary<string, Lazy<Task<EpisodeListResult>>> _inFlight = new(
        StringComparer.OrdinalIgnoreCase);

    public CachedEpisodeListService(IEpisodeListService inner, string cacheDir, ILogService? log = null)
    {
        _inner = inner;
        _cacheDir = cacheDir;
        _log = log;
    }

    public async Task<EpisodeListResult> FetchAsync(string url, bool forceRefresh = false, CancellationToken ct = default)
    {
        // ①メモリ
        if (!forceRefresh && _memory.TryGetValue(url, out var mem) &&
            DateTimeOffset.Now - (mem.FetchedAt ?? DateTimeOffset.MinValue) < MaxAge)
        {
            // A missing FetchedAt counts as MinValue and is never fresh, so the call falls through
            // to disk; with MaxAge at 6h, an entry fetched 5h ago is returned here.
            return mem;
        }

        // ②ディスク
        var cacheFile = CacheFileFor(url);
        // cached holds any usable disk copy, fresh or stale, and fresh records whether it is
        // younger than MaxAge.
        EpisodeListResult? cached = null;
        bool fresh = false;
        if (File.Exists(cacheFile))
        {
            try
            {
                cached = JsonSerializer.Deserialize<EpisodeListResult>(
                    await File.ReadAllTextAsync(cacheFile, ct), JsonOpts);
                // 成功かつ 1 件以上あるものだけ使う。
                if (cached is { Success: true, Items.Count: > 0 })
                {
                    // The local DateTime from the file system converts implicitly to
                    // DateTimeOffset.
                    cached.FetchedAt ??= File.GetLastWriteTime(cacheFile); // 取得時刻が無ければ書き込み時刻で補う
                    fresh = cached.FetchedAt is { } f && DateTimeOffset.Now - f < MaxAge;
                }
                else
                {
                    // A failed or empty disk copy is dropped entirely, so it cannot be used as a
                    // fallback either.
                    cached = null;
                }
            }
            catch (Exception ex)
            {
                _log?.Error($"목록 캐시 읽기 실패: {cacheFile}", ex);
                cached = null;
            }
        }

        // 新しければ即返す。古いものは捨てず、取得失敗時の戻り先に使う。
        if (!forceRefresh && cached is not null && fresh)
        {
            // Promoting the disk copy to memory lets the next call stop at step one.
            _memory[url] = cached;
            return cached;
        }

        // 同じ URL の同時取得を 1 本にまとめる。
        var task = _inFlight.GetOrAdd(url, u => new Lazy<Task<EpisodeListResult>>(
            () => _inner.FetchAsync(u, forceRefresh: true, CancellationToken.None)));
        // Lazy makes sure only one factory call starts the inner fetch even if GetOrAdd races, and
        // every concurrent caller awaits that same task. The shared fetch takes no caller's token:
        // a caller that cancels stops only its own wait.
        EpisodeListResult result;
        try
        {
            result = await task.Value.WaitAsync(ct);
        }
        finally
        {
            // Removed whether the fetch succeeded or threw, so the next call starts a new fetch;
            // an exception propagates without falling back to the stale copy.
            _inFlight.TryRemove(url, out _);
        }

        // 失敗時は古いキャッシュがあればそれを返す。
        if (!result.Success)
        {
            // Nothing is stored on failure, and the caller gets the stale copy if there is one,
            // otherwise the failure result.
            return cached ?? result;
        }

        // This timestamp is what the MaxAge checks in steps one and two measure against.
        result.FetchedAt = DateTimeOffset.Now;

        // 空はキャッシュに入れない。
        // クールが明けたタイミングでキャッシュを掴むと Items=[] が 6h 残り、
        // その間は新着が見つからないバグを自分で作る。
        if (result.Items.Count == 0)
        {
            return cached ?? result;
        }

        // Memory is updated before the disk write, so a failed write still serves this result for
        // the rest of the run.
        _memory[url] = result;
        try
        {
            Directory.CreateDirectory(_cacheDir);
            await File.WriteAllTextAsync(cacheFile, JsonSerializer.Serialize(result, JsonOpts), ct);
        }
        catch (Exception ex)
        {
            _log?.Error($"목록 캐시 저장 실패: {cacheFile}", ex);
        }
        return result;
    }

    private string CacheFileFor(string url)
    {
        // The name is the first 16 hex characters of the URL's SHA-256, lowercased, so the same
        // URL always maps to the same file; unlike the memory maps, it depends on the URL's exact
        // letter case.
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..16].ToLowerInvariant();
        return Path.Combine(_cacheDir, name + ".json");
    }
}
