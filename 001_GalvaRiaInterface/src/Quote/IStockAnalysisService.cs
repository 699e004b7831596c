/*
 * Provides asynchronous lookups for one security: holding funds, a financial snapshot, financial
 * insights, financial history periods and a limit-up snapshot. Each call takes the Security and an
 * optional cancellation token. List results come back as read-only lists.
 */
using GalvaRia.Model;
using GalvaRia.Model.StockAnalysis;

namespace GalvaRia.Interface.Quote;

public interface IStockAnalysisService
{
    Task<IReadOnlyList<StockHoldingFund>> GetHoldingFundsAsync(
        Security security,
        CancellationToken cancellationToken = default);

    Task<StockFinancialSnapshot> GetFinancialSnapshotAsync(
        Security security,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StockFinancialInsight>> GetFinancialInsightsAsync(
        Security security,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StockFinancialPeriod>> GetFinancialHistoryAsync(
        Security security,
        CancellationToken cancellationToken = default);

    Task<StockLimitUpSnapshot> GetLimitUpAsync(
        Security security,
        CancellationToken cancellationToken = default);
}
