/*
 * Loads minute trend data for the chart's current security and for saved overlay securities, then
 * pushes the results to the chart on the UI thread. RequestTrendDataAsync is the main path: it
 * cancels the previous request, then prepares the time axis. It fetches realtime and trend replies
 * together, converts them to items and computes formula results. It then loads everything into the
 * chart and finally subscribes for live updates. Each await is followed by a staleness check
 * against the request token and the current _security, so a reply for an older security never
 * reaches the chart. Overlays reuse the same reply conversion through
 * PrepareOverlayTrendDataAsync, one request per day.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Quote;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using SkiaSharp;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 분차트 위젯 - 위젯 레이아웃 시스템에 통합
/// Business.Widget 기반으로 Interface와 Widgets 간 순환 참조 해결
/// </summary>
public partial class TrendChartWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IAICapableWidget, IChartPreferenceRefreshable, IIndicatorSelectorHost
{
    /// <summary>
    /// Builds one overlay's data in the same shape as the main chart: one entry per loaded day,
    /// keyed by date, with a matching previous-close entry. Returns null when no day yielded items,
    /// so callers can drop the overlay.
    /// </summary>
    private async Task<TrendDataSource.OverlayTrendData?> PrepareOverlayTrendDataAsync(
        IQuoteDataCore quoteCore,
        Security security,
        string colorKey,
        CancellationToken token)
    {
        // The time axis must be ready before any reply is converted, as in the main request path.
        await EnsureTimeAxisReadyAsync(quoteCore, security, token);

        // In multiple-day mode the overlay must cover the same dates the main chart is showing,
        // not just the latest day.
        if (_chartControl.DataSource.IsMultipleTrendMode)
        {
            Dictionary<DateTime, List<TrendItem>> multipleDays = new Dictionary<DateTime, List<TrendItem>>();
            Dictionary<DateTime, double> preCloses = new Dictionary<DateTime, double>();
            // The dates are materialized first, and all day requests then run in parallel. Each
            // result is tagged with its date so results can be matched back after WhenAll.
            var multiDayRequests = _chartControl.DataSource
                .GetMultipleTrendDates()
                .ToList()
                .Select(async date =>
                {
                    OverlayTrendDayLoadResult? result = await RequestOverlayTrendDayAsync(
                        quoteCore,
                        security,
                        date,
                        true,
                        token);
                    return (Date: date, Result: result);
                })
                .ToList();

            var multiDayResults = await Task.WhenAll(multiDayRequests);

            // Days whose request returned null (no reply data or no converted items) are skipped.
            // Three dates with one empty day therefore give a two-entry overlay.
            foreach (var (date, result) in multiDayResults)
            {
                if (!result.HasValue)
                    continue;

                multipleDays[date] = result.Value.Items;
                preCloses[date] = result.Value.PreClose;
            }

            return multipleDays.Count > 0
                ? new TrendDataSource.OverlayTrendData(
                    security,
                    multipleDays,
                    colorKey,
                    preCloses)
                : null;
        }

        // Single-day mode asks for the chart's current trend date, or today if the chart has none
        // yet.
        OverlayTrendDayLoadResult? latestResult = await RequestOverlayTrendDayAsync(
            quoteCore,
            security,
            _chartControl.DataSource.CurrentTrendDate?.Date ?? DateTime.Today,
            false,
            token);

        if (!latestResult.HasValue ||
            latestResult.Value.Items.Count == 0)
        {
            return null;
        }

        // The dictionary key is the trade date resolved from the returned items, not the requested
        // date. The overlay is therefore filed under the day its data actually belongs to.
        DateTime tradeDate = ResolveCurrentTrendTradeDate(
            security,
            latestResult.Value.Items);
        Dictionary<DateTime, List<TrendItem>> latestDay = new Dictionary<DateTime, List<TrendItem>>
        {
            [tradeDate.Date] = latestResult.Value.Items
        };
        Dictionary<DateTime, double> latestPreClose = new Dictionary<DateTime, double>
        {
            [tradeDate.Date] = latestResult.Value.PreClose
        };

        return new TrendDataSource.OverlayTrendData(
            security,
            latestDay,
            colorKey,
            latestPreClose);
    }

    /// <summary>
    /// Fetches and converts one day of trend data for an overlay security. Returns items with a
    /// previous close, or null when the reply or the conversion is empty.
    /// </summary>
    private async Task<OverlayTrendDayLoadResult?> RequestOverlayTrendDayAsync(
        IQuoteDataCore quoteCore,
        Security security,
        DateTime date,
        bool isMultipleTrend,
        CancellationToken token)
    {
        // The current trend date is requested as "0" rather than as a yyyyMMdd string. Any other
        // date, for example 2 March, is sent as "20XX0302" in that format.
        string requestDate = IsCurrentTrendDate(date)
            ? "0"
            : date.ToString("yyyyMMdd");
        // Passing null where the main path passes active formula field ids means overlay requests
        // ask only for the base trend fields.
        HashSet<QuoteField> trendFields = BuildTrendRequestFields(security, null);
        HashSet<QuoteField> realtimeFields = BuildRealtimeRequestFields(security);

        Task<ITrendReplyData> trendTask = quoteCore.RequestTrendV2(
            207,
            security,
            requestDate,
            trendFields);
        // Realtime values are fetched only for the current date. Past days have no live quote to
        // merge, so realtimeTask stays null.
        Task<IRealTimeReplyData> realtimeTask = IsCurrentTrendDate(date)
            ? quoteCore.RequestRealtimeV2(security, realtimeFields)
            : null;

        if (realtimeTask != null)
        {
            await Task.WhenAll(trendTask, realtimeTask);
        }
        else
        {
            await trendTask;
        }

        // The quote requests take no token, so cancellation can only be observed here, after both
        // replies have arrived.
        token.ThrowIfCancellationRequested();

        ITrendReplyData reply = trendTask.Result;
        if (reply?.data == null || reply.data.Count == 0)
            return null;

        double realtimePreClose = 0;
        // When realtime values are available, they are folded into the reply's extra fields before
        // conversion, and they supply a fallback reference price.
        if (realtimeTask != null &&
            TryGetRealtimeFieldValues(realtimeTask.Result, security, out var realtimeFieldValues))
        {
            Dictionary<QuoteField, FieldValue> realtimeValues = realtimeFieldValues.ConvertToFieldValueDic();
            reply.data_ex = MergeTrendExtraFields(reply.data_ex, realtimeValues);
            realtimePreClose = RiseFallReferenceResolver.GetDisplayReferencePrice(
                security,
                realtimeValues);
        }

        // Conversion uses the currently active formula fields, even though they were not requested
        // for overlays.
        IReadOnlyList<long> activeFormulaFieldIds =
            GetActiveTrendFormulaRequestFieldIds();
        List<TrendItem> items = ConvertReplyToTrendItems(
            security,
            reply,
            out double preClose,
            isMultipleTrend,
            activeFormulaFieldIds,
            null);

        if (items.Count == 0)
            return null;

        // The realtime price replaces the reply's previous close only when the reply's value is
        // invalid and the realtime one is valid. A reply value that passes the validity check is
        // always kept.
        if (!IsValidTrendReferencePrice(preClose) &&
            IsValidTrendReferencePrice(realtimePreClose))
        {
            preClose = realtimePreClose;
        }

        return new OverlayTrendDayLoadResult(items, preClose);
    }

    /// <summary>
    /// Produces a new dictionary containing the trend reply's extra fields overlaid with realtime
    /// fields. The input dictionaries are left unchanged. On a duplicate key the realtime value
    /// wins: trend {A:1, B:2} plus realtime {B:3} gives {A:1, B:3}. A null trend side starts from
    /// an empty dictionary.
    /// </summary>
    private static Dictionary<QuoteField, FieldValue> MergeTrendExtraFields(
        IReadOnlyDictionary<QuoteField, FieldValue>? trendFields,
        IReadOnlyDictionary<QuoteField, FieldValue> realtimeFields)
    {
        Dictionary<QuoteField, FieldValue> mergedFields = trendFields == null
            ? []
            : new Dictionary<QuoteField, FieldValue>(trendFields);

        foreach (KeyValuePair<QuoteField, FieldValue> item in realtimeFields)
            mergedFields[item.Key] = item.Value;

        return mergedFields;
    }

    // ⭐ 저장된 오버레이 복원
    private async void RestoreSavedOverlays(Security currentSecurity)
    {
        try
        {
            List<TrendDataSource.OverlayMeta> savedOverlays =
                _trendOverlayCoordinator.GetSavedOverlays(currentSecurity);

            if (savedOverlays == null || savedOverlays.Count == 0)
                return;

            if (_quoteCore == null)
                return;

            // Saved overlays load in parallel, each with CancellationToken.None. A new main
            // request therefore does not cancel them; only the _security checks stop stale
            // results.
            var overlayTasks = savedOverlays
                .Select(async meta =>
                {
                    try
                    {
                        // Checked before starting each load, so overlays queued for a security the
                        // user has already left are skipped without a network call.
                        if (_security != currentSecurity)
                            return null;

                        return await PrepareOverlayTrendDataAsync(
                            _quoteCore,
                            meta.Security,
                            meta.ColorKey,
                            CancellationToken.None);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown instead of being logged per overlay.
                        // Task.WhenAll then faults and the outer catch logs it.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure affects only this overlay: it is logged with the
                        // security code and becomes null, so the remaining overlays still restore.
                        LogHelper.Quote.LogError(
                            $"[Overlay] Restore saved overlay failed: " +
                            $"security={meta.Security.Code}, {ex}");
                        return null;
                    }
                })
                .ToList();

            var overlayResults = await Task.WhenAll(overlayTasks);
            List<TrendDataSource.OverlayTrendData> restoredOverlays = overlayResults
                .Where(overlay => overlay != null)
                .Select(overlay => overlay!.Value)
                .ToList();

            if (restoredOverlays.Count == 0)
                return;

            // Coordinator, title bar and subscription changes touch UI state, so they run on the
            // UI thread. _security is checked again there because it may have changed during the
            // awaits.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_security != currentSecurity)
                    return;

                _trendOverlayCoordinator.AddOverlays(restoredOverlays);

                foreach (var overlay in restoredOverlays)
                {
                    AddOverlayTitleBar(
                        overlay.Security,
                        overlay.ColorKey);

                    EnsureOverlayTrendSubscription(
                        overlay.Security);
                }

                // One full refresh after all overlays are added, rather than one per overlay.
                _chartControl.RequestFullRefresh();
            });
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"RestoreSavedOverlays failed: {ex}");
        }
    }

    /// <summary>
    /// Only cancels; the request that owns the token source disposes it in its own finally.
    /// Clearing the field makes that finally's ReferenceEquals check fail. The old request
    /// therefore cannot clear a newer request's source.
    /// </summary>
    private void CancelPendingRequest()
    {
        _requestCts?.Cancel();
        _requestCts = null;
    }

    private void InvalidateRealtimeState()
    {
        // The version counter is incremented atomically because other threads may read it
        // concurrently. Pending trend pushes and the average push state are dropped; the state is
        // replaced again when new data loads.
        Interlocked.Increment(ref _formulaCalculationVersion);
        _pendingTrendPushes.Reset();
        _trendAveragePushState = null;
    }

    /// <summary>
    /// Full reload of the current security's trend chart. The order is: cancel the previous request
    /// and subscription; prepare the time axis; fetch realtime and trend replies in parallel;
    /// convert and compute formulas off the UI thread. Only then does the method load the chart on
    /// the UI thread, subscribe for live updates and refresh supplemental indicators.
    /// </summary>
    private async Task RequestTrendDataAsync()
    {
        CancelPendingRequest();
        StopTrendSubscription();

        var currentSecurity = _security;

        if (currentSecurity == null || Security.IsNullOrBad(currentSecurity))
        {
            return;
        }

        // Each call owns its own token source. requestId only labels log lines, so the stages of
        // one request can be followed across interleaved calls.
        var cts = new CancellationTokenSource();
        _requestCts = cts;
        var requestToken = cts.Token;
        long requestId = Interlocked.Increment(ref _trendRequestSequence);
        InvalidateRealtimeState();
        Stopwatch requestStopwatch = Stopwatch.StartNew();

        try
        {
            if (_quoteCore is null)
            {
                LogTrendRequestInfo(requestId, currentSecurity, "skip", "quoteCore=null");
                return;
            }

            LogTrendRequestInfo(requestId, currentSecurity, "start", "date=0");
            await EnsureTimeAxisReadyAsync(
                _quoteCore,
                currentSecurity,
                requestToken);

            // The security may have changed or a newer request may have started while the time
            // axis was being prepared. In either case this result is abandoned, not applied.
            if (requestToken.IsCancellationRequested ||
                _security != currentSecurity)
            {
                LogTrendRequestInfo(
                    requestId,
                    currentSecurity,
                    "stale-after-time-axis",
                    $"elapsedMs={requestStopwatch.ElapsedMilliseconds}");
                return;
            }

            var realtimeFields = BuildRealtimeRequestFields(currentSecurity);
            IReadOnlyList<long> activeFormulaFieldIds =
                GetActiveTrendFormulaRequestFieldIds();
            var trendFields = BuildTrendRequestFields(
                currentSecurity,
                activeFormulaFieldIds);

            // Both requests are started before either is awaited, so they run concurrently.
            Task<IRealTimeReplyData> realtimeTask = _quoteCore.RequestRealtimeV2(
                currentSecurity,
                realtimeFields);
            Task<ITrendReplyData> trendTask = _quoteCore.RequestTrendV2(
                207,
                currentSecurity,
                "0",
                trendFields);

            await Task.WhenAll(realtimeTask, trendTask);

            if (requestToken.IsCancellationRequested ||
                _security != currentSecurity)
            {
                LogTrendRequestInfo(
                    requestId,
                    currentSecurity,
                    "stale-after-reply",
                    $"elapsedMs={requestStopwatch.ElapsedMilliseconds}");
                return;
            }

            // The limits default to NaN and the reference prices to 0 or NaN. They keep these
            // values when realtime data is unavailable.
            double upperLimit = double.NaN;
            double lowerLimit = double.NaN;
            double realtimePreClose = 0;
            double realtimePreviousCloseLinePrice = double.NaN;
            Dictionary<QuoteField, object>? realtimeFieldValues = null;

            if (TryGetRealtimeFieldValues(
                realtimeTask.Result,
                currentSecurity,
                out realtimeFieldValues))
            {
                ExtractLimitPrices(
                    realtimeFieldValues,
                    out upperLimit,
                    out lowerLimit);
                realtimePreClose = RiseFallReferenceResolver.GetDisplayReferencePrice(
                    currentSecurity,
                    realtimeFieldValues);
                realtimePreviousCloseLinePrice = ResolvePreviousCloseLinePrice(
                    (IReadOnlyDictionary<QuoteField, object>)realtimeFieldValues);
            }

            ITrendReplyData reply = trendTask.Result;
            // With no trend reply, the chart can still show a baseline built from realtime limits
            // and previous close.
            if (reply == null)
            {
                await TryApplyPreCloseBaselineAsync(
                    currentSecurity,
                    upperLimit,
                    lowerLimit,
                    realtimePreClose,
                    realtimePreviousCloseLinePrice);
                return;
            }

            if (realtimeFieldValues != null)
            {
                // Unlike the overlay path, this replaces the reply's extra fields with the
                // realtime values instead of merging into them.
                reply.data_ex = realtimeFieldValues.ConvertToFieldValueDic();
            }

            // An average push state is created only for securities that use the legacy index
            // average field. It is filled during conversion and installed later, together with the
            // loaded items.
            bool useLegacyIndexAverage =
                ShouldUseLegacyIndexAverageField(currentSecurity);
            TrendAveragePushState? averagePushState = useLegacyIndexAverage
                ? new TrendAveragePushState(
                    AllowsNonPositivePrice(currentSecurity))
                : null;

            List<TrendItem> items = ConvertReplyToTrendItems(
                currentSecurity,
                reply,
                out double preClose,
                false,
                activeFormulaFieldIds,
                averagePushState);
            double previousCloseLinePrice = ResolvePreviousCloseLinePrice(reply);

            // Same fallback rule as for overlays, applied separately to the previous close and to
            // the previous-close line price.
            if (!IsValidTrendReferencePrice(preClose) &&
                IsValidTrendReferencePrice(realtimePreClose))
            {
                preClose = realtimePreClose;
            }

            if (!IsValidTrendReferencePrice(previousCloseLinePrice) &&
                IsValidTrendReferencePrice(realtimePreviousCloseLinePrice))
            {
                previousCloseLinePrice = realtimePreviousCloseLinePrice;
            }

            // An empty conversion still draws a baseline, using the reply's prices or their
            // realtime fallbacks.
            if (items.Count == 0)
            {
                await TryApplyPreCloseBaselineAsync(
                    currentSecurity,
                    upperLimit,
                    lowerLimit,
                    preClose,
                    previousCloseLinePrice);
                return;
            }

            DateTime currentTrendDate = ResolveCurrentTrendTradeDate(
                currentSecurity,
                items);
            // Preferred extra days are loaded only when the batch holds more than one day. A batch
            // containing just the current day leaves the chart in single-day mode.
            List<(
                DateTime Date,
                List<TrendItem> Items,
                double PreClose)>? preferredMultiDayBatch =
                await PreparePreferredMultipleTrendDaysAsync(
                    _quoteCore,
                    currentSecurity,
                    items,
                    preClose,
                    currentTrendDate,
                    requestToken);
            bool shouldRestoreMultiDay = preferredMultiDayBatch != null &&
                preferredMultiDayBatch.Count > 1;
            LogTrendRequestInfo(
                requestId,
                currentSecurity,
                "reply-converted",
                $"rawCount={reply.data?.Count ?? 0}, items={items.Count}, " +
                $"first={items[0].Time:yyyy-MM-dd HH:mm:ss}, " +
                $"last={items[items.Count - 1].Time:yyyy-MM-dd HH:mm:ss}, " +
                $"tradeDate={currentTrendDate:yyyyMMdd}, preClose={preClose}, " +
                $"realtimePreClose={realtimePreClose}, " +
                $"restoreMultiDay={shouldRestoreMultiDay}, " +
                $"elapsedMs={requestStopwatch.ElapsedMilliseconds}");
            // Formula results are computed before switching to the UI thread, so the heavy work
            // stays off it. A canceled batch ends the request without touching the chart.
            FormulaCalculationBatch formulaBatch =
                await CalculateFormulaResultsAsync(
                    items,
                    0,
                    requestToken,
                    !shouldRestoreMultiDay,
                    false);
            if (formulaBatch.IsCanceled || requestToken.IsCancellationRequested)
                return;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Checked again on the UI thread, because a newer request or a security change may
                // have arrived while this call was queued.
                if (requestToken.IsCancellationRequested ||
                    _security != currentSecurity)
                {
                    return;
                }

                _chartControl.DataSource.Security = currentSecurity;
                _chartControl.DataSource.UpperLimit = upperLimit;
                _chartControl.DataSource.LowerLimit = lowerLimit;

                // Multiple-day sub-chart results are cleared before reloading, so results from the
                // previous security are not mixed with the restored days.
                if (shouldRestoreMultiDay)
                    _chartControl.SubChartManager.ClearAllMultipleDayResults();

                // Refresh suppression is lifted before LoadAndDisplay, so the load itself can
                // redraw the chart.
                _chartControl.SetRefreshSuppressed(false, false);
                _chartControl.LoadAndDisplay(
                    items,
                    preClose,
                    previousCloseLinePrice,
                    currentTrendDate);
                // The average push state is installed only here, after the items it was built from
                // are loaded. InvalidateRealtimeState cleared it earlier, so pushes during loading
                // had no stale state to use.
                _trendAveragePushState = averagePushState;

                // Multiple trend days are added after the current day is loaded. The visible day
                // count is then saved and the reset button state updated to match.
                if (shouldRestoreMultiDay &&
                    preferredMultiDayBatch != null)
                {
                    _chartControl.DataSource.AddMultipleTrendDays(
                        preferredMultiDayBatch);
                    SaveVisibleTrendDayCount();
                    UpdateResetMultipleTrendButtonState();
                }

                ApplyFormulaResults(
                    formulaBatch,
                    false,
                    false,
                    true);
                _chartControl.SubChartManager.NotifySpecialPluginsDataChanged();

                // _loadedSecurity is set only after the data and formula results are in place.
                _loadedSecurity = currentSecurity;
                RefreshAllTitleBarLines();
                _chartControl.PluginHost.BroadcastEvent(
                    ChartEventType.DataLoaded,
                    new DataLoadedEventArgs
                    {
                        CandleCount = items.Count
                    });
                // Overlays start restoring after the main data is displayed. This runs
                // fire-and-forget, with its own checks against _security.
                RestoreSavedOverlays(currentSecurity);

                QueuePostDataLayoutRefresh(currentSecurity);
            });

            // Multiple-day indicators are recalculated after the UI load. The cancellation check
            // that follows stops the request from subscribing for a security that is no longer
            // current.
            await RecalculateIndicatorsForMultiDayAsync(
                currentSecurity,
                requestToken);
            requestToken.ThrowIfCancellationRequested();
            EnsureTrendSubscription(currentSecurity);
            // Supplemental indicators see all loaded days in multiple-day mode, and otherwise only
            // the current day's items.
            IReadOnlyList<TrendItem>? supplementalDailyItems = _chartControl.DataSource.IsMultipleTrendMode
                ? _chartControl.DataSource.GetCombinedMultiDayItems()
                : items;
            await RefreshSupplementalIndicatorDataAsync(
                currentSecurity,
                supplementalDailyItems,
                requestToken);
            LogTrendRequestInfo(
                requestId,
                currentSecurity,
                "complete",
                $"items={items.Count}, loadedSecurity={_loadedSecurity}, " +
                $"multipleTrend={_chartControl.DataSource.IsMultipleTrendMode}, " +
                $"elapsedMs={requestStopwatch.ElapsedMilliseconds}");
        }
        catch (OperationCanceledException) when (requestToken.IsCancellationRequested)
        {
            LogTrendRequestInfo(
                requestId,
                currentSecurity,
                "canceled",
                $"elapsedMs={requestStopwatch.ElapsedMilliseconds}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"[{nameof(TrendChartWidget)}][TrendRequest] requestId={requestId}, " +
                $"security={FormatTrendLogSecurity(currentSecurity)}, stage=failed, " +
                $"elapsedMs={requestStopwatch.ElapsedMilliseconds}, error={ex}");
        }
        finally
        {
            // Refresh suppression is lifted even after a failure, but only if this request is
            // still current. The UI-thread callback repeats the security check because the
            // security can change before it runs.
            if (!requestToken.IsCancellationRequested &&
                _security == currentSecurity)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_security == currentSecurity)
                        _chartControl.SetRefreshSuppressed(false, false);
                });
            }

            // Clears the field only if it still holds this request's source, so a newer request's
            // source is left alone.
            if (ReferenceEquals(_requestCts, cts))
                _requestCts = null;

            cts.Dispose();
        }
    }

    /// <summary>
    /// Formats a security for log lines as Code(Market), or as "&lt;invalid&gt;" for a null or bad
    /// security.
    /// </summary>
    private static string FormatTrendLogSecurity(Security security)
    {
        return Security.IsNullOrBad(security)
            ? "<invalid>"
            : $"{security.Code}({security.Market})";
    }

    /// <summary>
    /// Writes one info line per request stage, tagged with requestId, the security and the stage
    /// name, for example "stale-after-reply" or "complete".
    /// </summary>
    private static void LogTrendRequestInfo(
        long requestId,
        Security security,
        string stage,
        string detail)
    {
        LogHelper.Quote.LogInfo(
            $"[{nameof(TrendChartWidget)}][TrendRequest] requestId={requestId}, " +
            $"security={FormatTrendLogSecurity(security)}, stage={stage}, {detail}");
    }

    /// <summary>
    /// Posted at Render priority rather than run inline, so the layout pass runs after the current
    /// UI work has finished. It is skipped if the security changed in the meantime.
    /// </summary>
    private void QueuePostDataLayoutRefresh(Security currentSecurity)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_security != currentSecurity)
                return;

            // Measure, arrange and visual are invalidated on the widget, the chart control, the
            // interaction overlay and the overlay canvas. Overlay positions are then recomputed
            // against the new layout.
            InvalidateMeasure();
            InvalidateArrange();
            InvalidateVisual();
            _chartControl.NotifyLayoutChanged();
            _chartControl.InvalidateMeasure();
            _chartControl.InvalidateArrange();
            _chartControl.InvalidateVisual();
            _interactionOverlay.InvalidateMeasure();
            _interactionOverlay.InvalidateArrange();
            _interactionOverlay.InvalidateVisual();
            _overlayCanvas.InvalidateMeasure();
            _overlayCanvas.InvalidateArrange();
            _overlayCanvas.InvalidateVisual();
            _overlayManager.UpdateOverlayPositions();
        }, DispatcherPriority.Render);
    }

}
