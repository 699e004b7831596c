/*
 * Wraps a border as a card bound to the card theme, with an opt-in click. When IsClickable is
 * true, a left-button press sets :pressed and marks the event handled. A later release inside the
 * card's own area clears :pressed and raises Click. Losing pointer capture clears :pressed, so a
 * release after that raises nothing.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace GalvaRia.UI;

/// <summary>
/// 卡片容器封装，统一卡片语义和可点击状态。
/// </summary>
public class FxCard : Border
{
    private const string PseudoPressed = ":pressed";

    public static readonly StyledProperty<bool> IsClickableProperty =
        AvaloniaProperty.Register<FxCard, bool>(nameof(IsClickable));

    static FxCard()
    {
        IsClickableProperty.Changed.AddClassHandler<FxCard>((card, _) =>
        {
            // Hit testing is only ever switched on here: true makes it true, while false leaves
            // the current value, so a card that was once clickable stays hit-testable.
            card.IsHitTestVisible = card.IsClickable || card.IsHitTestVisible;
        });
    }

    public FxCard()
    {
        Classes.Set("galvaria-card", true);
        FxComponentThemeBinder.Bind(this, "avalonia.display.card");
    }

    public bool IsClickable
    {
        get => GetValue(IsClickableProperty);
        set => SetValue(IsClickableProperty, value);
    }

    /// <summary>
    /// Click is a plain CLR event raised with fresh args, so it does not bubble to parent elements.
    /// </summary>
    public event EventHandler<RoutedEventArgs>? Click;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (IsClickable)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                PseudoClasses.Set(PseudoPressed, true);
                // Marking the press handled stops parent elements from also reacting to this
                // press.
                e.Handled = true;
            }
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A release without a matching press on this card (right button, or press outside) is
        // ignored.
        if (IsClickable && PseudoClasses.Contains(PseudoPressed))
        {
            PseudoClasses.Set(PseudoPressed, false);
            // Bounds is in parent coordinates while the point is card-relative, so the test uses
            // the card's own size placed at the origin.
            if (new Rect(Bounds.Size).Contains(e.GetCurrentPoint(this).Position))
            {
                Click?.Invoke(this, new RoutedEventArgs());
            }
        }
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        PseudoClasses.Set(PseudoPressed, false);
    }
}
