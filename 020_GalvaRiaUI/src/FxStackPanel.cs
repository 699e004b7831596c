using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// Stack panel that applies the stack-panel layout theme key and the shared layout defaults.
/// </summary>
public class FxStackPanel : StackPanel
{
    public FxStackPanel()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.LayoutStackPanel);
        FxLayoutControlDefaults.Apply(this);
    }
}
