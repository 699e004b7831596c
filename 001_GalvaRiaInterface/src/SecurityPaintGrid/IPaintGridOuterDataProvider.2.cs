using Avalonia;
using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid
{
    /// <summary>
    /// PaintGrid外部数据接口
    /// </summary>
    public interface IPaintGridOuterDataProvider
    {
        /// <summary>
        /// 行数
        /// </summary>
        int RowCount { get; set; }
        /// <summary>
        /// 表头行高
        /// </summary>
        int HeaderHeight { get; }
        /// <summary>
        /// 行高
        /// </summary>
        double RowHeight { get; set; }
        /// <summary>
        /// 交易品种开始索引位置
        /// </summary>
        int OrderBegin { get; set; }
        /// <summary>
        /// 每页显示的交易品种数量
        /// </summary>
        int StepCount { get; set; }

        /// <summary>
        /// 数据总个数
        /// </summary>
        int TotalCount { set; get; }
        /// <summary>
        /// 水平偏移量
        /// </summary>
        double HorizontalOffset { get; set; }
        /// <summary>
        /// 本地排序字段集合
        /// </summary>
        List<QuoteField> LocalSortFields { get; }
        /// <summary>
        /// 能排序的列集合
        /// </summary>
        public List<QuoteField> CanSortFileds { get; set; }

        /// <summary>
        /// 排序字段
        /// </summary>
        QuoteField SortField { get; set; }
        /// <summary>
        /// 排序方式
        /// </summary>
        SortOrder SortOrderType { get; set; }
        /// <summary>
        /// 缺省排序字段
        /// </summary>
        QuoteField DefaultSortField { get; }
        /// <summary>
        /// 缺省排序方式
        /// </summary>
        SortOrder DefaultSortOrderType { get; }
        /// <summary>
        /// 已经排好序的表头集合
        /// </summary>
        List<QuoteField> HeaderOrderedColumns { get; set; }
        /// <summary>
        /// 选中的交易品种
        /// </summary>
        List<Security> SelectedSecurities { get; set; }
        /// <summary>
        /// 展示排列的Security
        /// </summary>
        List<Security> DisplayedDataOrder { get; set; }
        /// <summary>
        /// 表头绘制区域,&lt;字段,Rect(0,0,x宽,y高)&gt;
        /// </summary>
        public Dictionary<QuoteField, Rect> HeadersDrawArea { get; set; }
    }
}
