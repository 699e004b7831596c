/*
 * Supplies a starting security for a panel from up to three optional sources: the primary list for
 * a panel and group, a product-level fallback, and an async list of main contracts. Each lookup
 * accepts a delegate's result only when it is non-null and passes Security.IsGood; otherwise it
 * reports Security.BadSecurity. An unset delegate counts as "no result", except the context check,
 * which then treats every panel and group as current.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;

namespace GalvaRia.Workspace.DiyPage;

public sealed class DefaultSecuritySeedPolicy
{
    private readonly Func<Guid, string, Security?>? _getPrimaryListSecurity;
    private readonly Func<Security?>? _getProductFallbackSecurity;
    private readonly Func<CancellationToken, Task<IReadOnlyList<Security>?>>? _getMainContractSecurities;
    private readonly Func<Guid, string, bool>? _isCurrentContext;

    public DefaultSecuritySeedPolicy(
        Func<Guid, string, Security?>? getPrimaryListSecurity = null,
        Func<Security?>? getProductFallbackSecurity = null,
        Func<CancellationToken, Task<IReadOnlyList<Security>?>>? getMainContractSecurities = null,
        Func<Guid, string, bool>? isCurrentContext = null)
    {
        _getPrimaryListSecurity = getPrimaryListSecurity;
        _getProductFallbackSecurity = getProductFallbackSecurity;
        _getMainContractSecurities = getMainContractSecurities;
        _isCurrentContext = isCurrentContext;
    }

    public bool TryGetPrimaryListSecurity(Guid panelId, string groupId, out Security security)
    {
        // An unset delegate yields null here, so the method falls through to false with
        // BadSecurity.
        var result = _getPrimaryListSecurity?.Invoke(panelId, groupId);
        if (result is not null && Security.IsGood(result))
        {
            security = result;
            return true;
        }

        security = Security.BadSecurity;
        return false;
    }

    public bool TryGetProductFallbackSecurity(out Security security)
    {
        var result = _getProductFallbackSecurity?.Invoke();
        if (result is not null && Security.IsGood(result))
        {
            security = result;
            return true;
        }

        security = Security.BadSecurity;
        return false;
    }

    /// <summary>
    /// Returns BadSecurity without calling the delegate when none is set or cancellation is already
    /// requested, but once the delegate has run a cancellation throws OperationCanceledException
    /// instead of returning a bad result.
    /// </summary>
    public async Task<Security> GetMainContractFallbackAsync(CancellationToken cancellationToken)
    {
        if (_getMainContractSecurities is null)
        {
            return Security.BadSecurity;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return Security.BadSecurity;
        }

        var securities = await _getMainContractSecurities(cancellationToken).ConfigureAwait(false);

        cancellationToken.ThrowIfCancellationRequested();
        // InitialSecuritySourceHelper decides which entry counts as the first available one; if it
        // finds none, the caller gets BadSecurity.
        return InitialSecuritySourceHelper.TryGetFirstAvailableSecurity(securities, out var security)
            ? security
            : Security.BadSecurity;
    }

    public bool IsCurrentContext(Guid panelId, string groupId)
    {
        // 未绑定当前上下文判定时视为仍然有效，避免把现有调用方全部打断。
        return _isCurrentContext?.Invoke(panelId, groupId) ?? true;
    }
}
