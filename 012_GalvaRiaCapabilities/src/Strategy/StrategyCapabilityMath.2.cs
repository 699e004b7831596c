/*
 * Simulates long-only trading strategies over a bar series and formats their results.
 * RunStrategyBacktest asks CalculateStrategySignal for a 0 or 1 signal at each bar. That method
 * normalizes the strategy name, parses the comma-separated parameters and dispatches to a
 * moving-average cross, a channel breakout or an RSI reversion rule. The signal rules keep no
 * state: breakout and RSI carry a position by walking back bar by bar to the last decisive bar.
 * BuildParameterSets expands a key=values grid into parameter strings for the same parser, and the
 * remaining builders turn a StrategyBacktestResult into text or anonymous objects.
 */
using System.Globalization;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Strategy;

internal static class StrategyCapabilityMath
{
    /// <summary>
    /// Holds at most one all-in long position, trading at each bar's close. Bar 0 is never traded
    /// or recorded. With fewer than two bars no trade happens, and final equity is initialCapital
    /// raised to at least 1.
    /// </summary>
    public static StrategyBacktestResult RunStrategyBacktest(IReadOnlyList<CandleBarSnapshot> bars, string strategy, string parameters, double initialCapital, double feeRate)
    {
        // The floor of 1 applies only to the simulation; the return percent at the end divides by
        // the unclamped initialCapital.
        var capital = Math.Max(1d, initialCapital);
        var units = 0d;
        var entryPrice = 0d;
        var entryFee = 0d;
        var entryTime = string.Empty;
        var trades = new List<StrategyTrade>();
        var equityCurve = new List<StrategyEquityPoint>();
        var peak = capital;
        var maxDrawdown = 0d;

        for (var index = 1; index < bars.Count; index++)
        {
            var bar = bars[index];
            var signal = CalculateStrategySignal(bars, strategy, parameters, index);
            // Clamping keeps the price positive, so the division on entry never divides by zero.
            var price = Math.Max(bar.Close, double.Epsilon);
            if (signal > 0 && units <= 0)
            {
                // Units are bought with the full pre-fee capital, and the entry fee only reduces
                // the cash figure. The entry fee is kept and charged again on exit, so it reaches
                // equity and pnl. For example, with capital 1000, price 50 and fee 0.001, this buys
                // 20 units and capital becomes 999.
                units = capital / price;
                var fee = capital * Math.Max(0, feeRate);
                capital -= fee;
                entryFee = fee;
                entryPrice = price;
                entryTime = bar.DateTime;
            }
            else if (signal <= 0 && units > 0)
            {
                // Continuing the entry example above, selling 20 units at 55 gives gross 1100 and
                // an exit fee of 1.1, so capital becomes 1100 - 1.1 - 1 = 1097.9.
                var grossProceeds = units * price;
                var entryCost = units * entryPrice;
                var fee = grossProceeds * Math.Max(0, feeRate);
                var pnl = grossProceeds - entryCost - fee - entryFee;
                capital = grossProceeds - fee - entryFee;
                // Trade return is net pnl over entry notional, as a percent. For example, 20 units
                // from 50 to 55 with fee 0.001 gives pnl 100 - 1.1 - 1 = 97.9, which is 9.79%.
                trades.Add(new StrategyTrade(entryTime, bar.DateTime, entryPrice, price, pnl, entryCost > 0 ? pnl / entryCost * 100d : 0d));
                // Zeroing units marks the account flat, which is the condition the entry branch
                // tests.
                units = 0;
                entryPrice = 0;
                entryFee = 0;
                entryTime = string.Empty;
            }

            // While holding, equity is marked at the close with neither the entry fee nor the
            // pending exit fee deducted.
            var currentEquity = units > 0 ? units * price : capital;
            peak = Math.Max(peak, currentEquity);
            // Drawdown is zero or negative; peak 1000 and equity 900 give -10, and maxDrawdown
            // keeps the most negative value seen.
            var drawdown = peak > 0 ? (currentEquity - peak) / peak * 100d : 0d;
            maxDrawdown = Math.Min(maxDrawdown, drawdown);
            equityCurve.Add(new StrategyEquityPoint(bar.DateTime, currentEquity));
        }

        // A position still open is closed at the last raw close. This appends a second equity
        // point with the same timestamp as the loop's last point, holding the fee-adjusted
        // capital.
        if (units > 0)
        {
            var lastBar = bars[^1];
            var grossProceeds = units * lastBar.Close;
            var entryCost = units * entryPrice;
            var fee = grossProceeds * Math.Max(0, feeRate);
            var pnl = grossProceeds - entryCost - fee - entryFee;
            capital = grossProceeds - fee - entryFee;
            trades.Add(new StrategyTrade(entryTime, lastBar.DateTime, entryPrice, lastBar.Close, pnl, entryCost > 0 ? pnl / entryCost * 100d : 0d));
            equityCurve.Add(new StrategyEquityPoint(lastBar.DateTime, capital));
        }

        var finalEquity = equityCurve.Count > 0 ? equityCurve[^1].Equity : capital;
        var wins = trades.Count(item => item.Pnl > 0);
        var grossWin = trades.Where(item => item.Pnl > 0).Sum(item => item.Pnl);
        // Profit factor is gross wins over gross losses. With wins and no losses it is set to 999;
        // with neither wins nor losses it is 0.
        var grossLoss = Math.Abs(trades.Where(item => item.Pnl < 0).Sum(item => item.Pnl));
        return new StrategyBacktestResult(
            finalEquity,
            initialCapital > 0 ? (finalEquity - initialCapital) / initialCapital * 100d : 0d,
            maxDrawdown,
            trades.Count > 0 ? wins * 100d / trades.Count : 0d,
            grossLoss > 0 ? grossWin / grossLoss : grossWin > 0 ? 999 : 0,
            trades,
            equityCurve);
    }

