using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TverDownloader.Helpers;
using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>FFmpeg 설치/업데이트/버전 조회 구현체.</summary>
public sealed class FFmpegService : IFFmpegService
{
    // gyan.dev의 릴리스 버전 엔드포인트 — 최신 릴리스 버전 문자열을 평문으로 돌려준다.
    private const string ReleaseVersionUrl = "https://www.gyan.dev/ffmpeg/builds/release-version";

    private readonly ISettingsService _settings;
    private readonly ILogService _log;

    private static string ManagedPath => Path.Combine(AppPaths.FFmpegDir, "ffmpeg.exe");

    /// <summary>FFmpegService를 생성한다.</summary>
    public FFmpegService(ISettingsService settings, ILogService log)
    {
        _settings = settings;
        _log = log;
    }

    /// <inheritdoc />
    public bool IsInstalled => ResolveExecutablePath() != null;

    /// <inheritdoc />
    public string? ResolveExecutablePath()
    {
        var managed = ManagedPath;
        if (File.Exists(managed)) return managed;
        return YtDlpService.FindOnPath("ffmpeg.exe") ?? YtDlpService.FindOnPath("ffmpeg");
    }

    /// <inheritdoc />
    public async Task<string?> GetVersionAsync(CancellationToken ct = default)
    {
        var exe = ResolveExecutablePath();
        if (exe == null) return null;
        return await GetVersionOfAsync(exe, ct).ConfigureAwait(false);
    }

    private static async Task<string?> GetVersionOfAsync(string exe, CancellationToken ct)
    {
        var result = await ProcessRunner.RunAsync(exe, new[] { "-version" }, timeout: TimeSpan.FromSeconds(20), cancellationToken: ct).ConfigureAwait(false);
        if (result.ExitCode != 0) return null;
        var firstLine = result.Stdout.Split('\n').FirstOrDefault()?.Trim() ?? string.Empty;
        // 예: "ffmpeg version 2024-07-07-... Copyright ..." → "2024-07-07-..." 부분 추출
        var parts = firstLine.Split(' ');
        return parts.Length >= 3 ? parts[2].Trim() : firstLine;
    }

    // 로컬 버전 문자열에는 빌드 접미사가 붙을 수 있으므로 숫자 토큰만 뽑아 비교(IsNewer)에 쓴다.
    private static string? ExtractVersionNumber(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        var match = Regex.Match(version, @"\d+(\.\d+)*");
        return match.Success ? match.Value : null;
    }

    /// <inheritdoc />
    public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default)
    {
        var result = new UpdateCheckResult();
        try
        {
            // 관리형 ffmpeg.exe가 있으면 그 버전을 기준으로 판단한다.
            var managedExists = File.Exists(ManagedPath);
            result.CurrentVersion = managedExists
                ? await GetVersionOfAsync(ManagedPath, ct).ConfigureAwait(false) ?? ""
                : await GetVersionAsync(ct).ConfigureAwait(false) ?? "";

            var latest = (await Http.Client.GetStringAsync(ReleaseVersionUrl, ct).ConfigureAwait(false)).Trim();
            result.LatestVersion = ExtractVersionNumber(latest) ?? latest;
            result.Success = true;
            // 관리형이 깔려 있지 않으면 설치를 권유하고, 있으면 버전을 비교한다.
            result.UpdateAvailable = !managedExists || VersionHelper.IsNewer(result.LatestVersion, ExtractVersionNumber(result.CurrentVersion));
        }
        catch (OperationCanceledException)
        {
            result.ErrorMessage = "취소됨";
        }
        catch (Exception ex)
        {
            _log.Error("FFmpeg 업데이트 확인 중 오류", ex);
            result.ErrorMessage = ex.Message;
        }
        return result;
    }

    /// <inheritdoc />
    public async Task<bool> EnsureInstalledAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        if (IsInstalled) return true;
        return await InstallAsync(progress, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> UpdateAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var check = await CheckForUpdateAsync(ct).ConfigureAwait(false);
        if (!check.Success) { _log.Warn($"FFmpeg 업데이트 확인 실패: {check.ErrorMessage}"); return false; }
        if (!check.UpdateAvailable) { _log.Info($"FFmpeg 최신 버전입니다: {check.CurrentVersion}"); return true; }
        progress?.Report($"FFmpeg {check.LatestVersion} 업데이트 중...");
        var ok = await InstallAsync(progress, ct).ConfigureAwait(false);
        if (ok) _log.Info($"FFmpeg 업데이트 완료: {check.LatestVersion}");
        return ok;
    }

    private async Task<bool> InstallAsync(IProgress<string>? progress, CancellationToken ct)
    {
        var url = _settings.Settings.FFmpegDownloadUrl;
        var zipPath = Path.Combine(AppPaths.TempDir, $"ffmpeg-{Guid.NewGuid():N}.zip");
        var extractDir = Path.Combine(AppPaths.TempDir, $"ffmpeg-{Guid.NewGuid():N}");
        try
        {
            progress?.Report("FFmpeg 다운로드 중...");
            _log.Info($"FFmpeg 다운로드 시작: {url}");
            await DownloadFileAsync(url, zipPath, progress, ct).ConfigureAwait(false);

            progress?.Report("FFmpeg 압축 해제 중...");
            ZipFile.ExtractToDirectory(zipPath, extractDir);

            var ffmpegExe = Directory.EnumerateFiles(extractDir, "ffmpeg.exe", SearchOption.AllDirectories).FirstOrDefault();
            if (ffmpegExe == null)
            {
                _log.Error("다운로드한 패키지에서 ffmpeg.exe를 찾을 수 없습니다.");
                return false;
            }
            Directory.CreateDirectory(AppPaths.FFmpegDir);
            var binDir = Path.GetDirectoryName(ffmpegExe)!;
            foreach (var file in Directory.EnumerateFiles(binDir, "*.exe"))
            {
                File.Copy(file, Path.Combine(AppPaths.FFmpegDir, Path.GetFileName(file)), overwrite: true);
            }

            progress?.Report("FFmpeg 확인 중...");
            var ver = await GetVersionAsync(ct).ConfigureAwait(false);
            if (ver == null)
            {
                _log.Error("설치된 FFmpeg 실행 확인에 실패했습니다.");
                return false;
            }
            _log.Info($"FFmpeg 설치 완료: {ver}");
            return true;
        }
        catch (OperationCanceledException)
        {
            _log.Warn("FFmpeg 설치가 취소되었습니다.");
            return false;
        }
        catch (Exception ex)
        {
            _log.Error("FFmpeg 설치 중 오류가 발생했습니다.", ex);
            return false;
        }
        finally
        {
            try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
            try { if (Directory.Exists(extractDir)) Directory.Delete(extractDir, recursive: true); } catch { }
        }
    }

    internal static async Task DownloadFileAsync(string url, string destPath, IProgress<string>? progress, CancellationToken ct)
    {
        using var response = await Http.Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var output = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 262144, useAsync: true);
        var buffer = new byte[262144];
        long received = 0;
        var lastReport = DateTime.MinValue;
        int read;
        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            received += read;
            if (total.HasValue && (DateTime.Now - lastReport).TotalMilliseconds > 500)
            {
                lastReport = DateTime.Now;
                progress?.Report($"다운로드 중... {received * 100.0 / total.Value:0}% " +
                                 $"({FormatHelper.FormatBytes(received)}/{FormatHelper.FormatBytes(total.Value)})");
            }
        }
    }
}
