using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 展开项控件封装。
/// </summary>
public class FxExpander : Expander
{
    public FxExpander()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.ContentControl);
    }

    /// <summary>
    /// Keeps the stock Expander template applying to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Expander);
}
