/*
 * Binds a user control to the content-control component key, and keeps UserControl's own styles
 * through the style key.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>组件主题绑定的用户控件</summary>
public class FxUserControl : UserControl
{
    public FxUserControl()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.content.contentControl");
    }

    protected override System.Type StyleKeyOverride => typeof(UserControl);
}