    /// <summary>
    /// Parameters are reparsed on every call. ParseIntList drops zero, negative and unparseable
    /// entries, so later values shift left: "abc,30" yields [30], giving ma_cross a fast of 30 and
    /// the default slow of 20, which the MA rule raises to 31. Missing positions take the defaults
    /// shown, and parameters must not be null.
    /// </summary>
    public static int CalculateStrategySignal(IReadOnlyList<CandleBarSnapshot> bars, string strategy, string parameters, int index)
    {
        var normalized = NormalizeStrategyName(strategy);
        var values = ParseIntList(parameters);
        return normalized switch
        {
            "breakout" => CalculateBreakoutSignal(bars, index, values.ElementAtOrDefault(0) == 0 ? 20 : values[0], values.ElementAtOrDefault(1) == 0 ? 10 : values[1]),
            "rsi_reversion" => CalculateRsiReversionSignal(bars, index, values.ElementAtOrDefault(0) == 0 ? 14 : values[0], values.ElementAtOrDefault(1) == 0 ? 30 : values[1], values.ElementAtOrDefault(2) == 0 ? 60 : values[2]),
            _ => CalculateMaCrossSignal(bars, index, values.ElementAtOrDefault(0) == 0 ? 5 : values[0], values.ElementAtOrDefault(1) == 0 ? 20 : values[1])
        };
    }

    public static string BuildPaperRunReason(IReadOnlyList<CandleBarSnapshot> bars, string strategy, string parameters, int signal, int previousSignal)
    {
        // The four phrases cover staying long, going from flat to long, going from long to flat
        // and staying flat. They are chosen from the signs of the current and previous signal.
        // bars must be non-empty to read the latest close.
        var action = signal > 0 ? previousSignal > 0 ? "继续保持多头" : "由空仓转为多头" : previousSignal > 0 ? "由多头转为空仓" : "继续保持空仓";
        return $"{NormalizeStrategyName(strategy)}({parameters}) 当前{action}，最新收盘 {FormatNumber(bars[^1].Close, 4)}";
    }

    public static string BuildStrategyBacktestMessage(string code, string strategy, string parameters, StrategyBacktestResult result)
    {
        // Percentages carry an explicit sign and two decimals, so max drawdown shows as a negative
        // value or +0.00.
        return $"{code} {NormalizeStrategyName(strategy)}({parameters}) 回测" +
               $" | 收益率 {FormatSigned(result.ReturnPercent, 2)}%" +
               $" | 最大回撤 {FormatSigned(result.MaxDrawdownPercent, 2)}%" +
               $" | 胜率 {FormatSigned(result.WinRatePercent, 2)}%" +
               $" | 交易 {result.Trades.Count} 次";
    }

    /// <summary>
    /// The summary carries the trade count but not the trade list or the equity curve.
    /// </summary>
    public static object ProjectBacktestSummary(StrategyBacktestResult result)
    {
        return new
        {
            result.FinalEquity,
            result.ReturnPercent,
            result.MaxDrawdownPercent,
            result.WinRatePercent,
            result.ProfitFactor,
            TradeCount = result.Trades.Count
        };
    }

    public static object ProjectTrade(StrategyTrade trade)
    {
        return new
        {
            EntryTime = trade.EntryTime,
            ExitTime = trade.ExitTime,
            trade.EntryPrice,
            trade.ExitPrice,
            trade.Pnl,
            trade.ReturnPercent
        };
    }

