/*
 * A range slider drawn entirely in Render, with no template. A value range is mapped linearly onto
 * a horizontal track: ToX turns a value into a pixel position, and ToValue turns a pixel position
 * back into a value. A pointer press picks a thumb and captures the pointer. Later moves feed
 * MoveThumb, which writes MinValue or MaxValue and raises RangeChanged. Release ends the drag.
 * Each registered property change triggers a redraw, and so does a theme token change.
 * _draggingLeft is the only drag state.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// 双滑块区间选择：在 Minimum–Maximum 的轨道上拖动左右两个滑块选出 MinValue–MaxValue，
/// 滑块上方按 <see cref="LabelStringFormat"/> 显示数值。<see cref="RightOverLimitUseInfinity"/>
/// 为 true 时轨道右端多出一段“不设上限”，右滑块拖到那里时 MaxValue 超过 Maximum，标签显示 ∞。
/// </summary>
public class FxDoubleThumbSlider : Control
{
    /// <summary>
    /// Thumb radius, track thickness and label height fix the control's layout: labels sit on top,
    /// and the track runs through the centre of the thumbs below them.
    /// </summary>
    private const double ThumbRadius = 7;
    private const double TrackThickness = 4;
    private const double LabelHeight = 18;
    /// <summary>
    /// Fraction of the whole track given to the over-limit stretch when RightOverLimitUseInfinity
    /// is on. With Minimum 0 and Maximum 100, TrackEnd is 100 + 100 × 0.1 / 0.9 ≈ 111.11, so the
    /// stretch from 100 to 111.11 is 10% of the track.
    /// </summary>
    private const double OverLimitShare = 0.1;

    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<FxDoubleThumbSlider, double>(nameof(Minimum));

    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<FxDoubleThumbSlider, double>(nameof(Maximum), 1d);

    public static readonly StyledProperty<double> MinValueProperty =
        AvaloniaProperty.Register<FxDoubleThumbSlider, double>(nameof(MinValue));

    public static readonly StyledProperty<double> MaxValueProperty =
        AvaloniaProperty.Register<FxDoubleThumbSlider, double>(nameof(MaxValue), 1d);

    public static readonly StyledProperty<string?> LabelStringFormatProperty =
        AvaloniaProperty.Register<FxDoubleThumbSlider, string?>(nameof(LabelStringFormat));

    public static readonly StyledProperty<bool> RightOverLimitUseInfinityProperty =
        AvaloniaProperty.Register<FxDoubleThumbSlider, bool>(nameof(RightOverLimitUseInfinity));

    /// <summary>
    /// Null when no drag is in progress, true while the left thumb is dragged, false while the
    /// right one is.
    /// </summary>
    private bool? _draggingLeft;

    static FxDoubleThumbSlider()
    {
        // Registering these properties makes any change to them, including IsEnabled for the
        // dimmed look, invalidate the drawing.
        AffectsRender<FxDoubleThumbSlider>(
            MinimumProperty, MaximumProperty, MinValueProperty, MaxValueProperty,
            LabelStringFormatProperty, RightOverLimitUseInfinityProperty, IsEnabledProperty);
    }

    public FxDoubleThumbSlider()
    {
        // The fixed height is label row plus thumb diameter plus spacing: 18 + 14 + 4 = 36.
        Height = LabelHeight + ThumbRadius * 2 + 4;
        Cursor = new Cursor(StandardCursorType.Hand);
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.RangeDoubleThumbSlider);
        // Hands InvalidateVisual to the theme token binding as its callback, so brushes looked up
        // in Render are fetched again.
        this.BindThemeTokens(InvalidateVisual);
    }

    public event EventHandler? RangeChanged;

    public double Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double MinValue
    {
        get => GetValue(MinValueProperty);
        set => SetValue(MinValueProperty, value);
    }

    public double MaxValue
    {
        get => GetValue(MaxValueProperty);
        set => SetValue(MaxValueProperty, value);
    }

    /// <summary>Format of the thumb labels, for example "P1"; null shows the plain number.</summary>
    public string? LabelStringFormat
    {
        get => GetValue(LabelStringFormatProperty);
        set => SetValue(LabelStringFormatProperty, value);
    }

    public bool RightOverLimitUseInfinity
    {
        get => GetValue(RightOverLimitUseInfinityProperty);
        set => SetValue(RightOverLimitUseInfinityProperty, value);
    }

    /// <summary>The right end of the track: Maximum, plus the over-limit stretch when it is used.</summary>
    private double TrackEnd => RightOverLimitUseInfinity
        ? Maximum + (Maximum - Minimum) * OverLimitShare / (1 - OverLimitShare)
        : Maximum;

    private double TrackLeft => ThumbRadius;

    /// <summary>
    /// The track is inset by one thumb radius on each side so thumbs at the ends stay inside the
    /// bounds. The minimum of 1 keeps ToValue from dividing by zero before layout.
    /// </summary>
    private double TrackWidth => Math.Max(1, Bounds.Width - ThumbRadius * 2);

    private double ToX(double value)
    {
        var span = TrackEnd - Minimum;
        // The value is clamped to [Minimum, TrackEnd] first. An empty or inverted span puts every
        // value at the left end. Example: a width of 214 gives TrackWidth 200, and value 50 on
        // 0..100 maps to 7 + 0.5 × 200 = 107.
        var ratio = span <= 0 ? 0 : (Math.Clamp(value, Minimum, TrackEnd) - Minimum) / span;
        return TrackLeft + ratio * TrackWidth;
    }

    private double ToValue(double x)
    {
        // Inverse of ToX. The ratio is clamped to 0..1, so a pointer beyond either end yields
        // Minimum or TrackEnd.
        var ratio = Math.Clamp((x - TrackLeft) / TrackWidth, 0, 1);
        return Minimum + ratio * (TrackEnd - Minimum);
    }

    private string FormatLabel(double value)
    {
        // Only values past Maximum with the flag on show ∞. MoveThumb stores TrackEnd there, which
        // is always greater than Maximum when Maximum exceeds Minimum.
        if (RightOverLimitUseInfinity && value > Maximum)
        {
            return "∞";
        }

        // A blank format prints the plain number. Otherwise the format string is applied with the
        // current culture.
        return string.IsNullOrWhiteSpace(LabelStringFormat)
            ? value.ToString(CultureInfo.CurrentCulture)
            : value.ToString(LabelStringFormat, CultureInfo.CurrentCulture);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // Each brush comes from the component's theme tokens, with a fixed colour fallback. The
        // active brush also tries the PrimaryBrush resource before falling back.
        var trackBrush = FxStateSurface.FindToken(this, FxComponentThemeTokens.RangeDoubleThumbSlider, "background") ?? Brushes.Gray;
        var activeBrush = FxStateSurface.FindToken(this, FxComponentThemeTokens.RangeDoubleThumbSlider, "activeBackground")
            ?? ResourceMap.FindResourceAs<IBrush>("PrimaryBrush") ?? Brushes.DodgerBlue;
        var textBrush = FxStateSurface.FindToken(this, FxComponentThemeTokens.RangeDoubleThumbSlider, "foreground") ?? Brushes.Gray;
        var opacity = IsEnabled ? 1 : 0.5;
        using var _ = context.PushOpacity(opacity);

        // Track centre line: 18 + 7 + 2 = 27, just below the label row.
        var trackY = LabelHeight + ThumbRadius + 2;
        context.FillRectangle(trackBrush, new Rect(TrackLeft, trackY - TrackThickness / 2, TrackWidth, TrackThickness), (float)(TrackThickness / 2));
        var leftX = ToX(MinValue);
        var rightX = ToX(MaxValue);
        // The highlighted segment runs between the two thumbs. Its width is floored at 0 in case
        // MaxValue sits left of MinValue.
        context.FillRectangle(activeBrush, new Rect(leftX, trackY - TrackThickness / 2, Math.Max(0, rightX - leftX), TrackThickness));

        foreach (var (x, value) in new[] { (leftX, MinValue), (rightX, MaxValue) })
        {
            context.DrawEllipse(Brushes.White, new Pen(activeBrush, 2), new Point(x, trackY), ThumbRadius, ThumbRadius);
            var label = new FormattedText(
                FormatLabel(value),
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(Themes.Fonts.DefaultFontFamily),
                11,
                textBrush);
            // Labels are centred on their thumb but clamped so they never spill past the left or
            // right edge. A label wider than the control is pinned at 0.
            var labelX = Math.Clamp(x - label.Width / 2, 0, Math.Max(0, Bounds.Width - label.Width));
            context.DrawText(label, new Point(labelX, 0));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Disabled controls and non-left buttons leave the event unhandled.
        if (!IsEnabled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // The nearer thumb is taken; on a tie the left one.
        var x = e.GetPosition(this).X;
        // When both thumbs share a position the distances are equal, so the left thumb is taken.
        _draggingLeft = Math.Abs(x - ToX(MinValue)) <= Math.Abs(x - ToX(MaxValue));
        // Capture keeps move and release events coming when the pointer leaves the control
        // mid-drag.
        e.Pointer.Capture(this);
        // The picked thumb jumps to the press point at once, not only on the first move.
        MoveThumb(x);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_draggingLeft is not null)
        {
            MoveThumb(e.GetPosition(this).X);
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_draggingLeft is not null)
        {
            _draggingLeft = null;
            e.Pointer.Capture(null);
        }
    }

    /// <summary>
    /// Example with the flag on and 0..100: a pointer that maps to 104 sets MaxValue to TrackEnd
    /// (≈111.11), so the label shows ∞. A pointer that maps to 40 with MaxValue 30 sets the left
    /// thumb's MinValue to 30.
    /// </summary>
    private void MoveThumb(double x)
    {
        var value = ToValue(x);
        if (_draggingLeft == true)
        {
            // The left thumb is held at or below both Maximum and the current MaxValue, so the
            // thumbs never cross.
            MinValue = Math.Min(Math.Min(value, Maximum), MaxValue);
        }
        else
        {
            // Past Maximum the thumb stands for "no upper limit" and snaps to the track end.
            MaxValue = RightOverLimitUseInfinity && value > Maximum ? TrackEnd : Math.Max(Math.Min(value, Maximum), MinValue);
        }

        // Raised on every move step, even when the clamps leave both values unchanged.
        RangeChanged?.Invoke(this, EventArgs.Empty);
    }
}
