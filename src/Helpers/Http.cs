using System.Net.Http;

namespace TverDownloader.Helpers;

/// <summary>앱 전체가 함께 쓰는 HttpClient.</summary>
public static class Http
{
    public static HttpClient Client { get; } = Create(TimeSpan.FromMinutes(10));

    /// <summary>IP 확인 전용 — 짧은 제한 시간으로 다른 요청과 분리한다.</summary>
    public static HttpClient IpCheck { get; } = Create(TimeSpan.FromSeconds(15));

    private static HttpClient Create(TimeSpan timeout)
    {
        var client = new HttpClient { Timeout = timeout };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("TverDownloader/" + AppVersion.String);
        return client;
    }
}
