/*
 * Renders a one-anchor downward arrow mark with an optional label, and hit-tests it. The outline,
 * bounds and label placement all come from ArrowMarkToolLayout with isUp false. So the tip touches
 * the anchor, the body rises above it, and the label sits above the body. The label is left out
 * while the item's text is being edited.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal class ArrowMarkDownTool : DrawingToolBase
{
    public override DrawingToolType ToolType => DrawingToolType.ArrowMarkDown;
    public override int RequiredAnchorCount => 1;
    public override string DisplayName => "向下箭头";
    public override string IconKey => FigmaIconKeys.DrawLineDownArrow16;
    public override DrawingToolCategory Category => DrawingToolCategory.Annotations;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 1) return;

        var anchor = proj.Project(item.KeyPoints[0]);
        var fill = item.Style.BackgroundEnabled ? DrawingToolHelper.GetBackgroundBrush(item.Style) : null;
        var pen = DrawingToolHelper.CreateBorderPen(item.Style);
        var geometry = ArrowMarkToolLayout.CreateArrowGeometry(anchor, isUp: false);
        dc.DrawGeometry(fill, pen, geometry);

        if (!item.IsTextEditing)
        {
            DrawArrowText(dc, item, anchor);
        }
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 1) return false;
        var anchor = proj.Project(item.KeyPoints[0]);
        // The 18 by 25 arrow box is grown by tolerance on every side before the click is tested.
        var arrowBounds = ArrowMarkToolLayout.ResolveArrowBounds(anchor, isUp: false).Inflate(tolerance);
        if (arrowBounds.Contains(pt))
        {
            return true;
        }

        // A click inside the padded label box also selects the mark.
        var textRect = ArrowMarkToolLayout.ResolveTextRect(item, anchor, isUp: false).Inflate(tolerance);
        return textRect.Contains(pt);
    }

    private static void DrawArrowText(DrawingContext dc, DrawingItem item, Point anchor)
    {
        if (!DrawingToolHelper.ShouldRenderTextContent(item))
        {
            return;
        }

        // Without a LineName the placeholder prompt is shown in the direction's guide brush and
        // drawn plainly. A set name goes through DrawStyledText, so the item's text styling
        // applies.
        var hasConfiguredText = !string.IsNullOrEmpty(item.LineName);
        var displayText = hasConfiguredText ? item.LineName ?? string.Empty : "双击输入文字";
        var text = ArrowMarkToolLayout.CreateText(item, displayText, !hasConfiguredText, isUp: false);
        var origin = ArrowMarkToolLayout.ResolveTextOrigin(anchor, new Size(text.Width, text.Height), isUp: false);
        if (hasConfiguredText)
        {
            DrawingToolHelper.DrawStyledText(dc, item, text, origin);
            return;
        }

        dc.DrawText(text, origin);
    }
}
