/*
 * Builds the sample controls shown by the component library panel: four grouped preview panels
 * (inputs, display, pickers, navigation) and three lists of variant options. Each variant option
 * pairs a label and a component key with a factory that takes a disabled flag and returns a
 * control after passing it through ApplyPreviewState with that same key. The combo box factories
 * read the panel's _selectedComboBoxIconKey, _selectedComboBoxIconFillColorKey and
 * _selectedComboBoxDisplayMemberPath fields when they run, not when the option list is created. So
 * a combo box preview built after those fields change picks up the new values.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Stacks six input samples with the small gap metric as spacing. The stepper starts at 6,
    /// inside its 0 to 10 range with a step of 1 and no decimals. The up-down control starts at
    /// 12.5 and moves in 0.5 steps, and "0.0" keeps one decimal, so one step up shows 13.0.
    /// </summary>
    private Control BuildInputPreview()
    {
        var panel = new FxStackPanel { Spacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm) };
        panel.Children.Add(new FxTextBox { Width = 280, PlaceholderText = "FxTextBox / 占位提示" });
        panel.Children.Add(new FxTextBox { Variant = FxTextBoxVariant.Default, PlaceholderText = "请输入代码/名称/简称" });
        panel.Children.Add(new FxNumericStepper { Variant = FxNumericStepperVariant.Compact, Width = 180, Minimum = 0, Maximum = 10, Step = 1, DecimalPlaces = 0, Value = 6 });
        // AcceptsReturn and Wrap let the embedded newline and long text show as separate lines.
        // The fixed 72 height leaves room for that second line.
        panel.Children.Add(new FxTextBox { Width = 280, Height = 72, Text = "FxTextBox / 多行输入\n支持主题、字体与布局联动。", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new FxMaskedTextBox { Width = 280, Mask = "0000-00-00", Text = "2026-04-27" });
        panel.Children.Add(new FxNumericUpDown { Width = 280, Value = 12.5m, Increment = 0.5m, Minimum = 0, Maximum = 100, FormatString = "0.0" });
        return panel;
    }

    private Control BuildDisplayPreview()
    {
        var panel = new FxStackPanel { Spacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm) };
        // The card's surface and border brushes come from GetThemeBrush with the null-forgiving
        // operator, so the code expects both theme keys to resolve.
        panel.Children.Add(new FxCard
        {
            Width = 360,
            Padding = new Thickness(14),
            Background = GetThemeBrush("SurfaceBrush")!,
            BorderBrush = GetThemeBrush("BorderBrush")!,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = new FxStackPanel
            {
                Spacing = 6,
                Children =
                {
                    CreateThemedTextBlock("FxCard / 信息卡片", "TextPrimaryBrush", FontKeys.Normal, FontWeight.SemiBold),
                    CreateThemedTextBlock("用于展示基础内容容器。", "TextSecondaryBrush", FontKeys.Small, null)
                }
            }
        });
        // The button is created first because the popover uses it as PlacementTarget. The click
        // handler then flips IsOpen on each click, so a second click closes an open popover.
        var button = new FxButton { Content = "打开 FxPopover", HorizontalAlignment = HorizontalAlignment.Left };
        var popover = new FxPopover { PlacementTarget = button, HeaderText = "FxPopover", PopoverContent = CreateThemedTextBlock("弹层内容", "TextPrimaryBrush", FontKeys.Normal, null) };
        button.Click += (_, _) => popover.IsOpen = !popover.IsOpen;
        panel.Children.Add(button);
        // The popover is added to the panel as a sibling after its target button, not nested
        // inside it.
        panel.Children.Add(popover);
        return panel;
    }

    private IReadOnlyList<BasicComponentVariantOption> CreateDisplayVariantOptions()
    {
        // Returns three options: a plain card, a clickable card and an open popover. Only the
        // clickable card passes a method group and the extra "FxCard" and "可点击" arguments; the
        // other two build their controls inline.
        return
        [
            CreateFxVariantOption("FxCard", "avalonia.display.card", disabled =>
            {
                var card = new FxCard
                {
                    Width = 280,
                    Child = new FxStackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            CreateThemedTextBlock("信息卡片", "TextPrimaryBrush", FontKeys.Normal, FontWeight.SemiBold),
                            CreateThemedTextBlock("用于展示基础内容。", "TextSecondaryBrush", FontKeys.Small, null)
                        }
                    }
                };

                return ApplyPreviewState(card, "avalonia.display.card", disabled);
            }),
            CreateFxVariantOption("FxCard / 可点击", "avalonia.display.card", CreateClickableFxCardPreview, "FxCard", "可点击"),
            CreateFxVariantOption("FxPopover", "avalonia.popup.popover", disabled =>
            {
                // IsOpen is set in the initializer, so this variant shows the popover open as soon
                // as it is displayed, with no target button.
                var popover = new FxPopover
                {
                    HeaderText = "FxPopover",
                    PopoverContent = CreateThemedTextBlock("弹层内容", "TextPrimaryBrush", FontKeys.Normal, null),
                    IsOpen = true
                };

                return ApplyPreviewState(popover, "avalonia.popup.popover", disabled);
            })
        ];
    }

    private Control BuildPickerPreview()
    {
        // One date value feeds every date control in this panel so they all show the same day. The
        // calendar also gets it as DisplayDate, so it opens on that date's month.
        var selectedDate = new DateTime(2026, 4, 20);
        var panel = new FxStackPanel { Spacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm) };
        panel.Children.Add(new FxComboBox { Width = 280, ItemsSource = new[] { "选项 A", "选项 B", "选项 C" }, SelectedIndex = 1 });
        panel.Children.Add(new FxCalendarDatePicker { Width = 220, SelectedDate = selectedDate });
        panel.Children.Add(new FxDatePicker { Width = 220, SelectedDate = selectedDate });
        panel.Children.Add(new FxTimePicker { Width = 140, SelectedTime = new TimeSpan(14, 30, 0) });
        panel.Children.Add(new FxCalendar { Width = 320, DisplayDate = selectedDate, SelectedDate = selectedDate });
        return panel;
    }

    private IReadOnlyList<BasicComponentVariantOption> CreatePickerVariantOptions()
    {
        // Six combo box options pair each variant enum value with its own matching key, passing
        // both to CreateComboBoxVariantPreview. The popup option instead calls
        // CreateComboBoxDropDownPreview with openDropDown set to true and passes the extra false
        // and "通用" arguments.
        return
        [
            CreateFxVariantOption("FxComboBox / 主要(中)", "avalonia.datetime.comboBox.primary.medium", disabled => CreateComboBoxVariantPreview(FxComboBoxVariant.PrimaryMedium, "avalonia.datetime.comboBox.primary.medium", disabled), "FxComboBox", "主要(中)"),
            CreateFxVariantOption("FxComboBox / 主要(大)", "avalonia.datetime.comboBox.primary.large", disabled => CreateComboBoxVariantPreview(FxComboBoxVariant.PrimaryLarge, "avalonia.datetime.comboBox.primary.large", disabled), "FxComboBox", "主要(大)"),
            CreateFxVariantOption("FxComboBox / 次要(中)", "avalonia.datetime.comboBox.secondary.medium", disabled => CreateComboBoxVariantPreview(FxComboBoxVariant.SecondaryMedium, "avalonia.datetime.comboBox.secondary.medium", disabled), "FxComboBox", "次要(中)"),
            CreateFxVariantOption("FxComboBox / 次要(大)", "avalonia.datetime.comboBox.secondary.large", disabled => CreateComboBoxVariantPreview(FxComboBoxVariant.SecondaryLarge, "avalonia.datetime.comboBox.secondary.large", disabled), "FxComboBox", "次要(大)"),
            CreateFxVariantOption("FxComboBox / 文本(中)", "avalonia.datetime.comboBox.text.medium", disabled => CreateComboBoxVariantPreview(FxComboBoxVariant.TextMedium, "avalonia.datetime.comboBox.text.medium", disabled), "FxComboBox", "文本(中)"),
            CreateFxVariantOption("FxComboBox / 文本(大)", "avalonia.datetime.comboBox.text.large", disabled => CreateComboBoxVariantPreview(FxComboBoxVariant.TextLarge, "avalonia.datetime.comboBox.text.large", disabled), "FxComboBox", "文本(大)"),
            CreateFxVariantOption("FxComboBox / 弹层主体", "avalonia.datetime.comboBox.popup", disabled => CreateComboBoxDropDownPreview(disabled, true), "FxComboBox", "弹层主体", false, "通用"),
            CreateFxVariantOption("FxCalendarDatePicker", "avalonia.datetime.date", disabled =>
            {
                // The date, date field and date picker options all use the
                // "avalonia.datetime.date" key with the same sample date. They differ only in the
                // control type and width.
                var picker = new FxCalendarDatePicker { Width = 220, SelectedDate = new DateTime(2026, 4, 28) };
                return ApplyPreviewState(picker, "avalonia.datetime.date", disabled);
            }, "FxCalendarDatePicker", "默认"),
            CreateFxVariantOption("FxDateField / 日期控件", "avalonia.datetime.date", disabled =>
            {
                var field = new FxDateField { SelectedDate = new DateTime(2026, 4, 28) };
                return ApplyPreviewState(field, "avalonia.datetime.date", disabled);
            }, "FxDateField", "日期选择控件"),
            CreateFxVariantOption("FxDatePicker", "avalonia.datetime.date", disabled =>
            {
                var picker = new FxDatePicker { Width = 220, SelectedDate = new DateTime(2026, 4, 28) };
                return ApplyPreviewState(picker, "avalonia.datetime.date", disabled);
            }),
            CreateFxVariantOption("FxTimePicker", "avalonia.datetime.time", disabled =>
            {
                var picker = new FxTimePicker { Width = 160, SelectedTime = new TimeSpan(14, 30, 0) };
                return ApplyPreviewState(picker, "avalonia.datetime.time", disabled);
            })
        ];
    }

    private Control BuildNavigationPreview()
    {
        var panel = new FxStackPanel { Spacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm) };
        // Only the first two breadcrumb items carry icons, and the third item is text only.
        var breadcrumb = new FxBreadcrumb { CurrentIndex = 2 };
        breadcrumb.Items.Add(new FxBreadcrumbItem { Text = "交易", IconKey = FigmaIconKeys.CommonAccount24 });
        breadcrumb.Items.Add(new FxBreadcrumbItem { Text = "下单中心", IconKey = FigmaIconKeys.CommonGridTrade24 });
        breadcrumb.Items.Add(new FxBreadcrumbItem { Text = "委托确认" });
        panel.Children.Add(breadcrumb);
        var tabControl = new FxTabControl { Width = 320 };
        // Each tab wraps its text in a bordered block with 12 padding, so the two tab contents are
        // built the same way.
        tabControl.Items.Add(new FxTabItem { Header = "Tab 1", Content = new FxBorder { Padding = new Thickness(12), Child = new FxTextBlock { Text = "FxTabControl / 内容一" } } });
        tabControl.Items.Add(new FxTabItem { Header = "Tab 2", Content = new FxBorder { Padding = new Thickness(12), Child = new FxTextBlock { Text = "FxTabControl / 内容二" } } });
        panel.Children.Add(tabControl);
        // The pagination sample uses the same 24 pages, current page 6 and window 5 as the
        // pagination variant option further down, so both previews match.
        panel.Children.Add(new FxPagination { PageCount = 24, CurrentPage = 6, WindowSize = 5 });
        panel.Children.Add(BuildNativeNavigationPreview());
        return panel;
    }

    /// <summary>
    /// Builds one combo box variant with three preview items and the first item selected. The icon,
    /// fill color and display member path come from the panel's current selection fields, so
    /// rebuilding the preview reflects any later selection.
    /// </summary>
    private Control CreateComboBoxVariantPreview(FxComboBoxVariant variant, string componentKey, bool disabled)
    {
        var control = new FxComboBox
        {
            Variant = variant,
            LeadingIconKey = _selectedComboBoxIconKey,
            IconFillColorKey = _selectedComboBoxIconFillColorKey,
            DisplayMemberPath = _selectedComboBoxDisplayMemberPath,
            ItemsSource = CreateComboBoxPreviewItems(3),
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        return ApplyPreviewState(control, componentKey, disabled);
    }

    /// <summary>
    /// Always uses the PrimaryMedium variant with four items and the second one selected. MinWidth
    /// 200 keeps the box from shrinking below that width when the drop-down is shown open.
    /// </summary>
    private Control CreateComboBoxDropDownPreview(bool disabled, bool openDropDown = false)
    {
        var control = new FxComboBox
        {
            Variant = FxComboBoxVariant.PrimaryMedium,
            LeadingIconKey = _selectedComboBoxIconKey,
            IconFillColorKey = _selectedComboBoxIconFillColorKey,
            DisplayMemberPath = _selectedComboBoxDisplayMemberPath,
            ItemsSource = CreateComboBoxPreviewItems(4),
            SelectedIndex = 1,
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 200
        };

        // Opening waits for AttachedToVisualTree, so IsDropDownOpen is only set once the combo box
        // is part of a visual tree. The handler is never removed, so every later attach opens the
        // drop-down again.
        if (openDropDown)
        {
            // The lambda is static and reaches the combo box through sender instead of capturing
            // control, so it keeps no closure over the local.
            control.AttachedToVisualTree += static (sender, _) =>
            {
                if (sender is FxComboBox comboBox)
                {
                    comboBox.IsDropDownOpen = true;
                }
            };
        }

        // The key is fixed to the primary medium combo box key, matching the fixed PrimaryMedium
        // variant above.
        return ApplyPreviewState(control, "avalonia.datetime.comboBox.primary.medium", disabled);
    }

    private IReadOnlyList<BasicComponentVariantOption> CreateNavigationVariantOptions()
    {
        return
        [
            CreateFxVariantOption("FxBreadcrumb", "avalonia.navigation.breadcrumb", disabled => ApplyPreviewState(CreateBreadcrumbPreview(), "avalonia.navigation.breadcrumb", disabled)),
            CreateFxVariantOption("FxTabControl", "avalonia.navigation.tabs", disabled => CreateTabControlVariantPreview(FxTabControlVariant.Default, "avalonia.navigation.tabs", disabled), "FxTabControl", "默认"),
            CreateFxVariantOption("FxOverflowTabBar", "avalonia.navigation.overflowTabBar", disabled => CreateOverflowTabBarPreview(disabled), "FxOverflowTabBar", "默认"),
            CreateFxVariantOption("FxPagination", "avalonia.navigation.pagination", disabled =>
            {
                var pagination = new FxPagination { PageCount = 24, CurrentPage = 6, WindowSize = 5 };
                return ApplyPreviewState(pagination, "avalonia.navigation.pagination", disabled);
            }),
            CreateFxVariantOption("FxMenu", "avalonia.navigation.menu", disabled =>
            {
                // The menu gets two top-level items with headers only and no sub-items.
                var menu = new FxMenu();
                menu.Items.Add(new FxMenuItem { Header = "文件" });
                menu.Items.Add(new FxMenuItem { Header = "视图" });
                return ApplyPreviewState(menu, "avalonia.navigation.menu", disabled);
            }),
            CreateFxVariantOption("FxCommandBar", "avalonia.navigation.commandBar", disabled =>
            {
                // The command bar shows a text block as its content, then a button, a separator
                // and a toggle button that starts checked. All of them are added to
                // PrimaryCommands in that order.
                var bar = new FxCommandBar { Width = 320, Content = CreateThemedTextBlock("FxCommandBar", "TextPrimaryBrush", FontKeys.Normal, null) };
                bar.PrimaryCommands.Add(new FxCommandBarButton { Content = "刷新" });
                bar.PrimaryCommands.Add(new FxCommandBarSeparator());
                bar.PrimaryCommands.Add(new FxCommandBarToggleButton { Content = "锁定", IsChecked = true });
                return ApplyPreviewState(bar, "avalonia.navigation.commandBar", disabled);
            })
        ];
    }
}
