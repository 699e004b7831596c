/*
 * Maps a StopOrderInfo to the texts and brush resource keys shown in the stop-order list, and
 * hands status, order-type and expiry formatting to ConditionOrderDisplay. Most methods return an
 * empty string for a null order. Numbers use invariant culture with at most four decimals.
 * GetEstimatedBalanceBrushKey parses the text made by GetEstimatedBalanceText back into a number
 * to choose a colour, so the two must keep the same invariant format.
 */
using System;
using System.Globalization;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Trade.Widgets.ConditionOrderWidget;

namespace GalvaRia.Trade.Widgets.StopOrderWidget;

/// <summary>
/// 止损单列表的纯展示映射，避免视图代码内联一套重复的字符串拼接。
/// 与 ConditionOrderDisplay 共用同一份"类型 + 价格 + 滑价"/"到期日"展示规则。
/// </summary>
internal static class StopOrderDisplay
{
    /// <summary>止损单类型名：止盈/止损/保本；非止损单为空。</summary>
    internal static string GetStopTypeText(StopType stopType) => stopType switch
    {
        StopType.StopProfit => "止盈",
        StopType.StopLoss => "止损",
        StopType.BreakEvent => "保本",
        _ => string.Empty
    };

    /// <summary>当前状态文本。</summary>
    internal static string GetStatusText(StopOrderInfo? order)
        => order is null ? string.Empty : ConditionOrderDisplay.GetStatusText(order.Status);

    /// <summary>触发价：追踪止损在价差大于 0 时以"价差+起始价"展示。</summary>
    internal static string GetTriggerPriceText(StopOrderInfo? order)
    {
        if (order is null)
        {
            return string.Empty;
        }

        // The trailing gap counts as set only when its magnitude exceeds double.Epsilon, so a
        // negative gap also counts, and it is shown by its absolute value.
        var hasTrackGap = Math.Abs(order.DynamicTrackUnit) > double.Epsilon;
        if (order.StopType == StopType.StopLoss && hasTrackGap)
        {
            var gap = "追踪价差" + Math.Abs(order.DynamicTrackUnit).ToString("0.####", CultureInfo.InvariantCulture);
            // Example: a gap of -2.5 and a trigger of 3500 give the gap label followed by
            // 2.5(3500); with a trigger of 0 only the gap part is shown.
            return order.TriggerPrice > 0d
                ? $"{gap}({order.TriggerPrice.ToString("0.####", CultureInfo.InvariantCulture)})"
                : gap;
        }

        // Take-profit, break-even and stop-loss orders without a trailing gap show the raw trigger
        // price, even when it is 0.
        return order.TriggerPrice.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>委托类型：超价/市价等，附带域价或滑价说明。</summary>
    internal static string GetOrderTypeText(StopOrderInfo? order)
        => order is null
            ? string.Empty
            : ConditionOrderDisplay.FormatOrderType(order.OrderType, order.OrderPrice, order.SlidePriceType, order.SlideValue);

    /// <summary>保本点差：仅保本单展示。</summary>
    internal static string GetBreakEvenGapText(StopOrderInfo? order)
    {
        if (order is null || order.StopType != StopType.BreakEvent)
        {
            return string.Empty;
        }

        // Unlike the trailing gap above, the break-even gap keeps its sign.
        return order.DynamicTrackUnit
            .ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>预计平仓盈亏：(触发价 − 最新价) × 手数 × 合约系数；空头取反。</summary>
    internal static string GetEstimatedBalanceText(StopOrderInfo? order, double lastPrice, double tradeCoefficient)
    {
        // Any non-positive trigger, last price or coefficient gives empty text, which the brush
        // method maps to the primary text colour.
        if (order is null || order.TriggerPrice <= 0d || lastPrice <= 0d || tradeCoefficient <= 0d)
        {
            return string.Empty;
        }

        // Example: trigger 3600, last 3500, volume 2 and coefficient 10 give 2000 for a buy order;
        // any other side gives -2000.
        var balance = (order.TriggerPrice - lastPrice) * order.Volume * tradeCoefficient;
        if (order.Side != OrderSide.Buy)
        {
            balance = -balance;
        }

        return balance.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>预计平仓盈亏文本颜色：正盈红、负亏绿。</summary>
    internal static string GetEstimatedBalanceBrushKey(string text)
    {
        // Empty, unparsable or near-zero text falls back to the neutral primary brush.
        if (string.IsNullOrEmpty(text)
            || !double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
            || Math.Abs(value) < double.Epsilon)
        {
            return "Brush.TextPrimary";
        }

        return value > 0d ? "Brush.DataRise" : "Brush.DataFall";
    }

    /// <summary>仓位类型：多头/空头。</summary>
    internal static string GetPositionSideText(StopOrderInfo? order)
    {
        if (order is null)
        {
            return string.Empty;
        }

        return order.Side == OrderSide.Buy ? "多头" : "空头";
    }

    internal static string GetPositionSideBrushKey(StopOrderInfo? order)
    {
        // A null order gets the fall brush, even though its side text is empty.
        return order is not null && order.Side == OrderSide.Buy ? "Brush.DataRise" : "Brush.DataFall";
    }

    /// <summary>到期日：与条件单同一展示规则。</summary>
    internal static string GetExpireDateText(StopOrderInfo? order)
        => ConditionOrderDisplay.FormatExpireDate(order?.ExpireDate);

    /// <summary>最后修改时间。</summary>
    internal static string GetModifyTimeText(StopOrderInfo? order)
        => order?.ModifyTime ?? string.Empty;

    /// <summary>触发时间。</summary>
    internal static string GetTriggerTimeText(StopOrderInfo? order)
        => order?.TriggerTime ?? string.Empty;

    /// <summary>执行结果：仅已触发单展示委托结果。</summary>
    internal static string GetExecuteResultText(StopOrderInfo? order)
    {
        // Only triggered orders report a result; a null order and every other status show nothing.
        if (order is null || order.Status != ConditionStatus.Triggered)
        {
            return string.Empty;
        }

        return order.OrderFailed ? $"委托失败：{order.Message}" : "委托成功";
    }

    internal static string GetExecuteResultBrushKey(StopOrderInfo? order)
    {
        // Status is not checked here: OrderFailed alone selects the fall brush, and a null order
        // gets the rise brush.
        return order is not null && order.OrderFailed ? "Brush.DataFall" : "Brush.DataRise";
    }
}
