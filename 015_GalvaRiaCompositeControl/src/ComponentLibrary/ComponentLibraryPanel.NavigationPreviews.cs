/*
 * Builds the demo controls that the component library panel shows for navigation, tabs,
 * breadcrumbs, range, media and layout samples, each filled with fixed sample data. Some builders
 * read panel fields holding the options currently chosen for a component, and several pass the
 * finished control to ApplyPreviewState along with a component key and a disabled flag. The text
 * and card helpers assign brushes from GetThemeBrush directly, while the theme scope samples bind
 * brushes and fonts through DynamicResourceExtension so they follow resource changes. The range
 * and media lists wrap their builders in CreateFxVariantOption as lambdas that take the disabled
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Threading;
using GalvaRia.Model.Models;
using GalvaRia.UI;
using AvaloniaColor = Avalonia.Media.Color;
using AvaloniaVerticalAlignment = Avalonia.Layout.VerticalAlignment;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Stacks four samples vertically: an expander that starts open, a menu bar with two top-level
    /// menus, a button that carries both a tooltip and a context menu, and a command bar.
    /// </summary>
    private Control BuildNativeNavigationPreview()
    {
        // The gap is evaluated from the GapSm metric expression and assigned as a plain number,
        // unlike the SetSpacingMetric calls used by other builders here.
        var layout = new FxStackPanel { Spacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm) };

        layout.Children.Add(new FxExpander
        {
            Width = 320,
            Header = "FxExpander / 展开项",
            IsExpanded = true,
            Content = new FxTextBlock
            {
                Text = "FxExpander / 展开内容会实时跟随当前主题资源。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            }
        });

        layout.Children.Add(new FxMenu
        {
            Items =
            {
                new FxMenuItem
                {
                    Header = "FxMenuItem / 文件",
                    Items =
                    {
                        new FxMenuItem { Header = "打开" },
                        new FxMenuItem { Header = "保存" }
                    }
                },
                new FxMenuItem
                {
                    Header = "视图",
                    Items =
                    {
                        new FxMenuItem { Header = "刷新" }
                    }
                }
            }
        });

        var contextMenuButton = new FxButton
        {
            Content = "FxContextMenu / FxToolTip",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The tooltip is attached through the ToolTip.SetTip attached property, so it shows on
        // hover, and the context menu below opens on right-click of the same button.
        ToolTip.SetTip(contextMenuButton, new FxToolTip
        {
            Content = "FxToolTip / 悬停提示"
        });
        contextMenuButton.ContextMenu = new FxContextMenu
        {
            Items =
            {
                new FxMenuItem { Header = "菜单项 A" },
                new FxMenuItem { Header = "菜单项 B" }
            }
        };
        layout.Children.Add(contextMenuButton);

        // The separator splits the plain command button from the toggle button, which starts
        // checked so both toggle states are not needed to see the checked style.
        layout.Children.Add(new FxCommandBar
        {
            Width = 420,
            Content = CreateThemedTextBlock("FxCommandBar", "TextPrimaryBrush", FontKeys.Normal),
            PrimaryCommands =
            {
                new FxCommandBarButton { Content = "刷新" },
                new FxCommandBarSeparator(),
                new FxCommandBarToggleButton { Content = "锁定", IsChecked = true }
            }
        });

        return layout;
    }

    /// <summary>
    /// Three fixed tabs with the first one selected; the overflow threshold comes from the panel
    /// field, so a changed field only shows once the preview is built again. The caller's
    /// componentKey and disabled flag are forwarded unchanged to ApplyPreviewState.
    /// </summary>
    private FxTabControl CreateTabControlVariantPreview(FxTabControlVariant variant, string componentKey, bool disabled)
    {
        var control = new FxTabControl
        {
            Variant = variant,
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            OverflowThreshold = _selectedTabOverflowThreshold,
            Items =
            {
                new FxTabItem { Header = "Tab 1", Content = new FxTextBlock { Text = "内容一" } },
                new FxTabItem { Header = "Tab 2", Content = new FxTextBlock { Text = "内容二" } },
                new FxTabItem { Header = "Tab 3", Content = new FxTextBlock { Text = "内容三" } }
            }
        };

        return ApplyPreviewState(control, componentKey, disabled);
    }

    /// <summary>
    /// Six items in a fixed 136-wide bar, with display path, overflow text, selected-text mode and
    /// icon key all taken from the panel's current selections.
    /// </summary>
    private FxOverflowTabBar CreateOverflowTabBarPreview(bool disabled)
    {
        var control = new FxOverflowTabBar
        {
            ItemsSource = CreateOverflowTabPreviewItems(),
            Width = 136,
            DisplayMemberPath = _selectedOverflowTabBarDisplayMemberPath,
            SelectedIndex = 4,
            OverflowText = _selectedOverflowTabBarOverflowText,
            UseSelectedOverflowText = _selectedOverflowTabBarUsesSelectedText,
            OverflowIconKey = _selectedOverflowTabBarIconKey,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        return ApplyPreviewState(control, "avalonia.navigation.overflowTabBar", disabled);
    }

    /// <summary>
    /// Returns a prefix of the four fixed contract options when they are enough, otherwise
    /// generated options; zero or a negative count yields an empty array, because Take returns
    /// nothing for those counts.
    /// </summary>
    private static BasicComboBoxOption[] CreateComboBoxPreviewItems(int itemCount)
    {
        BasicComboBoxOption[] source =
        [
            new BasicComboBoxOption("主力合约", "IF2506", "股指期货"),
            new BasicComboBoxOption("次主力合约", "IF2509", "股指期货"),
            new BasicComboBoxOption("观察合约", "IH2506", "股指期货"),
            new BasicComboBoxOption("商品合约", "AU2506", "贵金属")
        ];

        if (itemCount <= source.Length)
        {
            return source.Take(itemCount).ToArray();
        }

        // Above four, all items are generated rather than appended to the fixed ones, e.g.
        // itemCount 6 gives "选项1".."选项6" with codes OPT01..OPT06; the 00 format pads to two
        // digits, so 10 gives OPT10 and 100 gives OPT100.
        return Enumerable.Range(1, itemCount)
            .Select(index => new BasicComboBoxOption($"选项{index}", $"OPT{index:00}", $"演示选项 {index}"))
            .ToArray();
    }

    /// <summary>
    /// The TAB0..TAB5 keys follow list positions, so a SelectedIndex on this list lines up with the
    /// key of the same number.
    /// </summary>
    private static BasicOverflowTabOption[] CreateOverflowTabPreviewItems()
    {
        return
        [
            new BasicOverflowTabOption("全部主力", "主力", "TAB0"),
            new BasicOverflowTabOption("成交量", "成交", "TAB1"),
            new BasicOverflowTabOption("持仓量", "持仓", "TAB2"),
            new BasicOverflowTabOption("涨幅榜", "涨幅", "TAB3"),
            new BasicOverflowTabOption("跌幅榜", "跌幅", "TAB4"),
            new BasicOverflowTabOption("自选", "自选", "TAB5")
        ];
    }

    private FxBreadcrumb CreateBreadcrumbPreview()
    {
        var control = new FxBreadcrumb
        {
            CurrentIndex = Math.Clamp(_selectedBreadcrumbCurrentIndex, 0, 2),
            SeparatorIconKey = _selectedBreadcrumbSeparatorIconKey
        };
        control.Items.Add(new FxBreadcrumbItem { Text = "交易", IconKey = FigmaIconKeys.CommonAccount24 });
        control.Items.Add(new FxBreadcrumbItem { Text = "下单中心", IconKey = FigmaIconKeys.CommonGridTrade24 });
        // The last crumb has no IconKey, so it shows text only.
        control.Items.Add(new FxBreadcrumbItem { Text = "委托确认" });

        return control;
    }

    private Border CreateBasicPreviewCard(string title, Control content)
    {
        // The card comes from CreatePreviewCard, and its horizontal alignment is then overridden
        // to Stretch so it fills the available width.
        var card = CreatePreviewCard(title, content);
        card.HorizontalAlignment = HorizontalAlignment.Stretch;
        return card;
    }

    /// <summary>
    /// A bordered header card with the title in the bigger semibold primary style above a wrapping
    /// description in the secondary brush, separated by the GapXs metric.
    /// </summary>
    private Control CreateBasicSectionHeader(string title, string description)
    {
        var content = new FxStackPanel
        {
            Children =
            {
                CreateThemedTextBlock(title, "TextPrimaryBrush", FontKeys.Bigger, FontWeight.SemiBold),
                CreateThemedTextBlock(description, "TextSecondaryBrush", FontKeys.Normal, null, TextWrapping.Wrap)
            }
        };
        content.SetSpacingMetric(ComponentMetricKeys.GapXs);

        return new FxBorder()
        {
            Padding = new Thickness(16, 14),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Background = GetThemeBrush("SurfaceBrush"),
            BorderBrush = GetThemeBrush("BorderBrush"),
            Child = content
        };
    }

    private static TextBlock CreateThemedTextBlock(
        string text,
        string brushKey = "TextPrimaryBrush",
        string? fontKey = null,
        FontWeight? fontWeight = null,
        TextWrapping wrap = TextWrapping.NoWrap,
        double opacity = 1d)
    {
        // Foreground, wrapping and opacity are plain assignments; with the defaults the block
        // shows primary text, does not wrap and is fully opaque.
        var result = new FxTextBlock
        {
            Text = text,
            Foreground = GetThemeBrush(brushKey),
            TextWrapping = wrap,
            Opacity = opacity
        };
        // Font size and family follow resource keys. GetThemeBrush supplies the foreground, and
        // Opacity is set directly.
        // Without a key the normal body size is used.
        result.BindFontSize(fontKey ?? FontKeys.Normal);

        // Font family is bound to a dynamic resource, so it changes when that resource changes
        // instead of being fixed at creation.
        result.Bind(
            Avalonia.Controls.TextBlock.FontFamilyProperty,
            new DynamicResourceExtension(FontKeys.Family));

        // The weight is only set when one is passed, so a null keeps the control's default weight.
        if (fontWeight.HasValue)
        {
            result.FontWeight = fontWeight.Value;
        }

        return result;
    }

    private Control CreateLabeledPreviewItem(Control control, string label)
    {
        // Centers the previewed control vertically so it lines up with the label placed 8 to its
        // right.
        control.VerticalAlignment = AvaloniaVerticalAlignment.Center;
        return new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = AvaloniaVerticalAlignment.Center,
            Children =
            {
                control,
                CreateThemedTextBlock(label, "TextPrimaryBrush", FontKeys.Normal)
            }
        };
    }

    private Border CreateCarouselPage(string text, string color)
    {
        return new FxBorder
        {
            Padding = new Thickness(12),
            Background = new SolidColorBrush(AvaloniaColor.Parse(color)),
            CornerRadius = new CornerRadius(8),
            Child = new FxTextBlock
            {
                Text = text,
                Foreground = Brushes.White,
                FontWeight = FontWeight.SemiBold
            }
        };
    }

    /// <summary>
    /// Places eight samples side by side, each pairing a theme id with its label so the same sample
    /// can be compared across themes.
    /// </summary>
    private Control CreateThemeVariantScopePreview()
    {
        var panel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                CreateThemeScopeSample("ThemeDark", "经典黑"),
                CreateThemeScopeSample("ThemeLight", "简洁白"),
                CreateThemeScopeSample("ThemeSkyBlue", "晴空蓝"),
                CreateThemeScopeSample("ThemeClassic", "赤焰黑"),
                CreateThemeScopeSample("ThemeFresh", "清爽青"),
                CreateThemeScopeSample("ThemeBlueBlack", "深邃蓝"),
                CreateThemeScopeSample("ThemeTradingGreen", "活力绿"),
                CreateThemeScopeSample("ThemeNeutralGray", "石墨灰")
            }
        };

        panel.SetSpacingMetric(ComponentMetricKeys.GapSm);
        return panel;
    }

    private static Control CreateThemeScopeSample(string themeId, string label)
    {
        var sampleText = new FxTextBlock
        {
            Text = label,
            FontWeight = FontWeight.SemiBold
        };
        // Foreground, font and both border brushes are bound through DynamicResourceExtension
        // rather than resolved once, so each sample can pick up whatever resources the enclosing
        // FxThemeVariantScope provides for its ThemeId.
        sampleText.Bind(
            Avalonia.Controls.TextBlock.ForegroundProperty,
            new DynamicResourceExtension("TextPrimaryBrush"));
        sampleText.BindFontSize(FontKeys.Small);
        sampleText.Bind(
            Avalonia.Controls.TextBlock.FontFamilyProperty,
            new DynamicResourceExtension(FontKeys.Family));

        var sampleBorder = new FxBorder
        {
            Child = sampleText
        };
        // Padding takes the large metric on left and right and the medium metric on top and
        // bottom, in left, top, right, bottom order.
        sampleBorder.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd);
        sampleBorder.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        sampleBorder.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        sampleBorder.Bind(
            Border.BackgroundProperty,
            new DynamicResourceExtension("SurfaceBrush"));
        sampleBorder.Bind(
            Border.BorderBrushProperty,
            new DynamicResourceExtension("BorderBrush"));

        return new FxThemeVariantScope
        {
            ThemeId = themeId,
            Child = sampleBorder
        };
    }

    private Border CreateLayoutBadge(string text)
    {
        return new FxBorder
        {
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(10, 8),
            Background = GetThemeBrush("SurfaceBrush"),
            BorderBrush = GetThemeBrush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = new FxTextBlock { Text = text, Foreground = GetThemeBrush("TextPrimaryBrush") }
        };
    }

    private Border CreateDockItem(string text, Dock dock, double width)
    {
        var item = new FxBorder
        {
            Padding = new Thickness(10),
            Background = GetThemeBrush("SurfaceBrush"),
            BorderBrush = GetThemeBrush("BorderBrush"),
            BorderThickness = new Thickness(1),
            Child = new FxTextBlock { Text = "Dock " + text, Foreground = GetThemeBrush("TextPrimaryBrush") }
        };

        // Passing double.NaN leaves Width unset so the item sizes itself; any other value fixes
        // the width.
        if (!double.IsNaN(width))
        {
            item.Width = width;
        }

        // The Dock attached property only takes effect when the item is placed in a DockPanel.
        DockPanel.SetDock(item, dock);
        return item;
    }

    private Border CreateCanvasItem(string text)
    {
        return new FxBorder
        {
            Width = 116,
            Height = 40,
            Padding = new Thickness(10, 8),
            Background = GetThemeBrush("SurfaceBrush"),
            BorderBrush = GetThemeBrush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = new FxTextBlock { Text = text, Foreground = GetThemeBrush("TextPrimaryBrush") }
        };
    }

    private Border CreateSplitPane(string text)
    {
        return new FxBorder
        {
            Padding = new Thickness(12),
            Background = GetThemeBrush("SurfaceBrush"),
            BorderBrush = GetThemeBrush("BorderBrush"),
            BorderThickness = new Thickness(1),
            Child = new FxTextBlock
            {
                Text = text,
                Foreground = GetThemeBrush("TextPrimaryBrush")
            }
        };
    }

    /// <summary>
    /// The slider, progress bar and spinner builders pass their own component key to
    /// ApplyPreviewState, each key matching the one given to CreateFxVariantOption.
    /// </summary>
    private IReadOnlyList<BasicComponentVariantOption> CreateRangeVariantOptions()
    {
        return
        [
            CreateFxVariantOption("FxSlider", "avalonia.range.slider", disabled =>
            {
                var control = new FxSlider
                {
                    Width = 280,
                    Minimum = 0,
                    Maximum = 100,
                    Value = 64
                };
                return ApplyPreviewState(control, "avalonia.range.slider", disabled);
            }),
            CreateFxVariantOption("FxProgressBar", "avalonia.range.progressBar", disabled =>
            {
                var control = new FxProgressBar
                {
                    Width = 280,
                    Minimum = 0,
                    Maximum = 100,
                    Value = 64
                };
                return ApplyPreviewState(control, "avalonia.range.progressBar", disabled);
            }),
            CreateFxVariantOption("FxSpinner", "avalonia.range.spinner", disabled =>
            {
                var control = new FxSpinner
                {
                    Width = 36,
                    Height = 36
                };
                return ApplyPreviewState(control, "avalonia.range.spinner", disabled);
            }),
            CreateFxVariantOption("FxDoubleThumbSlider", "avalonia.range.doubleThumbSlider", disabled =>
            {
                // Unlike the other range samples, this one does not go through ApplyPreviewState;
                // the disabled flag only clears IsEnabled.
                var control = new FxDoubleThumbSlider
                {
                    Width = 300,
                    Minimum = 0.1,
                    Maximum = 1.0,
                    MinValue = 0.1,
                    MaxValue = 1.10,
                    LabelStringFormat = "P1",
                    RightOverLimitUseInfinity = true,
                    IsEnabled = !disabled
                };
                return control;
            })
        ];
    }

    private IReadOnlyList<BasicComponentVariantOption> CreateMediaVariantOptions()
    {
        return
        [
            CreateFxVariantOption("GalvaRiaIcon / 图标", "avalonia.media.icon", disabled => CreateGalvaRiaIconPreview(disabled, false), "GalvaRiaIcon", "图标", false, null),
            CreateFxVariantOption("GalvaRiaIcon / 图标带边框", "avalonia.media.icon.bordered", disabled => CreateBorderedGalvaRiaIconPreview(disabled ? IconPreviewState.Disabled : IconPreviewState.Normal), "GalvaRiaIcon", "图标带边框", false, null)
        ];
    }

}
