using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 分栏视图控件封装。
/// </summary>
public class FxSplitView : SplitView
{
    public FxSplitView()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.Layout);
    }

    /// <summary>
    /// Keeps the stock SplitView template applying to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(SplitView);
}
