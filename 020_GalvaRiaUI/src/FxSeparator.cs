using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 分隔线控件封装。
/// </summary>
public class FxSeparator : Separator
{
    public FxSeparator()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.Layout);
    }

    /// <summary>
    /// Keeps the stock Separator template applying to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Separator);
}
