/*
 * Turns indicator ids, names, parameter lists and raw values into the text shown in chart
 * indicator titles and line legends. BuildTitleText and ResolveLineDisplayName handle names. A
 * title can be blanked, or the name can get a parameter summary appended. MA and EXPMA line names
 * are rebuilt from the parameter that their trailing number points to. FormatLineValue picks a
 * number format by indicator: a compact scaled form for volume-like ids, a caller-given digit
 * count, or a default based on magnitude. Every id comparison is ordinal and case-sensitive.
 */
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart
{
    internal static class IndicatorTitleDisplayResolver
    {
        /// <summary>
        /// Only the single id compared here gets a hidden title. BuildTitleText checks this first,
        /// so that indicator's title is empty even when it has parameters.
        /// </summary>
        public static bool ShouldHideTitleText(string indicatorId)
        {
            return string.Equals(indicatorId, IndicatorIds.Candle9ZhuanIndicatorId, StringComparison.Ordinal);
        }

        public static string BuildTitleText(string indicatorId, string indicatorName, IReadOnlyList<IndicatorParamModel> parameters, bool showParamSummaryInTitle)
        {
            if (ShouldHideTitleText(indicatorId))
            {
                return string.Empty;
            }

            // A disabled summary flag, or a null or empty parameter list, yields the bare
            // indicator name.
            if (!showParamSummaryInTitle || parameters == null || parameters.Count == 0)
            {
                return indicatorName;
            }

            return indicatorName + IndicatorParamModel.FormatParamSummary(new List<IndicatorParamModel>(parameters));
        }

        public static string ResolveLineDisplayName(string indicatorId, string lineName, IReadOnlyList<IndicatorParamModel> parameters)
        {
            if (string.IsNullOrWhiteSpace(lineName))
            {
                return string.Empty;
            }

            if (parameters == null || parameters.Count == 0)
            {
                return lineName;
            }

            // A line name is rewritten only when the indicator id also matches, so a line called
            // "MA5" under any other indicator keeps its raw name. Example: with the MA id, line
            // "MA2" and current parameter values 5, 10 and 20, index 1 is resolved and the result
            // is "MA10".
            if (string.Equals(indicatorId, IndicatorIds.CandleMaIndicatorId, StringComparison.Ordinal)
                && TryResolveMaParamIndex(lineName, out int maParamIndex))
            {
                return BuildParamDrivenName("MA", maParamIndex, parameters, lineName);
            }

            // EXPMA lines are matched on an "EMA" prefix after underscores are removed, but the
            // rebuilt name uses "EXPMA". For example, line "EMA_1" with a first parameter of 12
            // becomes "EXPMA12".
            if (string.Equals(indicatorId, IndicatorIds.CandleExpmaIndicatorId, StringComparison.Ordinal)
                && TryResolveExpmaParamIndex(lineName, out int expmaParamIndex))
            {
                return BuildParamDrivenName("EXPMA", expmaParamIndex, parameters, lineName);
            }

            return lineName;
        }

        public static string FormatLineValue(string indicatorId, double value, int configuredDigit = -1)
        {
            // These six ids always take the compact format, and configuredDigit is ignored for
            // them.
            if (string.Equals(indicatorId, IndicatorIds.CandleVolumeIndicatorId, StringComparison.Ordinal)
                || string.Equals(indicatorId, IndicatorIds.CandleAmountIndicatorId, StringComparison.Ordinal)
                || string.Equals(indicatorId, IndicatorIds.CandlePositionIndicatorId, StringComparison.Ordinal)
                || string.Equals(indicatorId, IndicatorIds.TrendVolumeIndicatorId, StringComparison.Ordinal)
                || string.Equals(indicatorId, IndicatorIds.TrendPositionIndicatorId, StringComparison.Ordinal)
                || string.Equals(indicatorId, IndicatorIds.TrendBigVolumeIndicatorId, StringComparison.Ordinal))
            {
                return FormatCompactVolumeLike(value);
            }

            // A digit count of zero is valid. The default of -1 falls through to
            // FormatGenericValue.
            if (configuredDigit >= 0)
            {
                return value.ToString($"F{configuredDigit}");
            }

            return FormatGenericValue(value);
        }

        private static bool TryResolveMaParamIndex(string lineName, out int paramIndex)
        {
            paramIndex = -1;
            // The prefix check ignores case, so "ma3" also matches. The text after the first two
            // characters must parse as a positive whole number.
            if (!lineName.StartsWith("MA", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return TryResolveTrailingIndex(lineName.AsSpan(2), out paramIndex);
        }

        private static bool TryResolveExpmaParamIndex(string lineName, out int paramIndex)
        {
            paramIndex = -1;
            // 先去掉行名中的下划线，再解析 EMA 之后的数字索引。
            string normalized = lineName.Replace("_", string.Empty, StringComparison.Ordinal);
            if (!normalized.StartsWith("EMA", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return TryResolveTrailingIndex(normalized.AsSpan(3), out paramIndex);
        }

        /// <summary>
        /// Converts a one-based suffix to a zero-based index. Empty text, non-numbers, zero and
        /// negative numbers fail and leave -1, so the caller keeps the raw line name.
        /// </summary>
        private static bool TryResolveTrailingIndex(ReadOnlySpan<char> span, out int paramIndex)
        {
            paramIndex = -1;
            if (!int.TryParse(span, out int oneBasedIndex) || oneBasedIndex <= 0)
            {
                return false;
            }

            paramIndex = oneBasedIndex - 1;
            return true;
        }

        private static string BuildParamDrivenName(string prefix, int paramIndex, IReadOnlyList<IndicatorParamModel> parameters, string fallbackName)
        {
            // An index past the end of the list falls back to the original name. For example,
            // "MA4" with only three parameters stays "MA4".
            if (paramIndex < 0 || paramIndex >= parameters.Count)
            {
                return fallbackName;
            }

            double value = parameters[paramIndex].CurrentValue;
            // Whole values print with no decimals, so 20.0 becomes "20". Other values use the
            // general format, so 7.5 stays "7.5".
            string valueText = Math.Floor(value) == value ? value.ToString("F0") : value.ToString("G");
            return prefix + valueText;
        }

        private static string FormatCompactVolumeLike(double value)
        {
            double absValue = Math.Abs(value);
            // The tier is chosen on the absolute value, but the signed value is divided, so
            // negative values keep their minus sign. The larger tier prints two decimals plus its
            // suffix. The smaller tier prints one decimal plus its suffix. Anything below both
            // thresholds is printed as a whole number.
            if (absValue >= ChartHelpers.Billion)
            {
                return (value / ChartHelpers.Billion).ToString("F2") + "亿";
            }

            if (absValue >= ChartHelpers.TenThousand)
            {
                return (value / ChartHelpers.TenThousand).ToString("F1") + "万";
            }

            return value.ToString("F0");
        }

        private static string FormatGenericValue(double value)
        {
            double absValue = Math.Abs(value);
            // Examples: 12345.6 gives "12346", 1234.56 gives "1234.6" and 3.14159 gives "3.14".
            // ToString follows the current culture's decimal separator.
            if (absValue >= 10000.0)
            {
                return value.ToString("F0");
            }

            if (absValue >= 100.0)
            {
                return value.ToString("F1");
            }

            return value.ToString("F2");
        }
    }
}
