/*
 * Schedules or aborts a Windows shutdown by launching shutdown with /s /t or /a, ignoring any
 * launch failure.
 */
using System.Diagnostics;

namespace TverDownloader.Helpers;

/// <summary>Windows shutdown.exe로 컴퓨터 종료를 예약하거나 취소한다.</summary>
public static class SystemShutdown
{
    public static void Schedule(int seconds) => Run($"/s /t {seconds}");

    public static void Abort() => Run("/a");

    private static void Run(string args)
    {
        try { Process.Start(new ProcessStartInfo("shutdown", args) { CreateNoWindow = true, UseShellExecute = false }); }
        catch { }
    }
}
