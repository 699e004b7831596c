/*
 * Adds a size to the toggle switch and mirrors it into size pseudo-classes that styles select on,
 * refreshing them on construction and whenever Size changes.
 */
using Avalonia;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 开关控件：<see cref="FxToggleSwitch"/> 加上尺寸，尺寸以 :size-sm/:size-md/:size-lg 伪类暴露给样式。
/// </summary>
public class FxSwitch : FxToggleSwitch
{
    public static readonly StyledProperty<GalvaRiaControlSize> SizeProperty =
        AvaloniaProperty.Register<FxSwitch, GalvaRiaControlSize>(nameof(Size), GalvaRiaControlSize.Medium);

    static FxSwitch()
    {
        SizeProperty.Changed.AddClassHandler<FxSwitch>((control, _) => control.UpdatePseudoClasses());
    }

    public FxSwitch()
    {
        // Sets the pseudo-classes for the default Medium size, which raises no Changed event.
        UpdatePseudoClasses();
    }

    public GalvaRiaControlSize Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    private void UpdatePseudoClasses()
    {
        PseudoClasses.Set(":size-sm", Size == GalvaRiaControlSize.Small);
        PseudoClasses.Set(":size-md", Size == GalvaRiaControlSize.Medium);
        // ExtraLarge has no pseudo-class of its own and is styled as :size-lg.
        PseudoClasses.Set(":size-lg", Size is GalvaRiaControlSize.Large or GalvaRiaControlSize.ExtraLarge);
    }
}
