/*
 * Shows two linked lists side by side: on the left, the boards related to the current security,
 * and on the right, the member securities of whichever board is selected there, plus a delayed
 * hover preview card. Assigning `security` or calling `StartDataFeed` runs `LoadBoardsAsync`,
 * which fills the left grid. A selection in the left grid reaches `OnBoardSelected`, which runs
 * `LoadStocksAsync` for that board. Each kind of request owns one `CancellationTokenSource` field
 * that is cancelled before it is replaced, and results are dropped once their token fires or the
 * widget is stopped or disposed. `ClosePreview` tears down the hover popup whenever the security,
 * the selection, the size or the feed state changes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Interface;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets.News;

/// <summary>所属板块与板块成分股的左右关联行情 widget。</summary>
internal sealed class StockRelatedQuotesWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver
{
    /// <summary>
    /// Fields fetched by `LoadPreviewQuoteAsync` for the hover card's realtime quote line.
    /// </summary>
    private static readonly QuoteField[] PreviewQuoteFields =
    {
        QuoteFields.latest,
        QuoteFields.prev_close,
        QuoteFields.rise_amount,
        QuoteFields.rise_percentage
    };

    private readonly IQuoteDataCore _quote;
    private readonly StockRelatedQuoteService _relations;
    /// <summary>
    /// The left grid; its selection change drives what the right grid `_stocks` loads.
    /// </summary>
    private readonly StockRelatedQuoteGrid _boards;
    private readonly StockRelatedQuoteGrid _stocks;
    private readonly GalvaRiaEmptyStatePanel _boardState;
    private readonly GalvaRiaEmptyStatePanel _stockState;
    /// <summary>
    /// One trend feed shared by every preview; `ClosePreview` stops it each time, so it follows the
    /// latest hovered security.
    /// </summary>
    private readonly BottomIndexTrendFeed _previewFeed;
    private readonly FxButton _retry;
    /// <summary>
    /// Holds the left status text and the retry button, so both are shown or hidden together over
    /// the board grid.
    /// </summary>
    private readonly Control _boardStateHost;
    /// <summary>
    /// Each source belongs to one request kind and is cancelled through `Cancel` before a new one
    /// is stored, so a response that arrives after that can detect it is stale.
    /// </summary>
    private CancellationTokenSource? _boardRequest;
    private CancellationTokenSource? _stockRequest;
    private CancellationTokenSource? _hover;
    private FxPopup? _popup;
    /// <summary>
    /// `BadSecurity` is the "nothing chosen" value; `Security.IsNullOrBad` checks against it
    /// throughout.
    /// </summary>
    private Security _security = Security.BadSecurity;
    private Security _selectedBoard = Security.BadSecurity;
    private Security _hoverSecurity = Security.BadSecurity;
    private StockRelatedQuoteGrid? _hoverGrid;
    /// <summary>
    /// Gates both starting loads and applying their results; a load that finishes while this is
    /// false is discarded.
    /// </summary>
    private bool _started;
    private bool _disposed;

    internal StockRelatedQuotesWidget()
    {
        _quote = ServiceLocator.GetService<IQuoteDataCore>();
        _boards = new StockRelatedQuoteGrid(true);
        _stocks = new StockRelatedQuoteGrid(false);
        _boardState = new GalvaRiaEmptyStatePanel
        {
            Text = "请选择证券"
        };
        _stockState = new GalvaRiaEmptyStatePanel
        {
            Text = "暂无关联板块成分股"
        };
        _retry = new FxButton
        {
            Content = "重试",
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            IsVisible = false
        };
        _relations = new StockRelatedQuoteService(_quote);
        _previewFeed = new BottomIndexTrendFeed(_quote);
        // 左侧列表与额外状态层共用同一卡片容器，避免加载/空态提示位于表格外部。
        _boardState.BindBackgroundBrush("Brush.SurfaceSecondary");
        _stockState.BindBackgroundBrush("Brush.SurfaceSecondary");
        // 统一容器提供背景与缝线；两个表格仅保留各自滚动职责。
        var root = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,3*"),
            ColumnSpacing = 1
        };
        // The divider brush on the root shows through the 1-unit column spacing between the two
        // cards.
        root.SetBackgroundKey("Brush.Divider08");
        var boardCard = new FxGrid();
        boardCard.SetBackgroundKey("Brush.SurfaceSecondary");
        var boardStatePanel = new FxStackPanel { VerticalAlignment = VerticalAlignment.Center };
        boardStatePanel.Children.Add(_boardState);
        boardStatePanel.Children.Add(_retry);
        _boardStateHost = boardStatePanel;
        boardCard.Children.Add(_boards);
        // Added after the grid, so in the shared cell it is drawn on top; visibility is still
        // toggled so only one is visible.
        boardCard.Children.Add(boardStatePanel);
        var stockCard = new FxGrid();
        stockCard.SetBackgroundKey("Brush.SurfaceSecondary");
        stockCard.Children.Add(_stocks);
        stockCard.Children.Add(_stockState);
        root.Children.Add(boardCard);
        root.AddElement(stockCard, 1, 0);
        Content = root;
        // Both grids start hidden behind status text until a security is set and the feed is
        // started.
        UpdateBoardPresentation("请选择证券");
        UpdateStockPresentation("暂无关联板块成分股");
        // Every handler attached here is detached again in `Dispose`.
        _boards.SecuritySelectionChanged += OnBoardSelected;
        _boards.NameHovered += OnNameHovered;
        _stocks.NameHovered += OnNameHovered;
        _boards.NameActivated += Navigate;
        _stocks.NameActivated += Navigate;
        _retry.Click += OnRetry;
        SizeChanged += OnSizeChanged;
    }

    /// <summary>设置当前证券并重新加载关联板块。</summary>
    public Security security
    {
        get => _security;
        set
        {
            // Reassigning the same security does nothing, so no reload and no flicker.
            if (_disposed || _security == value)
            {
                return;
            }
            // Both in-flight requests are cancelled first; their continuations check the token
            // after awaiting, so a late answer for the old security is not rendered.
            Cancel(ref _boardRequest);
            Cancel(ref _stockRequest);
            ClosePreview();
            _security = value;
            _selectedBoard = Security.BadSecurity;
            _boards.ShowSecurities(Array.Empty<Security>());
            _stocks.ShowSecurities(Array.Empty<Security>());
            UpdateBoardPresentation("关联板块加载中…");
            UpdateStockPresentation("成分股加载中…");
            // Before `StartDataFeed` only the UI is reset; the load runs later from
            // `StartDataFeed` using the stored `_security`.
            if (_started)
            {
                _ = LoadBoardsAsync();
            }
        }
    }

    /// <inheritdoc />
    public override void StartDataFeed()
    {
        if (_started || _disposed)
        {
            return;
        }
        _started = true;
        _ = LoadBoardsAsync();
    }

    /// <inheritdoc />
    public override void StopDataFeed()
    {
        // Clearing the flag makes any load already past its await drop its result; the grids keep
        // their rows but stop their own feeds.
        _started = false;
        Cancel(ref _boardRequest);
        Cancel(ref _stockRequest);
        ClosePreview();
        _boards.StopDataFeed();
        _stocks.StopDataFeed();
    }

    /// <summary>
    /// A resize never restarts the feed; `OnSizeChanged` only closes the preview.
    /// </summary>
    protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize) => false;

    private async Task LoadBoardsAsync()
    {
        // Also reached from the retry button, so an older board request is cancelled here too.
        Cancel(ref _boardRequest);
        if (Security.IsNullOrBad(_security))
        {
            UpdateBoardPresentation("请选择证券");
            UpdateStockPresentation("暂无关联板块成分股");
            return;
        }
        var source = new CancellationTokenSource();
        _boardRequest = source;
        var token = source.Token;
        UpdateBoardPresentation("关联板块加载中…");
        UpdateStockPresentation("成分股加载中…");
        try
        {
            var boards = await _relations.GetBoardsAsync(_security, token);
            // Turns a cancellation that landed during the await into the filtered catch below
            // instead of applying results.
            token.ThrowIfCancellationRequested();
            if (_disposed || !_started)
            {
                return;
            }
            var securities = boards.Select(board => board.Security).ToArray();
            // Resetting the remembered board keeps `OnBoardSelected` from ignoring the first
            // selection in the new list as a repeat.
            _selectedBoard = Security.BadSecurity;
            // 左侧名称变更后旧成分股已不再对应当前选择，必须先切空右表，
            // 再触发板块选择变化，避免异步加载期间展示旧列表。
            _stocks.ShowSecurities(Array.Empty<Security>());
            if (securities.Length == 0)
            {
                _boards.ShowSecurities(Array.Empty<Security>());
                UpdateBoardPresentation("暂无关联板块");
                UpdateStockPresentation("暂无关联板块成分股");
                return;
            }
            // Names are keyed by security; a duplicate security in the list makes `ToDictionary`
            // throw, which ends in the failure state with the retry button.
            _boards.ShowSecurities(securities, boards.ToDictionary(board => board.Security, board => board.Name));
            UpdateBoardPresentation(null);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[StockRelatedQuotesWidget] 关联板块加载失败: {ex}");
            // The error UI is shown only for a request that is still current; a cancelled one was
            // already replaced.
            if (!token.IsCancellationRequested && !_disposed)
            {
                _boards.ShowSecurities(Array.Empty<Security>());
                _stocks.ShowSecurities(Array.Empty<Security>());
                UpdateBoardPresentation("关联板块加载失败", true);
                UpdateStockPresentation("暂无关联板块成分股");
            }
        }
    }

    /// <summary>
    /// Only the first selected row counts; an empty or bad selection clears the right side.
    /// </summary>
    private void OnBoardSelected(object? sender, EventArgs e)
    {
        var selected = _boards.SelectedSecurities.FirstOrDefault();
        if (selected is null || Security.IsNullOrBad(selected))
        {
            _selectedBoard = Security.BadSecurity;
            Cancel(ref _stockRequest);
            ClosePreview();
            _stocks.ShowSecurities(Array.Empty<Security>());
            // An empty right side reads differently when boards exist (prompt to choose one) than
            // when there are none.
            UpdateStockPresentation(_boards.LocalSecurities.Count > 0
                ? "请选择关联板块"
                : "暂无关联板块成分股");
            return;
        }
        // A repeated notification for the board already loaded does not restart its member
        // request.
        if (selected == _selectedBoard)
        {
            return;
        }
        _selectedBoard = selected;
        ClosePreview();
        _ = LoadStocksAsync(selected);
    }

    private async Task LoadStocksAsync(Security board)
    {
        Cancel(ref _stockRequest);
        var source = new CancellationTokenSource();
        _stockRequest = source;
        var token = source.Token;
        _stocks.ShowSecurities(Array.Empty<Security>());
        UpdateStockPresentation("成分股加载中…");
        try
        {
            // The result is sorted by rise percentage, descending. `WaitAsync` stops waiting on
            // cancellation, but the request itself keeps running.
            var result = await _quote.RequestRelatedSecuritiesV2(
                board,
                0,
                0,
                QuoteFields.rise_percentage,
                SortOrder.Descending).WaitAsync(token);
            token.ThrowIfCancellationRequested();
            if (_disposed || !_started)
            {
                return;
            }
            var securities = result.securities;
            // A null or empty member list shows the "no members" text instead of an empty grid.
            if (securities is { Count: > 0 })
            {
                _stocks.ShowSecurities(securities);
                UpdateStockPresentation(null);
            }
            else
            {
                _stocks.ShowSecurities(Array.Empty<Security>());
                UpdateStockPresentation("当前板块暂无成分股");
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[StockRelatedQuotesWidget] 成分股加载失败: {ex}");
            if (!token.IsCancellationRequested && !_disposed)
            {
                _stocks.ShowSecurities(Array.Empty<Security>());
                // The right side has no retry button; choosing a board again starts a new request.
                UpdateStockPresentation("成分股加载失败，请重新选择板块");
            }
        }
    }

    /// <summary>统一刷新左侧状态区。</summary>
    private void UpdateBoardPresentation(string? emptyText, bool showRetry = false)
    {
        // Null or whitespace text means "show the grid". `UpdateBoardPresentation(null)` hides the
        // state host and the retry button and shows `_boards`. The retry button only appears when
        // `showRetry` is passed as true.
        var showState = !string.IsNullOrWhiteSpace(emptyText);
        _boardState.Text = emptyText ?? string.Empty;
        _boardState.IsVisible = showState;
        _retry.IsVisible = showRetry;
        _boardStateHost.IsVisible = showState;
        _boards.IsVisible = !showState;
    }

    /// <summary>统一刷新右侧状态区。</summary>
    private void UpdateStockPresentation(string? emptyText)
    {
        var showState = !string.IsNullOrWhiteSpace(emptyText);
        _stockState.Text = emptyText ?? string.Empty;
        _stockState.IsVisible = showState;
        _stocks.IsVisible = !showState;
    }

    /// <summary>
    /// Null args means the pointer left a name in that grid; the preview closes only if it came
    /// from that same grid, so leaving one grid leaves the other grid's preview open.
    /// </summary>
    private void OnNameHovered(StockRelatedQuoteGrid grid, Interface.SecurityPaintGrid.MouseMoveArgs? args)
    {
        if (args is null)
        {
            if (ReferenceEquals(_hoverGrid, grid))
            {
                ClosePreview();
            }
            return;
        }
        // Moving within the same name keeps the current preview or its pending delay running.
        if (ReferenceEquals(_hoverGrid, grid) && _hoverSecurity == args.SelectedSecurity)
        {
            return;
        }
        ClosePreview();
        // `ClosePreview` has already run, so when the feed is stopped hovering just clears any
        // preview.
        if (!_started)
        {
            return;
        }
        _hoverGrid = grid;
        _hoverSecurity = args.SelectedSecurity;
        var source = new CancellationTokenSource();
        _hover = source;
        _ = ShowPreviewAsync(grid, args, source.Token);
    }

    private async Task ShowPreviewAsync(StockRelatedQuoteGrid grid, Interface.SecurityPaintGrid.MouseMoveArgs args, CancellationToken token)
    {
        try
        {
            // A 300 ms hover delay: moving to another name cancels `_hover` through
            // `ClosePreview`, and the resulting exception is swallowed by the filtered catch.
            await Task.Delay(300, token);
            if (token.IsCancellationRequested || !_started)
            {
                return;
            }
            // Without a top-level window there is nowhere to place the popup.
            if (TopLevel.GetTopLevel(this) is not { } topLevel)
            {
                return;
            }
            // IndexQuoteWidget 系列把卡片直接作为 Popup 内容，避免透明外层容器出现边距与多余底色。
            var card = new BottomIndexTrendCard(
                new BottomIndexSpec(args.SelectedSecurity, args.SecurityNameCellModel.DisplayText),
                grid.Fields(args.SelectedSecurity));
            // The card is measured at a fixed width of 424, the same width used to clamp X, so the
            // clamped popup stays on screen.
            card.Measure(new Size(424d, double.PositiveInfinity));
            // 卡片优先位于光标上方，并限制在顶层视口内。
            var anchor = grid.TranslatePoint(default, topLevel) ?? default;
            // Example: anchor (50, 500), mouse X 900, card height 200, window 1000x800. DesiredX
            // is 950, clamped to 576; desiredY is 294, inside 0..600. For anchor.Y 100, desiredY
            // is -106, clamped to 0, so the card then overlaps the grid.
            var desiredX = anchor.X + args.MousePoint.X;
            var desiredY = anchor.Y - card.DesiredSize.Height - 6d;
            var popupX = Math.Clamp(desiredX, 0d, Math.Max(0d, topLevel.Bounds.Width - 424d));
            var popupY = Math.Clamp(desiredY, 0d, Math.Max(0d, topLevel.Bounds.Height - card.DesiredSize.Height));
            // TopEdgeAlignedLeft puts the card above the grid's left edge at (anchor.X, anchor.Y -
            // height). The offsets shift it to the clamped point; for the example, VerticalOffset
            // = 294 - 300 = -6.
            var popup = new FxPopup
            {
                Child = card,
                PlacementTarget = grid,
                Placement = PlacementMode.TopEdgeAlignedLeft,
                HorizontalOffset = popupX - anchor.X,
                VerticalOffset = popupY - (anchor.Y - card.DesiredSize.Height),
                ShouldUseOverlayLayer = false,
                IsHitTestVisible = false,
                IsLightDismissEnabled = false
            };
            // Stored before data arrives, so callbacks can compare `ReferenceEquals(_popup,
            // popup)` and ignore a popup that was since closed or replaced.
            _popup = popup;
            popup.IsOpen = true;
            var quoteTask = LoadPreviewQuoteAsync(args.SelectedSecurity, card, popup, token);
            // Snapshots arrive through a callback and are posted to the UI thread before touching
            // the card.
            var trendTask = _previewFeed.StartAsync(
                args.SelectedSecurity,
                snapshot => Dispatcher.UIThread.Post(() =>
                {
                    if (!token.IsCancellationRequested && ReferenceEquals(_popup, popup))
                    {
                        try
                        {
                            card.Apply(snapshot);
                        }
                        catch (Exception ex)
                        {
                            // Logs only the exception type; the card switches to its failure view
                            // while the popup stays open.
                            LogHelper.Quote.LogError($"[StockRelatedQuotesWidget] 分时转换失败: {ex.GetType().Name}");
                            card.ShowFailure();
                        }
                    }
                }),
                token);
            // Waits on both the quote and the trend tasks, so an exception from either reaches the
            // catch below.
            await Task.WhenAll(quoteTask, trendTask);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[StockRelatedQuotesWidget] 悬停分时失败: {ex.GetType().Name}");
            if (!token.IsCancellationRequested)
            {
                // IndexQuoteWidget 系列直接以卡片为 Popup 内容，失败态在卡片内显示。
                (_popup?.Child as BottomIndexTrendCard)?.ShowFailure();
            }
        }
    }

    /// <summary>
    /// A failed quote is only logged as a warning; the card keeps whatever trend data it gets.
    /// </summary>
    private async Task LoadPreviewQuoteAsync(Security security, BottomIndexTrendCard card, FxPopup popup, CancellationToken token)
    {
        try
        {
            // The response may be null or may lack this security; either way the card is left
            // unchanged.
            var quote = await _quote.RequestRealtimeV2(security, PreviewQuoteFields).WaitAsync(token);
            if (!token.IsCancellationRequested
                && ReferenceEquals(_popup, popup)
                && quote is not null
                && quote.data.TryGetValue(security, out var fields))
            {
                card.UpdateQuote(fields);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[StockRelatedQuotesWidget] 悬停报价读取失败: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Can be called repeatedly. `_popup` is cleared before the popup closes, so pending callbacks
    /// see the mismatch and stop updating it.
    /// </summary>
    private void ClosePreview()
    {
        Cancel(ref _hover);
        _hoverGrid = null;
        _hoverSecurity = Security.BadSecurity;
        _previewFeed.Stop();
        var popup = _popup;
        _popup = null;
        if (popup is not null)
        {
            popup.IsOpen = false;
        }
    }

    /// <summary>
    /// The warning toast appears when the target is bad, when no dispatcher service is registered
    /// (the `?.` yields null, not true) or when `Dispatch` returns false.
    /// </summary>
    private void Navigate(Security target)
    {
        ClosePreview();
        if (!Security.IsNullOrBad(target)
            && ServiceLocator.TryGetService<ISecuritySelectionDispatcher>()?.Dispatch(
                new SecuritySelectionRequest
                {
                    SourceControl = this,
                    Security = target,
                    PreferredScope = SecuritySelectionScopeKind.Auto,
                    SelectionSource = SecuritySelectionSource.UserInteraction
                }) == true)
        {
            return;
        }
        ToastService.ShowWarning("暂时无法打开该证券行情", 3000);
    }

    /// <summary>
    /// Accepts a null field; cancels, disposes and clears it, so each field holds either a live
    /// source or null.
    /// </summary>
    private static void Cancel(ref CancellationTokenSource? request)
    {
        request?.Cancel();
        request?.Dispose();
        request = null;
    }

    /// <summary>
    /// Reruns the board load for the current `_security`; `LoadBoardsAsync` resets both status
    /// panels to loading first.
    /// </summary>
    private void OnRetry(object? sender, RoutedEventArgs e) => _ = LoadBoardsAsync();

    /// <summary>
    /// The popup position was computed for the old layout, so any resize closes it.
    /// </summary>
    private void OnSizeChanged(object? sender, SizeChangedEventArgs e) => ClosePreview();

    /// <inheritdoc />
    public override void Dispose()
    {
        // `_disposed` is set before `StopDataFeed`, so load continuations still running also see
        // it and skip UI updates.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        StopDataFeed();
        _boards.SecuritySelectionChanged -= OnBoardSelected;
        _boards.NameHovered -= OnNameHovered;
        _stocks.NameHovered -= OnNameHovered;
        _boards.NameActivated -= Navigate;
        _stocks.NameActivated -= Navigate;
        _retry.Click -= OnRetry;
        SizeChanged -= OnSizeChanged;
        _boards.Dispose();
        _stocks.Dispose();
        _previewFeed.Dispose();
        base.Dispose();
    }
}
