using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Trade;

namespace GalvaRia.Interface.AccountAnalysis;

/// <summary>
/// Page-neutral entry point for the available Ti transaction-analysis site.
/// UI/Web/report adapters invoke this service instead of choosing a widget.
/// </summary>
public interface IAccountAnalysisService
{
    /// <summary>
    /// Returns true only when the site/features/permission state are available.
    /// Any account or network prerequisite is discovered and handled by the site.
    /// </summary>
    Task<bool> IsSupportedAsync(ITradeCaller caller);

    /// <summary>
    /// Checks the current site session first, then local idempotency and public
    /// query evidence. The remote state transition is owned by the Shell site.
    /// </summary>
    Task<bool> IsAgreementSignedAsync(ITradeCaller caller);

    /// <summary>
    /// Enters the supplied account's site session and submits the application
    /// through the same default browser used by reports.
    /// </summary>
    Task<AccountAnalysisOperationResult> SignAgreementAsync(ITradeCaller caller);

    /// <summary>
    /// Preflights the operator, account, analysis state, and cross-account
    /// scope, then blocks until Ti exposes the exact page report version.
    /// This activates fresh Ti/QMT collection; it never reads stored history as
    /// a substitute for current transactions.
    /// </summary>
    Task<AccountAnalysisSyncResult> SynchronizeAsync(
        ITradeCaller caller,
        IProgress<AccountAnalysisSyncProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns only an existing site endpoint and seeded browser cookies.
    /// Scope creation/synchronization remains a separate explicit mutation.
    /// </summary>
    Task<AccountAnalysisWebContext?> CreateWebContextAsync(ITradeCaller caller);
}
