/*
 * Builds the trading facade, which exposes each trading service and data center through read-only
 * properties. The constructor resolves the trade quote service from ServiceLocator and creates new
 * order, position and two-key trade services, giving the position service the order service. It
 * takes singleton instances for the back-hand, cancel, trader-manager and helper services. The
 * data-center properties hold the static instances from DataCenterManger, so every TradeCenter
 * sees the same account data. GetLoginTrader returns a new LoginTrader on each call.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.TradeCenter;
#pragma warning disable CS8618, CS0169//非空字段未初始化，始终为 null
public class TradeCenter : ITrade
{
    private readonly IBackHandService _backHandOperateService;
    
    public IBackHandService BackHandOperateService => _backHandOperateService;

    private readonly IOrderService _orderService;

    public IOrderService OrderService => _orderService;

    private readonly IPositionService _positionService;

    public IPositionService PositionService => _positionService;

    private readonly ITwoKeyTradeService _twoKeyTradeService;

    public ITwoKeyTradeService TwoKeyTradeService => _twoKeyTradeService;

    private readonly IAssetDataCenter _assetDataCenter;

    public IAssetDataCenter AssetDataCenter => _assetDataCenter;

    private readonly IOrderDataCenter _orderDataCenter;

    public IOrderDataCenter OrderDataCenter => _orderDataCenter;

    private readonly IPositionDataCenter _positionDataCenter;

    public IPositionDataCenter PositionDataCenter => _positionDataCenter;

    private readonly ITransactionDataCenter _transactionDataCenter;

    public ITransactionDataCenter TransactionDataCenter => _transactionDataCenter;

    private readonly ICancelOrderService _cancelOrderService;

    public ICancelOrderService CancelOrderService => _cancelOrderService;

    private readonly ITradeCallerManager _tradeCallerService;
   
    public ITradeCallerManager TradeCallerManagerService => _tradeCallerService;

    private readonly ITradeHelper _tradeHelperService;

    public ITradeHelper TradeHelperService => _tradeHelperService;

    public TradeCenter()
    {
        var tradeQuoteService = ServiceLocator.GetService<GalvaRia.ServiceBase.MarketData.ITradeQuoteService>();
        _backHandOperateService = BackHandOperate.Instance;
        _orderService = new OrderService(tradeQuoteService);
        // Built after _orderService because it takes that instance.
        _positionService = new PositionService(_orderService, tradeQuoteService);
        _twoKeyTradeService = new TwoKeyTradeOperate();
        _cancelOrderService = CancelOrderManager.Instance;
        _tradeCallerService = TradeCallerManager.Instance;
        // If no data center exists yet, this first read creates all four.
        _assetDataCenter = DataCenterManger.AssestCenter;
        _orderDataCenter = DataCenterManger.OrderCenter;
        _positionDataCenter = DataCenterManger.PositionCenter;
        _transactionDataCenter = DataCenterManger.TradeCenter;
        _tradeHelperService = TradeHelper.Instance;
    }

    public ILoginTrader GetLoginTrader()
    {
        return new LoginTrader();
    }
}
#pragma warning restore CS8618, CS0169
