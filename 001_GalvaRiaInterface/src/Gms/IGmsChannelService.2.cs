using System;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model.Gms;

namespace GalvaRia.Interface.Gms;

/// <summary>
/// Owns the lifecycle of the GMS quote channel.
/// </summary>
public interface IGmsChannelService
{
    /// <summary>
    /// Current gateway state.
    /// </summary>
    GmsChannelState CurrentState { get; }

    /// <summary>
    /// Raised when the channel state changes.
    /// </summary>
    event EventHandler<GmsChannelStateChangedEventArgs>? StateChanged;

    /// <summary>
    /// Starts the channel.
    /// </summary>
    Task<bool> StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops the channel.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops the channel and starts it again.
    /// </summary>
    Task<bool> RestartAsync(CancellationToken cancellationToken = default);
}
