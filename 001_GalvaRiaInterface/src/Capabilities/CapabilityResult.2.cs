/*
 * Immutable outcome of a capability call, created only through the Ok and Fail factories because
 * the constructor is private.
 */
namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// 能力执行结果。
/// </summary>
public sealed class CapabilityResult
{
    private CapabilityResult(bool success, string? message, string? errorCode, object? data)
    {
        Success = success;
        Message = message;
        ErrorCode = errorCode;
        Data = data;
    }

    public bool Success { get; }

    public string? Message { get; }

    public string? ErrorCode { get; }

    public object? Data { get; }

    public static CapabilityResult Ok(string? message = null, object? data = null) => new CapabilityResult(true, message, null, data);

    /// <summary>
    /// A failure requires an error code, while message and data stay optional, so a failed result
    /// can still return partial data.
    /// </summary>
    public static CapabilityResult Fail(string errorCode, string? message = null, object? data = null) => new CapabilityResult(false, message, errorCode, data);
}
