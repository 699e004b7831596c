/*
 * Exposes a grid's current and largest first-row index, and scrolls a given row to the top.
 */
namespace GalvaRia.Interface.SecurityPaintGrid;

public interface ISecurityGridFirstRowScroll
{
    int MaxFirstRowIndex { get; }
    int FirstRowIndex { get; }
    void ScrollToFirstRow(int index);
}
