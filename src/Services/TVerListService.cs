/*
 * Lists TVer content for a URL by calling TVer's web APIs directly and turning the JSON into
 * EpisodeItem lists inside an EpisodeListResult. FetchAsync routes by URL shape. Specials pages go
 * to a contents API without a session. Series and episode pages first get a browser session and
 * then call season or episode endpoints with it appended. Any other URL is handed to yt-dlp. The
 * session uid and token are cached in fields shared by every call and guarded by a semaphore, so
 * EnsureSessionAsync must run before any authenticated CallApiAsync. On the TVer paths, exceptions
 * and cancellation become an Error string instead of being thrown.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using TverDownloader.Helpers;
using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>
/// tver.jp 목록 조회 전용. TVer 프론트엔드가 사용하는 API를 호출합니다.
///
/// 흐름: ① 브라우저 세션(platform_uid + platform_token) 발급
///       ② 시리즈 → callSeriesSeasons(인증 없음)로 회차 id 나열
///          에피소드 → callEpisode(인증 필요)로 단건 조회
///       ③ 회차별 callSeasonEpisodes(인증 필요)로 메타데이터
/// </summary>
public sealed partial class TVerListService : IEpisodeListService
{
    /// <summary>
    /// Used only as the fallback for URLs that match neither TVer pattern.
    /// </summary>
    private readonly IYtDlpService _ytDlp;
    private readonly ILogService _log;

    // 세션 캐시 — 한 번 발급받은 값을 계속 사용합니다.
    private string? _platformUid;
    /// <summary>
    /// Filled by EnsureSessionAsync and read by CallApiAsync when withAuth is true; nothing here
    /// clears them, so a session lasts as long as this service instance.
    /// </summary>
    private string? _platformToken;
    /// <summary>
    /// Lets only one session request run at a time, so concurrent FetchAsync calls do not each
    /// create a session.
    /// </summary>
    private readonly SemaphoreSlim _sessionGate = new(1, 1);

    public TVerListService(IYtDlpService ytDlp, ILogService log)
    {
        _ytDlp = ytDlp;
        _log = log;
    }

    /// <summary>
    /// The specials pattern is checked before the series/episodes pattern, and a specials URL skips
    /// session setup because its API is called without auth.
    /// </summary>
    public async Task<EpisodeListResult> FetchAsync(string url, bool forceRefresh = false, CancellationToken ct = default)
    {
        // 스페셜 특집 URL → TVer의 별도 API로 라인업을 조회합니다.
        if (SpecialsUrlRegex().Match(url) is { Success: true } sm)
        {
            // Groups 1 and 2 are the two path segments after /specials/, e.g.
            // tver.jp/specials/abc/def_1 gives mainId abc and specialId def_1.
            try { return await FetchSpecialsAsync(sm.Groups[1].Value, sm.Groups[2].Value, ct); }
            catch (OperationCanceledException) { return new EpisodeListResult { Error = "취소되었습니다." }; }
            catch (Exception ex)
            {
                _log.Error("TVer 스페셜 목록 조회 실패: " + url, ex);
                return new EpisodeListResult { Error = ex.Message };
            }
        }

        // TVer 시리즈/에피소드 URL이 아니면(라이브 채널 등) yt-dlp로 폴백합니다.
        var m = TverUrlRegex().Match(url);
        // The yt-dlp result is returned unchanged; this call sits outside the try, so the catch
        // blocks below do not cover it.
        if (!m.Success) return await _ytDlp.FetchEpisodeListAsync(url, ct);

        try
        {
            // Both branches call authenticated endpoints (callSeasonEpisodes or callEpisode), so
            // the session must exist before either runs.
            await EnsureSessionAsync(ct);
            // Group 1 is either "series" or "episodes", in any letter case, as the regex matches.
            return m.Groups[1].Value.Equals("series", StringComparison.OrdinalIgnoreCase)
                ? await FetchSeriesAsync(m.Groups[2].Value, ct)
                : await FetchEpisodeAsync(m.Groups[2].Value, ct);
        }
        catch (OperationCanceledException) { return new EpisodeListResult { Error = "취소되었습니다." }; }
        catch (Exception ex)
        {
            _log.Error("TVer 목록 조회 실패: " + url, ex);
            return new EpisodeListResult { Error = ex.Message };
        }
    }

    /// <summary>브라우저 세션을 발급받습니다(아직 없을 때).</summary>
    private async Task EnsureSessionAsync(CancellationToken ct)
    {
        // Fast path that skips the lock once both values are cached.
        if (_platformUid != null && _platformToken != null) return;
        await _sessionGate.WaitAsync(ct);
        try
        {
            // Checked again inside the gate, so a caller that waited while another created the
            // session returns here instead of requesting a second one.
            if (_platformUid != null) return;
            using var req = new HttpRequestMessage(
                HttpMethod.Post, "https://platform-api.tver.jp/v2/api/platform_users/browser/create");
            req.Content = new StringContent("device_type=pc", System.Text.Encoding.UTF8,
                "application/x-www-form-urlencoded");
            // A non-success status throws before the fields are assigned, so they stay null and
            // the next call tries again.
            using var res = await Http.Client.SendAsync(req, ct);
            res.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            // GetProperty throws if result or either field is missing, and FetchAsync turns that
            // into an error result.
            var result = doc.RootElement.GetProperty("result");
            _platformUid = result.GetProperty("platform_uid").GetString();
            _platformToken = result.GetProperty("platform_token").GetString();
        }
        finally { _sessionGate.Release(); }
    }

    /// <summary>
    /// Flat name/value pairs: even indexes hold header names and odd indexes hold their values,
    /// which CallApiAsync reads two at a time.
    /// </summary>
    private static readonly string[] ApiHeaders =
    {
        "x-tver-platform-type", "web",
        "Origin", "https://tver.jp",
        "Referer", "https://tver.jp/",
    };

    /// <summary>TVer API를 호출해 JSON을 반환합니다. withAuth면 쿼리에 인증 파라미터를 추가합니다.</summary>
    private async Task<JsonDocument> CallApiAsync(string apiUrl, bool withAuth, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, apiUrl);
        // The condition i + 1 < Length stops before a trailing name that has no value.
        for (int i = 0; i + 1 < ApiHeaders.Length; i += 2)
            req.Headers.TryAddWithoutValidation(ApiHeaders[i], ApiHeaders[i + 1]);
        if (withAuth)
        {
            // Picks the joiner so the auth pair follows any existing query, e.g. ...?sort_key=new
            // becomes ...?sort_key=new&platform_uid=..., while a bare path gets ?platform_uid=....
            char sep = apiUrl.Contains('?') ? '&' : '?';
            req.RequestUri = new Uri(apiUrl + sep + "platform_uid=" + _platformUid
                                     + "&platform_token=" + _platformToken);
        }
        // The caller owns the returned JsonDocument and must dispose it; non-success statuses
        // throw.
        using var res = await Http.Client.SendAsync(req, ct);
        res.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
    }

    /// <summary>시리즈: 회차(시즌) id 목록 → 회차별 에피소드 조회(병렬).</summary>
    private async Task<EpisodeListResult> FetchSeriesAsync(string seriesId, CancellationToken ct)
    {
        using var seasons = await CallApiAsync(
            $"https://service-api.tver.jp/api/v1/callSeriesSeasons/{seriesId}", false, ct);

        var result = new EpisodeListResult();
        // A missing or non-array contents gives an empty result with no Error, which counts as
        // success.
        if (!seasons.RootElement.TryGetProperty("result", out var root)
            || !root.TryGetProperty("contents", out var list)
            || list.ValueKind != JsonValueKind.Array)
            return result;

        // 회차 id 추출
        var ids = list.EnumerateArray()
            .Where(c => c.TryGetProperty("type", out var t) && t.GetString() == "season")
            .Select(c => Str(c.GetProperty("content"), "id"))
            .Where(id => !string.IsNullOrEmpty(id))
            .ToList();

        // Requests every season at once. Task.WhenAll keeps results in the order of ids, so items
        // come out season by season in API order. One failed request makes the whole series an
        // error in FetchAsync.
        var docs = await Task.WhenAll(ids.Select(id => CallApiAsync(
            $"https://platform-api.tver.jp/service/api/v1/callSeasonEpisodes/{id}", true, ct)));

        foreach (var doc in docs)
        {
            // Each document is disposed after its items are built, because JsonElements are only
            // valid while their document lives.
            using (doc)
                foreach (var ep in ParseSeasonEpisodes(doc.RootElement))
                {
                    result.Items.Add(ep);
                    // The first non-null series title becomes the page title, and ??= keeps it
                    // once it is set.
                    result.PageTitle ??= ep.SeriesTitle;
                }
        }
        return result;
    }

    /// <summary>단건 에피소드(라이브 포함): callEpisode로 에피소드 하나를 조회합니다.</summary>
    private async Task<EpisodeListResult> FetchEpisodeAsync(string episodeId, CancellationToken ct)
    {
        // ToItem is called with its default live=false here, so the item gets an /episodes/ URL.
        using var doc = await CallApiAsync(
            $"https://platform-api.tver.jp/service/api/v1/callEpisode/{episodeId}", true, ct);

        var result = new EpisodeListResult();
        if (doc.RootElement.TryGetProperty("result", out var root)
            && root.TryGetProperty("episode", out var ep)
            && ep.TryGetProperty("content", out var content))
        {
            var item = ToItem(content);
            // The page title falls back to the episode title when there is no series title.
            if (item != null) { result.Items.Add(item); result.PageTitle = item.SeriesTitle ?? item.Title; }
        }
        return result;
    }

    /// <summary>
    /// 스페셜 특집 라인업: 특집에 포함된 콘텐츠 목록을 한 번에 받아옵니다.
    /// </summary>
    private async Task<EpisodeListResult> FetchSpecialsAsync(string mainId, string specialId, CancellationToken ct)
    {
        // Called without auth, which is why FetchAsync skips EnsureSessionAsync for specials; the
        // newest-first sort is fixed.
        using var doc = await CallApiAsync(
            $"https://contents-api.tver.jp/contents/api/v1/specials/{mainId}/contents/{specialId}?sort_key=new",
            false, ct);

        var result = new EpisodeListResult();
        // This response nests contents → content → contents, unlike the result-rooted season
        // response.
        if (!doc.RootElement.TryGetProperty("contents", out var root)
            || !root.TryGetProperty("content", out var spec)
            || !spec.TryGetProperty("contents", out var list)
            || list.ValueKind != JsonValueKind.Array)
            return result;

        foreach (var node in list.EnumerateArray())
        {
            var type = Str(node, "type");
            if (!node.TryGetProperty("content", out var c)) continue;
            var id = Str(c, "id");
            var title = Str(c, "title");
            // Entries without a usable id or title are skipped instead of failing the whole list.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(title)) continue;

            // Accepts either the snake_case or the camelCase thumbnail key, then prefixes the
            // relative path with the statics host.
            var thumb = Str(c, "thumbnail_path") ?? Str(c, "thumbnailPath");
            // Only type "series" counts as a series; any other type, including a missing one, is
            // treated as an episode.
            var series = type == "series";
            result.Items.Add(new EpisodeItem
            {
                Id = id,
                Title = title.Trim(),
                // 시리즈 항목은 /series/ 경로, 그 외는 /episodes/ 경로를 사용합니다.
                Url = series ? "https://tver.jp/series/" + id : "https://tver.jp/episodes/" + id,
                IsSeries = series,
                Thumbnail = string.IsNullOrEmpty(thumb) ? null : "https://statics.tver.jp" + thumb,
                Duration = Num(c, "duration"),
                SeriesTitle = Str(c, "seriesTitle"),
                Label = Str(c, "broadcastDateLabel") ?? Str(c, "broadcasterName"),
            });
        }

        // The page title is set only when the special's title is a JSON string.
        if (spec.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String)
            result.PageTitle = t.GetString();
        return result;
    }

    /// <summary>회차(시즌) 응답 JSON에서 에피소드 목록을 뽑습니다. (단위 테스트 대상)</summary>
    public static List<EpisodeItem> ParseSeasonEpisodes(JsonElement root)
    {
        var items = new List<EpisodeItem>();
        if (!root.TryGetProperty("result", out var result)
            || !result.TryGetProperty("contents", out var contents)
            || contents.ValueKind != JsonValueKind.Array)
            return items;

        foreach (var node in contents.EnumerateArray())
        {
            // 피드용 거대한 content 모델 대신 우리가 필요한 필드만 꺼내 직접 만듭니다.
            // 에피소드·라이브 외의 항목은 건너뜁니다.
            var type = node.TryGetProperty("type", out var tp) ? tp.GetString() : null;
            // For type "live", ToItem is called with live true, which gives a /live/ URL and a
            // date-based label.
            if (type is "episode" or "live")
                if (node.TryGetProperty("content", out var c) && ToItem(c, type == "live") is { } item)
                    items.Add(item);
        }
        return items;
    }

    /// <summary>단일 콘텐츠 JSON(content) → EpisodeItem. 유효한 항목이 아니면 null.</summary>
    private static EpisodeItem? ToItem(JsonElement c, bool live = false)
    {
        var id = Str(c, "id");
        var title = Str(c, "title");
        // Returns null when id or title is missing, not a string, or only whitespace.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(title)) return null;

        // Computed for every item but used only for live ones. startAt must be an integer of Unix
        // seconds, shown as month/day in the machine's local time before the live marker; without
        // it the label is just the marker.
        var label = (c.TryGetProperty("startAt", out var start) && start.TryGetInt64(out var epoch))
            ? $"{DateTimeOffset.FromUnixTimeSeconds(epoch).ToLocalTime():M月d日} ライブ"
            : "ライブ";

        // Only the camelCase key is read here, unlike the specials parser.
        var thumb = Str(c, "thumbnailPath");
        // Live items are always marked unavailable and never ending soon. For other items,
        // IsAvailable is true unless isAvailable is JSON false, and IsEndingSoon is true only when
        // isEndingSoon is JSON true.
        return new EpisodeItem
        {
            Id = id,
            Title = title.Trim(),
            Url = (live ? "https://tver.jp/live/" : "https://tver.jp/episodes/") + id,
            SeriesTitle = Str(c, "seriesTitle"),
            Thumbnail = string.IsNullOrEmpty(thumb) ? null : "https://statics.tver.jp" + thumb,
            Duration = Num(c, "duration"),
            Label = live ? label : Str(c, "broadcastDateLabel") ?? Str(c, "broadcasterName"),
            IsLive = live,
            IsAvailable = !live
                && !(c.TryGetProperty("isAvailable", out var avail)
                     && avail.ValueKind == JsonValueKind.False),
            IsEndingSoon = !live
                && c.TryGetProperty("isEndingSoon", out var ending)
                && ending.ValueKind == JsonValueKind.True,
        };
    }

    /// <summary>
    /// Returns null for a missing property or any non-string value, including numbers and JSON
    /// null.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Returns null unless the property is a JSON number readable as a double.
    /// </summary>
    private static double? Num(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)
            ? d : null;

    /// <summary>
    /// The pattern is not anchored, so it matches anywhere in the URL. The id stops at the first
    /// character that is not an ASCII letter or digit, so a trailing query or slash is ignored.
    /// </summary>
    [GeneratedRegex(@"tver\.jp/(series|episodes)/([a-z0-9]+)", RegexOptions.IgnoreCase)]
    private static partial Regex TverUrlRegex();

    /// <summary>
    /// Same shape as TverUrlRegex, except both segments also allow underscores.
    /// </summary>
    [GeneratedRegex(@"tver\.jp/specials/([a-z0-9_]+)/([a-z0-9_]+)", RegexOptions.IgnoreCase)]
    private static partial Regex SpecialsUrlRegex();
}
