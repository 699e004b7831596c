/*
 * Produces technical-analysis evidence asynchronously for one security, at a given time and
 * price-adjustment mode.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IEquityTechnicalAnalysisPort
{
    Task<EquityTechnicalEvidence> AnalyzeAsync(
        Security security,
        DateTimeOffset asOf,
        ResearchPriceAdjustment adjustment,
        CancellationToken cancellationToken = default);
}
