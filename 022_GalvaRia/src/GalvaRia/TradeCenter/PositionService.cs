/*
 * Closes futures positions by sending Limit close orders through each account's ITradeCaller,
 * priced from the quote service or from TradeHelper's over-price. Closing a whole contract first
 * cancels its working orders through IOrderService and waits a second, then reads the latest
 * positions from DataCenterManger.PositionCenter. For SHFE and INE, yesterday's and today's
 * holdings are closed with separate offsets. Failures return -1 ResultInfo values, and the public
 * methods also turn exceptions into such results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Trade.Abstractions;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.TradeAdapter;
using GalvaRia.Util;


namespace GalvaRia.TradeCenter;

public class PositionService : IPositionService
{
    /// <summary>
    /// Used only to cancel working orders before a contract-wide close.
    /// </summary>
    private readonly IOrderService _orderService;
    /// <summary>
    /// Supplies close prices when no explicit price or over-price is used.
    /// </summary>
    private readonly ITradeQuoteService _quoteService;

    public PositionService(IOrderService orderService, ITradeQuoteService quoteService)
    {
        _orderService = orderService;
        _quoteService = quoteService;
    }

    /// <summary>
    ///  平某合约的持仓
    /// </summary>
    /// <param name="symbol">合约号</param>
    /// <param name="account">账号实体</param>
    /// <param name="hedgeFlag">套保标志</param>
    /// <returns></returns>
    public async Task<ResultInfo> CloseBySymbolAsync(string symbol, BrokerAccount account, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
    {
        try
        {
            if (string.IsNullOrEmpty(symbol))
            {
                return new ResultInfo(-1, "合约号为空");
            }

            //未成交的委托列表
            List<OrderInfo> openingOrderInfos = DataCenterManger.OrderCenter.GetOpenOrderInfos(account).Where(r => r.Symbol == symbol && r.HedgeFlag == hedgeFlag).ToList();
            // Working orders for this contract and hedge flag are cancelled first, because their
            // frozen volume is subtracted from the closable amount later; the one-second delay
            // lets the frozen figures refresh.
            if (openingOrderInfos.Count > 0)
            {
                // 删除挂单
                await _orderService.CancelAll(openingOrderInfos);

                //给予网关反应时间进行冻结持仓的更新
                await Task.Delay(1000);
            }

            //最新持仓列表
            List<PositionInfo> clearList = DataCenterManger.PositionCenter.Get(account).Where(r => r.Symbol == symbol && r.HedgeFlag == hedgeFlag).ToList();

            //平仓
            OrderType ordType = OrderType.AnyPrice;
            // AnyPrice only selects the quote; ClearPosition still sends Limit orders at that
            // price.
            return await ClearPosition(clearList, ordType);
        }
        catch (Exception ex)
        {
            return new ResultInfo(-1, ex.Message);
        }
    }

    /// <summary>
    /// 通用平仓
    /// </summary>
    private async Task<ResultInfo> ClearPosition(List<PositionInfo> positionList, OrderType orderType)
    {
        // A null list is an error, while an empty list sends nothing and returns OK.
        if (positionList == null)
        {
            return new ResultInfo(-1, "无法获取到持仓列表");

        }
        // Positions are handled in order, and the first failure returns at once, leaving any
        // earlier close orders already sent.
        foreach (var pos in positionList)
        {
            // A long position is closed by selling and a short one by buying.
            OrderSide side = pos.PosSide == PosSide.Long ? OrderSide.Sell : OrderSide.Buy;

            double price;
            // OverPrice takes its price from TradeHelper by position side; every other type asks
            // the quote service by order side.
            if (orderType == OrderType.OverPrice)
            {
                if (pos == null)
                {
                    return new ResultInfo(-1, "无法获取到合约超价");
                }
                Code_F code_F = new Code_F(pos.Symbol, pos.Exchange);
                ResultInfo chaojiaResult = TradeHelper.Instance.TryGetOverPrice(code_F, pos.PosSide, out price);
                if (chaojiaResult.IsError)
                {
                    return chaojiaResult;
                }
            }
            else if (!_quoteService.GetOrderQuote(pos.Symbol, pos.Exchange, orderType, side, out price))
            {
                return new ResultInfo(-1, $"{pos.Symbol}{orderType.GetEnumDescription()}行情获取失败");

            }

            ITradeCaller trader = TradeCallerManager.Instance.Get(pos.BrokerAccount);
            if (trader == null)
            {
                return new ResultInfo(-1, $"交易账号{pos.BrokerAccount}已退出，请重新登录");
            }

            // Available volume excludes frozen. On SHFE and INE, today's volume is also removed so
            // CloseYesterday covers only older holdings; e.g. Position 10, Frozen 2 and
            // TodayEnablePosition 3 send 5 as CloseYesterday, then 3 as Close.
            int availableClear = pos.Position - pos.Frozen;
            int enableClear = pos.Exchange == Exchange_F.SHFE || pos.Exchange == Exchange_F.INE ? availableClear - pos.TodayEnablePosition : availableClear;
            // 优先对昨仓平仓
            SendOrderArg arg = new SendOrderArg
            {
                Symbol = pos.Symbol,
                Exchange = pos.Exchange,
                Offset = Offset.CloseYesterday,
                OrderSide = side,
                OrderType = OrderType.Limit,
                Price = price,
                Quantity = enableClear
            };

            // A zero or negative amount sends no yesterday order, but today's volume is still
            // handled below.
            if (enableClear > 0)
            {
                ResultInfo<string> sendCloseYDResult = await trader.SendOrder(arg);
                if (sendCloseYDResult.IsError)
                {
                    return new ResultInfo(-1, $"平仓失败：{sendCloseYDResult.ErrorMsg}");
                }
            }

            // 平今仓
            if (pos.Exchange == Exchange_F.SHFE || pos.Exchange == Exchange_F.INE)
            {
                // The same argument object is reused with the Close offset and today's quantity.
                if (pos.TodayEnablePosition > 0)
                {
                    arg.Offset = Offset.Close;
                    arg.Quantity = pos.TodayEnablePosition;
                    ResultInfo<string> sentResult = await trader.SendOrder(arg);
                    if (sentResult.IsError)
                    {
                        return new ResultInfo(-1, $"平今仓失败：{sentResult.ErrorMsg}");
                    }
                }
            }
        }
        return new ResultInfo(0, "OK");
    }

    /// <summary>
    /// 按比例平仓
    /// </summary>
    /// <param name="position"></param>
    /// <param name="percent"></param>
    /// <param name="orderType"></param>
    /// <param name="price"></param>
    /// <returns></returns>
    public async Task<ResultInfo> ClosePositionAsync(PositionInfo position, double percent, OrderType orderType, double price = double.NaN)
    {
        try
        {
            // A missing trader means the account is logged out, so nothing is priced or sent.
            ITradeCaller Trader = TradeCallerManager.Instance.Get(position.BrokerAccount);
            if (Trader == null)
            {
                return new ResultInfo(-1, $"交易账号{position.BrokerAccount}已退出，请重新登录");
            }

            OrderSide side = position.PosSide == PosSide.Long ? OrderSide.Sell : OrderSide.Buy;
            // Without an explicit price, OverPrice uses TradeHelper's value with no failure check,
            // while other types must get a quote or the method fails.
            if (double.IsNaN(price))
            {
                // 参数不全要从行情库取
                if (orderType == OrderType.OverPrice)
                {
                    Code_F code_F = new Code_F(position.Symbol, position.Exchange);
                    price = TradeHelper.Instance.GetOverPrice(code_F, position.PosSide);
                }
                else if (!_quoteService.GetOrderQuote(position.Symbol, position.Exchange, orderType, side, out price))
                {
                    return new ResultInfo(-1, $"{position.Symbol}{orderType.GetEnumDescription()}行情获取失败");
                }
            }

            // The closable amount is available volume times percent, truncated; e.g. 7 available
            // at 0.5 closes 3, and any result of 0 is rejected.
            int canClosePos = (int)((position.Position - position.Frozen) * percent);
            if (canClosePos <= 0)
            {
                return new ResultInfo(-1, $"平仓可用数量必须大于0!");
            }

            // 根据合约计算平仓
            List<SendOrderArg> orderArgs = TradeHelper.Instance.CloseOrderArgs(position, canClosePos, price, OrderType.Limit);
            // TradeHelper turns the close into one or more Limit orders; they are sent in order
            // and the first failure stops the rest.
            foreach (SendOrderArg arg in orderArgs)
            {
                ResultInfo<string> result = await Trader.SendOrder(arg);
                if (result.IsError)
                {
                    string errorInfo = result.ErrorNo == 0 ? "委托成功" : result.ErrorMsg;
                    return new ResultInfo(-1, errorInfo);
                }
            }

            return new ResultInfo(0, $"OK");
        }
        catch (Exception ex)
        {
            return new ResultInfo(-1, ex.Message);
        }
    }

    /// <summary>
    /// 上期所平老仓
    /// </summary>
    /// <param name="position"></param>
    /// <param name="orderType"></param>
    /// <param name="price"></param>
    /// <returns></returns>
    public async Task<ResultInfo> CloseSHFEPositionAsync(PositionInfo position, OrderType orderType, double price = double.NaN)
    {
        try
        {
            // A null position is reported as a refreshed position list, asking the user to choose
            // again.
            if(position is null)
            {
                return new ResultInfo(-1, $"持仓已刷新，请重新选择");
            }

            ITradeCaller Trader = TradeCallerManager.Instance.Get(position.BrokerAccount);
            if (Trader == null)
            {
                return new ResultInfo(-1, $"交易账号{position.BrokerAccount}已退出，请重新登录");
            }

            // Only SHFE and INE contracts are accepted, since only they track today's volume
            // separately here.
            if (position.Exchange != Exchange_F.SHFE && position.Exchange != Exchange_F.INE)
            {
                return new ResultInfo(-1, $"非上海市场合约，\r\n不能进行平上海老仓操作");
            }

            OrderSide side = position.PosSide == PosSide.Long ? OrderSide.Sell : OrderSide.Buy;
            // A quote is fetched only when no price was given; a failed lookup ends the call.
            if (double.IsNaN(price) && !_quoteService.GetOrderQuote(position.Symbol, position.Exchange, orderType, side, out price))
            {
                return new ResultInfo(-1, $"{position.Symbol}{orderType.GetEnumDescription()}行情获取失败");
            }

            // Only old holdings are closed: available volume minus today's; e.g. 10 held, 2 frozen
            // and 3 today gives 5.
            int canClosePos = position.Position - position.Frozen - position.TodayEnablePosition;
            if (canClosePos <= 0)
            {
                return new ResultInfo(-1, $"昨仓可用数量必须大于0!");
            }

             SendOrderArg arg = new SendOrderArg
            {
                Symbol = position.Symbol,
                Exchange = position.Exchange,
                Offset = Offset.CloseYesterday,
                OrderSide = side,
                OrderType = OrderType.Limit,
                Price = price,
                Quantity = canClosePos
            };
            ResultInfo<string> result = await Trader.SendOrder(arg);
            if (result.IsError)
            {
                string errorInfo = result.ErrorNo == 0 ? "委托成功" : result.ErrorMsg;
                return new ResultInfo(-1, errorInfo);
            }

            return new ResultInfo(0, $"OK");
        }
        catch (Exception ex)
        {
            return new ResultInfo(-1, ex.Message);
        }
    }
}
