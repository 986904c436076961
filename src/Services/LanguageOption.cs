namespace TverDownloader.Services;

/// <summary>언어 코드와 표시 이름.</summary>
public record LanguageOption(string Code, string Name);
