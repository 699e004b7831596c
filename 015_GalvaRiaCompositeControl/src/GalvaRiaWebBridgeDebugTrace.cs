/*
 * Defines the records that describe traced calls and events crossing the web bridge, the debug
 * options that control tracing, and the raw result of an internal invocation. The trace entry
 * stores the raw fields plus diagnostic flags, and its text properties turn them into display
 * strings each time they are read. The options record fills in a default slow threshold and a
 * session id when none is given.
 */
using System;

namespace GalvaRia.CompositeControl
{
    /// <summary>.NET 原生 JSAPI 调用/事件调试记录。</summary>
    public sealed record GalvaRiaWebBridgeTraceEntry(
        string Id,
        DateTimeOffset Timestamp,
        GalvaRiaWebBridgeTraceDirection Direction,
        GalvaRiaWebBridgeTraceStatus Status,
        string Scenario,
        string Method,
        string Parameters,
        string Result,
        string ErrorCode,
        string ErrorMessage,
        long ElapsedMilliseconds,
        string Url)
    {
        /// <summary>所属.NET 原生 JSAPI 诊断会话。</summary>
        public string DebugSessionId { get; init; } = string.Empty;

        /// <summary>成功/空结果是否达到慢调用提示阈值。</summary>
        public bool ExceededSlowThreshold { get; init; }

        /// <summary>本次结果是否允许进入生产桥接调用链。</summary>
        public bool ProductionSourceAllowed { get; init; }

        /// <summary>本次结果是否同时允许进入调试链路。</summary>
        public bool DebugSourceAllowed { get; init; }

        /// <summary>成功返回时的空结果分类。</summary>
        public GalvaRiaWebBridgeEmptyKind EmptyKind { get; init; }

        /// <summary>摘要是否已被截断。</summary>
        public bool PayloadTruncated { get; init; }

        /// <summary>
        /// Converts to local time and keeps only the time of day to the millisecond, such as
        /// 14:03:07.250, so entries from different days look alike.
        /// </summary>
        public string TimeText => Timestamp.ToLocalTime().ToString("HH:mm:ss.fff");

        /// <summary>
        /// Only WebToClient shows as page to client; every other direction value shows as client to
        /// page.
        /// </summary>
        public string DirectionText => Direction == GalvaRiaWebBridgeTraceDirection.WebToClient ? "网页 → 客户端" : "客户端 → 网页";

        /// <summary>
        /// Any status not listed falls back to its enum name instead of throwing.
        /// </summary>
        public string StatusText => Status switch
        {
            GalvaRiaWebBridgeTraceStatus.Pending => "执行中",
            GalvaRiaWebBridgeTraceStatus.Success => "成功",
            GalvaRiaWebBridgeTraceStatus.Empty => "返回空",
            GalvaRiaWebBridgeTraceStatus.Unsupported => "不支持",
            GalvaRiaWebBridgeTraceStatus.Denied => "无权限",
            GalvaRiaWebBridgeTraceStatus.Timeout => "超时",
            GalvaRiaWebBridgeTraceStatus.Error => "异常",
            GalvaRiaWebBridgeTraceStatus.ClientPush => "推送",
            GalvaRiaWebBridgeTraceStatus.TransportUnavailable => "通道不可用",
            GalvaRiaWebBridgeTraceStatus.Slow => "响应较慢",
            _ => Status.ToString()
        };

        /// <summary>
        /// Zero or negative durations, such as a pending entry at 0, give an empty string; 1234
        /// gives "1234 ms".
        /// </summary>
        public string ElapsedText => ElapsedMilliseconds > 0 ? $"{ElapsedMilliseconds} ms" : string.Empty;
    }

    /// <summary>原生 JSAPI 调试选项。</summary>
    public sealed record GalvaRiaWebBridgeDebugOptions(
        CalreVioWebBridgeTraceSink TraceSink,
        bool AutoOpenDevTools = false,
        string? SessionId = null,
        TimeSpan? SlowThreshold = null)
    {
        /// <summary>
        /// A null threshold compares as false here, so null, zero or negative values all use 10
        /// seconds, while 500 ms is kept as given.
        /// </summary>
        public TimeSpan EffectiveSlowThreshold => SlowThreshold > TimeSpan.Zero ? SlowThreshold.Value : TimeSpan.FromSeconds(10);
        /// <summary>
        /// Set once at construction, so a generated id stays the same on every read. A null or
        /// blank SessionId gets a 32-character GUID without dashes, and " abc " becomes "abc".
        /// </summary>
        public string EffectiveSessionId { get; } = string.IsNullOrWhiteSpace(SessionId) ? Guid.NewGuid().ToString("N") : SessionId.Trim();
    }

    /// <summary>内部执行结果。</summary>
    public sealed record GalvaRiaWebBridgeDebugInvocationResult(
        GalvaRiaWebBridgeTraceStatus Status,
        string? Result,
        string? ErrorCode,
        string? ErrorMessage,
        long ElapsedMilliseconds,
        GalvaRiaWebBridgeEmptyKind EmptyKind = GalvaRiaWebBridgeEmptyKind.None);
}
