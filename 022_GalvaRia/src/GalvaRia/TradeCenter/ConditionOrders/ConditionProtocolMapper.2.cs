/*
 * Converts between the app's condition-order model and the strings, codes and numbers the
 * condition-order server uses. ToExpression builds one function-call string from a ConditionDraft.
 * TryParse reads such strings, including two joined by " and ", back into a draft. Building and
 * parsing share the same prefix constants, so changing one affects both directions. Static helpers
 * map order types, offsets, statuses, categories, times, query ranges and symbols. The only
 * instance state is the price-step resolver, which scales price-limit units.
 */
namespace GalvaRia.TradeCenter.ConditionOrders
{
    using GalvaRia.Interface.Trade;
    using GalvaRia.Model;
    using GalvaRia.Model.Models;
    using GalvaRia.ServiceBase.Instruments;
    using GalvaRia.ServiceBase.MarketData;
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// 条件单协议转换
    /// </summary>
    public sealed class ConditionProtocolMapper
    {
        public static class ConditionTypes
        {
            public const uint Normal = 1;

            public const uint OpenLeg = 4;

            public const uint WithAttachedStops = 32;

            public const uint TimeOpenTrade = 64;

            public const uint Reversing = 128;
        }

        /// <summary>
        /// ToStatus maps this server code to Failed, the same as code 2.
        /// </summary>
        public const int ServerStatusOrderError = 6;

        public const uint QueryConditionType = 225u;

        /// <summary>
        /// The checks run in priority order. isReverse wins even when the condition is null. Next,
        /// a null condition gives OpenLeg, and attached stops override the condition's own type.
        /// Only after that does a Technical condition give TimeOpenTrade and any other type give
        /// Normal. Example: a Technical condition with hasAttachedStops true gives
        /// WithAttachedStops.
        /// </summary>
        public static uint ResolveConditionType(ConditionDraft? condition, bool hasAttachedStops, bool isReverse = false)
        {
            if (isReverse) return ConditionTypes.Reversing;

            if (condition is null) return ConditionTypes.OpenLeg;

            if (hasAttachedStops) return ConditionTypes.WithAttachedStops;

            return condition.Type == ConditionType.Technical ? ConditionTypes.TimeOpenTrade : ConditionTypes.Normal;
        }

        private const string ConditionGreaterOrEqualFunction = "f108(";
        private const string ConditionLessOrEqualFunction = "f109(";
        private const string ConditionGreaterOrEqualPriceFunction = "f1089(";
        private const string ConditionLessOrEqualPriceFunction = "f1099(";
        private const string ConditionTimeFunction = "f181(";
        private const string ConditionTimeGreaterOrEqualFunction = "f182(";
        private const string ConditionTimePriceFunction = "f1819(";
        private const string ConditionTimeLessOrEqualFunction = "f1829(";
        private const string ConditionTradeDateFunction = "f1812(";
        private const string ConditionBusinessTypeFunction = "f64(";
        private const string ConditionJoinText = " and ";

        /// <summary>
        /// Only these order types may carry a price limit in a price condition. For any other type,
        /// BuildPriceCondition drops the limit even when PriceLimitUnit is positive.
        /// </summary>
        private static readonly HashSet<OrderType> ConditionPriceTypes =
        [
            OrderType.Limit,
            OrderType.FAK,
            OrderType.FOK,
            OrderType.Optimal
        ];

        /// <summary>
        /// Maps a symbol to its price step. It may be null, and NormalizePriceStep then falls back
        /// to a step of 1.
        /// </summary>
        private readonly Func<string, double> _priceStepResolver;

        public ConditionProtocolMapper(Func<string, double> priceStepResolver)
        {
            _priceStepResolver = priceStepResolver;
        }

        /// <summary>
        /// A null draft, a blank Value or an unrecognised Type gives an empty string rather than an
        /// exception.
        /// </summary>
        public string ToExpression(ConditionDraft condition)
        {
            if (condition is null || string.IsNullOrWhiteSpace(condition.Value)) return string.Empty;

            return condition.Type switch
            {
                ConditionType.Condition => BuildPriceCondition(condition),

                ConditionType.Time => BuildTimeCondition(condition),

                ConditionType.TimeAndCondition => BuildTimeAndPriceCondition(condition),

                ConditionType.Technical => BuildBusinessTypeCondition(condition),

                _ => string.Empty
            };
        }

