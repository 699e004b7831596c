/*
 * Tears down the grid widget, retries a failed security-list request when its auxiliary request
 * route comes back, runs the re-request and background-refresh timers, and works out which quote
 * fields to request from the visible columns. Recovery starts when TrackSecuritiesRequestRoutes
 * captures the request routes together with the current SecuritiesSourceVersion.
 * OnAuxiliaryRequestRouteAvailable then either retries at once on the UI thread or parks the
 * routes until CompleteSecuritiesRecovery gets a final result state. Bumping
 * SecuritiesSourceVersion, as Dispose does, makes every capture stale, so queued retries do
 * nothing. GetRequestList builds on GetDisplayFields, and both reuse cached lists until
 * _isNeedCalcRequestList is set again.
 */
#nullable enable

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Managers;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Business.Threading;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.UI;
using GalvaRia.Interface.Notes;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.WatchList;
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    public partial class SecurityPaintGridBaseWidget : Widget,
        ISecurityGrid,
        ISecuritySettable,
        ISecuritySelectionReceiver,
        ISecurityGridSelectionInterface,
        ISecurityGridViewInterface,
        ISecurityGridScrollBar,
        ISecurityGridFirstRowScroll,
        ISecurityGridEventNotifier,
        IDisposable,
        IBoardTypeSettable,
        IPaintGridBusinessConfig,
        IQuoteTableActions
    {
        #region IDisposable メンバ

        public override void Dispose()
        {
            // Set first so that any recovery callback still queued fails
            // CanRetrySecuritiesAfterRecovery, and a later attach does not subscribe to recovery
            // events again.
            _isDisposing = true;
            CancelColumnSnapshotRetry();
            UnsubscribeAuxiliaryRequestRecovery();
            // After this increment, _securitiesRequestRoutesVersion no longer matches, so
            // IsCurrentSecuritiesRequest returns false for any routes captured earlier. For
            // example, routes captured at version 4 stop matching once the version is 5.
            SecuritiesSourceVersion++;
            SecuritiesStateChanged = null;
            _resizeSettleAction.Dispose();
            _scrollSettleAction.Dispose();
            _activeScrollSnapshotTimer.Stop();
            _activeScrollSnapshotTimer.Tick -= ActiveScrollSnapshotTimer_Tick;
            _scrollRenderFrameScheduler.ResetPendingWork();
            _activeScrollSnapshotCoverage.Reset();
            PushStop(); // ずっと止まらないストリームプッシュがあるかもしれないから強制的に止める

            _viewportSubscriptions.Dispose();
            // Each source is cancelled before it is disposed and its field set to null, so pending
            // requests see cancellation rather than a disposed token source.
            DisposeCancellationTokenSource(ref _requestCancellationToken);
            DisposeCancellationTokenSource(ref _verticalScrollCancellationToken);
            DisposeCancellationTokenSource(ref _selectionCancellationToken);
            EmptyGridData();

            _riseTypeSubscription?.Dispose();
            _gridHeaderLayoutSubscription?.Dispose();
            _settingsAppliedSubscription?.Dispose();
            ChartDisplaySettings.Changed -= OnQuoteSettingsChanged;
            _watchListService.WatchListChanged -= OnWatchListChanged;
            if (_noteService != null)
            {
                _noteService.NoteChanged -= OnNoteChanged;
            }

            // Menu items that implement IDisposable are disposed before the item collection is
            // cleared and the menu is detached from the widget.
            if (ContextMenu != null && ContextMenu.Items != null)
            {
                foreach (var item in ContextMenu.Items)
                {
                    if (item is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                }
            }
            ContextMenu?.Items?.Clear();
            ContextMenu = null;

            // The handler is unhooked and the field cleared. DoRequestAgain only builds a new
            // timer while this field is null.
            if (_requestAgaintimer != null)
            {
                _requestAgaintimer.Elapsed -= RequestAgaintimer_Request;
                _requestAgaintimer = null;
            }
            if (_backgroundRefreshTimer != null)
            {
                _backgroundRefreshTimer.Stop();
                _backgroundRefreshTimer.Elapsed -= BackgroundRefreshTimer_Elapsed;
            }
            // With the delegate set to null, a later BackgroundRefreshTimer_Elapsed returns
            // without calling any component callbacks.
            _backgroundTimerEvent = null;
            _dataGridPanel.DrawingPanelNotifyHostEvent -= OnNotifyHostEvent;
            _dataGridPanel.RowReorderRequested -= OnRowReorderRequested;
            _pluginHost.FunctionNotifyHost -= OnNotifyHostEvent;
            UnregisterAllFunctions();      // 機能・表示の登録を解除
            _dataGridPanel.RecycleAllVisuals();     // DrawingVisualプールのすべてのビジュアルを削除
            _debouncer.Dispose();
            // The semaphore is disposed only while CurrentCount is above zero, that is, while at
            // least one slot is free. At zero it is left as it is.
            if (_requestSemaphore.CurrentCount > 0)
            {
                _requestSemaphore.Dispose();
            }
            // The base dispose runs last, after all widget-level subscriptions, timers and visuals
            // have been released.
            base.Dispose();
        }

        /// <summary>
        /// The old source is cancelled, then the new one is stored, then the old one is disposed,
        /// so the field never points at a disposed source. A null field just gets a fresh source.
        /// </summary>
        private static void ReplaceCancellationTokenSource(ref CancellationTokenSource? tokenSource)
        {
            var current = tokenSource;
            current?.Cancel();
            tokenSource = new CancellationTokenSource();
            current?.Dispose();
        }

        /// <summary>
        /// On a null field the null-conditional calls do nothing and the field stays null.
        /// </summary>
        private static void DisposeCancellationTokenSource(ref CancellationTokenSource? tokenSource)
        {
            tokenSource?.Cancel();
            tokenSource?.Dispose();
            tokenSource = null;
        }

        /// <summary>
        /// Each attach adds one handler and each detach removes one, which keeps them paired. No
        /// handler is added once disposal has begun.
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            if (!_isDisposing && _quoteRequestRecovery != null)
            {
                _quoteRequestRecovery.AuxiliaryRequestRouteAvailable += OnAuxiliaryRequestRouteAvailable;
            }
            base.OnAttachedToVisualTree(e);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Besides removing the handler, this clears any captured routes and deferred retry, so
            // a recovery event after re-attaching cannot restart an old request.
            UnsubscribeAuxiliaryRequestRecovery();
            base.OnDetachedFromVisualTree(e);
        }

        private void UnsubscribeAuxiliaryRequestRecovery()
        {
            if (_quoteRequestRecovery != null)
            {
                _quoteRequestRecovery.AuxiliaryRequestRouteAvailable -= OnAuxiliaryRequestRouteAvailable;
            }
            ClearSecuritiesRequestRoutes();
        }

        private void ClearSecuritiesRequestRoutes()
        {
            _securitiesRequestRoutes = null;
            _retrySecuritiesAfterRecovery = null;
        }

        /// <summary>
        /// Must run on the UI thread. It returns null and clears tracking when there is no recovery
        /// service or the grid already shows securities, because then there is nothing to recover.
        /// Otherwise it starts a route capture, ties it to the current source version, drops any
        /// deferred retry, and hands the capture back to the caller as an IDisposable.
        /// </summary>
        public IDisposable? TrackSecuritiesRequestRoutes()
        {
            Dispatcher.UIThread.VerifyAccess();
            if (_quoteRequestRecovery == null || DisplayedSecurities.Count > 0)
            {
                ClearSecuritiesRequestRoutes();
                return null;
            }

            var routes = QuoteRequestRouteCapture.Begin();
            _securitiesRequestRoutesVersion = SecuritiesSourceVersion;
            _retrySecuritiesAfterRecovery = null;
            _securitiesRequestRoutes = routes;
            return routes;
        }

        private bool IsCurrentSecuritiesRequest(QuoteRequestRouteCapture routes)
            => ReferenceEquals(_securitiesRequestRoutes, routes)
               && _securitiesRequestRoutesVersion == SecuritiesSourceVersion;

        /// <summary>
        /// A retry is allowed only while the widget is not disposing, is attached, is effectively
        /// visible, has a ready UI status, and still shows no securities.
        /// </summary>
        private bool CanRetrySecuritiesAfterRecovery()
            => !_isDisposing
               && this.IsAttachedToVisualTree()
               && IsEffectivelyVisible
               && IsUIStatusReady()
               && DisplayedSecurities.Count == 0;

        private void OnAuxiliaryRequestRouteAvailable(string sessionKey)
        {
            // The field is read once into a local so the posted closure works on the same capture
            // that was checked against sessionKey. Events for sessions outside the capture are
            // ignored.
            var routes = _securitiesRequestRoutes;
            if (routes == null || !routes.Contains(sessionKey))
            {
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                // State may change between the event and the dispatch, so currency and eligibility
                // are checked again on the UI thread.
                if (!IsCurrentSecuritiesRequest(routes) || !CanRetrySecuritiesAfterRecovery())
                {
                    return;
                }

                // While the result is still awaiting a route reset, the retry is parked, and
                // CompleteSecuritiesRecovery runs it once a final state arrives.
                if (SecuritiesResultState == SecurityListResultState.AwaitingRouteReset)
                {
                    _retrySecuritiesAfterRecovery = routes;
                    return;
                }

                RetryFailedSecurities(routes);
            });
        }

        /// <summary>
        /// Receives a result state for the security list. Nothing happens when no retry is parked
        /// or the state is still AwaitingRouteReset. Any other state consumes the parked routes,
        /// but only UnsupportedRoute and Failed lead to a retry; a successful state just discards
        /// it.
        /// </summary>
        private void CompleteSecuritiesRecovery(SecurityListResultState state)
        {
            var routes = _retrySecuritiesAfterRecovery;
            if (routes == null || state == SecurityListResultState.AwaitingRouteReset)
            {
                return;
            }

            _retrySecuritiesAfterRecovery = null;
            if (state == SecurityListResultState.UnsupportedRoute
                || state == SecurityListResultState.Failed)
            {
                // Posted rather than called directly. RetryFailedSecurities repeats every check
                // when it runs, so a stale capture is dropped.
                Dispatcher.UIThread.Post(() => RetryFailedSecurities(routes));
            }
        }

        private void RetryFailedSecurities(QuoteRequestRouteCapture routes)
        {
            // Restarts the feed only for the current capture, only when a retry is allowed, and
            // only when the last result was UnsupportedRoute or Failed.
            if (!IsCurrentSecuritiesRequest(routes)
                || !CanRetrySecuritiesAfterRecovery()
                || (SecuritiesResultState != SecurityListResultState.UnsupportedRoute
                    && SecuritiesResultState != SecurityListResultState.Failed))
            {
                return;
            }

            RestartDataFeed();
        }

        public Task ForceRefreshDisplayedDataAsync()
        {
            // Locally held securities are preferred when there are any; otherwise the securities
            // currently displayed are used.
            var securitiesForRequest = LocalSecurities != null && LocalSecurities.Count > 0
                ? LocalSecurities
                : DisplayedSecurities;
            // Fields come from the column definition keys, skipping null and bad ones.
            // RequestFields is the fallback when none remain. The request forces realtime data and
            // skips other data.
            var fieldsForRequest = _dataProvider.ColumnDefinitions.Keys
                .Cast<QuoteField>()
                .Where(field => field != null && !field.IsBad)
                .ToList();
            if (fieldsForRequest.Count == 0)
            {
                fieldsForRequest = RequestFields;
            }

            return RequestDisplayedDataAsync(
                securitiesForRequest,
                fieldsForRequest,
                forceRealtimeRequest: true,
                requestOtherData: false);
        }

        /// <summary>
        /// 指定された銘柄区分で銘柄データを要求する
        /// </summary>
        /// <param name="block"></param>
        public void RequestBlockSecurities(Block block)
        {
            // Bad blocks are ignored. While the grid is on industry_type its block is kept, but
            // the scroll state is still reset and a new security request is still raised.
            if (!block.IsBad)
            {
                if (GridBlock != Blocks.industry_type)
                {
                    GridBlock = block;
                }
                ResetScrollViewState();
                RaiseComponentRequestSecurities();
            }
        }


        /// <summary>
        /// 時間になったら銘柄要求する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RequestAgaintimer_Request(object? sender, ElapsedEventArgs e)
        {
            // Returns when the timer has already been cleared, for example by Dispose or by an
            // earlier Elapsed call.
            if (_requestAgaintimer == null)
            {
                return;
            }

            // The timer acts as one-shot: it is stopped and released on the first Elapsed, which
            // lets DoRequestAgain schedule another.
            _requestAgaintimer.Stop();
            _requestAgaintimer = null;
            // A subscribed RequestAgaintimerRequest handler replaces the default component
            // request.
            if (RequestAgaintimerRequest != null)
            {
                RequestAgaintimerRequest(sender, e); // 銘柄要求
            }
            else
            {
                RaiseComponentRequestSecurities();
            }
        }

        private void BackgroundRefreshTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            if (_backgroundTimerEvent == null)
            {
                return;
            }

            bool isPlot = false;  // コンポーネント側でプロットしているかのフラグ
            // Each callback is invoked on its own, because invoking a multicast Func<bool> returns
            // only the last result. If any callback returns true, a single replot is marshalled to
            // the UI thread.
            foreach (var ev in _backgroundTimerEvent.GetInvocationList())
            {
                if (((Func<bool>)ev).Invoke())
                {
                    isPlot = true;
                }
            }

            if (isPlot)
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _dataGridPanel.ReplotBackgroundVisual();  // 再度値を注入し直す必要がある
                });
            }
        }


        /// <summary>
        /// 表示領域から要求項目を取得する
        /// <param name="value">取得開始点</param>
        /// </summary>
        private List<QuoteField> GetDisplayFields(double value)
        {
            // The cached list is reused unless a recalculation was flagged or _requestFields holds
            // fewer entries than FrozenColumnCount.
            if (_isNeedCalcRequestList == false && _requestFields.Count >= FrozenColumnCount)
            {
                return _displayFields;
            }

            var list = new List<QuoteField>();
            _isNeedCalcRequestList = false;

            double dpWidth = _dataGridPanel.Bounds.Width;
            double width = 0;                                   //銘柄名は推測幅から除く

            var columns = new List<QuoteField>(_dataProvider.HeaderOrderedColumns); // 欄は非同期に追加または削除されるため、コピーを作成します。
            int i = 0;
            int frozenCount = 0;
            // The first pass walks the frozen columns. Hidden columns are skipped. Zero-field
            // columns add width but are neither requested nor counted. The pass stops at the first
            // other visible column once FrozenColumnCount is reached, leaving i there. For
            // example, with FrozenColumnCount 2 and columns zero, A, B, C, the list is A, B and i
            // is 3.
            for (; i < columns.Count; i++ )
            {
                var item = columns[i];
                if (_dataProvider.HiddenColumns.Contains(item.FieldID))
                {
                    continue;
                }

                if (item.FieldID != QuoteFields.zero.FieldID)
                {
                    if (frozenCount >= FrozenColumnCount)
                    {
                        break;
                    }
                }

                var column = _dataProvider.ColumnDefinitions[item];
                width += column.width;
                if (item.FieldID != QuoteFields.zero.FieldID)
                {
                    frozenCount++;
                    // Any extra field for a column is added just before the column itself, and
                    // only once.
                    var extraField = GetExtraField(item);
                    if (!extraField.Equals(QuoteFields.zero) && list.IndexOf(extraField) < 0)
                    {
                        list.Add(extraField);
                    }
                    list.Add(item);
                }
            }

            // dpWidth becomes the width left for the scrolling columns after the frozen block.
            dpWidth -= width;
            width = 0;
            // Columns are kept once their cumulative right edge reaches the offset value. The loop
            // stops at the first column whose left edge lies more than dpWidth past value.
            // Example: dpWidth 300, value 100, each column 80 wide. The column ending at 80 is
            // skipped, the columns ending at 160 through 480 are kept, and the column ending at
            // 560 (left edge 380 past value, which exceeds 300) ends the loop.
            for (int j = i; j < columns.Count; j++)
            {
                var item = columns[j];
                if (_dataProvider.HiddenColumns.Contains(item.FieldID))
                {
                    continue;
                }

                var column = _dataProvider.ColumnDefinitions[item];
                width += column.width;
                if (width >= value)
                {
                    if (width - value >= dpWidth && width - value - column.width > dpWidth)
                    {
                        break;
                    }
                    // Columns with field ID 0 take up width but are never requested.
                    if (item.FieldID != 0)
                    {
                        var extraField = GetExtraField(item);
                        if (!extraField.Equals(QuoteFields.zero) && list.IndexOf(extraField) < 0)
                        {
                            list.Add(extraField);
                        }
                        list.Add(item);
                    }
                }
            }

            // The cache holds a copy, so additions that GetRequestList makes to the returned list
            // do not change _displayFields.
            _displayFields = new List<QuoteField>(list);
            return list;
        }

        /// <summary>
        /// 入力: 表示領域の列リスト欄 taがコメントだったりする
        /// 要求: 項目ＩＤでリスト化した要求用
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private List<QuoteField> GetRequestList(double value)
        {
            // Uses the same cache test as GetDisplayFields. When it fails, GetDisplayFields
            // recomputes and clears the flag.
            if (_isNeedCalcRequestList == false && _requestFields.Count >= FrozenColumnCount)
            {
                return _requestFields;
            }

            var list = GetDisplayFields(value);
            var set = new HashSet<QuoteField>(list);
            // prev_close is appended only when at least one field is displayed.
            if (list.Count > 0)
            {
                list.Add(QuoteFields.prev_close);
                set.Add(QuoteFields.prev_close);
            }

            if (set.Remove(QuoteFields.MiniTrend))
            {
                // 期中ＩＤを除去したのでリストからも取り除く
                list.RemoveAll(x => x.Equals(QuoteFields.MiniTrend));
            }

            var DisplayedSecuritiesData = DisplayedSecurities;
            // When any displayed security is a future, spot or option, pre_settlement and open are
            // added. The HashSet result stops them being added twice.
            if (DisplayedSecuritiesData != null && DisplayedSecuritiesData.Any(security => security.Market.IsFutureOrSpot() || security.Market.IsOption()))
            {
                if (set.Add(QuoteFields.pre_settlement))
                {
                    list.Add(QuoteFields.pre_settlement);
                }
                if (set.Add(QuoteFields.open))
                {
                    list.Add(QuoteFields.open);
                }
            }

            AddRiseFallModeDisplayFields(list, set);

            return list;
        }

        /// <summary>
        /// 「NaNまたは0%」表示基準で許容値計算に必要な項目を要求対象へ追加する。
        /// </summary>
        /// <remarks>
        /// List と HashSet の両方を更新し、直接構築側と派生ウィジェット側の重複チェックを一元化する。
        /// </remarks>
        private static void AddRiseFallModeDisplayFields(List<QuoteField> requestList, HashSet<QuoteField> requestFieldSet)
        {
            // Nothing is added unless the list has a rise percentage or rise amount field.
            if (!RequiresRiseFallModeDisplayFields(requestList))
            {
                return;
            }

            // The resolver calls back once per needed field. The HashSet admits each field only
            // once, so the list gains no duplicates.
            RiseFallReferenceResolver.AppendRiseFallModeDisplayFields(field =>
            {
                if (requestFieldSet.Add(field))
                {
                    requestList.Add(field);
                }
            });
        }

        private static bool RequiresRiseFallModeDisplayFields(List<QuoteField> requestList)
        {
            return requestList.Any(field => field != null && !field.IsBad
                && (RiseFallReferenceResolver.IsRisePercentageField(field)
                    || RiseFallReferenceResolver.IsRiseAmountField(field)));
        }

        private QuoteField GetExtraField(QuoteField field)
        {
            // Only rise_percentage or latest columns with a brand format need stop_brand. The
            // zero field means no extra field.
            if (field.Equals(QuoteFields.rise_percentage) || field.Equals(QuoteFields.latest))
            {
                // A column missing from ColumnDefinitions, or one using another format, falls
                // through to zero.
                if (_dataProvider.ColumnDefinitions.TryGetValue(field, out var column)
                    && column.m_format is FieldValueFormat.brand_precise or FieldValueFormat.brand_percentage)
                {
                    return QuoteFields.stop_brand;
                }
            }

            return QuoteFields.zero;
        }

        /// <summary>
        /// 銘柄要求
        /// </summary>
        protected void DoRequestAgain()
        {
            // A timer is created only when none is pending, so repeated calls within the 8000 ms
            // interval do not stack requests.
            if (_requestAgaintimer == null)
            {
                _requestAgaintimer = new System.Timers.Timer();
                _requestAgaintimer.Elapsed += RequestAgaintimer_Request;
                _requestAgaintimer.Interval = 8000;
                _requestAgaintimer.Start();
            }
        }

        /// <summary>
        /// 列名をクリックしたら呼ばれる
        /// </summary>
        /// <param name="field"></param>
        /// <param name="order"></param>
        protected virtual void OnColumnSorted(QuoteField field, SortOrder order)
        {
        }

        protected virtual List<QuoteField> GetNeedRequestFields(List<QuoteField> reqFields)
        {
            // Works on a copy so the caller's list is untouched. Empty input gives an empty
            // result.
            var needRequestFields = new List<QuoteField>(reqFields);
            var resultList = new List<QuoteField>();
            if (needRequestFields != null && needRequestFields.Count > 0)
            {
                // Find and Remove act on the first match only, so one occurrence each of BIGBUY1,
                // RiseLimitState and RiseLimitType is dropped.
                var bigBuy1 = needRequestFields.Find(item => item.Equals(QuoteFields.BIGBUY1));
                if (bigBuy1 != null)
                {
                    needRequestFields.Remove(bigBuy1);
                }

                var riseLimitState = needRequestFields.Find(item => item.Equals(QuoteFields.RiseLimitState));     // アプリからわたって来る時しか必要ない
                if (riseLimitState != null)
                {
                    needRequestFields.Remove(riseLimitState);
                }

                var riseLimitType = needRequestFields.Find(item => item.Equals(QuoteFields.RiseLimitType));   // アプリからわたって来る時しか必要ない
                if (riseLimitType != null)
                {
                    needRequestFields.Remove(riseLimitType);
                }

                var unsupportedIds = GridHeaderSchemeManager.GetUnSupportIds();
                // Bad fields, local-only fields and IDs listed as unsupported by the header scheme
                // are filtered out before the rise/fall helper fields are appended.
                resultList = needRequestFields.OfType<QuoteField>().Where(field => !field.IsBad && !field.IsBelongsToLocal() && !unsupportedIds.Contains(field.FieldID)).ToList();
                AddRiseFallModeDisplayFields(resultList, new HashSet<QuoteField>(resultList));
            }
            return resultList;
        }

        protected virtual Task RequestDisplayedDataAsync(
            List<Security> securitesForRequest,
            List<QuoteField> reqFields,
            bool forceRealtimeRequest = false,
            bool requestOtherData = true,
            bool rebuildSubscription = true,
            bool isScrollRequest = false)
        {
            // A scroll request maps to the Settled snapshot phase and anything else to None. The
            // other arguments are passed through unchanged.
            ScrollSnapshotPhase phase = isScrollRequest
                ? ScrollSnapshotPhase.Settled
                : ScrollSnapshotPhase.None;

            return RequestDisplayedDataCoreAsync(
                securitesForRequest,
                reqFields,
                forceRealtimeRequest,
                requestOtherData,
                rebuildSubscription,
                phase);
        }
        #endregion
    }

}
