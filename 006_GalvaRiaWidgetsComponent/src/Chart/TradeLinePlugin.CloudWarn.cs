/*
 * Draws a horizontal warning line across the chart's plot area, with an inline row above it made
 * of a bell icon, a text tag and, when actions are shown, lock and delete icons. Draw picks the
 * label and dash style from the visual state, fits the tag to the available width, lays the row
 * out from the left or mirrored to the right, paints it, and returns the row and action rectangles
 * for hit testing. CloudWarnLineStateResolver turns hover, drag, menu and lock flags into the
 * state Draw consumes. The tag shadow is cached in static fields shared by all calls.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Business.Chart;
using GalvaRia.CompositeControl;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart;

internal static class CloudWarnLineVisual
{
    private const double RowHeight = 17;
    private const double IconSide = 13;
    private const double IconTopOffset = 2;
    private const double IconToTagGap = 3;
    private const double TagToActionGap = 8;
    private const double ActionGap = 7;
    private const double TagPaddingX = 5;
    private const double TagCornerRadius = 4;
    private const double RowToLineGap = 1;
    private const double DefaultWarnLineThickness = 0.5;
    private const double EmphasizedWarnLineThickness = 1;
    private const double TagShadowBlur = 5;
    private const double PreviewPointerSide = 16;

    private static readonly DashStyle DefaultWarnDashStyle =
        new([6, 6], 0);

    private static readonly DashStyle EmphasizedWarnDashStyle =
        new([3, 3], 0);

    /// <summary>
    /// Cached shadow shared across every Draw call; rebuilt only on first use or when the themed
    /// shadow color changes.
    /// </summary>
    private static BoxShadows _tagShadow;
    private static Color _tagShadowColor;
    private static bool _hasTagShadow;

    internal static CloudWarnLineVisualBounds Draw(DrawingContext dc, Rect plotArea, double lineY,
        string compactText, string conditionText, bool placeOnRight, CloudWarnLineVisualState state)
    {
        var showActions = state is CloudWarnLineVisualState.HoveredUnlocked
            or CloudWarnLineVisualState.HoveredLocked;
        var locked = state is CloudWarnLineVisualState.HoveredLocked;
        // The Default state shows the compact text; both hovered states show the longer condition
        // text.
        var labelText = state == CloudWarnLineVisualState.Default ? compactText : conditionText;
        var lineBrush = Themes.Brushes[BrushKeys.TextPrimary]!;
        var warnLinePen = new Pen(lineBrush,
            state == CloudWarnLineVisualState.Default ? DefaultWarnLineThickness : EmphasizedWarnLineThickness,
            state == CloudWarnLineVisualState.Default ? DefaultWarnDashStyle : EmphasizedWarnDashStyle);
        dc.DrawLine(warnLinePen, new Point(plotArea.Left, lineY), new Point(plotArea.Right, lineY));

        // The row sits just above the line, clamped to stay inside the plot. For example, lineY
        // 100 gives 100 - 17 - 1 = 82 unless that is above Top or below Bottom - 17.
        var rowTop = Math.Clamp(lineY - RowHeight - RowToLineGap, plotArea.Top, plotArea.Bottom - RowHeight);
        var tagText = CreateTagText(labelText);
        var tagWidth = tagText.Width + TagPaddingX * 2;
        var actionsWidth = GetActionsWidth(showActions);
        // Width left for the tag once the bell, its gap and any actions are reserved. For a
        // 300-wide plot with actions shown: 300 - 13 - 3 - 41 = 243.
        var availableContentWidth = Math.Max(0,
            plotArea.Right - plotArea.Left - IconSide - IconToTagGap - actionsWidth);
        tagWidth = Math.Min(tagWidth, availableContentWidth);
        // When no room is left for the tag, nothing but the line is drawn, and the default bounds
        // (empty row, no lock or delete rect) are returned.
        if (tagWidth <= 0)
        {
            return default;
        }

        var layout = CreateRowLayout(plotArea, rowTop, tagWidth, actionsWidth, showActions, placeOnRight);
        DrawIcon(dc, FigmaIconKeys.CommonBell24, layout.Bell, BrushKeys.IconSecondary);
        var tagShadow = GetTagShadow();
        dc.DrawRectangle(Themes.Brushes[BrushKeys.White8], new Pen(Themes.Brushes[BrushKeys.Border40], 1), new RoundedRect(layout.Tag, TagCornerRadius), tagShadow);
        // The clip is one unit inside the tag so that text cut short by the narrowed width does
        // not paint over the border.
        using (dc.PushClip(layout.Tag.Deflate(1)))
            dc.DrawText(tagText, new Point(layout.Tag.Left + TagPaddingX, layout.Tag.Top + (RowHeight - tagText.Height) / 2));

        if (layout.Lock is { } lockRect)
        {
            DrawIcon(dc, locked ? FigmaIconKeys.CommonLock24 : FigmaIconKeys.StatusUnlocked24, lockRect,
                BrushKeys.IconSecondary);
        }

        if (layout.Delete is { } deleteRect)
        {
            DrawIcon(dc, FigmaIconKeys.CommonDelete24, deleteRect, BrushKeys.IconSecondary);
        }

        // The row rectangle spans the laid-out icons and tag at row height; the caller uses it and
        // the optional action rects for hit testing.
        return new CloudWarnLineVisualBounds(new Rect(layout.Left, rowTop, layout.Right - layout.Left, RowHeight),
            layout.Lock, layout.Delete);
    }

    /// <summary>
    /// With actions this is 8 + 13 + 7 + 13 = 41; without them the row reserves no action space.
    /// </summary>
    private static double GetActionsWidth(bool showActions) =>
        showActions ? TagToActionGap + IconSide + ActionGap + IconSide : 0;

    private static InlineRowLayout CreateRowLayout(Rect plotArea, double rowTop, double tagWidth,
        double actionsWidth, bool showActions, bool placeOnRight)
    {
        var totalWidth = IconSide + IconToTagGap + tagWidth + actionsWidth;
        // Right placement starts the row so it ends at the plot's right edge, but never left of
        // the plot's left edge.
        var rowLeft = placeOnRight ? Math.Max(plotArea.Left, plotArea.Right - totalWidth) : plotArea.Left;

        // The right-side layout is mirrored: reading left to right it goes delete, lock, tag,
        // bell, so the bell ends up at the outer edge.
        if (placeOnRight)
        {
            var cursor = rowLeft;
            var actionRects = new List<Rect>();
            if (showActions)
            {
                var deleteRect = CreateIconRect(cursor, rowTop);
                actionRects.Add(deleteRect);
                cursor = deleteRect.Right + ActionGap;
                var lockRect = CreateIconRect(cursor, rowTop);
                actionRects.Add(lockRect);
                cursor = lockRect.Right + TagToActionGap;
            }

            var tagRect = new Rect(cursor, rowTop, tagWidth, RowHeight);
            var bellRect = CreateIconRect(tagRect.Right + IconToTagGap, rowTop);
            // Index 1 is the lock and index 0 the delete rect; casting to Rect? makes both null
            // when no actions were added.
            return new InlineRowLayout(bellRect, tagRect, actionRects.Cast<Rect?>().ElementAtOrDefault(1),
                actionRects.Cast<Rect?>().ElementAtOrDefault(0), rowLeft, bellRect.Right);
        }

        var bell = CreateIconRect(rowLeft, rowTop);
        var tag = new Rect(bell.Right + IconToTagGap, rowTop, tagWidth, RowHeight);
        Rect? @lock = null;
        Rect? delete = null;
        if (showActions)
        {
            @lock = CreateIconRect(tag.Right + TagToActionGap, rowTop);
            delete = CreateIconRect(@lock.Value.Right + ActionGap, rowTop);
        }

        // Without actions the row ends at the tag's right edge.
        var rowRight = delete?.Right ?? tag.Right;
        return new InlineRowLayout(bell, tag, @lock, delete, rowLeft, rowRight);
    }

    internal static bool ShouldPlaceOnRight(DateTime now)
    {
        return !TradeLinePlugin.LabelOnLeftSide(now);
    }

    private static BoxShadows GetTagShadow()
    {
        // Only a solid-color brush yields a shadow; any other brush type draws the tag without
        // one.
        if (Themes.Brushes[BrushKeys.Purple10] is not ISolidColorBrush brush)
            return default;
        if (!_hasTagShadow || _tagShadowColor != brush.Color)
        {
            _tagShadow = new BoxShadows(new BoxShadow
            {
                OffsetX = 0, OffsetY = 0, Blur = TagShadowBlur, Color = brush.Color
            });
            _tagShadowColor = brush.Color;
            _hasTagShadow = true;
        }

        return _tagShadow;
    }

    private readonly record struct InlineRowLayout(Rect Bell, Rect Tag, Rect? Lock, Rect? Delete,
        double Left, double Right);

    internal static void DrawPreviewPointer(DrawingContext dc, Point pointer, Rect plotArea)
    {
        // The icon is centered on the pointer horizontally. Vertically, pointer.Y - 17 + 1 equals
        // pointer.Y - 16, so the 16-unit icon's bottom rests on the pointer, with both axes
        // clamped inside the plot.
        var left = Math.Clamp(pointer.X - PreviewPointerSide / 2, plotArea.Left, plotArea.Right - PreviewPointerSide);
        var top = Math.Clamp(pointer.Y - RowHeight + RowToLineGap,
            plotArea.Top, plotArea.Bottom - PreviewPointerSide);
        DrawIcon(dc, FigmaIconKeys.CommonEditSquare24,
            new Rect(left, top, PreviewPointerSide, PreviewPointerSide), BrushKeys.IconActive);
    }

    private static FormattedText CreateTagText(string text) => new(
        text,
        CultureInfo.CurrentCulture,
        FlowDirection.LeftToRight,
        new Typeface(Themes.Fonts.DefaultFontFamily),
        Themes.Fonts[FontKeys.Smallest],
        Themes.Brushes[BrushKeys.TextPrimary]
    );

    private static Rect CreateIconRect(double left, double rowTop) =>
        new(left, rowTop + IconTopOffset, IconSide, IconSide);

    private static void DrawIcon(DrawingContext dc, string iconKey, Rect iconRect,
        string brushKey = BrushKeys.IconSecondary)
    {
        // Icon geometries must be loaded before the lookup in SourceGeometry.Current.
        GalvaRiaUiInstaller.EnsureFigmaIconsLoaded();
        var icon = SourceGeometry.Current[iconKey];
        if (icon is null || icon.Bounds.Width <= 0 || icon.Bounds.Height <= 0)
            return;

        // Uniform scale that fits the geometry inside the rect while keeping its aspect ratio. A
        // 24 by 24 geometry in a 13 by 13 rect scales by 13/24.
        var scale = Math.Min(iconRect.Width / icon.Bounds.Width, iconRect.Height / icon.Bounds.Height);
        var scaledWidth = icon.Bounds.Width * scale;
        var scaledHeight = icon.Bounds.Height * scale;
        // Centers the scaled icon in the rect and subtracts the scaled bounds origin, so geometry
        // not starting at 0,0 still lands centered.
        var translateX = iconRect.Left + (iconRect.Width - scaledWidth) / 2 - icon.Bounds.X * scale;
        var translateY = iconRect.Top + (iconRect.Height - scaledHeight) / 2 - icon.Bounds.Y * scale;
        // The scale is applied first and the translation second, so the offsets above are in
        // already-scaled units.
        var transform = Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(translateX, translateY);
        using (dc.PushTransform(transform))
            dc.DrawGeometry(Themes.Brushes[brushKey], null, icon);
    }
}

internal static class CloudWarnLineStateResolver
{
    internal static CloudWarnLineVisualState Resolve(bool isHovered, bool isDragging,
        bool isContextMenuOpen, bool isLocked)
    {
        // Dragging or an open context menu keeps the actions visible even when the pointer is not
        // hovering.
        var showActions = isHovered || isDragging || isContextMenuOpen;
        if (!showActions) return CloudWarnLineVisualState.Default;
        return isLocked ? CloudWarnLineVisualState.HoveredLocked : CloudWarnLineVisualState.HoveredUnlocked;
    }
}

/// <summary>
/// Hit-test result of Draw: the whole row, plus lock and delete rects that are null when actions
/// are hidden.
/// </summary>
internal readonly record struct CloudWarnLineVisualBounds(Rect Row, Rect? Lock, Rect? Delete);
