/*
 * Keeps a fund snapshot per broker account in memory and publishes each new snapshot through
 * OnAssetInfoChanged. Snapshots come from broker queries through Request. The connect, bank-broker
 * and effective-order handlers trigger these queries once the CheckRequest gate lets them through.
 * Position pushes recompute balance and available funds locally through UpdateAssetInfo. On
 * PBClient counters, an accepted order freezes estimated commission and margin locally and records
 * the amounts per order, so a cancel with nothing filled can undo them without a query. Writes to
 * a snapshot happen under _objLock, and non-init requests for an account pass only after Register
 * has finished its init request.
 */
using System.Collections.Concurrent;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.TradeCenter;

public class AssetDataCenter : BaseDataCenter, IAssetDataCenter
{
    /// <summary>
    /// Raised by Set after each stored replacement, carrying the stored instance itself, which
    /// later local updates mutate in place.
    /// </summary>
    public event Action<BrokerAccount, AssetInfo>? OnAssetInfoChanged;

    /// <summary>
    /// Serializes every path that reads and then changes a stored AssetInfo: request results,
    /// position recalculation, order freeze and cancel reversal.
    /// </summary>
    private readonly object _objLock = new object();
    #region 内存数据
    /// <summary>
    /// Latest snapshot per account; UnRegister removes the entry, after which Get returns a fresh
    /// empty AssetInfo.
    /// </summary>
    private ConcurrentDictionary<BrokerAccount, AssetInfo> _assetInfos = new();

    /// <summary>
    /// Used as a set of finished order IDs, filled on any trade for the order or on a PBClient
    /// cancel; the byte values are ignored.
    /// </summary>
    private ConcurrentDictionary<string, byte> _overedOrderIds = new();
    /// <summary>
    /// Per order ID, the amounts UpdateAssetWhenAccepted took out of the snapshot, so
    /// UpdateAssetWhenCanceled can give back exactly those amounts.
    /// </summary>
    private ConcurrentDictionary<string, AssetOfChange> _assetChangedDic = new();
    #endregion
    public AssetDataCenter()
    {
        DataName = "AssetData";
        // DataCenterManger builds this center after the order center and under the same lock, so
        // this OrderCenter read finds the existing instance.
        DataCenterManger.OrderCenter.OnEffectOrderChanged += OnEffectOrderChanged;
    }

    /// <summary>
    /// Marks the account as not initialised, then runs the init request, which CheckRequest lets
    /// through despite the flag. Only afterwards is the flag set, so event-driven requests arriving
    /// meanwhile are skipped. The ContainsKey check keeps the indexer from re-adding an entry that
    /// an UnRegister removed during the await.
    /// </summary>
    public async Task Register(ITradeCaller trader)
    {
        trader.OnConnected += TradeAdapter_OnConnected;
        trader.OnBankBrokerChanged += TradeAdapter_OnBankBrokerChanged;
        trader.OnTransactionChanged += TradeAdapter_OnTradeChanged;
        InitedAccounts.TryAdd(trader.BrokerAccount, false);
        await Request(trader.BrokerAccount, "Init", true).ConfigureAwait(false);
        if (InitedAccounts.ContainsKey(trader.BrokerAccount))
        {
            InitedAccounts[trader.BrokerAccount] = true;
        }
    }

    public void UnRegister(ITradeCaller trader)
    {
        trader.OnConnected -= TradeAdapter_OnConnected;
        trader.OnBankBrokerChanged -= TradeAdapter_OnBankBrokerChanged;
        trader.OnTransactionChanged -= TradeAdapter_OnTradeChanged;
        if (InitedAccounts.ContainsKey(trader.BrokerAccount))
        {
            InitedAccounts.Remove(trader.BrokerAccount);
        }
        _assetInfos.TryRemove(trader.BrokerAccount, out _);
    }