        /// <summary>
        /// The presence of ConditionJoinText alone decides that the combined path is taken.
        /// condition is null whenever the method returns false.
        /// </summary>
        public bool TryParse(string? symbol, string expression, out ConditionDraft? condition)
        {
            condition = null;
            if (string.IsNullOrWhiteSpace(expression)) return false;

            if (expression.Contains(ConditionJoinText, StringComparison.Ordinal)) return TryParseCombined(symbol, expression, out condition);

            return TryParseSingle(symbol, expression, out condition);
        }

        /// <summary>
        /// The range runs from the given number of days before server time to one day after it,
        /// both as yyyyMMdd numbers. Zero or negative days gives (0, 0), which is what
        /// ResolveQueryDays supplies for PENDING.
        /// </summary>
        public static (uint Start, uint End) ResolveQueryDateRange(int days)
        {
            if (days <= 0) return (0u, 0u);

            var referenceTime = DateTimeService.ServerTime;
            return (ToTradingDayNumber(referenceTime.AddDays(-days)), ToTradingDayNumber(referenceTime.AddDays(1)));
        }

        private static uint ToTradingDayNumber(DateTime value)
        {
            return uint.TryParse(value.ToString("yyyyMMdd", CultureInfo.InvariantCulture), out var number) ? number : 0u;
        }

        /// <summary>
        /// Categories other than PENDING look back 30 days. PENDING gets 0, which
        /// ResolveQueryDateRange turns into (0, 0).
        /// </summary>
        public static int ResolveQueryDays(ConditionListCategory category)
        {
            return category != ConditionListCategory.PENDING ? 30 : 0;
        }

        public static ConditionOrderStatus ToQueryStatus(ConditionListCategory category)
        {
            return category switch
            {
                ConditionListCategory.IN_MARKET => ConditionOrderStatus.IN_MARKET,
                ConditionListCategory.FINISHED => ConditionOrderStatus.IN_MARKET_FAILED,
                _ => ConditionOrderStatus.NOT_TRIGERED
            };
        }

        /// <summary>
        /// Unknown server codes fall back to Untriggered, the same as codes 0 and 10.
        /// </summary>
        public static ConditionStatus ToStatus(int serverStatus)
        {
            return serverStatus switch
            {
                0 or 10 => ConditionStatus.Untriggered,
                1       => ConditionStatus.Triggered,
                2 or ServerStatusOrderError => ConditionStatus.Failed,
                3       => ConditionStatus.Cancelled,
                4       => ConditionStatus.TriggerCancelled,
                5       => ConditionStatus.Triggering,
                15      => ConditionStatus.TriggeredUnknown,
                _       => ConditionStatus.Untriggered
            };
        }

        /// <summary>
        /// This is not the inverse of ToQueryStatus: Failed lands in IN_MARKET, Triggering lands in
        /// FINISHED, and any unlisted status also lands in FINISHED.
        /// </summary>
        public static ConditionListCategory ToCategory(ConditionStatus status)
        {
            return status switch
            {
                ConditionStatus.Untriggered or ConditionStatus.Triggered => ConditionListCategory.PENDING,
                ConditionStatus.Failed => ConditionListCategory.IN_MARKET,
                ConditionStatus.Cancelled or ConditionStatus.TriggerCancelled or ConditionStatus.Triggering => ConditionListCategory.FINISHED,
                ConditionStatus.TriggeredUnknown => ConditionListCategory.TECHNICAL,
                _ => ConditionListCategory.FINISHED
            };
        }

        /// <summary>
        /// Only open and close-today get flags of their own; every other offset becomes "1".
        /// ToOffset reverses this and reads any unknown flag as close.
        /// </summary>
        public static string ToOffsetFlag(Offset offset)
        {
            return offset switch
            {
                Offset.GalvaRia_Open => "0",
                Offset.GalvaRia_TodayOffset => "8",
                _ => "1"
            };
        }

        public static Offset ToOffset(string offsetFlag)
        {
            return offsetFlag switch
            {
                "0" => Offset.GalvaRia_Open,
                "8" => Offset.GalvaRia_TodayOffset,
                _ => Offset.GalvaRia_Close
            };
        }

        /// <summary>
        /// FAK and FOK share codes 8 and 12 with the side reversed, so a buy FAK and a sell FOK
        /// both give 8. ToOrderType undoes this with the same side: a FOK buy gives 12, which reads
        /// back as FOK. Unlisted types are encoded like FAK.
        /// </summary>
        public static int ToOrderPriceType(OrderType orderType, OrderSide side)
        {
            return orderType switch
            {
                OrderType.Market => 1,
                OrderType.Limit => 4,
                OrderType.FAK => side == OrderSide.Buy ? 8 : 12,
                OrderType.FOK => side == OrderSide.Sell ? 8 : 12,
                OrderType.OptimalMatch => 17,
                OrderType.Optimal => 18,
                _ => side == OrderSide.Buy ? 8 : 12
            };
        }

