/*
 * Classify turns yt-dlp output and its exit code into a FailureReason. It tests fixed groups of
 * phrases in a set order and returns the reason of the first group that matches. ToUserMessage
 * then maps that reason to a localized message through Strings.Get. Because matching is by
 * substring and ignores case, the order of the groups decides the result whenever the output
 * contains phrases from more than one group.
 */
using TverDownloader.Models;

namespace TverDownloader.Helpers;

/// <summary>
/// Maps yt-dlp error output to a user-facing message and a failure reason.
/// yt-dlp prints recognizable English phrases; we match them case-insensitively.
/// </summary>
public static class YtDlpErrorClassifier
{
    public static FailureReason Classify(string output, int exitCode)
    {
        // A zero exit code counts as success, so the output is not inspected even if it contains
        // error phrases.
        if (exitCode == 0)
        {
            return FailureReason.None;
        }

        // Null output is treated as empty text; with a nonzero exit code it falls through every
        // group to Unknown.
        var text = output ?? string.Empty;

        // DRM is checked first, so output that mentions DRM next to a login, 403 or network phrase
        // is reported as DrmProtected.
        if (ContainsAny(text, "DRM", "drm protected", "Widevine", "encrypted with"))
        {
            return FailureReason.DrmProtected;
        }

        // Login phrases are checked before geo phrases, so "only available for registered users"
        // gives LoginRequired even though the geo group also has "only available in".
        if (ContainsAny(text,
                "only available for registered users",
                "login required",
                "--username and --password",
                "please log in",
                "This video requires a login",
                "members-only",
                "sign in"))
        {
            return FailureReason.LoginRequired;
        }

        if (ContainsAny(text,
                "not made this video available in your country",
                "not available in your country",
                "geo-restrict",
                "georestrict",
                "geo restrict",
                "not available from your location",
                "only available in"))
        {
            return FailureReason.GeoRestricted;
        }

        if (ContainsAny(text,
                "Unsupported URL",
                "no suitable InfoExtractor",
                "not supported",
                "Unsupported site"))
        {
            return FailureReason.UnsupportedUrl;
        }

        // This group comes before the network group, so "Unable to download webpage: HTTP Error
        // 404" yields NotFound rather than NetworkError.
        if (ContainsAny(text,
                "HTTP Error 404",
                "404 Not Found",
                "does not exist",
                "has been removed",
                "Expired",
                "no longer available"))
        {
            return FailureReason.NotFound;
        }

        if (ContainsAny(text,
                "HTTP Error 403",
                "403 Forbidden",
                "Access Denied"))
        {
            return FailureReason.AccessDenied;
        }

        if (ContainsAny(text,
                "No space left",
                "Errno 28",
                "disk full",
                "not enough space"))
        {
            return FailureReason.DiskFull;
        }

        // This is the broadest group and is checked last, so every more specific reason above
        // takes precedence.
        if (ContainsAny(text,
                "urlopen error",
                "timed out",
                "Timeout",
                "ConnectionError",
                "Connection refused",
                "Network is unreachable",
                "getaddrinfo failed",
                "Unable to download",
                "Temporary failure",
                "EOF occurred",
                "Remote end closed connection"))
        {
            return FailureReason.NetworkError;
        }

        // A nonzero exit code whose output matches no phrase ends here.
        return FailureReason.Unknown;
    }

    /// <summary>
    /// Returns true at the first needle found in haystack, using ordinal comparison that ignores
    /// case; an empty needle list returns false.
    /// </summary>
    private static bool ContainsAny(string haystack, params string[] needles)
    {
        foreach (var needle in needles)
        {
            if (haystack.Contains(needle, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static string ToUserMessage(FailureReason reason)
    {
        // None maps to an empty string. Classify never returns Cancelled or MissingTool, so those
        // arms apply only to reasons obtained another way. The discard arm reuses the Unknown text
        // for any other enum value.
        return reason switch
        {
            FailureReason.None => string.Empty,
            FailureReason.NetworkError => Strings.Get("네트워크 오류가 발생했습니다. 연결 상태를 확인한 뒤 다시 시도하세요."),
            FailureReason.GeoRestricted => Strings.Get("이 영상은 지역 제한으로 인해 현재 지역에서 이용할 수 없습니다."),
            FailureReason.LoginRequired => Strings.Get("로그인이 필요한 콘텐츠입니다. 브라우저에서 로그인한 뒤 다시 시도하세요."),
            FailureReason.DrmProtected => Strings.Get("DRM으로 보호된 콘텐츠는 다운로드할 수 없습니다."),
            FailureReason.UnsupportedUrl => Strings.Get("지원되지 않는 URL입니다. yt-dlp가 이 사이트를 지원하지 않습니다."),
            FailureReason.NotFound => Strings.Get("영상을 찾을 수 없습니다. 삭제되었거나 기간이 만료되었을 수 있습니다."),
            FailureReason.AccessDenied => Strings.Get("접근이 거부되었습니다. 시청 권한을 확인하세요."),
            FailureReason.DiskFull => Strings.Get("디스크 공간이 부족합니다. 저장 위치의 여유 공간을 확인하세요."),
            FailureReason.Cancelled => Strings.Get("사용자가 취소했습니다."),
            FailureReason.MissingTool => Strings.Get("yt-dlp 또는 FFmpeg을 찾을 수 없습니다. 설정에서 도구 상태를 확인하세요."),
            FailureReason.Unknown => Strings.Get("알 수 없는 오류가 발생했습니다. 로그를 확인하세요."),
            _ => Strings.Get("알 수 없는 오류가 발생했습니다. 로그를 확인하세요."),
        };
    }
}
