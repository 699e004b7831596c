/*
 * Pairs the available and displayed item lists; both must be set on creation and cannot be
 * reassigned.
 */
using System.Collections.Generic;

namespace GalvaRia.Widgets.SecurityPaintGrid.ListManagementView;

public sealed class ListManagementSnapshot {
    public required IReadOnlyList<ListItemNode> AvailableItems { get; init; }

    public required IReadOnlyList<ListItemNode> DisplayedItems { get; init; }
}
