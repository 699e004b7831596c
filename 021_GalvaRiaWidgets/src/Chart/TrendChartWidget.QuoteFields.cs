/*
 * Quote-field helpers for the trend chart: they pick which quote fields to request or subscribe to
 * for a market, read typed values out of reply, push and realtime dictionaries, resolve reference
 * prices, and compute the average-price line. Streamed points enter through
 * ConvertPushToTrendItems, which shifts each time, reads price, volume and extra fields, and takes
 * its average either from a TrendAveragePushState or from ResolveTrendPushAveragePrice.
 * CalculateTrendAveragePrice carries running totals in a caller-owned TrendAverageState, so one
 * state object must be fed items of one series in time order. Formula field IDs are mapped to
 * quote fields both when building requests and when deciding whether the trend feed must be
 * restarted.
 */
using GalvaRia.Business.TradeDayAndTimeManager;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.Chart
{
    public partial class TrendChartWidget : GalvaRia.Business.Layout.Widget, GalvaRia.Interface.Selection.ISecuritySettable, GalvaRia.Interface.Selection.ISecuritySelectionReceiver, GalvaRia.Interface.AI.IAICapableWidget, GalvaRia.Interface.Chart.IChartPreferenceRefreshable, IIndicatorSelectorHost
    {
        /// <summary>
        /// Builds the offset and session data used to shift trend times. It returns None when the
        /// converted zone and daylight flag match the source, when no session text is found, or
        /// when the trade-time lookup throws.
        /// </summary>
        private static TrendChartWidget.TrendTimeNormalizationContext CreateTrendTimeNormalizationContext(Security security)
        {
            ConvertTimeArg timeConvertArg = GalvaRia.Business.TradeDayAndTimeManager.TradeTimeConvertArgFactory.GetTimeConvertArg(security, false, security);
            if (timeConvertArg.TimeZone == timeConvertArg.TimeZoneConvert && timeConvertArg.IsDayLight == timeConvertArg.IsDayLightConvert)
                return TrendChartWidget.TrendTimeNormalizationContext.None;
            string session = TimeZoneMarketInfoService.instance.GetSession(security, 0);
            if (string.IsNullOrWhiteSpace(session))
                return TrendChartWidget.TrendTimeNormalizationContext.None;
            // The offset is the converted-side value minus the source-side value, where each side
            // is the negated zone plus 3600 when its daylight flag is set. For example, TimeZone
            // -28800 without daylight and TimeZoneConvert 18000 with daylight give -18000 + 3600 -
            // 28800 = -43200.
            int timeOffset = -timeConvertArg.TimeZoneConvert + (timeConvertArg.IsDayLightConvert ? 3600 : 0) - (-timeConvertArg.TimeZone + (timeConvertArg.IsDayLight ? 3600 : 0));
            try
            {
                // A failure here is logged and turns into None, so a bad session leaves times
                // unshifted rather than stopping the chart.
                TradeTimeSpanCollection tradeTime = TradeTimeSpanCollectionHelper.GetTradeTime(security.Market, session, timeConvertArg);
                return new TrendChartWidget.TrendTimeNormalizationContext(true, timeOffset, tradeTime);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(string.Format("[TrendChart] NormalizeTrendDataTime failed: {0}", ex));
                return TrendChartWidget.TrendTimeNormalizationContext.None;
            }
        }

        /// <summary>
        /// Both ends of each span are inclusive, so a time equal to a span's stop still counts as
        /// inside. An empty span list always gives false.
        /// </summary>
        private static bool IsTrendDataTimeInsideAbsoluteSession(DateTime time, IReadOnlyList<GalvaRia.Model.Models.TradeDateSpan> tradeTimeSpans)
        {
            foreach (GalvaRia.Model.Models.TradeDateSpan tradeTimeSpan in tradeTimeSpans)
            {
                if (time >= tradeTimeSpan.start && time <= tradeTimeSpan.stop)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Produces one average-price point per trend item. The market selects the method: a
        /// lead-index formula, amount weighting, volume weighting, a server-sent average, or amount
        /// divided by volume. It returns NaN for a null or bad security, for missing field values
        /// and for unsupported markets. Running totals live in state, so items must arrive in time
        /// order.
        /// </summary>
        internal static double CalculateTrendAveragePrice(Security security, TrendReplyDataItem item, double latestPrice, double cumulativeVolume, double transactionAmount, double baseLineValue, TrendChartWidget.TrendAverageState state, bool isMultipleTrend = false)
        {
            if (Security.IsNullOrBad(security) || item.field_values == null)
                return double.NaN;
            // Runs before any branch so that a new day in a multi-day series starts from clean
            // totals.
            TrendChartWidget.ResetAverageStateForMultipleTrendDay(security, item.date_time, state, isMultipleTrend);
            double averagePrice = double.NaN;
            if (!TrendChartWidget.IsTrendAveragePriceSupported(security))
                averagePrice = double.NaN;
            else if (MarketTypeExtension.CanSupportLeadIndex(security.Market))
            {
                double leadIndex = TrendChartWidget.GetDouble(item.field_values, QuoteFields.lead_index);
                // The lead index is read as a change in ten-thousandths applied to the baseline.
                // For example, leadIndex 150 and baseline 10 give (0.015 + 1) × 10 = 10.15.
                averagePrice = TrendChartWidget.IsUsableNumber(leadIndex) ? (leadIndex / 10000.0 + 1.0) * baseLineValue : double.NaN;
            }
            else if (security.Market == Markets.HongkongIndex)
                averagePrice = TrendChartWidget.CalculateAmountWeightedAverage(latestPrice, transactionAmount, state, baseLineValue);
            else if (TrendChartWidget.ShouldUseLegacyVolumeWeightedAverage(security))
                averagePrice = TrendChartWidget.CalculateVolumeWeightedAverage(latestPrice, cumulativeVolume, state, baseLineValue, TrendChartWidget.AllowsNonPositivePrice(security));
            else if (TrendChartWidget.ShouldUseLegacyIndexAverageField(security))
            {
                // The weighted average is computed even when the server value will win, so the
                // running totals stay current for later items.
                double weightedAveragePrice = TrendChartWidget.CalculateVolumeWeightedAverage(latestPrice, cumulativeVolume, state, baseLineValue, TrendChartWidget.AllowsNonPositivePrice(security));
                double legacyServerAveragePrice = TrendChartWidget.GetLegacyServerAveragePrice(security, item.field_values);
                // GetDouble returns NaN for a missing or bad field, so the MinValue test matches
                // only a field that is present and holds double.MinValue. In that case the last
                // good average is carried forward.
                if (TrendChartWidget.IsUsableNumber(legacyServerAveragePrice))
                    averagePrice = legacyServerAveragePrice;
                else if (TrendChartWidget.GetDouble(item.field_values, QuoteFields.index_futures_average) == double.MinValue && TrendChartWidget.IsUsableNumber(state.LastAveragePrice))
                    averagePrice = state.LastAveragePrice;
                else
                    averagePrice = weightedAveragePrice;
            }
            else
                averagePrice = TrendChartWidget.IsUsableNumber(transactionAmount) && TrendChartWidget.IsUsableNumber(cumulativeVolume) && cumulativeVolume != 0.0 ? transactionAmount / cumulativeVolume : double.NaN;
            // Only usable averages are remembered, so a gap keeps the previous value available to
            // the fallback branch above.
            if (TrendChartWidget.IsUsableNumber(averagePrice))
                state.LastAveragePrice = averagePrice;
            // PreviousTime is set even when the average is NaN, because the day-change test in
            // ResetAverageStateForMultipleTrendDay depends on it.
            state.PreviousTime = item.date_time;
            return averagePrice;
        }

        /// <summary>
        /// Clears running totals when a multi-day series crosses into a new calendar date. China
        /// futures, bonds and options keep their totals across dates. A default PreviousTime means
        /// no item has been processed yet, so nothing is reset.
        /// </summary>
        private static void ResetAverageStateForMultipleTrendDay(Security security, DateTime currentTime, TrendChartWidget.TrendAverageState state, bool isMultipleTrend)
        {
            if (!isMultipleTrend)
                return;
            DateTime previousTime = state.PreviousTime;
            if (previousTime == new DateTime())
                return;
            if ((!security.Market.IsChinaFutures() && !security.Market.IsOneofBonds() && !security.Market.IsOption()) && state.PreviousTime.Date != currentTime.Date)
                state.ResetRunningTotals();
        }

        /// <summary>
        /// Treats transactionAmount as a cumulative total. Each call adds the new portion times the
        /// current price and divides by the total. For example, an amount of 1000 at price 10 gives
        /// 10000 / 1000 = 10; a later amount of 1500 at price 12 adds 500 × 12, giving 16000 / 1500
        /// ≈ 10.67.
        /// </summary>
        private static double CalculateAmountWeightedAverage(double latestPrice, double transactionAmount, TrendChartWidget.TrendAverageState state, double baseLineValue)
        {
            if (!TrendChartWidget.IsUsableNumber(transactionAmount) || transactionAmount <= 0.0)
                return double.NaN;
            // A price of zero or below is replaced by the baseline, so a missing trade price does
            // not pull the weighted sum down.
            double price = latestPrice > 0.0 ? latestPrice : baseLineValue;
            state.WeightedAmount += (transactionAmount - state.PreviousAmountOrVolume) * price;
            state.PreviousAmountOrVolume = transactionAmount;
            // When the weighted sum is not positive, the baseline is returned instead of a zero or
            // negative average.
            return state.WeightedAmount > 0.0 ? state.WeightedAmount / transactionAmount : baseLineValue;
        }

        /// <summary>
        /// Arbitrage spreads can be zero or negative, so for these markets any usable price counts
        /// as a real price.
        /// </summary>
        private static bool AllowsNonPositivePrice(Security security)
        {
            return security.Market.IsArbitrageMarket() || security.Market.IsDiyArbitrageMarket();
        }

        /// <summary>
        /// A cumulative-volume weighted average. Only volume growth adds to the sum, and it is
        /// weighted by the current price. For example, previous volume 100 with sum 1000, then
        /// volume 150 at price 12, gives 1000 + 50 × 12 = 1600 and 1600 / 150 ≈ 10.67.
        /// </summary>
        private static double CalculateVolumeWeightedAverage(double latestPrice, double cumulativeVolume, TrendChartWidget.TrendAverageState state, double baseLineValue, bool allowNonPositivePrice)
        {
            if (!TrendChartWidget.IsUsableNumber(cumulativeVolume))
                cumulativeVolume = state.PreviousAmountOrVolume;
            if (cumulativeVolume <= 0.0)
                return double.NaN;
            bool hasUsablePrice = allowNonPositivePrice ? TrendChartWidget.IsUsableNumber(latestPrice) : latestPrice > 0.0;
            double price = hasUsablePrice ? latestPrice : baseLineValue;
            // The old volume is kept before it is overwritten so that a fall in volume can be
            // detected below.
            double previousAmountOrVolume = state.PreviousAmountOrVolume;
            double volumeDelta = cumulativeVolume - state.PreviousAmountOrVolume;
            if (volumeDelta > 0.0)
            {
                state.WeightedAmount += volumeDelta * price;
                state.HasAccumulated = true;
            }
            state.PreviousAmountOrVolume = cumulativeVolume;
            // When non-positive prices are allowed, the sum may be zero or negative, so the
            // HasAccumulated flag decides instead of the sign of the sum.
            bool hasAverage = allowNonPositivePrice ? state.HasAccumulated : state.WeightedAmount > 0.0;
            // If volume fell, for example from 150 to 120, nothing is added and the point returns
            // NaN. The stored volume still drops to 120, so later growth is measured from there.
            if (!(cumulativeVolume >= previousAmountOrVolume & hasAverage))
                return double.NaN;
            return state.WeightedAmount / cumulativeVolume;
        }

        /// <summary>
        /// double.MinValue is treated like NaN or infinity: a field that holds no real value.
        /// </summary>
        private static bool IsUsableNumber(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value != double.MinValue;
        }

        internal static bool IsValidTrendReferencePrice(double value)
        {
            return TrendChartWidget.IsUsableNumber(value);
        }

        internal static bool CanCalculateTrendPercentage(double value)
        {
            // Also rejects zero and ±Epsilon, so a percentage computed against this value never
            // divides by zero.
            return TrendChartWidget.IsValidTrendReferencePrice(value) && Math.Abs(value) > double.Epsilon;
        }

        /// <summary>
        /// Every market not in this exclusion list gets an average line. A null or bad security
        /// gets none.
        /// </summary>
        internal static bool IsTrendAveragePriceSupported(Security security)
        {
            if (Security.IsNullOrBad(security))
                return false;
            return !security.Market.IsOneOf(Markets.JalsavanIndex, Markets.UsaIndex, Markets.NewThreeBoardIndex, Markets.JalsavanTreeIndustry, Markets.UZZI);
        }

        /// <summary>
        /// The extended reply data is checked first. Otherwise the first data item with a valid
        /// display reference price wins. If none is found, the result is NaN.
        /// </summary>
        internal static double ResolvePreClose(Security? security, ITrendReplyData? reply)
        {
            if (reply?.data_ex != null)
            {
                double displayReferencePrice = RiseFallReferenceResolver.GetDisplayReferencePrice(security, reply.data_ex);
                if (TrendChartWidget.IsValidTrendReferencePrice(displayReferencePrice))
                    return displayReferencePrice;
            }
            if (reply?.data != null)
            {
                foreach (TrendReplyDataItem trendReplyDataItem in reply.data)
                {
                    double displayReferencePrice = RiseFallReferenceResolver.GetDisplayReferencePrice(security, trendReplyDataItem.field_values);
                    if (TrendChartWidget.IsValidTrendReferencePrice(displayReferencePrice))
                        return displayReferencePrice;
                }
            }
            return double.NaN;
        }

        /// <summary>
        /// Reads prev_close only from the extended reply data. The per-item data is not consulted,
        /// unlike ResolvePreClose.
        /// </summary>
        internal static double ResolvePreviousCloseLinePrice(ITrendReplyData? reply)
        {
            if (reply?.data_ex != null)
            {
                double @double = TrendChartWidget.GetDouble(reply.data_ex, QuoteFields.prev_close);
                if (TrendChartWidget.IsValidTrendReferencePrice(@double))
                    return @double;
            }
            return double.NaN;
        }

        /// <summary>
        /// A field that is missing or flagged bad comes back as NaN. Callers test with IsNaN or
        /// IsUsableNumber rather than catching errors.
        /// </summary>
        internal static double GetDouble(IReadOnlyDictionary<GalvaRia.Model.QuoteField, GalvaRia.Model.FieldValue> fieldValues, GalvaRia.Model.QuoteField field)
        {
            GalvaRia.Model.FieldValue fieldValue;
            return TrendChartWidget.TryGetFieldValue(fieldValues, field, out fieldValue) && !fieldValue.IsBad ? fieldValue.ValueAsDouble() : double.NaN;
        }

        internal static bool TryGetFieldValue(IReadOnlyDictionary<GalvaRia.Model.QuoteField, GalvaRia.Model.FieldValue> fieldValues, GalvaRia.Model.QuoteField targetField, out GalvaRia.Model.FieldValue value)
        {
            if (fieldValues != null)
            {
                // The direct lookup depends on QuoteField equality. The scan below matches on
                // FieldID alone, so a key that differs in other properties but has the same ID is
                // still found.
                if (fieldValues.TryGetValue(targetField, out value))
                    return true;
                foreach (KeyValuePair<GalvaRia.Model.QuoteField, GalvaRia.Model.FieldValue> fieldValue in fieldValues)
                {
                    if (fieldValue.Key.FieldID == targetField.FieldID)
                    {
                        value = fieldValue.Value;
                        return true;
                    }
                }
            }
            // On a miss, a default FieldValue is returned along with false.
            value = new GalvaRia.Model.FieldValue();
            return false;
        }

        internal static async Task EnsureTimeAxisReadyAsync(IQuoteDataCore quoteCore, Security security, CancellationToken token)
        {
            // Only forwards to the shared preparation service, so chart code can await time-axis
            // readiness through this class.
            await ChartTimeAxisPreparationService.EnsureTimeAxisReadyAsync(quoteCore, security, token);
        }

        internal static HashSet<GalvaRia.Model.QuoteField> BuildRealtimeRequestFields(Security security)
        {
            // The eight base fields are asked for in every market. Market checks below add more,
            // and the set drops any field added twice, such as pre_settlement for a market that
            // passes two checks.
            HashSet<GalvaRia.Model.QuoteField> quoteFieldSet = new HashSet<GalvaRia.Model.QuoteField>()
      {
        QuoteFields.security_name,
        QuoteFields.high,
        QuoteFields.low,
        QuoteFields.latest,
        QuoteFields.transaction_volume,
        QuoteFields.prev_close,
        QuoteFields.upperlim,
        QuoteFields.lowerlim
      };
            if (security.Market.IsFutureOrSpot() || security.Market.IsOption() || security.Market.IsDiyArbitrageMarket())
            {
                quoteFieldSet.Add(QuoteFields.pre_settlement);
                quoteFieldSet.Add(QuoteFields.open);
            }
            if (security.Market.IsOneOfForeign())
                quoteFieldSet.Add(QuoteFields.transaction_count);
            if (security.Market.IsArbitrageMarket() || security.Market.IsDiyArbitrageMarket() || security.Market.IsOption())
                quoteFieldSet.Add(QuoteFields.original_code);
            return quoteFieldSet;
        }

        /// <summary>
        /// Builds the field set for a trend history request: price, volume and amount, plus
        /// market-specific fields and any fields that the formulas need.
        /// </summary>
        internal static HashSet<GalvaRia.Model.QuoteField> BuildTrendRequestFields(Security security, IEnumerable<long>? formulaFieldIds = null)
        {
            HashSet<GalvaRia.Model.QuoteField> quoteFieldSet = new HashSet<GalvaRia.Model.QuoteField>()
      {
        QuoteFields.latest,
        QuoteFields.transaction_volume,
        QuoteFields.transaction_amount
      };
            // Shanghai and Shenzhen indexes receive lead_index and rise_trend. Otherwise, markets
            // that use the legacy average ask for index_futures_average instead, so a market never
            // gets both.
            if (security.Market.IsOneOf(Markets.ShanghaiIndex, Markets.ShenzhenIndex))
            {
                quoteFieldSet.Add(QuoteFields.lead_index);
                quoteFieldSet.Add(QuoteFields.rise_trend);
            }
            else if (ShouldRequestLegacyIndexAverage(security))
                quoteFieldSet.Add(QuoteFields.index_futures_average);
            if (security.Market.IsFutureOrSpot() || security.Market.IsOption() || security.Market.IsDiyArbitrageMarket())
                quoteFieldSet.Add(QuoteFields.position);
            if (SecurityHelper.IsTreasuryFuture(security))
                quoteFieldSet.Add(QuoteFields.QZXCJL);
            if (MarketTypeExtension.IsSpot(security.Market))
            {
                quoteFieldSet.Add(QuoteFields.bid_count);
                quoteFieldSet.Add(QuoteFields.ask_count);
            }
            if (security.Market.IsOneOfForeign())
                quoteFieldSet.Add(QuoteFields.transaction_count);
            // Formula fields are merged last. A field already in the set from above is not
            // duplicated.
            foreach (GalvaRia.Model.QuoteField trendFormulaQuoteField in TrendChartWidget.ResolveTrendFormulaQuoteFields(formulaFieldIds))
                quoteFieldSet.Add(trendFormulaQuoteField);
            return quoteFieldSet;
        }

        /// <summary>
        /// Maps formula field IDs to quote fields, drops IDs that cannot be mapped, and removes
        /// repeats by FieldID while keeping first-seen order. A null input gives an empty list.
        /// </summary>
        internal static List<GalvaRia.Model.QuoteField> ResolveTrendFormulaQuoteFields(IEnumerable<long>? formulaFieldIds)
        {
            if (formulaFieldIds == null)
                return new List<GalvaRia.Model.QuoteField>();
            List<GalvaRia.Model.QuoteField> quoteFieldList = new List<GalvaRia.Model.QuoteField>();
            HashSet<uint> uintSet = new HashSet<uint>();
            foreach (long formulaFieldId in formulaFieldIds)
            {
                GalvaRia.Model.QuoteField quoteField;
                if (TrendChartWidget.TryMapTrendFormulaFieldToQuoteField(formulaFieldId, out quoteField) && uintSet.Add(quoteField.FieldID))
                    quoteFieldList.Add(quoteField);
            }
            return quoteFieldList;
        }

        /// <summary>
        /// Returns true when a formula needs a field that no current item carries, or that the
        /// active subscription (if one is given) does not include. Either case means the feed must
        /// be restarted to supply it. Empty inputs or a bad security give false.
        /// </summary>
        internal static bool ShouldRestartTrendFeedForFormulaFields(
            IReadOnlyCollection<long> requiredInputFieldIds,
            IReadOnlyList<TrendItem> currentItems,
            IReadOnlyCollection<GalvaRia.Model.QuoteField>? trendSubscriptionFields,
            Security security)
        {
            if (security == null || Security.IsNullOrBad(security) || requiredInputFieldIds.Count == 0 || currentItems.Count == 0)
                return false;
            List<GalvaRia.Model.QuoteField> trendFormulaQuoteFields = TrendChartWidget.ResolveTrendFormulaQuoteFields(requiredInputFieldIds);
            if (trendFormulaQuoteFields.Count == 0)
                return false;
            foreach (GalvaRia.Model.QuoteField quoteField in trendFormulaQuoteFields)
            {
                GalvaRia.Model.QuoteField currentField = quoteField;
                if (!currentItems.Any(item =>
                {
                    if (item.RawFieldValues == null)
                        return false;

                    // Raw values are keyed by the numeric FieldID, not by the QuoteField object.
                    return item.RawFieldValues.ContainsKey(currentField.FieldID);
                }) || trendSubscriptionFields != null && !trendSubscriptionFields.Contains(quoteField))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Push subscriptions need everything the request has, plus the point time and per-point
        /// high and low. USA markets also get deal_average.
        /// </summary>
        private static HashSet<GalvaRia.Model.QuoteField> BuildTrendPushFields(Security security, IEnumerable<long>? formulaFieldIds = null)
        {
            HashSet<GalvaRia.Model.QuoteField> quoteFieldSet = TrendChartWidget.BuildTrendRequestFields(security, formulaFieldIds);
            quoteFieldSet.Add(QuoteFields.date_time);
            quoteFieldSet.Add(QuoteFields.high);
            quoteFieldSet.Add(QuoteFields.low);
            if (security.Market.IsOneOfUsa())
                quoteFieldSet.Add(QuoteFields.deal_average);
            return quoteFieldSet;
        }

        /// <summary>
        /// Maps a formula field ID to a quote field. Listed IDs map to known fields, and any other
        /// ID is used directly as a quote field ID. IDs 1 and 12289 map to 0 and are then rejected.
        /// </summary>
        private static bool TryMapTrendFormulaFieldToQuoteField(long formulaFieldId, out GalvaRia.Model.QuoteField quoteField)
        {
            quoteField = QuoteFields.latest;

            long quoteFieldId;
            switch (formulaFieldId)
            {
                case 1:
                case 12289:
                    quoteFieldId = 0L;
                    break;
                case 20486:
                    quoteFieldId = QuoteFields.prev_close.FieldID;
                    break;
                case 20487:
                    quoteFieldId = QuoteFields.open.FieldID;
                    break;
                case 20488:
                    quoteFieldId = QuoteFields.high.FieldID;
                    break;
                case 20489:
                    quoteFieldId = QuoteFields.low.FieldID;
                    break;
                case 20490:
                    quoteFieldId = QuoteFields.latest.FieldID;
                    break;
                case 20491:
                    quoteFieldId = QuoteFields.close.FieldID;
                    break;
                case 20493:
                    quoteFieldId = QuoteFields.transaction_volume.FieldID;
                    break;
                case 20499:
                    quoteFieldId = QuoteFields.transaction_amount.FieldID;
                    break;
                case 20520:
                    quoteFieldId = QuoteFields.lead_index.FieldID;
                    break;
                default:
                    quoteFieldId = formulaFieldId;
                    break;
            }

            // Zero, negative, or too-large-for-uint IDs are refused before the cast. The out value
            // stays latest, but the method returns false.
            if (quoteFieldId <= 0 || quoteFieldId > uint.MaxValue)
                return false;

            quoteField = DataModelConstants.GetQuoteField((uint)quoteFieldId, 1);
            return true;
        }

        private static bool TryGetRealtimeFieldValues(IRealTimeReplyData? realtimeReply, Security security, out Dictionary<GalvaRia.Model.QuoteField, object>? fieldValues)
        {
            fieldValues = null;

            // Realtime data is keyed by security. A null reply or null data gives false with
            // fieldValues left null.
            return realtimeReply?.data != null && realtimeReply.data.TryGetValue(security, out fieldValues);
        }

        /// <summary>
        /// Both limits start as NaN, and only finite converted values replace them. If both end up
        /// exactly 0, both are set back to NaN, so a pair of zero limits draws no limit lines.
        /// </summary>
        internal static void ExtractLimitPrices(IReadOnlyDictionary<GalvaRia.Model.QuoteField, object>? fieldValues, out double upperLimit, out double lowerLimit)
        {
            upperLimit = double.NaN;
            lowerLimit = double.NaN;
            if (fieldValues == null)
                return;
            object upperValue;
            double upper;
            if (fieldValues.TryGetValue(QuoteFields.upperlim, out upperValue) && TrendChartWidget.TryConvertToDouble(upperValue, out upper) && double.IsFinite(upper))
                upperLimit = upper;
            object lowerValue;
            double lower;
            if (fieldValues.TryGetValue(QuoteFields.lowerlim, out lowerValue) && TrendChartWidget.TryConvertToDouble(lowerValue, out lower) && double.IsFinite(lower))
                lowerLimit = lower;
            if (upperLimit != 0.0 || lowerLimit != 0.0)
                return;
            upperLimit = double.NaN;
            lowerLimit = double.NaN;
        }

        internal static double ResolvePreviousCloseLinePrice(IReadOnlyDictionary<GalvaRia.Model.QuoteField, object>? fieldValues)
        {
            object obj;
            double result;
            // NaN is returned when the dictionary is null, the key is absent, the value does not
            // convert, or the result is not a usable number.
            return fieldValues != null && fieldValues.TryGetValue(QuoteFields.prev_close, out obj) && TrendChartWidget.TryConvertToDouble(obj, out result) && TrendChartWidget.IsValidTrendReferencePrice(result) ? result : double.NaN;
        }

        /// <summary>
        /// Accepts double, float, int, long, decimal and numeric strings. Floating values that are
        /// NaN return false, while infinities pass, so callers filter them. Strings are parsed with
        /// the current culture's number format.
        /// </summary>
        private static bool TryConvertToDouble(object value, out double result)
        {
            result = double.NaN;
            if (value == null)
                return false;

            if (value is double d)
            {
                result = d;
                return !double.IsNaN(result);
            }

            if (value is float f)
            {
                result = f;
                return !double.IsNaN(result);
            }

            if (value is int i)
            {
                result = i;
                return true;
            }

            if (value is long l)
            {
                result = l;
                return true;
            }

            if (value is decimal dec)
            {
                result = (double)dec;
                return !double.IsNaN(result);
            }

            if (value is string str && double.TryParse(str, out double parsed))
            {
                result = parsed;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns one push message into sorted trend points for the given security. Points with the
        /// same adjusted time collapse to the last one. The previous-average and previous-volume
        /// values are carried from point to point inside the call. It returns an empty list for
        /// empty data or when the push is for another code.
        /// </summary>
        internal static List<TrendItem> ConvertPushToTrendItems(
            Security security,
            ITrendPushData pushData,
            double baseLineValue = 0,
            double previousAveragePrice = double.NaN,
            double previousCumulativeVolume = double.NaN,
            DateTime previousPointTime = default(DateTime),
            IReadOnlyCollection<long>? formulaFieldIds = null,
            TrendChartWidget.TrendAveragePushState? pushAverageState = null)
        {
            List<TrendItem> trendItemList = new List<TrendItem>();
            if (pushData?.data == null || pushData.data.Count == 0 || pushData.FullCode != security)
                return trendItemList;
            // Built once per message, so every point in the batch is shifted with the same offset
            // and session.
            TrendChartWidget.TrendTimeNormalizationContext timeNormalizationContext = TrendChartWidget.CreateTrendTimeNormalizationContext(security);
            DateTime lastPointTime = previousPointTime;
            bool useLegacyIndexAverageField = ShouldUseLegacyIndexAverageField(security);
            if (useLegacyIndexAverageField)
            {
                // Without a caller-supplied state, a fresh one is made for this call only, and its
                // running totals start from empty.
                if (pushAverageState == null)
                    pushAverageState = new TrendChartWidget.TrendAveragePushState(TrendChartWidget.AllowsNonPositivePrice(security));
                if (pushAverageState.LastTime != new DateTime())
                    lastPointTime = pushAverageState.LastTime;
            }
            SortedDictionary<DateTime, TrendItem> itemsByTime = new SortedDictionary<DateTime, TrendItem>();
            // The legacy average path needs points in time order for its running state, so a batch
            // of more than one point is sorted by time first. The other path keeps arrival order
            // and relies on the sorted dictionary below.
            IEnumerable<TrendPushDataItemV2> pushItems = !useLegacyIndexAverageField || pushData.data.Count <= 1
                ? pushData.data
                : pushData.data.OrderBy(item => item.date_time);
            foreach (TrendPushDataItemV2 pushItem in pushItems)
            {
                DateTime time = TrendChartWidget.NormalizePushTime(security, pushItem.date_time, timeNormalizationContext, lastPointTime);
                double latestPrice = TrendChartWidget.GetDouble(pushItem.field_values, QuoteFields.latest);
                // On the non-legacy path, points without a price are dropped. On the legacy path,
                // TryUpdate supplies the price instead.
                if (!useLegacyIndexAverageField && (double.IsNaN(latestPrice) || latestPrice == double.MinValue))
                    continue;
                double cumulativeVolume = TrendChartWidget.GetDouble(pushItem.field_values, QuoteFields.transaction_volume);
                // Missing, sentinel or negative volume becomes 0, so a TrendItem never holds NaN
                // volume.
                if (double.IsNaN(cumulativeVolume) || cumulativeVolume == double.MinValue || cumulativeVolume < 0.0)
                    cumulativeVolume = 0.0;
                double averagePrice;
                if (useLegacyIndexAverageField)
                {
                    // TryUpdate writes the price, volume and average it settles on. When it
                    // returns false, the point is skipped.
                    if (!pushAverageState.TryUpdate(time, pushItem.field_values, baseLineValue, out latestPrice, out cumulativeVolume, out averagePrice))
                        continue;
                }
                else
                    averagePrice = TrendChartWidget.ResolveTrendPushAveragePrice(security, pushItem.field_values, cumulativeVolume, baseLineValue, previousAveragePrice, previousCumulativeVolume);
                double leadBarValue = TrendChartWidget.ResolveTrendLeadBarValue(security, pushItem.field_values);
                double position = TrendChartWidget.GetDouble(pushItem.field_values, QuoteFields.position);
                // Position and transaction count are cleaned the same way as volume: any missing,
                // sentinel or negative value becomes 0.
                if (double.IsNaN(position) || position == double.MinValue || position < 0.0)
                    position = 0.0;
                double transactionCount = TrendChartWidget.GetDouble(pushItem.field_values, QuoteFields.transaction_count);
                if (double.IsNaN(transactionCount) || transactionCount == double.MinValue || transactionCount < 0.0)
                    transactionCount = 0.0;
                double pushQzxVolume = TrendChartWidget.ResolveQzxVolume(security, pushItem.field_values);
                // Indexing by time means a later point with the same adjusted time replaces the
                // earlier one.
                itemsByTime[time] = new TrendItem(time, latestPrice, averagePrice, cumulativeVolume, cumulativeVolume, position, transactionCount, leadBarValue, pushQzxVolume, TrendChartWidget.CaptureTrendFormulaRawFields(pushItem.field_values, formulaFieldIds));
                lastPointTime = time;
                // Only usable averages are carried forward, so the lead-index fallback can reuse
                // the last good value.
                if (TrendChartWidget.IsUsableNumber(averagePrice))
                    previousAveragePrice = averagePrice;
                previousCumulativeVolume = cumulativeVolume;
            }
            // SortedDictionary enumerates in ascending time, so the returned list is in time order
            // whatever the arrival order.
            trendItemList.AddRange(itemsByTime.Values);
            return trendItemList;
        }

        /// <summary>
        /// Average for a push point on the non-legacy path. Lead-index markets need a positive
        /// baseline and otherwise reuse the previous average. Then come the legacy volume
        /// weighting, a server-sent average, and finally amount divided by a positive volume.
        /// </summary>
        private static double ResolveTrendPushAveragePrice(
            Security security,
            IReadOnlyDictionary<GalvaRia.Model.QuoteField, GalvaRia.Model.FieldValue>? fieldValues,
            double cumulativeVolume,
            double baseLineValue,
            double previousAveragePrice,
            double previousCumulativeVolume)
        {
            if (!TrendChartWidget.IsTrendAveragePriceSupported(security))
                return double.NaN;
            if (MarketTypeExtension.CanSupportLeadIndex(security.Market))
            {
                double leadIndex = TrendChartWidget.GetDouble(fieldValues, QuoteFields.lead_index);
                // For example, leadIndex -200 and baseline 50 give (−0.02 + 1) × 50 = 49. A
                // baseline of 0 falls back to the previous average.
                return TrendChartWidget.IsUsableNumber(leadIndex) && TrendChartWidget.IsUsableNumber(baseLineValue) && baseLineValue > 0.0 ? (leadIndex / 10000.0 + 1.0) * baseLineValue : (TrendChartWidget.IsUsableNumber(previousAveragePrice) ? previousAveragePrice : double.NaN);
            }
            double latestPrice = TrendChartWidget.GetDouble(fieldValues, QuoteFields.latest);
            if (TrendChartWidget.ShouldUseLegacyVolumeWeightedAverage(security))
                return TrendChartWidget.CalculatePushVolumeWeightedAverage(latestPrice, cumulativeVolume, previousAveragePrice, previousCumulativeVolume);
            double legacyServerAveragePrice = TrendChartWidget.GetLegacyServerAveragePrice(security, fieldValues);
            if (TrendChartWidget.IsUsableNumber(legacyServerAveragePrice))
                return legacyServerAveragePrice;
            double transactionAmount = TrendChartWidget.GetDouble(fieldValues, QuoteFields.transaction_amount);
            return TrendChartWidget.IsUsableNumber(transactionAmount) && cumulativeVolume > 0.0 ? transactionAmount / cumulativeVolume : double.NaN;
        }

        /// <summary>
        /// These markets ask for index_futures_average in BuildTrendRequestFields when they are not
        /// Shanghai or Shenzhen indexes.
        /// </summary>
        private static bool ShouldRequestLegacyIndexAverage(Security security)
        {
            return security.Market.IsOneofBonds() || security.Market.IsDiyArbitrageMarket() || security.Market.IsFutureOrSpot() || security.Market.IsOption();
        }

        /// <summary>
        /// China futures, bonds and options build their average from volume growth weighted by
        /// price.
        /// </summary>
        private static bool ShouldUseLegacyVolumeWeightedAverage(Security security)
        {
            return security.Market.IsChinaFutures() || security.Market.IsOneofBonds() || security.Market.IsOption();
        }

        private static bool ShouldUseLegacyIndexAverageField(Security security)
        {
            // Foreign exchange, the ShenWan index and DIY arbitrage markets use the stateful
            // push-average path in ConvertPushToTrendItems and the server-field preference in
            // CalculateTrendAveragePrice.
            return security.Market.IsForeignExchange() || security.Market == Markets.ShenWanIndex || security.Market.IsDiyArbitrageMarket();
        }
    }
}
