/*
 * Hosts a security quote grid and keeps its data requests in step with resizing, scrolling state
 * and changes to the security list. A size change first checks whether the grid just became
 * renderable and, if not, refreshes layout, may fire the first data request, and marks a viewport
 * refresh that a deferred settle action carries out. During an interactive resize these requests
 * are held back, and EndInteractiveResize chooses between a full feed restart and a deferred
 * viewport refresh. The displayed and local lists pass through ApplyDisplayedSecurities and
 * SetLocalSecurities, which move work onto the UI thread, update the result state and version, and
 * request data for the new rows. Both paths share _displayedSnapshotFields,
 * _displayedSnapshotFirstRow and _viewportResizePending to tell whether a resize needs new rows or
 * only new columns.
 */
#region using

using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Http;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Settings;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using GalvaRia.Widgets.MarketData;
using Avalonia.Markup.Xaml.Templates;
using Environment = System.Environment;
using GalvaRia.UI;

#endregion

namespace GalvaRia.Widgets.SecurityPaintGrid;

public partial class SecurityPaintGridBaseWidget : Widget, ISecurityGrid, ISecuritySettable, ISecuritySelectionReceiver,
    ISecurityGridSelectionInterface, ISecurityGridViewInterface, ISecurityGridScrollBar, ISecurityGridFirstRowScroll,
    ISecurityGridEventNotifier, IDisposable, IBoardTypeSettable, IPaintGridBusinessConfig, IQuoteTableActions
{
    /// <summary>
    /// Width or height below 10 counts as not renderable, both in size-change handling and when an
    /// interactive resize ends.
    /// </summary>
    private const double MinimumRenderableSize = 10d;
    private IDisposable? _riseTypeSubscription;
    private IDisposable? _gridHeaderLayoutSubscription;
    private IDisposable? _settingsAppliedSubscription;
    /// <summary>
    /// The grid panel must be wider than 100 before request fields are recomputed or an initial or
    /// resize-driven data request is made.
    /// </summary>
    private const double MinimumRequestableGridWidth = 100d;
    private bool _isGridInteractiveResizeActive;
    private Size _gridInteractiveResizeStartSize;
    /// <summary>
    /// Set when the first data request would have been made during an interactive resize;
    /// EndInteractiveResize reads and clears it.
    /// </summary>
    private bool _hasPendingInitialGridDataRequest;
    private bool _hasTriggeredInitialGridDataRequestAfterResize;
    private readonly DeferredUiAction _resizeSettleAction;
    /// <summary>
    /// Records that a resize still needs a viewport refresh; it is cleared only when
    /// RefreshViewportAfterResize gets past its guards or the security source is reset.
    /// </summary>
    private bool _viewportResizePending;
    /// <summary>
    /// Field list used for the last displayed-data request; null means no snapshot, and a mismatch
    /// with RequestFields means the columns must be requested again.
    /// </summary>
    private List<QuoteField>? _displayedSnapshotFields;
    private bool _displayedColumnsNeedRetry;
    private IDisposable? _columnSnapshotRetry;
    /// <summary>
    /// Value of the provider's OrderBegin when the snapshot fields were taken, compared later to
    /// tell whether the visible rows moved.
    /// </summary>
    private int _displayedSnapshotFirstRow;
    private bool _isHorizontalOnlyScrollGesture;
    private const int DefaultScrollStepCount = 3;
    private int _optionKeyFallbackLogCount;
    private int _securityKeyFallbackLogCount;
    private int _realtimeReplyNormalizationLogCount;
    private int _scrollDisplayedDataRequestVersion;
    private readonly DeferredUiAction _scrollSettleAction;
    private readonly DispatcherTimer _activeScrollSnapshotTimer;
    private bool _isScrollGestureActive;
    private const int BasisDataRequestThrottleMs = 500;
    protected DrawingGrid _dataGridPanel = null!;
    /// <summary>
    /// FrozenColumnCount setter clamps into this 0 to 10 range.
    /// </summary>
    private const int FrozenColumnCountMinimum = 0;
    private const int FrozenColumnCountMaximum = 10;
    private int _tempFrozenColumnNumber;
    private const int MaxVisibleNoteTitleLength = 4;
    protected System.Timers.Timer _requestAgaintimer;
	private DispatcherOperation? _pushUIOperation;
    private const string RealtimeFeedKeyPrefix = "security-paint-grid:realtime";
    private readonly ViewportRealtimeSubscriptions _viewportSubscriptions;
    private bool _suppressHorizontalScrollValueChanged;
    private bool _suppressVerticalScrollValueChanged;
    private board_type _mBoardType;
    protected int _selectedIndex;
    private const string SAVE_SCHEME_KEY = "SecurityPaintGridBaseWidget_SaveScheme";

    internal const int ActiveScrollSnapshotIntervalMilliseconds = 100;
    private bool _activeScrollSnapshotPending;
    private bool _activeScrollSnapshotScheduled;
    private bool _activeScrollSnapshotRequestInFlight;
    private Task? _activeScrollSnapshotTask;
    private long? _lastActiveScrollSnapshotTick;
    private const string SCROLL_REQUEST_KEY = "SecurityPaintGridBaseWidget_ScrollRequest";

    /// <summary>
    /// Volatile because posted UI callbacks and delayed continuations read it to skip work once
    /// disposal has begun.
    /// </summary>
    private volatile bool _isDisposing;

    private double _wheelDeltaAccumulator;

    private long _quoteUpdateVersion;

    private List<RelatedQuotationDefinition>? _outDefineHeaderList;
    private bool _isPointerOverScrollHost;
    private bool _isScrollBarPointerPressed;
    private bool _verticalScrollBarHasScrollableContent;
    private bool _horizontalScrollBarHasScrollableContent;
    private PaintGridConfig _currentSecurityGridConfig;
    private List<Market>? _localMarkets;
    private volatile List<Security>? _cachedFullSecurityList;
    private volatile QuoteRequestRouteCapture? _securitiesRequestRoutes;
    private long _securitiesRequestRoutesVersion;
    private QuoteRequestRouteCapture? _retrySecuritiesAfterRecovery;

    /// <summary>
    /// Scrolls by whole viewports and returns the first row actually reached. With first row 20,
    /// step 15 and pages 2 the target is 50, then clamped to 0..MaxFirstRowIndex; the product is
    /// done in long so large page counts cannot overflow. A zero step leaves the position
    /// unchanged.
    /// </summary>
    int IQuoteTableActions.ScrollPages(int pages)
    {
        var before = FirstRowIndex;
        var step = GetViewportStepSize();
        if (step == 0) return before;
        long target = before + (long)pages * step;
        ScrollToFirstRow((int)Math.Clamp(target, 0L, MaxFirstRowIndex));
        return FirstRowIndex;
    }

    bool IQuoteTableActions.TryNavigateRow(string code, string? market, bool focus)
    {
        // Search the cached full list, else the local list when no deferred keyboard selection is pending,
        // and fall back to the rows currently displayed.
        var listSource = _dataProvider.DisplayedDataOrder;
        // The cached full list wins when non-empty; the local list is used only when no deferred
        // keyboard selection is pending; null means only displayed rows are searched.
        var windowSecurities = CachedFullSecurityList is { Count: > 0 } cached
            ? cached
            : !RequiresDeferredKeyboardScrollSelection() && LocalSecurities is { Count: > 0 } ls
                ? ls
                : null;
        // Code and market compare case-insensitively and a null market matches any market; Take(2)
        // is enough to tell one match from an ambiguous one.
        var matches = (windowSecurities ?? listSource)
                         .Where(security => String.Equals(security.Code.ToString(), code, StringComparison.OrdinalIgnoreCase)
                                            && (market == null || String.Equals(security.Market.ToString(), market, StringComparison.OrdinalIgnoreCase)))
                         .Distinct()
                         .Take(2)
                         .ToArray();
        // Zero or two-plus matches fail, so an ambiguous code never selects an arbitrary row.
        if (matches.Length != 1) return false;

        var security = matches[0];
        int listIndex = listSource.IndexOf(security);
        // Focusing needs the row to be loaded; success is judged by whether the selection really
        // contains the security afterwards.
        if (focus)
        {
            if (listIndex < 0) return false;
            _dataGridPanel.SelectLoadedRow(listIndex);
            return SelectedSecurities.Contains(security);
        }

        // Without focus, a row already in the displayed order counts as success with no scrolling.
        if (listIndex >= 0) return true;

        // Otherwise the window is scrolled to put the security first; with window index 500 and
        // MaxFirstRowIndex 480 success means the first row ends at 480.
        int windowIndex = windowSecurities?.IndexOf(security) ?? -1;
        if (windowIndex < 0) return false;
        ScrollToFirstRow(windowIndex);
        return FirstRowIndex == Math.Min(windowIndex, MaxFirstRowIndex);
    }

    /// <summary>
    /// Fails when sorting is off, the field is unknown, or a non-empty CanSortFields list leaves it
    /// out; an empty list allows every column.
    /// </summary>
    bool IQuoteTableActions.TrySortColumn(string field, bool ascending)
    {
        var fieldDef = FindActionColumn(field);
        if (!ColumnSortable || fieldDef == null || (CanSortFields.Count != 0 && !CanSortFields.Contains(fieldDef))) return false;
        // The column whose FieldID equals QuoteFields.zero accepts only an ascending request.
        if (fieldDef.FieldID == QuoteFields.zero.FieldID && !ascending) return false;

        var order = ascending ? SortOrder.Ascending : SortOrder.Descending;
        // Sorting goes through the host event with the requested order attached rather than
        // changing the provider directly.
        OnNotifyHostEvent(PaintGridEventType.ColumnSort, this,
            new ColumnSortArgs(fieldDef, false, true, fieldDef.FieldID == QuoteFields.zero.FieldID)
        {
            RequestedOrder = order
        });
        // Success for the QuoteFields.zero column is reported at once; other columns succeed only
        // if the provider now shows that field and order.
        return fieldDef.FieldID == QuoteFields.zero.FieldID
               || (SortField.FieldID == fieldDef.FieldID && _dataProvider.SortOrderType == order);
    }

    /// <summary>
    /// Success is checked by reading the width back from the provider's column definition after
    /// syncing it.
    /// </summary>
    bool IQuoteTableActions.TrySetColumnWidth(string field, int width)
    {
        var fieldDef = FindActionColumn(field);
        if (!ColumnWidthChangeable || fieldDef == null) return false;
        SyncColumnWidthByField(fieldDef, width);
        return _dataProvider.ColumnDefinitions[fieldDef].width == width;
    }

    /// <summary>
    /// An all-digit string (no sign or spaces) matches by FieldID, so "12" never matches a column
    /// named "12"; anything else matches names case-insensitively. More than one match gives null.
    /// </summary>
    private QuoteField? FindActionColumn(string field)
    {
        bool byId = uint.TryParse(field, NumberStyles.None, CultureInfo.InvariantCulture, out uint id);
        var matches = _dataProvider.ColumnDefinitions
            .Where(pair => byId ? pair.Key.FieldID == id : String.Equals(pair.Value.name, field, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToArray();

        return matches.Length == 1 ? matches[0].Key : null;
    }

    public override SecuritySelectionRole SecuritySelectionRole => SecuritySelectionRole.Sender;

    public override void Widget_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Evaluated against the event's old and new sizes before the base handler runs.
        bool shouldRestartDataFeed = ShouldRestartDataFeedOnSizeChanged(e.PreviousSize, e.NewSize);
        base.Widget_SizeChanged(sender, e);

        // Stops on the renderable-transition case, on sizes under 10, or when both dimensions
        // changed by less than half a pixel, e.g. 300x200 to 300.3x200.2.
        if (shouldRestartDataFeed
            || e.NewSize.Width < MinimumRenderableSize
            || e.NewSize.Height < MinimumRenderableSize
            || (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 0.5d
                && Math.Abs(e.NewSize.Height - e.PreviousSize.Height) < 0.5d))
        {
            return;
        }

        RefreshLayoutOnlyAfterSizeChanged();
        EnsureInitialGridDataRequestAfterResize();
        // During a drag nothing is scheduled here; EndInteractiveResize decides what to refresh
        // once the drag ends.
        if (!_isGridInteractiveResizeActive && ShouldRefreshViewportAfterResize())
        {
            _viewportResizePending = true;
            _resizeSettleAction.Schedule();
        }
    }

    /// <summary>
    /// True only for a change from unrenderable to renderable, such as 0x0 to 400x300, and never
    /// during an interactive resize.
    /// </summary>
    protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize)
    {
        bool wasRenderable = oldSize.Width >= MinimumRenderableSize && oldSize.Height >= MinimumRenderableSize;
        bool isRenderable = newSize.Width >= MinimumRenderableSize && newSize.Height >= MinimumRenderableSize;
        return !_isGridInteractiveResizeActive && !wasRenderable && isRenderable;
    }

    /// <summary>
    /// Cancels any pending settle and records the start size. The triggered flag is reset to false
    /// when no fields were requested yet, so EnsureInitialGridDataRequestAfterResize can mark the
    /// first request as pending mid-drag.
    /// </summary>
    public override void BeginInteractiveResize()
    {
        _resizeSettleAction.Cancel();
        _isGridInteractiveResizeActive = true;
        _gridInteractiveResizeStartSize = Bounds.Size;
        _hasPendingInitialGridDataRequest = false;
        _hasTriggeredInitialGridDataRequestAfterResize = _requestFields.Count > 0;
        base.BeginInteractiveResize();
    }

    public override void EndInteractiveResize()
    {
        var finalSize = Bounds.Size;
        // Computed before the resize flags are cleared below. It needs a real size change, a
        // held-back initial request or a pending viewport refresh, plus a renderable widget and a
        // grid wider than 100.
        bool shouldRefreshAfterResize = _isGridInteractiveResizeActive
                                        && (_gridInteractiveResizeStartSize != finalSize
                                            || _hasPendingInitialGridDataRequest
                                            || _viewportResizePending)
                                        && Bounds.Width >= MinimumRenderableSize
                                        && Bounds.Height >= MinimumRenderableSize
                                        && _dataGridPanel.Bounds.Width > MinimumRequestableGridWidth
                                        && ShouldRestartDataFeedAfterInteractiveResize();
        // A held-back first request or a missing snapshot cannot be met by a viewport-only
        // refresh, so it forces a full restart.
        bool useSnapshot = _hasPendingInitialGridDataRequest || _displayedSnapshotFields == null;

        _isGridInteractiveResizeActive = false;
        _gridInteractiveResizeStartSize = default;
        _hasPendingInitialGridDataRequest = false;
        base.EndInteractiveResize();

        if (!shouldRefreshAfterResize)
        {
            return;
        }

        if (useSnapshot || !ShouldRefreshViewportAfterResize())
        {
            RestartDataFeed();
            return;
        }

        _viewportResizePending = true;
        _resizeSettleAction.Schedule();
    }

    /// <summary>
    /// Fires the first data request once per grid that has no request fields yet. A grid at or
    /// below 100 wide resets both flags so a later widening can trigger again; during a drag the
    /// request is only marked pending.
    /// </summary>
    private void EnsureInitialGridDataRequestAfterResize()
    {
        if (_dataGridPanel.Bounds.Width <= MinimumRequestableGridWidth)
        {
            _hasTriggeredInitialGridDataRequestAfterResize = false;
            _hasPendingInitialGridDataRequest = false;
            return;
        }

        if (_requestFields.Count > 0 || _hasTriggeredInitialGridDataRequestAfterResize)
        {
            return;
        }

        _hasTriggeredInitialGridDataRequestAfterResize = true;
        if (_isGridInteractiveResizeActive)
        {
            _hasPendingInitialGridDataRequest = true;
            return;
        }

        RestartDataFeed();
    }

    private bool ShouldRefreshViewportAfterResize()
    {
        // Viewport refresh applies only outside auto-height mode, when the provider has no
        // index-keyed row data and the subclass hook allows it.
        return !IsAutoHeightMode
               && _dataProvider.RowDataByIndex == null
               && ShouldRestartDataFeedAfterInteractiveResize();
    }

    /// <summary>
    /// Rows still match when the snapshot exists, the first row is unchanged and the count fits the
    /// window; with RowCount 30, TotalCount 100 and OrderBegin 80 exactly 20 rows are expected.
    /// </summary>
    private bool MatchesDisplayedSnapshotRows(IReadOnlyList<Security> displayed)
    {
        return _displayedSnapshotFields != null && _displayedSnapshotFirstRow == _dataProvider.OrderBegin
            && displayed.Count == Math.Min(_dataProvider.RowCount, _dataProvider.TotalCount - _dataProvider.OrderBegin);
    }

    private void RefreshViewportAfterResize()
    {
        // Bails out during drags or scroll gestures, before the UI is ready or visible, or when
        // the grid is too small or shows no rows; _viewportResizePending stays set so a later
        // settle can retry.
        if (_isGridInteractiveResizeActive || _isScrollGestureActive || !IsUIStatusReady() || !IsEffectivelyVisible
            || !ShouldRefreshViewportAfterResize() || Bounds.Height < MinimumRenderableSize
            || _dataGridPanel.Bounds.Width <= MinimumRequestableGridWidth || _dataProvider.RowCount <= 0)
        {
            return;
        }

        var displayed = DisplayedSecurities;
        if (displayed == null || displayed.Count == 0)
        {
            return;
        }

        _viewportResizePending = false;
        // If the visible rows no longer match the snapshot, new securities are requested as if the
        // scroll bar moved, instead of reusing the old rows.
        if (!MatchesDisplayedSnapshotRows(displayed))
        {
            RaiseComponentRequestSecurities(SecuritiesRequestSource.ScrollBarChanged);
            return;
        }

        _ = RefreshDisplayedColumnsAsync(displayed);
    }

    /// <summary>
    /// Requests only columns for the current rows. It is skipped when there are no fields, or when
    /// the fields equal the snapshot and no retry is flagged; in that case an active scroll
    /// coverage just leaves preview mode and replots.
    /// </summary>
    private Task RefreshDisplayedColumnsAsync(List<Security> displayed, ActiveScrollSnapshotCoverage? activeCoverage = null)
    {
        var requestFields = RequestFields;
        if (requestFields.Count == 0 || !_displayedColumnsNeedRetry && _displayedSnapshotFields is { } snapshotFields &&
            snapshotFields.SequenceEqual(requestFields))
        {
            if (activeCoverage != null)
            {
                _dataProvider.IsScrollPreviewMode = false;
                ReplotSettledScrollData();
            }
            return Task.CompletedTask;
        }

        CancelColumnSnapshotRetry();
        return RequestDisplayedDataCoreAsync(displayed, requestFields, true, false, false,
            ScrollSnapshotPhase.ColumnsSettled, activeCoverage, true);
    }

    /// <summary>
    /// Subclasses can return false to suppress both the feed restart after a drag and viewport
    /// refreshes.
    /// </summary>
    protected virtual bool ShouldRestartDataFeedAfterInteractiveResize() => true;

    #region ISecurityGrid 属性 : RowDoubleClickBehavior

    public GalvaRia.Interface.Selection.GridRowActivateBehavior RowDoubleClickBehavior { get; set; }

    #endregion

    #region IDrawingGridPanel

    /// <summary>
    /// Before layout gives the widget a width, the panel's pre-layout width is used instead.
    /// </summary>
    private double _drawingWidth
    {
        get
        {
            if (Bounds.Width > 0) return Bounds.Width;
            return _dataGridPanel.PreActualWidth;
        }
    }

    /// <summary>
    /// With a fixed row height the grid panel's own height is preferred, as it excludes surrounding
    /// chrome; otherwise widget bounds, then the pre-layout height.
    /// </summary>
    private double _drawingHeight
    {
        get
        {
            if (_dataProvider.FixedRowHeight.HasValue
                && _dataGridPanel.Bounds.Height > 0) return _dataGridPanel.Bounds.Height;
            if (Bounds.Height > 0) return Bounds.Height;
            return _dataGridPanel.PreActualHeight;
        }
    }

    #endregion

    #region IDrawingGridPanel

    public PaintGridConfig CurrentSecurityGridConfig
    {
        get => _currentSecurityGridConfig;
        set
        {
            // Changing the config also refreshes identity brushes and whether rows may be
            // reordered.
            _currentSecurityGridConfig = value;
            UpdateIdentityBrushSource();
            UpdateRowReorderCapability();
        }
    }

    public string? DisplayName { get; set; }

    public int FrozenColumnCount
    {
        get
        {
            return _frozenColumnCount;
        }
        set
        {
            // Out-of-range values are clamped, e.g. 15 becomes 10 and -1 becomes 0, and the same
            // value goes to the provider.
            int newValue = Math.Clamp(value, FrozenColumnCountMinimum, FrozenColumnCountMaximum);
            _frozenColumnCount = newValue;
            _dataProvider.FrozenColumnCount = newValue;
        }
    }

    private bool _gridHeaderIsHide;

    public bool GridHeaderIsHide
    {
        get { return _gridHeaderIsHide; }
        set
        {
            _gridHeaderIsHide = value;
            _dataProvider.GridHeaderIsHide = value;
            // The null-conditional lets this run before the panel exists; then the comparison is
            // false and only the provider flag changes. Row 0 is the header row.
            if (_dataGridPanel?.RowDefinitions.Count > 0)
            {
                _dataGridPanel.RowDefinitions[0].Height = value
                    ? new GridLength(0)
                    : new GridLength(_gridHeaderHeight, GridUnitType.Pixel);
            }

            UpdateVerticalScrollBarMargin();
        }
    }

    public bool IsDrawGridHeaderLines { get; set; }

    public bool IsDrawGridDataLines { get; set; }

    public int GridHeaderHeight
    {
        get => _gridHeaderHeight;
        set
        {
            _gridHeaderHeight = value;
            _dataProvider.SetGridHeaderHeight(value);
            UpdateVerticalScrollBarMargin();
        }
    }

    /// <summary>
    /// Falls back to 28 when the provider has no positive row height yet.
    /// </summary>
    public double DataRowHeight => _dataProvider.RowHeight > 0 ? _dataProvider.RowHeight : 28;

    public bool ColumnWidthChangeable
    {
        get { return _columnWidthChangable; }
        set
        {
            _columnWidthChangable = value;
            _dataProvider.ColumnWidthChangeable = value;
        }
    }

    public bool ColumnDraggable
    {
        get { return _columnDraggable; }
        set
        {
            _columnDraggable = value;
            _dataProvider.ColumnDraggable = value;
        }
    }

    public bool ColumnSortable
    {
        get { return _columnSortable; }
        set
        {
            _columnSortable = value;
            _dataProvider.ColumnSortable = value;
        }
    }

    public List<QuoteField> CanSortFields
    {
        get => _dataProvider.CanSortFileds;
        // A null assignment becomes an empty list, which TrySortColumn treats as allowing every
        // column.
        set => _dataProvider.CanSortFileds = value ?? new List<QuoteField>();
    }

    public bool HeaderSortRestoreEnabled
    {
        get => _dataProvider.HeaderSortRestoreEnabled;
        set => _dataProvider.HeaderSortRestoreEnabled = value;
    }

    public bool VerticalScrollbarIsVisible
    {
        get => _verticalScrollbarIsVisible;
        set
        {
            _verticalScrollbarIsVisible = value;
            SetScrollBarVisibility(value, false);
        }
    }

    public bool HorizontalScrollbarIsVisible
    {
        get => _horizontalScrollbarIsVisible;
        set
        {
            _horizontalScrollbarIsVisible = value;
            SetScrollBarVisibility(value, true);
        }
    }

    private bool _autoHeightMode;

    public bool AutoHeightMode
    {
        get => _autoHeightMode;
        // No-op when unchanged. Enabling hides the vertical scroll bar and shows every row from 0;
        // disabling only remeasures.
        set
        {
            if (_autoHeightMode == value) return;
            _autoHeightMode = value;
            if (value)
            {
                VerticalScrollbarIsVisible = false;
                _dataProvider.OrderBegin = 0;
                _dataProvider.RowCount = _dataProvider.TotalCount;
            }
            InvalidateMeasure();
        }
    }

    private bool IsAutoHeightMode => _autoHeightMode;

    public bool AutoSelectedOnlyOnce { get; set; }

    public List<Security> SelectedSecurities => _dataProvider.SelectedSecurities;

    public Security security { get; set; }

    protected List<QuoteField> RequestFields
    {
        get
        {
            // The getter has a side effect: fields are rebuilt from the horizontal offset only
            // when the panel is wider than 100, otherwise the last cached list, possibly empty, is
            // returned.
            if (_dataGridPanel.Bounds.Width > MinimumRequestableGridWidth)
            {
                _requestFields = GetRequestList(_dataProvider.HorizontalOffset);
            }

            return _requestFields;
        }
    }

    public virtual List<Security>? DisplayedSecurities
    {
        get => _displayedSecurities;
        set => SetDisplayedSecurities(value, false);
    }

    public SecurityListResultState SecuritiesResultState { get; private set; }

    public long SecuritiesSourceVersion { get; private set; }

    public event EventHandler? SecuritiesStateChanged;

    /// <summary>
    /// UI thread only. Ignored while disposing, when unchanged, or when Pending would downgrade
    /// HasData; otherwise recovery is completed before listeners are notified.
    /// </summary>
    public void ReportSecuritiesResult(SecurityListResultState state)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_isDisposing || SecuritiesResultState == state
            || (state == SecurityListResultState.Pending && SecuritiesResultState == SecurityListResultState.HasData))
        {
            return;
        }
        SecuritiesResultState = state;
        CompleteSecuritiesRecovery(state);
        SecuritiesStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clears snapshot and resize state, bumps the source version and returns to Pending with an
    /// empty grid.
    /// </summary>
    private void ResetSecuritiesSource()
    {
        CancelColumnSnapshotRetry();
        _resizeSettleAction.Cancel();
        _viewportResizePending = false;
        _displayedSnapshotFields = null;
        _displayedColumnsNeedRetry = false;
        SecuritiesSourceVersion++;
        SecuritiesResultState = SecurityListResultState.Pending;
        _displayedSecurities = new List<Security>();
        EmptyGridData();
        SecuritiesStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The defer flag also marks the call as a scroll request.
    /// </summary>
    public void SetDisplayedSecurities(List<Security>? securities, bool deferRealtimeSubscription)
        => ApplyDisplayedSecurities(securities, deferRealtimeSubscription, deferRealtimeSubscription);

    private void ApplyDisplayedSecurities(List<Security>? value, bool deferRealtimeSubscription, bool isScrollRequest)
    {
        // Calls from other threads re-post themselves to the UI thread with the same arguments.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ApplyDisplayedSecurities(value, deferRealtimeSubscription, isScrollRequest));
            return;
        }

        if (_isDisposing)
        {
            return;
        }

        _displayedSecurities = value;
        // For the local-securities block the state follows the local list's count, not the value
        // passed; other blocks report only HasData for a non-empty value, so empty input leaves
        // their state unchanged.
        if (GridBlock == Blocks.local_securities)
        {
            SecuritiesSourceVersion++;
            ReportSecuritiesResult(_localSecurities.Count == 0
                ? SecurityListResultState.Empty
                : SecurityListResultState.HasData);
        }
        else if (value is { Count: > 0 })
        {
            ReportSecuritiesResult(SecurityListResultState.HasData);
        }
        // Raised here regardless of whether ReportSecuritiesResult already raised it.
        SecuritiesStateChanged?.Invoke(this, EventArgs.Empty);
        RebuildMainMarketCache(value, _displayedMainMarkets);
        _dataGridPanel.SyncSelectionState(Array.Empty<int>(), Array.Empty<Security>(), false);

        // An empty list drops the snapshot. A pending resize is kept unless the result is Empty,
        // and the push feed is stopped only when realtime subscription is not deferred.
        if (value == null || value.Count == 0)
        {
            _displayedSnapshotFields = null;
            _displayedColumnsNeedRetry = false;
            if (SecuritiesResultState == SecurityListResultState.Empty)
            {
                _viewportResizePending = false;
            }
            if (!deferRealtimeSubscription)
            {
                PushStop();
            }
            SetDisplayedDataOrderAndAliases(value);
            EmptyGridData();
            return;
        }

        SetDisplayedDataOrderAndAliases(DisplayedSecurities);

        var requestFields = RequestFields;
        _displayedSnapshotFirstRow = _dataProvider.OrderBegin;
        // The retry flag is reset only when the field list changed, so a retry for the same
        // columns survives a new row set.
        if (_displayedSnapshotFields == null
            || !_displayedSnapshotFields.SequenceEqual(requestFields))
        {
            _displayedColumnsNeedRetry = false;
        }
        _displayedSnapshotFields = requestFields;
        // Re-arms the settle action if a resize refresh is still owed but none is scheduled.
        if (_viewportResizePending && !_resizeSettleAction.IsPending)
        {
            _resizeSettleAction.Schedule();
        }
        // Realtime subscription is requested unless deferred, so scroll requests can fetch
        // snapshots without subscribing yet.
        RequestDisplayedDataAsync(value, requestFields, false, true, !deferRealtimeSubscription, isScrollRequest);

        // A deferred keyboard selection that resolves in the new rows takes precedence over the
        // normal selection check.
        if (!TryResolveDeferredKeyboardScrollSelection(value))
        {
            CheckSelectedSecurity();
        }

        if (!AutoSelectedFirstSecurity && !AutoSelectedOnlyOnce)
        {
            return;
        }

        // Each call takes a fresh token, and the delayed callback checks it with the disposal flag
        // before acting.
        ReplaceCancellationTokenSource(ref _selectionCancellationToken);
        var selectionToken = _selectionCancellationToken.Token;
        // Runs 300 ms later only if the delay completed. The index comes from _selectedIndex when
        // no valid first security is stored, else from its position; out-of-range falls back to 0,
        // e.g. _selectedIndex 12 with 5 rows selects row 0.
        Task.Delay(300, selectionToken)
            .ContinueWith(_ => Dispatcher.UIThread.Post(() =>
            {
                if (selectionToken.IsCancellationRequested || _isDisposing)
                {
                    return;
                }

                AutoSelectedOnlyOnce = false;

                if (!CheckSelectedSecurity() && value.Count > 0)
                {
                    int index = !Security.IsGood(_selectedFirstSecurity) ? _selectedIndex : value.IndexOf(_selectedFirstSecurity);
                    if (index < 0 || index >= value.Count)
                    {
                        index = 0;
                    }
                    SetSelectedRowIndexWithSource(index, true, GalvaRia.Interface.Selection.SecuritySelectionSource.AutoSelectFirstRow);
                }
            }), TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    public virtual List<Security> LocalSecurities
    {
        get => _localSecurities;
        private set => SetLocalSecurities(value, true);
    }

    /// <summary>
    /// Replaces the whole local source: snapshot and resize state, push feed, prefetch state,
    /// caches, selection and grid data are reset before the state is reported. Null becomes an
    /// empty list.
    /// </summary>
    private void SetLocalSecurities(List<Security> value, bool requestImmediately)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => SetLocalSecurities(value, requestImmediately));
            return;
        }

        if (_isDisposing)
        {
            return;
        }

        CancelColumnSnapshotRetry();
        _resizeSettleAction.Cancel();
        _viewportResizePending = false;
        _displayedSnapshotFields = null;
        _displayedColumnsNeedRetry = false;
        SecuritiesSourceVersion++;
        PushStop();
        ResetSnapshotPrefetchState();
        var securities = value ?? new List<Security>();
        _localSecurities = securities;
        CachedFullSecurityList = null;
        _displayedSecurities = securities;
        _dataProvider.ClearPreviewIdentityCache();
        RebuildMainMarketCache(securities, _localMainMarkets);
        RebuildMainMarketCache(securities, _displayedMainMarkets);
        ClearSelection();
        EmptyGridData();

        SecuritiesResultState = securities.Count == 0
            ? SecurityListResultState.Empty
            : SecurityListResultState.HasData;
        SecuritiesStateChanged?.Invoke(this, EventArgs.Empty);

        // An empty list cancels pending auto-selection, clears keyboard selection, displayed order
        // and aliases, and sets the scroll range to 0.
        if (securities.Count == 0)
        {
            _selectionCancellationToken.Cancel();
            ClearPendingKeyboardScrollSelection();
            _dataProvider.ClearDisplayedDataOrder();
            _displayedSecurityAliasMap = FrozenDictionary<string, Security>.Empty;
            SetScrollbarMaxValue(0, false);
            if (IsAutoHeightMode)
            {
                InvalidateMeasure();
            }
            return;
        }

        // Auto-height mode shows every local row at once, starting from 0.
        if (IsAutoHeightMode)
        {
            _dataProvider.OrderBegin = 0;
            _dataProvider.TotalCount = securities.Count;
            _dataProvider.RowCount = securities.Count;
            InvalidateMeasure();
        }

        SetScrollbarMaxValue(securities.Count, false);
        // The private LocalSecurities setter passes true, so assigning through it triggers a
        // securities request.
        if (requestImmediately)
        {
            RaiseComponentRequestSecurities(SecuritiesRequestSource.NotSpecified);
        }
    }

    public Block GridBlock
    {
        get => _gridBlock;
        set => SetGridBlock(value);
    }

    #endregion

    #region IOwnableSecurityPaintGrid

    private Security? _pendingKeyboardScrollSelection;
    #endregion
}
