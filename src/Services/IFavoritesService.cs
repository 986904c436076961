using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>
/// Persisted list of favorited episodes.
/// </summary>
public interface IFavoritesService
{
    /// <summary>
    /// Read-only view; changes go through Toggle and Remove, which raise Changed.
    /// </summary>
    IReadOnlyList<FavoriteItem> Items { get; }

    bool IsFavorite(string url);

    /// <summary>Add when missing, remove when present. Returns true when the toggle added it.</summary>
    bool Toggle(EpisodeItem item);

    /// <summary>
    /// Removes by URL.
    /// </summary>
    void Remove(string url);

    event EventHandler? Changed;
}
