/*
 * Loads quote data for the rows and columns the grid shows and repaints once the data is cached.
 * RequestDisplayedDataCoreAsync takes snapshot copies of the request and drops duplicate in-flight
 * requests by key. It then runs one request at a time behind a semaphore and fans out to HTTP,
 * realtime, industry, option-argument and extra-data requests. After each await it checks whether
 * the source version or a newer scroll request has made its work stale. The scroll phase decides
 * how it repaints: a settled repaint, a queued scroll repaint or a full repaint. A failed
 * column-settle request schedules a single delayed retry through a dispatcher timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Rendering;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Managers;
using GalvaRia.Business.Quote;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    /// <summary>
    /// 基础股票列表Widget - 展示和操作股票数据的行列式表格
    /// <para>负责股票数据的接收、显示、编辑、过滤、导出等核心业务逻辑</para>
    /// <para>支持多种配置和视图模式，对接实时行情系统</para>
    /// </summary>
    public partial class SecurityPaintGridBaseWidget : Widget, ISecurityGrid, ISecurityGridSelectionInterface, ISecurityGridViewInterface,
        ISecurityGridScrollBar, ISecurityGridFirstRowScroll, ISecurityGridEventNotifier, IBoardTypeSettable, IPaintGridBusinessConfig, IQuoteTableActions,
        ISecuritySettable, ISecuritySelectionReceiver, IDisposable
    {
        /// <summary>
        /// 异步请求展示区的数据（支持行情/本地两种数据源）
        /// <para>从需要动态行情的股票从服务器获取，获取完后再针对具体的字段和股票发起具体的请求。</para>
        /// </summary>
        /// <param name="securitesForRequest">需要请求的股票列表</param>
        /// <param name="forceRealtimeRequest">是否强制刷新实时数据，true则重新请求实时推送</param>
        /// <param name="requestOtherData">是否请求其他附加数据（交易相关数据）</param>
        /// <param name="rebuildSubscription">是否重建动态行情订阅</param>
        private async Task RequestDisplayedDataCoreAsync(List<Security> securitesForRequest,
            List<QuoteField> reqFields,
            bool forceRealtimeRequest,
            bool requestOtherData,
            bool rebuildSubscription,
            ScrollSnapshotPhase scrollSnapshotPhase,
            ActiveScrollSnapshotCoverage columnCoverage = null,
            bool retryColumnSnapshotOnFailure = true)
        {
            // Any phase other than None counts as a scroll request, and both ColumnsSettled and
            // Settled count as settled, so a column settle is also a settled request.
            bool isScrollRequest = scrollSnapshotPhase != ScrollSnapshotPhase.None;
            bool isColumnSettle = scrollSnapshotPhase == ScrollSnapshotPhase.ColumnsSettled;
            bool isSettled = isColumnSettle || scrollSnapshotPhase == ScrollSnapshotPhase.Settled;
            // A column settle always needs a coverage object, because GetMissingRequests and
            // RecordReply are called on it later. A coverage passed in by a retry is reused, so
            // fields already returned by the earlier attempt are not asked for again.
            if (isColumnSettle) columnCoverage ??= new ActiveScrollSnapshotCoverage();
            // This returns before a request key is registered, so nothing has to be removed.
            if (_isDisposing) return;

            // The source version is captured before any await. The local
            // IsCurrentDisplayedDataRequest compares against it, so a change of the source list
            // while this request waits makes it stale.
            long sourceVersion = SecuritiesSourceVersion;
            (long SourceVersion, string RequestKey) requestKey;
            List<Security> securitiesSnapshot;
            List<QuoteField> fieldsSnapshot;
            List<Security> visibleSecuritiesSnapshot;
            IReadOnlyList<Security> fullCachedSnapshot;
            try
            {
                // The lists are copied, so later changes to the caller's lists do not alter the
                // request, its key or the coverage records.
                securitiesSnapshot = securitesForRequest?.ToList();
                fieldsSnapshot = reqFields?.ToList();
                visibleSecuritiesSnapshot = securitiesSnapshot;
                // The full cached list is only offered to the planner when the provider has no
                // RowDataByIndex. The local securities are preferred whenever that list is
                // non-empty.
                fullCachedSnapshot = _dataProvider.RowDataByIndex is null
                    ? _localSecurities.Count > 0 ? _localSecurities : _cachedFullSecurityList
                    : null;
                // A column settle requests exactly the visible rows, while the other phases let
                // the planner build the request list. The row count given is the larger one, for
                // example RowCount 20 with 25 visible rows gives 25.
                if (!isColumnSettle)
                    securitiesSnapshot = BuildSnapshotRequestPlan(visibleSecuritiesSnapshot, fullCachedSnapshot,
                        _dataProvider.OrderBegin, Math.Max(_dataProvider.RowCount, visibleSecuritiesSnapshot?.Count ?? 0), isScrollRequest);
                // During an active scroll, visible rows and fields already recorded by an earlier
                // active request are skipped before any key or semaphore is used.
                if (scrollSnapshotPhase == ScrollSnapshotPhase.Active && _activeScrollSnapshotCoverage.Covers(visibleSecuritiesSnapshot, fieldsSnapshot))
                    return; // 滚动中已覆盖的可视区和字段不再重复请求
                // The key is built from the planned list, not only the visible rows, so two
                // requests that plan the same rows share one key.
                string requestKeyText = BuildDisplayedDataRequestKey(securitiesSnapshot, fieldsSnapshot, forceRealtimeRequest, requestOtherData,
                    rebuildSubscription, isScrollRequest, scrollSnapshotPhase);
                // Pairing the key with the source version lets an identical key from a newer
                // source still run.
                requestKey = (sourceVersion, requestKeyText);
                lock (_displayedDataRequestGate)
                {
                    // HashSet.Add returns false when an identical request is already in flight,
                    // and the duplicate is dropped here.
                    if (!_activeDisplayedDataRequestKeys.Add(requestKey)) return;
                }
            }
            catch (Exception ex)
            {
                // A failure while taking snapshots is logged, and no request is made.
                APMException.AddQuoteExceptionAndLocal(ex, "SecurityPaintWidget.RequestDisplayedDataAsync.Snapshot",
                    ex.ToString());
                return;
            }

            // 包括waiting,所以如果已经收到数据的话，这之前发起的请求就不再需要去请求了
            int scrollRequestVersion = isScrollRequest ? Interlocked.Increment(ref _scrollDisplayedDataRequestVersion) : 0;
            // This is set whenever a branch has already left scroll preview mode and repainted, so
            // the finally block does not repeat the settled repaint.
            bool scrollPreviewCompleted = false;
            try
            {
                // The semaphore lets one request run at a time. ConfigureAwait(true) resumes on
                // the captured context because the code below reads and writes widget state.
                await _requestSemaphore.WaitAsync().ConfigureAwait(true);
            }
            catch (ObjectDisposedException)
            {
                // If the semaphore is already disposed, the finally block below never runs, so the
                // key is removed here to keep later requests from being blocked.
                lock (_displayedDataRequestGate) _activeDisplayedDataRequestKeys.Remove(requestKey);
                return;
            }
            // Every exit from this block releases the semaphore and the request key in the finally
            // block.
            try
            {
                // 检查版本号：如果此时数据已过期则不再处理
                if (!IsCurrentDisplayedDataRequest()) return;

                // 由外部模块直接提供的数据：写入缓存后直接重绘
                if (CurrentSecurityGridConfig?.UseLocalQuoteSnapshot ?? false)
                {
                    // Values come from ExtraRealtimeData instead of the network. Only securities
                    // in the snapshot that have an entry there are written to cells.
                    if (securitiesSnapshot is not null && ExtraRealtimeData?.data is { } localSnapshotData)
                    {
                        foreach (var security in securitiesSnapshot)
                            if (localSnapshotData.TryGetValue(security, out var localSnapshotFields))
                                UpdateSecurityFieldValue(security, localSnapshotFields, false);
                    }
                    // A column settle served locally counts as complete, so no column retry stays
                    // pending.
                    if (isColumnSettle)
                    {
                        _displayedSnapshotFields = fieldsSnapshot;
                        _displayedColumnsNeedRetry = false;
                    }
                    // The local path always ends preview mode and repaints the whole grid,
                    // whatever the scroll phase.
                    _dataProvider.IsScrollPreviewMode = false;
                    scrollPreviewCompleted = true;
                    ReplotDataGrid();
                    return;
                }

                // The request stops here when the grid is hidden (unless in auto-height mode) or
                // nothing is left to request. A settled request still gets its repaint in finally.
                if ((!IsVisible && !IsAutoHeightMode) || securitiesSnapshot is null || securitiesSnapshot.Count == 0 || fieldsSnapshot is null || fieldsSnapshot.Count == 0)
                {
                    return;
                }

                if (isColumnSettle)
                {
                    // A column settle is dropped when the column set changed after it was
                    // scheduled. SequenceEqual also compares order, so reordered columns count as
                    // a change.
                    if (!fieldsSnapshot.SequenceEqual(RequestFields)) return;
                    DoSubscribe();
                }

                // Bad and unsupported securities are filtered from both lists. requestSecurities
                // follows the planned rows and visibleRequestSecurities follows only the visible
                // rows.
                var requestSecurities = new List<Security>();
                foreach (var item in securitiesSnapshot)
                {
                    if (Security.IsNullOrBad(item) || item.isUnsurpport)
                        continue;
                    requestSecurities.Add(item);
                }
                var visibleRequestSecurities = new List<Security>();
                foreach (var item in visibleSecuritiesSnapshot ?? Enumerable.Empty<Security>())
                {
                    if (Security.IsNullOrBad(item) || item.isUnsurpport)
                        continue;
                    visibleRequestSecurities.Add(item);
                }


                // When no row can be requested, the visuals are recycled instead of repainting
                // stale cells.
                if (requestSecurities.Count == 0)
                {
                    RecycleAllVisuals();
                    return;
                }

                var unSupportIds = GridHeaderSchemeManager.GetUnSupportIds();

                // 筛选需要请求的字段
                List<QuoteField> validQuoteFields = GetNeedRequestFields(fieldsSnapshot);

                // With no field to request, all requests and repaints are skipped. The
                // column-settle bookkeeping further down still marks the columns as displayed.
                if (validQuoteFields.Count > 0)
                {
                    // HTTP请求字段
                    await RequestHttpFieldDataAsync(validQuoteFields);
                    // The request is checked after every await, because the source list or a newer
                    // scroll request may have made this work stale.
                    if (!IsCurrentDisplayedDataRequest()) return;

                    // 实时数据请求
                    var extraReplyData = FilterExtraReplyAgainstExistingCells(ExtraRealtimeData?.data);
                    // Extra data already held is cached first, filtered against the existing
                    // cells, before any realtime reply arrives.
                    CacheRealtimeReplyData(extraReplyData);
                    // A complete snapshot sends every requestable row. Otherwise only rows whose
                    // cached extra data lacks a usable value for some field are sent.
                    var snapshotSecurities = SnapshotRequestPlanner.ShouldRequestCompleteSnapshot(forceRealtimeRequest, isScrollRequest)
                        ? requestSecurities
                        : FilterSecuritiesMissingInitialData(requestSecurities, validQuoteFields);
                    if (isColumnSettle)
                    {
                        // 变化列不能只靠本批完整返回；返回行可能因为额度/供应商裁剪丢失同批的部分字段。
                        var coverage = columnCoverage;
                        // The coverage yields the (securities, fields) pairs still missing for the
                        // visible rows, and each pair is sent separately. Extra data is not
                        // re-cached after each reply, and RecordReply uses IsMissingQuoteValue to
                        // decide which values count as returned.
                        foreach (var request in coverage.GetMissingRequests(visibleRequestSecurities, validQuoteFields))
                        {
                            var (missingSecurities, missingFields) = request;
                            var reply = await RequestRealtimeDataAsync(missingSecurities, missingFields, false, IsCurrentDisplayedDataRequest);
                            if (!IsCurrentDisplayedDataRequest()) return;
                            coverage.RecordReply(reply, IsMissingQuoteValue);
                        }
                    }
                    else if (snapshotSecurities.Count > 0)
                    {
                        // Extra data is cached after the reply only when the request is not
                        // forced.
                        var initialReply = await RequestRealtimeDataAsync(snapshotSecurities, validQuoteFields, !forceRealtimeRequest, IsCurrentDisplayedDataRequest);
                        if (!IsCurrentDisplayedDataRequest()) return;
                        // Outside a column settle the coverage may be null, and the
                        // null-conditional call then skips recording.
                        columnCoverage?.RecordReply(initialReply, IsMissingQuoteValue);
                        // The full planned rows and fields are recorded, so a later active request
                        // over the same area stops at the coverage check near the top.
                        if (scrollSnapshotPhase == ScrollSnapshotPhase.Active)
                            _activeScrollSnapshotCoverage.Record(securitiesSnapshot, fieldsSnapshot);
                    }
                    // The industry and option-argument requests and the cached-complete event run
                    // only outside an active scroll, in that order, with a staleness check after
                    // each.
                    if (scrollSnapshotPhase != ScrollSnapshotPhase.Active)
                    {
                        // 所属行业是 HTTP 快照字段，而不是普通 WSS 字段：请求时只请求可视区内证券，
                        // 返回后只缓存可视区行业数据，避免为下一屏数据批量查询所属板块。
                        // 只在最终绘制阶段执行；滚动中额外查询会迫使 HTTP 队列等待前序请求超时。
                        await RequestIndustryDataAsync(visibleRequestSecurities, fieldsSnapshot, IsCurrentDisplayedDataRequest);
                        if (!IsCurrentDisplayedDataRequest()) return;

                        // 期权参数是 HTTP 快照字段，走独立请求通道，只查询请求列表内的期权
                        await RequestOptionArgumentDataAsync(requestSecurities, validQuoteFields, IsCurrentDisplayedDataRequest);
                        if (!IsCurrentDisplayedDataRequest()) return;

                        // Listeners are notified only after the realtime, industry and
                        // option-argument data have been cached.
                        RaiseNotifyCustomizedEvent(PaintGridEventType.RequestDataCachedComplete, null);
                    }
                    DelayTimeSpan = 0;
                    // The subscription is rebuilt only on request. A column settle already
                    // subscribed before the fetch.
                    if (rebuildSubscription) DoSubscribe();
                    // Extra data is requested for visible rows only.
                    if (requestOtherData)
                    {
                        await RequestOtherDataAsync(visibleRequestSecurities, validQuoteFields);
                        if (!IsCurrentDisplayedDataRequest()) return;
                    }

                    // The repaint follows the phase. Settled phases leave preview mode and replay
                    // the settled data, an active scroll queues a scroll repaint, and any other
                    // phase repaints the whole grid.
                    if (IsVisible || IsAutoHeightMode)
                    {
                        if (isSettled)
                        {
                            // 列切入的首个补段一次回放；简单 Settled 保留最终订阅重建。
                            if (!isColumnSettle) DoSubscribe();
                            _dataProvider.IsScrollPreviewMode = false;
                            scrollPreviewCompleted = true;
                            ReplotSettledScrollData();
                        }
                        else if (scrollSnapshotPhase == ScrollSnapshotPhase.Active)
                        {
                            QueueScrollDataRepaint();
                        }
                        else
                        {
                            // 非滚动路径：整体重绘表格
                            ReplotDataGrid();
                        }
                    }
                }

                // The columns are marked displayed only if the request is still current, so a
                // stale column settle cannot clear the retry flag of a newer one.
                if (isColumnSettle && IsCurrentDisplayedDataRequest())
                {
                    _displayedSnapshotFields = fieldsSnapshot;
                    _displayedColumnsNeedRetry = false;
                }
                return;
            }
            catch (Exception ex)
            {
                // Errors are logged. Retries happen only for current requests that are not in an
                // active scroll, because active-scroll requests are superseded by later ones
                // anyway.
                APMException.AddQuoteExceptionAndLocal(ex, "SecurityPaintWidget.RequestDisplayedDataAsync",
                    "SecurityPaintWidget.RequestDisplayedDataAsync error:" + ex.ToString());
                if (IsCurrentDisplayedDataRequest() && scrollSnapshotPhase != ScrollSnapshotPhase.Active)
                {
                    if (isColumnSettle)
                    {
                        // The retry is passed the caller's original row list, and it runs with
                        // retryColumnSnapshotOnFailure false, so a chain retries at most once.
                        _displayedColumnsNeedRetry = true;
                        if (retryColumnSnapshotOnFailure && fieldsSnapshot is not null)
                            ScheduleColumnSnapshotRetry(securitesForRequest, fieldsSnapshot, columnCoverage, IsCurrentDisplayedDataRequest);
                    }
                    else
                    {
                        // 简单 Settled 失败也重试，避免最终阶段数据缺失。
                        DoRequestAgain();
                    }
                }
                return;
            }
            finally
            {
                // A current settled request that left by an early return or an error still leaves
                // preview mode and repaints, so the grid does not stay in preview.
                if (isSettled && IsCurrentDisplayedDataRequest() && !scrollPreviewCompleted)
                {
                    _dataProvider.IsScrollPreviewMode = false;
                    if (IsVisible || IsAutoHeightMode)
                        ReplotSettledScrollData();
                }
                // The semaphore is released before the key is removed. A new identical request can
                // then register its key only once this run is fully done.
                _requestSemaphore.Release();
                lock (_displayedDataRequestGate) _activeDisplayedDataRequestKeys.Remove(requestKey);
            }

            // A request is current when the widget is not disposing and the source version is
            // unchanged. For scroll requests no newer scroll request may have started: if request
            // 5 waits while request 6 increments the counter, request 5 stops at its next check.
            bool IsCurrentDisplayedDataRequest() => !_isDisposing
                && sourceVersion == SecuritiesSourceVersion
                && (!isScrollRequest || scrollRequestVersion == Volatile.Read(ref _scrollDisplayedDataRequestVersion));
        }

        /// <summary>
        /// 延迟 500ms 重试一次列快照；仅在请求仍有效、表格可见、未在滚动且行与列未变化时重发。
        /// </summary>
        private void ScheduleColumnSnapshotRetry(List<Security> displayed, List<QuoteField> fields,
            ActiveScrollSnapshotCoverage coverage, Func<bool> isCurrent)
        {
            // Any pending retry is cancelled, so at most one retry timer exists.
            CancelColumnSnapshotRetry();
            // The timer fires once after 500 ms at Background priority on the dispatcher.
            _columnSnapshotRetry = DispatcherTimer.RunOnce(() =>
            {
                // The field is cleared when the timer fires, so a later cancel does not dispose a
                // timer that has already run.
                _columnSnapshotRetry = null;
                // The retry is sent only if the request is still current, the grid is visible, no
                // scroll gesture is active, and both the displayed rows and the ordered field list
                // still match.
                if (isCurrent() && IsEffectivelyVisible && !_isScrollGestureActive
                    && MatchesDisplayedSnapshotRows(displayed)
                    && fields.SequenceEqual(RequestFields))
                {
                    // The retry is not awaited. It forces realtime data, skips extra data and
                    // subscription rebuilds, and carries the existing coverage forward.
                    _ = RequestDisplayedDataCoreAsync(displayed, fields, true, false, false,
                        ScrollSnapshotPhase.ColumnsSettled, coverage, retryColumnSnapshotOnFailure: false);
                }
            }, TimeSpan.FromMilliseconds(500), DispatcherPriority.Background);
        }

        private void CancelColumnSnapshotRetry()
        {
            // Disposing the timer stops a retry that has not fired yet.
            _columnSnapshotRetry?.Dispose();
            _columnSnapshotRetry = null;
        }

        private string BuildDisplayedDataRequestKey(IEnumerable<Security> securities, IEnumerable<QuoteField> fields,
            bool forceRealtimeRequest, bool requestOtherData, bool rebuildSubscription, bool isScrollRequest,
            ScrollSnapshotPhase scrollSnapshotPhase)
        {
            // Security order is kept in the key, while field IDs are sorted. Fields A,B and B,A
            // give the same key, but rows X|Y and Y|X do not. Bad entries are left out of both
            // parts.
            string securityKey = securities is null
                ? string.Empty
                : string.Join("|", securities.Where(security => !Security.IsNullOrBad(security))
                    .Select(security => $"{security.Market}:{security.Code}"));
            string fieldKey = fields is null
                ? string.Empty
                : string.Join(",", fields.Where(field => field is not null && !field.IsBad)
                    .Select(field => field.FieldID)
                    .OrderBy(fieldId => fieldId));
            // The rounded horizontal offset is part of the key, so the same rows and fields at
            // another horizontal scroll position count as a different request.
            int horizontal = (int)Math.Round(_dataProvider.HorizontalOffset);
            return $"{horizontal};{forceRealtimeRequest};{requestOtherData};{rebuildSubscription};{isScrollRequest};{scrollSnapshotPhase};{securityKey};{fieldKey}";
        }

        /// <summary>
        /// 请求所属行业快照字段并缓存返回结果。
        /// <para>所属行业通过独立 HTTP 请求获取，只缓存请求集合内证券的行业名称。</para>
        /// </summary>
        private async Task RequestIndustryDataAsync(IEnumerable<Security> securities, ICollection<QuoteField> fields, Func<bool> isCurrent)
        {
            // 仅在请求字段包含所属行业时请求，且只请求股票市场的证券。
            if (!fields.Contains(QuoteFields.industry)) return;
            // Only equity stock-market securities are sent, as a set that also filters the reply
            // below.
            var requested = securities.Where(security => security.Market.IsEquityStockMarket()).ToHashSet();
            if (requested.Count == 0) return;
            try
            {
                // The version is taken before the await, so CacheRealtimeReplyData can order this
                // reply against other cache writes.
                long requestVersion = Interlocked.Increment(ref _quoteUpdateVersion);
                var reply = await ServiceLocator.GetService<IQuoteDataCore>().RequestIndustryNameV2(requested);
                if (!isCurrent() || reply.IsBad) return;
                var data = new Dictionary<Security, Dictionary<QuoteField, object>>();
                // The reply text is split into entries on ';', CR, LF and NUL. Each entry must
                // have exactly three comma-separated, trimmed parts with a non-blank second part.
                // For the entry "A,B,C", the industry "B" is stored for the security parsed from
                // "A".
                foreach (var item in reply.AsString().Split(new[] { ';', '\r', '\n', '\0' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = item.Split(',', StringSplitOptions.TrimEntries);
                    if (parts.Length == 3 && !string.IsNullOrWhiteSpace(parts[1]))
                    {
                        var security = Security.FromString(parts[0]);
                        // Parsed securities outside the requested set are ignored, so only
                        // requested rows are cached.
                        if (requested.Contains(security))
                        {
                            data[security] = new Dictionary<QuoteField, object>
                            {
                                [QuoteFields.industry] = parts[1]
                            };
                        }
                    }
                }
                // Staleness is checked again after parsing, right before the cache write.
                if (isCurrent()) CacheRealtimeReplyData(data, requestVersion: requestVersion);
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, and the failure does not stop the calling
                // request.
                LogHelper.Quote.LogWarn($"[SecurityPaintGrid] 所属行业读取失败: {ex.GetType().Name}");
            }
        }

        /// <summary>
        /// 发起额外数据请求
        /// </summary>
        /// <param name="requestSecurities"></param>
        /// <param name="quoteFields"></param>
        /// <returns></returns>
        private async Task RequestOtherDataAsync(IEnumerable<Security> requestSecurities, ICollection<QuoteField> quoteFields)
        {
            // 附加数据目前只有交易相关请求。
            try
            {
                // Errors are logged here instead of being passed to the display request.
                await RequestTradeRelateDataAsync(requestSecurities, quoteFields).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                APMException.AddQuoteExceptionAndLocal(exception, "SecurityPaintWidget.RequestOtherDataAsync",
                    "SecurityPaintWidget.RequestOtherDataAsync error:" + exception.ToString());
            }
        }

        /// <summary>
        /// 请求并缓存实时快照，返回应用过滤后的最新回复。
        /// </summary>
        private async Task<Dictionary<Security, Dictionary<QuoteField, object>>> RequestRealtimeDataAsync(
            IEnumerable<Security> securities, ICollection<QuoteField> quoteFields, bool cacheExtraAfterRequest = true,
            Func<bool> isCurrentRequest = null)
        {
            // A null source yields an empty list. Bad and unsupported securities are removed
            // before versioning and normalization.
            var requestList = securities?.Where(sec => !Security.IsNullOrBad(sec) && !sec.isUnsurpport).ToList() ?? new List<Security>();
            // The network request uses the derived list, while reply keys are normalized back
            // against requestList.
            var realtimeRequestList = BuildRealtimeRequestSecurities(requestList);
            // The version is taken before the await, so a later cache write from a newer request
            // is not overwritten by this reply.
            long requestVersion = Interlocked.Increment(ref _quoteUpdateVersion);
            var reply = await GetRealtimeReplyDataAsync(realtimeRequestList, quoteFields).ConfigureAwait(false);
            // A stale request returns null before caching anything.
            if (isCurrentRequest is not null && !isCurrentRequest()) return null;
            // Explicit field clears are passed on only when the reply implements
            // IRealTimeFieldMetadata.
            var filteredData = NormalizeRealtimeReplyKeys(reply?.data, requestList, (reply as IRealTimeFieldMetadata)?.ExplicitFieldClears);
            CacheRealtimeReplyData(filteredData, requestVersion: requestVersion);
            // Extra data is cached after the reply and filtered by what the realtime reply
            // covered, with a second staleness check first.
            if (cacheExtraAfterRequest)
            {
                if (isCurrentRequest is not null && !isCurrentRequest()) return null;
                var extraReplyData = FilterExtraReplyByRealtimeCoverage(ExtraRealtimeData?.data, filteredData);
                CacheRealtimeReplyData(extraReplyData);
            }
            return filteredData;
        }

        /// <summary>
        /// 提取期权参数字段并对期权证券发起独立的快照请求，返回结果归一化后写入缓存。
        /// </summary>
        private async Task RequestOptionArgumentDataAsync(IEnumerable<Security> securities, ICollection<QuoteField> quoteFields,
            Func<bool> isCurrentRequest = null)
        {
            // Option-argument fields are requested only when such fields exist and the list holds
            // valid option securities, each sent once.
            var optionArgumentFields = GetOptionArgumentRequestFields(quoteFields);
            if (optionArgumentFields.Count == 0) return;
            var optionSecurities = securities?.Where(security => !Security.IsNullOrBad(security) && !security.isUnsurpport && security.Market.IsOption()).Distinct().ToList() ?? new List<Security>();
            if (optionSecurities.Count == 0) return;
            try
            {
                long requestVersion = Interlocked.Increment(ref _quoteUpdateVersion);
                // ConfigureAwait(false) means the cache write may run off the UI thread.
                var reply = await _quoteCoreCenter.RequestOptionArg(optionSecurities, optionArgumentFields).ConfigureAwait(false);
                if (isCurrentRequest is not null && !isCurrentRequest()) return;
                // Reply keys are normalized against the option list, and the write uses the
                // version taken before the await.
                CacheRealtimeReplyData(NormalizeRealtimeReplyKeys(reply.data, optionSecurities, (reply as IRealTimeFieldMetadata)?.ExplicitFieldClears), requestVersion: requestVersion);
            }
            catch (Exception exception)
            {
                // The failure is logged with the request sizes and is not passed to the caller.
                LogHelper.Quote.LogError($"[{GetType().Name}] RequestOptionArgumentDataAsync failed: securities={optionSecurities.Count} fields={optionArgumentFields.Count} {exception}");
            }
        }

        /// <summary>
        /// 从请求字段中提取期权参数字段；结果以当前请求排列顺序返回，供请求与缓存断言共用同一套字段。
        /// </summary>
        private static List<QuoteField> GetOptionArgumentRequestFields(IEnumerable<QuoteField> quoteFields)
        {
            // Duplicate field IDs keep their first occurrence, in input order. A null input gives
            // an empty list.
            var fields = quoteFields?.Where(field => field is not null && !field.IsBad && OptionArgumentFieldIds.Contains(field.FieldID))
                .GroupBy(field => field.FieldID)
                .Select(group => group.First())
                .ToList();
            return fields ?? new List<QuoteField>();
        }

        /// <summary>
        /// 快照首屏缺少指定字段的证券都确认获取一次，已有完整一行时不再发请求。
        /// </summary>
        private List<Security> FilterSecuritiesMissingInitialData(List<Security> securities, List<QuoteField> quoteFields)
        {
            // Without cached extra data, every security counts as missing its initial data.
            var data = ExtraRealtimeData?.data;
            if (data is null || data.Count == 0) return securities;
            var requestSecurities = new List<Security>();
            foreach (var security in securities)
            {
                // A security with no cached entry is always requested.
                if (!data.TryGetValue(security, out var fields))
                {
                    requestSecurities.Add(security);
                    continue;
                }
                // A single unusable field is enough for the security to be requested.
                List<QuoteField> missingFields = null;
                // 逐字段检查是否缺少可用的初始值。
                foreach (var field in quoteFields)
                {
                    if (!HasUsableInitialField(fields, field, security))
                    {
                        missingFields ??= new List<QuoteField>();
                        missingFields.Add(field);
                    }
                }
                if (missingFields is not null) requestSecurities.Add(security);
            }
            return requestSecurities;
        }

        /// <summary>
        /// 判断实时字段是否是展示可用的初始数据。
        /// <para>期权的部分参数字段缺失时也视为可用。</para>
        /// </summary>
        private static bool HasUsableInitialField(IReadOnlyDictionary<QuoteField, object> fields, QuoteField field, Security security)
        {
            // A missing, null or bad value is acceptable only for an optional option field.
            if (!fields.TryGetValue(field, out var value) || value is null)
                return IsOptionalInitialOptionField(field, security);
            if (value.IsBad()) return IsOptionalInitialOptionField(field, security);
            if (value is FieldValue fieldValue)
            {
                if (fieldValue.IsBad) return IsOptionalInitialOptionField(field, security);
                // A value counts as usable when its text is non-blank and not "--", or when the
                // field is an optional option field.
                return IsUsableInitialText(fieldValue.ValueAsString()) || IsOptionalInitialOptionField(field, security);
            }
            if (IsUsableInitialText(value.ValueAsString())) return true;
            return IsOptionalInitialOptionField(field, security);
        }

        /// <summary>
        /// Placeholder text "--" counts as no data.
        /// </summary>
        private static bool IsUsableInitialText(string text) => !string.IsNullOrWhiteSpace(text) && text != "--";

        /// <summary>
        /// 允许单个期权参数字段缺失；其他字段仍然用于初始行展示和后续缺值补齐。
        /// </summary>
        private static bool IsOptionalInitialOptionField(QuoteField field, Security security)
            => security.Market.IsOption() && OptionalInitialOptionFieldIds.Contains(field.FieldID);

        /// <summary>
        /// 获取股票实时数据
        /// </summary>
        protected async Task<IRealTimeReplyData> GetRealtimeReplyDataAsync(IEnumerable<Security> securities, ICollection<QuoteField> quoteFields)
        {
            // The wrapper is protected, so subclasses can call it or change the realtime source.
            return await _quoteCoreCenter.RequestRealtimeV2(securities, quoteFields).ConfigureAwait(false);
        }

        /// <summary>
        /// 初始化交易相关附加数据请求。
        /// </summary>
        /// <param name="securities"></param>
        /// <param name="quoteFields"></param>
        /// <returns></returns>
        private Task RequestTradeRelateDataAsync(IEnumerable<Security> securities, ICollection<QuoteField> quoteFields)
        {
            // 目前没有需要请求的交易相关附加数据。
            return Task.CompletedTask;
        }
    }
}
