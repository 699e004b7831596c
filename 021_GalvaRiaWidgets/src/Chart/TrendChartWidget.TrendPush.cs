/*
 * Handles real-time intraday trend pushes for the chart. It subscribes one main push job for the
 * loaded security and separate jobs for overlay securities, checks every callback against a
 * lock-protected feed snapshot, and moves chart work onto the UI thread. Main pushes are converted
 * to trend items, queued and debounced, then applied to the chart data source, after which
 * formulas, multi-day indicators and supplemental indicators are recalculated. A request sequence
 * number lets a newer load abandon stale work. Overlay pushes only trigger a reload of that
 * overlay's current-day data. The static helpers turn reply data into per-minute trend items and
 * decide whether source timestamps are shifted by a time offset.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.Chart
{
    public partial class TrendChartWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IAICapableWidget, IChartPreferenceRefreshable, IIndicatorSelectorHost
    {
        private IAIDrawingConfigAdapter ResolveDrawingAIAdapter()
        {
            // Uses `as`, so the result is null when the draw-line plugin is missing or does not
            // implement the adapter interface.
            return _chartControl.PluginHost.GetPlugin(ChartPluginType.DrawLine) as IAIDrawingConfigAdapter;
        }

        /// <summary>
        /// The restart is posted at background priority instead of running inline. The posted
        /// callback checks again that the target is still the current security and the UI is ready,
        /// so a restart queued before another security switch is dropped.
        /// </summary>
        private void QueueSecurityChangedDataFeedRestart(Security targetSecurity)
        {
            if (targetSecurity == null || Security.IsNullOrBad(targetSecurity))
            {
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                if (_security != targetSecurity || !IsUIStatusReady())
                {
                    return;
                }

                RestartDataFeed();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Does nothing when the feed is not active for this security, the security is not the
        /// loaded one, or a main job already exists, so repeated calls are harmless.
        /// </summary>
        private void EnsureTrendSubscription(Security security)
        {
            if (!IsDataFeedActiveFor(security) || _loadedSecurity != security || _trendPushJob != null)
            {
                return;
            }

            try
            {
                if (_quoteCore == null)
                {
                    return;
                }

                // The field set depends on the formula field IDs active right now; it is kept in
                // _trendSubscriptionFields only together with a successfully registered job.
                HashSet<QuoteField> fields = BuildTrendPushFields(security, GetActiveTrendFormulaRequestFieldIds());
                IPushJob<ITrendPushData> pushJob = _quoteCore.SubscribeTrendV2(security, fields);
                // If the feed scope refuses registration, _trendPushJob stays null, so a later
                // call can try to subscribe again.
                if (_feedScope.TryRegisterPushJob(MainTrendFeedKey, security, pushJob, OnTrendPush))
                {
                    _trendPushJob = pushJob;
                    _trendSubscriptionFields = fields;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"TrendChart EnsureTrendSubscription failed: {ex}");
            }
        }

        /// <summary>
        /// Overlay subscriptions are stopped first, then the main job through its feed-scope key.
        /// The stored field set is cleared in both branches, so it never outlives the job.
        /// </summary>
        private void StopTrendSubscription()
        {
            StopAllOverlayTrendSubscriptions();
            if (_trendPushJob == null)
            {
                _trendSubscriptionFields = null;
                return;
            }

            _feedScope.Stop(MainTrendFeedKey);
            // Once this is null, TryCapturePushContext rejects pushes still arriving from the
            // stopped job, and EnsureTrendSubscription may subscribe again.
            _trendPushJob = null;
            _trendSubscriptionFields = null;
        }

        /// <summary>
        /// Overlay subscriptions are created only while the loaded owner security has an active
        /// feed and the overlay is active in the coordinator. A call for an overlay that already
        /// has a subscription is a no-op.
        /// </summary>
        private void EnsureOverlayTrendSubscription(Security overlaySecurity)
        {
            Security ownerSecurity = _loadedSecurity;
            if (ownerSecurity == null || Security.IsNullOrBad(ownerSecurity) || !IsDataFeedActiveFor(ownerSecurity) || !IsTrendOverlayActive(overlaySecurity))
            {
                return;
            }

            if (_trendOverlayCoordinator.HasSubscription(overlaySecurity))
            {
                return;
            }

            IPushJob<ITrendPushData> pushJob = null;
            try
            {
                if (_quoteCore == null)
                {
                    return;
                }

                // Unlike the main subscription, this passes null for the formula field IDs.
                pushJob = _quoteCore.SubscribeTrendV2(
                    overlaySecurity,
                    BuildTrendPushFields(overlaySecurity, null));
                _trendOverlayCoordinator.TryRegisterSubscription(overlaySecurity, pushJob);
            }
            catch (Exception ex)
            {
                // When subscribing worked but a later step threw, the job's overlay handler is
                // detached and the job stopped before logging. Errors from this cleanup are
                // ignored, so the original exception is the one that gets logged.
                try
                {
                    if (pushJob != null)
                    {
                        pushJob.Pushed -= OnOverlayTrendPush;
                        pushJob.Stop();
                    }
                }
                catch
                {
                }

                LogHelper.Quote.LogError($"TrendChart EnsureOverlayTrendSubscription failed: {ex}");
            }
        }

        private void StopOverlayTrendSubscription(Security overlaySecurity)
        {
            try
            {
                // Failures are logged instead of thrown, so callers such as StopTrendSubscription
                // continue their own cleanup.
                _trendOverlayCoordinator.StopSubscription(overlaySecurity);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"TrendChart StopOverlayTrendSubscription failed: {ex}");
            }
        }

        private void StopAllOverlayTrendSubscriptions()
        {
            try
            {
                _trendOverlayCoordinator.StopAllSubscriptions();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"TrendChart StopAllOverlayTrendSubscriptions failed: {ex}");
            }
        }

        /// <summary>
        /// The flag and the current _security are written together under one lock.
        /// IsDataFeedActiveFor and TryCapturePushContext therefore always read them as a matching
        /// pair.
        /// </summary>
        private void SetDataFeedActive(bool isActive)
        {
            lock (_feedStateSync)
            {
                _isDataFeedActive = isActive;
                _activeFeedSecurity = _security;
            }
        }

        private void UpdateFeedSnapshot(Security security)
        {
            // Changes only the snapshot security and leaves the active flag as it is.
            lock (_feedStateSync)
            {
                _activeFeedSecurity = security;
            }
        }

        /// <summary>
        /// True only when the feed is active, the snapshot equals the argument and the snapshot is
        /// not bad. Example: with the feed activated for A, a check for B returns false until
        /// SetDataFeedActive or UpdateFeedSnapshot records B.
        /// </summary>
        private bool IsDataFeedActiveFor(Security security)
        {
            lock (_feedStateSync)
            {
                return _isDataFeedActive && _activeFeedSecurity == security && !Security.IsNullOrBad(_activeFeedSecurity);
            }
        }

        /// <summary>
        /// Rejects pushes from any job other than the current main job, for example one already
        /// stopped. On failure the out value is BadSecurity rather than null.
        /// </summary>
        private bool TryCapturePushContext(IPushJob<ITrendPushData> pushJob, out Security security)
        {
            lock (_feedStateSync)
            {
                if (!_isDataFeedActive || _trendPushJob != pushJob || _activeFeedSecurity == null || Security.IsNullOrBad(_activeFeedSecurity))
                {
                    security = Security.BadSecurity;
                    return false;
                }

                security = _activeFeedSecurity;
                return true;
            }
        }

        /// <summary>
        /// Pushes are filtered twice. First against the locked snapshot and the loaded security
        /// before posting, then on the UI thread against _trendPushJob, because the subscription
        /// may be replaced between the post and its execution.
        /// </summary>
        private void OnTrendPush(IPushJob<ITrendPushData> pushJob, ITrendPushData pushData)
        {
            try
            {
                if (!TryCapturePushContext(pushJob, out Security security))
                {
                    return;
                }

                if (_loadedSecurity != security)
                {
                    return;
                }

                Dispatcher.UIThread.Post(() =>
                {
                    if (pushJob == _trendPushJob)
                    {
                        ConvertAndEnqueueTrendPushOnUiThread(security, pushData);
                    }
                });
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"TrendChart OnTrendPush failed: {ex}");
            }
        }

        /// <summary>
        /// An overlay push only acts as a trigger. Its data is checked just for a FullCode matching
        /// the overlay the job maps to. The UI callback rechecks owner and overlay state, then
        /// reloads the overlay's current-day data. The returned task is discarded and errors are
        /// logged inside it.
        /// </summary>
        private void OnOverlayTrendPush(IPushJob<ITrendPushData> pushJob, ITrendPushData pushData)
        {
            try
            {
                if (!TryResolveOverlayTrendPushSecurity(pushJob, out Security overlaySecurity) || pushData.FullCode != overlaySecurity)
                {
                    return;
                }

                Dispatcher.UIThread.Post(() =>
                {
                    Security ownerSecurity = _loadedSecurity;
                    if (ownerSecurity == null || Security.IsNullOrBad(ownerSecurity) || !IsDataFeedActiveFor(ownerSecurity) || !IsTrendOverlayActive(overlaySecurity))
                    {
                        return;
                    }

                    _ = RefreshOverlayTrendFromPushAsync(ownerSecurity, overlaySecurity);
                });
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"TrendChart OnOverlayTrendPush failed: {ex}");
            }
        }

        private bool TryResolveOverlayTrendPushSecurity(IPushJob<ITrendPushData> pushJob, out Security overlaySecurity)
        {
            return _trendOverlayCoordinator.TryResolveSubscription(pushJob, out overlaySecurity);
        }

        /// <summary>
        /// At most one push refresh per overlay runs at a time. A push that arrives during a
        /// running refresh is dropped, not queued. The finally block always clears the entry so the
        /// next push can refresh.
        /// </summary>
        private async Task RefreshOverlayTrendFromPushAsync(Security ownerSecurity, Security overlaySecurity)
        {
            if (!TryBeginOverlayTrendPushRefresh(overlaySecurity))
            {
                return;
            }

            try
            {
                // An overlay that is no longer listed gives a meta with a null Security, which
                // ends the refresh at the next check.
                TrendDataSource.OverlayMeta overlay = _trendOverlayCoordinator.GetMetas().FirstOrDefault(meta => meta.Security == overlaySecurity);
                if (overlay.Security == null || !IsDataFeedActiveFor(ownerSecurity))
                {
                    return;
                }

                // Push refreshes pass CancellationToken.None; stale results are filtered by the
                // rechecks done on the UI thread.
                await RefreshOverlayTrendCurrentDayAsync(ownerSecurity, overlay, CancellationToken.None);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"TrendChart RefreshOverlayTrendFromPush failed: {ex}");
            }
            finally
            {
                EndOverlayTrendPushRefresh(overlaySecurity);
            }
        }

        private bool TryBeginOverlayTrendPushRefresh(Security overlaySecurity)
        {
            lock (_overlayTrendPushRefreshSync)
            {
                // HashSet.Add returns false when the overlay is already present, which makes this
                // a try-begin.
                return _overlayTrendPushRefreshes.Add(overlaySecurity);
            }
        }

        private void EndOverlayTrendPushRefresh(Security overlaySecurity)
        {
            lock (_overlayTrendPushRefreshSync)
            {
                _overlayTrendPushRefreshes.Remove(overlaySecurity);
            }
        }

        private void ConvertAndEnqueueTrendPushOnUiThread(Security security, ITrendPushData pushData)
        {
            try
            {
                if (!IsDataFeedActiveFor(security) || _loadedSecurity != security)
                {
                    return;
                }

                // The last point's average price, cumulative volume and time are read before
                // conversion so the converter can work relative to the previous point. With an
                // empty data source they are NaN, NaN and default(DateTime).
                double previousAveragePrice = _chartControl.DataSource.Items.Count > 0 ? _chartControl.DataSource.Items[^1].AveragePrice : double.NaN;
                double previousCumulativeVolume = _chartControl.DataSource.Items.Count > 0 ? _chartControl.DataSource.Items[^1].CumulativeVolume : double.NaN;
                DateTime previousTime = _chartControl.DataSource.Items.Count > 0 ? _chartControl.DataSource.Items[^1].Time : default;
                // _trendAveragePushState carries running average state across pushes;
                // ConvertReplyToTrendItems seeds it from reply data.
                List<TrendItem> items = ConvertPushToTrendItems(
                    security,
                    pushData,
                    _chartControl.DataSource.PreClose,
                    previousAveragePrice,
                    previousCumulativeVolume,
                    previousTime,
                    GetActiveTrendFormulaRequestFieldIds(),
                    _trendAveragePushState);
                if (items.Count == 0)
                {
                    return;
                }

                EnqueueTrendPush(security, items);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"TrendChart ConvertAndEnqueueTrendPushOnUiThread failed: {ex}");
            }
        }

        /// <summary>
        /// A processing loop is started only when Enqueue returns true. Otherwise the items stay
        /// queued for the loop that is already pending.
        /// </summary>
        private void EnqueueTrendPush(Security security, IReadOnlyList<TrendItem> latestItems)
        {
            if (_pendingTrendPushes.Enqueue(latestItems))
            {
                _ = ProcessPendingTrendPushesAsync(security);
            }
        }

        /// <summary>
        /// Captures _trendRequestSequence once; any later change means a newer load, and each check
        /// against it ends the loop. Each pass waits RealtimePushDebounceMs, drains everything
        /// queued, applies it to the chart, then recalculates formulas, multi-day indicators and
        /// supplemental data. The loop ends when DrainPending returns null.
        /// </summary>
        private async Task ProcessPendingTrendPushesAsync(Security security)
        {
            long requestId = Interlocked.Read(ref _trendRequestSequence);
            try
            {
                while (true)
                {
                    await Task.Delay(RealtimePushDebounceMs);
                    if (requestId != Interlocked.Read(ref _trendRequestSequence))
                    {
                        return;
                    }

                    List<TrendItem> pendingItems = _pendingTrendPushes.DrainPending();
                    if (pendingItems == null)
                    {
                        return;
                    }

                    // A null workload means the batch changed nothing; the loop continues instead
                    // of exiting, so items queued meanwhile are still processed.
                    TrendPushWorkload workload = await BuildTrendPushWorkloadAsync(security, pendingItems, requestId);
                    if (workload == null)
                    {
                        continue;
                    }

                    // The trend date is resolved before the formula await, so the multi-day
                    // recalculation uses the date that belongs to this snapshot.
                    // ResolveCurrentTrendTradeDate is the fallback when the data source has no
                    // current date.
                    bool isMultiDay = _chartControl.DataSource.IsMultipleTrendMode;
                    DateTime? currentTrendDate = isMultiDay
                        ? _chartControl.DataSource.CurrentTrendDate?.Date
                            ?? ResolveCurrentTrendTradeDate(security, workload.Snapshot)
                        : null;
                    // Works on the snapshot copy rather than the live Items list, incrementally
                    // from ChangedStartIndex, so points before it are not recalculated.
                    FormulaCalculationBatch formulaBatch = await CalculateFormulaResultsAsync(
                        workload.Snapshot,
                        workload.UpdateInfo.ChangedStartIndex,
                        CancellationToken.None,
                        useIncremental: true);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Checked again because the awaits above may have spanned a reload or a
                        // security change.
                        if (requestId != Interlocked.Read(ref _trendRequestSequence)
                            || !IsDataFeedActiveFor(security)
                            || _loadedSecurity != security)
                        {
                            return;
                        }

                        ApplyFormulaResults(formulaBatch, true, workload.UpdateInfo.HasNewPoint);
                        RefreshAllTitleBarLines();
                    });

                    if (requestId != Interlocked.Read(ref _trendRequestSequence))
                    {
                        return;
                    }

                    if (isMultiDay)
                    {
                        // When the incremental multi-day update reports false, the chart is only
                        // invalidated and the title bars refreshed.
                        bool incrementalUpdated = await RecalculateIndicatorsForMultiDayAsync(security, CancellationToken.None, currentTrendDate);
                        if (!incrementalUpdated)
                        {
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                if (requestId != Interlocked.Read(ref _trendRequestSequence)
                                    || !IsDataFeedActiveFor(security)
                                    || _loadedSecurity != security)
                                {
                                    return;
                                }

                                _chartControl.InvalidateVisual();
                                RefreshAllTitleBarLines();
                            });
                        }
                    }

                    if (requestId != Interlocked.Read(ref _trendRequestSequence))
                    {
                        return;
                    }

                    await RefreshSupplementalIndicatorDataAsync(security, workload.Snapshot, CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                // The queue is reset only when no newer request has started, so a failure in a
                // stale loop does not discard items queued for the current one.
                if (requestId == Interlocked.Read(ref _trendRequestSequence))
                {
                    _pendingTrendPushes.Reset();
                }
                LogHelper.Quote.LogError($"TrendChart ProcessPendingTrendPushes failed: {ex}");
            }
        }

        /// <summary>
        /// All chart changes happen inside one UI-thread callback: the security is assigned,
        /// pending items are applied through OnRealtimeUpdate, the multi-day current day is synced,
        /// and Items is copied so later steps never read the live list. Returns null when the
        /// request is stale, nothing changed, or the snapshot is empty.
        /// </summary>
        private async Task<TrendPushWorkload> BuildTrendPushWorkloadAsync(Security security, IReadOnlyList<TrendItem> pendingItems, long requestId)
        {
            List<TrendItem> snapshot = new List<TrendItem>();
            TrendDrawingControl.TrendRealtimeUpdateInfo updateInfo = default;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (requestId != Interlocked.Read(ref _trendRequestSequence)
                    || !IsDataFeedActiveFor(security)
                    || _loadedSecurity != security)
                {
                    return;
                }

                _chartControl.DataSource.Security = security;
                updateInfo = _chartControl.OnRealtimeUpdate(pendingItems, false);
                if (!updateInfo.HasChanges)
                {
                    return;
                }

                if (_chartControl.DataSource.IsMultipleTrendMode)
                {
                    _chartControl.DataSource.SyncCurrentToMultipleTrend();
                }

                snapshot = _chartControl.DataSource.Items.ToList();
            });

            return updateInfo.HasChanges && snapshot.Count > 0
                ? new TrendPushWorkload(snapshot, updateInfo)
                : null;
        }

        private async Task RefreshOverlayTrendCurrentDayAsync(Security ownerSecurity, TrendDataSource.OverlayMeta overlay, CancellationToken token)
        {
            if (_quoteCore == null)
            {
                return;
            }

            // The overlay day follows the chart's current trend date and falls back to today when
            // none is set.
            DateTime targetDate = _chartControl.DataSource.CurrentTrendDate?.Date
                ?? DateTime.Today;
            if (!IsTrendOverlayActive(overlay.Security))
            {
                return;
            }

            OverlayTrendDayLoadResult? result = await RequestOverlayTrendDayAsync(
                _quoteCore,
                overlay.Security,
                targetDate,
                _chartControl.DataSource.IsMultipleTrendMode,
                token);
            if (!result.HasValue)
            {
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!IsDataFeedActiveFor(ownerSecurity) || _loadedSecurity != ownerSecurity)
                {
                    return;
                }

                if (!IsTrendOverlayActive(overlay.Security))
                {
                    return;
                }

                // In multi-day mode the result is added as one day of the overlay. Otherwise it is
                // added as a single overlay that keeps its color key. Title values are then
                // redrawn using the last remembered display index and date.
                if (_chartControl.DataSource.IsMultipleTrendMode)
                    _trendOverlayCoordinator.AddSingleDay(overlay.Security, targetDate, result.Value.Items, result.Value.PreClose);
                else
                {
                    _trendOverlayCoordinator.AddSingleOverlay(overlay.Security, result.Value.Items, overlay.ColorKey, result.Value.PreClose, targetDate);
                }
                _chartControl.InvalidateVisual();
                UpdateOverlapTitleBarValues(_lastOverlapTitleDisplayIndex, _lastOverlapTitleDate);
            });
        }

        private bool IsTrendOverlayActive(Security security)
        {
            return _trendOverlayCoordinator.IsActive(security);
        }

        /// <summary>
        /// preClose is resolved before the null check, so an empty reply still yields it together
        /// with an empty list. Each normalized minute gets a price, a cumulative volume, an average
        /// price and a per-minute volume. pushAverageState is seeded at every point, so after the
        /// loop it holds the last point's state.
        /// </summary>
        internal static List<TrendItem> ConvertReplyToTrendItems(
            Security security,
            ITrendReplyData reply,
            out double preClose,
            bool isMultipleTrend = false,
            IReadOnlyCollection<long> formulaFieldIds = null,
            TrendAveragePushState pushAverageState = null)
        {
            List<TrendItem> items = new List<TrendItem>();
            preClose = ResolvePreClose(security, reply);
            double? prevVolume = null;
            TrendAverageState averageState = new TrendAverageState(preClose);
            bool hasPreviousPointPrice = false;
            double previousPointPrice = double.NaN;

            if (reply.data == null)
            {
                return items;
            }

            // Keys are display minutes; when several source items share a minute, only one
            // survives normalization.
            foreach (KeyValuePair<DateTime, TrendReplyDataItem> sourceEntry in NormalizeReplyItemsByDisplayMinute(security, reply.data))
            {
                DateTime time = sourceEntry.Key;
                TrendReplyDataItem replyItem = sourceEntry.Value;
                // The price comes from latest, falls back to close, and then goes through the
                // sparse fallback below.
                double p = GetDouble(replyItem.field_values, QuoteFields.latest);
                if (double.IsNaN(p))
                {
                    p = GetDouble(replyItem.field_values, QuoteFields.close);
                }
                p = ResolveSparseTrendPointPrice(p, preClose, hasPreviousPointPrice, previousPointPrice);

                double cumulativeVolumeValue = GetDouble(replyItem.field_values, QuoteFields.transaction_volume);
                // For securities on the legacy index average field, a negative or unusable
                // cumulative volume is replaced; for the rest only NaN is. The replacement is 0 on
                // the first point of a new day in multi-day mode, otherwise the previous
                // cumulative volume, or 0 at the first point. The day check compares with
                // averageState.PreviousTime.
                if (ShouldUseLegacyIndexAverageField(security) && (!IsUsableNumber(cumulativeVolumeValue) || cumulativeVolumeValue < 0))
                {
                    cumulativeVolumeValue = isMultipleTrend && averageState.PreviousTime.Date != replyItem.date_time.Date
                        ? 0
                        : prevVolume ?? 0;
                }
                else if (double.IsNaN(cumulativeVolumeValue))
                {
                    cumulativeVolumeValue = isMultipleTrend && averageState.PreviousTime.Date != replyItem.date_time.Date
                        ? 0
                        : prevVolume ?? 0;
                }
                double transactionAmount = GetDouble(replyItem.field_values, QuoteFields.transaction_amount);
                double averagePrice = CalculateTrendAveragePrice(
                    security,
                    replyItem,
                    p,
                    cumulativeVolumeValue,
                    transactionAmount,
                    preClose,
                    averageState,
                    isMultipleTrend);
                double leadBarValue = ResolveTrendLeadBarValue(security, replyItem.field_values);
                pushAverageState?.Seed(time, p, cumulativeVolumeValue, averagePrice, GetDouble(replyItem.field_values, QuoteFields.index_futures_average), preClose);
                // Per-minute volume is the rise in cumulative volume. If cumulative falls, the
                // cumulative value itself is used. Example: 1000 then 1200 gives 200; 1200 then
                // 300 gives 300.
                double volume = prevVolume.HasValue && cumulativeVolumeValue >= prevVolume.Value
                    ? cumulativeVolumeValue - prevVolume.Value
                    : cumulativeVolumeValue;
                prevVolume = cumulativeVolumeValue;

                double position = GetDouble(replyItem.field_values, QuoteFields.position);
                if (double.IsNaN(position))
                {
                    position = 0;
                }

                double transactionCount = GetDouble(replyItem.field_values, QuoteFields.transaction_count);
                // NaN, double.MinValue and negative counts all become 0.
                if (double.IsNaN(transactionCount) || transactionCount == double.MinValue || transactionCount < 0)
                {
                    transactionCount = 0;
                }

                double qzxVolume = ResolveQzxVolume(security, replyItem.field_values);

                items.Add(new TrendItem(time, p, averagePrice, volume, cumulativeVolumeValue, position, transactionCount, leadBarValue, qzxVolume, CaptureTrendFormulaRawFields(replyItem.field_values, formulaFieldIds)));
                hasPreviousPointPrice = true;
                previousPointPrice = p;
            }

            // Sorting by Time keeps the returned list ordered by display minute.
            items.Sort((left, right) => left.Time.CompareTo(right.Time));
            return items;
        }

        /// <summary>
        /// Fallback order for a missing price: server value, previous point, then preClose.
        /// Example: server NaN with a previous price of 10.5 gives 10.5. With no previous point and
        /// a valid preClose of 10.0 it gives 10.0. If preClose is invalid it gives NaN.
        /// </summary>
        internal static double ResolveSparseTrendPointPrice(double serverPrice, double preClose, bool hasPreviousPointPrice, double previousPointPrice)
        {
            if (IsUsableNumber(serverPrice))
            {
                return serverPrice;
            }

            if (hasPreviousPointPrice)
            {
                return previousPointPrice;
            }

            if (!IsValidTrendReferencePrice(preClose))
            {
                return double.NaN;
            }

            return preClose;
        }

        /// <summary>
        /// One normalization mode is chosen for the whole batch, so all times are shifted or none.
        /// Items are ordered by normalized time and trimmed to the minute; because later items
        /// overwrite earlier keys, the latest item in a minute wins. Example: 09:31:05 and 09:31:40
        /// both map to 09:31:00, and the 09:31:40 item is kept.
        /// </summary>
        private static SortedDictionary<DateTime, TrendReplyDataItem> NormalizeReplyItemsByDisplayMinute(Security security, IEnumerable<TrendReplyDataItem> replyItems)
        {
            TrendTimeNormalizationContext timeNormalizationContext = CreateTrendTimeNormalizationContext(security);
            List<TrendReplyDataItem> candidateItems = replyItems.ToList();
            TrendTimeNormalizationMode normalizationMode = ResolveTrendTimeNormalizationMode(
                candidateItems.Select(item => item.date_time),
                timeNormalizationContext);
            SortedDictionary<DateTime, TrendReplyDataItem> sortedBySourceTime = new SortedDictionary<DateTime, TrendReplyDataItem>();
            foreach ((TrendReplyDataItem item, DateTime normalizedTime) in candidateItems
                .Select(item => (item, normalizedTime: NormalizeTrendDataTime(item.date_time, timeNormalizationContext, normalizationMode)))
                .OrderBy(item => item.normalizedTime))
            {
                sortedBySourceTime[TrimTrendDisplayTimeToMinute(normalizedTime)] = item;
            }

            return sortedBySourceTime;
        }

        /// <summary>
        /// Converts each time through the trade-time ConvertTimeArg for the security, then applies
        /// the same minute trimming and latest-wins rule as the live path.
        /// </summary>
        internal static SortedDictionary<DateTime, TrendReplyDataItem> NormalizeHistoricalReplyItemsByDisplayMinute(Security security, IEnumerable<TrendReplyDataItem> replyItems)
        {
            ConvertTimeArg convertTimeArg = GalvaRia.Business.TradeDayAndTimeManager.TradeTimeConvertArgFactory.GetTimeConvertArg(
                security,
                false,
                security);
            List<(TrendReplyDataItem item, DateTime sourceTime)> normalizedItems = new List<(TrendReplyDataItem item, DateTime sourceTime)>();
            foreach (TrendReplyDataItem item in replyItems)
            {
                normalizedItems.Add((item, NormalizeHistoricalTrendDataTime(convertTimeArg, item.date_time)));
            }

            SortedDictionary<DateTime, TrendReplyDataItem> sortedBySourceTime = new SortedDictionary<DateTime, TrendReplyDataItem>();
            foreach ((TrendReplyDataItem item, DateTime sourceTime) in normalizedItems.OrderBy(item => item.sourceTime))
            {
                sortedBySourceTime[TrimTrendDisplayTimeToMinute(sourceTime)] = item;
            }

            return sortedBySourceTime;
        }

        private static DateTime NormalizeHistoricalTrendDataTime(ConvertTimeArg convertTimeArg, DateTime sourceTime)
        {
            // Overwrites Time on the shared argument before each conversion, so one argument must
            // not be used for concurrent conversions.
            convertTimeArg.Time = sourceTime;
            return GalvaRia.ServiceBase.Infrastructure.ServiceHelpers.DateTimeToOtherDateTime(convertTimeArg);
        }

        /// <summary>
        /// Single-time entry point that uses the per-point session test rather than a batch-wide
        /// mode.
        /// </summary>
        internal static DateTime NormalizeTrendDataTime(Security security, DateTime sourceTime)
        {
            return NormalizeTrendDataTime(sourceTime, CreateTrendTimeNormalizationContext(security));
        }

private static DateTime TrimTrendDisplayTimeToMinute(DateTime time)
        {
            // Example: 09:31:45.250 becomes 09:31:00.000.
            return time.AddSeconds(-time.Second).AddMilliseconds(-time.Millisecond);
        }

        /// <summary>
        /// Shifts by the offset only when the shifted time lies inside a trade session and the
        /// source time does not. In every other case the source time is kept, including when both
        /// are inside.
        /// </summary>
        private static DateTime NormalizeTrendDataTime(DateTime sourceTime, TrendTimeNormalizationContext context)
        {
            if (!context.RequiresConversion || context.TradeTimeSpans == null)
            {
                return sourceTime;
            }

            DateTime convertedTime = sourceTime.AddSeconds(context.TimeOffsetSeconds);
            bool sourceInsideTradeSession = IsTrendDataTimeInsideAbsoluteSession(sourceTime, context.TradeTimeSpans);
            bool convertedInsideTradeSession = IsTrendDataTimeInsideAbsoluteSession(convertedTime, context.TradeTimeSpans);

            if (!convertedInsideTradeSession || sourceInsideTradeSession)
            {
                return sourceTime;
            }

            return convertedTime;
        }

        private static DateTime NormalizeTrendDataTime(
            DateTime sourceTime,
            TrendTimeNormalizationContext context,
            TrendTimeNormalizationMode mode)
        {
            // Batch mode applies the offset to every point alike, without testing each point
            // against the sessions.
            if (mode != TrendTimeNormalizationMode.ConvertToDisplay || !context.RequiresConversion)
            {
                return sourceTime;
            }

            return sourceTime.AddSeconds(context.TimeOffsetSeconds);
        }

        /// <summary>
        /// Counts how many times fall inside a session as they are and how many after shifting, and
        /// converts only when shifting matches strictly more. Example: 0 source matches against 180
        /// shifted matches means convert; a 240 to 240 tie, or empty input, keeps the source times.
        /// </summary>
        private static TrendTimeNormalizationMode ResolveTrendTimeNormalizationMode(
            IEnumerable<DateTime> sourceTimes,
            TrendTimeNormalizationContext context)
        {
            if (!context.RequiresConversion || context.TradeTimeSpans == null)
            {
                return TrendTimeNormalizationMode.PreserveSource;
            }

            int sourceMatches = 0;
            int convertedMatches = 0;
            foreach (DateTime sourceTime in sourceTimes)
            {
                if (IsTrendDataTimeInsideAbsoluteSession(sourceTime, context.TradeTimeSpans))
                {
                    sourceMatches++;
                }

                if (IsTrendDataTimeInsideAbsoluteSession(sourceTime.AddSeconds(context.TimeOffsetSeconds), context.TradeTimeSpans))
                {
                    convertedMatches++;
                }
            }

            if (convertedMatches <= sourceMatches)
            {
                return TrendTimeNormalizationMode.PreserveSource;
            }

            return TrendTimeNormalizationMode.ConvertToDisplay;
        }
    }
}
