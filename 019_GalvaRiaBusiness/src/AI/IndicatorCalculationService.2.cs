using System.Globalization;

namespace GalvaRia.Business.AI;

public sealed class IndicatorCalculationService
{
    public IndicatorResult Calculate(string indicator, IReadOnlyList<double> closes, IReadOnlyList<double>? highs,
        IReadOnlyList<double>? lows, string parameters)
    {
        // " ma " becomes "MA"; the unsupported-indicator message still echoes the caller's
        // original spelling.
        var normalized = indicator.Trim().ToUpperInvariant();
        // Because empty series are rejected here, every calculator below can index closes without
        // a count-zero check.
        if (closes.Count == 0)
        {
            return new IndicatorResult(normalized, parameters, "没有可用于指标计算的 K 线数据。", new Dictionary<string, double?>());
        }

        return normalized switch
        {
            "MA" => CalculateMa(closes, parameters),
            "EMA" => CalculateEma(closes, parameters),
            "RSI" => CalculateRsi(closes, parameters),
            "MACD" => CalculateMacd(closes, parameters),
            "BOLL" => CalculateBoll(closes, parameters),
            "ATR" => CalculateAtr(closes, highs, lows, parameters),
            "KDJ" => CalculateKdj(closes, highs, lows, parameters),
            "HV" or "VOLATILITY" => CalculateVolatility(closes, parameters),
            _ => new IndicatorResult(normalized, parameters, $"暂不支持指标 {indicator}，当前支持: MA / EMA / RSI / MACD / BOLL / ATR / KDJ / VOLATILITY", new Dictionary<string, double?>())
        };
    }

    private static IndicatorResult CalculateMa(IReadOnlyList<double> closes, string parameters)
    {
        // "10,30,60" yields MA10, MA30 and MA60; no parameters gives MA5 and MA20. A repeated
        // period overwrites the same dictionary key but appears twice in the display text.
        var periods = ParsePeriodList(parameters, 5, 20);
        var outputs = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        var values = new List<string>();

        foreach (var period in periods)
        {
            var value = SimpleMovingAverage(closes, period);
            var key = $"MA{period}";
            outputs[key] = value;
            values.Add($"{key}: {FormatDouble(value)}");
        }

        return new IndicatorResult("MA", parameters, string.Join(" | ", values), outputs);
    }

    private static IndicatorResult CalculateEma(IReadOnlyList<double> closes, string parameters)
    {
        var periods = ParsePeriodList(parameters, 12, 26);
        var outputs = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        var values = new List<string>();

        foreach (var period in periods)
        {
            var value = ExponentialMovingAverage(closes, period);
            var key = $"EMA{period}";
            outputs[key] = value;
            values.Add($"{key}: {FormatDouble(value)}");
        }

        return new IndicatorResult("EMA", parameters, string.Join(" | ", values), outputs);
    }

    private static IndicatorResult CalculateRsi(IReadOnlyList<double> closes, string parameters)
    {
        // Only the first parsed number is used, so "14,28" gives RSI14.
        var period = ParsePeriodList(parameters, 14).First();
        var value = RelativeStrengthIndex(closes, period);
        var key = $"RSI{period}";
        return new IndicatorResult("RSI", parameters, $"{key}: {FormatDouble(value)}", new Dictionary<string, double?>
            {
                [key] = value
            });
    }

