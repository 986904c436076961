using System.IO;
using System.Text.Json;
using TverDownloader.Helpers;
using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>
/// 다운로드 기록을 JSON 배열로 저장한다. 변경할 때마다 전체 목록을 원자적으로 다시 쓴다.
/// </summary>
public sealed class HistoryService : IHistoryService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _filePath;
    private readonly ILogService _log;
    private readonly object _gate = new();

    // 바인딩은 캐시된 스냅샷을 읽고, 목록이 바뀐 뒤에만 재빌드한다.
    private List<DownloadHistoryEntry> _entries = new();
    private List<DownloadHistoryEntry> _sorted = new();
    private readonly Dictionary<string, string> _completedFiles = new();
    private bool _indexDirty = true;

    public event EventHandler? Changed;

    public HistoryService(string filePath, ILogService log)
    {
        _filePath = filePath;
        _log = log;
        Load();
    }

    /// <summary>최신이 앞인 읽기 전용 스냅샷. Add/Clear 뒤에만 재빌드.</summary>
    public IReadOnlyList<DownloadHistoryEntry> Entries
    {
        get { lock (_gate) { EnsureIndexLocked(); return _sorted; } }
    }

    /// <summary>같은 URL로 마지막(가장 나중에 시작) 완료 건의 파일 경로. O(1)로 조회한다.</summary>
    public string? FindCompletedFile(string url)
    {
        lock (_gate) { EnsureIndexLocked(); return _completedFiles.TryGetValue(url, out var p) ? p : null; }
    }

    /// <summary>_entries가 바뀌었을 때만 정렬 스냅샷과 (URL→완료 파일) 인덱스를 재빌드한다. 호출부가 lock을 잡고 있어야 한다.</summary>
    private void EnsureIndexLocked()
    {
        if (!_indexDirty) return;
        _sorted = _entries.OrderByDescending(e => e.StartedAt).ToList();
        _completedFiles.Clear();
        foreach (var e in _entries.OrderBy(e => e.StartedAt))
        {
            if (e.FinalStatus == DownloadStatus.Completed && e.FilePath != null)
                _completedFiles[e.Url] = e.FilePath;   // 최신 건이 마지막에 덮어쓴다
        }
        _indexDirty = false;
    }

    public void Add(DownloadHistoryEntry entry)
    {
        lock (_gate)
        {
            _entries.Add(entry);
            _indexDirty = true;
            Persist();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
            _indexDirty = true;
            Persist();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                var json = File.ReadAllText(_filePath);
                _entries = JsonSerializer.Deserialize<List<DownloadHistoryEntry>>(json, JsonOptions) ?? new();
            }
        }
        catch (Exception ex)
        {
            _log.Error("다운로드 기록을 불러오는 중 오류가 발생했습니다.", ex);
            _entries = new();
        }
        _indexDirty = true;
    }

    private void Persist()
    {
        try
        {
            AtomicFileWriter.WriteAllText(_filePath, JsonSerializer.Serialize(_entries, JsonOptions));
        }
        catch (Exception ex)
        {
            // 저장 오류가 호출부로 번지지 않도록 삼킨다.
            _log.Error("다운로드 기록 저장에 실패했습니다.", ex);
        }
    }
}
