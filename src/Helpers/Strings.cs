using System.ComponentModel;
using TverDownloader.Services;

namespace TverDownloader.Helpers;

/// <summary>
/// 화면·메시지 문자열의 진입점. 키는 한국어 원문이며, 현재 언어의 번역을 돌려준다.
/// 화면은 인덱서에 바인딩하므로 언어가 바뀌면 다시 그려진다.
/// </summary>
public sealed class Strings : INotifyPropertyChanged
{
    public static Strings Instance { get; } = new();

    private ILocalizationService? _provider;

    /// <summary>지원 언어 목록(단일 소스). ko는 원문, 그 밖의 언어는 Resources\Strings.{code}.txt.</summary>
    public IReadOnlyList<LanguageOption> Languages { get; } = new[]
    {
        new LanguageOption("ko", "한국어"),
        new LanguageOption("en", "English"),
    };

    public event EventHandler? LanguageChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] => Get(key);

    public void SetProvider(ILocalizationService provider)
    {
        _provider = provider;
        provider.LanguageChanged += (_, _) =>
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        };
    }

    public static string Get(string key) => Instance._provider?.Get(key) ?? key;

    public static string F(string key, params object?[] args) => string.Format(Get(key), args);
}
