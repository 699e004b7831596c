using System.Collections.Generic;
using Avalonia;
using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid;

/// <summary>
/// 此接口作用是将与获取数据有驯良关系的操作全部归类: 
/// 包括 Page Jump, 显示的范围
/// Scroll 只有数量发生变化才会影响其定位
/// 证券列表数据
/// 对外的当前排序的信息
/// 表格内部的 HeaderHeight, (固定值) 
/// </summary>
public interface IPaintGridOuterDataProvider
{
    /// <summary>
    /// 表格内一共可以显示多少行数据, 包含Header, 跟显示区域的高度有关, 当表格初始化或者高度变化时需要更新
    /// </summary>
    int RowCount { set; get; }
    /// <summary>
    /// 表格Header的高度
    /// </summary>
    int HeaderHeight { get; }
    /// <summary>
    /// 一行的高度
    /// </summary>
    double RowHeight { set; get; }
    /// <summary>
    /// 首行索引（每次翻页/切换板块/重新请求之前都能更新正确的值）
    /// </summary>
    int OrderBegin { get; set; }
    /// <summary>
    /// 请求的数量多于现实的(即RowCount)的数目
    /// </summary>
    int StepCount { set; get; }

    /// <summary>
    /// The length of the whole list, not just the visible rows.
    /// </summary>
    int TotalCount { set; get; }
    double HorizontalOffset { set; get; }

    /// <summary>
    /// 表格内排序的依据, 如果为空就不排序, 另外无法通过标题进行排序的列只有如下类型:
    /// -button
    /// -挂单
    /// -净值矩阵中的证券数量列
    /// -期权->期权持仓->行权价位->盈亏分析
    /// -期权->期权持仓->行权价位->趋势分析
    /// -期权->期权匹配->期权持仓->
    /// -期权->单腿期权->行权价位->盈亏分析
    /// -期权->单腿期权->价值透视表格
    /// -期权->单腿期权->风险管理透视表格
    /// -策略页(3.information->ciq->MatrixSecurityGrid) -> 策略编辑->对照数量
    /// -策略页(3.information->ciq->MatrixSecurityGrid) -> 策略编辑->业绩基准
    /// -给我-> 只有历史模拟的那张图的右边数据
    /// </summary>
    List<QuoteField> LocalSortFields { get; }

    /// <summary>
    /// 每个表格需要设置此属性,目前设置在GridLayoutForSecurityList类中,LocalSortFields类似，但是需要列出来不能排序的
    /// </summary>
    List<QuoteField> CanSortFileds { get; set; }

    /// <summary>
    /// Set the field and the order together. Clicking the header of DefaultSortField while it is
    /// sorted clears SortOrderType and sends the request again.
    /// </summary>
    QuoteField SortField { set; get; }
    SortOrder SortOrderType { set; get; }
    /// <summary>
    /// 设置页内证券杂列的默认排序字段,此属性是设置处理点击表头时,如果原排序字段是设置的默认排序字段，并且SortOrderType是升序或者降序
    /// 点击表头会把SortOrderType变为null,然后重新发送请求
    /// </summary>
    QuoteField DefaultSortField { get; }

    /// <summary>
    /// 设置页内证券杂列的默认排序类型,此属性是设置处理点击表头时,如果原排序字段是设置的默认排序字段，并且SortOrderType是升序或者降序
    /// 点击表头会把SortOrderType变为null,然后重新发送请求
    /// </summary>
    SortOrder DefaultSortOrderType { get; }

    /// <summary>
    /// 表格内显示的列如果为空的话，那么就不让点击排序, 表格内的内部实现
    /// </summary>
    List<QuoteField> HeaderOrderedColumns { set; get; }

    /// <summary>
    /// Settable here, while ISecurityGridSelectionInterface only lets callers read it.
    /// </summary>
    List<Security> SelectedSecurities { set; get; }
    /// <summary>
    /// 从服务端拉取并且过滤后的数据
    /// </summary>
    List<Security> DisplayedDataOrder { set; get; }

    /// <summary>
    /// Header rectangles by field, used to match a point to a column header. They must follow
    /// changes to column order and width.
    /// </summary>
    Dictionary<QuoteField, Rect> HeadersDrawArea { set; get; }
}
