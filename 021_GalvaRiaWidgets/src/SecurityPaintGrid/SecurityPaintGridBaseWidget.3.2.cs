/*
 * Keeps a painted security grid supplied with quote data and shuts it down when it is disposed.
 * RequestDisplayedDataCoreAsync takes a snapshot of the visible rows and the requested fields and
 * removes duplicate requests by key. It then runs the HTTP, realtime, option and other-data
 * requests one at a time behind a semaphore. At the end it rebuilds the push subscription through
 * DoSubscribe and replots the grid. GetDisplayFields and GetRequestList work out which columns the
 * current horizontal scroll offset shows, and cache the result until _isNeedCalcRequestList is
 * set. Timers retry failed requests and drive a background replot on the UI thread.
 */
using GalvaRia.Business.Formatting;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using System;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Managers;
using GalvaRia.Business.SecurityGrid.Definitions;

namespace GalvaRia.Widgets.SecurityPaintGrid;

/// <summary>
/// 表格壳
/// </summary>
public partial class SecurityPaintGridBaseWidget : Widget, ISecurityGrid, ISecuritySettable, ISecuritySelectionReceiver, ISecurityGridSelectionInterface,
    ISecurityGridViewInterface, ISecurityGridScrollBar, ISecurityGridEventNotifier, IDisposable, IBoardTypeSettable, IPaintGridBusinessConfig
{
    protected virtual void DoSubscribe(IEnumerable<Security> securities = null)
    {
        // Push fields go through GetNeedRequestFields, which drops fields that are loaded another
        // way. If nothing remains, or the widget is hidden, any running push is stopped instead of
        // subscribed.
        var reqFields = GetPushFields();
        var needFields = reqFields == null ? null : GetNeedRequestFields(reqFields);
        if (needFields == null || needFields.Count == 0 || !IsVisible)
        {
            PushStop();
            return;
        }

        // The securities passed in, if any, are combined with the displayed rows to give the set
        // that gets live pushes.
        var securitiesForSubscribe = SelectRealtimeSubscriptionSecurities(DisplayedSecurities, securities);

        var requestSecurities = BuildRealtimeRequestSecurities(securitiesForSubscribe);
        // A new subscription is skipped only when feeds are active and both the ordered security
        // list and the ordered field list match the last subscription. A change in order alone
        // therefore forces a resubscribe.
        if (_feedScope.ActiveCount > 0 &&
            _subScribeFields != null &&
            SameSecuritySequence(_subscribedSecurities, requestSecurities) &&
            _subScribeFields.SequenceEqual(needFields))
        {
            return;
        }

        // Existing feeds are stopped before the new jobs are registered, so old and new pushes
        // never both feed DoSubScribeReply.
        PushStop();
        lock (_pushStopLocker)
        {
            // A null result from the quote centre is treated as no jobs, and null jobs are dropped
            // before they are counted.
            var realtimeFeedJobs = (_quoteCoreCenter.SubscribeRealtimeV2(requestSecurities, needFields) ?? Enumerable.Empty<IPushJob<IRealTimePushData>>())
                .Where(item => item != null)
                .ToList();
            int realtimeFeedIndex = 0;
            foreach (var pushJob in realtimeFeedJobs)
            {
                // Jobs are matched to securities by position only. The security is used for the
                // feed key and for diagnostics.
                var feedSecurity = ResolveDiagnosticSecurity(requestSecurities, realtimeFeedIndex);
                _feedScope.TryRegisterPushJob(
                    BuildRealtimeFeedKey(feedSecurity, realtimeFeedIndex),
                    feedSecurity,
                    pushJob,
                    DoSubScribeReply);
                realtimeFeedIndex++;
            }

            // The fields and securities are recorded under the lock so that the next DoSubscribe
            // call can compare against them and skip an identical request.
            _subScribeFields = needFields;
            _subscribedSecurities = requestSecurities;

            // The background refresh timer runs only while at least one push job exists.
            if (realtimeFeedJobs.Count > 0)
            {
                _backgroundRefreshTimer.Start();
            }
        }
    }

    private static string BuildRealtimeFeedKey(Security security, int index)
    {
        // The index makes keys unique even when two jobs resolve to the same security. For
        // example, index 2 with the fallback security gives "prefix:2:" followed by that
        // security's text.
        return $"{RealtimeFeedKeyPrefix}:{index}:{security}";
    }

    private static Security ResolveDiagnosticSecurity(IReadOnlyList<Security> securities, int index)
    {
        // If there are more jobs than request securities, the extra jobs are keyed with
        // Security.BadSecurity.
        return index >= 0 && index < securities.Count
            ? securities[index]
            : Security.BadSecurity;
    }

    private static void ReplaceCancellationTokenSource(ref CancellationTokenSource tokenSource)
    {
        // The old source is cancelled before the field is replaced and disposed only afterwards.
        // The field therefore never refers to a disposed source, and pending work still sees the
        // cancellation.
        var previous = tokenSource;
        previous?.Cancel();
        tokenSource = new CancellationTokenSource();
        previous?.Dispose();
    }

    private static void DisposeCancellationTokenSource(ref CancellationTokenSource tokenSource)
    {
        // Cancels before disposing so that waiters are signalled, then clears the field so that
        // later calls do nothing.
        tokenSource?.Cancel();
        tokenSource?.Dispose();
        tokenSource = null;
    }

    /// <summary>
    /// 强制刷新当前已显示证券的表头字段与实时字段，供布局切换等场景使用。
    /// </summary>
    public Task ForceRefreshDisplayedDataAsync()
    {
        // LocalSecurities is preferred when it is non-empty. Otherwise the rows currently
        // displayed are refreshed.
        var localSecurities = LocalSecurities != null && LocalSecurities.Count > 0
            ? LocalSecurities
            : DisplayedSecurities;

        // Every column key that is configured and valid is requested, not only the visible ones.
        // If none qualify, the widget's RequestFields are used instead.
        var reqFields = _dataProvider.ColumnDefinitions.Keys
            .Cast<QuoteField>()
            .Where(field => field != null && !field.IsBad)
            .ToList();

        if (reqFields.Count == 0)
        {
            reqFields = RequestFields;
        }

        // Forces a complete realtime snapshot and rebuilds the push subscription, but skips the
        // other-data request.
        return RequestDisplayedDataAsync(localSecurities, reqFields, forceRealtimeRequest: true, requestOtherData: false, rebuildSubscription: true);
    }

    /// <summary>
    /// 切换类别 切换板块
    /// </summary>
    /// <param name="block"></param>
    public void RequestBlockSecurities(Block block)
    {
        if (!block.IsBad)
        {
            // While the grid is on the industry-type block, the new block is not stored. The
            // scroll state is still reset and securities are still requested again.
            if (GridBlock != Blocks.industry_type)
            {
                GridBlock = block;
            }

            ResetScrollViewState();
            RaiseComponentRequestSecurities(SecuritiesRequestSource.NotSpecified);
        }
    }

    private void RequestAgaintimer_Request(object sender, ElapsedEventArgs e)
    {
        // The field is null once Dispose or an earlier tick has cleared it, so a late tick does
        // nothing.
        if (_requestAgaintimer == null)
        {
            return;
        }

        // The timer fires once. Clearing the field lets the next DoRequestAgain call create a new
        // 8-second timer.
        _requestAgaintimer.Stop();
        _requestAgaintimer = null;

        if (RequestAgaintimerRequest != null)
        {
            RequestAgaintimerRequest?.Invoke(sender, e);
        }
        else
        {
            RaiseComponentRequestSecurities(SecuritiesRequestSource.NotSpecified);
        }
    }

    private void BackgroundRefreshTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (_backgroundTimerEvent == null)
        {
            return;
        }

        bool shouldReplot = false;
        // Each handler is invoked on its own. Invoking the multicast delegate directly would
        // return only the last handler's result. Any single true result triggers a replot.
        foreach (Func<bool> handler in _backgroundTimerEvent.GetInvocationList())
        {
            if (handler())
            {
                shouldReplot = true;
            }
        }

        if (shouldReplot)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the visual refresh is
            // marshalled to the Avalonia UI thread.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { _dataGridPanel.ReplotBackgroundVisual(); });
        }
    }

    /// <summary>
    /// 不跳转的请求字段
    /// </summary>
    /// <returns></returns>
    private List<QuoteField> GetDisplayFields(double value)
    {
        //如果长度不足 补充字段.
        if (!_isNeedCalcRequestList && _requestFields.Count >= FrozenColumnCount)
        {
            // The cached list is reused until _isNeedCalcRequestList is set. It is also rebuilt
            // whenever _requestFields has fewer entries than FrozenColumnCount.
            return _displayFields;
        }

        var reqFields = new List<QuoteField>();

        _isNeedCalcRequestList = false;
        double controlWidth = _dataGridPanel.Bounds.Width;
        double width = 0;

        var columnFields = new List<QuoteField>(_dataProvider.HeaderOrderedColumns);
        int indexBegin = 0;
        int indexFrozen = 0;

        // The first pass reserves the frozen columns: hidden columns are skipped, and it stops at
        // the first non-zero column once FrozenColumnCount such columns are taken. indexBegin is
        // left at that column, where the second pass starts.
        for (; indexBegin < columnFields.Count; indexBegin++)
        {
            var field = columnFields[indexBegin];
            if (_dataProvider.HiddenColumns.Contains(field.FieldID))
            {
                continue;
            }

            // 先把冻结列预留上来，避免后面的横向取数把冻结列挤掉。
            if (field.FieldID != QuoteFields.zero.FieldID && indexFrozen >= FrozenColumnCount)
            {
                break;
            }

            var definition = _dataProvider.ColumnDefinitions[field];
            // The widths of zero-id columns passed in this pass also count as frozen width, but
            // those columns are not requested.
            width += definition.width;

            if (field.FieldID != QuoteFields.zero.FieldID)
            {
                indexFrozen++;
                var extraField = GetExtraField(field);
                if (!extraField.Equals(QuoteFields.zero) && reqFields.IndexOf(extraField) < 0)
                {
                    reqFields.Add(extraField);
                }

                reqFields.Add(field);
            }
        }

        // The control width minus the frozen width is the width left for scrolling columns.
        controlWidth -= width;

        width = 0;

        for (int i = indexBegin; i < columnFields.Count; i++)
        {
            var field = columnFields[i];
            if (_dataProvider.HiddenColumns.Contains(field.FieldID))
            {
                continue;
            }

            var definition = _dataProvider.ColumnDefinitions[field];
            width += definition.width;

            // Columns whose right edge lies at or past the offset `value` are taken. Columns
            // scrolled fully off to the left are skipped.
            if (width >= value)
            {
                // The pass stops at the first column whose left edge lies past the scrollable
                // width. For example, with 400 scrollable, offset 150 and 80-wide columns, the
                // column ending at 560 is kept because its left edge is 330. The column ending at
                // 640 stops the pass because its left edge is 410.
                if (width - value >= controlWidth && width - value - definition.width > controlWidth)
                {
                    break;
                }

                if (field.FieldID != 0)
                {
                    var extraField = GetExtraField(field);
                    if (!extraField.Equals(QuoteFields.zero) && reqFields.IndexOf(extraField) < 0)
                    {
                        reqFields.Add(extraField);
                    }

                    reqFields.Add(field);
                }
            }
        }

        // The cache keeps a copy, because GetRequestList later appends to the returned list.
        _displayFields = new List<QuoteField>(reqFields);

        return reqFields;
    }



    /// <summary>
    /// 跳转列表信息
    /// </summary>
    /// <returns></returns>
    private List<QuoteField> GetRequestList(double value)
    {
        //如果长度不足 补充字段.
        if (!_isNeedCalcRequestList && _requestFields.Count >= FrozenColumnCount)
        {
            // The same cache condition as GetDisplayFields, so a cached request list goes with a
            // cached display list.
            return _requestFields;
        }

        var requestList = GetDisplayFields(value);

        var requestFieldSet = new HashSet<QuoteField>(requestList);
        if (requestList.Count > 0)
        {
            // prev_close is appended whenever any column is requested. It is a plain Add, so it
            // can appear twice if it is already a visible column.
            requestList.Add(QuoteFields.prev_close);
            requestFieldSet.Add(QuoteFields.prev_close);
        }

        // MiniTrend is removed even when it is a visible column, so it is never part of this
        // request list.
        if (requestFieldSet.Remove(QuoteFields.MiniTrend))
        {
            requestList.RemoveAll(field => field.Equals(QuoteFields.MiniTrend));
        }

        // If any displayed row is a future, spot or option, pre_settlement and open are added once
        // each. Adding them to the set first prevents duplicates.
        if (DisplayedSecurities?.Any(security => security.Market.IsFutureOrSpot() || security.Market.IsOption()) == true)
        {
            if (requestFieldSet.Add(QuoteFields.pre_settlement))
            {
                requestList.Add(QuoteFields.pre_settlement);
            }

            if (requestFieldSet.Add(QuoteFields.open))
            {
                requestList.Add(QuoteFields.open);
            }
        }

        AddRiseFallModeDisplayFields(requestList, requestFieldSet);

        return requestList;
    }

    private static void AddRiseFallModeDisplayFields(List<QuoteField> requestList, HashSet<QuoteField> requestFieldSet)
    {
        // The rise/fall mode reference fields are added only when a rise-percentage or rise-amount
        // column is present.
        if (!RequiresRiseFallModeDisplayFields(requestList))
        {
            return;
        }

        RiseFallReferenceResolver.AppendRiseFallModeDisplayFields(field =>
        {
            // The set guards the list, so fields that the resolver offers more than once, or that
            // are already requested, are not added again.
            if (requestFieldSet.Add(field))
            {
                requestList.Add(field);
            }
        });
    }

    private static bool RequiresRiseFallModeDisplayFields(List<QuoteField> requestList)
    {
        return requestList.Any(field =>
            field != null &&
            !field.IsBad &&
            (RiseFallReferenceResolver.IsRisePercentageField(field) || RiseFallReferenceResolver.IsRiseAmountField(field)));
    }

    private QuoteField GetExtraField(QuoteField field)
    {
        // A latest or rise-percentage column that uses the RichPercent format needs stop_brand as
        // well. In every other case QuoteFields.zero is returned, which means no extra field.
        if (field.Equals(QuoteFields.rise_percentage) || field.Equals(QuoteFields.latest))
        {
            if (_dataProvider.ColumnDefinitions.TryGetValue(field, out var definition) &&
                definition.m_format == FieldValueFormat.RichPercent)
            {
                return QuoteFields.stop_brand;
            }
        }
        return QuoteFields.zero;
    }

    protected void DoRequestAgain()
    {
        // Calls made while a retry is already pending are ignored, so at most one retry is queued
        // at a time.
        if (_requestAgaintimer == null)
        {
            _requestAgaintimer = new System.Timers.Timer();
            _requestAgaintimer.Elapsed += RequestAgaintimer_Request;
            _requestAgaintimer.Interval = 8000;
            _requestAgaintimer.Start();
        }
    }

    protected virtual void OnColumnSorted(QuoteField field, SortOrder order)
    {
    }

    protected virtual List<QuoteField> GetNeedRequestFields(List<QuoteField> reqFields)
    {
        // The input is copied so that removing the asynchronously loaded fields (industry,
        // BIGBUY1, rise-limit state and type) does not change the caller's list.
        var quoteFields = new List<QuoteField>(reqFields);
        var needFields = new List<QuoteField>();
        if (quoteFields != null && quoteFields.Count > 0)
        {
            //industry字段需要异步请求得到 这里暂时去除 然后异步请求赋值给commonsData
            var industryField = quoteFields.Find(item => item.Equals(QuoteFields.industry));
            if (industryField != null)
            {
                quoteFields.Remove(industryField);
            }

            var BIGBUY1 = quoteFields.Find(item => item.Equals(QuoteFields.BIGBUY1));
            if (BIGBUY1 != null)
            {
                quoteFields.Remove(BIGBUY1);
            }

            var riseLimitState = quoteFields.Find(item => item.Equals(QuoteFields.RiseLimitState));
            if (riseLimitState != null)
            {
                quoteFields.Remove(riseLimitState);
            }
            var riseLimitType = quoteFields.Find(item => item.Equals(QuoteFields.RiseLimitType));
            if (riseLimitType != null)
            {
                quoteFields.Remove(riseLimitType);
            }

            // Fields that are bad, or whose ids the header scheme manager lists as unsupported,
            // are filtered out. The rise/fall reference fields are then appended when they are
            // needed.
            var unSupportIds = GridHeaderSchemeManager.GetUnSupportIds();
            needFields = quoteFields
                .OfType<QuoteField>()
                .Where(field => !field.IsBad &&
                                !unSupportIds.Contains(field.FieldID))
                .ToList();

            AddRiseFallModeDisplayFields(needFields, new HashSet<QuoteField>(needFields));
        }

        return needFields;
    }

    protected virtual async Task RequestDisplayedDataAsync(List<Security> securitesForRequest, List<QuoteField> reqFields, bool forceRealtimeRequest = false, bool requestOtherData = true, bool rebuildSubscription = true, bool isScrollRequest = false)
    {
        // Only scroll requests enter the Active phase. The Settled phase is never chosen by this
        // entry point.
        var scrollPhase = isScrollRequest ? ScrollSnapshotPhase.Active : ScrollSnapshotPhase.None;
        await RequestDisplayedDataCoreAsync(
            securitesForRequest,
            reqFields,
            forceRealtimeRequest,
            requestOtherData,
            rebuildSubscription,
            scrollPhase);
    }

    private async Task RequestDisplayedDataCoreAsync(
        List<Security> securitesForRequest,
        List<QuoteField> reqFields,
        bool forceRealtimeRequest,
        bool requestOtherData,
        bool rebuildSubscription,
        ScrollSnapshotPhase scrollSnapshotPhase)
    {
        bool isScrollRequest = scrollSnapshotPhase != ScrollSnapshotPhase.None;

        if (_isDisposing)
        {
            return;
        }

        string requestKey;
        List<Security> securitiesSnapshot;
        List<QuoteField> fieldsSnapshot;
        List<Security> visibleSecuritiesSnapshot;
        try
        {
            // The lists are copied so that later changes to the caller's lists cannot affect this
            // request.
            securitiesSnapshot = securitesForRequest?.ToList();
            fieldsSnapshot = reqFields?.ToList();
            visibleSecuritiesSnapshot = securitiesSnapshot;
            // The full security list is used only when the provider has no indexed row data. In
            // that case local securities are preferred over the cached full list.
            var fullSecuritiesSnapshot = _dataProvider.RowDataByIndex == null
                ? _localSecurities.Count > 0 ? _localSecurities : _cachedFullSecurityList
                : null;
            // The visible rows are expanded into the rows that are actually requested. The visible
            // snapshot is kept for the coverage check and for the other-data request.
            securitiesSnapshot = BuildSnapshotRequestPlan(
                visibleSecuritiesSnapshot,
                fullSecuritiesSnapshot,
                _dataProvider.OrderBegin,
                Math.Max(_dataProvider.RowCount, visibleSecuritiesSnapshot?.Count ?? 0),
                isScrollRequest);
            // During active scrolling, rows and fields that an earlier scroll snapshot already
            // loaded are not requested again.
            if (scrollSnapshotPhase == ScrollSnapshotPhase.Active &&
                _activeScrollSnapshotCoverage.Covers(visibleSecuritiesSnapshot, fieldsSnapshot))
            {
                return;
            }

            requestKey = BuildDisplayedDataRequestKey(
                securitiesSnapshot,
                fieldsSnapshot,
                forceRealtimeRequest,
                requestOtherData,
                rebuildSubscription,
                isScrollRequest,
                scrollSnapshotPhase);
            lock (_displayedDataRequestGate)
            {
                // A request identical to one still in flight is dropped. The key is removed in
                // finally, or in the ObjectDisposedException handler, once that request ends.
                if (!_activeDisplayedDataRequestKeys.Add(requestKey))
                {
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            APMException.AddQuoteExceptionAndLocal(ex, "SecurityPaintWidget.RequestDisplayedDataAsync.Snapshot", ex.ToString());
            return;
        }

        // Each scroll request takes a new version. A newer scroll request makes every older one
        // stale at its next RequestStillCurrent check.
        int scrollRequestVersion = isScrollRequest
            ? Interlocked.Increment(ref _scrollDisplayedDataRequestVersion)
            : 0;
        bool scrollPreviewCompleted = false;

        try
        {
            // The semaphore makes requests run one after another. It is released in finally, so
            // the early returns below also free it.
            await _requestSemaphore.WaitAsync().ConfigureAwait(true);
        }
        catch (ObjectDisposedException)
        {
            // After Dispose has disposed the semaphore, the waiting request removes its key and
            // ends.
            lock (_displayedDataRequestGate)
            {
                _activeDisplayedDataRequestKeys.Remove(requestKey);
            }

            return;
        }

        bool RequestStillCurrent() =>
            !_isDisposing &&
            (!isScrollRequest || scrollRequestVersion == _scrollDisplayedDataRequestVersion);

        try
        {
            if (!RequestStillCurrent())
            {
                return;
            }

            // The alias map is rebuilt from the planned rows before the empty or hidden checks, so
            // it follows the latest plan even when nothing is requested.
            RebuildDisplayedSecurityAliasMap(securitiesSnapshot);

            // Auto-height mode still loads data while the widget is hidden.
            if ((!IsVisible && !IsAutoHeightMode) || securitiesSnapshot == null || securitiesSnapshot.Count == 0 || fieldsSnapshot == null || fieldsSnapshot.Count == 0)
            {
                return;
            }

            var requestSecurities = new List<Security>();

            foreach (var security in securitiesSnapshot)
            {
                if (Security.IsNullOrBad(security) || security.isUnsurpport)
                {
                    continue;
                }
                requestSecurities.Add(security);
            }

            var visibleRequestSecurities = new List<Security>();
            foreach (var security in visibleSecuritiesSnapshot ?? Enumerable.Empty<Security>())
            {
                if (Security.IsNullOrBad(security) || security.isUnsurpport)
                {
                    continue;
                }

                visibleRequestSecurities.Add(security);
            }

            // If every planned row is null, bad or unsupported, the painted rows are recycled
            // instead of requested.
            if (requestSecurities.Count == 0)
            {
                RecycleAllVisuals();
                return;
            }

            GridHeaderSchemeManager.GetUnSupportIds();
            var validQuoteFields = GetNeedRequestFields(fieldsSnapshot);

            if (validQuoteFields.Count > 0)
            {
                await RequestHttpFieldDataAsync(validQuoteFields);
                if (!RequestStillCurrent())
                {
                    return;
                }

                // Extra realtime data is filtered against the cells the grid already holds before
                // it is cached.
                var extraReplyData = FilterExtraReplyAgainstExistingCells(ExtraRealtimeData?.data);
                CacheRealtimeReplyData(extraReplyData);

                // A forced or scrolling request fetches every planned row. Otherwise only rows
                // still missing initial data for these fields are fetched.
                var realtimeRequestSecurities = SnapshotRequestPlanner.ShouldRequestCompleteSnapshot(forceRealtimeRequest, isScrollRequest)
                    ? requestSecurities
                    : FilterSecuritiesMissingInitialData(requestSecurities, validQuoteFields);

                if (realtimeRequestSecurities.Count > 0)
                {
                    await RequestRealtimeDataAsync(
                        realtimeRequestSecurities,
                        validQuoteFields,
                        keepPrevClose: !forceRealtimeRequest,
                        shouldCommit: RequestStillCurrent);
                    if (!RequestStillCurrent())
                    {
                        return;
                    }

                    if (scrollSnapshotPhase == ScrollSnapshotPhase.Active)
                    {
                        // Coverage is recorded only after a realtime request in the Active phase
                        // has finished, so a failed or skipped request does not mark rows as
                        // loaded.
                        _activeScrollSnapshotCoverage.Record(securitiesSnapshot, fieldsSnapshot);
                    }
                }

                // Option arguments and the init-data-commit event are skipped during active
                // scrolling and run once scrolling has stopped.
                if (scrollSnapshotPhase != ScrollSnapshotPhase.Active)
                {
                    await RequestOptionArgumentDataAsync(requestSecurities, validQuoteFields, RequestStillCurrent);
                    if (!RequestStillCurrent())
                    {
                        return;
                    }

                    RaiseNotifyCustomizedEvent(PaintGridEventType.SecutityInitDataCommitCompleteRequest, null);
                }

                DelayTimeSpan = 0;
                if (rebuildSubscription)
                {
                    // Subscribing after the snapshot means pushes start from data that is already
                    // loaded.
                    DoSubscribe();
                }

                if (requestOtherData)
                {
                    // Other data is requested only for the visible rows, not for the expanded
                    // plan.
                    await RequestOtherDataAsync(visibleRequestSecurities, validQuoteFields);
                    if (!RequestStillCurrent())
                    {
                        return;
                    }
                }

                if (IsVisible || IsAutoHeightMode)
                {
                    // A settled scroll resubscribes, leaves preview mode and replots. The flag
                    // stops finally from doing the same again.
                    if (scrollSnapshotPhase == ScrollSnapshotPhase.Settled)
                    {
                        DoSubscribe();
                        _dataProvider.IsScrollPreviewMode = false;
                        scrollPreviewCompleted = true;
                        ReplotSettledScrollData();
                        return;
                    }

                    if (scrollSnapshotPhase == ScrollSnapshotPhase.Active)
                    {
                        // Active scroll results are queued for a repaint rather than replotted at
                        // once.
                        QueueScrollDataRepaint();
                        return;
                    }

                    ReplotDataGrid();
                }
            }
        }
        catch (Exception ex)
        {
            APMException.AddQuoteExceptionAndLocal(ex, "SecurityPaintWidget.RequestDisplayedDataAsync", "SecurityPaintWidget.RequestDisplayedDataAsync error:" + ex.ToString());
            if (scrollSnapshotPhase != ScrollSnapshotPhase.Active)
            {
                // A failed request schedules one retry in 8 seconds unless the grid is actively
                // scrolling.
                DoRequestAgain(); //下一次请求 请求不到的部分
            }
        }
        finally
        {
            // If a settled request ended early or failed while still current, it still leaves
            // preview mode and replots.
            if (scrollSnapshotPhase == ScrollSnapshotPhase.Settled &&
                RequestStillCurrent() &&
                !scrollPreviewCompleted)
            {
                _dataProvider.IsScrollPreviewMode = false;
                if (IsVisible || IsAutoHeightMode)
                {
                    ReplotSettledScrollData();
                }
            }

            _requestSemaphore.Release();
            lock (_displayedDataRequestGate)
            {
                _activeDisplayedDataRequestKeys.Remove(requestKey);
            }
        }
    }

    public override void Dispose()
    {
        // The flag is set first so that in-flight requests fail RequestStillCurrent and stop
        // before they touch released resources.
        _isDisposing = true;
        _scrollSettleAction.Dispose();
        _activeScrollSnapshotTimer.Stop();
        _activeScrollSnapshotTimer.Tick -= ActiveScrollSnapshotTimer_Tick;
        _scrollRenderFrameScheduler.ResetPendingWork();
        _activeScrollSnapshotCoverage.Reset();
        // Pushes are stopped before the feed scope that holds their registrations is disposed.
        PushStop();
        _feedScope.Dispose();
        DisposeCancellationTokenSource(ref _requestCancellationToken);
        DisposeCancellationTokenSource(ref _verticalScrollCancellationToken);
        DisposeCancellationTokenSource(ref _selectionCancellationToken);
        EmptyGridData();
        _riseTypeSubscription?.Dispose();
        _gridHeaderLayoutSubscription?.Dispose();
        _settingsAppliedSubscription?.Dispose();
        ChartDisplaySettings.Changed -= OnQuoteSettingsChanged;
        if (_noteService != null)
        {
            _noteService.NoteChanged -= OnNoteChanged;
        }

        if (ContextMenu != null && ContextMenu.Items != null)
        {
            // Disposable menu items are disposed before the collection is cleared and the menu is
            // released.
            foreach (object item in ContextMenu.Items)
            {
                if (item is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
        }

        ContextMenu?.Items?.Clear();

        ContextMenu = null;

        if (_requestAgaintimer != null)
        {
            // The handler is detached and the field cleared, so a retry that is already due finds
            // no timer and does nothing.
            _requestAgaintimer.Elapsed -= RequestAgaintimer_Request;
            _requestAgaintimer = null;
        }

        if (_backgroundRefreshTimer != null)
        {
            _backgroundRefreshTimer.Stop();
            _backgroundRefreshTimer.Elapsed -= BackgroundRefreshTimer_Elapsed;
        }
        // Clearing the handler list makes any later background tick return at once.
        _backgroundTimerEvent = null;

        _dataGridPanel.DrawingPanelNotifyHostEvent -= OnNotifyHostEvent;
        _dataGridPanel.RowReorderRequested -= OnRowReorderRequested;
        _pluginHost.FunctionNotifyHost -= OnNotifyHostEvent;
        UnregisterAllFunctions();
        _dataGridPanel.RecycleAllVisuals();
        _debouncer.Dispose();
        if (_requestSemaphore.CurrentCount > 0)
        {
            _requestSemaphore.Dispose();
        }
        
        base.Dispose();
    }
}
