namespace TverDownloader.Helpers;

/// <summary>요일 이름(번역 키). 인덱스는 Day0(일요일) … Day6(토요일).</summary>
public static class DayNames
{
    public static string[] All { get; } = { "일요일", "월요일", "화요일", "수요일", "목요일", "금요일", "토요일" };

    public static string Get(int day) => Strings.Get(All[day]);
}
