/*
 * Shows a compact quote grid in one of two layouts, related boards (name and rise percentage) or
 * constituent stocks (adding price and rise speed), over a local list of securities sorted by rise
 * percentage, descending. Each change in the data panel's width rebuilds the headers with column
 * widths that fill that width, then replots. Pointer and grid events raise NameHovered with the
 * mouse args or with null to clear, and a left double-click inside a name cell raises
 * NameActivated. A separate service requests a security's block names and parses them into
 * deduplicated StockRelatedBoard pairs limited to three index markets.
 */
using Avalonia.Controls;
using Avalonia.Input;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Business.Formatting;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Widgets.SecurityPaintGrid;

namespace GalvaRia.Widgets.News;

internal sealed class StockRelatedQuoteGrid : SecurityPaintGridBaseWidget
{
    /// <summary>
    /// True selects the two-column board layout and auto-selection of the first row; false selects
    /// the four-column constituent layout.
    /// </summary>
    private readonly bool _boards;
    /// <summary>
    /// Last floored positive width of the data panel; it stays zero until the first size change,
    /// and while zero TransformHeaderList keeps its default widths.
    /// </summary>
    private int _columnViewportWidth;

    /// <summary>
    /// Carries the mouse args while the pointer is inside a name cell's rect, and null whenever
    /// listeners should drop any hover state.
    /// </summary>
    internal event Action<StockRelatedQuoteGrid, MouseMoveArgs?>? NameHovered;
    internal event Action<Security>? NameActivated;

