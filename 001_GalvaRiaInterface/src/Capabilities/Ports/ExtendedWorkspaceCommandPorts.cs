/*
 * Immutable request and result types for workspace command ports: security resolution, layout
 * inspection and mutation, security selection and reference navigation. SecurityResolveResult can
 * only be built through Ok or Fail. So a success always holds a non-null scope id, and a failure
 * holds Security.BadSecurity with no ids.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public sealed record SectorMembershipSnapshot(string Taxonomy, string Name);

public sealed record SecurityResolveRequest(
    string Keyword,
    string Code,
    string Market,
    bool AllowCurrentSecurityFallback = true)
{
    public bool RequireUnambiguousMatch { get; init; }
}

public sealed class SecurityResolveResult
{
    private SecurityResolveResult(
        bool success,
        Security security,
        string canonicalSecurityId,
        string scopeId,
        string errorCode,
        string message)
    {
        Success = success;
        Security = security;
        CanonicalSecurityId = canonicalSecurityId;
        ScopeId = scopeId;
        ErrorCode = errorCode;
        Message = message;
    }

    public bool Success { get; }
    public Security Security { get; }
    public string CanonicalSecurityId { get; }
    public string ScopeId { get; }
    public string ErrorCode { get; }
    public string Message { get; }

    public static SecurityResolveResult Ok(Security security, string canonicalSecurityId)
    {
        // The scope id is derived from the id as passed, before the trimming and upper-casing
        // applied to the stored CanonicalSecurityId. A null scope means the id lacks its required
        // parts, so Ok throws rather than returning an unscoped success.
        var scopeId = CapabilityScopeIds.Instrument(canonicalSecurityId);
        if (scopeId is null)
            throw new System.ArgumentException("canonicalSecurityId 必须包含地域、场所、产品类型与符号。", nameof(canonicalSecurityId));
        return new SecurityResolveResult(true, security, canonicalSecurityId.Trim().ToUpperInvariant(), scopeId, null, null);
    }

    /// <summary>
    /// Failures carry the Security.BadSecurity sentinel instead of null. Message may be left null.
    /// </summary>
    public static SecurityResolveResult Fail(string errorCode, string message = null) =>
        new(false, Security.BadSecurity, null, null, errorCode, message);
}

public sealed record WorkspaceLayoutInspectResult(
    string LayoutJson,
    string DisplayedWidgetsJson,
    string ScreenshotJson);

public sealed record WorkspaceLayoutMutationResult(
    bool Success,
    string Message,
    string ResultJson);

public sealed record WorkspaceSecuritySelectionResult(
    bool Success,
    string Message,
    string Code = null,
    string Market = null,
    string AssetClass = null,
    string PageKey = null);

public sealed record WorkspaceReferenceNavigationResult(
    bool Success,
    string Message,
    Security LandedSecurity = null,
    bool Visible = false)
{
    public System.Guid? SourceTicket { get; init; }
}
