/*
 * Reports quote connection state through two read-only flags for quote and stock quote
 * connections. Raises events for going online, going offline, reconnect tips, resume recovery and
 * auxiliary request routes. TryNotifyForegroundResumeRecovered takes the inactive duration and
 * answers with a bool.
 */
namespace GalvaRia.Interface.Quote;

public interface IQuoteReconnectNotificationService
{
    event Action<Boolean>? ReconnectTipRequested;
    event Action? Onlined;
    /// <summary>
    /// 辅助请求线路可用时触发。<paramref name="requestPoint"/> 是实际选中的请求点（IP:Port 或域名）。
    ///
    /// 订阅方：
    /// - F10SessionState 用来通知辅助请求线路变化，并在辅助线路可用时补拉当前代码缺失的一次性 F10 数据。
    ///
    /// 只表示辅助请求线路，不表示实时推送连接或主连接状态。
    /// </summary>
    event Action<string>? AuxiliaryRequestRouteAvailable;
    event Action? ResumeRecovered;
    event Action? Offlined;
    bool TryNotifyForegroundResumeRecovered(TimeSpan inactiveDuration);
    Boolean IsQuoteConnected { get; }
    Boolean IsStockQuoteConnected { get; }
}
