/*
 * Turns launch-at-login on or off for the current user. It writes or deletes a Run registry value
 * holding the quoted path of the running executable. Any failure is logged rather than thrown.
 */
using Microsoft.Win32;
using TverDownloader.Services;

namespace TverDownloader.Helpers;

/// <summary>Windows 시작 시 자동 실행 (HKCU\...\Run 항목).</summary>
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "TverDownloader";

    public static void Apply(bool enable, ILogService log)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // When the process path is unknown, enabling falls through to deleting the value.
            if (enable && Environment.ProcessPath is { } exe)
                key.SetValue(ValueName, $"\"{exe}\"");
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex) { log.Error("자동 실행 설정 실패", ex); }
    }
}
