/*
 * Holds one shared static instance each of the order, position, asset and transaction data
 * centers. The static constructor builds them on first use of the class, and the order and
 * position centers get the same ITradeQuoteService from the service locator. RefreshData, Register
 * and UnRegister pass a caller to all four centers in the same order. Close disposes only the
 * position center.
 */
using System.Threading.Tasks;
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.Session;

namespace GalvaRia.TradeCenter;

public class DataCenterManger
{
    public static IOrderDataCenter OrderCenter;

    public static IPositionDataCenter PositionCenter;

    public static IAssetDataCenter AssestCenter;

    public static ITransactionDataCenter TradeCenter;

    static DataCenterManger()
    {
        // The quote service is resolved once, when the static constructor runs.
        var tradeQuoteService = ServiceLocator.GetService<ITradeQuoteService>();
        OrderCenter = new OrderDataCenter(tradeQuoteService);
        PositionCenter = new PositionDataCenter(tradeQuoteService);
        AssestCenter = new AssetDataCenter();
        TradeCenter = new TransactionDataCenter();
    }

    public static void RefreshData(ITradeCaller caller, string source)
    {
        // None of the Request tasks is awaited, so all four run without waiting on each other.
        // RefreshData returns before they finish, and their failures are not observed here.
        OrderCenter.Request(caller.BrokerAccount, source, false).ConfigureAwait(false);
        PositionCenter.Request(caller.BrokerAccount, source, false).ConfigureAwait(false);
        AssestCenter.Request(caller.BrokerAccount, source, false).ConfigureAwait(false);
        TradeCenter.Request(caller.BrokerAccount, source, false).ConfigureAwait(false);
    }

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
        PositionCenter?.Dispose();
    }
}