    private static IndicatorResult CalculateMacd(IReadOnlyList<double> closes, string parameters)
    {
        var periods = ParsePeriodList(parameters, 12, 26, 9);
        // ElementAtOrDefault yields 0 for missing positions, so "5" gives fast 5, slow 26, signal
        // 9. ParsePeriodList has already dropped non-positive values, so the > 0 test only catches
        // absent entries.
        var fast = periods.ElementAtOrDefault(0) > 0 ? periods[0] : 12;
        var slow = periods.ElementAtOrDefault(1) > 0 ? periods[1] : 26;
        var signal = periods.ElementAtOrDefault(2) > 0 ? periods[2] : 9;
        var key = $"MACD({fast},{slow},{signal})";

        if (closes.Count < Math.Max(slow, signal))
        {
            return new IndicatorResult("MACD", parameters, $"{key}: <none>", new Dictionary<string, double?>
                { ["DIF"] = null, ["DEA"] = null, ["MACD"] = null });
        }

        var difValues = new List<double>();

        // The DIF series starts at the first bar where the slow EMA exists. Each step recomputes
        // both EMAs over the whole prefix, so cost grows quadratically with bar count. If fast
        // exceeds slow, early windows give a null fast EMA and are skipped.
        for (var i = slow - 1; i < closes.Count; i++)
        {
            var window = closes.Take(i + 1).ToArray();
            var fastEma = ExponentialMovingAverage(window, fast);
            var slowEma = ExponentialMovingAverage(window, slow);
            if (fastEma is not null && slowEma is not null)
            {
                difValues.Add(fastEma.Value - slowEma.Value);
            }
        }

        if (difValues.Count < signal)
        {
            return new IndicatorResult("MACD", parameters, $"{key}: <none>", new Dictionary<string, double?>
                { ["DIF"] = null, ["DEA"] = null, ["MACD"] = null });
        }

        // DEA is the signal-period EMA of the DIF series, and the histogram is twice DIF minus
        // DEA.
        var dea = ExponentialMovingAverage(difValues, signal);
        var dif = difValues.LastOrDefault();
        var macdDif = dea is null ? (double?)null : (dif - dea) * 2;
        var outputs = new Dictionary<string, double?>
        {
            ["DIF"] = dif,
            ["DEA"] = dea,
            ["MACD"] = macdDif
        };

        var display = $"{key} DIF: {FormatDouble(dif)} | DEA: {FormatDouble(dea)} | MACD: {FormatDouble(macdDif)}";
        return new IndicatorResult("MACD", parameters, display, outputs);
    }

    private static IndicatorResult CalculateBoll(IReadOnlyList<double> closes, string parameters)
    {
        // The second number is the band width multiplier and must be a positive integer. "20,2.5"
        // fails int parsing for 2.5, so the width falls back to 2.
        var periods = ParsePeriodList(parameters, 20, 2);
        var period = periods.ElementAtOrDefault(0) > 0 ? periods[0] : 20;
        var stdDevFactor = periods.ElementAtOrDefault(1) > 0 ? periods[1] : 2;
        var key = $"BOLL({period},{stdDevFactor})";

        if (closes.Count < period)
        {
            return new IndicatorResult("BOLL", parameters, $"{key}: <none>", new Dictionary<string, double?>
                { ["MID"] = null, ["UP"] = null, ["LOW"] = null });
        }

        var subset = closes.Skip(closes.Count - period).ToArray();
        var middle = subset.Average();
        // Population standard deviation, dividing by period. For closes 1,2,3 the mean is 2, the
        // variance is 2/3, and std ≈ 0.8165.
        var std = Math.Sqrt(subset.Select(value => Math.Pow(value - middle, 2)).Average());
        var up = middle + stdDevFactor * std;
        var low = middle - stdDevFactor * std;
        var display = $"{key} MID: {FormatDouble(middle)} | UP: {FormatDouble(up)} | LOW: {FormatDouble(low)}";
        return new IndicatorResult("BOLL", parameters, display, new Dictionary<string, double?>
        {
            ["MID"] = middle,
            ["UP"] = up,
            ["LOW"] = low
        });
    }

