/*
 * Defines the contracts shared by a chart control and its plugins. Enums name render layers,
 * render scopes, drawing tools, dash styles and Y-axis coordinate modes. Data-provider interfaces
 * expose candle, trend and tick series with their hover state, and the plugin host registers
 * plugins and carries chart events between them. Geometry interfaces (IPlotArea, IYAxisConverter)
 * turn layout sizes and prices into pixel rectangles and positions. Optional capabilities sit in
 * small standalone interfaces, and GetFeatureProvider<T> lets a caller ask for one by type.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model;
using GalvaRia.Interface;
using AvaloniaColor = Avalonia.Media.Color;

namespace GalvaRia.Interface.Chart
{
    /// <summary>
    /// 图表渲染层级（插件绘制必须明确层级）
    /// </summary>
    public enum ChartRenderLayer
    {
        /// <summary>背景层（网格、背景色）</summary>
        Background = 0,

        /// <summary>主指标层（价格图表）</summary>
        Indicator = 100,

        /// <summary>画线层</summary>
        Drawing = 200,

        /// <summary>标注层（文字、图标）</summary>
        Annotation = 300,

        /// <summary>交互层（悬浮、选中）</summary>
        Interaction = 400
    }

    /// <summary>
    /// 图表插件的渲染范围。
    /// </summary>
    public enum ChartRenderScope
    {
        None,
        AllPanels,
        MainPanel,
        SubPanels,
        /// <summary>
        /// The enum carries no index, so a chosen sub panel has to come from elsewhere. The
        /// interfaces here that carry such an index are IPanelBoundPlugin.TargetSubIndex and
        /// ISpecialIndicatorPlugin.AssignedSubChartIndex.
        /// </summary>
        SpecificSubPanel
    }

    /// <summary>
    /// 画线云同步变更类型
    /// </summary>
    public enum DrawLineCloudMutationKind
    {
        /// <summary>
        /// The numbers are written out, so reordering the members does not change the value that a
        /// stored or transmitted kind maps to.
        /// </summary>
        Add = 0,
        Update = 1,
        Delete = 2
    }

    /// <summary>
    /// 线型
    /// </summary>
    public enum DrawingDashStyle
    {
        /// <summary>
        /// ILastPriceLineSettings.LastPriceLineDashStyle uses this type, so any new style also has
        /// to be handled by whatever renders the last price line.
        /// </summary>
        Solid = 0,
        Dotted1 = 1,
        Dotted2 = 2
    }

    /// <summary>
    /// 画线工具类型
    /// </summary>
    public enum DrawingToolType
    {
        /// <summary>
        /// The values are sparse and out of order, so code must not loop over a numeric range or
        /// assume the values are contiguous. Casting an integer in range, such as 17, gives a value
        /// that names no member, so use Enum.GetValues or Enum.IsDefined when validating. The
        /// favorites store reads and writes lists of these values.
        /// </summary>
        Line = 16,
        Ellipse = 18,
        Rectangle = 20,
        ArrowMarkUp = 21,
        GoldenSectionLine = 23,
        PeriodLine = 26,
        FibPeriodLine = 27,
        ParallelLine = 36,
        PercentageLine = 39,
        ArrowMarkDown = 40,
        ChannelLine = 47,
        HalfLine = 48,
        StraightLine = 49,
        HorizonLine = 54,
        VerticalLine = 55,
        Lang8Line = 56,
        Lang5Line = 57,
        Lang3Line = 58,
        PathLine = 61,
        ArrowLine = 62,
        RegressionTrend = 66,
        Text = 67,
        Callout = 68,
        TrueCircle = 70,
        ResistanceArchLine = 72,
        TimeRuler = 79,
        SpeedResistance = 81,
        JiangEnAngleLine = 82,
        Triangle = 83,
        TargetMeasureLine = 87,
        AmplitudeRuler = 88,
        WaveRuler = 89,
        FenceLine = 92,
        AndrewPichforkLine = 93,
        NewBoxLine = 97,
        ArrowMarker = 103,
        Graffiti = 105,
        BullProfitLine = 106,
        BearProfitLine = 107,
        FlagChannelLine = 108,
        MeasurementTool = 127
    }

    /// <summary>
    /// 指标绘制类型枚举
    /// </summary>
    public enum IndicatorDrawType
    {
        /// <summary>不绘制</summary>
        NotDraw = 0,

        /// <summary>曲线</summary>
        Curve = 1,

        /// <summary>成交量走势柱</summary>
        VolStick = 1001,

        /// <summary>彩色柱（MACD 柱状图）</summary>
        ColorStick = 2005,

        /// <summary>柱（粗柱）</summary>
        Column = 2000,

        /// <summary>小柱（细柱）</summary>
        LittleColumn = 2001,

        /// <summary>竖线（叠加 K 线）</summary>
        StickLine = 2011,
    }

    /// <summary>
    /// 走势图坐标类型枚举（TrendCoorType）
    /// </summary>
    public enum TrendCoordType
    {
        /// <summary>普通（下=０）</summary>
        Ordinary = 0,

        /// <summary>竖线＝涨跌停和（涨停价－跌停价）</summary>
        LimitUp = 1,

        /// <summary>百分点（涨跌停价带默认坐标转换）</summary>
        Full = 2,

    }

    /// <summary>
    /// 坐标类型枚举
    /// </summary>
    public enum YAxisCoordinateType
    {
        /// <summary>普通（下=０）</summary>
        Ordinary = 0,

        /// <summary>竖线＝涨跌停和（涨停价－跌停价）</summary>
        LimitUpDown = 1,

        /// <summary>百分点（涨跌停价带默认坐标转换）</summary>
        Full = 2,

        /// <summary>（５／４占比）＊高</summary>
        Percent = 3,

        /// <summary>对数坐标</summary>
        Logarithmic = 4
    }
    /// <summary>
    /// Overlay 层控件停靠位置枚举
    /// </summary>
    public enum OverlayDock
    {
        /// <summary>左上角</summary>
        TopLeft,
        /// <summary>右上角（避开纵轴）</summary>
        TopRight,
        /// <summary>顶部居中（避开首尾标题标签）</summary>
        TopCenter
    }

    /// <summary>
    /// OverlayUIContainer 接口
    /// 插件可通过此接口添加悬浮 UI 层控件（如操作按钮）
    /// 使控件可以超出主绘图区域边界
    /// </summary>
    public interface IOverlayUIContainer
    {
        /// <summary>
        /// 添加悬浮 UI 控件
        /// </summary>
        /// <param name="control">要添加的 Avalonia 控件</param>
        /// <param name="dock">停靠位置</param>
        void AddControl(Control control, OverlayDock dock);

        /// <summary>
        /// 移除悬浮 UI 控件
        /// </summary>
        /// <param name="control">要移除的 Avalonia 控件</param>
        void RemoveControl(Control control);

        /// <summary>
        /// 获取画布，用于直接操作控件（超出绘图区域渲染）
        /// </summary>
        Canvas GetCanvas();

        /// <summary>
        /// 触发布局更新（在控件尺寸改变或位置改变后调用）
        /// </summary>
        void UpdateLayout();
    }

    /// <summary>
    /// 面板绑定插件接口
    /// 可参与图表绘制的插件可以实现此接口来绑定到特定面板
    /// </summary>
    public interface IPanelBoundPlugin
    {
        /// <summary>
        /// 目标面板索引
        /// -1: 绑定到主面板
        /// 0-2: 绑定到子图面板
        /// </summary>
        int TargetSubIndex { get; }
    }

    /// <summary>
    /// Interface for chart data providers
    /// </summary>
    public interface IChartDataProvider
    {
        Security CurrentSecurity { get; }
        Period CurrentPeriod { get; }
        int ItemCount { get; }
        /// <summary>
        /// HoveredIndex is nullable, so callers have to handle the null case before using it as an
        /// index into a series of ItemCount items.
        /// </summary>
        int? HoveredIndex { get; }
    }


    /// <summary>
    /// It stands alone rather than extending IChartDataProvider, so it is an optional capability
    /// that a provider may or may not also implement.
    /// </summary>
    public interface ICandleAdjustmentDataProvider
    {
        RightStatus CurrentRightStatus { get; }
    }

    public interface ICandleBasisIndicatorPlugin : ISpecialIndicatorPlugin
    {
        /// <summary>
        /// As an ISpecialIndicatorPlugin, this plugin also answers Y-range and title queries. Basis
        /// points are pushed in as a read-only list rather than pulled by the plugin.
        /// </summary>
        void FeedBasisData(IReadOnlyList<CandleBasisPoint> points);
    }

    public interface ICandleCommodityIndicatorDataProvider
    {
        /// <summary>
        /// The int returned here is what EnsureDataAsync and GetSpotPrices take, so a caller
        /// converts the Period first and passes the same int to both.
        /// </summary>
        int GetPeriodType(Period period);
        Task EnsureDataAsync(Security security, int periodType, CancellationToken cancellationToken = default);
        IReadOnlyList<CandleCommoditySpotItem> GetSpotIndexList(Security security);
        string GetSelectedSpotId(Security security);
        /// <summary>
        /// The selected spot id is kept per security: UpdateSelectedSpotId changes the id that
        /// GetSelectedSpotId reports, and GetDisplayUnit takes a spot id such as that one.
        /// </summary>
        void UpdateSelectedSpotId(Security security, string spotId);
        string GetDisplayUnit(Security security, string spotId);
        /// <summary>
        /// Prices are keyed by DateTime, so each time has at most one price per security and period
        /// type.
        /// </summary>
        IReadOnlyDictionary<DateTime, double> GetSpotPrices(Security security, int periodType);
    }

    public interface ICandleDataProvider : IChartDataProvider
    {
        IReadOnlyList<CandleItem> Candles { get; }
        CandleItem GetCandleAtIndex(int index);
        CandleItem HoveredCandle { get; }
        CandleDisplayType DisplayType { get; }
        /// <summary>
        /// ITrendDataProvider declares PreClose too. An object that implements both gives a single
        /// property for the two unless it implements them explicitly.
        /// </summary>
        double PreClose { get; }
    }

    public interface ICandleCountdownDataProvider
    {
        DateTime LastRawCandleTime { get; }
    }

    public interface IChartCustomClipProvider
    {
        /// <summary>
        /// The clip is computed from the ChartRenderContext passed in, so it can change from one
        /// render to the next instead of being fixed.
        /// </summary>
        Rect GetClipRect(ChartRenderContext context);
    }

    public interface IChartFeatureProviderAccessor
    {
        /// <summary>
        /// T is restricted to reference types, so null is a possible answer, and callers check for
        /// it before use.
        /// </summary>
        T GetFeatureProvider<T>() where T : class;
    }

    /// <summary>
    /// 图表插件宿主接口
    /// </summary>
    public interface IChartPluginHost
    {
        void Register(IChartPlugin plugin);
        void Unregister(IChartPlugin plugin);
        void UnregisterAll();
        /// <summary>
        /// Lookup by ChartPluginType returns a single plugin. To see every registered plugin, read
        /// Plugins.
        /// </summary>
        IChartPlugin GetPlugin(ChartPluginType type);
        IReadOnlyList<IChartPlugin> Plugins { get; }
        /// <summary>
        /// Only a setter is declared, so the host keeps the container reference that plugins add
        /// overlay controls through.
        /// </summary>
        void SetOverlayContainer(IOverlayUIContainer container);
        /// <summary>
        /// The string overload takes an optional payload, while the other overload and
        /// DispatchEvent take a full ChartEventArgs.
        /// </summary>
        void BroadcastEvent(ChartEventType type, string? payload = null);
        void BroadcastEvent(ChartEventType type, ChartEventArgs args);
        void DispatchEvent(ChartEventType type, ChartEventArgs args);
        /// <summary>
        /// Handlers receive the event type together with its ChartEventArgs, the same pair that the
        /// second BroadcastEvent overload and DispatchEvent accept.
        /// </summary>
        event Action<ChartEventType, ChartEventArgs>? ChartEventReceived;
    }

    public interface IChartPreferenceRefreshable
    {
        void RefreshChartPreferences();
    }

    public interface IChartPriceSummaryProvider
    {
        /// <summary>
        /// DisplayedSummary can be null, but ReferencePrice is a plain double, so it still has a
        /// value when no summary is shown.
        /// </summary>
        ChartPriceSummary? DisplayedSummary { get; }
        double ReferencePrice { get; }
        bool IsAverageVisible { get; }
        string AverageLabel { get; }
    }

    public interface IDrawLineCloudSyncService
    {
        /// <summary>
        /// Starting and ending a session are asynchronous and can be cancelled.
        /// </summary>
        Task StartSessionAsync(CancellationToken cancellationToken = default);
        Task EndSessionAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// The returned IDisposable ends the subscription, so a subscriber keeps it and disposes it
        /// when it no longer wants snapshots for that scope.
        /// </summary>
        IDisposable Subscribe(DrawLineCloudScope scope, Action<DrawLineCloudSnapshot> onSnapshot);
        /// <summary>
        /// The enqueue methods return void, so callers hand mutations off and cannot await their
        /// delivery.
        /// </summary>
        void Enqueue(DrawLineCloudMutation mutation);
        void EnqueueBatch(IReadOnlyList<DrawLineCloudMutation> mutations);
        void EnqueueDeleteAllUnlocked(DrawLineCloudDeleteAllScope scope);
    }

    public interface IDrawingFavoritePreferenceStore
    {
        event EventHandler? FavoritesChanged;
        /// <summary>
        /// The defaults are passed in, and the result comes back through the out list. Callers
        /// check the returned bool before trusting that list.
        /// </summary>
        bool TryRead(IReadOnlyList<DrawingToolType> defaultFavoriteToolTypes, out IReadOnlyList<DrawingToolType> favoriteToolTypes);
        /// <summary>
        /// FavoritesChanged carries no data, so a listener calls TryRead again to get the new list.
        /// </summary>
        bool TryWrite(IEnumerable<DrawingToolType> favoriteToolTypes);
    }

    public interface IDrawingFeatureUi
    {
        bool IsSettingsEditorOpen { get; }
        /// <summary>
        /// This is the only member that takes the toolbar slot, plugin host and favorites store, so
        /// any use of them by the other members relies on this call having been made.
        /// </summary>
        void AttachHost(Panel toolbarSlot, IChartPluginHost pluginHost, IDrawingFavoritePreferenceStore favoritePreferenceStore);
        void SetToolbarVisible(bool visible);
        void RefreshPreferences();
        void UpdateOverlayLayout();
        /// <summary>
        /// A pointer handler can ask this before acting on an event, so the drawing UI keeps the
        /// pointer input it owns.
        /// </summary>
        bool ContainsOwnedPointer(PointerEventArgs e);
        void PrepareForContextChange();
        void CancelActiveSession();
        void Undo();
        void Redo();
        void ExitDrawingMode();
    }

    /// <summary>
    /// Special indicator chart plugin interface
    /// 提供 Y 轴范围计算和数据变化通知
    /// 支持将指标绑定到指定的子图面板（AssignedSubChartIndex）
    /// -1 表示绑定到主图，0、1、2 表示绑定到对应的子图
    /// </summary>
    public interface ISpecialIndicatorPlugin : IChartPlugin
    {
        /// <summary>
        /// 指标 ID
        /// </summary>
        string IndicatorId { get; }

        /// <summary>
        /// 指标名称
        /// </summary>
        string IndicatorName { get; }

        /// <summary>
        /// 是否绘制在主图上
        /// </summary>
        bool IsMainIndicator { get; }

        /// <summary>
        /// 当前指定的子图索引
        /// -1: 绑定到主图，0-2: 绑定到对应的子图
        /// </summary>
        int AssignedSubChartIndex { get; set; }

        /// <summary>
        /// 计算可见区间的 Y 轴范围
        /// </summary>
        void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max);

        /// <summary>
        /// 数据变化通知
        /// </summary>
        void OnDataChanged();

        /// <summary>
        /// 获取标题行列表（用于标题区显示）
        /// </summary>
        IReadOnlyList<SpecialIndicatorTitleLine> GetTitleLines();

        /// <summary>
        /// 获取无数据情况下的标题文本
        /// </summary>
        string GetEmptyTitleText();
    }

    public interface ISpecialIndicatorFactory
    {
        ISpecialIndicatorPlugin Create(string indicatorId);
        /// <summary>
        /// Checking the id with IsSpecialIndicator lets a caller choose another path before calling
        /// Create, which returns a plugin instead of a bool.
        /// </summary>
        bool IsSpecialIndicator(string indicatorId);
    }

    /// <summary>
    /// Tick chart data provider interface
    /// </summary>
    public interface ITickChartDataProvider : IChartDataProvider
    {

        /// <summary>
        /// Both values are nullable, so callers handle the case where there is no value.
        /// </summary>
        TickFloatWindowData? HoveredTick { get; }
        double? LatestPrice { get; }
    }

    public interface IAIDrawingConfigAdapter
    {
        object BuildAIStateFragment();

        /// <summary>
        /// An out parameter is always assigned, so message is set whether the key and value pair is
        /// applied or rejected.
        /// </summary>
        bool TryApplyAIConfig(string key, string value, out string message);
    }

    public interface ITimeSeriesItem
    {
        /// <summary>
        /// This single Time property lets TimeSeriesItems hold any dated item type alongside the
        /// typed Candles and TrendItems lists.
        /// </summary>
        DateTime Time { get; }
    }

    public interface IIndicatorDataFeedContext
    {
        Security Security { get; }

        Period Period { get; }

        IReadOnlyList<ITimeSeriesItem> TimeSeriesItems { get; }

        IReadOnlyList<CandleItem> Candles { get; }

        IReadOnlyList<TrendItem> TrendItems { get; }

        /// <summary>
        /// A feeder can use this to run an action on the UI thread and await it, with cancellation.
        /// </summary>
        Task InvokeOnUIThreadAsync(Action action, CancellationToken cancellationToken = default);

        void RequestRedraw();

        /// <summary>
        /// It reads back whether RequestRedraw has been called.
        /// </summary>
        bool IsRedrawRequested { get; }
    }

    public interface IAsyncIndicatorDataFeeder
    {
        /// <summary>
        /// Unlike most async members here, the token has no default, so every caller has to supply
        /// one.
        /// </summary>
        Task RefreshAsync(IIndicatorDataFeedContext context, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Trend chart data provider interface
    /// </summary>
    public interface ITrendDataProvider : IChartDataProvider
    {
        IReadOnlyList<TrendItem> TrendItems { get; }
        TrendItem GetTrendItemAtIndex(int index);
        TrendItem HoveredTrendItem { get; }
        /// <summary>
        /// HoveredTime is nullable, while HoveredTrendItem is declared without a nullable
        /// annotation.
        /// </summary>
        DateTime? HoveredTime { get; }
        double PreClose { get; }

        /// <summary>多日走势数据（按交易日分组）</summary>
        IReadOnlyDictionary<DateTime, IReadOnlyList<TrendItem>> MultipleTrendDays { get; }

        /// <summary>多日走势昨收价（按交易日分组）</summary>
        IReadOnlyDictionary<DateTime, double> MultipleTrendPreCloses { get; }

        /// <summary>获取多日走势按时间排序的合并列表</summary>
        IReadOnlyList<TrendItem> GetCombinedMultiDayItems();
    }

    public interface ITrendProtocolTimelineContext
    {
        /// <summary>
        /// The two members map in opposite directions between time and timeline index. Each returns
        /// false when no mapping exists, and in that case the out value is meaningless.
        /// </summary>
        bool TryGetProtocolTimelineIndex(DateTime time, out int index);
        bool TryGetProtocolTimelineTime(int index, out DateTime time);
    }

    /// <summary>
    /// Y-axis coordinate converter interface
    /// 将价格值映射到像素坐标
    /// </summary>
    public interface IYAxisConverter
    {
        double MinPrice { get; }
        double MaxPrice { get; }
        double PlotHeight { get; }
        /// <summary>
        /// For a linear scale with MinPrice 10, MaxPrice 20 and PlotHeight 200, a price of 15 sits
        /// halfway, 100 pixels from either edge. YToPrice converts back the other way.
        /// YAxisCoordinateType also includes a Logarithmic mode, where halfway in pixels is not
        /// halfway in price.
        /// </summary>
        double PriceToY(double price);
        double YToPrice(double y);
    }

    public interface IDualYAxisProvider
    {
        /// <summary>
        /// Unlike GetYAxisRange, which returns one min/max pair, this returns a separate range for
        /// each side for the same visible window, through four out parameters.
        /// </summary>
        void GetDualYAxisRanges(
            int visibleStart,
            int visibleCount,
            out double leftMin, out double leftMax,
            out double rightMin, out double rightMax);
    }

    public interface ILastPriceLineConfigurable
    {
        void ApplyLastPriceLineSettings(ILastPriceLineSettings settings);
    }

    public interface ILastPriceLineSettings
    {
        bool ShowLastPriceLine { get; }
        /// <summary>
        /// The color arrives as a string key rather than an AvaloniaColor, so whoever draws the
        /// line resolves the key to a color.
        /// </summary>
        string LastPriceLineColorKey { get; }
        double LastPriceLineWidth { get; }
        DrawingDashStyle LastPriceLineDashStyle { get; }
        double LastPriceLineOpacity { get; }
    }

    public interface IPlotArea
    {
        /// <summary>
        /// The six sizes are settable inputs, and PlotAreaHeight and PlotAreaWidth can only be
        /// read.
        /// </summary>
        double LeftAxisWidth { get; set; }
        double RightAxisWidth { get; set; }
        double RightTagWidth { get; set; }
        double TitleBarHeight { get; set; }
        double BottomHeight { get; set; }
        double TopInterval { get; set; }

        double PlotAreaHeight { get; }
        double PlotAreaWidth { get; }

        /// <summary>
        /// IsValid reports whether the current sizes give a usable area. Check it before relying on
        /// the Get*Area rectangles after SetParentSize or a size change.
        /// </summary>
        bool IsValid();
        void SetParentSize(Size size);
        Rect GetTitleBarArea();
        Rect GetLeftYAxisArea();
        Rect GetRightYAxisArea();
        Rect GetXAxisArea();
        Rect GetPlotArea();
        Rect GetRightTagArea();
        Rect GetPlotAndRightTagArea();
    }
}
