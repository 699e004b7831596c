/*
 * Maps condition-order validity periods between the ConditionValidPeriod enum, the integer
 * valid_days value used by the backend, and Chinese display names. Each conversion sends an
 * unknown enum value, integer or name to Forever, which is also the default for new orders.
 * DisplayOrder fixes the option order, and IndexOf finds a period's position in it so a picker can
 * select that option.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Model.Models
{
    /// <summary>
    /// 条件单有效期规则：
    /// 返回值即为后端接口 valid_days 参数含义，新增档位只追加元素。
    /// </summary>
    public static class ConditionValidPeriods
    {
        /// <summary>新建条件单默认使用“永久有效”。</summary>
        public const ConditionValidPeriod Default = ConditionValidPeriod.Forever;

        /// <summary>
        /// 用于下拉框/选项卡选中时的自动定位，返回样式列表中的索引。
        /// 理论上对任一档位都有且仅有一个合法索引；为防御未知枚举值也返回永久的索引。
        /// </summary>
        public static int IndexOf(ConditionValidPeriod period)
        {
            // foreverIndex is updated whenever the scan passes Forever, so a period missing from
            // the list falls back to Forever's slot, which is 0 with the current order.
            int foreverIndex = 0;
            for (int i = 0; i < DisplayOrder.Count; i++)
            {
                if (DisplayOrder[i] == period) return i;
                if (DisplayOrder[i] == ConditionValidPeriod.Forever) foreverIndex = i;
            }
            return foreverIndex;
        }

        /// <summary>条件单有效期展示枚举值</summary>
        public static string GetDisplayName(ConditionValidPeriod period)
        {
            switch (period)
            {
                case ConditionValidPeriod.CurrentTradingDay:
                    return "当日有效";
                case ConditionValidPeriod.TenDays:
                    return "10日";
                case ConditionValidPeriod.ThirtyDays:
                    return "30日";
                case ConditionValidPeriod.Forever:
                    return "永久有效";
                default:
                    // 未知值按永久有效处理
                    return "永久有效";
            }
        }

        // 兼容，请求的时候使用枚举替代
        public static string GetDisplayName(int validDays)
        {
            // Defined values reuse the enum overload; others are formatted directly, so 0 or any
            // negative value gives "永久有效" and an undefined positive n gives n followed by 日.
            if (Enum.IsDefined(typeof(ConditionValidPeriod), validDays))
            {
                return GetDisplayName((ConditionValidPeriod)validDays);
            }

            return validDays <= 0 ? "永久有效" : validDays + "日";
        }

        /// <summary>展示名称/接口数值转枚举值</summary>
        public static ConditionValidPeriod FromValidDays(int validDays)
        {
            // Undefined integers become Forever, so the cast below never yields a value outside
            // the enum.
            if (!Enum.IsDefined(typeof(ConditionValidPeriod), validDays))
            {
                // 理应不会有什么手注篡改行为
                return ConditionValidPeriod.Forever;
            }
            return (ConditionValidPeriod)validDays;
        }

        public static ConditionValidPeriod FromDisplayName(string displayName)
        {
            // Matches the exact strings GetDisplayName produces; null or any other text, including
            // an "n日" made for an undefined day count, becomes Forever.
            switch (displayName)
            {
                case "当日有效":
                    return ConditionValidPeriod.CurrentTradingDay;
                case "10日":
                    return ConditionValidPeriod.TenDays;
                case "30日":
                    return ConditionValidPeriod.ThirtyDays;
                case "永久有效":
                    return ConditionValidPeriod.Forever;
                default:
                    // 未知名称按永久有效处理
                    return ConditionValidPeriod.Forever;
            }
        }

        /// <summary>统一展示顺序：永久有效、当前交易日、10 日、30 日。</summary>
        public static IReadOnlyList<ConditionValidPeriod> DisplayOrder { get; } = new[]
        {
            ConditionValidPeriod.Forever,
            ConditionValidPeriod.CurrentTradingDay,
            ConditionValidPeriod.TenDays,
            ConditionValidPeriod.ThirtyDays,
        };
    }
}
