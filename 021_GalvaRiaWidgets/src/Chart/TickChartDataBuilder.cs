/*
 * Turns trade-history items into checked raw tick points, then into chart-ready source points for
 * a snapshot. TryCreateRawPoint filters each item. Build sorts the accepted points by time, fills
 * missing position increases through NormalizePositionIncrease, and passes them to
 * AppendChronological. AppendChronological derives price change, brush keys and open/close labels,
 * and can also extend an existing list, taking its first price change from that list's last point.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Widgets.TradeHistory;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Widgets.Chart;

internal static class TickChartDataBuilder
{
    /// <summary>
    /// Fails with a reason instead of throwing. allowUnavailableVolume relaxes only the volume
    /// checks: with it set, a missing or non-finite volume is stored as NaN and a zero volume is
    /// kept, while a negative finite volume is rejected either way. Example with the flag set: an
    /// item without a volume field gives a point whose Volume is NaN.
    /// </summary>
    public static bool TryCreateRawPoint(
        TradeHistroyDataItem item,
        bool allowUnavailableVolume,
        out TickRawPoint point,
        out TickRawPointRejectionReason rejectionReason)
    {
        point = default;
        rejectionReason = TickRawPointRejectionReason.None;
        if (item.values == null)
        {
            rejectionReason = TickRawPointRejectionReason.MissingValues;
            return false;
        }

        if (!item.values.TryGetValue(QuoteFields.latest, out var latestValue))
        {
            rejectionReason = TickRawPointRejectionReason.MissingLatest;
            return false;
        }

        var price = latestValue.ValueAsDouble();
        if (!IsFiniteMarketValue(price))
        {
            rejectionReason = TickRawPointRejectionReason.InvalidLatest;
            return false;
        }

        var hasVolume = item.values.TryGetValue(QuoteFields.latest_transaction_volume, out var volumeValue);
        var volume = hasVolume ? volumeValue.ValueAsDouble() : double.NaN;
        if (!hasVolume && !allowUnavailableVolume)
        {
            rejectionReason = TickRawPointRejectionReason.MissingVolume;
            return false;
        }

        if (!IsFiniteMarketValue(volume))
        {
            if (!allowUnavailableVolume)
            {
                rejectionReason = TickRawPointRejectionReason.InvalidVolume;
                return false;
            }

            volume = double.NaN;
        }

        if (double.IsFinite(volume) && volume < 0d)
        {
            rejectionReason = TickRawPointRejectionReason.NegativeVolume;
            return false;
        }

        if (volume == 0d && !allowUnavailableVolume)
        {
            rejectionReason = TickRawPointRejectionReason.ZeroVolume;
            return false;
        }

        // An unusable position increase never rejects the point; it becomes NaN so Build can fill
        // it from an earlier point.
        var positionIncrease = item.values.TryGetValue(QuoteFields.position_increase, out var positionValue)
            ? positionValue.ValueAsDouble()
            : double.NaN;
        if (!IsFiniteMarketValue(positionIncrease))
        {
            positionIncrease = double.NaN;
        }

        // A missing volume class defaults to 0, which later selects the primary volume brush.
        var volumeClass = item.values.TryGetValue(QuoteFields.volclass, out var volumeClassValue)
            ? volumeClassValue.ValueAsInt32()
            : 0;
        point = new TickRawPoint(item.date_time, price, volume, positionIncrease, volumeClass);
        return true;
    }

    public static TickChartSnapshot Build(IEnumerable<TickRawPoint> source)
    {
        return Build(source, out _);
    }

    public static TickChartSnapshot Build(IEnumerable<TickRawPoint> source, out double lastPositionIncrease)
    {
        // lastPositionIncrease reports the last finite position increase in time order, or NaN if
        // there is none.
        var normalized = NormalizeChronological(source, out lastPositionIncrease);
        if (normalized.Count == 0)
        {
            return TickChartSnapshot.Empty;
        }

        var snapshotPoints = new List<TickChartSourcePoint>(normalized.Count);
        AppendChronological(snapshotPoints, normalized);
        return new TickChartSnapshot(snapshotPoints);
    }

    public static IReadOnlyList<TickRawPoint> NormalizeChronological(
        IEnumerable<TickRawPoint> source,
        out double lastPositionIncrease)
    {
        // OrderBy is stable, so ticks that share a timestamp keep their source order.
        var ordered = source.OrderBy(item => item.Time).ToArray();
        lastPositionIncrease = double.NaN;
        for (var index = 0; index < ordered.Length; index++)
        {
            ordered[index] = NormalizePositionIncrease(ordered[index], ref lastPositionIncrease);
        }

        return ordered;
    }

    /// <summary>
    /// Fills a missing position increase from the last finite value, and updates that value when
    /// the point has its own, so passing the same variable across calls continues the fill.
    /// Example: 3, NaN, 5, NaN becomes 3, 3, 5, 5; a leading NaN stays NaN.
    /// </summary>
    public static TickRawPoint NormalizePositionIncrease(
        TickRawPoint point,
        ref double lastPositionIncrease)
    {
        if (double.IsFinite(point.PositionIncrease))
        {
            lastPositionIncrease = point.PositionIncrease;
            return point;
        }

        return double.IsFinite(lastPositionIncrease)
            ? point with { PositionIncrease = lastPositionIncrease }
            : point;
    }

    public static void AppendChronological(
        List<TickChartSourcePoint> points,
        IEnumerable<TickRawPoint> source)
    {
        // Taking the list's last price lets an appended batch compute its first change against
        // points already stored; new points go after the existing ones without re-sorting the
        // whole list.
        double? previousPrice = points.Count == 0 ? null : points[^1].Price;
        foreach (var item in source.OrderBy(item => item.Time))
        {
            var change = previousPrice is double referencePrice
                && double.IsFinite(referencePrice)
                && double.IsFinite(item.Price)
                    ? item.Price - referencePrice
                    : double.NaN;
            // Example: previous price 100 and current 100.5 give change 0.5 and the rise brush;
            // the first point of an empty list has NaN change and the secondary brush.
            var directionBrushKey = !double.IsFinite(change) ? "Brush.TextSecondary"
                : change > 0 ? "Brush.DataRise"
                : change < 0 ? "Brush.DataFall"
                : "Brush.DataUnchanged";
            // Open/close is classified only for a positive finite volume; otherwise the label is
            // empty.
            var openClose = double.IsFinite(item.Volume) && item.Volume > 0
                ? FuturesTradeOpenCloseClassifier.Resolve(item.Volume, item.PositionIncrease, item.VolumeClass)
                : new FuturesTradeOpenClose(string.Empty, "Brush.TextPrimary");
            var volumeBrushKey = item.VolumeClass switch
            {
                5 => "Brush.DataRise",
                1 => "Brush.DataFall",
                _ => "Brush.TextPrimary"
            };
            points.Add(new TickChartSourcePoint(
                item.Time,
                item.Price,
                item.Volume,
                item.PositionIncrease,
                change,
                directionBrushKey,
                volumeBrushKey,
                openClose.Text,
                ResolveTickOpenCloseBrushKey(openClose.Text)));
            previousPrice = item.Price;
        }
    }

    /// <summary>
    /// Chooses a brush from the label's first character; a label matching none of the three
    /// prefixes, including the empty label, gets the primary brush.
    /// </summary>
    private static string ResolveTickOpenCloseBrushKey(string openCloseText)
    {
        if (openCloseText.StartsWith("多", StringComparison.Ordinal))
        {
            return "Brush.DataRise";
        }

        if (openCloseText.StartsWith("空", StringComparison.Ordinal))
        {
            return "Brush.DataFall";
        }

        return openCloseText.StartsWith("双", StringComparison.Ordinal)
            ? "Brush.TextBrand"
            : "Brush.TextPrimary";
    }

    /// <summary>
    /// double.MinValue counts as unusable just like NaN or infinity.
    /// </summary>
    private static bool IsFiniteMarketValue(double value)
    {
        return !double.IsNaN(value)
            && !double.IsInfinity(value)
            && value != double.MinValue;
    }
}
