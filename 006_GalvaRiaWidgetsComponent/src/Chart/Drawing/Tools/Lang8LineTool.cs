/*
 * Draws a two-anchor tool whose rendered vertices come from
 * DrawingLegacyAnchorRules.ResolveLangRenderAnchors on every call rather than from stored extra
 * points. Render strokes a line between each pair of consecutive projected vertices and HitTest
 * measures the cursor against those same segments, so both stay consistent as long as they use the
 * same resolver and projection.
 */
using System;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using static GalvaRia.Widgets.Component.Chart.Drawing.Tools.DrawingToolHelper;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>郎氏八线 — 2 anchor points.
/// 渲染用的线段端点由锚点运行时推导，不保存为额外锚点。</summary>
internal class Lang8LineTool : DrawingToolBase
{
    #region DrawingToolBase overrides

    public override DrawingToolType ToolType => DrawingToolType.Lang8Line;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "郎氏八线";
    public override string IconKey => GalvaRia.UI.FigmaIconKeys.DrawLineWave8_16;
    public override DrawingToolCategory Category => DrawingToolCategory.TimeAndPrice;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        // An item with fewer than two key points is skipped entirely.
        if (item.KeyPoints.Count < 2) return;

        var pen = CreatePen(item.Style);
        var showMark = ShouldShowMark(item, true);
        var renderAnchors = DrawingLegacyAnchorRules.ResolveLangRenderAnchors(item);
        Point? previousPoint = null;
        // Segments join neighbouring derived anchors in order; n anchors produce n − 1 lines and,
        // with marks on, n − 1 segment marks.
        for (var i = 0; i < renderAnchors.Count; i++)
        {
            var currentPoint = proj.Project(renderAnchors[i]);
            if (previousPoint != null)
            {
                var start = previousPoint.Value;
                dc.DrawLine(pen, start, currentPoint);
                if (showMark)
                    DrawLegacySegmentPriceMark(dc, item, proj, start, currentPoint);
            }

            previousPoint = currentPoint;
        }

        // After the loop the last segment gets one more mark call with the end and start reversed,
        // so it is marked in both directions.
        if (showMark && renderAnchors.Count >= 2)
        {
            DrawLegacySegmentPriceMark(dc, item, proj,
                proj.Project(renderAnchors[^1]),
                proj.Project(renderAnchors[^2]));
        }
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return false;
        var renderAnchors = DrawingLegacyAnchorRules.ResolveLangRenderAnchors(item);
        // Returns on the first segment within tolerance of the cursor; if fewer than two anchors
        // are derived, nothing is tested and the result is false.
        for (var i = 1; i < renderAnchors.Count; i++)
        {
            if (PointToSegmentDistance(pt, proj.Project(renderAnchors[i - 1]), proj.Project(renderAnchors[i])) <= tolerance)
                return true;
        }

        return false;
    }

    #endregion
}
