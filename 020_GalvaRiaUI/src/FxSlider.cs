using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 滑块控件封装。
/// </summary>
public class FxSlider : Slider
{
    public FxSlider()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.RangeSlider);
    }

    /// <summary>
    /// Keeps the stock Slider template applying to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Slider);
}
