/*
 * Builds the controls that trade widgets share: the widget shell, a styled read-only DataGrid with
 * template columns and header templates, footer buttons, and menu items that log action failures.
 * It also re-sorts list data to match a grid's saved sort. A grid from CreateTradeDataGrid renders
 * headers through CreateTradeColumnHeader, which holds a hidden glyph named PART_TradeSortGlyph.
 * ApplySavedColumnSort finds the sorted column by comparing each column's Header text with the
 * header that ColumnStateManager reports. It builds per-item keys with GetTradeSortKey and orders
 * them with TradeSortKeyComparer, keeping the original index as a tiebreak so equal keys stay in
 * input order. Every built control takes its colours from theme brush keys rather than fixed
 * colours.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.VisualTree;
using GalvaRia.Logging;
using GalvaRia.CompositeControl.TradeLogin;
using GalvaRia.Util;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.Common;

/// <summary>
/// 交易固定 Widget 的 UI 构造集中层。
/// 将 DataGrid、菜单、切换控件和通用图标按钮从 View 文件中抽离出来，
/// 让 xaml.cs 保持协调职责、让具体构造逻辑集中到一处。
/// </summary>
internal static class TradeWidgetUiFactory
{
    /// <summary>
    /// Default margins for cell text and header text; both are 8 pixels left and right with no
    /// vertical margin, and callers can override them per column.
    /// </summary>
    private static readonly Thickness DefaultTradeCellTextMargin = new(8, 0);
    private static readonly Thickness DefaultTradeHeaderTextMargin = new(8, 0);
    /// <summary>
    /// Width in pixels of the strip at each header edge that ShouldSkipHeaderSortPointer treats as
    /// column resizing rather than a sort click.
    /// </summary>
    private const double HeaderResizeGripHitWidth = 6;
    /// <summary>
    /// Internal so code that shows the sort state can find the glyph inside a header by this name.
    /// </summary>
    internal const string TradeSortGlyphName = "PART_TradeSortGlyph";
    private static readonly Thickness TradeListFooterActionButtonPadding = new(8, 3);
    private const double TradeListFooterActionButtonWidth = 48;
    private const double HorizontalScrollHostBottomSafeMargin = 6;
    /// <summary>
    /// Shared header template for grid-wide styling: it passes the raw header value, usually a
    /// string, so the header gets centred text and the default margin.
    /// </summary>
    private static readonly FuncDataTemplate<object> TradeColumnHeaderTemplate = new((value, _) => CreateTradeColumnHeader(value));

    /// <summary>
    /// Carries per-column header text, margin and alignment into CreateTradeColumnHeader; a null
    /// text is stored as an empty string.
    /// </summary>
    private sealed class TradeColumnHeaderConfig
    {
        public TradeColumnHeaderConfig(string text, Thickness textMargin, TextAlignment textAlignment)
        {
            Text = text ?? string.Empty;
            TextMargin = textMargin;
            TextAlignment = textAlignment;
        }

        public string Text { get; }

        public Thickness TextMargin { get; }

        public TextAlignment TextAlignment { get; }

        /// <summary>
        /// Returning Text means any code that renders or compares this object as a string sees the
        /// plain header text.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>
    /// Restyles an existing footer button in place: fixed 48-pixel width, no border, and background
    /// and foreground brushes bound as dynamic resources so a theme change updates them.
    /// </summary>
    internal static void ApplyTradeListFooterActionStyle(FxButton button)
    {
        ArgumentNullException.ThrowIfNull(button);

        button.Width = TradeListFooterActionButtonWidth;
        button.Padding = TradeListFooterActionButtonPadding;
        button.BorderThickness = new Thickness(0);
        // Content is turned into a TextBlock built from its ToString, so only the text form of
        // whatever content the button had is kept.
        button.Content = CreateTradeListFooterActionLabel(button.Content);
        button.FontWeight = FontWeight.Normal;
        button.UseHoverOverlay = true;
        button.Bind(FxButton.NormalBackgroundProperty, new DynamicResourceExtension("Brush.SurfaceButtonBase"));
        button.Bind(FxButton.PressedBackgroundProperty, new DynamicResourceExtension("Brush.Interactive.PressedSurface"));
        button.Bind(FxButton.HoverBackgroundProperty, new DynamicResourceExtension("Brush.Interactive.HoverSurface"));
        button.Bind(FxButton.NormalForegroundProperty, new DynamicResourceExtension("Brush.TextPrimary"));
        button.Bind(FxButton.HoverForegroundProperty, new DynamicResourceExtension("Brush.TextPrimary"));

        // In the disabled state the opacity is set back to 1, so the disabled look comes only from
        // the TextDisable foreground and is not also faded.
        button.Styles.Add(new Style(selector => selector
            .OfType<FxButton>()
            .Class(":disabled"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.SurfaceButtonBase")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Brush.TextDisable")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Brush.Transparent")),
                new Setter(Visual.OpacityProperty, 1.0)
            }
        });
    }

    private static TextBlock CreateTradeListFooterActionLabel(object? content)
    {
        return new TextBlock
        {
            Text = content?.ToString() ?? string.Empty,
            FontWeight = FontWeight.Normal,
            [~TextBlock.LineHeightProperty] = new DynamicResourceExtension(LineHeightKeys.Height18)
        };
    }

    /// <summary>
    /// Stacks the shell in a Grid: the hidden 3-pixel groupBar in row 0, an optional header row,
    /// then the content in a star row. With a header there are 3 rows and the content goes in row
    /// 2; without one it goes in row 1. groupBar is handed back to the caller through the out
    /// parameter.
    /// </summary>
    internal static Control CreateTradeWidgetShell(
        TradeAccountSwitcherControl switcher,
        bool showShellHeader,
        Func<Control?>? buildHeaderFilterControl,
        Func<Control> buildContent,
        out Border groupBar)
    {
        groupBar = new Border
        {
            Height = 3,
            Background = Brushes.Transparent,
            IsVisible = false
        };

        Border? shellHeader = null;
        if (showShellHeader)
        {
            // LastChildFill is off, so the filter control stays at the right edge instead of
            // stretching over the space between it and the switcher.
            var shellHeaderContent = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(switcher, Dock.Left);
            shellHeaderContent.Children.Add(switcher);

            // The filter factory may be null or may return null; either way the header holds only
            // the switcher.
            if (buildHeaderFilterControl?.Invoke() is Control headerFilterControl)
            {
                DockPanel.SetDock(headerFilterControl, Dock.Right);
                shellHeaderContent.Children.Add(headerFilterControl);
            }

            shellHeader = new FxBorder
            {
                Child = shellHeaderContent
            };
            shellHeader.SetPaddingMetrics(
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginSm,
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginSm);
        }

        var content = buildContent?.Invoke();
        var shell = new Grid();

        shell.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        Grid.SetRow(groupBar, 0);
        shell.Children.Add(groupBar);

        if (shellHeader is not null)
        {
            shell.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(shellHeader, 1);
            shell.Children.Add(shellHeader);
        }

        shell.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        // The content row index is taken from the row count so it stays the last row whether or
        // not the header row was added.
        Grid.SetRow(content!, shell.RowDefinitions.Count - 1);
        shell.Children.Add(content!);
        return shell;
    }

    /// <summary>
    /// Builds a read-only grid with manual columns; resize, reorder and sort are all enabled. If
    /// refreshAction is given, a context menu with one "刷新" item calls it.
    /// </summary>
    internal static FxDataGrid CreateTradeDataGrid(IEnumerable itemsSource, Action? refreshAction = null)
    {
        FxDataGrid? grid = null;

        // Walks from the pressed visual up to the grid. A column header or an interactive control
        // (button, text box, toggle, combo box, scroll bar) on that path means the press belongs
        // to that control, so the row-selection handler leaves it alone.
        bool ShouldIgnoreCellPress(Visual source)
        {
            foreach (var visual in source.GetSelfAndVisualAncestors())
            {
                // Stopping at the grid keeps ancestors outside the grid, such as a button hosting
                // the whole widget, from counting.
                if (ReferenceEquals(visual, grid))
                {
                    break;
                }

                if (visual is DataGridColumnHeader)
                {
                    return true;
                }

                if (visual is Button or TextBox or ToggleButton or ComboBox or ScrollBar)
                {
                    return true;
                }
            }

            return false;
        }

        grid = new FxDataGrid
        {
            ItemsSource = itemsSource,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserResizeColumns = true,
            CanUserReorderColumns = true,
            CanUserSortColumns = true,
            Margin = new Thickness(8),
            AreRowDetailsFrozen = true,
            AreRowGroupHeadersFrozen = true,
            MaxHeight = double.PositiveInfinity
        };

        // 重新点击当前行时，DataGrid 不一定再次触发 SelectionChanged；
        // 对普通单元格点击强制重新同步选中行，让“收起 / 展开”可以稳定收口。
        grid.CellPointerPressed += (_, args) =>
        {
            // The local function reads the captured grid variable, which is already assigned by
            // the time any pointer event can fire.
            if (args?.PointerPressedEventArgs?.Source is not Visual source || ShouldIgnoreCellPress(source))
            {
                return;
            }

            if (args.Row?.DataContext is null)
            {
                return;
            }

            // Marking the event handled stops the grid's own press handling, so selection comes
            // only from this assignment.
            grid.SelectedItem = args.Row.DataContext;
            args.PointerPressedEventArgs.Handled = true;
        };

        // 首次加载后刷新表头排序图标，使其与持久化的排序状态一致。
        grid.Loaded += (_, _) => ColumnStateManager.RequestRefreshSortVisuals(grid);

        grid.ColumnReordering += (_, e) =>
        {
            // Replaces the default drag visual with a plain header-sized box; see
            // CreateTradeColumnDragIndicator.
            e.DragIndicator = CreateTradeColumnDragIndicator(e.Column, grid);
        };

        grid.ApplyGalvaRiaDataGridStyle(new FxDataGridStyleOptions
        {
            Background = Themes.Brushes["Brush.SurfaceSecondary"],
            Foreground = Themes.Brushes["Brush.TextPrimary"],
            ForegroundBrushKey = "Brush.TextPrimary",
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HeaderBackground = Themes.Brushes["Brush.SurfaceSecondary"],
            HeaderForeground = Themes.Brushes["Brush.TextSecondary"],
            HeaderForegroundBrushKey = "Brush.TextSecondary",
            HeaderBorderBrush = Brushes.Transparent,
            HeaderHoverBackground = Themes.Brushes["Brush.SurfaceHover"],
            HeaderBorderThickness = new Thickness(0),
            HeaderPadding = new Thickness(8, 0, 8, 0),
            HeaderTemplate = TradeColumnHeaderTemplate,
            RowBackground = Brushes.Transparent,
            AlternatingRowBackground = Themes.Brushes["Brush.SurfaceQuaternary"],
            RowHoverBackground = ThemeBrushComposer.Compose(Themes.Brushes["Brush.SurfaceQuaternary"], Themes.Brushes["Brush.SurfaceHover"]),
            SelectedRowBackground = Themes.Brushes["Brush.SurfaceActive"],
            CellBorderBrush = Brushes.Transparent,
            CellBorderThickness = new Thickness(0, 0, 0, 1),
            CellPadding = new Thickness(8, 0, 8, 0),
            RowHeight = 24,
            HeaderHeight = 24,
            MinColumnWidth = 60,
            GridLinesVisibility = DataGridGridLinesVisibility.None
        });

        // Borders with class trade-operation-host inside cells get no background, border or focus
        // adorner, so hosted operation controls blend into the row.
        grid.Styles.Add(new Style(selector => selector
            .OfType<DataGridCell>()
            .Descendant()
            .OfType<Border>()
            .Class("trade-operation-host"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(Border.BorderBrushProperty, Brushes.Transparent),
                new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                new Setter(Control.FocusAdornerProperty, null)
            }
        });

        if (refreshAction is not null)
        {
            var refreshMenuItem = new FxMenuItem
            {
                Header = "刷新"
            };
            refreshMenuItem.Click += (_, _) => refreshAction();
            grid.ContextMenu = new FxContextMenu
            {
                ItemsSource = new[] { refreshMenuItem }
            };
        }

        return grid;
    }

    /// <summary>
    /// Same grid, plus column-state auto-save under persistKey; a null or empty key skips
    /// persistence.
    /// </summary>
    internal static FxDataGrid CreateTradeDataGrid(IEnumerable itemsSource, string persistKey, Action? refreshAction = null)
    {
        var grid = CreateTradeDataGrid(itemsSource, refreshAction);
        if (!string.IsNullOrEmpty(persistKey))
        {
            ColumnStateManager.EnableAutoSave(persistKey, grid);
        }
        return grid;
    }

    /// <summary>
    /// TradeWidget 的列跑飞主要来自横向滚动和被拖出容器的 DataGridColumn，
    /// 这里统一压住第一列和横向滚动条，避免行数据被甩到外层 Grid 的左缘之外。
    /// </summary>
    internal static void KeepLeadingColumnsVisible(FxDataGrid grid, int frozenColumnCount = 1)
    {
        // A null grid is a no-op.
        if (grid is null)
        {
            return;
        }

        // 先让第一列固定在可视区域里，避免手动列顺序把关键字段拖出去后直接失去可读性。
        grid.FrozenColumnCount = frozenColumnCount;
        // Auto shows the horizontal bar only when the columns are wider than the viewport.
        grid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
    }

    /// <summary>
    /// 给 DataGrid 外层包一层只允许左对齐的横向滚动宿主。
    /// 滚动条从左侧开始生长，避免表格宽于容器时优先暴露右侧残缺空白。
    /// </summary>
    internal static Control? CreateLeftAnchoredHorizontalScrollHost(Control? content, double minContentWidth)
    {
        // Returns null for null content, so callers can pass an optional control through
        // unchanged.
        if (content is null)
        {
            return null;
        }

        // MinWidth is only ever raised. Example: MinWidth 0 with minContentWidth 800 becomes 800,
        // so the content overflows and scrolls once the host is narrower than 800 pixels.
        content.MinWidth = Math.Max(content.MinWidth, minContentWidth);

        // Vertical scrolling is disabled so the content is measured at the host's height and keeps
        // its own vertical scrolling.
        var scrollViewer = new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        // The bottom margin leaves room below the horizontal scroll bar.
        return new Border
        {
            Margin = new Thickness(0, 0, 0, HorizontalScrollHostBottomSafeMargin),
            Child = scrollViewer
        };
    }

    /// <summary>
    /// 创建交易上下文菜单项，点击时执行异步动作并记录失败日志。
    /// </summary>
    internal static FxContextMenuItem CreateTradeContextMenuItem(
        string text,
        Func<Task> clickActionAsync,
        bool isEnabled = true,
        FxContextMenuVariant variant = FxContextMenuVariant.Transparent)
    {
        // A disabled item is drawn at 0.45 opacity as well as being marked disabled.
        var item = new FxContextMenuItem(variant)
        {
            Text = text,
            IsEnabled = isEnabled,
            Opacity = isEnabled ? 1.0 : 0.45
        };

        // IsEnabled is checked again at click time because it can change after the item is built.
        item.Clicked += async (_, _) =>
        {
            // A null action makes the item inert instead of throwing.
            if (!item.IsEnabled || clickActionAsync is null)
            {
                return;
            }

            // The handler is an async void lambda; catching here logs a failed action instead of
            // letting the exception escape the event handler.
            try
            {
                await clickActionAsync();
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("[TradeContextMenu] Menu item action failed: " + ex);
            }
        };

        return item;
    }

    /// <summary>同步动作的上下文菜单项重载。</summary>
    internal static FxContextMenuItem CreateTradeContextMenuItem(
        string text,
        Action clickAction,
        bool isEnabled = true,
        FxContextMenuVariant variant = FxContextMenuVariant.Transparent)
    {
        // The wrapper is not async, so an exception from clickAction is thrown while
        // clickActionAsync() is being called inside the try block and is still logged.
        return CreateTradeContextMenuItem(text, () =>
        {
            clickAction?.Invoke();
            return Task.CompletedTask;
        }, isEnabled, variant);
    }

    /// <summary>
    /// Same enable check and error logging as CreateTradeContextMenuItem, but builds an FxMenuItem
    /// whose header can be any object, for example a composed control.
    /// </summary>
    internal static FxMenuItem CreateTradeMenuItem(
        object header,
        Func<Task> clickActionAsync,
        bool isEnabled = true,
        FxContextMenuVariant variant = FxContextMenuVariant.Transparent)
    {
        var item = new FxMenuItem
        {
            Header = header,
            IsEnabled = isEnabled,
            Variant = variant
        };

        item.Click += async (_, _) =>
        {
            if (!item.IsEnabled || clickActionAsync is null)
            {
                return;
            }

            try
            {
                await clickActionAsync();
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("[TradeContextMenu] Menu item action failed: " + ex);
            }
        };

        return item;
    }

    internal static FxMenuItem CreateTradeMenuItem(
        object header,
        Action clickAction,
        bool isEnabled = true,
        FxContextMenuVariant variant = FxContextMenuVariant.Transparent,
        string? iconKey = null)
    {
        // Sync actions are wrapped the same way as in the context-menu overload, so their
        // exceptions are logged too.
        var item = CreateTradeMenuItem(header, () =>
        {
            clickAction?.Invoke();
            return Task.CompletedTask;
        }, isEnabled, variant);
        // An icon key puts that icon in the item's icon slot.
        if (iconKey is not null)
        {
            item.Icon = new GalvaRiaIcon(iconKey);
        }

        return item;
    }

    /// <summary>The "刷新" entry that trade list menus put first.</summary>
    internal static FxMenuItem CreateRefreshMenuItem(Action refreshAction)
        => CreateTradeMenuItem("刷新", refreshAction);

    internal static FxMenuItem CreateTradeSelectableMenuItem(
        string header,
        bool isSelected,
        Action clickAction,
        FxContextMenuVariant variant = FxContextMenuVariant.Transparent)
    {
        // FxMenuItem 是否进入 hover 态，不能额外挂 Pointer 事件，否则会和菜单自身的 Pointer
        // 状态同步互相抢跑，出现首次进入时 pressed 视觉先亮起再落回 normal 的问题。
        // 这里在业务层显式组合「左侧文本 + 右侧可选选中标记」，再把它作为 Header 喂给 FxMenuItem，
        // 让菜单保持单一状态机来源，从而首次进入时就由全局菜单样式一次性判定 hover / pressed。
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,24"),
            MinWidth = 120,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // The text takes the star column and is trimmed with an ellipsis, so a long header never
        // pushes the check mark out of its 24-pixel column.
        content.Children.Add(new FxTextBlock
        {
            Text = header,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        if (isSelected)
        {
            // 选中态图标单独按 Figma 菜单项选中态指向 Brush.IconActive。
            // 否则 FxMenuItem 会自动注入 IconSecondary hover 色，把选中标记在 hover 下冲成灰色。
            var selectedIcon = new GalvaRiaIcon
            {
                IconKey = FigmaIconKeys.CommonChecked24,
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, -22, 0),
                FillColorKey = "Brush.IconActive",
                HoverFillResourceKey = "Brush.IconActive"
            };
            Grid.SetColumn(selectedIcon, 1);
            content.Children.Add(selectedIcon);
        }

        var menuItem = CreateTradeMenuItem(content, clickAction, variant: variant);
        // 让 FxMenuItem 的内层 ContentPresenter 充满整个菜单栏宽度，
        // 这样自绘的菜单项渲染范围（按钮 hit-test / hover 覆盖）会和整个 Item 宽度一致，
        // 避免出现「Icon 所在区域显示 pressed 色、而该菜单项其他区域仍是 hover 色」的视觉断层。
        menuItem.SetValue(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
        return menuItem;
    }

    /// <summary>
    /// If either argument is null the menu is returned without being opened.
    /// </summary>
    internal static FxContextMenu OpenTradeContextMenu(Control? placementTarget, FxContextMenu menu)
    {
        if (placementTarget is null || menu is null)
        {
            return menu!;
        }

        // 业务层在当前点击对象附近唤起上下文菜单时，必须优先使用 Avalonia 的 Pointer 弹窗定位。
        // `AnchorAndGravity` 会按控件内部坐标和菜单 gravity 重算位置，容易把弹层甩到屏幕角落。
        menu.Placement = PlacementMode.Pointer;
        menu.Open(placementTarget);
        return menu;
    }

    /// <summary>
    /// Builds a template column whose header uses its own TradeColumnHeaderConfig. Header alignment
    /// defaults to the content alignment, which is Center unless given, and the margins default to
    /// the 8-pixel values.
    /// </summary>
    internal static DataGridTemplateColumn CreateTradeTemplateColumn<T>(
        string header,
        double width,
        double minWidth,
        Func<T, Control> cellFactory,
        string? sortMemberPath = null,
        bool canUserSort = true,
        Thickness? headerTextMargin = null,
        TextAlignment? headerTextAlignment = null,
        Thickness? contentTextMargin = null,
        TextAlignment contentTextAlignment = TextAlignment.Center)
    {
        var headerConfig = new TradeColumnHeaderConfig(
            header,
            headerTextMargin ?? DefaultTradeHeaderTextMargin,
            headerTextAlignment ?? contentTextAlignment);

        return new DataGridTemplateColumn
        {
            Header = header,
            HeaderTemplate = new FuncDataTemplate<object>((value, _) => CreateTradeColumnHeader(headerConfig)),
            Width = new DataGridLength(width),
            MinWidth = minWidth,
            SortMemberPath = sortMemberPath,
            CanUserSort = canUserSort,
            CellTemplate = new FuncDataTemplate<T>((item, _) =>
            {
                // Whatever control the factory returns goes through ApplyTradeCellTextLayout, so
                // text cells and composite cells get the same margin.
                var content = cellFactory(item);

                return ApplyTradeCellTextLayout(content, contentTextMargin ?? DefaultTradeCellTextMargin, contentTextAlignment);
            })
        };
    }

    /// <summary>
    /// Reads OwningColumn through reflection with public and non-public flags. The result is null
    /// if the property is not found or holds no DataGridColumn.
    /// </summary>
    internal static DataGridColumn? GetOwningColumn(DataGridColumnHeader header)
    {
        return DataGridColumnHeaderOwningColumnProperty?.GetValue(header) as DataGridColumn;
    }

    /// <summary>
    /// 列宽拖拽柄（缝内短线）与右缘终止线（整列高、无红柄）都不是「列标题文本区」，Header 的 Classes 未必含 Resize。
    /// 此处同时排除：事件源祖先链上的 Thumb、类名含 "gripper" 的子控件与紧贴列头左右边缘的热区，避免误触发排序。
    /// </summary>
    internal static bool ShouldSkipHeaderSortPointer(Visual? source, PointerPressedEventArgs? e)
    {
        // A missing source or event counts as skip, so only a proven left-button press on header
        // text can start a sort.
        if (source is null || e is null)
        {
            return true;
        }

        if (!e.GetCurrentPoint(source).Properties.IsLeftButtonPressed)
        {
            return true;
        }

        foreach (var v in source.GetSelfAndVisualAncestors())
        {
            // 事件源可视树上的 Thumb 属于列宽拖拽
            if (v is Thumb)
            {
                return true;
            }

            // 名称含 "gripper" 的部件为列缝拖拽柄
            if (v is StyledElement se
                && !string.IsNullOrEmpty(se.Name)
                && se.Name.IndexOf("gripper", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // 紧贴列头左右边缘的区域视为调整列宽的操作
            if (v is DataGridColumnHeader header)
            {
                // Position is measured in the header's own coordinates. Example: a header 120
                // pixels wide skips presses at X ≤ 6 or X ≥ 114.
                var headerPoint = e.GetCurrentPoint(header).Position;
                var headerWidth = header.Bounds.Width;
                // A zero width, before the first layout, turns off the edge test instead of
                // treating the whole header as an edge.
                if (headerWidth > 0
                    && (headerPoint.X <= HeaderResizeGripHitWidth
                        || headerPoint.X >= headerWidth - HeaderResizeGripHitWidth))
                {
                    return true;
                }

                // Only the nearest header is tested; the walk stops there.
                break;
            }
        }

        return false;
    }

    internal static object CreateTabHeader(string text)
    {
        var textBlock = new FxTextBlock
        {
            Text = text,
            Margin = new Thickness(4, 0)
        };
        // The foreground is set by brush key, so the tab text follows theme changes.
        textBlock.SetForegroundKey("Brush.TextPrimary");
        return textBlock;
    }

    /// <summary>
    /// 在每次列表刷新后，根据持久化的排序状态重新排序数据。
    /// ItemsSource 绑定的 IEnumerable 会按我们的顺序传给 DataGrid，
    /// 避免列集合重建导致的排序丢失。
    /// </summary>
    internal static IEnumerable<T>? ApplySavedColumnSort<T>(IEnumerable<T> list, DataGrid? grid)
    {
        // Null means no saved sort applies and the caller should keep its own order. An empty
        // sequence means a sort applies to an empty list.
        if (grid is null)
        {
            return null;
        }

        var (sortHeader, sortDir) = ColumnStateManager.GetCurrentSort(grid);
        if (string.IsNullOrEmpty(sortHeader) || sortDir is null)
        {
            return null;
        }

        // The column is found by exact ordinal header text, and it needs a SortMemberPath; a
        // header with no path gives null.
        var sortCol = grid.Columns.FirstOrDefault(c =>
            string.Equals(c.Header?.ToString(), sortHeader, StringComparison.Ordinal));
        if (sortCol is null || string.IsNullOrEmpty(sortCol.SortMemberPath))
        {
            return null;
        }

        var ascending = sortDir == ListSortDirection.Ascending;
        // Each item is projected once with its index and key, so reflection runs once per item and
        // not on every comparison.
        var projection = list
            .Select((item, index) => new TradeSortProjection<T>(item, index, GetTradeSortKey(item, sortCol)))
            .ToList();

        // Ties are broken by original index ascending in both directions, so equal keys keep their
        // input order even in a descending sort.
        return projection.Count == 0
            ? projection.Select(x => x.Item)
            : (ascending
                ? projection.OrderBy(x => x.Key, TradeSortComparer).ThenBy(x => x.Index)
                : projection.OrderByDescending(x => x.Key, TradeSortComparer).ThenBy(x => x.Index))
            .Select(x => x.Item);
    }

    /// <summary>
    /// Exposes the singleton comparer so other code can order keys the same way this class does.
    /// </summary>
    internal static IComparer<object> TradeSortComparer => TradeSortKeyComparer.Instance;

    /// <summary>
    /// Derives the sort key: the value at SortMemberPath, trimmed if it is a string, its
    /// description if it is an enum, otherwise the raw value. Missing items, columns, paths or
    /// values give null, which sorts first in ascending order.
    /// </summary>
    internal static object? GetTradeSortKey<T>(T item, DataGridColumn sortCol)
    {
        if (item is null || sortCol is null || string.IsNullOrWhiteSpace(sortCol.SortMemberPath))
        {
            return null;
        }

        var value = GetNestedPropertyValue(item, sortCol.SortMemberPath);
        if (value is null)
        {
            return null;
        }

        var header = sortCol.Header?.ToString() ?? string.Empty;
        if (value is string text)
        {
            // Only the Symbol path under the "品种" header is reduced to its variety code, so items
            // with the same variety group together.
            return sortCol.SortMemberPath.Equals("Symbol", StringComparison.Ordinal)
                && header.Equals("品种", StringComparison.Ordinal)
                ? TradeOperationHelper.ExtractVarietyCode(text)
                : text.Trim();
        }

        if (value is Enum enumValue)
        {
            return enumValue.GetEnumDescription();
        }

        return value;
    }

    private sealed record TradeSortProjection<TItem>(TItem Item, int Index, object? Key);

    /// <summary>
    /// Total ordering over mixed key types. Nulls come first, a string on either side switches to a
    /// case-insensitive comparison of the string forms, and other values use IComparable.
    /// </summary>
    private sealed class TradeSortKeyComparer : IComparer<object?>
    {
        public static readonly TradeSortKeyComparer Instance = new();

        public int Compare(object? x, object? y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (x is null) return -1;
            if (y is null) return 1;

            if (x is string || y is string)
            {
                var left = x as string ?? x.ToString();
                var right = y as string ?? y.ToString();
                return StringComparer.OrdinalIgnoreCase.Compare(left, right);
            }

            if (x is IComparable comparableX)
            {
                try
                {
                    // CompareTo throws ArgumentException on mismatched types. Example: boxed int 3
                    // against decimal 3.5 falls back to comparing "3" with "3.5", which returns a
                    // negative value.
                    return comparableX.CompareTo(y);
                }
                catch (ArgumentException)
                {
                    return StringComparer.OrdinalIgnoreCase.Compare(x.ToString(), y.ToString());
                }
            }

            // Values that are not IComparable are ordered by their string forms.
            return StringComparer.OrdinalIgnoreCase.Compare(x.ToString(), y.ToString());
        }
    }

    /// <summary>
    /// 构建表头内容：标题文本，以及叠放在右侧、默认隐藏的排序图标（PART_TradeSortGlyph）。
    /// </summary>
    private static Control CreateTradeColumnHeader(object? value)
    {
        // The value is a TradeColumnHeaderConfig from a template column, or a raw header from the
        // shared template; raw values fall back to their ToString with centred text and the
        // default margin.
        var config = value as TradeColumnHeaderConfig;
        var textAlignment = config?.TextAlignment ?? TextAlignment.Center;
        var textBlock = new FxTextBlock
        {
            Text = config?.Text ?? value?.ToString() ?? string.Empty,
            TextTrimming = TextTrimming.None,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextAlignment = textAlignment,
            Margin = config?.TextMargin ?? DefaultTradeHeaderTextMargin,
            Padding = new Thickness(0)
        };
        textBlock.SetForegroundKey("Brush.TextSecondary");
        textBlock.SetFontSizeKey(FontKeys.Smallest);

        var headerContent = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ClipToBounds = false
        };
        headerContent.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        Grid.SetColumn(textBlock, 0);
        headerContent.Children.Add(textBlock);
        // The glyph starts invisible, transparent and ignored by hit testing, so it neither shows
        // nor steals clicks until other code reveals it.
        var sortGlyph = new GalvaRiaIcon(FigmaIconKeys.CommonSortAsc12, "Brush.IconSecondary", "Brush.IconSecondary")
        {
            Name = TradeSortGlyphName,
            IsVisible = false,
            Opacity = 0,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 2, 0),
            Width = 10,
            Height = 10
        };
        // The glyph shares the text's single column and is aligned right, so it overlays the right
        // end of the header instead of taking width from the text.
        Grid.SetColumn(sortGlyph, 0);
        headerContent.Children.Add(sortGlyph);
        return new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(0),
            Child = headerContent
        };
    }

    /// <summary>
    /// Looked up once when the type initialises; GetOwningColumn reads it for every call.
    /// </summary>
    private static readonly PropertyInfo? DataGridColumnHeaderOwningColumnProperty =
        typeof(DataGridColumnHeader).GetProperty(
            "OwningColumn",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// 构建列拖拽指示器：仅 Header 文本 + Color.SurfaceHover 背景，无 Sort/Resize 功能层。
    /// 复用列原始 Width 与统一 DataGridColumnHeader 模板的 resize 行为保持一致，
    /// 同时消除来自 Sort/Resize 组件的方向指示，防止拖拽视觉引用残留。
    /// </summary>
    private static Control CreateTradeColumnDragIndicator(DataGridColumn? column, DataGrid? grid)
    {
        var headerText = column?.Header?.ToString() ?? string.Empty;
        // Width is the largest of the actual width, the column minimum and the grid minimum.
        // Example: ActualWidth 0 before layout, MinWidth 40 and MinColumnWidth 60 give 60.
        var targetWidth = Math.Max(column?.ActualWidth ?? 0, Math.Max(column?.MinWidth ?? 0, grid?.MinColumnWidth ?? 0));
        // A null grid or a non-positive header height falls back to 24, the height the styled grid
        // uses.
        var targetHeight = grid?.ColumnHeaderHeight > 0 ? grid.ColumnHeaderHeight : 24;

        var dragHeader = new FxTextBlock
        {
            Text = headerText,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextAlignment = TextAlignment.Left,
            Margin = DefaultTradeHeaderTextMargin,
            Padding = new Thickness(0)
        };
        dragHeader.SetForegroundKey("Brush.TextSecondary");
        dragHeader.SetFontSizeKey(FontKeys.Smallest);

        return new Border
        {
            Width = targetWidth,
            Height = targetHeight,
            Background = Themes.Brushes["Brush.SurfaceHover"],
            BorderBrush = Themes.Brushes["Brush.Border04"],
            BorderThickness = new Thickness(1),
            Child = dragHeader
        };
    }

    /// <summary>
    /// A TextBlock is adjusted in place and returned. Any other control is wrapped in a Border
    /// carrying the margin, and the text alignment is not applied to it.
    /// </summary>
    private static Control ApplyTradeCellTextLayout(Control content, Thickness textMargin, TextAlignment textAlignment)
    {
        if (content is TextBlock textBlock)
        {
            textBlock.SetFontSizeKey(FontKeys.Smallest);
            textBlock.Margin = textMargin;
            textBlock.HorizontalAlignment = HorizontalAlignment.Stretch;
            textBlock.TextAlignment = textAlignment;
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            return textBlock;
        }

        return new Border
        {
            Margin = textMargin,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Child = content
        };
    }

    /// <summary>
    /// Follows a dotted path such as "Order.Symbol" one segment at a time, trying a public instance
    /// property first and then a public field. A missing member or a null link returns null.
    /// </summary>
    private static object? GetNestedPropertyValue(object source, string propertyPath)
    {
        object? current = source;
        foreach (var segment in propertyPath.Split('.'))
        {
            if (current is null)
            {
                return null;
            }

            var property = current.GetType().GetProperty(segment, BindingFlags.Public | BindingFlags.Instance);
            if (property is not null)
            {
                current = property.GetValue(current);
                continue;
            }

            var field = current.GetType().GetField(segment, BindingFlags.Public | BindingFlags.Instance);
            if (field is null)
            {
                return null;
            }

            current = field.GetValue(current);
        }

        return current;
    }
}
