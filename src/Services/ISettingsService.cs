using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>
/// Persists user settings and exposes them.
/// </summary>
public interface ISettingsService
{
    /// <summary>
    /// Shared mutable settings object; edits last only after Save.
    /// </summary>
    AppSettings Settings { get; }
    void Save();

    event EventHandler? SettingsSaved;
}
