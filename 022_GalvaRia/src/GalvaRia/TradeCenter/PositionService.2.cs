/*
 * Closes futures positions by turning a held position into one or more limit close orders, sent
 * through the trade caller registered for the position's broker account. Each path resolves that
 * caller, then takes a price from the caller's argument, from TradeHelper's over-price or from the
 * injected quote service, and sizes orders from the unfrozen quantity. Closing by symbol first
 * cancels the account's open orders on that symbol and hedge flag and waits one second before
 * reading positions. Failures, including caught exceptions, come back as a ResultInfo with code -1
 * rather than being thrown.
 */
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;

using GalvaRia.Util;
using GalvaRia.TradeCenter;

namespace GalvaRia.TradeCenter;

public class PositionService : IPositionService
{
    public PositionService(IOrderService orderService, ITradeQuoteService quoteService)
    {
        this._OrderService = orderService;
        this._TradeQuoteservice = quoteService;
    }
    /// <summary>
    /// 市价平仓
    /// </summary>
    public async Task<ResultInfo> ClosePositionAsync(PositionInfo position, double percent, OrderType orderType,
        double price = double.NaN)
    {

        // percent scales the unfrozen quantity, so 1.0 closes everything not held by pending
        // orders.
        try
        {
            var tCaller = TradeCallerManager.Instance.Get(position.BrokerAccount);
            if (tCaller == null)
            {
                return new ResultInfo(-1,
                    $"交易账号{position.BrokerAccount}已退出，请重新登录");
            }

            // A long position is closed by selling and a short one by buying; this side is passed
            // to the quote lookup.
            var posSide = position.PosSide == PosSide.LongPosition ? OrderSide.Sell : OrderSide.Buy;
            // NaN means no price was given: OverPrice asks TradeHelper, and every other type reads
            // a quote, returning -1 if none is available.
            if (double.IsNaN(price))
            {
                if (orderType == OrderType.OverPrice)
                {
                    var codeF = new Code_F(position.Symbol, position.Exchange);
                    price = TradeHelper.Instance.GetOverPrice(codeF, position.PosSide);
                }
                else
                {
                    if (!_TradeQuoteservice.GetOrderQuote(position.Symbol, position.Exchange, orderType, posSide,
                            out price))
                    {
                        return new ResultInfo(-1, $"{position.Symbol}{orderType.GetEnumDescription()}行情获取失败");
                    }
                }
            }

            // Example: Position 10, Frozen 2, percent 0.5 gives (10 - 2) * 0.5 = 4; the cast
            // truncates, so 0.1 of 8 gives 0 and is rejected below.
            var position2Close = (int)((position.Position - position.Frozen) * percent);
            if (position2Close <= 0)
            {
                return new ResultInfo(-1, "平仓可用数量必须大于0!");
            }

            // TradeHelper may split the close into several requests; each is built as a Limit
            // order at the price resolved above, whatever orderType was passed.
            var orderRequests = TradeHelper.Instance.CloseOrderArgs(position, position2Close, price, OrderType.Limit);

            // Requests are sent one after another, and the first error ends the loop, so requests
            // already sent stay sent.
            foreach (var arg in orderRequests)
            {
                var orderResult = await tCaller.SendOrder(arg);
                if (orderResult.IsError)
                {
                    var error = orderResult.ErrorNo == 0 ? "委托成功" : orderResult.ErrorMsg;
                    
                    return new ResultInfo(-1, error);
                }
            }

            
            return new ResultInfo(0, "OK");
        }

        catch (Exception ex)
        {
            return new ResultInfo(-1, ex.Message);
        }
    }

    /// <summary>
    /// Positions are handled in list order and the first failure returns at once, leaving earlier
    /// positions' orders in place; a null list returns -1, while an empty list returns OK.
    /// </summary>
    private async Task<ResultInfo> CloseBySymbol(List<PositionInfo>? positionInfos, OrderType realOrderType)
    {
        if (positionInfos == null)
        {
            return new ResultInfo(-1, "无法获取到持仓列表");
        }
        foreach (var position in positionInfos)
        {
            var posSide = position.PosSide == PosSide.LongPosition ? OrderSide.Sell : OrderSide.Buy;
            double price;
            if (realOrderType == OrderType.OverPrice)
            {
                if (position == null)
                {
                    return new ResultInfo(-1, $"无法获取到合约超价");
                }

                var codeF = new Code_F(position.Symbol, position.Exchange);
                // TryGetOverPrice supplies its own ResultInfo, which is returned unchanged on
                // error.
                var tryGetOverPriceResult = TradeHelper.Instance.TryGetOverPrice(codeF, position.PosSide, out price);
                if (tryGetOverPriceResult.IsError)
                {
                    return tryGetOverPriceResult;
                }
            }
            else
            {

                if (!_TradeQuoteservice.GetOrderQuote(position.Symbol, position.Exchange, realOrderType, posSide, out price))
                {
                    return new ResultInfo(-1, $"{position.Symbol}{realOrderType.GetEnumDescription()}行情获取失败");
                }
            }

            var tCaller = TradeCallerManager.Instance.Get(position.BrokerAccount);
            if (tCaller == null)
            {
                return new ResultInfo(-1,
                    $"交易账号{position.BrokerAccount}已退出，请重新登录");
            }

            //持仓，可用，可平今
            var restPosition = position.Position - position.Frozen;
            // On SHFE and INE, today's closable quantity is taken out so this first order closes
            // only older holdings; other exchanges send the whole unfrozen quantity with the
            // CloseYesterday offset. Example on SHFE: Position 10, Frozen 1, TodayEnablePosition 3
            // gives 6 here and 3 in the close-today order.
            var todayPosition = (position.Exchange == Exchange_F.SHFE || position.Exchange == Exchange_F.INE)
                ? restPosition - position.TodayEnablePosition
                : restPosition;
            var arg = new SendOrderArg();
            arg.Symbol = position.Symbol;
            arg.Exchange = position.Exchange;

            arg.Offset = Offset.CloseYesterday;
            arg.OrderSide = posSide;
            arg.OrderType = OrderType.Limit;
            arg.Price = price;
            arg.Quantity = todayPosition;
            // A zero or negative quantity sends no order but still lets the close-today step run.
            if (todayPosition > 0)
            {
                var cyResult = await tCaller.SendOrder(arg);
                if (cyResult.IsError)
                {
                    return new ResultInfo(-1, $"平仓失败：{cyResult.ErrorMsg}");
                }
            }
            if ((position.Exchange == Exchange_F.SHFE || position.Exchange == Exchange_F.INE) &&
                position.TodayEnablePosition > 0)
            {
                //平今
                arg.Offset = Offset.CloseToday;
                // The same arg object is reused, so symbol, side, order type and price carry over
                // and only offset and quantity change.
                arg.Quantity = position.TodayEnablePosition;
                var ctResult = await tCaller.SendOrder(arg);
                if (ctResult.IsError)
                {
                    return new ResultInfo(-1, $"平今仓失败：{ctResult.ErrorMsg}");
                }
            }
        }

        return new ResultInfo(0, "OK");
    }

