/*
 * Supplies lookup data for the component library's color tokens. The panel part declares private
 * nested enums for preview interaction states, workbench density and icon categories.
 * ChartColorTokenRegistry builds a pair of case-insensitive dictionaries once, at type
 * initialization, that translate numbered chart palette tokens to brush resource keys and back.
 * ComponentLibraryBoundReferenceCatalog merges semantic, business, button and component theme
 * token definitions, keeping only those whose default refers to another key and which have
 * registered color bindings. The two binding classes are immutable holders for the Color and Brush
 * resource keys that a write-back targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.UI;
using Avalonia.Controls;

namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>设计器组件库工作台面板。</summary>
internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>图标组件交互态。</summary>
    private enum IconPreviewState
    {
        Normal,
        Hover,
        Active,
        Disabled
    }
    /// <summary>RadioButton 组件交互态。</summary>
    private enum RadioButtonPreviewState
    {
        Normal,
        Hover,
        Pressed,
        Disabled,
        Error
    }
    /// <summary>ToggleButton 组件交互态。</summary>
    private enum ToggleButtonPreviewState
    {
        Normal,
        Hover,
        Checked,
        Pressed,
        Disabled
    }
    /// <summary>组件库工作台信息密度。</summary>
    private enum WorkbenchDensity
    {
        /// <summary>紧凑模式，优先保留样例和图标。</summary>
        Compact,
        /// <summary>标准模式，保留主要信息。</summary>
        Standard,
        /// <summary>宽松模式，展示更多说明空间。</summary>
        Comfortable
    }
    /// <summary>图标资产分类。</summary>
    private enum IconCategory
    {
        CommonFill,
        CustomWidget,
        Navigation,
        Status,
        Action,
        Finance,
        Data,
        Special,
        Other
    }
}

/// <summary>集中维护图表 palette token 到运行资源 key 的双向映射。</summary>
internal static class ChartColorTokenRegistry
{
    /// <summary>展示 token key 到真实资源 key 的映射字典。</summary>
    private static readonly IReadOnlyDictionary<string, string> DisplayToActualMap = CreateDisplayToActualMap();
    /// <summary>真实资源 key 到展示 token key 的映射字典。</summary>
    private static readonly IReadOnlyDictionary<string, string> ActualToDisplayMap = CreateActualToDisplayMap();
    /// <summary>展示 token key 到真实资源 key 只读字典。</summary>
    public static IReadOnlyDictionary<string, string> DisplayToActual => DisplayToActualMap;
    /// <summary>真实资源 key 到展示 token key 只读字典。</summary>
    public static IReadOnlyDictionary<string, string> ActualToDisplay => ActualToDisplayMap;

    /// <summary>按 token key 查找对应的真实资源 key。</summary>
    public static bool TryGetActualKey(string displayTokenKey, out string actualKey) => DisplayToActualMap.TryGetValue(displayTokenKey, out actualKey!);
    /// <summary>按资源 key 反向查找当前展示 token key。</summary>
    public static bool TryGetDisplayToken(string actualKey, out string displayTokenKey) => ActualToDisplayMap.TryGetValue(actualKey, out displayTokenKey!);

    /// <summary>构建展示token key到真实资源key的映射字典。</summary>
    private static IReadOnlyDictionary<string, string> CreateDisplayToActualMap()
    {
        // Keys compare case-insensitively, so "Color.Chart.Indicator.Palette.03" finds the same
        // entry as the lower-case form.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // This 20-entry array is repeated in CreateActualToDisplayMap, and the position of each
        // brush is what ties the two maps together. Both arrays must keep the same entries in the
        // same order, or a round trip through both maps returns a different token.
        var basePalette = new[]
        {
            "Brush.Red6", "Brush.Red8", "Brush.Orange6", "Brush.Orange8",
            "Brush.Yellow6", "Brush.Yellow8", "Brush.Green6", "Brush.Green8",
            "Brush.Cyan6", "Brush.Cyan8", "Brush.Blue6", "Brush.Blue8",
            "Brush.DarkBlue6", "Brush.DarkBlue8", "Brush.Gray7", "Brush.Gray9",
            "Brush.Purple6", "Brush.Purple8", "Brush.Pink6", "Brush.Pink8"
        };
        for (var i = 0; i < basePalette.Length; i++)
        {
            // The "00" format pads the index to two digits, giving token names from
            // "color.chart.indicator.palette.00" to ".19". For example, i = 10 yields
            // "palette.10", which maps to "Brush.Blue6". The indexer overwrites on a repeated key,
            // but the formatted names here are all distinct.
            result[$"color.chart.indicator.palette.{i:00}"] = basePalette[i];
        }

        return result;
    }

    /// <summary>构建真实资源key到展示token key的反向映射字典。</summary>
    private static IReadOnlyDictionary<string, string> CreateActualToDisplayMap()
    {
        // This map has its own dictionary and its own array, so neither static initializer depends
        // on the other having run first.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var basePalette = new[]
        {
            "Brush.Red6", "Brush.Red8", "Brush.Orange6", "Brush.Orange8",
            "Brush.Yellow6", "Brush.Yellow8", "Brush.Green6", "Brush.Green8",
            "Brush.Cyan6", "Brush.Cyan8", "Brush.Blue6", "Brush.Blue8",
            "Brush.DarkBlue6", "Brush.DarkBlue8", "Brush.Gray7", "Brush.Gray9",
            "Brush.Purple6", "Brush.Purple8", "Brush.Pink6", "Brush.Pink8"
        };
        for (var i = 0; i < basePalette.Length; i++)
        {
            // TryAdd keeps the first index for a brush key and ignores later duplicates, so a
            // brush listed twice would map back only to its lowest-numbered token. With the
            // current twenty distinct brushes every entry reverses cleanly; for example,
            // "Brush.Red8" maps back to "palette.01".
            result.TryAdd(basePalette[i], $"color.chart.indicator.palette.{i:00}");
        }

        return result;
    }
}

/// <summary>构建带颜色绑定的引用 token 目录。</summary>
internal static class ComponentLibraryBoundReferenceCatalog
{
    /// <summary>汇总颜色组件、语义别名、通用按钮和组件主题 token 中带绑定的引用 token。</summary>
    public static IReadOnlyList<ComponentLibraryTokenDefinition> Build()
    {
        // There are twenty-four default, primary, secondary and disabled button definitions. Each
        // third argument is a dotted reference key like "color.surface.hover" rather than a
        // literal color, so each can pass the reference filter below if it also has bindings.
        var buttonTokens = new[]
        {
            new ComponentLibraryTokenDefinition(
                "component.button.background",
                "Default button background",
                "color.surface.secondary",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.foreground",
                "Default button foreground",
                "color.text.primary",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.border",
                "Default button border",
                "color.border.12",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.hoverBackground",
                "Default button hover background",
                "color.surface.hover",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.hoverBorder",
                "Default button hover border",
                "color.border.active",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.pressedBackground",
                "Default button pressed background",
                "color.surface.active",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.pressedBorder",
                "Default button pressed border",
                "color.border.active",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.disabledBackground",
                "Default button disabled background",
                "color.surface.secondary",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.disabledForeground",
                "Default button disabled foreground",
                "color.text.disable",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.disabledBorder",
                "Default button disabled border",
                "color.border.12",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.primary.background",
                "Primary button background",
                "color.surface.button.brand",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.primary.foreground",
                "Primary button foreground",
                "color.text.primary",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.primary.border",
                "Primary button border",
                "color.primary",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.primary.hoverBackground",
                "Primary button hover background",
                "color.surface.hover",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.primary.pressedBackground",
                "Primary button pressed background",
                "color.primary.40",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.secondary.background",
                "Secondary button background",
                "color.surface.secondary",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.secondary.foreground",
                "Secondary button foreground",
                "color.text.primary",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.secondary.border",
                "Secondary button border",
                "color.border.12",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.secondary.hoverBackground",
                "Secondary button hover background",
                "color.surface.hover",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.secondary.pressedBackground",
                "Secondary button pressed background",
                "color.surface.active",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.disabled.background",
                "Disabled button background",
                "color.surface.secondary",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.disabled.foreground",
                "Disabled button foreground",
                "color.text.disable",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.disabled.border",
                "Disabled button border",
                "color.border.12",
                true),
            new ComponentLibraryTokenDefinition(
                "component.button.focusBorder",
                "Focus border",
                "color.primary",
                true)
        };
        // Each component theme color token is reshaped into the same definition type, passing
        // TokenName, PropertyName and DefaultReferenceKey in that order, so it can be concatenated
        // with the other sources.
        var iconTokens = FxComponentThemeTokens.ColorTokens
            .Select(token => new ComponentLibraryTokenDefinition(
                token.TokenName,
                token.PropertyName,
                token.DefaultReferenceKey,
                true))
            .ToArray();
        // Order matters because DistinctBy keeps the first definition for each name, compared
        // case-insensitively, so a semantic token wins over a business, button or theme token with
        // the same name. Tokens whose default parses as a color or starts with "#" are dropped,
        // leaving only references to other keys, and tokens without registered bindings are
        // dropped too. ToArray runs the whole deferred chain once, so callers get a fixed
        // snapshot.
        return ExtractDirectTokens(ComponentLibraryDefinitionCatalog.BuildSemanticColorGroups())
            .Concat(ExtractDirectTokens(ComponentLibraryDefinitionCatalog.BuildBusinessColorGroups()))
            .Concat(buttonTokens)
            .Concat(iconTokens)
            .Where(token => !ComponentLibraryColorTokenResolver.TryNormalizeColor(token.DefaultValue, out _)
                            && !token.DefaultValue.StartsWith("#", StringComparison.Ordinal))
            .Where(token => ComponentLibraryColorBindingRegistry.HasBindings(token.TokenName))
            .DistinctBy(token => token.TokenName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>展开直接 token 分组中的全部 token。</summary>
    internal static IEnumerable<ComponentLibraryTokenDefinition> ExtractDirectTokens(IEnumerable<ComponentLibraryTokenGroupDefinition> groups)
    {
        // OfType skips any group that is not a direct token group without raising an error, so
        // other group kinds contribute nothing. An empty input yields an empty sequence.
        return groups
            .OfType<ComponentLibraryDirectTokenGroupDefinition>()
            .SelectMany(group => group.Tokens);
    }
}

/// <summary>从全局基础色到某个语义色叶子的完整写回链。</summary>
internal sealed class ColorOverrideBinding
{
    /// <summary>创建一个从颜色 key 到画刷 key 的写回绑定。</summary>
    public ColorOverrideBinding(string colorKey, string brushKey)
    {
        // Both keys are stored as given with no checks, and the get-only properties keep the pair
        // fixed once it is built.
        ColorKey = colorKey;
        BrushKey = brushKey;
    }

    /// <summary>获取需要覆盖写回的颜色资源 key。</summary>
    public string ColorKey { get; }

    /// <summary>获取需要覆盖写回的画刷资源 key。</summary>
    public string BrushKey { get; }
}

/// <summary>派生色 token 的独立绑定，写回时使用 token 名称和 alpha 后缀定位具体 Color 或 Brush。</summary>
internal sealed class DerivedColorOverrideBinding
{
    /// <summary>创建一个派生色 token 到颜色/画刷资源 key 的写回绑定。</summary>
    public DerivedColorOverrideBinding(string tokenName, string alphaHex, string colorKey, string brushKey)
    {
        // The token name and alpha suffix are kept alongside the binding to locate the derived
        // Color or Brush entry. The two resource keys go into a nested ColorOverrideBinding, so
        // derived and plain bindings expose the same key pair.
        TokenName = tokenName;
        AlphaHex = alphaHex;
        // Each instance creates its own ColorOverrideBinding, so no two derived bindings share
        // one.
        Binding = new ColorOverrideBinding(colorKey, brushKey);
    }

    /// <summary>获取派生色 token 名称。</summary>
    public string TokenName { get; }

    /// <summary>获取派生色对应的 alpha 后缀。</summary>
    public string AlphaHex { get; }

    /// <summary>获取派生色最终写回的颜色与画刷绑定。</summary>
    public ColorOverrideBinding Binding { get; }
}
