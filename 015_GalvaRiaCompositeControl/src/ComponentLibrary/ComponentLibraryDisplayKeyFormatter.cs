/*
 * Turns internal token names into the display keys used by the library's middle column. A fixed
 * table renames the neutral solid scale to the grayN names, and the color.brand. and color.grey.
 * prefixes collapse to color. Any other name passes through unchanged.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>
/// 组件设计语言变量库的展示键格式化器。
/// </summary>
internal static class ComponentLibraryDisplayKeyFormatter
{
    /// <summary>
    /// 将底层变量名格式化为组件设计语言变量库中间栏使用的设计语言展示键。
    /// </summary>
    public static string Format(string tokenName)
    {
        // Null and empty input are returned as they are, without any lookup.
        if (string.IsNullOrEmpty(tokenName))
        {
            return tokenName;
        }

        // The table is checked before the prefix rules, ignoring case, so COLOR.NEUTRAL.SOLID.300
        // yields color.gray9.
        if (NeutralDisplayMap.TryGetValue(tokenName, out var displayName))
        {
            return displayName;
        }

        if (tokenName.StartsWith("color.brand.", StringComparison.OrdinalIgnoreCase))
        {
            // Only the prefix match ignores case, and the remainder keeps its casing. So
            // color.brand.primary becomes color.primary, and COLOR.BRAND.Red becomes color.Red.
            return $"color.{tokenName["color.brand.".Length..]}";
        }

        if (tokenName.StartsWith("color.grey.", StringComparison.OrdinalIgnoreCase))
        {
            return $"color.{tokenName["color.grey.".Length..]}";
        }

        return tokenName;
    }

    /// <summary>
    /// The scale runs in reverse: solid.000 maps to color.gray12 and solid.1200 maps to
    /// color.gray0.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NeutralDisplayMap =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["color.neutral.solid.000"] = "color.gray12",
            ["color.neutral.solid.100"] = "color.gray11",
            ["color.neutral.solid.200"] = "color.gray10",
            ["color.neutral.solid.300"] = "color.gray9",
            ["color.neutral.solid.400"] = "color.gray8",
            ["color.neutral.solid.500"] = "color.gray7",
            ["color.neutral.solid.600"] = "color.gray6",
            ["color.neutral.solid.700"] = "color.gray5",
            ["color.neutral.solid.800"] = "color.gray4",
            ["color.neutral.solid.900"] = "color.gray3",
            ["color.neutral.solid.1000"] = "color.gray2",
            ["color.neutral.solid.1100"] = "color.gray1",
            ["color.neutral.solid.1200"] = "color.gray0"
        };
}
