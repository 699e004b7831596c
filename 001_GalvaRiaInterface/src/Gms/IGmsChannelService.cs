using GalvaRia.Model.Gms;

namespace GalvaRia.Interface.Gms;

/// <summary>
/// GMS 通道服务接口
/// </summary>
public interface IGmsChannelService
{
    /// <summary>当前通道状态快照</summary>
    GmsChannelState CurrentState { get; }

    /// <summary>通道状态变化事件</summary>
    event EventHandler<GmsChannelStateChangedEventArgs> StateChanged;

    /// <summary>
    /// 启动 GMS 通道。
    /// </summary>
    Task<bool> StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 停止 GMS 通道。
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 重启 GMS 通道。
    /// </summary>
    Task<bool> RestartAsync(CancellationToken cancellationToken = default);
}