    /// <summary>
    /// A grid such as "fast=5|8;slow=20|30" yields the Cartesian product "5,20", "5,30", "8,20",
    /// "8,30". CalculateStrategySignal reads these by position, so key names only set the order and
    /// merge repeats. When no key has a valid value, per-strategy preset sets are returned instead.
    /// </summary>
    public static List<string> BuildParameterSets(string strategy, string grid)
    {
        var parsed = ParseParameterGrid(grid);
        var normalized = NormalizeStrategyName(strategy);
        if (parsed.Count == 0)
        {
            return normalized switch
            {
                "breakout" => ["10,5", "20,10", "40,20"],
                "rsi_reversion" => ["10,30,60", "14,30,60", "20,35,65"],
                _ => ["3,20", "5,20", "8,30", "10,60"]
            };
        }

        var keys = parsed.Keys.ToArray();
        var result = new List<string>();
        BuildParameterSetRecursive(parsed, keys, 0, [], result);
        return result;
    }

    public static string NormalizeStrategyName(string strategy)
    {
        // Null becomes ma_cross and hyphens become underscores before matching, so
        // "Moving-Average-Cross" matches. Unknown names also fall back to ma_cross.
        var normalized = (strategy ?? "ma_cross").Trim().Replace("-", "_", StringComparison.Ordinal).ToLowerInvariant();
        return normalized switch
        {
            "ma" or "macross" or "ma_cross" or "moving_average_cross" => "ma_cross",
            "breakout" or "break" or "channel_breakout" => "breakout",
            "rsi" or "rsi_reversion" or "mean_reversion" => "rsi_reversion",
            _ => "ma_cross"
        };
    }

    public static string NormalizeStrategyStyle(string style)
    {
        // Hyphens become underscores before matching, yet the multi-factor result keeps its
        // hyphen. Chinese aliases are accepted next to the English ones, and anything else becomes
        // trend.
        var normalized = (style ?? "trend").Trim().Replace("-", "_", StringComparison.Ordinal).ToLowerInvariant();
        return normalized switch
        {
            "breakout" or "break" or "突破" => "breakout",
            "反转" or "reversion" or "mean_reversion" or "均值回归" => "reversion",
            "波动" or "volatility" => "volatility",
            "multi_factor" or "factor" or "多因子" => "multi-factor",
            _ => "trend"
        };
    }

