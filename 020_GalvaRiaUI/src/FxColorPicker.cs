/*
 * Wraps the stock color picker so it binds to the shared color theme entry with the stock
 * template.
 */
using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 颜色选择器控件封装。
/// </summary>
public class FxColorPicker : ColorPicker
{
    public FxColorPicker()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.color.picker");
    }

    protected override Type StyleKeyOverride => typeof(ColorPicker);
}
