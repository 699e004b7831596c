/*
 * Draws and hit-tests a three-anchor pitchfork on a chart. Render and HitTest each rebuild the
 * screen geometry through CreateLegacyGeometry from the projected anchors, so what is drawn and
 * what is hit match. That geometry takes its offsets from ResolvePitchforkRenderLines, which
 * orders the configured lines by Index and keeps only the visible ones. Each offset is then placed
 * on both sides of the midpoint of B–C, and each side is sorted by descending scale so that
 * background bands fill the gaps between neighbouring lines. ResolvePitchforkLines is a separate
 * resolver that always returns exactly three lines, padding with defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>
/// 安德鲁斯叉 —— 三锚点 pitchfork（keyPoints[0]=A 根，[1]=B 支，[2]=C 支）。
///
/// 画法：
/// 1. 支轴 B–C 实线；相邻平行线之间绘制背景带
/// 2. 从 A 发出经过中点 M=(B+C)/2 的主轴
/// 3. 每条平行线 = 过 M 沿 B–C 方向偏移 × scale 的主轴平移
/// 4. scale 不为 1 的平行线使用点线
/// </summary>
internal class AndrewsPitchforkTool : DrawingToolBase
{
    public override DrawingToolType ToolType    => DrawingToolType.AndrewPichforkLine;
    /// <summary>
    /// Until the third anchor exists, Render only draws a preview segment, and HitTest reports no
    /// hit.
    /// </summary>
    public override int RequiredAnchorCount     => 3;
    public override string DisplayName          => "安德鲁斯叉";
    public override string IconKey              => FigmaIconKeys.DrawLineAndrewsPitchfork16;
    public override DrawingToolCategory Category => DrawingToolCategory.AndrewsPitchfork;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        // With two anchors the pitchfork is still being placed, so only a solid A–B preview
        // segment is drawn.
        if (item.KeyPoints.Count < 2) return;

        if (item.KeyPoints.Count < 3)
        {
            var previewStart = proj.Project(item.KeyPoints[0]);
            var previewEnd = proj.Project(item.KeyPoints[1]);
            dc.DrawLine(DrawingToolHelper.CreateSharedMultiLinePen(item.Style, DrawingDashStyle.Solid), previewStart, previewEnd);
            return;
        }

        var geometry = CreateLegacyGeometry(item, proj);
        if (geometry.Lines.Count == 0) return;

        // Bands are painted before any line so that the lines stay on top of the fills.
        DrawLegacyBackgrounds(dc, item.Style, geometry);

        foreach (var line in geometry.Lines)
        {
            var penToUse = CreateLegacyPitchforkPen(item.Style, line.ForceDotted);
            dc.DrawLine(penToUse, line.Start, line.End);

            if (DrawingToolHelper.ShouldShowMark(item, defaultValue: true)
                && !string.IsNullOrWhiteSpace(line.Config?.Label))
            {
                // The label sits just up and to the left of the line's screen end, with a fixed
                // offset of 42 and 10 pixels.
                DrawingToolHelper.DrawMarkText(dc, item, line.Config!.Label!,
                    new Avalonia.Point(line.End.X - 42, line.End.Y - 10), 10);
            }
        }

        var penToConnect = DrawingToolHelper.CreateSharedMultiLinePen(item.Style, DrawingDashStyle.Solid);
        // Connectors are the B–C segment plus, for non-extended pitchforks, the dotted links from
        // B and C to the outermost branch lines. Only the dotted links get the dotted pen.
        foreach (var line in geometry.Connectors)
        {
            dc.DrawLine(line.ForceDotted ? CreateLegacyPitchforkPen(item.Style, forceDotted: true) : penToConnect,
                line.Start, line.End);
        }
    }

    /// <summary>
    /// Returns exactly three lines. Visible lines are ordered by Index, with zero or negative
    /// indices last and ties kept in list order, and the first three are taken. Fewer visible lines
    /// are padded with clones of the first one (or of the default scale-0 line), whose values
    /// follow the slot: 0, then 1, then -1. For example, one visible line gives that line plus
    /// clones with scales 1 and -1.
    /// </summary>
    internal static IReadOnlyList<MultiLineItem> ResolvePitchforkLines(DrawingItem item)
    {
        var defaults = BuildDefaultPitchforkLines();
        if (item.MultiLines == null || item.MultiLines.Lines.Count == 0)
            return defaults;

        var orderedByVisibility = item.MultiLines.Lines
            .OrderBy(line => line.Index > 0 ? line.Index : int.MaxValue)
            .ThenBy(line => item.MultiLines.Lines.IndexOf(line))
            .Where(line => line.IsVisible)
            .ToArray();

        if (orderedByVisibility.Length >= 3)
            return orderedByVisibility.Take(3).ToArray();

        var lines = new List<MultiLineItem>(3);
        lines.AddRange(orderedByVisibility);

        while (lines.Count < 3)
        {
            lines.Add(CloneAsPitchforkLine(lines.Count > 0 ? lines[0] : defaults[0], lines.Count));
        }

        return lines;
    }

    private static MultiLineItem[] BuildDefaultPitchforkLines() =>
    [
        BuildDefaultPitchforkLine(1, 0d),
        BuildDefaultPitchforkLine(2, 1d),
        BuildDefaultPitchforkLine(3, -1d),
    ];

    private static MultiLineItem BuildDefaultPitchforkLine(int index, double value) => new()
    {
        Index = index,
        Value = value,
        IsVisible = true,
    };

    /// <summary>
    /// The clone copies the source's styling, label, price and extra attributes. Its Index and
    /// Value are set from the slot, and it is always visible.
    /// </summary>
    private static MultiLineItem CloneAsPitchforkLine(MultiLineItem source, int zeroBasedIndex)
    {
        var clone = new MultiLineItem
        {
            Index = zeroBasedIndex + 1,
            Value = zeroBasedIndex switch
            {
                0 => 0d,
                1 => 1d,
                _ => -1d,
            },
            IsVisible = true,
            BrushKey = source.BrushKey,
            Opacity = source.Opacity,
            Width = source.Width,
            DashStyle = source.DashStyle,
            Label = source.Label,
            Price = source.Price,
        };

        foreach (var attribute in source.ExtraAttributes)
        {
            clone.ExtraAttributes[attribute.Key] = attribute.Value;
        }

        return clone;
    }

    /// <summary>
    /// Both the drawn lines and the connectors count, and a hit is any segment within tolerance of
    /// the point.
    /// </summary>
    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 3) return false;

        var geometry = CreateLegacyGeometry(item, proj);
        return geometry.Lines.Any(line => DrawingToolHelper.PointToSegmentDistance(pt, line.Start, line.End) <= tolerance)
            || geometry.Connectors.Any(line => DrawingToolHelper.PointToSegmentDistance(pt, line.Start, line.End) <= tolerance);
    }

    /// <summary>
    /// M is the midpoint of B and C, and (mainDxRaw, mainDyRaw) is half of C−B. A line with scale s
    /// passes through M − half·s on the upper side and M + half·s on the lower side, always in the
    /// direction A→M. So scale 1 gives lines through B and through C, scale 0 gives lines through
    /// M, and scale -1 swaps B and C.
    /// </summary>
    private static PitchforkGeometry CreateLegacyGeometry(DrawingItem item, IDrawingProjection proj)
    {
        var a = proj.Project(item.KeyPoints[0]);
        var b = proj.Project(item.KeyPoints[1]);
        var c = proj.Project(item.KeyPoints[2]);
        var bounds = proj.PlotArea;
        var lines = ResolvePitchforkRenderLines(item);

        var centerScreen = new Point((b.X + c.X) / 2, (b.Y + c.Y) / 2);
        var mainDxRaw = (double)(c.X - b.X) / 2;
        var mainDyRaw = (double)(c.Y - b.Y) / 2;

        var dir = new Point(centerScreen.X - a.X, centerScreen.Y - a.Y);
        // If A lands on M the direction is zero, so a horizontal direction is used instead to keep
        // the lines defined.
        if (Math.Abs(dir.X) < 1e-10 && Math.Abs(dir.Y) < 1e-10) dir = new Point(1, 0);

        var sideLines = new List<PitchforkLine>();
        var connectors = new List<PitchforkLine>
        {
            new(b, c, null, ForceDotted: false),
        };

        var (centerStart, centerEnd) = BuildPitchforkScreenLine(a, dir, item.ExtendLine, bounds);
        sideLines.Add(new PitchforkLine(centerStart, centerEnd, null, ForceDotted: false));

        // Both sides are seeded with the median line at scale 0 and sequence 0, so bands can be
        // filled against it. It has no config, so it is not drawn a second time as a branch line.
        var upperLines = new List<PitchforkBranchLine>(lines.Count + 1)
        {
            new(centerStart, centerEnd, null, 0, 0),
        };
        var lowerLines = new List<PitchforkBranchLine>(lines.Count + 1)
        {
            new(centerStart, centerEnd, null, 0, 0),
        };

        var sequence = 1;

        foreach (var candidate in lines)
        {
            var scale = candidate.Value;
            var midStart = new Point(centerScreen.X - (mainDxRaw * scale), centerScreen.Y - (mainDyRaw * scale));
            var midEnd = new Point(centerScreen.X + (mainDxRaw * scale), centerScreen.Y + (mainDyRaw * scale));
            var upper = BuildPitchforkScreenLine(midStart, dir, item.ExtendLine, bounds);
            var lower = BuildPitchforkScreenLine(midEnd, dir, item.ExtendLine, bounds);

            upperLines.Add(new PitchforkBranchLine(upper.Start, upper.End, candidate, scale, sequence));
            lowerLines.Add(new PitchforkBranchLine(lower.Start, lower.End, candidate, scale, sequence));
            sequence++;
        }

        // After sorting, with the default scales 0, 1 and -1, each side runs: 1 (seq 2), median
        // (seq 0), 0 (seq 1), -1 (seq 3).
        upperLines.Sort(CompareLegacyBranchOrder);
        lowerLines.Sort(CompareLegacyBranchOrder);

        foreach (var line in upperLines)
        {
            AddLegacyBranchRenderLine(sideLines, line);
        }

        foreach (var line in lowerLines)
        {
            AddLegacyBranchRenderLine(sideLines, line);
        }

        // These dotted connectors join the start of the highest-scale line on each side to B and
        // to C. They are added only when the lines are not extended and at least one offset line
        // exists.
        if (!item.ExtendLine && upperLines.Count > 1)
        {
            connectors.Add(new PitchforkLine(upperLines[0].Start, b, null, ForceDotted: true));
            connectors.Add(new PitchforkLine(c, lowerLines[0].Start, null, ForceDotted: true));
        }

        return new PitchforkGeometry(sideLines, connectors, upperLines, lowerLines, bounds);
    }

    private static void DrawLegacyBackgrounds(DrawingContext dc, DrawingStyle style, PitchforkGeometry geometry)
    {
        DrawLegacyBranchBackgrounds(dc, style, geometry.UpperLines, geometry.Bounds);
        DrawLegacyBranchBackgrounds(dc, style, geometry.LowerLines, geometry.Bounds);
    }

    /// <summary>
    /// A band is drawn between each pair of neighbouring sorted lines and styled with the earlier
    /// line's config. Pairs whose scales differ by less than 0.01 are skipped. With the default
    /// scales, this fills median-to-scale-1 and scale-0-to-scale-minus-1, and skips the overlapping
    /// median and scale-0 pair.
    /// </summary>
    private static void DrawLegacyBranchBackgrounds(
        DrawingContext dc,
        DrawingStyle style,
        IReadOnlyList<PitchforkBranchLine> lines,
        Avalonia.Rect bounds)
    {
        for (var i = 1; i < lines.Count; i++)
        {
            var previous = lines[i - 1];
            var current = lines[i];
            if (Math.Abs(previous.Scale - current.Scale) < 0.01)
            {
                continue;
            }

            DrawingToolHelper.DrawLegacyBandPolygon(
                dc,
                style,
                previous.Config,
                previous.Start,
                previous.End,
                current.End,
                current.Start,
                bounds);
        }
    }

    /// <summary>
    /// Lines are the stroked segments. UpperLines and LowerLines are the sorted branch lists,
    /// including the median seed, and are used only for the band fills.
    /// </summary>
    private sealed record PitchforkGeometry(
        IReadOnlyList<PitchforkLine> Lines,
        IReadOnlyList<PitchforkLine> Connectors,
        IReadOnlyList<PitchforkBranchLine> UpperLines,
        IReadOnlyList<PitchforkBranchLine> LowerLines,
        Avalonia.Rect Bounds);

    private sealed record PitchforkLine(Point Start, Point End, MultiLineItem? Config, bool ForceDotted);

    /// <summary>
    /// Sequence is 0 for the median seed and 1, 2, … in candidate order. It breaks ties between
    /// lines with equal scales.
    /// </summary>
    private sealed record PitchforkBranchLine(Point Start, Point End, MultiLineItem? Config, double Scale, int Sequence);

    /// <summary>
    /// Sorts by descending scale, then by ascending sequence, so the median seed comes before
    /// configured scale-0 lines.
    /// </summary>
    private static int CompareLegacyBranchOrder(PitchforkBranchLine left, PitchforkBranchLine right)
    {
        var scaleCompare = right.Scale.CompareTo(left.Scale);
        return scaleCompare != 0 ? scaleCompare : left.Sequence.CompareTo(right.Sequence);
    }

    /// <summary>
    /// The median seed and any zero-scale line are left out, because the median line is already
    /// drawn. Any line whose scale is not 1 is drawn dotted.
    /// </summary>
    private static void AddLegacyBranchRenderLine(List<PitchforkLine> target, PitchforkBranchLine line)
    {
        if (line.Config == null || Math.Abs(line.Scale) < 1e-10)
        {
            return;
        }

        target.Add(new PitchforkLine(line.Start, line.End, line.Config, Math.Abs(line.Scale - 1d) > 1e-10));
    }

    /// <summary>
    /// A stable insertion sort by Index, where zero or negative indices count as largest. Each line
    /// goes in before the first entry with a strictly larger index, so equal indices keep their
    /// input order. Unlike ResolvePitchforkLines, this does not cap or pad the list, so hiding
    /// every line gives an empty list and leaves only the median line and the B–C segment.
    /// </summary>
    internal static IReadOnlyList<MultiLineItem> ResolvePitchforkRenderLines(DrawingItem item)
    {
        if (item.MultiLines == null || item.MultiLines.Lines.Count == 0)
        {
            return BuildDefaultPitchforkLines();
        }

        var ordered = new List<MultiLineItem>(item.MultiLines.Lines.Count);
        foreach (var line in item.MultiLines.Lines)
        {
            var lineIndex = line.Index > 0 ? line.Index : int.MaxValue;
            var insertIndex = ordered.Count;
            for (var i = 0; i < ordered.Count; i++)
            {
                var existingIndex = ordered[i].Index > 0 ? ordered[i].Index : int.MaxValue;
                if (lineIndex < existingIndex)
                {
                    insertIndex = i;
                    break;
                }
            }

            ordered.Insert(insertIndex, line);
        }

        var visible = new List<MultiLineItem>(ordered.Count);
        foreach (var line in ordered)
        {
            if (line.IsVisible)
            {
                visible.Add(line);
            }
        }

        return visible;
    }

    /// <summary>
    /// The sample point one direction step from the anchor sets the slope, so lines sharing a
    /// direction are parallel. The line is extended in both directions when extendLine is set;
    /// otherwise it is drawn as a ray from the anchor.
    /// </summary>
    private static (Point Start, Point End) BuildPitchforkScreenLine(Point anchor, Point direction, bool extendLine, Avalonia.Rect bounds)
    {
        var sample = new Point(anchor.X + direction.X, anchor.Y + direction.Y);
        return extendLine
            ? DrawingToolHelper.ExtendToScreenBounds(anchor, sample, bounds)
            : DrawingToolHelper.ExtendRayToScreenBounds(anchor, sample, bounds);
    }

    private static Pen CreateLegacyPitchforkPen(DrawingStyle style, bool forceDotted) =>
        DrawingToolHelper.CreateSharedMultiLinePen(
            style,
            forceDotted ? DrawingDashStyle.Dotted2 : DrawingDashStyle.Solid);
}
