/*
 * Tells which grid part the mouse hit: nothing, a column header, a column splitter or a row.
 */
namespace GalvaRia.Interface.SecurityPaintGrid;

public enum MouseSelectedType
{
    None,
    ColumnHeader,
    ColumnSplitter,
    Row,
}
