/*
 * Caches stop orders in memory per broker account, keyed by stop id. Bulk loads replace an
 * account's whole map or one category within it. Single updates go through Upsert, which refuses
 * to move an order back to an earlier status. Rebuilds and merges share one lock, while reads and
 * removals go straight to the concurrent maps, and readers get a list snapshot.
 */
using System.Collections.Concurrent;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.TradeCenter.StopOrders;

public sealed class StopOrderStore
{
    private readonly ConcurrentDictionary<BrokerAccount, ConcurrentDictionary<string, StopOrderInfo>> _orders = new();
    private readonly object _sync = new();

    /// <summary>
    /// Orders may only move forward through these ranks; an unlisted status ranks with Running and
    /// Paused.
    /// </summary>
    private static int RankOf(ConditionStatus status)
    {
        return status switch
        {
            ConditionStatus.Running or ConditionStatus.Paused => 0,
            ConditionStatus.Triggered or ConditionStatus.Error => 1,
            ConditionStatus.Deleted => 2,
            _ => 0
        };
    }

    public void ReplaceAll(BrokerAccount account, IEnumerable<StopOrderInfo> orders)
    {
        if (account is null) return;
        // A fresh map is built and swapped in whole. A null sequence leaves the account with an
        // empty map rather than removing it, and a repeated stop id keeps the last order.
        var dict = new ConcurrentDictionary<string, StopOrderInfo>();
        if (orders is not null)
        {
            foreach (var order in orders)
            {
                if (order is not null && !string.IsNullOrEmpty(order.StopId)) dict[order.StopId] = order;
            }
        }
        lock (_sync) _orders[account] = dict;
    }

    public void ReplaceCategory(BrokerAccount account, ConditionListCategory category, IEnumerable<StopOrderInfo> orders)
    {
        if (account is null) return;
        lock (_sync)
        {
            var dict = new ConcurrentDictionary<string, StopOrderInfo>();
            if (_orders.TryGetValue(account, out var existing))
            {
                foreach (var pair in existing)
                {
                    // Keeps every order of the other categories, then adds the new ones, so a new
                    // entry replaces an old one with the same id even across categories.
                    if (pair.Value is not null && pair.Value.Category != category) dict[pair.Key] = pair.Value;
                }
            }
            if (orders is not null)
            {
                foreach (var order in orders)
                {
                    if (order is not null && !string.IsNullOrEmpty(order.StopId)) dict[order.StopId] = order;
                }
            }
            _orders[account] = dict;
        }
    }

    public bool Upsert(BrokerAccount account, StopOrderInfo order)
    {
        if (account is null || order is null || string.IsNullOrEmpty(order.StopId)) return false;
        lock (_sync)
        {
            var dict = _orders.GetOrAdd(account, _ => new ConcurrentDictionary<string, StopOrderInfo>());
            // The loop retries if the entry changes between the read and the write, which Remove
            // can cause because it takes no lock. An equal rank is accepted, so a Triggered order
            // can replace another Triggered one but never turn Running again.
            while (true)
            {
                if (!dict.TryGetValue(order.StopId, out var current))
                {
                    if (dict.TryAdd(order.StopId, order)) return true;
                    continue;
                }
                if (RankOf(order.Status) < RankOf(current.Status)) return false;
                if (dict.TryUpdate(order.StopId, order, current)) return true;
            }
        }
    }

    public bool Remove(BrokerAccount account, string stopId)
    {
        return account is not null
            && !string.IsNullOrEmpty(stopId)
            && _orders.TryGetValue(account, out var dict)
            && dict.TryRemove(stopId, out _);
    }

    public void Clear(BrokerAccount account)
    {
        if (account is not null) _orders.TryRemove(account, out _);
    }

    public IReadOnlyList<StopOrderInfo> GetOrders(BrokerAccount account, ConditionListCategory? category = null)
    {
        if (account is null || !_orders.TryGetValue(account, out var dict))
        {
            return Array.Empty<StopOrderInfo>();
        }
        // Hidden orders are always left out, even when category is null; the rest are sorted by
        // CreateTime in descending ordinal string order.
        return dict.Values
            .Where(order => order.Category != ConditionListCategory.Hidden)
            .Where(order => !category.HasValue || order.Category == category.Value)
            .OrderByDescending(order => order.CreateTime, StringComparer.Ordinal)
            .ToList();
    }

    public int CountByCategory(BrokerAccount account, ConditionListCategory category)
    {
        return category == ConditionListCategory.Hidden ? 0 : GetOrders(account, category).Count;
    }

    public StopOrderInfo Find(BrokerAccount account, string stopId)
    {
        if (account is null || string.IsNullOrEmpty(stopId) || !_orders.TryGetValue(account, out var dict)) return null;
        // Unlike GetOrders, this also returns Hidden orders.
        return dict.TryGetValue(stopId, out var order) ? order : null;
    }
}
