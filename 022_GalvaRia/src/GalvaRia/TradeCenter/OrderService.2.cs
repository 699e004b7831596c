/*
 * Cancels orders, re-prices working orders by cancelling and resending them, and chases a price
 * over repeated rounds through a broker trade caller looked up per account. Each re-price follows
 * one sequence: request the cancel through the cancel manager, wait for its callback, read the
 * cancelled order back from the order center, and send a limit order for the unfilled quantity.
 * SendFollowOrder and TrackPrice repeat this sequence through ExecuteKeepFollow. They share a
 * KeepFollowArg that carries the ID of the order to cancel into the next round and holds the final
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Extensions;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.TradeCenter
{
    public class OrderService : IOrderService
    {
        /// <summary>
        /// Quote source used to fill in a price when none is given, and to read the current price
        /// when chasing.
        /// </summary>
        private readonly ITradeQuoteService md;
        public OrderService(ITradeQuoteService quoteService)
        {
            this.md = quoteService;
        }
        /// <summary>
        /// A null order, a missing account or an account with no trade caller is reported as -1
        /// without contacting the broker; a broker error is passed on as -1 with the broker's
        /// message.
        /// </summary>
        public async Task<ResultInfo> CancelOrder(OrderInfo order)
        {
            if (order == null)
            {
                return new ResultInfo(-1, "撤单委托单为空");
            }
            if (order.BrokerAccount == null)
            {
                LogHelper.Trade.LogError(
                                $"CancelOrder order.BrokerAccount == null {order.Symbol} {order.OrderSide}");
                return new ResultInfo(-1, "撤单委托单账户信息为空");
            }
            ITradeCaller? trade = TradeCallerManager.Instance.Get(order.BrokerAccount);
            if (trade == null)
            {
                return new ResultInfo(-1, order.BrokerAccount.AccountID + "账号已退出或未登录");
            }
            CancelOrderArg arg = new CancelOrderArg { OrderID = order.OrderID, Exchange = order.Exchange, Symbol = order.Symbol };
            ResultInfo r = await trade.CancelOrder(arg);
            if (r.IsError)
            {
                return new ResultInfo(-1, r.ErrorMsg);
            }
            return new ResultInfo(0, "OK");
        }
        /// <summary>
        /// Cancels each order on its own account's trade caller, one after another. Orders whose
        /// account has no trade caller are skipped and not counted as failures, so the result is
        /// "OK" only if every attempted cancel returned ErrorNo 0.
        /// </summary>
        public async Task<ResultInfo> CancelAll(List<OrderInfo> orderInfos)
        {
            if (orderInfos == null || !orderInfos.Any())
                return new ResultInfo(-1, "暂无可撤的挂单");
            List<OrderInfo> cOrders1 = new List<OrderInfo>();
            cOrders1.AddRange(orderInfos);
            if (cOrders1.Count == 0)
                return new ResultInfo(-1, "暂无可撤的挂单");
            List<string> cancelFaileList = new List<string>();
            foreach (OrderInfo f in cOrders1)
            {
                ITradeCaller? trade = TradeCallerManager.Instance.Get(f.BrokerAccount);
                if (trade != null)
                {
                    CancelOrderArg arg1 = new CancelOrderArg()
                    { OrderID = f.OrderID, Exchange = f.Exchange, Symbol = f.Symbol };
                    ResultInfo result_1 = await trade.CancelOrder(arg1).ConfigureAwait(false);
                    if (result_1.ErrorNo != 0)
                    {
                        cancelFaileList.Add(f.OrderID);
                    }
                }
            }
            if (cancelFaileList.Count > 0)
                return new ResultInfo(-1, "撤单委托单失败数量：" + cancelFaileList.Count);
            return new ResultInfo(0, "OK");
        }

        /// <summary>
        /// Passes all arguments unchanged to OrderFollowLocal and returns its result.
        /// </summary>
        public async Task<ResultInfo> OrderFollow(OrderInfo order, OrderType orderType, string orderDesc, double price = double.NaN, List<OrderInfo>? orderInfos = null, ParentOrder? parentOrder = null, int volumn = 0)
        {
            ICodeF codeF = new Code_F(order.Symbol,order.Exchange);
            return await OrderFollowLocal(order, orderType, orderDesc, price, orderInfos, parentOrder, volumn);

        }

        /// <summary>
        /// Runs one chase round for order f: cancel i.CancelOrderID, resend the unfilled rest at
        /// price g, then wait h seconds and check the new order. It returns true when the chase
        /// must stop, with i.Result set, and false when the caller should run another round.
        /// </summary>
        private async Task<bool> ExecuteKeepFollow(OrderInfo f, double g, int h, KeepFollowArg i)
        {
            KeepFollowArg B = i;
            B.Result = new ResultInfo();
            var trade = TradeCallerManager.Instance.Get(f.BrokerAccount);
            if (trade == null)
            {
                B.Result = new ResultInfo(-1, f.BrokerAccount.AccountID + "账号已退出或未登录");
                return true;
            }

            CancelOrderArg C = new CancelOrderArg { OrderID = B.CancelOrderID };

            // This cancel goes through CancelOrderManager rather than directly through the trade
            // caller, so the callback wait below can observe it.
            ResultInfo result = await CancelOrderManager.Instance.CancelAsync(f.BrokerAccount, C);
            if (result.IsError)
            {
                B.Result = new ResultInfo(-1, "撤单失败，追价停止 \r\n原因：" + result.ErrorMsg);
                return true;
            }

            // Resending before the cancel is confirmed could leave both the old and the new order
            // working, so a missing callback within the 2000 limit ends the chase.
            bool callback = await CancelOrderManager.Instance.WaitCancelOrderCallBack(
                f.BrokerAccount, C.OrderID, 2000);
            if (!callback)
            {
                B.Result = new ResultInfo(-1, "撤单失败，等待撤单结果超时");
                return true;
            }

            // The order is read back after the cancel so that Quantity - Filled reflects fills
            // that arrived before it was cancelled.
            OrderInfo? D = DataCenterManger.OrderCenter.Get(f.BrokerAccount)
                .Find(x => x.OrderID == B.CancelOrderID);
            if (D == null)
            {
                B.Result = new ResultInfo(-1, "撤单失败，查询已撤单委托失败");
                return true;
            }

            SendOrderArg E = new SendOrderArg
            {
                Symbol = f.Symbol,
                Exchange = f.Exchange,
                Offset = f.Offset,
                LegSecondOffset = f.LegSecondOffset,
                OrderSide = f.OrderSide,
                OrderType = f.OrderType,
                Price = g,
                Quantity = D.Quantity - D.Filled,
                HedgeFlag = f.HedgeFlag,
                LegSecondHedgeFlag = f.LegSecondHedgeFlag
            };

            ResultInfo<string> resultSend = await trade.SendOrder(E);
            if (resultSend.IsError)
            {
                B.Result = new ResultInfo(-1, "委托失败，追价停止 \r\n原因：" + resultSend.ErrorMsg);
                return true;
            }

            // Waits h seconds before checking the new order, with negatives clamped to zero; h = 3
            // gives Task.Delay(3000) and h = -2 gives Task.Delay(0).
            await Task.Run(async () =>
            {
                await Task.Delay(Math.Max(h * 1000, 0));
            });

            List<OrderInfo> list = DataCenterManger.OrderCenter.Get(f.BrokerAccount);
            if (list.Count == 0)
            {
                B.Result = new ResultInfo(-1, "查询委托失败，追价停止");
                return true;
            }

            OrderInfo? G = null;
            // The order is found by the ID returned from SendOrder when there is one.
            if (!string.IsNullOrEmpty(resultSend.Data))
            {
                G = list.Find(x => x.OrderID == resultSend.Data);
            }

            // Otherwise it falls back to the most recent order by OrderTime with the same symbol,
            // offset, side, price, quantity and hedge flag.
            if (G == null)
            {
                List<OrderInfo>? H = list.FindAll(x => x.Symbol == E.Symbol && x.Offset == E.Offset &&
                    x.OrderSide == E.OrderSide && x.Price == E.Price && x.Quantity == E.Quantity &&
                    x.HedgeFlag == E.HedgeFlag);
                if (H != null)
                {
                    G = H.OrderByDescending(x => x.OrderTime).FirstOrDefault();
                }
            }

            if (G == null)
            {
                B.Result = new ResultInfo(-1, "委托失败，追价停止 \r\n原因：未找到委托");
                return true;
            }

            // Stored even when the chase continues, so the next round cancels this new order
            // instead of the original.
            B.CancelOrderID = G.OrderID;
            // A Filled order ends the chase with a success code, and a Cancelled order ends it
            // with an error code.
            if (G.Status == OrderStatus.Cancelled)
            {
                B.Result = new ResultInfo(-1, "委托已撤单，追价停止");
                return true;
            }
            if (G.Status == OrderStatus.Filled)
            {
                string I = $"{E.Symbol}委托报价{g}已成交";
                B.Result = new ResultInfo(0, "追价成功：\r\n" + I);
                return true;
            }

            // The order is still working, so the caller should move the price and call again.
            return false;
        }

        /// <summary>
        /// Changes an order's price by cancelling it and sending a new limit order. When price is
        /// NaN, the price comes from a quote of the given orderType for the order's side. A
        /// non-zero volumn replaces the unfilled quantity; for example, Quantity 10, Filled 4 and
        /// volumn 0 send 6. On success Data holds whatever SendOrder returned in Data.
        /// </summary>
        public async Task<ResultInfo<string>> OrderFollowLocal(OrderInfo order, OrderType orderType, string orderDesc, double price = double.NaN, List<OrderInfo>? orderInfos = null, ParentOrder? parentOrder = null, int volumn = 0)
        {
            OrderInfo currentOrder = order;
            // Orders whose two legs have different offsets are refused before any cancel is sent.
            if (currentOrder.IsMixedOffsetArbitrage())
            {
                return new ResultInfo<string>(-1, $"两腿开平方向不一致的套利委托不支持{orderDesc}，只能撤单");
            }
            //这里增加获取套利行情
            if (Double.IsNaN(price) && !md.GetOrderQuote(currentOrder.Symbol,currentOrder.Exchange, orderType,currentOrder.OrderSide, out price))
            {
                return new ResultInfo<string>(-1, $"{orderType.GetEnumDescription()}行情获取失败：{currentOrder.Symbol}");
            }
            var trade = TradeCallerManager.Instance.Get(currentOrder.BrokerAccount);
            if (trade == null)
            {
                // With no trade caller for the account, a default-constructed result is returned
                // and nothing is cancelled or sent.
                return new ResultInfo<string>();
            }

            CancelOrderArg cancelOrderArg = new CancelOrderArg { OrderID = currentOrder.OrderID, Exchange = currentOrder.Exchange, Symbol = currentOrder.Symbol};
            ResultInfo cancelResult = await CancelOrderManager.Instance.CancelAsync(currentOrder.BrokerAccount, cancelOrderArg);
            if (cancelResult.IsError)
            {
                // A rejected cancel returns code 100, unlike the -1 used for the other failures
                // here.
                return new ResultInfo<string>(100,"改价失败："+cancelResult.ErrorMsg);
            }

            bool callback = await CancelOrderManager.Instance.WaitCancelOrderCallBack(
                    currentOrder.BrokerAccount, currentOrder.OrderID, 2000);
            if (!callback)
            {
                //撤单失败不允许发单
                return new ResultInfo<string>(-1, "撤单失败，等待撤单结果超时");
            }

            // The new order copies symbol, offset and quantities from the order center's record,
            // but takes its hedge flags from the order passed in.
            OrderInfo? o = DataCenterManger.OrderCenter.Get(currentOrder.BrokerAccount).Find(x => x.OrderID == currentOrder.OrderID);
            if (o == null)
                return new ResultInfo<string>(-1, "委托不存在：" + currentOrder.OrderID);
          

            SendOrderArg sendArg = new SendOrderArg
            {
                Symbol = o.Symbol,
                Exchange = o.Exchange,
                Offset = o.Offset,
                LegSecondOffset = o.LegSecondOffset,
                OrderSide = o.OrderSide,
                Quantity = volumn>0 ? volumn : o.Quantity - o.Filled,
                OrderType = OrderType.Limit,
                HedgeFlag = currentOrder.HedgeFlag,
                LegSecondHedgeFlag = currentOrder.LegSecondHedgeFlag,
                Price = price
            };

            ResultInfo<string> resultSend = await trade.SendOrder(sendArg);
            if (resultSend.IsError)
            {
                return new ResultInfo<string>(-1, "改价失败：" + resultSend.ErrorMsg);
            }

            return new ResultInfo<string>(0,"OK", resultSend.Data);

        }

        /// <summary>
        /// Moves the price by followUpPoints price steps per round, up for a buy and down for a
        /// sell, and runs at most followtimes rounds. For example, a buy at 3500 with step 1,
        /// followUpPoints 2 and followtimes 3 tries 3502, 3504 and 3506. The fourth increment is
        /// computed, but the loop stops before it is sent. With followtimes 0, no order is touched
        /// and "追价完成" is returned with the base order's ID.
        /// </summary>
        public async Task<ResultInfo<String>> SendFollowOrder(OrderInfo baseOrder, int timeOut, int followtimes,int followUpPoints,
        Func<OrderInfo, double, int, KeepFollowArg, Task<bool>>? ExecuteKeepFollowCallBack = null)
        {
            double price = baseOrder.Price;

            // The variety code selects the PriceStep; an unknown variety stops the chase before
            // anything is cancelled.
            string varietyCode = new Code_F(baseOrder.Symbol, baseOrder.Exchange).GetVarietyCode();

            if (!VarietyManager.VarietyInfos.ContainsKey(varietyCode))//保单现场
            {
                return new ResultInfo<string>(-1, "不存在的品种" + varietyCode);
            }
            double priceStep = VarietyManager.VarietyInfos[varietyCode].PriceStep;
            int tick = baseOrder.OrderSide == OrderSide.Buy ? 1 : -1;
            int follew = 0;
            var fw = Math.Abs((price - baseOrder.Price) / priceStep);

            // Shared across all rounds: each round reads CancelOrderID as the order to cancel and
            // overwrites it with the order it sent.
            KeepFollowArg resultArg = new KeepFollowArg
            {
                CancelOrderID = baseOrder.OrderID
            };
            do
            {
                price = price + (followUpPoints * priceStep * tick);//偏价前一两个能打 后面成功率极低
                /*
                 * 整数float会损失精度
                 */
                price = Math.Round(price, 3);
                follew++;
                if (follew > followtimes)
                    break;
                bool flag = false;
                if (ExecuteKeepFollowCallBack == null)
                    flag = await ExecuteKeepFollow(baseOrder, price, timeOut, resultArg);
                else
                    flag = await ExecuteKeepFollowCallBack(baseOrder, price, timeOut, resultArg);
                if (flag)
                {
                    // A stopping round returns its own code and message, plus the ID of the last
                    // order it found or was asked to cancel.
                    return new ResultInfo<string>(resultArg.Result.ErrorNo, resultArg.Result.ErrorMsg, resultArg.CancelOrderID);
                }
            } while (true);
            // Reached only after followtimes rounds that all left the order working.
            return new ResultInfo<string>(0, "追价完成" , resultArg.CancelOrderID);
        }

        /// <summary>
        /// 超价跟
        /// </summary>
        public async Task<ResultInfo> SuperFollowHandle(OrderInfo order)
        {
            // TryGetOverPrice supplies the price; its error result is returned unchanged, and on
            // success the order is re-priced as a limit order at that price.
            ICodeF codef = new Code_F(order.Symbol, order.Exchange);
            ResultInfo result = TradeHelper.Instance.TryGetOverPrice(codef, order.OrderSide, out double price);
            if (result.IsError)
            {
                return result;
            }
            return await OrderFollow(order, OrderType.Limit, "超价跟", price);
        }

        /// <summary>
        /// Chases the current quote with widening steps and no more than 99 rounds, each waiting g
        /// seconds. h limits how far the chase can move, in price steps from f.Price, and 0 means
        /// no limit.
        /// </summary>
        private async Task<ResultInfo> TrackPrice(OrderInfo f, int g, int h)
        {
            double i = 0;
            // Starts from the AnyPrice quote for the order's side, not from the order's own price.
            if (!this.md.GetOrderQuote(f.Symbol, f.Exchange, OrderType.AnyPrice, f.OrderSide, out i))
            {
                return new ResultInfo(-1, f.Symbol + "行情获取失败");
            }

            string j = "追价终止：\r\n当前价格超出追价价位限制";
            string k = new Code_F(f.Symbol, f.Exchange).GetVarietyCode();
            if (!VarietyManager.VarietyInfos.ContainsKey(k))
            {
                return new ResultInfo(-1, "不存在的品种" + k);
            }

            double l = VarietyManager.VarietyInfos[k].PriceStep;
            if (f.OrderSide == OrderSide.Buy)
            {
                // Stops up front when the quote, plus 1.0 for a buy or minus 1.0 for a sell,
                // already reaches h steps beyond the order price. For example, a buy at 100 with
                // step 0.5, h 6 and quote 101 gives 102 against 103, so the chase proceeds.
                if (h != 0 && i + 1.0 >= f.Price + l * (double)h)
                {
                    //超过价格
                    return new ResultInfo(-1, j);
                }
            }
            else if (f.OrderSide == OrderSide.Sell && h != 0 && i - 1.0 <= f.Price - l * (double)h)
            {
                //超过价格
                return new ResultInfo(-1, j);
            }

            int m = f.OrderSide == OrderSide.Buy ? 1 : (-1);
            int n = 0;
            // o counts whole steps already between the quote and the order price; in the example
            // above it is (int)(1 / 0.5) = 2.
            int o = (int)Math.Abs((i - f.Price) / l);
            KeepFollowArg p = new KeepFollowArg
            {
                CancelOrderID = f.OrderID
            };
            while (true)
            {
                // The first round adds one step, the second adds two, and every later round adds
                // three. In the example, i goes 101.5, 102.5, 104 and o goes 3, 5, 8.
                switch (n)
                {
                    default:
                        i += l * 3.0 * (double)m;
                        o += 3;
                        break;
                    case 0:
                        i += l * (double)m;
                        o++;
                        break;
                    case 1:
                        i += l * 2.0 * (double)m;
                        o += 2;
                        break;
                }
                i = Math.Round(i, 3);
                // n becomes 1 to 99 on the rounds that run; when it reaches 100, the loop exits
                // with "追价完成" without sending.
                n = ++n;
                if (n >= 100)
                {
                    break;
                }

                // Checked before sending, so with h = 6 in the example the third round, where o is
                // 8, ends the chase without placing the 104 order.
                if (h != 0 && o >= h)
                {
                    //超过追价次数
                    return new ResultInfo(-1, j);
                }

                bool flag = await ExecuteKeepFollow(f, i, g, p);
                if (flag)
                {
                    return p.Result;
                }
            }

            return new ResultInfo(0, "追价完成");
        }
    }
}
