using GalvaRia.Model;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// 数据提供者的强类型特征接口
/// 同时供 Classic Chart 和多图场景中的 Chart 使用；本地分时图和本地五日图共享同一份原始分时数据契约
/// </summary>
public interface ITickChartDataProvider : IChartDataProvider
{
    TickFloatWindowData? HoveredTick { get; }

    /// <summary>
    /// Nullable, so a missing price is null rather than zero.
    /// </summary>
    double? LatestPrice { get; }
}
