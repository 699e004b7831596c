/*
 * Keeps an in-memory index of condition orders for each broker account, keyed by order number
 * within the account. Full refreshes and per-category refreshes build a new dictionary and swap it
 * in whole. Upsert merges single orders using a status rank, so an older query result cannot move
 * an order back to an earlier state. ReplaceCategory and Upsert share one write lock, while reads
 * go straight to the concurrent dictionaries. Reads always hide the Triggered category, so its
 * count is fixed at zero.
 */
namespace GalvaRia.TradeCenter.ConditionOrders;

using System.Collections.Concurrent;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Model.Models;

/// <summary>
/// 条件单的内存索引，按账户分别缓存。
/// </summary>
public sealed class CondiOrderStore
{
    /// <summary>
    /// The outer key is the account and the inner key is the order number; the replace methods put
    /// a new inner dictionary in place instead of editing the old one.
    /// </summary>
    private readonly ConcurrentDictionary<BrokerAccount, ConcurrentDictionary<string, CondiOrderInfo>> _orders = new();

    /// <summary>
    /// Held by ReplaceCategory and Upsert so that a category rebuild cannot overlap a single-order
    /// merge for the same account; otherwise an Upsert made between reading the old bucket and
    /// swapping in the new one would be lost.
    /// </summary>
    private readonly object _writeLock = new();

    /// <summary>
    /// 用新的全量数据替换指定账户的缓存。
    /// </summary>
    public void ReplaceAll(BrokerAccount account, IEnumerable<CondiOrderInfo> orders)
    {
        if (account == null) return;
        // Null orders and empty order numbers are dropped, and for a duplicated order number the
        // later one in the input wins. A null list leaves the account with an empty bucket rather
        // than no bucket.
        var snapshot = new ConcurrentDictionary<string, CondiOrderInfo>();
        if (orders != null)
        {
            foreach (var o in orders)
            {
                if (o != null && !string.IsNullOrEmpty(o.OrderNo))
                {
                    snapshot[o.OrderNo] = o;
                }
            }
        }
        // Because the finished dictionary is assigned in one step, a reader sees either the old
        // set or the complete new one.
        _orders[account] = snapshot;
    }

    /// <summary>
    /// 仅替换传入的单个分类，保留该账户其它分类的缓存。
    /// </summary>
    public void ReplaceCategory(BrokerAccount account, ConditionListCategory category, IEnumerable<CondiOrderInfo> orders)
    {
        if (account == null) return;
        lock (_writeLock)
        {
            var snapshot = new ConcurrentDictionary<string, CondiOrderInfo>();
            // Example: the bucket holds A in category X and B in category Y, and a refresh of Y
            // with [C] gives {A, C}. Incoming orders are kept whatever their own Category says.
            if (_orders.TryGetValue(account, out var old))
            {
                foreach (var kv in old)
                {
                    // Entries of the refreshed category and any null values are left out of the
                    // carried-over set.
                    if (kv.Value != null && kv.Value.Category != category)
                    {
                        snapshot[kv.Key] = kv.Value;
                    }
                }
            }
            if (orders != null)
            {
                foreach (var o in orders)
                {
                    if (o != null && !string.IsNullOrEmpty(o.OrderNo))
                    {
                        snapshot[o.OrderNo] = o;
                    }
                }
            }
            _orders[account] = snapshot;
        }
    }

    /// <summary>
    /// 增量更新单笔条件单；主动状态序号防止旧查询结果覆盖激活等新状态。
    /// </summary>
    public bool Upsert(BrokerAccount account, CondiOrderInfo order)
    {
        // Returns false on invalid input or when the incoming status ranks below the stored one,
        // and true when the order is added or replaced.
        if (account == null || order == null || string.IsNullOrEmpty(order.OrderNo)) return false;
        lock (_writeLock)
        {
            var bucket = _orders.GetOrAdd(account, _ => new ConcurrentDictionary<string, CondiOrderInfo>());
            // TryAdd and TryUpdate fail if the entry changed after it was read, for example
            // through Remove, which does not take the write lock; the loop then reads the entry
            // again and decides again.
            while (true)
            {
                if (!bucket.TryGetValue(order.OrderNo, out var exist))
                {
                    // 首次出现直接落入当前账户索引。
                    if (!bucket.TryAdd(order.OrderNo, order)) continue;
                    return true;
                }
                // 查询响应可能乱序返回；已激活等主动状态不能被更早的待触发查询覆盖。
                if (RankOf(order.Status) < RankOf(exist.Status)) return false;
                // The swap succeeds only if the stored value is still the instance whose rank was
                // just compared.
                if (bucket.TryUpdate(order.OrderNo, order, exist)) break;
            }
            return true;
        }
    }

    /// <summary>
    /// 移除一笔条件单。
    /// </summary>
    public bool Remove(BrokerAccount account, string orderNo)
    {
        if (account == null || string.IsNullOrEmpty(orderNo)) return false;
        // Returns false when the account has no bucket or the order number is not in it.
        return _orders.TryGetValue(account, out var bucket)
               && bucket.TryRemove(orderNo, out _);
    }

    /// <summary>
    /// 清空指定账户缓存。
    /// </summary>
    public void Clear(BrokerAccount account)
    {
        if (account != null)
        {
            // Removes the whole bucket, so later Find and GetOrders calls treat the account as
            // unknown.
            _orders.TryRemove(account, out _);
        }
    }

    /// <summary>
    /// 读取指定账户条件单；已触发分类的单据不在此返回。
    /// </summary>
    public IReadOnlyList<CondiOrderInfo> GetOrders(BrokerAccount account, ConditionListCategory? category = null)
    {
        // An unknown account gets an empty array. Triggered orders are filtered out even when that
        // category is requested, so such a request returns an empty list. InsertTime is compared
        // as a string, not parsed as a time.
        if (account == null || !_orders.TryGetValue(account, out var bucket))
        {
            return Array.Empty<CondiOrderInfo>();
        }
        // 按报单时间的序数比较降序排列。
        return bucket.Values
            .Where(order => order.Category != ConditionListCategory.Triggered)
            .Where(order => !category.HasValue || order.Category == category.Value)
            .OrderByDescending(order => order.InsertTime, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// 统计指定账户某一视图的数量；已触发分类不在此缓存中统计，固定返回 0。
    /// </summary>
    public int CountByCategory(BrokerAccount account, ConditionListCategory category)
    {
        // Checks Triggered directly, which gives the same result as GetOrders, because that call
        // would return an empty list for it.
        return category == ConditionListCategory.Triggered ? 0 : GetOrders(account, category).Count;
    }

    /// <summary>
    /// 按编号查找指定账户的条件单。
    /// </summary>
    public CondiOrderInfo Find(BrokerAccount account, string orderNo)
    {
        // Returns null when the account, the number, the bucket or the entry is missing.
        if (account == null || string.IsNullOrEmpty(orderNo) || !_orders.TryGetValue(account, out var bucket))
        {
            return null;
        }
        return bucket.TryGetValue(orderNo, out var order) ? order : null;
    }

    /// <summary>
    /// 状态只能向前推进；返回"未过期待触发"的 Queued 不能回退已激活单。
    /// </summary>
    private static int RankOf(ConditionStatus status) => status switch
    {
        ConditionStatus.Running or ConditionStatus.Paused => 0,
        ConditionStatus.Triggered => 1,
        ConditionStatus.Canceled or ConditionStatus.Expired or ConditionStatus.Error or ConditionStatus.Deleted => 2,
        _ => 0
    };
}
