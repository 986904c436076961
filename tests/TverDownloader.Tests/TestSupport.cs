using System.Collections.Concurrent;
using System.Net;
using TverDownloader.Helpers;
using TverDownloader.Services;

// One test takes ffmpeg off PATH for a while, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TverDownloader.Tests;

/// <summary>The app's data folder (LocalApplicationData on Linux) lies in a fresh temp folder for the whole run.</summary>
internal static class TestRun
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("tverdl-data-").FullName);
}

/// <summary>A temp folder with the app's own log and settings services over it.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("tverdl-").FullName;
    public LogService Log { get; }
    public SettingsService Settings { get; }

    public TempDir()
    {
        Log = new LogService(Sub("logs"));
        Settings = new SettingsService(File("settings.json"), Log);
    }

    public string File(string name) => System.IO.Path.Combine(Path, name);
    public string Sub(string name) => Directory.CreateDirectory(File(name)).FullName;
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}

/// <summary>Serves fixed pages from 127.0.0.1 on a free port; other paths answer with their status.</summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, (string Type, byte[] Body)> _pages;
    public string BaseUrl { get; }

    public LocalServer(Dictionary<string, (string Type, byte[] Body)> pages)
    {
        _pages = pages;
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Answer(ctx));
        }
    }

    /// <summary>With a pace, a page comes in twenty pieces that far apart, so a download runs long enough to stop.</summary>
    public TimeSpan Pace { get; init; }

    private async Task Answer(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath.TrimStart('/');
        if (_pages.TryGetValue(path, out var page))
        {
            ctx.Response.ContentType = page.Type;
            ctx.Response.ContentLength64 = page.Body.Length;
            var step = Pace > TimeSpan.Zero ? Math.Max(1, page.Body.Length / 20) : page.Body.Length;
            try
            {
                for (var i = 0; i < page.Body.Length; i += step)
                {
                    await ctx.Response.OutputStream.WriteAsync(page.Body.AsMemory(i, Math.Min(step, page.Body.Length - i)));
                    await Task.Delay(Pace);
                }
            }
            catch { }
        }
        else ctx.Response.StatusCode = int.TryParse(path, out var code) ? code : 404;
        try { ctx.Response.Close(); } catch { }
    }

    public void Dispose() => _listener.Close();

    /// <summary>A two-second clip made by ffmpeg, the same tool the app merges with.</summary>
    public static async Task<byte[]> MakeClipAsync(TempDir dir, ILogService log)
    {
        var ffmpeg = new FFmpegService(dir.Settings, log).ResolveExecutablePath()!;
        var file = dir.File("clip.mp4");
        var r = await ProcessRunner.RunAsync(ffmpeg, new[] { "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=duration=2:size=160x120:rate=10",
            "-f", "lavfi", "-i", "sine=duration=2", "-c:v", "libx264", "-c:a", "aac", "-shortest", file });
        Assert.Equal(0, r.ExitCode);
        return System.IO.File.ReadAllBytes(file);
    }
}

/// <summary>A UI thread that is busy: work posted to it waits until the test runs it with Pump.</summary>
public sealed class HeldUi : SynchronizationContext
{
    private readonly ConcurrentQueue<(SendOrPostCallback Work, object? State)> _posted = new();
    public override void Post(SendOrPostCallback d, object? state) => _posted.Enqueue((d, state));
    public void Pump() { while (_posted.TryDequeue(out var p)) p.Work(p.State); }

    /// <summary>Builds a service on this thread, as the app builds its services on its UI thread.</summary>
    public T Build<T>(Func<T> make)
    {
        var outer = Current;
        SetSynchronizationContext(this);
        try { return make(); }
        finally { SetSynchronizationContext(outer); }
    }
}
