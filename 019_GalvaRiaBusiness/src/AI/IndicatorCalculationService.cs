/*
 * Computes technical indicators from price bars in two forms. Calculate returns only the latest
 * value of one indicator with a text summary, while CalculateSeries returns a per-bar series with
 * warmup lengths and algorithm labels. Calculate sends MA, EMA, RSI, MACD and ATR (when highs and
 * lows match closes in length) through CalculateSeries and keeps the last value of each series;
 * BOLL, KDJ and volatility are computed directly over the tail of the closes. The series methods
 * treat a bar that fails the mask or holds a missing or non-finite value as a break: running sums
 * reset and warmup starts again from the next bar.
 */
using GalvaRia.Interface.Capabilities.Ports;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalvaRia.Business.AI;

/// <summary>
/// Declares no fields, so each result depends only on the arguments of that call.
/// </summary>
public sealed class IndicatorCalculationService
{
    /// <summary>
    /// Returns the latest value of the requested indicator, keyed by names such as MA5, DIF or K,
    /// plus a one-line summary. Highs and lows are only read by ATR and KDJ. An unknown name yields
    /// a message and an empty value map rather than an exception.
    /// </summary>
    public IndicatorResult Calculate(string indicator, IReadOnlyList<double> closes, IReadOnlyList<double> highs, IReadOnlyList<double> lows, string parameters)
    {
        ArgumentNullException.ThrowIfNull(indicator);
        ArgumentNullException.ThrowIfNull(closes);

        // Trimming and upper-casing lets " ema" and "EMA" pick the same branch; the normalized
        // name, not the raw one, is what the result carries.
        string normalizedIndicator = indicator.Trim().ToUpperInvariant();
        // An empty close list is answered before dispatch, so none of the calculators below ever
        // sees zero bars.
        if (closes.Count == 0)
        {
            return new IndicatorResult(normalizedIndicator, parameters, "没有可用于指标计算的 K 线数据。", new Dictionary<string, double?>());
        }

        // The ATR guard is checked before the plain ATR arm: when highs or lows are missing or
        // differ in length from closes, CalculateAtr reports that all three price lists are
        // required instead of producing a series of nulls.
        return normalizedIndicator switch
        {
            "MA" or "EMA" or "RSI" or "MACD" => CalculateFromSeries(normalizedIndicator, closes, highs, lows, parameters),
            "BOLL" => CalculateBoll(closes, parameters),
            "ATR" when highs is null || lows is null || highs.Count != closes.Count || lows.Count != closes.Count => CalculateAtr(closes, highs, lows, parameters),
            "ATR" => CalculateFromSeries(normalizedIndicator, closes, highs, lows, parameters),
            "KDJ" => CalculateKdj(closes, highs, lows, parameters),
            "HV" or "VOLATILITY" => CalculateVolatility(closes, parameters),
            _ => new IndicatorResult(normalizedIndicator, parameters, $"暂不支持指标 {indicator}，当前支持: MA / EMA / RSI / MACD / BOLL / ATR / KDJ / VOLATILITY", new Dictionary<string, double?>()),
        };
    }

    /// <summary>
    /// Returns one aligned series per output key, each exactly as long as closes, with null
    /// wherever a value cannot yet be computed. Only MA, EMA, RSI, MACD and ATR have series; any
    /// other name, BOLL and KDJ included, gets an empty snapshot.
    /// </summary>
    public IndicatorSeriesSnapshot CalculateSeries(
        string indicator,
        IReadOnlyList<double?> closes,
        IReadOnlyList<double?>? highs,
        IReadOnlyList<double?>? lows,
        string parameters,
        IReadOnlyList<bool>? validMask)
    {
        ArgumentNullException.ThrowIfNull(indicator);
        ArgumentNullException.ThrowIfNull(closes);

        // Every series method indexes the mask with the close index, so a shorter mask would run
        // out of range partway through.
        if (validMask != null && validMask.Count != closes.Count)
        {
            throw new ArgumentException("validMask 必须与 closes 严格等长。", nameof(validMask));
        }

        string normalizedIndicator = indicator.Trim().ToUpperInvariant();
        return normalizedIndicator switch
        {
            "MA" => CalculateMovingAverageSeries(normalizedIndicator, closes, parameters, validMask, exponential: false),
            "EMA" => CalculateMovingAverageSeries(normalizedIndicator, closes, parameters, validMask, exponential: true),
            "RSI" => CalculateRsiSeries(closes, parameters, validMask),
            "MACD" => CalculateMacdSeries(closes, parameters, validMask),
            "ATR" => CalculateAtrSeries(closes, highs, lows, parameters, validMask),
            _ => EmptySeries(normalizedIndicator, parameters),
        };
    }

