using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business.Appearance;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary
{
    internal sealed partial class ComponentLibraryPanel
    {
        private ComponentLibraryPanel.BasicComponentVariantOption CreateFxVariantOption(string displayName, string componentKey, System.Func<bool, Control> buildPreview)
        {
            // Forwards to the full overload, leaving the remaining arguments null or false.
            return CreateFxVariantOption(displayName, componentKey, buildPreview, null, null, false, null);
        }

        /// <summary>
        /// <para>原文：Creates component text variant selector.</para>
        /// <para>中文：创建 component text variant selector 属性行。</para>
        /// </summary>
        /// <param name="option">组件变体选项。</param>
        /// <returns>原文：返回创建结果。 中文：返回包含文本变体选择按钮和重置按钮的属性行。</returns>
        private Avalonia.Controls.Grid CreateComponentTextVariantSelector(ComponentLibraryPanel.BasicComponentVariantOption option)
        {
            var choices = GetComponentTextVariantChoices();
            var variantReferenceKey = GetComponentTextVariantReferenceKey(option.ComponentKey);

            string GetSelectedTextVariantKey()
            {
                // Returns null when nothing is stored, and the label shows that as the component
                // default.
                return _localColorTokenValues.TryGetValue(variantReferenceKey, out var storedValue) ? storedValue : null;
            }

            // The label is capped 32 units below the 420-unit button width, so long names are
            // trimmed with an ellipsis inside the button.
            FxTextBlock label = new FxTextBlock
            {
                Text = FormatComponentTextVariantLabel(GetSelectedTextVariantKey()),
                Foreground = new SolidColorBrush(ComponentLibraryPanel.PrimaryTextColor),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 388
            };
            FxButton selectButton = new FxButton
            {
                Width = 420,
                MinWidth = 420,
                Size = GalvaRiaControlSize.Medium,
                HorizontalAlignment = HorizontalAlignment.Left,
                Content = label
            };
            // The host panel is passed to the flyout as its anchor.
            Panel selectHost = new Panel();
            selectHost.Children.Add(selectButton);
            selectButton.Click += (_, _) =>
            {
                var resourceKey = GetComponentTextVariantReferenceKey(option.ComponentKey);
                // The list opens with the stored variant preselected; an unknown or missing key
                // opens it with nothing selected.
                var storedKey = _localColorTokenValues.TryGetValue(resourceKey, out var storedResourceKey) ? storedResourceKey : null;
                var choiceList = new FxListBox
                {
                    MaxHeight = 360,
                    ItemsSource = choices,
                    SelectedItem = choices.FirstOrDefault(item => string.Equals(item.ComponentKey, storedKey, StringComparison.OrdinalIgnoreCase)),
                    ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ComponentTextVariantChoice>((item, _) =>
                        new FxTextBlock
                        {
                            Text = FormatComponentTextVariantLabel(item.ComponentKey),
                            VerticalAlignment = VerticalAlignment.Center,
                            TextTrimming = TextTrimming.CharacterEllipsis
                        })
                };
                var popup = new FxPopup
                {
                    PlacementTarget = selectButton,
                    Placement = Avalonia.Controls.PlacementMode.Bottom,
                    IsLightDismissEnabled = true,
                    Child = new FxBorder
                    {
                        Padding = new Thickness(2),
                        CornerRadius = new CornerRadius(6),
                        BorderThickness = new Thickness(1),
                        Background = GetThemeBrush("SurfaceBrush"),
                        BorderBrush = GetThemeBrush("BorderBrush"),
                        MinWidth = 420,
                        Child = choiceList
                    }
                };
                // Attached after SelectedItem is set, so preselecting the stored variant does not
                // apply it again.
                choiceList.SelectionChanged += (_, _) =>
                {
                    if (choiceList.SelectedItem is not ComponentTextVariantChoice selectedChoice)
                    {
                        return;
                    }

                    popup.IsOpen = false;
                    // The local cache is written before the settings manager, so the refresh at
                    // the end already reads the new reference.
                    _localColorTokenValues[resourceKey] = selectedChoice.ComponentKey;
                    _appearanceSettingsManager.SaveSemanticTokenRef(resourceKey, selectedChoice.ComponentKey);
                    // The component's font metrics are pointed at the chosen variant's metrics
                    // before the designer is rebuilt, so the rebuild shows them.
                    ApplyComponentTextVariantMetricReferences(option.ComponentKey, selectedChoice.ComponentKey);
                    RefreshCurrentComponentDesigner();
                };
                popup.Closed += (_, _) => selectHost.Children.Remove(popup);
                selectHost.Children.Add(popup);
                popup.IsOpen = true;
            };
            // The label is re-read on every tab refresh, so it follows resets and changes made
            // elsewhere.
            RegisterEditorTabRefresher(() => label.Text = FormatComponentTextVariantLabel(GetSelectedTextVariantKey()));
            FxButton resetButton = CreateActionButton("重置");
            resetButton.Click += (_, _) => ResetComponentTextVariant(option.ComponentKey);

            // The row is keyed by the variant reference key, the same key the selector writes.
            return CreateBasicPropertyRow("文本变体", variantReferenceKey, selectHost, resetButton, null);
        }

        /// <summary>
        /// <para>原文：Gets component textvariant choices.</para>
        /// <para>中文：获取 component text variant choices 的数据。</para>
        /// </summary>
        /// <returns>原文：返回获取result。 中文：返回 get component text variant choices 的结果。</returns>
        private static IReadOnlyList<ComponentTextVariantChoice> GetComponentTextVariantChoices()
        {
            return new[]
            {
                new ComponentTextVariantChoice("文本 / 展示标题", "avalonia.text.displayTitle", FxTextBlockVariant.DisplayTitle),
                new ComponentTextVariantChoice("文本 / 加大标题", "avalonia.text.largeTitle", FxTextBlockVariant.LargeTitle),
                new ComponentTextVariantChoice("文本 / 一级标题", "avalonia.text.heading1", FxTextBlockVariant.Heading1),
                new ComponentTextVariantChoice("文本 / 二级标题", "avalonia.text.heading2", FxTextBlockVariant.Heading2),
                new ComponentTextVariantChoice("文本 / 三级标题", "avalonia.text.heading3", FxTextBlockVariant.Heading3),
                new ComponentTextVariantChoice("文本 / 一般正文", "avalonia.text.body", FxTextBlockVariant.Body),
                new ComponentTextVariantChoice("文本 / 说明", "avalonia.text.caption", FxTextBlockVariant.Description)
            };
        }

        /// <summary>
        /// <para>原文：Formats component textvariant label.</para>
        /// <para>中文：格式化 component text variant label 内容。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <returns>原文：返回格式化文本。 中文：返回 format component text variant label 后的文本。</returns>
        private static string FormatComponentTextVariantLabel(string componentKey)
        {
            var choice = GetComponentTextVariantChoices()
                .FirstOrDefault(item => string.Equals(item.ComponentKey, componentKey, StringComparison.OrdinalIgnoreCase));
            // A null, unset or unknown key shows as "组件默认".
            return choice?.DisplayName ?? "组件默认";
        }

        /// <summary>
        /// <para>原文：Gets component textvariant referencekey.</para>
        /// <para>中文：获取 component text variant reference keys 的标识、键名或状态码。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <returns>原文：返回当前语言对应的文本。 中文：返回 get component text variant reference key 的文本值。</returns>
        private static string GetComponentTextVariantReferenceKey(string componentKey)
        {
            // For example, "avalonia.text.body" yields
            // "Component.avalonia.text.body.TextVariant.Reference".
            return $"Component.{componentKey}.TextVariant.Reference";
        }

        /// <summary>
        /// <para>原文：Resolves component textvariant.</para>
        /// <para>中文：将 resolve component text variant 的结果解析到最终默认值或坐标。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <param name="fallback">值或状态。</param>
        /// <returns>原文：返回获取result。 中文：返回 resolve component text variant 的结果。</returns>
        private FxTextBlockVariant ResolveComponentTextVariant(string componentKey, FxTextBlockVariant fallback)
        {
            var variantReferenceKey = GetComponentTextVariantReferenceKey(componentKey);
            var componentVariantKey = _localColorTokenValues.TryGetValue(variantReferenceKey, out var storedValue) ? storedValue : null;
            // An unset key, or one not in the variant list, resolves to the caller's fallback.
            return GetComponentTextVariantChoices()
                .FirstOrDefault(item => string.Equals(item.ComponentKey, componentVariantKey, StringComparison.OrdinalIgnoreCase))
                ?.Variant ?? fallback;
        }

        /// <summary>
        /// <para>原文：Applies component textvariantmetricreferences.</para>
        /// <para>中文：应用 apply component text variant metric references 的配置或主题效果。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <param name="textVariantComponentKey">稳定组件、缓存或认证相关键值。</param>
        private void ApplyComponentTextVariantMetricReferences(string componentKey, string textVariantComponentKey)
        {
            // Each mapping stores, under the component metric key plus ".Reference", the matching
            // text-variant metric key. The component then resolves its size, line height or weight
            // through the variant's token rather than a value of its own.
            foreach (var mapping in GetComponentTextVariantMetricReferences(componentKey, textVariantComponentKey))
            {
                var referenceKey = $"{mapping.ComponentMetricKey}.Reference";
                _localColorTokenValues[referenceKey] = mapping.TextVariantMetricKey;
                _appearanceSettingsManager.SaveSemanticTokenRef(referenceKey, mapping.TextVariantMetricKey);
            }
        }

        /// <summary>
        /// <para>原文：Gets component textvariant metric references.</para>
        /// <para>中文：获取 component text variant metric references 的数据。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <param name="textVariantComponentKey">稳定组件、缓存或认证相关键值。</param>
        /// <returns>原文：返回顺序数据结果。 中文：返回 get component text variant metric references 的顺序结果。</returns>
        private static IEnumerable<(string ComponentMetricKey, string TextVariantMetricKey)> GetComponentTextVariantMetricReferences(string componentKey, string textVariantComponentKey)
        {
            // Only metrics that both the component and the variant define are linked. A metric
            // missing on either side keeps whatever reference the component already had.
            var metricNames = new[] { "FontSize", "LineHeight", "FontWeight" };
            foreach (var metricName in metricNames)
            {
                if (FxComponentThemeTokens.HasMetricToken(componentKey, metricName) && FxComponentThemeTokens.HasMetricToken(textVariantComponentKey, metricName))
                {
                    yield return (
                        FxComponentThemeTokens.MetricKey(componentKey, metricName),
                        FxComponentThemeTokens.MetricKey(textVariantComponentKey, metricName));
                }
            }
        }

        /// <summary>
        /// <para>原文：Resets component textvariant.</para>
        /// <para>中文：将 reset component text variant 的数据或 UI 恢复为默认状态。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        private void ResetComponentTextVariant(string componentKey)
        {
            // The variant reference is removed from the cache and from the settings manager, so
            // the two stay in step.
            var resourceKey = GetComponentTextVariantReferenceKey(componentKey);
            _localColorTokenValues.Remove(resourceKey);
            _appearanceSettingsManager.ResetSemanticTokenRef(resourceKey);
            // All of the component's FontSize, LineHeight and FontWeight references are cleared,
            // whether or not a variant set them. Any manual metric choice on those three is lost
            // too.
            foreach (var referenceKey in GetComponentTextVariantReferenceKeys(componentKey))
            {
                _localColorTokenValues.Remove(referenceKey);
                _appearanceSettingsManager.ResetSemanticTokenRef(referenceKey);
            }
        }

        /// <summary>
        /// <para>原文：Gets component textvariantreferencekeys.</para>
        /// <para>中文：获取 component text variant reference keys 的标识、键名或状态码。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <returns>原文：返回顺序数据结果。 中文：返回 get component text variant reference keys 的顺序结果。</returns>
        private static IEnumerable<string> GetComponentTextVariantReferenceKeys(string componentKey)
        {
            // This name list must stay the same as the one in
            // GetComponentTextVariantMetricReferences. Otherwise a reset would leave links that
            // applying a variant had written.
            var metricNames = new[] { "FontSize", "LineHeight", "FontWeight" };
            foreach (var metricName in metricNames)
            {
                if (FxComponentThemeTokens.HasMetricToken(componentKey, metricName))
                {
                    yield return FxComponentThemeTokens.MetricKey(componentKey, metricName) + ".Reference";
                }
            }
        }

        /// <summary>
        /// <para>原文：Formats metricchoicelabel.</para>
        /// <para>中文：格式化 metric choice label 内容。</para>
        /// </summary>
        /// <param name="resourceKey">资源或语义标识。</param>
        /// <param name="choices">值或状态。</param>
        /// <returns>原文：返回格式化文本。 中文：返回 format metric choice label 后的文本。</returns>
        private static string FormatMetricChoiceLabel(string resourceKey, IReadOnlyList<BasicMetricChoiceDefinition> choices)
        {
            var resolvedResourceKey = ResolveMetricChoiceKey(resourceKey, choices);
            var choice = FindMetricChoiceByResourceKey(choices, resolvedResourceKey);
            // A NaN FixedValue marks a choice whose number comes from the resource map rather than
            // from the definition. An unlisted key is looked up the same way.
            var value = choice == null || double.IsNaN(choice.FixedValue)
                ? ResourceMap.FindResourceAs<double>(resolvedResourceKey)
                : choice.FixedValue;
            var displayName = choice?.DisplayName ?? resolvedResourceKey;
            // The label reads "display name, two spaces, key (value)". An unlisted key therefore
            // shows the key twice, once as the name and once after the spacing.
            return $"{displayName}  {resolvedResourceKey} ({FormatDouble(value)})";
        }

        /// <summary>
        /// <para>原文：Normalizesmetricchoices.</para>
        /// <para>中文：规范化 normalizes metric choices 的结果。</para>
        /// </summary>
        /// <param name="choices">值或状态。</param>
        /// <returns>原文：返回response result。 中文：返回 normalizes metric choices 的 response result。</returns>
        private static IReadOnlyList<BasicMetricChoiceDefinition> NormalizeMetricChoices(IReadOnlyList<BasicMetricChoiceDefinition> choices)
        {
            // When the list offers both the Normal and the Small font key, Normal is dropped so
            // that only Small is shown. ResolveMetricChoiceKey then maps a stored Normal reference
            // onto Small, so existing settings still land on a listed entry. If either key is
            // missing, the list is returned unchanged.
            if (!ContainsMetricChoiceByResourceKey(choices, FontKeys.Normal)
                || !ContainsMetricChoiceByResourceKey(choices, FontKeys.Small))
            {
                return choices;
            }

            // The capacity of Count - 1 assumes Normal appears once. Every case-insensitive match
            // of Normal is skipped, not only the first one.
            var normalized = new List<BasicMetricChoiceDefinition>(choices.Count - 1);
            foreach (var choice in choices)
            {
                if (!string.Equals(choice.ResourceKey, FontKeys.Normal, StringComparison.OrdinalIgnoreCase))
                {
                    normalized.Add(choice);
                }
            }

            return normalized;
        }

        /// <summary>
        /// <para>原文：Resolves metricchoicekey.</para>
        /// <para>中文：将 resolve metric choice key 的结果解析到最终默认值或坐标。</para>
        /// </summary>
        /// <param name="resourceKey">资源或语义标识。</param>
        /// <param name="choices">值或状态。</param>
        /// <returns>原文：返回当前语言对应的文本。 中文：返回 resolve metric choice key 的文本值。</returns>
        private static string ResolveMetricChoiceKey(string resourceKey, IReadOnlyList<BasicMetricChoiceDefinition> choices)
        {
            // A listed key is returned as passed, in the caller's casing, even though the match
            // ignores case.
            if (ContainsMetricChoiceByResourceKey(choices, resourceKey))
            {
                return resourceKey;
            }

            // A Normal key is redirected to Small only when Small is listed. This pairs with
            // NormalizeMetricChoices, which removes Normal in exactly that case.
            if (string.Equals(resourceKey, FontKeys.Normal, StringComparison.OrdinalIgnoreCase)
                && ContainsMetricChoiceByResourceKey(choices, FontKeys.Small))
            {
                return FontKeys.Small;
            }

            // A key that is neither listed nor redirectable is passed through, so the label can
            // still show it.
            return resourceKey;
        }

        /// <summary>
        /// <para>原文：Formats stringchoicelabel.</para>
        /// <para>中文：格式化 string choice label 内容。</para>
        /// </summary>
        /// <param name="resourceKey">资源或语义标识。</param>
        /// <param name="choices">值或状态。</param>
        /// <returns>原文：返回格式化文本。 中文：返回 format string choice label 后的文本。</returns>
        private static string FormatStringChoiceLabel(string resourceKey, IReadOnlyList<BasicStringChoiceDefinition> choices)
        {
            var choice = FindStringChoiceByResourceKey(choices, resourceKey);
            return (choice?.DisplayName ?? resourceKey) + "  " + resourceKey;
        }

        /// <summary>
        /// <para>原文：Checks whether metricchoicebyresourcekey metric choice by resource key conditions are met.</para>
        /// <para>中文：判断 contains metric choice by resource key 的条件是否成立。</para>
        /// </summary>
        /// <param name="choices">值或状态。</param>
        /// <param name="resourceKey">资源或语义标识。</param>
        /// <returns>原文：true 表示满足；false 表示不满足或不可用。 中文：为 true 表示 contains metric choice by resource key 的条件成立；为 false 表示不成立、未找到或当前不适用。</returns>
        private static bool ContainsMetricChoiceByResourceKey(IReadOnlyList<BasicMetricChoiceDefinition> choices, string resourceKey)
        {
            return FindMetricChoiceByResourceKey(choices, resourceKey) != null;
        }

        /// <summary>
        /// <para>原文：Finds metricchoicebyresourcekey.</para>
        /// <para>中文：查找 find metric choice by resource key 的结果。</para>
        /// </summary>
        /// <param name="choices">值或状态。</param>
        /// <param name="resourceKey">资源或语义标识。</param>
        /// <returns>原文：返回查找到的结果；未找到时返回 null。 中文：返回 find metric choice by resource key 的结果；未找到结果时返回 null。</returns>
        private static BasicMetricChoiceDefinition FindMetricChoiceByResourceKey(IReadOnlyList<BasicMetricChoiceDefinition> choices, string resourceKey)
        {
            foreach (var choice in choices)
            {
                // The search is a linear scan returning the first case-insensitive match. A null
                // key matches only a choice whose ResourceKey is also null.
                if (string.Equals(choice.ResourceKey, resourceKey, StringComparison.OrdinalIgnoreCase))
                {
                    return choice;
                }
            }

            return null;
        }

        /// <summary>
        /// <para>原文：Checks whether containsstringchoicebyresourcekey string choice by resource key conditions are met.</para>
        /// <para>中文：判断 contains string choice by resource key 的条件是否成立。</para>
        /// </summary>
        /// <param name="choices">值或状态。</param>
        /// <param name="resourceKey">资源或语义标识。</param>
        /// <returns>原文：true 表示满足；false 表示不满足或不可用。 中文：为 true 表示 contains string choice by resource key 的条件成立；为 false 表示不成立、未找到或当前不适用。</returns>
        private static bool ContainsStringChoiceByResourceKey(IReadOnlyList<BasicStringChoiceDefinition> choices, string resourceKey)
        {
            return FindStringChoiceByResourceKey(choices, resourceKey) != null;
        }

        /// <summary>
        /// <para>原文：Finds stringchoicebyresourcekey.</para>
        /// <para>中文：查找 find string choice by resource key 的结果。</para>
        /// </summary>
        /// <param name="choices">值或状态。</param>
        /// <param name="resourceKey">资源或语义标识。</param>
        /// <returns>原文：返回查找到的结果；未找到时返回 null。 中文：返回 find string choice by resource key 的结果；未找到结果时返回 null。</returns>
        private static BasicStringChoiceDefinition FindStringChoiceByResourceKey(IReadOnlyList<BasicStringChoiceDefinition> choices, string resourceKey)
        {
            foreach (var choice in choices)
            {
                if (string.Equals(choice.ResourceKey, resourceKey, StringComparison.OrdinalIgnoreCase))
                {
                    return choice;
                }
            }

            return null;
        }

        /// <summary>
        /// <para>原文：Creates durationchoicedefinitions.</para>
        /// <para>中文：创建 create duration choice definitions 对象。</para>
        /// </summary>
        /// <returns>原文：返回创建结果。 中文：返回 create duration choice definitions 的结果。</returns>
        private static IReadOnlyList<BasicStringChoiceDefinition> CreateDurationChoiceDefinitions()
        {
            return new[]
            {
                new BasicStringChoiceDefinition("快速反馈", "duration.fast"),
                new BasicStringChoiceDefinition("标准过渡", "duration.normal"),
                new BasicStringChoiceDefinition("中等过渡", "duration.moderate"),
                new BasicStringChoiceDefinition("弹层 / 面板", "duration.overlay"),
                new BasicStringChoiceDefinition("慢速过渡", "duration.slow"),
                new BasicStringChoiceDefinition("加载脉冲", "duration.pulse")
            };
        }

        /// <summary>
        /// <para>原文：Creates easingchoicedefinitions.</para>
        /// <para>中文：创建 create easing choice definitions 对象。</para>
        /// </summary>
        /// <returns>原文：返回创建结果。 中文：返回 create easing choice definitions 的结果。</returns>
        private static IReadOnlyList<BasicStringChoiceDefinition> CreateEasingChoiceDefinitions()
        {
            return new[]
            {
                new BasicStringChoiceDefinition("线性", "easing.linear"),
                new BasicStringChoiceDefinition("缓出", "easing.ease-out"),
                new BasicStringChoiceDefinition("缓入缓出", "easing.ease-in-out")
            };
        }

        /// <summary>
        /// <para>原文：Creates brushkeychoicedefinitions.</para>
        /// <para>中文：创建 create brush key choice definitions 对象。</para>
        /// </summary>
        /// <param name="includeDefaultChoice">值或状态。</param>
        /// <returns>原文：返回创建结果。 中文：返回 create brush key choice definitions 的结果。</returns>
        private static IReadOnlyList<BasicStringChoiceDefinition> CreateBrushKeyChoiceDefinitions(bool includeDefaultChoice = true)
        {
            var choices = new[]
            {
                new BasicStringChoiceDefinition("透明", "Brush.Transparent"),
                new BasicStringChoiceDefinition("主要图标", "Brush.IconPrimary"),
                new BasicStringChoiceDefinition("次级图标", "Brush.IconSecondary"),
                new BasicStringChoiceDefinition("激活图标", "Brush.IconActive"),
                new BasicStringChoiceDefinition("反白图标", "Brush.IconOnColor"),
                new BasicStringChoiceDefinition("品牌文字", "Brush.TextBrand"),
                new BasicStringChoiceDefinition("错误状态", "Brush.StatusError100"),
                new BasicStringChoiceDefinition("警告状态", "Brush.StatusWarning100")
            };

            return includeDefaultChoice
                ? new[] { new BasicStringChoiceDefinition("控件默认", string.Empty) }.Concat(choices).ToArray()
                : choices;
        }

        /// <summary>
        /// <para>原文：Creates iconsizepatternchoicedefinitions.</para>
        /// <para>中文：创建 create icon size pattern choice definitions 对象。</para>
        /// </summary>
        /// <returns>原文：返回创建结果。 中文：返回 create icon size pattern choice definitions 的结果。</returns>
        private static IReadOnlyList<BasicStringChoiceDefinition> CreateIconSizePatternChoiceDefinitions()
        {
            return new[]
            {
                new BasicStringChoiceDefinition("极小 8", IconSizePattern.Tiny.ToString()),
                new BasicStringChoiceDefinition("迷你 12", IconSizePattern.Mini.ToString()),
                new BasicStringChoiceDefinition("中号 14", IconSizePattern.Middle.ToString()),
                new BasicStringChoiceDefinition("控件 16", IconSizePattern.Control.ToString()),
                new BasicStringChoiceDefinition("大号 20", IconSizePattern.Large.ToString()),
                new BasicStringChoiceDefinition("标准 24", IconSizePattern.Standard.ToString()),
                new BasicStringChoiceDefinition("提示 32", IconSizePattern.DialogPrompt.ToString()),
                new BasicStringChoiceDefinition("展示 48", IconSizePattern.Bigger.ToString())
            };
        }

        /// <summary>
        /// <para>原文：Creates booleanchoicedefinitions.</para>
        /// <para>中文：创建 create boolean choice definitions 对象。</para>
        /// </summary>
        /// <param name="trueDisplayName">值或状态。</param>
        /// <param name="falseDisplayName">值或状态。</param>
        /// <returns>原文：返回创建结果。 中文：返回 create boolean choice definitions 的结果。</returns>
        private static IReadOnlyList<BasicStringChoiceDefinition> CreateBooleanChoiceDefinitions(string trueDisplayName, string falseDisplayName)
        {
            return new[]
            {
                new BasicStringChoiceDefinition(trueDisplayName, bool.TrueString),
                new BasicStringChoiceDefinition(falseDisplayName, bool.FalseString)
            };
        }

        /// <summary>
        /// <para>原文：Creates comboboxdisplaymemberpathchoicedefinitions.</para>
        /// <para>中文：创建 create combo box display member path choice definitions 对象。</para>
        /// </summary>
        /// <returns>原文：返回创建结果。 中文：返回 create combo box display member path choice definitions 的结果。</returns>
        private static IReadOnlyList<BasicStringChoiceDefinition> CreateComboBoxDisplayMemberPathChoiceDefinitions()
        {
            return new[]
            {
                new BasicStringChoiceDefinition("显示名称", "Text"),
                new BasicStringChoiceDefinition("合约代码", "Code"),
                new BasicStringChoiceDefinition("说明文字", "Description")
            };
        }

        /// <summary>
        /// <para>原文：Creates overflowtabbardisplaymemberpathchoicedefinitions.</para>
        /// <para>中文：创建 create overflow tab bar display member path choice definitions 对象。</para>
        /// </summary>
        /// <returns>原文：返回创建结果。 中文：返回 create overflow tab bar display member path choice definitions 的结果。</returns>
        private static IReadOnlyList<BasicStringChoiceDefinition> CreateOverflowTabBarDisplayMemberPathChoiceDefinitions()
        {
            return new[]
            {
                new BasicStringChoiceDefinition("完整文案", "Text"),
                new BasicStringChoiceDefinition("短文案", "ShortText"),
                new BasicStringChoiceDefinition("代码", "Code")
            };
        }

        /// <summary>
        /// <para>原文：Creates overflowtabbaroverflowtextchoicedefinitions.</para>
        /// <para>中文：创建 create overflow tab bar overflow text choice definitions 对象。</para>
        /// </summary>
        /// <returns>原文：返回创建结果。 中文：返回 create overflow tab bar overflow text choice definitions 的结果。</returns>
        private static IReadOnlyList<BasicStringChoiceDefinition> CreateOverflowTabBarOverflowTextChoiceDefinitions()
        {
            return new[]
            {
                new BasicStringChoiceDefinition("全部主力", "全部主力"),
                new BasicStringChoiceDefinition("更多", "更多"),
                new BasicStringChoiceDefinition("筛选", "筛选")
            };
        }

        /// <summary>
        /// <para>原文：Creates breadcrumbcurrentindexchoicedefinitions.</para>
        /// <para>中文：创建 create breadcrumb current index choice definitions 对象。</para>
        /// </summary>
        /// <returns>原文：返回创建结果。 中文：返回 create breadcrumb current index choice definitions 的结果。</returns>
        private static IReadOnlyList<BasicStringChoiceDefinition> CreateBreadcrumbCurrentIndexChoiceDefinitions()
        {
            return new[]
            {
                new BasicStringChoiceDefinition("交易", "0"),
                new BasicStringChoiceDefinition("下单中心", "1"),
                new BasicStringChoiceDefinition("委托确认", "2")
            };
        }

        /// <summary>
        /// <para>原文：Creates taboverflowthresholdchoicedefinitions.</para>
        /// <para>中文：创建 create tab overflow threshold choice definitions 对象。</para>
        /// </summary>
        /// <returns>原文：返回创建结果。 中文：返回 create tab overflow threshold choice definitions 的结果。</returns>
        private static IReadOnlyList<BasicStringChoiceDefinition> CreateTabOverflowThresholdChoiceDefinitions()
        {
            return new[]
            {
                new BasicStringChoiceDefinition("2 项后溢出", "2"),
                new BasicStringChoiceDefinition("3 项后溢出", "3"),
                new BasicStringChoiceDefinition("4 项后溢出", "4"),
                new BasicStringChoiceDefinition("5 项后溢出", "5"),
                new BasicStringChoiceDefinition("6 项后溢出", "6")
            };
        }

        /// <summary>
        /// <para>原文：Creates tabindicatorstylepresetchoicedefinitions.</para>
        /// <para>中文：创建 create tab indicator style preset choice definitions 对象。</para>
        /// </summary>
        /// <returns>原文：返回创建结果。 中文：返回 create tab indicator style preset choice definitions 的结果。</returns>
        private static IReadOnlyList<BasicStringChoiceDefinition> CreateTabIndicatorStylePresetChoiceDefinitions()
        {
            return new[]
            {
                new BasicStringChoiceDefinition("自定义 / 手动调左右收口", TabIndicatorStylePresetCustom),
                new BasicStringChoiceDefinition("满宽指示块", TabIndicatorStylePresetFullWidth),
                new BasicStringChoiceDefinition("居中短条", TabIndicatorStylePresetCenteredSmall),
                new BasicStringChoiceDefinition("居中中条", TabIndicatorStylePresetCenteredMedium),
                new BasicStringChoiceDefinition("偏左短条", TabIndicatorStylePresetLeading),
                new BasicStringChoiceDefinition("偏右短条", TabIndicatorStylePresetTrailing)
            };
        }

        /// <summary>
        /// <para>原文：Creates numericdecimalplacechoicedefinitions.</para>
        /// <para>中文：创建 create numeric decimal place choice definitions 对象。</para>
        /// </summary>
        /// <returns>原文：返回创建结果。 中文：返回 create numeric decimal place choice definitions 的结果。</returns>
        private static IReadOnlyList<BasicStringChoiceDefinition> CreateNumericDecimalPlaceChoiceDefinitions()
        {
            return new[]
            {
                new BasicStringChoiceDefinition("整数", "0"),
                new BasicStringChoiceDefinition("1 位小数", "1"),
                new BasicStringChoiceDefinition("2 位小数", "2"),
                new BasicStringChoiceDefinition("3 位小数", "3"),
                new BasicStringChoiceDefinition("4 位小数", "4")
            };
        }

        /// <summary>
        /// <para>原文：Gets brushtransitiondurationreferencekey.</para>
        /// <para>中文：获取 brush transition duration reference key 的标识、键名或状态码。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <returns>原文：返回当前语言对应的文本。 中文：返回 get brush transition duration reference key 的文本值。</returns>
        private static string GetBrushTransitionDurationReferenceKey(string componentKey)
        {
            return MotionTokenKeys.BrushTransitionDurationKey(componentKey);
        }

        /// <summary>
        /// <para>原文：Gets brushtransitioneasingreferencekey.</para>
        /// <para>中文：获取 brush transition easing reference key 的标识、键名或状态码。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <returns>原文：返回当前语言对应的文本。 中文：返回 get brush transition easing reference key 的文本值。</returns>
        private static string GetBrushTransitionEasingReferenceKey(string componentKey)
        {
            return MotionTokenKeys.BrushTransitionEasingKey(componentKey);
        }

        /// <summary>
        /// <para>原文：Gets rippledurationreferencekey.</para>
        /// <para>中文：获取 ripple duration reference key 的标识、键名或状态码。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <returns>原文：返回当前语言对应的文本。 中文：返回 get ripple duration reference key 的文本值。</returns>
        private static string GetRippleDurationReferenceKey(string componentKey)
        {
            return MotionTokenKeys.RippleDurationKey(componentKey);
        }

        /// <summary>
        /// <para>原文：Gets rippleeasingreferencekey.</para>
        /// <para>中文：获取 ripple easing reference key 的标识、键名或状态码。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <returns>原文：返回当前语言对应的文本。 中文：返回 get ripple easing reference key 的文本值。</returns>
        private static string GetRippleEasingReferenceKey(string componentKey)
        {
            return MotionTokenKeys.RippleEasingKey(componentKey);
        }

        /// <summary>
        /// <para>原文：Gets componentmotionreferencekeys.</para>
        /// <para>中文：获取 component motion reference keys 的标识、键名或状态码。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <returns>原文：返回顺序数据结果。 中文：返回 get component motion reference keys 的顺序结果。</returns>
        private static IEnumerable<string> GetComponentMotionReferenceKeys(string componentKey)
        {
            // Components without brush transition support yield no keys, so resetting them touches
            // no motion references.
            if (!SupportsBrushTransitionConfiguration(componentKey))
            {
                yield break;
            }

            yield return GetBrushTransitionDurationReferenceKey(componentKey);
            yield return GetBrushTransitionEasingReferenceKey(componentKey);
            // Only buttons also carry ripple duration and easing references, after the two brush
            // transition keys.
            if (IsButtonComponent(componentKey))
            {
                yield return GetRippleDurationReferenceKey(componentKey);
                yield return GetRippleEasingReferenceKey(componentKey);
            }
        }

        /// <summary>
        /// <para>原文：Supports brushtransitionconfiguration.</para>
        /// <para>中文：判断 supports brush transition configuration 的能力是否可用。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <returns>原文：true 表示支持；false 表示不支持或当前不可用。 中文：为 true 表示 supports brush transition configuration 的能力可用；为 false 表示不支持或当前不应继续。</returns>
        private static bool SupportsBrushTransitionConfiguration(string componentKey)
        {
            // Beyond the helper checks, the component keys must match one of the listed literals,
            // ignoring case. Each tag label size is listed separately because the match is exact,
            // not a prefix match.
            return IsButtonComponent(componentKey)
                || IsCheckBoxComponent(componentKey)
                || IsRadioButtonComponent(componentKey)
                || IsSwitchComponent(componentKey)
                || IsToggleButtonComponent(componentKey)
                || IsSingleLineTextBoxComponent(componentKey)
                || IsSearchTextBoxComponent(componentKey)
                || IsComboBoxComponent(componentKey)
                || string.Equals(componentKey, "avalonia.input.textBox", StringComparison.OrdinalIgnoreCase)
                || string.Equals(componentKey, "avalonia.selection.tag", StringComparison.OrdinalIgnoreCase)
                || string.Equals(componentKey, "avalonia.selection.tag.label16", StringComparison.OrdinalIgnoreCase)
                || string.Equals(componentKey, "avalonia.selection.tag.label14", StringComparison.OrdinalIgnoreCase)
                || string.Equals(componentKey, "avalonia.selection.tag.label12", StringComparison.OrdinalIgnoreCase)
                || string.Equals(componentKey, "avalonia.navigation.tabs", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// <para>原文：Gets fxtextblockisboldpropertykey.</para>
        /// <para>中文：获取 fx text block is bold property key 的标识、键名或状态码。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <returns>原文：返回当前语言对应的文本。 中文：返回 get fx text block is bold property key 的文本值。</returns>
        private static string GetFxTextBlockIsBoldPropertyKey(string componentKey)
        {
            // For example, component key "X" yields "Component.X.FxTextBlock.IsBold".
            return $"Component.{componentKey}.FxTextBlock.{nameof(FxTextBlock.IsBold)}";
        }

        /// <summary>
        /// <para>原文：Gets fxtextblockboldfontweightpropertykey.</para>
        /// <para>中文：获取 fx text block bold font weight property key 的标识、键名或状态码。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <returns>原文：返回当前语言对应的文本。 中文：返回 get fx text block bold font weight property key 的文本值。</returns>
        private static string GetFxTextBlockBoldFontWeightPropertyKey(string componentKey)
        {
            return $"Component.{componentKey}.FxTextBlock.BoldFontWeightKey";
        }

        /// <summary>
        /// <para>原文：Gets fxtextblockisbold.</para>
        /// <para>中文：获取 fx text block is bold 的数据。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <returns>原文：返回获取result。 中文：返回 get fx text block is bold 的结果。</returns>
        private bool GetFxTextBlockIsBold(string componentKey)
        {
            // A missing value, an unparsable value or "False" all read as not bold. bool.TryParse
            // ignores case, so "true" also counts as bold.
            return _localColorTokenValues.TryGetValue(GetFxTextBlockIsBoldPropertyKey(componentKey), out var value)
                && bool.TryParse(value, out var parsedValue)
                && parsedValue;
        }

        /// <summary>
        /// <para>原文：Gets fxtextblockboldfontweightkey.</para>
        /// <para>中文：获取 fx text block bold font weight key 的标识、键名或状态码。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <returns>原文：返回当前语言对应的文本。 中文：返回 get fx text block bold font weight key 的文本值。</returns>
        private string GetFxTextBlockBoldFontWeightKey(string componentKey)
        {
            var propertyKey = GetFxTextBlockBoldFontWeightPropertyKey(componentKey);
            // A stored bold weight is used only if it is one of the font weight choices. A missing
            // or unknown value falls through to a derived weight.
            if (_localColorTokenValues.TryGetValue(propertyKey, out var fontWeightKey)
                && ContainsMetricChoiceByResourceKey(CreateFontWeightMetricChoices(), fontWeightKey))
            {
                return fontWeightKey;
            }

            // The current weight comes from the component's own FontWeight reference. Failing
            // that, it comes from the token's fallback key, and then from Normal.
            var currentFontWeightKey = GetCurrentMetricReferenceKey(componentKey, "FontWeight")
                ?? GetMetricFallbackKey(componentKey, "FontWeight")
                ?? FontWeightKeys.Normal;
            // The bold weight is one step above the current one.
            return GetNextFontWeightKey(currentFontWeightKey);
        }

        /// <summary>
        /// <para>原文：Gets nextfontweightkey.</para>
        /// <para>中文：获取 next font weight key 的标识、键名或状态码。</para>
        /// </summary>
        /// <param name="fontWeightKey">标识、键名或状态码。</param>
        /// <returns>原文：返回当前语言对应的文本。 中文：返回 get next font weight key 的文本值。</returns>
        private static string GetNextFontWeightKey(string fontWeightKey)
        {
            // Normal maps to Medium and Medium maps to SemiBold. Every other key, including
            // SemiBold, Bold and unknown keys, maps to Bold.
            if (string.Equals(fontWeightKey, FontWeightKeys.Normal, StringComparison.OrdinalIgnoreCase))
            {
                return FontWeightKeys.Medium;
            }

            if (string.Equals(fontWeightKey, FontWeightKeys.Medium, StringComparison.OrdinalIgnoreCase))
            {
                return FontWeightKeys.SemiBold;
            }

            return FontWeightKeys.Bold;
        }

        /// <summary>
        /// <para>原文：Gets currentmetricreferencekey.</para>
        /// <para>中文：获取 current metric reference key 的标识、键名或状态码。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <param name="propertyName">名称或语言代码。</param>
        /// <returns>原文：如果找不到结果则返回 null；否则返回当前语言对应的文本。 中文：返回 get current metric reference key 的文本值。</returns>
        private string GetCurrentMetricReferenceKey(string componentKey, string propertyName)
        {
            var propertyKey = FxComponentThemeTokens.MetricKey(componentKey, propertyName) + ".Reference";
            // A blank or whitespace-only reference counts as unset, so callers move on to the
            // fallback key.
            return _localColorTokenValues.TryGetValue(propertyKey, out var value) && !string.IsNullOrWhiteSpace(value)
                ? value
                : null;
        }

        /// <summary>
        /// <para>原文：Gets metricfallbackkey.</para>
        /// <para>中文：获取 metric fallback key 的标识、键名或状态码。</para>
        /// </summary>
        /// <param name="componentKey">稳定组件、缓存或认证相关键值。</param>
        /// <param name="propertyName">名称或语言代码。</param>
        /// <returns>原文：返回当前语言对应的文本。 中文：返回 get metric fallback key 的文本值。</returns>
        private static string GetMetricFallbackKey(string componentKey, string propertyName)
        {
            return FxComponentThemeTokens.GetMetricTokens(componentKey)
                .FirstOrDefault(token => string.Equals(token.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase))
                .FallbackMetricKey;
        }

        /// <summary>
        /// <para>原文：Resetscomponentvariantdefaults.</para>
        /// <para>中文：将 resets component variant defaults 的数据或 UI 恢复为默认状态。</para>
        /// </summary>
        /// <param name="option">值或状态。</param>
        private void ResetComponentVariantDefaults(ComponentLibraryPanel.BasicComponentVariantOption option)
        {
            var colorTokenNames = option.ColorEditors.Select(editor => editor.TokenName).ToArray();
            var colorResourceKeys = colorTokenNames;
            var metricResourceKeys = option.MetricEditors.Select(editor => editor.ResourceKey).ToArray();
            // Only the ".Reference" entries of metric editors are removed here. The metric keys
            // themselves go to ResetEditorPageDefaults below.
            foreach (var resourceKey in option.MetricEditors.Select(editor => editor.ResourceKey + ".Reference"))
            {
                _localColorTokenValues.Remove(resourceKey);
                _appearanceSettingsManager.ResetSemanticTokenRef(resourceKey);
            }

            foreach (var referenceKey in GetComponentMotionReferenceKeys(option.ComponentKey))
            {
                _localColorTokenValues.Remove(referenceKey);
                _appearanceSettingsManager.ResetSemanticTokenRef(referenceKey);
            }

            // Clearing the text variant also clears the component's three font metric references.
            if (option.SupportsTextVariant)
            {
                ResetComponentTextVariant(option.ComponentKey);
            }

            // Both the bold flag and the bold weight are cleared, so the weight is derived again
            // from the current FontWeight reference.
            if (IsFxTextBlockComponent(option.ComponentKey))
            {
                var isBoldPropertyKey = GetFxTextBlockIsBoldPropertyKey(option.ComponentKey);
                var boldFontWeightPropertyKey = GetFxTextBlockBoldFontWeightPropertyKey(option.ComponentKey);
                _localColorTokenValues.Remove(isBoldPropertyKey);
                _localColorTokenValues.Remove(boldFontWeightPropertyKey);
                _appearanceSettingsManager.ResetSemanticTokenRef(isBoldPropertyKey);
                _appearanceSettingsManager.ResetSemanticTokenRef(boldFontWeightPropertyKey);
            }

            // Page defaults are reset last and the designer refreshes once, after every reference
            // has been removed.
            ResetEditorPageDefaults(colorTokenNames, colorResourceKeys, metricResourceKeys, false, false);
            RefreshCurrentComponentDesigner();
        }
    }
}
