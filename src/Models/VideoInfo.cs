/*
 * Maps a subset of yt-dlp JSON fields onto nullable properties by their snake_case names, so
 * absent fields stay null.
 */
using System.Text.Json.Serialization;

namespace TverDownloader.Models;

/// <summary>yt-dlp -J 출력 중 앱이 쓰는 메타데이터.</summary>
public class VideoInfo
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("series")] public string? Series { get; set; }
    [JsonPropertyName("upload_date")] public string? UploadDate { get; set; }
    [JsonPropertyName("thumbnail")] public string? Thumbnail { get; set; }
    [JsonPropertyName("duration")] public double? Duration { get; set; }
}
