/*
 * Carries a list snapshot to event handlers, set once by the constructor and read-only afterward.
 */
using System;

namespace GalvaRia.Widgets.SecurityPaintGrid.ListManagementView;

public sealed class ListManagementSnapshotEventArgs : EventArgs {
    public ListManagementSnapshotEventArgs(ListManagementSnapshot snapshot) {
        Snapshot = snapshot;
    }

    public ListManagementSnapshot Snapshot { get; }
}
