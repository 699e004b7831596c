using System.Text.Json;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>Market 远程数据集查询请求。</summary>
/// <param name="Route">同源 API route。</param>
/// <param name="Parameters">查询参数。</param>
public sealed record MarketDatasetQuery(
    string Route,
    IReadOnlyDictionary<string, object?> Parameters);

/// <summary>Market 远程数据集查询结果。</summary>
/// <param name="Success">是否返回可用数据。</param>
/// <param name="ErrorCode">稳定错误码。</param>
/// <param name="Message">本地化错误消息。</param>
/// <param name="Data">目标数据值。</param>
/// <param name="HttpStatus">HTTP 状态或 <see langword="null"/>。</param>
/// <param name="BusinessCode">业务错误码或 <see langword="null"/>。</param>
/// <param name="RequestId">请求标识或 <see langword="null"/>。</param>
/// <param name="RetryAfterMs">建议等待毫秒或 <see langword="null"/>。</param>
/// <param name="ObservedAtMs">观察毫秒。</param>
public sealed record MarketDatasetResult(
    bool Success,
    string? ErrorCode,
    string? Message,
    JsonElement? Data,
    int? HttpStatus,
    int? BusinessCode,
    string? RequestId,
    double? RetryAfterMs,
    long ObservedAtMs)
{
    /// <summary>构造失败结果。</summary>
    public static MarketDatasetResult Fail(
        string errorCode,
        string message,
        long observedAtMs,
        int? httpStatus = null,
        int? businessCode = null,
        string? requestId = null,
        double? retryAfterMs = null)
    {
        // A result built here always has Success false and Data null, so callers must check
        // Success before reading Data. Failures from Fail always carry an error code and message;
        // the HTTP status, business code, request id and retry delay stay null unless the caller
        // supplies them.
        return new MarketDatasetResult(
            false,
            errorCode,
            message,
            null,
            httpStatus,
            businessCode,
            requestId,
            retryAfterMs,
            observedAtMs);
    }
}
