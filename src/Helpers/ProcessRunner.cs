/*
 * Runs an external executable with redirected UTF-8 output. Stdout and stderr are collected into
 * the returned result, and each line is also forwarded to optional callbacks. A linked token
 * combines the caller's cancellation with an optional timeout, and either one kills the whole
 * process tree and leaves ExitCode at -1. A start failure does not throw; it comes back with
 * Started false and a StartError.
 */
using System.Diagnostics;
using System.Text;

namespace TverDownloader.Helpers;

/// <summary>외부 프로세스 실행 결과.</summary>
public sealed class ProcessResult
{
    /// <summary>프로세스가 실제로 시작됐는지. false면 StartError에 이유가 있다.</summary>
    public bool Started { get; set; }
    public string? StartError { get; set; }
    /// <summary>
    /// Stays -1 when the process never started or was killed.
    /// </summary>
    public int ExitCode { get; set; } = -1;
    public string Stdout { get; set; } = string.Empty;
    public string Stderr { get; set; } = string.Empty;
}

/// <summary>
/// 외부 프로세스를 실행하고 stdout/stderr를 줄 단위로 받는다. 취소·시간 초과 시 프로세스 트리를 끝낸다.
/// </summary>
public static class ProcessRunner
{
    public static async Task<ProcessResult> RunAsync(
        string exe,
        IEnumerable<string> args,
        TimeSpan? timeout = null,
        Action<string>? onStdoutLine = null,
        Action<string>? onStderrLine = null,
        IDictionary<string, string>? environmentOverrides = null,
        bool hideWindow = true,
        CancellationToken ct = default)
    {
        var result = new ProcessResult();
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = hideWindow,
        };
        // ArgumentList passes each argument separately, so no quoting or escaping is needed here.
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (environmentOverrides != null)
            foreach (var (k, v) in environmentOverrides) psi.Environment[k] = v;

        using var process = new Process { StartInfo = psi };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        process.OutputDataReceived += (_, e) =>
        {
            // A null line marks the end of the stream and is not appended.
            if (e.Data == null) return;
            // The data events are raised on background threads, hence the lock around each
            // builder; the callbacks run outside the lock.
            lock (stdout) stdout.AppendLine(e.Data);
            onStdoutLine?.Invoke(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (stderr) stderr.AppendLine(e.Data);
            onStderrLine?.Invoke(e.Data);
        };

        try
        {
            if (!process.Start())
            {
                result.StartError = "프로세스를 시작하지 못했습니다: " + exe;
                return result;
            }
        }
        catch (Exception ex)
        {
            result.StartError = ex.Message;
            return result;
        }
        result.Started = true;
        // Asynchronous reading can only begin after a successful Start, and no lines reach the
        // handlers before it.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout is { } t) cts.CancelAfter(t);
        try
        {
            await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            result.ExitCode = process.ExitCode;
        }
        catch (OperationCanceledException)
        {
            // Both calls swallow errors, since the process may already have exited by the time it
            // is killed.
            try { process.Kill(entireProcessTree: true); } catch { }
            try { await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
            result.ExitCode = -1;
        }
        // WaitForExitAsync는 리디렉션된 출력이 모두 읽힌 뒤에 끝난다.
        lock (stdout) result.Stdout = stdout.ToString();
        lock (stderr) result.Stderr = stderr.ToString();
        return result;
    }
}
