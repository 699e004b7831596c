/*
 * Shows a ranked grid of option contracts and, when filtering is needed, loads them itself instead
 * of through the base widget's loader. In that case GetSecuritiesAsync fetches the full list for
 * the local markets and runs IsFeedFilterFunc on the client. ApplyFilteredSecuritiesAsync then
 * cuts the visible rows out of the filtered list on the UI thread. A request version counter drops
 * results that a newer request has overtaken, and _isFilterChanged decides when the scrollbar is
 * reset. A custom expire-days column is swapped for the exercise-day field in requests and
 * sorting, and left-days are computed locally from that date. An empty-state panel replaces the
 * grid when a filtered result has no rows.
 */
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Trading;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace GalvaRia.Widgets.SecurityPaintGrid;

public class OptionRankSecurityGridWidget : SecurityPaintGridBaseWidget, IOptionRankSecurityInterface, IDiyPanelMenuContributor
{
    private const double HeaderFilterButtonSize = 24;
    /// <summary>
    /// Custom column id that is never sent to the server; requests and sorting use
    /// option_exercise_day in its place.
    /// </summary>
    private const uint OptionExpireLeftDaysId = 900001u;
    private readonly FxButton _filterButton;
    private readonly GalvaRiaEmptyStatePanel _emptyStateHost;
    /// <summary>
    /// The original grid content, hidden while the empty state shows; stays null if Content was not
    /// a Control at construction.
    /// </summary>
    private Control? _gridHost;
    private HashSet<Market> _describeMarketList;
    private List<string> _optionKindType;
    /// <summary>
    /// Last filtered list; scroll requests re-slice it instead of fetching again.
    /// </summary>
    private List<Security> _securitiyListCache;
    /// <summary>
    /// Unfiltered list from the last remote fetch; it is the first source of candidates for an
    /// immediate re-filter.
    /// </summary>
    private List<Security> _rawSecurityListCache;
    /// <summary>
    /// Starts true so the first filtered load resets the scrollbar; cleared only after a filtered
    /// result has updated the scrollbar.
    /// </summary>
    private bool _isFilterChanged;
    /// <summary>
    /// Incremented once per GetSecuritiesAsync call; a result whose captured version no longer
    /// matches is discarded.
    /// </summary>
    private int _securityListRequestVersion;
    private readonly IQuoteDataCore _quoteCore;
    protected override bool SupportsActiveScrollSnapshotFromCachedOrder => false;

    public event EventHandler FilterRequested;

    public QuoteField SortField
    {
        // Maps the custom expire-days column to the exercise-day field, so the server sorts by
        // exercise date.
        get { return ResolveOptionRankSortField(_dataProvider.SortField); }
    }

    public HashSet<Market> FilterMarketList
    {
        get { return _describeMarketList; }
        set { _describeMarketList = value; }
    }

    public List<string> OptionKindType
    {
        get { return _optionKindType; }
        set { _optionKindType = value; }
    }

    public List<Security> FilterSecuritiesCache => _securitiyListCache;

    public bool IsInNightTradeTime { get; set; }

    public Func<Security, bool> IsFeedFilterFunc { get; set; }

    public bool ForceClientSideFilter { get; set; }


    public OptionRankSecurityGridWidget()
        : base()
    {
        _emptyStateHost = new GalvaRiaEmptyStatePanel("暂无符合筛选条件的期权合约") { IsVisible = false };
        _describeMarketList = new HashSet<Market>();
        _optionKindType = [];
        _securitiyListCache = [];
        _rawSecurityListCache = [];
        _isFilterChanged = true;
        _quoteCore = ServiceLocator.GetService<IQuoteDataCore>();

        RequestAgaintimerRequest += (_, _) =>
        {
            // Timer-driven retries take the same filter-aware path as every other request.
            RaiseComponentRequestSecurities();
        };

        _filterButton = CreateHeaderFilterButton();
        InitializeEmptyStateChrome();
    }

    private void InitializeEmptyStateChrome()
    {
        _emptyStateHost.BindBackgroundBrush("Brush.SurfaceSecondary");
        // When Content is not a Control, nothing is layered and _gridHost stays null.
        if (Content is not Control gridChrome)
        {
            return;
        }

        _gridHost = gridChrome;
        Grid grid = new FxGrid();
        // Content is cleared first so the control is detached before it is re-parented, because an
        // Avalonia control can have only one parent.
        Content = null;
        grid.Children.Add(gridChrome);
        // Added after the grid content, so the panel draws on top of it.
        grid.Children.Add(_emptyStateHost);
        Content = grid;
    }

    private void ApplyEmptyStatePresentation(bool showEmptyState)
    {
        // Callers include background continuations, so this marshals to the UI thread before
        // touching visibility.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ApplyEmptyStatePresentation(showEmptyState));
            return;
        }

