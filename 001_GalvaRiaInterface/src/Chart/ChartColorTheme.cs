using GalvaRia.Model;
using Avalonia;
using Avalonia.Media;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// 图表色调方案
/// </summary>
public enum ChartColorPalette
{
    /// <summary>跟随OS主题：与全局ThemeManager.IsDarkMode联动</summary>
    FollowOS,
    /// <summary>独立色调：配置内部颜色，保持当前色调并切换基础色彩风格</summary>
    Local,
    /// <summary>自由色调：用户自定义颜色</summary>
    Free
}

/// <summary>
/// 颜色槽位类型枚举
/// </summary>
public enum ColorSlotType
{
    /// <summary>无槽位匹配，使用备用色</summary>
    None,
    /// <summary>背景色槽位（无匹配颜色）</summary>
    BackGroundNoneCorlor,
    /// <summary>网格背景槽位</summary>
    BackGroundGridCorlor,
    /// <summary>网格线槽位</summary>
    GridLineCorlor,
    /// <summary>坐标轴槽位</summary>
    XYColor,
    /// <summary>十字光标标记槽位</summary>
    CrossMarkCorlor,
    /// <summary>数值提示背景槽位</summary>
    NumTipsBkCorlor,
    /// <summary>蜡烛阴线槽位</summary>
    DelPriceColor,
    /// <summary>蜡烛阳线槽位</summary>
    IncPriceColor,
    /// <summary>均价线1槽位</summary>
    AveragePriceLine1Corlor,
    /// <summary>均价线2槽位</summary>
    AveragePriceLine2Corlor,
    /// <summary>收盘价线1槽位</summary>
    CloseLine1Color,
    /// <summary>收盘价线2槽位</summary>
    CloseLine2Color,
    /// <summary>分时线1槽位</summary>
    TimeLine1Corlor,
    /// <summary>分时线2槽位</summary>
    TimeLine2Corlor,
    /// <summary>浮动窗口槽位</summary>
    FloatWinColor,
    /// <summary>提示文本槽位</summary>
    TipColor,
    /// <summary>成交量阴线背景槽位</summary>
    VolumeDelFillColor,
    /// <summary>成交量阳线背景槽位</summary>
    VolumeIncFillColor,
    /// <summary>成交量阴线边框槽位</summary>
    VolumeDelStrokeColor,
    /// <summary>成交量阳线边框槽位</summary>
    VolumeIncStrokeColor,
    /// <summary>涨跌幅颜色槽位</summary>
    UpperColor,
    /// <summary>跌幅颜色槽位</summary>
    LowerColor,
    /// <summary>主力资金流向槽位</summary>
    MoneyFlowColor,
    /// <summary>数值强调槽位</summary>
    NumStrongCorlor,
    /// <summary>指标背景槽位</summary>
    ViceBackGroundColor,
    /// <summary>指标名称槽位</summary>
    VIceIndicatorNameColor,
    /// <summary>图表边框槽位</summary>
    ChartBorderColor,
    /// <summary>参考线槽位</summary>
    ReferenceLineColor,
    /// <summary>拖放反馈槽位</summary>
    DragAndDropColor,
    /// <summary>警告色槽位（半透明）</summary>
    WarningColor,
    /// <summary>选中高亮色槽位</summary>
    SelectedHighlightColor,
    /// <summary>提示角标背景槽位</summary>
    WarnTipsTriangleColor,
    /// <summary>预警填充半透明色槽位</summary>
    ForecastBKColor,
    /// <summary>预警线条颜色槽位</summary>
    ForecastColor,
    /// <summary>右键菜单背景槽位</summary>
    RightMenuBackGroundColor
}
