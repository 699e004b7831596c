/*
 * Backtests and describes simple long-only trading strategies over a list of candle bars.
 * RunStrategyBacktest walks the bars and, at each one, asks CalculateStrategySignal for a 1 (hold
 * long) or 0 (stay flat) signal. That call resolves the strategy name, fills missing parameters
 * with defaults, and dispatches to a moving-average cross, channel breakout or RSI reversion rule.
 * Other helpers validate and canonicalise user parameters, expand a parameter grid into candidate
 * sets, format result messages, and project results into anonymous objects. All methods are static
 * and keep no shared state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Strategy;

internal static class StrategyCapabilityMath
{
    /// <summary>
    /// Starts all-in on the first bar with a positive signal and sells everything when the signal
    /// drops to zero; each side pays feeRate on the traded amount. Example: cash 1000, fee 0.001,
    /// buy at 10 gives 99.9 shares; selling at 11 yields 1098.9 minus 1.0989, so Pnl is 97.8011
    /// (9.78%).
    /// </summary>
    public static StrategyBacktestResult RunStrategyBacktest(
        IReadOnlyList<CandleBarSnapshot> bars,
        string strategy,
        string parameters,
        double initialCapital,
        double feeRate)
    {
        var cash = Math.Max(1, initialCapital);
        var shares = 0.0;
        var entryPrice = 0.0;
        var entryCash = 0.0;
        var entryTime = string.Empty;
        var trades = new List<StrategyTrade>();
        var equityCurve = new List<StrategyEquityPoint>();
        var peakEquity = cash;
        var maxDrawdownPercent = 0.0;

        // Bar 0 is never traded, and the signal is recomputed from scratch for every bar.
        for (var i = 1; i < bars.Count; i++)
        {
            var bar = bars[i];
            var signal = CalculateStrategySignal(bars, strategy, parameters, i);
            // Flooring the close at double.Epsilon keeps the share division from dividing by zero.
            var price = Math.Max(bar.Close, double.Epsilon);
            if (signal > 0 && shares <= 0)
            {
                var fee = cash * Math.Max(0, feeRate);
                shares = (cash - fee) / price;
                entryCash = cash;
                cash = 0;
                entryPrice = price;
                entryTime = bar.DateTime;
            }
            else if (signal <= 0 && shares > 0)
            {
                var gross = shares * price;
                var fee = gross * Math.Max(0, feeRate);
                cash = gross - fee;
                var pnl = cash - entryCash;
                // Pnl is measured against the cash committed at entry, so both fees are already
                // included.
                trades.Add(new StrategyTrade(entryTime, bar.DateTime, entryPrice, price, pnl, entryCash > 0 ? pnl / entryCash * 100 : 0));
                shares = 0;
                entryPrice = 0;
                entryCash = 0;
                entryTime = string.Empty;
            }

            var equity = shares > 0 ? shares * price : cash;
            peakEquity = Math.Max(peakEquity, equity);
            // Drawdown is zero or negative, so Math.Min keeps the deepest fall below the running
            // peak.
            var drawdown = peakEquity > 0 ? (equity - peakEquity) / peakEquity * 100 : 0;
            maxDrawdownPercent = Math.Min(maxDrawdownPercent, drawdown);
            equityCurve.Add(new StrategyEquityPoint(bar.DateTime, equity));
        }

        // A position still open after the last bar is closed at that bar's close, which adds a
        // second equity point with the same time.
        if (shares > 0 && bars.Count > 0)
        {
            var bar = bars[^1];
            var gross = shares * bar.Close;
            var fee = gross * Math.Max(0, feeRate);
            cash = gross - fee;
            var pnl = cash - entryCash;
            trades.Add(new StrategyTrade(entryTime, bar.DateTime, entryPrice, bar.Close, pnl, entryCash > 0 ? pnl / entryCash * 100 : 0));
            equityCurve.Add(new StrategyEquityPoint(bar.DateTime, cash));
        }

        var finalEquity = equityCurve.Count > 0 ? equityCurve[^1].Equity : cash;
        var grossProfit = trades.Where(item => item.Pnl > 0).Sum(item => item.Pnl);
        var grossLoss = Math.Abs(trades.Where(item => item.Pnl < 0).Sum(item => item.Pnl));
        return new StrategyBacktestResult(
            finalEquity,
            initialCapital > 0 ? (finalEquity - initialCapital) / initialCapital * 100 : 0,
            maxDrawdownPercent,
            trades.Count > 0 ? trades.Count(item => item.Pnl > 0) * 100.0 / trades.Count : 0,
            grossLoss > 0 ? grossProfit / grossLoss : grossProfit > 0 ? 999 : 0,
            trades,
            equityCurve);
    }

    /// <summary>
    /// Parameters are a comma list; unparsable or non-positive entries are dropped, and a missing
    /// value falls back to a default. The defaults are breakout 20,10; RSI 14,30,60; and MA cross
    /// 5,20. An unknown strategy name runs the MA cross.
    /// </summary>
    public static int CalculateStrategySignal(IReadOnlyList<CandleBarSnapshot> bars, string strategy, string parameters, int index)
    {
        var strategyName = NormalizeStrategyName(strategy);
        var values = ParseIntList(parameters);
        return strategyName switch
        {
            "breakout" => CalculateBreakoutSignal(bars, index, values.ElementAtOrDefault(0) == 0 ? 20 : values[0], values.ElementAtOrDefault(1) == 0 ? 10 : values[1]),
            "rsi_reversion" => CalculateRsiReversionSignal(bars, index, values.ElementAtOrDefault(0) == 0 ? 14 : values[0], values.ElementAtOrDefault(1) == 0 ? 30 : values[1], values.ElementAtOrDefault(2) == 0 ? 60 : values[2]),
            _ => CalculateMaCrossSignal(bars, index, values.ElementAtOrDefault(0) == 0 ? 5 : values[0], values.ElementAtOrDefault(1) == 0 ? 20 : values[1])
        };
    }

    /// <summary>
    /// Picks one of four labels from the previous and current signals: entering long, exiting to
    /// flat, staying long or staying flat. It then appends the latest close to four decimals; bars
    /// must not be empty.
    /// </summary>
    public static string BuildPaperRunReason(IReadOnlyList<CandleBarSnapshot> bars, string strategy, string parameters, int signal, int previousSignal)
    {
        var label = signal > 0 && previousSignal <= 0 ? "由空仓转为多头" : signal <= 0 && previousSignal > 0 ? "由多头转为空仓" : signal > 0 ? "继续保持多头" : "继续保持空仓";
        return $"{NormalizeStrategyName(strategy)}({parameters}) 当前{label}，最新收盘 {FormatNumber(bars[^1].Close, 4)}";
    }

    /// <summary>
    /// Builds a single-line summary whose return, drawdown and win-rate percentages carry an
    /// explicit sign.
    /// </summary>
    public static string BuildStrategyBacktestMessage(string code, string strategy, string parameters, StrategyBacktestResult result)
    {
        return $"{code} {NormalizeStrategyName(strategy)}({parameters}) 回测" +
               $" | 收益率 {FormatSigned(result.ReturnPercent, 2)}%" +
               $" | 最大回撤 {FormatSigned(result.MaxDrawdownPercent, 2)}%" +
               $" | 胜率 {FormatSigned(result.WinRatePercent, 2)}%" +
               $" | 交易 {result.Trades.Count} 次";
    }

    /// <summary>
    /// Exposes only the headline figures; the trade count appears under the property name Count.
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
            result.Trades.Count,
        };
    }

    public static object ProjectTrade(StrategyTrade trade)
    {
        return new
        {
            trade.EntryTime,
            trade.ExitTime,
            trade.EntryPrice,
            trade.ExitPrice,
            trade.Pnl,
            trade.ReturnPercent,
        };
    }

    /// <summary>
    /// A grid such as "fast=5|10;slow=20|30" expands to the cartesian product "5,20", "5,30",
    /// "10,20", "10,30". If nothing valid parses, fixed preset sets for the strategy are returned.
    /// </summary>
    public static List<string> BuildParameterSets(string strategy, string grid)
    {
        var parsed = ParseParameterGrid(grid);
        var strategyName = NormalizeStrategyName(strategy);
        if (parsed.Count == 0)
        {
            return strategyName switch
            {
                "breakout" => ["10,5", "20,10", "40,20"],
                "rsi_reversion" => ["10,30,60", "14,30,60", "20,35,65"],
                _ => ["3,20", "5,20", "8,30", "10,60"],
            };
        }

        var keys = parsed.Keys.ToArray();
        var results = new List<string>();
        BuildParameterSetRecursive(parsed, keys, 0, new List<int>(), results);
        return results;
    }

    /// <summary>
    /// Returns false for an unknown strategy, blank input or a wrong value count. It also rejects
    /// any value outside 1..500 and any set that breaks the strategy's ordering rule. On success
    /// the parameters come back canonical, so " 05, 20" becomes "5,20".
    /// </summary>
    public static bool TryValidateBacktestParameters(string inputStrategy, string inputParameters, out string strategy, out string parameters)
    {
        strategy = ResolveStrategyName(inputStrategy) ?? string.Empty;
        parameters = string.Empty;
        if (strategy.Length == 0 || string.IsNullOrWhiteSpace(inputParameters))
        {
            return false;
        }

        var rawValues = inputParameters.Split(',', StringSplitOptions.TrimEntries);
        var expectedCount = strategy == "rsi_reversion" ? 3 : 2;
        if (rawValues.Length != expectedCount)
        {
            return false;
        }

        var values = new int[rawValues.Length];
        for (var i = 0; i < rawValues.Length; i++)
        {
            // NumberStyles.None rejects signs, decimals and thousands separators, so only plain
            // digits pass.
            if (!int.TryParse(rawValues[i], NumberStyles.None, CultureInfo.InvariantCulture, out values[i]) || values[i] < 1 || values[i] > 500)
            {
                return false;
            }
        }

        var valid = strategy switch
        {
            "ma_cross" => values[0] < values[1],
            "breakout" => values[0] >= 2 && values[1] <= values[0],
            "rsi_reversion" => values[0] >= 2 && values[1] < values[2] && values[2] < 100,
            _ => false
        };
        if (valid)
        {
            parameters = string.Join(",", values.Select(value => value.ToString(CultureInfo.InvariantCulture)));
        }

        return valid;
    }

    public static string NormalizeStrategyName(string strategy)
    {
        return ResolveStrategyName(strategy) ?? "ma_cross";
    }

    /// <summary>
    /// Trims the name, turns hyphens into underscores and lowercases it before matching aliases;
    /// returns null when no alias matches, so callers can tell an unknown name from a known one.
    /// </summary>
    private static string? ResolveStrategyName(string strategy)
    {
        var lower = (strategy ?? string.Empty).Trim().Replace("-", "_", StringComparison.Ordinal).ToLowerInvariant();
        return lower switch
        {
            "ma" or "macross" or "ma_cross" or "moving_average_cross" => "ma_cross",
            "breakout" or "break" or "channel_breakout" => "breakout",
            "rsi" or "rsi_reversion" or "mean_reversion" => "rsi_reversion",
            _ => null
        };
    }

    /// <summary>
    /// Accepts English and Chinese aliases; null or unmatched input becomes "trend". The canonical
    /// multi-factor value uses a hyphen, although input hyphens are turned into underscores before
    /// matching.
    /// </summary>
    public static string NormalizeStrategyStyle(string style)
    {
        var lower = (style ?? "trend").Trim().Replace("-", "_", StringComparison.Ordinal).ToLowerInvariant();
        return lower switch
        {
            "breakout" or "break" or "突破" => "breakout",
            "range" or "反转" or "震荡" or "区间" or "网格" or "reversion" or "mean_reversion" or "oscillation" or "grid" or "均值回归" => "reversion",
            "波动" or "volatility" => "volatility",
            "multi_factor" or "factor" or "多因子" => "multi-factor",
            _ => "trend",
        };
    }

    /// <summary>
    /// Drops blank entries, so "a,,b " yields two items.
    /// </summary>
    public static string[] ParseCsv(string csv)
    {
        return string.IsNullOrWhiteSpace(csv)
            ? Array.Empty<string>()
            : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// If min exceeds max, min wins.
    /// </summary>
    public static int Clamp(int value, int min, int max)
    {
        return Math.Max(min, Math.Min(max, value));
    }

    /// <summary>
    /// Slow is forced above fast. The signal stays 0 until index+1 bars exist for the slow average.
    /// Example: with 5,20 at index 19, it compares the mean close of bars 15..19 against that of
    /// bars 0..19.
    /// </summary>
    private static int CalculateMaCrossSignal(IReadOnlyList<CandleBarSnapshot> bars, int index, int fast, int slow)
    {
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
    /// Walks back from index to the latest bar that closed above the highest high of the preceding
    /// window bars (long) or below the lowest low of the preceding exitWindow bars (flat). Either
    /// channel excludes the bar being tested, so the last breakout or breakdown stays in force
    /// until the opposite one occurs.
    /// </summary>
    private static int CalculateBreakoutSignal(IReadOnlyList<CandleBarSnapshot> bars, int index, int window, int exitWindow)
    {
        window = Math.Max(2, window);
        exitWindow = Math.Max(1, exitWindow);
        while (index >= window)
        {
            var bar = bars[index];
            var entryLine = bars.Skip(index - window).Take(window).Max(item => item.High);
            var exitLine = bars.Skip(Math.Max(0, index - exitWindow)).Take(Math.Min(exitWindow, index)).Min(item => item.Low);
            if (bar.Close > entryLine)
            {
                return 1;
            }

            if (bar.Close < exitLine)
            {
                return 0;
            }

            index--;
        }
        // With no crossing found, the signal stays flat.
        return 0;
    }

    /// <summary>
    /// Scans backward like the breakout rule: the most recent bar with RSI at or below lower gives
    /// long, and the most recent at or above upper gives flat. The index &gt;= period bound keeps
    /// CalculateRsi from reading before bar 0.
    /// </summary>
    private static int CalculateRsiReversionSignal(IReadOnlyList<CandleBarSnapshot> bars, int index, int period, int lower, int upper)
    {
        period = Math.Max(2, period);
        while (index >= period)
        {
            var rsi = CalculateRsi(bars, index, period);
            if (rsi <= lower)
            {
                return 1;
            }

            if (rsi >= upper)
            {
                return 0;
            }

            index--;
        }
        return 0;
    }

    /// <summary>
    /// Uses plain sums of the last period close-to-close changes, without smoothing; a zero change
    /// counts toward gains. Example: gains 3 and losses 1 give RS 3 and RSI 75. No losses at all,
    /// including a flat run, gives 100.
    /// </summary>
    private static double CalculateRsi(IReadOnlyList<CandleBarSnapshot> bars, int index, int period)
    {
        var gains = 0.0;
        var losses = 0.0;
        for (var i = index - period + 1; i <= index; i++)
        {
            var change = bars[i].Close - bars[i - 1].Close;
            if (change >= 0)
            {
                gains += change;
            }
            else
            {
                losses -= change;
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
    /// Depth-first expansion: each level appends one value for its key, recurses, then removes that
    /// value so the shared list can be reused by the next branch.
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
    /// Parts without "=" are skipped. Values are split on "|", and non-positive or unparsable ones
    /// are removed along with duplicates. Keys compare case-insensitively, and a repeated key keeps
    /// its last non-empty list.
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
                .Select(item => int.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0)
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
            .Select(item => int.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0)
            .Where(item => item > 0)
            .ToArray();
    }

    private static string FormatNumber(double? value, int decimals)
    {
        return value is null ? "--" : value.Value.ToString($"F{decimals}", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Zero formats with a plus sign; null becomes "--".
    /// </summary>
    private static string FormatSigned(double? value, int decimals)
    {
        if (value is null)
        {
            return "--";
        }

        var text = Math.Abs(value.Value).ToString($"F{decimals}", CultureInfo.InvariantCulture);
        return value.Value >= 0 ? $"+{text}" : $"-{text}";
    }
}

/// <summary>
/// Percent fields are on a 0–100 scale, and MaxDrawdownPercent is zero or negative. EquityCurve has
/// one point per bar from index 1, plus a closing point when a position was still open at the end.
/// </summary>
internal sealed record StrategyBacktestResult(
    double FinalEquity,
    double ReturnPercent,
    double MaxDrawdownPercent,
    double WinRatePercent,
    double ProfitFactor,
    IReadOnlyList<StrategyTrade> Trades,
    IReadOnlyList<StrategyEquityPoint> EquityCurve);