        if (showEmptyState)
        {
            // Clears hover state so no hover highlight remains on the grid while it is hidden.
            DismissPointerHoverState();
        }

        _emptyStateHost.IsVisible = showEmptyState;
        if (_gridHost != null)
        {
            _gridHost.IsVisible = !showEmptyState;
        }
    }

    internal void RaiseFilterRequested()
    {
        FilterRequested?.Invoke(this, EventArgs.Empty);
    }

    // ── IDiyPanelMenuContributor ──────────────────────────────────

    public IEnumerable<object>? GetPanelMenuItems(DiyPanelMenuContext context)
    {
        return null;
    }

    public Control? GetPanelTopRightOverlay(DiyPanelMenuContext context)
    {
        // The same button instance is returned on every call, so it is first removed from any
        // earlier host panel.
        if (_filterButton.Parent is Panel oldPanel)
        {
            oldPanel.Children.Remove(_filterButton);
        }

        return _filterButton;
    }

    private FxButton CreateHeaderFilterButton()
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            IconKey = FigmaIconKeys.CommonFunnel24,
            IconSize = 16,
            Width = HeaderFilterButtonSize,
            MinWidth = HeaderFilterButtonSize,
            Height = HeaderFilterButtonSize,
            MinHeight = HeaderFilterButtonSize,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        ToolTip.SetTip(button, "筛选");
        GalvaRiaAutomation.SetControl(button, "筛选", "打开期权排名筛选抽屉", AutomationControlType.Button);
        button.Click += (_, _) => RaiseFilterRequested();
        return button;
    }

    public void SetSortBegin(int index)
    {
        // Negative indexes are ignored; the scroll position itself is set later on the UI thread.
        if (index <= -1)
        {
            return;
        }

        _dataProvider.OrderBegin = index;
        Dispatcher.UIThread.Post(() => SetScrollbarValue(index, false));
    }

    public void OnFilterChanged()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(OnFilterChanged);
            return;
        }

        // Setting the flag before the request makes it reset the scrollbar and first show a cached
        // filtered snapshot.
        _isFilterChanged = true;
        RaiseComponentRequestSecurities();
    }

    protected override void RaiseComponentRequestSecurities(SecuritiesRequestSource source = SecuritiesRequestSource.NotSpecified)
    {
        // Without a filter, the base loader handles the request and the empty overlay is removed.
        if (!IsNeedFilter())
        {
            ApplyEmptyStatePresentation(false);
            base.RaiseComponentRequestSecurities(source);
            _isFilterChanged = false;
            return;
        }

        if (DelayTimeSpan > 0)
        {
            // Cancelling the previous token debounces requests: only the last call within
            // DelayTimeSpan survives, since OnlyOnRanToCompletion skips cancelled delays.
            _requestCancellationToken?.Cancel();
            _requestCancellationToken = new CancellationTokenSource();

            Task.Delay(DelayTimeSpan, _requestCancellationToken.Token)
                .ContinueWith((_) => GetSecuritiesAsync(source), TaskContinuationOptions.OnlyOnRanToCompletion);
        }
        else
        {
            _ = GetSecuritiesAsync(source);
        }
    }

    protected override List<QuoteField> GetNeedRequestFields(List<QuoteField> reqFields)
    {
        var result = base.GetNeedRequestFields(reqFields);
        // Example: requested [last, 900001] becomes [last, option_exercise_day]; exercise day is
        // added only when it was absent.
        if (result.RemoveAll(static field => field != null && field.FieldID == OptionExpireLeftDaysId) > 0 &&
            !result.Contains(QuoteFields.option_exercise_day))
        {
            result.Add(QuoteFields.option_exercise_day);
        }

        return result;
    }

    protected override bool UpdateSecurityFieldValue(Security repliedSecurity, Dictionary<QuoteField, object> fieldsDic, bool isPush)
    {
        // Left-days are inserted before the base update so the column gets a value from the
        // exercise date.
        EnsureOptionLeftDaysField(fieldsDic);
        return base.UpdateSecurityFieldValue(repliedSecurity, fieldsDic, isPush);
    }

    private static QuoteField ResolveOptionRankSortField(QuoteField sortField)
    {
        return sortField != null && sortField.FieldID == OptionExpireLeftDaysId
            ? QuoteFields.option_exercise_day
            : sortField;
    }

    private void EnsureOptionLeftDaysField(Dictionary<QuoteField, object> fieldsDic)
    {
        // Works only when the left-days column is shown and the reply did not already carry that
        // field.
        if (fieldsDic == null ||
            !_dataProvider.ColumnDefinitions.ContainsKey(QuoteFields.option_left_day) ||
            fieldsDic.ContainsKey(QuoteFields.option_left_day))
        {
            return;
        }

        if (TryCalculateOptionLeftDays(fieldsDic, out int leftDays))
        {
            fieldsDic[QuoteFields.option_left_day] = leftDays;
        }
    }

    private static bool TryCalculateOptionLeftDays(IReadOnlyDictionary<QuoteField, object> fieldsDic, out int leftDays)
    {
        leftDays = 0;
        if (!TryGetOptionExpireDate(fieldsDic, QuoteFields.option_exercise_day, out var expireDate))
        {
            return false;
        }

        // The time of day is dropped, so an expiry ten days from today gives 10; a past expiry
        // gives a negative difference, which is clamped to 0.
        leftDays = Math.Max(0, (expireDate.Date - DateTime.Today).Days);
        return true;
    }

    private static bool TryGetOptionExpireDate(
        IReadOnlyDictionary<QuoteField, object> fieldsDic,
        QuoteField field,
        out DateTime expireDate)
    {
        expireDate = default;
        if (!fieldsDic.TryGetValue(field, out object value) || value == null || value.IsBad())
        {
            return false;
        }

        // A DateTime is used as is; any other value is turned into a string and tried against the
        // fixed formats, then parsed in the current culture.
        if (value is DateTime dateValue)
        {
            expireDate = dateValue;
            return true;
        }

        string text = value.ValueAsString().Trim();
        return DateTime.TryParseExact(
                text,
                ["yyyyMMdd", "yyyy-MM-dd", "yyyy/M/d", "yyyy/M/dd", "yyyy/MM/dd"],
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out expireDate)
            || DateTime.TryParse(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                System.Globalization.DateTimeStyles.None,
                out expireDate);
    }

    private async Task GetSecuritiesAsync(SecuritiesRequestSource source = SecuritiesRequestSource.NotSpecified)
    {
        // Taken before any await, so a later call always gets a higher version.
        int requestVersion = Interlocked.Increment(ref _securityListRequestVersion);
        var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
        long cacheMs = 0;
        long remoteMs = 0;
        long filterMs = 0;
        long applyMs = 0;
        int rawCount = 0;
        int filteredCount = 0;
        // Captured at the start so this request keeps treating itself as a filter change even if
        // another request clears the field meanwhile.
        bool filterChanged = _isFilterChanged;
        try
        {
            if (filterChanged)
            {
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                if (!await TryApplyCachedFilterSnapshotAsync(requestVersion).ConfigureAwait(false))
                {
                    // Without candidates the cache is emptied, so a scroll request below falls
                    // through to a remote fetch.
                    _securitiyListCache.Clear();
                }

                cacheMs = stopwatch.ElapsedMilliseconds;
            }

            if (source == SecuritiesRequestSource.ScrollBarChanged)
            {
                // A scroll request with a cached list only re-slices it and leaves the scrollbar
                // maximum unchanged.
                if (_securitiyListCache.Any())
                {
                    await ApplyFilteredSecuritiesAsync(
                        _securitiyListCache,
                        updateScrollbar: false,
                        isScrollRequest: true).ConfigureAwait(false);
                    return;
                }
            }

            // Position and sort are captured before the fetch so the slice matches the state that
            // started this request.
            int requestBegin = _dataProvider.OrderBegin;
            int requestRowCount = _dataProvider.RowCount;
            var sortOrder = _dataProvider.SortOrderType;
            var sortField = SortField;
            var requestMarkets = LocalMarkets.ToList();
            {
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                var rawSecurities = await RequestMarketSecuritiesAsync(_quoteCore, requestMarkets, sortField, sortOrder).ConfigureAwait(false);
                remoteMs = stopwatch.ElapsedMilliseconds;
                rawCount = rawSecurities.Count;

                stopwatch.Restart();
                var filtered = ApplyClientFilter(rawSecurities);
                filterMs = stopwatch.ElapsedMilliseconds;
                filteredCount = filtered.Count;
                if (filterChanged)
                {
                    LogHelper.Quote.LogInfo(
                        "[OptionRankFilter] result requestMarkets=" + string.Join(',', requestMarkets) +
                        ", rawCount=" + rawCount +
                        ", filteredCount=" + filteredCount +
                        ", requestVersion=" + requestVersion);
                }
                // Stale results are dropped here, before any cache is overwritten.
                if (requestVersion != Volatile.Read(ref _securityListRequestVersion))
                {
                    return;
                }

                _rawSecurityListCache = rawSecurities;
                stopwatch.Restart();
                await ApplyFilteredSecuritiesAsync(
                    filtered,
                    _isFilterChanged || filterChanged,
                    requestBegin,
                    requestRowCount,
                    isScrollRequest: false).ConfigureAwait(false);
                applyMs = stopwatch.ElapsedMilliseconds;
            }
        }
        catch (Exception ex)
        {
            // Failures are reported together with the timings and row counts gathered so far.
            APMException.AddQuoteExceptionAndLocal(ex, $"OptionRankSecurityGridWidget.GetSecuritiesAsync version={requestVersion}, totalMs={totalStopwatch.ElapsedMilliseconds}, rawRows={rawCount}, filteredRows={filteredCount}, cacheMs={cacheMs}, remoteMs={remoteMs}, filterMs={filterMs}, applyMs={applyMs}");
        }
    }

    internal static async Task<List<Security>> RequestMarketSecuritiesAsync(
        IQuoteDataCore quoteCore,
        IReadOnlyList<Market> markets,
        QuoteField sortField,
        SortOrder sortOrder)
    {
        // No markets gives an empty list without calling the service.
        if (markets.Count == 0)
        {
            return [];
        }

        if (markets.Count == 1)
        {
            var result = await quoteCore
                .RequestMarketSecurityListV2(
                    markets[0],
                    0,
                    0,
                    sortField,
                    sortOrder)
                .ConfigureAwait(false);
            // The single-market and multi-market calls use different services; a null response or
            // list becomes an empty result.
            return result?.securities?.ToList() ?? [];
        }

        var response = await quoteCore
            .RequestMarketsSecurityListV2Async(
                markets.ToList(),
                0,
                -1,
                sortField,
                sortOrder)
            .ConfigureAwait(false);
        return response?.AsSecurityDic()?.Keys.ToList() ?? [];
    }

    private async Task<bool> TryApplyCachedFilterSnapshotAsync(int requestVersion)
    {
        // Shows a filtered result from local data at once, while the remote fetch still runs.
        var candidates = CreateImmediateFilterCandidates();
        if (candidates.Count == 0)
        {
            return false;
        }

        var filtered = ApplyClientFilter(candidates);
        if (requestVersion != Volatile.Read(ref _securityListRequestVersion))
        {
            // Returns true even when stale, because candidates existed; the caller then keeps its
            // cache.
            return true;
        }

        // markFilterApplied is false, so no empty overlay appears and _isFilterChanged stays set
        // for the remote result to reset the scrollbar.
        await ApplyFilteredSecuritiesAsync(filtered, updateScrollbar: true, markFilterApplied: false).ConfigureAwait(false);
        return true;
    }

    private List<Security> CreateImmediateFilterCandidates()
    {
        // Preference order: last raw fetch, then the cached full list, then the currently
        // displayed rows that pass Security.IsGood.
        if (_rawSecurityListCache.Count > 0)
        {
            return _rawSecurityListCache.ToList();
        }

        var fullSnapshot = CachedFullSecurityList;
        if (fullSnapshot is { Count: > 0 })
        {
            return fullSnapshot.ToList();
        }

        return DisplayedSecurities.Count > 0
            ? DisplayedSecurities.Where(Security.IsGood).ToList()
            : [];
    }

    private List<Security> ApplyClientFilter(IEnumerable<Security> securities)
    {
        var feedFilter = IsFeedFilterFunc;
        // A null filter passes every security through as a new list.
        return feedFilter == null
            ? securities.ToList()
            : [.. securities.Where(feedFilter)];
    }

    private async Task ApplyFilteredSecuritiesAsync(
        List<Security> filtered,
        bool updateScrollbar,
        int? requestBegin = null,
        int? requestRowCount = null,
        bool isScrollRequest = false,
        bool markFilterApplied = true)
    {
        // All cache and view changes run on the UI thread, so they do not race with rendering.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _securitiyListCache = filtered;
            CachedFullSecurityList = filtered;
            // The overlay shows only for an empty result that counts as a finished filter.
            ApplyEmptyStatePresentation(filtered.Count == 0 && markFilterApplied);

            if (updateScrollbar)
            {
                ((ISecurityGridScrollBar)this).SetScrollbarMaxValue(filtered.Count, false);
                if (markFilterApplied)
                {
                    _isFilterChanged = false;
                }
            }

            // Example: with 50 filtered rows, begin 60 and 20 rows gives begin 50 and 0 rows, so
            // the view is empty; begin 40 gives min(20, 10) = 10 rows.
            int displayBegin = Math.Min(requestBegin ?? _dataProvider.OrderBegin, filtered.Count);
            int displayRows = Math.Min(requestRowCount ?? _dataProvider.RowCount, filtered.Count - displayBegin);
            var displayed = displayRows > 0 ? filtered.GetRange(displayBegin, displayRows) : [];
            SetDisplayedSecurities(displayed, isScrollRequest);
        });
    }

    private bool IsNeedFilter()
    {
        if (ForceClientSideFilter)
        {
            return true;
        }

        // Example: with markets set and exactly two option kinds during the day this returns
        // false, so the base loader is used; one kind, or night trading, enables the client
        // filter.
        return _describeMarketList != null && _describeMarketList.Count != 0 && (_optionKindType == null || _optionKindType.Count != 2 || IsInNightTradeTime);
    }
}
