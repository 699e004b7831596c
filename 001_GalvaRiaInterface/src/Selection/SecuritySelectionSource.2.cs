/*
 * Origins of a selection change; Unknown is first and so the default, matching
 * ISecuritySelectionDispatcher's default argument.
 */
namespace GalvaRia.Interface.Selection;

/// <summary>
/// 品种变化来源。
/// </summary>
public enum SecuritySelectionSource
{
    Unknown,
    UserInteraction,
    SearchSelection,
    PanelLinkageSync,
    TradeContextSync,
    VisibilityRestore,
    AutoSelectFirstRow,
    RestoreSelection,
    DefaultSeed,
    PageInternalSelection,
    ExternalNavigation,
    InitialSelection,
}
