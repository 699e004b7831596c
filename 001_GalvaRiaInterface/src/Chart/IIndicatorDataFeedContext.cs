using GalvaRia.Model;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// 指标数据计算环境上下文
/// <para>
/// 为编写后台数据计算指标（如 C# 脚本、Pine Script 或外部数据库/外挂库指标）提供数据接口与UI调度工具。
/// 这样后台指标不依赖图表内核具体实现，仅关注自身计算逻辑。
/// </para>
/// </summary>
public interface IIndicatorDataFeedContext
{
    /// <summary>
    /// 当前标的股票代码
    /// </summary>
    Security Security { get; }

    /// <summary>
    /// 当前周期
    /// </summary>
    Period Period { get; }

    /// <summary>
    /// 分时/走势图原始数据集合
    /// <para>可在后台线程随时安全读取</para>
    /// </summary>
    IReadOnlyList<ITimeSeriesItem> TimeSeriesItems { get; }

    /// <summary>
    /// 当前已加载的 K 线图成交明细集合
    /// <para>可在后台线程随时安全读取</para>
    /// </summary>
    IReadOnlyList<CandleItem> Candles { get; }

    /// <summary>
    /// 分时与日走势图统一解析后的走势条目（第一个元素为昨收基准占位）
    /// <para>可在后台线程随时安全读取</para>
    /// </summary>
    IReadOnlyList<TrendItem> TrendItems { get; }

    /// <summary>
    /// 强制调用图表框架的前台 UI 主线程调度。
    /// <para>
    /// 核心作用：保证独占资源完成后对插件起始渲染资源或 Plugin 属性的修改都在主线程执行。
    /// </para>
    /// </summary>
    /// <param name="action">On UI主线程的用于交接计算结果及通知属性变化的方法Lanmbda</param>
    /// <param name="cancellationToken">用于提前在主线程退出任务的取消标志</param>
    /// <returns>一个结束的异步任务，完成交接即结束并允许后续后台追踪</returns>
    Task InvokeOnUIThreadAsync(Action action, CancellationToken cancellationToken = default);

    /// <summary>
    /// 要求绘制引擎在空闲周期进行重绘
    /// <para>此方法本身是原子级安全的，允许在同下形态下监控修改脏标记位，会自动触发后续 Render 循环渲染。</para>
    /// </summary>
    void RequestRedraw();

    /// <summary>
    /// 是否已请求图表重绘
    /// </summary>
    bool IsRedrawRequested { get; }
}
