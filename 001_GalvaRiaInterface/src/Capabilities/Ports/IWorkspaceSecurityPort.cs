/*
 * Defines the contract for turning a keyword, code or market request into a Security. The result
 * is a success/failure object.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// 工作空间证券端口：由 ViewModel 实现，复用内部函数解析被选证券；
/// 不负责发布消息总线、也不接触 View 细节，保持规定职责。
/// </summary>
public interface IWorkspaceSecurityPort
{
    SecurityResolveResult ResolveSecurity(SecurityResolveRequest request);
}

/// <summary>
/// AllowCurrentSecurityFallback defaults to true, so callers must pass false to opt out.
/// </summary>
public sealed record SecurityResolveRequest(
    string? Keyword,
    string? Code,
    string? Market,
    bool AllowCurrentSecurityFallback = true);

/// <summary>
/// The constructor is private, so results can only be made through Ok or Fail.
/// </summary>
public sealed class SecurityResolveResult
{
    private SecurityResolveResult(bool success, Security security, string? errorCode, string? message)
    {
        Success = success;
        Security = security;
        ErrorCode = errorCode;
        Message = message;
    }

    public bool Success { get; }
    public Security Security { get; }
    public string? ErrorCode { get; }
    public string? Message { get; }

    public static SecurityResolveResult Ok(Security security)
    {
        return new SecurityResolveResult(true, security, null, null);
    }

    public static SecurityResolveResult Fail(string errorCode, string? message = null)
    {
        // On failure Security is Security.BadSecurity rather than null. Callers must check
        // Success, not test for null.
        return new SecurityResolveResult(false, Security.BadSecurity, errorCode, message);
    }
}
