/*
 * Saves and restores a DataGrid's column widths, display order and single sort column through
 * TradeWidgetConfigAccess under a widget key, and keeps the header sort glyphs in step. Per-grid
 * state lives in a GridColumnStateContext attached to the grid, along with three pending flags
 * that merge repeated dispatcher posts into one. EnableAutoSave wires grid and column events to
 * RequestSave, which posts Save at Background priority. It also schedules a one-time Restore for
 * when columns exist. While Restore or SetCurrentSortAndVisual writes values, IsRestoring is true,
 * so the change handlers neither save nor toggle the sort direction in response.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Business.GridColumns;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.Common;

/// <summary>
/// [Common] 컬럼 너비·순서와 정렬 상태를 저장/복원하는 매니저 (DataGrid 기반 TR 창 공용).
/// TradeWidgetConfigAccess를 사용하여 표준 GridSkin 컬럼 상태를 WidgetConfig에 저장/로드.
/// </summary>
public static class ColumnStateManager
{
    /// <summary>
    /// Per-grid state read by most methods here. One instance is kept on each DataGrid through
    /// ColumnStateContextProperty, and a new one is created only when none is attached yet.
    /// </summary>
    private sealed class GridColumnStateContext
    {
        public string? WidgetKey { get; set; }
        /// <summary>
        /// The sort column is identified by header text, compared ordinally, so columns with equal
        /// headers share the sort state when saved and refreshed.
        /// </summary>
        public string? SortHeader { get; set; }
        public ListSortDirection? SortDirection { get; set; }
        /// <summary>
        /// While true, the column PropertyChanged handlers, RequestSave and the Sorting handler
        /// skip their work, so values written by restore code are not echoed back as user changes.
        /// </summary>
        public bool IsRestoring { get; set; }
        /// <summary>
        /// Set once a restore has been posted with at least one column present. After that,
        /// RequestRestoreAfterColumnsReady does nothing for this grid.
        /// </summary>
        public bool HasRestoredInitialColumns { get; set; }
        /// <summary>
        /// Columns whose PropertyChanged already carries the save handler. Add returning false
        /// stops the same column from being hooked twice.
        /// </summary>
        public HashSet<DataGridColumn> ObservedColumns { get; } = new();
    }

    /// <summary>
    /// Looked up by reflection, including non-public members. If the property does not exist, this
    /// is null and owning-column lookups give null, so every header glyph is cleared.
    /// </summary>
    private static readonly PropertyInfo? DataGridColumnHeaderOwningColumnProperty =
        typeof(DataGridColumnHeader).GetProperty("OwningColumn", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    private static readonly AttachedProperty<GridColumnStateContext?> ColumnStateContextProperty =
        AvaloniaProperty.RegisterAttached<DataGrid, GridColumnStateContext?>("ColumnStateContext", typeof(ColumnStateManager), null);
    /// <summary>
    /// Each pending flag is true while one dispatcher post of its kind is queued. Further requests
    /// made before it runs are dropped, not queued again.
    /// </summary>
    private static readonly AttachedProperty<bool> SortVisualRefreshPendingProperty =
        AvaloniaProperty.RegisterAttached<DataGrid, bool>("SortVisualRefreshPending", typeof(ColumnStateManager), false);
    private static readonly AttachedProperty<bool> ColumnStateRestorePendingProperty =
        AvaloniaProperty.RegisterAttached<DataGrid, bool>("ColumnStateRestorePending", typeof(ColumnStateManager), false);
    private static readonly AttachedProperty<bool> ColumnStateSavePendingProperty =
        AvaloniaProperty.RegisterAttached<DataGrid, bool>("ColumnStateSavePending", typeof(ColumnStateManager), false);

    /// <summary>
    /// SetHeaderSortGlyph only finds the header's sort icon if it carries this exact name.
    /// </summary>
    private const string TradeSortGlyphName = "PART_TradeSortGlyph";
    /// <summary>
    /// Only changes to these two column properties trigger a save from ObserveColumns.
    /// </summary>
    private const string WidthPropertyName = "Width";
    private const string DisplayIndexPropertyName = "DisplayIndex";

    /// <summary>
    /// 컬럼 순서와 너비 상태를 WidgetConfig에 저장.
    /// </summary>
    public static void Save(string widgetKey, DataGrid grid)
    {
        try
        {
            var columnStates = new List<GridColumnState>();
            for (int i = 0; i < grid.Columns.Count; i++)
            {
                DataGridColumn column = grid.Columns[i];
                // The context is read again for each column. A null context stores no sort
                // direction.
                GridColumnStateContext? columnStateContext = GetColumnStateContext(grid);
                string header = column.Header?.ToString() ?? "";
                columnStates.Add(new GridColumnState
                {
                    Header = header,
                    DisplayIndex = column.DisplayIndex,
                    Width = column.ActualWidth > 0 ? column.ActualWidth : column.Width.Value,
                    SortDirection = string.Equals(columnStateContext?.SortHeader, header, StringComparison.Ordinal)
                        ? columnStateContext?.SortDirection?.ToString()
                        : null
                });
            }

            var config = new GridColumnStateConfig { Columns = columnStates };
            // With no accessor configured, nothing is written. Any exception is logged and not
            // rethrown.
            TradeWidgetConfigAccess.Accessor?.Set(config, widgetKey);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"ColumnStateManager.Save({widgetKey}) error: {ex.Message}");
        }
    }

    /// <summary>
    /// WidgetConfig에서 컬럼 순서와 너비 상태를 복원.
    /// </summary>
    public static bool Restore(string widgetKey, DataGrid grid)
    {
        try
        {
            var savedColumns = TradeWidgetConfigAccess.Accessor?
                .Get<GridColumnStateConfig>(widgetKey)?.Columns;
            // Nothing saved yet returns false and leaves the grid unchanged.
            if (savedColumns == null || savedColumns.Count == 0)
                return false;

            // Duplicate saved headers make ToDictionary throw. The catch below turns that into a
            // logged false before any column is touched.
            var stateByHeader = savedColumns.ToDictionary(s => s.Header, s => s);
            // The first saved entry whose text parses as a ListSortDirection names the sort
            // column. Null or unrecognised strings fail TryParse and are skipped.
            var sortState = savedColumns.FirstOrDefault(s =>
                Enum.TryParse<ListSortDirection>(s.SortDirection, out _));
            GridColumnStateContext columnStateContext = GetColumnStateContext(grid) ?? new GridColumnStateContext();
            // Raised before the width and index writes so the column PropertyChanged handlers do
            // not post saves of half-applied state.
            columnStateContext.IsRestoring = true;
            SetColumnStateContext(grid, columnStateContext);

            try
            {
                foreach (var column in grid.Columns)
                {
                    string header = column.Header?.ToString() ?? "";
                    // Columns with no saved entry, such as ones added since the last save, keep
                    // their current width and position.
                    if (stateByHeader.TryGetValue(header, out var state))
                    {
                        if (state.Width > 0)
                        {
                            // The saved width is raised to the larger of the column and grid
                            // minimums: saved 20, MinWidth 30 and MinColumnWidth 25 give 30.
                            double width = Math.Max(state.Width, Math.Max(column.MinWidth, grid.MinColumnWidth));
                            column.Width = new DataGridLength(width, DataGridLengthUnitType.Pixel);
                        }

                        // An index outside 0 to Count-1, possible when the saved layout had more
                        // columns, is ignored for that column only.
                        if (state.DisplayIndex >= 0 && state.DisplayIndex < grid.Columns.Count)
                            column.DisplayIndex = state.DisplayIndex;
                    }
                }
            }
            finally
            {
                columnStateContext.IsRestoring = false;
            }

            if (sortState != null && Enum.TryParse<ListSortDirection>(sortState.SortDirection, out ListSortDirection sortDir))
            {
                // The sort target is found by header text. If the saved header no longer exists,
                // no sort is applied and Restore still returns true.
                DataGridColumn? target = grid.Columns.FirstOrDefault(c => string.Equals(c.Header?.ToString() ?? "", sortState.Header, StringComparison.Ordinal));
                if (target != null)
                {
                    // The context is updated before sorting so GetCurrentSort and the later glyph
                    // refresh see the restored sort.
                    columnStateContext.SortHeader = sortState.Header;
                    columnStateContext.SortDirection = sortDir;
                    columnStateContext.IsRestoring = true;
                    SetColumnStateContext(grid, columnStateContext);

                    try
                    {
                        // The Sorting handler in EnableAutoSave returns early while IsRestoring is
                        // true, so this call neither toggles the direction nor schedules a save.
                        target.Sort(sortDir);
                    }
                    finally
                    {
                        columnStateContext.IsRestoring = false;
                    }

                    // Sets the column's own direction now and posts the header glyph refresh.
                    SetColumnSortVisual(target, sortDir);
                    RequestRefreshSortVisuals(grid);
                }
            }

            // True means saved state was found and applied where headers matched, not that every
            // column matched.
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"ColumnStateManager.Restore({widgetKey}) error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 컬럼 상태 저장 구독. DataGrid.ColumnReordered와 정렬 변경 시 Save 호출.
    /// </summary>
    public static void EnableAutoSave(string widgetKey, DataGrid grid)
    {
        // Reuses an existing context so the sort state from an earlier Restore is kept.
        GridColumnStateContext context = GetColumnStateContext(grid) ?? new GridColumnStateContext();
        context.WidgetKey = widgetKey;
        SetColumnStateContext(grid, context);

        // Reorders, pointer releases and width or index changes all lead to RequestSave, which
        // merges them into one pending save.
        grid.ColumnReordered += (_, _) => RequestSave(widgetKey, grid);
        grid.Sorting += (_, e) =>
        {
            string header = e.Column?.Header?.ToString() ?? string.Empty;
            context = GetColumnStateContext(grid) ?? new GridColumnStateContext();
            if (context.IsRestoring)
                return;

            // The direction toggles only when the ascending column is clicked again. For example,
            // "Price" Ascending becomes Descending, while a Descending column, or any other
            // column, becomes Ascending.
            ListSortDirection nextDirection = string.Equals(context.SortHeader, header, StringComparison.Ordinal)
                && context.SortDirection == ListSortDirection.Ascending
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;
            context.SortDirection = nextDirection;
            context.SortHeader = header;
            SetColumnStateContext(grid, context);

            DataGridColumn? column = e.Column;
            // The visuals and the save are posted to run after this event handler returns. Passing
            // a null widgetKey keeps SetCurrentSortAndVisual from saving, so the save goes through
            // RequestSave.
            Dispatcher.UIThread.Post(() =>
            {
                SetCurrentSortAndVisual(null, grid, column, nextDirection);
                RequestSave(widgetKey, grid);
            }, DispatcherPriority.Background);
        };
        // Any pointer release on the grid requests a save. Coalescing keeps this to one Save per
        // burst.
        grid.PointerReleased += (_, _) => RequestSave(widgetKey, grid);
        ObserveColumns(widgetKey, grid);
        // Newly added columns are hooked, and an initial restore is scheduled if none has happened
        // yet.
        grid.Columns.CollectionChanged += (_, _) =>
        {
            ObserveColumns(widgetKey, grid);
            RequestRestoreAfterColumnsReady(widgetKey, grid);
        };
        grid.Loaded += (_, _) => RequestRestoreAfterColumnsReady(widgetKey, grid);

        // Covers grids whose columns already exist when auto-save is enabled.
        RequestRestoreAfterColumnsReady(widgetKey, grid);
    }

    /// <summary>
    /// Redraws the header glyphs from the context. Repeated calls made before the post runs produce
    /// one refresh.
    /// </summary>
    public static void RequestRefreshSortVisuals(DataGrid grid)
    {
        if (grid == null || grid.GetValue(SortVisualRefreshPendingProperty))
            return;

        grid.SetValue(SortVisualRefreshPendingProperty, true);
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                RefreshSortVisualsCore(grid);
            }
            finally
            {
                // Cleared in finally so a refresh that throws does not block later requests.
                grid.SetValue(SortVisualRefreshPendingProperty, false);
            }
        }, DispatcherPriority.Loaded);
    }

    private static GridColumnStateContext? GetColumnStateContext(DataGrid grid)
        => grid.GetValue(ColumnStateContextProperty);

    private static void SetColumnStateContext(DataGrid grid, GridColumnStateContext context)
        => grid.SetValue(ColumnStateContextProperty, context);

    private static void RequestRestoreAfterColumnsReady(string widgetKey, DataGrid grid)
    {
        if (string.IsNullOrEmpty(widgetKey) || grid == null)
            return;

        // A temporary context for when none is attached. Inside the post, an attached context
        // takes precedence over it.
        GridColumnStateContext context = GetColumnStateContext(grid) ?? new GridColumnStateContext { WidgetKey = widgetKey };
        if (context.HasRestoredInitialColumns || grid.GetValue(ColumnStateRestorePendingProperty))
            return;

        grid.SetValue(ColumnStateRestorePendingProperty, true);
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                ObserveColumns(widgetKey, grid);
                // With no columns, HasRestoredInitialColumns stays false, so a later
                // CollectionChanged or Loaded can try again.
                if (grid.Columns.Count == 0)
                    return;

                context = GetColumnStateContext(grid) ?? context;
                // Set before Restore so the one-time restore is not repeated, even if Restore
                // finds nothing or fails.
                context.HasRestoredInitialColumns = true;
                SetColumnStateContext(grid, context);
                Restore(widgetKey, grid);
            }
            finally
            {
                grid.SetValue(ColumnStateRestorePendingProperty, false);
            }
        }, DispatcherPriority.Loaded);
    }

    private static void ObserveColumns(string widgetKey, DataGrid grid)
    {
        GridColumnStateContext? context = GetColumnStateContext(grid);
        if (context == null)
        {
            context = new GridColumnStateContext { WidgetKey = widgetKey };
        }

        foreach (DataGridColumn column in grid.Columns)
        {
            // A column already in the set is skipped, so calling this on every collection change
            // adds each handler once.
            if (!context.ObservedColumns.Add(column))
                continue;

            // The handler keeps the widgetKey and grid from the call that first hooked this
            // column.
            column.PropertyChanged += (_, args) =>
            {
                string propertyName = args.Property?.Name ?? string.Empty;
                if (propertyName != WidthPropertyName && propertyName != DisplayIndexPropertyName)
                    return;

                if (GetColumnStateContext(grid)?.IsRestoring == true)
                    return;

                RequestSave(widgetKey, grid);
            };
        }

        // Stores the context, which may be new, so ObservedColumns persists between calls.
        SetColumnStateContext(grid, context);
    }

    private static void RequestSave(string widgetKey, DataGrid grid)
    {
        if (string.IsNullOrEmpty(widgetKey) || grid == null || grid.GetValue(ColumnStateSavePendingProperty))
            return;

        // Requests made while restoring are dropped, not deferred.
        if (GetColumnStateContext(grid)?.IsRestoring == true)
            return;

        grid.SetValue(ColumnStateSavePendingProperty, true);
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // Save reads the grid when the post runs, so one save records all changes made
                // since the request.
                Save(widgetKey, grid);
            }
            finally
            {
                grid.SetValue(ColumnStateSavePendingProperty, false);
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Both values are null until a sort has been clicked, restored or set.
    /// </summary>
    public static (string? Header, ListSortDirection? Direction) GetCurrentSort(DataGrid grid)
    {
        GridColumnStateContext? context = GetColumnStateContext(grid);
        return (context?.SortHeader, context?.SortDirection);
    }

    /// <summary>
    /// A null or empty widgetKey updates state and visuals without saving.
    /// </summary>
    public static void SetCurrentSortAndVisual(string? widgetKey, DataGrid grid, DataGridColumn activeColumn, ListSortDirection direction)
    {
        if (grid == null || activeColumn == null)
            return;

        string header = activeColumn.Header?.ToString() ?? string.Empty;
        GridColumnStateContext context = GetColumnStateContext(grid) ?? new GridColumnStateContext();
        context.SortHeader = header;
        context.SortDirection = direction;
        SetColumnStateContext(grid, context);

        context.IsRestoring = true;
        try
        {
            foreach (DataGridColumn column in grid.Columns)
            {
                // The active column is matched by reference here, unlike the header-text matching
                // in Save and RefreshSortVisualsCore.
                if (ReferenceEquals(column, activeColumn))
                {
                    SetColumnSortVisual(column, direction);
                    SetHeaderSortPseudoClass(grid, column, direction);
                    continue;
                }

                ClearColumnSortVisual(column);
                SetHeaderSortPseudoClass(grid, column, null);
            }
        }
        finally
        {
            context.IsRestoring = false;
        }

        RequestRefreshSortVisuals(grid);
        if (!string.IsNullOrEmpty(widgetKey))
        {
            // Posted directly rather than through RequestSave, so it is not merged with another
            // pending save and does not check IsRestoring.
            Dispatcher.UIThread.Post(() => Save(widgetKey, grid), DispatcherPriority.Background);
        }
    }

    private static void RefreshSortVisualsCore(DataGrid grid)
    {
        if (grid == null)
            return;

        // With no header visuals yet, nothing changes. The context still holds the sort for a
        // later refresh.
        var headers = grid.GetVisualDescendants().OfType<DataGridColumnHeader>().ToList();
        if (headers.Count == 0)
            return;

        GridColumnStateContext? context = GetColumnStateContext(grid);
        string currentSortHeader = context?.SortHeader ?? string.Empty;
        ListSortDirection? currentDirection = context?.SortDirection;

        foreach (var header in headers)
        {
            DataGridColumn? owningColumn = GetOwningColumn(header);
            // A header is active when its column's header text matches a non-empty SortHeader. An
            // empty SortHeader clears every glyph and column direction.
            bool isActive = owningColumn != null
                && !string.IsNullOrEmpty(currentSortHeader)
                && string.Equals(owningColumn.Header?.ToString() ?? string.Empty, currentSortHeader, StringComparison.Ordinal);

            SetHeaderSortGlyph(header, isActive ? currentDirection : null);

            if (owningColumn != null)
            {
                if (isActive && currentDirection.HasValue)
                {
                    SetColumnSortVisual(owningColumn, currentDirection.Value);
                }
                else
                {
                    ClearColumnSortVisual(owningColumn);
                }
            }
        }
    }

    // 정렬 방향 시각화는 GalvaRiaIcon.IconKey 교체(SetHeaderSortGlyph)로 처리.
    private static void SetHeaderSortPseudoClass(DataGrid grid, DataGridColumn column, ListSortDirection? direction, bool allowRetry = true)
    {
        if (grid == null || column == null)
            return;

        try
        {
            var headers = grid.GetVisualDescendants().OfType<DataGridColumnHeader>().ToList();
            if (headers.Count == 0)
            {
                // Retries once at Loaded priority. The retry passes allowRetry false, so if
                // headers still do not exist, the call ends there.
                if (allowRetry)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        SetHeaderSortPseudoClass(grid, column, direction, false);
                    }, DispatcherPriority.Loaded);
                }
                return;
            }

            foreach (var hdr in headers)
            {
                // Every header is visited. The target gets the direction and all others are
                // cleared, so at most one glyph per column reference shows.
                DataGridColumn? owningColumn = DataGridColumnHeaderOwningColumnProperty?.GetValue(hdr) as DataGridColumn;
                bool isTarget = ReferenceEquals(owningColumn, column);
                SetHeaderSortGlyph(hdr, isTarget ? direction : null);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"ColumnStateManager.SetHeaderSortPseudoClass error: {ex.Message}");
        }
    }

    private static void SetHeaderSortGlyph(DataGridColumnHeader header, ListSortDirection? direction)
    {
        if (header == null)
        {
            return;
        }

        // Uses the first GalvaRiaIcon descendant with that exact name. Headers without one are
        // left unchanged.
        GalvaRiaIcon? glyph = header.GetVisualDescendants()
            .OfType<GalvaRiaIcon>()
            .FirstOrDefault(icon => string.Equals(icon.Name, TradeSortGlyphName, StringComparison.Ordinal));
        if (glyph == null)
        {
            return;
        }

        glyph.IconKey = direction switch
        {
            ListSortDirection.Ascending => FigmaIconKeys.CommonSortAsc12,
            ListSortDirection.Descending => FigmaIconKeys.CommonSortDesc12,
            _ => string.Empty
        };
        // With no direction, the icon key becomes empty and the glyph is both hidden and fully
        // transparent.
        glyph.IsVisible = direction.HasValue;
        glyph.Opacity = direction.HasValue ? 1 : 0;
    }

    private static DataGridColumn? GetOwningColumn(DataGridColumnHeader header)
        => header == null ? null : DataGridColumnHeaderOwningColumnProperty?.GetValue(header) as DataGridColumn;

    private static void SetColumnSortVisual(DataGridColumn column, ListSortDirection direction)
    {
        if (column == null)
            return;

        // Walks from the runtime type up through its base types and stops at the first level that
        // offers a setter, tried in this order: a static SortDirectionProperty that is an
        // AvaloniaProperty, a writable SortDirection property, then a _sortDirection field. If
        // none is found, nothing changes.
        for (Type? type = column.GetType(); type != null; type = type.BaseType)
        {
            object? property = type.GetField("SortDirectionProperty", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null)
                ?? type.GetProperty("SortDirectionProperty", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
            if (property is AvaloniaProperty avaloniaProperty)
            {
                column.SetValue(avaloniaProperty, direction);
                return;
            }

            PropertyInfo? propertyInfo = type.GetProperty("SortDirection", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (propertyInfo != null && propertyInfo.CanWrite)
            {
                propertyInfo.SetValue(column, direction);
                return;
            }

            FieldInfo? fieldInfo = type.GetField("_sortDirection", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fieldInfo != null)
            {
                fieldInfo.SetValue(column, direction);
                return;
            }
        }
    }

    private static void ClearColumnSortVisual(DataGridColumn column)
    {
        for (Type? type = column.GetType(); type != null; type = type.BaseType)
        {
            // Uses the same lookup order as SetColumnSortVisual. The AvaloniaProperty route clears
            // the local value, while the other two routes assign null.
            object? property = type.GetField("SortDirectionProperty", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null)
                ?? type.GetProperty("SortDirectionProperty", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
            if (property is AvaloniaProperty avaloniaProperty)
            {
                column.ClearValue(avaloniaProperty);
                return;
            }

            PropertyInfo? propertyInfo = type.GetProperty("SortDirection", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (propertyInfo != null && propertyInfo.CanWrite)
            {
                propertyInfo.SetValue(column, null);
                return;
            }

            FieldInfo? fieldInfo = type.GetField("_sortDirection", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fieldInfo != null)
            {
                fieldInfo.SetValue(column, null);
                return;
            }
        }
    }
}
