/*
 * Lists the ways a grid cell's value can be formatted for display.
 */
namespace GalvaRia.Interface.SecurityPaintGrid;

public enum CellValueFormat
{
    Text, Number, DateTime, UIElement, None,
    SignedWan,
}
