/*
 * Cancels working orders and re-prices them by cancelling an order, waiting for the cancel
 * confirmation, and resending the unfilled remainder at a new price through the account's
 * ITradeCaller. Each operation looks up the trader in TradeCallerManager by broker account and
 * reports outcomes as ResultInfo codes rather than exceptions. When no price is given, a quote
 * comes from the injected ITradeQuoteService. After a confirmed cancel, the remaining quantity is
 * re-read from DataCenterManger.OrderCenter. The chase loops move the price in ticks from
 * VarietyManager and call ExecuteKeepFollow, or a supplied callback, each round, with
 * KeepFollowArg carrying the next order ID to cancel and the last outcome between rounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Extensions;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.TradeAdapter;
using GalvaRia.Logging;
using GalvaRia.Util;


namespace GalvaRia.TradeCenter;

public class OrderService : IOrderService
{
    /// <summary>
    /// Supplies a price chosen by order type and side whenever a caller passes NaN as the price.
    /// </summary>
    private readonly ITradeQuoteService _quoteService;

    public OrderService(ITradeQuoteService quoteService)
    {
        _quoteService = quoteService;
    }

    /// <summary>
    /// Cancels one order directly through the trader, without CancelOrderManager and without
    /// waiting for confirmation, so success only means the request was accepted; a trader error is
    /// copied into a -1 result.
    /// </summary>
    public async Task<ResultInfo> CancelOrder(OrderInfo order)
    {
        if (order == null)
        {
            return new ResultInfo(-1, "撤单委托单为空");
        }

        if (order.BrokerAccount == null)
        {
            LogHelper.Trade.LogError($"CancelOrder order.BrokerAccount == null {order.Symbol} {order.OrderSide}");
            return new ResultInfo(-1, "撤单委托单账户信息为空");
        }

        // A null trader means the account has no live session, so nothing is sent.
        ITradeCaller Trader = TradeCallerManager.Instance.Get(order.BrokerAccount);
        if (Trader == null)
        {
            return new ResultInfo(-1, $"{order.BrokerAccount.AccountID}账号已退出或未登录");
        }

        // 这里用挂单实时获取的值兜底，数据丢失的情况下依然可以撤单
        CancelOrderArg cancelOrderArg = new CancelOrderArg
        {
            OrderID = order.OrderID,
            Exchange = order.Exchange,
            Symbol = order.Symbol
        };

        ResultInfo cancelResult = await Trader.CancelOrder(cancelOrderArg);

        if (cancelResult.IsError)
        {
            return new ResultInfo(-1, cancelResult.ErrorMsg);
        }

        return new ResultInfo(0, "OK");
    }


    /// <summary>
    /// 撤全部挂单
    /// </summary>
    public async Task<ResultInfo> CancelAll(List<OrderInfo> orderInfos)
    {
        if (orderInfos == null || orderInfos.Count == 0)
        {
            return new ResultInfo(-1, "暂无可撤的挂单");
        }

        List<OrderInfo> openingOrders = new List<OrderInfo>(); // 可以撤销的委托
        openingOrders.AddRange(orderInfos);

        if (openingOrders.Count == 0)
        {
            return new ResultInfo(-1, "暂无可撤的挂单");
        }

        List<string> errorList = new List<string>();
        // Orders are cancelled one at a time in list order. An order whose account has no trader
        // is skipped and not counted as a failure, so the result can be OK even when nothing was
        // sent.
        foreach (OrderInfo order in openingOrders)
        {
            ITradeCaller Trader = TradeCallerManager.Instance.Get(order.BrokerAccount);
            if (Trader != null)
            {
                CancelOrderArg cancelOrderArg = new CancelOrderArg
                {
                    OrderID = order.OrderID,
                    Exchange = order.Exchange,
                    Symbol = order.Symbol,
                };

                ResultInfo cancelResultInfo = await Trader.CancelOrder(cancelOrderArg).ConfigureAwait(false);

                // A nonzero ErrorNo is collected and the loop keeps going; only the count is
                // reported, e.g. 5 orders with 2 rejected returns -1 with count 2.
                if (cancelResultInfo.ErrorNo != 0)
                    errorList.Add(order.OrderID);
            }
        }

        if (errorList.Count > 0)
        {
            return new ResultInfo(-1, $"撤单委托单失败数量：{errorList.Count}");
        }

        return new ResultInfo(0, "OK");
    }

    /// <summary>
    /// Forwards every argument unchanged to OrderFollowLocal and returns its result, whose payload
    /// is the new order ID on success.
    /// </summary>
    public async Task<ResultInfo> OrderFollow(OrderInfo order, OrderType orderType, string orderDesc, double price = Double.NaN, List<OrderInfo> orderInfos = null, ParentOrder parentOrder = null, int volumn = 0)
    {
        new Code_F(order.Symbol, order.Exchange);
        return await OrderFollowLocal(order, orderType, orderDesc, price, orderInfos, parentOrder, volumn);
    }

    /// <summary>
    /// 通用改价
    /// </summary>
    public async Task<ResultInfo<string>> OrderFollowLocal(OrderInfo order, OrderType orderType, string orderDesc, double price = Double.NaN, List<OrderInfo> orderInfos = null, ParentOrder parentOrder = null, int volumn = 0)
    {
        // Arbitrage orders whose two legs differ in open/close direction are rejected before
        // anything is cancelled, so the original order stays working.
        if (order.IsMixedOffsetArbitrage())
        {
            return new ResultInfo<string>(-1, $"两腿开平方向不一致的套利委托不支持{orderDesc}，只能撤单");
        }

        // NaN means no price was supplied; GetOrderQuote chooses a quote from the order type and
        // side and writes it into price.
        if (double.IsNaN(price))
        {
            // 根据下单方向选择用买一最新价
            if (!_quoteService.GetOrderQuote(order.Symbol, order.Exchange, orderType, order.OrderSide, out price))
            {
                return new ResultInfo<string>(-1, $"{orderType.GetEnumDescription()}行情获取失败：{order.Symbol}");
            }
        }

        ITradeCaller trader = TradeCallerManager.Instance.Get(order.BrokerAccount) ;
        if (trader == null)
        {
            return new ResultInfo<string>(-1, $"{order.BrokerAccount.AccountID}账号已退出或未登录");
        }

        //// 撤销原有委托
        var cancelArg = new CancelOrderArg
        {
            OrderID = order.OrderID,
            Exchange = order.Exchange,
            Symbol = order.Symbol
        };
        // The cancel goes through CancelOrderManager so that WaitCancelOrderCallBack can then wait
        // up to 2000 ms for confirmation; the resend only happens after that, so the filled count
        // read next reflects the finished order.
        ResultInfo cancelResult = await CancelOrderManager.Instance.CancelAsync(order.BrokerAccount, cancelArg);
        if (cancelResult.IsError)
        {
            // Code 100 marks a rejected cancel, which leaves the original order still working,
            // unlike the -1 failures below.
            return new ResultInfo<string>(100, $"改价失败：{cancelResult.ErrorMsg}");
        }
        if (!await CancelOrderManager.Instance.WaitCancelOrderCallBack(order.BrokerAccount, order.OrderID, 2000))
        {
            return new ResultInfo<string>(-1, $"撤单失败，等待撤单结果超时");
        }

        // The order record is re-read from OrderCenter after the cancel so the resend uses its
        // latest Filled count rather than the caller's copy.
        var queryOrder = DataCenterManger.OrderCenter.Get(order.BrokerAccount).Find(r => r.OrderID == order.OrderID);
        if (queryOrder == null)
        {
            return new ResultInfo<string>(-1, $"委托不存在：{order.OrderID}");
        }

        // Quantity is volumn when positive, otherwise the unfilled remainder; e.g. an order for 10
        // with 3 filled is resent for 7. The new order is always Limit at price, because orderType
        // only chose the quote, and hedge flags come from the caller's order.
        SendOrderArg sendOrderArg = new SendOrderArg//new报单请求
        {
            Symbol = queryOrder.Symbol,
            Exchange = queryOrder.Exchange,
            Offset = queryOrder.Offset,
            LegSecondOffset = queryOrder.LegSecondOffset,
            OrderSide = queryOrder.OrderSide,
            Quantity = volumn > 0 ? volumn : queryOrder.Quantity - queryOrder.Filled,
            OrderType = OrderType.Limit,
            HedgeFlag = order.HedgeFlag,
            LegSecondHedgeFlag = order.LegSecondHedgeFlag,
            Price = price
        };
        var result = await trader.SendOrder(sendOrderArg);
        // The original has already been cancelled here, so a failed resend leaves no working
        // order; the log and message say so.
        if (result == null || result.IsError)
        {
            LogHelper.Trade.LogError($"OrderService.OrderFollowLocal resend failed: orderId={order.OrderID} desc={orderDesc} errorNo={result?.ErrorNo}");
            return new ResultInfo<string>(-1, $"{orderDesc}失败：原委托已撤单，重新报单未成功：{result?.ErrorMsg ?? "未返回结果"}");
        }

        // Data is the identifier the trader returned for the new order.
        return new ResultInfo<string>(0, "OK", result.Data);
    }

    /// <summary>
    /// 阶梯式追价
    /// </summary>
    /// <param name="baseOrder">原始委托</param> 
    /// <param name="timeOut">等待时间(单位:秒)</param>
    /// <param name="followtimes">追价次数</param>
    /// <returns></returns>
    public async Task<ResultInfo<string>> SendFollowOrder(OrderInfo baseOrder, int timeOut, int followtimes, int followUpPoints, Func<OrderInfo, double, int, KeepFollowArg, Task<bool>> ExecuteKeepFollowCallBack = null)
    {
        // The stepped chase starts from the original order's price, not from a market quote.
        double price = baseOrder.Price;

        //报价最小跳变单位
        string varietyCode = new Code_F(baseOrder.Symbol, baseOrder.Exchange).GetVarietyCode();
        VarietyInfo varietyInfo ;
        if (!VarietyManager.VarietyInfos.TryGetValue(varietyCode, out varietyInfo))
        {
            return new ResultInfo<string>(-1, $"不存在的品种{varietyCode}");
        }
        // PriceStep is the contract's minimum tick, used as the unit for every price move.
        double variety_pricestep = varietyInfo.PriceStep;

        // Buys chase upward and sells chase downward.
        int sign = baseOrder.OrderSide == OrderSide.Buy ? 1 : -1;
        int addedTime = 0;    //已追加的次数
        double followedPoints = Math.Abs((price - baseOrder.Price) / variety_pricestep); //已追加的跳数

        KeepFollowArg keepFollowArg = new KeepFollowArg
        {
            CancelOrderID = baseOrder.OrderID,
        };

        // Each round moves the price by followUpPoints ticks before trying; e.g. a buy at 100 with
        // tick 0.5, followUpPoints 2 and followtimes 3 tries 101, 102 and 103, then returns on the
        // fourth increment.
        while (true)
        {
            // 每追一次，加价followUpPoints跳
            price += followUpPoints * variety_pricestep * sign;

            // Rounding to three decimals removes floating-point drift from repeated tick
            // additions.
            price = Math.Round(price, 3);
            //追价次数
            addedTime++;
            //退出追单
            if (addedTime > followtimes)
                return new ResultInfo<string>(0, "追价完成", keepFollowArg.CancelOrderID);

            //是否执行追价操作
            bool keepFollowSucceed = ExecuteKeepFollowCallBack is null ? await ExecuteKeepFollow(baseOrder, price, timeOut, keepFollowArg)
                                                                       : await ExecuteKeepFollowCallBack(baseOrder, price, timeOut, keepFollowArg);
            // True ends the chase with the outcome in keepFollowArg.Result; false means the new
            // order is still working, so another round follows. The payload is the ID of the
            // latest order placed or targeted.
            if (keepFollowSucceed)
                return new ResultInfo<string>(keepFollowArg.Result.ErrorNo, keepFollowArg.Result.ErrorMsg, keepFollowArg.CancelOrderID);
        }
    }

    /// <summary>
    /// 超价跟
    /// </summary>
    private async Task<ResultInfo> SendFollowOrder(OrderInfo baseOrder, int timeOut, int stepLimit)
    {
        //查询当前行情价格
        if (!_quoteService.GetOrderQuote(baseOrder.Symbol, baseOrder.Exchange, OrderType.AnyPrice, baseOrder.OrderSide, out double price))
        {
            return new ResultInfo(-1, $"{baseOrder.Symbol}行情获取失败");
        }

        //超出阈值终止
        string stopTip = "追价终止：\r\n当前价格超出追价价位限制";
        //报价最小跳变单位
        string varietyCode = new Code_F(baseOrder.Symbol, baseOrder.Exchange).GetVarietyCode();
        VarietyInfo varietyInfo;
        if (!VarietyManager.VarietyInfos.TryGetValue(varietyCode, out varietyInfo))
        {
            return new ResultInfo(-1, $"不存在的品种{varietyCode}");
        }
        double variety_pricestep = varietyInfo.PriceStep;
        //理论阈值
        if (baseOrder.OrderSide == OrderSide.Buy)
        {
            // A stepLimit of 0 means no limit. Otherwise the chase is refused at the start when
            // the quote plus 1 already reaches stepLimit ticks beyond the original price (mirrored
            // for sells).
            if (stepLimit != 0 && price + 1 >= baseOrder.Price + variety_pricestep * stepLimit)
            {
                return new ResultInfo(-1, stopTip);
            }
        }
        else if (baseOrder.OrderSide == OrderSide.Sell)
        {
            if (stepLimit != 0 && price - 1 <= baseOrder.Price - variety_pricestep * stepLimit)
            {
                return new ResultInfo(-1, stopTip);
            }
        }

        int sign = baseOrder.OrderSide == OrderSide.Buy ? 1 : -1;
        int addedTime = 0;    //已追加的次数
        // The ticks already between the quote and the original price, truncated, so later rounds
        // count toward stepLimit from this gap.
        int followedPoints = (int)Math.Abs((price - baseOrder.Price) / variety_pricestep); //已追加的跳数

        KeepFollowArg keepFollowArg = new KeepFollowArg
        {
            CancelOrderID = baseOrder.OrderID,
        };

        // The moves are 1, 2, then 3 ticks per round; e.g. a sell quoted at 200 with tick 1 tries
        // 199, 197, 194, 191 and so on.
        while (true)
        {
            // 第一次追价加1跳、第2次加2跳、之后每次加3跳
            switch (addedTime)
            {
                case 0:
                    price += sign * 1 * variety_pricestep;
                    followedPoints += 1;
                    break;
                case 1:
                    price += sign * 2 * variety_pricestep;
                    followedPoints += 2;
                    break;
                default:
                    price += sign * 3 * variety_pricestep;
                    followedPoints += 3;
                    break;
            }
            price = Math.Round(price, 3);
            //追价次数
            addedTime++;
            //退出追单
            if (addedTime >= 100)
            {
                // addedTime is raised before this check, so at most 99 rounds are tried before the
                // chase ends with code 0.
                return new ResultInfo(0, "追价完成");
            }

            //实际阈值
            if (stepLimit != 0 && followedPoints >= stepLimit)
            {
                // followedPoints includes the starting gap; e.g. starting 2 ticks away with
                // stepLimit 5, the first round reaches 3 and is tried, and the second reaches 5
                // and stops.
                return new ResultInfo(-1, stopTip);
            }

            //执行追单步骤
            bool keepFollowSucceed = await ExecuteKeepFollow(baseOrder, price, timeOut, keepFollowArg);
            if (keepFollowSucceed)
                return keepFollowArg.Result;
        }
    }

    /// <summary>
    /// 执行到保价
    /// </summary>
    private async Task<bool> ExecuteKeepFollow(OrderInfo baseOrder, double price, int timeOut, KeepFollowArg keepFollowArg)
    {
        // Result is reset each round. True always comes with Result set; false means the order is
        // still working, so the caller should raise the price and call again.
        keepFollowArg.Result = new ResultInfo();

        ITradeCaller trader = TradeCallerManager.Instance.Get(baseOrder.BrokerAccount) ;
        if (trader == null)
        {
            keepFollowArg.Result = new ResultInfo(-1, $"{baseOrder.BrokerAccount.AccountID}账号已退出或未登录");
            return true;
        }

        // Only the order ID is set; it comes from keepFollowArg, so later rounds cancel the order
        // placed in the previous round.
        var cancelArg = new CancelOrderArg
        {
            OrderID = keepFollowArg.CancelOrderID,
        };

        ResultInfo cancelResult = await CancelOrderManager.Instance.CancelAsync(baseOrder.BrokerAccount, cancelArg);
        if (cancelResult.IsError)
        {
            keepFollowArg.Result = new ResultInfo(-1, "撤单失败，追价停止 \r\n原因：" + cancelResult.ErrorMsg);
            return true;
        }

        if(!await CancelOrderManager.Instance.WaitCancelOrderCallBack(baseOrder.BrokerAccount, cancelArg.OrderID, 2000))
        {
            keepFollowArg.Result = new ResultInfo(-1, $"撤单失败，等待撤单结果超时");
            return true;
        }

        // The cancelled order is re-read so the replacement quantity reflects any fills that came
        // before the cancel.
        var queryOrder = DataCenterManger.OrderCenter.Get(baseOrder.BrokerAccount).Find(x => x.OrderID == keepFollowArg.CancelOrderID);
        if (queryOrder == null)
        {
            keepFollowArg.Result = new ResultInfo(-1, $"撤单失败，查询已撤单委托失败");
            return true;
        }

        // The replacement copies side, offsets, hedge flags and order type from the original order
        // but uses the new price and the unfilled remainder, so fills from earlier rounds are not
        // resent.
        SendOrderArg orderArg = new SendOrderArg//new报单请求
        {
            Symbol = baseOrder.Symbol,
            Exchange = baseOrder.Exchange,
            Offset = baseOrder.Offset,
            LegSecondOffset = baseOrder.LegSecondOffset,
            OrderSide = baseOrder.OrderSide,
            OrderType = baseOrder.OrderType,
            Price = price,
            Quantity = (queryOrder.Quantity - queryOrder.Filled),
            HedgeFlag = baseOrder.HedgeFlag,
            LegSecondHedgeFlag = baseOrder.LegSecondHedgeFlag
        };

        ResultInfo<string> sendResult = await trader.SendOrder(orderArg);
        if (sendResult.IsError)
        {
            keepFollowArg.Result = new ResultInfo(-1, $"委托失败，追价停止 \r\n原因：" + sendResult.ErrorMsg);
            return true;
        }

        //等待N秒确保报单回调一定返回
        await Task.Run(async () =>
        {
            // Waits timeOut seconds, with negatives treated as 0, so the order status in
            // OrderCenter can update before it is checked.
            await Task.Delay(Math.Max(timeOut * 1000, 0));
        });

        //委托列表
        List<OrderInfo> orderList = DataCenterManger.OrderCenter.Get(baseOrder.BrokerAccount);
        if (orderList.Count == 0)
        {
            keepFollowArg.Result = new ResultInfo(-1, $"查询委托失败，追价停止");
            return true;
        }

        //sendResult.Data已报单成功，表示未委托状态才更新
        OrderInfo order = null;
        // The trader's returned ID is tried first. If it is empty or not found, the fallback
        // matches contract, offset, side, price, quantity and hedge flag and takes the newest by
        // OrderTime.
        if (!string.IsNullOrEmpty(sendResult.Data))
        {
            order = orderList.Find(x => x.OrderID == sendResult.Data);
        }

        //获取最新的委托数据
        if (order == null)
        {
            List<OrderInfo> orders = orderList.FindAll(x => x.Symbol == orderArg.Symbol && x.Offset == orderArg.Offset && x.OrderSide == orderArg.OrderSide && x.Price == orderArg.Price && x.Quantity == orderArg.Quantity && x.HedgeFlag == orderArg.HedgeFlag);
            if (orders != null)
                order = orders.OrderByDescending(a => a.OrderTime).FirstOrDefault();
        }

        //委托列表找不到委托
        if (order == null)
        {
            keepFollowArg.Result = new ResultInfo(-1, "委托失败，追价停止 \r\n原因：未找到委托");
            return true;
        }
        // The order found here becomes the one to cancel next round, and the ID reported to the
        // caller.
        keepFollowArg.CancelOrderID = order.OrderID;

        // A Canceled status ends the chase with an error, as nothing more was executed.
        if (order.Status == OrderStatus.Canceled)
        {
            keepFollowArg.Result = new ResultInfo(-1, "委托已撤单，追价停止");
            return true;
        }
        //已成交就追价成功
        if (order.Status == OrderStatus.Filled)
        {
            // Reaching Filled ends the chase with code 0 and the filled price in the message.
            string alertTips = $"{orderArg.Symbol}委托报价{price}已成交";
            keepFollowArg.Result = new ResultInfo(0, "追价成功：\r\n" + alertTips);
            return true;
        }
        // 否则再次循环追单

        return false;
    }

    /// <summary>
    /// 超价跟
    /// </summary>
    /// <param name="order"></param>
    /// <returns></returns>
    public async Task<ResultInfo> SuperFollowHandle(OrderInfo order)
    {
        Code_F code_F = new Code_F(order.Symbol, order.Exchange);

        // The over-price for the contract and side comes from TradeHelper; a failure result is
        // returned unchanged.
        ResultInfo overPriceResult = TradeHelper.Instance.TryGetOverPrice(code_F, order.OrderSide, out double overPrice);
        if (overPriceResult.IsError)
        {
            return overPriceResult;
        }

        // The order is then re-priced at the over-price as a Limit order through the common follow
        // path.
        ResultInfo result = await OrderFollow(order, OrderType.Limit, "超价跟", overPrice);

        return result;
    }
}