    internal StockRelatedQuoteGrid(bool boards)
    {
        _boards = boards;
        SecurityGridHelper.TryConfigureExistingSecurityGrid(this, new SecurityGridConfigModel
        {
            CurrentPaintGridType = PaintGridType.SecurityPaintGridBase,
            ReqBlock = Blocks.local_securities,
            BoardType = board_type.related_stock_type,
            SortField = QuoteFields.rise_percentage,
            SortOrder = SortOrder.Descending,
            GridDisplayName = boards ? "关联板块" : "板块成分股",
            DefaultFrozenColumnCount = 1,
            IsSupportGoToQuotationPage = false,
            ExcludedComponents = [PaintGridComponentType.WideSecurityNameCell]
        });
        AutoSelectedFirstSecurity = boards;
        RowDoubleClickBehavior = GridRowActivateBehavior.None;
        GridHeaderHeight = 24;
        // OnPointerPressed divides by RowHeight to map a click's Y to a row, so the two must stay
        // in step.
        _dataProvider.FixedRowHeight = 26;
        _dataProvider.RowHeight = 26;
        IsDrawGridHeaderLines = IsDrawGridDataLines = true;
        ColumnWidthChangeable = false;
        ColumnDraggable = false;
        HorizontalScrollbarIsVisible = false;
        _dataGridPanel.SizeChanged += OnDataGridPanelSizeChanged;
        _dataGridPanel.DrawingPanelNotifyHostEvent += OnGridEvent;
        // Tunnel routing runs these handlers before the panel's own bubbling handlers, so hover is
        // cleared even when the panel handles the press itself.
        _dataGridPanel.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed,
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
        _dataGridPanel.AddHandler(InputElement.PointerWheelChangedEvent, OnPointerWheelChanged,
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    public override SecuritySelectionRole SecuritySelectionRole =>
        SecuritySelectionRole.Receiver;
    protected override bool SupportsActiveScrollSnapshotFromCachedOrder => false;

    internal void ShowSecurities(
        IReadOnlyList<Security> securities,
        IReadOnlyDictionary<Security, string>? names = null)
    {
        // The rows under the pointer are about to change, so any hover is cleared before the list
        // is replaced.
        NameHovered?.Invoke(this, null);
        ClearSelection();
        // Seeds each security with its name and full code through ExtraRealtimeData; passing no
        // names sets it to null, dropping any seed from an earlier call.
        ExtraRealtimeData = names is null ? null : new InitialNames(names);
        OutSetLocalSecurities(securities.ToList());
        // For an empty list, the displayed order, counts, row data, field cache and scrollbar are
        // all reset to zero and the grid is replotted, leaving an empty grid.
        if (securities.Count == 0)
        {
            _dataProvider.ClearDisplayedDataOrder();
            _dataProvider.RowCount = 0;
            _dataProvider.TotalCount = 0;
            _dataProvider.AllDisplayedData.Clear();
            _securityFieldDataCache.Clear();
            SetScrollbarMaxValue(0, false);
            ReplotDataGrid();
        }
    }

    /// <summary>
    /// Returns a new dictionary built from the cached field map, so callers cannot add or remove
    /// entries in the cache; null when the security has no cached fields.
    /// </summary>
    internal IReadOnlyDictionary<QuoteField, object>? Fields(Security security) =>
        _securityFieldDataCache.TryGetValue(security, out var fields)
            ? new Dictionary<QuoteField, object>(fields)
            : null;

    protected override List<RelatedQuotationDefinition> TransformHeaderList(
        List<RelatedQuotationDefinition> list)
    {
        // Reserved only in the shrinking branches below, when the viewport is narrower than the
        // default column total.
        const int scrollbarAndMargin = 60;
        List<RelatedQuotationDefinition> headers;
        if (_boards)
        {
            var nameWidth = 132;
            var percentWidth = 76;
            if (_columnViewportWidth > 0)
            {
                const int actualWidthWithPercentDefaults = 132 + 76;
                var extra = _columnViewportWidth - actualWidthWithPercentDefaults;
                if (extra >= 0)
                {
                    // A fifth of the spare width goes to the percent column, capped at 24, and the
                    // rest to the name. Example: width 300 gives extra 92, percent 76+18=94, name
                    // 132+74=206, totalling 300; width 400 caps percent at 100 and gives the name
                    // 300.
                    var percentTarget = Math.Clamp(extra / 5, 0, 24);
                    var remaining = extra - percentTarget;
                    nameWidth += remaining;
                    percentWidth += percentTarget;
                }
                else
                {
                    // Example: width 150 gives percent clamp(90,56,76)=76 and name 74; width 100
                    // gives percent 56 and name 44. The name never drops below 1.
                    percentWidth = Math.Clamp(_columnViewportWidth - scrollbarAndMargin, 56, 76);
                    nameWidth = Math.Max(1, _columnViewportWidth - percentWidth);
                }
            }

            headers =
            [
                new RelatedQuotationDefinition("名称", (int)QuoteFields.security_name.FieldID, FieldValueColor.code_name,
                    FieldValueFormat.text, nameWidth)
                {
                    alignment = ColumnAlignment.Left
                },
                new RelatedQuotationDefinition("涨幅%", (int)QuoteFields.rise_percentage.FieldID,
                    FieldValueColor.rise_fall_by_zero, FieldValueFormat.percentage, percentWidth)
                {
                    alignment = ColumnAlignment.Right
                }
            ];
        }
        else
        {
            var nameWidth = 120;
            var percentWidth = 76;
            var priceWidth = 78;
            var speedWidth = 72;
            if (_columnViewportWidth > 0)
            {
                const int actualWidthWithPercentDefaults = 120 + 76 + 78 + 72;
                var extra = _columnViewportWidth - actualWidthWithPercentDefaults;
                if (extra >= 0)
                {
                    // Price, percent and speed each get 15% of the spare width and the name takes
                    // what is left, so rounding never changes the total. Example: width 446 gives
                    // extra 100, each target 15, name 175, percent 91, price 93, speed 87, summing
                    // to 446.
                    var percentTarget = (int)Math.Round(extra * 0.15);
                    var priceTarget = (int)Math.Round(extra * 0.15);
                    var speedTarget = (int)Math.Round(extra * 0.15);
                    var remaining = extra - percentTarget - priceTarget - speedTarget;
                    nameWidth += remaining;
                    percentWidth += percentTarget;
                    priceWidth += priceTarget;
                    speedWidth += speedTarget;
                }
                else
                {
                    // Each column is cut in turn from what the margin leaves, within its own floor
                    // and default. Example: width 300 gives 240 to share, percent 76, price 78,
                    // speed 72 and name 74; width 200 gives percent, price and speed 48 each and
                    // name 56.
                    percentWidth = Math.Clamp((_columnViewportWidth - scrollbarAndMargin) / 3, 48, 76);
                    priceWidth = Math.Clamp((_columnViewportWidth - scrollbarAndMargin - percentWidth) / 2, 48, 78);
                    speedWidth = Math.Clamp(_columnViewportWidth - scrollbarAndMargin - percentWidth - priceWidth, 48, 72);
                    nameWidth = Math.Max(1, _columnViewportWidth - percentWidth - priceWidth - speedWidth);
                }
            }

            headers =
            [
                new RelatedQuotationDefinition("名称", (int)QuoteFields.security_name.FieldID,
                    FieldValueColor.code_name, FieldValueFormat.text, nameWidth)
                {
                    alignment = ColumnAlignment.Left
                },
                new RelatedQuotationDefinition("涨幅%", (int)QuoteFields.rise_percentage.FieldID,
                    FieldValueColor.rise_fall_by_zero, FieldValueFormat.percentage, percentWidth)
                {
                    alignment = ColumnAlignment.Right
                },
                new RelatedQuotationDefinition("现价", (int)QuoteFields.latest.FieldID,
                    FieldValueColor.rise_fall_by_preclose, FieldValueFormat.market_precise, priceWidth)
                {
                    alignment = ColumnAlignment.Right
                },
                new RelatedQuotationDefinition("涨速%", (int)QuoteFields.futures_rise_one_minutes.FieldID,
                    FieldValueColor.rise_fall_by_zero, FieldValueFormat.percentage, speedWidth)
                {
                    alignment = ColumnAlignment.Right
                }
            ];
        }

        // The built list is passed to the scheme manager for the related-stock board type, and its
        // result is what the grid uses.
        return GalvaRia.Business.Managers.GridHeaderSchemeManager.Instance
            .ReplacePercentageHeaders(headers, board_type.related_stock_type);
    }

    private void OnDataGridPanelSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Widths are floored to whole pixels, and zero or unchanged widths return early, so
        // headers are rebuilt only on a real change.
        var width = (int)Math.Floor(e.NewSize.Width);
        if (width <= 0 || width == _columnViewportWidth)
            return;
        _columnViewportWidth = width;
        SetHeaderList();
        ReplotDataGrid();
    }

    private void OnGridEvent(PaintGridEventType type, object? sender, DataGridBaseEventArgs? args)
    {
        // Hover args are passed on only when the mouse lies inside the name rect; elsewhere,
        // including when there is no name cell model, listeners get null.
        if (type == PaintGridEventType.MouseMove && args is MouseMoveArgs args2)
        {
            NameHovered?.Invoke(
                this,
                args2.SecurityNameCellModel?.SecurityNameRect.Contains(args2.MousePoint) == true ? args2 : null);
            return;
        }

        if (type is PaintGridEventType.GoToQuotationPage or PaintGridEventType.MouseLeave)
            NameHovered?.Invoke(this, null);
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        NameHovered?.Invoke(this, null);
        // Only left-button double-clicks go further; every other press just clears hover.
        if (e.ClickCount != 2 || !e.GetCurrentPoint(_dataGridPanel).Properties.IsLeftButtonPressed)
            return;
        var point = e.GetPosition(_dataGridPanel);
        // Shifts Y below the header unless it is hidden. Example: header 24, row 26, a click at
        // Y=80 becomes 56 and maps to row 2.
        point = new(point.X, point.Y - (_dataProvider.GridHeaderIsHide ? 0 : _dataProvider.HeaderHeight));
        // A click in the header gives a negative Y, which integer division would truncate to row
        // 0, so negatives map to -1 explicitly.
        var row = point.Y < 0 ? -1 : (int)(point.Y / _dataProvider.RowHeight);
        if (row < 0 || row >= _dataProvider.DisplayedDataOrder.Count)
            return;
        var security = _dataProvider.DisplayedDataOrder[row];
        // Activation needs the point inside the name rect of that row; marking the event handled
        // keeps the press from travelling on.
        if (_dataProvider.TryGetRowData(row, security, out var rowData) &&
            rowData.TryGetValue(QuoteFields.security_name.FieldID, out var name) &&
            name.SecurityNameRect.Contains(point))
        {
            NameActivated?.Invoke(security);
            e.Handled = true;
        }
    }

    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        NameHovered?.Invoke(this, null);
    }

