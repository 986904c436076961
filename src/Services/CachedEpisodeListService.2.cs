using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>
/// 목록 조회 서비스(<see cref="IEpisodeListService"/>)에 '디스크 캐시 + 메모리 캐시 + 동시 요청 병합'을 입혀 감싼 데코레이터. <br/>
/// 캐시는 <see cref="MaxAge"/> 동안 유효하다. 같은 URL에 대한 동시 호출은 실제 요청 하나를 공유한다. <br/>
/// 항목이 비어 있는 결과나 실패한 결과(Success=false)는 캐시에 저장하지 않으며, 그때 데이터가 있는 캐시가 있으면 그것을 돌려준다.
/// </summary>
public sealed class CachedEpisodeListService : IEpisodeListService
{
    /// <summary>메모리 캐시와 디스크 캐시의 유효시간.</summary>
    internal static TimeSpan MaxAge { get; set; } = TimeSpan.FromHours(6);

    private readonly IEpisodeListService _inner;
    private readonly string _cacheDir;
    private readonly ILogService? _log;
    private readonly ConcurrentDictionary<string, EpisodeListResult> _memory = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Lazy<Task<EpisodeListResult>>> _inFlight = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    public CachedEpisodeListService(IEpisodeListService inner, string cacheDir, ILogService? log = null)
    {
        _inner = inner;
        _cacheDir = cacheDir;
        _log = log;
    }

    public async Task<EpisodeListResult> FetchAsync(string url, bool forceRefresh = false, CancellationToken ct = default)
    {
        // ① 메모리 캐시: 유효시간 안의 결과는 그대로 돌려준다.
        if (!forceRefresh && _memory.TryGetValue(url, out var memHit)
            && DateTimeOffset.Now - (memHit.FetchedAt ?? DateTimeOffset.MinValue) < MaxAge)
            return memHit;

        var file = CacheFileFor(url);
        EpisodeListResult? cached = null;
        var fresh = false;
        if (File.Exists(file))
            try
            {
                cached = JsonSerializer.Deserialize<EpisodeListResult>(await File.ReadAllTextAsync(file, ct), JsonOpts);
                // 항목이 있는 캐시만 사용한다 — 비어 있는 캐시를 재사용하면 만료 전까지 목록이 비게 된다.

                if (cached is { Success: true, Items.Count: > 0 })
                {
                    // A cache file written without FetchedAt takes its age from the file's last
                    // write time, so an older file still expires after MaxAge.
                    cached.FetchedAt ??= (DateTimeOffset)File.GetLastWriteTime(file);
                    fresh = cached.FetchedAt is { } t0 && DateTimeOffset.Now - t0 < MaxAge;
                }
                else
                    cached = null;
            }
            catch (Exception ex)
            {
                _log?.Error($"목록 캐시 읽기 실패: {file}", ex);
                cached = null;
            }
        // A stale disk cache is kept in cached even when not returned, so it can stand in if the
        // fetch below fails or comes back empty.
        if (!forceRefresh && cached != null && fresh)
        {
            _memory[url] = cached;
            return cached;
        }

        // ② 동시 요청 병합: 서로 다른 종류의 호출이 동시에 들어와도 실제 요청은 URL당 하나만 나간다.
        var task = _inFlight.GetOrAdd(url, u => new Lazy<Task<EpisodeListResult>>(
            () => _inner.FetchAsync(u, true, ct), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
        // The shared Lazy task runs with the first caller's token; cancelling that caller fails
        // the task for every caller awaiting it.
        EpisodeListResult result;
        try
        {
            result = await task;
        }
        finally
        {
            // Every awaiter tries the remove, so the entry is gone once the task ends and the next
            // call issues a new request instead of reusing a finished task.
            _inFlight.TryRemove(url, out _);
        }

        if (!result.Success)
        {
            // 실패한 결과(Success=false)는 캐시와 메모리에 올리지 않는다.
            // 캐시가 있으면 캐시를 돌려주고, 없으면 실패 결과를 그대로 돌려준다. 실패 결과를 메모리에 올리면 이후 갱신들이
            // 네트워크에 나가지 않고 같은 결과를 받아 자동 갱신이 아예 중단된다.
            return cached ?? result;
        }
        // The time is stamped here rather than by the inner service so both the memory check and
        // the disk check measure age from the same moment.
        result.FetchedAt = DateTimeOffset.Now;
        // 항목이 없으면 캐시·메모리에 올리지 않고, 캐시가 있으면 그 캐시를 돌려 주고, 없으면 빈 결과를 그대로 돌려 준다.
        if (result.Items.Count == 0) return cached ?? result;
        _memory[url] = result;
        try
        {
            Directory.CreateDirectory(_cacheDir);
            await File.WriteAllTextAsync(file, JsonSerializer.Serialize(result, JsonOpts), ct);
        }
        catch (Exception ex)
        {
            _log?.Error($"목록 캐시 저장 실패: {file}", ex);
        }
        return result;
    }

    /// <summary>캐시 파일 위치 — URL의 SHA256 해시(16진수 16자) + .json</summary>
    private string CacheFileFor(string url)
    {
        // Example: the first 16 hex characters of the SHA256 of the URL become a name like
        // 0123456789abcdef.json; the same URL always maps to the same file.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..16].ToLowerInvariant();
        return Path.Combine(_cacheDir, hash + ".json");
    }
}
