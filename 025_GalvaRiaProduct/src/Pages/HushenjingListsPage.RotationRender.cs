/*
 * Renders the sector rotation board, lets the user pick sectors from it, keeps sector-name colours
 * current, tears the page down, and runs the quote filter flyout with its new-listing exclusion.
 * RenderRotation builds a board through HushenjingListModel from either daily ranks or raw
 * rotation data, filters it, and hands it to RotationTable. RotationTable lays out a left rank
 * grid and a horizontally scrolling grid of date columns, filling both through AddRotationCell.
 * AddRotationCell records every sector-name label in _rotationNameCells, and
 * QueueRotationNameColors later recolours those labels on the UI thread when watch-list or
 * quote-mark events arrive. Dispose unsubscribes those events first and then releases timers,
 * cancellation sources and child views.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Formatting;
using GalvaRia.Http;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage : UserControl, IDisposable, IMarketNavigationPage
{
    /// <summary>
    /// A named sector part with an id and its member securities.
    /// </summary>
    private sealed record ConceptPart(string Id, string Name, IReadOnlyList<Security> Members);
    private sealed partial record ConceptCatalog(
        IniDictionary Links,
        IReadOnlyDictionary<string, IReadOnlyList<ConceptPart>> Parts,
        IReadOnlyDictionary<string, IReadOnlyList<ConceptPart>> IndustryParts,
        IReadOnlyDictionary<string, string> IndustryParentIds);

    /// <summary>
    /// Rebuilds the whole board. It needs the status label, the host and at least one data source,
    /// so it does nothing until one of the two loads has finished.
    /// </summary>
    void RenderRotation()
    {
        if (_rotationStatus is null || _rotationHost is null ||
            (_rotationData is null && _rotationDailyRanks is null)) return;
        // Daily ranks take precedence over raw rotation data. Only the raw-data path applies the
        // top-10 cut and the ascending flag.
        var board = _rotationDailyRanks is { } daily
            ? HushenjingListModel.BuildRotationRanks(daily, _rotationDays)
            : HushenjingListModel.BuildRotation(
                _rotationData!, _rotationDays, top: 10, ascending: _rotationAscending);
        _rotationStatus.Text = HushenjingListModel.RotationStatusText(
            board, _rotationAscending, _rotationFailed, _rotationTotal, _rotationCatalogComplete,
            HushenjingListModel.RotationMetricOptions[_rotationMetricIndex]);
        // A load error is added after the model's status text and asks the user to retry.
        if (_rotationError.Length > 0)
            _rotationStatus.Text += $"；{_rotationError}，可点击重试";
        // The status line and retry button appear only when something failed. The status text is
        // still set when they are hidden, because the empty-state panel below reuses it.
        var needsAttention = _rotationFailed > 0 || _rotationError.Length > 0;
        _rotationStatus.IsVisible = needsAttention;
        if (_rotationRetry is not null) _rotationRetry.IsVisible = needsAttention;
        var visibleBoard = HushenjingListModel.FilterRotation(board, _rotationFilter, _rotationSectors);
        // Separates "the filter removed every rank" from "the board itself is empty". Only the
        // first case offers the clear-search button.
        _rotationNoMatches = board.Ranks.Count > 0 && visibleBoard.Ranks.Count == 0;
        // Cleared before the table is rebuilt so that labels from the previous table are no longer
        // recoloured.
        _rotationNameCells.Clear();
        if (_rotationNoMatches)
        {
            var clear = new FxButton { Content = "清除搜索", HorizontalAlignment = HorizontalAlignment.Center };
            clear.Click += (_, _) =>
            {
                // Only resets the search box text; nothing here re-renders the board.
                if (_rotationSearchBox is not null) _rotationSearchBox.Text = string.Empty;
            };
            _rotationHost.Content = new FxStackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new GalvaRiaEmptyStatePanel("未找到匹配板块"),
                    clear
                }
            };
        }
        else
        {
            // An empty board shows the status text. The fixed message is used only when that text
            // is null.
            _rotationHost.Content = board.Ranks.Count == 0
                ? new GalvaRiaEmptyStatePanel(_rotationStatus.Text ?? "当前无可用排名数据，请重试")
                : RotationTable(visibleBoard);
        }
        // Board dates must be yyyyMMdd strings, parsed with the invariant culture; any other form
        // throws FormatException.
        _rotationDates = [.. board.Dates.Select(day => DateTime.ParseExact(
            day, "yyyyMMdd", CultureInfo.InvariantCulture))];
        _rotationSelectableDates = BuildRotationSelectableDates(_rotationDates);
        UpdateRotationTradingDate();
        RefreshRotationMembers();
        // When no valid sector is linked, the first visible rank is picked so the member list has
        // a sector to show.
        if (Security.IsNullOrBad(_linkedSector) && visibleBoard.Ranks.Count > 0)
            PickRotationSector(visibleBoard.Ranks[0].Sector);
    }
    /// <summary>
    /// A sector tapped in a date column passes its day, which fixes the selected date and is
    /// persisted. Without a day, only-latest mode jumps to the last board date; otherwise the
    /// current date is kept.
    /// </summary>
    void PickRotationSector(string name, string? day = null)
    {
        if (day is not null)
        {
            _rotationSelectedDate = DateTime.ParseExact(day, "yyyyMMdd", CultureInfo.InvariantCulture);
            if (_rotationDateNotice is not null) _rotationDateNotice.IsVisible = false;
            PersistRotationState();
        }
        else if (_rotationOnlyLatest && _rotationDates.Length > 0)
            _rotationSelectedDate = _rotationDates[^1];
        UpdateRotationTradingDate();
        // Only names present in _rotationSectors are forwarded for selection, but members are
        // refreshed either way.
        if (_rotationSectors.TryGetValue(name, out var sector))
            OnSectorSelected(sector, _tableGeneration);
        RefreshRotationMembers();
    }

    Control RotationTable(HushenjingRotationBoard board)
    {
        // The left rank list shows at most ten ranks, whatever the board holds.
        var visibleRanks = board.Ranks.Take(10).ToArray();
        // Date columns are shown newest-first by reversing model order. For example, with three
        // dates the columns show model indices 2, 1, 0.
        var dateOrder = Enumerable.Range(0, board.Dates.Count).Reverse().ToArray();
        var root = new FxGrid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var left = new FxGrid { RowDefinitions = new RowDefinitions("Auto,*") };
        // Each date column is 160 px wide, so five dates give an 800 px right grid.
        var right = new FxGrid { RowDefinitions = new RowDefinitions("Auto,*"), Width = 160d * board.Dates.Count };
        var leftHeader = new FxGrid { ColumnDefinitions = new ColumnDefinitions("32,120,Auto"), MinHeight = 26 };
        var leftRows = new FxGrid { ColumnDefinitions = new ColumnDefinitions("32,120,Auto") };
        var rightHeader = new FxGrid { MinHeight = 26 };
        var rightRows = new FxGrid();
        for (var column = 0; column < board.Dates.Count; column++)
        {
            rightHeader.ColumnDefinitions.Add(new ColumnDefinition(160, GridUnitType.Pixel));
            rightRows.ColumnDefinitions.Add(new ColumnDefinition(160, GridUnitType.Pixel));
        }
        for (var row = 0; row < visibleRanks.Length; row++)
            leftRows.RowDefinitions.Add(new RowDefinition(GridLength.Auto) { MinHeight = 26 });
        // The right grid gets as many rows as its longest date column. The empty check is needed
        // because Max throws on an empty sequence.
        var rowCount = board.Columns.Count == 0 ? 0 : board.Columns.Max(column => column.Count);
        for (var row = 0; row < rowCount; row++)
            rightRows.RowDefinitions.Add(new RowDefinition(GridLength.Auto) { MinHeight = 26 });
        // The rank header spans no columns and sits only over the sector-name column.
        AddRotationCell(leftHeader, 0, 1, "上榜频次排名", header: true);
        for (var column = 0; column < dateOrder.Length; column++)
            AddRotationCell(rightHeader, 0, column, board.Dates[dateOrder[column]], header: true);
        for (var row = 0; row < visibleRanks.Length; row++)
        {
            var rank = visibleRanks[row];
            var zebra = row % 2 == 1;
            AddRotationCell(leftRows, row, 0, rank.Rank.ToString(), header: false, zebra: zebra);
            AddRotationCell(leftRows, row, 1, rank.Sector, header: false, zebra: zebra);
            // The count cell is flagged as an action, so it gets the brand colour and is never
            // treated as a sector link.
            AddRotationCell(leftRows, row, 2, $"{rank.Count}次", header: false, zebra: zebra, action: true);
        }
        for (var column = 0; column < dateOrder.Length; column++)
        {
            var modelColumn = dateOrder[column];
            for (var row = 0; row < board.Columns[modelColumn].Count; row++)
            {
                var name = board.Columns[modelColumn][row];
                // Empty names leave a gap in the column, and zebra striping still follows the row
                // index.
                if (name.Length > 0)
                    AddRotationCell(
                        rightRows, row, column, name, header: false,
                        date: board.Dates[modelColumn], dateIndex: modelColumn, zebra: row % 2 == 1);
            }
        }
        // Each grid scrolls vertically on its own. Horizontal scrolling is disabled here because
        // the outer container handles it for the right side.
        var leftScroll = new FxScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = leftRows
        };
        var rightScroll = new FxScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = rightRows
        };
        AutomationProperties.SetName(leftScroll, "累计上榜排名");
        AutomationProperties.SetName(rightScroll, "每日板块排名");
        left.Children.Add(leftHeader);
        Grid.SetRow(leftScroll, 1); left.Children.Add(leftScroll);
        right.Children.Add(rightHeader);
        Grid.SetRow(rightScroll, 1); right.Children.Add(rightScroll);
        // Wrapping the header and the rows in one horizontal scroller keeps the date headers
        // aligned with their columns.
        var rightContainer = new FxScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = right
        };
        Grid.SetColumn(rightContainer, 1);
        root.Children.Add(left);
        root.Children.Add(rightContainer);
        return root;
    }

    /// <summary>
    /// Adds one text cell of the rotation table. Header cells use the secondary text colour and
    /// the action cell the brand colour. A cell whose text names a loaded sector takes the
    /// watch-list/quote-mark name colour and picks that sector when tapped, on its board date when
    /// it sits in a date column.
    /// </summary>
    void AddRotationCell(FxGrid grid, int row, int column, string text, bool header,
        bool zebra = false, bool action = false, string? date = null, int dateIndex = -1)
    {
        var label = new FxTextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.SetFontSizeKey(FontKeys.Smaller);
        var cell = new FxBorder { Child = label, Padding = new Thickness(8, 0), MinHeight = 26 };
        // Zebra striping is independent of text colour and applies to header-free rows only when
        // the caller asks for it.
        if (zebra) cell.SetBackgroundKey("Brush.SurfaceQuaternaryTrans");
        // Colour precedence is header, then action, then known sector, then primary. Rank numbers
        // in the first column also go through the sector lookup.
        if (header)
            label.SetForegroundKey("Brush.TextSecondary");
        else if (action)
            label.SetForegroundKey("Brush.TextBrand");
        else if (_rotationSectors.TryGetValue(text, out var sector))
        {
            // Kept so watch-list and quote-mark changes can recolour the name later.
            _rotationNameCells.Add((label, sector));
            // The second argument is false here as well as in the later recolour, so both give the
            // same brush key.
            label.SetForegroundKey(FieldColorKeyConverter.ResolveSecurityNameBrushKey(sector, false));
            cell.Cursor = new Cursor(StandardCursorType.Hand);
            // Cells in the left column pass a null date, so tapping them follows
            // PickRotationSector's no-day rules.
            cell.Tapped += (_, _) => PickRotationSector(text, date);
        }
        else
            label.SetForegroundKey("Brush.TextPrimary");
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }
    /// <summary>
    /// Null or NaN values show the model's missing marker. An infinite value shows as ∞ only for
    /// metric index 2.
    /// </summary>
    string FormatRotationValue(Security security, double? value)
    {
        if (value is null || double.IsNaN(value.Value)) return HushenjingListModel.Missing;
        if (_rotationMetricIndex == 2 && double.IsPositiveInfinity(value.Value)) return "∞";
        // Metric index 2 has no quote field of its own and falls through to QuoteFields.zero with
        // text format, as do unknown indices.
        var field = _rotationMetricIndex switch
        {
            0 => QuoteFields.rise_percentage,
            1 => QuoteFields.ZHANGDIFU_5D,
            3 => QuoteFields.rise_limit_count,
            4 => QuoteFields.DDE_MONEY,
            5 => QuoteFields.transaction_amount,
            _ => QuoteFields.zero
        };
        FieldValueFormat format = _rotationMetricIndex switch
        {
            0 or 1 => FieldValueFormat.percentage,
            3 or 4 or 5 => FieldValueFormat.number,
            _ => FieldValueFormat.text
        };
        return FieldTextConverter.Convert(security, field, value.Value, format, null);
    }

    /// <summary>
    /// Both event handlers route to the same recolour, ignoring their arguments.
    /// </summary>
    void OnRotationWatchListChanged(WatchListType type, WatchListMutationResult _)
        => QueueRotationNameColors();

    void OnRotationQuoteMarkChanged(Security security)
        => QueueRotationNameColors();

    private void QueueRotationNameColors()
    {
        // 自选/影子变更会在推送线程发布，需回 UI 线程刷新名称颜色。
        Dispatcher.UIThread.Post(() =>
        {
            // The posted work can run after Dispose, and by then _rotationNameCells has been
            // cleared.
            if (_disposed) return;
            foreach (var (nameText, security) in _rotationNameCells)
                nameText.SetForegroundKey(FieldColorKeyConverter.ResolveSecurityNameBrushKey(security, false));
        });
    }

    /// <summary>
    /// Guarded by _disposed so that repeated calls are harmless. Event handlers are removed first
    /// so that no new recolour gets queued during teardown.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_watchListService is not null)
            _watchListService.WatchListChanged -= OnRotationWatchListChanged;
        if (_quoteMarkService is not null)
        {
            _quoteMarkService.QuoteMarkChanged -= OnRotationQuoteMarkChanged;
            _quoteMarkService.QuoteMarksReloaded -= QueueRotationNameColors;
        }
        _rotationNameCells.Clear();
        _timer.Stop();
        _connectFunds?.Dispose();
        _body.Dispose();
        // Cancelled before it is disposed, so pending link work sees cancellation rather than a
        // disposed source.
        _linkCts.Cancel();
        _linkCts.Dispose();
        DetachSectorLink();
        _tableSlot.Content = null;        // 绑定盘面若仍泊在此，随后续释放一起收掉
        UnbindSelectionHandlers();
        _views.Clear();
        _ipoBrowser?.Dispose();
        _ipoBrowser = null;
        _panorama = null;
    }

    /// <summary>
    /// 盘面报价过滤：将存量股筛选参数的简短提示、三类 checkbox 与“新股在N天内不显示”
    /// 横向收纳到同一行浮层。
    /// </summary>
    async Task OpenQuoteFilterAsync()
    {
        // Each checkbox starts from the boards already excluded.
        var cyb = new CheckBox { Content = "创业板", IsChecked = _excludedBoards.Contains(Blocks.cyb) };
        var star = new CheckBox { Content = "科创板", IsChecked = _excludedBoards.Contains(Blocks.KCB) };
        var beijing = new CheckBox { Content = "北交所", IsChecked = _excludedBoards.Contains(Blocks.sh_t) };
        var newEnabled = new CheckBox { Content = "新股在", IsChecked = _excludeNewListings };
        // The day count is limited to 1–999 whole days.
        var days = new NumericUpDown
        {
            Width = 66, Minimum = 1, Maximum = 999, Increment = 1,
            FormatString = "0", Value = _newListingDays
        };
        AutomationProperties.SetName(days, "新股天数");
        var hint = new FxTextBlock
        {
            Text = "上证、深证、北证主板",
            VerticalAlignment = VerticalAlignment.Center
        };
        hint.SetForegroundKey("Brush.TextBrand");
        var tips = new FxWrapPanel { Orientation = Orientation.Horizontal };
        tips.Children.Add(hint);
        tips.Children.Add(cyb);
        tips.Children.Add(star);
        tips.Children.Add(beijing);
        tips.Children.Add(newEnabled);
        tips.Children.Add(days);
        var daysSuffix = new FxTextBlock
        {
            Text = "天内不显示",
            VerticalAlignment = VerticalAlignment.Center
        };
        daysSuffix.SetForegroundKey("Brush.TextSecondary");
        tips.Children.Add(daysSuffix);

        var flyout = new Flyout { Content = tips };
        // The task finishes on the first close; TrySetResult lets a second close event pass
        // silently.
        var closed = new TaskCompletionSource();
        flyout.Closed += (_, _) => closed.TrySetResult();
        flyout.ShowAt(this);
        await closed.Task;
        // The page may have been disposed while the flyout was open, and then nothing is applied.
        if (_disposed) return;

        // Choices are applied only once the flyout closes, and every close applies them because
        // there is no cancel path.
        SetBoardExcluded(Blocks.cyb, cyb.IsChecked == true);
        SetBoardExcluded(Blocks.KCB, star.IsChecked == true);
        SetBoardExcluded(Blocks.sh_t, beijing.IsChecked == true);
        _excludeNewListings = newEnabled.IsChecked == true;
        // A cleared box keeps the previous day count, and the cast drops any fraction.
        _newListingDays = (int)(days.Value ?? _newListingDays);
        PersistQuoteFilter();
    }

    /// <summary>
    /// Saves the three board flags and the new-listing settings as one record.
    /// </summary>
    private void PersistQuoteFilter()
        => HushenjingQuoteFilterStore.Save(new(
            _excludedBoards.Contains(Blocks.cyb), _excludedBoards.Contains(Blocks.KCB),
            _excludedBoards.Contains(Blocks.sh_t),
            _excludeNewListings, _newListingDays));

    /// <summary>普通 A 股的新股识别只依赖 SSRQ。</summary>
    private static async Task<IReadOnlyList<Security>> ExcludeNewListingsAsync(
        IQuoteDataCore quote, IReadOnlyList<Security> securities, int days,
        CancellationToken token)
    {
        // The date is taken from server time, not local time, so the day cut-off follows the
        // server clock.
        var today = DateTimeService.ServerTime.Date;
        var result = new List<Security>();
        // Requests go out in chunks of 500. For example, 1,234 securities need three requests of
        // 500, 500 and 234.
        foreach (var batch in securities.Chunk(500))
        {
            // Cancellation is checked before and after each request, so a cancelled run stops
            // between batches.
            token.ThrowIfCancellationRequested();
            var data = await quote.RequestRealtimeV2(batch, [QuoteFields.SSRQ]);
            token.ThrowIfCancellationRequested();
            foreach (var security in batch)
            {
                object? value = null;
                // A missing response fails the whole filter instead of returning a partial list.
                if (data?.data is null) throw new InvalidOperationException("证券上市日期读取失败，请稍后重试");
                data.data.TryGetValue(security, out var fields);
                // A security or field missing from the response leaves value null, which reaches
                // the model filter as an empty string.
                fields?.TryGetValue(QuoteFields.SSRQ, out value);
                if (HushenjingListModel.PassesNewListingFilter(
                    Convert.ToString(value, CultureInfo.InvariantCulture), today, days))
                    result.Add(security);
            }
        }
        return result;
    }

    void OnTimerTick(object? sender, EventArgs e)
    {
        OnTick();
    }

    /// <summary>
    /// Attaching starts the timer and refreshes rotation members; detaching stops the timer and
    /// cancels rotation history loading.
    /// </summary>
    void OnPageAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _timer.Start();
        RefreshRotationMembers();
    }

    void OnPageDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _timer.Stop();
        CancelRotationHistory();
    }

    /// <summary>
    /// Returns only finite, non-negative whole numbers. For example, 3.0 gives 3, while 2.5, −1 or
    /// a missing field (read as NaN) give null.
    /// </summary>
    static double? ReadWholeNumber(QuoteField field, IReadOnlyDictionary<QuoteField, object> values)
    {
        var value = values.TryGetValue(field, out var raw)
            ? new FieldValue(raw).ValueAsDouble() : double.NaN;
        return double.IsFinite(value) && value >= 0 && value == Math.Truncate(value)
            ? value : null;
    }

    /// <summary>
    /// Adds or removes the block from the excluded set according to the checkbox state.
    /// </summary>
    void SetBoardExcluded(Block block, bool excluded)
    {
        if (excluded) _excludedBoards.Add(block);
        else _excludedBoards.Remove(block);
    }
}
