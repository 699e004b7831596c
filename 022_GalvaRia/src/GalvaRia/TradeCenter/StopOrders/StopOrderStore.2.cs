/*
 * Caches stop orders per broker account, each account holding a map from stop id to the latest
 * info. ReplaceAll and ReplaceCategory build a new map and swap it in. Upsert edits the current
 * map in place and won't move an entry back to a lower-ranked status. The replace methods and
 * Upsert share cacheLock, while Remove, Clear and the read methods work without it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.TradeCenter.StopOrders;

/// <summary>
/// 止盈止损缓存。
/// </summary>
public sealed class StopOrderStore
{
    private readonly ConcurrentDictionary<BrokerAccount, ConcurrentDictionary<string, StopOrderInfo>> cache = new();
    private readonly object cacheLock = new();

    /// <summary>
    /// Ranks statuses for Upsert: active statuses are 0, finished ones 1 and Expired 2. Unlisted
    /// statuses rank 0, so any update can overwrite them.
    /// </summary>
    private static int StatusPriority(ConditionStatus status)
    {
        return status switch
        {
            ConditionStatus.NotTouched or ConditionStatus.Running => 0,
            ConditionStatus.Triggered or ConditionStatus.Suspended or ConditionStatus.UserCanceled or ConditionStatus.Deleted => 1,
            ConditionStatus.Expired => 2,
            _ => 0
        };
    }

    public void ReplaceAll(BrokerAccount account, IEnumerable<StopOrderInfo> orders)
    {
        if (account == null)
        {
            return;
        }

        // Built outside the lock, so only the swap is guarded. Null items and empty ids are
        // dropped, a repeated stop id keeps the last item, and entries of every category are
        // replaced.
        var values = new ConcurrentDictionary<string, StopOrderInfo>();
        if (orders != null)
        {
            foreach (StopOrderInfo item in orders)
            {
                if (item != null && !string.IsNullOrEmpty(item.StopId))
                {
                    values[item.StopId] = item;
                }
            }
        }

        lock (cacheLock)
        {
            cache[account] = values;
        }
    }

    /// <summary>
    /// Keeps other categories' entries and replaces only this category. A new order whose id
    /// matches a kept entry overwrites it. The copy-then-swap runs under the same lock as Upsert,
    /// so an upsert made in between is not lost.
    /// </summary>
    public void ReplaceCategory(BrokerAccount account, ConditionListCategory category, IEnumerable<StopOrderInfo> orders)
    {
        if (account == null)
        {
            return;
        }

        lock (cacheLock)
        {
            var values = new ConcurrentDictionary<string, StopOrderInfo>();
            if (cache.TryGetValue(account, out ConcurrentDictionary<string, StopOrderInfo> existingValues))
            {
                foreach (KeyValuePair<string, StopOrderInfo> pair in existingValues)
                {
                    if (pair.Value != null && pair.Value.Category != category)
                    {
                        values[pair.Key] = pair.Value;
                    }
                }
            }

            if (orders != null)
            {
                foreach (StopOrderInfo item in orders)
                {
                    if (item != null && !string.IsNullOrEmpty(item.StopId))
                    {
                        values[item.StopId] = item;
                    }
                }
            }

            cache[account] = values;
        }
    }

    public bool Upsert(BrokerAccount account, StopOrderInfo order)
    {
        if (account == null || order == null || string.IsNullOrEmpty(order.StopId))
        {
            return false;
        }

        lock (cacheLock)
        {
            ConcurrentDictionary<string, StopOrderInfo> values = cache.GetOrAdd(account, _ => new ConcurrentDictionary<string, StopOrderInfo>());
            // Loops because Remove and Clear don't take cacheLock, so the entry can change between
            // the read and the write. TryUpdate writes only if current is still the stored value,
            // and otherwise the loop reads again.
            while (true)
            {
                if (!values.TryGetValue(order.StopId, out StopOrderInfo current))
                {
                    // 归档状态不能被覆盖回运行状态。
                    if (!values.TryAdd(order.StopId, order))
                    {
                        continue;
                    }

                    return true;
                }

                // A lower rank than the stored entry is refused; for example, a Running update for
                // an Expired order returns false. An equal or higher rank overwrites the entry.
                if (StatusPriority(order.Status) < StatusPriority(current.Status))
                {
                    return false;
                }

                if (values.TryUpdate(order.StopId, order, current))
                {
                    break;
                }
            }
            return true;
        }
    }

    public bool Remove(BrokerAccount account, string stopId)
    {
        // False for a null account, an empty id, an unknown account or an id that isn't stored.
        return account != null &&
            !string.IsNullOrEmpty(stopId) &&
            cache.TryGetValue(account, out ConcurrentDictionary<string, StopOrderInfo> values) &&
            values.TryRemove(stopId, out _);
    }

    public void Clear(BrokerAccount account)
    {
        if (account != null)
        {
            // Drops the account's whole map; a later Upsert starts a new empty one.
            cache.TryRemove(account, out _);
        }
    }

    public IReadOnlyList<StopOrderInfo> GetOrders(
        BrokerAccount account,
        ConditionListCategory? category = null)
    {
        if (account == null || !cache.TryGetValue(account, out ConcurrentDictionary<string, StopOrderInfo> values))
        {
            return Array.Empty<StopOrderInfo>();
        }

        // Returns a new list, so callers can enumerate it while the cache changes. ExecutionReport
        // entries are never returned, and the sort compares CreateTime text ordinally, in
        // descending order.
        return values.Values
            .Where(item => item.Category != ConditionListCategory.ExecutionReport)
            .Where(item => !category.HasValue || item.Category == category.Value)
            .OrderByDescending(item => item.CreateTime, StringComparer.Ordinal)
            .ToList();
    }

    public int CountByCategory(BrokerAccount account, ConditionListCategory category)
    {
        // GetOrders would drop these too; returning early skips building the list.
        if (category == ConditionListCategory.ExecutionReport)
        {
            return 0;
        }

        return GetOrders(account, category).Count;
    }

    public StopOrderInfo Find(BrokerAccount account, string stopId)
    {
        if (account == null || string.IsNullOrEmpty(stopId) || !cache.TryGetValue(account, out ConcurrentDictionary<string, StopOrderInfo> values))
        {
            return null;
        }

        // Null when the account or the id is unknown.
        return values.TryGetValue(stopId, out StopOrderInfo order) ? order : null;
    }
}
