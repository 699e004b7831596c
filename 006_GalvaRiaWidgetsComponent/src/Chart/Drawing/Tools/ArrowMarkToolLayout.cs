/*
 * Computes the arrow outline, its bounding box and the label layout shared by the up and down
 * arrow marks, so drawing and hit testing agree. Each method takes the projected anchor and isUp.
 * With isUp, the tip sits on the anchor, the body extends 25 units downward and the label goes
 * below it. Without it, everything is mirrored above the anchor.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal static class ArrowMarkToolLayout
{
    /// <summary>
    /// Sizes are in screen units: the head is 18 wide and 11 deep, the shaft 8 wide, and the whole
    /// arrow 25 long from tip to tail.
    /// </summary>
    internal const double ArrowHalfWidth = 9d;
    internal const double ArrowShoulderOffset = 11d;
    internal const double ArrowShaftHalfWidth = 4d;
    internal const double ArrowLength = 25d;
    internal const double TextGap = 8d;

    internal static StreamGeometry CreateArrowGeometry(Point anchor, bool isUp)
    {
        // Screen Y grows downward, so +1 builds the shape below the tip and -1 above it.
        var sign = isUp ? 1d : -1d;
        var geometry = new StreamGeometry();
        using var context = geometry.Open();
        // The outline has seven vertices: the tip, then the right head corner, the right shaft
        // corners, the left shaft corners and the left head corner, closed back to the tip.
        context.BeginFigure(anchor, isFilled: true);
        context.LineTo(
            new Point(
                anchor.X + ArrowHalfWidth,
                anchor.Y + ArrowShoulderOffset * sign),
            isStroked: true);
        context.LineTo(
            new Point(
                anchor.X + ArrowShaftHalfWidth,
                anchor.Y + ArrowShoulderOffset * sign),
            isStroked: true);
        context.LineTo(
            new Point(
                anchor.X + ArrowShaftHalfWidth,
                anchor.Y + ArrowLength * sign),
            isStroked: true);
        context.LineTo(
            new Point(
                anchor.X - ArrowShaftHalfWidth,
                anchor.Y + ArrowLength * sign),
            isStroked: true);
        context.LineTo(
            new Point(
                anchor.X - ArrowShaftHalfWidth,
                anchor.Y + ArrowShoulderOffset * sign),
            isStroked: true);
        context.LineTo(
            new Point(
                anchor.X - ArrowHalfWidth,
                anchor.Y + ArrowShoulderOffset * sign),
            isStroked: true);
        context.EndFigure(isClosed: true);
        return geometry;
    }

    internal static Rect ResolveArrowBounds(Point anchor, bool isUp)
    {
        // For anchor (100,50), up gives (91,50,18,25) and down gives (91,25,18,25).
        return isUp
            ? new Rect(
                anchor.X - ArrowHalfWidth,
                anchor.Y,
                ArrowHalfWidth * 2d,
                ArrowLength)
            : new Rect(
                anchor.X - ArrowHalfWidth,
                anchor.Y - ArrowLength,
                ArrowHalfWidth * 2d,
                ArrowLength);
    }

    internal static Point ResolveTextOrigin(Point anchor, Size textSize, bool isUp)
    {
        // The text is centred on the anchor X. Down must subtract the text height: anchor
        // (100,200) with text 40 by 14 gives (80,153), so the bottom edge sits 33 above the
        // anchor.
        return isUp
            ? new Point(
                anchor.X - textSize.Width / 2d,
                anchor.Y + ArrowLength + TextGap)
            : new Point(
                anchor.X - textSize.Width / 2d,
                anchor.Y - ArrowLength - TextGap - textSize.Height);
    }

    internal static Rect ResolveTextRect(DrawingItem item, Point anchor, bool isUp)
    {
        var displayText = DrawingToolHelper.ResolveTextDisplayContent(item);
        var hasConfiguredText = !string.IsNullOrEmpty(item.LineName);
        var text = CreateText(item, displayText, !hasConfiguredText, isUp);
        var origin = ResolveTextOrigin(anchor, new Size(text.Width, text.Height), isUp);
        // Padding of TextGap on the left and right and 5 above and below makes the hit box larger
        // than the text itself.
        return new Rect(
            origin.X - TextGap,
            origin.Y - 5d,
            text.Width + TextGap * 2d,
            text.Height + 10d);
    }

    internal static string ResolveGuideTextBrushKey(bool isUp)
    {
        return isUp ? "Brush.Red5" : "Brush.Green5";
    }

    /// <summary>
    /// Placeholder text takes the direction's theme brush, while real text takes the style's text
    /// brush. The font size comes from the item in both cases.
    /// </summary>
    internal static FormattedText CreateText(DrawingItem item, string text, bool isGuideText, bool isUp)
        => DrawingToolHelper.CreateFormattedText(
            item,
            text,
            DrawingToolHelper.ResolveFontSize(item),
            isGuideText
                ? Themes.Brushes[ResolveGuideTextBrushKey(isUp)]
                : DrawingToolHelper.GetTextBrush(item.Style));
}
