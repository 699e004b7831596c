using GalvaRia.Interface.Auth;

namespace GalvaRia.Product.Login;

/// <summary>
/// Source-owned isolation flow for the independently built Quote login pipeline.
/// It composes the shared authentication capability without changing its semantics.
/// </summary>
public sealed class AiQuoteLoginFlow
{
    private readonly IAuthenticationService _authentication;

    private int _active;
    public AiQuoteLoginFlow(IAuthenticationService authentication) => _authentication = authentication;

    /// <summary>
    /// ErrorCode keeps the last transport code even when Succeeded is false.
    /// </summary>
    public async Task<AiAuthenticationResult> AuthenticateAsync(string account,
        string credential,
        LoginType type,
        Func<string, CancellationToken, Task<bool>> verifyRisk,
        CancellationToken token)
    {
        string riskUrl = string.Empty;
        token.ThrowIfCancellationRequested();
        // The cancellation check and this flag claim sit outside the try, so a call that is
        // rejected or cancelled never clears the flag held by the running call. A second
        // concurrent call throws at once rather than waiting.
        if (Interlocked.CompareExchange(ref _active, 1, 0) != 0) throw new InvalidOperationException("认证请求尚未结束。");
        try
        {
            Tuple<int, string> result = await _authentication.AuthAsync(account, credential, type);
            token.ThrowIfCancellationRequested();
            if (_authentication.HasPendingRiskVerification)
            {
                // A pending risk step with no URL fails with -10510, and verifyRisk is never
                // called.
                if (!_authentication.TryGetRiskVerificationUrl(out riskUrl)) return new AiAuthenticationResult(false, -10510);
                // A false answer from verifyRisk surfaces as cancellation, not as a failed result.
                if (!await verifyRisk(riskUrl, token)) throw new OperationCanceledException(token);
                token.ThrowIfCancellationRequested();
                result = await _authentication.CompleteRiskVerificationAsync();
                token.ThrowIfCancellationRequested();
            }
            // Risk completion can repeat the transport result, but the session is valid
            // only when it persisted an authorized user identity.
            return new AiAuthenticationResult(result.Item1 == 0 &&
                !_authentication.HasPendingRiskVerification && !string.IsNullOrWhiteSpace(_authentication.UserId), result.Item1);
        }
        finally { Volatile.Write(ref _active, 0); }
    }
}

/// <summary>Isolated login result; never carries a credential or broker object.</summary>
public sealed record AiAuthenticationResult(bool Succeeded, int ErrorCode);
