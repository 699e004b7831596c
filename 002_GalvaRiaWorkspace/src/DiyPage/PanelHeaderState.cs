/*
 * Holds the header flags for a panel: which buttons appear, the panel's capabilities and a weakly
 * held active widget. Instances come only from CreateForPage, which derives the group and search
 * flags from the content flag and the allow switches, while the menu flag is computed on each
 * read.
 */
using Avalonia.Controls;
using Avalonia.Automation.Peers;
using GalvaRia.Interface.Selection;
using GalvaRia.UI;
using Avalonia.Controls.Metadata;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Controls.Shapes;
using System.Runtime.CompilerServices;

namespace GalvaRia.Workspace.DiyPage;

public sealed class PanelHeaderState
{
    private readonly bool _allowMenuButton;
    /// <summary>
    /// A weak reference keeps this state from holding the widget alive; ActiveWidget returns null
    /// once the widget is collected.
    /// </summary>
    private readonly System.WeakReference<Control>? _activeWidget;

    public Control? ActiveWidget => _activeWidget?.TryGetTarget(out var widget) == true ? widget : null;

    public PanelCapabilities Capabilities { get; }

    public bool HasContent { get; }

    public bool ShowGroupButton { get; }

    public bool ShowSearchButton { get; }

    /// <summary>
    /// For example, hasContent false with the menu allowed still gives false.
    /// </summary>
    public bool ShowMenuButton => HasContent && _allowMenuButton;

    private PanelHeaderState(
        Control? activeWidget,
        PanelCapabilities capabilities,
        bool hasContent,
        bool showGroupButton,
        bool showSearchButton,
        bool allowMenuButton)
    {
        _allowMenuButton = allowMenuButton;
        _activeWidget = activeWidget is null ? null : new System.WeakReference<Control>(activeWidget);
        Capabilities = capabilities;
        HasContent = hasContent;
        ShowGroupButton = showGroupButton;
        ShowSearchButton = showSearchButton;
    }

    public static PanelHeaderState CreateForPage(
        Control? activeWidget,
        PanelCapabilities capabilities,
        bool hasContent,
        bool allowGroupButton,
        bool allowSearchButton,
        bool allowMenuButton = true)
    {
        return new(
            activeWidget,
            capabilities,
            hasContent,
            ShouldShowGroupButton(hasContent, capabilities, allowGroupButton),
            ShouldShowSearchButton(hasContent, allowSearchButton),
            allowMenuButton);
    }

    private static bool ShouldShowGroupButton(bool hasContent, PanelCapabilities capabilities, bool allowGroupButton)
    {
        if (!allowGroupButton || !hasContent)
        {
            return false;
        }

        // This line is reached only when hasContent is true, so it returns true for every
        // capabilities value, zero included.
        return capabilities != 0 || hasContent;
    }

    private static bool ShouldShowSearchButton(bool hasContent, bool allowSearchButton)
    {
        // For example, allowSearchButton true with hasContent false gives false.
        return allowSearchButton && hasContent;
    }
}