    /// <summary>
    /// Adapts the non-nullable inputs of Calculate to the series path with no mask, so the only
    /// bars that break a run are non-finite values. Only the final element of each series is kept;
    /// it is null when the last bar is still inside the warmup.
    /// </summary>
    private IndicatorResult CalculateFromSeries(string name, IReadOnlyList<double> closes, IReadOnlyList<double>? highs, IReadOnlyList<double>? lows, string parameters)
    {
        var series = CalculateSeries(
            name,
            closes.Select(value => (double?)value).ToArray(),
            highs?.Select(value => (double?)value).ToArray(),
            lows?.Select(value => (double?)value).ToArray(),
            parameters,
            validMask: null);
        var numericValues = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        var valueTokens = new List<string>();

        // MACD is reshaped instead of copied key by key: its series keys become DIF, DEA and MACD
        // (the histogram), and the periods are parsed again solely to label the summary, e.g.
        // "MACD(12,26,9)".
        if (name == "MACD")
        {
            var macdPeriods = ParsePeriodList(parameters, 12, 26, 9);
            int fast = macdPeriods.ElementAtOrDefault(0) > 0 ? macdPeriods[0] : 12;
            int slow = macdPeriods.ElementAtOrDefault(1) > 0 ? macdPeriods[1] : 26;
            int signal = macdPeriods.ElementAtOrDefault(2) > 0 ? macdPeriods[2] : 9;
            double? dif = LastSeriesValue(series, "macd.dif");
            double? dea = LastSeriesValue(series, "macd.dea");
            double? hist = LastSeriesValue(series, "macd.hist");
            numericValues["DIF"] = dif;
            numericValues["DEA"] = dea;
            numericValues["MACD"] = hist;
            string resultName = $"MACD({fast},{slow},{signal})";
            string summary = $"{resultName} DIF: {FormatDouble(dif)} | DEA: {FormatDouble(dea)} | MACD: {FormatDouble(hist)}";
            return new IndicatorResult("MACD", parameters, summary, numericValues);
        }

        // For the other indicators each series key becomes one value and one summary token; for
        // example key "ma5" with last value 10.5 becomes MA5 and "MA5: 10.5000".
        foreach (var (key, values) in series.Values)
        {
            double? lastValue = values.Count > 0 ? values[^1] : null;
            string id = name switch
            {
                "MA" => key.ToUpperInvariant(),
                "EMA" => key.ToUpperInvariant(),
                "RSI" => key.ToUpperInvariant(),
                "ATR" => key.ToUpperInvariant(),
                _ => key,
            };

            numericValues[id] = lastValue;
            valueTokens.Add($"{id}: {FormatDouble(lastValue)}");
        }

        return new IndicatorResult(name, parameters, string.Join(" | ", valueTokens), numericValues);
    }

    /// <summary>
    /// Gives null both when the key is absent and when its series is empty.
    /// </summary>
    private static double? LastSeriesValue(IndicatorSeriesSnapshot series, string key)
    {
        return series.Values.TryGetValue(key, out var values) && values.Count > 0 ? values[^1] : null;
    }