    public override void StopDataFeed()
    {
        // Clears hover before the feed stops.
        NameHovered?.Invoke(this, null);
        base.StopDataFeed();
    }

    public override void Dispose()
    {
        // Removes every handler added in the constructor and drops all event subscribers before
        // the base class disposes.
        _dataGridPanel.SizeChanged -= OnDataGridPanelSizeChanged;
        _dataGridPanel.DrawingPanelNotifyHostEvent -= OnGridEvent;
        _dataGridPanel.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        _dataGridPanel.RemoveHandler(InputElement.PointerWheelChangedEvent, OnPointerWheelChanged);
        NameHovered = null;
        NameActivated = null;
        base.Dispose();
    }
    /// <summary>
    /// Wraps a name map as realtime reply data, giving each security a two-field map of its name
    /// and the string form of its code.
    /// </summary>
    private sealed class InitialNames : IRealTimeReplyData
    {
        public InitialNames(IReadOnlyDictionary<Security, string> names) => data = names.ToDictionary(
            pair => pair.Key,
            pair => new Dictionary<QuoteField, object>
            {
                [QuoteFields.security_name] = pair.Value,
                [QuoteFields.full_code] = pair.Key.Code.ToString()
            });

        public Dictionary<Security, Dictionary<QuoteField, object>> data { get; }
    }
}

