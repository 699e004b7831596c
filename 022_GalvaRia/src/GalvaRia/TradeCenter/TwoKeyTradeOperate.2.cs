/*
 * Builds the order arguments a two-key buy or sell button sends for one futures contract. First it
 * closes the opposite position that is not frozen. Then, if enabled, it cancels this side's
 * pending close and open orders and re-places the volume it needs from them at the new price, and
 * opens whatever volume is still left. CalculateSendOrderArgs decides this split and fills a
 * cancel-ID list and a waiting list. GetTwoKeySendOrderAgrs cancels those orders, waits for their
 * callbacks, turns the waiting entries into close or open arguments and merges arguments that
 * share offset and price. Static handlers, hooked up once, share a per-account cancel-ID registry
 * under one lock.
 */
using GalvaRia.Interface.DTO;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TradeAdapters;

namespace GalvaRia.TradeCenter
{
    /// <summary>
    /// 两键交易
    /// 开平仓
    /// </summary>
    public class TwoKeyTradeOperate : ITwoKeyTradeService
    {
        /// <summary>
        /// Guards _accountCancelOrderIDs and the semaphore's check-and-release, which are touched
        /// both by the event handlers and by the registration step in GetTwoKeySendOrderAgrs.
        /// </summary>
        private static readonly object Locker = new object();
        /// <summary>
        /// Starts at zero with a maximum of one, so it holds at most one permit; releasing while
        /// the count is already one would throw SemaphoreFullException, which is why the handler
        /// checks CurrentCount first.
        /// </summary>
        private static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Per-account IDs of orders whose cancel was requested and whose Cancelled event has not
        /// arrived yet; filled in GetTwoKeySendOrderAgrs and emptied by the cancel handler or on
        /// logout.
        /// </summary>
        private static Dictionary<BrokerAccount, List<string>> _accountCancelOrderIDs =
         new Dictionary<BrokerAccount, List<string>>();


        /// <summary>
        /// A static constructor runs once before the type is first used, so the handlers are
        /// subscribed once no matter how many instances exist.
        /// </summary>
        static TwoKeyTradeOperate()
        {
            DataCenterManger.OrderCenter.OnEffectOrderChanged += OrderCenter_OnEffectOrderChanged;
            TradeCallerManager.Instance.AccountLoginChanged += Instance_AccountLoginChanged;
        }

