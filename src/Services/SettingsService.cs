/*
 * Reads the settings object once, in the constructor, from a JSON file and writes that same object
 * back on Save. Callers change the shared Settings instance in place and then call Save.
 * SettingsSaved is raised only after a write that did not throw.
 */
using System.IO;
using System.Text.Json;
using TverDownloader.Helpers;
using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>
/// 설정을 JSON 파일로 읽고 쓴다. 파일이 없거나 깨졌으면 기본값으로 시작한다.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;
    private readonly ILogService _log;

    /// <summary>
    /// Get-only, so every caller shares the one instance loaded here, and Save serializes whatever
    /// changes were made to it.
    /// </summary>
    public AppSettings Settings { get; }

    public event EventHandler? SettingsSaved;

    public SettingsService(string filePath, ILogService log)
    {
        _filePath = filePath;
        _log = log;
        Settings = Load();
    }

    private AppSettings Load()
    {
        try
        {
            // A file holding JSON null deserializes to null and falls back to defaults. A missing
            // file skips straight to the defaults below, and a read or parse exception is logged
            // first.
            if (File.Exists(_filePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_filePath), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            _log.Error("설정 파일을 읽지 못해 기본값을 사용합니다.", ex);
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            AtomicFileWriter.WriteAllText(_filePath, JsonSerializer.Serialize(Settings, JsonOptions));
        }
        catch (Exception ex)
        {
            _log.Error("설정 저장 실패", ex);
            // Returning here skips SettingsSaved, so subscribers hear only of saves that wrote the
            // file.
            return;
        }
        SettingsSaved?.Invoke(this, EventArgs.Empty);
    }
}
