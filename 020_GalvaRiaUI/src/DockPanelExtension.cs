/*
 * Adds a child to a DockPanel with its dock side set, and binds the panel's background to a
 * resource key through DynamicResourceExtension.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace GalvaRia.UI;

public static class DockPanelExtension
{
    public static void AddChild(this DockPanel dock_panel, Control element, Dock dock)
    {
        DockPanel.SetDock(element, dock);
        dock_panel.Children.Add(element);
    }

    public static void SetBackgroundKey(this DockPanel dock_panel, string background_key)
    {
        dock_panel.Bind(
            Panel.BackgroundProperty,
            new DynamicResourceExtension(background_key)
        );
    }
}
