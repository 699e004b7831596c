/*
 * Converts drawing-tool anchors between a saved protocol form and a runtime form. In the saved
 * form each anchor holds a distance from a base point (the last completed candle or the latest
 * intraday point), plus open prices and times; in the runtime form it holds an index into the
 * current candle series or intraday timeline. MarkPending flags a loaded item and freezes each
 * anchor's protocol distance. TryHydrateForRuntime (candles) or TryHydrateTrendForRuntime
 * (intraday) later resolves indices, display times and rescaled prices, clears the flag, and
 * returns false to leave the item pending for a retry. PrepareForPersistence and
 * PrepareTrendForPersistence go the other way and skip pending items. Cross-period items step
 * whole period units on a weekday calendar and fold night-session times into their trading date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Persistence;

/// <summary>
/// 绘图工具持久化 v2 与 TDX 协议画图工具的槽位/价格转换边界。
/// </summary>
internal static class DrawingProtocolAnchorMapper
{
    /// <summary>
    /// Key in the item's ExtraAttributes holding the rights-adjustment state the item was saved
    /// under; SyncFuQuanState writes it and hydration reads it back when deciding whether prices
    /// are rescaled.
    /// </summary>
    internal const string FuQuanStateKey = "FuQuan";
    /// <summary>
    /// The mere presence of this ExtraAttributes key, whatever its value, marks an item whose
    /// anchors still hold protocol distances rather than runtime indices.
    /// </summary>
    private const string PendingProtocolAnchorsKey = "__ProtocolAnchorsPending";
    /// <summary>
    /// A period reduced to a unit type and a multiple, so saved and current periods compare equal
    /// by value and distances can be stepped in whole units.
    /// </summary>
    private readonly record struct ProtocolPeriod(GalvaRia.Model.PeriodTypes Type, int Count);

    /// <summary>分钟周期起始值。</summary>
    private const int MinutePeriodBaseId = 12288;

    /// <summary>秒周期起始值。</summary>
    private const int SecondPeriodBaseId = 12544;

    /// <summary>日周期起始值。</summary>
    private const int DayPeriodBaseId = 16384;

    /// <summary>周周期起始值。</summary>
    private const int WeekPeriodBaseId = 20480;

    /// <summary>月周期起始值。</summary>
    private const int MonthPeriodBaseId = 24576;

    /// <summary>年周期起始值。</summary>
    private const int YearPeriodBaseId = 28672;

    /// <summary>标准交易日历可能与周期桶起点相差数秒，避免误判为时间轴缺口。</summary>
    private const double TrendTimelineTimeToleranceSeconds = 59;

    /// <summary>公式系统单段协议跨度上限。</summary>
    private const int MaximumProtocolDistance = 100_000;

    /// <summary>
    /// 国内期货夜盘归属交易日的兜底边界。
    /// 只在交易日历/时段缓存尚未命中时使用。
    /// </summary>
    private static readonly TimeSpan DomesticNightSessionFallbackStart = new(20, 0, 0);
    /// <summary>
    /// Anchor ExtraProperty keys for graffiti anchors without a real time: a flag that stable
    /// projection applies, plus an optional round-trip base time and a distance in candles from it.
    /// </summary>
    private const string GraffitiStableProjectionKey = "__GraffitiStableProjection";
    private const string GraffitiProjectionBaseTimeKey = "__GraffitiProjectionBaseTime";
    private const string GraffitiProjectionDistanceKey = "__GraffitiProjectionDistance";

    /// <summary>
    /// Copies Distance into ProtocolDistance only where none is set yet, so hydration can overwrite
    /// Distance without losing the saved offset that GetProtocolDistance reads back.
    /// </summary>
    internal static void MarkPending(DrawingItem item)
    {
        item.ExtraAttributes[PendingProtocolAnchorsKey] = "1";
        foreach (var anchor in item.KeyPoints)
        {
            anchor.ProtocolDistance ??= anchor.Distance;
        }
    }

    internal static bool IsPending(DrawingItem item)
    {
        return item.ExtraAttributes.ContainsKey(PendingProtocolAnchorsKey);
    }

    /// <summary>
    /// After this GetProtocolDistance falls back to the runtime Distance, so it must run only once
    /// indices are final.
    /// </summary>
    internal static void ClearPending(DrawingItem item)
    {
        item.ExtraAttributes.Remove(PendingProtocolAnchorsKey);
        foreach (var anchor in item.KeyPoints) anchor.ProtocolDistance = null;
    }

    /// <summary>
    /// Points each anchor's Distance at the candle that now holds its display time, after the
    /// candle series has grown or shifted. Pending items wait for TryHydrateForRuntime; anchors
    /// without a time (graffiti, horizontal) and times no candle holds keep their Distance.
    /// </summary>
    internal static void RebaseRuntimeAnchors(DrawingItem item, ICandleDataProvider candleProvider)
    {
        var candles = candleProvider.Candles;
        // Pending anchors still hold protocol distances, and rebasing them now would overwrite the
        // offsets hydration needs.
        if (IsPending(item) || candles == null || candles.Count == 0)
        {
            return;
        }

        foreach (var anchor in item.KeyPoints)
        {
            // Display time is preferred over real time, and only an exact candle time match moves
            // the anchor; a time falling between candles keeps the old index.
            var time = anchor.CurrentDisplayTime != DateTime.MinValue ? anchor.CurrentDisplayTime : anchor.RealTime;
            if (time != DateTime.MinValue && TryFindCandleIndex(candles, time, out var index))
            {
                anchor.Distance = index;
            }
        }
    }

    /// <summary>K 线数据就绪后，将协议锚点转换为当前序列的索引、时间和价格。</summary>
    internal static bool TryHydrateForRuntime(DrawingItem item, ICandleDataProvider candleProvider, RightStatus currentRightStatus)
    {
        // An already hydrated item needs no work; true tells the caller it is usable.
        if (!IsPending(item)) return true;
        var candles = candleProvider.Candles;
        // With no candles nothing can be resolved; false leaves the item pending so the caller can
        // retry when data arrives.
        if (candles.Count == 0) return false;

        // Fallback base when the saved base time cannot be found: the last completed candle,
        // matching the index PrepareForPersistence saves. With 50 candles that is 48; with one
        // candle it is 0.
        var previousClosedCandleIndex = Math.Max(0, candles.Count - 2);
        var indexResolved = false;
        var baseIndex = -1;
        var baseTime = item.BasePoint?.RealTime ?? DateTime.MinValue;
        if (baseTime != DateTime.MinValue)
        {
            // Cross-period bases match the candle containing the time, since bar times differ
            // between periods; same-period bases need an exact time match.
            indexResolved = item.IsCrossPeriod
                ? TryFindContainedCandleIndex(candles, baseTime, out baseIndex)
                : TryFindCandleIndex(candles, baseTime, out baseIndex);
        }

        // A cross-period base landing on the newest candle, including a later time clamped onto
        // it, moves one back to line up with the completed-candle base PrepareForPersistence
        // saves.
        if (item.IsCrossPeriod && baseIndex == candles.Count - 1 && candles.Count > 1)
        {
            baseIndex--;
        }

        var relativeBaseIndex = indexResolved ? baseIndex : previousClosedCandleIndex;
        var resolvedIndices = new int[item.KeyPoints.Count];
        for (var i = 0; i < item.KeyPoints.Count; i++)
        {
            var anchor = item.KeyPoints[i];
            // Graffiti anchors without a real time record their projection basis while
            // GetProtocolDistance still returns the saved offset; cross-period items and an
            // unresolved base pass MinValue, so no base time is stored.
            if (item.ToolType == DrawingToolType.Graffiti && anchor.RealTime == DateTime.MinValue)
            {
                CaptureGraffitiProjectionBasis(anchor, item.IsCrossPeriod || !indexResolved ? DateTime.MinValue : baseTime, GetProtocolDistance(anchor));
            }

            // An anchor with its own real time is placed by that time first; the cross-period
            // lookup folds night-session times and matches the containing candle.
            if (anchor.RealTime != DateTime.MinValue
                && TryFindRuntimeCandleIndex(item.IsCrossPeriod,
                       candleProvider.CurrentPeriod,
                       candleProvider.CurrentSecurity,
                       candles,
                       anchor.RealTime,
                       out var timeIndex))
            {
                resolvedIndices[i] = timeIndex;
                continue;
            }

            // Distance-only anchors need a resolved base; otherwise the whole item fails and stays
            // pending.
            if (!indexResolved) return false;
            // Cross-period anchors are projected through the saved period; if that fails they fall
            // through to the plain base-plus-distance sum below.
            if (item.IsCrossPeriod
                && TryResolveCrossPeriodAnchorIndex(item,
                       candleProvider.CurrentPeriod,
                       candleProvider.CurrentSecurity,
                       candles,
                       baseTime,
                       baseIndex,
                       GetProtocolDistance(anchor),
                       out var projectedTimeIndex,
                       out var projectedDisplayTime))
            {
                resolvedIndices[i] = projectedTimeIndex;
                anchor.CurrentDisplayTime = projectedDisplayTime;
                continue;
            }
            try
            {
                // Plain offset from the base: base 48 with protocol distance -3 gives 45. The
                // index may lie outside the series; checked arithmetic turns int overflow into a
                // failed hydration.
                resolvedIndices[i] = checked(baseIndex + GetProtocolDistance(anchor));
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        // Empty when the item was saved without a rights-adjustment state.
        var savedFuQuanState = item.ExtraAttributes.TryGetValue(FuQuanStateKey, out var state) ? state : string.Empty;
        var priceScale = 1d;

        // For same-period items with a resolved base, the base point's saved open gives the
        // initial scale: saved open 10 and current open 12.5 give 1.25. All other items start at
        // 1.
        if (!item.IsCrossPeriod && indexResolved)
        {
            var resolvedBasePoint = item.BasePoint;
            if (resolvedBasePoint != null)
            {
                var savedOpenPrice = resolvedBasePoint.OpenPrice;
                if (IsUsableOpenPrice(savedOpenPrice))
                {
                    priceScale = ResolvePriceScale(item,
                        candleProvider.CurrentSecurity,
                        currentRightStatus,
                        savedFuQuanState,
                        savedOpenPrice,
                        candles[relativeBaseIndex].Open);
                }
            }
        }

        for (var i = 0; i < item.KeyPoints.Count; i++)
        {
            var anchor = item.KeyPoints[i];
            var index = resolvedIndices[i];
            // Indices outside the series give no candle; such anchors keep their saved open price
            // and display time but still take the current scale.
            var candle = GetCandle(candles, index);
            if (candle != null)
            {
                var savedOpenPrice = anchor.OpenPrice;
                // Each anchor with a usable saved open resets the scale from its own candle, and
                // that value carries over to later anchors that lack one.
                if (IsUsableOpenPrice(savedOpenPrice))
                {
                    priceScale = ResolvePriceScale(item,
                        candleProvider.CurrentSecurity,
                        currentRightStatus,
                        savedFuQuanState,
                        savedOpenPrice,
                        candle.Open);
                }
                anchor.OpenPrice = candle.Open;
                anchor.CurrentDisplayTime = candle.Time;
            }

            if (double.IsFinite(anchor.Price))
            {
                // Non-finite prices stay as they are; a scale of 0.5 turns a saved price of 12
                // into 6.
                anchor.Price *= priceScale;
            }
            // Distance now holds the runtime index, even when it lies outside the series.
            anchor.Distance = index;
        }

        // The base point is rebuilt on the runtime base candle, keeping its ExtraProperty entries,
        // so later saving and rebasing measure from a real candle.
        var existingBasePoint = item.BasePoint;
        var runtimeBasePoint = candles[relativeBaseIndex];
        var runtimeBase = new DrawingAnchor(relativeBaseIndex, runtimeBasePoint.Time, -1, runtimeBasePoint.Open);
        if (existingBasePoint != null)
        {
            foreach (var (key, value) in existingBasePoint.ExtraProperty)
            {
                runtimeBase.ExtraProperty[key] = value;
            }
        }

        item.BasePoint = runtimeBase;
        // Clearing comes last because it drops ProtocolDistance, which every step above still
        // reads.
        ClearPending(item);
        return true;
    }

    /// <summary>解析趋势线协议锚点，由协议时间轴反推当前时间轴索引。</summary>
    internal static bool TryHydrateTrendForRuntime(DrawingItem item, IChartViewContext viewContext)
    {
        if (!IsPending(item)) return true;
        // -1 marks an anchor not yet placed; TryResolveTrendRelativeIndices fills only those
        // entries.
        var resolvedIndices = new int[item.KeyPoints.Count];
        Array.Fill(resolvedIndices, -1);
        var basePoint = item.BasePoint;
        var baseIndex = -1;
        // A base point whose time is on the intraday timeline fixes baseIndex; otherwise the base
        // is derived from the first anchor that resolves by its own time.
        var hasProtocolBase = basePoint != null && TryResolveTrendTimelineIndex(viewContext, basePoint.RealTime, out baseIndex);
        if (!TryResolveTrendRuntimeIndices(item, viewContext, resolvedIndices, ref hasProtocolBase, ref baseIndex))
            return false;

        var resolvedTimes = new DateTime[item.KeyPoints.Count];
        // Anchors without a real time must get a timeline time for their index, and any failure
        // returns false before anything is written. Anchors with a real time keep MinValue here,
        // so their display time is left alone.
        for (var i = 0; i < item.KeyPoints.Count; i++)
        {
            if (item.KeyPoints[i].RealTime == DateTime.MinValue
                && !TryResolveTrendTimelineTime(viewContext, resolvedIndices[i], out resolvedTimes[i]))
            {
                return false;
            }
        }

        // Nothing is written until every index and time has resolved, so a failed hydration leaves
        // the item untouched and pending.
        for (var i = 0; i < item.KeyPoints.Count; i++)
        {
            var anchor = item.KeyPoints[i];
            anchor.Distance = resolvedIndices[i];
            if (resolvedTimes[i] != DateTime.MinValue) anchor.CurrentDisplayTime = resolvedTimes[i];
        }

        if (basePoint != null)
        {
            basePoint.Distance = baseIndex;
        }
        else
        {
            // Without a saved base point a new one is created at baseIndex, timed from the
            // protocol timeline when possible, otherwise by sending the index through the view's X
            // coordinate.
            var storedBaseTime = TryResolveTrendTimelineTime(viewContext, baseIndex, out var resolvedBaseTime)
                ? resolvedBaseTime
                : viewContext.XToTime(viewContext.IndexToX(baseIndex));
            item.BasePoint = new DrawingAnchor(baseIndex, storedBaseTime, -1, double.NaN);
        }

        ClearPending(item);
        return true;
    }

    /// <summary>
    /// Fills resolvedIndices for the intraday chart. A known base on a same-period item places
    /// every anchor at base plus protocol distance and ignores anchor times. Otherwise anchors are
    /// first placed by their own times, and the first one fixes a missing base: time index 120 with
    /// protocol distance 20 gives base 100. The rest are then placed relative to that base; with no
    /// base at all the result is false.
    /// </summary>
    private static bool TryResolveTrendRuntimeIndices(DrawingItem item,
                                                       IChartViewContext viewContext,
                                                       int[] resolvedIndices,
                                                       ref bool hasProtocolBase,
                                                       ref int baseIndex)
    {
        if (hasProtocolBase && !item.IsCrossPeriod)
            return TryResolveTrendRelativeIndices(item, resolvedIndices, baseIndex);
        for (var i = 0; i < item.KeyPoints.Count; i++)
        {
            var anchor = item.KeyPoints[i];
            if (TryResolveTrendTimelineIndex(viewContext, anchor.RealTime, out var timeIndex))
            {
                resolvedIndices[i] = timeIndex;
                if (!hasProtocolBase)
                {
                    try
                    {
                        baseIndex = checked(timeIndex - GetProtocolDistance(anchor));
                        // A negative derived base is not accepted, so a later anchor may still
                        // supply one.
                        hasProtocolBase = baseIndex >= 0;
                    }
                    catch (OverflowException)
                    {
                        return false;
                    }
                }
            }
        }

        return hasProtocolBase && TryResolveTrendRelativeIndices(item, resolvedIndices, baseIndex);
    }

    /// <summary>
    /// Places each still-unplaced anchor at base plus protocol distance. A distance beyond ±100000,
    /// int overflow or a negative index rejects the whole item.
    /// </summary>
    private static bool TryResolveTrendRelativeIndices(DrawingItem item,
                                                       int[] resolvedIndices,
                                                       int baseIndex)
    {
        for (var i = 0; i < item.KeyPoints.Count; i++)
        {
            if (resolvedIndices[i] >= 0) continue;
            var protocolDistance = GetProtocolDistance(item.KeyPoints[i]);
            if (Math.Abs((long)protocolDistance) > MaximumProtocolDistance) return false;
            try
            {
                resolvedIndices[i] = checked(baseIndex + protocolDistance);
            }
            catch (OverflowException)
            {
                return false;
            }
            if (resolvedIndices[i] < 0) return false;
        }
        return true;
    }

    /// <summary>
    /// Maps a time onto the intraday timeline. A protocol timeline context answers directly.
    /// Otherwise the time goes to X and back, and the round trip must land within 59 seconds of the
    /// original, or the time counts as off the timeline.
    /// </summary>
    private static bool TryResolveTrendTimelineIndex(IChartViewContext viewContext,
                                                     DateTime protocolTime,
                                                     out int timelineIndex)
    {
        timelineIndex = -1;
        if (protocolTime == DateTime.MinValue) return false;
        if (viewContext is ITrendProtocolTimelineContext timelineContext)
            return timelineContext.TryGetProtocolTimelineIndex(protocolTime, out timelineIndex) && timelineIndex >= 0;

        var timelineX = viewContext.TimeToX(protocolTime);
        if (!double.IsFinite(timelineX)) return false;
        var resolvedTime = viewContext.XToTime(timelineX);
        if (resolvedTime == DateTime.MinValue || Math.Abs((resolvedTime - protocolTime).TotalSeconds) > TrendTimelineTimeToleranceSeconds)
            return false;
        timelineIndex = viewContext.XToIndex(timelineX);
        return timelineIndex >= 0;
    }

    /// <summary>
    /// Only a protocol timeline context can turn an index back into a time; any other context
    /// yields false with MinValue.
    /// </summary>
    private static bool TryResolveTrendTimelineTime(IChartViewContext viewContext, int timelineIndex, out DateTime timelineTime)
    {
        if (viewContext is ITrendProtocolTimelineContext timelineContext
            && timelineContext.TryGetProtocolTimelineTime(timelineIndex, out timelineTime))
            return true;

        timelineTime = DateTime.MinValue;
        return false;
    }

    /// <summary>趋势线保存前按协议时间轴回填锚点 Distance 和时间，并以最新分时点作为基点。</summary>
    internal static void PrepareTrendForPersistence(DrawingItem item, ITrendDataProvider trendProvider, IChartViewContext viewContext)
    {
        // Pending items keep their saved protocol form, and without a protocol timeline there is
        // no index space to save into.
        if (IsPending(item) || viewContext is not ITrendProtocolTimelineContext timelineContext) return;

        // Multi-day views save against the combined days. The latest point with a time becomes the
        // new base, and if it is not on the protocol timeline the item is left unchanged.
        var trend = trendProvider.MultipleTrendDays.Count > 0 ? trendProvider.GetCombinedMultiDayItems() : trendProvider.TrendItems;
        var latestProjectedTime = DateTime.MinValue;
        for (var index = trend.Count - 1; index >= 0; index--)
        {
            if (trend[index].Time == DateTime.MinValue) continue;
            latestProjectedTime = trend[index].Time;
            break;
        }
        if (latestProjectedTime == DateTime.MinValue || !timelineContext.TryGetProtocolTimelineIndex(latestProjectedTime, out var latestProjectedIndex))
            return;

        var currentBaseIndex = item.BasePoint?.Distance ?? latestProjectedIndex;
        var savedDistances = new int[item.KeyPoints.Count];
        for (var i = 0; i < item.KeyPoints.Count; i++)
        {
            var anchor = item.KeyPoints[i];
            // Real time wins; an estimated display time is recomputed from the anchor's current X
            // position, otherwise the stored display time is used.
            var anchorTime = anchor.RealTime != DateTime.MinValue
                ? anchor.RealTime
                : anchor.IsDisplayTimeEstimated ? viewContext.XToTime(viewContext.IndexToX(anchor.Distance)) : anchor.CurrentDisplayTime;
            // A time on the protocol timeline saves its timeline index directly.
            if (anchorTime != DateTime.MinValue && timelineContext.TryGetProtocolTimelineIndex(anchorTime, out var savedDistance))
            {
                savedDistances[i] = savedDistance;
                continue;
            }
            // Other anchors keep their offset from the current base, moved onto the latest point:
            // latest 240, distance 50, base 30 give 260. Without a base point, or on overflow, the
            // method returns with the item unchanged, since results are written only after this
            // loop.
            if (item.BasePoint == null) return;
            try
            {
                savedDistances[i] = checked(latestProjectedIndex + anchor.Distance - currentBaseIndex);
            }
            catch (OverflowException)
            {
                return;
            }
        }

        for (var i = 0; i < item.KeyPoints.Count; i++)
        {
            item.KeyPoints[i].Distance = savedDistances[i];
            // Intraday saves record no open price, so zero is written.
            item.KeyPoints[i].OpenPrice = 0;
            // Anchors chosen by ShouldBackfillAnchorTime also gain a real time read from the
            // protocol timeline.
            if (ShouldBackfillAnchorTime(item, item.KeyPoints[i])
                && timelineContext.TryGetProtocolTimelineTime(savedDistances[i], out var protocolTime))
            {
                item.KeyPoints[i].RealTime = protocolTime;
                item.KeyPoints[i].CurrentDisplayTime = protocolTime;
            }
        }
        var existingBasePoint = item.BasePoint;
        // The new base is the latest intraday point, carrying over the old base point's
        // ExtraProperty entries.
        var protocolBase = new DrawingAnchor(latestProjectedIndex, latestProjectedTime, -1, 0);
        if (existingBasePoint != null)
        {
            foreach (var (key, value) in existingBasePoint.ExtraProperty)
            {
                protocolBase.ExtraProperty[key] = value;
            }
        }
        item.BasePoint = protocolBase;
    }

    /// <summary>
    /// 持久化前回填协议 Distance、价格和时间。
    /// </summary>
    internal static void PrepareForPersistence(DrawingItem item,
                                               ICandleDataProvider candleProvider,
                                               RightStatus currentRightStatus)
    {
        // Pending items still hold their saved protocol form, and an empty series leaves the item
        // as it is.
        if (IsPending(item)) return;
        var candles = candleProvider.Candles;
        if (candles.Count == 0) return;

        // 保存基点必须取最后一根完成 K。分钟周期里真实最后 K 是活动未完成 K，
        // 这里固定落在倒数第二根 K，保证与恢复时对齐。
        var completedIndex = Math.Max(0, candles.Count - 2);

        foreach (var anchor in item.KeyPoints)
        {
            var index = -1;
            // Cross-period anchors with a real, not estimated, display time are located by it.
            // Times beyond the series ends are projected by counting current-period units from the
            // completed candle; if that fails, the real-time path below is tried.
            if (item.IsCrossPeriod
                && !anchor.IsDisplayTimeEstimated
                && anchor.CurrentDisplayTime != DateTime.MinValue
                && TryResolveDisplayTimeIndex(candleProvider.CurrentPeriod,
                       candles,
                       completedIndex,
                       anchor.CurrentDisplayTime,
                       out index))
            {
                anchor.Distance = index;
            }
            else
            {
                var anchorTime = anchor.RealTime;
                if (anchorTime == DateTime.MinValue && item.ToolType == DrawingToolType.Graffiti)
                {
                    // 铅笔工具没有真实时间时，按当前显示时间定位。
                    anchorTime = anchor.CurrentDisplayTime;
                }
                // Only an exact candle time match moves the anchor; anchors with no match and no
                // graffiti basis keep their Distance.
                if (anchorTime != DateTime.MinValue && TryFindCandleIndex(candles, anchorTime, out index))
                {
                    anchor.Distance = index;
                }
                else if (item.ToolType == DrawingToolType.Graffiti
                    && TryGetGraffitiProjectionBasis(anchor, out var baseTime, out var baseDistance)
                    && TryFindCandleIndex(candles, baseTime, out var baseIndex))
                {
                    // A graffiti anchor with no matching time falls back to its captured basis:
                    // the base candle's current index plus the stored distance.
                    try
                    {
                        anchor.Distance = checked(baseIndex + baseDistance);
                    }
                    catch (OverflowException)
                    {
                        // On overflow the anchor keeps its Distance and skips the open price and
                        // time backfill below.
                        continue;
                    }
                }
            }

            // An anchor on a candle saves that candle's open, which hydration later compares
            // against to rescale prices. Estimated anchors off the series save NaN, so no scale is
            // taken from them.
            var candle = GetCandle(candles, anchor.Distance);
            if (candle != null)
            {
                anchor.OpenPrice = candle.Open;
                if (ShouldBackfillAnchorTime(item, anchor))
                {
                    anchor.RealTime = candle.Time;
                    anchor.CurrentDisplayTime = candle.Time;
                }
            }
            else if (anchor.IsDisplayTimeEstimated)
            {
                anchor.OpenPrice = double.NaN;
            }
        }

        // The saved base is the last completed candle, keeping the old base point's ExtraProperty
        // entries.
        var existingBasePoint = item.BasePoint;
        var baseCandle = candles[completedIndex];
        var protocolBase = new DrawingAnchor(completedIndex, baseCandle.Time, -1, baseCandle.Open);
        if (existingBasePoint != null)
        {
            foreach (var (key, value) in existingBasePoint.ExtraProperty)
            {
                protocolBase.ExtraProperty[key] = value;
            }
        }
        item.BasePoint = protocolBase;
        // Graffiti anchors without a real time re-record their basis against the saved base:
        // distance 52 against completed index 48 stores 4. Cross-period items store only the flag,
        // so TryProjectGraffitiAnchorX can place them only by display time.
        if (item.ToolType == DrawingToolType.Graffiti)
        {
            foreach (var anchor in item.KeyPoints.Where(anchor => anchor.RealTime == DateTime.MinValue))
            {
                CaptureGraffitiProjectionBasis(anchor,
                    item.IsCrossPeriod ? DateTime.MinValue : baseCandle.Time,
                    anchor.Distance - completedIndex);
            }
        }
        // Cross-period items record the period they were saved in as its numeric real id, which
        // TryResolveCrossPeriodAnchorIndex reads back.
        if (item.IsCrossPeriod)
        {
            var sourcePeriod = candleProvider.CurrentPeriod;
            if (sourcePeriod != null && !sourcePeriod.IsBad)
            {
                item.Period = sourcePeriod.GetRealId().ToString(CultureInfo.InvariantCulture);
            }
        }
        SyncFuQuanState(item, candleProvider.CurrentSecurity, currentRightStatus);
    }

    /// <summary>
    /// Real time is filled in only for anchors lacking one, never for graffiti, and only on
    /// cross-period items or the parallel-line, period-line and wave-ruler tools.
    /// </summary>
    private static bool ShouldBackfillAnchorTime(DrawingItem item, DrawingAnchor anchor)
    {
        return anchor.RealTime == DateTime.MinValue
               && item.ToolType != DrawingToolType.Graffiti
               && (item.IsCrossPeriod || item.ToolType is DrawingToolType.ParallelLine or DrawingToolType.PeriodLine or DrawingToolType.WaveRuler);
    }

    /// <summary>
    /// Gives an X position for a graffiti anchor that has no real time but carries the projection
    /// flag. A display time still inside the view is used directly. Otherwise X is the base time's
    /// X plus distance times candle width: base X 300, distance -4, width 8 gives 268. Any other
    /// anchor, a missing basis or a non-finite result gives false.
    /// </summary>
    internal static bool TryProjectGraffitiAnchorX(DrawingAnchor anchor, IChartViewContext viewContext, out double x)
    {
        x = 0;
        if (anchor.RealTime != DateTime.MinValue
            || !anchor.ExtraProperty.ContainsKey(GraffitiStableProjectionKey))
        {
            return false;
        }

        if (anchor.CurrentDisplayTime != DateTime.MinValue && viewContext.ContainsDisplayTime(anchor.CurrentDisplayTime))
        {
            // 显示时间仍在当前视图内时直接按显示时间定位。
            x = viewContext.TimeToX(anchor.CurrentDisplayTime);
            return double.IsFinite(x);
        }

        if (!TryGetGraffitiProjectionBasis(anchor, out var baseTime, out var baseDistance))
        {
            return false;
        }
        var baseX = viewContext.TimeToX(baseTime);
        x = baseX + baseDistance * viewContext.CandleUnitWidth;
        return double.IsFinite(baseX) && double.IsFinite(x);
    }

    /// <summary>
    /// Reports whether an anchor property key is one of the projection keys above or the
    /// estimated-display-time key.
    /// </summary>
    internal static bool IsRuntimeAnchorProperty(string key)
    {
        return key == GraffitiStableProjectionKey ||
               key == GraffitiProjectionBaseTimeKey ||
               key == GraffitiProjectionDistanceKey ||
               key == "__EstimatedDisplayTime";
    }

    /// <summary>
    /// Always sets the projection flag, and a MinValue base time removes any earlier basis. The
    /// time is written in round-trip "O" format and the distance as an invariant integer, so
    /// TryGetGraffitiProjectionBasis parses both back exactly.
    /// </summary>
    private static void CaptureGraffitiProjectionBasis(DrawingAnchor anchor, DateTime baseTime, int protocolDistance)
    {
        anchor.ExtraProperty[GraffitiStableProjectionKey] = "1";
        if (baseTime == DateTime.MinValue)
        {
            anchor.ExtraProperty.Remove(GraffitiProjectionBaseTimeKey);
            anchor.ExtraProperty.Remove(GraffitiProjectionDistanceKey);
            return;
        }

        anchor.ExtraProperty[GraffitiProjectionBaseTimeKey] = baseTime.ToString("O", CultureInfo.InvariantCulture);
        anchor.ExtraProperty[GraffitiProjectionDistanceKey] = protocolDistance.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Succeeds only if both keys are present, the time parses and is not MinValue, and the
    /// distance parses as an integer; on false the outputs are not meaningful.
    /// </summary>
    private static bool TryGetGraffitiProjectionBasis(DrawingAnchor anchor, out DateTime baseTime, out int protocolDistance)
    {
        baseTime = DateTime.MinValue;
        protocolDistance = 0;
        return anchor.ExtraProperty.TryGetValue(GraffitiProjectionBaseTimeKey, out var baseTimeText)
               && DateTime.TryParseExact(baseTimeText, "O", CultureInfo.InvariantCulture,
                      DateTimeStyles.RoundtripKind, out baseTime)
               && baseTime != DateTime.MinValue
               && anchor.ExtraProperty.TryGetValue(GraffitiProjectionDistanceKey, out var distanceText)
               && int.TryParse(distanceText, NumberStyles.Integer, CultureInfo.InvariantCulture, out protocolDistance);
    }

    /// <summary>
    /// 按锚点时间查找运行时 K 索引；跨周期时先把夜盘时间折叠到所属交易日，再查找包含该时间的 K。
    /// </summary>
    private static bool TryFindRuntimeCandleIndex(bool isCrossPeriod,
        Period? currentPeriod,
        Security? currentSecurity,
        IReadOnlyList<CandleItem> candles,
        DateTime time,
        out int index)
    {
        // Same-period anchors must hit a candle time exactly.
        if (!isCrossPeriod)
            return TryFindCandleIndex(candles, time, out index);

        // Times outside the series are rejected unless they share a date with the first or last
        // candle, which then clamps to that end. The series must not be empty.
        var resolvedTime = ResolveCrossPeriodOverDayDisplayTime(currentPeriod, currentSecurity, time);
        if ((resolvedTime < candles[0].Time && resolvedTime.Date != candles[0].Time.Date)
            || (resolvedTime > candles[^1].Time && resolvedTime.Date != candles[^1].Time.Date))
        {
            index = -1;
            return false;
        }

        return TryFindContainedCandleIndex(candles, resolvedTime, out index);
    }

    /// <summary>
    /// 跨周期锚点按保存周期的协议距离投射到当前周期。
    /// </summary>
    private static bool TryResolveCrossPeriodAnchorIndex(DrawingItem item,
        Period? currentPeriod,
        Security? currentSecurity,
        IReadOnlyList<CandleItem> candles,
        DateTime protocolBaseTime,
        int protocolBaseIndex,
        int protocolDistance,
        out int index,
        out DateTime currentDisplayTime)
    {
        index = -1;
        currentDisplayTime = DateTime.MinValue;
        // Projection needs a valid current period.
        if (currentPeriod == null || currentPeriod.IsBad) return false;

        // The saved period comes from Period, falling back to SourcePeriod; either may be a
        // numeric id, a code such as "M5" or a custom period string.
        if (!TryResolveProtocolPeriod(item.Period, out var savedPeriod)
            && !TryResolveProtocolPeriod(item.SourcePeriod, out savedPeriod))
        {
            return false;
        }

        // When saved and current periods reduce to the same type and multiple, the protocol
        // distance is a direct candle offset. This succeeds even when the index lies outside the
        // series, with no display time then.
        if (TryResolveProtocolPeriod(currentPeriod.GetRealId(), out var currentProtocolPeriod)
            && savedPeriod == currentProtocolPeriod)
        {
            try
            {
                index = checked(protocolBaseIndex + protocolDistance);
            }
            catch (OverflowException)
            {
                return false;
            }

            var candle = GetCandle(candles, index);
            if (candle != null)
            {
                currentDisplayTime = candle.Time;
            }
            return true;
        }

        // Otherwise the distance becomes a time in the saved period: 3 units of a 5-minute period
        // move the base time 15 minutes ahead. That time is folded to its trading date and then
        // located in, or projected beyond, the current series.
        if (!TryAddProtocolDistance(protocolBaseTime, protocolDistance, savedPeriod, out var projectedTime))
        {
            return false;
        }

        projectedTime = ResolveCrossPeriodOverDayDisplayTime(currentPeriod, currentSecurity, projectedTime);
        currentDisplayTime = projectedTime;
        if (!TryResolveDisplayTimeIndex(currentPeriod, candles, protocolBaseIndex, projectedTime, out index))
        {
            return false;
        }

        // Inside the series the display time snaps to the matched candle's own time.
        if (index >= 0 && index < candles.Count)
            currentDisplayTime = candles[index].Time;

        return true;
    }

    /// <summary>
    /// 当前显示周期为日及以上时，把夜盘时间折叠到所属交易日。
    /// </summary>
    private static DateTime ResolveCrossPeriodOverDayDisplayTime(Period? currentPeriod, Security? currentSecurity, DateTime time)
    {
        // Folding applies only to a valid day-or-longer current period, a usable security, and a
        // time with a nonzero time of day.
        if (currentPeriod is null
            || currentPeriod.IsBad
            || !currentPeriod.IsOverDay
            || time == DateTime.MinValue
            || time.TimeOfDay == TimeSpan.Zero
            || currentSecurity is null
            || Security.IsNullOrBad(currentSecurity))
        {
            return time;
        }

        // The trading-calendar cache takes precedence, and its result is truncated to the date.
        if (TryResolveCachedTradeDate(currentSecurity, time, out var cachedTradeDate))
        {
            return cachedTradeDate.Date;
        }

        // Only domestic futures get night-session handling; other markets keep the time.
        if (!MarketTypeExtension.IsOnlyChinaFutures(currentSecurity.Market))
        {
            return time;
        }

        var tradeTimeSpans = SecurityTradeTimeManager.GetCurrentSecurityTradeTime(currentSecurity, 0);
        if (tradeTimeSpans.Count > 0)
        {
            return ResolveDomesticFutureTradeDateFromSession(time, tradeTimeSpans);
        }

        // Without session data, times from 20:00 count as the next day: 21:30 on a Monday becomes
        // Tuesday 00:00. Earlier times keep their full value.
        return time.TimeOfDay >= DomesticNightSessionFallbackStart ? time.Date.AddDays(1) : time;
    }

    /// <summary>
    /// 从 TradeDayAndTimeManager 取交易日；取不到或与自然日相同时返回 false。
    /// </summary>
    private static bool TryResolveCachedTradeDate(Security security, DateTime time, out DateTime tradeDate)
    {
        // Defaults to the natural date, returned with false when the cache gives MinValue or the
        // same date, so callers fall through to session rules.
        tradeDate = time.Date;
        try
        {
            var cachedTradeDate = GalvaRia.Business.TradeDayAndTimeManager.TradeDayAndTimeManager.GetInstance().GetTradeDate(security, time, Periods.one_min);
            if (cachedTradeDate == DateTime.MinValue || cachedTradeDate.Date == time.Date)
                return false;

            tradeDate = cachedTradeDate.Date;
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            // 交易日数据尚未加载时可能越界，交由交易时段兜底。
            return false;
        }
    }

    /// <summary>
    /// Treats the first span's start as the night-session start and the last span's stop as the
    /// end. Only when they fall on different dates does a time at or after the start time of day
    /// move to the next date. With spans from 21:00 to 15:00 the next day, 22:10 becomes the next
    /// date at midnight, while 01:00 and 10:00 come back unchanged.
    /// </summary>
    internal static DateTime ResolveDomesticFutureTradeDateFromSession(DateTime time,
        IReadOnlyList<TradeDateSpan> tradeTimeSpans)
    {
        if (time == DateTime.MinValue || tradeTimeSpans.Count == 0)
            return time;

        var nightSessionStart = tradeTimeSpans[0].start;
        var nightSessionEnd = tradeTimeSpans[^1].stop;

        // 交易时段跨自然日时，夜盘开始之后的时间归属下一交易日。
        return nightSessionStart.Date < nightSessionEnd.Date && time.TimeOfDay >= nightSessionStart.TimeOfDay
            ? time.Date.AddDays(1)
            : time;
    }

    /// <summary>
    /// Times inside the series, or on the same date as its first or last candle, map to the
    /// containing candle. Beyond that, the index is baseIndex plus the number of current-period
    /// units from the base candle's time, so it can lie outside the array. The series must not be
    /// empty, and baseIndex must be valid.
    /// </summary>
    private static bool TryResolveDisplayTimeIndex(Period? currentPeriod,
        IReadOnlyList<CandleItem> candles,
        int baseIndex,
        DateTime displayTime,
        out int index)
    {
        if ((displayTime >= candles[0].Time || displayTime.Date == candles[0].Time.Date)
            && (displayTime <= candles[^1].Time || displayTime.Date == candles[^1].Time.Date))
        {
            return TryFindContainedCandleIndex(candles, displayTime, out index);
        }

        if (currentPeriod == null
            || currentPeriod.IsBad
            || !TryResolveProtocolPeriod(currentPeriod.GetRealId(), out var protocolPeriod)
            || !TryCountProtocolDistance(candles[baseIndex].Time, displayTime, protocolPeriod, out var distance))
        {
            index = -1;
            return false;
        }

        index = baseIndex + distance;
        return true;
    }

    /// <summary>
    /// Accepts a numeric id, one of the listed codes in any case and with surrounding spaces, or a
    /// string PeriodCodec turns into a custom period. Each accepted form ends in the integer
    /// overload.
    /// </summary>
    private static bool TryResolveProtocolPeriod(string? value, out ProtocolPeriod period)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var periodId))
            return TryResolveProtocolPeriod(periodId, out period);

        Period? protocolPeriod = normalized.ToUpperInvariant() switch
        {
            "S5" => Periods.five_sec,
            "S10" => Periods.ten_sec,
            "S15" => Periods.fifteen_sec,
            "S30" => Periods.thirty_sec,
            "M1" => Periods.one_min,
            "M3" => Periods.three_min,
            "M5" => Periods.five_min,
            "M15" => Periods.fifteen_min,
            "M30" => Periods.thirty_min,
            "M60" => Periods.sixty_min,
            "DAY" => Periods.day,
            "WEEK" => Periods.week,
            "MONTH" => Periods.month,
            "SEAS" => Periods.season,
            "YEAR" => Periods.year,
            _ => null
        };
        if (protocolPeriod != null)
            return TryResolveProtocolPeriod(protocolPeriod.GetRealId(), out period);

        if (PeriodCodec.TryCreateCustomPeriod(normalized, out var customPeriod))
            return TryResolveProtocolPeriod(customPeriod.GetRealId(), out period);

        period = default;
        return false;
    }

    /// <summary>
    /// Bands are checked from the highest base down, so an id falls into the first band whose base
    /// it reaches. The multiple is the id minus the base, at least 1: 12293 gives Minute×5, and
    /// 16384 gives Day×1. Ids below the minute base are rejected.
    /// </summary>
    private static bool TryResolveProtocolPeriod(int periodId, out ProtocolPeriod period)
    {
        if (periodId >= YearPeriodBaseId)
        {
            period = new ProtocolPeriod(PeriodTypes.Year, Math.Max(1, periodId - YearPeriodBaseId));
            return true;
        }

        if (periodId >= MonthPeriodBaseId)
        {
            period = new ProtocolPeriod(PeriodTypes.Month, Math.Max(1, periodId - MonthPeriodBaseId));
            return true;
        }

        if (periodId >= WeekPeriodBaseId)
        {
            period = new ProtocolPeriod(PeriodTypes.Week, Math.Max(1, periodId - WeekPeriodBaseId));
            return true;
        }

        if (periodId >= DayPeriodBaseId)
        {
            period = new ProtocolPeriod(PeriodTypes.Day, Math.Max(1, periodId - DayPeriodBaseId));
            return true;
        }

        if (periodId >= SecondPeriodBaseId)
        {
            period = new ProtocolPeriod(PeriodTypes.Second, Math.Max(1, periodId - SecondPeriodBaseId));
            return true;
        }

        if (periodId >= MinutePeriodBaseId)
        {
            period = new ProtocolPeriod(PeriodTypes.Minute, Math.Max(1, periodId - MinutePeriodBaseId));
            return true;
        }

        period = default;
        return false;
    }

    private static bool TryAddProtocolDistance(DateTime baseTime, int distance, ProtocolPeriod period, out DateTime result)
    {
        // The unit count is distance times period multiple, computed as a long and capped at
        // 100000: distance 4 in a 15-minute period is 60 units.
        var rawOffset = (long)distance * period.Count;
        if (Math.Abs(rawOffset) > MaximumProtocolDistance)
        {
            result = DateTime.MinValue;
            return false;
        }
        var offset = (int)rawOffset;
        try
        {
            // Year steps land on 31 December, month steps on the month's last day and week steps
            // on that week's Friday, all keeping the time of day. Day steps skip weekends; minute
            // and second steps are plain additions. Out-of-range dates and overflow give false.
            result = period.Type switch
            {
                PeriodTypes.Year => new DateTime(checked(baseTime.Year + offset),
                    12,
                    31,
                    baseTime.Hour,
                    baseTime.Minute,
                    baseTime.Second,
                    baseTime.Kind),
                PeriodTypes.Month => EndOfMonth(baseTime.AddMonths(offset)),
                PeriodTypes.Week => EndOfProtocolWeek(baseTime.AddDays(checked(7 * offset))),
                PeriodTypes.Day => AddWeekdays(baseTime, offset),
                PeriodTypes.Minute => baseTime.AddMinutes(offset),
                PeriodTypes.Second => baseTime.AddSeconds(offset),
                _ => DateTime.MinValue
            };
            return result != DateTime.MinValue;
        }
        catch (ArgumentOutOfRangeException)
        {
            result = DateTime.MinValue;
            return false;
        }
        catch (OverflowException)
        {
            result = DateTime.MinValue;
            return false;
        }
    }

    /// <summary>
    /// 统计协议底层刻度中 targetTime 与 baseTime 之间的相对距离。日/周/月/.../秒保存的是
    /// 标准交易日历上的这个值，而不是当前 K 在屏幕/数组中的位置。
    /// </summary>
    private static bool TryCountProtocolDistance(DateTime baseTime,
        DateTime targetTime,
        ProtocolPeriod period,
        out int distance)
    {
        // Walks from base toward target one period unit at a time and counts the steps, stopping
        // at the first step that reaches or passes the target, so a partial unit counts as whole.
        // Monday to Wednesday in a one-day period is 2, Friday to Monday is 1, and earlier targets
        // count negatively.
        distance = 0;
        if (baseTime == targetTime) return true;

        var step = targetTime > baseTime ? 1 : -1;
        var scanned = baseTime;
        while ((step > 0 && scanned < targetTime) || (step < 0 && scanned > targetTime))
        {
            if (Math.Abs(distance) >= MaximumProtocolDistance || !TryAddProtocolDistance(scanned, step, period, out var next))
            {
                return false;
            }

            // A step that does not move would never reach the target, so it counts as failure.
            if (next == scanned) return false;
            scanned = next;
            distance += step;
        }

        return true;
    }

    /// <summary>
    /// Moves by a number of weekdays, ignoring holidays: every 5 weekdays are 7 calendar days, then
    /// single days are stepped and only Monday to Friday counted. Friday +1 gives Monday, Friday +6
    /// gives the Monday ten days later, and zero returns the input.
    /// </summary>
    private static DateTime AddWeekdays(DateTime value, int days)
    {
        var direction = Math.Sign(days);
        var remaining = Math.Abs(days);
        var result = value.AddDays(direction * (remaining / 5) * 7);
        remaining %= 5;
        while (remaining > 0)
        {
            result = result.AddDays(direction);
            if (result.DayOfWeek is not DayOfWeek.Saturday and not DayOfWeek.Sunday)
            {
                remaining--;
            }
        }

        return result;
    }

    /// <summary>
    /// DayOfWeek counts Sunday as 0, so this goes back to the week's Sunday and forward 5 days to
    /// its Friday. A Wednesday gives the same week's Friday, a Saturday the day before, and a
    /// Sunday the coming Friday.
    /// </summary>
    private static DateTime EndOfProtocolWeek(DateTime value)
    {
        return value.AddDays(-(int)value.DayOfWeek).AddDays(5);
    }

    /// <summary>
    /// Last calendar day of the month, keeping the time of day: any day in a 30-day month gives the
    /// 30th.
    /// </summary>
    private static DateTime EndOfMonth(DateTime value)
    {
        var start = new DateTime(value.Year, value.Month, 1, value.Hour, value.Minute, value.Second, value.Kind);
        return start.AddMonths(1).AddDays(-1);
    }

    /// <summary>
    /// Stores the current rights-adjustment state only for A- or B-share securities on cross-period
    /// items or the period-style tools. In every other case, or when the state has no protocol
    /// string, the key is removed.
    /// </summary>
    private static void SyncFuQuanState(DrawingItem item, Security? security, RightStatus currentRightStatus)
    {
        var protocolFuQuanState = security != null
                                  && IsRightsAdjustedStock(security)
                                  && (item.IsCrossPeriod || item.ToolType is DrawingToolType.FibPeriodLine or DrawingToolType.PeriodLine or DrawingToolType.TimeRuler)
            ? RightConverter.ToProtocolString(currentRightStatus)
            : string.Empty;

        if (string.IsNullOrEmpty(protocolFuQuanState))
        {
            item.ExtraAttributes.Remove(FuQuanStateKey);
            return;
        }

        item.ExtraAttributes[FuQuanStateKey] = protocolFuQuanState;
    }

    /// <summary>
    /// Ratio of current to saved open price, which moves saved prices onto the current adjustment
    /// basis: saved open 10 and current open 9 give 0.9. It returns 1 for other markets, for the
    /// period-style tools, for an unusable saved or current open, and for cross-period items saved
    /// under a compatible state.
    /// </summary>
    private static double ResolvePriceScale(DrawingItem item,
        Security? security,
        RightStatus currentRightStatus,
        string savedFuQuanState,
        double savedOpenPrice,
        double currentOpenPrice)
    {
        var canAdaptPrice = security != null
                            && IsRightsAdjustedStock(security)
                            && item.ToolType is not (DrawingToolType.FibPeriodLine or DrawingToolType.PeriodLine or DrawingToolType.TimeRuler);
        if (!canAdaptPrice || savedOpenPrice == 0 || !double.IsFinite(savedOpenPrice) || !double.IsFinite(currentOpenPrice))
        {
            return 1d;
        }

        if (item.IsCrossPeriod
            && AreCompatibleCrossPeriodStates(RightConverter.ToProtocolString(currentRightStatus), savedFuQuanState))
        {
            return 1d;
        }

        return currentOpenPrice / savedOpenPrice;
    }

    /// <summary>
    /// States match when equal, or when one is "Q" and the other empty.
    /// </summary>
    private static bool AreCompatibleCrossPeriodStates(string currentState, string savedState)
    {
        if (string.Equals(currentState, savedState, StringComparison.Ordinal))
            return true;

        // 前复权状态与未保存复权状态的旧快照互相兼容。
        if (string.Equals(currentState, "Q", StringComparison.Ordinal) && string.IsNullOrEmpty(savedState))
            return true;

        return string.IsNullOrEmpty(currentState) && string.Equals(savedState, "Q", StringComparison.Ordinal);
    }

    private static bool IsUsableOpenPrice(double openPrice)
    {
        return openPrice != 0 && double.IsFinite(openPrice);
    }

    private static bool IsRightsAdjustedStock(Security security)
    {
        return security.Market.IsOneOfShanghaiShenzhenStockA() || security.Market.IsOneOfStockB();
    }

    /// <summary>
    /// Returns null for any index outside the series, including -1 from failed lookups.
    /// </summary>
    private static CandleItem? GetCandle(IReadOnlyList<CandleItem> candles, int index)
    {
        return index >= 0 && index < candles.Count ? candles[index] : null;
    }

    /// <summary>
    /// While pending the saved offset sits in ProtocolDistance; after ClearPending it is null and
    /// the runtime Distance is used.
    /// </summary>
    private static int GetProtocolDistance(DrawingAnchor anchor)
    {
        return anchor.ProtocolDistance ?? anchor.Distance;
    }

    /// <summary>
    /// Binary search for an exact time; candles must be in ascending time order. A miss, including
    /// on an empty series, gives -1.
    /// </summary>
    private static bool TryFindCandleIndex(IReadOnlyList<CandleItem> candles, DateTime time, out int index)
    {
        var left = 0;
        var right = candles.Count - 1;
        while (left <= right)
        {
            var middle = left + (right - left) / 2;
            var comparison = candles[middle].Time.CompareTo(time);
            if (comparison == 0)
            {
                index = middle;
                return true;
            }

            if (comparison < 0)
            {
                left = middle + 1;
                continue;
            }

            right = middle - 1;
        }

        index = -1;
        return false;
    }

    /// <summary>
    /// 查找包含指定时间的 K；超出序列范围时取首尾 K。
    /// </summary>
    private static bool TryFindContainedCandleIndex(IReadOnlyList<CandleItem> candles, DateTime time, out int index)
    {
        // Times at or before the first candle clamp to 0, and those at or after the last clamp to
        // the final index.
        if (candles.Count == 0)
        {
            index = -1;
            return false;
        }

        if (time <= candles[0].Time)
        {
            index = 0;
            return true;
        }

        if (time >= candles[^1].Time)
        {
            index = candles.Count - 1;
            return true;
        }

        // Finds the first candle whose time is at or after the target.
        var left = 0;
        var right = candles.Count - 1;
        var boundaryIndex = candles.Count - 1;
        while (left <= right)
        {
            var middle = left + (right - left) / 2;
            if (candles[middle].Time >= time)
            {
                boundaryIndex = middle;
                right = middle - 1;
            }
            else left = middle + 1;
        }

        // With bars at 09:31 and 09:32 on one day, 09:31:30 picks the 09:31 bar. With bars at
        // 15:00 on two days, 10:00 on the second day picks the second bar.
        var previous = boundaryIndex - 1;
        // A time between two candles belongs to the previous candle only when
        // that candle is on the same date; otherwise it belongs to the next one.
        if (previous >= 0
            && candles[boundaryIndex].Time > time
            && candles[previous].Time.Date == time.Date)
        {
            index = previous;
            return true;
        }

        index = boundaryIndex;
        return true;
    }
}
