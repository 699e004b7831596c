/*
 * Binds a user control's background to a named resource, so the brush updates whenever that
 * resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;

namespace GalvaRia.UI;

public static class UserControlExtension
{
    public static void SetBackgroundKey(this UserControl user_control, string background_key)
    {
        user_control.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension(background_key));
    }
}
