/*
 * Checks the latest yt-dlp release on GitHub and installs its Windows single executable at the
 * app-managed path. CheckForUpdateAsync reads the installed version, fetches the release metadata,
 * picks the yt-dlp.exe and SHA2-256SUMS assets, and decides whether an update is needed.
 * UpdateAsync builds on that result: it first gets the expected hash, then downloads to a temp
 * file, compares hashes, overwrites the managed file after copying it to a .bak backup, and runs
 * --version to confirm it, restoring the backup on failure. EnsureInstalledAsync calls UpdateAsync
 * only when no executable resolves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TverDownloader.Helpers;
using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>
/// yt-dlp를 업데이트합니다.
/// GitHub Releases API로 릴리스 정보를 조회해 단일 실행파일(yt-dlp.exe)을 받습니다.
/// </summary>
public sealed class YtDlpUpdateService : IYtDlpUpdateService
{
    private readonly IYtDlpService _ytDlp;
    private readonly ISettingsService _settings;
    private readonly ILogService _log;

    /// <summary>
    /// The latest-release endpoint returns a single release object, which is deserialized into
    /// GitHubRelease.
    /// </summary>
    private const string LatestReleaseApi =
        "https://api.github.com/repos/yt-dlp/yt-dlp/releases/latest";

    public YtDlpUpdateService(IYtDlpService ytDlp, ISettingsService settings, ILogService log)
    {
        _ytDlp = ytDlp;
        _settings = settings;
        _log = log;
    }

    // GitHub 릴리스 정보 조회 (403은 API 제한)
    private async Task<GitHubRelease?> FetchLatestReleaseAsync(CancellationToken ct)
    {
        // Forbidden is treated as a rate limit: it logs a warning and returns null, so the caller
        // reports a fetch failure. Any other non-success status throws from
        // EnsureSuccessStatusCode and is caught in CheckForUpdateAsync.
        using var response = await Http.Client.GetAsync(LatestReleaseApi, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Forbidden) // API 제한
        {
            _log.Warn("GitHub API 호출 제한에 걸렸습니다. 잠시 후 다시 시도하세요.");
            return null;
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<GitHubRelease>(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Success means the release metadata was fetched, not that an update exists. Errors come back
    /// in ErrorMessage instead of being thrown.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default) // GitHub에서 릴리스 정보를 조회해 비교
    {
        var result = new UpdateCheckResult();

        try
        {
            // Only the managed copy is compared with the release. When it is missing, the
            // displayed CurrentVersion comes from GetVersionAsync(null), but UpdateAvailable is
            // still forced true, so a yt-dlp found elsewhere never stops the managed one from
            // being installed.
            var managedExists = File.Exists(AppPaths.YtDlpPath);

            // 관리 버전은 설치돼 있을 때만 조회 (없으면 생성하지 않음)
            var managedVersion = managedExists
                ? await _ytDlp.GetVersionAsync(AppPaths.YtDlpPath, ct).ConfigureAwait(false)
                : null;

            // 관리 버전이 없으면 현재 사용 중인 yt-dlp 버전을 표시
            result.CurrentVersion = managedVersion ?? await _ytDlp.GetVersionAsync(null, ct).ConfigureAwait(false) ?? "";

            var release = await FetchLatestReleaseAsync(ct).ConfigureAwait(false);
            if (release == null)
            {
                result.ErrorMessage = "GitHub 릴리스 정보를 가져오지 못했습니다.";
                return result;
            }

            result.Success = true;
            result.LatestVersion = release.TagName;
            result.ReleaseNotes = release.Body ?? "";

            // yt-dlp 단일 실행파일 (Windows)
            var asset = release.Assets.FirstOrDefault(a => a.Name.Equals("yt-dlp.exe", StringComparison.OrdinalIgnoreCase));
            // With no yt-dlp.exe asset, DownloadUrl is empty while Success stays true, and
            // UpdateAsync turns that into a failure.
            result.DownloadUrl = asset?.Url ?? "";

            // SHA256 파일
            var sha256Asset = release.Assets.FirstOrDefault(a =>
                a.Name.Equals("SHA2-256SUMS", StringComparison.OrdinalIgnoreCase));
            // Stays null when the release has no sums asset, so FetchExpectedSha256Async returns
            // null and UpdateAsync stops before downloading.
            result.Sha256SumsUrl = sha256Asset?.Url;

            // 설치돼 있지 않으면 항상 새 버전 대상
            result.UpdateAvailable = !managedExists
                || VersionHelper.IsNewer(result.LatestVersion, managedVersion);
        }
        catch (OperationCanceledException)
        {
            result.ErrorMessage = "취소됨";
        }
        catch (Exception ex)
        {
            _log.Error("yt-dlp 업데이트 확인 중 오류", ex);
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    public async Task<string?> EnsureInstalledAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Any executable the service can resolve counts, not only the managed one, and it is
        // returned without contacting GitHub.
        var path = _ytDlp.ResolveExecutablePath();
        if (path != null)
        {
            return path;
        }

        progress?.Report("yt-dlp 설치 중...");
        var updateResult = await UpdateAsync(progress, ct).ConfigureAwait(false); // yt-dlp 설치
        // When the check finds the managed copy already current, UpdateAsync succeeds without
        // installing, and the path is resolved again the same way.
        return updateResult.Success ? _ytDlp.ResolveExecutablePath() : null;
    }

    public async Task<UpdateCheckResult> UpdateAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var checkResult = await CheckForUpdateAsync(ct).ConfigureAwait(false);
        if (!checkResult.Success)
        {
            return checkResult;
        }

        if (!checkResult.UpdateAvailable)
        {
            return checkResult; // 이미 최신 버전
        }

        if (string.IsNullOrEmpty(checkResult.DownloadUrl))
        {
            checkResult.Success = false;
            checkResult.ErrorMessage = "다운로드 URL을 찾을 수 없습니다.";
            return checkResult;
        }

        var managed = AppPaths.YtDlpPath;
        // A GUID in the name keeps separate downloads from sharing a temp file, and the finally
        // block deletes it on every exit path.
        var tmpFile = Path.Combine(AppPaths.TempDir, $"yt-dlp-{Guid.NewGuid():N}.exe");
        var backup = managed + ".bak";

        try
        {
            // SHA-256 해시 검증
            var expectedHash = await FetchExpectedSha256Async(checkResult.Sha256SumsUrl, ct).ConfigureAwait(false);
            // The expected hash is fetched before the download, so a missing sums file costs no
            // download and leaves the installed file untouched.
            if (expectedHash == null) // 해시를 못 받으면 내려받지도 설치하지도 않는다
            {
                checkResult.Success = false;
                checkResult.ErrorMessage = "SHA2-256SUMS를 가져오지 못해 무결성을 확인할 수 없습니다.";
                _log.Error("SHA2-256SUMS를 가져오지 못해 설치하지 않습니다.");
                return checkResult;
            }

            progress?.Report($"yt-dlp {checkResult.LatestVersion} 다운로드 중...");
            await FFmpegService.DownloadFileAsync(checkResult.DownloadUrl, tmpFile, progress, ct).ConfigureAwait(false);
            progress?.Report("무결성 검증 중...");
            var actualHash = await HashHelper.ComputeSha256Async(tmpFile, ct).ConfigureAwait(false);
            // Compared case-insensitively, so hex digests that differ only in letter case still
            // match.
            if (!actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                checkResult.Success = false;
                checkResult.ErrorMessage = "다운로드한 파일의 SHA-256 해시가 일치하지 않습니다.";
                _log.Error($"해시 불일치: 기대={expectedHash} 실제={actualHash}");
                return checkResult;
            }

            progress?.Report("설치 중...");
            Directory.CreateDirectory(Path.GetDirectoryName(managed)!);
            // The backup is copied, not moved, so the managed file stays in place if a later step
            // fails, and the catch block can restore from the .bak.
            if (File.Exists(managed))
            {
                File.Copy(managed, backup, overwrite: true);
            }

            File.Copy(tmpFile, managed, overwrite: true);

            // 실행 검증
            var verifyResult = await ProcessRunner.RunAsync(managed, new[] { "--version" }, timeout: TimeSpan.FromSeconds(30)).ConfigureAwait(false);
            // A nonzero exit rolls back: the backup is restored, or on a first install with no
            // backup the new file is deleted.
            if (verifyResult.ExitCode != 0)
            {
                _log.Error("새 yt-dlp 실행 확인에 실패했습니다. 이전 버전으로 복구합니다.");
                if (File.Exists(backup))
                {
                    File.Copy(backup, managed, overwrite: true);
                }
                else
                {
                    File.Delete(managed); // 첫 설치라 되돌릴 것이 없으면 실행되지 않는 파일을 남기지 않는다
                }
                checkResult.Success = false;
                checkResult.ErrorMessage = "새 버전 실행 검증에 실패했습니다.";
                return checkResult;
            }

            // CurrentVersion is taken from the new binary's own --version output, not from the
            // release tag.
            checkResult.CurrentVersion = verifyResult.Stdout.Trim();
            checkResult.UpdateAvailable = false;
            _log.Info($"yt-dlp 업데이트 완료: {checkResult.LatestVersion}");

            // 백업 정리
            try { if (File.Exists(backup)) File.Delete(backup); } catch { }

            return checkResult;
        }
        catch (OperationCanceledException)
        {
            checkResult.Success = false;
            checkResult.ErrorMessage = "업데이트가 취소되었습니다.";
            return checkResult;
        }
        catch (Exception ex)
        {
            _log.Error("yt-dlp 업데이트 중 오류", ex);
            try
            {
                // If any step after the backup throws, the .bak is copied back over the managed
                // path. A failed restore is ignored so that the original exception message is what
                // gets reported.
                if (File.Exists(backup))
                {
                    File.Copy(backup, managed, overwrite: true);
                }
            }
            catch { }

            checkResult.Success = false;
            checkResult.ErrorMessage = ex.Message;
            return checkResult;
        }
        finally
        {
            // 임시 파일 정리
            try { if (File.Exists(tmpFile)) File.Delete(tmpFile); } catch { }
        }
    }

    /// <summary>
    /// Each line is split on spaces with empty entries removed. Only a line with exactly two tokens
    /// whose second is yt-dlp.exe matches; for example "&lt;hash&gt;  yt-dlp.exe" gives
    /// ["&lt;hash&gt;", "yt-dlp.exe"] and returns "&lt;hash&gt;". Trim removes a trailing '\r' from
    /// CRLF lines. Lines with other token counts are skipped, and any fetch failure yields null.
    /// </summary>
    private static async Task<string?> FetchExpectedSha256Async(string? sumsUrl, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(sumsUrl))
        {
            return null;
        }

        try
        {
            var sums = await Http.Client.GetStringAsync(sumsUrl, ct).ConfigureAwait(false);
            // 형식: <hash> <filename>
            foreach (var line in sums.Split('\n'))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && parts[1].Trim().Equals("yt-dlp.exe", StringComparison.OrdinalIgnoreCase))
                {
                    return parts[0].Trim();
                }
            }
        }
        catch (Exception)
        {
            // 가져오지 못하면 null: 호출부는 설치하지 않는다
        }
        return null;
    }

    // ── GitHub API 모델 ─────────────────────────────────────
    private sealed class GitHubRelease
    {
        [JsonPropertyName("tag_name")]
        public string TagName { get; set; } = "";

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("body")]
        public string? Body { get; set; }

        /// <summary>
        /// Defaults to an empty list, so the FirstOrDefault lookups work when the JSON has no
        /// assets field.
        /// </summary>
        [JsonPropertyName("assets")]
        public List<GitHubAsset> Assets { get; set; } = new();
    }

    private sealed class GitHubAsset
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// Maps browser_download_url, the direct file link that DownloadFileAsync and
        /// GetStringAsync fetch.
        /// </summary>
        [JsonPropertyName("browser_download_url")]
        public string Url { get; set; } = "";
    }

}
