using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 超链接按钮控件封装。
/// </summary>
public class FxHyperlinkButton : HyperlinkButton
{
    public FxHyperlinkButton()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.TextHyperlink);
    }

    /// <summary>
    /// Keeps the stock HyperlinkButton template applying to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(HyperlinkButton);
}
