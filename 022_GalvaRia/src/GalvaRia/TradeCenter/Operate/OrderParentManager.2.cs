/*
 * Keeps the current trade date's parent orders in memory, each mapping broker account IDs to child
 * order IDs, and persists every change through the config gateway keyed by that date. Each public
 * call takes syncRoot, reloads the list when the trade date changed or a config change marked it
 * stale, and hands out copies rather than live entries. When a child is recorded under a key of at
 * least three '|'-separated parts, the key is remembered and the manager subscribes to order
 * pushes. A matching push with a different order ID then replaces that key. A trade date change
 * drops the old date's cache, subscription and pending keys.
 */
using App.ConditionalOrder;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.TradeCenter.Operate;

/// <summary>
/// 父单管理
/// </summary>
public class OrderParentManager : IOrderParentService
{
    /// <summary>
    /// A transient key has at least this many parts; UpdateOrderKeyByOwner rebuilds it from front
    /// ID, session ID and order ref.
    /// </summary>
    private const int OrderOwnerKeyPartCount = 3;
    private const char OrderOwnerKeySeparator = '|';
    private static OrderParentManager? instance;
    private static readonly object InstanceLock = new();
    /// <summary>
    /// Guarded by InstanceLock and never reset, so the handler stays attached across trade dates.
    /// </summary>
    private bool isOrderDataChangedSubscribed;
    /// <summary>
    /// False until a load succeeds; a config change notification clears it so the next call reloads
    /// even on the same trade date.
    /// </summary>
    private bool orderParentsLoaded;

    private List<ParentOrder> ParentOrders
    {
        get => parentOrders;
        set => parentOrders = value;
    }

    public static OrderParentManager Instance
    {
        get
        {
            // Checked again under the lock so two racing threads create only one instance.
            if (instance is null)
            {
                lock (InstanceLock)
                {
                    instance ??= new OrderParentManager();
                }
            }

            return instance;
        }
    }

    /// <summary>
    /// 保护父单集合和对应当日缓存。
    /// </summary>
    private readonly object syncRoot = new();

    /// <summary>
    /// 保存报单推送回写之前的临时报单键与父单的映射。该状态跟随交易进程生命周期，不写外置状态。
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> orderOwnersByTransientOrderKey = new();

    /// <summary>
    /// Live entries, read or replaced only under syncRoot and handed out only as Snapshot copies.
    /// </summary>
    private List<ParentOrder> parentOrders = [];

    /// <summary>
    /// 当前父单集合对应的交易日；该值只能表示上面那份已经加载完成的数据，不能用作独立门禁。
    /// </summary>
    private string cachedTradeDate = string.Empty;

    /// <summary>
    /// 已订阅配置变化的交易日。
    /// </summary>
    private string subscribedTradeDate = string.Empty;

    /// <summary>
    /// Private so Instance is the only way to obtain the manager.
    /// </summary>
    private OrderParentManager()
    {
    }

    /// <summary>
    /// 根据报单 ID 查找父单
    /// </summary>
    public ParentOrder? GetParentOrder(string orderID, string tradeGroupID = "")
    {
        if (string.IsNullOrEmpty(orderID))
        {
            return null;
        }

        lock (syncRoot)
        {
            EnsureLoadedCurrentTradeDate();
            // An empty group ID searches every parent order; otherwise only that group's, so order
            // "A1" held by a parent in group "G2" is not found when "G1" is passed.
            IEnumerable<ParentOrder> scope = string.IsNullOrEmpty(tradeGroupID)
                ? ParentOrders
                : ParentOrders.FindAll(x => x.GroupID == tradeGroupID);
            // Matches child order values, not account keys; the first parent holding the ID wins
            // and a copy is returned.
            return Snapshot(scope.FirstOrDefault(x => x.ChildOrderIDs.ContainsValue(orderID)));
        }
    }

