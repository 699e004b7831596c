/*
 * Builds technical-analysis evidence for a security at a point in time. It fetches a research
 * candle snapshot with the requested price adjustment through the market data port, then hands
 * that snapshot to EquityTechnicalFacts.Build.
 */
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>Application 技术面端口实现：复用同一事实来源编排，不泄漏 DTO 或持久化链路。</summary>
public sealed class EquityTechnicalAnalysisPort : IEquityTechnicalAnalysisPort
{
    private readonly IMarketDataQueryPort _marketDataQueryPort;
    private readonly EquityTechnicalFacts _equityTechnicalFacts;

    public EquityTechnicalAnalysisPort(IMarketDataQueryPort marketDataQueryPort, EquityTechnicalFacts equityTechnicalFacts)
    {
        _marketDataQueryPort = marketDataQueryPort;
        _equityTechnicalFacts = equityTechnicalFacts;
    }

    public async Task<EquityTechnicalEvidence> AnalyzeAsync(Security security, DateTimeOffset asOf,
        ResearchPriceAdjustment adjustment, CancellationToken cancellationToken = default)
    {
        var snapshot = await _marketDataQueryPort.GetResearchCandleSnapshotAsync(security, asOf, adjustment, cancellationToken).ConfigureAwait(false);
        // Checked after the await, so Build is skipped for a cancelled request even when the port
        // returned normally.
        cancellationToken.ThrowIfCancellationRequested();
        return _equityTechnicalFacts.Build(snapshot);
    }
}
