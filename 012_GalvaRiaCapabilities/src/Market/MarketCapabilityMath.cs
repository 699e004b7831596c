/*
 * Computes market metrics from candle bars and uses them to rank, filter, score and describe
 * securities. Metric names are normalized first, so spelling variants reach the same formula.
 * Rankings are sorted by SortRankItems and turned into anonymous output objects with display
 * strings and reason text. For factor selection, BuildMetadataFactorValues and
 * AddPeriodFactorValues fill a key/value dictionary that EvaluateFactorConditions (conditions from
 * ParseFactorConditions) and EvaluateScoreFormula then read. There is no shared state: the only
 * side effects are AddPeriodFactorValues writing into the dictionary it is given and
 * EvaluateFactorConditions appending to the caller's reason list.
 */
using System.Text;
using System.Text.Json;
using System.Globalization;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

internal static class MarketCapabilityMath
{
    /// <summary>
    /// Compares one bar against the bar before it and returns null for an unknown metric or missing
    /// input. Example: previous close 100 and current close 103 give a change of 3.
    /// "volatilitypercent" here is the current bar's high-low range relative to its close, not the
    /// standard deviation used by the aggregate version.
    /// </summary>
    public static double? CalculatePointMetric(string metric, CandleBarSnapshot current, CandleBarSnapshot? previous)
    {
        // NormalizeMetric removes underscores and hyphens and lowercases the name, so
        // "change_percent" and "Change-Percent" both match "changepercent", and a null metric
        // counts as changePercent.
        var normalized = NormalizeMetric(metric);
        return normalized switch
        {
            "changepercent" or "risepercent" or "risepercentage" or "chg" => previous is not null && previous.Close > 0
                ? (current.Close - previous.Close) / previous.Close * 100
                : null,
            "amplitudepercent" => current.Low > 0 ? (current.High - current.Low) / current.Low * 100 : null,
            "volume" => current.Volume,
            "volumeratio" or "volumemultiple" or "volumemultiplier" => previous?.Volume is > 0 && current.Volume is not null
                ? current.Volume.Value / Math.Max(1, previous.Volume.Value)
                : null,
            "openinterestchange" => previous?.Position is not null && current.Position is not null
                ? current.Position.Value - previous.Position.Value
                : null,
            "volatilitypercent" => current.Close > 0 ? (current.High - current.Low) / current.Close * 100 : null,
            _ => null
        };
    }

    /// <summary>
    /// Treats the whole list as one window: change runs from the first close to the last close, and
    /// amplitude uses the window's lowest low and highest high. An empty list returns null before
    /// bars[0] is read.
    /// </summary>
    public static double? CalculateAggregateMetric(string metric, IReadOnlyList<CandleBarSnapshot> bars)
    {
        if (bars.Count == 0)
        {
            return null;
        }
        var normalized = NormalizeMetric(metric);
        var first = bars[0];
        var last = bars[^1];
        return normalized switch
        {
            "changepercent" or "risepercent" or "risepercentage" or "chg" => first.Close > 0
                ? (last.Close - first.Close) / first.Close * 100
                : null,
            "amplitudepercent" => bars.Min(item => item.Low) > 0
                ? (bars.Max(item => item.High) - bars.Min(item => item.Low)) / bars.Min(item => item.Low) * 100
                : null,
            "volume" => bars.All(item => item.Volume is not null) ? bars.Sum(item => item.Volume!.Value) : null,
            "volumeratio" or "volumemultiple" or "volumemultiplier" => CalculateVolumeMultiplier(bars),
            "openinterestchange" => first.Position is not null && last.Position is not null ? last.Position.Value - first.Position.Value : null,
            "volatilitypercent" => CalculateStdDev(bars.Select(item => item.Close).ToArray()) / Math.Max(Math.Abs(bars.Average(item => item.Close)), double.Epsilon) * 100,
            _ => null
        };
    }

