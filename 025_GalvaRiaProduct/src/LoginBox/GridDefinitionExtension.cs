using Avalonia.Controls;

namespace GalvaRia.Product.LoginBox;

/// <summary>按给定长度依次追加网格的列或行定义。</summary>
internal static class GridDefinitionExtension
{
    /// <summary>
    /// Definitions are appended after any existing ones, in argument order. A call with no lengths
    /// adds nothing.
    /// </summary>
    public static void AddColumns(this Grid grid, params GridLength[] widths)
    {
        foreach (var width in widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition(width));
    }

    public static void AddRows(this Grid grid, params GridLength[] heights)
    {
        foreach (var height in heights)
            grid.RowDefinitions.Add(new RowDefinition(height));
    }
}
