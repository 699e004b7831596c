using GalvaRia.Interface.QuoteResponse;

namespace GalvaRia.Interface.SecurityPaintGrid
{
    /// <summary>
    /// 事件回调类型
    /// </summary>
    public enum PaintGridEventType
    {
        /// <summary>
        /// 鼠标离开事件
        /// </summary>
        MouseLeave,
        /// <summary>
        /// 鼠标移动事件
        /// </summary>
        MouseMove,
        /// <summary>
        /// 列排序事件
        /// </summary>
        ColumnSort,
        /// <summary>
        /// 列头拖动完成
        /// </summary>
        ColumnDragged,
        /// <summary>
        /// 列头拉伸完成
        /// </summary>
        ColumnWidthChanged,
        /// <summary>
        /// 发起请求切换/补发
        /// </summary>
        DoRequestAgain,
        /// <summary>
        /// 跳转报价详情页
        /// </summary>
        GoToQuotationPage,
        /// <summary>
        /// 行情表格数据源
        /// </summary>
        RequestGridDataSecurities,
        /// <summary>
        /// 设置鼠标样式
        /// </summary>
        SetCursor,
        /// <summary>
        /// 选中CellModel发生变化
        /// </summary>
        SelectedSecuritiesChanged,
        /// <summary>
        /// 定位行情所在页
        /// </summary>
        LocateSecurity,
        /// <summary>
        /// 跳转多合约页
        /// </summary>
        GotoMultiStockPage,
        /// <summary>
        /// 设置隶属板块
        /// </summary>
        SetBelongBlock,
        /// <summary>
        /// 通知设置/解除粘附窗口
        /// </summary>
        SetStickyWindow,
        /// <summary>
        /// 请求数据维护完成,清理上次数据的缓存，这样保证Cell的数据一定是最新的
        /// </summary>
        RequestDataCachedComplete,
        /// <summary>
        /// 可以重绘数据的事件
        /// </summary>
        ReplotDataComplete,
        /// <summary>
        /// 定时重绘数据的事件
        /// </summary>
        TimerReplotDataComplete,
        /// <summary>
        /// 显示列设置界面
        /// </summary>
        ShowColumnSetting,
        /// <summary>
        /// 显示名称列额外图标
        /// </summary>
        ShowCellNameExtraIcon,
        /// <summary>
        /// 显示列排序恢复
        /// </summary>
        ShowColumnRestore,
        /// <summary>
        /// 开始表格滚动
        /// </summary>
        StartGridScroll,
        /// <summary>
        /// 重绘整个表格
        /// </summary>
        ReplotAllGrid,
        /// <summary>
        /// 刷新cellName的额外数据
        /// </summary>
        ReplotCellNameExtraData,
        /// <summary>
        /// 保存列设置
        /// </summary>
        SaveColumnSetting,
        GridMouseWheel,
        RequestSecurityDetailInfo,
    }
}
