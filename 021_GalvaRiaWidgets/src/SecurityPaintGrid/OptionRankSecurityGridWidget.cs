/*
 * Shows an option ranking grid whose candidate list comes from the server already sorted. That
 * list is then narrowed by an optional predicate, cached, and sliced to the visible row window.
 * Filter changes, scrolling and timer re-requests all enter through
 * RaiseComponentRequestSecurities, which picks a path: it defers to the base loading when no
 * filter applies, re-slices the cache for scroll-only requests, or starts GetSecuritiesAsync. Each
 * async request carries a version that InvalidateCandidateRequest bumps, so results from a
 * superseded request are dropped after each await. The days-left column is computed locally from
 * the exercise-day field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Widgets.MarketData;

namespace GalvaRia.Widgets.SecurityPaintGrid;

/// <summary>
/// Contributes a header filter button as a panel overlay; the button only raises FilterRequested,
/// leaving any filter UI to the subscriber.
/// </summary>
public class OptionRankSecurityGridWidget : SecurityPaintGridBaseWidget, IOptionRankSecurityInterface, GalvaRia.Interface.DiyPage.IDiyPanelMenuContributor
{
    private const double HeaderFilterButtonSize = 24;
    /// <summary>
    /// Field ID of the days-left column; it is removed from requests and replaced by
    /// option_exercise_day, both in requested fields and in the sort field.
    /// </summary>
    private const uint OptionExpireLeftDaysId = 900001;
    private readonly FxButton _filterButton;
    private readonly GalvaRiaEmptyStatePanel _emptyStateHost;
    private Control? _gridHost;
    // Filter state
    private HashSet<Market> _describeMarketList = new();
    private List<string> _optionKindType = new();
    /// <summary>
    /// Latest filtered candidate list; scroll-only requests slice it without a server round trip,
    /// and it is exposed as FilterSecuritiesCache.
    /// </summary>
    private List<Security> _securitiyListCache = new List<Security>();
    private List<Security> _rawSecurityListCache = new List<Security>();   // unfiltered remote list (for immediate re-filtering)
    /// <summary>
    /// Stays true until a result aligned with the current filter is applied; starting true makes
    /// the first load behave as a filter change, so the scrollbar gets sized.
    /// </summary>
    private bool _isFilterChanged = true;
    /// <summary>
    /// Incremented by InvalidateCandidateRequest; an in-flight GetSecuritiesAsync compares its
    /// captured copy with this to decide whether its result is still wanted.
    /// </summary>
    private int _securityListRequestVersion;
    private readonly IQuoteDataCore _quoteCore;
    private readonly GalvaRia.Widgets.MarketData.QuoteListRequestRecovery _candidateRecovery;
    private bool _disposed;
    protected override bool SupportsActiveScrollSnapshotFromCachedOrder => false;

    public event EventHandler? FilterRequested;

    /// <summary>
    /// Sorting by days left becomes sorting by exercise day, which gives the same order except that
    /// already expired contracts all show zero days; a null provider field becomes
    /// QuoteFields.zero.
    /// </summary>
    public QuoteField SortField => ResolveOptionRankSortField(_dataProvider.SortField);

    /// <summary>Alias for _describeMarketList, required by IOptionRankSecurityInterface.</summary>
    public HashSet<Market> FilterMarketList { get => _describeMarketList; set => _describeMarketList = value; }
    public List<string> OptionKindType { get => _optionKindType; set => _optionKindType = value; }
    public List<Security> FilterSecuritiesCache => _securitiyListCache;
    public bool IsInNightTradeTime { get; set; }
    /// <summary>
    /// Predicate applied to the server list after it arrives; null keeps the whole list.
    /// </summary>
    public Func<Security, bool>? IsFeedFilterFunc { get; set; }
    /// <summary>
    /// When true, IsNeedFilter returns true, so the filtered path is used even with no markets
    /// selected.
    /// </summary>
    public bool ForceClientSideFilter { get; set; }

    public OptionRankSecurityGridWidget()
    {
        // The overlay starts hidden; ApplyFilteredSecurities shows it only for an empty result
        // that already matches the current filter.
        _emptyStateHost = new GalvaRiaEmptyStatePanel("暂无符合筛选条件的期权合约")
        {
            IsVisible = false
        };
        _quoteCore = ServiceLocator.GetService<IQuoteDataCore>();
        // TryGetService is used, so the reconnect notification service may be absent when the
        // recovery helper is built.
        _candidateRecovery = new GalvaRia.Widgets.MarketData.QuoteListRequestRecovery(
            ServiceLocator.TryGetService<IQuoteReconnectNotificationService>());
        // Each RequestAgaintimerRequest event routes through this class's
        // RaiseComponentRequestSecurities override, so the filtered path still applies.
        RequestAgaintimerRequest += (_, _) => RaiseComponentRequestSecurities();
        _filterButton = CreateHeaderFilterButton();
        // Runs after the base constructor, so any Content it set can be wrapped in the overlay
        // grid.
        InitializeEmptyStateChrome();
    }

    private void InitializeEmptyStateChrome()
    {
        _emptyStateHost.BindBackgroundBrush("Brush.SurfaceSecondary");

        // If there is no Control content, _gridHost stays null and the empty-state panel is never
        // added to a visual tree.
        if (Content is not Control originalContent)
        {
            return;
        }

        _gridHost = originalContent;
        var overlayHost = new FxGrid();
        // Content is cleared before the control is added to the new grid, because an Avalonia
        // control can have only one visual parent.
        Content = null;
        overlayHost.Children.Add(originalContent);
        overlayHost.Children.Add(_emptyStateHost);
        Content = overlayHost;
    }

    private void ApplyEmptyStatePresentation(bool showEmptyState)
    {
        // Request continuations may call this off the UI thread, so the call is re-posted to the
        // UI thread before any visibility is touched.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ApplyEmptyStatePresentation(showEmptyState));
            return;
        }

        if (showEmptyState)
        {
            // Hover state is dismissed before the grid is hidden behind the overlay.
            DismissPointerHoverState();
        }

        _emptyStateHost.IsVisible = showEmptyState;
        if (_gridHost != null)
        {
            _gridHost.IsVisible = !showEmptyState;
        }
    }

    internal void RaiseFilterRequested() => FilterRequested?.Invoke(this, EventArgs.Empty);

    public IEnumerable<object>? GetPanelMenuItems(GalvaRia.Interface.DiyPage.DiyPanelMenuContext context)
    {
        // No extra menu items; the filter button overlay is this widget's only panel contribution.
        return null;
    }

    public Control? GetPanelTopRightOverlay(GalvaRia.Interface.DiyPage.DiyPanelMenuContext context)
    {
        // The same button instance is returned on every call, so it is first detached from any
        // earlier panel; adding it to a second parent would otherwise fail.
        if (_filterButton.Parent is Panel filterParent)
        {
            filterParent.Children.Remove(_filterButton);
        }

        return _filterButton;
    }

    private FxButton CreateHeaderFilterButton()
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            IconKey = IconKeys.CommonFunnel,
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
        // Negative indices mean no position and are ignored.
        if (index <= -1)
        {
            return;
        }
        _dataProvider.OrderBegin = index;
        // The scrollbar update is posted to the UI thread and runs after the provider's begin
        // index has already changed.
        Dispatcher.UIThread.Post(() => SetScrollbarValue(index));
    }

    public void OnFilterChanged()
    {
        // Marshals to the UI thread, then flags the filter as changed so the next request skips
        // the scroll-only path and prefills from cached candidates.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(OnFilterChanged);
            return;
        }
        _isFilterChanged = true;
        RaiseComponentRequestSecurities();
    }

    #region override method
    // Option ranking must load concrete contracts for the initial market.
    protected override bool ReloadSecuritiesOnMarketInitial => true;

    protected override void RaiseComponentRequestSecurities(SecuritiesRequestSource source = SecuritiesRequestSource.NotSpecified)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => RaiseComponentRequestSecurities(source));
            return;
        }

        // Hidden or disposed widgets issue no request at all.
        if (_disposed || !IsVisible)
        {
            return;
        }
        // Without an active filter, any pending candidate request is cancelled and the base class
        // loads the list; the flag is cleared because no filtered result is awaited.
        if (!IsNeedFilter())
        {
            InvalidateCandidateRequest();
            ApplyEmptyStatePresentation(false);
            base.RaiseComponentRequestSecurities(source);
            _isFilterChanged = false;
            return;
        }

        // Scroll-only: re-slice cached filtered result without hitting the server
        if (source == SecuritiesRequestSource.ScrollBarChanged && !_isFilterChanged && _securitiyListCache.Count > 0)
        {
            // The list length is unchanged, so the scrollbar is left alone and only the window
            // slice is redone.
            ApplyFilteredSecurities(_securitiyListCache, false, isScrollRequest: true);
            return;
        }

        // An explicit candidate request supersedes any recovery request awaiting reconnect.
        InvalidateCandidateRequest();
        // InvalidateCandidateRequest has just cancelled the old source; it is disposed and
        // replaced by a fresh token owned by this request.
        _requestCancellationToken?.Dispose();
        _requestCancellationToken = new();
        // Filter data lives on the server; call GetSecuritiesAsync directly
        // to avoid the base impl rebuilding a filtered client-side cache.
        _ = GetSecuritiesAsync(
            _securityListRequestVersion,
            SecuritiesSourceVersion,
            _requestCancellationToken.Token,
            restoreVisibleQuotes: IsRestartingForQuoteRecovery);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Recovery is re-attached only while the widget is live; after Dispose it stays detached.
        if (!_disposed)
        {
            _candidateRecovery.Attach();
        }
        base.OnAttachedToVisualTree(e);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _candidateRecovery.Detach();
        base.OnDetachedFromVisualTree(e);
    }

    public override void StopDataFeed()
    {
        // Stopping the feed also cancels in-flight candidate requests and pending reconnect
        // recovery.
        InvalidateCandidateRequest();
        base.StopDataFeed();
    }

    public override void Dispose()
    {
        // Repeated calls return here, so cleanup and base disposal happen once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        InvalidateCandidateRequest();
        _candidateRecovery.Detach();
        base.Dispose();
    }

    private void InvalidateCandidateRequest()
    {
        // The version bump makes every older GetSecuritiesAsync fail its currency check even if it
        // ignores the token; cancelling the token ends pending delays and thread-pool filtering.
        _securityListRequestVersion++;
        _requestCancellationToken?.Cancel();
        _candidateRecovery.Reset();
    }

    /// <summary>
    /// The days-left column is computed locally; it is replaced in the request
    /// by the exercise day field it is derived from.
    /// </summary>
    protected override List<QuoteField> GetNeedRequestFields(List<QuoteField>? reqFields)
    {
        // If the base list holds the days-left field, every copy is removed and
        // option_exercise_day is appended unless already present; without the days-left field the
        // list comes back unchanged.
        var fields = base.GetNeedRequestFields(reqFields);
        var removedLocalOnlyField = fields.RemoveAll(field =>
            field != null && field.FieldID == OptionExpireLeftDaysId) > 0;

        if (removedLocalOnlyField &&
            !fields.Contains(QuoteFields.option_exercise_day))
        {
            fields.Add(QuoteFields.option_exercise_day);
        }

        return fields;
    }

    protected override bool UpdateSecurityFieldValue(
        Security repliedSecurity,
        Dictionary<QuoteField, object>? fieldsDic,
        bool isPush,
        long? requestVersion = null,
        IReadOnlySet<(Security Security, QuoteField Field)>? contextFields = null)
    {
        // Days left are filled in before the base class stores the reply, so that column updates
        // from the same push or response.
        EnsureOptionLeftDaysField(fieldsDic);
        return base.UpdateSecurityFieldValue(repliedSecurity, fieldsDic, isPush, requestVersion, contextFields);
    }

    private static QuoteField ResolveOptionRankSortField(QuoteField? sortField)
    {
        return sortField != null && sortField.FieldID == OptionExpireLeftDaysId
            ? QuoteFields.option_exercise_day
            : sortField ?? QuoteFields.zero;
    }

    private void EnsureOptionLeftDaysField(Dictionary<QuoteField, object>? fieldsDic)
    {
        // Nothing is added when the reply is null, when the grid has no option_left_day column, or
        // when the reply already carries a value for it.
        if (fieldsDic == null ||
            !_dataProvider.ColumnDefinitions.ContainsKey(QuoteFields.option_left_day))
        {
            return;
        }

        if (fieldsDic.ContainsKey(QuoteFields.option_left_day))
        {
            return;
        }

        // A missing or unparseable exercise day leaves the field unset rather than writing zero.
        if (TryCalculateOptionLeftDays(fieldsDic, out var leftDays))
        {
            fieldsDic[QuoteFields.option_left_day] = leftDays;
        }
    }

    private static bool TryCalculateOptionLeftDays(
        IReadOnlyDictionary<QuoteField, object> fieldsDic,
        out int leftDays)
    {
        leftDays = 0;
        if (!TryGetOptionExpireDate(
                fieldsDic,
                QuoteFields.option_exercise_day,
                out var expireDate))
        {
            return false;
        }

        // Both values are date-only, so TotalDays is a whole number: an expiry five days after
        // today gives 5, and an expired contract gives 0 instead of a negative count.
        leftDays = Math.Max(0, (int)(expireDate.Date - DateTime.Today).TotalDays);
        return true;
    }

    private static bool TryGetOptionExpireDate(
        IReadOnlyDictionary<QuoteField, object> fieldsDic,
        QuoteField field,
        out DateTime expireDate)
    {
        expireDate = default;
        if (!fieldsDic.TryGetValue(field, out var value) ||
            value == null ||
            value.IsBad())
        {
            return false;
        }

        // Typed dates are used as they are; any other value is parsed from its string form.
        if (value is DateTime dateTime)
        {
            expireDate = dateTime;
            return true;
        }

        var text = value.ValueAsString().Trim();
        // Fixed year-first formats are tried first under the invariant culture, so compact and
        // dash- or slash-separated dates parse regardless of locale; general current-culture
        // parsing is the fallback.
        return DateTime.TryParseExact(
                text,
                new[] { "yyyyMMdd", "yyyy-MM-dd", "yyyy/M/d", "yyyy/M/dd", "yyyy/MM/dd" },
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out expireDate) ||
            DateTime.TryParse(
                text,
                CultureInfo.CurrentCulture,
                DateTimeStyles.None,
                out expireDate);
    }

    private async Task GetSecuritiesAsync(
        int requestVersion,
        long sourceVersion,
        CancellationToken cancellationToken,
        bool restoreVisibleQuotes = false,
        bool retryOnRouteRecovery = true)
    {
        // The timings and counts are used only in the exception log message.
        var totalStopwatch = Stopwatch.StartNew();
        long cacheMs = 0;
        long remoteMs = 0;
        long filterMs = 0;
        long applyMs = 0;
        var rawCount = 0;
        var filteredCount = 0;
        // Captured up front because another request can clear _isFilterChanged while this one
        // awaits.
        var filterChanged = _isFilterChanged;
        try
        {
            // Recovery reissues skip the delay; a cancellation during the delay ends quietly
            // through the OperationCanceledException handler.
            if (retryOnRouteRecovery && DelayTimeSpan > 0)
            {
                await Task.Delay(DelayTimeSpan, cancellationToken);
            }

            if (!IsCurrentCandidateRequest(requestVersion, sourceVersion))
            {
                return;
            }

            // STEP 1 — Pre-fill from cache immediately so the UI has content while waiting for server.
            // Fires after filter changes when candidates are already loaded.
            if (filterChanged && retryOnRouteRecovery)
            {
                // Recovery reissues skip the prefill, which their originating request has already
                // done.
                var cacheStopwatch = Stopwatch.StartNew();
                var immediateFilterCandidates = CreateImmediateFilterCandidates();
                if (immediateFilterCandidates.Count > 0)
                {
                    // markFilterApplied false keeps _isFilterChanged set and suppresses the empty
                    // state, because these candidates predate the new filter.
                    ApplyFilteredSecurities(
                        ApplyClientFilter(immediateFilterCandidates, IsFeedFilterFunc),
                        updateScrollbar: true,
                        markFilterApplied: false);
                }
                cacheMs = cacheStopwatch.ElapsedMilliseconds;
            }

            // STEP 2 — Fetch the full candidate list from the server, ordered by
            // the resolved ranking sort field.
            var requestSortOrder = _dataProvider.SortOrderType;
            // Sort field, order, markets and predicate are captured before any await, so one
            // request never mixes old and new parameters.
            var requestSortField = SortField;
            var requestMarkets = LocalMarkets.ToList();
            var filter = IsFeedFilterFunc;

            // Collect securities for all markets first
            var remoteStopwatch = Stopwatch.StartNew();
            List<Security> all;
            if (retryOnRouteRecovery)
            {
                // The second delegate is the recovery callback; it reissues this same version with
                // retryOnRouteRecovery false, so the reissue neither delays, prefills nor
                // registers another recovery.
                all = await _candidateRecovery.RequestAsync(
                    () => RequestMarketSecuritiesAsync(
                        _quoteCore,
                        requestMarkets,
                        requestSortField,
                        requestSortOrder),
                    () =>
                    {
                        if (IsCurrentCandidateRequest(requestVersion, sourceVersion) &&
                            IsUIStatusReady() &&
                            IsEffectivelyVisible)
                        {
                            _ = GetSecuritiesAsync(
                                requestVersion,
                                sourceVersion,
                                cancellationToken,
                                retryOnRouteRecovery: false);
                        }
                    });
            }
            else
            {
                all = await RequestMarketSecuritiesAsync(
                    _quoteCore,
                    requestMarkets,
                    requestSortField,
                    requestSortOrder);
            }
            remoteMs = remoteStopwatch.ElapsedMilliseconds;
            // Dropped if a newer request, a source change, disposal or a filter that no longer
            // applies has superseded this one.
            if (!IsCurrentCandidateRequest(requestVersion, sourceVersion))
            {
                return;
            }
            rawCount = all.Count;

            // STEP 3 — Filter off UI thread; update UI when done
            var filterStopwatch = Stopwatch.StartNew();
            List<Security> filtered;
            if (filter == null)
            {
                filtered = all;
            }
            else
            {
                // Filtering runs on the thread pool, so the predicate is invoked off the UI
                // thread.
                filtered = await Task.Run(() => ApplyClientFilter(all, filter), cancellationToken);
            }
            if (!IsCurrentCandidateRequest(requestVersion, sourceVersion))
            {
                return;
            }
            filterMs = filterStopwatch.ElapsedMilliseconds;
            filteredCount = filtered.Count;

            if (filterChanged)
            {
                LogHelper.Quote.LogInfo(
                    $"[OptionRankFilter] result requestMarkets={string.Join(',', requestMarkets)}, " +
                    $"rawCount={rawCount}, filteredCount={filteredCount}, " +
                    $"requestVersion={requestVersion}");
            }

            var uiStopwatch = Stopwatch.StartNew();
            // The unfiltered list is kept so the next filter change can prefill from it at once.
            _rawSecurityListCache = all;
            // The scrollbar is resized on filter changes, or when the row count differs from the
            // previous filtered list.
            ApplyFilteredSecurities(
                filtered,
                updateScrollbar: filterChanged || filtered.Count != _securitiyListCache.Count,
                markFilterApplied: true);
            ReportSecuritiesResult(filtered.Count == 0
                ? SecurityListResultState.Empty
                : SecurityListResultState.HasData);
            applyMs = uiStopwatch.ElapsedMilliseconds;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Failures of superseded requests are swallowed without logging or state changes.
            if (!IsCurrentCandidateRequest(requestVersion, sourceVersion))
            {
                return;
            }

            APMException.AddQuoteExceptionAndLocal(
                ex,
                $"OptionRankSecurityGridWidget.GetSecuritiesAsync version={requestVersion}, totalMs={totalStopwatch.ElapsedMilliseconds}, rawRows={rawCount}, filteredRows={filteredCount}, cacheMs={cacheMs}, remoteMs={remoteMs}, filterMs={filterMs}, applyMs={applyMs}",
                "");
            // The empty state is hidden because a failed request says nothing about whether
            // matching contracts exist.
            ApplyEmptyStatePresentation(false);
            if (restoreVisibleQuotes && DisplayedSecurities.Count > 0 && !filterChanged)
            {
                // A user range change while recovery is in flight may have replaced
                // the provider's displayed list. Never restore the old range behind it.
                SetDisplayedSecurities(DisplayedSecurities, false);
            }
            ReportSecuritiesResult(SecurityListResultState.Failed);
        }
    }

    private bool IsCurrentCandidateRequest(int requestVersion, long sourceVersion)
    {
        // All four conditions must hold; once filtering stops applying, in-flight filtered
        // requests are abandoned and the base path takes over.
        return !_disposed &&
            requestVersion == _securityListRequestVersion &&
            sourceVersion == SecuritiesSourceVersion &&
            IsNeedFilter();
    }

    internal static async Task<List<Security>> RequestMarketSecuritiesAsync(
        IQuoteDataCore quoteCore,
        IReadOnlyList<Market> markets,
        QuoteField sortField,
        SortOrder sortOrder)
    {
        // No markets gives an empty result without a server call.
        if (markets.Count == 0)
        {
            return new List<Security>();
        }

        if (markets.Count == 1)
        {
            // One market uses the per-market V2 call with 0 and 0 as its range arguments, and the
            // returned list is kept in server order.
            var response = await quoteCore
                .RequestMarketSecurityListV2(
                    markets[0],
                    0,
                    0,
                    sortField,
                    sortOrder)
                .ConfigureAwait(false);
            // A bad or null response, or an empty list while total reports rows, throws so the
            // caller reports failure instead of showing an empty state.
            if (response is not { IsBad: false } ||
                response.securities is null ||
                (response.securities.Count == 0 && response.total > 0))
            {
                // A missing V2 range is not an empty market.
                throw new InvalidOperationException(
                    "Invalid option ranking securities response.");
            }
            return response.securities.ToList();
        }

        // Several markets use the combined call with 0 and -1 as its range arguments; the
        // securities are the keys of the returned dictionary.
        var multiMarketResponse = await quoteCore
            .RequestMarketsSecurityListV2Async(
                markets.ToList(),
                0,
                -1,
                sortField,
                sortOrder)
            .ConfigureAwait(false);
        if (multiMarketResponse is not { IsBad: false })
        {
            // Keep this failure distinct from a valid empty response.
            throw new InvalidOperationException(
                "Invalid multi-market option ranking securities response.");
        }

        var multiMarketSecurities = multiMarketResponse.AsSecurityDic();
        if (multiMarketSecurities is null)
        {
            throw new InvalidOperationException(
                "Invalid multi-market option ranking securities response.");
        }

        return multiMarketSecurities.Keys.ToList();
    }

    private List<Security> CreateImmediateFilterCandidates()
    {
        // 返回当前已加载的完整候选集合，用于切换筛选条件时的即时反馈。
        if (_rawSecurityListCache.Count > 0)
        {
            // Preference order is the last unfiltered server list, then the base full list, then
            // the good securities on display; each is copied so later filtering does not alias
            // them.
            return _rawSecurityListCache.ToList();
        }

        var fullList = CachedFullSecurityList;
        if (fullList != null && fullList.Count > 0)
        {
            return fullList.ToList();
        }

        return DisplayedSecurities.Count <= 0
            ? new List<Security>()
            : DisplayedSecurities.Where(Security.IsGood).ToList();
    }

    private static List<Security> ApplyClientFilter(
        IEnumerable<Security> securities,
        Func<Security, bool>? filter)
    {
        // A new list is always returned, even without a filter, so the caller can cache it apart
        // from its input.
        return filter == null ? securities.ToList() : securities.Where(filter).ToList();
    }

    /// <summary>三个入口（缓存预填充/正常请求/滚动切片）统一收口到此方法：写入缓存、空状态、滚动条、切片。</summary>
    /// <param name="markFilterApplied">缓存预填充传 false：本次结果尚未与最新筛选条件对齐，正常路径完成后再标记。</param>
    private void ApplyFilteredSecurities(
        List<Security> filtered,
        bool updateScrollbar,
        bool isScrollRequest = false,
        bool markFilterApplied = true)
    {
        // The filtered list becomes both this class's cache and the base class's full list.
        _securitiyListCache = filtered;
        CachedFullSecurityList = filtered;
        // Empty state must only appear after this list matches the current filter. A list-result
        // error or a pre-filter cache restoration leaves data emptiness ambiguous.
        var showEmptyState = filtered.Count == 0 && markFilterApplied;
        ApplyEmptyStatePresentation(showEmptyState);

        if (updateScrollbar)
        {
            SetScrollbarMaxValue(filtered.Count);
        }

        // Cache hit must NOT clear a pending filter request, or it would
        // bypass the next server round-trip and feed stale-filter data.
        if (markFilterApplied)
        {
            _isFilterChanged = false;
        }

        // With 50 rows, OrderBegin 40 and RowCount 20, start is 40 and count is 10; an OrderBegin
        // of 60 clamps start to 50, count to 0, and an empty slice is displayed.
        var start = Math.Min(_dataProvider.OrderBegin, filtered.Count);
        var count = Math.Min(_dataProvider.RowCount, filtered.Count - start);
        List<Security> sliced = count > 0 ? filtered.GetRange(start, count) : new List<Security>();
        SetDisplayedSecurities(sliced, isScrollRequest);
    }

    private bool IsNeedFilter()
    {
        if (ForceClientSideFilter)
        {
            return true;
        }

        // With no markets selected there is nothing to filter, so the base path is used.
        if (_describeMarketList == null || _describeMarketList.Count == 0)
        {
            return false;
        }

        // Exactly two option kind entries outside night trading time count as no restriction;
        // during night trading the filtered path is kept.
        if (_optionKindType != null && _optionKindType.Count == 2 && !IsInNightTradeTime)
        {
            return false;
        }

        return true;
    }

    #endregion override method
}