    private static IndicatorResult CalculateAtr(IReadOnlyList<double> closes, IReadOnlyList<double>? highs, IReadOnlyList<double>? lows, string parameters)
    {
        // Highs and lows must align index-for-index with closes. Otherwise the result has an empty
        // dictionary and only a message.
        if (highs is null || lows is null || highs.Count != closes.Count || lows.Count != closes.Count)
        {
            return new IndicatorResult("ATR", parameters, "ATR 需要 K 线的最高价、最低价和收盘价。", new Dictionary<string, double?>());
        }

        var period = ParsePeriodList(parameters, 14).First();
        var key = $"ATR{period}";
        // At least period + 1 closes are needed, because each true range uses the previous bar's
        // close.
        if (closes.Count <= period)
        {
            return new IndicatorResult("ATR", parameters, $"{key}: <none>", new Dictionary<string, double?>
                { [key] = null });
        }

        var trueRanges = new List<double>();

        for (var i = 1; i < closes.Count; i++)
        {
            // True range is the largest of high minus low, |high − previous close| and |low −
            // previous close|.
            var tr = highs[i] - lows[i];
            var hl = Math.Abs(highs[i] - closes[i - 1]);
            var lc = Math.Abs(lows[i] - closes[i - 1]);
            trueRanges.Add(Math.Max(tr, Math.Max(hl, lc)));
        }

        if (trueRanges.Count < period)
        {
            return new IndicatorResult("ATR", parameters, $"{key}: <none>", new Dictionary<string, double?>
                { [key] = null });
        }

        // ATR here is a plain average of the last period true ranges, not a recursive smoothing.
        var value = trueRanges.Skip(trueRanges.Count - period).Average();
        return new IndicatorResult("ATR", parameters, $"{key}: {FormatDouble(value)}", new Dictionary<string, double?>
        {
            [key] = value
        });
    }

    private static IndicatorResult CalculateKdj(IReadOnlyList<double> closes, IReadOnlyList<double>? highs,
        IReadOnlyList<double>? lows, string parameters)
    {
        if (highs is null || lows is null || highs.Count != closes.Count || lows.Count != closes.Count)
        {
            return new IndicatorResult("KDJ", parameters, "KDJ 需要 K 线的最高价、最低价和收盘价。", new Dictionary<string, double?>());
        }

        var periods = ParsePeriodList(parameters, 9, 3, 3);
        var n = periods.ElementAtOrDefault(0) > 0 ? periods[0] : 9;
        var m1 = periods.ElementAtOrDefault(1) > 0 ? periods[1] : 3;
        var m2 = periods.ElementAtOrDefault(2) > 0 ? periods[2] : 3;
        var key = $"KDJ({n},{m1},{m2})";

        if (closes.Count < n)
        {
            return new IndicatorResult("KDJ", parameters, $"{key}: <none>", new Dictionary<string, double?>
                { ["K"] = null, ["D"] = null, ["J"] = null });
        }

        // K and D start at 50 and are smoothed across every window from index n−1 onward, so the
        // result depends on how much history is supplied.
        var k = 50d;
        var d = 50d;

        for (var i = n - 1; i < closes.Count; i++)
        {
            var high = highs.Skip(i - n + 1).Take(n).ToArray();
            var low = lows.Skip(i - n + 1).Take(n).ToArray();
            var maxHigh = high.Max();
            var minLow = low.Min();
            // RSV places the close within the window's high-low range on a 0–100 scale; a flat
            // range gives 50 instead of dividing by zero. High 12, low 8, close 11 gives 75, and
            // with m1 = 3 K moves from 50 to (75 + 2·50)/3 ≈ 58.33.
            var rsv = Math.Abs(maxHigh - minLow) < double.Epsilon ? 50d : (closes[i] - minLow) / (maxHigh - minLow) * 100d;
            k = (rsv + (m1 - 1) * k) / m1;
            d = (k + (m2 - 1) * d) / m2;
        }

        // J can leave the 0–100 range; K 80 and D 60 give J 120.
        var j = 3 * k - 2 * d;
        var display = $"{key} K: {FormatDouble(k)} | D: {FormatDouble(d)} | J: {FormatDouble(j)}";
        return new IndicatorResult("KDJ", parameters, display, new Dictionary<string, double?>
        {
            ["K"] = k,
            ["D"] = d,
            ["J"] = j
        });
    }

