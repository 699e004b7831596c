/*
 * Keeps one asset snapshot per broker account in memory and tells subscribers each time a snapshot
 * is stored. Snapshots come from the trade caller through Request, which runs on registration, on
 * connection, on bank transfers, on flow-limit retries and on most order changes. For LOCAL
 * counters, accepted orders instead adjust frozen commission and margin in place, and a cancel
 * with nothing filled reverses them. The per-order deltas are kept in myChange, and orders with
 * transactions or cancels are kept in terminalOrderIds. UpdateAssetInfo recomputes balance and
 * available from position floating income. Writes to the snapshots happen under _lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Interface.Trade;

namespace GalvaRia.TradeCenter;

public class AssetDataCenter : BaseDataCenter, IAssetDataCenter
{
    /// <summary>
    /// Holds what one accepted order took: the amount removed from Available and the amounts added
    /// to frozen margin and frozen commission. A cancel subtracts exactly these amounts.
    /// </summary>
    protected class AssetOfChange
    {
        internal double AvailableLess { get; set; }
        internal double MarginAdd { get; set; }
        internal double CommissionAdd { get; set; }
    }

    private Action<BrokerAccount, AssetInfo>? _onAssetInfoChanged;

    public event Action<BrokerAccount, AssetInfo>? OnAssetInfoChanged
    {
        add
        {
            // Lock-free subscribe: combine the handler into the list read last time, then swap it
            // in only if the field still holds that list. If another thread changed the field
            // first, CompareExchange returns the newer list and the loop retries with it.
            var oldValue = _onAssetInfoChanged;
            var expected = oldValue;
            do
            {
                oldValue = expected;
                var newValue = (Action<BrokerAccount, AssetInfo>?)Delegate.Combine(expected, value);
                expected = System.Threading.Interlocked.CompareExchange(ref _onAssetInfoChanged, newValue, oldValue);
            } while (!ReferenceEquals(expected, oldValue));
        }
        remove
        {
            // Same compare-and-swap loop as add, with Delegate.Remove. Removing a handler that is
            // not in the list leaves the list unchanged.
            var oldValue = _onAssetInfoChanged;
            var expected = oldValue;
            do
            {
                oldValue = expected;
                var newValue = (Action<BrokerAccount, AssetInfo>?)Delegate.Remove(expected, value);
                expected = System.Threading.Interlocked.CompareExchange(ref _onAssetInfoChanged, newValue, oldValue);
            } while (!ReferenceEquals(expected, oldValue));
        }
    }
    /// <summary>
    /// Serializes every change to cached AssetInfo objects and every store into accDic. Every
    /// caller of UpdateLocalAssetInfo holds this lock, so OnAssetInfoChanged handlers run while it
    /// is held.
    /// </summary>
    private readonly object _lock = new object();
    private ConcurrentDictionary<BrokerAccount, AssetInfo> accDic = new();
    /// <summary>
    /// Used as a concurrent set; the byte value is ignored. This class only adds entries.
    /// </summary>
    private ConcurrentDictionary<string, byte> terminalOrderIds = new();
    private ConcurrentDictionary<string, AssetOfChange> myChange = new();
    public AssetDataCenter()
    {
        DataName = "AssetData";
        // The order-center subscription is made once per instance, so order events reach
        // HandleEffectOrderChangedAsync for accounts that were never registered as well.
        DataCenterManger.OrderCenter.OnEffectOrderChanged += OrderCenter_OnEffectOrderChanged;
    }
    public async Task Register(ITradeCaller trader)
    {
        trader.OnConnected += TradeAdapter_OnConnected;
        trader.OnBankBrokerChanged += TradeAdapter_OnBankBrokerChanged;
        trader.OnTransactionChanged += Trader_OnTransactionChanged;
        // The account stays marked false while the initial request runs and is set true
        // afterwards. The ContainsKey check before setting it keeps an UnRegister during the await
        // from putting the entry back.
        if(!InitedAccounts.ContainsKey(trader.BrokerAccount))
        {
            InitedAccounts.Add(trader.BrokerAccount, false);
        }
        await Request(trader.BrokerAccount, "Init", true).ConfigureAwait(false);
        if(InitedAccounts.ContainsKey(trader.BrokerAccount))
        {
            InitedAccounts[trader.BrokerAccount] = true;
        }
    }

    public void UnRegister(ITradeCaller trader)
    {
        trader.OnConnected -= TradeAdapter_OnConnected;
        trader.OnBankBrokerChanged -= TradeAdapter_OnBankBrokerChanged;
        trader.OnTransactionChanged -= Trader_OnTransactionChanged;
        if(InitedAccounts.ContainsKey(trader.BrokerAccount))
        {
            InitedAccounts.Remove(trader.BrokerAccount);
        }
        // After this, Get returns a new empty AssetInfo for the account until a later Request
        // stores a snapshot again.
        accDic.TryRemove(trader.BrokerAccount, out _);
    }

    /// <summary>
    /// This is an async void handler, so the catch keeps exceptions from escaping the event call.
    /// It waits 3 seconds before querying the asset.
    /// </summary>
    private async void TradeAdapter_OnConnected(BrokerAccount account, string source)
    {
        try
        {
            await Task.Delay(3000).ConfigureAwait(false);
            await Request(account, "OnConnected").ConfigureAwait(false);
        }
        catch(Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "AssetDataCenter.TradeAdapter_OnConnected", "");
        }
    }

    private void TradeAdapter_OnBankBrokerChanged(BrokerAccount account)
    {
        _ = Request(account, "OnBankBrokerChanged");
    }

    /// <summary>
    /// CheckRequest decides whether to query and supplies the caller. On success the snapshot is
    /// stamped with the account and its option market value is recomputed from positions. It then
    /// replaces the cached entry and raises the event under _lock.
    /// </summary>
    public async Task Request(BrokerAccount account, string source, bool init = false)
    {
        if (CheckRequest(account, source, init, out TradeCaller trader))
        {
            LogHelper.Trade.LogInfo($"{account.AccountID} Request AssetInfo from {source}");
            ResultInfo<AssetInfo> result = await trader.GetAssestInfo().ConfigureAwait(false);
            if (result.IsError || result.Data is null)
            {
                HandleAssetInfoFailure(account, result);
                return;
            }
            // Get(List) keeps only results whose BrokerAccount is set, so stamping here keeps
            // fetched snapshots in that list.
            result.Data.BrokerAccount = account;
            UpdateOptionMarketValue(account, result.Data);
            lock (_lock)
            {
                UpdateLocalAssetInfo(account, result.Data);
            }
        }
    }

    private void HandleAssetInfoFailure(BrokerAccount account, ResultInfo<AssetInfo> result)
    {
        LogHelper.Trade.LogError($"{account.AccountID} Request AssetInfo ErrorNo: {result.ErrorNo} ErrorMsg: {result.ErrorMsg}");
        // Only error numbers -2 and -3 schedule a retry; other errors keep the previous snapshot.
        // A retry that fails again with these numbers schedules another, so retries repeat every 3
        // seconds.
        if (result.ErrorNo == -2 || result.ErrorNo == -3)
        {
            _ = RetryRequestAfterFlowLimitAsync(account);
        }
    }

    private async Task RetryRequestAfterFlowLimitAsync(BrokerAccount account)
    {
        try
        {
            await Task.Delay(3000).ConfigureAwait(false);
            await Request(account, "FlowLimit Retry AssetInfo").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "AssetDataCenter.RetryRequestAfterFlowLimitAsync", "");
        }
    }
    /// <summary>
    /// Returns the cached instance itself, so callers see later in-place frozen updates. A null or
    /// unknown account gets a fresh object that is not stored.
    /// </summary>
    public AssetInfo Get(BrokerAccount? account)
    {
        if (account == null)
            return new AssetInfo();
        if (accDic.TryGetValue(account, out AssetInfo? dataAcc))
        {
            return dataAcc;
        }

        return new AssetInfo();
    }

    public List<AssetInfo> Get(List<BrokerAccount> accounts)
    {
        List<AssetInfo> list = new List<AssetInfo>();
        if(accounts.Count == 0)
        {
            return list;
        }

        foreach (BrokerAccount account in accounts)
        {
            AssetInfo? assert = Get(account);
            if(assert is not null && assert.BrokerAccount != null)
            {
                list.Add(assert);
            }
        }
        return list;
    }

    private void UpdateLocalAssetInfo(BrokerAccount account, AssetInfo assetInfo)
    {
        // Both the add and update paths store assetInfo, so this always replaces the cached entry.
        accDic.AddOrUpdate(account, assetInfo, (account, value) =>
        {
            return assetInfo;
        });
        _onAssetInfoChanged?.Invoke(account, assetInfo);
    }
    public void UpdateAssetInfo(BrokerAccount account, List<PositionInfo> positionInfos)
    {
        if (positionInfos == null || positionInfos.Count == 0)
        {
            return;
        }
        // A missing snapshot, or one with CurrentBalance at zero or below, is left untouched.
        if (!accDic.TryGetValue(account, out AssetInfo? assetInfo) || assetInfo == null || assetInfo.CurrentBalance <= 0)
        {
            return;
        }
        lock (_lock)
        {
            // Only futures positions add floating income; null entries are skipped. Example:
            // PreBalance 1000, InBalance 200, OutBalance 50, CloseProfit 30, floating income 20,
            // Commission 5, with premium and mortgage at 0, gives a balance of 1195.
            double droplIncome = positionInfos.Where(f => f != null && f.ProductClass == ProductClass.Future).Select(f => f.DropIncome).Sum();
            double balance = assetInfo.PreBalance + assetInfo.InBalance - assetInfo.OutBalance + assetInfo.CloseProfit +
                                                                    droplIncome + assetInfo.Premium - assetInfo.Commission + assetInfo.MortgageIn - assetInfo.MortgageOut;
            double avaliable = CalculateAvailable(account, assetInfo, balance, droplIncome);
            assetInfo.CurrentBalance = balance;
            assetInfo.Available = avaliable;
            assetInfo.DropIncome = droplIncome;
            // CurrentBalance is assigned before this call because MarketValue is computed as
            // CurrentBalance plus OptionBalance.
            UpdateOptionMarketValue(account, assetInfo);
            UpdateLocalAssetInfo(account, assetInfo);
        }
    }

    private void UpdateOptionMarketValue(BrokerAccount account, AssetInfo assetInfo)
    {
        var positions = DataCenterManger.PositionCenter.Get(account);
        // Stock option accounts sum StockOption positions; other accounts sum Options positions.
        double optionBalance = CompanyCollection.IsStockOptionAccount(account)
            ? positions.FindAll(f => f.ProductClass == ProductClass.StockOption).Select(f => f.MarketValue).Sum()
            : positions.FindAll(f => f.ProductClass == ProductClass.Options).Select(f => f.MarketValue).Sum();
        assetInfo.OptionBalance = optionBalance;
        assetInfo.MarketValue = assetInfo.CurrentBalance + assetInfo.OptionBalance;
    }

    private double CalculateAvailable(BrokerAccount account, AssetInfo assetInfo, double balance, double droplIncome)
    {
        TradeCaller? trade = TradeCallerManager.Instance.Get(account) as TradeCaller;
        // Example: balance 1195 with Margin 300, FrozenMargin 50, FrozenBalance 0 and
        // FrozenCommission 5 gives 840. If no TradeCaller is found, the AllWithoutCloseProfit
        // algorithm is used.
        double avaliable = balance - assetInfo.Margin - assetInfo.FrozenMargin - assetInfo.FrozenBalance - assetInfo.FrozenCommission;
        ProfitAlgorithm profitAlgorithm = trade?.AdapterCfg.ProfitAlgorithm ?? ProfitAlgorithm.AllWithoutCloseProfit;
        switch (profitAlgorithm)
        {
            // Takes away all floating income. With income 20 the result is 820, and with income
            // -20 it is 860.
            case ProfitAlgorithm.AllWithoutCloseProfitAndDropIncome:
                // 算法.总盈亏（不含平仓盈亏，不含浮动盈亏)
                avaliable -= droplIncome;
                break;
            // Takes away gains only. Income 20 gives 820, while income -20 gives max(0, -20) = 0,
            // so the result stays 840. Any other algorithm leaves the value unchanged.
            case ProfitAlgorithm.AllWithoutCloseProfit:
                // 算法.总盈亏（包括浮动盈亏，不含平仓盈亏）
                avaliable -= Math.Max(0, droplIncome);
                break;
        }
        return avaliable;
    }

    private void Trader_OnTransactionChanged(BrokerAccount account, TransactionInfo transactionInfo)
    {
        // Marking an order that has a transaction makes later effect-order events skip local
        // frozen adjustment for it.
        if (!string.IsNullOrEmpty(transactionInfo?.OrderID))
        {
            terminalOrderIds.TryAdd(transactionInfo.OrderID, 0);
        }
    }
    private async void OrderCenter_OnEffectOrderChanged(BrokerAccount account, OrderInfo orderInfo)
    {
        try
        {
            await HandleEffectOrderChangedAsync(account, orderInfo).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "AssetDataCenter.OnEffectOrderChanged", "");
        }
    }

    private async Task HandleEffectOrderChangedAsync(BrokerAccount account, OrderInfo orderInfo)
    {
        // Submitting, initial, finished and cancelling states are ignored, as are orders already
        // marked terminal and accounts with no caller.
        if (orderInfo.Status == OrderStatus.Submitting ||
            orderInfo.Status == OrderStatus.Initial ||
            orderInfo.Status == OrderStatus.Finished ||
            orderInfo.Status == OrderStatus.Cancelling ||
            terminalOrderIds.ContainsKey(orderInfo.OrderID) ||
            TradeCallerManager.Instance.Get(account) is null)
        {
            return;
        }
        // Counters other than LOCAL always refetch the full asset instead of adjusting it locally.
        if (((TradeCaller?)TradeCallerManager.Instance.Get(account))?.CounterType != CounterType.LOCAL)
        {
            await Request(account, "OnEffectOrderChanged");
            return;
        }
        Code_F iCode = new(orderInfo.Symbol, orderInfo.Exchange);
        // Options, option underlyings and TAS contracts also refetch rather than estimate frozen
        // amounts.
        if (orderInfo.ProductClass == ProductClass.Options || orderInfo.ProductClass == ProductClass.OptionsUnderlying)
        {
            await Request(account, $"{iCode.InstrumentId} OnEffectOrderChanged");
            return;
        }
        else if (iCode.IsTAS())
        {
            await Request(account, $"{iCode.InstrumentId} OnEffectOrderChanged");
            return;
        }
        else if (orderInfo.Status == OrderStatus.Accepted)
        {
            await UpdateFrozenAsync(account, orderInfo).ConfigureAwait(false);
            return;
        }
        else if (orderInfo.Status == OrderStatus.Canceled)
        {
            // A cancel marks the order terminal. The local reversal is used only when nothing was
            // filled and a delta was recorded; otherwise, and for other statuses, the method falls
            // through to a full Request.
            terminalOrderIds.TryAdd(orderInfo.OrderID, 0);
            if (orderInfo.Filled == 0 && myChange.ContainsKey(orderInfo.OrderID))
            {
                UpdateFrozenAfterCancel(account, orderInfo);
                return;
            }
        }
        await Request(account, "OnEffectOrderChanged Last");
    }

    private async Task UpdateFrozenAsync(BrokerAccount account, OrderInfo orderInfo)
    {
        AssetInfo? assetInfo;
        if (!accDic.TryGetValue(account, out assetInfo))
        {
            return;
        }
        TradeCaller? trade = TradeCallerManager.Instance.Get(account) as TradeCaller;
        if (trade == null)
        {
            return;
        }
        // Commission and margin are awaited before taking the lock, since await is not allowed
        // inside lock. The snapshot is then read again inside the lock because a Request or
        // UnRegister may have replaced or removed it meanwhile.
        double commiss = await trade.GetCommision(orderInfo).ConfigureAwait(false);
        var margin = await trade.GetMargin(orderInfo.Symbol, orderInfo.Exchange, orderInfo.Price, orderInfo.Quantity, HedgeFlag.Speculation).ConfigureAwait(false);
        double cost = orderInfo.OrderSide == OrderSide.Buy ? margin.MarginLong : margin.MarginShort;
        AssetOfChange assetOfChange = new();
        lock (_lock)
        {
            if (!accDic.TryGetValue(account, out assetInfo))
            {
                return;
            }
            assetInfo.FrozenCommission += commiss;
            assetInfo.Available -= commiss;
            assetOfChange.CommissionAdd += commiss;
            assetOfChange.AvailableLess += commiss;
            // Example: commission 2 and MarginLong 100 on an opening buy add 2 to FrozenCommission
            // and 100 to FrozenMargin, and take 102 from Available. A closing order freezes only
            // the 2.
            if (orderInfo.Offset == Offset.Open)
            {
                assetInfo.FrozenMargin += cost;
                assetInfo.Available -= cost;
                assetOfChange.MarginAdd += cost;
                assetOfChange.AvailableLess += cost;
            }
            myChange.TryAdd(orderInfo.OrderID, assetOfChange);
            // If a transaction arrived during the awaits, the amounts are still applied to the
            // cached object in place, but no event is raised.
            if (!terminalOrderIds.ContainsKey(orderInfo.OrderID))
            {
                UpdateLocalAssetInfo(account, assetInfo);
            }
        }
    }

    private void UpdateFrozenAfterCancel(BrokerAccount account, OrderInfo orderInfo)
    {
        lock (_lock)
        {
            AssetInfo? info;
            if (!accDic.TryGetValue(account, out info))
            {
                return;
            }
            AssetOfChange? change;
            if (!myChange.TryGetValue(orderInfo.OrderID, out change))
            {
                return;
            }
            info.Available += change.AvailableLess;
            info.FrozenCommission -= change.CommissionAdd;
            info.FrozenMargin -= change.MarginAdd;
            // If subtracting the recorded amounts drives either frozen total below zero, the
            // result is not published. A fresh Request is started instead, and it stores a new
            // snapshot once it completes.
            if (info.FrozenCommission < 0 || info.FrozenMargin < 0)
            {
                _ = Request(account, "recovery");
                return;
            }
            UpdateLocalAssetInfo(account, info);
        }
    }
}
