/*
 * Turns condition-order data into the display strings and resource keys that a condition-order
 * view shows: status and type labels, trigger conditions, side and offset, order pricing, expiry,
 * execution result and attached stop descriptions. Each method is a stateless mapping, and most
 * accept a null order and return an empty string, so callers can bind them straight to rows. The
 * Get...Text methods read fields off a CondiOrderInfo and pass them to the Format... helpers,
 * which callers can also use directly with raw values.
 */
using System.Text;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Util;

namespace GalvaRia.Trade.Widgets.ConditionOrderWidget;

internal static class ConditionOrderDisplay
{
    /// <summary>
    /// Status values not listed here yield an empty string instead of throwing.
    /// </summary>
    internal static string GetStatusText(ConditionStatus status)
    {
        return status switch
        {
            ConditionStatus.Running => "运行中",
            ConditionStatus.Paused => "已暂停",
            ConditionStatus.Triggered => "已触发",
            ConditionStatus.Canceled => "已取消",
            ConditionStatus.Expired => "已过期",
            ConditionStatus.Error => "错误",
            ConditionStatus.Deleted => "已删除",
            _ => string.Empty
        };
    }

    internal static string GetTypeText(ConditionType type)
    {
        return type switch
        {
            ConditionType.Price => "价格条件单",
            ConditionType.Time => "时间条件单",
            ConditionType.TimePrice => "时间价格条件单",
            ConditionType.TimeOpenTrade => "时间条件单",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Time and time-price conditions show the stored value as is, open-trade conditions are
    /// wrapped by FormatOpenTrade, and pure price conditions give an empty string.
    /// </summary>
    internal static string GetTimeConditionText(CondiOrderInfo? order)
    {
        var condition = order?.Condition;
        if (condition == null)
            return string.Empty;

        return condition.Type switch
        {
            ConditionType.Time or ConditionType.TimePrice => condition.Value ?? string.Empty,
            ConditionType.TimeOpenTrade => FormatOpenTrade(condition.Value),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Price conditions show both bounds, joined by a connector only when the added bound is
    /// present, e.g. (true, "3500") and (false, "3600") give "&gt;=3500", the connector, then
    /// "&lt;=3600". Time-price conditions show only the added bound. A missing parsed condition
    /// falls back to the raw condition text.
    /// </summary>
    internal static string GetPriceConditionText(CondiOrderInfo? order)
    {
        if (order == null)
            return string.Empty;

        var condition = order.Condition;
        if (condition == null)
            return order.RawCondition ?? string.Empty;

        switch (condition.Type)
        {
            case ConditionType.Price:
            {
                var main = FormatCompare(condition.IsGreaterOrEqual, condition.Value);
                var extra = FormatCompare(condition.AddedIsGreaterOrEqual, condition.AddedValue);
                return string.IsNullOrEmpty(extra) ? main : main + "且" + extra;
            }
            case ConditionType.TimePrice:
                return FormatCompare(condition.AddedIsGreaterOrEqual, condition.AddedValue);
            default:
                return string.Empty;
        }
    }

    internal static string GetPriceProtectionText(CondiOrderInfo? order)
    {
        // A missing order, condition or limit shows as "0".
        int? priceLimitUnit = order?.Condition?.PriceLimitUnit;
        return priceLimitUnit.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static string GetSideText(OrderSide side)
    {
        return side.GetEnumDescription();
    }

    internal static string GetOffsetText(CondiOrderInfo? order)
    {
        if (order == null)
            return string.Empty;

        if (order.IsReverse)
            return "反手";

        return order.Offset == Offset.Open ? "开仓" : "平仓";
    }

    internal static string GetOrderTypeText(CondiOrderInfo? order)
    {
        if (order == null)
            return string.Empty;

        return FormatOrderType(order.OrderType, order.OrderPrice, order.SlidePriceType, order.SlideValue);
    }

    /// <summary>
    /// Limit shows the price with up to four decimals. Over-price shows the slide value truncated
    /// toward zero by the int cast, so 2.7 gives 2, or nothing when the slide type is INVALID.
    /// Order types not listed here show the counterparty label.
    /// </summary>
    internal static string FormatOrderType(OrderType orderType, double orderPrice, SlidePriceType slideType, double slideValue)
    {
        return orderType switch
        {
            OrderType.Limit => "指定价：" + orderPrice.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
            OrderType.OverPrice when slideType != SlidePriceType.INVALID => "超价(点位" + ((int)slideValue).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")",
            OrderType.OverPrice => string.Empty,
            OrderType.CounterParty => "对手价",
            OrderType.LineUp => "排队价",
            OrderType.Market => "市价",
            OrderType.Last => "最新价",
            _ => "对手价"
        };
    }

    internal static string GetExpireDateText(CondiOrderInfo? order)
    {
        return FormatExpireDate(order?.ExpireDate);
    }

    internal static string FormatExpireDate(string? expireDate)
    {
        // A null, blank or "0" expiry means no expiry and shows the permanent label; any other
        // value passes through unchanged.
        return string.IsNullOrWhiteSpace(expireDate) || expireDate == "0" ? "永久有效" : expireDate;
    }

    internal static string GetModifyTimeText(CondiOrderInfo? order)
    {
        return order?.ModifyTime ?? string.Empty;
    }

    internal static string GetTriggerTimeText(CondiOrderInfo? order)
    {
        return order?.TriggerTime ?? string.Empty;
    }

    internal static string GetExecuteResultText(CondiOrderInfo? order)
    {
        // A result is shown only once an order has triggered, and a failure label is followed by
        // the order's message.
        if (order == null || order.Status != ConditionStatus.Triggered)
            return string.Empty;

        return order.OrderFailed ? "委托失败：" + order.Message : "委托成功";
    }

    internal static string GetExecuteResultBrushKey(CondiOrderInfo? order)
    {
        // A null order, or one whose OrderFailed is false, gets the rise brush key.
        return order?.OrderFailed == true ? "Brush.DataFall" : "Brush.DataRise";
    }

    /// <summary>
    /// Builds one line covering all stops, with each entry ending in two spaces, so the result
    /// carries a trailing separator; null entries are skipped.
    /// </summary>
    internal static string GetAttachedStopText(
        System.Collections.Generic.IReadOnlyList<StopOrderInfo>? stops,
        double priceStep)
    {
        if (stops == null || stops.Count == 0)
            return string.Empty;

        var sb = new StringBuilder();
        foreach (var stop in stops)
        {
            if (stop == null)
                continue;

            if (stop.TriggerPriceType == TriggerPriceType.AnyPrice)
            {
                // Any-price stops are shown in ticks, so a non-positive step drops the entry
                // instead of dividing by it; e.g. a difference of -0.6 with a step of 0.2 gives 3.
                if (!(priceStep <= 0))
                {
                    var jump = System.Math.Abs(stop.PriceDifference) / priceStep;
                    sb.Append(stop.StopType.GetEnumDescription())
                      .Append("跳点:")
                      .Append(jump.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture))
                      .Append("  ");
                }
            }
            else if (stop.TriggerPriceType == TriggerPriceType.LimitPrice)
            {
                sb.Append(stop.StopType.GetEnumDescription())
                  .Append("价:")
                  .Append(stop.TriggerPrice.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture))
                  .Append("  ");
            }
            else
            {
                // Any other trigger type is shown as a trailing spread, using the absolute
                // difference.
                sb.Append("追踪价差")
                  .Append(System.Math.Abs(stop.PriceDifference).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture))
                  .Append("  ");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Blank values give an empty string, which callers use to leave out a bound; otherwise (true,
    /// "3500") gives "&gt;=3500".
    /// </summary>
    private static string FormatCompare(bool isGreaterOrEqual, string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : (isGreaterOrEqual ? ">=" : "<=") + value;
    }

    private static string FormatOpenTrade(string? value)
    {
        // Adds the value in parentheses only when it is not blank.
        return string.IsNullOrWhiteSpace(value) ? "开盘触发" : "开盘触发(" + value + ")";
    }
}