    private static IndicatorResult CalculateVolatility(IReadOnlyList<double> closes, string parameters)
    {
        var period = ParsePeriodList(parameters, 20).First();
        var key = $"VOLATILITY{period}";

        // period log returns need period + 1 closes.
        if (closes.Count <= period)
        {
            return new IndicatorResult("VOLATILITY", parameters, $"{key}: <none>", new Dictionary<string, double?>
                { [key] = null });
        }

        var changes = new List<double>();

        for (var i = closes.Count - period; i < closes.Count; i++)
        {
            var previous = closes[i - 1];
            // Steps whose previous close is zero or negative are skipped, so fewer than period
            // returns may feed the statistics.
            if (previous <= 0)
            {
                continue;
            }

            changes.Add(Math.Log(closes[i] / previous));
        }

        if (changes.Count == 0)
        {
            return new IndicatorResult("VOLATILITY", parameters, $"{key}: <none>", new Dictionary<string, double?>
                { [key] = null });
        }

        var mean = changes.Average();
        // Population standard deviation of per-bar log returns, times 100 to read as a percentage.
        // It is not annualised.
        var stdev = Math.Sqrt(changes.Select(item => Math.Pow(item - mean, 2)).Average()) * 100;
        return new IndicatorResult("VOLATILITY", parameters, $"{key}: {FormatDouble(stdev)}%", new Dictionary<string, double?>
        {
            [key] = stdev
        });
    }

    private static int[] ParsePeriodList(string? parameters, params int[] defaults)
    {
        // Null or blank parameters return the caller's defaults array itself.
        if (string.IsNullOrWhiteSpace(parameters))
        {
            return defaults;
        }

        // "5, x, -3, 10" becomes [5, 10]. Non-integers and non-positive numbers become 0 and are
        // filtered out, and if nothing remains the defaults are used.
        var splitSegments = parameters.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var parsed = splitSegments
            .Select(value => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0)
            .Where(value => value > 0)
            .ToArray();
        return parsed.Length > 0 ? parsed : defaults;
    }

    private static double? SimpleMovingAverage(IReadOnlyList<double> closes, int period)
    {
        if (closes.Count < period || period <= 0)
        {
            return null;
        }

        return closes.Skip(closes.Count - period).Average();
    }

    private static double? ExponentialMovingAverage(IReadOnlyList<double> closes, int period)
    {
        if (closes.Count < period || period <= 0)
        {
            return null;
        }

        var smoothing = 2d / (period + 1);
        // The EMA is seeded with the simple average of the first period values, then smoothed
        // recursively over the rest. Period 12 gives a smoothing factor of 2/13 ≈ 0.1538.
        var ema = closes.Take(period).Average();

        for (var i = period; i < closes.Count; i++)
        {
            ema = (closes[i] - ema) * smoothing + ema;
        }

        return ema;
    }

    private static double? RelativeStrengthIndex(IReadOnlyList<double> closes, int period)
    {
        if (closes.Count <= period || period <= 0)
        {
            return null;
        }

        double gains = 0;
        double losses = 0;

        // Sums the last period close-to-close differences, with no prior smoothing. A zero
        // difference counts as a gain of zero.
        for (var i = closes.Count - period; i < closes.Count; i++)
        {
            var diff = closes[i] - closes[i - 1];

            if (diff >= 0)
            {
                gains += diff;
            }
            else
            {
                losses -= diff;
            }
        }

        // With no losses, including an entirely flat window, RSI is pinned at 100.
        if (losses <= 0)
        {
            return 100d;
        }

        var rs = gains / losses;
        // Gains 6 and losses 2 give rs 3, so RSI is 100 − 100/4 = 75.
        return 100 - (100 / (1 + rs));
    }

    private static string FormatDouble(double? value)
    {
        // 1234.5 renders as "1234.5000" regardless of the current culture.
        return value is null ? "<none>" : value.Value.ToString("F4", CultureInfo.InvariantCulture);
    }
}
