using Avalonia;
using Avalonia.Media;
using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid;

/// <summary>
/// 网格单元格数据模型接口，定义单元格显示所需的数据和状态属性。
/// </summary>
public interface IPaintGridCellModel
{
    /// <summary>
    /// 获取或设置单元格的显示文本。
    /// </summary>
    string DisplayText { get; set; }

    /// <summary>
    /// 获取或设置单元格的原始数值数据。
    /// </summary>
    double SourceData { get; set; }

    /// <summary>
    /// 获取或设置单元格的数值格式类型。
    /// </summary>
    CellValueFormat CellFormat { get; set; }

    /// <summary>
    /// 获取或设置是否禁用文本渲染。
    /// </summary>
    bool IsTextDisabled { get; set; }

    /// <summary>
    /// 获取单元格前景色画刷。
    /// </summary>
    IBrush? ForegroundBrush { get; }

    /// <summary>
    /// 获取或设置背景色画刷的资源键名。
    /// </summary>
    string BackgroundBrushKey { get; set; }

    /// <summary>
    /// 获取或设置证券名称区域的矩形位置。
    /// </summary>
    Rect SecurityNameRect { get; set; }

    /// <summary>
    /// 获取或设置当前单元格的矩形位置。
    /// </summary>
    Rect CurrentCellRect { get; set; }

    /// <summary>
    /// 获取当前单元格绑定的行情字段。
    /// </summary>
    QuoteField QuoteField { get; }

    /// <summary>
    /// 获取当前单元格关联的证券。
    /// </summary>
    Security? Security { get; }

    /// <summary>
    /// 获取或设置是否显示下划线。
    /// </summary>
    bool IsUnderLine { get; set; }

    /// <summary>
    /// 获取或设置是否使用粗体显示。
    /// </summary>
    bool IsBold { get; set; }

    /// <summary>
    /// 获取或设置是否显示主力合约边框。
    /// </summary>
    bool IsShowMainContractBorder { get; set; }

    /// <summary>
    /// 获取或设置证券名称附加角标文本。
    /// </summary>
    string SecurityNameNoteBadgeText { get; set; }

    /// <summary>
    /// 获取或设置证券名称附加角标矩形。
    /// </summary>
    Rect SecurityNameNoteBadgeRect { get; set; }
}