    /// <summary>
    /// Waits three seconds after connecting before querying; as an async void handler, this
    /// try/catch is where exceptions from the request get logged.
    /// </summary>
    private async void TradeAdapter_OnConnected(BrokerAccount account, string brokerName)
    {
        try
        {
            await Task.Delay(3000).ConfigureAwait(false);
            await Request(account, "OnConnected").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "AssetDataCenter.TradeAdapter_OnConnected");
        }
    }

    private void TradeAdapter_OnBankBrokerChanged(BrokerAccount account)
    {
        // Starts a refresh without awaiting it.
        _ = Request(account, "OnBankBrokerChanged");
    }

    /// <summary>
    /// Queries the broker and replaces the account's snapshot, unless CheckRequest skips the call
    /// (no trader, another request within 10 ms, or account not yet initialised on a non-init
    /// call). Only Set is under the lock; the query itself runs unlocked.
    /// </summary>
    public async Task Request(BrokerAccount account, string source, bool init = false)
    {
        if (!CheckRequest(account, source, init, out var tradeCaller))
        {
            return;
        }
        LogHelper.Trade.LogInfo(account.AccountID + " Request AssetInfo from " + source);

        var assetInfoResult = await tradeCaller.GetAssestInfo().ConfigureAwait(false);
        if (assetInfoResult.IsError || assetInfoResult.Data == null)
        {
            CheckError(account, assetInfoResult);
            return;
        }
        // Get(List) drops results whose BrokerAccount is null, so stamping it here is what lets a
        // fetched snapshot appear there.
        assetInfoResult.Data.BrokerAccount = account;
        // Fills option value and MarketValue before Set, so subscribers receive a complete
        // snapshot.
        FilledAssetInfo(account, assetInfoResult.Data);
        lock (_objLock)
        {
            Set(account, assetInfoResult.Data);
        }
    }

    /// <summary>
    /// Error numbers -2 and -3 schedule one delayed retry; because the retry goes through Request
    /// again, each repeated error of that kind schedules another.
    /// </summary>
    private void CheckError(BrokerAccount account, ResultInfo<AssetInfo> result)
    {
        LogHelper.Trade.LogError($"{account.AccountID} Request AssetInfo ErrorNo: {result.ErrorNo} ErrorMsg: {result.ErrorMsg}");
        if (result.ErrorNo == -2 // 流控判断
            || result.ErrorNo == -3)
        {
            _ = RetryRequestAfterFlowLimitAsync(account);
        }
    }

    /// <summary>
    /// Runs detached from CheckError; after three seconds it re-requests as a non-init call, so it
    /// is skipped while the account is not marked initialised.
    /// </summary>
    private async Task RetryRequestAfterFlowLimitAsync(BrokerAccount account)
    {
        try
        {
            await Task.Delay(3000).ConfigureAwait(false);
            await Request(account, "FlowLimit Retry AssetInfo").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "AssetDataCenter.RetryRequestAfterFlowLimitAsync");
        }
    }

    /// <summary>
    /// Never returns null: a null or unknown account yields a new empty AssetInfo, which is not
    /// stored.
    /// </summary>
    public AssetInfo Get(BrokerAccount account)
    {
        if (account == null)
        {
            return new AssetInfo();
        }
        if (_assetInfos.TryGetValue(account, out var result))
        {
            return result;
        }
        return new AssetInfo();
    }

    public List<AssetInfo> Get(List<BrokerAccount> accounts)
    {
        var result = new List<AssetInfo>();
        if (accounts.Count == 0)
        {
            return result;
        }

        foreach (var account in accounts)
        {
            var asset = Get(account);
            // Keeps only results with BrokerAccount set; snapshots stored by Request always have
            // it stamped.
            if (asset != null && asset.BrokerAccount != null)
            {
                result.Add(asset);
            }
        }
        return result;
    }

    /// <summary>
    /// Every caller holds _objLock, so OnAssetInfoChanged handlers run inside that lock.
    /// </summary>
    private void Set(BrokerAccount account, AssetInfo value)
    {
        _assetInfos.AddOrUpdate(account, value, (k, v) => value);
        OnAssetInfoChanged?.Invoke(account, value);
    }

    /// <summary>
    /// Recomputes the snapshot from a position push without a broker query; null or empty lists,
    /// unknown accounts and a non-positive CurrentBalance all end it early.
    /// </summary>
    public void UpdateAssetInfo(BrokerAccount account, List<PositionInfo> positionInfos)
    {
        if (positionInfos == null || positionInfos.Count == 0)
        {
            return;
        }
        if (!_assetInfos.TryGetValue(account, out var assetInfo) || assetInfo == null)
        {
            return;
        }
        if (assetInfo.CurrentBalance <= 0)// 先接到持仓推送再接到资金推送，避免初始化未完成
        {
            return;
        }
        lock (_objLock)
        {
            // 计算浮动盈亏增加值
            var dropIncomeAdd = positionInfos.Where(x => x != null && x.ProductClass == ProductClass.Futures).Sum(x => x.DropIncome);

            // The floating P&L here is only the futures rows of this list. Example: PreBalance
            // 100000, InBalance 5000, CloseProfit 1200, dropIncomeAdd -800, Commission 50, all
            // other terms 0 gives 105350.
            var current = assetInfo.PreBalance + assetInfo.InBalance - assetInfo.OutBalance
                + assetInfo.CloseProfit + dropIncomeAdd
                + assetInfo.Premium - assetInfo.Commission
                + assetInfo.MortgageIn - assetInfo.MortgageOut;
            // Takes the new balance as an argument, so it is computed before CurrentBalance is
            // overwritten on the next line.
            var available = GetAvailable(account, assetInfo, current, dropIncomeAdd);
            assetInfo.CurrentBalance = current;
            assetInfo.Available = available;
            // 计算新的浮动盈亏
            assetInfo.DropIncome = dropIncomeAdd;
            // Re-reads option positions so MarketValue tracks the new balance.
            FilledAssetInfo(account, assetInfo);
            Set(account, assetInfo);
        }
    }

    /// <summary>
    /// Sums MarketValue of option positions from the position center, Option class for ordinary
    /// accounts and StockOption class for stock-option accounts, and sets MarketValue to
    /// CurrentBalance plus that sum.
    /// </summary>
    private void FilledAssetInfo(BrokerAccount account, AssetInfo assetInfo)
    {
        var positionInfos = DataCenterManger.PositionCenter.Get(account);
        var opbalance = 0d;
        if (!CompanyCollection.IsStockOptionAccount(account))
        {
            opbalance = positionInfos.FindAll((x) => x.ProductClass == ProductClass.Option)?.Select((x) => x.MarketValue).Sum() ?? 0;
        }
        else
        {
            opbalance = positionInfos.FindAll((x) => x.ProductClass == ProductClass.StockOption)?.Select((x) => x.MarketValue).Sum() ?? 0;
        }

        assetInfo.OptionBalance = opbalance;
        assetInfo.MarketValue = assetInfo.CurrentBalance + assetInfo.OptionBalance;
    }

    /// <summary>
    /// Subtracts margin, frozen margin, frozen cash and frozen commission, then applies the
    /// adapter's profit algorithm (OnlyGain when no trader is registered). Example: current 105350
    /// with 20000 of those deductions leaves 85350. With profitDrop -800, OnlyGain stays at 85350
    /// and All gives 86150; with profitDrop 500, both give 84850. Other algorithm values leave
    /// floating P&amp;L in available.
    /// </summary>
    private double GetAvailable(BrokerAccount account, AssetInfo asset, double current, double profitDrop)
    {
        var tradeCaller = TradeCallerManager.Instance.Get(account) as TradeCaller;
        var available = current - asset.Margin - asset.FrozenMargin - asset.FrozenBalance - asset.FrozenCommission;
        var algorithm = tradeCaller == null ? ProfitAlgorithm.OnlyGain : tradeCaller.AdapterCfg.ProfitAlgorithm;
        switch (algorithm)
        {
            case ProfitAlgorithm.All:
                available = available - profitDrop;
                break;
            case ProfitAlgorithm.OnlyGain:
                available = available - Math.Max(0, profitDrop);
                break;
        }
        return available;
    }

    private void TradeAdapter_OnTradeChanged(BrokerAccount account, TransactionInfo obj)
    {
        // Any trade for the order marks it finished, so later status changes of that order are
        // ignored by HandleEffectOrderChangedAsync.
        if (!string.IsNullOrEmpty(obj?.OrderID))
        {
            _overedOrderIds.TryAdd(obj.OrderID, 0);
        }
    }

    /// <summary>
    /// Async void event handler; the wrapper logs exceptions.
    /// </summary>
    private async void OnEffectOrderChanged(BrokerAccount account, OrderInfo obj)
    {
        try
        {
            await HandleEffectOrderChangedAsync(account, obj).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "AssetDataCenter.OnEffectOrderChanged");
        }
    }

    private async Task HandleEffectOrderChangedAsync(BrokerAccount account, OrderInfo obj)
    {
        // Unknown, submitting, canceling and rejected states are ignored, as are orders that already have a
        // fill or final cancel.
        if (obj.Status == OrderStatus.Rejected || obj.Status == OrderStatus.Submitting || obj.Status == OrderStatus.Unknown || obj.Status == OrderStatus.Canceling
            || _overedOrderIds.ContainsKey(obj.OrderID)
            || TradeCallerManager.Instance.Get(account) == null)
        {
            return;
        }

        var caller = TradeCallerManager.Instance.Get(account) as TradeCaller;
        // Non-PBClient counters always re-query. PBClient re-queries for options and TAS, freezes
        // locally on Submitted, reverses locally on a cancel with nothing filled and a recorded
        // freeze, and re-queries otherwise.
        if (caller.CounterType != CounterType.PBClient)
        {
            await Request(account, "OnEffectOrderChanged");
        }
        else
        {
            var code = new Code_F(obj.Symbol, obj.Exchange);
            if (obj.ProductClass == ProductClass.Option || obj.ProductClass == ProductClass.StockOption) // 期权需要主动查询，触发账户接口查询，因QueryAsset不会被触发
            {
                await Request(account, $"{code.InstrumentId} OnEffectOrderChanged");
            }
            else if (code.IsTAS()) // 这里为TAS处理，TAS独立成交的情况下会触发资金计算
            {
                await Request(account, $"{code.InstrumentId} OnEffectOrderChanged");
            }
            else if (obj.Status == OrderStatus.Submitted)
            {
                await UpdateAssetWhenAccepted(account, obj).ConfigureAwait(false);
            }
            else if (obj.Status == OrderStatus.Canceled)
            {
                // Marked before the reversal, so a still-running UpdateAssetWhenAccepted for this
                // order skips its Set and later changes of the order return early.
                _overedOrderIds.TryAdd(obj.OrderID, 0);
                if (obj.Filled == 0 && _assetChangedDic.ContainsKey(obj.OrderID))
                {
                    UpdateAssetWhenCanceled(account, obj);
                }
                else
                {
                    await Request(account, "OnEffectOrderChanged Last");
                }
            }
            else
            {
                await Request(account, "OnEffectOrderChanged Last");
            }
        }
    }

    /// <summary>
    /// The commission and margin estimates are awaited before the lock, since C# allows no await
    /// inside a lock; the snapshot is then fetched again inside. Commission is always frozen;
    /// margin, long for buys and short for sells, only on opening orders. Example: a Buy Open with
    /// commission 5 and margin 3000 lowers Available by 3005 and records 3005/3000/5.
    /// </summary>
    private async Task UpdateAssetWhenAccepted(BrokerAccount account, OrderInfo obj)
    {
        if (!_assetInfos.TryGetValue(account, out var asset) || TradeCallerManager.Instance.Get(account) is not TradeCaller trader)
        {
            return;
        }
        var commission = await trader.GetCommision(obj).ConfigureAwait(false);
        var marginInfo = await trader.GetMargin(obj.Symbol, obj.Exchange, obj.Price, obj.Quantity, HedgeFlag.Speculation).ConfigureAwait(false);
        var margin = obj.OrderSide == OrderSide.Buy ? marginInfo.MarginLong : marginInfo.MarginShort;
        var valueU = new AssetOfChange();
        lock (_objLock)
        {
            if (!_assetInfos.TryGetValue(account, out asset))
            {
                return;
            }
            asset.FrozenCommission += commission;
            asset.Available -= commission;
            valueU.CommissionAdd += commission;
            valueU.AvailableLess += commission;
            if (obj.Offset == Offset.Open)
            {
                asset.FrozenMargin += margin;
                asset.Available -= margin;
                valueU.MarginAdd += margin;
                valueU.AvailableLess += margin;
            }

            _assetChangedDic.TryAdd(obj.OrderID, valueU);
            // No event is raised for an order finished by a trade or cancel during the awaits.
            if (!_overedOrderIds.ContainsKey(obj.OrderID))
            {
                Set(account, asset);
            }
        }
    }

    /// <summary>
    /// Gives back the recorded amounts: the 3005/3000/5 record raises Available by 3005 and lowers
    /// frozen margin and commission by 3000 and 5. A negative frozen total leads to a fresh query
    /// instead of publishing.
    /// </summary>
    private void UpdateAssetWhenCanceled(BrokerAccount account, OrderInfo obj)
    {
        lock (_objLock)
        {
            if (_assetInfos.TryGetValue(account, out var asset) && _assetChangedDic.TryGetValue(obj.OrderID, out var valueU))
            {
                asset.Available += valueU.AvailableLess;
                asset.FrozenCommission -= valueU.CommissionAdd;
                asset.FrozenMargin -= valueU.MarginAdd;

                if (asset.FrozenCommission < 0 || asset.FrozenMargin < 0)
                {
                    Request(account, "recovery");//不自己 修改 asset 了，数据损坏，重新查询
                    return;
                }
                Set(account, asset);
            }
        }
    }

    /// <summary>
    /// Per-order record: AvailableLess is the total taken from Available, the other two are the
    /// parts added to frozen margin and frozen commission.
    /// </summary>
    protected class AssetOfChange
    {
        internal double AvailableLess { get; set; }
        internal double MarginAdd { get; set; }
        internal double CommissionAdd { get; set; }
    }
}
