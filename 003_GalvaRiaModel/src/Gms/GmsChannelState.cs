/*
 * Push channel states, numbered 0 to 7 in declaration order, so Stopped is the default and
 * reordering changes every number.
 */
namespace GalvaRia.Model.Gms;

/// <summary>
/// GMS 推送渠道状态。
/// </summary>
public enum GmsChannelState
{
    Stopped,
    Initializing,
    Connecting,
    Connected,
    Disconnected,
    Reconnecting,
    AuthFailed,
    Faulted
}
