using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TverDownloader.Services;

/// <summary>言語切替を全 ViewModel に通知するメッセージ。</summary>
public sealed record LanguageChangedMessage;

/// <summary>ダウンロード済み一覧が変わったことを通知するメッセージ。</summary>
public sealed record DownloadedFilesChangedMessage;

/// <summary>메뉴 이동 요청. MenuKey는 NavItem.Key (예: "Browser", "Downloads", "Day3").</summary>
public sealed record NavigateMessage(string MenuKey);

/// <summary>내장 브라우저에서 열 주소.</summary>
public sealed record BrowserNavigateMessage(string Url);

/// <summary>다운로드 대기열에 넣을 항목. App이 받아 DownloadService.EnqueueAsync로 넘긴다.</summary>
public sealed record EnqueueDownloadMessage(string Url, string? ThumbnailUrl, string? Title, string? EpisodeDateText, string? SeriesTitle);

/// <summary>yt-dlp / FFmpeg 설치·업데이트 상태가 바뀌었음을 알린다.</summary>
public sealed record ToolStatusChangedMessage;
