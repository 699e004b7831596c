/*
 * Price and direction rules for stops placed from a position. ResolveSide gives the closing side.
 * The two trigger price helpers compute a raw price from the average open price, then snap it with
 * AlignToPriceStep using that side, so sell-side closes round up and buy-side closes round down.
 * IsTriggerPriceReached and IsAlignedToPriceStep are independent checks that share no state.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 持仓视角止损止盈单的方向、开平与触发价规则，纯逻辑。
/// </summary>
public static class StopOrderPositionRules
{
    /// <summary>
    /// Applied to price divided by step, so it is a fraction of one step rather than of one price
    /// unit.
    /// </summary>
    private const double PriceStepTolerance = 1e-6;

    /// <summary>
    /// 报单方向：持多报 <see cref="OrderSide.Sell" />（平多）、持空报 <see cref="OrderSide.Buy" />（平空）。
    /// </summary>
    public static OrderSide ResolveSide(bool isLongPosition) => isLongPosition ? OrderSide.Sell : OrderSide.Buy;

    /// <summary>
    /// 平仓开平：中金所/郑商所的非仿真账户在未选平今优先时报平今，其余报平仓。
    /// </summary>
    public static Offset ResolveOffset(Exchange_F exchange, bool isSimulationAccount, bool closeTodayPriority)
    {
        bool exchangeRequiresCloseToday = exchange == Exchange_F.CFFEX || exchange == Exchange_F.CZCE;
        // Example: CZCE on a non-simulation account with closeTodayPriority false gives
        // CloseToday. Setting the flag to true, or using any other exchange, gives Close.
        return exchangeRequiresCloseToday && !isSimulationAccount && !closeTodayPriority ? Offset.CloseToday : Offset.Close;
    }

    /// <summary>
    /// 保本触发价 = 持仓均价 ± 止盈点差（持多取 +，持空取 −），再按报单方向对齐到最小变动价。
    /// </summary>
    public static double ResolveBreakEvenTrigger(double openAvgPrice, double profitGap, bool isLongPosition, double priceStep)
    {
        double rawTrigger = isLongPosition ? openAvgPrice + profitGap : openAvgPrice - profitGap;
        return AlignToPriceStep(rawTrigger, priceStep, ResolveSide(isLongPosition));
    }

    /// <summary>
    /// 止损止盈默认触发价 = 持仓均价 ± 默认档位，方向：止盈 = 沿盈利方向（持多取 +，持空取 −），止损反之。
    /// </summary>
    public static double ResolveDefaultTriggerPrice(bool isStopProfit, double openAvgPrice, double priceStep, int point, bool isLongPosition)
    {
        bool profitUp = isStopProfit ? isLongPosition : !isLongPosition;
        // Example: a long stop loss with average 3500, step 0.2 and point 5 gives 3500 - 1.0 =
        // 3499.
        double delta = (profitUp ? 1 : -1) * priceStep * point;
        return AlignToPriceStep(openAvgPrice + delta, priceStep, ResolveSide(isLongPosition));
    }

    /// <summary>
    /// 判断最新价是否已到达触发价：持多止损/持空止盈在最新价不高于触发价时到达，持多止盈/持空止损在最新价不低于触发价时到达。
    /// </summary>
    public static bool IsTriggerPriceReached(StopType stopType, double triggerPrice, double lastPrice, bool isLongPosition)
    {
        if (stopType != StopType.StopLoss && stopType != StopType.StopProfit)
        {
            return false;
        }
        if (!IsUsablePrice(triggerPrice) || !IsUsablePrice(lastPrice))
        {
            return false;
        }
        // Long take-profit and short stop-loss are reached once the price rises to the trigger;
        // the other two are reached once it falls to it.
        bool triggerIsLowerBound = isLongPosition == (stopType == StopType.StopProfit);
        return triggerIsLowerBound ? triggerPrice <= lastPrice : triggerPrice >= lastPrice;
    }

    /// <summary>
    /// 将价格按 <paramref name="priceStep"/> 整档归一，方向按报单 <paramref name="side"/> 决定：买报取低侧档位，卖报取高侧档位。
    /// 已是合法最小变动价的价格原样返回。
    /// 用十进制运算规避浮点取模误差。
    /// </summary>
    public static double AlignToPriceStep(double price, double priceStep, OrderSide side)
    {
        if (priceStep <= 0)
        {
            return price;
        }
        decimal priceDecimal = (decimal)price;
        decimal stepDecimal = (decimal)priceStep;
        // Example: 3500.3 with step 0.2 leaves remainder 0.1. The lower step is 3500.2, so a sell
        // gives 3500.4 and a buy gives 3500.2.
        decimal remainder = priceDecimal % stepDecimal;
        if (remainder == 0)
        {
            return price;
        }
        decimal lowerBound = stepDecimal * (int)(price / priceStep);
        decimal aligned = side == OrderSide.Sell ? lowerBound + stepDecimal : lowerBound;
        return (double)aligned;
    }

    /// <summary>
    /// 判断价格是否为合法最小变动价（容差 1e-6）。
    /// </summary>
    public static bool IsAlignedToPriceStep(double price, double priceStep)
    {
        if (priceStep <= 0)
        {
            return true;
        }
        // Example: 3500.3 / 0.2 = 17501.5 is half a step off, so the result is false; 3500.4 gives
        // 17502 and true.
        return Math.Abs(price / priceStep - Math.Round(price / priceStep)) < PriceStepTolerance;
    }

    private static bool IsUsablePrice(double price)
    {
        return price > 0 && !double.IsNaN(price) && !double.IsInfinity(price);
    }
}
