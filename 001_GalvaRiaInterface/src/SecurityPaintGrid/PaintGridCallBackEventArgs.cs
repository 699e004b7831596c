using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid;

/// <summary>
/// Members take their values from their order, so inserting one shifts every later value.
/// </summary>
public enum PaintGridEventType
{
    /// <summary>
    /// 马上停止后台请求
    /// </summary>
    MouseLeave,
    MouseMove,
    ColumnSort,
    ColumnDragged,
    ColumnWidthChanged,
    DoRequestAgain,
    /// <summary>
    /// 需要切换页面
    /// </summary>
    GoToQuotationPage,
    RequestGridDataSecurities,
    /// <summary>
    /// 设置光标
    /// </summary>
    SetCursor,
    SelectedSecuritiesChanged,
    /// <summary>
    /// 定位证券
    /// </summary>
    LocateSecurity,
    /// <summary>
    /// 打开组合/多股票页面
    /// </summary>
    GotoMultiStockPage,
    /// <summary>
    /// 设置此块属于此组合/股票
    /// </summary>
    SetBelongBlock,
    SetStickyWindow,
    /// <summary>
    /// 请求其他系统数据实现的时候添加证券只是第一步, 本消息是请求其他系统的数据, 只有完成之后才会进行第二步(显示表格数据)的请求
    /// </summary>
    RequestDataCachedComplete,
    /// <summary>
    /// 主要当可点击表头排序时把点击的标题置为空, 因为在请求之前需要用到表头数据，这时候还有复原为排序之后
    /// 的现实为point,所以表头category显示为original
    /// </summary>
    ReplotDataComplete,
    TimerReplotDataComplete,
    ShowColumnSetting,
    ShowCellNameExtraIcon,
    ShowColumnRestore,
    StartGridScroll,
    /// <summary>
    /// 重新画之前所有View,不需要重新请求（用户修改设置之后如果只是修改文字显示/隐藏，那么就重新画，如果改变了
    /// cateogry 需要重新请求）
    /// </summary>
    ReplotAllGrid,
    /// <summary>
    /// 请求下图标点击右边tab对应的数据
    /// </summary>
    ReplotCellNameExtraData,
    /// <summary>
    /// 表格设置中修改快捷键保存配置
    /// </summary>
    SaveColumnSetting,
}

/// <summary>
/// Used by the grid to notify its functions.
/// </summary>
public delegate void GridNotifyEventHandler(PaintGridEventType type, DataGridBaseEventArgs e);

/// <summary>
/// This host variant adds sender, so the host can tell which function raised the event.
/// </summary>
public delegate void GridNotifyHostEventHandler(PaintGridEventType type, object sender, DataGridBaseEventArgs e);