    /// <summary>
    /// Builds one series per parsed period, defaulting to 5 and 20 for MA and 12 and 26 for EMA.
    /// Keys are "ma" or "ema" plus the period, so a repeated period such as "5,5" overwrites the
    /// same key and yields one series. Warmup equals the period because both averages first emit on
    /// the period-th valid bar of a run.
    /// </summary>
    private static IndicatorSeriesSnapshot CalculateMovingAverageSeries(
        string name,
        IReadOnlyList<double?> closes,
        string parameters,
        IReadOnlyList<bool>? validMask,
        bool exponential)
    {
        int[] periods = ParsePeriodList(parameters, exponential ? 12 : 5, exponential ? 26 : 20);
        var values = new Dictionary<string, IReadOnlyList<double?>>(StringComparer.OrdinalIgnoreCase);
        var warmups = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var algorithmVersions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (int period in periods)
        {
            string key = (exponential ? "ema" : "ma") + period;
            values[key] = exponential
                ? CalculateEmaSeries(closes, period, validMask)
                : CalculateSmaSeries(closes, period, validMask);
            warmups[key] = period;
            algorithmVersions[key] = exponential ? "ema_sma_seed_v1" : "sma_v1";
        }

        return new IndicatorSeriesSnapshot(name, parameters, values, warmups, algorithmVersions);
    }

    /// <summary>
    /// Only the first parsed period is used. Warmup is period + 1 because RSI needs period price
    /// changes, which take period + 1 bars.
    /// </summary>
    private static IndicatorSeriesSnapshot CalculateRsiSeries(IReadOnlyList<double?> closes, string parameters, IReadOnlyList<bool>? validMask)
    {
        int period = ParsePeriodList(parameters, 14).First();
        string key = $"rsi{period}";
        return new IndicatorSeriesSnapshot(
            "RSI",
            parameters,
            new Dictionary<string, IReadOnlyList<double?>> { [key] = CalculateRsiSeriesValues(closes, period, validMask) },
            new Dictionary<string, int> { [key] = period + 1 },
            new Dictionary<string, string> { [key] = "rsi_rolling_mean_v1" });
    }

    /// <summary>
    /// DIF is fast EMA minus slow EMA wherever both exist. DEA is seeded with the plain mean of the
    /// first signal DIF values of a run, then smoothed with 2 / (signal + 1); the histogram is
    /// twice DIF minus DEA.
    /// </summary>
    private static IndicatorSeriesSnapshot CalculateMacdSeries(IReadOnlyList<double?> closes, string parameters, IReadOnlyList<bool>? validMask)
    {
        var periods = ParsePeriodList(parameters, 12, 26, 9);
        // ParsePeriodList may return fewer than three entries, for example just [10] for "10", so
        // ElementAtOrDefault yields 0 for absent positions and the default fills them in.
        int fast = periods.ElementAtOrDefault(0) > 0 ? periods[0] : 12;
        int slow = periods.ElementAtOrDefault(1) > 0 ? periods[1] : 26;
        int signal = periods.ElementAtOrDefault(2) > 0 ? periods[2] : 9;

        var emaFast = CalculateEmaSeries(closes, fast, validMask);
        var emaSlow = CalculateEmaSeries(closes, slow, validMask);
        var difValues = new double?[closes.Count];
        for (var index = 0; index < closes.Count; index++)
        {
            difValues[index] = emaFast[index].HasValue && emaSlow[index].HasValue
                ? emaFast[index]!.Value - emaSlow[index]!.Value
                : null;
        }

        var deaValues = new double?[closes.Count];
        var histValues = new double?[closes.Count];
        double signalSum = 0;
        double? dea = null;
        var validSignalCount = 0;
        double multiplier = 2.0 / (signal + 1.0);
        for (var index = 0; index < difValues.Length; index++)
        {
            double? dif = difValues[index];
            // A missing DIF ends the current run, so DEA never smooths across a gap; it seeds
            // again from the next signal DIF values.
            if (!dif.HasValue)
            {
                signalSum = 0;
                dea = null;
                validSignalCount = 0;
                continue;
            }

            validSignalCount++;
            // The first signal − 1 DIF values of a run only feed the seed sum and leave DEA and
            // the histogram null.
            if (validSignalCount < signal)
            {
                signalSum += dif.Value;
                continue;
            }

            if (validSignalCount == signal)
            {
                signalSum += dif.Value;
                dea = signalSum / signal;
            }
            else
            {
                // Reached only after the seed step has set dea in this run, so the previous DEA
                // always exists here.
                dea = multiplier * dif.Value + (1 - multiplier) * dea!.Value;
            }

            deaValues[index] = dea;
            histValues[index] = 2 * (dif.Value - dea.Value);
        }

        string versionSuffix = $"{fast},{slow},{signal}";
        // With defaults 12, 26, 9, DIF first appears on bar 26 and DEA needs 8 more DIF values, so
        // the histogram first appears on bar 26 + 9 − 1 = 34, matching these warmups.
        int difWarmup = Math.Max(fast, slow);
        int histWarmup = difWarmup + signal - 1;
        return new IndicatorSeriesSnapshot(
            "MACD",
            parameters,
            new Dictionary<string, IReadOnlyList<double?>>
            {
                ["macd.dif"] = difValues,
                ["macd.dea"] = deaValues,
                ["macd.hist"] = histValues,
            },
            new Dictionary<string, int>
            {
                ["macd.dif"] = difWarmup,
                ["macd.dea"] = histWarmup,
                ["macd.hist"] = histWarmup,
            },
            new Dictionary<string, string>
            {
                ["macd.dif"] = "macd_dif_" + versionSuffix + "_v1",
                ["macd.dea"] = "macd_dea_" + versionSuffix + "_v1",
                ["macd.hist"] = "macd_hist_2x_" + versionSuffix + "_v1",
            });
    }

