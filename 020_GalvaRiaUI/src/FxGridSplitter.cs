using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 网格分隔条控件封装。
/// </summary>
public class FxGridSplitter : GridSplitter
{
    public FxGridSplitter()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.Layout);
    }

    /// <summary>
    /// Keeps the stock GridSplitter template applying to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(GridSplitter);
}
