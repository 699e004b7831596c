/*
 * Wraps the stock color view, binding it to the same color theme entry as the picker.
 */
using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 颜色视图控件封装。
/// </summary>
public class FxColorView : ColorView
{
    public FxColorView()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.color.picker");
    }

    protected override Type StyleKeyOverride => typeof(ColorView);
}
