namespace TverDownloader.Services;

/// <summary>UI 표시 언어.</summary>
public record LanguageOption(string Code, string Name);