    /// <summary>
    /// Only the first parsed period is used; warmup is period + 1 because the first bar of a run
    /// has no previous close to form a true range.
    /// </summary>
    private static IndicatorSeriesSnapshot CalculateAtrSeries(IReadOnlyList<double?> closes, IReadOnlyList<double?>? highs, IReadOnlyList<double?>? lows, string parameters, IReadOnlyList<bool>? validMask)
    {
        int period = ParsePeriodList(parameters, 14).First();
        string key = $"atr{period}";
        return new IndicatorSeriesSnapshot(
            "ATR",
            parameters,
            new Dictionary<string, IReadOnlyList<double?>> { [key] = CalculateAtrSeriesValues(closes, highs, lows, period, validMask) },
            new Dictionary<string, int> { [key] = period + 1 },
            new Dictionary<string, string> { [key] = "atr_sma_v1" });
    }

    /// <summary>
    /// Keeps a consistent return shape for unsupported names: a snapshot with no keys, warmups or
    /// labels.
    /// </summary>
    private static IndicatorSeriesSnapshot EmptySeries(string name, string parameters)
    {
        return new IndicatorSeriesSnapshot(
            name,
            parameters,
            new Dictionary<string, IReadOnlyList<double?>>(),
            new Dictionary<string, int>(),
            new Dictionary<string, string>());
    }

