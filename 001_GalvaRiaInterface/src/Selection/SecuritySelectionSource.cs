/*
 * Tags where each security selection came from, such as user clicks, search, linkage sync,
 * restores, automatic first-row picks and navigation. Receivers get this value in
 * CanApplySecuritySelection and can accept or refuse by source.
 */
namespace GalvaRia.Interface.Selection;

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
    ReferenceNavigation,
    /// <summary>
    /// Plain enum without the Flags attribute, so All is one value of its own and cannot combine
    /// the others.
    /// </summary>
    All,
    CodeEntryCommitted,
    PageSync,
    RestoreAfterLeavingOptionTab,
    AiAssistant,
    // Sources that 025's list and detail pages test for.
    SecurityBrowser,
    MinuteToolTips,
    PointMovie,
    Similarity,
    PanelActivation
}
