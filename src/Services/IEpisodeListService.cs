namespace TverDownloader.Services;

/// <summary>
/// Resolves a series/program page into its episode list.
/// </summary>
public interface IEpisodeListService
{
    /// <param name="forceRefresh">Bypass the cached episode list.</param>
    Task<EpisodeListResult> FetchAsync(string url, bool forceRefresh = false, CancellationToken ct = default);
}