    /// <summary>
    /// Sorting is lazy and does not run until the result is enumerated. In absolute mode only
    /// magnitude counts, so in descending order -5 ranks above +3. Equal values are then ordered by
    /// the security's text, ignoring case, so ties always come out in the same order.
    /// </summary>
    public static IEnumerable<MarketRankItem> SortRankItems(IEnumerable<MarketRankItem> items, bool ascending, bool absolute)
    {
        var ordered = absolute
            ? (ascending ? items.OrderBy(item => Math.Abs(item.MetricValue)) : items.OrderByDescending(item => Math.Abs(item.MetricValue)))
            : (ascending ? items.OrderBy(item => item.MetricValue) : items.OrderByDescending(item => item.MetricValue));
        return ordered.ThenBy(item => item.Info.Security.ToString(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The comparison is strict: a volume equal to the minimum fails. A null minimum lets
    /// everything through, and a null volume fails whenever a minimum is set.
    /// </summary>
    public static bool PassesMinimumVolume(double? volume, double? minimumVolume)
    {
        return minimumVolume is null || (volume is not null && volume.Value > minimumVolume.Value);
    }

    /// <summary>
    /// Builds the full ranking row with camel-case property names. All option and limit fields come
    /// from RealtimeSnapshot and are null when there is none. A blank bar timestamp becomes null
    /// rather than an empty string.
    /// </summary>
    public static object ProjectRankItem(MarketRankItem item, int rank)
    {
        return new
        {
            rank,
            code = item.Info.Security.Code.ToString(),
            name = item.Info.Name,
            market = item.Info.Security.Market.ToString(),
            productClass = item.Info.ProductClass,
            isMainContract = item.Info.IsMainContract,
            metric = item.Metric,
            metricValue = item.MetricValue,
            metricDisplayValue = FormatRankMetricDisplayValue(item.Metric, item.MetricValue),
            close = item.Current.Close,
            previousClose = item.Previous?.Close,
            changeReferenceKind = item.RealtimeSnapshot?.ChangeReferenceKind,
            volume = item.Current.Volume,
            position = item.Current.Position,
            optionType = item.RealtimeSnapshot?.OptionType,
            exercisePrice = item.RealtimeSnapshot?.ExercisePrice,
            expireDate = item.RealtimeSnapshot?.ExpireDate,
            impliedVolatility = item.RealtimeSnapshot?.ImpliedVolatility,
            delta = item.RealtimeSnapshot?.Delta,
            gamma = item.RealtimeSnapshot?.Gamma,
            rho = item.RealtimeSnapshot?.Rho,
            theta = item.RealtimeSnapshot?.Theta,
            vega = item.RealtimeSnapshot?.Vega,
            upperLimit = item.RealtimeSnapshot?.UpperLimit,
            lowerLimit = item.RealtimeSnapshot?.LowerLimit,
            priceLimitStatus = item.RealtimeSnapshot?.PriceLimitStatus,
            baseDateTime = string.IsNullOrWhiteSpace(item.Current.DateTime) ? null : item.Current.DateTime,
            reason = FormatRankMetricReason(item.Metric, item.MetricValue)
        };
    }

    /// <summary>
    /// A reduced row for overview lists: identity, main-contract flag and the metric value with its
    /// formatted display text.
    /// </summary>
    public static object ProjectMarketOverviewRankItem(MarketRankItem item, int rank)
    {
        return new
        {
            rank,
            code = item.Info.Security.Code.ToString(),
            name = item.Info.Name,
            market = item.Info.Security.Market.ToString(),
            isMainContract = item.Info.IsMainContract,
            metricValue = item.MetricValue,
            metricDisplayValue = FormatRankMetricDisplayValue(item.Metric, item.MetricValue)
        };
    }

    /// <summary>
    /// Same row shape as the main ranking projection, minus the realtime fields, with the margin,
    /// lot count and cost from the buying-power estimate added.
    /// </summary>
    public static object ProjectRankBuyingPowerItem(MarketRankItem item, int rank, MarketBuyingPowerEstimate estimate)
    {
        return new
        {
            rank,
            code = item.Info.Security.Code.ToString(),
            name = item.Info.Name,
            market = item.Info.Security.Market.ToString(),
            productClass = item.Info.ProductClass,
            isMainContract = item.Info.IsMainContract,
            metric = item.Metric,
            metricValue = item.MetricValue,
            metricDisplayValue = FormatRankMetricDisplayValue(item.Metric, item.MetricValue),
            close = item.Current.Close,
            baseDateTime = string.IsNullOrWhiteSpace(item.Current.DateTime) ? null : item.Current.DateTime,
            reason = FormatRankMetricReason(item.Metric, item.MetricValue),
            marginPerLot = estimate.MarginPerLot,
            maxLots = estimate.MaxLots,
            estimatedCost = estimate.EstimatedCost
        };
    }

    /// <summary>
    /// The caller must pass at least one bar, because bars[0] throws on an empty list. Unlike
    /// CalculateAggregateMetric, a non-positive first close or low yields 0 here rather than null.
    /// The closes array is kept so BuildScanReasons can compute moving averages later.
    /// </summary>
    public static ScanMetrics CalculateScanMetrics(IReadOnlyList<CandleBarSnapshot> bars)
    {
        var first = bars[0];
        var last = bars[^1];
        var changePercent = first.Close > 0 ? (last.Close - first.Close) / first.Close * 100 : 0;
        var low = bars.Min(item => item.Low);
        var high = bars.Max(item => item.High);
        var amplitudePercent = low > 0 ? (high - low) / low * 100 : 0;
        var volatilityPercent = CalculateStdDev(bars.Select(item => item.Close).ToArray()) / Math.Max(Math.Abs(bars.Average(item => item.Close)), double.Epsilon) * 100;
        var volumeMultiplier = CalculateVolumeMultiplier(bars);
        return new ScanMetrics(changePercent, amplitudePercent, volatilityPercent, volumeMultiplier, last.Close, bars.Select(item => item.Close).ToArray());
    }

    /// <summary>
    /// Divides the last bar's volume by the mean volume of all earlier bars. Volumes 100, 200, 300,
    /// 600 give baseline 200 and multiplier 3.0. Null is returned for fewer than two bars, for any
    /// missing volume, or for a non-positive baseline.
    /// </summary>
    public static double? CalculateVolumeMultiplier(IReadOnlyList<CandleBarSnapshot> bars)
    {
        if (bars.Count < 2)
        {
            return null;
        }
        if (bars.Any(item => item.Volume is null))
        {
            return null;
        }
        var latestVolume = bars[^1].Volume!.Value;
        var baselineVolume = bars.Take(bars.Count - 1).Average(item => item.Volume!.Value);
        return baselineVolume <= 0 ? null : latestVolume / baselineVolume;
    }

    /// <summary>
    /// Adds one reason for each threshold met: absolute change of at least 2%, amplitude of at
    /// least 3%, volume multiplier of at least 1.5, volatility of at least 1.5%. When none is met,
    /// a fixed fallback reason is added, so the array is never empty.
    /// </summary>
    public static string[] BuildMoverReasons(ScanMetrics metrics)
    {
        var reasons = new List<string>();
        if (Math.Abs(metrics.ChangePercent) >= 2)
        {
            reasons.Add($"价格变动 {FormatPercent(metrics.ChangePercent)}");
        }
        if (metrics.AmplitudePercent >= 3)
        {
            reasons.Add($"振幅 {FormatPercent(metrics.AmplitudePercent)}");
        }
        if (metrics.VolumeMultiplier is >= 1.5)
        {
            reasons.Add($"成交量为近期均量 {FormatNumber(metrics.VolumeMultiplier.Value, 2)} 倍");
        }
        if (metrics.VolatilityPercent >= 1.5)
        {
            reasons.Add($"波动率 {FormatPercent(metrics.VolatilityPercent)}");
        }
        if (reasons.Count == 0)
        {
            reasons.Add("综合价格、成交量和波动率靠前");
        }
        return reasons.ToArray();
    }

    /// <summary>
    /// An empty list means the security was rejected. Every filter is checked first and the first
    /// failure returns early. Reason text is built only after all checks pass, so a non-empty list
    /// always means a match.
    /// </summary>
    public static List<string> BuildScanReasons(MarketScanCapabilityRequest request, ScanMetrics metrics)
    {
        var reasons = new List<string>();
        if (request.MinChangePercent is not null && metrics.ChangePercent < request.MinChangePercent.Value)
        {
            return reasons;
        }
        if (request.MaxChangePercent is not null && metrics.ChangePercent > request.MaxChangePercent.Value)
        {
            return reasons;
        }
        if (request.MinAmplitudePercent is not null && metrics.AmplitudePercent < request.MinAmplitudePercent.Value)
        {
            return reasons;
        }
        if (request.MinVolatilityPercent is not null && metrics.VolatilityPercent < request.MinVolatilityPercent.Value)
        {
            return reasons;
        }
        // A missing volume multiplier counts as a failure when a minimum is set. This is what
        // makes the null-forgiving read of VolumeMultiplier further down valid.
        if (request.MinVolumeMultiplier is not null && (metrics.VolumeMultiplier is null || metrics.VolumeMultiplier.Value < request.MinVolumeMultiplier.Value))
        {
            return reasons;
        }
        if (request.AboveMa is not null)
        {
            // CalculateMa returns null when there are fewer closes than the requested period; that
            // is treated as a failure, not a pass.
            var ma = CalculateMa(metrics.Closes, request.AboveMa.Value);
            if (ma is null || metrics.LastClose <= ma.Value)
            {
                return reasons;
            }
            reasons.Add($"收盘价站上 MA{request.AboveMa.Value}");
        }
        if (request.BelowMa is not null)
        {
            var ma = CalculateMa(metrics.Closes, request.BelowMa.Value);
            if (ma is null || metrics.LastClose >= ma.Value)
            {
                // A new empty list is returned here because the above-MA reason may already be in
                // the list, and returning that list would make a rejected item look like a match.
                return new List<string>();
            }
            reasons.Add($"收盘价跌破 MA{request.BelowMa.Value}");
        }
        if (request.MinChangePercent is not null)
        {
            reasons.Add($"涨跌幅 {FormatPercent(metrics.ChangePercent)} >= {FormatPercent(request.MinChangePercent.Value)}");
        }
        if (request.MaxChangePercent is not null)
        {
            reasons.Add($"涨跌幅 {FormatPercent(metrics.ChangePercent)} <= {FormatPercent(request.MaxChangePercent.Value)}");
        }
        if (request.MinAmplitudePercent is not null)
        {
            reasons.Add($"振幅 {FormatPercent(metrics.AmplitudePercent)} >= {FormatPercent(request.MinAmplitudePercent.Value)}");
        }
        if (request.MinVolatilityPercent is not null)
        {
            reasons.Add($"波动率 {FormatPercent(metrics.VolatilityPercent)} >= {FormatPercent(request.MinVolatilityPercent.Value)}");
        }
        if (request.MinVolumeMultiplier is not null)
        {
            reasons.Add($"成交量放大 {FormatNumber(metrics.VolumeMultiplier!.Value, 2)} 倍");
        }
        // With no conditions at all, only the fallback reason is added, so every security with
        // readable data passes.
        if (!HasAnyScanCondition(request))
        {
            reasons.Add("未设置筛选条件，返回可读取数据的合约");
        }
        return reasons;
    }


    /// <summary>
    /// Lists the same seven request fields that BuildScanReasons checks. A new scan filter must be
    /// added here as well, or requests that use only that filter will get the no-condition fallback
    /// reason.
    /// </summary>
    private static bool HasAnyScanCondition(MarketScanCapabilityRequest request)
    {
        return request.MinChangePercent is not null
            || request.MaxChangePercent is not null
            || request.MinAmplitudePercent is not null
            || request.MinVolatilityPercent is not null
            || request.MinVolumeMultiplier is not null
            || request.AboveMa is not null
            || request.BelowMa is not null;
    }


    /// <summary>
    /// Lookups in the dictionary ignore case. The main-contract flag is stored as 1.0 or 0.0 so
    /// numeric conditions and score formulas can use it.
    /// </summary>
    public static Dictionary<string, object?> BuildMetadataFactorValues(MarketSecuritySnapshot info)
    {
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["code"] = info.Security.Code.ToString(),
            ["name"] = info.Name,
            ["market"] = info.Security.Market.ToString(),
            ["marketCode"] = info.MarketCode,
            ["displayCode"] = info.DisplayCode,
            ["varietyCode"] = info.VarietyCode,
            ["productClass"] = info.ProductClass,
            ["isMainContract"] = info.IsMainContract ? 1.0 : 0.0
        };
    }

    /// <summary>
    /// Writes keys with the lowercased period as a suffix, for example "changePercent.1d". With
    /// fewer than two bars nothing is written, so any condition on these keys is later reported as
    /// Unevaluable rather than failed.
    /// </summary>
    public static void AddPeriodFactorValues(Dictionary<string, object?> values, string period, IReadOnlyList<CandleBarSnapshot> bars)
    {
        if (bars.Count < 2)
        {
            return;
        }
        var first = bars[0];
        var last = bars[^1];
        // Only the suffix is lowercased. Mixed-case lookups still work when the dictionary came
        // from BuildMetadataFactorValues, because that one compares keys ignoring case.
        var key = period.ToLowerInvariant();
        var changePercent = first.Close > 0 ? (last.Close - first.Close) / first.Close * 100 : 0;
        var low = bars.Min(item => item.Low);
        var amplitude = low > 0 ? (bars.Max(item => item.High) - low) / low * 100 : 0;
        var volatility = CalculateStdDev(bars.Select(item => item.Close).ToArray()) / Math.Max(Math.Abs(bars.Average(item => item.Close)), double.Epsilon) * 100;
        var volumeMultiplier = CalculateVolumeMultiplier(bars);
        var ma5 = CalculateMa(bars.Select(item => item.Close).ToArray(), 5);
        var ma10 = CalculateMa(bars.Select(item => item.Close).ToArray(), 10);
        var ma20 = CalculateMa(bars.Select(item => item.Close).ToArray(), 20);

        values[$"changePercent.{key}"] = changePercent;
        values[$"amplitude.{key}"] = amplitude;
        values[$"volatility.{key}"] = volatility;
        // Stored even when null. EvaluateFactorConditions treats a null value as Unevaluable, and
        // a score formula reads it as 0.
        values[$"volumeMultiplier.{key}"] = volumeMultiplier;
        values[$"close.{key}"] = last.Close;
        values[$"volume.{key}"] = last.Volume;
        values[$"openInterest.{key}"] = last.Position;
        // Moving-average keys appear only when there are enough bars: with 7 bars only ma5 is
        // written, and so only the aboveMa5 flag can follow.
        if (ma5 is not null)
        {
            values[$"ma5.{key}"] = ma5.Value;
        }
        if (ma10 is not null)
        {
            values[$"ma10.{key}"] = ma10.Value;
        }
        if (ma20 is not null)
        {
            values[$"ma20.{key}"] = ma20.Value;
        }
        // The above-MA flags need a positive last close as well as the average, and are stored as
        // 1.0 or 0.0.
        if (ma5 is not null && last.Close > 0)
        {
            values[$"aboveMa5.{key}"] = last.Close > ma5.Value ? 1.0 : 0.0;
        }
        if (ma10 is not null && last.Close > 0)
        {
            values[$"aboveMa10.{key}"] = last.Close > ma10.Value ? 1.0 : 0.0;
        }
        if (ma20 is not null && last.Close > 0)
        {
            values[$"aboveMa20.{key}"] = last.Close > ma20.Value ? 1.0 : 0.0;
        }
    }

    /// <summary>
    /// Expects a JSON array of objects with "field", "op", "value" and optional "value2". A missing
    /// op defaults to "&gt;=" and a missing value to 0. Entries without a field are skipped. Blank
    /// input, a non-array root or any thrown error (a non-object element or a non-string field or
    /// op) yields an empty list for the whole input, not just for the bad entry.
    /// </summary>
    public static List<FactorCondition> ParseFactorConditions(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new();
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return new();
            }
            var result = new List<FactorCondition>();
            foreach (var element in document.RootElement.EnumerateArray())
            {
                var field = element.TryGetProperty("field", out var fieldEl) ? fieldEl.GetString() ?? string.Empty : string.Empty;
                var op = element.TryGetProperty("op", out var opEl) ? opEl.GetString() ?? ">=" : ">=";
                var value = element.TryGetProperty("value", out var valueEl) ? ReadFactorJsonValue(valueEl) : (object)0d;
                object? value2 = element.TryGetProperty("value2", out var value2El) ? ReadFactorJsonValue(value2El) : null;
                if (!string.IsNullOrWhiteSpace(field))
                {
                    result.Add(new FactorCondition(field, op, value, value2));
                }
            }
            return result;
        }
        catch
        {
            return new();
        }
    }

