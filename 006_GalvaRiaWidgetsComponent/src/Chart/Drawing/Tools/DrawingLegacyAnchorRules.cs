/*
 * Brings each drawing item's anchor list into the shape its tool type needs. Fixed-count tools are
 * padded by extrapolating the last step and then trimmed. Lang lines are expanded from two anchors
 * into 4, 6 or 9 anchors, whose prices follow 0.236/0.382/0.618/1.618 ratios and whose times are
 * estimated. A marker in ExtraAttributes records that the last key point is a temporary polyline
 * preview, so callers should Mark after appending that point and Clear to drop it. New anchors are
 * made with Clone and CloneWithOffset rather than by reusing the originals.
 */
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal static class DrawingLegacyAnchorRules
{
    /// <summary>
    /// When this key is present, the last key point is a preview. Its presence gates the removal in
    /// ClearPolylinePreview.
    /// </summary>
    private const string PolyLinePreviewKey = "__runtimePolylinePreview";
    /// <summary>
    /// EnsureAtLeast skips empty lists, so an empty item stays empty. Graffiti and tool types not
    /// listed here are left as they are.
    /// </summary>
    public static void Normalize(DrawingItem item)
    {
        switch (item.ToolType)
        {
            case DrawingToolType.HalfLine:
                EnsureAtLeast(item, 2);
                TrimTo(item, 2);
                break;
            case DrawingToolType.BearProfitLine:
            case DrawingToolType.BullProfitLine:
                EnsureAtLeast(item, 2);
                TrimTo(item, 2);
                // Setting the second price to the first keeps profit lines horizontal. The count
                // check covers an empty list, which EnsureAtLeast does not fill.
                if (item.KeyPoints.Count >= 2) item.KeyPoints[1].Price = item.KeyPoints[0].Price;
                break;
            case DrawingToolType.FlagChannelLine:
                EnsureAtLeast(item, 4);
                TrimTo(item, 4);
                break;
            case DrawingToolType.Lang3Line:
                ExpandLangLine(item, 4);
                break;
            case DrawingToolType.Lang5Line:
                ExpandLangLine(item, 6);
                break;
            case DrawingToolType.Lang8Line:
                ExpandLangLine(item, 9);
                break;
            case DrawingToolType.ParallelLine:
                EnsureAtLeast(item, 3);
                TrimTo(item, 3);
                break;
            case DrawingToolType.PathLine:
                // For a path line only the marker is dropped, so a preview point present at that
                // moment stays as a real point.
                ClearPolylinePreviewFlag(item);
                break;
            case DrawingToolType.Graffiti:
                // These tools have open anchor counts while being drawn.
                break;
        }
    }

    public static void ClearPolylinePreview(DrawingItem item)
    {
        // Remove returns false when there is no marker, so the trailing point is removed at most
        // once per Mark.
        if (!item.ExtraAttributes.Remove(PolyLinePreviewKey)) return;
        if (item.KeyPoints.Count > 0) item.KeyPoints.RemoveAt(item.KeyPoints.Count - 1);
    }

    public static bool HasPolylinePreview(DrawingItem item) => item.ExtraAttributes.ContainsKey(PolyLinePreviewKey);

    public static void MarkPolylinePreview(DrawingItem item) => item.ExtraAttributes[PolyLinePreviewKey] = "1";

    public static void ClearPolylinePreviewFlag(DrawingItem item) => item.ExtraAttributes.Remove(PolyLinePreviewKey);

    public static IReadOnlyList<DrawingAnchor> ResolveLangRenderAnchors(DrawingItem item)
    {
        var count = GetLangAnchorCount(item.ToolType);
        // Only a stored pair is expanded, using clones, so the item's list is not changed.
        // Already-expanded lists and non-Lang tools are returned as stored.
        if (count <= 0 || item.KeyPoints.Count != 2) return item.KeyPoints;
        return BuildLangAnchors(Clone(item.KeyPoints[0]), Clone(item.KeyPoints[1]), count).ToArray();
    }

    internal static bool TryMoveLangSecondAnchor(DrawingItem item, int anchorIndex, DrawingAnchor anchor)
    {
        var count = GetLangAnchorCount(item.ToolType);
        // Only a move of the second anchor on a Lang line is handled here. The list is rebuilt
        // from the first anchor and the new second, so all derived anchors follow the move. Any
        // other case returns false.
        if (count <= 0 || anchorIndex != 1 || item.KeyPoints.Count < 2) return false;

        var first = Clone(item.KeyPoints[0]);
        var second = Clone(anchor);
        item.KeyPoints.Clear();
        foreach (var rebuilt in BuildLangAnchors(first, second, count)) item.KeyPoints.Add(rebuilt);
        return true;
    }

    private static void ExpandLangLine(DrawingItem item, int count)
    {
        EnsureAtLeast(item, 2);
        // A single anchor has been padded to two by this point. An empty list cannot be padded and
        // returns here.
        if (item.KeyPoints.Count < 2) return;
        // With the expected count already present, only missing display times are filled in. Any
        // other count is rebuilt from the first two anchors.
        if (item.KeyPoints.Count == count)
        {
            BackfillLangDisplayTimes(item.KeyPoints);
            return; // already restored or created with the expected count
        }

        var first = Clone(item.KeyPoints[0]);
        var second = Clone(item.KeyPoints[1]);
        item.KeyPoints.Clear();
        foreach (var anchor in BuildLangAnchors(first, second, count)) item.KeyPoints.Add(anchor);
    }

    private static IEnumerable<DrawingAnchor> BuildLangAnchors(DrawingAnchor first, DrawingAnchor second, int count)
    {
        var anchors = new List<DrawingAnchor> { first, second };
        // Each derived anchor steps one dDistance further along. For example, first (d=0, 100) and
        // second (d=10, 110) give a third at d=20 with price 110−6.18=103.82, and a fourth at d=30
        // with price 103.82+16.18=120.
        var dDistance = second.Distance - first.Distance;
        var dPrice = second.Price - first.Price;

        // clearRealTime leaves derived anchors without a real or display time, so
        // BackfillLangDisplayTimes estimates them afterwards.
        var third = CloneWithOffset(second, dDistance, first.RealTime, second.RealTime, clearRealTime: true);
        third.Price = second.Price - dPrice * 0.618;
        var fourth = CloneWithOffset(third, dDistance, first.RealTime, second.RealTime, clearRealTime: true);
        fourth.Price = third.Price + dPrice * 1.618;
        anchors.Add(third);
        anchors.Add(fourth);

        if (count >= 6)
        {
            var fifth = CloneWithOffset(fourth, dDistance, first.RealTime, second.RealTime, clearRealTime: true);
            fifth.Price = fourth.Price - (fourth.Price - third.Price) * 0.236;
            var sixth = CloneWithOffset(fifth, dDistance, first.RealTime, second.RealTime, clearRealTime: true);
            sixth.Price = fifth.Price + (fourth.Price - third.Price) * 0.618;
            anchors.Add(fifth);
            anchors.Add(sixth);
        }

        if (count >= 9)
        {
            // anchors[5] is the sixth anchor. The three anchors that follow step on from it, and
            // the first of them goes back to the fourth's price.
            var eighth = anchors[5];
            var phase2Base = CloneWithOffset(eighth, dDistance, first.RealTime, second.RealTime, clearRealTime: true);
            phase2Base.Price = fourth.Price;
            var phase2Anchor = CloneWithOffset(phase2Base, dDistance, first.RealTime, second.RealTime, clearRealTime: true);
            phase2Anchor.Price = phase2Base.Price + (eighth.Price - phase2Base.Price) * 0.618;
            var phase3Anchor = CloneWithOffset(phase2Anchor, dDistance, first.RealTime, second.RealTime, clearRealTime: true);
            phase3Anchor.Price = phase2Base.Price - (phase2Anchor.Price - phase2Base.Price) * 0.382;
            anchors.Add(phase2Base);
            anchors.Add(phase2Anchor);
            anchors.Add(phase3Anchor);
        }

        // Take cuts the list to count, so 4 drops the fifth and sixth anchors, while 9 keeps all
        // nine.
        var rendered = anchors.Take(count).ToList();
        BackfillLangDisplayTimes(rendered);
        return rendered;
    }

    private static void BackfillLangDisplayTimes(IReadOnlyList<DrawingAnchor> anchors)
    {
        // Times are interpolated linearly in Distance from the first two anchors. For example, d=0
        // at 10:00 and d=10 at 10:10 put an anchor at d=20 at 10:20, marked as estimated.
        if (anchors.Count < 3) return;
        var firstAnchor = anchors[0];
        var secondAnchor = anchors[1];
        var firstTime = ResolveDisplayTime(firstAnchor);
        var secondTime = ResolveDisplayTime(secondAnchor);
        if (!IsValidDisplayTime(firstTime) || !IsValidDisplayTime(secondTime)) return;

        var distanceDelta = secondAnchor.Distance - firstAnchor.Distance;
        // A zero distance gap is treated as 1 to avoid dividing by zero.
        if (distanceDelta == 0) distanceDelta = 1;
        // Decimal arithmetic keeps the product of tick gap and distance from overflowing long.
        var timeDelta = (decimal)(secondTime.Ticks - firstTime.Ticks);
        for (var index = 2; index < anchors.Count; index++)
        {
            var anchor = anchors[index];
            // Anchors that already have a display time or real time keep it.
            if (IsValidDisplayTime(anchor.CurrentDisplayTime) || IsValidDisplayTime(anchor.RealTime)) continue;

            var deltaTicks = timeDelta * (decimal)(anchor.Distance - firstAnchor.Distance) / (decimal)distanceDelta;
            var absoluteTicks = (decimal)firstTime.Ticks + deltaTicks;
            // Estimates outside the DateTime range are skipped rather than clamped.
            if (absoluteTicks < DateTime.MinValue.Ticks || absoluteTicks > DateTime.MaxValue.Ticks) continue;

            var roundedTicks = decimal.ToInt64(decimal.Round(absoluteTicks, 0, MidpointRounding.AwayFromZero));
            anchor.CurrentDisplayTime = new DateTime(roundedTicks, firstTime.Kind);
            anchor.IsDisplayTimeEstimated = true;
        }
    }

    private static DateTime ResolveDisplayTime(DrawingAnchor anchor)
        => IsValidDisplayTime(anchor.CurrentDisplayTime) ? anchor.CurrentDisplayTime : anchor.RealTime;

    /// <summary>
    /// Year 1 covers default and MinValue, so both count as no time.
    /// </summary>
    private static bool IsValidDisplayTime(DateTime time) => time.Year > 1;

    private static int GetLangAnchorCount(DrawingToolType toolType) => toolType switch
    {
        DrawingToolType.Lang3Line => 4,
        DrawingToolType.Lang5Line => 6,
        DrawingToolType.Lang8Line => 9,
        _ => 0,
    };

    private static void EnsureAtLeast(DrawingItem item, int count)
    {
        // With no anchors there is nothing to extrapolate from, so the list stays empty.
        if (item.KeyPoints.Count == 0) return;
        while (item.KeyPoints.Count < count)
        {
            item.KeyPoints.Add(CloneNext(item.KeyPoints));
        }
    }

    private static DrawingAnchor CloneNext(IReadOnlyList<DrawingAnchor> anchors)
    {
        // A lone anchor is copied one distance step to the right, with the same price and time,
        // because base and next time are equal.
        if (anchors.Count == 1)
        {
            return CloneWithOffset(anchors[0], 1, anchors[0].RealTime, anchors[0].RealTime);
        }

        var last = anchors[^1];
        var previous = anchors[^2];
        // This repeats the last step. For example, previous (d=5, 10) and last (d=8, 12) give d=11
        // with price 14, and the real time advances by the last time gap.
        var next = CloneWithOffset(last, last.Distance - previous.Distance, previous.RealTime, last.RealTime);
        next.Price = last.Price + (last.Price - previous.Price);
        return next;
    }

    private static void TrimTo(DrawingItem item, int count)
    {
        if (item.KeyPoints.Count > count) item.KeyPoints.RemoveRange(count, item.KeyPoints.Count - count);
    }

    private static DrawingAnchor Clone(DrawingAnchor source)
    {
        var clone = new DrawingAnchor(source.Distance, source.RealTime, source.Price, source.OpenPrice)
        {
            CurrentDisplayTime = source.CurrentDisplayTime,
            ProtocolDistance = source.ProtocolDistance,
        };
        // ExtraProperty entries are copied into the clone's own collection, so later edits stay on
        // one anchor.
        foreach (var (key, value) in source.ExtraProperty) clone.ExtraProperty[key] = value;
        return clone;
    }

    private static DrawingAnchor CloneWithOffset(DrawingAnchor source, int distanceDelta, DateTime baseTime, DateTime nextTime, bool clearRealTime = false)
    {
        var clone = Clone(source);
        // A zero delta becomes 1, so a clone never lands on its source's distance.
        clone.Distance = source.Distance + (distanceDelta == 0 ? 1 : distanceDelta);
        if (clearRealTime) clone.RealTime = DateTime.MinValue;
        else if (baseTime != DateTime.MinValue && nextTime != DateTime.MinValue) clone.RealTime = source.RealTime.AddTicks(nextTime.Ticks - baseTime.Ticks);
        // The display time is reset to the new real time, which is MinValue when the real time was
        // cleared.
        clone.CurrentDisplayTime = clone.RealTime;
        return clone;
    }
}
