/*
 * Turns free text into Period values and back. TryParse first matches a fixed alias table of
 * English and Chinese names for the built-in periods. Only when that yields the bad sentinel does
 * it pass the trimmed text to TryParseDynamicPeriod, which accepts custom keys such as "M7" or
 * "MO3" and suffix forms such as "7m", "10min", "3mo" or "2w", and builds them through
 * PeriodCodec. Format writes a short suffix form that the alias table or the dynamic parser reads
 * back.
 */
using System;
using System.Globalization;

namespace GalvaRia.Model
{
    public static class PeriodParser
    {
        /// <summary>
        /// 兼容大小写、历史自定义和 TradingView 风格英文别名。传统 5M 是 5 分钟，不是 5 月。
        /// </summary>
        public static bool TryParse(string period, out Period parsedPeriod)
        {
            string raw = (period ?? string.Empty).Trim();
            string text = raw.ToLowerInvariant();
            // Aliases win over the dynamic forms, so "5m" and "m5" give the built-in five_min
            // rather than a custom 5-minute id.
            parsedPeriod = text switch
            {
                "trend" or "time" or "timeline" or "分时" => Periods.trend,
                "tick" or "逐笔" => Periods.tick,
                "1m" or "m1" or "1分" => Periods.one_min,
                "3m" or "m3" or "3分" => Periods.three_min,
                "5m" or "m5" or "5分" => Periods.five_min,
                "15m" or "m15" or "15分" => Periods.fifteen_min,
                "30m" or "m30" or "30分" => Periods.thirty_min,
                "60m" or "m60" or "60分" => Periods.sixty_min,
                "1w" or "w1" or "week" or "周线" => Periods.week,
                "1mo" or "mo1" or "month" or "月线" => Periods.month,
                "1d" or "d1" or "day" or "日线" or "日k" => Periods.day,
                "1q" or "q1" or "seas" or "season" or "季线" => Periods.season,
                "1y" or "y1" or "year" or "年线" => Periods.year,
                _ => Period._bad_value,
            };

            return Period.IsNullOrBad(parsedPeriod) ? TryParseDynamicPeriod(raw, out parsedPeriod) : true;
        }

        public static Period Parse(string period)
        {
            // Unparseable text falls back to the day period instead of failing.
            return TryParse(period, out Period parsed) ? parsed : Periods.day;
        }

        public static string Format(Period period)
        {
            if (period == Periods.trend) return "TREND";
            if (period == Periods.tick) return "TICK";
            if (period == Periods.one_min) return "1m";
            if (period == Periods.three_min) return "3m";
            if (period == Periods.five_min) return "5m";
            if (period == Periods.fifteen_min) return "15m";
            if (period == Periods.thirty_min) return "30m";
            if (period == Periods.sixty_min) return "60m";
            if (period == Periods.week) return "1w";
            if (period == Periods.month) return "1mo";
            if (period == Periods.season) return "1q";
            if (period == Periods.year) return "1y";
            if (period == Periods.day) return "1d";
            // Custom periods are written as a count plus a unit suffix; for example, the 7-minute
            // id 12295 becomes "7m", which TryParse turns back into the same id.
            if (period.IsCustom)
            {
                int count = period.GetCount();
                return period.PeriodType switch
                {
                    PeriodTypes.Minute => $"{count}m",
                    PeriodTypes.Day => $"{count}d",
                    PeriodTypes.Week => $"{count}w",
                    PeriodTypes.Month => $"{count}mo",
                    PeriodTypes.Year => $"{count}y",
                    _ => period.Key,
                };
            }
            // Periods with no mapping, such as the second periods, candle_financial or the bad
            // value, are written as "1d".
            return "1d";
        }

        private static bool TryParseDynamicPeriod(string text, out Period parsed)
        {
            parsed = Period._bad_value;
            // This check also guards the upper[0] access below.
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string upper = text.Trim().ToUpperInvariant();
            // The prefix form is tried first: "M7" or "d20" go through TryParseCustomKey. If that
            // fails, as with "D0", the suffix checks below still run.
            if ((upper.StartsWith("MO", StringComparison.Ordinal) || "DMWY".IndexOf(upper[0]) >= 0)
                && PeriodCodec.TryCreateCustomPeriod(upper, out parsed))
            {
                return true;
            }

            string lower = text.Trim().ToLowerInvariant();
            // Without this branch, "10min" would reach the final-letter check, which reads its
            // last character 'n' and rejects it.
            if (lower.EndsWith("min", StringComparison.Ordinal)
                && TryParsePositiveInt(lower.Substring(0, lower.Length - 3), out int minutes))
            {
                return PeriodCodec.TryCreateCustomPeriod(
                    PeriodCodec.CreateCustomKey(PeriodTypes.Minute, minutes), out parsed);
            }
            // Needed because the final-letter check below only knows 'm' as minutes and would
            // reject "3mo" on its trailing 'o'.
            if (lower.EndsWith("mo", StringComparison.Ordinal)
                && TryParsePositiveInt(lower.Substring(0, lower.Length - 2), out int months))
            {
                return PeriodCodec.TryCreateCustomPeriod(
                    PeriodCodec.CreateCustomKey(PeriodTypes.Month, months), out parsed);
            }
            // At least one digit must come before a single unit letter, and TryParsePositiveInt
            // rejects a count of zero.
            if (lower.Length <= 1 || !TryParsePositiveInt(lower.Substring(0, lower.Length - 1), out int count))
            {
                return false;
            }

            PeriodTypes unit = lower[lower.Length - 1] switch
            {
                'm' => PeriodTypes.Minute,
                'd' => PeriodTypes.Day,
                'w' => PeriodTypes.Week,
                'y' => PeriodTypes.Year,
                _ => PeriodTypes.Defalt,
            };
            // A count over the unit's limit, such as "300m", fails inside TryCreateCustomPeriod
            // and leaves the bad sentinel.
            return unit != PeriodTypes.Defalt && PeriodCodec.TryCreateCustomPeriod(
                PeriodCodec.CreateCustomKey(unit, count), out parsed);
        }

        private static bool TryParsePositiveInt(string text, out int value)
        {
            // Accepts digits only and rejects zero.
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value > 0;
        }
    }
}
