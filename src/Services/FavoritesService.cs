/*
 * Keeps the favorite episodes in memory, loads them from a JSON file at construction and rewrites
 * the whole file after every change. All access goes through one lock. A newest-first copy and a
 * URL set are rebuilt lazily, only after the list has changed. Changed is raised after the lock is
 * released.
 */
using System.IO;
using System.Text.Json;
using TverDownloader.Helpers;
using TverDownloader.Models;

namespace TverDownloader.Services;

/// <summary>
/// 즐겨찾기를 JSON 배열로 저장한다.
/// 파일을 읽지 못하면 빈 목록으로 시작한다.
/// </summary>
public sealed class FavoritesService : IFavoritesService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _filePath;
    private readonly ILogService _log;
    /// <summary>
    /// Guards _items, _sorted, _urls and _indexDirty; EnsureIndexLocked must only run while it is
    /// held.
    /// </summary>
    private readonly object _gate = new();

    // 정렬된 스냅샷과 URL 집합을 캐시하고, 목록이 바뀐 뒤에만 다시 만든다.
    private List<FavoriteItem> _items = new();
    private List<FavoriteItem> _sorted = new();
    private readonly HashSet<string> _urls = new();
    /// <summary>
    /// Starts true so the first read builds the index.
    /// </summary>
    private bool _indexDirty = true;

    public event EventHandler? Changed;

    public FavoritesService(string filePath, ILogService log)
    {
        _filePath = filePath; _log = log;
        Load();
    }

    /// <summary>최근 추가한 순 스냅샷(목록이 바뀐 뒤에만 재빌드).</summary>
    public IReadOnlyList<FavoriteItem> Items
    {
        // Returns the cached list itself; a rebuild assigns a new list, so a snapshot handed out
        // earlier never changes afterwards.
        get { lock (_gate) { EnsureIndexLocked(); return _sorted; } }
    }

    public bool IsFavorite(string url)
    {
        lock (_gate) { EnsureIndexLocked(); return _urls.Contains(url); }
    }

    private void EnsureIndexLocked()
    {
        if (!_indexDirty) return;
        // Items with equal AddedAt keep their stored order, because OrderByDescending is stable.
        _sorted = _items.OrderByDescending(e => e.AddedAt).ToList();
        _urls.Clear();
        foreach (var it in _items) _urls.Add(it.Url);
        _indexDirty = false;
    }

    public bool Toggle(EpisodeItem item)
    {
        bool added;
        lock (_gate)
        {
            EnsureIndexLocked();
            // The set lookup skips the list scan when the URL is absent. Only the first matching
            // item is removed here, whereas Remove deletes every item with that URL.
            var existing = _urls.Contains(item.Url) ? _items.FirstOrDefault(i => i.Url == item.Url) : null;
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
                    AddedAt = DateTime.Now,
                });
                added = true;
            }
            _indexDirty = true;
            // Save failures are only logged, so the in-memory change stands even when the file was
            // not written.
            Persist();
        }
        // Raised after the lock is released, so handlers run without holding _gate.
        Changed?.Invoke(this, EventArgs.Empty);
        return added;
    }

    public void Remove(string url)
    {
        lock (_gate)
        {
            _items.RemoveAll(i => i.Url == url);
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
                // A file containing JSON null gives an empty list instead of null.
                _items = JsonSerializer.Deserialize<List<FavoriteItem>>(json, JsonOptions) ?? new();
            }
        }
        catch (Exception ex)
        {
            _log.Error("즐겨찾기를 불러오는 중 오류가 발생했습니다.", ex);
            // An unreadable or malformed file gives an empty list; the file stays as it is until
            // the next change overwrites it.
            _items = new();
        }
        _indexDirty = true;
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
}
