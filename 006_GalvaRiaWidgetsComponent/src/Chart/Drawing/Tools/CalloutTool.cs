/*
 * Draws and hit-tests a callout: a rounded text box whose top-left corner sits at the second key
 * point, with a tail toward the first key point. ResolveLayout is the one place that projects both
 * points, measures the wrapped text and sizes the box. Render, HitTest, ResolveTextBoxRect and the
 * width handle all work from its result and dispose it after each use. The box width is either
 * measured from the text or fixed by a width stored in the item's ExtraAttributes when the handle
 * on the box's right edge is dragged. Padding and corner radius are read from text-box theme
 * metrics on every call.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using System.Globalization;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>
/// 标注：第一个关键点为箭头指向点，第二个关键点为文字框位置。
/// </summary>
internal class CalloutTool : DrawingToolBase
{
    /// <summary>
    /// Per-call result of ResolveLayout, where Tip holds the projected first key point and Bounds
    /// holds the box. It owns the TextLayout, so every caller takes it with using.
    /// </summary>
    private readonly record struct CalloutLayout(TextLayout Text, Point TextOrigin, Rect Bounds, Point Tip, double CornerRadius) : IDisposable
    {
        public void Dispose() => Text.Dispose();
    }

    /// <summary>
    /// ExtraAttributes key for the manual text width, stored as an invariant-culture string; if it
    /// is absent or not positive, the width follows the text.
    /// </summary>
    private const string BoxWidthKey = "TextWidth";
    /// <summary>
    /// Lower clamp in DragExtraHandle, so dragging left cannot collapse the text area.
    /// </summary>
    private const double MinimumTextWidth = 20;
    private static readonly string HorizontalPaddingMetricKey = FxComponentThemeTokens.MetricKey("avalonia.input.textBox", "Padding.X");
    private static readonly string VerticalPaddingMetricKey = FxComponentThemeTokens.MetricKey("avalonia.input.textBox", "Padding.Y");
    private static readonly string CornerRadiusMetricKey = FxComponentThemeTokens.MetricKey("avalonia.input.textBox", "Radius.Medium");

    public override GalvaRia.Interface.Chart.DrawingToolType ToolType => GalvaRia.Interface.Chart.DrawingToolType.Callout;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "标注";
    public override string IconKey => FigmaIconKeys.DrawLineCallout16;
    public override DrawingToolCategory Category => DrawingToolCategory.Annotations;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
        {
            return;
        }

        using var layout = ResolveLayout(item, proj);
        // While text is being edited the fill is dropped, which also turns the tail into a plain
        // line below; the box itself is skipped then.
        var backgroundBrush = !item.IsTextEditing && item.Style.BackgroundEnabled ? DrawingToolHelper.GetBackgroundBrush(item.Style) : null;
        // Null when the tip lies inside or on the box, in which case no tail is drawn.
        var tailBase = ResolveTailBase(layout.Bounds, layout.Tip, layout.CornerRadius);
        if (tailBase != null)
        {
            // A filled box gets a filled triangular tail in the same brush. The tail is drawn
            // before the box, so the box covers the triangle's base.
            if (backgroundBrush != null)
            {
                dc.DrawGeometry(backgroundBrush, null, CreateTailGeometry(layout.Tip, tailBase.Value));
            }
            else
            {
                // Without a fill, the tail is a single stroke from the tip to the middle of the
                // tail base.
                dc.DrawLine(DrawingToolHelper.CreatePen(item.Style), layout.Tip, ResolveTailCenter(tailBase.Value));
            }
        }

        var borderPen = item.IsTextEditing ? null : DrawingToolHelper.CreateBorderPen(item.Style);
        // A selected callout with no configured border falls back to the line pen, so its outline
        // stays visible.
        if (borderPen == null && item.IsSelected && !item.IsTextEditing)
        {
            borderPen = DrawingToolHelper.CreatePen(item.Style);
        }
        if (!item.IsTextEditing)
        {
            dc.DrawRectangle(backgroundBrush, borderPen, new RoundedRect(layout.Bounds, layout.CornerRadius, layout.CornerRadius));
            // The placeholder text still sizes the box but is not drawn; only real content is.
            if (ShouldRenderTextContent(item))
            {
                DrawingToolHelper.DrawStyledText(dc, item, layout.Text, layout.TextOrigin);
            }
        }
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
        {
            return false;
        }

        using var layout = ResolveLayout(item, proj);
        // The whole box, grown by the tolerance, counts as a hit, whether filled or not.
        if (layout.Bounds.Inflate(tolerance).Contains(pt))
        {
            return true;
        }

        // The tail is tested only along its center stroke, the same segment Render draws when the
        // box is unfilled, not across the filled triangle.
        var tailBase = ResolveTailBase(layout.Bounds, layout.Tip, layout.CornerRadius);
        return tailBase.HasValue
               && DrawingToolHelper.PointToSegmentDistance(pt, layout.Tip, ResolveTailCenter(tailBase.Value)) <= tolerance;
    }

    internal static Rect ResolveTextBoxRect(DrawingItem item, IDrawingProjection proj)
    {
        using var layout = ResolveLayout(item, proj);
        return layout.Bounds;
    }

    internal static string ResolveDisplayText(DrawingItem item)
    {
        // Trailing empty lines are dropped so they add no height; an empty result falls back to a
        // placeholder prompt.
        var text = DrawingToolHelper.TrimTrailingEmptyLines(item.LineName ?? string.Empty);
        return string.IsNullOrEmpty(text) ? "双击输入文字" : text;
    }

    private static bool ShouldRenderTextContent(DrawingItem item)
    {
        return !string.IsNullOrWhiteSpace(DrawingToolHelper.TrimTrailingEmptyLines(item.LineName ?? string.Empty));
    }

    internal static (Point First, Point Second)? ResolveTailBase(Rect bounds, Point tip, double cornerRadius)
    {
        // Strict comparisons against each edge, so a tip lying exactly on an edge counts as
        // inside.
        var isLeft = tip.X < bounds.Left;
        var isRight = tip.X > bounds.Right;
        var isTop = tip.Y < bounds.Top;
        var isBottom = tip.Y > bounds.Bottom;
        if (!isLeft && !isRight && !isTop && !isBottom)
        {
            return null;
        }

        // Clamped like the layout radius, so the base never exceeds half the shorter side.
        var radius = Math.Min(cornerRadius, Math.Min(bounds.Width / 2, bounds.Height / 2));
        var centerX = bounds.X + (bounds.Width / 2);
        var centerY = bounds.Y + (bounds.Height / 2);
        // A diagonal position puts the base across the rounded corner, one radius along each
        // adjacent edge; for bounds (0,0,100,40), radius 6 and a tip at (-10,-10) this gives (6,0)
        // and (0,6).
        if (isLeft && isTop)
        {
            return (new Point(bounds.Left + radius, bounds.Top), new Point(bounds.Left, bounds.Top + radius));
        }

        if (isRight && isTop)
        {
            return (new Point(bounds.Right - radius, bounds.Top), new Point(bounds.Right, bounds.Top + radius));
        }

        if (isRight && isBottom)
        {
            return (new Point(bounds.Right, bounds.Bottom - radius), new Point(bounds.Right - radius, bounds.Bottom));
        }

        if (isLeft && isBottom)
        {
            return (new Point(bounds.Left + radius, bounds.Bottom), new Point(bounds.Left, bounds.Bottom - radius));
        }

        // A straight side gets a 2×radius segment centred on that side; with the same bounds and a
        // tip at (-20,20) the base runs from (0,14) to (0,26).
        if (isLeft)
        {
            return (new Point(bounds.Left, centerY - radius), new Point(bounds.Left, centerY + radius));
        }

        if (isRight)
        {
            return (new Point(bounds.Right, centerY - radius), new Point(bounds.Right, centerY + radius));
        }

        if (isTop)
        {
            return (new Point(centerX - radius, bounds.Top), new Point(centerX + radius, bounds.Top));
        }

        // Only the case where the tip is below the box, and on no other side, reaches this line.
        return (new Point(centerX - radius, bounds.Bottom), new Point(centerX + radius, bounds.Bottom));
    }

    /// <summary>
    /// 暴露一个水平控制点，专门用于控制右侧文字框宽度，满足“右侧可拖文字框宽度”的需求。
    /// </summary>
    public override IReadOnlyList<Point> GetExtraHandles(DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
        {
            return null;
        }

        // A single handle at the midpoint of the box's right edge; its index 0 is the only one
        // DragExtraHandle accepts.
        var textBox = ResolveTextBoxRect(item, proj);
        return
        [
            new Point(textBox.Right, textBox.Y + (textBox.Height / 2))
        ];
    }

    protected override double HandleHitRadius => 8;

    public override void DragExtraHandle(DrawingItem item, int handleIndex, Point screenPos, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2 || handleIndex != 0)
        {
            return;
        }

        // The second key point is the box's left edge, so the width is measured from it.
        var rightAnchor = proj.Project(item.KeyPoints[1]);
        // Subtracting both paddings keeps the box's right edge under the cursor: with the left
        // edge at 100, the cursor at 300 and padding 8, the stored width is 184. The result is
        // clamped to at least 20.
        var width = Math.Max(MinimumTextWidth, screenPos.X - rightAnchor.X - (ResolveHorizontalPadding() * 2));
        // Invariant culture matches the parse in ResolveBoxWidth, so the stored value reads back
        // the same under any locale.
        item.ExtraAttributes[BoxWidthKey] = width.ToString(CultureInfo.InvariantCulture);
    }

    public override bool OnExtraHandleDragComplete(DrawingItem item) => true;

    public override DrawingControlPointMovement GetExtraHandleMovement(DrawingItem item, int handleIndex)
        => DrawingControlPointMovement.HorizontalOnly;

    public override StandardCursorType GetExtraHandleCursor(DrawingItem item, int handleIndex, IDrawingProjection projection)
        => StandardCursorType.SizeWestEast;

    private static CalloutLayout ResolveLayout(DrawingItem item, IDrawingProjection proj)
    {
        // The first key point becomes the tail tip, and the box's top-left corner is placed at the
        // second.
        var anchor = proj.Project(item.KeyPoints[0]);
        var tip = proj.Project(item.KeyPoints[1]);
        var text = ResolveDisplayText(item);
        var fontSize = DrawingToolHelper.ResolveFontSize(item, GalvaRia.UI.Themes.Fonts[FontKeys.Normal]);
        var manualWidth = ResolveBoxWidth(item);
        // A manual width of 0 leaves wrapping to the helper, and the measured text width is then
        // used for the box.
        var styledText = DrawingToolHelper.CreateWrappingTextLayout(item.Style, text, fontSize, manualWidth);
        var explicitWidth = manualWidth > 0 ? manualWidth : styledText.Width;
        var padding = ResolveHorizontalPadding();
        var verticalPadding = ResolveVerticalPadding();
        var textOrigin = new Point(tip.X + padding, tip.Y + verticalPadding);
        // The box is the text size plus padding on both sides: text 100 wide and 20 high, with
        // paddings 8 and 4, gives a 116 × 28 box.
        var bounds = new Rect(tip.X, tip.Y, explicitWidth + (padding * 2), styledText.Height + (verticalPadding * 2));
        // The radius is capped at half the shorter side, so the rounded corners cannot overlap.
        var cornerRadius = Math.Min(ResolveCornerRadius(), Math.Min(bounds.Width / 2, bounds.Height / 2));
        return new CalloutLayout(styledText, textOrigin, bounds, anchor, cornerRadius);
    }

    private static double ResolveBoxWidth(DrawingItem item)
    {
        // Missing, unparsable or non-positive values all return 0, which means automatic width.
        if (item.ExtraAttributes.TryGetValue(BoxWidthKey, out var widthText)
            && double.TryParse(widthText, NumberStyles.Float, CultureInfo.InvariantCulture, out var width)
            && width > 0)
        {
            return width;
        }

        return 0;
    }

    private static StreamGeometry CreateTailGeometry(Point tip, (Point First, Point Second) tailBase)
    {
        var geometry = new StreamGeometry();
        using var context = geometry.Open();
        // A filled, closed triangle from the tip to both base points.
        context.BeginFigure(tip, true);
        context.LineTo(tailBase.First, true);
        context.LineTo(tailBase.Second, true);
        context.EndFigure(true);
        return geometry;
    }

    private static Point ResolveTailCenter((Point First, Point Second) tailBase) => new(
        (tailBase.First.X + tailBase.Second.X) / 2,
        (tailBase.First.Y + tailBase.Second.Y) / 2);

    private static double ResolveHorizontalPadding() => GalvaRia.UI.Themes.Doubles[HorizontalPaddingMetricKey];

    private static double ResolveVerticalPadding() => GalvaRia.UI.Themes.Doubles[VerticalPaddingMetricKey];

    private static double ResolveCornerRadius() => GalvaRia.UI.Themes.Doubles[CornerRadiusMetricKey];
}
