/*
 * Binds a wrap panel to the generic layout component key.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>组件主题绑定的环绕面板</summary>
public class FxWrapPanel : WrapPanel
{
    public FxWrapPanel()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.layout");
    }
}
