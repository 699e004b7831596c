/*
 * Shows a vertical pair of up and down buttons and reports their input to the owner through three
 * callbacks, where true means up. SpinPressed fires on pointer press. SpinReleased fires once
 * after that press, on pointer release or on losing pointer capture, whichever comes first.
 * SpinInvoked fires on Click, apart from the press and release pair. The pointer handlers are
 * added with handledEventsToo, so they still run when the button has already handled the event
 * itself.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;
using Path = Avalonia.Controls.Shapes.Path;

namespace GalvaRia.CompositeControl.TradeControl;

/// <summary>
/// 价格步进按钮对：贴着输入框右缘放置 ▲/▼ 两枚按钮。
/// 垂直按钮对叠放，整体竖直居中于输入框。
/// </summary>
internal sealed class TradeSpinButtonPair : FxStackPanel
{
    /// <summary>
    /// The panel is exactly one button wide with no spacing, so the two buttons touch.
    /// </summary>
    public TradeSpinButtonPair(double buttonWidth, double buttonHeight, double iconSize)
    {
        Orientation = Orientation.Vertical;
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Center;
        Width = buttonWidth;
        Spacing = 0;

        Children.Add(_upButton = CreateSpinButton(
            true,
            buttonWidth,
            buttonHeight,
            iconSize));
        Children.Add(_downButton = CreateSpinButton(
            false,
            buttonWidth,
            buttonHeight,
            iconSize));
    }

    public Action<bool>? SpinPressed { get; set; }

    public Action<bool>? SpinReleased { get; set; }

    public Action<bool>? SpinInvoked { get; set; }

    private FxButton CreateSpinButton(
        bool isUp,
        double buttonWidth,
        double buttonHeight,
        double iconSize)
    {
        // The buttons cannot take keyboard focus (Focusable is false).
        var spinButton = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Secondary,
            Width = buttonWidth,
            Height = buttonHeight,
            MinWidth = buttonWidth,
            MinHeight = buttonHeight,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            IconKey = isUp ? FigmaIconKeys.CommonArrowUp12 : FigmaIconKeys.CommonArrowDown12,
            IconSize = iconSize,
            Cursor = new Cursor(StandardCursorType.Hand),
            Focusable = false
        };

        // Each button has its own flag, captured by its handlers, so a single press yields at most
        // one SpinReleased.
        var isPressed = false;
        spinButton.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // The press is marked handled so it does not bubble up to the containing element.
            e.Handled = true;
            isPressed = true;
            SpinPressed?.Invoke(isUp);
        }, handledEventsToo: true);
        spinButton.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            e.Handled = true;
            if (!isPressed)
            {
                return;
            }

            isPressed = false;
            SpinReleased?.Invoke(isUp);
        }, handledEventsToo: true);
        // Losing capture without a release, for example when the pointer is cancelled, still ends
        // the press.
        spinButton.PointerCaptureLost += (_, _) =>
        {
            if (!isPressed)
            {
                return;
            }

            isPressed = false;
            SpinReleased?.Invoke(isUp);
        };
        // Taps are swallowed here, so only Click drives SpinInvoked.
        spinButton.Tapped += (_, e) => e.Handled = true;
        spinButton.Click += (_, _) => SpinInvoked?.Invoke(isUp);

        return spinButton;
    }

    private readonly FxButton _upButton;
    private readonly FxButton _downButton;
}
