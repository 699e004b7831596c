namespace GalvaRia.Interface.Quote;

/// <summary>
/// 行情重连提示桥接接口。
/// </summary>
public interface IQuoteReconnectNotificationService
{
    /// <summary>
    /// The bool argument tells the shell whether to show or hide the reconnect tip.
    /// </summary>
    event Action<bool>? ReconnectTipRequested;

    /// <summary>
    /// 连线事件。
    /// </summary>
    event Action? Onlined;

    /// <summary>
    /// 恢复事件。
    /// 当应用在非活跃/后台停留超过阈值被再次聚焦时触发。
    /// </summary>
    event Action? ResumeRecovered;

    /// <summary>
    /// 离线事件。
    /// </summary>
    event Action? Offlined;

    /// <summary>
    /// 行情是否已连线。
    /// </summary>
    bool IsQuoteConnected { get; }

    /// <summary>
    /// Returns whether a resume notification was raised for the given inactive duration.
    /// </summary>
    bool TryNotifyForegroundResumeRecovered(TimeSpan inactiveDuration);
}
