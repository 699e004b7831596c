/*
 * Appearance and interaction switches of a security grid: frozen columns, resizing, dragging,
 * sorting, header visibility and height, grid-line drawing and hidden columns keyed by field id.
 */
using GalvaRia.Model;
using System.Collections.Generic;
using GalvaRia.Interface.SecurityPaintGrid;

namespace GalvaRia.Interface.SecurityPaintGrid;

public interface ISecurityGridViewInterface
{
    int FrozenColumnCount { get; set; }
    bool ColumnWidthChangeable { get; set; }
    bool ColumnDraggable { get; set; }
    bool ColumnSortable { get; set; }
    bool GridHeaderIsHide { set; get; }
    bool IsDrawGridHeaderLines { get; set; }
    bool IsDrawGridDataLines { set; get; }
    int GridHeaderHeight { set; get; }
    List<QuoteField> CanSortFields { get; set; }
    public bool HeaderSortRestoreEnabled { get; set; }
    public IReadOnlySet<uint> HiddenColumnFieldIds { get; set; }

    /// <summary>
    /// The two flags tell the grid whether to persist the new column set and whether it updates an
    /// existing header.
    /// </summary>
    void SetGridColumnHeader(List<QuoteField> headerFields, bool needSave, bool isUpdate);
}
