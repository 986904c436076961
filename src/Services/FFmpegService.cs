/*
 * Locates, queries, checks and installs an ffmpeg executable, preferring a copy in the managed
 * folder over one found on the system PATH. Version queries run the resolved executable with
 * -version and take the third word of the first output line. CheckForUpdateAsync compares that
 * version with the text fetched from ReleaseVersionUrl. UpdateAsync and EnsureInstalledAsync both
 * lead to InstallAsync, which downloads the zip from the URL in settings, extracts it to a
 * temporary folder, copies the executables beside ffmpeg.exe into the managed folder and then
 * confirms the result by running it. Its temporary files are deleted whatever the outcome.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.RegularExpressions;
using TverDownloader.Helpers;
using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>
/// FFmpeg 설치·PATH 확인·버전·업데이트를 담당한다.
/// 관리 폴더의 ffmpeg를 우선하고, 없으면 시스템 PATH에서 찾는다.
/// </summary>
public sealed class FFmpegService : IFFmpegService
{
    private const string ReleaseVersionUrl = "https://www.gyan.dev/ffmpeg/builds/release-version";

    private readonly ISettingsService _settings;
    private readonly ILogService _log;

    /// <summary>
    /// Fixed location; whether a file exists here decides whether a managed copy counts as present
    /// in ResolveExecutablePath and CheckForUpdateAsync.
    /// </summary>
    private static string ManagedPath => Path.Combine(AppPaths.FFmpegDir, "ffmpeg.exe");

    public FFmpegService(ISettingsService settings, ILogService log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Only checks that a path resolves and does not run it, so an executable that fails to start
    /// still counts as installed.
    /// </summary>
    public bool IsInstalled => ResolveExecutablePath() != null;

    /// <summary>관리 폴더 우선, 없으면 시스템 PATH.</summary>
    public string? ResolveExecutablePath()
    {
        var managed = ManagedPath;
        if (File.Exists(managed)) return managed;
        // The name with the extension is tried first; the bare name is looked up only when that
        // returns null.
        return YtDlpService.FindOnPath("ffmpeg.exe") ?? YtDlpService.FindOnPath("ffmpeg");
    }

    public async Task<string?> GetVersionAsync(CancellationToken ct = default)
    {
        var exe = ResolveExecutablePath();
        if (exe is null) return null;
        return await GetVersionOfAsync(exe, ct).ConfigureAwait(false);
    }

    private static async Task<string?> GetVersionOfAsync(string exe, CancellationToken ct)
    {
        var result = await ProcessRunner.RunAsync(
            exe, new[] { "-version" },
            timeout: TimeSpan.FromSeconds(20),
            hideWindow: true, ct: ct).ConfigureAwait(false);
        if (result.ExitCode != 0) return null;
        var first = result.Stdout.Split('\n').FirstOrDefault()?.Trim() ?? string.Empty;
        var words = first.Split(' ');
        // With fewer than three words the whole trimmed line is returned instead.
        return words.Length >= 3 ? words[2].Trim() : first;
    }

    // "7.1.2-full_build" → "7.1.2"
    private static string? ExtractVersionNumber(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        // Takes the first run of digits joined by dots and drops everything else; a string with no
        // digit gives null.
        var m = Regex.Match(version, @"\d+(\.\d+)*");
        return m.Success ? m.Value : null;
    }

    public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default)
    {
        var result = new UpdateCheckResult();
        try
        {
            // The managed copy is queried directly because GetVersionAsync would fall back to a
            // PATH copy. In either case a failed version query becomes an empty string.
            bool managedExists = File.Exists(ManagedPath);
            // 관리본이 있으면 그 버전을, 없으면 PATH에서 찾은 버전을 현재 버전으로 본다.
            result.CurrentVersion = managedExists
                ? (await GetVersionOfAsync(ManagedPath, ct).ConfigureAwait(false) ?? "")
                : (await GetVersionAsync(ct).ConfigureAwait(false) ?? "");

            var latest = (await Http.Client.GetStringAsync(ReleaseVersionUrl, ct).ConfigureAwait(false)).Trim();
            // If the fetched text holds no number, the raw trimmed text is kept as LatestVersion.
            result.LatestVersion = ExtractVersionNumber(latest) ?? latest;
            // Reached only when both version queries and the request succeeded; any exception
            // leaves Success false with ErrorMessage filled in.
            result.Success = true;
            // 관리본이 없으면 시스템 버전과 상관없이 설치가 필요하다.
            result.UpdateAvailable = !managedExists
                || VersionHelper.IsNewer(result.LatestVersion, ExtractVersionNumber(result.CurrentVersion));
        }
        catch (OperationCanceledException) { result.ErrorMessage = "취소됨"; }
        catch (Exception ex)
        {
            _log.Error("FFmpeg 업데이트 확인 중 오류", ex);
            result.ErrorMessage = ex.Message;
        }
        return result;
    }

    public async Task<bool> EnsureInstalledAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Returns true without downloading anything when a PATH copy exists, even if there is no
        // managed copy.
        if (IsInstalled) return true;
        return await InstallAsync(progress, ct).ConfigureAwait(false);
    }

    public async Task<bool> UpdateAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var check = await CheckForUpdateAsync(ct).ConfigureAwait(false);
        // A failed check stops here, so nothing is downloaded when the version source cannot be
        // read.
        if (!check.Success) { _log.Warn($"FFmpeg 업데이트 확인 실패: {check.ErrorMessage}"); return false; }
        if (!check.UpdateAvailable)
        {
            _log.Info($"FFmpeg 최신 버전입니다: {check.CurrentVersion}");
            // Being up to date counts as success.
            return true;
        }
        progress?.Report($"FFmpeg {check.LatestVersion} 업데이트 중...");
        var ok = await InstallAsync(progress, ct).ConfigureAwait(false);
        if (ok) _log.Info($"FFmpeg 업데이트 완료: {check.LatestVersion}");
        return ok;
    }

    // 다운로드 → 압축 해제 → 관리 폴더로 복사 → 확인
    private async Task<bool> InstallAsync(IProgress<string>? progress, CancellationToken ct)
    {
        var url = _settings.Settings.FFmpegDownloadUrl;
        // The zip and the extraction folder each get their own Guid, so repeated or leftover
        // installs never collide in the shared temp folder.
        var zipPath = Path.Combine(AppPaths.TempDir, $"ffmpeg-{Guid.NewGuid():N}.zip");
        var extractDir = Path.Combine(AppPaths.TempDir, $"ffmpeg-{Guid.NewGuid():N}");
        try
        {
            progress?.Report("FFmpeg 다운로드 중...");
            _log.Info($"FFmpeg 다운로드 시작: {url}");
            await DownloadFileAsync(url, zipPath, progress, ct).ConfigureAwait(false);

            progress?.Report("FFmpeg 압축 해제 중...");
            ZipFile.ExtractToDirectory(zipPath, extractDir);

            // ffmpeg.exe가 있는 폴더의 실행 파일을 모두 관리 폴더로 복사한다.
            var found = Directory.EnumerateFiles(extractDir, "ffmpeg.exe", SearchOption.AllDirectories).FirstOrDefault();
            // If the package holds several ffmpeg.exe files, only the first one enumerated is
            // used.
            if (found is null) { _log.Error("다운로드한 패키지에서 ffmpeg.exe를 찾을 수 없습니다.", null); return false; }

            Directory.CreateDirectory(AppPaths.FFmpegDir);
            var binDir = Path.GetDirectoryName(found)!;
            // Only .exe files from that one folder are copied, each overwriting any existing file
            // of the same name; other files in that folder stay behind.
            foreach (var file in Directory.EnumerateFiles(binDir, "*.exe"))
            {
                var dest = Path.Combine(AppPaths.FFmpegDir, Path.GetFileName(file));
                File.Copy(file, dest, true);
            }

            progress?.Report("FFmpeg 확인 중...");
            // GetVersionAsync resolves the managed path first, so this runs the freshly copied
            // ffmpeg.exe.
            var version = await GetVersionAsync(ct).ConfigureAwait(false);
            if (version is null) { _log.Error("설치된 FFmpeg 실행 확인에 실패했습니다.", null); return false; }
            _log.Info($"FFmpeg 설치 완료: {version}");
            return true;
        }
        catch (OperationCanceledException) { _log.Warn("FFmpeg 설치가 취소되었습니다."); return false; }
        catch (Exception ex) { _log.Error("FFmpeg 설치 중 오류가 발생했습니다.", ex); return false; }
        finally
        {
            // Cleanup errors are ignored so they cannot replace the method's result.
            try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
            try { if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true); } catch { }
        }
    }

    internal static async Task DownloadFileAsync(string url, string destPath, IProgress<string>? progress, CancellationToken ct)
    {
        // ResponseHeadersRead lets the body stream to disk in 256 KB chunks instead of being
        // buffered whole in memory.
        using var response = await Http.Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Null when the server sends no length; in that case no progress is reported at all.
        var total = response.Content.Headers.ContentLength;

        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var output = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, useAsync: true);
        var buffer = new byte[256 * 1024];
        long received = 0;
        // MinValue makes the first chunk report immediately; after that, reports come at most
        // about every 500 ms.
        var lastReport = DateTime.MinValue;
        int read;
        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            received += read;
            if (total.HasValue && (DateTime.Now - lastReport).TotalMilliseconds > 500)
            {
                lastReport = DateTime.Now;
                // For example, 52,428,800 of 104,857,600 bytes received gives 50%.
                progress?.Report($"다운로드 중... {received * 100.0 / total.Value:0}% " +
                                 $"({FormatHelper.FormatBytes(received)}/{FormatHelper.FormatBytes(total.Value)})");
            }
        }
    }
}
