/*
 * Refresh container that passes the theme key "avalonia.advanced.tree" to FxComponentThemeBinder
 * and keeps RefreshContainer's style key.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// GalvaRia.UI 刷新容器。
/// </summary>
public class FxRefreshContainer : RefreshContainer
{
    public FxRefreshContainer()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.advanced.tree");
    }

    protected override Type StyleKeyOverride => typeof(RefreshContainer);
}
