/*
 * Implements a two-anchor regression trend tool. When the chart's data provider supplies candles
 * or trend items, it fits a least-squares line through the on-screen points between the anchors.
 * The root-mean-square residual becomes the channel width, and anchor prices are snapped onto the
 * fit while placing or dragging. Otherwise it uses the straight line between the anchors, with a
 * width derived from their vertical gap. Render and HitTest build the same center and channel
 * lines from ResolveRegressionGeometry and apply left/right extension through ResolveRenderLine,
 * so what is clicked matches what is drawn.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal class RegressionTrendTool : DrawingToolBase
{
    /// <summary>
    /// Start and End are screen points of the center line; Offset is the pixel shift that one unit
    /// of a channel's Value applies to that channel line.
    /// </summary>
    internal readonly record struct RegressionGeometry(Point Start, Point End, double Offset);

    public override DrawingToolType ToolType => DrawingToolType.RegressionTrend;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "回归趋势";
    public override string IconKey => FigmaIconKeys.DrawLineRegressionTrend16;
    public override DrawingToolCategory Category => DrawingToolCategory.Lines;

    public override bool OnMouseDown(DrawingToolContext ctx, Point screenPoint)
    {
        // Snapping runs only when the base handler reports a change and an item is being placed;
        // if the data fit fails, the prices stay where they were.
        var hasNewAnchor = base.OnMouseDown(ctx, screenPoint);
        if (hasNewAnchor && ctx.PendingItem is not null)
        {
            var projection = ProjectionFor(ctx);
            if (projection is not null) AlignAnchorPricesToRegression(ctx.PendingItem, projection);
        }
        return hasNewAnchor;
    }

    public override bool OnMouseMove(DrawingToolContext ctx, Point screenPoint)
    {
        var updated = base.OnMouseMove(ctx, screenPoint);
        if (updated && ctx.PendingItem is not null)
        {
            var projection = ProjectionFor(ctx);
            if (projection is not null) AlignAnchorPricesToRegression(ctx.PendingItem, projection);
        }
        return updated;
    }

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
            return;

        var geometry = ResolveRegressionGeometry(item, proj);
        var (start, end, _) = ResolveRenderLine(item, geometry.Start, geometry.End, proj.PlotArea);
        var lines = ResolveRegressionLines(item);
        var channels = new List<RegressionChannelLine>();
        foreach (var line in lines)
        {
            // Each channel is the unextended center line moved up on screen by Offset × Value,
            // then extended with the same rules as the center line. With Offset 12, value 1 lands
            // 12 px above it and value -1 lands 12 px below.
            var legacyOffset = geometry.Offset * line.Value;
            var rawStart = new Point(geometry.Start.X, geometry.Start.Y - legacyOffset);
            var rawEnd = new Point(geometry.End.X, geometry.End.Y - legacyOffset);
            var (channelStart, channelEnd, _) = ResolveRenderLine(item, rawStart, rawEnd, proj.PlotArea);
            channels.Add(new RegressionChannelLine(line, channelStart, channelEnd));
        }

        // Bands are filled before any line is drawn so the lines paint over them;
        // DrawLegacyBackgrounds sorts its own copy of the boundaries.
        DrawLegacyBackgrounds(dc, item.Style, start, end, channels, proj.PlotArea);
        // The channel list is sorted only after the bands, so the band pass sees channels in
        // configuration order while lines and labels follow descending Value.
        channels.Sort(CompareLegacyChannelOrder);

        dc.DrawLine(DrawingToolHelper.CreateSharedMultiLinePen(item.Style, DrawingDashStyle.Solid), start, end);
        foreach (var channel in channels)
        {
            dc.DrawLine(CreateChannelPen(item.Style), channel.Start, channel.End);
            // Labels sit 42 px left of and 10 px above each channel's end point.
            if (DrawingToolHelper.ShouldShowMark(item, true) && !string.IsNullOrWhiteSpace(channel.Config.Label))
                DrawingToolHelper.DrawMarkText(
                    dc,
                    item,
                    channel.Config.Label,
                    new Point(channel.End.X - 42, channel.End.Y - 10),
                    10);
        }
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
            return false;

        var geometry = ResolveRegressionGeometry(item, proj);
        var (start, end, _) = ResolveRenderLine(item, geometry.Start, geometry.End, proj.PlotArea);
        // Uses the same extended geometry as Render and returns on the first line within
        // tolerance.
        if (DrawingToolHelper.PointToSegmentDistance(pt, start, end) <= tolerance)
            return true;

        foreach (var line in ResolveRegressionLines(item))
        {
            var legacyOffset = geometry.Offset * line.Value;
            var rawStart = new Point(geometry.Start.X, geometry.Start.Y - legacyOffset);
            var rawEnd = new Point(geometry.End.X, geometry.End.Y - legacyOffset);
            var (channelStart, channelEnd, _) = ResolveRenderLine(item, rawStart, rawEnd, proj.PlotArea);
            if (DrawingToolHelper.PointToSegmentDistance(pt, channelStart, channelEnd) <= tolerance)
                return true;
        }

        return false;
    }

    public override IReadOnlyList<int> GetEditableAnchorIndices(DrawingItem item)
        => item.KeyPoints.Count >= 2 ? [] : base.GetEditableAnchorIndices(item);

    public override IReadOnlyList<Point>? GetExtraHandles(DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return null;
        var geometry = ResolveRegressionGeometry(item, proj);
        if (!IsFinite(geometry.Start) || !IsFinite(geometry.End)) return null;

        // Handles are ordered to match the anchors: with a data fit, the anchor with the smaller
        // distance gets the fitted start; the fallback geometry already follows anchor order.
        var fitted = TryResolveDataRegressionGeometry(item, proj, out _);
        // Keeps handle i on the screen position of KeyPoints[i]. With a fit, Start belongs to the
        // smaller-distance anchor, and the fallback geometry already follows anchor order.
        return !fitted || item.KeyPoints[0].Distance <= item.KeyPoints[1].Distance
            ? [geometry.Start, geometry.End]
            : [geometry.End, geometry.Start];
    }

    public override void DragExtraHandle(
        DrawingItem item,
        int handleIndex,
        Point screenPos,
        IDrawingProjection proj)
    {
        // Only handle indices 0 and 1 exist, one per anchor.
        if (item.KeyPoints.Count < 2 || handleIndex is < 0 or > 1) return;
        var anchor = proj.Unproject(screenPos);
        var sibling = 1 - handleIndex;
        var provider = proj.DataProvider;
        // With a provider present, drops outside [0, ItemCount) are ignored.
        if (provider is not null && (anchor.Distance < 0 || anchor.Distance >= provider.ItemCount))
            return;
        // Keeps the anchors at least two indices apart, which the fit needs (three indices). With
        // the sibling at 10, a drop at 11 is rejected and a drop at 12 is accepted.
        if (Math.Abs(anchor.Distance - item.KeyPoints[sibling].Distance) < 2) return;

        // Position fields are copied but the price is not; AlignAnchorPricesToRegression then
        // recomputes both anchor prices from the new fit.
        var target = item.KeyPoints[handleIndex];
        target.Distance = anchor.Distance;
        target.RealTime = anchor.RealTime;
        target.CurrentDisplayTime = anchor.CurrentDisplayTime;
        target.OpenPrice = anchor.OpenPrice;
        AlignAnchorPricesToRegression(item, proj);
    }

    public override bool OnExtraHandleDragComplete(DrawingItem item)
    {
        return true;
    }

    public override DrawingControlPointMovement GetExtraHandleMovement(DrawingItem item, int handleIndex)
        => DrawingControlPointMovement.HorizontalOnly;

    internal static RegressionGeometry ResolveRegressionGeometry(DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
            return new RegressionGeometry(new Point(), new Point(), 0);

        if (TryResolveDataRegressionGeometry(item, proj, out var geometry))
            return geometry;

        // Fallback geometry: with p1.Y = 100 and p2.Y = 150 the offset is 50 × 0.2 + 8 = 18 px.
        var p1 = proj.Project(item.KeyPoints[0]);
        var p2 = proj.Project(item.KeyPoints[1]);
        double legacyOffset = Math.Abs(p2.Y - p1.Y) * 0.2 + 8;
        return new RegressionGeometry(p1, p2, legacyOffset);
    }

    private static bool TryResolveDataRegressionGeometry(
        DrawingItem item,
        IDrawingProjection proj,
        out RegressionGeometry geometry)
    {
        geometry = default;
        var provider = proj.DataProvider;
        // Candle data is fitted on close prices; a null candle at an index is skipped.
        if (provider is ICandleDataProvider candleProvider)
        {
            return TryResolveDataRegressionGeometry(
                item,
                proj,
                candleProvider.Candles.Count,
                index =>
                {
                    var candle = candleProvider.GetCandleAtIndex(index);
                    return candle is null ? null : (candle.Time, candle.Close);
                },
                out geometry);
        }

        if (provider is ITrendDataProvider trendProvider)
        {
            // Combined multi-day items are preferred, with TrendItems used only when that list is
            // empty; out-of-range indices yield null and are skipped.
            var trendItems = trendProvider.GetCombinedMultiDayItems();
            if (trendItems.Count == 0)
                trendItems = trendProvider.TrendItems;

            return TryResolveDataRegressionGeometry(
                item,
                proj,
                trendItems.Count,
                index => index >= 0 && index < trendItems.Count
                    ? (trendItems[index].Time, trendItems[index].Price)
                    : null,
                out geometry);
        }

        // Any other provider, or none, produces no fit, so callers use the anchor-based fallback.
        return false;
    }

    private static bool TryResolveDataRegressionGeometry(
        DrawingItem item,
        IDrawingProjection proj,
        int count,
        Func<int, (DateTime Time, double Price)?> getPoint,
        out RegressionGeometry geometry)
    {
        geometry = default;
        if (count < 3)
            return false;

        // Anchor Distance values are used as data indices in either order and clamped into range.
        // With count 100 and anchors at 120 and 90, the range is 90..99.
        var firstIdx = Math.Min(item.KeyPoints[0].Distance, item.KeyPoints[1].Distance);
        var lastIdx = Math.Max(item.KeyPoints[0].Distance, item.KeyPoints[1].Distance);
        firstIdx = Math.Clamp(firstIdx, 0, count - 1);
        lastIdx = Math.Clamp(lastIdx, 0, count - 1);
        if (lastIdx - firstIdx < 2)
            return false;

        var points = new List<Point>(lastIdx - firstIdx + 1);
        for (var index = firstIdx; index <= lastIdx; index++)
        {
            var dataPoint = getPoint(index);
            if (dataPoint is null || !double.IsFinite(dataPoint.Value.Price))
                continue;
            // Each value is projected at its index, so the fit is a straight line in screen space
            // under whatever price mapping the projection uses.
            points.Add(proj.Project(new DrawingAnchor(index, DateTime.MinValue, dataPoint.Value.Price, dataPoint.Value.Price)));
        }

        // Missing and non-finite prices are dropped, and at least three usable points must remain.
        if (points.Count < 3)
            return false;

        // Ordinary least squares for y = intercept + slope·x. For the points (0,0), (1,2), (2,4):
        // n = 3, Σx = 3, Σy = 6, Σx² = 5, Σxy = 10. The denominator is 15 − 9 = 6, slope = (30 −
        // 18)/6 = 2 and intercept = (6 − 6)/3 = 0.
        double sx = 0, sy = 0, sxx = 0, sxy = 0;
        foreach (var point in points)
        {
            sx += point.X;
            sy += point.Y;
            sxx += point.X * point.X;
            sxy += point.X * point.Y;
        }

        var denominator = points.Count * sxx - sx * sx;
        // The denominator is near zero when all X values coincide, so no line can be fitted.
        if (Math.Abs(denominator) < 1e-10)
            return false;

        var slope = (points.Count * sxy - sx * sy) / denominator;
        var intercept = (sy - slope * sx) / points.Count;
        // The line's ends take the X of the first and last usable points, which can lie inside the
        // anchor range if edge values were skipped.
        var start = points[0];
        var end = points[^1];
        var start2 = new Point(start.X, intercept + slope * start.X);
        var end2 = new Point(end.X, intercept + slope * end.X);

        // Offset is the RMS of the vertical residuals in pixels. Perfectly collinear data gives 0,
        // so every channel collapses onto the center line.
        double sumSquared = 0;
        foreach (var point in points)
        {
            var predictedY = intercept + slope * point.X;
            var delta = point.Y - predictedY;
            sumSquared += delta * delta;
        }
        var offset = Math.Sqrt(sumSquared / points.Count);
        geometry = new RegressionGeometry(start2, end2, offset);

        return true;
    }

    private static void AlignAnchorPricesToRegression(DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2 || !TryResolveDataRegressionGeometry(item, proj, out var geometry))
            return;

        // The fitted Start is assigned to the anchor with the smaller index, and prices come from
        // unprojecting the fitted ends so both anchors sit on the line.
        var earlier = item.KeyPoints[0].Distance <= item.KeyPoints[1].Distance;
        var firstProjection = earlier ? geometry.Start : geometry.End;
        var secondProjection = earlier ? geometry.End : geometry.Start;
        item.KeyPoints[0].Price = proj.Unproject(firstProjection).Price;
        item.KeyPoints[1].Price = proj.Unproject(secondProjection).Price;
    }

    private static bool IsFinite(Point point)
        => double.IsFinite(point.X) && double.IsFinite(point.Y);

    private sealed record RegressionChannelLine(
        MultiLineItem Config,
        Point Start,
        Point End);

    private static IReadOnlyList<MultiLineItem> ResolveRegressionLines(DrawingItem item)
    {
        // With TwoConfig, only the visible profit and loss lines are kept, ordered by Index.
        // Otherwise ResolveMultiLines decides, given the values 1 and -1.
        if (item.TwoConfig is not null)
            return new[] { item.TwoConfig.ProfitLine, item.TwoConfig.LossLine }
                .Where(line => line.IsVisible)
                .OrderBy(line => line.Index)
                .ToArray();

        return DrawingToolHelper.ResolveMultiLines(item, [1, -1]);
    }

    private static (Point Start, Point End, bool Extended) ResolveRenderLine(
        DrawingItem item,
        Point a,
        Point b,
        Rect bounds)
    {
        // When neither extension key is present, the generic extend logic applies; once either key
        // exists, both flags are read here instead.
        if (!DrawingToolHelper.HasExtraBool(item, "IsExtendLeftLine")
            && !DrawingToolHelper.HasExtraBool(item, "IsExtendRightLine"))
            return DrawingToolHelper.ResolveLineByExtend(item, a, b, bounds);

        var extendLeft = DrawingToolHelper.GetExtraBool(item, "IsExtendLeftLine");
        var extendRight = DrawingToolHelper.GetExtraBool(item, "IsExtendRightLine");
        // Sorting the two points by X makes left and right mean screen directions regardless of
        // anchor order.
        var left = a.X <= b.X ? a : b;
        var right = a.X <= b.X ? b : a;

        if (extendLeft && extendRight)
        {
            // Extended is true only when both sides are extended; a one-sided ray reports false.
            var (extendedStart, extendedEnd) = DrawingToolHelper.ExtendToScreenBounds(left, right, bounds);
            return (extendedStart, extendedEnd, true);
        }
        if (extendLeft)
        {
            // A left extension is a ray from the right point through the left one to the plot
            // edge.
            var (extendedStart, extendedEnd) = DrawingToolHelper.ExtendRayToScreenBounds(right, left, bounds);
            return (extendedStart, extendedEnd, false);
        }
        if (extendRight)
        {
            var (extendedStart, extendedEnd) = DrawingToolHelper.ExtendRayToScreenBounds(left, right, bounds);
            return (extendedStart, extendedEnd, false);
        }
        return (a, b, false);
    }

    private static Pen CreateChannelPen(DrawingStyle style)
        => DrawingToolHelper.CreateSharedMultiLinePen(style, DrawingDashStyle.Dotted2);

    private static void DrawLegacyBackgrounds(
        DrawingContext dc,
        DrawingStyle style,
        Point centerStart,
        Point centerEnd,
        IReadOnlyList<RegressionChannelLine> channels,
        Rect bounds)
    {
        // The center line is the boundary with scale 0 and sequence 0, and channels follow in list
        // order. After sorting by descending scale, each adjacent pair encloses one band.
        var boundaries = new List<RegressionBandBoundary>(channels.Count + 1)
        {
            new(0, centerStart, centerEnd, null, 0),
        };
        var sequence = 1;
        foreach (var channel in channels)
        {
            boundaries.Add(new RegressionBandBoundary(
                channel.Config.Value,
                channel.Start,
                channel.End,
                channel.Config,
                sequence));
            sequence++;
        }

        boundaries.Sort(CompareLegacyBoundaryOrder);

        // When the lowest boundary is a channel with non-zero Index, a band takes the lower
        // boundary's config unless that one is the center line or has Index 0. In every other case
        // the upper boundary's config is used, which is null when the upper boundary is the center
        // line.
        var lastColorOnLeft = (boundaries[^1].Config?.Index ?? 0) != 0;
        for (var index = 1; index < boundaries.Count; index++)
        {
            var upper = boundaries[index - 1];
            var lower = boundaries[index];
            // Boundaries whose scales differ by less than 0.01 enclose no visible band and are
            // skipped.
            if (Math.Abs(upper.Scale - lower.Scale) < 0.01)
                continue;

            var background = !lastColorOnLeft || (lower.Config?.Index ?? 0) == 0
                ? upper.Config
                : lower.Config;
            // Corners are passed in the order upper start, upper end, lower end, lower start, so
            // the quadrilateral's edges do not cross.
            DrawingToolHelper.DrawLegacyBandPolygon(
                dc,
                style,
                background,
                upper.Start,
                upper.End,
                lower.End,
                lower.Start,
                bounds);
        }
    }

    private static int CompareLegacyChannelOrder(RegressionChannelLine left, RegressionChannelLine right)
    {
        // Higher Value comes first; ties fall back to ascending Index.
        var valueOrder = right.Config.Value.CompareTo(left.Config.Value);
        return valueOrder == 0
            ? left.Config.Index.CompareTo(right.Config.Index)
            : valueOrder;
    }

    private sealed record RegressionBandBoundary(
        double Scale,
        Point Start,
        Point End,
        MultiLineItem? Config,
        int Sequence);

    private static int CompareLegacyBoundaryOrder(RegressionBandBoundary left, RegressionBandBoundary right)
    {
        // Higher Scale comes first; on ties the lower Sequence, and so the center line, comes
        // first.
        var scaleOrder = right.Scale.CompareTo(left.Scale);
        return scaleOrder == 0
            ? left.Sequence.CompareTo(right.Sequence)
            : scaleOrder;
    }
}
