/*
 * Binds a viewbox to the body text component key.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>组件主题绑定的视图缩放容器</summary>
public class FxViewbox : Viewbox
{
    public FxViewbox()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.text.body");
    }
}
