/*
 * Loads a translation table for the chosen language and answers lookups from it, returning the key
 * itself for anything untranslated. Switching language builds the new table first and only then
 * swaps it in and raises LanguageChanged. A failed read therefore leaves the previous language
 * fully in place.
 */
using System.IO;
using TverDownloader.Helpers;

namespace TverDownloader.Services;

/// <summary>
/// 한국어 원문을 키로 하는 번역표. ko는 원문 그대로이고, 다른 언어는 실행 폴더의
/// Resources\Strings.{code}.txt (한 줄에 "원문&lt;TAB&gt;번역", 줄바꿈은 \n)에서 읽는다.
/// </summary>
public sealed class LocalizationService : ILocalizationService
{
    private readonly ILogService _log;
    private Dictionary<string, string> _table = new();

    public string Language { get; private set; } = "ko";

    public IReadOnlyList<LanguageOption> AvailableLanguages => Strings.Instance.Languages;

    public event EventHandler? LanguageChanged;

    public LocalizationService(ILogService log) => _log = log;

    public string Get(string key) => _table.TryGetValue(key, out var value) ? value : key;

    public void SetLanguage(string code)
    {
        // Asking for the current code again does nothing and fires no event.
        if (code == Language) return;
        var table = new Dictionary<string, string>();
        if (code != "ko")
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", $"Strings.{code}.txt");
            try
            {
                foreach (var line in File.ReadAllLines(file))
                {
                    var tab = line.IndexOf('\t');
                    // Skips lines with no tab, lines that start with a tab, and lines starting
                    // with #; a later duplicate key overwrites an earlier one.
                    if (tab <= 0 || line.StartsWith('#')) continue;
                    table[Unescape(line[..tab])] = Unescape(line[(tab + 1)..]);
                }
            }
            catch (Exception ex)
            {
                _log.Error("번역 파일을 읽지 못했습니다: " + file, ex);
                return;
            }
        }
        _table = table;
        Language = code;
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    private static string Unescape(string s) => s.Replace("\\n", "\n");
}
