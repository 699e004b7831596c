/*
 * Debounces an action on the Avalonia UI dispatcher: every Schedule restarts the delay, so quick
 * repeated calls lead to one run. On a tick, Execute stops the timer and runs the action only if
 * the optional canExecute check passes. Cancel drops a pending run, and Dispose stops the timer
 * and detaches its handler.
 */
using System;
using Avalonia.Threading;

namespace GalvaRia.UI;

public sealed class DeferredUiAction : IDisposable
{
    private readonly Action _action;
    private readonly Func<bool>? _canExecute;
    private readonly DispatcherTimer _timer;
    private bool _disposed;

    public DeferredUiAction(TimeSpan delay, Action action, Func<bool>? canExecute = null)
    {
        _action = action ?? throw new ArgumentNullException(nameof(action));
        _canExecute = canExecute;
        _timer = new DispatcherTimer
        {
            Interval = delay
        };
        _timer.Tick += OnTimerTick;
    }

    public bool IsPending => !_disposed && _timer.IsEnabled;

    public void Schedule()
    {
        if (_disposed)
            return;

        _timer.Stop();
        _timer.Start();
    }

    public void Cancel()
    {
        _timer.Stop();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        Execute();
    }

    internal void Execute()
    {
        // Because a stopped timer means nothing is pending, a direct Execute call does nothing
        // unless a run was scheduled.
        if (_disposed || !_timer.IsEnabled)
            return;

        _timer.Stop();

        if (_canExecute == null || _canExecute())
            _action();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTimerTick;
    }
}
