namespace GalvaRia.CompositeControl;

#pragma warning disable IDE0130

/// <summary>
/// 期货盘口品种链在合约小趋势行上继续抛出小趋势指标点击请求。
/// </summary>
/// <param name="Security">触发点击的期货合约。</param>
/// <param name="ClientX">宿主转换后的屏幕横坐标。</param>
/// <param name="ClientY">宿主转换后的屏幕纵坐标。</param>
public sealed record GalvaRiaFuturesProductChainsSmallTrendPayload(
    GalvaRia.Model.Security Security,
    double? ClientX = null,
    double? ClientY = null);

#pragma warning restore IDE0130
