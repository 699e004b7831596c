/*
 * Dispatch targets; Auto is first and so the enum's default value.
 */
namespace GalvaRia.Interface.Selection;

/// <summary>
/// 品种分发范围。
/// </summary>
public enum SecuritySelectionScopeKind
{
    Auto,
    MainPage,
    CurrentPanelGroup,
}
