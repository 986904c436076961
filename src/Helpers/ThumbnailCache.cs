using System.IO;
using System.Security.Cryptography;
using System.Text;
using TverDownloader.Services;

namespace TverDownloader.Helpers;

/// <summary>
/// 썸네일을 캐시 폴더에 미리 받아 둔다. 카드는 받아 둔 파일이 있으면 그것을, 없으면 URL을 표시한다.
/// </summary>
public static class ThumbnailCache
{
    public static ILogService? Log { get; set; }

    private static string Folder => Path.Combine(AppPaths.CacheDir, "thumbs");

    private static string PathFor(string url) =>
        Path.Combine(Folder, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))) + ".jpg");

    /// <summary>받아 둔 파일 경로, 없으면 URL 그대로.</summary>
    public static string? Resolve(string? url) =>
        url != null && PathFor(url) is var path && File.Exists(path) ? path : url;

    public static async Task PrefetchAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
        var path = PathFor(url);
        if (File.Exists(path)) return;
        try
        {
            var bytes = await Http.Client.GetByteArrayAsync(url).ConfigureAwait(false);
            Directory.CreateDirectory(Folder);
            await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
        }
        catch (Exception ex) { Log?.Debug($"썸네일 미리 받기 실패: {url} — {ex.Message}"); }
    }
}
