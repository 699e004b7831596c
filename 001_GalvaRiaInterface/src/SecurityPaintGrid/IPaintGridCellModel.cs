/*
 * Holds the state of one painted grid cell: its display text, the numeric value used for sorting,
 * its format, its styling flags and the layout rectangles the painter fills in while drawing. The
 * cell also knows the quote field and the security it shows.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid;

public interface IPaintGridCellModel
{
    /// <summary>
    /// 界面显示的文字
    /// </summary>
    public string DisplayText { set; get; }

    /// <summary>
    /// 给排序使用的永远是值
    /// </summary>
    public double SourceData { set; get; }

    /// <summary>
    /// Chooses how the value is rendered; sorting still reads SourceData whatever format is set.
    /// </summary>
    public CellValueFormat CellFormat { get; set; }
    public bool IsTextDisabled { set; get; }
    /// <summary>
    /// Read-only brush, while the background is set as a resource key string instead of a brush.
    /// </summary>
    public IBrush ForegroundBrush { get; }
    public string BackgroundBrushKey { set; get; }
    public Rect SecurityNameRect { set; get; }

    /// <summary>
    /// The cell's own rectangle in grid drawing coordinates; the name-badge rectangle is computed
    /// from it.
    /// </summary>
    public Rect CurrentCellRect { set; get; }

    public QuoteField QuoteField { get; }
    public Security Security { get; }
    public bool IsUnderLine { set; get; }
    public bool IsBold { set; get; }
    /// <summary>
    /// 行权价等于当前合约的中轴行权价时显示圆角白框（仅期权名称列且未选中行）
    /// </summary>
    public bool IsShowMainContractBorder { set; get; }
    /// <summary>
    /// 证券名右上角角标文案（如指数期货 DOM），空则不绘制
    /// </summary>
    public string SecurityNameNoteBadgeText { set; get; }
    /// <summary>
    /// 右上角角标绘制矩形（证券名列），由每帧绘制器计算（CurrentCellRect + 角标尺寸），
    /// TSB 命中区候选全集用它按点查找
    /// </summary>
    public Rect SecurityNameNoteBadgeRect { set; get; }
}
