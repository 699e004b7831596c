/*
 * Builds and parses user-defined periods, whose id is a unit base plus a count. CreateCustomPeriod
 * checks the unit and the range from 1 to the unit's maximum, then pairs base + count with a given
 * or generated name. CreateCustomKey and TryParseCustomKey convert between a unit and count and
 * text keys such as "M5" or "MO12", and TryCreateCustomPeriod chains parsing with creation.
 * Unsupported units throw in the builders and formatters but only give false in the Is and Try
 * methods.
 */
using System;

namespace GalvaRia.Model
{
    public static class PeriodCodec
    {
        /// <summary>
        /// Each unit's custom id is its base plus the count; these bases match the bands that
        /// Period decodes.
        /// </summary>
        private const int MinuteBaseId = 12288;
        private const int DayBaseId = 16384;
        private const int WeekBaseId = 20480;
        private const int MonthBaseId = 24576;
        private const int YearBaseId = 28672;

        /// <summary>
        /// Largest allowed count per unit; e.g. the minute limit 240 keeps ids at or below 12528,
        /// inside Period's minute band below 12544.
        /// </summary>
        public static int GetMaxCustomCount(PeriodTypes periodType)
        {
            switch (periodType)
            {
                case PeriodTypes.Minute:
                    return 240;
                case PeriodTypes.Day:
                case PeriodTypes.Week:
                    return 200;
                case PeriodTypes.Month:
                    return 120;
                case PeriodTypes.Year:
                    return 50;
                default:
                    throw new ArgumentOutOfRangeException(nameof(periodType), periodType, "不支持该自定义周期单位");
            }
        }

        public static bool IsValidCustomPeriod(PeriodTypes periodType, int count)
        {
            // The type check runs first, so an unsupported type returns false instead of reaching
            // the exception in GetMaxCustomCount.
            return IsSupportedCustomType(periodType) && count >= 1 && count <= GetMaxCustomCount(periodType);
        }

        public static Period CreateCustomPeriod(PeriodTypes periodType, int count, string name = null)
        {
            if (!IsSupportedCustomType(periodType))
            {
                throw new ArgumentOutOfRangeException(nameof(periodType), periodType, "不支持该自定义周期单位");
            }

            int maximum = GetMaxCustomCount(periodType);
            if (count < 1 || count > maximum)
            {
                throw new ArgumentOutOfRangeException(nameof(count), count, $"周期需是 1-{maximum} 的整数");
            }

            // A null or blank name is replaced by the generated one, e.g. Minute with 7 gives "7分"
            // and id 12288 + 7 = 12295.
            string periodName = string.IsNullOrWhiteSpace(name) ? FormatCustomName(periodType, count) : name;
            return new Period(GetCustomBaseId(periodType) + count, periodName);
        }

        public static bool TryCreateCustomPeriod(string key, out Period period)
        {
            // period is set to the bad value first, so callers get a non-null Period even when
            // parsing fails.
            period = Period._bad_value;
            if (!TryParseCustomKey(key, out PeriodTypes periodType, out int count))
            {
                return false;
            }

            // 通过key解析出的自定义周期不允许为空
            period = CreateCustomPeriod(periodType, count);
            return true;
        }

        public static bool TryParseCustomKey(string key, out PeriodTypes periodType, out int count)
        {
            periodType = PeriodTypes.Defalt;
            count = 0;

            // Trimmed and upper-cased so " mo12 " parses like "MO12"; null is treated as empty.
            string normalizedKey = (key ?? string.Empty).Trim().ToUpperInvariant();
            string countText;
            // "MO" is tested before the one-letter prefixes, otherwise "MO12" would match 'M' and
            // then fail to parse "O12".
            if (normalizedKey.StartsWith("MO", StringComparison.Ordinal))
            {
                periodType = PeriodTypes.Month;
                countText = normalizedKey.Substring(2);
            }
            else if (normalizedKey.Length >= 2)
            {
                // An unknown first letter yields Defalt, which IsValidCustomPeriod rejects after
                // the number is parsed.
                periodType = normalizedKey[0] switch
                {
                    'M' => PeriodTypes.Minute,
                    'D' => PeriodTypes.Day,
                    'W' => PeriodTypes.Week,
                    'Y' => PeriodTypes.Year,
                    _ => PeriodTypes.Defalt
                };
                countText = normalizedKey.Substring(1);
            }
            else
            {
                return false;
            }

            // NumberStyles.None accepts digits only, so signs, spaces or separators in the count
            // fail; leading zeros pass, e.g. "D007" gives Day with 7.
            return int.TryParse(countText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out count)
                && IsValidCustomPeriod(periodType, count);
        }

        public static string CreateCustomKey(PeriodTypes periodType, int count)
        {
            // The count is not checked here; the prefixes mirror what TryParseCustomKey accepts
            // and what Period.Key produces for custom ids.
            string prefix = periodType switch
            {
                PeriodTypes.Minute => "M",
                PeriodTypes.Day => "D",
                PeriodTypes.Week => "W",
                PeriodTypes.Month => "MO",
                PeriodTypes.Year => "Y",
                _ => throw new ArgumentOutOfRangeException(nameof(periodType), periodType, "不支持该自定义周期单位")
            };
            return prefix + count.ToString(System.Globalization.CultureInfo.InvariantCulture);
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
            return count.ToString(System.Globalization.CultureInfo.InvariantCulture) + unit;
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
                PeriodTypes.Minute => MinuteBaseId,
                PeriodTypes.Day => DayBaseId,
                PeriodTypes.Week => WeekBaseId,
                PeriodTypes.Month => MonthBaseId,
                PeriodTypes.Year => YearBaseId,
                _ => throw new ArgumentOutOfRangeException(nameof(periodType), periodType, "不支持该自定义周期单位")
            };
        }
    }
}
