/*
 * Holds an immutable column layout snapshot: the column entries, also split into frozen and
 * scrollable lists, plus the scrollable viewport, content bounds and a version number.
 */
using System;
using System.Collections.Generic;
using Avalonia;

namespace GalvaRia.Widgets.SecurityPaintGrid;

internal sealed class VisibleColumnLayout {
    public IReadOnlyList<VisibleColumnLayoutEntry> Columns {
        get;
    }
    public IReadOnlyList<VisibleColumnLayoutEntry> FrozenColumns {
        get;
    }
    public IReadOnlyList<VisibleColumnLayoutEntry> ScrollableColumns {
        get;
    }
    public Rect ScrollableViewport {
        get;
    }
    public Rect ContentBounds {
        get;
    }
    public long Version {
        get;
    }

    /// <summary>
    /// The constructor keeps the given list references as they are, without copying, sorting or
    /// checking them, so callers should not change those lists afterwards.
    /// </summary>
    public VisibleColumnLayout(IReadOnlyList<VisibleColumnLayoutEntry> columns, IReadOnlyList<VisibleColumnLayoutEntry> frozenColumns, IReadOnlyList<VisibleColumnLayoutEntry> scrollableColumns, Rect scrollableViewport, Rect contentBounds, long version) {
        Columns = columns;
        FrozenColumns = frozenColumns;
        ScrollableColumns = scrollableColumns;
        ScrollableViewport = scrollableViewport;
        ContentBounds = contentBounds;
        Version = version;
    }
}
