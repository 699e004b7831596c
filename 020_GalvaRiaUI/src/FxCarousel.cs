using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 轮播控件封装，统一轮播内容样式。
/// </summary>
public class FxCarousel : Carousel
{
    public FxCarousel()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.items.carousel");
    }

    /// <summary>
    /// Lets the stock Carousel template apply to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Carousel);
}
