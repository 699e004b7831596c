using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets.SecurityPaintGrid;

/// <summary>
/// A cache of at most Capacity entries. A hit makes the entry the most recent one; adding past the
/// capacity drops the least recent entry and hands its value to the eviction callback, as does
/// Clear for every entry. Not thread-safe.
/// </summary>
internal sealed class FixedCapacityLruCache<TKey, TValue> where TKey : notnull
{
    private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _nodes;
    private readonly LinkedList<KeyValuePair<TKey, TValue>> _order = new();
    private readonly Action<TValue>? _onEvicted;

    public FixedCapacityLruCache(int capacity, Action<TValue>? onEvicted = null)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        Capacity = capacity;
        _onEvicted = onEvicted;
        _nodes = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>(capacity);
    }

    public int Capacity { get; }

    public int Count => _nodes.Count;

    public bool TryGetValue(TKey key, out TValue value)
    {
        if (_nodes.TryGetValue(key, out var node))
        {
            _order.Remove(node);
            _order.AddFirst(node);
            value = node.Value.Value;
            return true;
        }
        value = default!;
        return false;
    }

    /// <summary>
    /// Adds or replaces the value for the key; a replaced value goes to the eviction callback.
    /// </summary>
    public void Add(TKey key, TValue value)
    {
        if (_nodes.TryGetValue(key, out var existing))
        {
            _order.Remove(existing);
            _nodes.Remove(key);
            if (!ReferenceEquals(existing.Value.Value, value))
            {
                _onEvicted?.Invoke(existing.Value.Value);
            }
        }
        else if (_nodes.Count >= Capacity)
        {
            var last = _order.Last!;
            _order.RemoveLast();
            _nodes.Remove(last.Value.Key);
            _onEvicted?.Invoke(last.Value.Value);
        }

        _nodes[key] = _order.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
    }

    public void Clear()
    {
        var values = new List<TValue>(_order.Count);
        foreach (var entry in _order)
        {
            values.Add(entry.Value);
        }
        _order.Clear();
        _nodes.Clear();
        if (_onEvicted != null)
        {
            foreach (var value in values)
            {
                _onEvicted(value);
            }
        }
    }
}
