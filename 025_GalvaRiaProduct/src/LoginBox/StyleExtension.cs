/*
 * Adds a hover effect to any control: opacity drops to 0.7 while the pointer is over it and
 * returns to 1.0 when the pointer leaves.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace GalvaRia.Product.LoginBox;
public static class StyleExtension
{
    internal const double HoverOpacity = 0.7;
    private const double NormalOpacity = 1.0;
    /// <summary>
    /// Each call attaches a new pair of handlers, and nothing here removes them.
    /// </summary>
    public static void Hover<T>(this T text) where T:Control
    {
        text.PointerEntered += (sender, e) =>
        {
            if (sender is T s)
            {
                s.Opacity = HoverOpacity;
            }
        };
        text.PointerExited += (sender, e) =>
        {
            if (sender is T s)
            {
                s.Opacity = NormalOpacity;
            }
        }; ;
    }
}
