/*
 * Themes a toggle split button with the secondary button component key, while keeping
 * ToggleSplitButton's own styles.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>组件主题绑定的切换分段按钮控件</summary>
public class FxToggleSplitButton : ToggleSplitButton
{
    public FxToggleSplitButton()
    {
        FxComponentThemeBinder.Bind(this, "button.secondary");
    }

    protected override System.Type StyleKeyOverride => typeof(ToggleSplitButton);
}