    /// <summary>
    /// Both the period and the band width are parsed as integers, defaulting to 20 and 2, so a
    /// fractional multiplier such as 2.5 is dropped and the default applies.
    /// </summary>
    private static IndicatorResult CalculateBoll(IReadOnlyList<double> closes, string parameters)
    {
        var periods = ParsePeriodList(parameters, 20, 2);
        int period = periods.ElementAtOrDefault(0) > 0 ? periods[0] : 20;
        int multiplier = periods.ElementAtOrDefault(1) > 0 ? periods[1] : 2;
        string name = $"BOLL({period},{multiplier})";

        // Fewer closes than the period gives null MID, UP and LOW instead of an average over a
        // short window.
        if (closes.Count < period)
        {
            return new IndicatorResult("BOLL", parameters, name + ": <none>", new Dictionary<string, double?>
            {
                ["MID"] = null,
                ["UP"] = null,
                ["LOW"] = null,
            });
        }

        var windowValues = closes.Skip(closes.Count - period).ToArray();
        var middle = windowValues.Average();
        // The deviation divides by the period, not period − 1. For closes 1, 2, 3 with period 3
        // and multiplier 2: MID 2, variance 2/3, deviation 0.8165, UP 3.6330, LOW 0.3670.
        var sumSquares = windowValues.Select(value => Math.Pow(value - middle, 2)).Average();
        var deviation = Math.Sqrt(sumSquares);
        var upper = middle + multiplier * deviation;
        var lower = middle - multiplier * deviation;
        var summary = $"{name} MID: {FormatDouble(middle)} | UP: {FormatDouble(upper)} | LOW: {FormatDouble(lower)}";
        return new IndicatorResult("BOLL", parameters, summary, new Dictionary<string, double?>
        {
            ["MID"] = middle,
            ["UP"] = upper,
            ["LOW"] = lower,
        });
    }

    /// <summary>
    /// Takes the plain mean of the last period true ranges over non-nullable bars. The guard
    /// repeats the check made in Calculate, so the method also holds for direct callers.
    /// </summary>
    private static IndicatorResult CalculateAtr(IReadOnlyList<double> closes, IReadOnlyList<double>? highs, IReadOnlyList<double>? lows, string parameters)
    {
        if (highs == null || lows == null || highs.Count != closes.Count || lows.Count != closes.Count)
        {
            return new IndicatorResult("ATR", parameters, "ATR 需要 K 线的最高价、最低价和收盘价。", new Dictionary<string, double?>());
        }

        var period = ParsePeriodList(parameters, 14).First();
        string name = $"ATR{period}";
        // Each true range needs a previous close, so period true ranges require at least period +
        // 1 bars.
        if (closes.Count <= period)
        {
            return new IndicatorResult("ATR", parameters, name + ": <none>", new Dictionary<string, double?> { [name] = null });
        }

        var trueRanges = new List<double>();
        for (var index = 1; index < closes.Count; index++)
        {
            // True range is the largest of high − low and the distances of high and low from the
            // previous close; with high 10, low 8 and previous close 11 the ranges are 2, 1 and 3,
            // giving 3.
            var range1 = highs[index] - lows[index];
            var range2 = Math.Abs(highs[index] - closes[index - 1]);
            var range3 = Math.Abs(lows[index] - closes[index - 1]);
            trueRanges.Add(Math.Max(range1, Math.Max(range2, range3)));
        }

        if (trueRanges.Count < period)
        {
            return new IndicatorResult("ATR", parameters, name + ": <none>", new Dictionary<string, double?> { [name] = null });
        }

        var atr = trueRanges.Skip(trueRanges.Count - period).Average();
        var summary = $"{name}: {FormatDouble(atr)}";
        return new IndicatorResult("ATR", parameters, summary, new Dictionary<string, double?> { [name] = atr });
    }