internal sealed record StockRelatedBoard(Security Security, string Name);

internal sealed class StockRelatedQuoteService
{
    private IQuoteDataCore quote;

    public StockRelatedQuoteService(IQuoteDataCore quote)
    {
        this.quote = quote;
    }

    internal async Task<IReadOnlyList<StockRelatedBoard>> GetBoardsAsync(Security security, CancellationToken token)
    {
        // WaitAsync ends the wait when the token is cancelled; the check after it also covers a
        // token cancelled just as the request completes.
        var response = await quote.RequestSecurityBlockNamesV2(security).WaitAsync(token);
        token.ThrowIfCancellationRequested();
        // A bad response becomes an InvalidOperationException rather than an empty list.
        return response.IsBad
            ? throw new InvalidOperationException("关联板块查询失败")
            : ParseBoards(response.AsString());
    }

    /// <summary>
    /// Items are split on ';' and fields on ','; field 1 is the name and field 2 the security text.
    /// Items with fewer than three fields or a blank name are skipped, so "a,Metals,X;b,;" yields
    /// at most one board.
    /// </summary>
    internal static IReadOnlyList<StockRelatedBoard> ParseBoards(string response)
    {
        var boards = new List<StockRelatedBoard>();
        var seen = new HashSet<Security>();
        foreach (var item in response.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = item.Split(',');
            if (parts.Length < 3 || string.IsNullOrWhiteSpace(parts[1]))
                continue;
            var security = Security.FromString(parts[2].Trim());
            // Since && binds tighter than ||, an item is skipped when the security is null or bad,
            // or when its market is none of the three index markets.
            if (Security.IsNullOrBad(security) ||
                security.Market != Markets.JalsavanIndex && security.Market != Markets.JalsavanTreeIndustry &&
                security.Market != Markets.ShenWanIndex)
                continue;
            // The first occurrence of a security keeps its name and position; later duplicates are
            // dropped, and the response order is otherwise preserved.
            if (seen.Add(security))
                boards.Add(new(security, parts[1].Trim()));
        }
        return boards;
    }
}
