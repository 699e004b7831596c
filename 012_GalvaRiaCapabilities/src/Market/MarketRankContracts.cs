using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

/// <summary>
/// 市场排行项。
/// </summary>
internal sealed record MarketRankItem(
    MarketSecuritySnapshot Info,
    double MetricValue,
    string Metric,
    CandleBarSnapshot Current,
    CandleBarSnapshot Previous,
    MarketRealtimeSnapshot? RealtimeSnapshot = null);

/// <summary>
/// 波动率扫描指标。
/// </summary>
internal sealed record ScanMetrics(
    double ChangePercent,
    double AmplitudePercent,
    double VolatilityPercent,
    double VolumeMultiplier,
    double LastClose,
    IReadOnlyList<double> Closes);
