/*
 * Converts stop-profit, stop-loss and breakeven-protect commands to and from short function-call
 * expressions, and maps stop types to integer condition codes. ToExpression picks a function name
 * from the stop type, the side and whether a track unit is set. TryParseExpression reverses that
 * and needs the same side to tell stop loss from stop profit. The injected per-symbol price-step
 * lookup is used only by AlignToPriceStep and IsAlignedToPriceStep. Numbers are written and read
 * with the invariant culture, so the text does not change with the machine's locale.
 */
using System;
using System.Globalization;

using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.TradeAdapter;
using GalvaRia.Interface;
using GalvaRia.Interface.Trade;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Util;

namespace GalvaRia.TradeCenter.StopOrders;

/// <summary>
/// 止盈止损与指令表达式之间的协议转换。
/// </summary>
public sealed class StopOrderProtocolMapper
{
    private const int ConditionType_StopProfit = 2;
    private const int ConditionType_StopLoss = 8;
    private const int ConditionType_Protect = 16;

    public const int QueryConditionType = 26;

    /// <summary>
    /// True only for the three stop-order condition codes; any other code, QueryConditionType
    /// included, returns false.
    /// </summary>
    public static bool BelongToStopOrder(int conditionType)
    {
        return conditionType == ConditionType_StopProfit ||
               conditionType == ConditionType_StopLoss ||
               conditionType == ConditionType_Protect;
    }

    public static int ResolveQueryDays(ConditionListCategory category)
    {
        // The default (zero-valued) category looks back 365 days; every other category looks back
        // 30.
        return category == default(ConditionListCategory) ? 365 : 30;
    }

    /// <summary>
    /// May be null, and both step methods then treat the step as 0.
    /// </summary>
    private readonly Func<string, double> priceStepProvider;

    public StopOrderProtocolMapper(Func<string, double> priceStepProvider)
    {
        this.priceStepProvider = priceStepProvider;
    }

    public static int ToConditionType(StopType stopType, double dynamicTrackUnit)
    {
        return stopType switch
        {
            StopType.StopLoss when Math.Abs(dynamicTrackUnit) > double.Epsilon => ConditionType_Protect,
            StopType.BreakevenProtect => ConditionType_StopLoss,
            _ => ConditionType_StopProfit
        };
    }

    public string ToExpression(StopOrderCommand command, DateTime timestamp)
    {
        if (command == null)
        {
            return string.Empty;
        }

        bool hasDynamicTrack = Math.Abs(command.DynamicTrackUnit) > double.Epsilon;
        // Cases are tried top to bottom, so a market-triggered stop loss wins over a trailing one.
        // A BreakevenProtect without a track unit falls to default and gives an empty string.
        switch (command.StopType)
        {
            case StopType.StopLoss when command.TriggerPriceType == TriggerPriceType.Market:
                return "f1241()";
            case StopType.StopLoss when hasDynamicTrack:
                // A sell moves the trailing start up by the unit, any other side moves it down;
                // for example sell, trigger 100, unit 2 gives 102.
                double staticTrackPrice = command.TriggerPrice +
                    (command.Side == OrderSide.Sell ? 1 : -1) * command.DynamicTrackUnit;
                return Function("f1241", staticTrackPrice, command.DynamicTrackUnit, timestamp, command.Side);
            // For the same side, stop profit uses the opposite function to stop loss;
            // TryParseExpression depends on this pairing.
            case StopType.StopLoss when command.Side != OrderSide.Sell:
                return Function("f108", command.TriggerPrice);
            case StopType.StopLoss:
                return Function("f109", command.TriggerPrice);
            case StopType.BreakevenProtect when hasDynamicTrack:
                // The breakeven offset runs the other way: sell, trigger 100, unit 2 gives a lock
                // price of 98.
                double lockedTrackPrice = command.TriggerPrice +
                    (command.Side == OrderSide.Sell ? -1 : 1) * command.DynamicTrackUnit;
                return Function("f1242", lockedTrackPrice, command.DynamicTrackUnit, timestamp, command.Side);
            case StopType.StopProfit when command.Side != OrderSide.Sell:
                return Function("f109", command.TriggerPrice);
            case StopType.StopProfit:
                return Function("f108", command.TriggerPrice);
            default:
                return string.Empty;
        }
    }

