using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>에피소드 목록 조회 결과.</summary>
public sealed class EpisodeListResult
{
    public List<EpisodeItem> Items { get; set; } = new();
    public string? PageTitle { get; set; }
    public string? Error { get; set; }

    /// <summary>캐시에서 온 경우 원본 조회 시각.</summary>
    public DateTimeOffset? FetchedAt { get; set; }
    /// <summary>
    /// Success depends on Error alone, so a result with no items and no error still counts as
    /// successful.
    /// </summary>
    public bool Success => Error is null;
}
