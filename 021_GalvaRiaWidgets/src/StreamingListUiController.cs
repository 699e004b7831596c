/*
 * Forwards each call unchanged to either a coalescing activation queue or a cancellable UI-thread
 * operation slot.
 */
using System.Threading.Tasks;

namespace GalvaRia.Widgets;

internal sealed class StreamingListUiController
{
    private readonly DeferredUiActivationController _activationController = new();
    private readonly UiOperationController _operationController = new();

    public void QueueActivation(Action action)
    {
        _activationController.Queue(action);
    }

    public void CancelOperation()
    {
        _operationController.Cancel();
    }

    public void ScheduleOperation(Action action)
    {
        _operationController.Schedule(action);
    }

    /// <summary>
    /// This work is not held in the operation slot, so CancelOperation cannot abort it.
    /// </summary>
    public Task RunOperationAsync(Action action)
    {
        return _operationController.RunAsync(action);
    }
}