    /// <summary>
    /// All conditions must hold and the first failure stops evaluation. Reasons are appended for
    /// each passing condition as it is checked, so after a NoMatch or Unevaluable result the
    /// caller's list may still hold reasons from earlier conditions.
    /// </summary>
    public static FactorConditionEvaluation EvaluateFactorConditions(IReadOnlyList<FactorCondition> conditions, Dictionary<string, object?> values, List<string> reasons)
    {
        foreach (var condition in conditions)
        {
            var actualNumber = ReadFactorNumber(values, condition.Field);
            var expectedNumber = ToFactorNumber(condition.Value);
            var expectedNumber2 = ToFactorNumber(condition.Value2);
            // Unevaluable covers a missing key, a null value, or a non-numeric value under a
            // numeric operator. Text operators skip the numeric check so string metadata such as
            // productClass can be compared.
            if (!values.TryGetValue(condition.Field, out var actual) || actual is null || (actualNumber is null && !IsTextFactorOperator(condition.Op)))
            {
                return FactorConditionEvaluation.Unevaluable;
            }
            // Operators are matched exactly after trimming, so "contains" must be lowercase.
            // "between" includes both ends: actual 3.5 with bounds 2 and 5 passes. An unrecognised
            // operator falls back to ">=".
            var passed = condition.Op.Trim() switch
            {
                ">=" => actualNumber is not null && expectedNumber is not null && actualNumber.Value >= expectedNumber.Value,
                ">" => actualNumber is not null && expectedNumber is not null && actualNumber.Value > expectedNumber.Value,
                "<=" => actualNumber is not null && expectedNumber is not null && actualNumber.Value <= expectedNumber.Value,
                "<" => actualNumber is not null && expectedNumber is not null && actualNumber.Value < expectedNumber.Value,
                "==" or "=" => CompareFactorValue(actual, condition.Value),
                "!=" => !CompareFactorValue(actual, condition.Value),
                "between" => actualNumber is not null && expectedNumber is not null && expectedNumber2 is not null && actualNumber.Value >= expectedNumber.Value && actualNumber.Value <= expectedNumber2.Value,
                "包含" or "contains" => (actual?.ToString() ?? string.Empty).Contains(condition.Value?.ToString() ?? string.Empty, StringComparison.OrdinalIgnoreCase),
                _ => actualNumber is not null && expectedNumber is not null && actualNumber.Value >= expectedNumber.Value
            };
            if (!passed)
            {
                return FactorConditionEvaluation.NoMatch;
            }
            // Numbers are shown with four decimals in invariant culture; non-numeric values are
            // shown as text.
            var actualText = actualNumber is null ? actual?.ToString() ?? "<none>" : actualNumber.Value.ToString("F4", CultureInfo.InvariantCulture);
            reasons.Add($"{condition.Field} {condition.Op} {condition.Value} (实际={actualText})");
        }
        return FactorConditionEvaluation.Match;
    }

