namespace TverDownloader.Models;

/// <summary>목록 화면의 에피소드(또는 시리즈) 한 항목.</summary>
public class EpisodeItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string? SeriesTitle { get; set; }
    /// <summary>방송일·방송국 같은 짧은 표시 문구.</summary>
    public string? Label { get; set; }
    public string? Thumbnail { get; set; }
    /// <summary>재생 시간(초).</summary>
    public double? Duration { get; set; }
    /// <summary>시리즈 카드면 true — 누르면 회차 목록으로 들어간다.</summary>
    public bool IsSeries { get; set; }
    public bool IsLive { get; set; }
    /// <summary>지금 시청(다운로드) 가능한지. 목록이 따로 알려 주지 않으면 가능으로 본다.</summary>
    public bool IsAvailable { get; set; } = true;
    /// <summary>공개 종료가 가까움.</summary>
    public bool IsEndingSoon { get; set; }
}