        /// <summary>
        /// Code 1 means Market only when limitPrice is positive. With the default of 0 it falls
        /// through to the default branch and becomes FAK, as any unknown code does.
        /// </summary>
        public static OrderType ToOrderType(int orderPriceType, OrderSide side, double limitPrice = 0)
        {
            if (orderPriceType == 1 && limitPrice > 0) return OrderType.Market;

            return orderPriceType switch
            {
                4 => OrderType.Limit,
                8 => side == OrderSide.Buy ? OrderType.FAK : OrderType.FOK,
                12 => side == OrderSide.Sell ? OrderType.FAK : OrderType.FOK,
                17 => OrderType.OptimalMatch,
                18 => OrderType.Optimal,
                _ => OrderType.FAK
            };
        }

        /// <summary>
        /// Any slide setting other than None forces Optimal, whatever the original order type.
        /// </summary>
        public static OrderType ApplySlidePriceType(OrderType orderType, SlidePriceType slidePriceType)
        {
            return slidePriceType != SlidePriceType.None ? OrderType.Optimal : orderType;
        }

        /// <summary>
        /// A buy gives a positive offset and a sell a negative one. For example, a buy of 3 units
        /// with a step of 0.5 gives 1.5, and the matching sell gives -1.5.
        /// </summary>
        public double ToServerPriceUnit(OrderSide side, int priceLimitUnit, string symbol)
        {
            return (side == OrderSide.Buy ? priceLimitUnit : -priceLimitUnit) * NormalizePriceStep(symbol);
        }

