/*
 * Supplies the metric editing options for the component library panel. CreateFxVariantOption
 * builds a variant option whose color and metric editors come from the component's theme tokens,
 * and CreateMetricChoices maps a metric property name to the fixed list of choices that editor
 * offers. Each choice pairs a display label with a metric key, and some also carry an explicit
 * numeric value. A second group handles tab indicator style presets, each a fixed left/right inset
 * pair: the current preset is found by matching the stored inset resources, and applying or
 * resetting one writes or clears both inset overrides before refreshing the designer once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using GalvaRia.Business.Appearance;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary
{
    internal sealed partial class ComponentLibraryPanel : Border
    {
        /// <summary>
        /// Builds one variant option whose extra editors come from the theme tokens registered for
        /// componentKey; buildPreview, the group names and the text-variant flag are passed through
        /// unchanged.
        /// </summary>
        private BasicComponentVariantOption CreateFxVariantOption(
            string displayName,
            string componentKey,
            Func<bool, Control> buildPreview,
            string groupName,
            string treeDisplayName,
            bool supportsTextVariant = false,
            string subGroupName = null)
        {
            // Each visible color token becomes an editor keyed by its token name, described by
            // component and property, and defaulting to its reference key. ToArray evaluates the
            // token query once, here, rather than every time the option reads its editors.
            var additionalColorEditors = FxComponentThemeTokens.GetColorTokens(componentKey)
                .Where(IsComponentColorEditorVisible)
                .Select(token => new BasicColorEditorDefinition(token.TokenName, GetComponentColorDescription(token.ComponentKey, token.PropertyName), token.DefaultReferenceKey))
                .ToArray();
            // Each metric editor gets its choice list from CreateMetricChoices, so a property name
            // that function does not recognise yields an editor whose choice list is null. The
            // token's ResourceKey fills both of the first two constructor arguments.
            var additionalMetricEditors = GetVisibleMetricTokens(componentKey)
                .Select(token => new BasicMetricEditorDefinition(
                    token.ResourceKey,
                    token.ResourceKey,
                    GetComponentMetricDescription(token.PropertyName),
                    CreateMetricChoices(token.PropertyName),
                    token.FallbackMetricKey))
                .ToArray();
            return new BasicComponentVariantOption(
                displayName,
                componentKey,
                buildPreview,
                additionalColorEditors,
                additionalMetricEditors,
                groupName,
                treeDisplayName,
                supportsTextVariant,
                subGroupName);
        }

        /// <summary>
        /// Filters color tokens for CreateFxVariantOption by hiding exactly one combination, the
        /// list component's foreground. Every other token, including other properties of the same
        /// list component, stays visible.
        /// </summary>
        private static bool IsComponentColorEditorVisible(FxComponentColorTokenDefinition token)
        {
            // Both the component key and the property name are compared case-insensitively, so
            // "Foreground" on that component is hidden as well.
            if (string.Equals(token.ComponentKey, "avalonia.items.list", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(token.PropertyName, "foreground", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps a metric property name to its choice list by testing the name against each case in
        /// order, so the first match wins. All comparisons except the radius test ignore case. Any
        /// name that matches no case returns null rather than an empty list, so callers must handle
        /// null.
        /// </summary>
        internal static IReadOnlyList<BasicMetricChoiceDefinition> CreateMetricChoices(string propertyName)
        {
            // The radius test runs first, so any name it accepts gets the radius list even if it
            // also equals a name checked further down.
            if (FxComponentThemeTokens.IsRadiusMetric(propertyName))
            {
                return
                [
                    new BasicMetricChoiceDefinition("极小圆角", ComponentMetricKeys.RadiusXs),
                    new BasicMetricChoiceDefinition("小圆角", ComponentMetricKeys.RadiusSm),
                    new BasicMetricChoiceDefinition("中圆角", ComponentMetricKeys.RadiusMd),
                    new BasicMetricChoiceDefinition("大圆角", ComponentMetricKeys.RadiusLg),
                    new BasicMetricChoiceDefinition("全圆角", ComponentMetricKeys.RadiusFull)
                ];
            }

            // The eight font-size choices are ordered from smallest to largest key, and the same
            // order is shown in the editor.
            if (string.Equals(propertyName, "FontSize", StringComparison.OrdinalIgnoreCase))
            {
                return
                [
                    new BasicMetricChoiceDefinition("极小字号", FontKeys.Xxs),
                    new BasicMetricChoiceDefinition("最小字号", FontKeys.Smallest),
                    new BasicMetricChoiceDefinition("较小字号", FontKeys.Smaller),
                    new BasicMetricChoiceDefinition("小字号", FontKeys.Small),
                    new BasicMetricChoiceDefinition("默认字号", FontKeys.Normal),
                    new BasicMetricChoiceDefinition("大字号", FontKeys.Big),
                    new BasicMetricChoiceDefinition("标题字号", FontKeys.Bigger),
                    new BasicMetricChoiceDefinition("展示字号", FontKeys.Biggest)
                ];
            }

            if (string.Equals(propertyName, "LineHeight", StringComparison.OrdinalIgnoreCase))
            {
                return CreateLineHeightMetricChoices();
            }

            // FontWeight and ActiveFontWeight share one choice list, so both editors offer the
            // same options.
            if (string.Equals(propertyName, "FontWeight", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(propertyName, "ActiveFontWeight", StringComparison.OrdinalIgnoreCase))
            {
                return CreateFontWeightMetricChoices();
            }

            // Only the X and Y padding names take this path; ItemPadding names are checked
            // separately below, because "ItemPadding.X" does not equal "Padding.X" under a
            // whole-string comparison.
            if (string.Equals(propertyName, "Padding.X", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(propertyName, "Padding.Y", StringComparison.OrdinalIgnoreCase))
            {
                return CreatePaddingMetricChoices();
            }

            // Tab item padding uses its own list, which carries explicit numeric values and adds a
            // 16 entry that the generic padding list lacks.
            if (string.Equals(propertyName, "ItemPadding.X", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(propertyName, "ItemPadding.Y", StringComparison.OrdinalIgnoreCase))
            {
                return CreateTabItemPaddingMetricChoices();
            }

            if (string.Equals(propertyName, "IndicatorGap", StringComparison.OrdinalIgnoreCase))
            {
                return CreateTabIndicatorGapMetricChoices();
            }

            if (string.Equals(propertyName, "IndicatorThickness", StringComparison.OrdinalIgnoreCase))
            {
                return CreateTabIndicatorThicknessMetricChoices();
            }

            // IndicatorRadius is matched by exact name here and gets the same five radius keys as
            // the branch at the top.
            if (string.Equals(propertyName, "IndicatorRadius", StringComparison.OrdinalIgnoreCase))
            {
                return
                [
                    new BasicMetricChoiceDefinition("极小圆角", ComponentMetricKeys.RadiusXs),
                    new BasicMetricChoiceDefinition("小圆角", ComponentMetricKeys.RadiusSm),
                    new BasicMetricChoiceDefinition("中圆角", ComponentMetricKeys.RadiusMd),
                    new BasicMetricChoiceDefinition("大圆角", ComponentMetricKeys.RadiusLg),
                    new BasicMetricChoiceDefinition("全圆角", ComponentMetricKeys.RadiusFull)
                ];
            }

            // Left and right insets share one list, and ApplyTabControlIndicatorInsetOverride
            // turns a chosen value back into a key from the same set of pairs.
            if (string.Equals(propertyName, "IndicatorInset.Left", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(propertyName, "IndicatorInset.Right", StringComparison.OrdinalIgnoreCase))
            {
                return CreateTabIndicatorInsetMetricChoices();
            }

            if (string.Equals(propertyName, "Margin.X", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(propertyName, "Margin.Y", StringComparison.OrdinalIgnoreCase))
            {
                return CreateMarginMetricChoices();
            }

            if (string.Equals(propertyName, "ContentMargin.X", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(propertyName, "ContentMargin.Y", StringComparison.OrdinalIgnoreCase))
            {
                return CreateTabContentMarginMetricChoices();
            }

            // Gap offers four keys only; there is no zero entry as there is for padding and
            // margin.
            if (string.Equals(propertyName, "Gap", StringComparison.OrdinalIgnoreCase))
            {
                return
                [
                    new BasicMetricChoiceDefinition("超小内容间距", ComponentMetricKeys.GapXs),
                    new BasicMetricChoiceDefinition("小内容间距", ComponentMetricKeys.GapSm),
                    new BasicMetricChoiceDefinition("中内容间距", ComponentMetricKeys.GapMd),
                    new BasicMetricChoiceDefinition("大内容间距", ComponentMetricKeys.GapLg)
                ];
            }

            // Icon size and submenu arrow size share the icon size list.
            if (string.Equals(propertyName, "IconSize", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(propertyName, "SubmenuArrowSize", StringComparison.OrdinalIgnoreCase))
            {
                return CreateIconSizeMetricChoices();
            }

            if (string.Equals(propertyName, "Width", StringComparison.OrdinalIgnoreCase))
            {
                return CreateWidthMetricChoices();
            }

            if (string.Equals(propertyName, "Height", StringComparison.OrdinalIgnoreCase))
            {
                return CreateHeightMetricChoices();
            }

            // Reached for every unrecognised property name; CreateFxVariantOption passes this null
            // straight into the metric editor definition.
            return null;
        }

        /// <summary>
        /// Generic padding choices without explicit values, from no padding up to large. A new list
        /// is built on each call, and CreateButtonPaddingXChoices appends it after its own entries.
        /// </summary>
        private static IReadOnlyList<BasicMetricChoiceDefinition> CreatePaddingMetricChoices()
        {
            return
            [
                new BasicMetricChoiceDefinition("无内边距", ComponentMetricKeys.PaddingNone),
                new BasicMetricChoiceDefinition("极小内边距", ComponentMetricKeys.PaddingXxs),
                new BasicMetricChoiceDefinition("超小内边距", ComponentMetricKeys.PaddingXs),
                new BasicMetricChoiceDefinition("小内边距", ComponentMetricKeys.PaddingSm),
                new BasicMetricChoiceDefinition("中内边距", ComponentMetricKeys.PaddingMd),
                new BasicMetricChoiceDefinition("大内边距", ComponentMetricKeys.PaddingLg)
            ];
        }

        /// <summary>
        /// Generic margin choices without explicit values. The tab inset and content-margin lists
        /// reuse the same margin keys but attach numbers to them.
        /// </summary>
        private static IReadOnlyList<BasicMetricChoiceDefinition> CreateMarginMetricChoices()
        {
            return
            [
                new BasicMetricChoiceDefinition("无外边距", ComponentMetricKeys.MarginNone),
                new BasicMetricChoiceDefinition("超小外边距", ComponentMetricKeys.MarginXs),
                new BasicMetricChoiceDefinition("小外边距", ComponentMetricKeys.MarginSm),
                new BasicMetricChoiceDefinition("中外边距", ComponentMetricKeys.MarginMd),
                new BasicMetricChoiceDefinition("大外边距", ComponentMetricKeys.MarginLg)
            ];
        }

        /// <summary>
        /// Reuses the generic padding keys, each paired with an explicit value, for example
        /// PaddingSm with 6. A tab-specific key covers 16, because the padding keys end at
        /// PaddingLg with 12.
        /// </summary>
        private static IReadOnlyList<BasicMetricChoiceDefinition> CreateTabItemPaddingMetricChoices()
        {
            return
            [
                new BasicMetricChoiceDefinition("标签项内边距 0", ComponentMetricKeys.PaddingNone, 0),
                new BasicMetricChoiceDefinition("标签项内边距 2", ComponentMetricKeys.PaddingXxs, 2),
                new BasicMetricChoiceDefinition("标签项内边距 4", ComponentMetricKeys.PaddingXs, 4),
                new BasicMetricChoiceDefinition("标签项内边距 6", ComponentMetricKeys.PaddingSm, 6),
                new BasicMetricChoiceDefinition("标签项内边距 8", ComponentMetricKeys.PaddingMd, 8),
                new BasicMetricChoiceDefinition("标签项内边距 12", ComponentMetricKeys.PaddingLg, 12),
                new BasicMetricChoiceDefinition("标签项内边距 16", "tab.item-padding.16", 16)
            ];
        }

        /// <summary>
        /// The pairing differs from the item padding list: here 2 goes with PaddingXs and 4 with
        /// PaddingSm, and 6 uses a tab-specific key.
        /// </summary>
        private static IReadOnlyList<BasicMetricChoiceDefinition> CreateTabIndicatorGapMetricChoices()
        {
            return
            [
                new BasicMetricChoiceDefinition("文本距指示块 0", ComponentMetricKeys.PaddingNone, 0),
                new BasicMetricChoiceDefinition("文本距指示块 2", ComponentMetricKeys.PaddingXs, 2),
                new BasicMetricChoiceDefinition("文本距指示块 4", ComponentMetricKeys.PaddingSm, 4),
                new BasicMetricChoiceDefinition("文本距指示块 6", "tab.indicator-gap.6", 6),
                new BasicMetricChoiceDefinition("文本距指示块 8", ComponentMetricKeys.PaddingMd, 8),
                new BasicMetricChoiceDefinition("文本距指示块 12", ComponentMetricKeys.PaddingLg, 12)
            ];
        }

        /// <summary>
        /// Border keys cover 0.5, 1 and 2; tab-specific keys supply 0, 3 and 4.
        /// </summary>
        private static IReadOnlyList<BasicMetricChoiceDefinition> CreateTabIndicatorThicknessMetricChoices()
        {
            return
            [
                new BasicMetricChoiceDefinition("指示块厚度 0", "tab.indicator-thickness.0", 0),
                new BasicMetricChoiceDefinition("指示块厚度 0.5", ComponentMetricKeys.BorderXs, 0.5),
                new BasicMetricChoiceDefinition("指示块厚度 1", ComponentMetricKeys.BorderSm, 1),
                new BasicMetricChoiceDefinition("指示块厚度 2", ComponentMetricKeys.BorderMd, 2),
                new BasicMetricChoiceDefinition("指示块厚度 3", "tab.indicator-thickness.3", 3),
                new BasicMetricChoiceDefinition("指示块厚度 4", "tab.indicator-thickness.4", 4)
            ];
        }

        /// <summary>
        /// The value-to-key pairs here (0, 4, 6, 8, 12 with the margin keys and 16 with a tab key)
        /// must match GetTabIndicatorInsetReferenceMetricKey, which maps inset values back to these
        /// keys.
        /// </summary>
        private static IReadOnlyList<BasicMetricChoiceDefinition> CreateTabIndicatorInsetMetricChoices()
        {
            return
            [
                new BasicMetricChoiceDefinition("收口 0", ComponentMetricKeys.MarginNone, 0),
                new BasicMetricChoiceDefinition("收口 4", ComponentMetricKeys.MarginXs, 4),
                new BasicMetricChoiceDefinition("收口 6", ComponentMetricKeys.MarginSm, 6),
                new BasicMetricChoiceDefinition("收口 8", ComponentMetricKeys.MarginMd, 8),
                new BasicMetricChoiceDefinition("收口 12", ComponentMetricKeys.MarginLg, 12),
                new BasicMetricChoiceDefinition("收口 16", "tab.indicator-inset.16", 16)
            ];
        }

        /// <summary>
        /// Reports which preset the component's current left and right insets correspond to. For
        /// example, insets 0 and 12 resolve to the leading preset, while 4 and 8 match no preset
        /// and yield the custom key.
        /// </summary>
        private string ResolveTabControlIndicatorStylePresetChoiceKey(string componentKey)
        {
            var leftKey = FxComponentThemeTokens.MetricKey(componentKey, "IndicatorInset.Left");
            var rightKey = FxComponentThemeTokens.MetricKey(componentKey, "IndicatorInset.Right");
            var left = ResourceMap.FindResourceAs<double>(leftKey);
            var right = ResourceMap.FindResourceAs<double>(rightKey);
            // The custom key is never a real preset definition, so passing it to
            // ApplyTabControlIndicatorStylePreset makes no change.
            return TryResolveTabControlIndicatorStylePresetChoiceKey(left, right) ?? TabIndicatorStylePresetCustom;
        }

        /// <summary>
        /// Applies a named preset by writing both inset overrides and then refreshing the designer.
        /// An unknown key, including the custom one, returns before anything is written or
        /// refreshed.
        /// </summary>
        private void ApplyTabControlIndicatorStylePreset(string componentKey, string presetKey)
        {
            if (!TryResolveTabControlIndicatorStylePresetValues(presetKey, out var left, out var right))
            {
                return;
            }

            // Both sides are written before the single refresh, so the designer never redraws with
            // only one side changed.
            ApplyTabControlIndicatorInsetOverride(componentKey, "IndicatorInset.Left", left);
            ApplyTabControlIndicatorInsetOverride(componentKey, "IndicatorInset.Right", right);
            RefreshCurrentComponentDesigner();
        }

        /// <summary>
        /// Clears both inset overrides, returning the insets to whatever the theme supplies, then
        /// refreshes once.
        /// </summary>
        private void ResetTabControlIndicatorStylePreset(string componentKey)
        {
            ResetTabControlIndicatorInsetOverride(componentKey, "IndicatorInset.Left");
            ResetTabControlIndicatorInsetOverride(componentKey, "IndicatorInset.Right");
            RefreshCurrentComponentDesigner();
        }

        /// <summary>
        /// Stores one inset override in two places. The metric key gets a companion ".Reference"
        /// key that records which named metric the value corresponds to; that reference is kept in
        /// the local dictionary and persisted, and the raw value is persisted as the metric
        /// override.
        /// </summary>
        private void ApplyTabControlIndicatorInsetOverride(string componentKey, string propertyName, double value)
        {
            var targetMetricKey = FxComponentThemeTokens.MetricKey(componentKey, propertyName);
            var localMetricRefKey = targetMetricKey + ".Reference";
            // For example, a value of 12 records MarginLg as the reference. A value outside the
            // known set records MarginNone even though the stored numeric override keeps the real
            // value.
            var referenceMetricKey = GetTabIndicatorInsetReferenceMetricKey(value);
            _localColorTokenValues[localMetricRefKey] = referenceMetricKey;
            _appearanceSettingsManager.SaveSemanticTokenRef(localMetricRefKey, referenceMetricKey);
            _appearanceSettingsManager.SaveMetricOverride(targetMetricKey, value);
        }

        /// <summary>
        /// Reverses ApplyTabControlIndicatorInsetOverride for one side: it drops the local
        /// reference entry and resets both the persisted reference and the metric override built
        /// from the same key pair.
        /// </summary>
        private void ResetTabControlIndicatorInsetOverride(string componentKey, string propertyName)
        {
            var targetMetricKey = FxComponentThemeTokens.MetricKey(componentKey, propertyName);
            var localMetricRefKey = targetMetricKey + ".Reference";
            _localColorTokenValues.Remove(localMetricRefKey);
            _appearanceSettingsManager.ResetSemanticTokenRef(localMetricRefKey);
            _appearanceSettingsManager.ResetMetricOverride(targetMetricKey);
        }

        /// <summary>
        /// Returns the first preset whose left and right both lie within 0.001 of the given insets,
        /// which absorbs small floating-point differences in stored values. It returns null when
        /// none matches, and the caller turns that into the custom key.
        /// </summary>
        private static string TryResolveTabControlIndicatorStylePresetChoiceKey(double left, double right)
        {
            foreach (var preset in GetTabControlIndicatorStylePresetDefinitions())
            {
                var presetKey = preset.Key;
                var presetLeft = preset.Left;
                var presetRight = preset.Right;
                if (Math.Abs(left - presetLeft) <= 0.001 && Math.Abs(right - presetRight) <= 0.001)
                {
                    return presetKey;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks up a preset by key, ignoring case. The first match supplies its insets; with no
        /// match both outputs are set to 0 and the method returns false, so callers must check the
        /// result before using them.
        /// </summary>
        private static bool TryResolveTabControlIndicatorStylePresetValues(string presetKey, out double left, out double right)
        {
            foreach (var preset in GetTabControlIndicatorStylePresetDefinitions())
            {
                var key = preset.Key;
                var presetLeft = preset.Left;
                var presetRight = preset.Right;
                if (string.Equals(key, presetKey, StringComparison.OrdinalIgnoreCase))
                {
                    left = presetLeft;
                    right = presetRight;
                    return true;
                }
            }

            left = 0;
            right = 0;
            return false;
        }

        /// <summary>
        /// The single table of presets used by both lookups above. Every preset inset (0, 4, 8, 12)
        /// has a named key in GetTabIndicatorInsetReferenceMetricKey, and the leading and trailing
        /// presets mirror each other's insets.
        /// </summary>
        private static IReadOnlyList<(string Key, string Title, double Left, double Right)> GetTabControlIndicatorStylePresetDefinitions()
        {
            return
            [
                (TabIndicatorStylePresetFullWidth, "满宽指示块", 0, 0),
                (TabIndicatorStylePresetCenteredSmall, "居中短条", 4, 4),
                (TabIndicatorStylePresetCenteredMedium, "居中中条", 8, 8),
                (TabIndicatorStylePresetLeading, "偏左短条", 0, 12),
                (TabIndicatorStylePresetTrailing, "偏右短条", 12, 0)
            ];
        }

        /// <summary>
        /// Maps an inset value to its reference metric key with a 0.001 tolerance, using the same
        /// pairs as CreateTabIndicatorInsetMetricChoices, so 6.0004 maps to MarginSm.
        /// </summary>
        private static string GetTabIndicatorInsetReferenceMetricKey(double value)
        {
            if (Math.Abs(value - 0) <= 0.001)
            {
                return ComponentMetricKeys.MarginNone;
            }

            if (Math.Abs(value - 4) <= 0.001)
            {
                return ComponentMetricKeys.MarginXs;
            }

            if (Math.Abs(value - 6) <= 0.001)
            {
                return ComponentMetricKeys.MarginSm;
            }

            if (Math.Abs(value - 8) <= 0.001)
            {
                return ComponentMetricKeys.MarginMd;
            }

            if (Math.Abs(value - 12) <= 0.001)
            {
                return ComponentMetricKeys.MarginLg;
            }

            if (Math.Abs(value - 16) <= 0.001)
            {
                return "tab.indicator-inset.16";
            }

            // Any value that matches none of the pairs falls back to the zero-margin key.
            return ComponentMetricKeys.MarginNone;
        }

        /// <summary>
        /// Same values and margin keys as the inset list, but the 16 entry uses its own tab
        /// content-margin key instead of the inset one.
        /// </summary>
        private static IReadOnlyList<BasicMetricChoiceDefinition> CreateTabContentMarginMetricChoices()
        {
            return
            [
                new BasicMetricChoiceDefinition("内容区外边距 0", ComponentMetricKeys.MarginNone, 0),
                new BasicMetricChoiceDefinition("内容区外边距 4", ComponentMetricKeys.MarginXs, 4),
                new BasicMetricChoiceDefinition("内容区外边距 6", ComponentMetricKeys.MarginSm, 6),
                new BasicMetricChoiceDefinition("内容区外边距 8", ComponentMetricKeys.MarginMd, 8),
                new BasicMetricChoiceDefinition("内容区外边距 12", ComponentMetricKeys.MarginLg, 12),
                new BasicMetricChoiceDefinition("内容区外边距 16", "tab.content-margin.16", 16)
            ];
        }

        /// <summary>
        /// Line-height keys without explicit values, listed from smallest to largest.
        /// </summary>
        private static IReadOnlyList<BasicMetricChoiceDefinition> CreateLineHeightMetricChoices()
        {
            return
            [
                new BasicMetricChoiceDefinition("行高 10", LineHeightKeys.Height10),
                new BasicMetricChoiceDefinition("行高 12", LineHeightKeys.Height12),
                new BasicMetricChoiceDefinition("行高 14", LineHeightKeys.Height14),
                new BasicMetricChoiceDefinition("行高 15", LineHeightKeys.Height15),
                new BasicMetricChoiceDefinition("行高 16", LineHeightKeys.Height16),
                new BasicMetricChoiceDefinition("行高 18", LineHeightKeys.Height18),
                new BasicMetricChoiceDefinition("行高 20", LineHeightKeys.Height20),
                new BasicMetricChoiceDefinition("行高 24", LineHeightKeys.Height24),
                new BasicMetricChoiceDefinition("行高 36", LineHeightKeys.Height36)
            ];
        }

        /// <summary>
        /// Unlike the other factories, this returns a shared list from a field, so every caller
        /// gets the same instance.
        /// </summary>
        private static IReadOnlyList<BasicMetricChoiceDefinition> CreateFontWeightMetricChoices()
        {
            return FontWeightMetricChoices;
        }

        /// <summary>
        /// Every icon-size entry uses its own literal key together with a matching explicit value.
        /// </summary>
        private static IReadOnlyList<BasicMetricChoiceDefinition> CreateIconSizeMetricChoices()
        {
            return
            [
                new BasicMetricChoiceDefinition("图标 10", "icon-size.10", 10),
                new BasicMetricChoiceDefinition("图标 12", "icon-size.12", 12),
                new BasicMetricChoiceDefinition("图标 14", "icon-size.14", 14),
                new BasicMetricChoiceDefinition("图标 16", "icon-size.16", 16),
                new BasicMetricChoiceDefinition("图标 20", "icon-size.20", 20),
                new BasicMetricChoiceDefinition("图标 24", "icon-size.24", 24)
            ];
        }

        /// <summary>
        /// The auto entry carries 0 as its value, and the last entry takes its value from
        /// ScenarioPreviewSurfaceWidth rather than a literal.
        /// </summary>
        private static IReadOnlyList<BasicMetricChoiceDefinition> CreateWidthMetricChoices()
        {
            return
            [
                new BasicMetricChoiceDefinition("自适应宽度", "width.auto", 0),
                new BasicMetricChoiceDefinition("图标按钮宽度 32", "width.32", 32),
                new BasicMetricChoiceDefinition("紧凑宽度 40", "width.40", 40),
                new BasicMetricChoiceDefinition("常规宽度 44", "width.44", 44),
                new BasicMetricChoiceDefinition("菜单宽度 120", "width.120", 120),
                new BasicMetricChoiceDefinition("浮层宽度 168", "width.168", 168),
                new BasicMetricChoiceDefinition("面板宽度 300", "width.300", ScenarioPreviewSurfaceWidth)
            ];
        }

        /// <summary>
        /// As with width, the auto entry carries 0, and the fixed heights follow in increasing
        /// order.
        /// </summary>
        private static IReadOnlyList<BasicMetricChoiceDefinition> CreateHeightMetricChoices()
        {
            return
            [
                new BasicMetricChoiceDefinition("自适应高度", "height.auto", 0),
                new BasicMetricChoiceDefinition("紧凑高度 14", "height.14", 14),
                new BasicMetricChoiceDefinition("小高度 20", "height.20", 20),
                new BasicMetricChoiceDefinition("标准高度 24", "height.24", 24),
                new BasicMetricChoiceDefinition("控件高度 28", "height.28", 28),
                new BasicMetricChoiceDefinition("大高度 32", "height.32", 32),
                new BasicMetricChoiceDefinition("导航高度 44", "height.44", 44),
                new BasicMetricChoiceDefinition("侧栏高度 52", "height.52", 52)
            ];
        }

        /// <summary>
        /// Builds the horizontal padding choices for buttons: five button-specific entries followed
        /// by the six generic padding choices, eleven entries in all.
        /// </summary>
        private static IReadOnlyList<BasicMetricChoiceDefinition> CreateButtonPaddingXChoices()
        {
            var choices = new List<BasicMetricChoiceDefinition>
            {
                new("按钮水平内边距 8", ComponentMetricKeys.PaddingMd, 8),
                new("小按钮水平内边距", "Component.button.small.Padding.X", 10),
                new("中按钮水平内边距", "Component.button.medium.Padding.X", 14),
                new("大按钮水平内边距", "Component.button.large.Padding.X", 18),
                new("超大按钮水平内边距 28", "Component.button.extra-large.Padding.X.Wide", 28)
            };

            // The generic list is appended after the button entries, so the button entries come
            // first, and PaddingMd appears again without an explicit value.
            choices.AddRange(CreatePaddingMetricChoices());
            // The spread copies the entries into a new collection, so the returned list is
            // separate from the local List.
            return [.. choices];
        }
    }
}
