using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid
{
    /// <summary>
    /// 行情表格显示类接口定义
    /// </summary>
    public interface ISecurityGridViewInterface
    {
        /// <summary>
        /// 要冻结的列
        /// </summary>
        int FrozenColumnCount { get; set; }
        /// <summary>
        /// 冻结列的宽是否能通过拖拽改变
        /// </summary>
        bool ColumnWidthChangeable { get; set; }
        /// <summary>
        /// 是否能拖拽列
        /// </summary>
        bool ColumnDraggable { get; set; }
        /// <summary>
        /// 是否隐藏内部绘制的主表头。
        /// </summary>
        bool GridHeaderIsHide { get; set; }
        /// <summary>
        /// 是否绘制表头分隔线
        /// </summary>
        bool IsDrawGridHeaderLines { get; set; }
        /// <summary>
        /// 是否绘制数据分隔线
        /// </summary>
        bool IsDrawGridDataLines { get; set; }
        /// <summary>
        /// 内部绘制的表头高度。
        /// </summary>
        int GridHeaderHeight { get; set; }
        /// <summary>
        /// 是否可以排序
        /// </summary>
        bool ColumnSortable { get; set; }
        /// <summary>
        /// 哪些字段能排序
        /// </summary>
        List<QuoteField> CanSortFields { get; set; }
        /// <summary>
        /// 恢复表头排序最近值功能是否开启
        /// </summary>
        bool HeaderSortRestoreEnabled { get; set; }
        /// <summary>
        /// 设置表格表头集合
        /// </summary>
        /// <param name="headerFields">全部表头集合，包括不可见表头</param>
        /// <param name="needSave">是否需要保存本份表头配置</param>
        /// <param name="isUpdate">是否需要立即更新绘制</param>
        void SetGridColumnHeader(List<QuoteField> headerFields, bool needSave, bool isUpdate);
    }
}
