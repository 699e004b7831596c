/*
 * Keeps, per panel Guid, a most-recent-first list of keyboard-elf items deduplicated by market and
 * code, and persists all panels to one JSON file for the current user. The constructor loads the
 * file once. Remember and Remove edit the lists under _syncRoot, mark them dirty, and restart a
 * one-shot 400 ms timer, so a burst of edits is written once. FlushPendingSave copies the lists
 * under the lock and writes them outside it; it runs from the timer, from Dispose and at process
 * exit. Items are cloned on the way in and out, so callers never hold the stored instances.
 */
using GalvaRia.Model;
using GalvaRia.Util;
using System.Diagnostics;
using GalvaRia.Business;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;

namespace GalvaRia.CompositeControl.KeyboardElf;

/// <summary>
/// 全局最近搜索集合：按宿主提供的面板 Id 保存最近选择记录。
/// </summary>
internal sealed class RecentSearchStore : IDisposable
{
    private const int MaxPersistedItemsPerPanel = 20;
    private const int SaveDebounceMilliseconds = 400;
    private readonly object _syncRoot = new();
    private readonly Dictionary<Guid, List<KeyboardElfItem>> _recentItems = new();
    /// <summary>
    /// Created with infinite due time and period, so it stays idle until Remember or Remove sets a
    /// due time. Each Change restarts the wait, which debounces a burst into a single callback.
    /// </summary>
    private readonly System.Threading.Timer _saveTimer;
    /// <summary>
    /// Kept in a field so Dispose can unsubscribe the same delegate instance it added.
    /// </summary>
    private readonly EventHandler _processExitHandler;
    private bool _savePending;
    private bool _disposed;

    /// <summary>共享最近搜索集合。</summary>
    public static RecentSearchStore Shared { get; } = new();

    /// <summary>
    /// Load runs before ProcessExit is hooked. The exit handler flushes any unsaved edit and then
    /// disposes the store; Dispose flushes again, but that writes only if another edit arrived in
    /// between.
    /// </summary>
    public RecentSearchStore()
    {
        _saveTimer = new System.Threading.Timer(FlushPendingSave, null, Timeout.Infinite, Timeout.Infinite);
        _processExitHandler = (_, _) =>
        {
            FlushPendingSave(null);
            Dispose();
        };
        Load();
        AppDomain.CurrentDomain.ProcessExit += _processExitHandler;
    }

    /// <summary>
    /// 获取指定面板的最近搜索记录。
    /// </summary>
    /// <param name="panelId">面板 Id。</param>
    /// <param name="maxCount">最大条数。</param>
    /// <returns>最近搜索记录。</returns>
    public IReadOnlyList<KeyboardElfItem> GetRecent(Guid panelId, int maxCount)
    {
        lock (_syncRoot)
        {
            // An unknown panel gets an empty array. Every returned item is a clone, so editing it
            // does not change the stored list.
            return _recentItems.TryGetValue(panelId, out var items)
                ? items.Take(maxCount).Select(CloneItem).ToList()
                : Array.Empty<KeyboardElfItem>();
        }
    }

    /// <summary>
    /// 记录最近搜索结果，避免相同结果重复出现。
    /// </summary>
    /// <param name="panelId">面板 Id。</param>
    /// <param name="item">搜索结果。</param>
    /// <param name="maxCount">保留上限。</param>
    public void Remember(Guid panelId, KeyboardElfItem item, int maxCount = 20)
    {
        lock (_syncRoot)
        {
            if (!_recentItems.TryGetValue(panelId, out var items))
            {
                items = new List<KeyboardElfItem>();
                _recentItems[panelId] = items;
            }

            // The item is normalized before its key is built, so the duplicate check compares the
            // normalized market and code.
            var normalizedItem = CloneItem(KeyboardElfPresentation.Normalize(item));
            var key = BuildKey(normalizedItem);
            // Example: remembering X:123 when the list is [Y:1, X:123, Z:9] gives [X:123, Y:1,
            // Z:9]. The old entry is removed before the new one goes to the front.
            items.RemoveAll(x => BuildKey(x) == key);
            items.Insert(0, normalizedItem);
            // Example: with maxCount 20 and 21 items after the insert, the item at index 20 (the
            // oldest) is removed. A larger maxCount can keep more than MaxPersistedItemsPerPanel
            // in memory, but only the first 20 per panel are saved.
            if (items.Count > maxCount)
            {
                items.RemoveRange(maxCount, items.Count - maxCount);
            }

            _savePending = true;
        }

        // Called outside the lock. The timer callback takes the same lock, and it writes only
        // because of the pending flag set above.
        _saveTimer.Change(SaveDebounceMilliseconds, Timeout.Infinite);
    }

