/*
 * Builds the sample controls shown on the component library's common-components tab, plus a
 * colour-swatch preview for direct token groups. CreateCommonVariantOptions pairs each variant
 * with a token key and a builder that takes a disabled flag. BuildCommonPreview hands that list to
 * BuildComponentVariantDesigner, which owns the tree, preview and property editing for the tab.
 * Each builder makes a fixed, self-contained sample and finishes by passing it and the same token
 * key to ApplyPreviewState, which applies the disabled state. BuildBusinessPreviewWithRefresh is
 * separate: it returns a swatch list together with a callback that recolours the existing brushes
 * in place, so token edits show up without rebuilding the controls.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Returns the preview and a refresh action that share one list of brushes. Callers keep the
    /// Control in the visual tree and call RefreshPreview after token values change. Only brush
    /// colours are updated; token descriptions and the number of bars are fixed when the preview is
    /// built.
    /// </summary>
    private (Control PreviewContent, Action RefreshPreview) BuildBusinessPreviewWithRefresh(ComponentLibraryDirectTokenGroupDefinition group)
    {
        // Holds one 36-pixel bar per token, stacked in the same order as group.Tokens.
        var panel = new FxStackPanel
        {
            Spacing = 8
        };
        // Keeps a reference to each bar's brush at the same index as its token, so the refresh
        // action can find the brush for Tokens[i] by position alone.
        List<SolidColorBrush> brushes = [];
        // An empty token group yields an empty panel, and its refresh action then does nothing.
        foreach (var token in group.Tokens)
        {
            // Reads the token's current value rather than its declared default, so the first
            // render already matches the active theme.
            var liveValue = ResolveCurrentTokenValue(token);
            // Any value that TryNormalizeColor rejects, such as a non-colour token, is shown as
            // Transparent instead of throwing; only the normalized string is parsed.
            var brush = new SolidColorBrush(TryNormalizeColor(liveValue, out var normalizedColor)
                ? Color.Parse(normalizedColor)
                : Colors.Transparent);
            brushes.Add(brush);

            // The thin theme border and the description text keep a bar visible and labelled even
            // when its brush is transparent.
            panel.Children.Add(new FxBorder
            {
                Height = 36,
                CornerRadius = new CornerRadius(
                    ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm)),
                Background = brush,
                BorderBrush = GetThemeBrush("BorderBrush"),
                BorderThickness = new Thickness(1),
                Child = new FxTextBlock
                {
                    Text = token.Description,
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                    Foreground = GetThemeBrush("TextPrimaryBrush")
                }
            });
        }

        // The closure captures brushes and group, so every call re-resolves the same tokens in the
        // original order.
        return (panel, () =>
        {
            // Bounded by the brushes captured at build time, so tokens added to the group
            // afterwards get no bar.
            for (var index = 0; index < brushes.Count; index++)
            {
                var currentValue = ResolveCurrentTokenValue(group.Tokens[index]);
                // Mutating Color on the existing SolidColorBrush repaints the bound FxBorder;
                // assigning a new brush would leave the displayed bar unchanged.
                brushes[index].Color = TryNormalizeColor(currentValue, out var normalizedColor)
                    ? Color.Parse(normalizedColor)
                    : Colors.Transparent;
            }
        });
    }

    /// <summary>
    /// Stacks a section header above a single preview card that hosts the variant designer for the
    /// common-components tab.
    /// </summary>
    private Control BuildCommonPreview()
    {
        var root = new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch
        };
        // The header text says that common components reuse the basic components' tree, preview
        // and property-editing rules, with controls as parent nodes and variants as child nodes.
        root.Children.Add(CreateBasicSectionHeader(
            "通用组件",
            "通用组件复用基础组件的树、预览和属性编辑规则；父节点为控件，子节点为变体。"));
        // CommonComponentsTabKey identifies this tab to the shared designer, and the options
        // supply its variant entries.
        root.Children.Add(CreateBasicPreviewCard(
            "通用组件",
            BuildComponentVariantDesigner(
                CommonComponentsTabKey,
                "通用组件",
                CreateCommonVariantOptions())));
        return root;
    }

    /// <summary>
    /// Each option pairs a display label, a token key, a preview builder that takes the disabled
    /// flag, a component name and a variant name.
    /// </summary>
    private IReadOnlyList<BasicComponentVariantOption> CreateCommonVariantOptions()
    {
        // Several entries share a token key; for example, all three FxCard variants use
        // avalonia.display.card. The last two arguments, component name and variant name, are what
        // tell them apart. Lambdas adapt builders that need extra arguments, such as a chip colour
        // key, toast kind or popover tone, to the single disabled-flag signature.
        return
        [
            CreateFxVariantOption(
                "FxCard / 信息卡片",
                "avalonia.display.card",
                BuildCommonInfoCardPreview,
                "FxCard",
                "信息卡片"),
            CreateFxVariantOption(
                "FxCard / 指标卡片",
                "avalonia.display.card",
                BuildCommonMetricCardPreview,
                "FxCard",
                "指标卡片"),
            CreateFxVariantOption(
                "FxCard / 可点击卡片",
                "avalonia.display.card",
                BuildCommonClickableCardPreview,
                "FxCard",
                "可点击卡片"),
            CreateFxVariantOption(
                "GalvaRiaStatusChip / 上涨",
                "avalonia.selection.tag",
                disabled => BuildCommonStatusChipPreview("上涨", "Brush.DataRise", disabled),
                "GalvaRiaStatusChip",
                "上涨"),
            CreateFxVariantOption(
                "GalvaRiaStatusChip / 下跌",
                "avalonia.selection.tag",
                disabled => BuildCommonStatusChipPreview("下跌", "Brush.DataFall", disabled),
                "GalvaRiaStatusChip",
                "下跌"),
            CreateFxVariantOption(
                "GalvaRiaStatusChip / 普通",
                "avalonia.selection.tag",
                disabled => BuildCommonStatusChipPreview("普通状态", "Color.BrandPrimary", disabled),
                "GalvaRiaStatusChip",
                "普通"),
            CreateFxVariantOption(
                "FxBorder / 信息块",
                "avalonia.layout.border",
                BuildCommonBorderPreview,
                "FxBorder",
                "信息块"),
            CreateFxVariantOption(
                "FxStackPanel / 模块间距",
                "avalonia.layout.stackPanel",
                BuildCommonStackLayoutPreview,
                "FxStackPanel",
                "模块间距"),
            CreateFxVariantOption(
                "FxGrid / 双列布局",
                "avalonia.layout.grid",
                BuildCommonGridLayoutPreview,
                "FxGrid",
                "双列布局"),
            CreateFxVariantOption(
                "GalvaRiaToast / 信息",
                "avalonia.popup.toolTip",
                disabled => BuildCommonToastPreview(GalvaRiaToastKind.Info, "普通信息 / GalvaRiaToast", disabled),
                "GalvaRiaToast",
                "信息"),
            CreateFxVariantOption(
                "GalvaRiaToast / 成功",
                "avalonia.popup.toolTip",
                disabled => BuildCommonToastPreview(GalvaRiaToastKind.Success, "成功提示 / GalvaRiaToast", disabled),
                "GalvaRiaToast",
                "成功"),
            CreateFxVariantOption(
                "GalvaRiaToast / 警告",
                "avalonia.popup.toolTip",
                disabled => BuildCommonToastPreview(GalvaRiaToastKind.Warning, "风险警告 / GalvaRiaToast", disabled),
                "GalvaRiaToast",
                "警告"),
            CreateFxVariantOption(
                "GalvaRiaToast / 错误",
                "avalonia.popup.toolTip",
                disabled => BuildCommonToastPreview(GalvaRiaToastKind.Error, "错误提示 / GalvaRiaToast", disabled),
                "GalvaRiaToast",
                "错误"),
            CreateFxVariantOption(
                "GalvaRiaFloatingToastWindow / 全局浮动 Toast",
                "avalonia.popup.panel",
                BuildCommonFloatingToastWindowPreview,
                "GalvaRiaFloatingToastWindow",
                "全局浮动 Toast"),
            CreateFxVariantOption(
                "FxPopover / 信息浮层",
                "avalonia.popup.popover",
                disabled => BuildCommonPopoverPreview(GalvaRiaOverlayTone.Info, disabled),
                "FxPopover",
                "信息浮层"),
            CreateFxVariantOption(
                "FxPopover / 操作浮层",
                "avalonia.popup.popover",
                disabled => BuildCommonPopoverPreview(GalvaRiaOverlayTone.Neutral, disabled),
                "FxPopover",
                "操作浮层"),
            CreateFxVariantOption(
                "GalvaRiaDialogWindow / 标准弹窗",
                "avalonia.popup.panel",
                BuildCommonDialogPreview,
                "GalvaRiaDialogWindow",
                "标准弹窗"),
            CreateFxVariantOption(
                "FxModal / 标准确认",
                "avalonia.popup.panel",
                BuildCommonModalPreview,
                "FxModal",
                "标准确认"),
            CreateFxVariantOption(
                "FxModal / 危险确认",
                "avalonia.popup.panel",
                BuildCommonDangerModalPreview,
                "FxModal",
                "危险确认"),
            CreateFxVariantOption(
                "FxDrawer / 右侧抽屉",
                "avalonia.popup.panel",
                BuildCommonDrawerPreview,
                "FxDrawer",
                "右侧抽屉"),
            CreateFxVariantOption(
                "FxMenu / 顶部菜单",
                "avalonia.navigation.menu",
                BuildCommonTopMenuPreview,
                "FxMenu",
                "顶部菜单"),
            CreateFxVariantOption(
                "FxContextMenu / 右键菜单",
                "avalonia.navigation.menu",
                BuildCommonContextMenuPreview,
                "FxContextMenu",
                "右键菜单"),
            CreateFxVariantOption(
                "FxListBox / 基础列表",
                "avalonia.items.list",
                BuildCommonListPreview,
                "FxListBox",
                "基础列表"),
            CreateFxVariantOption(
                "FxDataGrid / 数据表格",
                "avalonia.items.dataGrid",
                BuildCommonDataGridPreview,
                "FxDataGrid",
                "数据表格")
        ];
    }

    /// <summary>
    /// Title plus wrapped description inside a card as wide as the shared preview surface.
    /// </summary>
    private Control BuildCommonInfoCardPreview(bool disabled)
    {
        var card = new FxCard
        {
            Width = ScenarioPreviewSurfaceWidth
        };
        var content = new FxStackPanel
        {
            Spacing = 6
        };
        // Each text is created against the card's token key, so its styling follows the same token
        // as the surrounding card.
        content.Children.Add(CreateCommonComponentText(
            "avalonia.display.card",
            "信息卡片",
            FxTextBlockVariant.Heading3,
            FontWeight.SemiBold));
        content.Children.Add(CreateCommonComponentText(
            "avalonia.display.card",
            "用于承载简短说明、状态摘要或二级信息。",
            FxTextBlockVariant.Description,
            textWrapping: TextWrapping.Wrap));
        card.Child = content;
        // The same key is passed to ApplyPreviewState, keeping the text and the container tied to
        // one token when the disabled state is applied.
        return ApplyPreviewState(card, "avalonia.display.card", disabled);
    }

    /// <summary>
    /// Label, large figure and change line, shown top to bottom; the values are fixed sample text.
    /// </summary>
    private Control BuildCommonMetricCardPreview(bool disabled)
    {
        var card = new FxCard
        {
            Width = ScenarioPreviewSurfaceWidth
        };
        var content = new FxStackPanel
        {
            Spacing = 6
        };
        content.Children.Add(CreateCommonComponentText(
            "avalonia.display.card",
            "可用资金",
            FxTextBlockVariant.Description));
        // Heading2 with SemiBold makes the figure the most prominent line, while the label and
        // change line stay at Description size.
        content.Children.Add(CreateCommonComponentText(
            "avalonia.display.card",
            "1,268,420.00",
            FxTextBlockVariant.Heading2,
            FontWeight.SemiBold));
        content.Children.Add(CreateCommonComponentText(
            "avalonia.display.card",
            "较昨日 +2.18%",
            FxTextBlockVariant.Description));
        card.Child = content;
        return ApplyPreviewState(card, "avalonia.display.card", disabled);
    }

    /// <summary>
    /// Used by three variants that differ only in label and accent colour key: Brush.DataRise,
    /// Brush.DataFall and Color.BrandPrimary.
    /// </summary>
    private Control BuildCommonStatusChipPreview(string text, string accentColorKey, bool disabled)
    {
        // Left alignment keeps the chip at its natural width instead of stretching across the
        // preview; hit testing is off, so the chip is display only.
        var preview = new GalvaRiaStatusChip
        {
            Text = text,
            AccentColorKey = accentColorKey,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
            IsHitTestVisible = false
        };
        return ApplyPreviewState(preview, "avalonia.selection.tag", disabled);
    }

    /// <summary>
    /// A bordered box with wrapped text; the box itself sets only width and content.
    /// </summary>
    private Control BuildCommonBorderPreview(bool disabled)
    {
        var border = new FxBorder
        {
            Width = ScenarioPreviewSurfaceWidth,
            Child = CreateCommonComponentText(
                "avalonia.layout.border",
                "边框容器会跟随背景、描边、圆角和间距 token。",
                FxTextBlockVariant.Description,
                textWrapping: TextWrapping.Wrap)
        };
        return ApplyPreviewState(border, "avalonia.layout.border", disabled);
    }

    /// <summary>
    /// No Spacing is set here, unlike the other stack panels in this file, so the gap between the
    /// three badges is whatever FxStackPanel provides on its own.
    /// </summary>
    private Control BuildCommonStackLayoutPreview(bool disabled)
    {
        var panel = new FxStackPanel
        {
            Width = ScenarioPreviewSurfaceWidth
        };
        panel.Children.Add(CreateCommonLayoutBadge("avalonia.layout.stackPanel", "模块 A"));
        panel.Children.Add(CreateCommonLayoutBadge("avalonia.layout.stackPanel", "模块 B"));
        panel.Children.Add(CreateCommonLayoutBadge("avalonia.layout.stackPanel", "模块 C"));
        return ApplyPreviewState(panel, "avalonia.layout.stackPanel", disabled);
    }

    /// <summary>
    /// Two equal star columns share the width left after the 8-pixel gap. If the surface width were
    /// 400, each column would be (400 − 8) / 2 = 196 pixels.
    /// </summary>
    private Control BuildCommonGridLayoutPreview(bool disabled)
    {
        var grid = new FxGrid
        {
            Width = ScenarioPreviewSurfaceWidth,
            ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions("*,*"),
            ColumnSpacing = 8
        };
        var left = CreateCommonLayoutBadge("avalonia.layout.grid", "左列");
        var right = CreateCommonLayoutBadge("avalonia.layout.grid", "右列");
        // Only the right badge needs an explicit column; the left badge stays in the default
        // column 0.
        global::Avalonia.Controls.Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return ApplyPreviewState(grid, "avalonia.layout.grid", disabled);
    }

    /// <summary>
    /// Shared by the four toast variants, which pass Info, Success, Warning or Error together with
    /// a matching label.
    /// </summary>
    private Control BuildCommonToastPreview(
        GalvaRiaToastKind kind,
        string text,
        bool disabled)
    {
        // Hit testing is off so the sample cannot be clicked or dismissed inside the library.
        var toast = new GalvaRiaToast
        {
            Width = ScenarioPreviewSurfaceWidth,
            Kind = kind,
            Text = text,
            IsHitTestVisible = false
        };

        return ApplyPreviewState(toast, "avalonia.popup.toolTip", disabled);
    }

    /// <summary>
    /// Draws the floating toast's content inline as a bordered card instead of opening a window.
    /// </summary>
    private Control BuildCommonFloatingToastWindowPreview(bool disabled)
    {
        // When disabled, the icon switches to the disabled icon brush instead of relying on
        // ApplyPreviewState alone.
        var icon = new GalvaRiaIcon(FigmaIconKeys.CommonChecked24)
        {
            SizePattern = IconSizePattern.Large,
            FillColorKey = disabled ? "Brush.IconDisable" : "Brush.StatusSuccess100",
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        };
        var textPanel = new FxStackPanel
        {
            Spacing = 4,
            Children =
            {
                CreateCommonComponentText(
                    "avalonia.popup.panel",
                    "委托已提交",
                    FxTextBlockVariant.Heading3,
                    FontWeight.SemiBold),
                CreateCommonComponentText(
                    "avalonia.popup.panel",
                    "继承 GalvaRiaFloatingToastWindow 后，只提供内容根节点和业务状态。",
                    FxTextBlockVariant.Description,
                    textWrapping: TextWrapping.Wrap)
            }
        };
        // Auto sizes the first column to the icon; the star column gives the remaining width to
        // the text so long descriptions wrap beside it.
        var grid = new FxGrid
        {
            ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions("Auto,*"),
            ColumnSpacing = 10,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch
        };
        // The icon has no column set, so it sits in column 0; the text panel is moved to column 1.
        grid.Children.Add(icon);
        global::Avalonia.Controls.Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        // Fixed at 340 pixels rather than the shared surface width, with hit testing turned off
        // when disabled.
        var content = new FxBorder
        {
            Width = 340,
            Padding = new Thickness(12, 10),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = grid,
            IsHitTestVisible = !disabled
        };
        // Background and border colours are set by theme key, so they follow the active theme
        // instead of being fixed brushes.
        BorderExtension.SetBackgroundKey(content, "Brush.SurfaceSecondary");
        BorderExtension.SetBorderBrushKey(content, "Brush.Border04");
        return ApplyPreviewState(content, "avalonia.popup.panel", disabled);
    }

    /// <summary>
    /// Called with Info or Neutral. Neutral gets the action header and no dismiss button; any other
    /// tone gets the info header with a dismiss button.
    /// </summary>
    private Control BuildCommonPopoverPreview(GalvaRiaOverlayTone tone, bool disabled)
    {
        var card = new GalvaRiaOverlayCard
        {
            HeaderText = tone == GalvaRiaOverlayTone.Neutral ? "操作浮层" : "信息浮层",
            Tone = tone,
            IsDismissButtonVisible = tone != GalvaRiaOverlayTone.Neutral,
            BodyContent = CreateCommonComponentText(
                "avalonia.popup.popover",
                "浮层正文可选择 FxTextBlock 变体，并跟随弹层颜色与字体设置。",
                FxTextBlockVariant.Description,
                textWrapping: TextWrapping.Wrap),
            FooterContent = new FxButton
            {
                Content = "确认",
                Variant = GalvaRiaButtonVariant.Default,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right
            }
        };
        // The overlay card is wrapped in a popover surface so the preview shows the popover's
        // outer frame around it.
        var preview = new GalvaRiaPopoverSurface
        {
            Width = ScenarioPreviewSurfaceWidth,
            SurfaceContent = card
        };
        return ApplyPreviewState(preview, "avalonia.popup.popover", disabled);
    }

    /// <summary>
    /// Lays out a dialog's header, body and button row inline inside a 320-pixel border, without
    /// opening a window.
    /// </summary>
    private Control BuildCommonDialogPreview(bool disabled)
    {
        var footer = new FxStackPanel
        {
            Orientation = global::Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new FxButton
                {
                    // Ghost keeps the cancel button visually secondary to the Default-styled
                    // confirm button beside it.
                    Content = "取消",
                    Variant = GalvaRiaButtonVariant.Ghost
                },
                new FxButton
                {
                    Content = "确认",
                    Variant = GalvaRiaButtonVariant.Default
                }
            }
        };
        var card = new GalvaRiaOverlayCard
        {
            HeaderText = "确认操作",
            BodyContent = CreateCommonComponentText(
                "avalonia.popup.panel",
                "内联展示 GalvaRiaDialogWindow 的主要内容结构。",
                FxTextBlockVariant.Description,
                textWrapping: TextWrapping.Wrap),
            FooterContent = footer
        };
        var preview = new FxBorder
        {
            Width = 320,
            Child = card
        };
        return ApplyPreviewState(preview, "avalonia.popup.panel", disabled);
    }

    /// <summary>
    /// Two top-level menus, each with two iconed items from CreateMenuItem; submenus open only on
    /// interaction with the menu bar.
    /// </summary>
    private Control BuildCommonTopMenuPreview(bool disabled)
    {
        var menu = new FxMenu
        {
            Width = ScenarioPreviewSurfaceWidth,
            ItemsSource = new object[]
            {
                new FxMenuItem
                {
                    // Nested ItemsSource arrays hold ready-made FxMenuItem objects rather than
                    // data, so the menu shows them as they are.
                    Header = "文件",
                    ItemsSource = new object[]
                    {
                        CreateMenuItem(
                            "新建布局",
                            FigmaIconKeys.CommonAdd24),
                        CreateMenuItem(
                            "导入主题",
                            FigmaIconKeys.CommonDownload24)
                    }
                },
                new FxMenuItem
                {
                    Header = "视图",
                    ItemsSource = new object[]
                    {
                        CreateMenuItem(
                            "显示组件库",
                            FigmaIconKeys.CommonGridTrade24),
                        CreateMenuItem(
                            "显示设置",
                            FigmaIconKeys.CommonMenu24)
                    }
                }
            }
        };

        return ApplyPreviewState(menu, "avalonia.navigation.menu", disabled);
    }

    /// <summary>
    /// The menu opens on left click through the Click handler as well as on right click through the
    /// ContextMenu property. When disabled, hit testing is off, so neither path can open it.
    /// </summary>
    private Control BuildCommonContextMenuPreview(bool disabled)
    {
        var button = new FxButton
        {
            Content = "打开右键菜单",
            Variant = GalvaRiaButtonVariant.Secondary,
            LeadingIconKey = FigmaIconKeys.CommonEllipsis24,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
            IsHitTestVisible = !disabled
        };
        // A separator sets the delete item apart from refresh and search.
        var contextMenu = new FxContextMenu
        {
            ItemsSource = new object[]
            {
                CreateMenuItem(
                    "刷新",
                    FigmaIconKeys.CommonRefresh24),
                CreateMenuItem(
                    "搜索",
                    FigmaIconKeys.CommonSearch24),
                new FxSeparator(),
                CreateMenuItem(
                    "删除",
                    FigmaIconKeys.CommonDelete24)
            }
        };
        button.ContextMenu = contextMenu;
        // The handler captures this menu and button instance, so each built preview opens its own
        // menu.
        button.Click += (_, _) => contextMenu.Open(button);

        return ApplyPreviewState(button, "avalonia.navigation.menu", disabled);
    }

    /// <summary>
    /// A fixed 132-pixel height shows all three items; selecting index 1 makes the middle item show
    /// the selected style, while hit testing is off so the selection cannot change.
    /// </summary>
    private Control BuildCommonListPreview(bool disabled)
    {
        var list = new FxListBox
        {
            Width = ScenarioPreviewSurfaceWidth,
            Height = 132,
            ItemsSource = new[] { "列表项 A", "列表项 B", "列表项 C" },
            SelectedIndex = 1,
            IsHitTestVisible = false
        };
        return ApplyPreviewState(list, "avalonia.items.list", disabled);
    }
}