    /// <summary>
    /// A blank formula or any exception thrown while evaluating gives a score of 0 rather than an
    /// error.
    /// </summary>
    public static double EvaluateScoreFormula(string formula, Dictionary<string, object?> values)
    {
        if (string.IsNullOrWhiteSpace(formula))
        {
            return 0;
        }
        try
        {
            return EvaluateExpression(formula.Trim(), values);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// An empty field list returns every value. Otherwise keys are matched ignoring case, but the
    /// filtered copy uses the default case-sensitive comparer.
    /// </summary>
    public static object ProjectFactorSelectionItem(FactorSelectionItem item, int rank, string[] requestedFields)
    {
        var includedValues = requestedFields.Length == 0
            ? item.Values
            : item.Values.Where(kv => requestedFields.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(kv => kv.Key, kv => kv.Value);
        return new
        {
            rank,
            code = item.Info.Security.Code.ToString(),
            name = item.Info.Name,
            market = item.Info.Security.Market.ToString(),
            productClass = item.Info.ProductClass,
            isMainContract = item.Info.IsMainContract,
            score = item.Score,
            reasons = item.Reasons,
            values = includedValues
        };
    }

    /// <summary>
    /// Returns one simple return per pair of adjacent bars, so the vector has Count - 1 entries. A
    /// close moving from 100 to 110 gives 0.1, and a non-positive previous close gives 0.
    /// </summary>
    public static double[] CalculateReturnVector(IReadOnlyList<CandleBarSnapshot> bars)
    {
        var returns = new List<double>();
        for (var i = 1; i < bars.Count; i++)
        {
            var previousClose = bars[i - 1].Close;
            returns.Add(previousClose > 0 ? (bars[i].Close - previousClose) / previousClose : 0);
        }
        return returns.ToArray();
    }

    /// <summary>
    /// Compares only the common prefix of the two vectors. The result lies between -1 and 1, and it
    /// is 0 when either prefix is empty or all zeros, which avoids dividing by a zero norm.
    /// </summary>
    public static double CalculateCosineSimilarity(IReadOnlyList<double> left, IReadOnlyList<double> right)
    {
        var length = Math.Min(left.Count, right.Count);
        if (length == 0)
        {
            return 0;
        }
        var dot = 0.0;
        var leftNorm = 0.0;
        var rightNorm = 0.0;
        for (var i = 0; i < length; i++)
        {
            dot += left[i] * right[i];
            leftNorm += left[i] * left[i];
            rightNorm += right[i] * right[i];
        }
        return leftNorm > 0 && rightNorm > 0 ? dot / (Math.Sqrt(leftNorm) * Math.Sqrt(rightNorm)) : 0;
    }

    /// <summary>
    /// Population standard deviation, dividing by n rather than n - 1: values 9 and 11 give 1. An
    /// empty list gives 0.
    /// </summary>
    public static double CalculateStdDev(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return 0;
        }
        var mean = values.Average();
        return Math.Sqrt(values.Select(item => Math.Pow(item - mean, 2)).Average());
    }

    /// <summary>
    /// Averages the last `period` values: closes 1 to 6 with period 5 average 2 to 6, giving 4.
    /// Null is returned when the period is not positive or there are too few values.
    /// </summary>
    public static double? CalculateMa(IReadOnlyList<double> values, int period)
    {
        return period <= 0 || values.Count < period ? null : values.Skip(values.Count - period).Average();
    }

    /// <summary>
    /// Keyword check after trimming and lowercasing; a null or unrecognised mode means signed
    /// ranking.
    /// </summary>
    public static bool IsAbsoluteRankMode(string? rankMode)
    {
        var normalized = rankMode?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized is "absolute" or "abs" or "绝对值";
    }

    /// <summary>
    /// Any direction not in this list, including null, means descending order.
    /// </summary>
    public static bool IsAscending(string? direction)
    {
        var normalized = direction?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized is "asc" or "ascending" or "bottom" or "fall" or "跌幅" or "最小";
    }

    public static bool IsBothSides(string? direction)
    {
        var normalized = direction?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized is "both" or "two-sided" or "twosided" or "双向" or "涨跌" or "涨跌双榜";
    }

    public static bool IsChangePercentMetric(string metric)
    {
        var normalized = NormalizeMetric(metric);
        return normalized is "changepercent" or "risepercent" or "risepercentage" or "chg";
    }

    /// <summary>
    /// Realtime ranking applies only to the change-percent metric with a blank or daily period;
    /// every other combination is computed from bars.
    /// </summary>
    public static bool ShouldUseRealtimeRank(MarketRankSecuritiesCapabilityRequest request)
    {
        return IsChangePercentMetric(request.Metric) && (string.IsNullOrWhiteSpace(request.Period) || request.Period.Trim().ToLowerInvariant() is "1d" or "day" or "d1");
    }

    /// <summary>
    /// This list must match the cases handled by CalculatePointMetric and CalculateAggregateMetric,
    /// or a metric could pass validation and still compute as null.
    /// </summary>
    public static bool IsSupportedRankMetric(string metric)
    {
        var normalized = NormalizeMetric(metric);
        return normalized is "changepercent" or "volumeratio" or "risepercent" or "risepercentage" or "volumemultiple" or "chg"
            or "amplitudepercent" or "volumemultiplier" or "volume" or "openinterestchange" or "volatilitypercent";
    }

    /// <summary>
    /// Trimming runs after the removals, so " Rise_Percent " becomes "risepercent".
    /// </summary>
    public static string NormalizeMetric(string? metric) => (metric ?? "changePercent").Replace("_", string.Empty, StringComparison.Ordinal).Replace("-", string.Empty, StringComparison.Ordinal).Trim().ToLowerInvariant();

    public static string[] ParseCsv(string? csv)
    {
        // Empty pieces and surrounding spaces are dropped: "a, ,b" gives ["a", "b"].
        return string.IsNullOrWhiteSpace(csv) ? Array.Empty<string>() : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// When min is greater than max the result is min.
    /// </summary>
    public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));

    public static string FormatNumber(double? value, int decimals) => value is null ? "--" : value.Value.ToString($"F{decimals}", CultureInfo.InvariantCulture);

    /// <summary>
    /// The sign comes from the unrounded value, so -0.004 with two decimals prints "-0.00" and zero
    /// prints "+0.00".
    /// </summary>
    public static string FormatSigned(double? value, int decimals) => value is null ? "--" : (value.Value >= 0 ? "+" : "-") + Math.Abs(value.Value).ToString($"F{decimals}", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only non-negative values get an explicit plus; negative values keep the minus from ToString.
    /// 3.456 becomes "+3.46%".
    /// </summary>
    public static string FormatPercent(double? percent) => percent is null ? "--" : (percent.Value >= 0 ? "+" : string.Empty) + percent.Value.ToString("F2", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Percent metrics use FormatPercent, ratio metrics get two decimals plus a multiplier suffix,
    /// and volume, open-interest change and unknown metrics fall through to FormatSigned: a volume
    /// of 1200 shows "+1200.00".
    /// </summary>
    public static string FormatRankMetricDisplayValue(string metric, double value)
    {
        var normalized = NormalizeMetric(metric);
        return normalized switch
        {
            "changepercent" or "risepercent" or "risepercentage" or "chg" or "amplitudepercent" or "volatilitypercent" => FormatPercent(value),
            "volumeratio" or "volumemultiple" or "volumemultiplier" => FormatNumber(value, 2) + "倍",
            _ => FormatSigned(value, 2)
        };
    }

    public static string FormatRankMetricReason(string metric, double value)
    {
        // The metric name is used as the caller supplied it, not in normalized form.
        return metric + "=" + FormatRankMetricDisplayValue(metric, value);
    }

    public static double? ReadFactorNumber(Dictionary<string, object?> values, string key)
    {
        // A missing key and a stored null are both returned as null.
        if (!values.TryGetValue(key, out var raw) || raw is null)
        {
            return null;
        }
        return ToFactorNumber(raw);
    }


    /// <summary>
    /// These are the operators allowed to compare non-numeric values in EvaluateFactorConditions.
    /// </summary>
    private static bool IsTextFactorOperator(string op)
    {
        var normalized = op.Trim();
        return normalized == "=" || normalized == "==" || normalized == "!=" || normalized == "contains" || normalized == "包含";
    }

    /// <summary>
    /// When both sides read as numbers they are compared with a 1e-9 tolerance, so the string "1.0"
    /// equals the double 1. Otherwise the two texts are compared ignoring case.
    /// </summary>
    private static bool CompareFactorValue(object? actual, object? expected)
    {
        var actualNumber = ToFactorNumber(actual);
        var expectedNumber = ToFactorNumber(expected);
        if (actualNumber is not null && expectedNumber is not null)
        {
            return Math.Abs(actualNumber.Value - expectedNumber.Value) < 0.000000001;
        }
        return string.Equals(actual?.ToString(), expected?.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Booleans become 1.0 or 0.0, the same encoding as the main-contract flag. A number that does
    /// not fit a double is kept as its text, and arrays, objects and null are kept as their raw
    /// text.
    /// </summary>
    private static object ReadFactorJsonValue(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.Number => element.TryGetDouble(out var doubleValue) ? doubleValue : element.ToString(),
            JsonValueKind.String => element.GetString()!,
            JsonValueKind.True => 1.0,
            JsonValueKind.False => 0.0,
            _ => element.ToString()
        };
    }

    /// <summary>
    /// Splits on top-level plus and minus, then applies the terms from left to right: "a - b + 2"
    /// with a = 5 and b = 3 gives 4. Each term is evaluated by EvaluateTerm, which recurses back
    /// here for parentheses.
    /// </summary>
    private static double EvaluateExpression(string expression, Dictionary<string, object?> values)
    {
        var terms = SplitByAddSub(expression);
        if (terms.Count == 0)
        {
            return 0;
        }
        var result = EvaluateTerm(terms[0].Item1, values);
        for (var i = 1; i < terms.Count; i++)
        {
            var value = EvaluateTerm(terms[i].Item1, values);
            result = terms[i].Item2 == '+' ? result + value : result - value;
        }
        return result;
    }

    /// <summary>
    /// Each term is stored with the sign that comes before it, and the first term always gets '+'.
    /// A '+' or '-' at index 0 is not a split point, so a leading minus stays in the first term and
    /// EvaluateFactor negates it. Parentheses are tracked by depth so signs inside them are left
    /// for the recursive call.
    /// </summary>
    private static List<(string, char)> SplitByAddSub(string expression)
    {
        var result = new List<(string, char)>();
        var depth = 0;
        var start = 0;
        var sign = '+';
        for (var i = 0; i < expression.Length; i++)
        {
            var ch = expression[i];
            if (ch == '(')
            {
                depth++;
                continue;
            }
            if (ch == ')')
            {
                depth--;
                continue;
            }
            if (depth == 0 && (ch == '+' || ch == '-') && i > 0)
            {
                result.Add((expression[start..i].Trim(), sign));
                sign = ch;
                start = i + 1;
            }
        }
        result.Add((expression[start..].Trim(), sign));
        return result;
    }

    /// <summary>
    /// Multiplication is handled first: the first '*' segment is evaluated recursively, and each
    /// later segment is split on '/', with its first part multiplying and the rest dividing.
    /// "a*b/c" with 2, 6 and 3 gives 4. A divisor no larger than double.Epsilon is skipped, so
    /// "a/0" returns a instead of infinity.
    /// </summary>
    private static double EvaluateTerm(string expression, Dictionary<string, object?> values)
    {
        var multiplySegments = SplitTopLevel(expression, '*');
        if (multiplySegments.Length > 1)
        {
            var value = EvaluateTerm(multiplySegments[0].Trim(), values);
            for (var i = 1; i < multiplySegments.Length; i++)
            {
                var divisionSegments = SplitTopLevel(multiplySegments[i], '/');
                value *= EvaluateFactor(divisionSegments[0].Trim(), values);
                for (var j = 1; j < divisionSegments.Length; j++)
                {
                    var divisor = EvaluateFactor(divisionSegments[j].Trim(), values);
                    if (Math.Abs(divisor) > double.Epsilon)
                    {
                        value /= divisor;
                    }
                }
            }
            return value;
        }
        var divisionOnlySegments = SplitTopLevel(expression, '/');
        if (divisionOnlySegments.Length > 1)
        {
            var value = EvaluateFactor(divisionOnlySegments[0].Trim(), values);
            for (var i = 1; i < divisionOnlySegments.Length; i++)
            {
                var divisor = EvaluateFactor(divisionOnlySegments[i].Trim(), values);
                if (Math.Abs(divisor) > double.Epsilon)
                {
                    value /= divisor;
                }
            }
            return value;
        }
        return EvaluateFactor(expression, values);
    }

    /// <summary>
    /// Separators inside parentheses are ignored. At least one segment is always returned, and it
    /// is the whole input when no top-level separator is found.
    /// </summary>
    private static string[] SplitTopLevel(string expression, char separator)
    {
        var result = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < expression.Length; i++)
        {
            var ch = expression[i];
            if (ch == '(')
            {
                depth++;
            }
            else if (ch == ')')
            {
                depth--;
            }
            else if (depth == 0 && ch == separator)
            {
                result.Add(expression[start..i]);
                start = i + 1;
            }
        }
        result.Add(expression[start..]);
        return result.ToArray();
    }

    /// <summary>
    /// A token is either a parenthesised sub-expression, a numeric literal read with the invariant
    /// culture, or a factor key, optionally preceded by a minus sign. A key that is missing or not
    /// numeric counts as 0, so an unknown name does not fail the whole formula.
    /// </summary>
    private static double EvaluateFactor(string token, Dictionary<string, object?> values)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return 0;
        }
        // Parentheses are removed only when the whole token is wrapped; the inside is evaluated
        // again as a full expression.
        if (token.StartsWith('(') && token.EndsWith(')'))
        {
            return EvaluateExpression(token[1..^1].Trim(), values);
        }
        // The number style accepts a leading sign and an exponent, so "-5" is read as a literal
        // here before the negation branch below is reached.
        if (double.TryParse(token, NumberStyles.Any, CultureInfo.InvariantCulture, out var constant))
        {
            return constant;
        }
        // Handles a negated key such as "-close.1d" by evaluating the rest and flipping the sign.
        if (token.StartsWith('-'))
        {
            return -EvaluateFactor(token[1..].Trim(), values);
        }
        return ReadFactorNumber(values, token) ?? 0;
    }

    /// <summary>
    /// Common numeric types are widened to double and strings are parsed with the invariant
    /// culture. Any other type, including bool, gives null and so counts as non-numeric.
    /// </summary>
    private static double? ToFactorNumber(object? raw)
    {
        return raw switch
        {
            null => null,
            double value => value,
            float value => value,
            int value => value,
            long value => value,
            string value when double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null
        };
    }
}
