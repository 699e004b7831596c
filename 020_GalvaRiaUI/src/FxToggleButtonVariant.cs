/*
 * Toggle button styles with fixed values, where obsolete SidebarNavIcon equals
 * PureIconSelectedFill.
 */
using System;

namespace GalvaRia.UI;

public enum FxToggleButtonVariant
{
    Toggle = 0,
    IconHighlight = 1,
    IconEmphasis = 2,
    IconSmall = 3,
    SidebarNav = 4,
    PureIconSelectedFill = 5,

    [Obsolete("Use PureIconSelectedFill.")]
    SidebarNavIcon = 5,

    CheckToggle = 6,
    Icon = 7,
}
