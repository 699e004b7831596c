/*
 * Lazily creates the four shared data centers as one set and passes registration, unregistration
 * and refresh on to all of them. Each property reads its field without a lock and calls
 * EnsureCreated only while the field is null. EnsureCreated, under s_gate, resolves the trade
 * quote service and builds the order, position, asset and transaction centers in that order. The
 * order matters because AssetDataCenter's constructor reads OrderCenter, which is set by then, and
 * the lock may be re-entered on the same thread. The transaction center is written last and marks
 * the whole set as created.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.TradeCenter;

public class DataCenterManger
{
    private static IOrderDataCenter? s_orderCenter;
    private static IPositionDataCenter? s_positionCenter;
    private static IAssetDataCenter? s_assetCenter;
    private static ITransactionDataCenter? s_transactionCenter;
    private static readonly object s_gate = new();

    /// <summary> 委托数据中心 </summary>
    public static IOrderDataCenter OrderCenter
        => Volatile.Read(in s_orderCenter) ?? EnsureCreated(() => s_orderCenter);

    /// <summary> 持仓数据中心 </summary>
    public static IPositionDataCenter PositionCenter
        => Volatile.Read(in s_positionCenter) ?? EnsureCreated(() => s_positionCenter);

    /// <summary> 资金数据中心 </summary>
    public static IAssetDataCenter AssestCenter
        => Volatile.Read(in s_assetCenter) ?? EnsureCreated(() => s_assetCenter);

    /// <summary> 交易/成交数据中心 </summary>
    public static ITransactionDataCenter TradeCenter
        => Volatile.Read(in s_transactionCenter) ?? EnsureCreated(() => s_transactionCenter);

    /// <summary>
    /// 双重检查锁：第一个 reader 触发 ServiceLocator.GetService；后续纯字段读。
    /// </summary>
    private static T EnsureCreated<T>(Func<T?> read) where T : class
    {
        lock (s_gate)
        {
            if (Volatile.Read(in s_transactionCenter) == null)
            {
                var tradeQuoteService = ServiceLocator.GetService<ITradeQuoteService>();
                if (s_orderCenter == null) Volatile.Write(ref s_orderCenter, new OrderDataCenter(tradeQuoteService));
                if (s_positionCenter == null) Volatile.Write(ref s_positionCenter, new PositionDataCenter(tradeQuoteService));
                if (s_assetCenter == null) Volatile.Write(ref s_assetCenter, new AssetDataCenter());
                Volatile.Write(ref s_transactionCenter, new TransactionDataCenter());
            }
            // Returns whichever field the calling property asked for, set by now.
            return read()!;
        }
    }

    /// <summary>
    /// Starts a request on every center without waiting for any; each center's own gate may skip
    /// its request.
    /// </summary>
    public static void RefreshData(ITradeCaller caller, string source)
    {
        OrderCenter.Request(caller.BrokerAccount, source).ConfigureAwait(false);
        PositionCenter.Request(caller.BrokerAccount, source).ConfigureAwait(false);
        AssestCenter.Request(caller.BrokerAccount, source).ConfigureAwait(false);
        TradeCenter.Request(caller.BrokerAccount, source).ConfigureAwait(false);
    }

    /// <summary>
    /// Registers in order: order, position, asset, transaction; the asset center's init request is
    /// started here but its task is not awaited.
    /// </summary>
    public static void Register(ITradeCaller caller)
    {
        OrderCenter.Register(caller);
        PositionCenter.Register(caller);
        AssestCenter.Register(caller);
        TradeCenter.Register(caller);
    }

    public static void UnRegister(ITradeCaller caller)
    {
        OrderCenter.UnRegister(caller);
        PositionCenter.UnRegister(caller);
        AssestCenter.UnRegister(caller);
        TradeCenter.UnRegister(caller);
    }

    public static void Close()
    {
        // Only the position center is disposed.
        PositionCenter?.Dispose();
    }
}
