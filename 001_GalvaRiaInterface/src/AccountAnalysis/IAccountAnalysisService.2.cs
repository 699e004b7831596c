/*
 * Account analysis, with every call keyed on a trade caller. It checks support and agreement
 * status, signs the agreement, synchronizes data with optional progress reports and cancellation,
 * and builds a web context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Trade;

namespace GalvaRia.Interface.AccountAnalysis;

public interface IAccountAnalysisService
{
    Task<bool> IsSupportedAsync(ITradeCaller caller);

    Task<bool> IsAgreementSignedAsync(ITradeCaller caller);

    Task<AccountAnalysisOperationResult> SignAgreementAsync(ITradeCaller caller);

    Task<AccountAnalysisSyncResult> SynchronizeAsync(ITradeCaller caller,
        IProgress<AccountAnalysisSyncProgress> progress = null,
        CancellationToken cancellationToken = default);

    Task<AccountAnalysisWebContext> CreateWebContextAsync(ITradeCaller caller);
}