    public async Task<ResultInfo> CloseBySymbolAsync(string symbol, BrokerAccount account, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
    {
        try
        {
            if (string.IsNullOrEmpty(symbol))
            {
                return new ResultInfo(-1, "合约号为空");
            }

            // Open orders on the symbol and hedge flag are cancelled first, and positions are read
            // only after the fixed 1000 ms delay that follows.
            var orderList = DataCenterManger.OrderCenter.GetOpenOrderInfos(account).Where(x =>
                x.Symbol == symbol && x.HedgeFlag == hedgeFlag).ToList();
            if (orderList.Count > 0)
            {
                await _OrderService.CancelAll(orderList);
                await Task.Delay(1000);
            }
            var positionInfos = DataCenterManger.PositionCenter.Get(account).Where(x => x.Symbol == symbol && x.HedgeFlag == hedgeFlag).ToList();

            // Closing by symbol always prices at the opponent-price quote.
            var realOrderType = OrderType.OpponentPrice;
            var closeResult = await CloseBySymbol(positionInfos, realOrderType);
            return closeResult;
        }
        catch (Exception e)
        {
            return new ResultInfo(-1, e.Message);
        }
    }

    /// <summary>
    /// 平上期老仓
    /// </summary>
    public async Task<ResultInfo> CloseSHFEPositionAsync(PositionInfo position, OrderType orderType,
        double price = double.NaN)
    {
        try
        {
            if (position == null)
            {
                return new ResultInfo(-1, "持仓已刷新，请重新选择");
            }

            var tCaller = TradeCallerManager.Instance.Get(position.BrokerAccount);
            if (tCaller == null)
            {
                return new ResultInfo(-1,
                    $"交易账号{position.BrokerAccount}已退出，请重新登录");
            }

            // The close-yesterday-only path is restricted to SHFE and INE contracts.
            if (position.Exchange != Exchange_F.SHFE && position.Exchange != Exchange_F.INE)
            {
                return new ResultInfo(-1, "非上海市场合约，\r\n不能进行平上海老仓操作");
            }

            var posSide = position.PosSide == PosSide.LongPosition ? OrderSide.Sell : OrderSide.Buy;
            // The quote is read only when no price was given; short-circuit evaluation keeps a
            // supplied price unchanged.
            if (double.IsNaN(price)
                &&
                !_TradeQuoteservice.GetOrderQuote(position.Symbol, position.Exchange, orderType,
                    posSide, out price))
            {
                return new ResultInfo(-1, position.Symbol + orderType.GetEnumDescription() + "行情获取失败");
            }

            // Only yesterday's unfrozen holdings are closed: Position 10, Frozen 2,
            // TodayEnablePosition 5 gives 3.
            var position2Close = position.Position - position.Frozen - position.TodayEnablePosition;
            if (position2Close <= 0)
            {
                return new ResultInfo(-1, "昨仓可用数量必须大于0!");
            }

            var orderMsg = new SendOrderArg()
            {
                Symbol = position.Symbol,
                Exchange = position.Exchange,

                Offset = Offset.CloseYesterday,
                OrderSide = posSide,
                OrderType = OrderType.Limit,
                Price = price,
                Quantity = position2Close
            };

            var orderResult = await tCaller.SendOrder(orderMsg);
            if (orderResult.IsError)
            {
                var error = orderResult.ErrorNo == 0 ? "委托成功" : orderResult.ErrorMsg;
                return new ResultInfo(-1, error);
            }
            return new ResultInfo(0,"OK");
        }
        catch (Exception ex)
        {
            return new ResultInfo(-1, ex.Message);
        }
    }

    #region Privation

    
    /// <summary>
    /// Order service used to cancel open orders before closing by symbol, and quote service used to
    /// price close orders.
    /// </summary>
    private readonly IOrderService _OrderService;
    private readonly ITradeQuoteService _TradeQuoteservice;

    #endregion
}
