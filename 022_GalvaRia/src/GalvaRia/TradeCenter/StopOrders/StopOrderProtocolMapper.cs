/*
 * Converts stop-order commands to and from a protocol's text expressions and numeric condition
 * types. It also checks prices against a per-symbol price step from the constructor's provider.
 * ToExpression picks a tag from stop type, side and tracking unit and writes numbers with
 * invariant culture in G15. TryParseExpression reads those tags back and needs the order side to
 * tell stop loss from stop profit.
 */
using System.Globalization;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.TradeCenter.StopOrders;

public sealed class StopOrderProtocolMapper
{
    private const int ConditionTypeNormal = 2;
    private const int ConditionTypeBreakEvent = 8;
    private const int ConditionTypeDynamicTrack = 16;
    public const int QueryConditionType = 26;

    /// <summary>
    /// Gives the minimum price step for a symbol; a null provider or a step of zero or less turns
    /// alignment off.
    /// </summary>
    private readonly Func<string, double> _priceStepProvider;

    public static bool BelongToStopOrder(int conditionType)
    {
        return conditionType is ConditionTypeNormal or ConditionTypeBreakEvent or ConditionTypeDynamicTrack;
    }

    public static int ResolveQueryDays(ConditionListCategory category)
    {
        return category == ConditionListCategory.Triggered ? 365 : 30;
    }

    public StopOrderProtocolMapper(Func<string, double> priceStepProvider)
    {
        _priceStepProvider = priceStepProvider;
    }

    public static int ToConditionType(StopType stopType, double dynamicTrackUnit)
    {
        // A stop profit with a non-zero tracking unit maps to the dynamic-track type, a break-even
        // maps to its own type whatever the unit, and everything else falls back to the normal
        // type.
        return stopType switch
        {
            StopType.StopProfit when Math.Abs(dynamicTrackUnit) > double.Epsilon => ConditionTypeDynamicTrack,
            StopType.BreakEvent => ConditionTypeBreakEvent,
            _ => ConditionTypeNormal
        };
    }

    public string ToExpression(StopOrderCommand command, DateTime timestamp)
    {
        if (command is null) return string.Empty;
        var tracking = Math.Abs(command.DynamicTrackUnit) > double.Epsilon;
        // The any-price case is tested first, so it wins over a tracking unit; a break-even
        // without tracking, or an unlisted stop type, yields an empty string.
        switch (command.StopType)
        {
            case StopType.StopProfit when command.TriggerPriceType == TriggerPriceType.AnyPrice:
                return "f1241()";
            case StopType.StopProfit when tracking:
                // Sell at 100 with unit 2 gives base 102, Buy gives 98.
                var profitBase = command.TriggerPrice + (command.Side == OrderSide.Sell ? 1 : -1) * command.DynamicTrackUnit;
                return FormatTrack("f1241", profitBase, command.DynamicTrackUnit, timestamp, command.Side);
            case StopType.StopProfit:
                // Sell stop profit and Buy stop loss share one tag, and Buy stop profit and Sell
                // stop loss share the other, so the side is needed to read them back.
                return command.Side == OrderSide.Sell ? Format("f109", command.TriggerPrice) : Format("f108", command.TriggerPrice);
            case StopType.BreakEvent when tracking:
                // Shifted opposite to stop profit: Sell at 100 with unit 2 gives base 98, Buy
                // gives 102.
                var breakEvenBase = command.TriggerPrice + (command.Side == OrderSide.Sell ? -1 : 1) * command.DynamicTrackUnit;
                return FormatTrack("f1242", breakEvenBase, command.DynamicTrackUnit, timestamp, command.Side);
            case StopType.StopLoss:
                return command.Side == OrderSide.Sell ? Format("f108", command.TriggerPrice) : Format("f109", command.TriggerPrice);
            default:
                return string.Empty;
        }
    }

