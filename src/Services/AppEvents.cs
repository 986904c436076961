using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TverDownloader.Services;

/// <summary>言語切替を全 ViewModel に通知するメッセージ。</summary>
public sealed record LanguageChangedMessage;

/// <summary>ダウンロード済み一覧が変わったことを通知するメッセージ。</summary>
public sealed record DownloadedFilesChangedMessage;
