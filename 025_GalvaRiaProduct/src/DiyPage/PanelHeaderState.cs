/*
 * Holds an immutable record of a panel's header: its active widget, capabilities, and which
 * buttons it shows. It can be built only through CreateForPage, which derives the group and search
 * flags from the content flag and the caller's allow flags.
 */
using Avalonia.Controls;

namespace GalvaRia.Product.DiyPage;

public sealed class PanelHeaderState
{
    public Control? ActiveWidget { get; }
    public PanelCapabilities Capabilities { get; }
    public bool HasContent { get; }
    public bool ShowGroupButton { get; }
    public bool ShowSearchButton { get; }
    /// <summary>
    /// The menu button follows the content flag alone.
    /// </summary>
    public bool ShowMenuButton => HasContent;

    private PanelHeaderState(Control? activeWidget, PanelCapabilities capabilities, bool hasContent, bool showGroupButton, bool showSearchButton)
    {
        ActiveWidget = activeWidget;
        Capabilities = capabilities;
        HasContent = hasContent;
        ShowGroupButton = showGroupButton;
        ShowSearchButton = showSearchButton;
    }

    public static PanelHeaderState CreateForPage(Control? activeWidget, PanelCapabilities capabilities, bool hasContent, bool allowGroupButton, bool allowSearchButton)
    {
        return new PanelHeaderState(
            activeWidget,
            capabilities,
            hasContent,
            ShouldShowGroupButton(hasContent, capabilities, allowGroupButton),
            ShouldShowSearchButton(hasContent, allowSearchButton));
    }

    private static bool ShouldShowGroupButton(bool hasContent, PanelCapabilities capabilities, bool allowGroupButton)
    {
        // Both the allow flag and the content flag are required.
        if (!allowGroupButton || !hasContent)
        {
            return false;
        }

        return capabilities != 0 || hasContent;
    }

    private static bool ShouldShowSearchButton(bool hasContent, bool allowSearchButton)
    {
        // For example, allowSearchButton true with hasContent false gives false.
        return allowSearchButton && hasContent;
    }
}