    /// <summary>
    /// 根据父单 ID 查找父单
    /// </summary>
    public Task<ParentOrder?> GetParentOrderByID(string parentOrderID)
    {
        lock (syncRoot)
        {
            EnsureLoadedCurrentTradeDate();
            ParentOrder? parentOrder = ParentOrders.Find(x => x.ParentOrderID == parentOrderID);
            // The lookup runs synchronously under the lock and is only wrapped in a completed
            // task.
            return Task.FromResult(Snapshot(parentOrder));
        }
    }

    /// <summary>
    /// 添加父单
    /// </summary>
    public Task AddParentOrder(ParentOrder parentOrder)
    {
        // A null parent or missing ID is ignored without error.
        if (string.IsNullOrEmpty(parentOrder?.ParentOrderID))
        {
            return Task.CompletedTask;
        }

        lock (syncRoot)
        {
            EnsureLoadedCurrentTradeDate();
            // Duplicate IDs are ignored, so the first registration's group is kept.
            if (ParentOrders.Exists(x => x.ParentOrderID == parentOrder.ParentOrderID))
            {
                return Task.CompletedTask;
            }

            // Stores a fresh entry with an empty child map; child IDs already on the argument are
            // discarded and the caller's object is not retained.
            ParentOrders.Add(new ParentOrder
            {
                ParentOrderID = parentOrder.ParentOrderID,
                GroupID = parentOrder.GroupID,
                ChildOrderIDs = new Dictionary<string, string>()
            });
            PersistParentOrdersLocked();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// 添加子单
    /// </summary>
    public Task AddOrder(string parentOrderID, BrokerAccount account, string orderID)
    {
        if (string.IsNullOrEmpty(parentOrderID) ||
            string.IsNullOrEmpty(orderID) ||
            account is null)
        {
            return Task.CompletedTask;
        }

        // Lets the transient-key bookkeeping run after syncRoot is released.
        bool orderOwnerAdded = false;
        lock (syncRoot)
        {
            EnsureLoadedCurrentTradeDate();
            ParentOrder? parentOrder = ParentOrders.Find(x => x.ParentOrderID == parentOrderID);
            if (parentOrder is null)
            {
                return Task.CompletedTask;
            }

            // Each account holds at most one child per parent and an order ID appears once per
            // parent; either conflict leaves the map unchanged.
            if (parentOrder.ChildOrderIDs.ContainsKey(account.AccountID) ||
                parentOrder.ChildOrderIDs.ContainsValue(orderID))
            {
                return Task.CompletedTask;
            }

            parentOrder.ChildOrderIDs[account.AccountID] = orderID;
            PersistParentOrdersLocked();
            orderOwnerAdded = true;
        }

        // Only keys of three or more '|'-parts are tracked for replacement; other IDs are stored
        // as given and never rewritten.
        if (orderOwnerAdded && IsTransientOrderKey(orderID))
        {
            // Remembered before subscribing, so a push arriving right after subscription already
            // finds its key.
            RememberOrderOwner(parentOrderID, orderID);
            EnsureOrderDataSubscriptionForTradeDate();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// 列表中移除账户的报单
    /// </summary>
    public Task Remove(BrokerAccount account)
    {
        if (account is null)
        {
            return Task.CompletedTask;
        }

        lock (syncRoot)
        {
            EnsureLoadedCurrentTradeDate();
            bool changed = false;
            foreach (ParentOrder parentOrder in ParentOrders)
            {
                // Drops the account's child from every parent; persists once, and only if
                // something was removed.
                if (parentOrder.ChildOrderIDs.Remove(account.AccountID))
                {
                    changed = true;
                }
            }

            if (changed)
            {
                PersistParentOrdersLocked();
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// 移除父单
    /// </summary>
    public Task Remove(string groupID)
    {
        if (string.IsNullOrEmpty(groupID))
        {
            return Task.CompletedTask;
        }

        lock (syncRoot)
        {
            EnsureLoadedCurrentTradeDate();
            // Removes every parent in the group and persists once if any were removed.
            if (ParentOrders.RemoveAll(x => x.GroupID == groupID) > 0)
            {
                PersistParentOrdersLocked();
            }
        }

        return Task.CompletedTask;
    }

    private static bool IsTransientOrderKey(string orderKey)
    {
        // Example: "1|S1|R9" splits into three parts and counts as transient; "OID123" is one part
        // and does not.
        return orderKey.Split(OrderOwnerKeySeparator).Length >= OrderOwnerKeyPartCount;
    }

    private void RememberOrderOwner(string parentOrderID, string transientOrderKey)
    {
        // Overwrites any earlier owner of the same key.
        orderOwnersByTransientOrderKey[transientOrderKey] = parentOrderID;
    }

    private void EnsureOrderDataSubscriptionForTradeDate()
    {
        lock (InstanceLock)
        {
            if (isOrderDataChangedSubscribed)
            {
                return;
            }

            try
            {
                DataCenterManger.OrderCenter.OrderDataChanged += OnOrderDataChanged;
                isOrderDataChangedSubscribed = true;
            }
            catch (Exception ex)
            {
                // If attaching throws, the flag stays false and the next transient child retries.
                LogHelper.Trade.LogError(ex.ToString());
            }
        }
    }

    private void OnOrderDataChanged(BrokerAccount brokerAccount, OrderInfo orderInfo)
    {
        // Quick exit for pushes without an account or when no transient key is pending.
        if (orderInfo?.BrokerAccount is null || orderOwnersByTransientOrderKey.IsEmpty)
        {
            return;
        }

        UpdateOrderKeyByOwner(orderInfo);
    }

    private void UpdateOrderKeyByOwner(OrderInfo orderInfo)
    {
        // Rebuilds the key in the shape AddOrder stored: FrontID 1, SessionID "S", OrderRef "R"
        // gives "1|S|R".
        string transientOrderKey = string.Join(OrderOwnerKeySeparator,
        [
            orderInfo.FrontID.ToString(),
            orderInfo.SessionID,
            orderInfo.OrderRef
        ]);

        if (!orderOwnersByTransientOrderKey.TryGetValue(transientOrderKey, out string? parentOrderID))
        {
            return;
        }

        // The key stays pending until a push carries an order ID that differs from the key itself.
        if (string.IsNullOrEmpty(orderInfo.OrderID) || orderInfo.OrderID == transientOrderKey)
        {
            return;
        }

        ParentOrder? parentOrder;
        string accountID;
        lock (syncRoot)
        {
            // Does not call EnsureLoadedCurrentTradeDate, so it works on whatever list is cached.
            parentOrder = ParentOrders.Find(x => x.ParentOrderID == parentOrderID);
            accountID = orderInfo.BrokerAccount.AccountID;
            // If the parent is gone or the account's child is no longer this key, the pending key
            // is stale and is dropped without other changes.
            if (parentOrder is null ||
                !parentOrder.ChildOrderIDs.TryGetValue(accountID, out string? currentOrderID) ||
                currentOrderID != transientOrderKey)
            {
                orderOwnersByTransientOrderKey.TryRemove(transientOrderKey, out _);
                return;
            }

            parentOrder.ChildOrderIDs[accountID] = orderInfo.OrderID;
            PersistParentOrdersLocked();
        }

        // Removed after success so later pushes for the same key do nothing.
        orderOwnersByTransientOrderKey.TryRemove(transientOrderKey, out _);
    }

    private static ParentOrder? Snapshot(ParentOrder? parentOrder)
    {
        if (parentOrder is null)
        {
            return null;
        }

        // Copies the child map so callers and the persisted model never share the live dictionary.
        return new ParentOrder
        {
            ParentOrderID = parentOrder.ParentOrderID,
            GroupID = parentOrder.GroupID,
            ChildOrderIDs = new Dictionary<string, string>(parentOrder.ChildOrderIDs)
        };
    }

    /// <summary>
    /// 按当前交易日加载父单集合；交易日变化时释放旧交易日的缓存和订阅。
    /// </summary>
    private void EnsureLoadedCurrentTradeDate()
    {
        // Before the gateway is ready nothing loads and the cached list, possibly empty, is used
        // as is.
        if (!ConfigGateway.IsReady)
        {
            return;
        }

        string tradeDate = TradeDate.GetTradeDate().ToString("yyyyMMdd");
        // Reload is skipped only when the date matches and no config change has invalidated the
        // cache.
        if (tradeDate == cachedTradeDate && orderParentsLoaded)
        {
            return;
        }

        try
        {
            // On a date switch the old date's subscription, cached config instance and pending
            // transient keys are released before loading.
            if (cachedTradeDate.Length > 0 && tradeDate != cachedTradeDate)
            {
                CancelTradeDateConfigSubscription(cachedTradeDate);
                ConfigGateway.Accessor.EvictInstance<ParentOrderListModel>(cachedTradeDate);
                orderOwnersByTransientOrderKey.Clear();
                cachedTradeDate = string.Empty;
            }

            ParentOrderListModel? parentOrderListModel =
                ConfigGateway.GetConfig<ParentOrderListModel>(tradeDate);
            // Without a stored list the collection is emptied and the method returns before
            // recording this date as loaded, so a later call tries again.
            if (parentOrderListModel?.ParentOrderList is null)
            {
                parentOrders = [];
                return;
            }

            // Copies each entry so in-memory edits never alter the object returned by the gateway.
            parentOrders = parentOrderListModel.ParentOrderList.Select(Snapshot).ToList()!;
            // Subscribes before recording the date so later config changes for it invalidate the
            // cache.
            SubscribeParentOrdersVersion(tradeDate);
            cachedTradeDate = tradeDate;
            orderParentsLoaded = true;
        }
        catch (Exception ex)
        {
            // A failed load on a new date leaves an empty list rather than the previous date's
            // orders; a failed reload on the same date keeps the current list.
            if (tradeDate != cachedTradeDate)
            {
                parentOrders = [];
            }

            LogHelper.Trade.LogError(ex.ToString());
        }
    }

    private void SubscribeParentOrdersVersion(string tradeDate)
    {
        // One subscription per trade date; repeated reloads of the same date do not subscribe
        // again.
        if (subscribedTradeDate == tradeDate)
        {
            return;
        }

        IConfigAccessor? configAccessor = ServiceLocator.TryGetService<IConfigAccessor>();
        // Without an accessor subscribedTradeDate stays unchanged, so the next load tries again.
        if (configAccessor is null)
        {
            return;
        }

        // Any change to this date's list marks the cache stale through
        // InvalidateParentOrdersCache.
        configAccessor.Subscribe<ParentOrderListModel, ParentOrderListModel>(
            config => config,
            InvalidateParentOrdersCache,
            tradeDate);
        subscribedTradeDate = tradeDate;
    }

    private void CancelTradeDateConfigSubscription(string tradeDate)
    {
        // Only the date actually subscribed is cancelled.
        if (subscribedTradeDate != tradeDate || tradeDate.Length == 0)
        {
            return;
        }

        IConfigAccessor? configAccessor = ServiceLocator.TryGetService<IConfigAccessor>();
        if (configAccessor is null)
        {
            return;
        }

        configAccessor.Unsubscribe<ParentOrderListModel, ParentOrderListModel>(
            config => config,
            InvalidateParentOrdersCache,
            tradeDate);
        subscribedTradeDate = string.Empty;
    }

    private void InvalidateParentOrdersCache()
    {
        lock (syncRoot)
        {
            // Only clears the flag; the reload happens on the next public call.
            orderParentsLoaded = false;
        }
    }

    private void PersistParentOrdersLocked()
    {
        // Until cachedTradeDate is set or while the gateway is not ready, changes stay in memory
        // only.
        if (cachedTradeDate.Length == 0 || !ConfigGateway.IsReady)
        {
            return;
        }

        try
        {
            // Writes a full copy of the list under cachedTradeDate; a failure is logged and the
            // in-memory change is kept.
            ConfigGateway.Accessor.Set(new ParentOrderListModel
            {
                ParentOrderList = parentOrders
                    .Select(Snapshot)
                    .ToList()!
            }, cachedTradeDate);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError(ex.ToString());
        }
    }
}
