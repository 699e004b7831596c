namespace GalvaRia.CompositeControl;

/// <summary>
/// 期货产品链迷你趋势图交互载荷，包含品种参考数据和客户端坐标。
/// </summary>
/// <param name="Security">品种参考数据。</param>
/// <param name="ClientX">客户端 X 坐标，可为空。</param>
/// <param name="ClientY">客户端 Y 坐标，可为空。</param>
public sealed record GalvaRiaFuturesProductChainsSmallTrendPayload(
    GalvaRia.Model.Security Security,
    double? ClientX = null,
    double? ClientY = null);
