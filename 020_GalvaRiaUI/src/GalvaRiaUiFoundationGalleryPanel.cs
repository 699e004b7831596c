/*
 * Builds a fixed, scrollable showcase of the shared UI controls in their usual states, such as
 * normal, error, disabled and loading, so their look can be checked under each theme. The
 * constructor calls CreateContent once. CreateContent stacks seven section builders in a fixed
 * top-to-bottom order inside a ScrollViewer that scrolls only vertically. Each section builder
 * gets a rows panel from CreateSectionRows, fills it with labelled rows from CreateControlRow, and
 * passes it to CreateSection, which turns it into a titled card. The helpers return new controls
 * on every call, and nothing is kept beyond the built visual tree.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalvaRia.UI;

public sealed class GalvaRiaUiFoundationGalleryPanel : UserControl
{
    /// <summary>
    /// The whole tree is built here, once. No member changes it afterwards, so the panel shows the
    /// same content for its whole lifetime.
    /// </summary>
    public GalvaRiaUiFoundationGalleryPanel()
    {
        Content = CreateContent();
    }

    private static Control CreateContent()
    {
        // The 24 bottom margin leaves a gap below the last card when the view is scrolled to the
        // end.
        var stack = new FxStackPanel
        {
            Spacing = 14,
            Margin = new Thickness(0, 0, 0, 24),
        };

        // The order of these Add calls is the on-screen order of the sections, so moving a line
        // moves its section.
        stack.Children.Add(CreateIntro());
        stack.Children.Add(CreateButtonSection());
        stack.Children.Add(CreateInputSection());
        stack.Children.Add(CreateSelectionSection());
        stack.Children.Add(CreateDataSection());
        stack.Children.Add(CreateFeedbackSection());
        stack.Children.Add(CreateOverlaySection());

        // Horizontal scrolling is disabled so the stack is measured against the viewport width.
        // That makes the WrapPanel in each row wrap its controls onto new lines instead of growing
        // sideways. Vertical Auto shows a bar only when the cards are taller than the viewport.
        return new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
    }

    private static Control CreateIntro()
    {
        // Uses the same font-size key and brush key as CreateWrappedText, but is built here on its
        // own.
        var text = new FxTextBlock
        {
            Text = "基础控件巡检覆盖按钮、输入、选择、表格、列表、提示、浮层等通用 UI 状态；真实业务页面和业务弹窗继续由 Product 侧页签承载。",
            TextWrapping = TextWrapping.Wrap,
        };
        text.SetFontSizeKey(FontKeys.Smaller);
        text.SetForegroundKey("Brush.TextSecondary");
        return text;
    }

    private static Control CreateButtonSection()
    {
        var stack = CreateSectionRows();
        // Each Add makes one labelled row. The controls are placed left to right in the order they
        // are passed.
        stack.Children.Add(CreateControlRow(
            "按钮状态",
            new FxButton { Content = "普通", Variant = GalvaRiaButtonVariant.Default },
            new FxButton { Content = "主操作", Variant = GalvaRiaButtonVariant.Primary, LeadingIconKey = FigmaIconKeys.CommonChecked24 },
            new FxButton { Content = "次操作", Variant = GalvaRiaButtonVariant.Secondary },
            new FxButton { Content = "危险", Variant = GalvaRiaButtonVariant.Danger, LeadingIconKey = FigmaIconKeys.CommonWarning24 },
            new FxButton { Content = "加载中", Variant = GalvaRiaButtonVariant.Primary, IsLoading = true },
            new FxButton { Content = "禁用", Variant = GalvaRiaButtonVariant.Secondary, IsEnabled = false }));

        // The icon-only buttons set IconKey and no Content. The two text buttons instead put their
        // icon on the trailing or leading side.
        stack.Children.Add(CreateControlRow(
            "工具按钮",
            new FxButton { Variant = GalvaRiaButtonVariant.Icon, IconKey = FigmaIconKeys.CommonSetting24 },
            new FxButton { Variant = GalvaRiaButtonVariant.Icon, IconKey = FigmaIconKeys.CommonRefresh24 },
            new FxButton { Variant = GalvaRiaButtonVariant.Icon, IconKey = FigmaIconKeys.CommonSearch24 },
            new FxButton { Content = "更多", Variant = GalvaRiaButtonVariant.TextTrailingIcon, TrailingIconKey = FigmaIconKeys.CommonArrowRight24 },
            new FxButton { Content = "新增条件", Variant = GalvaRiaButtonVariant.TextLeadingIcon, LeadingIconKey = FigmaIconKeys.CommonAdd24 }));

        return CreateSection("按钮 / 工具栏", stack);
    }

    private static Control CreateInputSection()
    {
        // Built ahead of the row because it goes through CreateField together with a help text.
        var comboBox = new FxComboBox
        {
            Width = 180,
            SelectedIndex = 0,
            LeadingIconKey = FigmaIconKeys.CommonAccount24,
        };
        comboBox.Items.Add("全部账户");
        comboBox.Items.Add("期货账户");
        comboBox.Items.Add("证券账户");

        var stack = CreateSectionRows();
        // Each input is wrapped by CreateField, which adds a label and makes the field 24 wider
        // than the input. For example, a 180-wide box gives a 204-wide field.
        stack.Children.Add(CreateControlRow(
            "输入框",
            CreateField("合约", new FxTextBox { Width = 180, Text = "IF2609", Variant = FxTextBoxVariant.SingleLine }),
            CreateField("搜索", new FxTextBox { Width = 220, Text = "螺纹钢", Variant = FxTextBoxVariant.Search }),
            CreateField("错误", new FxTextBox { Width = 180, Text = "超出范围", IsError = true }),
            CreateField("禁用", new FxTextBox { Width = 180, Text = "不可编辑", IsEnabled = false })));

        stack.Children.Add(CreateControlRow(
            "表单项",
            CreateField("账户", comboBox, "切换主题时检查下拉触发器、图标与选中文字。"),
            CreateField("委托价格", new FxNumericUpDown { Width = 160, Value = 3890.5m, DecimalPlaces = 2, UseThousandSeparator = true }),
            CreateField("必填校验", new FxTextBox { Width = 180, Text = string.Empty, IsError = true }, "请输入有效合约。")));

        return CreateSection("输入 / 表单", stack);
    }

    private static Control CreateSelectionSection()
    {
        var stack = CreateSectionRows();
        stack.Children.Add(CreateControlRow(
            "选择控件",
            new FxCheckBox { Content = "已勾选", IsChecked = true },
            new FxCheckBox { Content = "未勾选" },
            new FxCheckBox { Content = "错误态", IsError = true },
            new FxRadioButton { Content = "买入", GroupName = "foundation-side", IsChecked = true },
            new FxRadioButton { Content = "卖出", GroupName = "foundation-side" },
            new FxSwitch { Content = "风控开关", IsChecked = true },
            new FxSwitch { Content = "禁用", IsEnabled = false }));

        stack.Children.Add(CreateControlRow(
            "标签状态",
            new FxTag { Content = "沪深", IsChecked = true, Variant = FxTagVariant.Title },
            new FxTag { Content = "期货", Variant = FxTagVariant.Title },
            new FxTag { Content = "自选", IsChecked = true, Variant = FxTagVariant.Label16 },
            new GalvaRiaStatusChip { Text = "运行中", AccentColorKey = "Brush.StatusSuccess100" },
            new GalvaRiaStatusChip { Text = "预警", AccentColorKey = "Brush.StatusWarning100" },
            new GalvaRiaStatusChip { Text = "异常", AccentColorKey = "Brush.StatusError100" }));

        return CreateSection("选择 / 状态标签", stack);
    }

    private static Control CreateDataSection()
    {
        var stack = CreateSectionRows();
        stack.Children.Add(CreateControlRow("表格", CreateMarketGrid()));
        stack.Children.Add(CreateControlRow(
            "列表 / 树 / 分页",
            CreateListBox(),
            CreateTreeView(),
            new FxPagination { PageCount = 12, CurrentPage = 6 }));
        stack.Children.Add(CreateControlRow(
            "流程状态",
            new FxSteps
            {
                Current = 1,
                Items =
                {
                    new FxStep { Title = "登录", Description = "校验账户" },
                    new FxStep { Title = "连接", Description = "交易链路" },
                    new FxStep { Title = "确认", Description = "完成初始化" },
                    new FxStep { Title = "异常", Description = "待处理", Status = FxStepStatus.Error, IsStatusLocked = true },
                },
            }));

        return CreateSection("数据 / 导航", stack);
    }

    private static Control CreateFeedbackSection()
    {
        var stack = CreateSectionRows();
        stack.Children.Add(CreateControlRow(
            "Toast",
            new GalvaRiaToast { Kind = GalvaRiaToastKind.Info, Text = "行情连接已恢复" },
            new GalvaRiaToast { Kind = GalvaRiaToastKind.Success, Text = "委托提交成功" },
            new GalvaRiaToast { Kind = GalvaRiaToastKind.Warning, Text = "保证金占用偏高" },
            new GalvaRiaToast { Kind = GalvaRiaToastKind.Error, Text = "交易通道异常" }));

        stack.Children.Add(CreateControlRow(
            "Overlay Card",
            new GalvaRiaOverlayCard
            {
                Width = 360,
                HeaderText = "确认撤单",
                Tone = GalvaRiaOverlayTone.Warning,
                IsDismissButtonVisible = true,
                BodyContent = CreateWrappedText("当前委托仍在交易所排队中，撤单后不可恢复，请确认是否继续。"),
                FooterContent = CreateActionBar("取消", "确认撤单"),
            },
            new GalvaRiaOverlayCard
            {
                Width = 360,
                HeaderText = "风险提示",
                Tone = GalvaRiaOverlayTone.Error,
                BodyContent = CreateWrappedText("账户可用资金不足，建议调整委托数量或补充保证金。"),
            }));

        return CreateSection("反馈 / 弹层卡片", stack);
    }

    private static Control CreateOverlaySection()
    {
        var popover = new GalvaRiaPopoverSurface
        {
            Width = 360,
            SurfacePadding = new Thickness(14),
            SurfaceContent = new FxStackPanel
            {
                Spacing = 8,
                Children =
                {
                    CreateWrappedText("浮层内容用于验证背景、边框、阴影、圆角和正文色在多主题下是否稳定。"),
                    CreateActionBar("稍后处理", "立即查看"),
                },
            },
        };

        // The surface and each item are all built with the Transparent variant. Keep them matching
        // when the variant is changed.
        var menu = new FxContextMenuSurface(FxContextMenuVariant.Transparent);
        // Items are added straight to the surface's ItemsPanel children, in display order.
        menu.ItemsPanel.Children.Add(new FxContextMenuItem(FxContextMenuVariant.Transparent)
        {
            Text = "添加到自选",
            LeadingIconKey = FigmaIconKeys.CommonAdd24,
        });
        menu.ItemsPanel.Children.Add(new FxContextMenuItem(FxContextMenuVariant.Transparent)
        {
            Text = "预警设置",
            LeadingIconKey = FigmaIconKeys.CommonBell24,
        });
        menu.ItemsPanel.Children.Add(new FxContextMenuItem(FxContextMenuVariant.Transparent)
        {
            Text = "删除条件",
            LeadingIconKey = FigmaIconKeys.CommonDelete24,
        });

        var stack = CreateSectionRows();
        // The popover and the menu share one row and wrap under each other when the column is too
        // narrow.
        stack.Children.Add(CreateControlRow("浮窗 / 菜单", popover, menu));
        return CreateSection("浮窗 / 菜单", stack);
    }

    private static Control CreateMarketGrid()
    {
        // With AutoGenerateColumns off, only the five columns added below are shown. Read-only
        // mode and disabled sorting keep the three rows fixed and in list order. The values are
        // already-formatted strings, so the grid shows them exactly as written.
        var grid = new FxDataGrid
        {
            Width = 720,
            Height = 180,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserSortColumns = false,
            ItemsSource = new List<MarketPreviewRow>
            {
                new("IF2609", "沪深主力", "3890.50", "+1.24%", "交易中"),
                new("rb2610", "螺纹钢", "3476.00", "-0.32%", "集合竞价"),
                new("AU2612", "沪金", "612.18", "+0.78%", "夜盘"),
            },
        };

        // The binding paths use nameof, so renaming a property of MarketPreviewRow updates its
        // column's path at compile time.
        grid.Columns.Add(new DataGridTextColumn { Header = "合约", Binding = new Avalonia.Data.Binding(nameof(MarketPreviewRow.Contract)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "名称", Binding = new Avalonia.Data.Binding(nameof(MarketPreviewRow.Name)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "最新价", Binding = new Avalonia.Data.Binding(nameof(MarketPreviewRow.LastPrice)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "涨跌幅", Binding = new Avalonia.Data.Binding(nameof(MarketPreviewRow.Change)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "状态", Binding = new Avalonia.Data.Binding(nameof(MarketPreviewRow.Status)) });
        return grid;
    }

    private static Control CreateListBox()
    {
        var listBox = new FxListBox
        {
            Width = 180,
            Height = 150,
            SelectedIndex = 1,
        };
        listBox.Items.Add("持仓汇总");
        listBox.Items.Add("当日委托");
        listBox.Items.Add("成交明细");
        listBox.Items.Add("资金流水");
        return listBox;
    }

    private static Control CreateTreeView()
    {
        var tree = new FxTreeView
        {
            Width = 220,
            Height = 150,
        };
        // The first node starts expanded so its two children are visible. The second top-level
        // node has no children.
        var item = new TreeViewItem { Header = "期货", IsExpanded = true };
        item.Items.Add(new TreeViewItem { Header = "金融期货" });
        item.Items.Add(new TreeViewItem { Header = "商品期货" });
        tree.Items.Add(item);
        tree.Items.Add(new TreeViewItem { Header = "期权" });
        return tree;
    }

    /// <summary>
    /// Wraps a control in a labelled form field. The help text does double duty: it also becomes
    /// the error text, but only when the control is a CalreVioFormControl whose IsError is true. In
    /// every other case ErrorText stays null.
    /// </summary>
    private static Control CreateField(string label, Control field, string? helpText = null)
    {
        var control = new GalvaRiaFormField
        {
            Label = label,
            FieldContent = field,
            HelpText = helpText,
            ErrorText = field is CalreVioFormControl formControl && formControl.IsError ? helpText : null,
            Width = field.Width > 0 ? field.Width + 24 : double.NaN,
        };
        return control;
    }

    private static Control CreateActionBar(string secondaryText, string primaryText)
    {
        // The bar is right-aligned and holds the secondary button first, so the primary button
        // sits at the far right. Both buttons use the Small size.
        var stack = new FxStackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
        };
        stack.Children.Add(new FxButton
        {
            Content = secondaryText,
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
        });
        stack.Children.Add(new FxButton
        {
            Content = primaryText,
            Variant = GalvaRiaButtonVariant.Primary,
            Size = GalvaRiaControlSize.Small,
        });
        return stack;
    }

    private static Control CreateWrappedText(string text)
    {
        // Every call creates a new block, because one control instance can only be placed under
        // one parent.
        var block = new FxTextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
        };
        block.SetFontSizeKey(FontKeys.Smaller);
        block.SetForegroundKey("Brush.TextSecondary");
        return block;
    }

    /// <summary>
    /// Puts the title above the body and wraps both in a padded card. The card's background, border
    /// brush and corner radius are given as keys rather than fixed values.
    /// </summary>
    private static Control CreateSection(string title, Control body)
    {
        var stack = new FxStackPanel { Spacing = 10 };
        var label = new FxTextBlock { Text = title };
        label.SetFontSizeKey(FontKeys.Big);
        label.SetForegroundKey("Brush.TextPrimary");
        stack.Children.Add(label);
        stack.Children.Add(body);

        var border = new FxBorder
        {
            Padding = new Thickness(14),
            Child = stack,
        };
        border.SetBackgroundKey("Brush.SurfaceSecondary");
        border.SetBorderBrushKey("Brush.Border12");
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        return border;
    }

    /// <summary>
    /// A new panel is returned each time, because one control instance can only be placed under one
    /// parent, so sections cannot share a panel.
    /// </summary>
    private static FxStackPanel CreateSectionRows()
    {
        return new FxStackPanel { Spacing = 10 };
    }

    /// <summary>
    /// Lays out one row: the label in a fixed 120-wide column, and the controls in a horizontal
    /// WrapPanel that fills the remaining width.
    /// </summary>
    private static Control CreateControlRow(string label, params Control[] controls)
    {
        // This replaces any Margin or VerticalAlignment the caller set on the passed controls. The
        // 8 right and bottom margins leave gaps between neighbours and between wrapped lines.
        foreach (var control in controls)
        {
            control.Margin = new Thickness(0, 0, 8, 8);
            control.VerticalAlignment = VerticalAlignment.Top;
        }

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,*"),
        };

        // The controls are also top-aligned, so the label is pushed 8 down from the top of the
        // row.
        var labelText = new FxTextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 0, 0),
        };
        labelText.SetFontSizeKey(FontKeys.Smaller);
        labelText.SetForegroundKey("Brush.TextSecondary");
        Grid.SetColumn(labelText, 0);
        grid.Children.Add(labelText);

        // The passed array itself is the items source, so the controls appear in argument order.
        // The template builds a horizontal WrapPanel as the items host.
        var items = new ItemsControl
        {
            ItemsSource = controls,
            ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel>(() => new WrapPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
            }),
        };
        Grid.SetColumn(items, 1);
        grid.Children.Add(items);

        return grid;
    }

    /// <summary>
    /// Immutable row type for the preview grid. Its positional properties are the binding paths
    /// used by the grid's columns.
    /// </summary>
    private sealed record MarketPreviewRow(
        string Contract,
        string Name,
        string LastPrice,
        string Change,
        string Status);
}
