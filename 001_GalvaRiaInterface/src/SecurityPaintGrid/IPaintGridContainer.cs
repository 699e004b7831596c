/*
 * Describes the visual host of a painted grid, meaning its drawing area, its frozen-column width
 * and the panels it paints into, plus a holder for that host.
 */
using Avalonia;
using Avalonia.Controls;

namespace GalvaRia.Interface.SecurityPaintGrid;

public interface IPaintGridContainer
{
    Rect DrawingArea { get; set; }
    int FrozonColumnWidth { get; set; }

    Control GetRowsPanel();
    Grid GetMainGrid();
}

public interface IPaintGridContainerProvider
{
    public IPaintGridContainer Containers { get; set; }
}