    /// <summary>
    /// Null or whitespace input yields an empty array; entries are trimmed and blank ones dropped.
    /// </summary>
    public static string[] ParseCsv(string? csv)
    {
        return string.IsNullOrWhiteSpace(csv)
            ? []
            : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// When min exceeds max, the outer Max wins and min is returned.
    /// </summary>
    public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));

    private static int CalculateMaCrossSignal(IReadOnlyList<CandleBarSnapshot> bars, int index, int fast, int slow)
    {
        // Forces slow above fast, so "20,5" becomes fast 20 and slow 21. The signal stays 0 until
        // slow closes up to index exist. After that it is 1 only while the fast average of closes
        // ending at index is strictly above the slow average.
        fast = Math.Max(1, fast);
        slow = Math.Max(fast + 1, slow);
        if (index + 1 < slow)
        {
            return 0;
        }

        var fastAverage = bars.Skip(index - fast + 1).Take(fast).Average(item => item.Close);
        var slowAverage = bars.Skip(index - slow + 1).Take(slow).Average(item => item.Close);
        return fastAverage > slowAverage ? 1 : 0;
    }

    /// <summary>
    /// Both windows exclude the current bar. A close above the prior window's highest high gives 1,
    /// and a close below the prior exitWindow bars' lowest low gives 0. Otherwise the previous
    /// bar's result is reused through recursion, so a position persists between breakouts until
    /// index drops below window, which gives 0.
    /// </summary>
    private static int CalculateBreakoutSignal(IReadOnlyList<CandleBarSnapshot> bars, int index, int window, int exitWindow)
    {
        window = Math.Max(2, window);
        exitWindow = Math.Max(1, exitWindow);
        if (index < window)
        {
            return 0;
        }

        var bar = bars[index];
        var highestHigh = bars.Skip(index - window).Take(window).Max(item => item.High);
        // Because index is at least window, which is at least 2, Take gets at least one bar and
        // Min never sees an empty sequence.
        var lowestLow = bars.Skip(Math.Max(0, index - exitWindow)).Take(Math.Min(exitWindow, index)).Min(item => item.Low);
        if (bar.Close > highestHigh)
        {
            return 1;
        }

        return bar.Close < lowestLow ? 0 : CalculateBreakoutSignal(bars, index - 1, window, exitWindow);
    }

    /// <summary>
    /// Applies hysteresis: an RSI at or below lower enters and one at or above upper exits. A value
    /// in between defers to the previous bar, down to the warm-up bound. With defaults 30 and 60,
    /// RSI readings of 25, 45 and 55 all give 1.
    /// </summary>
    private static int CalculateRsiReversionSignal(IReadOnlyList<CandleBarSnapshot> bars, int index, int period, int lower, int upper)
    {
        period = Math.Max(2, period);
        if (index < period)
        {
            return 0;
        }

        var rsi = CalculateRsi(bars, index, period);
        if (rsi <= lower)
        {
            return 1;
        }

        return rsi >= upper ? 0 : CalculateRsiReversionSignal(bars, index - 1, period, lower, upper);
    }

    /// <summary>
    /// Sums plain gains and losses over the last period close-to-close changes, with no smoothing.
    /// The caller's index &gt;= period check keeps current - 1 at 0 or above. Gains of 6 and losses
    /// of 2 give RS 3 and RSI 75. No losses at all, flat prices included, give 100.
    /// </summary>
    private static double CalculateRsi(IReadOnlyList<CandleBarSnapshot> bars, int index, int period)
    {
        var gains = 0d;
        var losses = 0d;
        for (var current = index - period + 1; current <= index; current++)
        {
            var delta = bars[current].Close - bars[current - 1].Close;
            if (delta >= 0)
            {
                gains += delta;
            }
            else
            {
                losses -= delta;
            }
        }

        if (losses <= 0)
        {
            return 100;
        }

        var relativeStrength = gains / losses;
        return 100 - 100 / (1 + relativeStrength);
    }

    /// <summary>
    /// Walks the keys depth-first. Each value is pushed, the remaining keys are expanded, then the
    /// value is popped, which restores the shared list before the next value.
    /// </summary>
    private static void BuildParameterSetRecursive(Dictionary<string, int[]> grid, string[] keys, int index, List<int> values, List<string> result)
    {
        if (index >= keys.Length)
        {
            result.Add(string.Join(',', values));
            return;
        }

        foreach (var value in grid[keys[index]])
        {
            values.Add(value);
            BuildParameterSetRecursive(grid, keys, index + 1, values, result);
            values.RemoveAt(values.Count - 1);
        }
    }

    /// <summary>
    /// Splits each ';' segment at its first '=' and skips segments without one. Values are
    /// separated by '|'; non-positive or unparseable ones are dropped and duplicates removed, and a
    /// key left with no values is omitted. Keys match case-insensitively, so a repeated key
    /// replaces earlier values. grid must not be null.
    /// </summary>
    private static Dictionary<string, int[]> ParseParameterGrid(string grid)
    {
        var result = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in grid.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = part.Split('=', 2, StringSplitOptions.TrimEntries);
            if (pair.Length != 2)
            {
                continue;
            }

            var values = pair[1].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(item => int.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0)
                .Where(item => item > 0)
                .Distinct()
                .ToArray();
            if (values.Length > 0)
            {
                result[pair[0]] = values;
            }
        }

        return result;
    }

    private static int[] ParseIntList(string parameters)
    {
        return parameters.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(item => int.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0)
            .Where(item => item > 0)
            .ToArray();
    }

    /// <summary>
    /// Null prints as "--", and the invariant culture makes the decimal separator '.'.
    /// </summary>
    private static string FormatNumber(double? value, int decimals)
    {
        return value.HasValue ? value.Value.ToString($"F{decimals}", CultureInfo.InvariantCulture) : "--";
    }

    /// <summary>
    /// Negative zero is not below zero, so it prints as +0.00. A value that rounds to zero keeps
    /// its sign, so -0.001 gives -0.00.
    /// </summary>
    private static string FormatSigned(double? value, int decimals)
    {
        if (!value.HasValue)
        {
            return "--";
        }

        var text = Math.Abs(value.Value).ToString($"F{decimals}", CultureInfo.InvariantCulture);
        return value.Value >= 0 ? "+" + text : "-" + text;
    }
}

/// <summary>
/// ReturnPercent, MaxDrawdownPercent (zero or negative) and WinRatePercent are percentages.
/// EquityCurve has one point per bar after the first, plus a closing point when a position stays
/// open at the end.
/// </summary>
internal sealed record StrategyBacktestResult(
    double FinalEquity,
    double ReturnPercent,
    double MaxDrawdownPercent,
    double WinRatePercent,
    double ProfitFactor,
    IReadOnlyList<StrategyTrade> Trades,
    IReadOnlyList<StrategyEquityPoint> EquityCurve);
