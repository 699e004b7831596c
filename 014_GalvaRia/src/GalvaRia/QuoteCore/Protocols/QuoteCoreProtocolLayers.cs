/*
 * Declares the contracts the protocol layer takes from callers: a request that carries parameters
 * and serializes itself to a BinaryPack, an injectable logger with four levels, and an endpoint
 * picker for session targets.
 */
using System.Collections.Generic;
using System.Net;

namespace GalvaRia.QuoteCore.Protocols;

/// <summary>
/// 协议层请求的最小抽象。
/// </summary>
public interface IRequest
{
    int InstanceID { get; set; }
    IDictionary<string, string> Parameters { get; }
    RequestStatus Status { get; }
    BinaryPack ToBinaryPack();
}

/// <summary>
/// 协议日志接口
/// 上层可以通过这个接口注入自己的日志实现。
/// </summary>
public interface IProtocolLogger
{
    void LogDebug(string msg);

    void LogInfo(string msg);

    void LogWarn(string msg);

    void LogError(string msg);
}

/// <summary>
/// 协议会话目标节点接口
/// 上层可以通过这个接口注入自己的节点选择实现。
/// </summary>
public interface IProtocolSessionTarget
{
    string[] ServiceTags { get; }

    int EndpointCount { get; }

    /// <summary>
    /// The return is nullable, so a caller must handle null before using it to connect.
    /// </summary>
    IPEndPoint? PickNextEndpoint();
}
