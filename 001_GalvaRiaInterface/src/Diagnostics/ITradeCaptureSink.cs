namespace GalvaRia.Interface.Diagnostics;

/// <summary>
/// 交易协议采样点的统一调用入口。
/// </summary>
public interface ITradeCaptureSink
{
    /// <summary>记录请求开始，返回用于结束该请求的 token。</summary>
    long BeginRequest(string businessName, string requestJson, string? accountId, string? brokerName, string? serverAddress);

    /// <summary>按 token 记录请求的响应结果与耗时。</summary>
    void EndRequest(long token, bool isOk, string? errorMessage, string? responseJson, long elapsedMs);

    /// <summary>记录一条推送；不改写主请求窗口。</summary>
    void RecordPush(string businessName, string pushJson, string? accountId, string? brokerName, string? serverAddress);
}
