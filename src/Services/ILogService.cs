namespace TverDownloader.Services;

/// <summary>
/// Lightweight file logger for troubleshooting.
/// </summary>
public interface ILogService
{
    /// <summary>
    /// Folder the log files are written to, for the user to open when troubleshooting.
    /// </summary>
    string LogFolder { get; }

    void Debug(string message);
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? ex = null);
}
