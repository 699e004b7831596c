/*
 * Defines the nine accepted group names, "1" to "9", and maps raw names onto them.
 */
using System.Collections.Generic;

namespace GalvaRia.Interface.DiyPage
{
    /// <summary>
    /// 定制界面统一分组名称规则。
    /// 当前约定：分组名称必须是 1..9 的阿拉伯数字。
    /// </summary>
    public static class DiyGroupNameHelper
    {
        public static readonly List<string> UsualGroups = new()
        {
            "1",
            "2",
            "3",
            "4",
            "5",
            "6",
            "7",
            "8",
            "9",
        };

        public static bool IsUsualGroup(string? groupName)
        {
            // Exact match without trimming, so " 3" fails here; null finds no element and returns
            // false.
            return UsualGroups.Contains(groupName!);
        }

        public static string NormalizeUsualGroupName(string? groupName)
        {
            // Null becomes empty and whitespace is trimmed; anything not in the list returns
            // empty.
            string normalized = groupName?.Trim() ?? string.Empty;
            if (!IsUsualGroup(normalized))
            {
                return string.Empty;
            }

            return normalized;
        }
    }
}
