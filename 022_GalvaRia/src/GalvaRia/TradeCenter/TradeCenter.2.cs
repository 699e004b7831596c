/*
 * Assembles the trading facade behind ITrade: the constructor fetches one quote service from the
 * service locator, builds the order and position services around it, and otherwise exposes shared
 * singleton instances and data centers held by DataCenterManger.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Model.Trade;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.TradeCenter;

public class TradeCenter : ITrade
{
    public IBackHandService BackHandOperateService { get; }
    public IOrderService OrderService { get; }
    public IPositionService PositionService { get; }
    public ITwoKeyTradeService TwoKeyTradeService { get; }
    public IAssetDataCenter AssetDataCenter { get; }
    public IOrderDataCenter OrderDataCenter { get; }
    public IPositionDataCenter PositionDataCenter { get; }
    public ITransactionDataCenter TransactionDataCenter { get; }
    public ICancelOrderService CancelOrderService { get; }
    public ITradeCallerManager TradeCallerManagerService { get; }
    public ITradeHelper TradeHelperService { get; }

    public TradeCenter()
    {
        // Resolved once, so the order and position services share the same quote service instance.
        var quoteService = ServiceLocator.GetService<ITradeQuoteService>();
        BackHandOperateService = BackHandOperate.Instance;
        OrderService = new OrderService(quoteService);
        // Must follow the OrderService assignment, since PositionService receives that instance;
        // swapping the two lines would pass null.
        PositionService = new PositionService(OrderService, quoteService);
        TwoKeyTradeService = new TwoKeyTradeOperate();
        CancelOrderService = CancelOrderManager.Instance;
        TradeCallerManagerService = TradeCallerManager.Instance;
        AssetDataCenter = DataCenterManger.AssestCenter;
        OrderDataCenter = DataCenterManger.OrderCenter;
        PositionDataCenter = DataCenterManger.PositionCenter;
        TransactionDataCenter = DataCenterManger.TradeCenter;
        TradeHelperService = TradeHelper.Instance;
    }

    public ILoginTrader GetLoginTrader()
    {
        // Creates a fresh LoginTrader on every call rather than caching one.
        return new LoginTrader();
    }
}
