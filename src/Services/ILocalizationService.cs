namespace TverDownloader.Services;

/// <summary>
/// Provides UI strings in the selected language and switches languages at runtime.
/// </summary>
public interface ILocalizationService
{
    /// <summary>
    /// Current language code, as passed to SetLanguage.
    /// </summary>
    string Language { get; }

    IReadOnlyList<LanguageOption> AvailableLanguages { get; }

    event EventHandler? LanguageChanged;

    /// <summary>
    /// Lookup by key; the key is the source-language text, as the Korean messages passed in the
    /// classifier show.
    /// </summary>
    string Get(string key);

    void SetLanguage(string code);
}