    public static bool TryParseExpression(string expression, OrderSide side, out StopType stopType, out double triggerPrice, out double dynamicTrackUnit)
    {
        stopType = StopType.StopLoss;
        triggerPrice = 0;
        dynamicTrackUnit = 0;
        // Outputs are reset first, so a false result leaves StopLoss, 0 and 0; six characters is
        // the shortest text holding the five-character tag plus one more.
        if (string.IsNullOrWhiteSpace(expression) || expression.Length < 6) return false;
        var tag = expression[..5];
        switch (tag)
        {
            case "f1242":
                stopType = StopType.BreakEvent;
                var breakEvenArgs = ReadArgs(expression);
                if (breakEvenArgs.Length < 4
                    || !TryParseDouble(breakEvenArgs[0], out var basePrice)
                    || !TryParseDouble(breakEvenArgs[1], out dynamicTrackUnit)
                    || !int.TryParse(breakEvenArgs[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var breakEvenDirection))
                {
                    return false;
                }
                // Flag 1 (Sell) adds the unit back and flag 0 (Buy) subtracts it: base 98, unit 2,
                // flag 1 gives trigger 100, as ToExpression encoded it.
                triggerPrice = basePrice + (breakEvenDirection == 1 ? 1 : -1) * dynamicTrackUnit;
                return true;
            case "f1241":
                stopType = StopType.StopProfit;
                var profitArgs = ReadArgs(expression);
                // Only the unit is read and the trigger price stays 0; for f1241() the argument
                // list is one empty string, so the unit stays 0 too.
                if (profitArgs.Length >= 2) TryParseDouble(profitArgs[1], out dynamicTrackUnit);
                return true;
            case "f108(":
                stopType = side == OrderSide.Sell ? StopType.StopLoss : StopType.StopProfit;
                break;
            case "f109(":
                stopType = side == OrderSide.Buy ? StopType.StopLoss : StopType.StopProfit;
                break;
            default:
                return false;
        }

        // Dropping four characters leaves a parenthesised price such as (123.5), and trimming one
        // character from each end leaves 123.5; a failed parse still returns true with trigger
        // price 0.
        var raw = expression[4..];
        if (raw.Length < 2) return false;
        TryParseDouble(raw[1..^1], out triggerPrice);
        return true;
    }

    public double AlignToPriceStep(string symbol, double price)
    {
        var step = _priceStepProvider?.Invoke(symbol) ?? 0;
        if (step <= 0 || price <= 0) return price;
        // Rounds to whole steps with halves away from zero: step 0.2 and price 10.3 give 51.5
        // steps, rounded to 52, about 10.4.
        return Math.Round(price / step, MidpointRounding.AwayFromZero) * step;
    }

    public bool IsAlignedToPriceStep(string symbol, double price)
    {
        var step = _priceStepProvider?.Invoke(symbol) ?? 0;
        if (step <= 0) return true;
        var steps = price / step;
        // The tolerance is in steps, so floating-point error from the division is not counted as
        // misalignment.
        return Math.Abs(steps - Math.Round(steps)) < 0.000001;
    }

    private static int ToDirectionFlag(OrderSide side)
    {
        return side == OrderSide.Buy ? 0 : 1;
    }

    private static string Format(string field, double price)
    {
        return $"{field}({price.ToString("G15", CultureInfo.InvariantCulture)})";
    }

    private static string FormatTrack(string field, double basePrice, double unit, DateTime timestamp, OrderSide side)
    {
        // Writes four comma-separated arguments in the order TryParseExpression reads them: base
        // price, unit, timestamp as yyyyMMddHHmmss, direction flag.
        return string.Concat(
            field,
            "(",
            basePrice.ToString("G15", CultureInfo.InvariantCulture), ",",
            unit.ToString("G15", CultureInfo.InvariantCulture), ",",
            timestamp.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), ",",
            ToDirectionFlag(side).ToString(CultureInfo.InvariantCulture),
            ")");
    }

    private static string[] ReadArgs(string expression)
    {
        // Skips the six-character prefix such as f1241( and strips every trailing parenthesis
        // before splitting on commas.
        return expression[6..].TrimEnd(')').Split(',');
    }

    private static bool TryParseDouble(string text, out double value)
    {
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
