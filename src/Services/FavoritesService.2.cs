using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TverDownloader.Helpers;
using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>즐겨찾기 저장소 구현체(JSON).</summary>
public sealed class FavoritesService : IFavoritesService
{
    private readonly string _filePath;
    private readonly ILogService _log;
    private readonly object _gate = new();
    private List<FavoriteItem> _items = new();

    public event EventHandler? Changed;

    /// <summary>FavoritesService를 생성한다.</summary>
    public FavoritesService(string filePath, ILogService log)
    {
        _filePath = filePath;
        _log = log;
        Load();
    }

    /// <inheritdoc />
    public IReadOnlyList<FavoriteItem> Items
    {
        get
        {
            lock (_gate)
                return _items.OrderByDescending(e => e.AddedAt).ToList();
        }
    }

    /// <inheritdoc />
    public bool IsFavorite(string url)
    {
        lock (_gate)
            return _items.Any(i => i.Url == url);
    }

    /// <inheritdoc />
    public bool Toggle(EpisodeItem item)
    {
        bool added;
        lock (_gate)
        {
            var existing = _items.FirstOrDefault(i => i.Url == item.Url);
            if (existing != null)
            {
                _items.Remove(existing);
                added = false;
            }
            else
            {
                _items.Add(new FavoriteItem
                {
                    Id = item.Id,
                    Title = item.Title,
                    Url = item.Url,
                    SeriesTitle = item.SeriesTitle,
                    Thumbnail = item.Thumbnail,
                    Label = item.Label,
                    IsSeries = item.IsSeries,
                    AddedAt = DateTime.Now
                });
                added = true;
            }
            Persist();
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return added;
    }

    /// <inheritdoc />
    public void Remove(string url)
    {
        lock (_gate)
        {
            _items.RemoveAll(i => i.Url == url);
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
                _items = JsonSerializer.Deserialize<List<FavoriteItem>>(json, JsonOptions) ?? new List<FavoriteItem>();
            }
        }
        catch (Exception ex)
        {
            _log.Error("즐겨찾기를 불러오는 중 오류가 발생했습니다.", ex);
            _items = new List<FavoriteItem>();
        }
    }

    private void Persist()
    {
        try
        {
            AtomicFileWriter.WriteAllText(_filePath, JsonSerializer.Serialize(_items, JsonOptions));
        }
        catch (Exception ex)
        {
            _log.Error("즐겨찾기 저장에 실패했습니다.", ex);
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
