/*
 * Scroll bar passed to FxComponentThemeBinder.Bind under "avalonia.scroll.bar", keeping
 * ScrollBar's style key so its styles apply.
 */
using Avalonia.Controls.Primitives;

namespace GalvaRia.UI;

/// <summary>
/// GalvaRia.UI 滚动条。
/// </summary>
public class FxScrollBar : ScrollBar
{
    public FxScrollBar()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.scroll.bar");
    }

    protected override Type StyleKeyOverride => typeof(ScrollBar);
}