        /// <summary>
        /// Reverses ToServerPriceUnit by dropping the sign and rounding the quotient, so "-1.5"
        /// with a step of 0.5 gives 3. Text that fails to parse gives 0.
        /// </summary>
        public int ToPriceLimitUnit(string serverPriceValue, string symbol)
        {
            if (!double.TryParse(serverPriceValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return 0;

            return Convert.ToInt32(Math.Abs(value) / NormalizePriceStep(symbol));
        }

        /// <summary>
        /// Removes every colon, so "09:30:00" becomes "093000"; null or empty input gives an empty
        /// string.
        /// </summary>
        public static string ToServerTime(string? timeText)
        {
            return string.IsNullOrEmpty(timeText) ? string.Empty : timeText.Replace(":", string.Empty).Trim();
        }

        /// <summary>
        /// Both insert positions come from the original length, and the second lies left of the
        /// first, so it is not shifted. For example, "093000" becomes "0930:00" and then
        /// "09:30:00". Strings shorter than 4 come back unchanged, and null comes back empty.
        /// </summary>
        public static string ToDisplayTime(string serverTime)
        {
            if (string.IsNullOrEmpty(serverTime) || serverTime.Length < 4) return serverTime ?? string.Empty;

            var index = serverTime.Length;
            return serverTime.Insert(index - 2, ":").Insert(index - 4, ":");
        }

        /// <summary>
        /// Only kFTCFE symbols are rewritten, to Code_F's DisplayCode. Empty symbols and other or
        /// unparsable exchanges pass through unchanged. ToDisplaySymbol follows the same rule but
        /// returns InstrumentId.
        /// </summary>
        public static string ToGatewaySymbol(string symbol, string exchangeId)
        {
            return string.IsNullOrEmpty(symbol) || !TryParseExchange(exchangeId, out var exchange) || exchange != Exchange_F.kFTCFE
                ? symbol
                : new Code_F(symbol, Exchange_F.kFTCFE).DisplayCode;
        }

        public static string ToDisplaySymbol(string symbol, string exchangeId)
        {
            return string.IsNullOrEmpty(symbol) || !TryParseExchange(exchangeId, out var exchange) || exchange != Exchange_F.kFTCFE
                ? symbol
                : new Code_F(symbol, Exchange_F.kFTCFE).InstrumentId;
        }

        private static bool TryParseExchange(string exchangeId, out Exchange_F exchange)
        {
            return Enum.TryParse(exchangeId, true, out exchange);
        }

        /// <summary>
        /// ResolvePriceExpression strips any operator typed into Value, so IsGreaterOrEqual alone
        /// picks the function. With a limit, the price is followed by the order-price code and the
        /// signed price unit. For example, a Limit buy with "&gt;=3500", 3 units and a step of 0.5
        /// gives the greater-or-equal price function with "3500,4,1.5)".
        /// </summary>
        private string BuildPriceCondition(ConditionDraft condition)
        {
            var priceValue = ResolvePriceExpression(condition.Value);
            var hasPriceLimit = condition.PriceLimitUnit > 0 && ConditionPriceTypes.Contains(condition.OrderType);

            if (condition.IsGreaterOrEqual)
            {
                if (!hasPriceLimit) return $"{ConditionGreaterOrEqualFunction}{priceValue})";

                return $"{ConditionGreaterOrEqualPriceFunction}{priceValue},{ToOrderPriceType(condition.OrderType, condition.Side)},{BuildConditionPriceUnit(condition)})";
            }

            if (!hasPriceLimit) return $"{ConditionLessOrEqualFunction}{priceValue})";

            return $"{ConditionLessOrEqualPriceFunction}{priceValue},{ToOrderPriceType(condition.OrderType, condition.Side)},{BuildConditionPriceUnit(condition)})";
        }

        /// <summary>
        /// Unlike price conditions, any positive PriceLimitUnit adds the limit here, whatever the
        /// order type. Only ConditionTimeFunction and ConditionTimePriceFunction are built; the
        /// other two time prefixes are only recognised when parsing.
        /// </summary>
        private string BuildTimeCondition(ConditionDraft condition)
        {
            var serverTime = ToServerTime(condition.Value);
            if (condition.PriceLimitUnit <= 0) return $"{ConditionTimeFunction}{serverTime})";

            return $"{ConditionTimePriceFunction}{serverTime},{ToOrderPriceType(condition.OrderType, condition.Side)},{BuildConditionPriceUnit(condition)})";
        }

        /// <summary>
        /// Writes the time, then the added price with operators stripped, then 1 or 0 for
        /// AddedIsGreaterOrEqual. PriceLimitUnit is not part of this form.
        /// </summary>
        private static string BuildTimeAndPriceCondition(ConditionDraft condition)
        {
            var serverTime = ToServerTime(condition.Value);
            var addedValue = ResolvePriceExpression(condition.AddedValue);
            var addedGreaterOrEqual = condition.AddedIsGreaterOrEqual ? 1 : 0;
            return $"{ConditionTradeDateFunction}{serverTime},{addedValue},{addedGreaterOrEqual})";
        }

        /// <summary>
        /// An 8-character value is cut to its first 5 characters, and a value of any other length
        /// is sent whole. Parsing returns the text as sent, so an 8-character value comes back with
        /// 5 characters.
        /// </summary>
        private static string BuildBusinessTypeCondition(ConditionDraft condition)
        {
            var value = condition.Value;
            var businessType = value.Length == 8 ? value.Substring(0, 5) : value;
            return $"{ConditionBusinessTypeFunction}{businessType})";
        }

        /// <summary>
        /// The invariant culture keeps the decimal separator a dot, so ToPriceLimitUnit can parse
        /// the text back.
        /// </summary>
        private string BuildConditionPriceUnit(ConditionDraft condition)
        {
            return ToServerPriceUnit(condition.Side, condition.PriceLimitUnit, condition.Symbol).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Needs exactly two non-empty parts, and each must parse on its own. A time followed by a
        /// price becomes one TimeAndCondition draft. Two prices keep the first draft and copy the
        /// second one's value and direction into AddedValue and AddedIsGreaterOrEqual. Any other
        /// pairing fails.
        /// </summary>
        private bool TryParseCombined(string? symbol, string expression, out ConditionDraft? condition)
        {
            condition = null;
            var parts = expression.Split(new[] { ConditionJoinText }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !TryParseSingle(symbol, parts[0].Trim(), out var priceCondition) || !TryParseSingle(symbol, parts[1].Trim(), out var timeCondition))
            {
                return false;
            }

            // In this branch the first part, priceCondition, holds the time and the second holds
            // the price; the price's limit unit is carried over.
            if (priceCondition.Type == ConditionType.Time && timeCondition.Type == ConditionType.Condition)
            {
                condition = new ConditionDraft
                {
                    Symbol = symbol,
                    Type = ConditionType.TimeAndCondition,
                    Value = priceCondition.Value,
                    AddedValue = timeCondition.Value,
                    AddedIsGreaterOrEqual = timeCondition.IsGreaterOrEqual,
                    PriceLimitUnit = timeCondition.PriceLimitUnit
                };
                return true;
            }

            if (priceCondition.Type == ConditionType.Condition && timeCondition.Type == ConditionType.Condition)
            {
                condition = priceCondition;
                condition.AddedValue = timeCondition.Value;
                condition.AddedIsGreaterOrEqual = timeCondition.IsGreaterOrEqual;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The body is everything after the first '(' with every ')' removed, split on commas, so
        /// "f1089(3500,4,1.5)" gives 3500, 4 and 1.5. Each prefix ends in '(', so no prefix matches
        /// a longer one. The order-price code in parts[1] is never read, so OrderType and Side are
        /// not set.
        /// </summary>
        private bool TryParseSingle(string? symbol, string expression, out ConditionDraft? condition)
        {
            condition = null;
            var start = expression.IndexOf('(');
            if (start < 0) return false;

            var body = expression.Substring(start + 1).Replace(")", string.Empty);
            var parts = body.Split(',');

            if (expression.StartsWith(ConditionGreaterOrEqualPriceFunction, StringComparison.Ordinal) || expression.StartsWith(ConditionLessOrEqualPriceFunction, StringComparison.Ordinal))
            {
                // Fewer than three parts means the limit form cannot be read, so parsing fails.
                if (parts.Length < 3) return false;
                condition = new ConditionDraft
                {
                    Symbol = symbol,
                    Type = ConditionType.Condition,
                    Value = parts[0],
                    IsGreaterOrEqual = expression.StartsWith(ConditionGreaterOrEqualPriceFunction, StringComparison.Ordinal),
                    PriceLimitUnit = ToPriceLimitUnit(parts[2], symbol)
                };
                return true;
            }

            if (expression.StartsWith(ConditionGreaterOrEqualFunction, StringComparison.Ordinal) || expression.StartsWith(ConditionLessOrEqualFunction, StringComparison.Ordinal))
            {
                condition = new ConditionDraft
                {
                    Symbol = symbol,
                    Type = ConditionType.Condition,
                    Value = body,
                    IsGreaterOrEqual = expression.StartsWith(ConditionGreaterOrEqualFunction, StringComparison.Ordinal)
                };
                return true;
            }

            // Both time prefixes that carry a limit parse to the same Time draft, with the server
            // time turned back into colon form.
            if (expression.StartsWith(ConditionTimePriceFunction, StringComparison.Ordinal) || expression.StartsWith(ConditionTimeLessOrEqualFunction, StringComparison.Ordinal))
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

            if (expression.StartsWith(ConditionTimeFunction, StringComparison.Ordinal) || expression.StartsWith(ConditionTimeGreaterOrEqualFunction, StringComparison.Ordinal))
            {
                condition = new ConditionDraft
                {
                    Symbol = symbol,
                    Type = ConditionType.Time,
                    Value = ToDisplayTime(body)
                };
                return true;
            }

            // The third part must be exactly "1" to mean greater-or-equal; anything else reads as
            // less-or-equal.
            if (expression.StartsWith(ConditionTradeDateFunction, StringComparison.Ordinal))
            {
                if (parts.Length < 3) return false;
                condition = new ConditionDraft
                {
                    Symbol = symbol,
                    Type = ConditionType.TimeAndCondition,
                    Value = ToDisplayTime(parts[0]),
                    AddedValue = parts[1],
                    AddedIsGreaterOrEqual = parts[2] == "1"
                };
                return true;
            }

            if (expression.StartsWith(ConditionBusinessTypeFunction, StringComparison.Ordinal))
            {
                condition = new ConditionDraft
                {
                    Symbol = symbol,
                    Type = ConditionType.Technical,
                    Value = body
                };
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes every '&lt;', '&gt;' and '=' anywhere in the text and then trims, so " &gt;=
        /// 3500" becomes "3500".
        /// </summary>
        private static string ResolvePriceExpression(string? value)
        {
            return string.IsNullOrEmpty(value) ? string.Empty : value.Replace("<", string.Empty).Replace(">", string.Empty).Replace("=", string.Empty).Trim();
        }

        /// <summary>
        /// A null resolver or a zero or negative step becomes 1, so ToPriceLimitUnit never divides
        /// by zero.
        /// </summary>
        private double NormalizePriceStep(string symbol)
        {
            var step = _priceStepResolver?.Invoke(symbol) ?? 0;
            return step > 0 ? step : 1;
        }
    }
}
