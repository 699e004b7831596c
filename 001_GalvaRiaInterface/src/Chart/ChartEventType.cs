namespace GalvaRia.Interface.Chart;

/// <summary>
/// 图表插件事件类型
/// </summary>
public enum ChartEventType
{
    /// <summary>
    /// Values are implicit ordinals. Inserting anywhere but the end renumbers every later member,
    /// which changes any value held as an int.
    /// </summary>
    ChartSizeChanged,   // 绘图区大小改变
    SecurityChanged,    // 标的改变
    PeriodChanged,      // 周期变更
    DataLoaded,         // 数据加载完成
    CandlePushed,       // 实时K线推送
    CandleAppended,     // 新K线追加
    CrosshairMoved,     // 十字线移动
    CrosshairVisibilityChanged, // 十字线显隐切换
    ViewPortChanged,    // 视口范围变化
    MouseDown,          // 鼠标按下
    MouseUp,            // 鼠标松开
    MouseDoubleClick,   // 鼠标双击
    ReplotAll,          // 全局重绘
    ThemeChanged,       // 主题颜色变化
    IndicatorActivated, // 指标激活
    IndicatorDeactivated, // 指标停用
    IndicatorParamsChanged, // 指标参数变化
    OrderUpdated,           // 委托数据更新
    PositionUpdated,        // 持仓数据更新
    LimitPriceChanged,      // 限价变化（拖拽修改）
    LocateCandleRequested,  // 定位K线数据请求
    ChartSettingsRequested, // 显示图表设置
    TradingRequested,      // 联动交易面板
    CloudWarnRequested,     // 云端预警设置
    DrawingCloudWarnRequested, // 画线云端预警设置
    DrawingCloudWarnAtPriceRequested, // 按指定价格创建画线云端预警
    CloudWarnChanged,    // 云端预警数据变化
    DrawLineOrderRequested, // 画线下单请求（右键菜单）
    CoordinateFlipRequested, // 坐标反转请求
    RightChanged,       // 复权状态变化
    AddToWatchListRequested, // 加入行情
    RemoveFromWatchListRequested, // 移除行情
    LayerDisplayChanged,
    NoteRequested,   // 上证e互动
    ModifyIndicatorFormulaRequested, // 修改原生指标公式
    OverlapRequested,
    MultipleTrendRemoveRequested,  // 走势叠加活跃天切换（从右键菜单移除）
    MultipleTrendReset,            // 走势叠加活跃天重置为昨收叠加
    DrawingToolChanged,       // 画线工具切换
    DrawingItemSelected,      // 画线选中项发生变化
    DrawingVisibilityChanged, // 画线显示状态发生变化
    DrawingMagnetChanged,     // 吸附状态发生变化
    DrawingCrossPeriodChanged, // 跨周期状态发生变化
    DrawingLockToggled,       // 画线锁定
    DrawingDeleteSelected,    // 删除当前选中画线
    DrawingItemStyleChanged,  // 画线单项样式变化
    DrawingContinuousChanged, // 连续画线状态变化
    OpenHistoryTrend,         // 打开历史走势 
    DrawingCloudWarnModeChanged, // 画线云端预警模式变化
    ReplotChartVisual,        // 图表渲染属性变化（blackBoard/quoteColor等）
    /// <summary>
    /// Add new members after this one so earlier ordinals stay unchanged.
    /// </summary>
    DrawingItemPreviewChanged, // 画线实体的短暂临时预览注入/清除（强制重绘 Z1/Z2/Z3）
    IndicatorSyncRequested,   // 云端指标变更后同步（Payload 为指标模型）
    IndicatorValuesUpdated,   // 指标/标题参考值已更新
    NinjaPricePathHighlightChanged, // 价格路径高亮变化（IndicatorId 载荷）
    ShortcutCandleShowRatio,  // Alt+P 快捷键（K线）
    SubmitDrawings,           // Alt+P 快捷键（分时画线）
}
