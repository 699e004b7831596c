/*
 * Hides neutral structural borders inside a control subtree by overriding theme resources locally.
 * A color token qualifies when its property is border, its component is in a fixed set and it
 * refers to a neutral border color or brush. ApplyTo writes transparent values into the control's
 * own resources. The same predicate, run once during static initialization, fills a
 * case-insensitive set of brush keys that ShouldUseTransparentBrush consults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Product.Shell;

internal static class ShellTransparentBorderResources
{
    // 这些组件的中性结构边框在 Shell 场景内需要隐藏，可局部覆盖 token。
    private static readonly HashSet<string> TransparentStructureBorderComponentKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "avalonia.content.contentControl",
        "avalonia.content.groupBox",
        "avalonia.media.image",
        "avalonia.layout.border",
        "avalonia.layout.panel",
        "avalonia.layout.grid",
        "avalonia.display.card",
        "avalonia.items.list",
        "avalonia.items.dataGrid",
        "avalonia.navigation.tabs",
        "avalonia.navigation.overflowTabBar",
        "avalonia.popup.popover",
        "avalonia.popup.contextMenu.transparent",
        "avalonia.popup.contextMenu.transparent.submenu"
    };

    // 中性结构边框 token 的 BrushKey 集合，供 ShouldUseTransparentBrush 判断。
    private static readonly HashSet<string> TransparentStructureBorderBrushKeys =
        BuildTransparentStructureBorderBrushKeySet();

    // 把中性结构边框 token 在资源级覆盖为 Brushes.Transparent + Colors.Transparent。
    // BrushKey 透明让 StaticResource 组件消费，ColorKey 透明让 DynamicResource 组件消费。
    public static void ApplyTo(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);

        // 只覆盖"中性结构边框 token"（属性=边框，组件 ∈ 透明组件集，参照 ∈ 中性参照），
        // 局部覆盖只作用于当前控件子树；语义色描边保留可见。
        foreach (var token in FxComponentThemeTokens.ColorTokens)
        {
            if (!IsNeutralStructureBorderToken(token))
            {
                continue;
            }

            // Assigning by key overwrites any earlier value, so calling ApplyTo twice on one
            // control is harmless.
            control.Resources[token.BrushKey] = Brushes.Transparent;
            control.Resources[token.ColorKey] = Colors.Transparent;
        }
    }

    // 枚举中性结构边框 token（属性=边框，组件∈透明组件集，参照∈中性参照）→ 透明子集
    private static HashSet<string> BuildTransparentStructureBorderBrushKeySet()
    {
        // Runs in a static field initializer, so the component key set declared above must stay
        // before the field it fills; the set reflects ColorTokens only as they were at that
        // moment.
        return FxComponentThemeTokens.ColorTokens
            .Where(token => IsNeutralStructureBorderToken(token))
            .Select(token => token.BrushKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    // 中性结构边框 token 三项判据全满足时返回 true，供 ApplyTo 与
    // BuildTransparentStructureBorderBrushKeySet 共用。
    private static bool IsNeutralStructureBorderToken(FxComponentColorTokenDefinition token)
    {
        if (!string.Equals(token.PropertyName, "border", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!TransparentStructureBorderComponentKeys.Contains(token.ComponentKey))
        {
            return false;
        }

        return IsNeutralBorderReference(token);
    }

    private static bool IsNeutralBorderReference(FxComponentColorTokenDefinition token)
    {
        // Either match suffices, e.g. a default reference of "color.border.12" qualifies whatever
        // the fallback; these comparisons are case-sensitive, unlike the property and component
        // checks.
        return token.DefaultReferenceKey is "color.border.12" or "color.border.04"
            || token.FallbackBrushKey is "BorderBrush" or "Brush.Border12" or "Brush.Border04";
    }

    // 判断资源键是否属于需透明化的中性结构边框 BrushKey。
    public static bool ShouldUseTransparentBrush(string resourceKey)
    {
        // Lookup ignores case, so keys differing only in letter case match.
        return TransparentStructureBorderBrushKeys.Contains(resourceKey);
    }
}
