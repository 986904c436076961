/*
 * Turns yt-dlp JSON into episode items. A root with an entries array yields one item per usable
 * entry; otherwise the root itself is read as a single video. Entries lacking an id or address are
 * dropped, so the result may be empty.
 */
using System.Text.Json;
using TverDownloader.Models;

namespace TverDownloader.Helpers;

/// <summary>yt-dlp <c>--flat-playlist -J</c> 출력 → 에피소드 목록. 목록이 아닌 단일 영상이면 항목 1개.</summary>
public static class EpisodeListParser
{
    public static List<EpisodeItem> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var items = new List<EpisodeItem>();
        // An entries property that is not an array counts as no list, so the root is tried as a
        // single video instead.
        if (root.TryGetProperty("entries", out var entries) && entries.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in entries.EnumerateArray())
                if (ToItem(e, entry: true) is { } item) items.Add(item);
        }
        else if (ToItem(root) is { } single)
        {
            items.Add(single);
        }
        return items;
    }

    /// <summary>A flat entry's own address is its "url" (its "webpage_url" can be the list page); a
    /// single video's is its "webpage_url".</summary>
    private static EpisodeItem? ToItem(JsonElement e, bool entry = false)
    {
        var id = Str(e, "id");
        var url = entry ? Str(e, "url") ?? Str(e, "webpage_url") : Str(e, "webpage_url") ?? Str(e, "url");
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(url)) return null;
        var thumb = Str(e, "thumbnail");
        // When there is no thumbnail string, the URL of the last element of the thumbnails array
        // is used; an empty array leaves it null.
        if (thumb == null && e.TryGetProperty("thumbnails", out var ts) && ts.ValueKind == JsonValueKind.Array
            && ts.GetArrayLength() > 0)
            thumb = Str(ts[ts.GetArrayLength() - 1], "url");
        // An eight-character upload_date such as 20240501 becomes the label 2024.05.01; any other
        // length gives no label.
        var date = Str(e, "upload_date");
        return new EpisodeItem
        {
            Id = id,
            Title = (Str(e, "title") ?? id).Trim(),
            Url = url,
            SeriesTitle = Str(e, "series"),
            Thumbnail = thumb,
            Duration = e.TryGetProperty("duration", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetDouble() : null,
            Label = date is { Length: 8 } ? $"{date[..4]}.{date[4..6]}.{date[6..]}" : null,
        };
    }

    /// <summary>
    /// Returns null for a missing property or one that is not a JSON string, so numbers are never
    /// read as text.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
