using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TverDownloader.Helpers;
using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>다운로드 기록 저장소 구현체(JSON 파일).</summary>
public sealed class HistoryService : IHistoryService
{
    private readonly string _filePath;
    private readonly ILogService _log;
    private readonly object _gate = new();
    private List<DownloadHistoryEntry> _entries = new();

    public event EventHandler? Changed;

    /// <summary>HistoryService를 생성한다.</summary>
    public HistoryService(string filePath, ILogService log)
    {
        _filePath = filePath;
        _log = log;
        Load();
    }

    /// <inheritdoc />
    public IReadOnlyList<DownloadHistoryEntry> Entries
    {
        get
        {
            lock (_gate)
                return _entries.OrderByDescending(e => e.StartedAt).ToList();
        }
    }

    /// <inheritdoc />
    public void Add(DownloadHistoryEntry entry)
    {
        lock (_gate)
        {
            _entries.Add(entry);
            Persist();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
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
                _entries = JsonSerializer.Deserialize<List<DownloadHistoryEntry>>(json, JsonOptions) ?? new List<DownloadHistoryEntry>();
            }
        }
        catch (Exception ex)
        {
            _log.Error("다운로드 기록을 불러오는 중 오류가 발생했습니다.", ex);
            _entries = new List<DownloadHistoryEntry>();
        }
    }

    private void Persist()
    {
        try
        {
            AtomicFileWriter.WriteAllText(_filePath, JsonSerializer.Serialize(_entries, JsonOptions));
        }
        catch (Exception ex)
        {
            _log.Error("다운로드 기록 저장에 실패했습니다.", ex);
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
