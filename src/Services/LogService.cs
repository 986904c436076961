/*
 * Appends timestamped, level-tagged lines to a per-day file in the given folder. One lock
 * serialises writes from any thread, and failed writes are dropped.
 */
using System.IO;

namespace TverDownloader.Services;

/// <summary>
/// 날짜별 파일(app-yyyy-MM-dd.log)에 한 줄씩 기록한다.
/// </summary>
public sealed class LogService : ILogService
{
    private readonly object _gate = new();

    public string LogFolder { get; }

    public LogService(string folder)
    {
        LogFolder = folder;
        Directory.CreateDirectory(folder);
    }

    public void Debug(string message) => Write("DEBUG", message);
    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    /// <summary>
    /// The exception's full text follows the message on a new line.
    /// </summary>
    public void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex is null ? message : message + Environment.NewLine + ex);

    private void Write(string level, string message)
    {
        var now = DateTime.Now;
        // The file name uses the same timestamp as the line, so entries after midnight go to the
        // next day's file.
        var file = Path.Combine(LogFolder, $"app-{now:yyyy-MM-dd}.log");
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
        lock (_gate)
        {
            try { File.AppendAllText(file, line); }
            catch { /* 로그 실패로 앱이 멈추지 않게 */ }
        }
    }
}