    public static bool TryParseExpression(
        string expression,
        OrderSide side,
        out StopType stopType,
        out double triggerPrice,
        out double dynamicTrackUnit)
    {
        stopType = StopType.StopProfit;
        triggerPrice = 0;
        dynamicTrackUnit = 0;

        // At least six characters keep the five-character prefix and GetParameters' slice from
        // index 6 in range.
        if (string.IsNullOrWhiteSpace(expression) || expression.Length < 6)
        {
            return false;
        }

        string prefix = expression[..5];
        if (prefix == "f1242")
        {
            stopType = StopType.BreakevenProtect;
            string[] breakevenMovingParameters = GetParameters(expression);
            if (breakevenMovingParameters.Length < 4 ||
                !TryParseNumber(breakevenMovingParameters[0], out double breakevenLockPrice) ||
                !TryParseNumber(breakevenMovingParameters[1], out dynamicTrackUnit) ||
                !int.TryParse(breakevenMovingParameters[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int breakevenTrackDirection))
            {
                return false;
            }

            // Undoes ToExpression: direction 1 adds the unit and any other value subtracts it.
            // Sell, trigger 100, unit 2 was written as 98 with direction 1, so it reads back as 98
            // + 2 = 100.
            triggerPrice = breakevenLockPrice +
                (breakevenTrackDirection == 1 ? 1 : -1) * dynamicTrackUnit;
            return true;
        }

        if (prefix == "f1241")
        {
            stopType = StopType.StopLoss;
            string[] stopLossParameters = GetParameters(expression);
            // Only the track unit is read back, and triggerPrice stays 0. A bare f1241() yields
            // one empty parameter, so the unit stays 0, and a failed parse still returns true.
            if (stopLossParameters.Length >= 2)
            {
                TryParseNumber(stopLossParameters[1], out dynamicTrackUnit);
            }

            return true;
        }

        // The side picks the type: f108 is a stop loss unless the side is Sell, and f109 is a stop
        // loss unless the side is Buy.
        if (expression.StartsWith("f108(", StringComparison.Ordinal))
        {
            stopType = side != OrderSide.Sell ? StopType.StopLoss : StopType.StopProfit;
        }
        else if (expression.StartsWith("f109(", StringComparison.Ordinal))
        {
            stopType = side != OrderSide.Buy ? StopType.StopLoss : StopType.StopProfit;
        }
        else
        {
            return false;
        }

        // Drops the four-character name, and [1..^1] then strips the parentheses, so f108(3550.5)
        // yields 3550.5. A number that fails to parse leaves triggerPrice at 0 and still returns
        // true.
        string arguments = expression[4..];
        if (arguments.Length < 2)
        {
            return false;
        }

        TryParseNumber(arguments[1..^1], out triggerPrice);
        return true;
    }

    public double AlignToPriceStep(string symbol, double price)
    {
        double step = priceStepProvider?.Invoke(symbol) ?? 0;
        if (step <= 0 || price <= 0)
        {
            return price;
        }

        // Rounds to the nearest step, with halves going away from zero. For step 0.5 and price
        // 10.25 that is 20.5 steps, rounded to 21, giving 10.5.
        return Math.Round(price / step, MidpointRounding.AwayFromZero) * step;
    }

    public bool IsAlignedToPriceStep(string symbol, double price)
    {
        double step = priceStepProvider?.Invoke(symbol) ?? 0;
        if (step <= 0)
        {
            return true;
        }

        // A price passes when its quotient is within 1E-6 of a whole number, which absorbs
        // floating-point error such as 0.3/0.1 = 2.9999999999999996.
        return Math.Abs(price / step - Math.Round(price / step)) < 1E-6;
    }

    // 条件单方向只有买(0)和卖(1)；这里转成它的 0/1 方向传值。
    private static int ProtectDirection(OrderSide side) => side == OrderSide.Buy ? 0 : 1;

    private static string Function(string name, double value)
    {
        return name + "(" + value.ToString("G15", CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>
    /// The arguments go out as value, track, time (yyyyMMddHHmmss) and direction, which are indices
    /// 0 to 3 as TryParseExpression reads them.
    /// </summary>
    private static string Function(string name, double value, double track, DateTime time, OrderSide side)
    {
        return name + "(" +
            value.ToString("G15", CultureInfo.InvariantCulture) + "," +
            track.ToString("G15", CultureInfo.InvariantCulture) + "," +
            time.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "," +
            ProtectDirection(side).ToString(CultureInfo.InvariantCulture) + ")";
    }

    private static string[] GetParameters(string expression)
    {
        // Skips the five-character name and the opening parenthesis, trims closing parentheses,
        // then splits on commas.
        return expression[6..].TrimEnd(')').Split(',');
    }

    private static bool TryParseNumber(string text, out double value)
    {
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
