/*
 * Computes the values a position stop panel needs from plain inputs: the closing side, the
 * open/close flag, default and break-even trigger prices, and checks for tick alignment and for a
 * reached trigger. The trigger methods derive the closing side from the position direction. They
 * then pass it to AlignToPriceStep, which rounds sells up and buys down to a whole tick.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;


namespace GalvaRia.Interface.Trade
{
    /// <summary>
    /// 持仓止损面板的纯业务规则。
    ///
    /// 所有方法都不访问窗口、账户、菜单状态或交易接口，便于用固定输入验证
    /// 平仓方向、开平标志、价格对齐和触发价可用性。
    /// </summary>
    public static class StopOrderPositionRules
    {
        /// <summary>
        /// This tolerance is in tick units, not price units. It lets IsAlignedToPriceStep absorb
        /// binary rounding; for example, 0.3/0.1 does not give exactly 3 in double.
        /// </summary>
        private const double PriceStepTolerance = 1e-6;

        /// <summary>
        /// 根据持仓方向生成平仓委托方向：多头平仓为卖出，空头平仓为买入。
        /// </summary>
        /// <param name="isLongPosition">true 表示多头持仓，false 表示空头持仓。</param>
        /// <returns>与持仓方向相反的委托方向。</returns>
        public static OrderSide ResolveSide(bool isLongPosition)
            => isLongPosition ? OrderSide.Sell : OrderSide.Buy;

        /// <summary>
        /// 根据交易所、账户性质和上期所平今优先状态生成开平标志。
        /// 上期所实盘账户启用平今优先时使用平今；其他场景保持普通平仓。
        /// </summary>
        /// <param name="exchange">标的所属交易所。</param>
        /// <param name="isSimulationAccount">当前账户是否为模拟账户。</param>
        /// <param name="closeTodayPriority">是否启用平今优先设置。</param>
        /// <returns>本次委托应使用的开平标志。</returns>
        public static Offset ResolveOffset(Exchange_F exchange, bool isSimulationAccount, bool closeTodayPriority)
        {
            // INE is grouped with SHFE here, so both get CloseToday when the account is real and
            // close-today priority is on. SHFE with a simulation account still returns Close.
            var isShfeExchange = exchange == Exchange_F.SHFE || exchange == Exchange_F.INE;
            return isShfeExchange && !isSimulationAccount && closeTodayPriority
                ? Offset.CloseToday
                : Offset.Close;
        }

        /// <summary>
        /// 根据持仓方向计算保本触发价，并按平仓委托方向完成对齐。
        /// 多头向价格上方偏移，空头向价格下方偏移。
        /// </summary>
        /// <param name="openAvgPrice">持仓平均开仓价。</param>
        /// <param name="profitGap">保本加点，允许用户输入负数表示相反方向偏移。</param>
        /// <param name="isLongPosition">true 表示多头持仓，false 表示空头持仓。</param>
        /// <param name="priceStep">当前标的有效最小价位变化量。</param>
        /// <returns>已按触发价方向对齐的保本触发价。</returns>
        public static double ResolveBreakEvenTrigger(double openAvgPrice, double profitGap, bool isLongPosition, double priceStep)
        {
            // Example: for a long with average 3500, gap 2.3 and step 1, the raw price is 3502.3,
            // and Sell alignment raises it to 3503. For a short, the raw price is 3497.7, and Buy
            // alignment lowers it to 3497. A negative gap simply moves the raw price the other
            // way.
            var rawTrigger = isLongPosition
                ? openAvgPrice + profitGap
                : openAvgPrice - profitGap;
            var side = ResolveSide(isLongPosition);
            return AlignToPriceStep(rawTrigger, priceStep, side);
        }

        /// <summary>
        /// 根据止盈/止损类型和持仓方向计算默认触发价，并按方向保持对齐。
        /// 偏移量为最小价位变化量乘以 point。
        /// </summary>
        /// <param name="isStopProfit">true 表示止盈，false 表示止损。</param>
        /// <param name="openAvgPrice">持仓平均开仓价。</param>
        /// <param name="priceStep">当前标的有效最小价位变化量。</param>
        /// <param name="point">偏移的价位数。</param>
        /// <param name="isLongPosition">true 表示多头持仓，false 表示空头持仓。</param>
        /// <returns>默认止盈/止损触发价。</returns>
        public static double ResolveDefaultTriggerPrice(
            bool isStopProfit,
            double openAvgPrice,
            double priceStep,
            int point,
            bool isLongPosition)
        {
            // Take profit on a long and stop loss on a short move the price up; the other two
            // cases move it down. Example: a long stop loss with average 3500, step 0.5 and point
            // 4 gives 3500 - 2 = 3498, which is already on a tick.
            var shouldRaisePrice = isStopProfit ? isLongPosition : !isLongPosition;
            var direction = shouldRaisePrice ? 1.0 : -1.0;
            var offset = direction * priceStep * point;
            return AlignToPriceStep(openAvgPrice + offset, priceStep, ResolveSide(isLongPosition));
        }

        /// <summary>
        /// 判断当前界面最新价是否已经满足普通止盈/止损的触发方向。
        ///
        /// 该判断只在界面侧做便捷校验。
        /// 最新价无效时返回 false，避免在尚未收到行情时生成误导性的“已满足”状态。
        /// </summary>
        /// <param name="stopType">止损类型，仅用于识别普通止盈/止损。</param>
        /// <param name="triggerPrice">客户端准备提交的触发价。</param>
        /// <param name="lastPrice">止损面板当前显示的最新价。</param>
        /// <param name="isLongPosition">true 表示多头持仓，false 表示空头持仓。</param>
        /// <returns>best-effort 界面判断结果；条件单是否生效仍以服务端为准。</returns>
        public static bool IsTriggerPriceReached(StopType stopType, double triggerPrice, double lastPrice, bool isLongPosition)
        {
            // Any stop type other than LOSS or PROFIT is never reported as reached.
            if (stopType is not (StopType.LOSS or StopType.PROFIT))
            {
                return false;
            }

            if (!IsUsablePrice(triggerPrice) || !IsUsablePrice(lastPrice))
            {
                return false;
            }

            var isTakeProfit = stopType == StopType.PROFIT;
            // Long take profit and short stop loss are reached when the price rises to the
            // trigger; the other two are reached when it falls. For example, a long stop loss at
            // 3490 is reached once lastPrice is 3490 or lower.
            return isLongPosition == isTakeProfit
                ? lastPrice >= triggerPrice
                : lastPrice <= triggerPrice;
        }

        /// <summary>
        /// 按委托方向的保守规则将价格对齐到最小价位变化量。
        /// 卖出向上取整，买入向下取整，避免最终委托落在用户授权价格的另一侧。
        /// </summary>
        /// <param name="price">待校验或修正的价格。</param>
        /// <param name="priceStep">当前标的有效最小价位变化量；无效时保持原价格。</param>
        /// <param name="side">委托方向。</param>
        /// <returns>已按委托方向对齐的价格。</returns>
        public static double AlignToPriceStep(double price, double priceStep, OrderSide side)
        {
            if (priceStep <= 0)
            {
                return price;
            }

            // The remainder test uses decimal, so a case like 0.3 with step 0.1 counts as exact
            // even though it does not divide evenly in double. Exact prices are returned
            // unchanged.
            var current = (decimal)price;
            var step = (decimal)priceStep;
            if (current % step == decimal.Zero)
            {
                return price;
            }

            // Example: 3501.3 with step 0.5 gives index 7002.6, which truncates to 7002 for a base
            // of 3501.0. A Sell returns 3501.5 and a Buy returns 3501.0.
            var rawIndex = price / priceStep;
            var baseValue = step * (int)rawIndex;
            var aligned = side == OrderSide.Sell ? baseValue + step : baseValue;
            return (double)aligned;
        }

        /// <summary>
        /// 判断价格是否已经是目标最小价位变化量的整数倍。
        /// 用于界面提交校验：手动输入必须命中有效 tick，不能把非法价格留到交易接口再失败。
        /// </summary>
        /// <param name="price">当前输入价格。</param>
        /// <param name="priceStep">标的最小价位变化量；小于等于 0 时视为无法判断。</param>
        /// <returns>价格已对齐时返回 true。</returns>
        public static bool IsAlignedToPriceStep(double price, double priceStep)
        {
            // A zero or negative step counts as aligned, so validation passes instead of blocking
            // input. For example, 3501.5 with step 0.5 gives index 7003 and returns true, while
            // 3501.3 gives 7002.6 and returns false.
            if (priceStep <= 0)
            {
                return true;
            }

            var rawIndex = price / priceStep;
            return Math.Abs(rawIndex - Math.Round(rawIndex)) < PriceStepTolerance;
        }

        /// <summary>
        /// 过滤非正数、NaN 和无穷大的价格。
        /// </summary>
        /// <param name="price">界面使用的最新价或保本基准价。</param>
        private static bool IsUsablePrice(double price)
            => price > 0 && !double.IsNaN(price) && !double.IsInfinity(price);
    }
}
