/*
 * Centralises file and folder locations. Persistent data lives under the per-user local
 * application data folder, a temp folder sits beside the executable, and the staging folders sit
 * under the system temp path. It can also create the base folders, copy legacy files from the
 * executable folder, and test whether a path is on the network.
 */
using System.IO;

namespace TverDownloader.Services;

/// <summary>
/// 앱이 쓰는 폴더와 파일 위치. 데이터는 %LOCALAPPDATA%\TverDownloader 아래에 둔다.
/// </summary>
public static class AppPaths
{
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TverDownloader");

    /// <summary>
    /// Computed on each access from DataDir, so they always follow it.
    /// </summary>
    public static string LogsDir => Path.Combine(DataDir, "logs");
    public static string CacheDir => Path.Combine(DataDir, "cache");
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string HistoryFile => Path.Combine(DataDir, "history.json");
    public static string FavoritesFile => Path.Combine(DataDir, "favorites.json");
    public static string QueueFile => Path.Combine(DataDir, "queue.json");
    public static string DefaultWebViewDir => Path.Combine(DataDir, "WebView2");
    public static string FFmpegDir => Path.Combine(DataDir, "ffmpeg");
    public static string YtDlpPath => Path.Combine(DataDir, "yt-dlp", "yt-dlp.exe");

    /// <summary>실행 폴더의 temp (설정의 "exe" 모드).</summary>
    public static string TempDir => Path.Combine(AppContext.BaseDirectory, "temp");

    /// <summary>로컬 임시 폴더 아래의 스테이징 폴더 (중간 파일 / 네트워크 경로로 옮기기 전 결과물).</summary>
    public static string StagingTempDir => Path.Combine(Path.GetTempPath(), "TverDownloader", "temp");
    public static string StagingOutDir => Path.Combine(Path.GetTempPath(), "TverDownloader", "out");

    public static void EnsureDirectories()
    {
        // The staging folders and the ffmpeg and yt-dlp folders are not created here.
        foreach (var dir in new[] { DataDir, LogsDir, CacheDir, TempDir })
            Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// 이전 형식은 설정·기록·즐겨찾기를 실행 폴더에 두었다. 새 위치에 없는 파일만 한 번 복사한다.
    /// </summary>
    public static void MigrateLegacyData(ILogService log)
    {
        foreach (var target in new[] { SettingsFile, HistoryFile, FavoritesFile })
        {
            var legacy = Path.Combine(AppContext.BaseDirectory, Path.GetFileName(target));
            // Skips when there is nothing to copy or the new file already exists, so an existing
            // file is never overwritten and each file is copied at most once.
            if (!File.Exists(legacy) || File.Exists(target)) continue;
            try
            {
                File.Copy(legacy, target);
                log.Info("이전 데이터를 옮겼습니다: " + legacy);
            }
            catch (Exception ex) { log.Error("이전 데이터 이동 실패: " + legacy, ex); }
        }
    }

    /// <summary>UNC 경로(\\server\share)나 네트워크 드라이브면 true.</summary>
    public static bool IsNetworkPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Forward-slash UNC forms count as well, and these cases are decided without touching the
        // file system.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)) return true;
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // A mapped drive is recognised by its drive type; a path that cannot be resolved is
            // treated as local.
            return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch { return false; }
    }
}
