/*
 * Enumerates the cell value formats, numbered 0 to 4, with None last.
 */
namespace GalvaRia.Interface.SecurityPaintGrid;

/// <summary>
/// 单元格数值格式类型。
/// </summary>
public enum CellValueFormat
{
    Text = 0,
    Number = 1,
    DateTime = 2,
    UIElement = 3,
    None = 4,
}
