/*
 * Manages the trend chart's multi-day overlay mode, in which earlier trading days are added one at
 * a time, removed or reset. It also loads historical or current single-day trend data and provides
 * static helpers for push times, the pushed volume-weighted average and per-market reference
 * values. Adding runs from OnAddMultipleTrendClicked to AddNextMultipleTrendDayAsync. That method
 * seeds the current day on first use, then probes backward for a date that has data, loads it
 * along with each overlay security's bars for that date, and recalculates indicators.
 * _isLoadingMultipleTrend blocks re-entry, and _multipleTrendCts cancels an earlier add. After
 * each await the code checks that _security still matches the requested security, so results for a
 * security the user has switched away from are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.Business.TradeDayAndTimeManager;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Interface.Quote;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart
{
    public partial class TrendChartWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IAICapableWidget, IChartPreferenceRefreshable, IIndicatorSelectorHost
    {
        /// <summary>
        /// Rolls the running average forward using only the volume added since the previous push.
        /// Example: previous average 10.0 over 1000, latest price 10.5, cumulative 1500; the
        /// increment is 500, so (10.0*1000 + 10.5*500)/1500 = 10.1667. Missing previous state, or a
        /// cumulative volume smaller than before, restarts the average from the latest price.
        /// </summary>
        private static double CalculatePushVolumeWeightedAverage(
    double latestPrice,
    double cumulativeVolume,
    double previousAveragePrice,
    double previousCumulativeVolume)
{
    // With no usable positive volume there is nothing to weight, so the previous average is kept,
    // or NaN if there is none.
    if (!IsUsableNumber(cumulativeVolume) || cumulativeVolume <= 0)
    {
        return IsUsableNumber(previousAveragePrice)
            ? previousAveragePrice
            : double.NaN;
    }

    var canUseIncremental = IsUsableNumber(previousAveragePrice)
        && IsUsableNumber(previousCumulativeVolume)
        && cumulativeVolume >= previousCumulativeVolume;

    // A cumulative volume that went backwards signals a new series, so blending with the old
    // average would be meaningless.
    if (!canUseIncremental)
    {
        return IsUsableNumber(latestPrice)
            ? latestPrice
            : double.NaN;
    }

    var incrementalVolume = cumulativeVolume - previousCumulativeVolume;
    // Reached only when the cumulative volume is unchanged; the average stays put and no division
    // happens.
    if (incrementalVolume <= 0)
    {
        return previousAveragePrice;
    }

    return
        (previousAveragePrice * previousCumulativeVolume
         + latestPrice * incrementalVolume)
        / cumulativeVolume;
}

/// <summary>
/// Copies the value of each tracked formula field present in the quote, as a double keyed by
/// numeric field ID. Returns null rather than an empty map when the inputs are empty, no fields
/// resolve, or none of the tracked fields appear. Callers can therefore treat null as "no formula
/// data".
/// </summary>
private static IReadOnlyDictionary<uint, double>? CaptureTrendFormulaRawFields(
    IReadOnlyDictionary<QuoteField, FieldValue>? fieldValues,
    IReadOnlyCollection<long>? formulaFieldIds)
{
    if (fieldValues == null || fieldValues.Count == 0
        || formulaFieldIds == null || formulaFieldIds.Count == 0)
    {
        return null;
    }

    var trackedFields = ResolveTrendFormulaQuoteFields(formulaFieldIds);
    if (trackedFields.Count == 0)
    {
        return null;
    }

    Dictionary<uint, double>? rawFields = null;
    foreach (var field in trackedFields)
    {
        if (!fieldValues.TryGetValue(field, out var fieldValue))
        {
            continue;
        }

        // Allocated on the first hit only, which is what keeps the all-missing case null.
        rawFields ??= new Dictionary<uint, double>(trackedFields.Count);
        rawFields[field.FieldID] = fieldValue.ValueAsDouble();
    }

    return rawFields;
}

/// <summary>
/// Picks the server-provided average price. index_futures_average is used first when
/// ShouldUseLegacyIndexAverageField allows it and the value is usable. Otherwise deal_average is
/// used, but only for USA markets. Every other case yields NaN so callers can fall back to a
/// computed average. If the index field is preferred but unusable, a USA security still falls
/// through to deal_average.
/// </summary>
internal static double GetLegacyServerAveragePrice(
    Security security,
    IReadOnlyDictionary<QuoteField, FieldValue> fieldValues)
{
    if (Security.IsNullOrBad(security)
        || !IsTrendAveragePriceSupported(security))
    {
        return double.NaN;
    }

    var useIndexAverageFirst = ShouldUseLegacyIndexAverageField(security);
    var indexAverage = GetDouble(
        fieldValues,
        QuoteFields.index_futures_average);

    if (useIndexAverageFirst && IsUsableNumber(indexAverage))
    {
        return indexAverage;
    }

    var dealAverage = GetDouble(
        fieldValues,
        QuoteFields.deal_average);

    if (security.Market.IsOneOfUsa()
        && IsUsableNumber(dealAverage))
    {
        return dealAverage;
    }

    return double.NaN;
}

/// <summary>
/// Non-treasury-futures always get 0. For treasury futures, QZXCJL is returned when it is a
/// non-negative number; NaN, double.MinValue and negatives become 0.
/// </summary>
private static double ResolveQzxVolume(
    Security security,
    IReadOnlyDictionary<QuoteField, FieldValue> fieldValues)
{
    if (!SecurityHelper.IsTreasuryFuture(security))
    {
        return 0;
    }

    var raw = GetDouble(fieldValues, QuoteFields.QZXCJL);
    return !double.IsNaN(raw) && raw != double.MinValue && raw >= 0
        ? raw
        : 0;
}

/// <summary>
/// Applies only to Shanghai and Shenzhen index markets; every other market gets NaN. The raw
/// rise_trend value is divided by 100, so 1234 becomes 12.34. Zero and unusable values are treated
/// as absent.
/// </summary>
private static double ResolveTrendLeadBarValue(
    Security security,
    IReadOnlyDictionary<QuoteField, FieldValue> fieldValues)
{
    if (!security.Market.IsOneOf(
        Markets.ShanghaiIndex,
        Markets.ShenzhenIndex))
    {
        return double.NaN;
    }

    var raw = GetDouble(fieldValues, QuoteFields.rise_trend);
    return IsUsableNumber(raw) && raw != 0
        ? raw / 100.0
        : double.NaN;
}

/// <summary>
/// Produces the minute a pushed tick is plotted on. The time is first resolved against the previous
/// display time, then passed through TrimTrendDisplayTimeToMinute. When the security is on the
/// new-time scheme and the resolved time carries seconds, the result is moved one minute later. For
/// example, a tick at 09:31:15 lands one minute after the trimmed value rather than on it.
/// </summary>
private static DateTime NormalizePushTime(
    Security security,
    DateTime time,
    TrendTimeNormalizationContext context,
    DateTime previousDisplayTime)
{
    var resolvedTime = ResolvePushDisplayTime(
        time,
        context,
        previousDisplayTime);

    var normalizedTime = TrimTrendDisplayTimeToMinute(
        resolvedTime);

    if (TimeZoneMarketInfoService.instance.IsNewTime(security)
        && resolvedTime.Second > 0)
    {
        normalizedTime = normalizedTime.AddMinutes(1);
    }

    return normalizedTime;
}

/// <summary>
/// Chooses between the raw source time and the source time shifted by TimeOffsetSeconds, judged
/// against the last displayed time. If both move forward, the smaller step wins: with a previous
/// time of 10:00, a source time of 10:01 and an offset of 3600s, the converted time is 11:01 and
/// the source time is kept (1 ≤ 61 minutes). If only one moves forward, that one is used. If both
/// go backward, standard normalization applies.
/// </summary>
private static DateTime ResolvePushDisplayTime(
    DateTime sourceTime,
    TrendTimeNormalizationContext context,
    DateTime previousDisplayTime)
{
    // With no offset to apply, or no previous display time to compare against, the ordinary
    // normalization path is used.
    if (!context.RequiresConversion
        || previousDisplayTime == default)
    {
        return NormalizeTrendDataTime(
            sourceTime,
            context);
    }

    var convertedTime = sourceTime.AddSeconds(
        context.TimeOffsetSeconds);

    var sourceDelta = (sourceTime
                       - previousDisplayTime).TotalMinutes;

    var convertedDelta = (convertedTime
                          - previousDisplayTime).TotalMinutes;

    var sourceForward = sourceDelta >= 0;
    var convertedForward = convertedDelta >= 0;

    if (sourceForward && convertedForward)
    {
        return sourceDelta <= convertedDelta
            ? sourceTime
            : convertedTime;
    }

    if (convertedForward)
    {
        return convertedTime;
    }

    if (sourceForward)
    {
        return sourceTime;
    }

    return NormalizeTrendDataTime(
        sourceTime,
        context);
}

        /// <summary>
        /// The reset button is live exactly while the data source is in multi-day mode.
        /// </summary>
        private void UpdateResetMultipleTrendButtonState()
        {
            _bottomLeftToolbar.IsResetEnabled = _chartControl.DataSource.IsMultipleTrendMode;
        }

        /// <summary>
        /// Checks run in order: an add already in flight, no data to start from, an expired
        /// contract, and the overlay cap. Only when all pass does the load start.
        /// </summary>
        private void OnAddMultipleTrendClicked()
        {
            if (_isLoadingMultipleTrend)
            {
                return;
            }

            if (!CanStartMultipleTrendFromCurrentData(
                _chartControl.DataSource.GetMultipleTrendDates().Count,
                _chartControl.DataSource.Count))
            {
                ShowToast("无数据", "当前合约无单日分时数据");
                return;
            }

            if (_security is not null
                && IsExpiredContractBlockedForMultipleTrend(_security, DateTimeService.ServerTime))
            {
                ShowToast("无数据", "过期合约不支持加载多日分时");
                return;
            }

            // Once multi-day mode is active, the current day counts toward this cap.
            if (_chartControl.DataSource.GetMultipleTrendDates().Count >= MultipleTrendRestoreProbeBatchSize)
            {
                ShowToast("已达最大叠加数量", "最多支持10日分时叠加");
                return;
            }

            // Fire-and-forget; AddNextMultipleTrendDayAsync catches and logs its own errors.
            _ = AddNextMultipleTrendDayAsync();
        }

        /// <summary>
        /// Adds one earlier trading day to the multi-day view. The first call seeds the current day
        /// into the multi-day set before probing for an earlier date; later calls only probe. After
        /// loading, the visible day count is saved, then indicators and supplemental indicator data
        /// are refreshed, in that order.
        /// </summary>
        private async Task AddNextMultipleTrendDayAsync()
        {
            if (_security is null || Security.IsNullOrBad(_security))
            {
                return;
            }

            _isLoadingMultipleTrend = true;
            // The security is captured so every later await can detect a switch and abandon the
            // work.
            var requestedSecurity = _security;

            // Starting a new add cancels any earlier one still running, so only the latest click
            // updates the chart.
            _multipleTrendCts?.Cancel();
            _multipleTrendCts?.Dispose();
            var cts = new CancellationTokenSource();
            _multipleTrendCts = cts;

            try
            {
                // No multi-day dates yet means this is the first add, so the single-day data must
                // become the first entry.
                if (_chartControl.DataSource.GetMultipleTrendDates().Count == 0)
                {
                    if (_chartControl.DataSource.Count == 0)
                    {
                        ShowToast("无数据", "当前合约无单日分时数据");
                        return;
                    }

                    var currentDate = ResolveCurrentTrendTradeDate(requestedSecurity, _chartControl.DataSource.Items);
                    _chartControl.DataSource.AddCurrentToMultipleTrend(currentDate);
                    var nextDate = await GetNextAvailableTrendDateAsync(requestedSecurity, cts.Token);

                    // A cancelled request or a changed security makes the probe result stale.
                    if (cts.Token.IsCancellationRequested || _security != requestedSecurity)
                    {
                        return;
                    }

                    if (nextDate is null)
                    {
                        ShowToast("无法获取历史日期", "请稍后重试");
                        return;
                    }

                    await LoadMultipleTrendDayAsync(nextDate.Value, requestedSecurity, cts.Token);
                    // The day count is saved before indicator recalculation, so it reflects the
                    // load even if recalculation is cancelled.
                    SaveVisibleTrendDayCount();
                    await RecalculateIndicatorsForMultiDayAsync(requestedSecurity, cts.Token);
                    await RefreshSupplementalIndicatorDataAsync(requestedSecurity, GetSupplementalIndicatorRefreshItems(), cts.Token);
                    return;
                }

                // Later adds skip seeding; the probe already excludes dates that are loaded.
                var targetDate = await GetNextAvailableTrendDateAsync(requestedSecurity, cts.Token);
                if (cts.Token.IsCancellationRequested || _security != requestedSecurity)
                {
                    return;
                }

                if (targetDate is null)
                {
                    ShowToast("无法获取历史日期", "请稍后重试");
                    return;
                }

                await LoadMultipleTrendDayAsync(targetDate.Value, requestedSecurity, cts.Token);
                SaveVisibleTrendDayCount();
                await RecalculateIndicatorsForMultiDayAsync(requestedSecurity, cts.Token);
                await RefreshSupplementalIndicatorDataAsync(requestedSecurity, GetSupplementalIndicatorRefreshItems(), cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[TrendChartWidget] AddNextMultipleTrendDayAsync failed: {ex}");
                // A failure caused by cancellation is not reported to the user.
                if (!cts.Token.IsCancellationRequested)
                {
                    ShowToast("加载失败", "历史分时数据加载失败");
                }
            }
            finally
            {
                // Runs on every exit path, including early returns, so the add button is never
                // left blocked and the reset button matches the mode.
                _isLoadingMultipleTrend = false;
                UpdateResetMultipleTrendButtonState();
            }
        }

        /// <summary>
        /// Walks back one calendar day at a time from the current trade date, up to
        /// MultipleTrendHistoryProbeDays. Loaded dates and the anchor date are skipped. The first
        /// date whose trend request returns data is returned. Weekends and holidays each cost a
        /// request. Returns null when there is no quote core, the contract is expired, the security
        /// changed, or nothing was found. Only the date is returned; LoadMultipleTrendDayAsync
        /// requests that day's data again.
        /// </summary>
        private async Task<DateTime?> GetNextAvailableTrendDateAsync(
            Security targetSecurity,
            CancellationToken token)
        {
            if (_quoteCore is null)
            {
                return null;
            }

            if (IsExpiredContractBlockedForMultipleTrend(targetSecurity, DateTimeService.ServerTime))
            {
                return null;
            }

            // Compared by date part only, so stored times of day do not stop a loaded day from
            // matching.
            var currentLoadedDates = _chartControl.DataSource.GetMultipleTrendDates()
                .Select(d => d.Date)
                .ToHashSet();
            // Offsets are measured from the current trade date, not the oldest loaded day.
            // Successive adds reach further back only because loaded dates are skipped.
            var anchorDate = ResolveCurrentTrendTradeDate(targetSecurity, _chartControl.DataSource.Items);

            for (var offset = 1; offset <= MultipleTrendHistoryProbeDays; offset++)
            {
                token.ThrowIfCancellationRequested();
                if (_security != targetSecurity)
                {
                    return null;
                }

                var date = anchorDate.AddDays(-offset).Date;
                if (currentLoadedDates.Contains(date) || date == anchorDate.Date)
                {
                    continue;
                }

                var day = date.ToString("yyyyMMdd");

                // Errors on one day, other than cancellation, are swallowed so the probe moves on
                // to the next earlier day.
                try
                {
                    var response = await _quoteCore.RequestTrendV2(
                        207,
                        targetSecurity!,
                        day,
                        BuildTrendRequestFields(
                            targetSecurity!,
                            GetActiveTrendFormulaRequestFieldIds()));
                    token.ThrowIfCancellationRequested();
                    if (_security != targetSecurity)
                    {
                        return null;
                    }

                    if (response?.data is not null && response.data.Count > 0)
                    {
                        return date;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Multi-day mode can start when it is already active or when single-day bars exist; (0, 0)
        /// is the only rejected combination.
        /// </summary>
        internal static bool CanStartMultipleTrendFromCurrentData(
            int currentMultipleTrendDateCount,
            int currentItemCount)
        {
            return currentMultipleTrendDateCount > 0 || currentItemCount > 0;
        }

        /// <summary>
        /// False when the data source has no current trend date.
        /// </summary>
        private bool IsCurrentTrendDate(DateTime date)
        {
            var currentDate = _chartControl.DataSource.CurrentTrendDate?.Date;
            return currentDate.HasValue && date.Date == currentDate.Value;
        }

        /// <summary>
        /// Determines the trade date of the displayed single-day data, trying sources in order.
        /// Empty items give today. Next comes the market's trade date string in yyyyMMdd form. Then
        /// comes the trading-day manager's date for the first bar, but only when it differs from
        /// that bar's calendar date. Then, for futures or spot, a first bar at or after 20:00
        /// belongs to the next weekday, so a Friday 21:00 bar maps to Monday. Finally, the first
        /// morning bar's date is used.
        /// </summary>
        private static DateTime ResolveCurrentTrendTradeDate(
            Security security,
            IReadOnlyList<TrendItem> items)
        {
            if (items.Count == 0)
            {
                return DateTime.Today;
            }

            if (!Security.IsNullOrBad(security))
            {
                if (DateTime.TryParseExact(
                        TimeZoneMarketInfoService.instance.GetTradeDate(security),
                        "yyyyMMdd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var tradeDate)
                    && tradeDate != DateTime.MinValue)
                {
                    return tradeDate.Date;
                }

                var barTime = items[0].Time;
                var resolvedTradeDate = TradeDayAndTimeManager.GetInstance().GetTradeDate(security, barTime, Periods.trend);
                // An answer equal to the bar's own date adds nothing, so the later heuristics
                // still get a chance, including the 20:00 rule.
                if (resolvedTradeDate != DateTime.MinValue && resolvedTradeDate.Date != barTime.Date)
                {
                    return resolvedTradeDate.Date;
                }

                if (security.Market.IsFutureOrSpot()
                    && barTime.TimeOfDay >= new TimeSpan(20, 0, 0))
                {
                    return GetNextWeekday(barTime.Date);
                }
            }

            // Hours 9 through 11 pick a morning-session bar. This keeps an evening bar at the
            // start of the list from setting the date; without one, the first bar is used.
            var dayOpenTime = items.FirstOrDefault(x => x.Time.Hour > 8 && x.Time.Hour < 12)?.Time ?? items[0].Time;
            return dayOpenTime.Date;
        }

        /// <summary>
        /// Skips Saturday and Sunday only; holidays are not considered, so Friday becomes Monday.
        /// </summary>
        private static DateTime GetNextWeekday(DateTime date)
        {
            var next = date.AddDays(1);
            while (next.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
            {
                next = next.AddDays(1);
            }

            return next.Date;
        }

        /// <summary>
        /// Only futures/spot and option contracts can be blocked. The code model is looked up by
        /// code and market, then by code alone, and its ExpiryDate text decides.
        /// </summary>
        internal static bool IsExpiredContractBlockedForMultipleTrend(Security security, DateTime serverTime)
        {
            if (Security.IsNullOrBad(security)
                || !(security.Market.IsFutureOrSpot() || security.Market.IsOption()))
            {
                return false;
            }

            var code = security.Code?.ToString();
            var codeModel = CodeDBManager.GetCodeModel(code!, security.Market)
                ?? CodeDBManager.GetCodeModelByCode(code!);
            return IsExpiredContractBlockedForMultipleTrend(codeModel?.ExpiryDate, serverTime);
        }

        /// <summary>
        /// Blocked only when the expiry parses and lies strictly before the server date. A contract
        /// expiring today is still allowed, and an unparseable or missing expiry never blocks.
        /// </summary>
        internal static bool IsExpiredContractBlockedForMultipleTrend(string? expiryDateText, DateTime serverTime)
        {
            if (!TryParseContractExpiryDate(expiryDateText, out var expiryDate))
            {
                return false;
            }

            return expiryDate.Date < serverTime.Date;
        }

        /// <summary>
        /// Input is trimmed, then tried against three exact invariant patterns, then against a
        /// general invariant parse. expiryDate is default whenever false is returned.
        /// </summary>
        internal static bool TryParseContractExpiryDate(string? expiryDateText, out DateTime expiryDate)
        {
            expiryDate = default;
            if (string.IsNullOrWhiteSpace(expiryDateText))
            {
                return false;
            }

            var normalized = expiryDateText.Trim();
            string[] exactFormats =
            {
                "yyyyMMdd",
                "yyyy-MM-dd",
                "yyyy/MM/dd"
            };

            return DateTime.TryParseExact(
                normalized,
                exactFormats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out expiryDate)
                || DateTime.TryParse(
                    normalized,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out expiryDate);
        }

        /// <summary>
        /// Requests one day's trend and appends it to the multi-day data source. The day argument
        /// is "0" for the current trend date and yyyyMMdd otherwise. The reference price comes from
        /// data_ex and falls back to the data source's PreClose when invalid. Cancellation exits
        /// silently; other errors are logged and shown as a toast.
        /// </summary>
        private async Task LoadMultipleTrendDayAsync(
            DateTime date,
            Security targetSecurity,
            CancellationToken token)
        {
            if (_security is null || Security.IsNullOrBad(_security))
            {
                return;
            }

            try
            {
                if (_quoteCore is null)
                {
                    return;
                }

                var day = IsCurrentTrendDate(date) ? "0" : date.ToString("yyyyMMdd");
                var formulaFieldIds = GetActiveTrendFormulaRequestFieldIds();
                var response = await _quoteCore.RequestTrendV2(
                    207,
                    targetSecurity,
                    day,
                    BuildTrendRequestFields(targetSecurity, formulaFieldIds));
                // Checked before touching chart state, so a cancelled add never appends a day.
                token.ThrowIfCancellationRequested();

                if (_security != targetSecurity)
                {
                    return;
                }

                if (response?.data is null || response.data.Count == 0)
                {
                    ShowToast("无数据", "该日期无分时数据");
                    return;
                }

                var preClose = response.data_ex is null
                    ? 0
                    : RiseFallReferenceResolver.GetDisplayReferencePrice(targetSecurity, response.data_ex);
                if (!IsValidTrendReferencePrice(preClose)
                    && IsValidTrendReferencePrice(_chartControl.DataSource.PreClose))
                {
                    preClose = _chartControl.DataSource.PreClose;
                }

                var items = ConvertReplyToTrendItems(targetSecurity, response, out _, formulaFieldIds: formulaFieldIds, pushAverageState: null);
                if (items.Count == 0)
                {
                    ShowToast("无数据", "该日期无分时数据");
                    return;
                }

                // The main day is added first; overlay days for the same date follow.
                _chartControl.DataSource.AddMultipleTrendDay(date, items, preClose);
                // An overlay failure other than cancellation is ignored, so the main day still
                // shows and the chart still refreshes.
                try
                {
                    await LoadOverlayMultipleDaysForNewDateAsync(date, token);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                }
                _chartControl.RequestFullRefresh();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[TrendChartWidget] LoadMultipleTrendDayAsync failed: {ex}");
                ShowToast("加载失败", "历史分时数据加载失败");
            }
        }

        /// <summary>
        /// Same request and conversion as LoadMultipleTrendDayAsync, but it returns the day instead
        /// of changing the data source and shows no toasts. Returns null for a switched security,
        /// an empty response or no converted items; request exceptions reach the caller.
        /// </summary>
        private async Task<MultipleTrendDayLoadResult?> RequestMultipleTrendDayAsync(
            IQuoteDataCore quoteCore,
            DateTime date,
            Security targetSecurity,
            double fallbackPreClose,
            CancellationToken token)
        {
            var day = IsCurrentTrendDate(date) ? "0" : date.ToString("yyyyMMdd");
            var formulaFieldIds = GetActiveTrendFormulaRequestFieldIds();
            var response = await quoteCore.RequestTrendV2(
                207,
                targetSecurity,
                day,
                BuildTrendRequestFields(targetSecurity, formulaFieldIds));
            token.ThrowIfCancellationRequested();

            if (_security != targetSecurity || response?.data is null || response.data.Count == 0)
            {
                return null;
            }

            var preClose = response.data_ex is null
                ? 0
                : RiseFallReferenceResolver.GetDisplayReferencePrice(targetSecurity, response.data_ex);
            preClose = ResolveRequestedTrendDayPreClose(preClose, fallbackPreClose, _chartControl.DataSource.PreClose);

            var items = ConvertReplyToTrendItems(targetSecurity, response, out _, formulaFieldIds: formulaFieldIds, pushAverageState: null);
            return items.Count == 0 ? null : new MultipleTrendDayLoadResult(date.Date, items, preClose);
        }

        /// <summary>
        /// Priority is the resolved value, then the caller's fallback, then the data source's
        /// current PreClose. If none is usable, the resolved value is returned unchanged. Examples:
        /// (0, 12.5, 13) gives 12.5; (NaN, -1, 0) gives NaN.
        /// </summary>
        internal static double ResolveRequestedTrendDayPreClose(
            double resolvedPreClose,
            double fallbackPreClose,
            double currentDataSourcePreClose)
        {
            if (HasUsablePreClose(resolvedPreClose))
            {
                return resolvedPreClose;
            }

            if (HasUsablePreClose(fallbackPreClose))
            {
                return fallbackPreClose;
            }

            return HasUsablePreClose(currentDataSourcePreClose)
                ? currentDataSourcePreClose
                : resolvedPreClose;
        }

        /// <summary>
        /// Usable means finite and strictly positive; zero counts as missing.
        /// </summary>
        private static bool HasUsablePreClose(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
        }

        /// <summary>
        /// Same backward walk as GetNextAvailableTrendDateAsync, but the caller supplies the
        /// exclusion set and each hit returns the loaded day directly. A match therefore costs one
        /// request instead of two. Per-day errors other than cancellation are skipped.
        /// </summary>
        private async Task<MultipleTrendDayLoadResult?> RequestNextAvailableTrendDayAsync(
            IQuoteDataCore quoteCore,
            Security targetSecurity,
            DateTime anchorDate,
            double fallbackPreClose,
            HashSet<DateTime> excludedDates,
            CancellationToken token)
        {
            for (var offset = 1; offset <= MultipleTrendHistoryProbeDays; offset++)
            {
                token.ThrowIfCancellationRequested();
                if (_security != targetSecurity)
                {
                    return null;
                }

                var date = anchorDate.AddDays(-offset).Date;
                if (date == anchorDate.Date || excludedDates.Contains(date))
                {
                    continue;
                }

                try
                {
                    var result = await RequestMultipleTrendDayAsync(quoteCore, date, targetSecurity, fallbackPreClose, token);
                    if (result is not null)
                    {
                        return result;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                }
            }

            return null;
        }

        private async Task LoadOverlayMultipleDaysForNewDateAsync(DateTime date, CancellationToken token)
        {
            // The overlay list is copied so changes made during the awaits below cannot disturb
            // the loop.
            var overlays = _chartControl.DataSource.Overlays.ToList();
            if (overlays.Count == 0)
            {
                return;
            }

            if (_quoteCore is null)
            {
                return;
            }

            // Overlays load one after another; a failure or empty result for one overlay is
            // skipped and the rest continue.
            foreach (var overlay in overlays)
            {
                try
                {
                    token.ThrowIfCancellationRequested();

                    var result = await RequestOverlayTrendDayAsync(_quoteCore, overlay.Security, date, true, token);
                    if (result is null)
                    {
                        continue;
                    }

                    // The coordinator is updated on the UI thread because this continuation may
                    // run elsewhere.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        _trendOverlayCoordinator.AddSingleDay(overlay.Security, date, result.Value.Items, result.Value.PreClose);
                    });
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Removes the oldest date other than the current trend date. If only the current date is
        /// present, the last listed date is removed instead. With one or no dates left, the view
        /// returns to single-day mode and SecurityChanged is broadcast. Otherwise DataLoaded is
        /// broadcast and indicators are recalculated in the background.
        /// </summary>
        private void OnRemoveMultipleTrendClicked()
        {
            var dates = _chartControl.DataSource.GetMultipleTrendDates();
            if (dates.Count <= 0)
            {
                ShowToast("无叠加", "当前没有叠加历史分时");
                return;
            }

            DateTime dateToRemove;
            var currentTrendDate = _chartControl.DataSource.CurrentTrendDate?.Date;
            var removableDate = dates
                .Where(d => !currentTrendDate.HasValue || d.Date != currentTrendDate.Value)
                .OrderBy(d => d)
                .FirstOrDefault();

            // FirstOrDefault yields default(DateTime) when no date qualifies, and that value
            // serves as the "nothing else" marker.
            dateToRemove = removableDate == default ? dates[^1] : removableDate;

            _chartControl.DataSource.RemoveMultipleTrendDay(dateToRemove);

            // A single remaining date is not a comparison, so multi-day mode is dropped entirely.
            if (_chartControl.DataSource.GetMultipleTrendDates().Count <= 1)
            {
                _chartControl.DataSource.RestoreSingleTrendMode();
                _availableTrendDates.Clear();
                _chartControl.RequestFullRefresh();
                _chartControl.PluginHost.BroadcastEvent(ChartEventType.SecurityChanged);
                SaveVisibleTrendDayCount();
                UpdateResetMultipleTrendButtonState();
                return;
            }

            _chartControl.RequestFullRefresh();
            _chartControl.PluginHost.BroadcastEvent(ChartEventType.DataLoaded);
            SaveVisibleTrendDayCount();
            UpdateResetMultipleTrendButtonState();
            _ = RecalculateIndicatorsAfterRemoveAsync(_security);
        }

        /// <summary>
        /// Recalculates indicators over the remaining days with a 10-second timeout. It is skipped
        /// if multi-day mode has already ended or the security changed, and a timeout is swallowed.
        /// </summary>
        private async Task RecalculateIndicatorsAfterRemoveAsync(Security targetSecurity)
        {
            if (!_chartControl.DataSource.IsMultipleTrendMode || _security != targetSecurity)
            {
                return;
            }

            try
            {
                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await RecalculateIndicatorsForMultiDayAsync(targetSecurity, cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Drops every overlaid day at once, using the same teardown as the last removal.
        /// </summary>
        private void OnResetMultipleTrendClicked()
        {
            _chartControl.DataSource.RestoreSingleTrendMode();
            _availableTrendDates.Clear();
            _chartControl.RequestFullRefresh();
            _chartControl.PluginHost.BroadcastEvent(ChartEventType.SecurityChanged);
            SaveVisibleTrendDayCount();
            UpdateResetMultipleTrendButtonState();
        }

        /// <summary>
        /// Joins title and message with a full-width colon, or shows the title alone when both are
        /// identical.
        /// </summary>
        private static void ShowToast(string title, string message)
        {
            ToastService.ShowWarning(
                string.Equals(title, message, StringComparison.Ordinal)
                    ? title
                    : $"{title}：{message}",
                3000);
        }

        /// <summary>
        /// The reference price doubles as the previous-close line price.
        /// </summary>
        public void LoadHistoricalData(Security security, DateTime date, IEnumerable<TrendItem> items, double preClose)
        {
            LoadHistoricalData(security, date, items, preClose, preClose);
        }

        public void LoadHistoricalData(Security security, DateTime date, IEnumerable<TrendItem> items, double preClose, double previousCloseLinePrice)
        {
            LoadHistoricalData(security, date, items, preClose, previousCloseLinePrice, null);
        }

        /// <summary>
        /// Switches the widget to the given security and displays the supplied bars. Trend plugins
        /// are installed once per widget instance. Historical mode is set whenever the bars do not
        /// belong to the security's current trade date.
        /// </summary>
        internal void LoadHistoricalData(
            Security security,
            DateTime date,
            IEnumerable<TrendItem> items,
            double preClose,
            double previousCloseLinePrice,
            DateTime? historicalPreviousTradeDate)
        {
            _security = security;
            _loadedSecurity = security;
            _chartControl.DataSource.Security = security;
            ApplyIndicatorMarketBySecurity(security);

            if (!_historicalPluginsSetup)
            {
                _historicalPluginsSetup = true;
                _trendPluginsSetupAction?.Invoke(_chartControl.PluginHost);
            }

            // Materialized once so the list can be indexed by IsCurrentTradeData and passed on
            // without enumerating twice.
            var barItems = items.ToList();
            var isCurrentTradeData = IsCurrentTradeData(security, barItems);
            _chartControl.IsHistoricalMode = !isCurrentTradeData;
            _chartControl.LoadAndDisplay(barItems, preClose, previousCloseLinePrice, date, historicalPreviousTradeDate);
        }

        /// <summary>
        /// Returns to live data: the data feed is reactivated, _loadedSecurity is cleared and
        /// historical mode is turned off before a fresh request is issued.
        /// </summary>
        public void ReloadCurrentTrendData(Security security)
        {
            if (Security.IsNullOrBad(security))
            {
                return;
            }

            SetDataFeedActive(true);
            _security = security;
            _loadedSecurity = null;
            _chartControl.IsHistoricalMode = false;
            RequestTrendDataAsync();
        }

        /// <summary>
        /// Compares the first bar's trade date, taken from the trading-day manager or else its
        /// calendar date, with the market's current trade date. When that text is missing or
        /// unparseable, the first bar is compared with today. Bad securities and empty lists are
        /// never current.
        /// </summary>
        private static bool IsCurrentTradeData(Security security, IReadOnlyList<TrendItem> items)
        {
            if (Security.IsNullOrBad(security) || items.Count == 0)
            {
                return false;
            }

            var firstBar = items[0];
            var tradeDateText = TimeZoneMarketInfoService.instance.GetTradeDate(security);

            if (!string.IsNullOrEmpty(tradeDateText)
                && DateTime.TryParseExact(
                    tradeDateText,
                    "yyyyMMdd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var tradeDate)
                && tradeDate != DateTime.MinValue)
            {
                var dataTradeDate = TradeDayAndTimeManager
                    .GetInstance()
                    .GetTradeDate(security, firstBar.Time, Periods.trend);

                if (dataTradeDate != DateTime.MinValue)
                {
                    return dataTradeDate.Date == tradeDate.Date;
                }

                return firstBar.Time.Date == tradeDate.Date;
            }

            return firstBar.Time.Date == DateTime.Today;
        }        
    }
}
