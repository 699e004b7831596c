/*
 * Draws a Fibonacci time-zone study from two anchors: their horizontal pixel gap is multiplied by
 * each step, and a vertical line is drawn at the first anchor's X plus that product. Render reads
 * the steps through ResolveMultiLines and HitTest through ResolveFibTimeSteps, and both calls are
 * seeded with DefaultFibs.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>
/// 斐波那契时间工具。
/// 按两次点击产生的 X 间距推导时间序列。
/// </summary>
internal class FibTimeTool : DrawingToolBase
{
    /// <summary>
    /// Multipliers of the anchor gap; step 1 lands exactly on the second anchor.
    /// </summary>
    private static readonly double[] DefaultFibs = { 1, 2, 3, 5, 8, 13, 21 };
    public override DrawingToolType ToolType => DrawingToolType.FibPeriodLine;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "斐波纳契时间";
    public override string IconKey => FigmaIconKeys.DrawLineFibPeriod16;
    public override DrawingToolCategory Category => DrawingToolCategory.TimeAndPrice;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return;

        var p1 = proj.Project(item.KeyPoints[0]);
        var p2 = proj.Project(item.KeyPoints[1]);
        // The gap is signed, so a second click left of the first puts the lines on the left; e.g.
        // X 100 and 120 give gap 20, and step 5 gives x = 100 + 20 × 5 = 200.
        double gap = p2.X - p1.X;
        Rect bounds = proj.PlotArea;
        bool showMark = DrawingToolHelper.ShouldShowMark(item, defaultValue: true);

        // The first anchor gets its own line, labelled "0", drawn with the main pen rather than
        // the shared multi-line pen.
        DrawPeriodLine(dc, item, p1.X, "0", bounds, showMark);

        foreach (MultiLineItem line in DrawingToolHelper.ResolveMultiLines(item, DefaultFibs))
        {
            double period = System.Math.Abs(line.Value);
            // Negative steps are folded to positive, and zero steps are skipped because they would
            // fall on the "0" line.
            if (System.Math.Abs(period) < 1e-10) continue;

            double x = p1.X + gap * period;
            // Lines outside the plot edges are dropped, not clamped.
            if (x < bounds.Left || x > bounds.Right) continue;

            dc.DrawLine(DrawingToolHelper.CreateSharedMultiLinePen(item.Style), new Point(x, bounds.Top), new Point(x, bounds.Bottom));

            if (showMark)
            {
                // A blank custom label falls back to the step value, e.g. 1.5 shows as "1.5".
                string label = string.IsNullOrWhiteSpace(line.Label) ? period.ToString("0.###") : line.Label;
                DrawingToolHelper.DrawMarkText(dc, item, label, new Point(x + 2, bounds.Top + 2), 10.0);
            }
        }
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return false;

        var p1 = proj.Project(item.KeyPoints[0]);
        var p2 = proj.Project(item.KeyPoints[1]);
        // Only X is compared, so a hit anywhere in the full-height column of a line counts.
        if (System.Math.Abs(pt.X - p1.X) <= tolerance) return true;

        double gap = p2.X - p1.X;
        double[] fibs = DrawingToolHelper.ResolveFibTimeSteps(item, DefaultFibs);
        foreach (double fib in fibs)
        {
            double x = p1.X + gap * fib;
            if (System.Math.Abs(pt.X - x) <= tolerance)
                return true;
        }

        return false;
    }

    private static void DrawPeriodLine(DrawingContext dc,
        DrawingItem item, double x, string label, Rect bounds, bool showMark)
    {
        if (x < bounds.Left || x > bounds.Right) return;
        dc.DrawLine(DrawingToolHelper.CreatePen(item.Style), new Point(x, bounds.Top), new Point(x, bounds.Bottom));
        if (showMark)
        {
            DrawingToolHelper.DrawMarkText(dc, item, label, new Point(x + 2, bounds.Top + 2), 10.0);
        }
    }
}
