/*
 * Shows, in a fixed-size window, the records that `ITradeCallerService.GetForQuote` returns for
 * one broker account, as a read-only four-column grid sorted newest first, with a refresh button
 * below it. `LoadRecordsAsync` runs the query away from the UI thread and hands the result to
 * `ApplyRecords` on the UI thread. `ApplyRecords` clears and refills the observable `_rows`
 * collection that the grid is bound to. Failures show an error toast. Every cell comes from
 * `TextCol` and `CreateGridCellText`, and its tooltip is opened and closed by pointer handlers
 * rather than by the tooltip service. `_openRecordCellToolTipOwner` tracks the open tooltip so
 * that only one cell tooltip stays open.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Trade.Widgets.PositionWidget;

internal sealed class ForQuoteRecordsWindow : GalvaRiaWindow
{
    /// <summary>
    /// These brushes are looked up in the theme dictionary once, when the type is initialized, and
    /// every window instance shares them.
    /// </summary>
    private static readonly IBrush WindowBackground = Themes.Brushes["Brush.SurfaceTertiary"];
    private static readonly IBrush TableBackground = Themes.Brushes["Brush.SurfaceQuinary"];
    private static readonly IBrush TableRowBackground = Themes.Brushes["Brush.SurfaceHover"];
    private static readonly IBrush PrimaryText = Themes.Brushes["Brush.TextPrimary"];
    private static readonly IBrush SecondaryText = Themes.Brushes["Brush.TextSecondary"];
    /// <summary>
    /// The design size is also set as both minimum and maximum in the constructor, so the window is
    /// pinned at 520×380.
    /// </summary>
    private const double WindowDesignWidth = 520;
    private const double WindowDesignHeight = 380;
    private const double OuterPadding = 8;
    private const double RecordCellToolTipVerticalOffset = 2;

    /// <summary>
    /// When this is null, `LoadRecordsAsync` shows an error toast and makes no query.
    /// </summary>
    private readonly BrokerAccount? _account;
    private readonly FxDataGrid _grid;
    /// <summary>
    /// This holds the cell host whose tooltip is currently open, or null when none is open.
    /// </summary>
    private Control? _openRecordCellToolTipOwner;
    /// <summary>
    /// This is the grid's `ItemsSource`, so the grid redraws from its change notifications;
    /// `ApplyRecords` is dispatched to the UI thread before it modifies the collection.
    /// </summary>
    private readonly ObservableCollection<ForQuoteRecordRow> _rows = new();

    public ForQuoteRecordsWindow(BrokerAccount? account) : base(
        "期权询价记录",
        null,
        WindowDesignWidth,
        WindowDesignHeight,
        false,
        GalvaRiaWindowCloseMode.Hide,
        true,
        true,
        null)
    {
        _account = account;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        MinWidth = WindowDesignWidth;
        MinHeight = WindowDesignHeight;
        MaxWidth = WindowDesignWidth;
        MaxHeight = WindowDesignHeight;
        CanResize = false;
        CanResize = false;
        ShowMinimizeButton = false;
        ShowMaximizeButton = false;
        ShowCloseButton = true;
        TitleAlignment = GalvaRiaWindowTitleAlignment.Center;
        SetWindowBackgroundKey("Brush.SurfaceTertiary");
        SetWindowShadowMetrics(
            "ShadowLgColor",
            ComponentMetricKeys.ShadowLgOffsetY,
            ComponentMetricKeys.ShadowLgBlur);

        // The grid must exist before `BuildContent` runs, because `BuildContent` places `_grid`
        // into row 0 of the layout.
        _grid = CreateGrid();
        WindowContent = BuildContent();
    }

    /// <summary>
    /// This is called again by the footer's refresh button; each call replaces the whole row set
    /// rather than appending to it.
    /// </summary>
    public async Task LoadRecordsAsync()
    {
        var caller = ServiceLocator.TryGetService<ITradeCallerService>();
        // Both the caller service and the account are required, and a missing one of either is
        // reported with the same toast.
        if (caller == null || _account == null)
        {
            TradeOperationHelper.ShowErrorToast(
                "询价记录查询失败",
                "原因：当前交易接口不支持查询询价记录",
                _account?.AccountID);
            return;
        }

        try
        {
            // Because of `ConfigureAwait(false)`, the continuation may resume off the UI thread,
            // which is why the row update on the next line goes through the dispatcher.
            var result = await caller.GetForQuote(_account).ConfigureAwait(false);
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => ApplyRecords(result));
        }
        catch (System.Exception ex)
        {
            LogHelper.Trade.LogError("[ForQuoteRecordsWindow] LoadRecordsAsync failed: " + ex);
            TradeOperationHelper.ShowErrorToast(
                "询价记录查询失败",
                "原因：" + ex.Message,
                _account?.AccountID);
        }
    }

    /// <summary>
    /// The rows are cleared before the result is checked, so an error result leaves the grid empty
    /// instead of showing stale records.
    /// </summary>
    private void ApplyRecords(ResultInfo<List<ForQuoteInfo>>? result)
    {
        _rows.Clear();
        if (result == null || result.IsError)
        {
            TradeOperationHelper.ShowErrorToast(
                "询价记录查询失败",
                "原因：" + (result?.ErrorMsg ?? "未知错误"),
                _account?.AccountID);
            return;
        }

        // Null data is treated as an empty list. The stable descending sort on the full
        // `InsertTime` puts a 10:15:00 record above a 09:30:05 one.
        foreach (var item in (result.Data ?? new List<ForQuoteInfo>())
                 .OrderByDescending(x => x.InsertTime))
        {
            _rows.Add(new ForQuoteRecordRow(item));
        }
    }

    /// <summary>
    /// The pixel widths 118+160+110+116 add up to 504, which equals the 520 window width minus 2×8
    /// outer padding, so the columns fill the width exactly with horizontal scrolling disabled.
    /// </summary>
    private FxDataGrid CreateGrid()
    {
        var grid = new FxDataGrid
        {
            ItemsSource = _rows,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserResizeColumns = false,
            CanUserReorderColumns = false,
            CanUserSortColumns = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0)
        };
        grid.AreRowDetailsFrozen = true;
        grid.AreRowGroupHeadersFrozen = true;
        ApplyRecordGridStyles(grid);
        grid.Columns.Add(TextCol("询价时间", row => row.InsertTimeText, 118, 96));
        grid.Columns.Add(TextCol("合约代码", row => row.Symbol, 160, 120));
        grid.Columns.Add(TextCol("交易所", row => row.ExchangeText, 110, 88));
        grid.Columns.Add(TextCol("状态", row => row.StatusText, 116, 88));
        return grid;
    }

    private Control BuildContent()
    {
        // With rows `*,Auto`, the footer takes its natural height and the grid fills the remaining
        // height.
        var outer = new FxGrid
        {
            RowDefinitions = new RowDefinitions("*,Auto")
        };

        Grid.SetRow(_grid, 0);
        outer.Children.Add(_grid);

        var footer = BuildFooter();
        Grid.SetRow(footer, 1);
        outer.Children.Add(footer);

        return new FxBorder
        {
            Background = WindowBackground,
            Padding = new Thickness(OuterPadding),
            Child = outer
        };
    }

    private Control BuildFooter()
    {
        var button = new FxButton
        {
            Content = "刷新",
            MinWidth = 76,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Right,
            FontWeight = FontWeight.Medium,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Size = GalvaRiaControlSize.Medium,
            BorderThickness = new Thickness(0)
        };
        button.SetFontSizeKey(FontKeys.Smallest);
        button.SetBackgroundKey("Brush.SurfaceButtonBase");
        button.SetForegroundKey("Brush.TextPrimary");
        button.SetBorderBrushKey("Brush.Transparent");
        // The handler awaits `LoadRecordsAsync`, whose own try/catch handles query failures.
        button.Click += async (_, _) => await LoadRecordsAsync();
        return new FxBorder
        {
            Padding = new Thickness(0, OuterPadding, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = button
        };
    }

    /// <summary>
    /// The scroll viewer and its presenter get the table brush so that the empty area below the
    /// last row matches the rows. The header template renders each column header as plain,
    /// non-wrapping text taken from `ToString()`.
    /// </summary>
    private static void ApplyRecordGridStyles(FxDataGrid grid)
    {
        grid.Styles.Add(new Style(x => x.OfType<ScrollViewer>())
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, TableBackground) }
        });

        grid.Styles.Add(new Style(x => x.OfType<ScrollContentPresenter>())
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, TableBackground) }
        });

        var headerTemplate = new FuncDataTemplate<object?>((value, _) =>
        {
            var header = new FxTextBlock
            {
                Text = value?.ToString() ?? string.Empty,
                Foreground = SecondaryText,
                TextWrapping = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(0),
                Padding = new Thickness(0)
            };
            header.SetFontSizeKey(FontKeys.Smallest);
            return header;
        });

        // The alternating brush equals the row brush, and alternation is turned off, so every row
        // looks the same; hover and selection share a single highlight brush.
        grid.ApplyGalvaRiaDataGridStyle(new FxDataGridStyleOptions
        {
            Background = TableBackground,
            Foreground = PrimaryText,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HeaderBackground = TableBackground,
            HeaderForeground = SecondaryText,
            HeaderBorderBrush = Brushes.Transparent,
            HeaderHoverBackground = TableBackground,
            HeaderBorderThickness = new Thickness(0),
            HeaderPadding = new Thickness(8, 0, 8, 0),
            HeaderTemplate = headerTemplate,
            RowBackground = TableBackground,
            AlternatingRowBackground = TableBackground,
            RowHoverBackground = TableRowBackground,
            SelectedRowBackground = TableRowBackground,
            CellBorderBrush = Brushes.Transparent,
            CellBorderThickness = new Thickness(0),
            CellPadding = new Thickness(8, 0, 8, 0),
            RowHeight = 24,
            HeaderHeight = 32,
            MinColumnWidth = 48,
            GridLinesVisibility = DataGridGridLinesVisibility.None,
            UseAlternatingRows = false
        });
    }

    /// <summary>
    /// Each row copies its display strings out of `ForQuoteInfo` when it is constructed, so cells
    /// only read fixed properties.
    /// </summary>
    private sealed class ForQuoteRecordRow
    {
        public ForQuoteRecordRow(ForQuoteInfo info)
        {
            // Only the time of day is shown; the date is dropped from the display, although the
            // sort uses the full timestamp.
            InsertTimeText = info.InsertTime.ToString("HH:mm:ss");
            Symbol = info.Symbol ?? string.Empty;
            ExchangeText = info.Exchange.GetEnumDescription();
            // `StatusMsg` wins whenever it is non-null, even when it is empty; the enum
            // description is used only when `StatusMsg` is null.
            StatusText = info.StatusMsg ?? info.ForQuoteStatus.GetEnumDescription();
        }

        public string InsertTimeText { get; }
        public string Symbol { get; }
        public string ExchangeText { get; }
        public string StatusText { get; }
    }

    /// <summary>
    /// This builds a template column whose cells pass the selector's string to
    /// `CreateGridCellText`; a null row item renders as empty text. Every caller shown uses the
    /// default pixel unit.
    /// </summary>
    private DataGridTemplateColumn TextCol(
        string header,
        System.Func<ForQuoteRecordRow, string> valueSelector,
        double width,
        double minWidth,
        DataGridLengthUnitType unitType = DataGridLengthUnitType.Pixel)
    {
        return new DataGridTemplateColumn
        {
            Header = header,
            Width = new DataGridLength(width, unitType),
            MinWidth = minWidth,
            CellTemplate = new FuncDataTemplate<ForQuoteRecordRow?>((row, _) =>
            {
                return CreateGridCellText(
                    row == null
                        ? string.Empty
                        : valueSelector(row));
            })
        };
    }

    private Control CreateGridCellText(string text)
    {
        var textBlock = new FxTextBlock
        {
            Text = text,
            Foreground = PrimaryText,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextAlignment = TextAlignment.Left
        };
        textBlock.SetFontSizeKey(FontKeys.Smallest);
        // The transparent background makes the whole cell area hit-testable, so pointer enter and
        // exit track the cell and not just the text glyphs.
        var host = new FxBorder
        {
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = textBlock
        };
        // Empty cells get no tooltip and no pointer handlers.
        if (!string.IsNullOrEmpty(text))
        {
            ToolTip.SetTip(host, CreateRecordCellToolTip(text));
            ToolTip.SetPlacement(host, PlacementMode.BottomEdgeAlignedLeft);
            ToolTip.SetVerticalOffset(host, RecordCellToolTipVerticalOffset);
            // The built-in tooltip service is disabled so that it does not open or close this tip
            // on its own timing; the pointer handlers below control it.
            ToolTip.SetServiceEnabled(host, false);
            host.PointerEntered += (_, _) => ShowRecordCellToolTip(host);
            host.PointerExited += (_, e) =>
            {
                // The tip closes only if the pointer position actually lies outside the host, so
                // an exit event that is raised while the pointer is still over the cell leaves the
                // tip open.
                if (!IsPointerInsideRecordCell(host, e))
                    HideRecordCellToolTip(host);
            };
            // When a cell leaves the visual tree, for example when the grid rebuilds after a
            // refresh, its tip is closed and its tracking entry is cleared.
            host.DetachedFromVisualTree += (_, _) => HideRecordCellToolTip(host);
        }

        return host;
    }

    /// <summary>
    /// `Bounds` is expressed in the parent's coordinates, so it is rebuilt at the origin to compare
    /// against a position relative to the owner. For example, a host sized 110×24 at (200,48)
    /// becomes (0,0,110,24), and a pointer at (50,10) is inside.
    /// </summary>
    private static bool IsPointerInsideRecordCell(Control owner, PointerEventArgs e)
    {
        var bounds = owner.Bounds;
        bounds = new Rect(bounds.Size);
        return bounds.Contains(e.GetPosition(owner));
    }

    private void ShowRecordCellToolTip(Control owner)
    {
        // The previously open tip on another cell is closed first, which keeps at most one cell
        // tooltip open.
        if (_openRecordCellToolTipOwner != null && _openRecordCellToolTipOwner != owner)
            ToolTip.SetIsOpen(_openRecordCellToolTipOwner, false);

        _openRecordCellToolTipOwner = owner;
        // Setting the tip closed and then open forces it to reopen even if it is already marked
        // open.
        ToolTip.SetIsOpen(owner, false);
        ToolTip.SetIsOpen(owner, true);
    }

    private void HideRecordCellToolTip(Control owner)
    {
        ToolTip.SetIsOpen(owner, false);
        // Tracking is cleared only when it refers to this owner, so hiding an older cell does not
        // forget the tip that is currently open.
        if (_openRecordCellToolTipOwner == owner)
            _openRecordCellToolTipOwner = null;
    }

    private static FxToolTip CreateRecordCellToolTip(string text)
    {
        // Trimming and wrapping are both off, so the tooltip shows the cell's full text on one
        // line.
        var tip = new FxTextBlock
        {
            Text = text,
            TextTrimming = TextTrimming.None,
            TextWrapping = TextWrapping.NoWrap,
            MaxLines = 0
        };
        tip.SetFontSizeKey(FontKeys.Smallest);
        tip.SetForegroundKey("Brush.TextPrimary");

        return new FxToolTip
        {
            Content = tip
        };
    }
}
