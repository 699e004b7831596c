/*
 * Themes a toggle switch with the selection switch component key, and keeps ToggleSwitch's own
 * styles through the style key.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>组件主题绑定的切换开关控件</summary>
public class FxToggleSwitch : ToggleSwitch
{
    public FxToggleSwitch()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.selection.switch");
    }

    protected override System.Type StyleKeyOverride => typeof(ToggleSwitch);
}
