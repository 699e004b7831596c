/*
 * Themes a tooltip with the popup tooltip component key, and keeps ToolTip's own styles through
 * the style key.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>组件主题绑定的工具提示控件</summary>
public class FxToolTip : ToolTip
{
    public FxToolTip()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.popup.toolTip");
    }

    protected override System.Type StyleKeyOverride => typeof(ToolTip);
}
