using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// Dock panel that applies the panel layout theme key and the shared layout defaults.
/// </summary>
public class FxDockPanel : DockPanel
{
    public FxDockPanel()
    {
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.LayoutPanel);
        FxLayoutControlDefaults.Apply(this);
    }
}
