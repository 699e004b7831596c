/*
 * Builds and parses custom periods from a unit and a count. The results are a Period whose id is
 * the unit's base plus the count, a key such as "W2" or "MO3", or a display name such as "2周".
 * TryCreateCustomPeriod parses a key with TryParseCustomKey and then calls CreateCustomPeriod,
 * which checks the unit and count against GetMaxCustomCount before it builds the id. The per-unit
 * maxima keep each unit's ids below the next base; minutes, for example, top out at 12288+240 =
 * 12528, below the 12544 where the second range begins.
 */
using System;
using System.Globalization;

namespace GalvaRia.Model
{
    public static class PeriodCodec
    {
        /// <summary>
        /// Base ids for each custom unit; they must match the ranges that Period.Key, PeriodType,
        /// GetCount and IsCustom decode.
        /// </summary>
        private const int MinuteBaseId = 12288;
        private const int DayBaseId = 16384;
        private const int WeekBaseId = 20480;
        private const int MonthBaseId = 24576;
        private const int YearBaseId = 28672;

        public static int GetMaxCustomCount(PeriodTypes periodType)
        {
            switch (periodType)
            {
                case PeriodTypes.Minute:
                    return 240;
                case PeriodTypes.Day:
                    return 200;
                case PeriodTypes.Week:
                    return 200;
                case PeriodTypes.Month:
                    return 120;
                case PeriodTypes.Year:
                    return 50;
                default:
                    // Only the five custom units have a limit; season, second and the default type
                    // throw.
                    throw new ArgumentOutOfRangeException(nameof(periodType), periodType, "不支持该自定义周期单位");
            }
        }

        public static bool IsValidCustomPeriod(PeriodTypes periodType, int count)
        {
            // IsSupportedCustomType is checked first, so GetMaxCustomCount is never reached for a
            // unit that would make it throw.
            return IsSupportedCustomType(periodType)
                && count >= 1
                && count <= GetMaxCustomCount(periodType);
        }

        public static Period CreateCustomPeriod(PeriodTypes periodType, int count, string name = null)
        {
            if (!IsSupportedCustomType(periodType))
            {
                throw new ArgumentOutOfRangeException(nameof(periodType), periodType, "不支持该自定义周期单位");
            }

            int maxCount = PeriodCodec.GetMaxCustomCount(periodType);
            if (count < 1 || count > maxCount)
            {
                throw new ArgumentOutOfRangeException(nameof(count), count, $"周期需是 1-{maxCount} 的整数");
            }

            // A null, empty or whitespace name falls back to the generated one; for example,
            // (Week, 2) gives "2周" and id 20480+2 = 20482.
            string displayName = string.IsNullOrWhiteSpace(name)
                ? PeriodCodec.FormatCustomName(periodType, count)
                : name;
            return new Period(PeriodCodec.GetCustomBaseId(periodType) + count, displayName);
        }

        public static bool TryCreateCustomPeriod(string key, out Period period)
        {
            // Callers get the bad sentinel rather than null when parsing fails.
            period = Period._bad_value;
            if (!TryParseCustomKey(key, out var periodType, out int count))
            {
                return false;
            }

            // This call cannot throw, because TryParseCustomKey already ran IsValidCustomPeriod on
            // the same unit and count.
            period = PeriodCodec.CreateCustomPeriod(periodType, count);
            return true;
        }

        public static bool TryParseCustomKey(string key, out PeriodTypes periodType, out int count)
        {
            periodType = PeriodTypes.Defalt;
            count = 0;

            // Null is treated as empty, and matching ignores case, so " mo3 " becomes "MO3".
            string text = (key ?? string.Empty).Trim().ToUpperInvariant();
            string countText;
            // "MO" must be tested before the single-letter prefixes; otherwise "MO3" would be read
            // as minutes with the count text "O3".
            if (text.StartsWith("MO", StringComparison.Ordinal))
            {
                periodType = PeriodTypes.Month;
                countText = text.Substring(2);
            }
            else if (text.Length >= 2)
            {
                // An unknown first letter leaves Defalt, which IsValidCustomPeriod rejects.
                periodType = text[0] switch
                {
                    'M' => PeriodTypes.Minute,
                    'D' => PeriodTypes.Day,
                    'W' => PeriodTypes.Week,
                    'Y' => PeriodTypes.Year,
                    _ => PeriodTypes.Defalt,
                };
                countText = text.Substring(1);
            }
            else
            {
                // A string shorter than two characters cannot hold both a prefix and a count.
                return false;
            }

            // NumberStyles.None accepts digits only, so signs, spaces and separators fail. "M05"
            // still parses as 5, while "MO" alone leaves empty count text and fails.
            return int.TryParse(countText, NumberStyles.None, CultureInfo.InvariantCulture, out count)
                && PeriodCodec.IsValidCustomPeriod(periodType, count);
        }

        public static string CreateCustomKey(PeriodTypes periodType, int count)
        {
            string prefix = periodType switch
            {
                PeriodTypes.Minute => "M",
                PeriodTypes.Day => "D",
                PeriodTypes.Week => "W",
                PeriodTypes.Month => "MO",
                PeriodTypes.Year => "Y",
                _ => throw new ArgumentOutOfRangeException(nameof(periodType), periodType, "不支持该自定义周期单位")
            };
            // Builds the key without a range check; for example, (Month, 3) gives "MO3".
            return prefix + count.ToString(CultureInfo.InvariantCulture);
        }

        public static string FormatCustomName(PeriodTypes periodType, int count)
        {
            string unit = periodType switch
            {
                PeriodTypes.Minute => "分",
                PeriodTypes.Day => "日",
                PeriodTypes.Week => "周",
                PeriodTypes.Month => "月",
                PeriodTypes.Year => "年",
                _ => throw new ArgumentOutOfRangeException(nameof(periodType), periodType, "不支持该自定义周期单位")
            };
            // For example, (Minute, 7) gives "7分".
            return count.ToString(CultureInfo.InvariantCulture) + unit;
        }

        public static bool IsSupportedCustomType(PeriodTypes periodType)
        {
            return periodType == PeriodTypes.Minute
                || periodType == PeriodTypes.Day
                || periodType == PeriodTypes.Week
                || periodType == PeriodTypes.Month
                || periodType == PeriodTypes.Year;
        }

        private static int GetCustomBaseId(PeriodTypes periodType)
        {
            return periodType switch
            {
                PeriodTypes.Minute => PeriodCodec.MinuteBaseId,
                PeriodTypes.Day => PeriodCodec.DayBaseId,
                PeriodTypes.Week => PeriodCodec.WeekBaseId,
                PeriodTypes.Month => PeriodCodec.MonthBaseId,
                PeriodTypes.Year => PeriodCodec.YearBaseId,
                _ => throw new ArgumentOutOfRangeException(nameof(periodType), periodType, "不支持该自定义周期单位")
            };
        }
    }
}
