using Avalonia.Controls;

namespace GalvaRia.UI;

public static class GridExtension
{
    /// <summary>
    /// Adds the element to the grid at the given cell, spanning the given number of columns and rows.
    /// </summary>
    public static void AddElement(this Grid grid, Control element, int column, int row, int columnSpan = 1, int rowSpan = 1)
    {
        Grid.SetColumn(element, column);
        Grid.SetRow(element, row);
        Grid.SetColumnSpan(element, columnSpan);
        Grid.SetRowSpan(element, rowSpan);
        grid.Children.Add(element);
    }
}