    /// <summary>
    /// 从最近搜索记录中移除指定条目。
    /// </summary>
    /// <param name="panelId">面板 Id。</param>
    /// <param name="item">要移除的搜索结果。</param>
    /// <returns>是否成功移除。</returns>
    public bool Remove(Guid panelId, KeyboardElfItem item)
    {
        lock (_syncRoot)
        {
            if (!_recentItems.TryGetValue(panelId, out var items))
            {
                return false;
            }

            // Matching uses market and code only, so the argument need not be the same instance or
            // carry the same name.
            var key = BuildKey(item);
            var removed = items.RemoveAll(x => BuildKey(x) == key);
            if (removed == 0)
            {
                return false;
            }

            _savePending = true;
            _saveTimer.Change(SaveDebounceMilliseconds, Timeout.Infinite);
            return true;
        }
    }

    /// <summary>
    /// Items with the same market and code share a key; for example, market X and code 123 give
    /// "X:123".
    /// </summary>
    private static string BuildKey(KeyboardElfItem item) => $"{item.Market}:{item.Code}";

    /// <summary>
    /// Flat shape written to disk: one record per item, tagged with its panel, with Market and Code
    /// stored as strings.
    /// </summary>
    private sealed class PersistedRecentItem
    {
        public Guid PanelId { get; set; }
        public string Market { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Pinyin { get; set; } = string.Empty;
        public string DisplayCode { get; set; } = string.Empty;
        public ProductClass ProductClass { get; set; }
        public bool IsMainContract { get; set; }
    }

    private void Load()
    {
        try
        {
            // If no user identity can be resolved, or no file exists yet, the store starts empty.
            if (!TryGetStoragePath(out var storagePath) || !File.Exists(storagePath))
            {
                return;
            }

            var json = File.ReadAllText(storagePath);
            var records = JsonHelper.DeserializeObjectByString<List<PersistedRecentItem>>(json);
            if (records == null)
            {
                return;
            }

            lock (_syncRoot)
            {
                _recentItems.Clear();
                // Records are grouped by panel in file order, and at most 20 per panel are kept.
                // Each one is rebuilt from its market and code and then normalized.
                foreach (var group in records.GroupBy(x => x.PanelId))
                {
                    _recentItems[group.Key] = group.Take(MaxPersistedItemsPerPanel).Select(x => KeyboardElfPresentation.Normalize(new KeyboardElfItem(new Security(x.Market, x.Code), x.Name, x.Pinyin)
                    {
                        DisplayCode = x.DisplayCode,
                        ProductClass = x.ProductClass,
                        IsMainContract = x.IsMainContract
                    })).ToList();
                }
            }
        }
        catch (Exception ex)
        {
            // A read or parse failure is only traced. The store keeps whatever lists were built
            // before the failure.
            Trace.TraceWarning($"读取键盘精灵最近搜索失败，异常：{ex}");
        }
    }

    private void FlushPendingSave(object? state)
    {
        List<PersistedRecentItem>? snapshot = null;
        lock (_syncRoot)
        {
            // Returns at once when nothing has changed, so Dispose and the exit handler do no work
            // after the timer has already flushed.
            if (!_savePending)
            {
                return;
            }

            // The flag is cleared and the data copied under the lock, and the file is written
            // after the lock is released, so Remember and GetRecent are not blocked by disk I/O.
            // An edit made during the write sets the flag again and is saved by the next flush.
            _savePending = false;
            snapshot = _recentItems.SelectMany(pair => pair.Value
                .Take(MaxPersistedItemsPerPanel)
                .Select(item => new PersistedRecentItem
                {
                    PanelId = pair.Key,
                    Market = item.Market.ToString(),
                    Code = item.Code.ToString(),
                    Name = item.Name,
                    Pinyin = item.Pinyin,
                    DisplayCode = item.DisplayCode,
                    ProductClass = item.ProductClass,
                    IsMainContract = item.IsMainContract
                })).ToList();
        }

        try
        {
            // If the user identity cannot be resolved, this snapshot is dropped. The flag is
            // already cleared, so nothing is written again until another edit.
            if (!TryGetStoragePath(out var storagePath))
            {
                return;
            }

            JsonHelper.SaveJsonFileAllType(snapshot, storagePath);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"保存键盘精灵最近搜索失败，异常：{ex}");
        }
    }

    private static bool TryGetStoragePath(out string storagePath)
    {
        if (CurrentUserStorageIdentity.TryResolve(out var userIdentity))
        {
            storagePath = AppPaths.GetKeyboardElfRecentPath(userIdentity);
            return true;
        }

        storagePath = string.Empty;
        return false;
    }

    private static KeyboardElfItem CloneItem(KeyboardElfItem item)
    {
        // Code and Market are copied explicitly alongside Security, together with the other listed
        // properties, so the copy carries the source item's values.
        return new KeyboardElfItem(item.Security, item.Name, item.Pinyin)
        {
            Code = item.Code,
            DisplayCode = item.DisplayCode,
            Market = item.Market,
            ProductClass = item.ProductClass,
            IsMainContract = item.IsMainContract,
            Category = item.Category,
            AllPinyin = item.AllPinyin
        };
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // _disposed is set first, so a second call (for example, Dispose after the exit handler
        // has already disposed) returns at once. The final flush runs before the timer is
        // disposed.
        _disposed = true;
        FlushPendingSave(null);
        AppDomain.CurrentDomain.ProcessExit -= _processExitHandler;
        _saveTimer.Dispose();
    }
}
