/*
 * Translates between the client's ConditionDraft and the server's condition-order protocol. It
 * covers trigger expressions built from short prefix tags, numeric condition-type, status and
 * order-price-type codes, offset flags, compact times, CZCE symbol forms and price offsets. The
 * server carries these offsets as signed price amounts, while drafts count them in whole price
 * steps. ToExpression builds an expression with the private Build* methods, and TryParse reads one
 * back with TryParseSingle and TryParseComposite. Both sides share the prefix constants, the time
 * conversions and the step conversions, so the two directions line up. Only the step conversions
 * depend on instance state, the price-step resolver passed to the constructor. The other mappings
 * are stateless statics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.TradeCenter.ConditionOrders;

public sealed class ConditionProtocolMapper
{
    /// <summary>
    /// Each prefix includes its opening parenthesis, so no tag is a prefix of another. For example,
    /// "f1089(" does not start with "f108(", and the StartsWith checks in TryParseSingle cannot
    /// match the wrong tag whatever their order.
    /// </summary>
    private const string PriceGreaterWithLimit = "f1089(";
    private const string PriceLessWithLimit = "f1099(";
    private const string PriceGreater = "f108(";
    private const string PriceLess = "f109(";
    private const string TimeWithLimit = "f1819(";
    private const string TimeWithLimitAlt = "f1829(";
    private const string TimeOnly = "f181(";
    private const string TimeOnlyAlt = "f182(";
    private const string TimeAndPrice = "f1812(";
    private const string OpenTrade = "f64(";
    private const string CompositeSeparator = " and ";
    private const int OpenTradeTimeLength = 5;

    private readonly Func<string, double> _priceStepResolver;

    /// <summary>
    /// Only these order types carry a price-limit argument in a price expression (see
    /// BuildPriceExpression).
    /// </summary>
    private static readonly HashSet<OrderType> PriceLimitCapableTypes = new HashSet<OrderType>
    {
        OrderType.FV,   // 浮动
        OrderType.Best, // 最优
        OrderType.Simple, // 简易
        OrderType.CounterParty // 对手价
    };

    public const int ServerStatusOrderError = 6;

    public const uint QueryConditionType = 225;

    public static class ConditionTypes
    {
        public const uint Normal = 1;
        public const uint OpenLeg = 4;
        public const uint WithAttachedStops = 32;
        public const uint TimeOpenTrade = 64;
        public const uint Reversing = 128;
    }

    /// <summary>
    /// Checks run in priority order: a reversing order wins over everything, a null condition means
    /// an open leg, attached stops beat the condition's own type, and only then does TimeOpenTrade
    /// get its own code.
    /// </summary>
    public static uint ResolveConditionType(ConditionDraft condition, bool hasAttachedStops, bool isReverse = false)
    {
        if (isReverse)
            return ConditionTypes.Reversing;
        if (condition == null)
            return ConditionTypes.OpenLeg;
        if (hasAttachedStops)
            return ConditionTypes.WithAttachedStops;
        if (condition.Type == ConditionType.TimeOpenTrade)
            return ConditionTypes.TimeOpenTrade;
        return ConditionTypes.Normal;
    }

    public ConditionProtocolMapper(Func<string, double> priceStepResolver)
    {
        _priceStepResolver = priceStepResolver;
    }

    /// <summary>
    /// Returns an empty string for a null draft, a blank Value, or a type with no builder, so
    /// callers get "no expression" rather than an exception.
    /// </summary>
    public string ToExpression(ConditionDraft condition)
    {
        if (condition == null || string.IsNullOrWhiteSpace(condition.Value))
            return string.Empty;

        switch (condition.Type)
        {
            case ConditionType.Price:
                return BuildPriceExpression(condition);
            case ConditionType.Time:
                return BuildTimeExpression(condition);
            case ConditionType.TimePrice:
                return BuildTimePriceExpression(condition);
            case ConditionType.TimeOpenTrade:
                return BuildOpenTradeExpression(condition);
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// An expression containing " and " is treated as a two-part composite. Anything else is parsed
    /// as a single tagged expression.
    /// </summary>
    public bool TryParse(string symbol, string expression, out ConditionDraft condition)
    {
        condition = null;
        if (string.IsNullOrWhiteSpace(expression))
            return false;

        if (expression.Contains(CompositeSeparator, StringComparison.Ordinal))
            return TryParseComposite(symbol, expression, out condition);

        return TryParseSingle(symbol, expression, out condition);
    }

    /// <summary>
    /// Returns the range as yyyyMMdd integers, from days before the server's current time through
    /// the next day. For days of zero or less, such as the Pending category from ResolveQueryDays,
    /// it returns (0, 0).
    /// </summary>
    public static (uint Startup, uint Completed) ResolveQueryDateRange(int days)
    {
        if (days <= 0)
            return (0u, 0u);
        var now = DateTimeService.ServerTime;
        return (ToCompactDate(now.AddDays(-days)), ToCompactDate(now.AddDays(1)));
    }

    private static uint ToCompactDate(DateTime value)
    {
        // Formats with the invariant culture so the digits parse as a number whatever the current
        // culture is. The 0 fallback only matters if that parse fails.
        return uint.TryParse(value.ToString("yyyyMMdd", CultureInfo.InvariantCulture), out var date)
            ? date
            : 0u;
    }

    public static int ResolveQueryDays(ConditionListCategory category)
    {
        return category == ConditionListCategory.Pending ? 0 : 30;
    }

    public static ConditionOrderStatus ToQueryStatus(ConditionListCategory category)
    {
        return category switch
        {
            ConditionListCategory.Triggered => ConditionOrderStatus.End,
            ConditionListCategory.Invalid => ConditionOrderStatus.ExpiredAndCancelAndWrong,
            _ => ConditionOrderStatus.All
        };
    }

    /// <summary>
    /// Both 2 and 6 map to Triggered, and 10 maps to Running like 0. Any unknown code also falls
    /// back to Running, so a draft is never left without a status.
    /// </summary>
    public static ConditionStatus ToStatus(int serverStatus)
    {
        return serverStatus switch
        {
            0 => ConditionStatus.Running,
            1 => ConditionStatus.Paused,
            2 => ConditionStatus.Triggered,
            3 => ConditionStatus.Canceled,
            4 => ConditionStatus.Expired,
            5 => ConditionStatus.Error,
            6 => ConditionStatus.Triggered,
            10 => ConditionStatus.Running,
            15 => ConditionStatus.Deleted,
            _ => ConditionStatus.Running
        };
    }

    /// <summary>
    /// Deleted orders go to Hidden so they appear in no visible list. Any status outside the listed
    /// ones counts as Invalid.
    /// </summary>
    public static ConditionListCategory ToCategory(ConditionStatus status)
    {
        return status switch
        {
            ConditionStatus.Running or ConditionStatus.Paused => ConditionListCategory.Pending,
            ConditionStatus.Triggered => ConditionListCategory.Triggered,
            ConditionStatus.Canceled or ConditionStatus.Expired or ConditionStatus.Error => ConditionListCategory.Invalid,
            ConditionStatus.Deleted => ConditionListCategory.Hidden,
            _ => ConditionListCategory.Invalid
        };
    }

    /// <summary>
    /// Only Open and CloseToday get their own flags. Every other offset is sent as "1", and
    /// ToOffset reads any flag other than "0" and "8" back as Close.
    /// </summary>
    public static string ToOffsetFlag(Offset offset)
    {
        return offset switch
        {
            Offset.Open => "0",
            Offset.CloseToday => "8",
            _ => "1"
        };
    }

    public static Offset ToOffset(string offsetFlag)
    {
        return offsetFlag switch
        {
            "0" => Offset.Open,
            "8" => Offset.CloseToday,
            _ => Offset.Close
        };
    }

    /// <summary>
    /// The buy and sell codes are swapped between Best and Simple. For example, Best with Buy gives
    /// 8, and Simple with Buy gives 12. ToOrderType reverses this using the same side.
    /// </summary>
    public static int ToOrderPriceType(OrderType orderType, OrderSide side)
    {
        return orderType switch
        {
            OrderType.Limit => 1,   // 限价
            OrderType.FV => 4,      // 浮动(滑价单)
            OrderType.Best => side == OrderSide.Buy ? 8 : 12,   // 最优(买方/卖方)
            OrderType.Simple => side == OrderSide.Sell ? 8 : 12, // 简易(卖方/买方)
            OrderType.LineUp => 17, // 排队价
            OrderType.CounterParty => 18, // 对手价
            _ => side == OrderSide.Buy ? 8 : 12 // 其他(买方/卖方)
        };
    }

    /// <summary>
    /// Code 1 only becomes Limit when a positive price comes with it. Otherwise it falls through to
    /// the default Best. Round trip: ToOrderPriceType(Simple, Sell) gives 8, and ToOrderType(8,
    /// Sell) gives Simple.
    /// </summary>
    public static OrderType ToOrderType(int orderPriceType, OrderSide side, double limitPrice = 0)
    {
        if (orderPriceType == 1 && limitPrice > 0)
            return OrderType.Limit;
        return orderPriceType switch
        {
            4 => OrderType.FV,
            8 => side == OrderSide.Buy ? OrderType.Best : OrderType.Simple,
            12 => side == OrderSide.Sell ? OrderType.Best : OrderType.Simple,
            17 => OrderType.LineUp,
            18 => OrderType.CounterParty,
            _ => OrderType.Best
        };
    }

    /// <summary>
    /// 仅「普通」滑价类型下保留原委托类型,其他滑价类型统一覆盖为同一委托类型。
    /// </summary>
    public static OrderType ApplySlidePriceType(OrderType orderType, SlidePriceType slidePriceType)
    {
        if (slidePriceType == SlidePriceType.Normal)
            return orderType;
        return OrderType.CounterParty;
    }

    /// <summary>
    /// Turns a count of price steps into a signed price amount: positive for buys, negative for
    /// sells. Example: 3 steps at step 0.5 for a sell gives -1.5.
    /// </summary>
    public double ToServerPriceUnit(OrderSide side, int priceLimitUnit, string symbol)
    {
        var priceStep = ResolvePriceStep(symbol);
        return (side == OrderSide.Buy ? priceLimitUnit : -priceLimitUnit) * priceStep;
    }

    /// <summary>
    /// Reverses ToServerPriceUnit by dropping the sign and dividing by the step. Example: "-1.5" at
    /// step 0.5 gives 3. Convert.ToInt32 rounds to the nearest integer, and a value that fails to
    /// parse gives 0.
    /// </summary>
    public int ToPriceLimitUnit(string serverPriceValue, string symbol)
    {
        if (!double.TryParse(serverPriceValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var raw))
            return 0;
        var priceStep = ResolvePriceStep(symbol);
        return Convert.ToInt32(Math.Abs(raw) / priceStep);
    }

    /// <summary>
    /// Removes colons, so "09:30:00" becomes "093000".
    /// </summary>
    public static string ToServerTime(string timeText)
    {
        return string.IsNullOrEmpty(timeText)
            ? string.Empty
            : timeText.Replace(":", string.Empty).Trim();
    }

    /// <summary>
    /// Inserts colons from the right end. For "093000" (length 6), it first inserts at index 4 to
    /// give "0930:00", then at index 2 to give "09:30:00". Strings shorter than 4 characters are
    /// returned unchanged.
    /// </summary>
    public static string ToDisplayTime(string serverTime)
    {
        if (string.IsNullOrEmpty(serverTime) || serverTime.Length < 4)
            return serverTime ?? string.Empty;
        var length = serverTime.Length;
        return serverTime
            .Insert(length - 2, ":")
            .Insert(length - 4, ":");
    }

    /// <summary>
    /// Only CZCE symbols are rewritten, to Code_F's DisplayCode form. An exchange id that does not
    /// parse, case-insensitively, leaves the symbol as it is. ToDisplaySymbol is the same check but
    /// returns InstrumentId instead.
    /// </summary>
    public static string ToGatewaySymbol(string symbol, string exchangeId)
    {
        if (string.IsNullOrEmpty(symbol) || !IsCzce(exchangeId))
            return symbol;
        return new Code_F(symbol, Exchange_F.CZCE).DisplayCode;
    }

    public static string ToDisplaySymbol(string symbol, string exchangeId)
    {
        if (string.IsNullOrEmpty(symbol) || !IsCzce(exchangeId))
            return symbol;
        return new Code_F(symbol, Exchange_F.CZCE).InstrumentId;
    }

    private static bool IsCzce(string exchangeId)
    {
        return Enum.TryParse<Exchange_F>(exchangeId, true, out var exchange)
            && exchange == Exchange_F.CZCE;
    }

    /// <summary>
    /// Comparator characters are stripped from the value because the direction is carried by the
    /// choice of tag, not by the text. For example, "&gt;=3500" becomes "3500".
    /// </summary>
    private string BuildPriceExpression(ConditionDraft condition)
    {
        var value = StripComparators(condition.Value);
        // 仅 浮动/最优/简易/对手价 在设置了限价单位时带限价参数。
        var hasLimit = condition.PriceLimitUnit > 0 && PriceLimitCapableTypes.Contains(condition.OrderType);

        if (condition.IsGreaterOrEqual)
        {
            if (!hasLimit)
                return $"{PriceGreater}{value})";
            // The limited form is tag(value,order price type code,signed price amount).
            return $"{PriceGreaterWithLimit}{value},{ToOrderPriceType(condition.OrderType, condition.Side)},{FormatUnit(condition)})";
        }

        if (!hasLimit)
            return $"{PriceLess}{value})";
        return $"{PriceLessWithLimit}{value},{ToOrderPriceType(condition.OrderType, condition.Side)},{FormatUnit(condition)})";
    }

    /// <summary>
    /// Unlike price expressions, the time limit form is used for any order type once PriceLimitUnit
    /// is positive.
    /// </summary>
    private string BuildTimeExpression(ConditionDraft condition)
    {
        var time = ToServerTime(condition.Value);
        if (condition.PriceLimitUnit <= 0)
            return $"{TimeOnly}{time})";
        return $"{TimeWithLimit}{time},{ToOrderPriceType(condition.OrderType, condition.Side)},{FormatUnit(condition)})";
    }

    private static string BuildTimePriceExpression(ConditionDraft condition)
    {
        var time = ToServerTime(condition.Value);
        var price = StripComparators(condition.AddedValue);
        // Only an explicit false gives operator 0. Any other value is written as 1, which
        // TryParseSingle reads back as greater-or-equal.
        var operator_ = condition.AddedIsGreaterOrEqual == false ? 0 : 1;
        return $"{TimeAndPrice}{time},{price},{operator_})";
    }

    /// <summary>
    /// An 8-character value is cut to its first 5 characters, so "09:30:00" becomes "09:30". Other
    /// lengths are passed through unchanged, colons included.
    /// </summary>
    private static string BuildOpenTradeExpression(ConditionDraft condition)
    {
        var time = condition.Value;
        if (time.Length == 8)
            time = time.Substring(0, OpenTradeTimeLength);
        return $"{OpenTrade}{time})";
    }

    /// <summary>
    /// Uses the draft's own Symbol for the price step, not the symbol passed to TryParse.
    /// </summary>
    private string FormatUnit(ConditionDraft condition)
    {
        return ToServerPriceUnit(condition.Side, condition.PriceLimitUnit, condition.Symbol)
            .ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Accepts exactly two parts and only in two orders. Time then Price becomes a TimePrice draft
    /// that takes the price's limit unit. Price then Price keeps the first draft and records the
    /// second bound in AddedValue. Any other pairing fails.
    /// </summary>
    private bool TryParseComposite(string symbol, string expression, out ConditionDraft condition)
    {
        condition = null;
        var parts = expression.Split(new[] { CompositeSeparator }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
            return false;

        if (!TryParseSingle(symbol, parts[0].Trim(), out var first))
            return false;
        if (!TryParseSingle(symbol, parts[1].Trim(), out var second))
            return false;

        if (first.Type == ConditionType.Time && second.Type == ConditionType.Price)
        {
            condition = new ConditionDraft
            {
                Symbol = symbol,
                Type = ConditionType.TimePrice,
                Value = first.Value,
                AddedValue = second.Value,
                AddedIsGreaterOrEqual = second.IsGreaterOrEqual,
                PriceLimitUnit = second.PriceLimitUnit
            };
            return true;
        }
        if (first.Type == ConditionType.Price && second.Type == ConditionType.Price)
        {
            condition = first;
            condition.AddedValue = second.Value;
            condition.AddedIsGreaterOrEqual = second.IsGreaterOrEqual;
            return true;
        }
        return false;
    }

    private bool TryParseSingle(string symbol, string expression, out ConditionDraft condition)
    {
        condition = null;
        var openParen = expression.IndexOf('(');
        if (openParen < 0)
            return false;

        // inner is everything after the first "(" with all ")" removed, and it is split on commas.
        // In limited forms, parts[1] is the order price type code. It is skipped here, so the
        // parsed draft keeps the default OrderType.
        var inner = expression.Substring(openParen + 1).Replace(")", string.Empty);
        var parts = inner.Split(',');

        if (expression.StartsWith(PriceGreaterWithLimit, StringComparison.Ordinal)
            || expression.StartsWith(PriceLessWithLimit, StringComparison.Ordinal))
        {
            // Limited forms need all three arguments. With fewer, parsing fails instead of
            // guessing a limit unit.
            if (parts.Length < 3) return false;
            condition = new ConditionDraft
            {
                Symbol = symbol,
                Type = ConditionType.Price,
                Value = parts[0],
                IsGreaterOrEqual = expression.StartsWith(PriceGreaterWithLimit, StringComparison.Ordinal),
                PriceLimitUnit = ToPriceLimitUnit(parts[2], symbol)
            };
            return true;
        }
        if (expression.StartsWith(PriceGreater, StringComparison.Ordinal)
            || expression.StartsWith(PriceLess, StringComparison.Ordinal))
        {
            condition = new ConditionDraft
            {
                Symbol = symbol,
                Type = ConditionType.Price,
                Value = inner,
                IsGreaterOrEqual = expression.StartsWith(PriceGreater, StringComparison.Ordinal)
            };
            return true;
        }
        if (expression.StartsWith(TimeWithLimit, StringComparison.Ordinal)
            || expression.StartsWith(TimeWithLimitAlt, StringComparison.Ordinal))
        {
            if (parts.Length < 3) return false;
            condition = new ConditionDraft
            {
                Symbol = symbol,
                Type = ConditionType.Time,
                Value = ToDisplayTime(parts[0]),
                PriceLimitUnit = ToPriceLimitUnit(parts[2], symbol)
            };
            return true;
        }
        if (expression.StartsWith(TimeOnly, StringComparison.Ordinal)
            || expression.StartsWith(TimeOnlyAlt, StringComparison.Ordinal))
        {
            condition = new ConditionDraft
            {
                Symbol = symbol,
                Type = ConditionType.Time,
                Value = ToDisplayTime(inner)
            };
            return true;
        }
        // The third argument of this tag is the comparator written by BuildTimePriceExpression,
        // where "1" means greater-or-equal.
        if (expression.StartsWith(TimeAndPrice, StringComparison.Ordinal))
        {
            if (parts.Length < 3) return false;
            condition = new ConditionDraft
            {
                Symbol = symbol,
                Type = ConditionType.TimePrice,
                Value = ToDisplayTime(parts[0]),
                AddedValue = parts[1],
                AddedIsGreaterOrEqual = parts[2] == "1"
            };
            return true;
        }
        if (expression.StartsWith(OpenTrade, StringComparison.Ordinal))
        {
            condition = new ConditionDraft
            {
                Symbol = symbol,
                Type = ConditionType.TimeOpenTrade,
                Value = inner
            };
            return true;
        }

        // An expression with a "(" but no known tag is rejected.
        return false;
    }

    private static string StripComparators(string value)
    {
        return string.IsNullOrEmpty(value)
            ? string.Empty
            : value.Replace("<", string.Empty).Replace(">", string.Empty).Replace("=", string.Empty).Trim();
    }

    /// <summary>
    /// A missing resolver, or a step of zero or less, falls back to 1. This keeps the division in
    /// ToPriceLimitUnit away from zero.
    /// </summary>
    private double ResolvePriceStep(string symbol)
    {
        var step = _priceStepResolver?.Invoke(symbol) ?? 0;
        return step > 0 ? step : 1;
    }
}
