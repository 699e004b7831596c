/*
 * Wraps content in a grid that can overlay layout debug boxes. The content sits in a transparent
 * border, and a non-hit-testable overlay shares the same cell above it. When enabled, the overlay
 * walks the border's visual descendants on each render and outlines up to a set number of visible
 * controls that pass a text filter, using a color per control type; it stores each rectangle with
 * a label. Layout updates of the border trigger a redraw, and pointer moves over the border pick
 * the innermost stored box under the cursor to highlight and describe in a tooltip.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace GalvaRia.UI;

internal sealed class VisualTreeLayoutDiagnosticsHost : Grid
{
    private readonly Border _contentHost;
    private readonly VisualTreeLayoutDebugOverlay _overlay;

    internal VisualTreeLayoutDiagnosticsHost()
    {
        // Clipping here keeps the overlay's drawing, including tooltips, inside the host's bounds,
        // since the overlay itself does not clip.
        ClipToBounds = true;
        // A transparent background, unlike a null one, makes the border hit-testable over its
        // whole area, so pointer moves reach the overlay's handlers even over empty space.
        _contentHost = new Border
        {
            Background = Brushes.Transparent
        };
        _overlay = new VisualTreeLayoutDebugOverlay(_contentHost)
        {
            IsVisible = false
        };

        // The overlay is added after the content, and its maximum ZIndex also keeps it drawn on
        // top.
        Children.Add(_contentHost);
        Children.Add(_overlay);
    }

    internal Control? HostedContent
    {
        get => _contentHost.Child;
        set => _contentHost.Child = value;
    }

    /// <summary>
    /// Disabling hides the overlay and resets it to no filter and zero boxes, which makes Render
    /// clear its stored boxes and draw nothing. Enabling shows the overlay and passes the filter
    /// and limit through.
    /// </summary>
    internal void ApplyDiagnostics(bool isEnabled, string? componentFilter, int maxBoxes)
    {
        if (!isEnabled)
        {
            _overlay.IsVisible = false;
            _overlay.UpdateOptions(null, 0);
            return;
        }

        _overlay.IsVisible = true;
        _overlay.UpdateOptions(componentFilter, maxBoxes);
    }

    private sealed class VisualTreeLayoutDebugOverlay : Control
    {
        private readonly Layoutable _inspectRoot;
        private readonly InputElement? _inputRoot;

        private readonly Dictionary<string, Pen> _penCache = new(StringComparer.Ordinal);
        /// <summary>
        /// Boxes drawn in the last render, in walk order; hover lookups search this list instead of
        /// the live tree.
        /// </summary>
        private readonly List<DebugBoxInfo> _lastBoxes = [];

        private readonly Pen _hoverHighlightPen = new(new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xEB, 0x00)), 3);
        private readonly IBrush _hoverHighlightBrush = new SolidColorBrush(Color.FromArgb(0x37, 0xFF, 0x00, 0xFF));
        private readonly Pen _tooltipBorderPen = new(new SolidColorBrush(Color.FromArgb(0xEB, 0xFF, 0xFF, 0xFF)), 0.5);
        private readonly IBrush _tooltipBackgroundBrush = new SolidColorBrush(Color.FromArgb(0xEB, 0x14, 0x14, 0x18));
        private readonly IBrush _tooltipTextBrush = new SolidColorBrush(Color.FromArgb(0xF5, 0xFF, 0xFF, 0xFF));

        private Typeface _typeface = new(Themes.Fonts.DefaultFontFamily);
        private int _maxBoxes = 0;
        private string? _componentFilter;
        /// <summary>
        /// A null hovered box means no highlight or tooltip is drawn; _hoverPoint keeps the last
        /// pointer position so the box can be found again after a re-render.
        /// </summary>
        private DebugBoxInfo? _hoveredBox;
        private Point _hoverPoint;

        internal VisualTreeLayoutDebugOverlay(Layoutable inspectRoot)
        {
            _inspectRoot = inspectRoot;
            // Pointer tracking needs an InputElement. When the root is only Layoutable, _inputRoot
            // is null: outlines still draw, but hover never activates.
            _inputRoot = inspectRoot as InputElement;

            IsHitTestVisible = false;
            ClipToBounds = false;
            ZIndex = int.MaxValue;

            inspectRoot.LayoutUpdated += OnInspectRootLayoutUpdated;

            // handledEventsToo lets the overlay see pointer moves even when controls inside the
            // content mark the event handled.
            _inputRoot?.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Bubble, handledEventsToo: true);
            _inputRoot?.AddHandler(InputElement.PointerExitedEvent, OnPointerExited, RoutingStrategies.Bubble, handledEventsToo: true);

            this.BindThemeTokens(RefreshThemeTypeface, FontKeys.Family);
        }

        private void RefreshThemeTypeface()
        {
            _typeface = new Typeface(Themes.Fonts.DefaultFontFamily);
            InvalidateVisual();
        }

        internal void UpdateOptions(string? componentFilter, int maxBoxes)
        {
            // Negative limits clamp to zero, which Render treats as off. The hover box is dropped
            // because the stored boxes may not match the new options.
            _maxBoxes = Math.Max(0, maxBoxes);
            _componentFilter = NormalizeComponentFilter(componentFilter);
            _hoveredBox = null;
            InvalidateVisual();
        }

        protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            _inspectRoot.LayoutUpdated -= OnInspectRootLayoutUpdated;
            _inputRoot?.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
            _inputRoot?.RemoveHandler(InputElement.PointerExitedEvent, OnPointerExited);
            base.OnDetachedFromVisualTree(e);
        }

        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Removing before adding means the constructor's subscriptions plus a reattach never
            // leave the handlers registered twice.
            _inspectRoot.LayoutUpdated -= OnInspectRootLayoutUpdated;
            _inspectRoot.LayoutUpdated += OnInspectRootLayoutUpdated;
            _inputRoot?.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
            _inputRoot?.RemoveHandler(InputElement.PointerExitedEvent, OnPointerExited);
            _inputRoot?.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Bubble, handledEventsToo: true);
            _inputRoot?.AddHandler(InputElement.PointerExitedEvent, OnPointerExited, RoutingStrategies.Bubble, handledEventsToo: true);
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            // A zero limit means diagnostics are off, so stored boxes and hover are cleared and a
            // later pointer move finds nothing.
            if (_maxBoxes <= 0)
            {
                _lastBoxes.Clear();
                _hoveredBox = null;
                return;
            }

            var count = 0;
            _lastBoxes.Clear();

            // The walk is depth-first from the inspected element, so parents are stored before
            // their children. The limit counts only boxes actually drawn.
            foreach (var visual in _inspectRoot.GetVisualDescendants())
            {
                if (count >= _maxBoxes)
                {
                    break;
                }

                if (visual is not Control control || control == this || !control.IsVisible)
                {
                    continue;
                }

                if (!MatchesFilter(control))
                {
                    continue;
                }

                var size = control.Bounds.Size;
                // Controls under 4 pixels in either dimension are skipped and do not count toward
                // the limit.
                if (size.Width < 4 || size.Height < 4)
                {
                    continue;
                }

                // Null means the control shares no visual ancestor with the overlay, so there is
                // no position to draw at.
                var topLeft = control.TranslatePoint(new Point(0, 0), this);
                if (topLeft is null)
                {
                    continue;
                }

                var rect = new Rect(topLeft.Value, size);
                // The full type name keys the pen, so same-named types in different namespaces can
                // get different colors.
                var typeKey = control.GetType().FullName ?? control.GetType().Name;
                var pen = GetPen(typeKey);

                _lastBoxes.Add(new DebugBoxInfo(rect, BuildLabel(control, topLeft.Value, size)));
                context.DrawRectangle(null, pen, rect);

                count++;
            }

            // The boxes were just rebuilt, so an active hover is resolved again at the stored
            // point to follow controls that moved or resized.
            if (_hoveredBox is not null)
            {
                _hoveredBox = FindHoverBox(_hoverPoint);
            }

            DrawHoverHighlight(context);
            DrawHoverTooltip(context);
        }

        private void OnInspectRootLayoutUpdated(object? sender, EventArgs e)
        {
            InvalidateVisual();
        }

        /// <summary>
        /// A control matches if the filter occurs in its short type name, full type name, Name, or
        /// resolved text.
        /// </summary>
        private bool MatchesFilter(Control control)
        {
            if (_componentFilter is null)
            {
                return true;
            }

            var controlType = control.GetType();
            return MatchesText(controlType.Name)
                || MatchesText(controlType.FullName)
                || MatchesText(control.Name)
                || MatchesText(ResolveControlText(control));
        }

        private bool MatchesText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value) || _componentFilter is null)
            {
                return false;
            }

            return NormalizeComponentText(value).Contains(_componentFilter, StringComparison.OrdinalIgnoreCase);
        }

        private void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            // The position is taken relative to the overlay so it compares directly with the
            // stored rectangles, which are also in overlay coordinates.
            var position = e.GetPosition(this);
            _hoverPoint = position;
            _hoveredBox = FindHoverBox(position);
            InvalidateVisual();
        }

        private void OnPointerExited(object? sender, PointerEventArgs e)
        {
            _hoveredBox = null;
            InvalidateVisual();
        }

        /// <summary>
        /// Searches from the end, so a child stored after its parent wins when both contain the
        /// point; returns null when no box does.
        /// </summary>
        private DebugBoxInfo? FindHoverBox(Point point)
        {
            for (var i = _lastBoxes.Count - 1; i >= 0; i--)
            {
                var box = _lastBoxes[i];
                if (box.Rect.Contains(point))
                {
                    return box;
                }
            }

            return null;
        }

        private void DrawHoverHighlight(DrawingContext context)
        {
            if (_hoveredBox is null)
            {
                return;
            }

            context.DrawRectangle(_hoverHighlightBrush, _hoverHighlightPen, _hoveredBox.Value.Rect);

        }

        private void DrawHoverTooltip(DrawingContext context)
        {
            if (_hoveredBox is null)
            {
                return;
            }

            var text = CreateText(_hoveredBox.Value.Label, 10, _tooltipTextBrush);
            // Width is capped at 420 and includes 6 of padding on each side; height adds 5 above
            // and below, matching the DrawText offset further down.
            var tooltipWidth = Math.Min(420, text.Width + 12);
            var tooltipHeight = text.Height + 10;

            var tooltipOriginX = _hoverPoint.X + 14;
            var tooltipOriginY = _hoverPoint.Y + 14;

            // Near the right or bottom edge, the tooltip flips to the other side of the cursor.
            // For example, with a 600-wide overlay, a 200-wide tooltip and the cursor at x=500,
            // 514+200 exceeds 600, so the origin moves to 500-200-14=286, clamped at 0.
            if (tooltipOriginX + tooltipWidth > Bounds.Width)
            {
                tooltipOriginX = Math.Max(0, _hoverPoint.X - tooltipWidth - 14);
            }

            if (tooltipOriginY + tooltipHeight > Bounds.Height)
            {
                tooltipOriginY = Math.Max(0, _hoverPoint.Y - tooltipHeight - 14);
            }

            var tooltipRect = new Rect(tooltipOriginX, tooltipOriginY, tooltipWidth, tooltipHeight);
            context.DrawRectangle(_tooltipBackgroundBrush, _tooltipBorderPen, tooltipRect, 4, 4);
            context.DrawText(text, new Point(tooltipRect.X + 6, tooltipRect.Y + 5));
        }

        private FormattedText CreateText(string text, double size, IBrush brush)
        {
            return new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _typeface, size, brush);
        }

        /// <summary>
        /// Produces text such as TextBlock "Save"  x=12.0, y=8.5, w=80.0, h=20.0, with coordinates
        /// relative to the overlay; the quoted part is left out when the text is blank.
        /// </summary>
        private string BuildLabel(Control control, Point topLeft, Size size)
        {
            var type = control.GetType().Name;
            var text = ResolveControlText(control);
            var textPart = string.IsNullOrWhiteSpace(text) ? string.Empty : $" \"{Truncate(text, 32)}\"";

            return $"{type}{textPart}  x={topLeft.X:F1}, y={topLeft.Y:F1}, w={size.Width:F1}, h={size.Height:F1}";
        }

        /// <summary>
        /// Uses a TextBlock's text, or a ContentControl's content only when that content is a
        /// string, and otherwise falls back to Name. MatchesFilter also uses this, so a filter can
        /// hit visible text.
        /// </summary>
        private static string ResolveControlText(Control control)
        {
            return control switch
            {
                TextBlock tb => tb.Text ?? string.Empty,
                ContentControl { Content: string s } => s,
                _ => control.Name ?? string.Empty
            };
        }

        /// <summary>
        /// Keeps maxLength-1 characters and appends three dots, so a 40-character text with
        /// maxLength 32 becomes 31 characters plus the dots, 34 in all.
        /// </summary>
        private static string Truncate(string text, int maxLength)
        {
            return text.Length <= maxLength
                ? text
                : text[..Math.Max(0, maxLength - 1)] + "...";
        }

        private Pen GetPen(string key)
        {
            if (_penCache.TryGetValue(key, out var pen))
            {
                return pen;
            }

            var color = ResolveColor(key);
            // The alpha of 0xD2 makes outlines slightly translucent over the content; only the RGB
            // comes from the palette.
            pen = new Pen(new SolidColorBrush(Color.FromArgb(0xD2, color.R, color.G, color.B)), 0.75);
            _penCache[key] = pen;
            return pen;
        }

        private static Color ResolveColor(string key)
        {
            ReadOnlySpan<Color> palette =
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

            // The ordinal hash picks one of ten palette colors, so distinct types can share a
            // color. String hashes in .NET are randomized per process, so a type's color is stable
            // only within one run.
            var index = Math.Abs(key.GetHashCode(StringComparison.Ordinal)) % palette.Length;
            return palette[index];
        }

        /// <summary>
        /// Blank or whitespace filters become null, which MatchesFilter treats as matching
        /// everything.
        /// </summary>
        private static string? NormalizeComponentFilter(string? value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? null
                : NormalizeComponentText(value);
        }

        /// <summary>
        /// Filter and candidate text go through the same normalization, so spaces and two fixed
        /// words are ignored on both sides. For example, the filter Save Button becomes SaveButton
        /// and matches a type named SaveButtonView, ignoring case.
        /// </summary>
        private static string NormalizeComponentText(string value)
        {
            return value
                .Replace(" ", string.Empty, StringComparison.Ordinal)
                .Replace("组件", string.Empty, StringComparison.Ordinal)
                .Replace("合约", string.Empty, StringComparison.Ordinal)
                .Trim();
        }

        private readonly record struct DebugBoxInfo(Rect Rect, string Label);
    }
}
