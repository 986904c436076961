/*
 * Maps the thumbnail size setting to card width and thumbnail height resources. It applies once
 * when bound and again whenever that setting changes.
 */
using System.Windows;
using TverDownloader.Models;

namespace TverDownloader.Helpers;

/// <summary>
/// 설정의 썸네일 크기(tiny … xlarge)를 App 리소스 CardWidth / ThumbnailHeight로 반영한다.
/// </summary>
public sealed class ThumbnailSizing
{
    public static ThumbnailSizing Instance { get; } = new();

    public void Bind(AppSettings settings)
    {
        Apply(settings.ThumbnailSize);
        settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppSettings.ThumbnailSize)) Apply(settings.ThumbnailSize);
        };
    }

    private static void Apply(string size)
    {
        if (Application.Current is not { } app) return;
        // Unknown or missing size names fall back to 256.
        double width = size switch
        {
            "tiny" => 160, "small" => 200, "large" => 320, "xlarge" => 400, _ => 256,
        };
        app.Resources["CardWidth"] = width;
        // Height keeps a 16:9 ratio, so 256 wide gives 144 high.
        app.Resources["ThumbnailHeight"] = width * 9 / 16;
    }
}
