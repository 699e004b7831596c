/*
 * Turns sideways wheel input, or Shift plus the vertical wheel, into horizontal scrolling of a
 * ScrollViewer's offset or a RangeBase's Value. Setting the attached IsEnabled on an element adds
 * a tunnelling PointerWheelChanged handler, and clearing it removes the handler; the handler acts
 * only when that element is a ScrollViewer, whose attached StepMultiplier, AxisLockRatio and
 * EnableShiftWheel it reads. TryGetHorizontalWheelDelta chooses which wheel axis counts. The
 * position then moves by the negated delta times the multiplier, clamped to the scrollable range.
 * The event is marked handled only when the position really changes, and a non-finite or
 * non-positive multiplier or ratio falls back to its default.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;

namespace GalvaRia.UI;

public sealed class HorizontalWheelScrollBehavior
{
    /// <summary>
    /// Offset units moved per unit of wheel delta, so a delta of 1 moves 60; it is also the
    /// fallback for any non-finite or non-positive multiplier.
    /// </summary>
    public const double DefaultStepMultiplier = 60;

    /// <summary>
    /// Horizontal delta must exceed vertical delta times this ratio to count; at 1, |X| must be
    /// strictly greater than |Y|.
    /// </summary>
    public const double DefaultAxisLockRatio = 1;

    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<HorizontalWheelScrollBehavior, InputElement, bool>(
            "IsEnabled",
            defaultValue: false);

    public static readonly AttachedProperty<double> StepMultiplierProperty =
        AvaloniaProperty.RegisterAttached<HorizontalWheelScrollBehavior, InputElement, double>(
            "StepMultiplier",
            defaultValue: DefaultStepMultiplier);

    /// <summary>
    /// Read only on the ScrollViewer path; larger values demand a more clearly horizontal gesture
    /// before the X delta wins.
    /// </summary>
    public static readonly AttachedProperty<double> AxisLockRatioProperty =
        AvaloniaProperty.RegisterAttached<HorizontalWheelScrollBehavior, InputElement, double>(
            "AxisLockRatio",
            defaultValue: DefaultAxisLockRatio);

    /// <summary>
    /// When true, Shift plus a vertical wheel delta scrolls horizontally whenever the X delta did
    /// not already qualify.
    /// </summary>
    public static readonly AttachedProperty<bool> EnableShiftWheelProperty =
        AvaloniaProperty.RegisterAttached<HorizontalWheelScrollBehavior, InputElement, bool>(
            "EnableShiftWheel",
            defaultValue: true);

    /// <summary>
    /// Never instantiated; the type only owns the attached properties and static helpers.
    /// </summary>
    private HorizontalWheelScrollBehavior()
    {
    }

    static HorizontalWheelScrollBehavior()
    {
        // Runs on first use of any static member, so every later IsEnabled change on any
        // InputElement reaches OnIsEnabledChanged.
        IsEnabledProperty.Changed.AddClassHandler<InputElement>(OnIsEnabledChanged);
    }

    public static bool GetIsEnabled(InputElement element)
    {
        return element.GetValue(IsEnabledProperty);
    }

    public static void SetIsEnabled(InputElement element, bool value)
    {
        element.SetValue(IsEnabledProperty, value);
    }

    public static double GetStepMultiplier(InputElement element)
    {
        return element.GetValue(StepMultiplierProperty);
    }

    public static void SetStepMultiplier(InputElement element, double value)
    {
        element.SetValue(StepMultiplierProperty, value);
    }

    public static double GetAxisLockRatio(InputElement element)
    {
        return element.GetValue(AxisLockRatioProperty);
    }

    public static void SetAxisLockRatio(InputElement element, double value)
    {
        element.SetValue(AxisLockRatioProperty, value);
    }

    public static bool GetEnableShiftWheel(InputElement element)
    {
        return element.GetValue(EnableShiftWheelProperty);
    }

    public static void SetEnableShiftWheel(InputElement element, bool value)
    {
        element.SetValue(EnableShiftWheelProperty, value);
    }

    /// <summary>
    /// Reads the viewer's attached settings, normalizes them, and delegates to the private
    /// overload; null input returns false.
    /// </summary>
    public static bool TryHandleHorizontalWheel(ScrollViewer scrollViewer, PointerWheelEventArgs e)
    {
        if (scrollViewer is null || e is null)
        {
            return false;
        }

        double stepMultiplier = NormalizeStepMultiplier(GetStepMultiplier(scrollViewer));
        double axisLockRatio = NormalizeAxisLockRatio(GetAxisLockRatio(scrollViewer));
        bool enableShiftWheel = GetEnableShiftWheel(scrollViewer);
        return TryHandleHorizontalWheel(scrollViewer, e, stepMultiplier, axisLockRatio, enableShiftWheel);
    }

    /// <summary>
    /// Uses the defaults and ignores any attached properties set on the range.
    /// </summary>
    public static bool TryHandleHorizontalWheel(RangeBase range, PointerWheelEventArgs e)
    {
        return TryHandleHorizontalWheel(
            range,
            e,
            DefaultStepMultiplier,
            DefaultAxisLockRatio,
            enableShiftWheel: true);
    }

    /// <summary>
    /// Worked case: Value 50 in 0..100, X delta 0.5, multiplier 60 gives an offset of -30 and a new
    /// Value of 20. Returns false, leaving the event untouched, when it is already handled, no axis
    /// qualifies or the range cannot scroll.
    /// </summary>
    public static bool TryHandleHorizontalWheel(
        RangeBase range,
        PointerWheelEventArgs e,
        double stepMultiplier,
        double axisLockRatio = DefaultAxisLockRatio,
        bool enableShiftWheel = true)
    {
        if (range is null
            || e is null
            || e.Handled
            || !TryGetHorizontalWheelDelta(e, enableShiftWheel, axisLockRatio, out double wheelDelta)
            || !TryGetScrollableRange(range, out double minimum, out double maximum, out double currentValue))
        {
            return false;
        }

        double normalizedStepMultiplier = NormalizeStepMultiplier(stepMultiplier);
        double offsetDelta = -wheelDelta * normalizedStepMultiplier;
        double nextValue = Math.Clamp(currentValue + offsetDelta, minimum, maximum);
        // At an edge the clamp returns the current value, so the event stays unhandled and other
        // handlers can still use it.
        if (Math.Abs(nextValue - currentValue) < double.Epsilon)
        {
            return false;
        }

        range.Value = nextValue;
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Example with ratio 1: X 0.3, Y 0.2 yields 0.3; X 0.2, Y 0.3 with Shift yields 0.3 from Y;
    /// without Shift it yields false and a delta of 0.
    /// </summary>
    public static bool TryGetHorizontalWheelDelta(
        PointerWheelEventArgs e,
        bool enableShiftWheel,
        double axisLockRatio,
        out double wheelDelta)
    {
        wheelDelta = 0;
        if (e is null || e.Handled)
        {
            return false;
        }

        double deltaX = e.Delta.X;
        double deltaY = e.Delta.Y;
        double normalizedAxisLockRatio = NormalizeAxisLockRatio(axisLockRatio);
        if (Math.Abs(deltaX) > 0
            && Math.Abs(deltaX) > Math.Abs(deltaY) * normalizedAxisLockRatio)
        {
            wheelDelta = deltaX;
            return true;
        }

        if (enableShiftWheel
            && e.KeyModifiers.HasFlag(KeyModifiers.Shift)
            && Math.Abs(deltaY) > 0)
        {
            wheelDelta = deltaY;
            return true;
        }

        return false;
    }

    private static void OnIsEnabledChanged(InputElement element, AvaloniaPropertyChangedEventArgs e)
    {
        // Only a true value adds the handler and only a false value removes it; any other value
        // leaves handlers as they are.
        if (e.NewValue is not true)
        {
            if (e.NewValue is false)
            {
                element.RemoveHandler(
                    InputElement.PointerWheelChangedEvent,
                    OnPointerWheelChanged);
            }

            return;
        }

        // Tunnel routing runs this before handlers on descendants and in the bubble phase, so
        // marking the event handled keeps those that skip handled events from also scrolling.
        element.AddHandler(
            InputElement.PointerWheelChangedEvent,
            OnPointerWheelChanged,
            RoutingStrategies.Tunnel);
    }

    private static void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // The sender is the element holding the handler, so enabling this on a non-ScrollViewer
        // has no effect.
        if (sender is ScrollViewer scrollViewer)
        {
            TryHandleHorizontalWheel(scrollViewer, e);
        }
    }

    /// <summary>
    /// Example: Extent 1000 and Viewport 400 give a maximum offset of 600; offset 100 with X delta
    /// -1 and multiplier 60 moves to 160. The vertical offset is kept as it is.
    /// </summary>
    private static bool TryHandleHorizontalWheel(
        ScrollViewer scrollViewer,
        PointerWheelEventArgs e,
        double stepMultiplier,
        double axisLockRatio,
        bool enableShiftWheel)
    {
        if (e.Handled
            || !TryGetHorizontalWheelDelta(e, enableShiftWheel, axisLockRatio, out double wheelDelta))
        {
            return false;
        }

        double maximumOffset = scrollViewer.Extent.Width - scrollViewer.Viewport.Width;
        double currentOffset = scrollViewer.Offset.X;
        if (!double.IsFinite(maximumOffset) || !double.IsFinite(currentOffset))
        {
            return false;
        }

        // A viewport wider than its content gives a negative maximum, which becomes 0, and there
        // is then nothing to scroll.
        maximumOffset = Math.Max(0, maximumOffset);
        if (maximumOffset <= 0)
        {
            return false;
        }

        double normalizedStepMultiplier = NormalizeStepMultiplier(stepMultiplier);
        double offsetDelta = -wheelDelta * normalizedStepMultiplier;
        double nextOffset = Math.Clamp(currentOffset + offsetDelta, 0, maximumOffset);
        if (Math.Abs(nextOffset - currentOffset) < double.Epsilon)
        {
            return false;
        }

        scrollViewer.Offset = new Vector(nextOffset, scrollViewer.Offset.Y);
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// The range counts as scrollable only when all three values are finite and Maximum is strictly
    /// above Minimum.
    /// </summary>
    private static bool TryGetScrollableRange(
        RangeBase range,
        out double minimum,
        out double maximum,
        out double currentValue)
    {
        minimum = range.Minimum;
        maximum = range.Maximum;
        currentValue = range.Value;
        return double.IsFinite(minimum)
               && double.IsFinite(maximum)
               && double.IsFinite(currentValue)
               && maximum > minimum;
    }

    /// <summary>
    /// Zero, negative, NaN and infinite values all become the default of 60.
    /// </summary>
    private static double NormalizeStepMultiplier(double value)
    {
        return double.IsFinite(value) && value > 0
            ? value
            : DefaultStepMultiplier;
    }

    private static double NormalizeAxisLockRatio(double value)
    {
        return double.IsFinite(value) && value > 0
            ? value
            : DefaultAxisLockRatio;
    }
}
