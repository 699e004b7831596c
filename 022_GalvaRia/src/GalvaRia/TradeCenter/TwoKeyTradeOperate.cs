/*
 * Builds the order arguments for a one-click trade on a contract. Opposite holdings are closed
 * first. If the same-side auto-cancel option is on, the remaining volume is then covered by
 * cancelling same-side pending orders and placing their unfilled volume again at the new price.
 * Whatever volume is still left becomes a new limit open order. The static dictionary
 * _cancelOrderDic, guarded by _lock, holds per-account order IDs awaiting cancellation: the main
 * method adds IDs before sending cancels, the order-status handler removes them as cancellations
 * arrive, and the login handler drops an account's entry when it goes offline. After
 * cancellations, close volume on CFFEX and SHFE is split between today's and older holdings, and
 * the result is merged by offset and price.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.TradeCenter;

/// <summary>
/// 一键两平实现类
/// </summary>
public class TwoKeyTradeOperate : ITwoKeyTradeService
{
    /// <summary>
    /// 锁对象，用于线程安全
    /// </summary>
    private static readonly object _lock = new();

    /// <summary>
    /// 信号量，用于异步等待撤单完成
    /// </summary>
    private static SemaphoreSlim _semaphoreSlim = new(0, 1);

    /// <summary>
    /// 待撤单字典，按账户存储等待撤单的订单ID
    /// </summary>
    private static Dictionary<BrokerAccount, List<string>> _cancelOrderDic = new();

    /// <summary>
    /// The static constructor runs once, before the type is first used, so both static handlers are
    /// attached exactly once however many instances exist.
    /// </summary>
    static TwoKeyTradeOperate()
    {
        // 订阅订单状态变化事件
        DataCenterManger.OrderCenter.OnEffectOrderChanged += OnEffectOrderChanged;
        // 订阅账户登录状态变化事件
        TradeCallerManager.Instance.AccountLoginChanged += OnAccountLoginChanged;
    }

    /// <summary>
    /// 订单状态已生效处理（仅处理已撤单状态）
    /// </summary>
    /// <param name="arg1">账户信息</param>
    /// <param name="arg2">订单信息</param>
    private static void OnEffectOrderChanged(BrokerAccount arg1, OrderInfo arg2)
    {
        // 只处理已撤单状态
        if (arg2 == null || arg2.Status != OrderStatus.Canceled) return;
        // Handler exceptions are logged and swallowed here, so they never propagate back into the
        // order center's event invocation.
        try
        {
            // Taken because the main method adds IDs to these same lists under this lock while
            // this handler removes them.
            lock (_lock)
            {
                // Accounts that have no recorded cancellations are ignored, so canceled events for
                // orders cancelled elsewhere do nothing.
                if (!_cancelOrderDic.TryGetValue(arg1, out var lstOrder))
                    return;
                // 如果待撤单字典中包含该订单，移除并释放信号量
                if (lstOrder.Contains(arg2.OrderID))
                {
                    // Removing the ID shrinks the same list instance that the main method passed
                    // to WaitCancelOrdersCallBack.
                    lstOrder.Remove(arg2.OrderID);
                    // Releasing only when the count is 0 keeps the semaphore within its maximum of
                    // 1. With a maximum of 1, Release would throw if the count were already 1.
                    if (_semaphoreSlim.CurrentCount == 0)
                    {
                        LogHelper.Trade.LogInfo("Twokey _semaphoreSlim Release");
                        // 释放信号量，通知等待撤单的线程
                        _semaphoreSlim.Release();
                        LogHelper.Trade.LogInfo("Twokey remove cancel orderid " + arg2.OrderID);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception is written to the trade log only; the canceled status is not retried.
            LogHelper.Trade.LogError("Twokey OnEffectOrderChanged error " + ex.ToString());
        }
    }
    /// <summary>
    /// 账户登录状态变化处理
    /// </summary>
    /// <param name="account">账户</param>
    /// <param name="isAdd">是否添加</param>
    private static void OnAccountLoginChanged(BrokerAccount account, bool isAdd)
    {
        // Taken so that removing an entry cannot interleave with the main method adding IDs to it
        // or the status handler removing them.
        lock (_lock)
        {
            // 离线时清空该账户的待撤单列表
            if (!isAdd && _cancelOrderDic.TryGetValue(account, out _))
            {
                // Only logout (isAdd false) drops the entry. A later trade for that account starts
                // a fresh list at the TryGetValue/Add step of the main method.
                _cancelOrderDic.Remove(account);
            }
        }
    }

    /// <summary>
    /// 获取一键两平下单参数（兼容旧接口）
    /// </summary>
    /// <param name="account">账户</param>
    /// <param name="code">合约信息</param>
    /// <param name="volume">手数</param>
    /// <param name="price">价格</param>
    /// <param name="side">买卖方向</param>
    /// <param name="hedgeFlag">投保标志</param>
    /// <param name="isNeedCancelOrder">是否需要自动搓单</param>
    /// <returns>下单参数列表</returns>
    public async Task<List<SendOrderArg>> GetTwoKeySendOrderAgrs(BrokerAccount account, ICodeF code, int volume, double price, OrderSide side, HedgeFlag hedgeFlag = HedgeFlag.Speculation, bool isNeedCancelOrder = true)
    {
        // Maps the order side onto the button type used by the full overload: Buy maps to Buy, and
        // any other side maps to Sell.
        TradeButtonType tradeButtonType = side == OrderSide.Buy ? TradeButtonType.Buy : TradeButtonType.Sell;
        // Auto-cancel happens only when both the global setting and the caller's flag are true.
        // With isNeedCancelOrder false, pending orders are never touched.
        bool isAutoCancelOrder = ShouldAutoCancelSameSideOrder() && isNeedCancelOrder;
        return await GetTwoKeySendOrderAgrs(account, code, volume, price, tradeButtonType, isAutoCancelOrder, hedgeFlag);
    }

    /// <summary>
    /// 读取一键两平是否启用同向挂单搓单逻辑
    /// </summary>
    /// <returns>是否启用同向挂单搓单</returns>
    private static bool ShouldAutoCancelSameSideOrder()
    {
        // When no ITradeSettingsAccessor is registered, or its value is null, this falls back to
        // true, so auto-cancel is on by default.
        return ServiceLocator.TryGetService<ITradeSettingsAccessor>()?.AutoCancelSameSideOrder ?? true;
    }

    /// <summary>
    /// 获取一键两平下单参数（完整实现）
    /// </summary>
    /// <param name="account">账户</param>
    /// <param name="code">合约信息</param>
    /// <param name="volume">手数</param>
    /// <param name="price">价格</param>
    /// <param name="tradeButtonType">交易按钮类型（按钮类型）</param>
    /// <param name="isAutoCancelOrder">是否需要自动搓单（需要）</param>
    /// <param name="hedgeFlag">投保标志</param>
    /// <returns>下单参数列表</returns>
    public async Task<List<SendOrderArg>> GetTwoKeySendOrderAgrs(BrokerAccount account, ICodeF code, int volume, double price, TradeButtonType tradeButtonType, bool isAutoCancelOrder, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
    {
        // 获取该合约的挂单列表
        List<OrderInfo>? listToChangeOrders;
        // For HKEX, pending orders are matched on symbol alone. Elsewhere they must also carry the
        // requested hedge flag, mirroring the filter in GetTwokeyArgs.
        if (code.Exchange == Exchange_F.HKEX)
            listToChangeOrders = DataCenterManger.OrderCenter.GetOpenOrderInfos(account).Where(r => r.Symbol == code.InstrumentId).ToList();
        else
            listToChangeOrders = DataCenterManger.OrderCenter.GetOpenOrderInfos(account).Where(r => r.Symbol == code.InstrumentId && r.HedgeFlag == hedgeFlag).ToList();

        // 买窗处理买单，卖窗处理卖单
        OrderSide orderSide = tradeButtonType == TradeButtonType.Buy ? OrderSide.Buy : OrderSide.Sell;
        // Same-side pending orders of every offset. This list is used only to turn the cancel IDs
        // chosen by GetTwokeyArgs back into OrderInfo objects for CancelAllAsync.
        List<OrderInfo>? LstOpenOrder = listToChangeOrders?.Where(r => r.OrderSide == orderSide).ToList();

        // These start empty so that, if GetTwokeyArgs throws, the merge after the catch still runs
        // on an empty list.
        List<SendOrderArg> orderArgs = new();
        List<TwoKeyTradeArgs> listNewOrderParams = new();
        List<string> listOrderID = new();
        try
        {
            // 计算平仓/开仓参数和需要撤销的订单ID列表
            orderArgs = GetTwokeyArgs(account, code, price, volume, tradeButtonType, isAutoCancelOrder, ref listNewOrderParams, ref listOrderID, hedgeFlag);
            // 撤销同方向的挂单（全部撤单）
            if (listOrderID.Count > 0)
            {
                // Only IDs still present among the current pending orders are cancelled. An ID
                // that is no longer open is dropped from the batch.
                List<OrderInfo>? listAllOrder = LstOpenOrder?.Where(r => listOrderID.Contains(r.OrderID)).ToList();
                if (listAllOrder != null && listAllOrder.Count > 0)
                {
                    List<string> orderList;
                    lock (_lock)
                    {
                        // Every order's ID from the batch is recorded, so the handler matches the
                        // cancellation event for each of them. orderList is the same
                        // instance the handler removes from, which is why both sides touch it only
                        // under _lock.
                        if (!_cancelOrderDic.TryGetValue(account, out orderList!))
                        {
                            // 如果当前账户不在键中，则添加该账户和订单ID
                            orderList = listAllOrder.Select(r => r.OrderID).ToList();
                            // The new list instance is stored as is, so later calls for this
                            // account append to it and the handler removes from it.
                            _cancelOrderDic.Add(account, orderList);
                        }
                        else
                        {
                            orderList.AddRange(listAllOrder.Select(r => r.OrderID));
                        }
                    }
                    // IDs are recorded before this call so that a canceled event arriving before
                    // the call returns still finds its ID. ConfigureAwait(false) lets the rest of
                    // the method continue off the captured context.
                    var twoKeyTradeRes = await CancelOrderManager.Instance.CancelAllAsync(listAllOrder).ConfigureAwait(false);
                    // 如果撤单成功，等待撤单回调
                    if (!twoKeyTradeRes.IsError)
                    {
                        LogHelper.Trade.LogInfo("Twokey begin wait for semaphoreSlim");
                        // On success the method waits here on the shared orderList. The position
                        // read below happens only after this wait returns. If the cancel reports
                        // an error, the method goes on without waiting.
                        await CancelOrderManager.Instance.WaitCancelOrdersCallBack(account, orderList);
                        LogHelper.Trade.LogInfo("Twokey end wait for semaphoreSlim");
                    }
                }
            }

            // 如果有新订单参数列表，进行平仓处理
            if (listNewOrderParams.Count > 0)
            {
                // A Buy button closes Short holdings and a Sell button closes Long holdings,
                // matching posSide in GetTwokeyArgs.
                PosSide posSide = tradeButtonType == TradeButtonType.Buy ? PosSide.Short : PosSide.Long;

                // 获取单一持仓信息
                PositionInfo? position = GetSinglePosition(account, code, posSide, hedgeFlag);

                // 判断是否优先平今
                bool shouldPreferCloseToday = TradeHelper.ShouldPreferCloseToday(code);

                // 非港交所合约按投保标志筛选
                bool isSpeculationHedgeFlag = code.Exchange != Exchange_F.HKEX;

                // 计算当前已拼装的平仓订单总量（区分平今/平昨）

                int totalTodayClose = orderArgs
                    .Where(order => order.Offset == Offset.CloseToday && (!isSpeculationHedgeFlag || order.HedgeFlag == hedgeFlag)) // 筛选平今订单
                    .Sum(order => order.Quantity);

                // Together with totalTodayClose, these totals give three counters:
                // availablePosition, remainingPriorityPosition (today's holdings left) and
                // remainingOtherPosition (older holdings left). Example: Position 10, Frozen 0,
                // TodayEnablePosition 6, with CloseToday 2 and Close 1 already in orderArgs, gives
                // available 10-0-1-2 = 7, today left 6-2 = 4, older left 7-4 = 3. With no
                // position, all three are 0.
                int totalYesterdayClose = orderArgs
                    .Where(order => order.Offset == Offset.Close && (!isSpeculationHedgeFlag || order.HedgeFlag == hedgeFlag)) // 筛选平昨订单
                    .Sum(order => order.Quantity);

                // 持仓统计（兼容持仓为null的情况）

                // 可用仓位 = 总持仓 - 冻结 - 已拼单平今 - 已拼单平昨
                int availablePosition = position != null
                    ? position.Position - position.Frozen - totalYesterdayClose - totalTodayClose
                    : 0;

                // 剩余今仓数量 = 可平今仓 - 已拼单平今
                int remainingPriorityPosition = position != null
                    ? position.TodayEnablePosition - totalTodayClose
                    : 0;

                // 剩余昨仓数量 = 可用仓位 - 剩余今仓
                int remainingOtherPosition = position != null
                    ? availablePosition - remainingPriorityPosition
                    : 0;

                // 顺序处理每个新订单参数

                foreach (var closeParam in listNewOrderParams)
                {
                    // 平仓订单
                    if (closeParam.Offset == Offset.Close || closeParam.Offset == Offset.CloseToday)
                    {
                        // 调用平仓方法
                        List<SendOrderArg>? closeOrders = TradeHelper.Instance.CloseOrderArgs(position, closeParam.Volume, closeParam.Price);
                        // A close parameter whose CloseOrderArgs result is null or empty adds
                        // nothing for that parameter.
                        if (closeOrders != null && closeOrders.Count > 0)
                        {

                            // Only these two exchanges get the today/older split below. For other
                            // exchanges, the orders from CloseOrderArgs are added unchanged.
                            if (position!.Exchange == Exchange_F.CFFEX || position .Exchange == Exchange_F.SHFE)
                            {
                                // 处理每个平仓订单，按优先顺序分配

                                foreach (var closeOrder in closeOrders)
                                {
                                    // 记录当前可用仓位（用于判断是否首次使用该类型仓位）
                                    int oldPriorityPosition = remainingPriorityPosition;
                                    // The values before this order's deduction tell whether the
                                    // holding had any volume left. That decides whether to split
                                    // the order or switch it to the other holding type.
                                    int oldOtherPosition = remainingOtherPosition;

                                    // 更新对应类型的剩余仓位

                                    if (closeOrder.Offset == Offset.CloseToday)
                                    {
                                        // The counter matching this order's own offset is reduced
                                        // first. A counter that drops to 0 or below means this
                                        // order used up that holding.
                                        remainingPriorityPosition -= closeOrder.Quantity;
                                    }
                                    else
                                    {
                                        // This branch covers every offset that is not CloseToday,
                                        // including Close.
                                        remainingOtherPosition -= closeOrder.Quantity;
                                    }

                                    // 场景1：优先平今仓

                                    if (shouldPreferCloseToday && closeOrder.Offset == Offset.CloseToday)
                                    {
                                        // 今仓够平，直接下达平今订单
                                        if (remainingPriorityPosition > 0)
                                        {
                                            // Today's holdings still cover the order with some
                                            // left over, so it is sent unchanged as CloseToday.
                                            orderArgs.Add(closeOrder);
                                        }
                                        // 今仓不够平，需拆分订单
                                        else if (remainingPriorityPosition <= 0 && oldPriorityPosition > 0)
                                        {
                                            // 先平今：用剩余的今仓数量下达平今订单
                                            var todayCloseOrder = GetNewSendOrderArg(closeOrder, Offset.CloseToday, oldPriorityPosition);
                                            // Split example: today left 4 and a CloseToday order
                                            // of 5 makes the counter -1. That gives CloseToday 4
                                            // here, plus Close 1 from the step below. The counter
                                            // for older holdings is not reduced by that 1.
                                            orderArgs.Add(todayCloseOrder);

                                            // 剩余未平今的数量，下达平昨订单
                                            if (remainingPriorityPosition < 0)
                                            {
                                                // Added only when the counter went negative. If the
                                                // order used today's holdings exactly (counter 0),
                                                // the single CloseToday order above is enough.
                                                var yesterdayCloseOrder = GetNewSendOrderArg(closeOrder, Offset.Close, closeOrder.Quantity - oldPriorityPosition);
                                                orderArgs.Add(yesterdayCloseOrder);
                                            }
                                        }
                                        // 今仓已用完，使用昨仓平仓
                                        else if (remainingOtherPosition > 0 && remainingOtherPosition - closeOrder.Quantity >= 0)
                                        {
                                            // Today's holdings were already empty before this
                                            // order, so the whole quantity is sent as Close,
                                            // provided older holdings cover it in full.
                                            var yesterdayCloseOrder = GetNewSendOrderArg(closeOrder, Offset.Close, closeOrder.Quantity);
                                            orderArgs.Add(yesterdayCloseOrder);
                                            remainingOtherPosition -= closeOrder.Quantity;
                                        }
                                        // Neither holding covers it: the close goes as it is.
                                        else
                                        {
                                            // The order keeps its CloseToday offset and full
                                            // quantity, whatever the counters say.
                                            orderArgs.Add(closeOrder);
                                        }
                                    }
                                    // 场景2：优先平昨仓
                                    else if (!shouldPreferCloseToday && closeOrder.Offset == Offset.Close)
                                    {
                                        // 先平老仓：老仓够平
                                        if (remainingOtherPosition > 0)
                                        {
                                            // Mirror of scenario 1 for older holdings: they still
                                            // cover the order, so it goes out unchanged as Close.
                                            orderArgs.Add(closeOrder);
                                        }
                                        // 老仓不够平，先平完老仓，剩余平今
                                        else if (remainingOtherPosition <= 0 && oldOtherPosition > 0)
                                        {
                                            // 先平老：用剩余的老仓数量下达平老订单
                                            var oldCloseOrder = GetNewSendOrderArg(closeOrder, Offset.Close, oldOtherPosition);
                                            // Example: older left 3 and a Close order of 5 makes
                                            // the counter -2. That gives Close 3 here, plus
                                            // CloseToday 2 from the next step.
                                            orderArgs.Add(oldCloseOrder);

                                            // 剩余未平老的数量，下达平今订单
                                            if (remainingOtherPosition < 0)
                                            {
                                                // Only the part beyond the older holdings becomes
                                                // CloseToday. The today counter is not reduced here.
                                                var todayCloseOrder = GetNewSendOrderArg(closeOrder, Offset.CloseToday, closeOrder.Quantity - oldOtherPosition);
                                                orderArgs.Add(todayCloseOrder);
                                            }
                                        }
                                        // 老仓已用完，使用今仓平仓
                                        else if (remainingPriorityPosition > 0 && remainingPriorityPosition - closeOrder.Quantity >= 0)
                                        {
                                            // Older holdings were already empty before this order,
                                            // so the full quantity switches to CloseToday when
                                            // today's holdings cover it.
                                            var todayCloseOrder = GetNewSendOrderArg(closeOrder, Offset.CloseToday, closeOrder.Quantity);
                                            orderArgs.Add(todayCloseOrder);
                                            remainingPriorityPosition -= closeOrder.Quantity;
                                        }
                                        // Neither holding covers it: the close goes as it is.
                                        else
                                        {
                                            // The order keeps its Close offset and full quantity.
                                            orderArgs.Add(closeOrder);
                                        }
                                    }
                                    // 平仓订单类型和优先顺序不匹配时，直接添加订单
                                    else
                                    {
                                        // Orders whose offset does not match the preferred type
                                        // are kept as is. Their quantity was still deducted from
                                        // the counters above.
                                        orderArgs.Add(closeOrder);
                                    }
                                }
                                // Moves on to the next close parameter, because this exchange's
                                // orders were already added one by one in the loop.
                                continue; // 跳过后续的AddRange，避免重复添加订单
                            }
                            // 非平今/平昨区分的交易所，直接添加平仓订单
                            else
                            {
                                // No counters are updated on this path, so each close parameter is
                                // turned into orders without regard to earlier ones.
                                orderArgs.AddRange(closeOrders);
                            }
                        }
                    }
                    else if (closeParam.Offset == Offset.Open)
                    {
                        // 处理开仓订单
                        var newOrderArg = new SendOrderArg
                        {
                            Exchange = code.Exchange,
                            Symbol = code.InstrumentId,
                            Price = closeParam.Price,
                            OrderType = OrderType.Limit, // 默认使用限价单
                            Offset = closeParam.Offset,
                            Quantity = closeParam.Volume,
                            OrderSide = orderSide,
                            HedgeFlag = hedgeFlag
                        };
                        // A re-placed open order keeps the offset and volume of the cancelled
                        // order but uses the new price, with the side taken from the button.
                        orderArgs.Add(newOrderArg);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The failure is reported, and the method still returns the merged orderArgs built so
            // far, which may be partial.
            APMException.AddTradeExceptionAndLocal(ex, $"TwoKeyTradeOperate.GetTwoKeySendOrderAgrs", ex.ToString() ?? "");
        }

        // 合并orderArgs中相同offset和price的SendOrderArg，累加quantity
        List<SendOrderArg> args = new List<SendOrderArg>();
        // Merges on Offset and Price only. The first argument of each pair stays in the list, in
        // first-seen order, and its Quantity is increased. Example: Close@100 x2 followed by
        // Close@100 x3 becomes one Close@100 x5.
        foreach (var sendOrderArg in orderArgs)
        {
            // The match ignores OrderSide and HedgeFlag, so two arguments that differ only in
            // those fields are combined.
            var match = args.FirstOrDefault(r => r.Offset == sendOrderArg.Offset && r.Price == sendOrderArg.Price);
            if (match != null)
            {
                // This changes the Quantity on the SendOrderArg object taken from orderArgs, not
                // on a copy.
                match.Quantity += sendOrderArg.Quantity;
            }
            else
            {
                args.Add(sendOrderArg);
            }
        }
        // An empty list means nothing is to be sent. That happens when volume was 0 or less with
        // no pending orders, or when an exception occurred before any argument was built.
        return args;
    }

    /// <summary>
    /// 获取单一持仓信息（合并多个持仓）
    /// </summary>
    /// <param name="account">账户</param>
    /// <param name="code">合约信息</param>
    /// <param name="posSide">持仓方向（买窗→卖持仓，卖窗→买持仓）</param>
    /// <param name="hedgeFlag">投保标志</param>
    /// <returns>合并后的持仓信息</returns>
    private static PositionInfo? GetSinglePosition(BrokerAccount account, ICodeF code, PosSide posSide, HedgeFlag hedgeFlag)
    {
        // 查询所有匹配条件的持仓
        List<PositionInfo>? listPosition = null;
        // For HKEX, positions are matched on symbol and side only. Elsewhere the hedge flag must
        // match as well.
        if (code.Exchange == Exchange_F.HKEX)
            listPosition = DataCenterManger.PositionCenter.Get(account).Where(r => r.Symbol == code.InstrumentId && r.PosSide == posSide).ToList();
        else
            listPosition = DataCenterManger.PositionCenter.Get(account).Where(r => r.Symbol == code.InstrumentId &&
                r.HedgeFlag == hedgeFlag && r.PosSide == posSide).ToList();

        // The first entry with the requested hedge flag is chosen. For HKEX, a list that has
        // positions only with other flags returns null.
        PositionInfo? tempPosition = listPosition?.FirstOrDefault(r => r.HedgeFlag == hedgeFlag);
        if (tempPosition != null && listPosition != null)
        {
            // The sums over every matched entry, including other-flag HKEX entries, are written
            // into the chosen entry's own fields. Example: two entries of 3 and 4 give Position 7
            // on the first.
            tempPosition.Position = listPosition.Sum(o => o.Position);
            tempPosition.Frozen = listPosition.Sum(o => o.Frozen);
            tempPosition.TodayEnablePosition = listPosition.Sum(o => o.TodayEnablePosition);
            tempPosition.TodayPositon = listPosition.Sum(o => o.TodayPositon);
        }

        // Null when nothing matched, which callers treat as having no position to close.
        return tempPosition;
    }

    /// <summary>
    /// 计算一键两平的平仓/开仓参数和需要撤销的订单ID列表
    /// </summary>
    /// <param name="account">账户</param>
    /// <param name="code">合约信息</param>
    /// <param name="price">价格</param>
    /// <param name="volume">手数</param>
    /// <param name="tradeButtonType">交易按钮类型（买/卖）</param>
    /// <param name="isAutoCancelOrder">是否需要自动搓单</param>
    /// <param name="listNewOrderParams">新订单参数列表（输出参数）</param>
    /// <param name="listOrderID">需要撤销的订单ID列表（输出参数）</param>
    /// <param name="hedgeFlag">投保标志</param>
    /// <returns>下单参数列表</returns>
    private static List<SendOrderArg> GetTwokeyArgs(BrokerAccount account, ICodeF code, double price, int volume,
        TradeButtonType tradeButtonType, bool isAutoCancelOrder,
        ref List<TwoKeyTradeArgs> listNewOrderParams, ref List<string> listOrderID, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
    {
        // 获取该合约的挂单列表

        List<OrderInfo>? listToChangeOrders;
        // Same open-order filter as in the main method, so both select the same set of pending
        // orders.
        if (code.Exchange == Exchange_F.HKEX)
        {
            listToChangeOrders = DataCenterManger.OrderCenter.GetOpenOrderInfos(account).Where(r => r.Symbol == code.InstrumentId).ToList();
        }
        else
        {
            listToChangeOrders = DataCenterManger.OrderCenter.GetOpenOrderInfos(account).Where(r => r.Symbol == code.InstrumentId &&
                            r.HedgeFlag == hedgeFlag).ToList();
        }


        // 买窗处理买单，卖窗处理卖单
        OrderSide orderSide = tradeButtonType == TradeButtonType.Buy ? OrderSide.Buy : OrderSide.Sell;
        // The button determines both sides: a Buy button acts on buy orders and closes short
        // holdings; a Sell button acts on sell orders and closes long holdings.
        PosSide posSide = tradeButtonType == TradeButtonType.Buy ? PosSide.Short : PosSide.Long;

        // Pending orders are grouped by offset so they can be cancelled in a fixed order: close
        // groups first, then open orders.
        List<OrderInfo>? LstOpenOrder = listToChangeOrders?.Where(r => r.Offset == Offset.Open && r.OrderSide == orderSide).ToList();
        List<OrderInfo>? LstCloseOrder = listToChangeOrders?.Where(r => r.Offset == Offset.Close && r.OrderSide == orderSide).ToList();
        List<OrderInfo>? LstCloseTodayOrder = listToChangeOrders?.Where(r => r.Offset == Offset.CloseToday && r.OrderSide == orderSide).ToList();

        // 获取单一持仓信息
        PositionInfo? position = GetSinglePosition(account, code, posSide, hedgeFlag);

        // 初始化返回的SendOrderArg列表和TwoKeyTradeArgs列表

        List<SendOrderArg> listSendOrderArgs = new();
        // Holds the close-type pending orders in their cancel order. Open orders are kept in
        // twoKeyArgsOpen, so they are consumed only after every close order.
        List<TwoKeyTradeArgs> twoKeyArgs = new();
        List<TwoKeyTradeArgs> twoKeyArgsOpen = new();
        // 创建SendOrderArg对象，表示新订单的参数
        SendOrderArg newOrderArg = new SendOrderArg
        {
            Exchange = code.Exchange,
            Symbol = code.InstrumentId,
            Price = price,
            OrderType = OrderType.Limit, // 限价
            HedgeFlag = hedgeFlag
        };

        // Within each group, a Buy button takes the highest-priced orders first and a Sell button
        // the lowest-priced, with earlier order time breaking ties.
        List<TwoKeyTradeArgs> closeTwoKeyArgs = TransferOrderParams(LstCloseOrder);
        if (closeTwoKeyArgs.Count > 0)
        {
            // 平昨订单：根据价格排序
            var closeOrderParamsOrdered = tradeButtonType == TradeButtonType.Buy
                ? closeTwoKeyArgs.OrderByDescending(r => r.Price).ThenBy(r => r.OrderTime).ToList() // 买窗：价格降序
                : closeTwoKeyArgs.OrderBy(r => r.Price).ThenBy(r => r.OrderTime).ToList(); // 卖窗：价格升序
            // Close orders go in first here, so when today's holdings are not preferred,
            // CloseToday orders are appended after them.
            twoKeyArgs.AddRange(closeOrderParamsOrdered);
        }

        // When ShouldPreferCloseToday holds, CloseToday orders are inserted ahead of Close orders,
        // so they are cancelled and re-placed first.
        List<TwoKeyTradeArgs> todayTwoKeyArgs = TransferOrderParams(LstCloseTodayOrder);
        if (todayTwoKeyArgs.Count > 0)
        {
            // 平今订单：根据价格排序
            var todayOrderParamsOrdered = tradeButtonType == TradeButtonType.Buy
                ? todayTwoKeyArgs.OrderByDescending(r => r.Price).ThenBy(r => r.OrderTime).ToList()
                : todayTwoKeyArgs.OrderBy(r => r.Price).ThenBy(r => r.OrderTime).ToList();
            // 根据是否优先平今决定平今/平昨的顺序
            if (TradeHelper.ShouldPreferCloseToday(code))
            {
                // 优先平今时，平今订单放在最前
                twoKeyArgs.InsertRange(0, todayOrderParamsOrdered);
            }
            else
            {
                // 优先平昨时，平今订单放在平昨订单之后
                twoKeyArgs.AddRange(todayOrderParamsOrdered);
            }
        }

        // Open orders are ordered the same way, but scanned only after every close order.
        List<TwoKeyTradeArgs> openTwoKeyArgs = TransferOrderParams(LstOpenOrder);
        if (openTwoKeyArgs.Count > 0)
        {
            var openOrderParamsOrdered = tradeButtonType == TradeButtonType.Buy
                ? openTwoKeyArgs.OrderByDescending(r => r.Price).ThenBy(r => r.OrderTime).ToList() // 买窗：价格降序
                : openTwoKeyArgs.OrderBy(r => r.Price).ThenBy(r => r.OrderTime).ToList(); // 卖窗：价格升序
            twoKeyArgsOpen.AddRange(openOrderParamsOrdered);
        }

        // 优先使用持仓平仓
        if (position != null && volume > 0)
        {
            // 不区分今昨仓，计算出可以平仓的数量，今昨仓由平仓方法分配
            int availablePosition = position.Position - position.Frozen;
            // A position that is frozen in full (available 0 or less) leaves volume unchanged, and
            // every lot then goes through cancellation or a new open order.
            if (availablePosition > 0)
            {
                // Example: volume 5 with Position 3 and Frozen 1 gives available 2. Volume becomes
                // 3 and close arguments for 2 are kept. With volume 2 instead, volume becomes 0
                // and only close arguments for 2 are returned.
                int tempVolume = volume;
                volume -= availablePosition;
                if (volume <= 0)
                {
                    // 可平持仓足够，直接返回平仓参数
                    return TradeHelper.Instance.CloseOrderArgs(position, tempVolume, price);
                }
                else
                {
                    // 先添加可平持仓的平仓参数
                    listSendOrderArgs = TradeHelper.Instance.CloseOrderArgs(position, availablePosition, price);
                }
            }
        }

        // 检查是否需要自动撤单（撤销挂单）
        if (isAutoCancelOrder)
        {
            // When the close-type pending orders absorb all remaining volume, the method returns
            // at once: no open orders are cancelled and no new open is added.
            if (RemoveTwoKeyOpenQuantity(twoKeyArgs, price, ref volume, ref listNewOrderParams, ref listOrderID))
            {
                return listSendOrderArgs;
            }
            // Open orders are used only for volume that the close orders left over.
            if (RemoveTwoKeyOpenQuantity(twoKeyArgsOpen, price, ref volume, ref listNewOrderParams, ref listOrderID))
            {
                return listSendOrderArgs;
            }
        }

        // 如果还有剩余量，添加开仓参数
        if (volume > 0)
        {
            // Reaching here means the pending orders could not absorb everything, or auto-cancel
            // is off. The leftover becomes one limit open at the requested price.
            newOrderArg.Offset = Offset.Open;
            newOrderArg.Quantity = volume;
            newOrderArg.OrderSide = orderSide;
            newOrderArg.HedgeFlag = hedgeFlag;
            listSendOrderArgs.Add(newOrderArg);
        }

        // When a caller has pending orders to cancel, the returned list holds only the position
        // closes and any open. The re-placed volumes come back separately through
        // listNewOrderParams.
        return listSendOrderArgs;
    }

    /// <summary>
    /// 撤销两边挂单、计算新的开仓平仓参数
    /// </summary>
    /// <param name="twoKeyArgList">两平参数列表</param>
    /// <param name="price">价格</param>
    /// <param name="volume">剩余手数</param>
    /// <param name="listNewOrderParams">新订单参数列表</param>
    /// <param name="listOrderID">需要撤销的订单ID列表</param>
    /// <returns></returns>
    private static bool RemoveTwoKeyOpenQuantity(List<TwoKeyTradeArgs> twoKeyArgList,
double price,
        ref int volume, ref List<TwoKeyTradeArgs> listNewOrderParams, ref List<string> listOrderID)
    {
        // Consumes the remaining volume from pending orders in list order, adding each used order
        // to the cancel list and a matching new parameter at the new price.
        foreach (var param in twoKeyArgList)
        {
            if (volume <= 0)
            {
                break;
            }
            // The order ID is recorded before its volume is compared, so an order that is only
            // partly needed is still cancelled in full.
            listOrderID.Add(param.OrderID);
            int paramVolume = param.Volume;
            // Example: remaining 3 against a pending 5 cancels all 5 but places 3 again, then
            // returns true. If the pending quantity equals the remaining volume, the else branch
            // runs and volume reaches 0.
            if (paramVolume > volume)
            {
                // No OrderID is set, because this parameter describes a new order rather than an
                // existing one.
                TwoKeyTradeArgs newOrderParams = new TwoKeyTradeArgs { Price = price, Volume = volume, Offset = param.Offset, HedgeFlag = param.HedgeFlag };
                listNewOrderParams.Add(newOrderParams);
                return true;
            }
            else
            {
                // The whole unfilled volume is placed again at the new price, and the scan moves
                // on to the next order.
                TwoKeyTradeArgs newOrderParams = new TwoKeyTradeArgs { Price = price, Volume = paramVolume, Offset = param.Offset, HedgeFlag = param.HedgeFlag };
                listNewOrderParams.Add(newOrderParams);
                volume -= paramVolume;
            }
        }
        // False means the list ran out or volume reached 0 exactly, so the caller may still scan
        // open orders or add an open order.
        return false;
    }

    /// <summary>
    /// 转换订单为两平参数
    /// </summary>
    /// <param name="orderInfos">订单信息</param>
    /// <returns>两平参数列表</returns>
    private static List<TwoKeyTradeArgs> TransferOrderParams(List<OrderInfo>? orderInfos)
    {
        // A null or empty input gives an empty list rather than null, so callers can check Count
        // directly.
        List<TwoKeyTradeArgs> twoKeyArgs = new();
        if (orderInfos == null || orderInfos.Count == 0)
        {
            return twoKeyArgs;
        }
        foreach (OrderInfo orderInfo in orderInfos)
        {
            string orderID = orderInfo.OrderID;
            double price = orderInfo.Price;
            // Only the unfilled part counts. Example: Quantity 10 with 4 filled gives Volume 6.
            int volume = orderInfo.Quantity - orderInfo.Filled;
            Offset offset = orderInfo.Offset;
            DateTime orderTime = orderInfo.OrderTime;
            HedgeFlag hedgeFlag = orderInfo.HedgeFlag;
            // 创建TwoKeyTradeArgs对象，表示新的订单参数
            TwoKeyTradeArgs newOrderParams = new TwoKeyTradeArgs
            {
                OrderID = orderID,
                Price = price,
                Volume = volume,
                Offset = offset,
                OrderTime = orderTime,
                HedgeFlag = hedgeFlag
            };
            // 将新的订单参数添加到列表中
            twoKeyArgs.Add(newOrderParams);
        }
        return twoKeyArgs;
    }

    /// <summary>
    /// 构造新的SendOrderArg对象
    /// </summary>
    /// <param name="oldArg">原始 SendOrderArg 对象</param>
    /// <param name="newOffset">新的 Offset 值</param>
    /// <param name="newQuantity">新的 Quantity 值</param>
    /// <returns>新的 SendOrderArg 对象</returns>
    private static SendOrderArg GetNewSendOrderArg(SendOrderArg oldArg, Offset newOffset, int newQuantity)
    {
        // A new object is returned, so split orders do not change the closeOrder they were derived
        // from. Every field except Offset and Quantity is copied from oldArg.
        return new SendOrderArg
        {
            Exchange = oldArg.Exchange,
            Symbol = oldArg.Symbol,
            Price = oldArg.Price,
            OrderType = oldArg.OrderType,
            Offset = newOffset,
            Quantity = newQuantity,
            OrderSide = oldArg.OrderSide,
            HedgeFlag = oldArg.HedgeFlag
        };
    }
}
