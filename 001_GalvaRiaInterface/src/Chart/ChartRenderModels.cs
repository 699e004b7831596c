using GalvaRia.Model;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// 图表渲染层级
/// </summary>
/// <remarks>
/// 统一管理绘图优先级；
/// 以 order 数值大小决定渲染顺序（小值先绘）；
/// 当 order 相同时，按注册顺序（FIFO）与 UI 安排插入顺序执行。
/// </remarks>
public enum ChartRenderLayer
{
    /// <summary>
    /// Layers step by 100, which leaves room for intermediate orders between them.
    /// </summary>
    Background = 0,   // 背景层 (网格、坐标轴)
    Indicator = 100,  // 指标层 (折线、副图柱状)
    Drawing = 200,    // 画线层 (趋势线、矩形)
    Annotation = 300, // 标注层 (浮动窗、文字)
    Interaction = 400 // 交互层 (十字线、Tooltip 导向)
}

/// <summary>
/// 图表渲染作用域（目标面板约束）
/// </summary>
public enum ChartRenderScope
{
    /// <summary>
    /// [0] 保留值：绘制当前包裹容器下的所有面板（全区独占覆盖）。
    /// </summary>
    None = 0,
    /// <summary>
    /// [1] 全画布：主图 + 所有副图 (监听 plotChanged)。
    /// </summary>
    AllPanels = 1,
    /// <summary>
    /// [2] 绑定主图：仅主图，by 插件自行获取数据绘制。
    /// </summary>
    MainPanel = 2,
    /// <summary>
    /// [3] 绑定任意副图：无论多图表，自己可以绑定并监听副图区域。
    /// </summary>
    SubPanels = 3,
    /// <summary>
    /// [4] 绑定指定副图：独占绑定指定数字界面下的副图。
    /// </summary>
    SpecificSubPanel = 4,
}

/// <summary>
/// Members carry explicit values that are neither sequential nor in declaration order. The number
/// identifies a tool, so keep each value unchanged when reordering or adding members.
/// </summary>
public enum DrawingToolType
{
    Line = 16,                      // 直线(两点直线)
    ArrowLine = 62,                 // 线段(两点线段)
    Ellipse = 18,                   // 椭圆
    Rectangle = 20,                 // 矩形
    Triangle = 83,                  // 三角形
    ChannelLine = 47,               // 价格通道线
    ParallelLine = 36,              // 平行直线
    AndrewPichforkLine = 93,        // 安德鲁线
    AmplitudeRuler = 88,            // 振幅标尺(量化)
    PercentageLine = 39,            // 百分比线
    GoldenSectionLine = 23,         // 黄金分割线
    FenceLine = 92,                 // 角度线
    Lang3Line = 58,                 // 江恩3线
    Lang5Line = 57,                 // 江恩5线
    Lang8Line = 56,                 // 江恩8线
    JiangEnAngleLine = 82,          // 江恩角度线(量化)
    SpeedResistance = 81,           // 速阻线
    TimeRuler = 79,                 // 矩阵尺
    WaveRuler = 89,                 // 波浪尺
    TrueCircle = 70,                // 真圆(配合矩阵尺量化)
    TargetMeasureLine = 87,         // 等距线段(量化)
    HorizonLine = 54,               // 水平直线
    StraightLine = 49,              // 射线
    HalfLine = 48,                  // 射线
    ResistanceArchLine = 72,        // 阻力弧线
    RegressionTrend = 66,           // 回归趋势(量化)
    BullProfitLine = 106,           // 看涨套利(量化)
    BearProfitLine = 107,           // 看跌套利(量化)
    FlagChannelLine = 108,          // 标识通道线
    VerticalLine = 55,              // 垂直线
    PathLine = 61,                  // 路径线
    NewBoxLine = 97,                // 新箱型
    PeriodLine = 26,                // 周期线
    FibPeriodLine = 27,             // 菲波纳奇周期线
    Text = 67,                      // 文字
    Graffiti = 105,                 // 涂鸦(空白)
    Callout = 68,                   // 标注
    ArrowMarkUp = 21,               // 向上箭头
    ArrowMarkDown = 40,             // 向下箭头
    ArrowMarker = 103,              // 向下箭头(简体)
    MeasurementTool = 127,          // 测算工具
}

/// <summary>
/// Solid is 0, so default(DrawingDashStyle) is Solid.
/// </summary>
public enum DrawingDashStyle
{
    Solid = 0,
    Dotted1 = 1,
    Dotted2 = 2
}

/// <summary>
/// Implicit ordinals: Add is the zero value.
/// </summary>
public enum DrawLineCloudMutationKind
{
    Add,
    Update,
    Delete
}