        /// <summary>
        /// Only orders that reached Cancelled matter here; a null order or any other status returns
        /// at once.
        /// </summary>
        private static void OrderCenter_OnEffectOrderChanged(BrokerAccount arg1, OrderInfo arg2)
        {
            if (arg2 == null || arg2.Status != OrderStatus.Cancelled)
            {
                return;
            }
            try
            {
                lock (Locker)
                {
                    // An unknown account or an ID that was never registered is ignored, so cancels
                    // made outside the two-key flow do not touch the semaphore.
                    if (_accountCancelOrderIDs.TryGetValue(arg1, out var orderIds))
                    {
                        if (orderIds.Contains(arg2.OrderID))
                        {
                            orderIds.Remove(arg2.OrderID);
                            // The release happens only when the count is zero, keeping the permit
                            // count at one at most; a further cancel arriving while the permit is
                            // still unconsumed only removes its ID.
                            if (_semaphoreSlim.CurrentCount == 0)
                            {
                                LogHelper.Trade.LogInfo("Twokey _semaphoreSlim Release");
                                _semaphoreSlim.Release();
                                LogHelper.Trade.LogInfo("Twokey remove cancel orderid " + arg2.OrderID);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so nothing thrown here leaves the handler.
                LogHelper.Trade.LogError("Twokey OnEffectOrderChanged error " + ex.ToString());
            }
        }

        /// <summary>
        /// On logout the account's whole pending-cancel list is dropped; a login leaves the
        /// registry as it is.
        /// </summary>
        private static void Instance_AccountLoginChanged(BrokerAccount arg1, bool isLogin)
        {
            lock (Locker)
            {
                if (!isLogin)
                {
                    if (_accountCancelOrderIDs.TryGetValue(arg1, out var orderIds))
                    {
                        _accountCancelOrderIDs.Remove(arg1);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the order side to a button type; auto-cancel applies only when the setting allows
        /// it (true when no settings service is found) and the caller has not turned it off.
        /// </summary>
        public async Task<List<SendOrderArg>> GetTwoKeySendOrderAgrs(BrokerAccount account, ICodeF code, int volume, double price, OrderSide side, HedgeFlag hedgeFlag = HedgeFlag.Speculation, bool isNeedCancelOrder = true)
        {
            var tradeButtonType = side == OrderSide.Buy ?
                      TradeButtonType.Buy : TradeButtonType.Sell;
            var isAutoCancelOrder = IsAutoCancelSameSideOrder() && isNeedCancelOrder;
            return await GetTwoKeySendOrderAgrs(account, code, volume, price, tradeButtonType, isAutoCancelOrder, hedgeFlag);
        }

        /// <summary>
        /// 两键交易 计算下单参数
        /// </summary>
        /// <param name="isAutoCancelOrder">是否自动撤单</param>
        public async Task<List<SendOrderArg>> GetTwoKeySendOrderAgrs(BrokerAccount account, ICodeF code, int volume, double price, TradeButtonType tradeButtonType, bool isAutoCancelOrder, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
        {
            List<OrderInfo> openedPendOrders = null;
            if (code.Exchange == Exchange_F.czce_f)
            {
                // 郑商所 若使用下单持仓方向的话，不区分投保，没持仓数据可返回
                openedPendOrders = DataCenterManger.OrderCenter.GetOpenOrderInfos(account).Where(x => x.Symbol == code.InstrumentId)?.ToList();
            }
            else
            {
                openedPendOrders = DataCenterManger.OrderCenter.GetOpenOrderInfos(account).Where(x => x.Symbol == code.InstrumentId && x.HedgeFlag == hedgeFlag)?.ToList();
            }
            OrderSide tradeButtonOrderSide = tradeButtonType == TradeButtonType.Buy ? OrderSide.Buy : OrderSide.Sell;
            // These same-side pending orders are the pool from which the orders named by the
            // returned cancel IDs are picked.
            var sameSideOrders = openedPendOrders?.Where(x => x.OrderSide == tradeButtonOrderSide)?.ToList();
            var sendOrderAgrs = new List<SendOrderArg>();
            var waitingOpenInfos = new List<TwoKeyTradeArgs>();
            var cancelIDs = new List<string>();
            try
            {
                // Besides the immediate close/open arguments, the ref lists come back holding the
                // volumes to re-place after cancelling and the IDs of the orders to cancel.
                sendOrderAgrs = CalculateSendOrderArgs(account, code, price, volume, tradeButtonType, isAutoCancelOrder, ref waitingOpenInfos, ref cancelIDs, hedgeFlag);
                if (cancelIDs.Any())
                {
                    var cancelOrders = sameSideOrders.Where(x => cancelIDs.Contains(x.OrderID)).ToList();
                    if (cancelOrders != null && cancelOrders.Any())
                    {
                        // Every cancelled order's ID is registered for the wait.
                        List<string> accountCancelIDs;
                        // The IDs are registered before the cancel request is sent, so a Cancelled
                        // event that arrives before the wait starts still finds and removes its
                        // ID; accountCancelIDs is the very list the handler removes from.
                        lock (Locker)
                        {
                            if (!_accountCancelOrderIDs.TryGetValue(account, out accountCancelIDs))
                            {
                                accountCancelIDs = cancelOrders.Select(x => x.OrderID).ToList();
                                _accountCancelOrderIDs.Add(account, accountCancelIDs);
                            }
                            else
                            {
                                accountCancelIDs.AddRange(cancelOrders.Select(x => x.OrderID));
                            }
                        }
                        // ConfigureAwait(false) lets the rest of this method continue on a
                        // thread-pool thread instead of the captured context.
                        var cancelResult = await CancelOrderManager.Instance.CancelAllAsync(cancelOrders).ConfigureAwait(false);
                        // When the cancel request reports an error the wait is skipped, but the
                        // waiting entries below are still turned into arguments.
                        if (!cancelResult.IsError)
                        {
                            LogHelper.Trade.LogInfo("Twokey begin wait for semaphoreSlim");
                            await CancelOrderManager.Instance.WaitCancelOrdersCallBack(account, accountCancelIDs);
                            LogHelper.Trade.LogInfo("Twokey end wait for semaphoreSlim");
                        }
                    }
                }
                // Each waiting entry is volume freed by a cancel, to be re-sent at the new price
                // with the cancelled order's offset.
                if (waitingOpenInfos.Any())
                {
                    // A buy closes the short position and a sell closes the long one.
                    PosSide tradeButtonPosSide = tradeButtonType == TradeButtonType.Buy ? PosSide.Short : PosSide.Long;
                    PositionInfo position = GetPosition(account, code, tradeButtonPosSide, hedgeFlag);
                    var shouldCloseToday = TradeHelper.ShouldCloseToday2(code);
                    var useHedgeFilter = !(code.Exchange == Exchange_F.czce_f);
                    // The close volumes already planned in sendOrderAgrs are taken off the
                    // position first. With CZCE the hedge flag is not compared.
                    var closeTodayVolume = sendOrderAgrs.Where(x => x.Offset == Offset.CloseToday && (!useHedgeFilter || x.HedgeFlag == hedgeFlag)).Sum(x => x.Quantity);
                    var closeYesterdayVolume = sendOrderAgrs.Where(x => x.Offset == Offset.CloseYesterday && (!useHedgeFilter || x.HedgeFlag == hedgeFlag)).Sum(x => x.Quantity);
                    // Example: Position 10, Frozen 2, TodayEnablePosition 5, planned CloseToday 1
                    // and CloseYesterday 2 give enableVolume 10-2-1-2=5, todayEnableVolume 5-2=3
                    // and otherEnableVolume 5-3=2.
                    var enableVolume = position != null ? position.Position - position.Frozen - closeTodayVolume - closeYesterdayVolume : 0;
                    var todayEnableVolume = position != null ? position.TodayEnablePosition - closeYesterdayVolume : 0;
                    var otherEnableVolume = position != null ? enableVolume - todayEnableVolume : 0;
                    foreach (var item in waitingOpenInfos)
                    {
                        if (item.Offset == Offset.CloseToday || item.Offset == Offset.CloseYesterday)
                        {
                            // Each re-sent close volume is split by TradeHelper against the
                            // position. When no position is found, the close is re-placed with
                            // its own offset and hedge flag.
                            if (position == null)
                            {
                                sendOrderAgrs.Add(new SendOrderArg()
                                {
                                    Exchange = code.Exchange,
                                    Symbol = code.InstrumentId,
                                    Price = item.Price,
                                    OrderType = OrderType.Future_Limit,
                                    Offset = item.Offset,
                                    Quantity = item.Volume,
                                    OrderSide = tradeButtonOrderSide,
                                    HedgeFlag = item.HedgeFlag
                                });
                                continue;
                            }
                            var closeArgs = TradeHelper.Instance.CloseOrderArgs(position, item.Volume, item.Price);
                            if (closeArgs != null && closeArgs.Any())
                            {
                                // Only SHFE and INE closes are checked against the two counters;
                                // any other exchange sends the split arguments unchanged.
                                if (position.Exchange == Exchange_F.shfe_f || position.Exchange == Exchange_F.ine_f)
                                {
                                    foreach (var closeArg in closeArgs)
                                    {
                                        // Snapshots taken before subtracting show how much still
                                        // fitted once a counter crosses zero.
                                        var lastTodayEnableVolume = todayEnableVolume;
                                        var lastOtherEnableVolume = otherEnableVolume;
                                        // CloseYesterday quantities draw on todayEnableVolume and
                                        // every other offset draws on otherEnableVolume.
                                        if (closeArg.Offset == Offset.CloseYesterday)
                                        {
                                            todayEnableVolume -= closeArg.Quantity;
                                        }
                                        else
                                        {
                                            otherEnableVolume -= closeArg.Quantity;
                                        }
                                        // Example: todayEnableVolume 3 and a CloseYesterday of 4
                                        // leave the counter at -1, so the third branch sends
                                        // CloseYesterday 3 plus CloseToday 1 (4-3).
                                        if (shouldCloseToday && closeArg.Offset == Offset.CloseYesterday)
                                        {
                                            if (todayEnableVolume > 0)
                                            {
                                                sendOrderAgrs.Add(closeArg);
                                            }
                                            else if (todayEnableVolume <= 0 && lastTodayEnableVolume > 0)
                                            {
                                                sendOrderAgrs.Add(CopySendOrderArg(closeArg, Offset.CloseYesterday, lastTodayEnableVolume));
                                                if (todayEnableVolume < 0)
                                                {
                                                    sendOrderAgrs.Add(CopySendOrderArg(closeArg, Offset.CloseToday, closeArg.Quantity - lastTodayEnableVolume));
                                                }
                                            }
                                            else if (otherEnableVolume > 0 && otherEnableVolume - closeArg.Quantity >= 0)
                                            {
                                                sendOrderAgrs.Add(CopySendOrderArg(closeArg, Offset.CloseToday, closeArg.Quantity));
                                                otherEnableVolume -= closeArg.Quantity;
                                            }
                                            // Neither counter covers it: the close goes as it is.
                                            else
                                            {
                                                sendOrderAgrs.Add(closeArg);
                                            }
                                        }
                                        else if (!shouldCloseToday && closeArg.Offset == Offset.CloseToday)
                                        {
                                            if (otherEnableVolume > 0)
                                            {
                                                sendOrderAgrs.Add(closeArg);
                                            }
                                            else if (otherEnableVolume <= 0 && lastOtherEnableVolume > 0)
                                            {
                                                sendOrderAgrs.Add(CopySendOrderArg(closeArg, Offset.CloseToday, lastOtherEnableVolume));
                                                if (otherEnableVolume < 0)
                                                {
                                                    sendOrderAgrs.Add(CopySendOrderArg(closeArg, Offset.CloseYesterday, closeArg.Quantity - lastOtherEnableVolume));
                                                }
                                            }
                                            else if (todayEnableVolume > 0 && todayEnableVolume - closeArg.Quantity >= 0)
                                            {
                                                sendOrderAgrs.Add(CopySendOrderArg(closeArg, Offset.CloseYesterday, closeArg.Quantity));
                                                todayEnableVolume -= closeArg.Quantity;
                                            }
                                            // Neither counter covers it: the close goes as it is.
                                            else
                                            {
                                                sendOrderAgrs.Add(closeArg);
                                            }
                                        }
                                        else
                                        {
                                            sendOrderAgrs.Add(closeArg);
                                        }
                                    }
                                }
                                else
                                {
                                    sendOrderAgrs.AddRange(closeArgs);
                                }
                            }
                        }
                        else if (item.Offset == Offset.Open)
                        {
                            sendOrderAgrs.Add(new SendOrderArg()
                            {
                                Exchange = code.Exchange,
                                Symbol = code.InstrumentId,
                                Price = item.Price,
                                OrderType = OrderType.Future_Limit,
                                Offset = item.Offset,
                                Quantity = item.Volume,
                                OrderSide = tradeButtonOrderSide,
                                HedgeFlag = hedgeFlag
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After an exception, whatever arguments were collected up to that point are still
                // merged and returned.
                APMException.AddTradeExceptionAndLocal(ex, "TwoKeyTradeOperate.GetTwoKeySendOrderAgrs", ex.ToString() ?? "");
            }
            // Arguments with equal Offset and Price are summed into the first one, whose Quantity
            // is changed in place; side, hedge flag and symbol are not compared. Example:
            // CloseToday 2@100 and CloseToday 3@100 become one CloseToday 5@100.
            var mergedOrderArgs = new List<SendOrderArg>();
            foreach (var orderArg in sendOrderAgrs)
            {
                var sameOrderArg = mergedOrderArgs.FirstOrDefault(x => x.Offset == orderArg.Offset && x.Price == orderArg.Price);
                if (sameOrderArg != null)
                {
                    sameOrderArg.Quantity += orderArg.Quantity;
                }
                else
                {
                    mergedOrderArgs.Add(orderArg);
                }
            }
            return mergedOrderArgs;
        }

        /// <summary>
        /// Defaults to true when the settings service or its value is missing.
        /// </summary>
        private static bool IsAutoCancelSameSideOrder()
        {
            var config = ServiceLocator.TryGetService<ITradeSettingsAccessor>();
            return config?.AutoCancelSameSideOrder ?? true;
        }

        /// <summary>
        /// Picks the first matched position with the requested hedge flag and writes into that
        /// PositionInfo the sums of Position, Frozen, TodayEnablePosition and TodayPositon over
        /// every matched record. For CZCE, records of other flags count toward the sums, but null
        /// is returned when none carries the requested flag.
        /// </summary>
        private static PositionInfo GetPosition(BrokerAccount account, ICodeF code, PosSide posSide, HedgeFlag hedgeFlag)
        {
            List<PositionInfo> list = null;
            if (code.Exchange == Exchange_F.czce_f)
            {
                // 郑商所 若使用下单持仓方向的话，不区分投保，没持仓数据可返回
                list = DataCenterManger.PositionCenter.Get(account).Where(x => x.Symbol == code.InstrumentId && x.PosSide == posSide)?.ToList();
            }
            else
            {
                list = DataCenterManger.PositionCenter.Get(account).Where(x => x.Symbol == code.InstrumentId && x.HedgeFlag == hedgeFlag && x.PosSide == posSide).ToList();
            }
            var position = list?.FirstOrDefault(x => x.HedgeFlag == hedgeFlag);
            if (position != null && list != null)
            {
                position.Position = list.Sum(x => x.Position);
                position.Frozen = list.Sum(x => x.Frozen);
                position.TodayEnablePosition = list.Sum(x => x.TodayEnablePosition);
                position.TodayPositon = list.Sum(x => x.TodayPositon);
            }
            return position;
        }

        /// <summary>
        /// Reads the pending orders and the opposite position, closes what the position allows at
        /// once and, with auto-cancel, matches the remaining volume first against pending close
        /// orders, then against pending opens. Whatever is still unmatched is opened. Matched
        /// orders go into cancelIDs and their needed volume into waitingOpenInfos.
        /// </summary>
        private static List<SendOrderArg> CalculateSendOrderArgs(BrokerAccount account, ICodeF code, double price, int volume, TradeButtonType tradeButtonType, bool isAutoCancelOrder, ref List<TwoKeyTradeArgs> waitingOpenInfos, ref List<string> cancelIDs, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
        {
            List<OrderInfo> openedPendOrders = null;
            if (code.Exchange == Exchange_F.czce_f)
            {
                // 郑商所 若使用下单持仓方向的话，不区分投保，没持仓数据可返回
                openedPendOrders = DataCenterManger.OrderCenter.GetOpenOrderInfos(account).Where(x => x.Symbol == code.InstrumentId)?.ToList();
            }
            else
            {
                openedPendOrders = DataCenterManger.OrderCenter.GetOpenOrderInfos(account).Where(x => x.Symbol == code.InstrumentId && x.HedgeFlag == hedgeFlag)?.ToList();
            }
            OrderSide tradeButtonOrderSide = tradeButtonType == TradeButtonType.Buy ? OrderSide.Buy : OrderSide.Sell;
            PosSide tradeButtonPosSide = tradeButtonType == TradeButtonType.Buy ? PosSide.Short : PosSide.Long;
            // cancelOrderList holds the same-side CloseToday orders and closeAndCloseOrderList the
            // CloseYesterday ones.
            var cancelOrderList = openedPendOrders?.Where(x => x.Offset == Offset.CloseToday && x.OrderSide == tradeButtonOrderSide)?.ToList();
            var closeAndCloseOrderList = openedPendOrders?.Where(x => x.Offset == Offset.CloseYesterday && x.OrderSide == tradeButtonOrderSide)?.ToList();
            var openOrderList = openedPendOrders?.Where(x => x.Offset == Offset.Open && x.OrderSide == tradeButtonOrderSide)?.ToList();
            PositionInfo position = GetPosition(account, code, tradeButtonPosSide, hedgeFlag);
            var sendOrderAgrs = new List<SendOrderArg>();
            var cancelOrderArgs = new List<TwoKeyTradeArgs>();
            var pendingOpenArgs = new List<TwoKeyTradeArgs>();
            SendOrderArg sendOpenOrderArgs = new SendOrderArg()
            {
                Exchange = code.Exchange,
                Symbol = code.InstrumentId,
                Price = price,
                OrderType = OrderType.Future_Limit,
                HedgeFlag = hedgeFlag
            };
            var cancelOrderInfos = ToTwoKeyTradeArgs(cancelOrderList);
            if (cancelOrderInfos.Any())
            {
                //判断下单类型 买入开多 撤单剩余的 从最大的价格撤 从旧的时间撤
                //卖出开空的话 找最小价格 从旧的时间撤
                var cancelbuy = tradeButtonType == TradeButtonType.Buy ? cancelOrderInfos.OrderByDescending(x => x.Price).ThenBy(x => x.OrderTime) : cancelOrderInfos.OrderBy(x => x.Price).ThenBy(x => x.OrderTime);
                cancelOrderArgs.AddRange(cancelbuy);
            }
            var closeAndCloseOrderInfos = ToTwoKeyTradeArgs(closeAndCloseOrderList);
            if (closeAndCloseOrderInfos.Any())
            {
                var normalPendingOrderbuy = tradeButtonType == TradeButtonType.Buy ? closeAndCloseOrderInfos.OrderByDescending(x => x.Price).ThenBy(x => x.OrderTime) : closeAndCloseOrderInfos.OrderBy(x => x.Price).ThenBy(x => x.OrderTime);

                // When ShouldCloseToday2 is true the CloseYesterday orders are put ahead of the
                // CloseToday ones, so they are cancelled first; otherwise they come after them.
                if (TradeHelper.ShouldCloseToday2(code))
                {
                    cancelOrderArgs.InsertRange(0, normalPendingOrderbuy);
                }
                else
                {
                    cancelOrderArgs.AddRange(normalPendingOrderbuy);
                }
            }
            var pendingOpenOrderInfos = ToTwoKeyTradeArgs(openOrderList);
            if (pendingOpenOrderInfos.Any())
            {
                var pendingOpenOrderbuy = tradeButtonType == TradeButtonType.Buy ? pendingOpenOrderInfos.OrderByDescending(x => x.Price).ThenBy(x => x.OrderTime) : pendingOpenOrderInfos.OrderBy(x => x.Price).ThenBy(x => x.OrderTime);
                pendingOpenArgs.AddRange(pendingOpenOrderbuy);
            }
            var enablePosition = 0;
            if (position != null && volume > 0)
            {
                // Example: Position 5, Frozen 1 and volume 6 give pcVolume 4; 4 is closed now and
                // 2 continues. With volume 3 the result is -1, so a close of 3 is returned and
                // nothing is cancelled or opened.
                var pcVolume = position.Position - position.Frozen;
                if (pcVolume > 0)
                {
                    var ssvolume = volume;
                    volume -= pcVolume;
                    if (volume <= 0)
                    {
                        return TradeHelper.Instance.CloseOrderArgs(position, ssvolume, price);
                    }
                    sendOrderAgrs = TradeHelper.Instance.CloseOrderArgs(position, pcVolume, price);
                }
            }
            // Pending opens are reached only when the pending closes did not absorb all of the
            // volume.
            if (isAutoCancelOrder)
            {
                if (MatchCancelOrders(cancelOrderArgs, price, ref volume, ref waitingOpenInfos, ref cancelIDs))
                {
                    return sendOrderAgrs;
                }

                if (MatchCancelOrders(pendingOpenArgs, price, ref volume, ref waitingOpenInfos, ref cancelIDs))
                {
                    return sendOrderAgrs;
                }
            }
            // Volume left after closing and matching becomes one open at the button price.
            if (volume > 0)
            {
                sendOpenOrderArgs.Offset = Offset.Open;
                sendOpenOrderArgs.Quantity = volume;
                sendOpenOrderArgs.OrderSide = tradeButtonOrderSide;
                sendOpenOrderArgs.HedgeFlag= hedgeFlag;
                sendOrderAgrs.Add(sendOpenOrderArgs);
            }
            return sendOrderAgrs;
        }

        /// <summary>
        /// Walks the orders in the given order, cancelling each one whole while queuing only the
        /// volume still needed. It returns true when a partly used order absorbs the rest. It
        /// returns false when the list runs out or the volume reaches exactly zero. Example: volume
        /// 5 with orders of 3 and 4 queues 3, then 2, and returns true.
        /// </summary>
        private static bool MatchCancelOrders(List<TwoKeyTradeArgs> limitCancelOrArgs, double closePrice,
    ref int volume,
    ref List<TwoKeyTradeArgs> waitingOpenInfos, ref List<string> cancelIDs)
        {
            foreach (var item in limitCancelOrArgs)
            {
                //volume已经为0或是负数跳出
                if (volume <= 0)
                {
                    break;
                }
                // 撤单去匹配下单数量 等撤单成功回调之后再下平仓单（因为自成交）
                cancelIDs.Add(item.OrderID);
                var cancelVolume = item.Volume;
                if (cancelVolume > volume)
                {
                    // The re-placed entry uses the new price but keeps the cancelled order's
                    // offset and hedge flag.
                    var waitOrderInfo = new TwoKeyTradeArgs
                    {
                        Price = closePrice,
                        Volume = volume,
                        Offset = item.Offset,
                        HedgeFlag = item.HedgeFlag

                    };
                    waitingOpenInfos.Add(waitOrderInfo);
                    return true;
                }
                else
                {
                    var waitOrderInfo = new TwoKeyTradeArgs
                    {
                        Price = closePrice,
                        Volume = cancelVolume,
                        Offset = item.Offset,
                        HedgeFlag = item.HedgeFlag
                    };
                    waitingOpenInfos.Add(waitOrderInfo);
                    volume -= cancelVolume;
                }
            }
            return false;
        }


        /// <summary>
        /// A null or empty input gives an empty list, so callers can test the result with Any()
        /// without a null check.
        /// </summary>
        private static List<TwoKeyTradeArgs> ToTwoKeyTradeArgs(List<OrderInfo> pendingOrderInfos)
        {
            var cancelOrderArgs = new List<TwoKeyTradeArgs>();
            if (pendingOrderInfos == null || !pendingOrderInfos.Any())
            {
                return cancelOrderArgs;
            }
            foreach (var info in pendingOrderInfos)
            {
                var orderId = info.OrderID;
                var price = info.Price;
                // The unfilled part (Quantity - Filled) is the volume to re-place for this order.
                var leavePendingOrderNum = info.Quantity - info.Filled;
                var offset = info.Offset;
                var orderTime = info.OrderTime;
                var hedgeFlag = info.HedgeFlag;
                var pcOrderInfo = new TwoKeyTradeArgs
                {
                    OrderID = orderId,
                    Price = price,
                    Volume = leavePendingOrderNum,
                    Offset = offset,
                    OrderTime = orderTime,
                    HedgeFlag = hedgeFlag
                };
                cancelOrderArgs.Add(pcOrderInfo);
            }
            return cancelOrderArgs;
        }

        /// <summary>
        /// Returns a new argument with a new offset and quantity, leaving the split argument it
        /// came from unchanged.
        /// </summary>
        private static SendOrderArg CopySendOrderArg(SendOrderArg sendArg, Offset offset, int volume)
        {
            return new SendOrderArg()
            {
                Exchange = sendArg.Exchange,
                Symbol = sendArg.Symbol,
                Price = sendArg.Price,
                OrderType = sendArg.OrderType,
                Offset = offset,
                Quantity = volume,
                OrderSide = sendArg.OrderSide,
                HedgeFlag = sendArg.HedgeFlag
            };
        }
    }
}
