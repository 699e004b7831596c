/*
 * Draws a thin coloured outline around each visible descendant control of an inspected root, and
 * shows a hover highlight with a tooltip giving the control's type, text and geometry. The
 * constructor subscribes to the root's layout and pointer events, and detaching from the visual
 * tree removes those subscriptions. Each render rebuilds the list of drawn boxes, up to a maximum
 * count and through an optional component filter. Pointer moves then hit-test that list to pick
 * the hovered box, and a redraw is requested. Pens are cached per colour key, so controls of the
 * same widget key or type share one colour.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

internal sealed class DiyLayoutDebugOverlay : Control
{
    /// <summary>
    /// Its visual descendants are the outlined controls, and its LayoutUpdated event drives
    /// redraws.
    /// </summary>
    private readonly Layoutable _inspectRoot;
    /// <summary>
    /// Null when the root is not an InputElement; hover tracking is then never wired up.
    /// </summary>
    private readonly InputElement? _inputRoot;
    private readonly Dictionary<string, Pen> _penCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Boxes from the most recent render, in draw order; hover lookup reads this list, so hovering
    /// reflects the last frame drawn.
    /// </summary>
    private readonly List<DebugBoxInfo> _lastBoxes = [];
    private readonly Pen _hoverHighlightPen = new(new SolidColorBrush(Color.FromArgb(255, 255, 235, 0), 1), 3)
    {
        LineJoin = PenLineJoin.Bevel
    };
    private readonly IBrush _hoverHighlightBrush = new SolidColorBrush(Color.FromArgb(55, 255, 0, 255), 1);
    private readonly Pen _tooltipBorderPen = new(new SolidColorBrush(Color.FromArgb(235, 255, 255, 255), 1), 0.5)
    {
        LineJoin = PenLineJoin.Bevel
    };
    private readonly IBrush _tooltipBackgroundBrush = new SolidColorBrush(Color.FromArgb(235, 20, 20, 24), 1);
    private readonly IBrush _tooltipTextBrush = new SolidColorBrush(Color.FromArgb(245, 255, 255, 255), 1);
    /// <summary>
    /// Upper bound on boxes drawn per render; zero or less draws none.
    /// </summary>
    private int _maxBoxes;
    /// <summary>
    /// Already normalized; null means every control passes the filter.
    /// </summary>
    private string? _componentFilter;
    private Typeface _typeface = new(Themes.Fonts.DefaultFontFamily);
    /// <summary>
    /// Non-null only while the pointer is over a recorded box.
    /// </summary>
    private DebugBoxInfo? _hoveredBox;
    private Point _hoverPoint;

    internal DiyLayoutDebugOverlay(Layoutable inspectRoot, DiyLayoutDiagnosticsOptions options)
    {
        _inspectRoot = inspectRoot;
        _inputRoot = inspectRoot as InputElement;
        UpdateOptions(options);
        // Not hit-testable, so pointer input reaches the controls beneath; the maximum ZIndex
        // keeps the overlay above its siblings.
        IsHitTestVisible = false;
        ClipToBounds = false;
        ZIndex = int.MaxValue;
        inspectRoot.LayoutUpdated += OnInspectRootLayoutUpdated;
        // handledEventsToo keeps hover working even when a child control marks the pointer event
        // handled.
        _inputRoot?.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Bubble, handledEventsToo: true);
        _inputRoot?.AddHandler(InputElement.PointerExitedEvent, OnPointerExited, RoutingStrategies.Bubble, handledEventsToo: true);
        this.BindThemeTokens(RefreshThemeTypeface, FontKeys.Family);
    }

    private void RefreshThemeTypeface()
    {
        _typeface = new Typeface(Themes.Fonts.DefaultFontFamily);
        InvalidateVisual();
    }

    internal void UpdateOptions(DiyLayoutDiagnosticsOptions options)
    {
        _maxBoxes = options.MaxBoxes;
        _componentFilter = NormalizeComponentFilter(options.ComponentFilter);
        // Cleared because the old hovered box may not be drawn under the new cap or filter.
        _hoveredBox = null;
        InvalidateVisual();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Unsubscribing here stops the root from keeping this overlay alive and invalidating it
        // after removal.
        _inspectRoot.LayoutUpdated -= OnInspectRootLayoutUpdated;
        _inputRoot?.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
        _inputRoot?.RemoveHandler(InputElement.PointerExitedEvent, OnPointerExited);
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Repaints after every layout pass, so the outlines follow controls that moved or resized.
    /// </summary>
    private void OnInspectRootLayoutUpdated(object? sender, EventArgs e) => InvalidateVisual();

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var count = 0;
        _lastBoxes.Clear();

        foreach (var visual in _inspectRoot.GetVisualDescendants())
        {
            // Only boxes actually drawn are counted, so filtered-out or tiny controls do not use
            // up the cap.
            if (count >= _maxBoxes)
                break;

            if (visual is not Control control || ReferenceEquals(control, this) || !control.IsVisible || !MatchesFilter(control))
                continue;

            var size = control.Bounds.Size;
            // Controls under 4 px in either dimension are skipped and do not count.
            if (size.Width < 4 || size.Height < 4)
                continue;

            // TranslatePoint returns null when the control shares no visual root with the overlay,
            // and such controls are skipped.
            var topLeft = control.TranslatePoint(new Point(0, 0), this);
            if (topLeft == null)
                continue;

            var color = GetColorKey(control);
            var pen = GetPen(color);
            var rect = new Rect(topLeft.Value, size);
            var label = BuildLabel(control, topLeft.Value, size);

            _lastBoxes.Add(new DebugBoxInfo(rect, label));
            context.DrawRectangle(null, pen, rect);
            count++;
        }

        // Recomputed only when a hover already exists, so after the pointer leaves it stays null
        // until the next move; otherwise it is re-resolved against the new boxes at the last
        // pointer position.
        if (_hoveredBox != null)
            _hoveredBox = FindHoverBox(_hoverPoint);

        // Drawn after all outlines so the highlight and tooltip sit on top.
        DrawHoverHighlight(context);
        DrawHoverTooltip(context);
    }

    private bool MatchesFilter(Control control)
    {
        if (_componentFilter == null)
            return true;

        return IsInsideMatchingComponent(control);
    }

    private bool IsInsideMatchingComponent(Control control)
    {
        // Walks up from the control: a type-name match on it or any ancestor passes, but the first
        // WidgetContainer reached decides the outcome by its key or display name, and the walk
        // never goes above it.
        for (Control? current = control; current != null; current = current.GetVisualParent() as Control)
        {
            if (MatchesControlType(current))
                return true;

            if (current is WidgetContainer { WidgetKey: var widgetKey })
                return MatchesText(widgetKey) || MatchesText(DiyWidgetCatalog.GetDisplayName(widgetKey));
        }

        return false;
    }

    private bool MatchesControlType(Control control)
    {
        Type controlType = control.GetType();
        return MatchesText(controlType.Name) || MatchesText(controlType.FullName);
    }

    private bool MatchesText(string? value)
    {
        // A blank candidate never matches, and neither does any text when no filter is set.
        if (string.IsNullOrWhiteSpace(value) || _componentFilter == null)
            return false;

        var normalizedValue = NormalizeComponentText(value);
        // Substring test after the same normalization, so a filter of "Button" matches a
        // "ToggleButton" type name.
        return normalizedValue.Contains(_componentFilter, StringComparison.OrdinalIgnoreCase);
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        var point = e.GetPosition(this);
        _hoverPoint = point;
        _hoveredBox = FindHoverBox(point);
        InvalidateVisual();
    }

    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        _hoveredBox = null;
        InvalidateVisual();
    }

    private DebugBoxInfo? FindHoverBox(Point point)
    {
        // Scans from the end so the most recently drawn box, which is painted on top, wins where
        // boxes overlap.
        for (var i = _lastBoxes.Count - 1; i >= 0; i--)
        {
            var box = _lastBoxes[i];
            if (box.Rect.Contains(point))
                return box;
        }

        return null;
    }

    private void DrawHoverHighlight(DrawingContext context)
    {
        if (_hoveredBox is not { } hovered)
            return;

        context.DrawRectangle(_hoverHighlightBrush, _hoverHighlightPen, hovered.Rect);
    }

    private void DrawHoverTooltip(DrawingContext context)
    {
        if (_hoveredBox is not { } hovered)
            return;

        var tooltipText = CreateText(hovered.Label, 10, _tooltipTextBrush);
        // Adds 12 px horizontal and 10 px vertical padding; width is capped at 420, so 300 px of
        // text gives a 312 px box.
        var width = Math.Min(420, tooltipText.Width + 12);
        var height = tooltipText.Height + 10;
        var point = new Point(_hoverPoint.X + 14, _hoverPoint.Y + 14);

        // Flips to the other side of the pointer when it would overflow, clamped at 0; for example
        // pointer x=900, width 200 and overlay width 1000 give 914+200>1000, so x becomes
        // 900-200-14=686.
        if (point.X + width > Bounds.Width)
            point = point.WithX(Math.Max(0, _hoverPoint.X - width - 14));

        if (point.Y + height > Bounds.Height)
            point = point.WithY(Math.Max(0, _hoverPoint.Y - height - 14));

        var rect = new Rect(point, new Size(width, height));
        context.DrawRectangle(_tooltipBackgroundBrush, _tooltipBorderPen, rect, 4, 4);
        // Text inset equals half the padding on each axis.
        context.DrawText(tooltipText, new Point(rect.X + 6, rect.Y + 5));
    }

    private FormattedText CreateText(string text, double size, IBrush brush)
    {
        return new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _typeface, size, brush);
    }

    private string BuildLabel(Control control, Point topLeft, Size size)
    {
        var name = control.GetType().Name;
        var text = ResolveControlText(control);
        var suffix = string.IsNullOrWhiteSpace(text) ? string.Empty : $" \"{Truncate(text, 32)}\"";
        // Coordinates are in overlay space, with one decimal place.
        return $"{name}{suffix}  x={topLeft.X:F1}, y={topLeft.Y:F1}, w={size.Width:F1}, h={size.Height:F1}";
    }

    private static string ResolveControlText(Control control)
    {
        // Text source in priority order: a TextBlock's text, string content, the widget key, and
        // otherwise the control's Name.
        return control switch
        {
            TextBlock textBlock => textBlock.Text ?? string.Empty,
            ContentControl { Content: string content } => content,
            WidgetContainer container => container.WidgetKey,
            _ => control.Name ?? string.Empty
        };
    }

    private static string Truncate(string text, int maxLength)
    {
        if (text.Length <= maxLength)
            return text;

        // Keeps maxLength-1 characters plus an ellipsis; 40 characters at maxLength 32 become 31
        // characters plus "…", 32 in all.
        return text[..Math.Max(0, maxLength - 1)] + "…";
    }

    private Pen GetPen(string key)
    {
        if (_penCache.TryGetValue(key, out var pen))
            return pen;

        var color = ResolveColor(key);
        // Alpha is fixed at 210 whatever the palette entry, at 0.75 px width.
        pen = new Pen(new SolidColorBrush(Color.FromArgb(210, color.R, color.G, color.B), 1), 0.75)
        {
            LineJoin = PenLineJoin.Bevel
        };
        _penCache[key] = pen;
        return pen;
    }

    private static string GetColorKey(Control control)
    {
        // Widget containers are coloured by their key, so every instance of one widget shares a
        // colour; other controls are coloured by full type name.
        return control switch
        {
            WidgetContainer container when !string.IsNullOrWhiteSpace(container.WidgetKey) => container.WidgetKey,
            _ => control.GetType().FullName ?? control.GetType().Name
        };
    }

    private static Color ResolveColor(string key)
    {
        Color[] palette =
        [
            Color.FromRgb(255, 82, 82),
            Color.FromRgb(255, 193, 7),
            Color.FromRgb(76, 175, 80),
            Color.FromRgb(0, 188, 212),
            Color.FromRgb(51, 102, 255),
            Color.FromRgb(156, 39, 176),
            Color.FromRgb(255, 112, 67),
            Color.FromRgb(0, 230, 118),
            Color.FromRgb(64, 196, 255),
            Color.FromRgb(255, 64, 129)
        ];

        // The ordinal hash modulo the 10 palette entries picks the colour; the pen cache then
        // keeps that choice per key.
        var index = Math.Abs(key.GetHashCode(StringComparison.Ordinal)) % palette.Length;
        return palette[index];
    }

    private static string? NormalizeComponentFilter(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : NormalizeComponentText(value);
    }

    private static string NormalizeComponentText(string value)
    {
        // Applied to both the filter and the candidate text: it strips every space plus two fixed
        // substrings, so the match ignores them on either side.
        return value
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("组件", string.Empty, StringComparison.Ordinal)
            .Replace("合约", string.Empty, StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// One drawn box: its overlay-space rectangle and its tooltip label.
    /// </summary>
    private readonly record struct DebugBoxInfo(
        Rect Rect,
        string Label);
}
