/*
 * Adapts the host update coordinator into badge states for the shell rail. Start launches one
 * background loop that asks the coordinator to check and prompt. The badge reads the coordinator's
 * current state through Snapshot. Dispose cancels the loop through a shared token source.
 */
using GalvaRia.Interface.Update;
using GalvaRia.Logging;

namespace GalvaRia.Product.Shell;

/// <summary>
/// 把宿主更新协调器适配到 Shell 侧边栏更新小图标。
/// </summary>
public sealed class AiUpdateController : IDisposable
{
    private readonly IUpdateFlowCoordinator _coordinator;
    /// <summary>
    /// Owned here; its token stops the loop, and it is disposed only once polling has finished.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private Task? _pollTask;
    private bool _disposed;

    public AiUpdateController(IUpdateFlowCoordinator coordinator)
    {
        _coordinator = coordinator;
    }

    public AiUpdateSnapshot Snapshot => new(MapState(_coordinator.Snapshot.State), _coordinator.Snapshot.Version);

    public void Start()
    {
        // Repeat calls, calls after Dispose, or an unsupported coordinator leave polling off.
        if (_disposed || _pollTask is not null || !_coordinator.IsSupported)
        {
            return;
        }

        _pollTask = PollAsync(_lifetime.Token);
    }

    private async Task PollAsync(CancellationToken token)
    {
        try
        {
            // The first check runs about 2.8 s after Start, then every 10 minutes.
            await Task.Delay(TimeSpan.FromSeconds(2.8), token);
            while (!token.IsCancellationRequested)
            {
                // No token is passed, so cancellation only takes effect during the delays.
                await _coordinator.CheckAndPromptAsync(UpdateTriggerType.Auto);
                await Task.Delay(TimeSpan.FromMinutes(10), token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // dispose path
        }
        catch (Exception ex)
        {
            // Any other exception ends polling for the rest of the controller's life.
            LogHelper.Quote.LogError($"[AiUpdate] polling failed: {ex}");
        }
    }

    private static AiUpdateBadgeState MapState(UpdateFlowState state)
    {
        // States without a badge mapping hide the icon.
        return state switch
        {
            UpdateFlowState.Available => AiUpdateBadgeState.Available,
            UpdateFlowState.Downloading => AiUpdateBadgeState.Downloading,
            UpdateFlowState.Ready => AiUpdateBadgeState.Ready,
            UpdateFlowState.Installing => AiUpdateBadgeState.Installing,
            UpdateFlowState.Failed => AiUpdateBadgeState.Failed,
            _ => AiUpdateBadgeState.Hidden
        };
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _lifetime.Cancel();
        if (_pollTask is not null)
        {
            // Disposing the source only after the loop finishes keeps a pending delay from
            // touching a disposed source.
            _ = _pollTask.ContinueWith(static (_, state) =>
            {
                ((CancellationTokenSource)state!).Dispose();
            }, _lifetime, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        else
        {
            _lifetime.Dispose();
        }
    }
}
