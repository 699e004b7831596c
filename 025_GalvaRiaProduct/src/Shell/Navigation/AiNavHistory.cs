/*
 * Keeps a bounded back/forward list of AI navigation entries, seeded with a home entry, plus a
 * cursor into that list. Record drops any forward entries and then appends the new target. Moves
 * walk the list and skip any entry the caller's availability check rejects. TryPeek and Commit
 * split a move into two steps: the peek finds a candidate and restores the cursor, and Commit
 * later moves the cursor to that exact entry, by reference, once the page has been applied.
 */
namespace GalvaRia.Product.Shell.Navigation;

/// <summary>有限容量前进后退历史；恢复时由调用方跳过不再可用的目标。</summary>
public sealed class AiNavHistory
{
    private readonly int _capacity;
    /// <summary>
    /// Starts with one home entry and the cursor at 0, so the first Record already has a current
    /// entry to compare its route key against.
    /// </summary>
    private readonly List<AiNavEntry> _entries = [new("home", null, null, null, null, null, "aiExpanded", null)];
    private int _position;

    public AiNavHistory(int capacity = 10)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity), "导航历史容量必须大于零。");
        _capacity = capacity;
    }
    public AiNavEntry? Current => _position < 0 ? null : _entries[_position];
    /// <summary>
    /// Compares by reference with the entry directly before the cursor, without skipping
    /// unavailable entries the way TryMove does.
    /// </summary>
    public bool IsPrevious(AiNavEntry entry) => _position > 0 && ReferenceEquals(_entries[_position - 1], entry);
    public void ReplaceCurrent(AiNavEntry entry) { _entries[_position] = entry; }

    public void Record(AiNavEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // 连续重复目标只替换当前条目，不新增历史，也不截断 forward。
        if (_position >= 0 && string.Equals(_entries[_position].RouteKey, entry.RouteKey, StringComparison.Ordinal))
        {
            _entries[_position] = entry;
            return;
        }

        if (_position + 1 < _entries.Count) _entries.RemoveRange(_position + 1, _entries.Count - _position - 1);
        _entries.Add(entry);
        _position = _entries.Count - 1;
        if (_entries.Count > _capacity)
        {
            // Eviction keeps a leading home entry that has no session and drops the entry after it
            // instead; e.g. capacity 3 with [home, A, B, C] removes A, leaving [home, B, C] with
            // the cursor on C.
            _entries.RemoveAt(_capacity > 1 && _entries[0].Page == "home" && _entries[0].SessionId is null ? 1 : 0);
            _position--;
        }
    }

    public bool TryGoBack(Func<AiNavEntry, bool> isAvailable, out AiNavEntry? entry) =>
        TryMove(-1, isAvailable, out entry);
    public bool TryGoForward(Func<AiNavEntry, bool> isAvailable, out AiNavEntry? entry) =>
        TryMove(1, isAvailable, out entry);
    public bool CanGoBack(Func<AiNavEntry, bool> isAvailable) => CanMove(-1, isAvailable);
    public bool CanGoForward(Func<AiNavEntry, bool> isAvailable) => CanMove(1, isAvailable);

    /// <summary>临时探测候选目标，恢复光标。只有调用方先应用页面后再 Commit，才是导航事实。</summary>
    public bool TryPeek(bool back, Func<AiNavEntry, bool> isAvailable, out AiNavEntry? entry)
    {
        var start = _position;
        var moved = TryMove(back ? -1 : 1, isAvailable, out entry);
        _position = start;
        return moved;
    }

    public void Commit(AiNavEntry entry)
    {
        var index = _entries.FindIndex(value => ReferenceEquals(value, entry));
        // If the peeked entry was evicted or replaced by a later Record, no reference matches and
        // the cursor stays where it is.
        if (index >= 0) _position = index;
    }

    private bool TryMove(int direction, Func<AiNavEntry, bool> isAvailable, out AiNavEntry? entry)
    {
        ArgumentNullException.ThrowIfNull(isAvailable);
        for (var index = _position + direction; index >= 0 && index < _entries.Count; index += direction)
        {
            var candidate = _entries[index];
            if (!isAvailable(candidate)) continue;
            _position = index;
            entry = candidate;
            return true;
        }
        entry = null;
        return false;
    }

    private bool CanMove(int direction, Func<AiNavEntry, bool> isAvailable)
    {
        ArgumentNullException.ThrowIfNull(isAvailable);
        for (var index = _position + direction; index >= 0 && index < _entries.Count; index += direction)
            if (isAvailable(_entries[index])) return true;
        return false;
    }
}
