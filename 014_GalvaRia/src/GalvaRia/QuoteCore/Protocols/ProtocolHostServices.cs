/*
 * Collects the host-supplied dependencies and copies them into the static holders that the
 * protocol layer reads: the logger, the auth-token source, the push-response handler and the TCP
 * connector. TryConfigure makes the copy under a lock and records that it happened. Configure is
 * the strict form that throws on a second call, while TryConfigure can replace earlier values when
 * replaceExisting is true.
 */
using System.Net.Sockets;
using App.Core;
using App.Interop;
using GalvaRia.QuoteCore.Protocols;

namespace GalvaRia.QuoteCore.Protocols;

/// <summary>
/// 协议库运行时服务注册入口。类库默认为安全空实现，宿主必须显式配置真实实现。
/// 仅需安装一次，协议核心与各账户复用，不随账户实例重复安装。
/// </summary>
public sealed class ProtocolHostServices
{
    /// <summary>
    /// Guards _isConfigured together with the copy into the static holders, so IsConfigured never
    /// reports a half-finished install.
    /// </summary>
    private static readonly object SyncRoot = new();
    private static bool _isConfigured;

    public IProtocolLogger? Logger { get; init; }

    public Func<byte[]?>? GetAuthTokenPack { get; init; }

    public Action<DataResponse>? CachePushResponse { get; init; }

    public Func<string, int, int, Task<TcpClient>>? TcpConnector { get; init; }

    /// <summary>
    /// 判断真实服务是否已经被宿主配置过。
    /// </summary>
    public static bool IsConfigured
    {
        get
        {
            lock (SyncRoot)
            {
                return _isConfigured;
            }
        }
    }

    /// <summary>
    /// 覆写安装 ProtocolHostServices。
    /// </summary>
    /// <param name="services">宿主服务集合</param>
    public static void Configure(ProtocolHostServices services)
    {
        if (!TryConfigure(services))
        {
            throw new InvalidOperationException("协议宿主服务已经完成配置, 禁止静默覆盖当前依赖, 请确保只初始化一次");
        }
    }

    /// <summary>
    /// 安装 ProtocolHostServices。
    /// </summary>
    /// <param name="services">宿主服务集合</param>
    /// <param name="replaceExisting">重复安装是否允许被替换</param>
    /// <returns>为真时表示本次请求配置成功, 为假时可能为重复请求</returns>
    public static bool TryConfigure(ProtocolHostServices services, bool replaceExisting = false)
    {
        ArgumentNullException.ThrowIfNull(services);

        lock (SyncRoot)
        {
            // A repeated call without replaceExisting leaves the earlier services in place and
            // returns false.
            if (_isConfigured && !replaceExisting)
            {
                return false;
            }

            // ProtocolLog's setter turns a null Logger into the do-nothing logger. The other three
            // delegates are stored as given, including null.
            ProtocolLog.Logger = services.Logger!;
            EmptyBytesSource.EmptyBytes = services.GetAuthTokenPack;
            ResponseHandlers.Handler = services.CachePushResponse;
            BinaryPackClient.TcpConnector = services.TcpConnector;
            _isConfigured = true;
            return true;
        }
    }
}
