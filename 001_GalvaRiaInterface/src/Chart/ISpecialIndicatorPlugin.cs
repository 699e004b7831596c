using System.Collections.Generic;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// 特约绘图指标扩展类库的核心契约接口（指标应当具备主副图级属性标志）。
/// 这预留给 SELL、MAI 以及进入单子行情高度交互跟随时刻所需的插件开发基础。
/// </summary>
public interface ISpecialIndicatorPlugin : IChartPlugin
{
    /// <summary>
    /// 指标型号的唯一注册码 (如 SELL，MAI)
    /// </summary>
    string IndicatorId { get; }

    /// <summary>
    /// 业务显示名 (显示在界面顶部)
    /// </summary>
    string IndicatorName { get; }

    /// <summary>
    /// 是不是被纳入主图分配（否则是指定交易时候分配入的副图指标）
    /// </summary>
    bool IsMainIndicator { get; }

    /// <summary>
    /// 若属于副图（IsMainIndicator == false），分配向的目标副图级别索引号（固定为 1, 2, 3 等）。
    /// </summary>
    int AssignedSubChartIndex { get; set; }

    /// <summary>
    /// 定位所在可视 Y 视轴数值区间（用于增加给主图 Y 坐标的检出保护和极点响应）。
    /// </summary>
    void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max);

    /// <summary>
    /// 宿主框架广播了底层数据被刷新或服务器存放 K 时主动强制更新该组件的计算规则树
    /// </summary>
    void OnDataChanged();

    /// <summary>
    /// 当前包裹容器或主要角前方行情的四方向标题结构列表返回
    /// 返回多条分布项目 ( 如 MA20: 1.45 等等 )。
    /// <para>在 MultiChartViewModel 中根据标题布局数据在顶部/左侧/右侧统一布局与渲染</para>
    /// </summary>
    IReadOnlyList<SpecialIndicatorTitleLine> GetTitleLines();

    /// <summary>
    /// 当数据空集合或根据参数未出色满足计算前提时返回给界面展示的常驻字符串文字
    /// </summary>
    string GetEmptyTitleText();
}