    /// <summary>
    /// Produces only the final K, D and J. Defaults are a 9-bar window and 3 and 3 for the two
    /// smoothing lengths.
    /// </summary>
    private static IndicatorResult CalculateKdj(IReadOnlyList<double> closes, IReadOnlyList<double>? highs, IReadOnlyList<double>? lows, string parameters)
    {
        if (highs == null || lows == null || highs.Count != closes.Count || lows.Count != closes.Count)
        {
            return new IndicatorResult("KDJ", parameters, "KDJ 需要 K 线的最高价、最低价和收盘价。", new Dictionary<string, double?>());
        }

        var periods = ParsePeriodList(parameters, 9, 3, 3);
        int period = periods.ElementAtOrDefault(0) > 0 ? periods[0] : 9;
        int signal1 = periods.ElementAtOrDefault(1) > 0 ? periods[1] : 3;
        int signal2 = periods.ElementAtOrDefault(2) > 0 ? periods[2] : 3;
        string name = $"KDJ({period},{signal1},{signal2})";
        if (closes.Count < period)
        {
            return new IndicatorResult("KDJ", parameters, name + ": <none>", new Dictionary<string, double?>
            {
                ["K"] = null,
                ["D"] = null,
                ["J"] = null,
            });
        }

        // K and D start at 50 and are smoothed over every full window from the first one to the
        // last bar, so the result depends on the whole history, not just the last window.
        double k = 50;
        double d = 50;
        for (var index = period - 1; index < closes.Count; index++)
        {
            var windowHighs = highs.Skip(index - period + 1).Take(period).ToArray();
            var windowLows = lows.Skip(index - period + 1).Take(period).ToArray();
            var highestHigh = windowHighs.Max();
            var lowestLow = windowLows.Min();
            // A window whose high equals its low would divide by zero, so RSV is set to the
            // neutral 50 there.
            var rsv = Math.Abs(highestHigh - lowestLow) < double.Epsilon
                ? 50
                : (closes[index] - lowestLow) / (highestHigh - lowestLow) * 100;
            // With smoothing 3, the first RSV of 80 gives K = (80 + 2 × 50) / 3 = 60, then D = (60
            // + 2 × 50) / 3 = 53.33, and J = 3 × 60 − 2 × 53.33 = 73.33.
            k = (rsv + (signal1 - 1) * k) / signal1;
            d = (k + (signal2 - 1) * d) / signal2;
        }

        var j = 3 * k - 2 * d;
        var summary = $"{name} K: {FormatDouble(k)} | D: {FormatDouble(d)} | J: {FormatDouble(j)}";
        return new IndicatorResult("KDJ", parameters, summary, new Dictionary<string, double?>
        {
            ["K"] = k,
            ["D"] = d,
            ["J"] = j,
        });
    }

    /// <summary>
    /// Reports the spread of the last period log returns as a percentage of a single bar; no
    /// annualization is applied. The default period is 20.
    /// </summary>
    private static IndicatorResult CalculateVolatility(IReadOnlyList<double> closes, string parameters)
    {
        var period = ParsePeriodList(parameters, 20).First();
        string name = $"VOLATILITY{period}";
        // The first of the period returns needs the close before the window, so at least period +
        // 1 closes are required.
        if (closes.Count <= period)
        {
            return new IndicatorResult("VOLATILITY", parameters, name + ": <none>", new Dictionary<string, double?> { [name] = null });
        }

        var returns = new List<double>();
        for (var index = closes.Count - period; index < closes.Count; index++)
        {
            var previous = closes[index - 1];
            // A non-positive previous close cannot form a log ratio, so that return is left out
            // and the mean and variance use fewer terms.
            if (previous <= 0)
            {
                continue;
            }

            returns.Add(Math.Log(closes[index] / previous));
        }

        if (returns.Count == 0)
        {
            return new IndicatorResult("VOLATILITY", parameters, name + ": <none>", new Dictionary<string, double?> { [name] = null });
        }

        var mean = returns.Average();
        var variance = returns.Select(item => Math.Pow(item - mean, 2)).Average();
        // Like BOLL, the variance divides by the number of returns kept, not that number minus
        // one.
        var volatility = Math.Sqrt(variance) * 100;
        var summary = $"{name}: {FormatDouble(volatility)}%";
        return new IndicatorResult("VOLATILITY", parameters, summary, new Dictionary<string, double?> { [name] = volatility });
    }

