/*
 * Maps short indicator aliases to indicator identifier strings for candle and trend charts by
 * reflecting over the public static fields of IndicatorIds. A field named prefix + alias +
 * "IndicatorId" whose value is a non-empty string becomes one entry, keyed case-insensitively.
 * Each map is built once, on first access, through its Lazy wrapper. The trend map then sets Macd,
 * Kdj and Rsi to candle identifiers. Lookups trim the input and return null for blank or unknown
 * aliases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets
{
	internal static class AIIndicatorConfigHelper
	{
        private const string IdSuffix = "IndicatorId";
        private static readonly Lazy<IReadOnlyDictionary<string, string>> CandleAliasesLazy = new(() => BuildAliasMap("Candle"));
        private static readonly Lazy<IReadOnlyDictionary<string, string>> TrendAliasesLazy = new(BuildTrendAliasMap);

        /// <summary>
        /// 是否为指标配置键
        /// </summary>
        public static bool IsIndicatorConfigKey(string key) => key.StartsWith("indicator.", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// K线图指标别名 → 指标标识
        /// </summary>
        /// <param name="alias">指标别名</param>
        /// <returns>指标标识；无则 null</returns>
        public static string? ResolveCandleIndicatorId(string alias) => Resolve(CandleAliasesLazy.Value, alias);

        /// <summary>
        /// 趋势图指标别名 → 指标标识
        /// </summary>
        /// <param name="alias">指标别名</param>
        /// <returns>指标标识；无则 null</returns>
        public static string? ResolveTrendIndicatorId(string alias) => Resolve(TrendAliasesLazy.Value, alias);

        /// <summary>
        /// K线图可选指标别名
        /// </summary>
        public static IReadOnlyCollection<string> CandleAliases => CandleAliasesLazy.Value.Keys.ToArray();

        /// <summary>
        /// 趋势图可选指标别名
        /// </summary>
        public static IReadOnlyCollection<string> TrendAliases => TrendAliasesLazy.Value.Keys.ToArray();

        private static IReadOnlyDictionary<string, string> BuildTrendAliasMap()
        {
            // The three assignments below run after the reflected build, so they win over any
            // Trend field that yields the same alias.
            var map = BuildAliasMap("Trend");

            // MACD/KDJ/RSI 使用 K 线指标标识。
            map["Macd"] = IndicatorIds.CandleMacdIndicatorId;
            map["Kdj"] = IndicatorIds.CandleKdjIndicatorId;
            map["Rsi"] = IndicatorIds.CandleRsiIndicatorId;
            return map;
        }

        private static string? Resolve(IReadOnlyDictionary<string, string> aliases, string alias)
        {
            if (string.IsNullOrWhiteSpace(alias))
            {
                return null;
            }

            // The map's OrdinalIgnoreCase comparer lets " macd " and "MACD" find the same key once
            // trimmed.
            return aliases.TryGetValue(alias.Trim(), out var indicatorId) ? indicatorId : null;
        }

        private static Dictionary<string, string> BuildAliasMap(string prefix)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in typeof(IndicatorIds).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (!field.Name.StartsWith(prefix, StringComparison.Ordinal)
                    || !field.Name.EndsWith(IdSuffix, StringComparison.Ordinal))
                {
                    continue;
                }

                // Range slicing strips both ends: with prefix "Candle", CandleMacdIndicatorId
                // becomes "Macd".
                var alias = field.Name[prefix.Length..^IdSuffix.Length];
                // A field named only prefix plus suffix leaves an empty alias and is skipped.
                if (alias.Length == 0)
                {
                    continue;
                }

                // Null, non-string and empty values are ignored. If two field names give the same
                // alias ignoring case, the one enumerated last wins.
                if (field.GetValue(null) is string indicatorId && !string.IsNullOrEmpty(indicatorId))
                {
                    map[alias] = indicatorId;
                }
            }

            return map;
        }
	}
}
