/*
 * Maps short indicator aliases to indicator IDs for the AI indicator tools. The maps are built by
 * reflecting over the public static string fields of IndicatorIds whose names start with "Candle"
 * or "Trend" and end with "IndicatorId". Each map is built once, lazily, on first use. The candle
 * map also feeds a sorted catalog of ID and display-name pairs. Local Pine script models are read
 * from the indicator cache on every call.
 */
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Chart;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Widgets;

/// <summary>
/// AIIndicatorTools 中 Candle/Trend 指标的 ID 与名称解析。
/// </summary>
internal static class AIIndicatorConfigHelper
{
    /// <summary>
    /// The prefix test ignores case, so "Indicator.x" also counts; key must not be null because
    /// StartsWith is called on it.
    /// </summary>
    public static bool IsIndicatorConfigKey(string key)
        => key.StartsWith("indicator.", StringComparison.OrdinalIgnoreCase);

    private static readonly Lazy<IReadOnlyDictionary<string, string>> CandleAliasesLazy =
            new(() => BuildAliasMap("Candle"));

    private static readonly Lazy<IReadOnlyDictionary<string, string>> TrendAliasesLazy =
        new(BuildTrendAliasMap);

    private const string IdSuffix = "IndicatorId";

    /// <summary>解析 K 线指标 ID；支持常用别名。</summary>
    public static string? ResolveCandleIndicatorId(string alias) => Resolve(CandleAliasesLazy.Value, alias);

    /// <summary>解析趋势副图指标 ID，如 Macd、Rsi、Kdj。</summary>
    public static string? ResolveTrendIndicatorId(string alias) => Resolve(TrendAliasesLazy.Value, alias);

    public static IReadOnlyList<(string Id, string Display)> CandleCatalog => CandleCatalogLazy.Value;

    /// <summary>
    /// Groups aliases by the ID they point to and uses the ordinally smallest alias as the display
    /// name, then sorts by that name; for example, aliases "Boll" and "Bollinger" for one ID give
    /// ("id", "Boll").
    /// </summary>
    private static readonly Lazy<IReadOnlyList<(string Id, string Display)>> CandleCatalogLazy =
        new(() => CandleAliasesLazy.Value
            .GroupBy(pair => pair.Value, StringComparer.Ordinal)
            .Select(group => (
                Id: group.Key,
                Display: group.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key).First()))
            .OrderBy(item => item.Display, StringComparer.Ordinal)
            .ToArray());

    /// <summary>本地自定义 Pine 脚本（不含内置指标、克隆体与草稿）。</summary>
    public static IReadOnlyList<IndicatorModel> LocalPineModels()
    {
        // Filters the cache again on each call, so results follow later cache changes; the result
        // is ordered by Name with ordinal comparison.
        return IndicatorConfig.GetAllIndicatorCache()
            .Where(model =>
                IndicatorSourceCodeLanguages.IsPine(model.SourceCodeLang)
                && !model.IsDraft
                && IndicatorCatalogService.IsLocalCustomIndicatorModel(model))
            .OrderBy(model => model.Name, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>在本地 Pine 脚本中查找与给定 IndicatorId 相同的 IndicatorId。</summary>
    public static string? ResolvePineIndicatorId(string? idOrName)
    {
        // Null becomes an empty key, which matches no model with a real ID; only IndicatorId is
        // compared, exactly and case-sensitively, and a display name never matches.
        var key = idOrName?.Trim() ?? string.Empty;
        return LocalPineModels()
            .FirstOrDefault(model => string.Equals(model.IndicatorId, key, StringComparison.Ordinal))
            ?.IndicatorId;
    }

    /// <summary>
    /// Copies the keys into a new array on each access, so callers cannot change the shared map.
    /// </summary>
    public static IReadOnlyCollection<string> CandleAliases => CandleAliasesLazy.Value.Keys.ToArray();

    public static IReadOnlyCollection<string> TrendAliases => TrendAliasesLazy.Value.Keys.ToArray();

    private static IReadOnlyDictionary<string, string> BuildTrendAliasMap()
    {
        var map = BuildAliasMap("Trend");
        // These are set after the reflected Trend entries, so they replace any reflected alias
        // with the same case-insensitive name and point trend lookups at the candle IDs.
        map["Macd"] = IndicatorIds.CandleMacdIndicatorId;
        map["Kdj"] = IndicatorIds.CandleKdjIndicatorId;
        map["Rsi"] = IndicatorIds.CandleRsiIndicatorId;
        return map;
    }

    private static string? Resolve(IReadOnlyDictionary<string, string> aliases, string alias)
    {
        if (string.IsNullOrWhiteSpace(alias))
            return null;

        var key = alias.Trim();
        // The lookup ignores case because the map was built with OrdinalIgnoreCase, so "macd"
        // finds "Macd".
        if (aliases.TryGetValue(key, out var id))
            return id;

        // As a fallback, a full ID is accepted too, but only when it matches an existing value
        // exactly, case included.
        return aliases.Values.FirstOrDefault(value => string.Equals(value, key, StringComparison.Ordinal));
    }

    private static Dictionary<string, string> BuildAliasMap(string prefix)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var fields = typeof(IndicatorIds).GetFields(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

        foreach (var field in fields)
        {
            if (!field.Name.StartsWith(prefix, StringComparison.Ordinal) ||
                !field.Name.EndsWith(IdSuffix, StringComparison.Ordinal))
                continue;

            // Strips the prefix and suffix: "CandleMacdIndicatorId" with prefix "Candle" gives
            // "Macd"; "CandleIndicatorId" gives an empty alias, which is skipped below.
            var alias = field.Name[prefix.Length..^IdSuffix.Length];
            if (alias.Length == 0)
                continue;

            // Fields that are not strings, or that hold null or empty values, are ignored.
            if (field.GetValue(null) is not string id || string.IsNullOrEmpty(id))
                continue;

            // If two field names give the same alias apart from case, the later field overwrites
            // the earlier one.
            map[alias] = id;
        }

        return map;
    }
}