    /// <summary>
    /// Keeps a running sum over the current run of valid bars. An invalid bar nulls its own slot
    /// and moves the run start past it, so no average mixes bars from both sides of a gap.
    /// </summary>
    private static IReadOnlyList<double?> CalculateSmaSeries(IReadOnlyList<double?> closes, int period, IReadOnlyList<bool>? validMask)
    {
        var result = new double?[closes.Count];
        double sum = 0d;
        int start = 0;
        for (var index = 0; index < closes.Count; index++)
        {
            if (!IsValidClose(closes, validMask, index))
            {
                result[index] = null;
                sum = 0d;
                start = index + 1;
                continue;
            }

            sum += closes[index]!.Value;
            int count = index - start + 1;
            // Once the run holds more than period bars, the bar leaving the window is index −
            // period, which lies inside the run and is therefore valid. With period 3 and closes
            // 1, 2, 3, 4: index 2 gives 6 / 3 = 2, index 3 gives (10 − 1) / 3 = 3.
            if (count > period)
            {
                sum -= closes[index - period]!.Value;
            }

            result[index] = count < period ? null : sum / period;
        }

        return result;
    }

    /// <summary>
    /// Seeds each run with the simple mean of its first period closes, then applies 2 / (period +
    /// 1). With period 3 the multiplier is 0.5; closes 1, 2, 3, 4 give null, null, 2, then 0.5 × 4
    /// + 0.5 × 2 = 3.
    /// </summary>
    private static IReadOnlyList<double?> CalculateEmaSeries(IReadOnlyList<double?> closes, int period, IReadOnlyList<bool>? validMask)
    {
        var result = new double?[closes.Count];
        double sum = 0d;
        double? previous = null;
        var start = 0;
        var multiplier = 2.0 / (period + 1.0);
        for (var index = 0; index < closes.Count; index++)
        {
            if (!IsValidClose(closes, validMask, index))
            {
                result[index] = null;
                sum = 0d;
                previous = null;
                start = index + 1;
                continue;
            }

            int count = index - start + 1;
            if (count < period)
            {
                sum += closes[index]!.Value;
                result[index] = null;
            }
            else if (count == period)
            {
                sum += closes[index]!.Value;
                previous = sum / period;
                result[index] = previous;
            }
            else
            {
                // previous was set by the seed step of this run, since an invalid bar clears it
                // and restarts the count.
                previous = multiplier * closes[index]!.Value + (1 - multiplier) * previous!.Value;
                result[index] = previous;
            }
        }

        return result;
    }

