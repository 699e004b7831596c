/*
 * Builds the token definition trees that the component design-language variable library works
 * with, in three catalogs (raw colors, semantic colors and business colors), plus a flat runtime
 * default map. Each Build*Groups call allocates new arrays and definition objects, so one caller's
 * copy is separate from the next call's result. Raw groups hold literal hex values. Semantic and
 * business tokens mostly name other tokens as their defaults, and those names are built on the raw
 * catalog's token and base names. BuildDefaultTokenMap merges the raw catalog with caller-supplied
 * bound tokens, and later entries override earlier ones. The chart palette in the business catalog
 * is filled from ChartColorTokenRegistry rather than written inline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>
/// 组件设计语言变量库的可变 token 源定义。
/// </summary>
internal static class ComponentLibraryDefinitionCatalog
{
    /// <summary>
    /// 构建品牌色和中性色的原始色源组件树。
    /// </summary>
    public static IReadOnlyList<ComponentLibraryTokenGroupDefinition> BuildRawColorGroups()
    {
        // Callers receive the groups in the order listed. A direct group lists fixed tokens, while
        // a derived group carries only a display name, a base token name, a base value and a mode,
        // so suffixed names such as color.primary.40 that the other catalogs reference are not
        // listed in this array. Each brand literal is written twice, once in the brand group and
        // once in its derived group; for example #527DFF appears for color.primary in both places,
        // so changing a brand color means editing both entries. Brand and derived base values use
        // six hex digits, while surface, text and neutral values use eight. The canvas and
        // elevated surface aliases hold the same literals as color.gray1 and color.gray3, but they
        // are independent entries, so editing a gray does not move them.
        return new ComponentLibraryTokenGroupDefinition[]
        {
            new ComponentLibraryDirectTokenGroupDefinition("品牌色", new[]
            {
                new ComponentLibraryTokenDefinition("color.primary", "品牌主色", "#527DFF", true),
                new ComponentLibraryTokenDefinition("color.green", "品牌绿色", "#07AB4B", true),
                new ComponentLibraryTokenDefinition("color.red", "品牌红色", "#FF2436", true),
                new ComponentLibraryTokenDefinition("color.purple", "品牌紫色", "#B341D9", true),
                new ComponentLibraryTokenDefinition("color.yellow", "品牌黄色", "#FF9500", true),
                new ComponentLibraryTokenDefinition("color.indigo", "品牌靛蓝", "#4433FF", true),
                new ComponentLibraryTokenDefinition("color.cyan", "品牌青色", "#00C6D1", true),
                new ComponentLibraryTokenDefinition("color.orange", "品牌橙色", "#FF5619", true),
                new ComponentLibraryTokenDefinition("color.pink", "品牌粉色", "#EF39B2", true),
                new ComponentLibraryTokenDefinition("color.emerald", "品牌翠绿", "#2BAB80", true),
                new ComponentLibraryTokenDefinition("color.crimson", "品牌绯红", "#E52E3D", true),
                new ComponentLibraryTokenDefinition("color.cobalt", "品牌钴蓝", "#4167D9", true),
                new ComponentLibraryTokenDefinition("color.blue", "品牌蓝色", "#199FFF", true),
                new ComponentLibraryTokenDefinition("color.prasinous", "品牌草绿", "#62B312", true)
            }),
            new ComponentLibraryDerivedTokenGroupDefinition("品牌主色透明", "color.primary", "#527DFF", ComponentLibraryDerivedTokenMode.BrandOpacity),
            new ComponentLibraryDerivedTokenGroupDefinition("品牌绿色透明", "color.green", "#07AB4B", ComponentLibraryDerivedTokenMode.BrandOpacity),
            new ComponentLibraryDerivedTokenGroupDefinition("品牌红色透明", "color.red", "#FF2436", ComponentLibraryDerivedTokenMode.BrandOpacity),
            new ComponentLibraryDerivedTokenGroupDefinition("品牌紫色透明", "color.purple", "#B341D9", ComponentLibraryDerivedTokenMode.BrandOpacity),
            new ComponentLibraryDerivedTokenGroupDefinition("品牌黄色透明", "color.yellow", "#FF9500", ComponentLibraryDerivedTokenMode.BrandOpacity),
            new ComponentLibraryDerivedTokenGroupDefinition("品牌靛蓝透明", "color.indigo", "#4433FF", ComponentLibraryDerivedTokenMode.BrandOpacity),
            new ComponentLibraryDerivedTokenGroupDefinition("品牌青色透明", "color.cyan", "#00C6D1", ComponentLibraryDerivedTokenMode.BrandOpacity),
            new ComponentLibraryDerivedTokenGroupDefinition("品牌橙色透明", "color.orange", "#FF5619", ComponentLibraryDerivedTokenMode.BrandOpacity),
            new ComponentLibraryDerivedTokenGroupDefinition("品牌粉色透明", "color.pink", "#EF39B2", ComponentLibraryDerivedTokenMode.BrandOpacity),
            new ComponentLibraryDerivedTokenGroupDefinition("品牌翠绿透明", "color.emerald", "#2BAB80", ComponentLibraryDerivedTokenMode.BrandOpacity),
            new ComponentLibraryDerivedTokenGroupDefinition("品牌绯红透明", "color.crimson", "#E52E3D", ComponentLibraryDerivedTokenMode.BrandOpacity),
            new ComponentLibraryDerivedTokenGroupDefinition("品牌钴蓝透明", "color.cobalt", "#4167D9", ComponentLibraryDerivedTokenMode.BrandOpacity),
            new ComponentLibraryDerivedTokenGroupDefinition("品牌蓝色透明", "color.blue", "#199FFF", ComponentLibraryDerivedTokenMode.BrandOpacity),
            new ComponentLibraryDerivedTokenGroupDefinition("品牌草绿透明", "color.prasinous", "#62B312", ComponentLibraryDerivedTokenMode.BrandOpacity),
            new ComponentLibraryDirectTokenGroupDefinition("当前主题 Surface 别名", new[]
            {
                new ComponentLibraryTokenDefinition("color.surface.canvas", "当前主题画布底色，承接 SurfacePrimary 默认引用", "#FF050608", true),
                new ComponentLibraryTokenDefinition("color.surface.muted", "当前主题容器底色，承接 SurfaceSecondary 默认引用", "#FF101114", true),
                new ComponentLibraryTokenDefinition("color.surface.elevated", "当前主题浮层底色，承接 SurfaceTertiary 默认引用", "#FF212225", true)
            }),
            new ComponentLibraryDirectTokenGroupDefinition("浅色主题专属色", new[]
            {
                new ComponentLibraryTokenDefinition("color.surface.light.canvas", "color.surface.light.canvas", "#FFEAF3FF", true),
                new ComponentLibraryTokenDefinition("color.surface.light.subtle", "color.surface.light.subtle", "#FFF0F6FF", true),
                new ComponentLibraryTokenDefinition("color.surface.light.muted", "color.surface.light.muted", "#FFF8FBFF", true),
                new ComponentLibraryTokenDefinition("color.surface.light.selected", "color.surface.light.selected", "#FFDCEBFF", true),
                new ComponentLibraryTokenDefinition("color.surface.fresh.canvas", "color.surface.fresh.canvas", "#FFEEF8F7", true),
                new ComponentLibraryTokenDefinition("color.surface.fresh.subtle", "color.surface.fresh.subtle", "#FFE1F7F3", true),
                new ComponentLibraryTokenDefinition("color.surface.fresh.muted", "color.surface.fresh.muted", "#FFF2FEF9", true),
                new ComponentLibraryTokenDefinition("color.surface.fresh.selected", "color.surface.fresh.selected", "#FFC8F0E7", true),
                new ComponentLibraryTokenDefinition("color.surface.tradingGreen.canvas", "color.surface.tradingGreen.canvas", "#FFEAF7F0", true),
                new ComponentLibraryTokenDefinition("color.surface.tradingGreen.subtle", "color.surface.tradingGreen.subtle", "#FFDCF3E6", true),
                new ComponentLibraryTokenDefinition("color.surface.tradingGreen.muted", "color.surface.tradingGreen.muted", "#FFF7FFFA", true),
                new ComponentLibraryTokenDefinition("color.surface.tradingGreen.selected", "color.surface.tradingGreen.selected", "#FFC1EAD2", true),
                new ComponentLibraryTokenDefinition("color.text.light.primary", "color.text.light.primary", "#FF10213E", true),
                new ComponentLibraryTokenDefinition("color.text.light.secondary", "color.text.light.secondary", "#FF4B5D78", true),
                new ComponentLibraryTokenDefinition("color.text.light.tertiary", "color.text.light.tertiary", "#FF6A7A92", true),
                new ComponentLibraryTokenDefinition("color.text.fresh.primary", "color.text.fresh.primary", "#FF102D34", true),
                new ComponentLibraryTokenDefinition("color.text.fresh.secondary", "color.text.fresh.secondary", "#FF43646A", true),
                new ComponentLibraryTokenDefinition("color.text.fresh.tertiary", "color.text.fresh.tertiary", "#FF6B8388", true),
                new ComponentLibraryTokenDefinition("color.text.tradingGreen.primary", "color.text.tradingGreen.primary", "#FF0D2D20", true),
                new ComponentLibraryTokenDefinition("color.text.tradingGreen.secondary", "color.text.tradingGreen.secondary", "#FF3E6B55", true),
                new ComponentLibraryTokenDefinition("color.text.tradingGreen.tertiary", "color.text.tradingGreen.tertiary", "#FF6D8877", true)
            }),
            new ComponentLibraryDirectTokenGroupDefinition("中性色", new[]
            {
                new ComponentLibraryTokenDefinition("color.transparent", "透明色", "#00000000", true),
                new ComponentLibraryTokenDefinition("color.gray12", "color.gray12", "#FFFFFFFF", true),
                new ComponentLibraryTokenDefinition("color.gray11", "color.gray11", "#FFF6F6F8", true),
                new ComponentLibraryTokenDefinition("color.gray10", "color.gray10", "#FFF4F4F6", true),
                new ComponentLibraryTokenDefinition("color.gray9", "color.gray9", "#FFA4A7AD", true),
                new ComponentLibraryTokenDefinition("color.gray8", "color.gray8", "#FF9899A0", true),
                new ComponentLibraryTokenDefinition("color.gray7", "color.gray7", "#FF7E7F86", true),
                new ComponentLibraryTokenDefinition("color.gray6", "color.gray6", "#FF65666C", true),
                new ComponentLibraryTokenDefinition("color.gray5", "color.gray5", "#FF4D4E53", true),
                new ComponentLibraryTokenDefinition("color.gray4", "color.gray4", "#FF303238", true),
                new ComponentLibraryTokenDefinition("color.gray3", "color.gray3", "#FF212225", true),
                new ComponentLibraryTokenDefinition("color.gray2", "color.gray2", "#FF121316", true),
                new ComponentLibraryTokenDefinition("color.gray1", "color.gray1", "#FF050608", true),
                new ComponentLibraryTokenDefinition("color.gray0", "color.gray0", "#FF000000", true)
            }),
            new ComponentLibraryDerivedTokenGroupDefinition("黑色透明", "color.black", "#000000", ComponentLibraryDerivedTokenMode.EditableNeutralOpacity),
            new ComponentLibraryDerivedTokenGroupDefinition("白色透明", "color.white", "#FFFFFF", ComponentLibraryDerivedTokenMode.EditableNeutralOpacity)
        };
    }

    /// <summary>
    /// 按当前原色源树和已绑定语义色构建运行态默认主题表。
    /// </summary>
    public static Dictionary<string, string> BuildDefaultTokenMap(IEnumerable<ComponentLibraryTokenDefinition> boundTokens)
    {
        // Keys compare case-insensitively, so color.Primary and color.primary share one slot. A
        // bound token that differs from a raw name only in case still replaces the raw entry.
        var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The raw catalog is rebuilt on every call. The semantic and business catalogs are not
        // read here, so their tokens reach the map only if the caller passes them in boundTokens.
        foreach (var group in BuildRawColorGroups())
        {
            // A direct group contributes each listed token with its literal default; for example,
            // color.gray9 maps to #FFA4A7AD.
            if (group is ComponentLibraryDirectTokenGroupDefinition direct)
            {
                foreach (var token in direct.Tokens)
                {
                    // Writing through the indexer means a repeated name overwrites the earlier
                    // value instead of throwing, as Add would.
                    defaults[token.TokenName] = token.DefaultValue;
                }

                // Jumping to the next group here stops a direct group from reaching the derived
                // test. A group of any other type falls through both tests and adds nothing.
                continue;
            }

            if (group is ComponentLibraryDerivedTokenGroupDefinition derived)
            {
                // Only the base name is written, for example color.black maps to #000000 and
                // color.primary maps to #527DFF. Opacity variants such as color.black.12 do not
                // become keys in this map. For brand colors this repeats the value the brand group
                // already stored. Because the derived groups come later in the tree, their base
                // value wins if the two literals ever differ.
                defaults[derived.BaseTokenName] = derived.BaseFallbackValue;
            }
        }

        // Bound tokens are applied last so they override any raw entry with the same name, and
        // among bound tokens the last occurrence wins. boundTokens must not be null, because the
        // foreach would throw on it. An empty sequence leaves the raw defaults as they are.
        foreach (var boundToken in boundTokens)
        {
            defaults[boundToken.TokenName] = boundToken.DefaultValue;
        }

        // The result is a new mutable dictionary, so a caller's edits to it do not touch the
        // catalog definitions.
        return defaults;
    }

    /// <summary>
    /// 构建语义色源组件树。
    /// </summary>
    public static IReadOnlyList<ComponentLibraryTokenGroupDefinition> BuildSemanticColorGroups()
    {
        // Section headers sit in the same list as the groups, so any consumer has to check each
        // entry's type. Defaults here are mostly token names rather than colors. For example,
        // color.surface.primary defaults to color.surface.canvas, which the raw catalog sets to
        // #FF050608. Brand-tinted entries name color.primary with a numeric suffix, and overlays
        // name color.white or color.black with a suffix. color.mask.disable is the one entry
        // holding a literal hex value instead of a name. Several tokens share a starting default;
        // color.surface.brand, color.border.brand and color.text.brand all name color.primary.100,
        // but each is its own entry.
        return new ComponentLibraryTokenGroupDefinition[]
        {
            new ComponentLibrarySectionHeaderDefinition("结构色"),
            new ComponentLibraryDirectTokenGroupDefinition("阴影", new[]
            {
                new ComponentLibraryTokenDefinition("color.shadow.sm", "小阴影", "color.black.12", true),
                new ComponentLibraryTokenDefinition("color.shadow.md", "中阴影", "color.black.24", true),
                new ComponentLibraryTokenDefinition("color.shadow.lg", "大阴影", "color.black.40", true)
            }),
            new ComponentLibraryDirectTokenGroupDefinition("背景填充色", new[]
            {
                new ComponentLibraryTokenDefinition("color.surface.brand", "品牌背景", "color.primary.100", true),
                new ComponentLibraryTokenDefinition("color.surface.primary", "一级背景", "color.surface.canvas", true),
                new ComponentLibraryTokenDefinition("color.surface.secondary", "二级背景", "color.surface.muted", true),
                new ComponentLibraryTokenDefinition("color.surface.tertiary", "三级背景", "color.surface.elevated", true),
                new ComponentLibraryTokenDefinition("color.surface.tertiary2", "三级背景2", "color.white.8", true),
                new ComponentLibraryTokenDefinition("color.surface.quaternary", "四级背景", "color.white.4", true),
                new ComponentLibraryTokenDefinition("color.surface.quaternary2", "四级背景2", "color.gray4", true),
                new ComponentLibraryTokenDefinition("color.surface.quinary", "五级背景", "color.white.2", true),
                new ComponentLibraryTokenDefinition("color.surface.inverse", "反转背景", "color.gray11", true),
                new ComponentLibraryTokenDefinition("color.surface.hover", "悬停背景", "color.white.8", true),
                new ComponentLibraryTokenDefinition("color.surface.active", "激活背景", "color.white.12", true)
            }),
            new ComponentLibraryDirectTokenGroupDefinition("描边色", new[]
            {
                new ComponentLibraryTokenDefinition("color.border.brand", "品牌描边", "color.primary.100", true),
                new ComponentLibraryTokenDefinition("color.border.40", "描边 40", "color.white.40", true),
                new ComponentLibraryTokenDefinition("color.border.12", "描边 12", "color.white.12", true),
                new ComponentLibraryTokenDefinition("color.border.04", "描边 04", "color.white.4", true),
                new ComponentLibraryTokenDefinition("color.border.active", "激活描边", "color.primary.100", true)
            }),
            new ComponentLibraryDirectTokenGroupDefinition("分割线", new[]
            {
                new ComponentLibraryTokenDefinition("color.divider.04", "分割线 04", "color.white.4", true),
                new ComponentLibraryTokenDefinition("color.divider.08", "分割线 08", "color.white.8", true),
                new ComponentLibraryTokenDefinition("color.divider.12", "分割线 12", "color.white.12", true)
            }),
            new ComponentLibraryDirectTokenGroupDefinition("按键填充色", new[]
            {
                new ComponentLibraryTokenDefinition("color.surface.button.brand", "品牌按键", "color.primary.100", true),
                new ComponentLibraryTokenDefinition("color.surface.button.brand.10", "品牌按键 10%", "color.primary.10", true),
                new ComponentLibraryTokenDefinition("color.surface.button.brand.disable", "品牌按键禁用", "color.primary.50", true),
                new ComponentLibraryTokenDefinition("color.surface.button.brand.active", "品牌按键激活", "color.primary.40", true),
                new ComponentLibraryTokenDefinition("color.surface.button.base", "基础按键", "color.white.4", true),
                new ComponentLibraryTokenDefinition("color.surface.button.oncolor", "按键反白", "color.white.100", true)
            }),
            new ComponentLibrarySectionHeaderDefinition("元素色"),
            new ComponentLibraryDirectTokenGroupDefinition("文本色", new[]
            {
                new ComponentLibraryTokenDefinition("color.text.brand", "品牌文本", "color.primary.100", true),
                new ComponentLibraryTokenDefinition("color.text.primary", "一级文本", "color.white.84", true),
                new ComponentLibraryTokenDefinition("color.text.secondary", "二级文本", "color.white.60", true),
                new ComponentLibraryTokenDefinition("color.text.tertiary", "三级文本", "color.white.40", true),
                new ComponentLibraryTokenDefinition("color.text.disable", "禁用文本", "color.white.12", true),
                new ComponentLibraryTokenDefinition("color.text.hover", "悬停文本", "color.white.100", true),
                new ComponentLibraryTokenDefinition("color.text.active", "激活文本", "color.white.100", true),
                new ComponentLibraryTokenDefinition("color.text.inverse", "反转文本", "color.black.84", true),
                new ComponentLibraryTokenDefinition("color.text.oncolor", "反白文本", "color.white.100", true)
            }),
            new ComponentLibraryDirectTokenGroupDefinition("图标色", new[]
            {
                new ComponentLibraryTokenDefinition("color.icon.primary", "一级图标", "color.white.84", true),
                new ComponentLibraryTokenDefinition("color.icon.secondary", "二级图标", "color.white.60", true),
                new ComponentLibraryTokenDefinition("color.icon.disable", "禁用图标", "color.white.12", true),
                new ComponentLibraryTokenDefinition("color.icon.active", "激活图标", "color.white.100", true),
                new ComponentLibraryTokenDefinition("color.icon.oncolor", "反白图标", "color.white.100", true)
            }),
            new ComponentLibrarySectionHeaderDefinition("蒙层色"),
            new ComponentLibraryDirectTokenGroupDefinition("蒙层", new[]
            {
                new ComponentLibraryTokenDefinition("color.mask.primary", "中性蒙层", "color.black.40", true),
                new ComponentLibraryTokenDefinition("color.mask.active", "活跃蒙层", "color.primary.10", true),
                new ComponentLibraryTokenDefinition("color.mask.disable", "禁用蒙层", "#99303238", true)
            }),
            new ComponentLibrarySectionHeaderDefinition("状态色"),
            new ComponentLibraryDirectTokenGroupDefinition("错误", new[]
            {
                new ComponentLibraryTokenDefinition("color.status.error.100", "错误色", "color.red.100", true),
                new ComponentLibraryTokenDefinition("color.status.error.10", "错误色 10%", "color.red.10", true)
            }),
            new ComponentLibraryDirectTokenGroupDefinition("信息", new[]
            {
                new ComponentLibraryTokenDefinition("color.status.info.100", "信息色", "color.blue.100", true),
                new ComponentLibraryTokenDefinition("color.status.info.10", "信息色 10%", "color.blue.10", true)
            }),
            new ComponentLibraryDirectTokenGroupDefinition("成功", new[]
            {
                new ComponentLibraryTokenDefinition("color.status.success.100", "成功色", "color.green.100", true),
                new ComponentLibraryTokenDefinition("color.status.success.10", "成功色 10%", "color.green.10", true)
            }),
            new ComponentLibraryDirectTokenGroupDefinition("警告", new[]
            {
                new ComponentLibraryTokenDefinition("color.status.warning.100", "警告色", "color.yellow.100", true),
                new ComponentLibraryTokenDefinition("color.status.warning.10", "警告色 10%", "color.yellow.10", true)
            })
        };
    }

    /// <summary>
    /// 构建业务色源组件树。
    /// </summary>
    public static IReadOnlyList<ComponentLibraryTokenGroupDefinition> BuildBusinessColorGroups()
    {
        // Uses the same header-and-group layout as the semantic catalog. Price-up tokens name
        // crimson and price-down tokens name emerald, each with 100, 40 and 10 suffixes. The link
        // token names cobalt, and visualization slots 01 to 08 each name a different brand color,
        // while slot 09 and the crosshair both name color.gray8. color.menu.background defaults to
        // Brush.Menu.Background, which is not in the color.* form the other defaults use. The
        // final palette group is the only one whose tokens come from a helper rather than inline
        // literals.
        return new ComponentLibraryTokenGroupDefinition[]
        {
            new ComponentLibrarySectionHeaderDefinition("涨跌色"),
            new ComponentLibraryDirectTokenGroupDefinition("涨色", new[]
            {
                new ComponentLibraryTokenDefinition("color.price.up.100", "涨色", "color.crimson.100", true),
                new ComponentLibraryTokenDefinition("color.price.up.40", "涨色 40%", "color.crimson.40", true),
                new ComponentLibraryTokenDefinition("color.price.up.10", "涨色 10%", "color.crimson.10", true)
            }),
            new ComponentLibraryDirectTokenGroupDefinition("跌色", new[]
            {
                new ComponentLibraryTokenDefinition("color.price.down.100", "跌色", "color.emerald.100", true),
                new ComponentLibraryTokenDefinition("color.price.down.40", "跌色 40%", "color.emerald.40", true),
                new ComponentLibraryTokenDefinition("color.price.down.10", "跌色 10%", "color.emerald.10", true)
            }),
            new ComponentLibraryDirectTokenGroupDefinition("平盘色", new[]
            {
                new ComponentLibraryTokenDefinition("color.price.even.100", "平盘色", "color.white.84", true),
                new ComponentLibraryTokenDefinition("color.price.even.10", "平盘色 10%", "color.white.12", true)
            }),
            new ComponentLibrarySectionHeaderDefinition("链接色"),
            new ComponentLibraryDirectTokenGroupDefinition("链接", new[]
            {
                new ComponentLibraryTokenDefinition("color.link", "链接色", "color.cobalt.100", true)
            }),
            new ComponentLibrarySectionHeaderDefinition("菜单色"),
            new ComponentLibraryDirectTokenGroupDefinition("菜单", new[]
            {
                new ComponentLibraryTokenDefinition("color.menu.background", "菜单背景色", "Brush.Menu.Background", true)
            }),
            new ComponentLibrarySectionHeaderDefinition("可视化色"),
            new ComponentLibraryDirectTokenGroupDefinition("可视化", new[]
            {
                new ComponentLibraryTokenDefinition("color.visualization.primary", "可视化主色", "color.primary.100", true),
                new ComponentLibraryTokenDefinition("color.visualization.01", "可视化 01", "color.orange.100", true),
                new ComponentLibraryTokenDefinition("color.visualization.02", "可视化 02", "color.yellow.100", true),
                new ComponentLibraryTokenDefinition("color.visualization.03", "可视化 03", "color.prasinous.100", true),
                new ComponentLibraryTokenDefinition("color.visualization.04", "可视化 04", "color.cyan.100", true),
                new ComponentLibraryTokenDefinition("color.visualization.05", "可视化 05", "color.blue.100", true),
                new ComponentLibraryTokenDefinition("color.visualization.06", "可视化 06", "color.indigo.100", true),
                new ComponentLibraryTokenDefinition("color.visualization.07", "可视化 07", "color.pink.100", true),
                new ComponentLibraryTokenDefinition("color.visualization.08", "可视化 08", "color.purple.100", true),
                new ComponentLibraryTokenDefinition("color.visualization.09", "可视化 09", "color.gray8", true),
                new ComponentLibraryTokenDefinition("color.visualization.cross", "可视化十字线", "color.gray8", true),
                new ComponentLibraryTokenDefinition("color.visualization.tooltip", "可视化浮窗", "color.black.40", true)
            }),
            new ComponentLibrarySectionHeaderDefinition("图表 / 画线"),
            new ComponentLibraryDirectTokenGroupDefinition("指标调色板", BuildChartIndicatorPaletteTokens())
        };
    }

    /// <summary>
    /// Produces the chart indicator palette tokens for indices 0 through 19, taking each default
    /// from ChartColorTokenRegistry instead of a literal.
    /// </summary>
    private static IReadOnlyList<ComponentLibraryTokenDefinition> BuildChartIndicatorPaletteTokens()
    {
        // ToArray runs the projection right away, so the registry lookups happen while the
        // business catalog is being built, not later when the list is enumerated.
        return Enumerable.Range(0, 20)
            .Select(index =>
            {
                // The 00 format pads the index to two digits. Index 7 gives
                // color.chart.indicator.palette.07 and index 19 gives
                // color.chart.indicator.palette.19, so the generated names sort in index order as
                // plain text.
                var tokenName = $"color.chart.indicator.palette.{index:00}";
                // The default is whatever DisplayToActual maps the generated name to, so the
                // registry's keys and this range of 20 must agree.
                var defaultValue = ChartColorTokenRegistry.DisplayToActual[tokenName];
                // The display name reuses the padded index, so index 7 is shown as 调色板 07.
                return new ComponentLibraryTokenDefinition(tokenName, $"调色板 {index:00}", defaultValue, true);
            })
            .ToArray();
    }
}
