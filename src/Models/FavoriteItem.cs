/*
 * Plain record of a saved episode or series: identifiers, display text, a series flag and the time
 * it was added.
 */
namespace TverDownloader.Models;

/// <summary>즐겨찾기한 에피소드/시리즈 (favorites.json에 저장).</summary>
public class FavoriteItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string? SeriesTitle { get; set; }
    public string? Thumbnail { get; set; }
    public string? Label { get; set; }
    public bool IsSeries { get; set; }
    public DateTime AddedAt { get; set; }
}
