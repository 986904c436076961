namespace TverDownloader.Services;

/// <summary>
/// Scan index of the output folder, keyed by episode URL, so saved files can be
/// matched to episode entries without re-walking the folder for each one.
/// </summary>
public interface IDownloadedFileIndex
{
    /// <summary>Existing media path for this episode URL / title, or null when missing.</summary>
    string? Find(string episodeUrl, string? title = null, string? seriesTitle = null);

    /// <summary>
    /// Media files in the output folder that no episode entry of the current scan owns.
    /// </summary>
    IReadOnlyList<LocalFile> Unmatched(string? seriesTitle, ISet<string> matchedPaths);

    /// <summary>
    /// Drops the current index so the next lookup or Warmup rescans the output folder.
    /// </summary>
    void Invalidate();

    /// <summary>Kick off a background scan so the first click does not build the index.</summary>
    void Warmup();

    /// <summary>
    /// Raised when the index changes, so views that show saved files can refresh.
    /// </summary>
    event EventHandler? Changed;
}