    /// <summary>
    /// Averages gains and losses as plain rolling sums over the last period price changes of a run.
    /// The first bar of a run has no change, and gains and losses are stored per bar so the leaving
    /// change can be subtracted.
    /// </summary>
    private static IReadOnlyList<double?> CalculateRsiSeriesValues(IReadOnlyList<double?> closes, int period, IReadOnlyList<bool>? validMask)
    {
        var result = new double?[closes.Count];
        var gains = new double[closes.Count];
        var losses = new double[closes.Count];
        double gainSum = 0d;
        double lossSum = 0d;
        int start = 0;
        for (var index = 0; index < closes.Count; index++)
        {
            if (!IsValidClose(closes, validMask, index))
            {
                result[index] = null;
                gainSum = 0d;
                lossSum = 0d;
                start = index + 1;
                continue;
            }

            if (index > start)
            {
                double delta = closes[index]!.Value - closes[index - 1]!.Value;
                double gain = delta > 0 ? delta : 0d;
                double loss = delta < 0 ? -delta : 0d;
                gains[index] = gain;
                losses[index] = loss;
                gainSum += gain;
                lossSum += loss;

                int exitIndex = index - period;
                // The first change of a run sits at start + 1, so only indexes from there hold
                // values of this run; with period 2 and a run from 0, index 3 removes the change
                // at index 1.
                if (exitIndex >= start + 1)
                {
                    gainSum -= gains[exitIndex];
                    lossSum -= losses[exitIndex];
                }
            }

            // index − start counts the changes seen, so output starts once period changes are
            // summed.
            if (index - start < period)
            {
                result[index] = null;
            }
            else if (lossSum == 0 && gainSum == 0)
            {
                result[index] = 50d;
            }
            else if (lossSum == 0)
            {
                result[index] = 100d;
            }
            else if (gainSum == 0)
            {
                result[index] = 0d;
            }
            else
            {
                // For a gain sum of 6 and a loss sum of 2, RS is 3 and RSI is 100 − 100 / 4 = 75.
                double rs = gainSum / lossSum;
                result[index] = 100 - 100 / (1 + rs);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns an all-null series the length of closes when highs or lows are missing or differ in
    /// length, so callers always get aligned output.
    /// </summary>
    private static IReadOnlyList<double?> CalculateAtrSeriesValues(IReadOnlyList<double?> closes, IReadOnlyList<double?>? highs, IReadOnlyList<double?>? lows, int period, IReadOnlyList<bool>? validMask)
    {
        var result = new double?[closes.Count];
        if (highs == null || lows == null || highs.Count != closes.Count || lows.Count != closes.Count)
        {
            return result;
        }

        var trueRanges = new double[closes.Count];
        double sum = 0d;
        int start = 0;
        for (var index = 0; index < closes.Count; index++)
        {
            if (!IsValidPriceBar(closes, highs, lows, validMask, index))
            {
                result[index] = null;
                sum = 0d;
                start = index + 1;
                continue;
            }

            // The first bar of a run has no previous close inside the run, so it yields no true
            // range and no ATR.
            if (index == start)
            {
                result[index] = null;
                continue;
            }

            double range1 = highs[index]!.Value - lows[index]!.Value;
            double range2 = Math.Abs(highs[index]!.Value - closes[index - 1]!.Value);
            double range3 = Math.Abs(lows[index]!.Value - closes[index - 1]!.Value);
            double trueRange = Math.Max(range1, Math.Max(range2, range3));
            trueRanges[index] = trueRange;
            sum += trueRange;

            int exitIndex = index - period;
            // True ranges start at start + 1, so only indexes from there are subtracted, keeping
            // exactly period true ranges in the sum.
            if (exitIndex >= start + 1)
            {
                sum -= trueRanges[exitIndex];
            }

            // count is the number of true ranges in the run, so the first ATR appears on bar start
            // + period, after period + 1 valid bars.
            int count = index - start;
            result[index] = count < period ? null : sum / period;
        }

        return result;
    }

    /// <summary>
    /// A bar counts as valid only if the mask allows it (or there is no mask) and its close is
    /// present and neither NaN nor infinite.
    /// </summary>
    private static bool IsValidClose(IReadOnlyList<double?> closes, IReadOnlyList<bool>? validMask, int index)
    {
        return (validMask == null || validMask[index])
            && closes[index].HasValue
            && double.IsFinite(closes[index]!.Value);
    }

    /// <summary>
    /// ATR also needs a finite high and low on the same bar; the previous close it reads is valid
    /// because a failing bar restarts the run.
    /// </summary>
    private static bool IsValidPriceBar(IReadOnlyList<double?> closes, IReadOnlyList<double?> highs, IReadOnlyList<double?> lows, IReadOnlyList<bool>? validMask, int index)
    {
        return IsValidClose(closes, validMask, index)
            && highs[index].HasValue
            && lows[index].HasValue
            && double.IsFinite(highs[index]!.Value)
            && double.IsFinite(lows[index]!.Value);
    }

    /// <summary>
    /// Splits on commas, trims, and keeps only positive integers parsed with the invariant culture;
    /// "5,abc,-3,20" gives [5, 20]. When nothing survives, or the string is blank, the defaults are
    /// returned, so the result is never empty.
    /// </summary>
    private static int[] ParsePeriodList(string parameters, params int[] defaults)
    {
        if (string.IsNullOrWhiteSpace(parameters))
        {
            return defaults;
        }

        var values = parameters
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0)
            .Where(value => value > 0)
            .ToArray();
        return values.Length == 0 ? defaults : values;
    }

    private static string FormatDouble(double? value)
    {
        return value.HasValue ? value.Value.ToString("F4", CultureInfo.InvariantCulture) : "<none>";
    }
}
