/*
 * Supplies chart drawing tools with brushes, pens, typefaces and formatted text built from a
 * DrawingStyle or DrawingItem. It also provides the geometry those tools need: hit-test distances,
 * extending lines and rays to a view rectangle by parametric clipping, and tracing rectangle
 * corners so band fills follow the frame. Pens and typefaces are cached per style object, and
 * formatted texts per item, in ConditionalWeakTables. Both tables are replaced with empty ones
 * whenever the theme manager reports a theme, token or font change, so later lookups rebuild
 * against the new theme. Tool options are read as boolean strings from an item's ExtraAttributes
 * through the key constants declared here.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

using Avalonia;
using Avalonia.Media;

using GalvaRia.Business.CodeDecimal;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal static class DrawingToolHelper
{
    /// <summary>
    /// Tolerance for deciding that a point lies on a bounds edge and for skipping corners that
    /// coincide with a path end. BuildRulerLabel also uses it to avoid dividing by a start price
    /// near zero.
    /// </summary>
    private const double BoundaryEpsilon = 0.00000001d;
    /// <summary>
    /// These caps do not evict single entries: when a cache reaches its cap, it is emptied
    /// completely before the next entry is added.
    /// </summary>
    private const int MaxCachedPensPerStyle = 16;
    private const int MaxCachedTextsPerItem = 32;

    /// <summary>
    /// These fields are not readonly because OnRenderResourcesChanged swaps in new tables. Readers
    /// go through Volatile.Read so they see the latest table. Entries are weakly tied to their
    /// style or item and go away when that object is collected.
    /// </summary>
    private static ConditionalWeakTable<DrawingStyle, StyleResourceCache> _styleResourceCaches = new();
    private static ConditionalWeakTable<DrawingItem, ItemFormattedTextCache> _formattedTextCaches = new();

    /// <summary>
    /// Subscribed once per process through the static constructor. Any of the three events drops
    /// every cached pen, typeface and text.
    /// </summary>
    static DrawingToolHelper()
    {
        GalvaRia.UI.ThemeManager.Current.ThemeChanged += OnRenderResourcesChanged;
        GalvaRia.UI.ThemeManager.Current.TokenChanged += OnRenderResourcesChanged;
        GalvaRia.UI.ThemeManager.Current.FontChanged += OnRenderResourcesChanged;
    }

    /// <summary>
    /// Shown by ResolveTextDisplayContent when the item has no LineName.
    /// </summary>
    public const string EmptyTextPlaceholder = "双击输入文字";
    public const double HitTolerance = 5;
    public const string YDataType20480 = "20480";
    /// <summary>
    /// Keys into DrawingItem.ExtraAttributes, read through GetExtraBool and HasExtraBool.
    /// </summary>
    public const string MarkShowKey = "MarkShow";
    public const string ShowPriceDiffKey = "ShowPriceDiff";
    public const string ShowPercentKey = "ShowPercent";
    public const string ShowBarsKey = "ShowBars";
    public const string ExtendLeftKey = "IsExtendLeftLine";
    public const string ExtendRightKey = "IsExtendRightLine";
    public const string ExtendUpKey = "IsExtendUpLine";
    public const string ExtendDownKey = "IsExtendDownLine";
    public const string ExtendStartKey = "IsExtendStart";
    public const string ExtendEndKey = "IsExtendEnd";
    public const string ArrowStartKey = "IsArrowStart";
    public const string ArrowEndKey = "IsArrowEnd";
    public const string PercentModeKey = "IsPercentMode";
    public const string IdKey = "_id";
    public const string LineTypeKey = "_lineType";
    public const string LineColorKey = "_lineColor";
    public const string BackgroundColorKey = "_backgroundColor";

    public static string ResolveTextDisplayContent(DrawingItem item) =>
        !string.IsNullOrEmpty(item.LineName) ? item.LineName : EmptyTextPlaceholder;

    /// <summary>
    /// Combined with ResolveTextDisplayContent, an item with an empty name draws text only while
    /// selected, and that text is the placeholder.
    /// </summary>
    public static bool ShouldRenderTextContent(DrawingItem item) =>
        !string.IsNullOrEmpty(item.LineName) || item.IsSelected;

    /// <summary>
    /// Works backwards from the end. Each pass skips trailing tabs and spaces. If a line break (\n,
    /// \r\n or a lone \r) comes before them, both the break and the whitespace are cut and the loop
    /// repeats. Otherwise the whitespace is kept and the loop stops. Example: "ab \n \r\n\t"
    /// returns "ab ", because the space after b belongs to a content line. If nothing is cut, the
    /// same string instance is returned; empty input returns unchanged.
    /// </summary>
    internal static string TrimTrailingEmptyLines(string text)
    {
        int end = text.Length;

        while (end > 0)
        {
            int lineEnd = end;
            while (lineEnd > 0 && text[lineEnd - 1] is '\t' or ' ')
            {
                lineEnd--;
            }

            if (lineEnd > 0 && text[lineEnd - 1] == '\n')
            {
                end = lineEnd - 1;
                if (end > 0 && text[end - 1] == '\r')
                {
                    end--;
                }

                continue;
            }

            if (lineEnd > 0 && text[lineEnd - 1] == '\r')
            {
                end = lineEnd - 1;
                continue;
            }

            break;
        }

        return end == text.Length ? text : text[..end];
    }

    public static double Distance(Point a, Point b) => Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));

    /// <summary>
    /// The line, background and opacity variants all fall back to the "Brush.DataTrendLine" theme
    /// key when the style colour does not resolve.
    /// </summary>
    public static SolidColorBrush GetLineBrush(DrawingStyle style) =>
        ResolveDrawingBrush(style.LineColor, style.LineOpacity, "Brush.DataTrendLine");

    public static SolidColorBrush GetBackgroundBrush(DrawingStyle style) =>
        ResolveDrawingBrush(style.BackgroundColor, style.BackgroundOpacity, "Brush.DataTrendLine");

    public static SolidColorBrush GetLineBrushWithOpacity(DrawingStyle style, double opacity) =>
        ResolveDrawingBrush(style.LineColor, opacity, "Brush.DataTrendLine");

    /// <summary>
    /// Maps 0–255 onto 0–1; for example, 128 gives about 0.502.
    /// </summary>
    public static SolidColorBrush GetLineBrushWithOpacity(DrawingStyle style, byte opacityByte)
    {
        double opacity = opacityByte / 255d;
        return ResolveDrawingBrush(style.LineColor, opacity, "Brush.DataTrendLine");
    }

    /// <summary>
    /// Despite the name, this returns a cached Pen. Repeated calls with the same style and settings
    /// get the same instance until the cache is cleared, so changing the returned pen would affect
    /// other drawings.
    /// </summary>
    public static Pen CreatePen(DrawingStyle style) => GetOrCreatePen(
        style,
        style.LineColor,
        style.LineOpacity,
        "Brush.DataTrendLine",
        style.LineWidth,
        style.DashStyle);

    /// <summary>
    /// forcedDashStyle replaces the style's dash setting. The dash style is part of the cache key,
    /// so the override gets its own pen.
    /// </summary>
    public static Pen CreateSharedMultiLinePen(DrawingStyle style, DrawingDashStyle? forcedDashStyle = null) => GetOrCreatePen(
        style,
        style.LineColor,
        style.LineOpacity,
        "Brush.DataTrendLine",
        style.LineWidth,
        forcedDashStyle ?? style.DashStyle);

    /// <summary>
    /// Rectangle, TrueCircle and Ellipse return false; every other tool type returns true.
    /// </summary>
    public static bool SupportsConfigurableDashStyle(DrawingToolType toolType) => toolType switch
    {
        DrawingToolType.Rectangle => false,
        DrawingToolType.TrueCircle => false,
        DrawingToolType.Ellipse => false,
        _ => true
    };

    /// <summary>
    /// The brush comes from line.BrushKey, which may be a colour literal or a theme key. Opacity
    /// comes from the line, or from the style when the line has none. style.LineColor is the
    /// fallback colour.
    /// </summary>
    public static SolidColorBrush CreateLegacyFillBrush(DrawingStyle style, MultiLineItem line) =>
        GetBrushFromKey(line.BrushKey, line.Opacity ?? style.LineOpacity, style.LineColor);

    /// <summary>
    /// Fills a horizontal strip between each pair of consecutive lines, painted with the brush of
    /// the later line in the pair. It needs at least two lines. Y values are clamped to bounds, so
    /// strips entirely off-screen collapse to zero height and are skipped. Example: lines resolving
    /// to y 50 and 120, where the second has opacity 0.3, give a rectangle from y 50 with height
    /// 70. The width is clamped at 0 if endX is left of startX.
    /// </summary>
    public static void DrawLegacyHorizontalBandBackgrounds(
        DrawingContext dc,
        DrawingStyle style,
        IReadOnlyList<MultiLineItem> lines,
        double startX,
        double endX,
        Rect bounds,
        Func<MultiLineItem, double> resolveY)
    {
        if (lines.Count < 2)
        {
            return;
        }

        for (int index = 1; index < lines.Count; index++)
        {
            MultiLineItem line = lines[index];
            // The negated pattern is true both for a null Opacity and for zero or negative values,
            // so such lines get no fill.
            if (line.Opacity is not > 0)
            {
                continue;
            }

            // Both ends are clamped before ordering, so a pair that lies fully above or below the
            // bounds ends up with equal Y values.
            double previousY = Math.Clamp(resolveY(lines[index - 1]), bounds.Top, bounds.Bottom);
            double currentY = Math.Clamp(resolveY(line), bounds.Top, bounds.Bottom);
            double y = Math.Min(previousY, currentY);
            double bottom = Math.Max(previousY, currentY);
            if (bottom <= y)
            {
                continue;
            }

            SolidColorBrush brush = CreateLegacyFillBrush(style, line);
            dc.DrawRectangle(
                brush,
                null,
                new Rect(startX, y, Math.Max(0, endX - startX), bottom - y));
        }
    }

    /// <summary>
    /// Builds one closed figure: firstStart, firstEnd, secondEnd, secondStart, then back to the
    /// start. When a pair of segment ends both lie on the bounds edge, the rectangle corners along
    /// the shorter way between them are inserted. This makes the fill run along the frame instead
    /// of cutting a diagonal across it. Nothing is drawn when fillLine is null or its opacity is
    /// not positive.
    /// </summary>
    public static void DrawLegacyBandPolygon(
        DrawingContext dc,
        DrawingStyle style,
        MultiLineItem? fillLine,
        Point firstStart,
        Point firstEnd,
        Point secondEnd,
        Point secondStart,
        Rect bounds)
    {
        if (fillLine is not { Opacity: > 0 })
        {
            return;
        }

        StreamGeometry geometry = new();
        using (StreamGeometryContext context = geometry.Open())
        {
            context.BeginFigure(firstStart, isFilled: true);
            context.LineTo(firstEnd, isStroked: true);
            AppendShortestBoundaryCorners(context, firstEnd, secondEnd, bounds);
            context.LineTo(secondEnd, isStroked: true);
            context.LineTo(secondStart, isStroked: true);
            AppendShortestBoundaryCorners(context, secondStart, firstStart, bounds);
            context.EndFigure(isClosed: true);
        }

        dc.DrawGeometry(CreateLegacyFillBrush(style, fillLine), null, geometry);
    }

    private static void AppendShortestBoundaryCorners(
        StreamGeometryContext context,
        Point firstEnd,
        Point secondEnd,
        Rect bounds)
    {
        // If either point lies off the edge, no corners are added and the figure joins the two
        // points directly.
        if (!IsPointOnBoundary(firstEnd, bounds) || !IsPointOnBoundary(secondEnd, bounds))
        {
            return;
        }

        // A rectangle has at most four corners, so a fixed stack buffer holds every possible
        // result.
        Span<Point> corners = stackalloc Point[4];
        int count = ResolveShortestBoundaryCorners(firstEnd, secondEnd, bounds, corners);
        for (int index = 0; index < count; index++)
        {
            context.LineTo(corners[index], isStroked: true);
        }
    }

    /// <summary>
    /// True when the point is within BoundaryEpsilon of the top or bottom edge and inside the
    /// horizontal span, or within BoundaryEpsilon of the left or right edge and inside the vertical
    /// span. Interior points and points outside the rectangle return false.
    /// </summary>
    private static bool IsPointOnBoundary(Point point, Rect bounds)
    {
        bool horizontalMatch = point.X >= bounds.Left - BoundaryEpsilon && point.X <= bounds.Right + BoundaryEpsilon;
        bool verticalMatch = point.Y >= bounds.Top - BoundaryEpsilon && point.Y <= bounds.Bottom + BoundaryEpsilon;

        return (horizontalMatch && (Math.Abs(point.Y - bounds.Top) < BoundaryEpsilon || Math.Abs(point.Y - bounds.Bottom) < BoundaryEpsilon)) ||
               (verticalMatch && (Math.Abs(point.X - bounds.Left) < BoundaryEpsilon || Math.Abs(point.X - bounds.Right) < BoundaryEpsilon));
    }

    /// <summary>
    /// A blank TextColor falls back to LineColor, and a null TextOpacity falls back to LineOpacity.
    /// LineColor also serves as the fallback key if the chosen colour does not resolve.
    /// </summary>
    public static SolidColorBrush GetTextBrush(DrawingStyle style)
    {
        string textColor = string.IsNullOrWhiteSpace(style.TextColor) ? style.LineColor : style.TextColor;
        double opacity = style.TextOpacity ?? style.LineOpacity;
        return ResolveDrawingBrush(textColor, opacity, style.LineColor);
    }

    /// <summary>
    /// The key includes the current default family and the bold flag. A different default family
    /// therefore gets its own entry, and FontChanged also clears the cache.
    /// </summary>
    public static Typeface CreateTextTypeface(DrawingStyle style)
    {
        FontFamily defaultFamily = GalvaRia.UI.Themes.Fonts.DefaultFontFamily;
        TypefaceCacheKey key = new(style.TextFontFamilyName, defaultFamily, style.TextBold);
        return GetStyleResourceCache(style).GetOrCreateTypeface(key);
    }

    /// <summary>
    /// Returns null when the border is disabled. An unresolvable border colour falls back to the
    /// line colour.
    /// </summary>
    public static Pen? CreateBorderPen(DrawingStyle style) =>
        style.BorderEnabled
            ? GetOrCreatePen(style, style.BorderColor, style.BorderOpacity, style.LineColor, style.BorderWidth, style.BorderDashStyle)
            : null;

    /// <summary>
    /// The underline sits 1 pixel above the bottom of the text box and spans its measured width. It
    /// is drawn with a solid text-coloured pen at least 1 wide.
    /// </summary>
    public static void DrawStyledText(DrawingContext dc, DrawingItem item, FormattedText text, Point origin)
    {
        dc.DrawText(text, origin);

        if (!item.Style.TextUnderline)
        {
            return;
        }

        double underlineY = origin.Y + text.Height - 1;
        Pen underlinePen = GetOrCreateTextDecorationPen(item.Style);
        dc.DrawLine(
            underlinePen,
            new Point(origin.X, underlineY),
            new Point(origin.X + text.Width, underlineY));
    }

    // TextLayout rendering shares the same typeface/brush/decoration setup as FormattedText,
    // so keep it in the existing helper instead of duplicating drawing style logic in styled text.
    internal static Avalonia.Media.TextFormatting.TextLayout CreateWrappingTextLayout(DrawingStyle style, string text, double fontSize, double maxTextWidth)
    {
        // A maxTextWidth of zero or less means no wrapping limit.
        double wrapWidth = maxTextWidth > 0 ? maxTextWidth : double.PositiveInfinity;
        return new Avalonia.Media.TextFormatting.TextLayout(
            text,
            CreateTextTypeface(style),
            fontSize,
            GetTextBrush(style),
            Avalonia.Media.TextAlignment.Left,
            Avalonia.Media.TextWrapping.Wrap,
            Avalonia.Media.TextTrimming.None,
            null,
            Avalonia.Media.FlowDirection.LeftToRight,
            wrapWidth);
    }

    /// <summary>
    /// For a wrapped layout, Height covers all lines and Width is the widest, so one underline is
    /// drawn under the whole block.
    /// </summary>
    internal static void DrawStyledText(DrawingContext dc, DrawingItem item, Avalonia.Media.TextFormatting.TextLayout text, Point origin)
    {
        text.Draw(dc, origin);

        if (!item.Style.TextUnderline)
        {
            return;
        }

        double underlineY = origin.Y + text.Height - 1;
        Pen underlinePen = GetOrCreateTextDecorationPen(item.Style);
        dc.DrawLine(
            underlinePen,
            new Point(origin.X, underlineY),
            new Point(origin.X + text.Width, underlineY));
    }

    /// <summary>
    /// Projects p onto AB and clamps the parameter to 0..1, so points beyond an end measure to that
    /// endpoint. Example: a=(0,0), b=(10,0), p=(15,3) gives t=1.5, clamped to 1, so the distance is
    /// to (10,0), √34 ≈ 5.83. A zero-length segment measures to a.
    /// </summary>
    public static double PointToSegmentDistance(Point p, Point a, Point b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double lengthSq = (dx * dx) + (dy * dy);
        if (lengthSq < 0.0000000001)
        {
            return Distance(p, a);
        }

        double t = Math.Clamp((((p.X - a.X) * dx) + ((p.Y - a.Y) * dy)) / lengthSq, 0, 1);
        return Distance(p, new Point(a.X + (t * dx), a.Y + (t * dy)));
    }

    /// <summary>
    /// Measures to the infinite line through a and b, using the cross product divided by length.
    /// For the same example as above the result is |0·15 − 3·10| / 10 = 3.
    /// </summary>
    public static double PointToLineDistance(Point p, Point a, Point b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double length = Math.Sqrt((dx * dx) + (dy * dy));
        if (length < 0.0000000001)
        {
            return Distance(p, a);
        }

        return Math.Abs(((p.X - a.X) * dy) - ((p.Y - a.Y) * dx)) / length;
    }

    /// <summary>
    /// Treats the line as a + t(b − a). Clip narrows t to the range where each axis stays inside
    /// bounds, and the two surviving ends are the rectangle crossings, ordered in the a→b
    /// direction. Example: bounds 100×50 at the origin, a=(10,10), b=(20,20). The X axis allows t
    /// from −1 to 9 and Y from −1 to 4, giving (0,0) and (50,50). A degenerate direction or a line
    /// that misses the rectangle returns a and b unchanged.
    /// </summary>
    public static (Point p1, Point p2) ExtendToScreenBounds(Point a, Point b, Rect bounds)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        if (Math.Abs(dx) < 0.0000000001 && Math.Abs(dy) < 0.0000000001)
        {
            return (a, b);
        }

        double tMin = double.NegativeInfinity;
        double tMax = double.PositiveInfinity;

        Clip(dx, a.X - bounds.Left, bounds.Width, ref tMin, ref tMax);
        Clip(dy, a.Y - bounds.Top, bounds.Height, ref tMin, ref tMax);

        if (tMin > tMax)
        {
            return (a, b);
        }

        return (
            new Point(a.X + (tMin * dx), a.Y + (tMin * dy)),
            new Point(a.X + (tMax * dx), a.Y + (tMax * dy)));
    }

    public static (Point p1, Point p2) ExtendRayToScreenBounds(Point a, Point b, Rect bounds)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        if (Math.Abs(dx) < 0.0000000001 && Math.Abs(dy) < 0.0000000001)
        {
            return (a, b);
        }

        // The local names are swapped: tMax here is the lower limit, starting at 0 so the ray
        // never goes behind a, and tMin is the upper limit. With the previous example the range is
        // 0..4, giving (10,10) and (50,50). If a is outside but the ray enters the rectangle, the
        // first point becomes the entry point.
        double tMin = double.PositiveInfinity;
        double tMax = 0;

        Clip(dx, a.X - bounds.Left, bounds.Width, ref tMax, ref tMin);
        Clip(dy, a.Y - bounds.Top, bounds.Height, ref tMax, ref tMin);

        if (tMax > tMin)
        {
            return (a, b);
        }

        return (
            new Point(a.X + (tMax * dx), a.Y + (tMax * dy)),
            new Point(a.X + (tMin * dx), a.Y + (tMin * dy)));
    }

    /// <summary>
    /// Each point becomes a distance along the perimeter, measured from the top-left corner along
    /// the top edge to the right, down the right edge, back along the bottom and up the left edge.
    /// If the clockwise distance from first to second is no longer than the other way (ties go
    /// clockwise), those corners are returned directly. Otherwise corners are found clockwise from
    /// second to first and written out reversed. Example: 100×50 bounds, perimeter 300. A top point
    /// at x 80 (offset 80) and a right-edge point 30 down (offset 130) give distance 50, which
    /// yields TopRight only. Zero-size bounds yield no corners. destination must hold four points.
    /// </summary>
    internal static int ResolveShortestBoundaryCorners(
        Point firstEnd,
        Point secondEnd,
        Rect bounds,
        Span<Point> destination)
    {
        double perimeter = 2 * (bounds.Width + bounds.Height);
        if (perimeter < 0.0000000001)
        {
            return 0;
        }

        double firstOffset = ResolveBoundaryOffset(firstEnd, bounds);
        double secondOffset = ResolveBoundaryOffset(secondEnd, bounds);
        double clockwiseDistance = NormalizePerimeterDistance(secondOffset - firstOffset, perimeter);
        if (clockwiseDistance <= perimeter - clockwiseDistance)
        {
            return ResolveClockwiseCorners(firstOffset, clockwiseDistance, bounds, perimeter, destination);
        }

        Span<Point> reverseCorners = stackalloc Point[4];
        int reverseCount = ResolveClockwiseCorners(
            secondOffset,
            perimeter - clockwiseDistance,
            bounds,
            perimeter,
            reverseCorners);
        for (int index = 0; index < reverseCount; index++)
        {
            destination[index] = reverseCorners[reverseCount - index - 1];
        }

        return reverseCount;
    }

    private static int ResolveClockwiseCorners(
        double startOffset,
        double clockwiseDistance,
        Rect bounds,
        double perimeter,
        Span<Point> destination)
    {
        int count = 0;
        // Corner offsets in the perimeter scheme are TopRight, BottomRight, BottomLeft and
        // TopLeft. TopLeft is written as perimeter, which normalizes to 0.
        ReadOnlySpan<double> cornerOffsets =
        [
            bounds.Width,
            bounds.Width + bounds.Height,
            (2 * bounds.Width) + bounds.Height,
            perimeter
        ];

        for (int index = 0; index < cornerOffsets.Length; index++)
        {
            double corner = NormalizePerimeterDistance(cornerOffsets[index] - startOffset, perimeter);
            // Skips corners that coincide with the start, and corners at or past the end of the
            // path within BoundaryEpsilon.
            if (corner <= BoundaryEpsilon || corner >= clockwiseDistance - BoundaryEpsilon)
            {
                continue;
            }

            destination[count++] = index switch
            {
                0 => bounds.TopRight,
                1 => bounds.BottomRight,
                2 => bounds.BottomLeft,
                _ => bounds.TopLeft
            };
        }

        return count;
    }

    /// <summary>
    /// Edges are tested in the order top, right, bottom, and anything else is treated as the left
    /// edge. A corner point therefore takes the first edge that matches; for example, TopRight lies
    /// on the top edge and gets offset Width. Clamping keeps each offset inside its edge's span.
    /// </summary>
    private static double ResolveBoundaryOffset(Point point, Rect bounds)
    {
        if (Math.Abs(point.Y - bounds.Top) < BoundaryEpsilon)
        {
            return Math.Clamp(point.X - bounds.Left, 0, bounds.Width);
        }

        if (Math.Abs(point.X - bounds.Right) < BoundaryEpsilon)
        {
            return bounds.Width + Math.Clamp(point.Y - bounds.Top, 0, bounds.Height);
        }

        if (Math.Abs(point.Y - bounds.Bottom) < BoundaryEpsilon)
        {
            return bounds.Width + bounds.Height + Math.Clamp(bounds.Right - point.X, 0, bounds.Width);
        }

        return (2 * bounds.Width) + bounds.Height + Math.Clamp(bounds.Bottom - point.Y, 0, bounds.Height);
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so a negative remainder is shifted up. Example: −50 %
    /// 300 = −50, which becomes 250.
    /// </summary>
    private static double NormalizePerimeterDistance(double distance, double perimeter)
    {
        double normalized = distance % perimeter;
        return normalized < 0 ? normalized + perimeter : normalized;
    }

    /// <summary>
    /// For one axis, pos is the start position relative to the low edge and d is the direction. The
    /// coordinate stays within 0..size for t between −pos/d and (size − pos)/d, swapped when d is
    /// negative. That range is intersected into tMin..tMax. Because tMin only rises and tMax only
    /// falls, an empty range stays empty on later calls.
    /// </summary>
    private static void Clip(double d, double pos, double size, ref double tMin, ref double tMax)
    {
        // When the line runs parallel to this axis and starts outside the band, the range is
        // forced empty (1 > −1). When it starts inside, the range is left unchanged.
        if (Math.Abs(d) < 0.0000000001)
        {
            if (pos < 0 || pos > size)
            {
                tMin = 1;
                tMax = -1;
            }

            return;
        }

        double t0 = -pos / d;
        double t1 = (size - pos) / d;
        if (t0 > t1)
        {
            (t0, t1) = (t1, t0);
        }

        if (t0 > tMin)
        {
            tMin = t0;
        }

        if (t1 < tMax)
        {
            tMax = t1;
        }
    }

    /// <summary>
    /// A missing key returns defaultValue. A present key is true only for "1" or a case-insensitive
    /// "true". Any other present value, such as "0", "yes" or an empty string, is false regardless
    /// of the default.
    /// </summary>
    public static bool GetExtraBool(DrawingItem item, string key, bool defaultValue = false)
    {
        return item.ExtraAttributes.TryGetValue(key, out string? value)
            ? IsTrue(value)
            : defaultValue;
    }

    /// <summary>
    /// Checks presence only; the stored value is ignored.
    /// </summary>
    public static bool HasExtraBool(DrawingItem item, string key) =>
        item.ExtraAttributes.ContainsKey(key);

    /// <summary>
    /// When TwoConfig is set, its ShowText wins and the attribute is not read.
    /// </summary>
    public static bool ShouldShowMark(DrawingItem item, bool defaultValue = true) =>
        item.TwoConfig != null ? item.TwoConfig.ShowText : GetExtraBool(item, MarkShowKey, defaultValue);

    /// <summary>
    /// Each ruler option defaults to shown when its key is absent.
    /// </summary>
    public static (bool ShowBars, bool ShowPriceDiff, bool ShowPercent) ResolveRulerOptions(DrawingItem item)
    {
        bool showBars = GetExtraBool(item, ShowBarsKey, true);
        bool showPriceDiff = GetExtraBool(item, ShowPriceDiffKey, true);
        bool showPercent = GetExtraBool(item, ShowPercentKey, true);
        return (showBars, showPriceDiff, showPercent);
    }

    public static (bool First, bool Second) ResolveDirectionalExtend(
        DrawingItem item,
        string firstKey,
        string secondKey,
        bool defaultFirst,
        bool defaultSecond)
    {
        bool first = GetExtraBool(item, firstKey, defaultFirst);
        bool second = GetExtraBool(item, secondKey, defaultSecond);
        return (first, second);
    }

    /// <summary>
    /// Extending replaces the start or end with the bounds edge, then the span is ordered so start
    /// ≤ end. Example: base 300..200 with the right edge extended and bounds 0..800 gives (300,
    /// 800). Without any extension the same input gives (200, 300).
    /// </summary>
    public static (double Start, double End) ResolveHorizontalSpan(
        DrawingItem item,
        Rect bounds,
        double baseStart,
        double baseEnd,
        bool defaultLeft = false,
        bool defaultRight = false)
    {
        (bool extendLeft, bool extendRight) = ResolveDirectionalExtend(
            item,
            ExtendLeftKey,
            ExtendRightKey,
            defaultLeft,
            defaultRight);

        double start = extendLeft ? bounds.Left : baseStart;
        double end = extendRight ? bounds.Right : baseEnd;
        if (start > end)
        {
            (start, end) = (end, start);
        }

        return (start, end);
    }

    /// <summary>
    /// ExtendLine, or both extend keys, produces the full line clipped to bounds, and only this
    /// case reports ClipExtended true. The end key alone casts a ray from anchorStart through
    /// anchorEnd. The start key alone casts the ray from anchorEnd through anchorStart, so P1 is
    /// then on the anchorEnd side. With neither, the anchors are returned as they are.
    /// </summary>
    public static (Point P1, Point P2, bool ClipExtended) ResolveLineByExtend(DrawingItem item, Point anchorStart, Point anchorEnd, Rect bounds)
    {
        bool extendStart = GetExtraBool(item, ExtendStartKey, false);
        bool extendEnd = GetExtraBool(item, ExtendEndKey, false);

        if (item.ExtendLine || (extendStart && extendEnd))
        {
            (Point p1, Point p2) = ExtendToScreenBounds(anchorStart, anchorEnd, bounds);
            return (p1, p2, true);
        }

        if (extendEnd)
        {
            (Point p1, Point p2) = ExtendRayToScreenBounds(anchorStart, anchorEnd, bounds);
            return (p1, p2, false);
        }

        if (extendStart)
        {
            (Point p1, Point p2) = ExtendRayToScreenBounds(anchorEnd, anchorStart, bounds);
            return (p1, p2, false);
        }

        return (anchorStart, anchorEnd, false);
    }

    /// <summary>
    /// If either arrow key is present, both flags come from the attributes, and a missing one takes
    /// its default. Otherwise ArrowType maps 1 to start only, 2 to end only, 3 to both and 4 to
    /// none. Any other value returns the defaults.
    /// </summary>
    public static (bool Start, bool End) ResolveArrowFlags(DrawingItem item, bool defaultStart = false, bool defaultEnd = false)
    {
        bool hasStart = HasExtraBool(item, ArrowStartKey);
        bool hasEnd = HasExtraBool(item, ArrowEndKey);
        if (hasStart || hasEnd)
        {
            bool start = GetExtraBool(item, ArrowStartKey, defaultStart);
            bool end = GetExtraBool(item, ArrowEndKey, defaultEnd);
            return (start, end);
        }

        return item.Style.ArrowType switch
        {
            1 => (true, false),
            2 => (false, true),
            3 => (true, true),
            4 => (false, false),
            _ => (defaultStart, defaultEnd)
        };
    }

    /// <summary>
    /// Each head sits at its own anchor and points outward along the segment.
    /// </summary>
    public static void DrawArrowHeads(DrawingContext dc, Pen pen, Point anchorStart, Point anchorEnd, bool drawStart, bool drawEnd, double size = 10)
    {
        if (drawStart)
        {
            DrawArrowHead(dc, pen, anchorStart, anchorEnd, size);
        }

        if (drawEnd)
        {
            DrawArrowHead(dc, pen, anchorEnd, anchorStart, size);
        }
    }

    /// <summary>
    /// A non-positive size uses the default, and the result is clamped to 8..120. For example, 0
    /// gives 12, 5 gives 8 and 200 gives 120.
    /// </summary>
    public static double ResolveFontSize(DrawingItem item, double defaultSize = 12) =>
        Math.Clamp(item.Style.FontSize > 0 ? item.Style.FontSize : defaultSize, 8d, 120d);

    /// <summary>
    /// Zero values are dropped and negative ones made positive. Example: lines −3, 0, 5 give [3,
    /// 5]. If nothing is left, a copy of defaults is returned unfiltered.
    /// </summary>
    public static double[] ResolveFibTimeSteps(DrawingItem item, IReadOnlyList<double> defaults)
    {
        IReadOnlyList<MultiLineItem> lines = ResolveMultiLines(item, defaults);
        List<double> steps = new(lines.Count);
        foreach (MultiLineItem line in lines)
        {
            double timeUnit = line.Value;
            if (Math.Abs(timeUnit) < 0.0000000001)
            {
                continue;
            }

            steps.Add(Math.Abs(timeUnit));
        }

        return steps.Count > 0 ? steps.ToArray() : [.. defaults];
    }

    /// <summary>
    /// For stored lines, invisible ones are dropped and the rest are ordered by Index, with
    /// non-positive indices moved to the end. Each of those gets a clone whose Index is its 1-based
    /// position in that order. Example: indices 2, 0, 1 order as 1, 2, 0, and the last one is
    /// cloned with Index 3. Lines with a positive Index are returned as the same objects. If every
    /// stored line is invisible, the result is empty rather than the defaults. Without stored
    /// lines, visible items are built from defaults with Index 1..n.
    /// </summary>
    public static IReadOnlyList<MultiLineItem> ResolveMultiLines(DrawingItem item, IReadOnlyList<double> defaults)
    {
        if (item.MultiLines != null && item.MultiLines.Lines.Count > 0)
        {
            return [.. item.MultiLines.Lines
                .Where(line => line.IsVisible)
                .OrderBy(line => line.Index > 0 ? line.Index : int.MaxValue)
                .Select((line, index) => line.Index > 0 ? line : CloneWithIndex(line, index + 1))];
        }

        return [.. defaults.Select((value, index) => new MultiLineItem
        {
            Index = index + 1,
            Value = value,
            IsVisible = true
        })];
    }

    /// <summary>
    /// Parts are joined by two spaces. The format string gives a sign and two decimals for non-zero
    /// values, and a bare "0.00" for zero. The percent is taken against |priceStart| and left out
    /// when that price is within BoundaryEpsilon of zero. Example: start 10, end 12 gives "+2.00"
    /// and "+20.00%".
    /// </summary>
    public static string BuildRulerLabel(DrawingItem item, double priceStart, double priceEnd, int bars)
    {
        (bool showBars, bool showPriceDiff, bool showPercent) = ResolveRulerOptions(item);

        List<string> parts = new(3);
        if (showBars)
        {
            parts.Add($"{bars} 根K线");
        }

        if (showPriceDiff)
        {
            parts.Add($"{priceEnd - priceStart:+0.00;-0.00;0.00}");
        }

        if (showPercent && Math.Abs(priceStart) > BoundaryEpsilon)
        {
            double percent = ((priceEnd - priceStart) / Math.Abs(priceStart)) * 100d;
            parts.Add($"{percent:+0.00;-0.00;0.00}%");
        }

        return string.Join("  ", parts);
    }

    /// <summary>
    /// The price is read back from the start point's screen position. A null DataProvider passes a
    /// null security to the formatter.
    /// </summary>
    public static void DrawLegacySegmentPriceMark(DrawingContext dc, DrawingItem item, IDrawingProjection projection, Point start, Point end)
    {
        double price = projection.Unproject(start).Price;
        string text = CodeDecimalHelper.FormatDisplayPrice(projection.DataProvider?.CurrentSecurity, price);
        DrawDirectionalMarkText(dc, item, text, start, end);
    }

    internal static void DrawDirectionalMarkText(DrawingContext dc, DrawingItem item, string text, Point current, Point next)
    {
        FormattedText formattedText = CreateMarkText(item, text);
        Point position = ResolveLegacySegmentPriceMarkOrigin(current, next, new Size(formattedText.Width, formattedText.Height));
        DrawStyledText(dc, item, formattedText, position);
    }

    /// <summary>
    /// The text is centred horizontally on current. If next is higher on screen (smaller Y), the
    /// text goes 5 pixels below current; otherwise it goes 5 pixels above it. Example: current
    /// (100,200) with a 40×14 text gives (80,205) when next.Y is 150, and (80,181) otherwise.
    /// </summary>
    internal static Point ResolveLegacySegmentPriceMarkOrigin(Point current, Point next, Size textSize)
    {
        double markX = current.X - (textSize.Width / 2);
        double markY = next.Y < current.Y
            ? current.Y + 5
            : current.Y - textSize.Height - 5;
        return new Point(markX, markY);
    }

    /// <summary>
    /// As with ShouldShowMark, TwoConfig overrides the attribute when present.
    /// </summary>
    public static bool IsPercentMode(DrawingItem item, bool defaultValue = false) =>
        item.TwoConfig != null ? item.TwoConfig.IsPercentMode : GetExtraBool(item, PercentModeKey, defaultValue);

    public static FormattedText CreateMarkText(DrawingItem item, string text, double defaultFontSize = 10) =>
        CreateFormattedText(item, text, ResolveFontSize(item, defaultFontSize), GetTextBrush(item.Style));

    /// <summary>
    /// Texts are cached per item, keyed by text, culture name, typeface, size and brush. The brush
    /// is compared by reference, so a cache hit needs the same brush instance.
    /// </summary>
    internal static FormattedText CreateFormattedText(
        DrawingItem item,
        string text,
        double fontSize,
        IBrush brush)
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        FormattedTextCacheKey key = new(
            text,
            culture.Name,
            CreateTextTypeface(item.Style),
            fontSize,
            brush);

        // Volatile.Read picks up a table swapped in by OnRenderResourcesChanged. GetValue creates
        // the item's cache on first use.
        return Volatile.Read(ref _formattedTextCaches)
            .GetValue(item, _ => new ItemFormattedTextCache())
            .GetOrCreate(key, culture);
    }

    public static void DrawMarkText(DrawingContext dc, DrawingItem item, string text, Point position, double defaultFontSize = 10)
    {
        DrawStyledText(dc, item, CreateMarkText(item, text, defaultFontSize), position);
    }

    /// <summary>
    /// Wraps the angle text in a fixed prefix and a trailing degree sign.
    /// </summary>
    internal static string FormatAngleMark(string angleText) => "角度∠：" + angleText + "°";

    /// <summary>
    /// Places the label ending 4 pixels left of x and vertically centred on y.
    /// </summary>
    public static void DrawLabel(DrawingContext dc, string text, double y, double x, DrawingStyle style, DrawingItem item)
    {
        FormattedText formattedText = CreateMarkText(item, text);
        DrawStyledText(dc, item, formattedText, new Point(x - formattedText.Width - 4, y - (formattedText.Height / 2)));
    }

    /// <summary>
    /// Only "1" and a case-insensitive "true" count as true.
    /// </summary>
    private static bool IsTrue(string value) => value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Dotted1 uses dash array {3} with offset 1, and Dotted2 uses {1.5} with offset 1.5. Any other
    /// value returns null, which gives a solid pen.
    /// </summary>
    private static DashStyle? CreateDashStyle(DrawingDashStyle style) => style switch
    {
        DrawingDashStyle.Dotted1 => new DashStyle(new double[] { 3 }, 1),
        DrawingDashStyle.Dotted2 => new DashStyle(new double[] { 1.5 }, 1.5),
        _ => null
    };

    /// <summary>
    /// Uses the same colour and opacity fallbacks as GetTextBrush, is always solid, and is at least
    /// 1 wide.
    /// </summary>
    private static Pen GetOrCreateTextDecorationPen(DrawingStyle style)
    {
        string textColor = string.IsNullOrWhiteSpace(style.TextColor) ? style.LineColor : style.TextColor;
        double opacity = style.TextOpacity ?? style.LineOpacity;
        return GetOrCreatePen(
            style,
            textColor,
            opacity,
            style.LineColor,
            Math.Max(1, style.LineWidth),
            DrawingDashStyle.Solid);
    }

    /// <summary>
    /// All pens go through here, so identical settings on one style share a single pen instance.
    /// </summary>
    private static Pen GetOrCreatePen(
        DrawingStyle style,
        string colorValue,
        double opacity,
        string fallbackBrushKey,
        double width,
        DrawingDashStyle dashStyle)
    {
        PenCacheKey key = new(colorValue, opacity, fallbackBrushKey, width, dashStyle);
        return GetStyleResourceCache(style).GetOrCreatePen(key);
    }

    private static StyleResourceCache GetStyleResourceCache(DrawingStyle style) =>
        Volatile.Read(ref _styleResourceCaches).GetValue(style, _ => new StyleResourceCache());

    /// <summary>
    /// The tables are replaced rather than cleared. A lookup already holding the old table finishes
    /// against it, while new lookups start empty. Interlocked.Exchange publishes each new table
    /// atomically.
    /// </summary>
    private static void OnRenderResourcesChanged(object? sender, EventArgs e)
    {
        Interlocked.Exchange(ref _styleResourceCaches, new ConditionalWeakTable<DrawingStyle, StyleResourceCache>());
        Interlocked.Exchange(ref _formattedTextCaches, new ConditionalWeakTable<DrawingItem, ItemFormattedTextCache>());
    }

    private static SolidColorBrush GetBrushFromKey(string brushKey, double opacity, string fallbackBrushKey)
    {
        return ResolveDrawingBrush(brushKey, opacity, fallbackBrushKey);
    }

    /// <summary>
    /// Opacity is clamped to 0..1 (1.4 becomes 1). The colour value is tried first, then the
    /// fallback key, and finally the "Brush.DataTrendLine" theme brush.
    /// </summary>
    private static SolidColorBrush ResolveDrawingBrush(string colorValue, double opacity, string fallbackBrushKey)
    {
        double normalizedOpacity = Math.Clamp(opacity, 0, 1);
        if (TryResolveDrawingBrush(colorValue, normalizedOpacity, out SolidColorBrush? brush))
        {
            return brush!;
        }

        if (TryResolveDrawingBrush(fallbackBrushKey, normalizedOpacity, out brush))
        {
            return brush!;
        }

        return GalvaRia.UI.Themes.SolidColorBrushes.MakeOpacityBrush("Brush.DataTrendLine", normalizedOpacity);
    }

    /// <summary>
    /// The value is first parsed as a colour literal. Otherwise a non-blank value is used as a
    /// theme key, and a key that yields Transparent counts as unresolved, so the caller moves on to
    /// its next fallback.
    /// </summary>
    private static bool TryResolveDrawingBrush(string colorValue, double opacity, out SolidColorBrush? brush)
    {
        if (Color.TryParse(colorValue, out Color color))
        {
            brush = GalvaRia.UI.Themes.SolidColorBrushes.CreateOpacityBrushByColor(color, opacity);
            return true;
        }

        if (!string.IsNullOrWhiteSpace(colorValue))
        {
            SolidColorBrush brushValue = GalvaRia.UI.Themes.SolidColorBrushes.MakeOpacityBrush(colorValue, opacity);
            if (brushValue.Color != Colors.Transparent)
            {
                brush = brushValue;
                return true;
            }
        }

        brush = null;
        return false;
    }

    /// <summary>
    /// Copies the listed properties and every ExtraAttributes entry into the clone's own
    /// dictionary, so later edits to the clone's attributes do not reach the source.
    /// </summary>
    private static MultiLineItem CloneWithIndex(MultiLineItem source, int index)
    {
        MultiLineItem clone = new()
        {
            Index = index,
            Value = source.Value,
            IsVisible = source.IsVisible,
            BrushKey = source.BrushKey,
            Opacity = source.Opacity,
            Width = source.Width,
            DashStyle = source.DashStyle,
            Label = source.Label,
            Price = source.Price
        };

        foreach ((string key, string value) in source.ExtraAttributes)
        {
            clone.ExtraAttributes[key] = value;
        }

        return clone;
    }

    /// <summary>
    /// Finds the x where line p0–p1 reaches p2's height (vx), then mirrors p2.X about it, keeping
    /// Y. Example: p0=(0,0), p1=(10,10), p2=(20,5) gives vx 5 and the result (−10,5). When either
    /// delta is below 0.0001, p2 is mirrored vertically about p0.Y instead. A zero-length line
    /// returns p2.
    /// </summary>
    public static Point ReflectPointOverLine(Point p0, Point p1, Point p2)
    {
        double dx = p1.X - p0.X;
        double dy = p1.Y - p0.Y;
        double denom = (dx * dx) + (dy * dy);
        if (denom < 0.0000000001)
        {
            return p2;
        }

        double k = dy / dx;
        double vx = Math.Abs(dx) < 0.0001 || Math.Abs(dy) < 0.0001 ? p2.X : ((p2.Y - p0.Y) / k) + p0.X;
        double arcSide = p2.X - vx;

        return Math.Abs(dx) < 0.0001 || Math.Abs(dy) < 0.0001
            ? new Point(p2.X, p0.Y - (p2.Y - p0.Y))
            : new Point(p2.X - (arcSide * 2), p2.Y);
    }

    /// <summary>
    /// Shifts p0–p1 by the vector from p0 to the mirrored point, then clips the shifted line to
    /// bounds the same way ExtendToScreenBounds does. With the example above, the offset (−10,5)
    /// moves the line to (−10,5)–(0,15). If the shifted line misses the bounds or has no length,
    /// its unextended ends are returned.
    /// </summary>
    public static (Point p1, Point p2) ComputeChannelThirdLine(Point p0, Point p1, Point p2, Rect bounds)
    {
        Point mirror = ReflectPointOverLine(p0, p1, p2);
        Point offset = new(mirror.X - p0.X, mirror.Y - p0.Y);

        Point third0 = new(p0.X + offset.X, p0.Y + offset.Y);
        Point third1 = new(p1.X + offset.X, p1.Y + offset.Y);
        double dx = third1.X - third0.X;
        double dy = third1.Y - third0.Y;

        if (Math.Abs(dx) < 0.0000000001 && Math.Abs(dy) < 0.0000000001)
        {
            return (third0, third1);
        }

        double tMin = double.NegativeInfinity;
        double tMax = double.PositiveInfinity;
        Clip(dx, third0.X - bounds.Left, bounds.Width, ref tMin, ref tMax);
        Clip(dy, third0.Y - bounds.Top, bounds.Height, ref tMin, ref tMax);

        return tMin > tMax
            ? (third0, third1)
            : (
                new Point(third0.X + (dx * tMin), third0.Y + (dy * tMin)),
                new Point(third0.X + (dx * tMax), third0.Y + (dy * tMax)));
    }

    /// <summary>
    /// A vertical reference gives a full-height vertical line through `through`, and a horizontal
    /// one gives a full-width line. Otherwise the slope is taken left to right and the direction
    /// (1, slope) is passed to ExtendToScreenBounds. If that line misses the bounds, the result is
    /// through and through + (1, slope).
    /// </summary>
    public static (Point p1, Point p2) ExtendLegacyParallelThroughPoint(Point referenceA, Point referenceB, Point through, Rect bounds)
    {
        if (Math.Abs(referenceA.X - referenceB.X) < BoundaryEpsilon)
        {
            return (new Point(through.X, bounds.Top), new Point(through.X, bounds.Bottom));
        }

        Point left = referenceA.X <= referenceB.X ? referenceA : referenceB;
        Point right = referenceA.X <= referenceB.X ? referenceB : referenceA;

        if (Math.Abs(left.Y - right.Y) < BoundaryEpsilon)
        {
            return (new Point(bounds.Left, through.Y), new Point(bounds.Right, through.Y));
        }

        double slope = (right.Y - left.Y) / (right.X - left.X);
        return ExtendToScreenBounds(through, new Point(through.X + 1, through.Y + slope), bounds);
    }

    /// <summary>
    /// Mirrors third horizontally about the reference line at third's height, using BoundaryEpsilon
    /// thresholds. Example: A(0,0), B(10,10), third (20,5) gives (−10,5). A vertical reference at x
    /// 5 mirrors (20,5) to (−10,5). A horizontal reference at y 10 mirrors (3,4) vertically to
    /// (3,16).
    /// </summary>
    public static Point ComputeLegacyChannelMirrorPoint(Point referenceA, Point referenceB, Point third)
    {
        if (Math.Abs(referenceA.X - referenceB.X) < BoundaryEpsilon)
        {
            return new Point(third.X + ((referenceA.X - third.X) * 2), third.Y);
        }

        double slope = (referenceB.Y - referenceA.Y) / (referenceB.X - referenceA.X);
        if (Math.Abs(slope) < BoundaryEpsilon)
        {
            return new Point(third.X, referenceA.Y - third.Y + referenceA.Y);
        }

        double x = ((third.Y - referenceA.Y) / slope) + referenceA.X;
        double xOffset = third.X - x;
        return new Point(third.X - (xOffset * 2), third.Y);
    }

    /// <summary>
    /// Both points share b.X and sit one third and two thirds of the way from a.Y to b.Y. Example:
    /// a=(0,0), b=(30,90) gives (30,30) and (30,60).
    /// </summary>
    public static (Point left, Point right) GetSpeedResistanceMidpoints(Point a, Point b)
    {
        double longSide = b.Y - a.Y;
        const double ratio1f = 1 / 3d;
        const double ratio2f = 2 / 3d;
        return (new Point(b.X, a.Y + (longSide * ratio1f)), new Point(b.X, a.Y + (longSide * ratio2f)));
    }

    /// <summary>
    /// Each barb steps `size` back from the tip along the unit direction and 7 pixels to one side.
    /// Example: tip (100,0), from (0,0), size 10 gives (90,−7) and (90,7). A dashed pen is replaced
    /// by a new solid pen with the same brush and thickness, so barbs stay solid. Zero-length input
    /// draws nothing.
    /// </summary>
    private static void DrawArrowHead(DrawingContext dc, Pen pen, Point tip, Point from, double size)
    {
        double dx = tip.X - from.X;
        double dy = tip.Y - from.Y;
        double length = Math.Sqrt((dx * dx) + (dy * dy));
        if (length < 0.000001)
        {
            return;
        }

        dx /= length;
        dy /= length;

        Point left = new(tip.X - (dx * size) + (dy * 7), tip.Y - (dy * size) - (dx * 7));
        Point right = new(tip.X - (dx * size) - (dy * 7), tip.Y - (dy * size) + (dx * 7));

        Pen arrowPen = pen.DashStyle != null ? new Pen(pen.Brush, pen.Thickness) : pen;
        dc.DrawLine(arrowPen, tip, left);
        dc.DrawLine(arrowPen, tip, right);
    }

    /// <summary>
    /// Record-struct equality over every field, so pens differing in any of colour, opacity,
    /// fallback, width or dash are cached separately.
    /// </summary>
    private readonly record struct PenCacheKey(
        string ColorValue,
        double Opacity,
        string FallbackBrushKey,
        double Width,
        DrawingDashStyle DashStyle);

    private readonly record struct TypefaceCacheKey(
        string ConfiguredFamilyName,
        FontFamily DefaultFamily,
        bool IsBold);

    /// <summary>
    /// Hand-written equality compares strings ordinally and the brush by reference.
    /// RuntimeHelpers.GetHashCode keeps the hash consistent with that reference comparison.
    /// </summary>
    private readonly struct FormattedTextCacheKey : IEquatable<FormattedTextCacheKey>
    {
        public FormattedTextCacheKey(string text, string cultureName, Typeface typeface, double fontSize, IBrush brush)
        {
            Text = text;
            CultureName = cultureName;
            Typeface = typeface;
            FontSize = fontSize;
            Brush = brush;
        }

        public string Text { get; }

        public string CultureName { get; }

        public Typeface Typeface { get; }

        public double FontSize { get; }

        public IBrush Brush { get; }

        public bool Equals(FormattedTextCacheKey other) =>
            string.Equals(Text, other.Text, StringComparison.Ordinal) &&
            string.Equals(CultureName, other.CultureName, StringComparison.Ordinal) &&
            Typeface.Equals(other.Typeface) &&
            FontSize.Equals(other.FontSize) &&
            ReferenceEquals(Brush, other.Brush);

        public override bool Equals(object? obj) => obj is FormattedTextCacheKey other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(
            StringComparer.Ordinal.GetHashCode(Text),
            StringComparer.Ordinal.GetHashCode(CultureName),
            Typeface,
            FontSize,
            RuntimeHelpers.GetHashCode(Brush));
    }

    /// <summary>
    /// One instance per DrawingStyle. A single lock guards both dictionaries because drawing may
    /// call in from more than one thread.
    /// </summary>
    private sealed class StyleResourceCache
    {
        private readonly object _gate = new();
        private readonly Dictionary<PenCacheKey, Pen> _pens = new();
        private readonly Dictionary<TypefaceCacheKey, Typeface> _typefaces = new();

        public Pen GetOrCreatePen(PenCacheKey key)
        {
            lock (_gate)
            {
                if (_pens.TryGetValue(key, out Pen? pen))
                {
                    return pen;
                }

                // Pens handed out before the clear stay usable by whoever holds them; they are
                // only dropped from the cache.
                if (_pens.Count >= MaxCachedPensPerStyle)
                {
                    _pens.Clear();
                }

                pen = new Pen(
                    ResolveDrawingBrush(key.ColorValue, key.Opacity, key.FallbackBrushKey),
                    key.Width,
                    CreateDashStyle(key.DashStyle),
                    PenLineCap.Flat,
                    PenLineJoin.Miter);
                _pens[key] = pen;
                return pen;
            }
        }

        public Typeface GetOrCreateTypeface(TypefaceCacheKey key)
        {
            lock (_gate)
            {
                if (_typefaces.TryGetValue(key, out Typeface typeface))
                {
                    return typeface;
                }

                // A configured family name gets a fixed list of fallback families appended, so
                // glyphs missing from it can come from the others. A blank name uses the theme
                // default family.
                FontFamily family = string.IsNullOrWhiteSpace(key.ConfiguredFamilyName)
                    ? key.DefaultFamily
                    : new FontFamily(key.ConfiguredFamilyName + ", PingFang SC, Hiragino Sans GB, Arial Unicode MS, Microsoft YaHei UI, Microsoft YaHei, Noto Sans CJK SC, Source Han Sans SC, Segoe UI, Helvetica Neue, Arial, sans-serif");
                typeface = new Typeface(
                    family,
                    FontStyle.Normal,
                    key.IsBold ? FontWeight.Bold : FontWeight.Normal,
                    FontStretch.Normal);
                _typefaces[key] = typeface;
                return typeface;
            }
        }
    }

    /// <summary>
    /// One instance per DrawingItem, holding at most MaxCachedTextsPerItem texts under its own
    /// lock.
    /// </summary>
    private sealed class ItemFormattedTextCache
    {
        private readonly object _gate = new();
        private readonly Dictionary<FormattedTextCacheKey, FormattedText> _texts = new();

        public FormattedText GetOrCreate(FormattedTextCacheKey key, CultureInfo culture)
        {
            lock (_gate)
            {
                if (_texts.TryGetValue(key, out FormattedText? text))
                {
                    return text;
                }

                // Same policy as the pen cache: reaching the cap empties the dictionary before the
                // new text is stored.
                if (_texts.Count >= MaxCachedTextsPerItem)
                {
                    _texts.Clear();
                }

                text = new FormattedText(
                    key.Text,
                    culture,
                    FlowDirection.LeftToRight,
                    key.Typeface,
                    key.FontSize,
                    key.Brush);
                _texts[key] = text;
                return text;
            }
        }
    }
}
