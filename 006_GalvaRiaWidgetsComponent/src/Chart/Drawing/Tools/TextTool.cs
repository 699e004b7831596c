/*
 * Implements a one-anchor text box annotation. A click places the anchor and moves the context to
 * WaitingForTextInput. The caller then opens a TextEditOverlay through ShowTextInput and gets the
 * entered text back through callbacks. The tool tracks one edit session at a time in two paired
 * fields, so opening a new one disposes the previous overlay, and a late event from an old overlay
 * leaves the new session alone. Rendering, hit testing, the resize handle and ResolveTextBounds
 * all take the box from ResolveTextLayout. Its width honours an optional TextWidth attribute,
 * which dragging the right-edge handle writes back.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using GalvaRia.UI;
using GalvaRia.Logging;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using Globalization = System.Globalization;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal class TextTool : DrawingToolBase
{
    private const double HorizontalPadding = 4.0;

    private const double VerticalPadding = 2.0;

    private const double EditorBorderThickness = 1.0;

    /// <summary>
    /// Insets from the box edge to the text origin are padding plus border: 5 horizontally and 3
    /// vertically. ResolveTextLayout applies them to place the text.
    /// </summary>
    private const double HorizontalContentInset = HorizontalPadding + EditorBorderThickness;

    private const double VerticalContentInset = VerticalPadding + EditorBorderThickness;

    /// <summary>
    /// Floor for a width set by dragging the handle, so the configured text width never drops below
    /// 20.
    /// </summary>
    private const double MinimumTextWidth = 20.0;

    /// <summary>
    /// Extra-attribute key for the user-set text width, stored as an invariant-culture number
    /// string. DragExtraHandle writes it and ResolveConfiguredTextWidth reads it.
    /// </summary>
    private const string TextWidthKey = "TextWidth";
    /// <summary>
    /// Theme metric key whose value in Themes.Doubles gives the corner radius of the rendered box.
    /// </summary>
    private static readonly string BorderCornerRadiusMetricKey = FxComponentThemeTokens.MetricKey(
        "avalonia.input.textBox",
        "Radius.Medium");

    /// <summary>
    /// Result of ResolveTextLayout. It owns the TextLayout, so each caller disposes it with using
    /// once the bounds or text have been consumed.
    /// </summary>
    private readonly record struct TextBoxLayout(
        TextLayout Text,
        Point TextOrigin,
        Rect Bounds) : IDisposable
    {
        public void Dispose()
        {
            Text.Dispose();
        }
    }

    /// <summary>
    /// The current overlay and the item it edits. ShowTextInput sets both together, and they are
    /// cleared together, so both are null when no edit is open.
    /// </summary>
    private TextEditOverlay _textEditOverlay;

    private DrawingItem _textEditItem;

    public override DrawingToolType ToolType => DrawingToolType.Text;

    public override int RequiredAnchorCount => 1;

    public override string DisplayName => "文字";

    public override string IconKey => FigmaIconKeys.DrawLineText16;

    public override DrawingToolCategory Category => DrawingToolCategory.Annotations;

    /// <summary>
    /// Returns false when there is no pending item or the click cannot be unprojected to a chart
    /// point. While waiting for text, it consumes the click without adding an anchor. With one
    /// required anchor, the first click goes from Drawing straight to WaitingForTextInput and
    /// selects the item.
    /// </summary>
    public override bool OnMouseDown(DrawingToolContext ctx, Point screenPoint)
    {
        if (ctx.PendingItem == null)
        {
            return false;
        }

        if (ctx.State == DrawingToolState.WaitingForTextInput)
        {
            return true;
        }

        var anchor = ProjectionFor(ctx)?.Unproject(screenPoint);
        if (anchor == null)
        {
            return false;
        }

        ctx.PendingItem.KeyPoints.Add(anchor);
        ctx.State = DrawingToolState.Drawing;

        if (ctx.PendingItem.KeyPoints.Count >= RequiredAnchorCount)
        {
            ctx.State = DrawingToolState.WaitingForTextInput;
            ctx.PendingItem.IsSelected = true;
        }

        return true;
    }

    /// <summary>
    /// Convenience overload: no preferred size, no centring, the primary text brush, no wrapping
    /// and no validation.
    /// </summary>
    public void ShowTextInput(
        DrawingToolContext ctx,
        Point screenPosition,
        string initialText,
        IOverlayUIContainer overlayContainer,
        Action<string> onCompleted,
        double minimumWidth = 80.0,
        Action onCanceled = null)
    {
        ShowTextInput(
            ctx,
            screenPosition,
            initialText,
            overlayContainer,
            onCompleted,
            minimumWidth,
            null,
            null,
            "Brush.TextPrimary",
            autoWrap: false,
            onCanceled);
    }

    /// <summary>
    /// Opens the editor only in the WaitingForTextInput or EditingText state; in any other state
    /// onCanceled fires at once. Any earlier overlay is disposed first. Completion and cancellation
    /// both dispose the overlay before calling back, while a validation rejection only reports the
    /// error and leaves the editor open.
    /// </summary>
    internal void ShowTextInput(
        DrawingToolContext ctx,
        Point screenPosition,
        string initialText,
        IOverlayUIContainer overlayContainer,
        Action<string> onCompleted,
        double minimumWidth,
        Size? preferredSize,
        double? horizontalCenterX,
        string foregroundBrushKey,
        bool autoWrap,
        Action onCanceled = null,
        Func<string, System.Threading.Tasks.Task<string>> validateBeforeCompleteAsync = null,
        Action<string> onValidationRejected = null)
    {
        if (ctx.State != DrawingToolState.WaitingForTextInput && ctx.State != DrawingToolState.EditingText)
        {
            onCanceled?.Invoke();
            return;
        }

        CancelTextInput();
        // Font size comes from the pending item with 12 as the fallback, and is 12 outright when
        // no item is pending.
        double fontSize = ctx.PendingItem is { } pendingItem ? DrawingToolHelper.ResolveFontSize(pendingItem, 12.0) : 12.0;
        var overlay = new TextEditOverlay(
            overlayContainer,
            screenPosition,
            initialText,
            fontSize,
            minimumWidth,
            preferredSize,
            horizontalCenterX,
            foregroundBrushKey,
            autoWrap)
        {
            ValidateInputAsync = validateBeforeCompleteAsync
        };

        _textEditOverlay = overlay;
        _textEditItem = ctx.PendingItem;
        LogHelper.Quote.LogInfo(
            $"[Drawing.TextEdit] session={overlay.DiagnosticSession}, action=bind, mode={ctx.State}");
        // Cleanup runs before onCompleted, so the tool already has no active session when the
        // callback runs and can start another edit from it.
        overlay.TextInputCompleted += text =>
        {
            Cleanup(overlay);
            onCompleted(text);
        };
        overlay.TextInputValidationRejected += error =>
        {
            onValidationRejected?.Invoke(error);
        };
        overlay.TextInputCanceled += () =>
        {
            Cleanup(overlay);
            onCanceled?.Invoke();
        };
    }

    /// <summary>
    /// With expectedItem set, this cancels only if that exact item is being edited, so a caller
    /// cannot close an editor bound to another item; null cancels whatever is open. The fields are
    /// cleared before Dispose, so the tool no longer refers to the overlay being disposed.
    /// </summary>
    public void CancelTextInput(DrawingItem expectedItem = null)
    {
        if (expectedItem != null && !ReferenceEquals(_textEditItem, expectedItem))
        {
            return;
        }

        var overlay = _textEditOverlay;
        _textEditOverlay = null;
        _textEditItem = null;
        overlay?.Dispose();
    }

    /// <summary>
    /// Always disposes the given overlay, but clears the session fields only if it is still the
    /// current one. A stale overlay finishing after a newer ShowTextInput therefore does not end
    /// the new session.
    /// </summary>
    private void Cleanup(TextEditOverlay overlay)
    {
        if (ReferenceEquals(_textEditOverlay, overlay))
        {
            _textEditOverlay = null;
            _textEditItem = null;
        }

        overlay.Dispose();
    }

    /// <summary>
    /// False when a different item or none is being edited, or no overlay exists; otherwise the
    /// result of the overlay's SubmitCurrentInput.
    /// </summary>
    internal bool SubmitCurrentTextInput(DrawingItem expectedItem)
    {
        return ReferenceEquals(_textEditItem, expectedItem) && (_textEditOverlay?.SubmitCurrentInput() ?? false);
    }

    internal DrawingItem TextEditItem => _textEditItem;

    /// <summary>
    /// Pushes a re-resolved font size into the open editor, but only when the item is the one being
    /// edited.
    /// </summary>
    internal void UpdateTextInputFontSize(DrawingItem item)
    {
        if (ReferenceEquals(_textEditItem, item))
        {
            _textEditOverlay?.UpdateFontSize(DrawingToolHelper.ResolveFontSize(item, 12.0));
        }
    }

    /// <summary>
    /// While waiting for text, the move is reported as unhandled and the base move handling is
    /// skipped.
    /// </summary>
    public override bool OnMouseMove(DrawingToolContext ctx, Point screenPoint)
    {
        if (ctx.State == DrawingToolState.WaitingForTextInput)
        {
            return false;
        }

        return base.OnMouseMove(ctx, screenPoint);
    }

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        // Nothing is drawn before the anchor exists or while the item is flagged as being edited.
        if (item.KeyPoints.Count < 1 || item.IsTextEditing)
        {
            return;
        }

        using var layout = ResolveTextLayout(item, proj);
        var background = item.Style.BackgroundEnabled ? DrawingToolHelper.GetBackgroundBrush(item.Style) : null;
        // The outline comes from the border style. When that gives no pen, a selected item is
        // outlined with its line pen so the selection stays visible, and an unselected one gets no
        // outline.
        var foreground = DrawingToolHelper.CreateBorderPen(item.Style);
        if (foreground == null && item.IsSelected)
        {
            foreground = DrawingToolHelper.CreatePen(item.Style);
        }

        double cornerRadius = ResolveBorderCornerRadius();
        dc.DrawRectangle(background, foreground, new RoundedRect(layout.Bounds, cornerRadius, cornerRadius));
        DrawingToolHelper.DrawStyledText(dc, item, layout.Text, layout.TextOrigin);
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 1)
        {
            return false;
        }

        using var layout = ResolveTextLayout(item, proj);
        var bounds = layout.Bounds;
        // Tolerance grows the box on every side, so clicks just outside the frame still hit; the
        // interior counts as a hit as well.
        bounds = bounds.Inflate(tolerance);
        return bounds.Contains(pt);
    }

    public override IReadOnlyList<Point> GetExtraHandles(DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 1)
        {
            return null;
        }

        using var layout = ResolveTextLayout(item, proj);
        // The single handle sits at the middle of the right edge: bounds (100, 50, 200, 30) give
        // the point (300, 65).
        return new[] { new Point(layout.Bounds.Right, layout.Bounds.Y + layout.Bounds.Height / 2.0) };
    }

    protected override double HandleHitRadius => 8.0;

    public override void DragExtraHandle(DrawingItem item, int handleIndex, Point screenPos, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 1 || handleIndex != 0)
        {
            return;
        }

        var anchor = proj.Project(item.KeyPoints[0]);
        // Subtracts both side insets so the box's right edge lands under the pointer, matching the
        // width formula in ResolveTextLayout. Dragging from anchor X 100 to 300 gives 300 - 100 -
        // 10 = 190, and the box is then 190 + 10 = 200 wide, ending at 300, as long as the
        // laid-out text is narrower.
        double width = Math.Max(MinimumTextWidth, screenPos.X - anchor.X - (HorizontalPadding + EditorBorderThickness) * 2.0);
        item.ExtraAttributes[TextWidthKey] = width.ToString(Globalization.CultureInfo.InvariantCulture);
    }

    public override bool OnExtraHandleDragComplete(DrawingItem item)
    {
        return true;
    }

    public override DrawingControlPointMovement GetExtraHandleMovement(DrawingItem item, int handleIndex)
    {
        return DrawingControlPointMovement.HorizontalOnly;
    }

    public override Avalonia.Input.StandardCursorType GetExtraHandleCursor(
        DrawingItem item,
        int handleIndex,
        IDrawingProjection projection)
    {
        return Avalonia.Input.StandardCursorType.SizeWestEast;
    }

    internal static Rect ResolveTextBounds(DrawingItem item, IDrawingProjection proj)
    {
        using var layout = ResolveTextLayout(item, proj);
        return layout.Bounds;
    }

    internal static double ResolveBorderCornerRadius()
    {
        return Themes.Doubles[BorderCornerRadiusMetricKey];
    }

    /// <summary>
    /// Projects the first anchor to the box's top-left corner and lays out the display text with 0
    /// passed as the width argument. Box width is the larger of the text width and the configured
    /// width, plus 10 for padding and border, but at least 80; height is the text height plus 6.
    /// Text 50 wide with no configured width gives 80; a configured 190 gives 200.
    /// </summary>
    private static TextBoxLayout ResolveTextLayout(DrawingItem item, IDrawingProjection proj)
    {
        var anchor = proj.Project(item.KeyPoints[0]);
        string displayText = DrawingToolHelper.ResolveTextDisplayContent(item);
        double fontSize = DrawingToolHelper.ResolveFontSize(item, 12.0);

        var layout = DrawingToolHelper.CreateWrappingTextLayout(item.Style, displayText, fontSize, 0.0);
        double configuredWidth = ResolveConfiguredTextWidth(item);
        double width = Math.Max(
            80.0,
            Math.Max(layout.Width, configuredWidth) + HorizontalPadding * 2.0 + EditorBorderThickness * 2.0);
        var textOrigin = new Point(anchor.X + HorizontalContentInset, anchor.Y + VerticalContentInset);

        var bounds = new Rect(
            anchor.X,
            anchor.Y,
            width,
            layout.Height + VerticalPadding * 2.0 + EditorBorderThickness * 2.0);
        return new TextBoxLayout(layout, textOrigin, bounds);
    }

    /// <summary>
    /// Returns 0 when the attribute is missing, unparsable, infinite, NaN or not positive. Because
    /// ResolveTextLayout takes the larger of this and the text width, 0 leaves the box sized by the
    /// text alone.
    /// </summary>
    private static double ResolveConfiguredTextWidth(DrawingItem item)
    {
        if (item.ExtraAttributes.TryGetValue(TextWidthKey, out string text)
            && double.TryParse(text, Globalization.NumberStyles.Float, Globalization.CultureInfo.InvariantCulture, out double width)
            && double.IsFinite(width)
            && width > 0.0)
        {
            return width;
        }

        return 0.0;
    }
}
