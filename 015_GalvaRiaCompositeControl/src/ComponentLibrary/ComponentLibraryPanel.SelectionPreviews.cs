/*
 * Builds the sample controls that the component library panel shows for its range, text and
 * selection groups, plus the list of text variants that can each be previewed on its own. Each
 * Build method creates a new stack panel, fills it with preconfigured controls in display order
 * and returns it, so every call yields a fresh tree. The variant list holds factories rather than
 * controls, and each factory routes its new control through ApplyPreviewState together with its
 * own key and the disabled flag. Theme brushes and spacing metrics are looked up by string key
 * through helpers on this panel.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AvHorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using AvStretch = Avalonia.Media.Stretch;
using AvTickBarPlacement = Avalonia.Controls.TickBarPlacement;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Shows the range controls with shared sample values so they can be compared side by side. The
    /// result is a new panel each call.
    /// </summary>
    private Control BuildRangePreview()
    {
        // Spacing is evaluated once, when the panel is built, from the small gap metric, and
        // stored as a plain number.
        FxStackPanel panel = new FxStackPanel
        {
            Spacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm)
        };
        // The slider and the determinate progress bar both use a 0 to 100 range with value 64, so
        // each shows the same 64 percent fill. Changing one without the other breaks that visual
        // match.
        panel.Children.Add(new FxSlider
        {
            Width = 280.0,
            Minimum = 0.0,
            Maximum = 100.0,
            Value = 64.0
        });
        panel.Children.Add(new FxProgressBar
        {
            Width = 280.0,
            Minimum = 0.0,
            Maximum = 100.0,
            Value = 64.0
        });
        // Indeterminate mode ignores Minimum, Maximum and Value, so only a width is given.
        panel.Children.Add(new FxProgressBar
        {
            Width = 280.0,
            IsIndeterminate = true
        });
        panel.Children.Add(new FxSpinner
        {
            Width = 36.0,
            Height = 36.0
        });
        // With a 0 to 100 range and a tick frequency of 10, the tick bar draws marks at 0, 10, 20
        // and so on up to 100, eleven in all, below its track and filled with the secondary text
        // brush.
        panel.Children.Add(new FxTickBar
        {
            Width = 220.0,
            Height = 24.0,
            Minimum = 0.0,
            Maximum = 100.0,
            TickFrequency = 10.0,
            Placement = AvTickBarPlacement.Bottom,
            Fill = GetThemeBrush("TextSecondaryBrush")
        });
        // SelectedPageIndex is zero-based, so 2 marks the third of eight pages. Only five pips are
        // visible at once, which makes the pager show its scrolling window.
        panel.Children.Add(new FxPipsPager
        {
            NumberOfPages = 8,
            SelectedPageIndex = 2,
            MaxVisiblePips = 5
        });
        return panel;
    }

    /// <summary>
    /// Lists the text and content-host controls, from the largest heading down to wrapped body text
    /// and hosted content.
    /// </summary>
    private Control BuildTextPreview()
    {
        FxStackPanel panel = new FxStackPanel();
        // Only the heading passes an explicit SemiBold weight. The two lines after it pass null
        // for the weight, and only the description line passes the extra 0.8 argument.
        panel.Children.Add(CreateFxTextBlockPreview("FxTextBlock / 标题文本", FxTextBlockVariant.Heading1, FontWeight.SemiBold, TextWrapping.NoWrap));
        // This is the one line set to wrap, because its sample text is the longest.
        panel.Children.Add(CreateFxTextBlockPreview("FxTextBlock / 正文会跟随全局默认，也会响应文本 Tab 的覆盖设置。", FxTextBlockVariant.Body, null, TextWrapping.Wrap));
        panel.Children.Add(CreateFxTextBlockPreview("FxTextBlock / 辅助说明", FxTextBlockVariant.Description, null, TextWrapping.NoWrap, 0.8));
        panel.Children.Add(new FxSelectableTextBlock
        {
            Text = "FxSelectableTextBlock / 可选中文本，可直接拖拽复制组件说明。",
            Width = 420.0
        });
        // Target is set to null, so the label is tied to no input control.
        panel.Children.Add(new FxLabel
        {
            Content = "FxLabel / 标签",
            Target = null
        });
        panel.Children.Add(new FxHyperlinkButton
        {
            Content = "FxHyperlinkButton"
        });
        panel.Children.Add(new FxContentControl
        {
            Content = CreateThemedTextBlock("FxContentControl", "TextPrimaryBrush"),
            Padding = new Thickness(10.0, 6.0)
        });
        // The image has a size but no source, and the labeled wrapper puts its name next to it so
        // the entry is still identified.
        panel.Children.Add(CreateLabeledPreviewItem(new FxImage
        {
            Width = 24.0,
            Height = 24.0
        }, "FxImage"));
        panel.Children.Add(new FxHeaderedContentControl
        {
            Header = "FxHeaderedContentControl",
            Content = CreateThemedTextBlock("内容区域", "TextSecondaryBrush")
        });
        panel.Children.Add(new FxGroupBox
        {
            Header = "FxGroupBox",
            Content = CreateThemedTextBlock("分组内容", "TextPrimaryBrush"),
            Padding = new Thickness(10.0)
        });
        panel.Children.Add(new FxTransitioningContentControl
        {
            Content = CreateThemedTextBlock("FxTransitioningContentControl", "TextPrimaryBrush")
        });
        // Uniform stretch scales the bordered text to fit the 220 by 56 box and keeps its aspect
        // ratio, so the text grows or shrinks instead of clipping.
        panel.Children.Add(new FxViewbox
        {
            Width = 220.0,
            Height = 56.0,
            Stretch = AvStretch.Uniform,
            Child = new FxBorder
            {
                Padding = new Thickness(12.0, 8.0),
                Background = GetThemeBrush("SurfaceBrush"),
                BorderBrush = GetThemeBrush("BorderBrush"),
                BorderThickness = new Thickness(1.0),
                Child = new FxTextBlock
                {
                    Text = "FxViewbox / 缩放文本",
                    Foreground = GetThemeBrush("TextPrimaryBrush")
                }
            }
        });
        panel.Children.Add(new FxUserControl
        {
            Content = new FxBorder
            {
                Padding = new Thickness(10.0, 6.0),
                Background = GetThemeBrush("SurfaceBrush"),
                BorderBrush = GetThemeBrush("BorderBrush"),
                BorderThickness = new Thickness(1.0),
                Child = CreateThemedTextBlock("FxUserControl", "TextPrimaryBrush")
            }
        });
        // Spacing is set through SetSpacingMetric after the children are added, unlike the other
        // builders, which assign a number they evaluate when the panel is created.
        ThemeMetricExtension.SetSpacingMetric(panel, ComponentMetricKeys.GapSm);
        return panel;
    }

    /// <summary>
    /// Shows the toggle, choice and button controls in their checked, unchecked and disabled
    /// states. It uses the extra-small gap, which is tighter than the range group's spacing.
    /// </summary>
    private Control BuildSelectionPreview()
    {
        FxStackPanel panel = new FxStackPanel
        {
            Spacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapXs)
        };
        // Left alignment keeps each checkable control at its natural width instead of stretching
        // it across the panel.
        panel.Children.Add(new FxCheckBox
        {
            Content = "FxCheckBox / 已选中",
            IsChecked = true,
            HorizontalAlignment = AvHorizontalAlignment.Left
        });
        panel.Children.Add(new FxCheckBox
        {
            Content = "FxCheckBox / 未选中",
            IsChecked = false,
            HorizontalAlignment = AvHorizontalAlignment.Left
        });
        // Both radio buttons share one GroupName, so checking B clears A. Option A starts checked,
        // which makes the group's single-choice behavior visible.
        panel.Children.Add(new FxRadioButton
        {
            Content = "FxRadioButton / 选项 A",
            GroupName = "basic-preview",
            IsChecked = true,
            HorizontalAlignment = AvHorizontalAlignment.Left
        });
        panel.Children.Add(new FxRadioButton
        {
            Content = "FxRadioButton / 选项 B",
            GroupName = "basic-preview",
            HorizontalAlignment = AvHorizontalAlignment.Left
        });
        // The four switch entries cover every pairing of on or off with enabled or disabled, and
        // each one is built by CreateSwitchStatePreview and then labeled.
        panel.Children.Add(CreateLabeledPreviewItem(CreateSwitchStatePreview(isChecked: true, disabled: false), "FxSwitch / 开"));
        panel.Children.Add(CreateLabeledPreviewItem(CreateSwitchStatePreview(isChecked: false, disabled: false), "FxSwitch / 关"));
        panel.Children.Add(CreateLabeledPreviewItem(CreateSwitchStatePreview(isChecked: true, disabled: true), "FxSwitch / 开禁用"));
        panel.Children.Add(CreateLabeledPreviewItem(CreateSwitchStatePreview(isChecked: false, disabled: true), "FxSwitch / 关禁用"));
        panel.Children.Add(CreateLabeledPreviewItem(new FxToggleSwitch
        {
            IsChecked = true
        }, "FxToggleSwitch / Avalonia 开关"));
        // The tags use their own group name, so they do not interact with the radio buttons above.
        panel.Children.Add(new FxTag
        {
            Content = "FxTag / 买入",
            GroupName = "basic-tag-preview",
            IsChecked = true,
            HorizontalAlignment = AvHorizontalAlignment.Left
        });
        panel.Children.Add(new FxTag
        {
            Content = "FxTag / 卖出",
            GroupName = "basic-tag-preview",
            HorizontalAlignment = AvHorizontalAlignment.Left
        });
        // This entry is the only toggle button set to the Toggle variant, and it starts checked.
        panel.Children.Add(new FxToggleButton
        {
            Content = "FxToggleButton",
            IsChecked = true,
            Variant = FxToggleButtonVariant.Toggle,
            Padding = new Thickness(14.0, 8.0),
            HorizontalAlignment = AvHorizontalAlignment.Left
        });
        panel.Children.Add(new FxRepeatButton
        {
            Content = "FxRepeatButton",
            Padding = new Thickness(14.0, 8.0),
            HorizontalAlignment = AvHorizontalAlignment.Left
        });
        panel.Children.Add(new FxButtonSpinner
        {
            Width = 180.0,
            Content = CreateThemedTextBlock("FxButtonSpinner", "TextPrimaryBrush")
        });
        // Each drop-down style button gets its own Flyout holding themed text, so opening one
        // never shows another button's content.
        panel.Children.Add(new FxDropDownButton
        {
            Content = "FxDropDownButton",
            HorizontalAlignment = AvHorizontalAlignment.Left,
            Flyout = new Flyout
            {
                Content = CreateThemedTextBlock("下拉内容", "TextPrimaryBrush")
            }
        });
        panel.Children.Add(new FxSplitButton
        {
            Content = "FxSplitButton",
            HorizontalAlignment = AvHorizontalAlignment.Left,
            Flyout = new Flyout
            {
                Content = CreateThemedTextBlock("拆分按钮下拉", "TextPrimaryBrush")
            }
        });
        // Starting IsChecked as true shows the checked state that sets a toggle split button apart
        // from a plain split button.
        panel.Children.Add(new FxToggleSplitButton
        {
            Content = "FxToggleSplitButton",
            IsChecked = true,
            HorizontalAlignment = AvHorizontalAlignment.Left,
            Flyout = new Flyout
            {
                Content = CreateThemedTextBlock("切换拆分按钮下拉", "TextPrimaryBrush")
            }
        });
        return panel;
    }

    /// <summary>
    /// Each option pairs a display name and a key with a factory taking the disabled flag. The
    /// factory builds a new control on every call, so an option can be rendered again without
    /// reusing a control that already has a parent. The key appears twice in each option, as its
    /// own key and again in ApplyPreviewState, and both copies must match. The seven FxTextBlock
    /// options also pass the component name and sample text as trailing arguments, and the last
    /// three omit them. Only the title and heading variants pass SemiBold, while body and caption
    /// keep their default weight.
    /// </summary>
    private IReadOnlyList<BasicComponentVariantOption> CreateTextVariantOptions() =>
    [
        CreateFxVariantOption(
            "FxTextBlock / 一般正文",
            "avalonia.text.body",
            disabled => ApplyPreviewState(CreateFxTextBlockPreview(
                "一般正文",
                FxTextBlockVariant.Body), "avalonia.text.body", disabled),
            "FxTextBlock",
            "一般正文"),
        CreateFxVariantOption(
            "FxTextBlock / 说明",
            "avalonia.text.caption",
            disabled => ApplyPreviewState(CreateFxTextBlockPreview(
                "说明",
                FxTextBlockVariant.Description), "avalonia.text.caption", disabled),
            "FxTextBlock",
            "说明"),
        CreateFxVariantOption(
            "FxTextBlock / 展示标题",
            "avalonia.text.displayTitle",
            disabled => ApplyPreviewState(CreateFxTextBlockPreview(
                "展示标题",
                FxTextBlockVariant.DisplayTitle,
                FontWeight.SemiBold), "avalonia.text.displayTitle", disabled),
            "FxTextBlock",
            "展示标题"),
        CreateFxVariantOption(
            "FxTextBlock / 加大标题",
            "avalonia.text.largeTitle",
            disabled => ApplyPreviewState(CreateFxTextBlockPreview(
                "加大标题",
                FxTextBlockVariant.LargeTitle,
                FontWeight.SemiBold), "avalonia.text.largeTitle", disabled),
            "FxTextBlock",
            "加大标题"),
        CreateFxVariantOption(
            "FxTextBlock / 一级标题",
            "avalonia.text.heading1",
            disabled => ApplyPreviewState(CreateFxTextBlockPreview(
                "一级标题",
                FxTextBlockVariant.Heading1,
                FontWeight.SemiBold), "avalonia.text.heading1", disabled),
            "FxTextBlock",
            "一级标题"),
        CreateFxVariantOption(
            "FxTextBlock / 二级标题",
            "avalonia.text.heading2",
            disabled => ApplyPreviewState(CreateFxTextBlockPreview(
                "二级标题",
                FxTextBlockVariant.Heading2,
                FontWeight.SemiBold), "avalonia.text.heading2", disabled),
            "FxTextBlock",
            "二级标题"),
        CreateFxVariantOption(
            "FxTextBlock / 三级标题",
            "avalonia.text.heading3",
            disabled => ApplyPreviewState(CreateFxTextBlockPreview(
                "三级标题",
                FxTextBlockVariant.Heading3,
                FontWeight.SemiBold), "avalonia.text.heading3", disabled),
            "FxTextBlock",
            "三级标题"),
        CreateFxVariantOption(
            "FxSelectableTextBlock",
            "avalonia.text.selectable",
            disabled => ApplyPreviewState(new FxSelectableTextBlock
            {
                Text = "可选中文本",
                Width = 260.0
            }, "avalonia.text.selectable", disabled)),
        CreateFxVariantOption(
            "FxLabel",
            "avalonia.text.label",
            disabled => ApplyPreviewState(new FxLabel
            {
                Content = "标签文本"
            }, "avalonia.text.label", disabled)),
        CreateFxVariantOption(
            "FxHyperlinkButton",
            "avalonia.text.hyperlink",
            disabled => ApplyPreviewState(new FxHyperlinkButton
            {
                Content = "链接文本"
            }, "avalonia.text.hyperlink", disabled))
    ];
}
