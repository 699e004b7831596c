/*
 * Sets where a dispatched selection goes: chosen automatically, the main page, or the current
 * panel group.
 */
namespace GalvaRia.Interface.Selection;

public enum SecuritySelectionScopeKind
{
    Auto,
    MainPage,
    CurrentPanelGroup
}
