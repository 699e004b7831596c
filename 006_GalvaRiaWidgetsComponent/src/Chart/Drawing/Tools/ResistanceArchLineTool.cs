/*
 * Draws a resistance arch, where the first anchor is the centre and the second anchor sets the
 * base radius and which half the semicircles open toward. Render and HitTest each rebuild the same
 * geometry from the projected anchors through CreateLegacyGeometry. That method turns each
 * non-zero ratio into a radius and orders the arcs by ratio, largest first. Render then fills the
 * bands between neighbouring arcs, strokes every semicircle, draws a dotted centre-to-anchor line
 * and can label each arc. The ratios come from the item's multi-line settings, then a
 * comma-separated "ArchScales" attribute, then the defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using GalvaRia.UI;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>阻力弧线：两个锚点建立半圆方向，多线曲线作为半径倍率同心绘制。</summary>
internal class ResistanceArchLineTool : DrawingToolBase {
    /// <summary>
    /// Fallback ratios, used when the multi-line settings are empty and no ArchScales entry parses.
    /// </summary>
    private static readonly double[] DefaultScales = [0.382, 0.500, 0.618, 1.000];
    /// <summary>弧线端点与标签文字之间的最小视觉间隙。</summary>
    private const double LabelVisibleGap = 1;

    public override DrawingToolType ToolType => DrawingToolType.ResistanceArchLine;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "阻力弧线";
    public override string IconKey => FigmaIconKeys.DrawLineArc16;
    public override DrawingToolCategory Category => DrawingToolCategory.Shapes;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj) {
        if (item.KeyPoints.Count < 2) {
            return;
        }

        var geometry = CreateLegacyGeometry(item, proj);
        // An empty arc list ends rendering, so the dotted centre line is skipped as well.
        if (geometry.Arcs.Count == 0) {
            return;
        }

        // The fills go down before the strokes and labels, so the outlines stay visible on top of
        // them.
        DrawLegacyBackground(dc, item, geometry);

        foreach (var arc in geometry.Arcs) {
            dc.DrawGeometry(
                null,
                DrawingToolHelper.CreateSharedMultiLinePen(item.Style),
                CreateArcGeometry(geometry.Center, arc.Radius, geometry.IsUpperHalf));
        }

        dc.DrawLine(CreateDottedPen(item.Style), geometry.Center, geometry.Second);

        if (DrawingToolHelper.ShouldShowMark(item)) {
            foreach (var arc in geometry.Arcs) {
                // With no custom label, the ratio is shown with three decimals, so 1 becomes
                // "1.000".
                var label = string.IsNullOrWhiteSpace(arc.Config.Label)
                    ? arc.Config.Value.ToString("F3")
                    : arc.Config.Label;
                var text = DrawingToolHelper.CreateMarkText(item, label);
                var origin = ResolveLabelOrigin(geometry.Center, arc.Radius, geometry.IsUpperHalf,
                    new Size(text.Width, text.Height), text.Extent, text.OverhangAfter);
                DrawingToolHelper.DrawStyledText(dc, item, text, origin);
            }
        }
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj) {
        if (item.KeyPoints.Count < 2) {
            return false;
        }

        var geometry = CreateLegacyGeometry(item, proj);
        // The dotted centre-to-anchor segment is selectable on its own, before any arc is checked.
        if (DrawingToolHelper.PointToSegmentDistance(pt, geometry.Center, geometry.Second) <= tolerance) {
            return true;
        }

        // A point hits an arc when its distance from the centre is within tolerance of that radius
        // and it lies on the drawn side. For centre (100,100), radius 50, upper half and tolerance
        // 3, (100,52) hits, while (100,148) misses because it is below the centre.
        return geometry.Arcs.Any(arc => {
            var distance = DrawingToolHelper.Distance(pt, geometry.Center);
            return (geometry.IsUpperHalf
                       ? pt.Y <= geometry.Center.Y + tolerance
                       : pt.Y >= geometry.Center.Y - tolerance) &&
                   Math.Abs(distance - arc.Radius) <= tolerance;
        });
    }

    internal static IReadOnlyList<MultiLineItem> ResolveLegacyLines(DrawingItem item) {
        // Multi-line settings with at least one line take priority over the ArchScales attribute.
        if (item.MultiLines is { Lines.Count: > 0 }) {
            return DrawingToolHelper.ResolveMultiLines(item, DefaultScales);
        }

        if (item.ExtraAttributes.TryGetValue("ArchScales", out var raw)) {
            var scales = new List<double>();
            // Entries that fail an invariant-culture parse are dropped, so "0.5, x,1" yields
            // ratios 0.5 and 1 with indices 1 and 2.
            foreach (var text in raw.Split(',', StringSplitOptions.None)) {
                if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var scale)) {
                    scales.Add(scale);
                }
            }

            // If no entry parsed, control falls through to the defaults.
            if (scales.Count > 0) {
                return scales.Select((scale, index) => new MultiLineItem { Index = index + 1, Value = scale, IsVisible = true }).ToArray();
            }
        }

        return DrawingToolHelper.ResolveMultiLines(item, DefaultScales);
    }

    private static ResistanceArchGeometry CreateLegacyGeometry(
        DrawingItem item,
        IDrawingProjection proj) {
        var center = proj.Project(item.KeyPoints[0]);
        var second = proj.Project(item.KeyPoints[1]);
        // Avalonia screen Y grows downward, so a second anchor above the centre selects the upper
        // half.
        var isUpperHalf = second.Y < center.Y;
        var arcs = ResolveLegacyLines(item)
            .Where(line => Math.Abs(line.Value) > 1e-10)
            .Select(line => {
                // The point is mirrored through the centre, away from the second anchor, and only
                // its distance is used. The radius is therefore the absolute ratio times the
                // anchor distance: anchors 100 px apart with ratio 0.618 give 61.8.
                var radiusPoint = new Point(
                    center.X + (center.X - second.X) * line.Value,
                    center.Y + (center.Y - second.Y) * line.Value);
                return new ResistanceArchArc(DrawingToolHelper.Distance(center, radiusPoint), line);
            })
            .OrderByDescending(arc => arc.Config.Value)
            .ToArray();
        return new ResistanceArchGeometry(center, second, isUpperHalf, arcs);
    }

    /// <summary>
    /// Centres the label horizontally on the centre point. In the upper half the text sits above
    /// the arc's top, and in the lower half below its bottom, each with a LabelVisibleGap margin.
    /// For centre (200,200), radius 50, text 40×12 and zero overhang, the upper origin is
    /// (180,137).
    /// </summary>
    internal static Point ResolveLabelOrigin(
        Point center,
        double radius,
        bool isUpperHalf,
        Size textSize,
        double textExtent,
        double overhangAfter) {
        return isUpperHalf
            ? new Point(center.X - textSize.Width / 2, center.Y - radius - LabelVisibleGap - textSize.Height - overhangAfter)
            : new Point(center.X - textSize.Width / 2,
                center.Y + radius + LabelVisibleGap - textSize.Height - overhangAfter + textExtent);
    }

    /// <summary>
    /// The upper half runs clockwise from left to right, which passes over the top in Y-down space.
    /// The lower half runs from right to left.
    /// </summary>
    private static StreamGeometry CreateArcGeometry(Point center, double radius, bool isUpperHalf) {
        var geometry = new StreamGeometry();
        using var ctx = geometry.Open();
        var start = isUpperHalf ? new Point(center.X - radius, center.Y) : new Point(center.X + radius, center.Y);
        var end = isUpperHalf ? new Point(center.X + radius, center.Y) : new Point(center.X - radius, center.Y);
        ctx.BeginFigure(start, false);
        ctx.ArcTo(end, new Size(radius, radius), 0, false, SweepDirection.Clockwise);
        return geometry;
    }

    /// <summary>
    /// Each fill covers the band between an arc and the next arc inward, and the last arc is filled
    /// down to the centre.
    /// </summary>
    private static void DrawLegacyBackground(DrawingContext dc, DrawingItem item, ResistanceArchGeometry geometry) {
        for (var index = 0; index < geometry.Arcs.Count; index++) {
            var arc = geometry.Arcs[index];
            // A null or non-positive opacity means the band is not filled.
            if (arc.Config.Opacity is not > 0) {
                continue;
            }

            var innerRadius = index < geometry.Arcs.Count - 1 ? geometry.Arcs[index + 1].Radius : 0;
            // Duplicate ratios give equal radii, which would make an empty band, so that band is
            // skipped.
            if (arc.Radius <= innerRadius) {
                continue;
            }

            var brush = DrawingToolHelper.CreateLegacyFillBrush(item.Style, arc.Config);
            dc.DrawGeometry(
                brush,
                null,
                CreateAnnularHalfGeometry(geometry.Center, arc.Radius, innerRadius, geometry.IsUpperHalf));
        }
    }

    /// <summary>
    /// Builds a closed half ring from the outer arc, a line inward, and the inner arc traced back
    /// counter-clockwise. When innerRadius is 0 it becomes a half disc through the centre.
    /// </summary>
    private static StreamGeometry CreateAnnularHalfGeometry(
        Point center,
        double outerRadius,
        double innerRadius,
        bool isUpperHalf) {
        var geometry = new StreamGeometry();
        using var ctx = geometry.Open();
        var outerStart = isUpperHalf ? new Point(center.X - outerRadius, center.Y) : new Point(center.X + outerRadius, center.Y);
        var outerEnd = isUpperHalf ? new Point(center.X + outerRadius, center.Y) : new Point(center.X - outerRadius, center.Y);
        var innerStart = isUpperHalf ? new Point(center.X - innerRadius, center.Y) : new Point(center.X + innerRadius, center.Y);
        var innerEnd = isUpperHalf ? new Point(center.X + innerRadius, center.Y) : new Point(center.X - innerRadius, center.Y);

        ctx.BeginFigure(outerStart, true);
        ctx.ArcTo(outerEnd, new Size(outerRadius, outerRadius), 0, false, SweepDirection.Clockwise);
        if (innerRadius > 0) {
            ctx.LineTo(innerEnd);
            ctx.ArcTo(innerStart, new Size(innerRadius, innerRadius), 0, false, SweepDirection.CounterClockwise);
        } else {
            ctx.LineTo(center);
        }

        ctx.LineTo(outerStart);
        ctx.EndFigure(true);
        return geometry;
    }

    private static Pen CreateDottedPen(DrawingStyle style) {
        return DrawingToolHelper.CreateSharedMultiLinePen(style, DrawingDashStyle.Dotted2);
    }

    /// <summary>
    /// Projected anchors, the chosen half and the arcs, shared by Render and HitTest.
    /// </summary>
    private sealed record ResistanceArchGeometry(
        Point Center,
        Point Second,
        bool IsUpperHalf,
        IReadOnlyList<ResistanceArchArc> Arcs);

    private sealed record ResistanceArchArc(double Radius, MultiLineItem Config);
}
