/*
 * Tracks windows in a lock-guarded list of weak references, so registering a window does not keep
 * it alive. Register skips a window that is already present by reference identity. Register and
 * GetVisibleWindows both first drop entries whose window has been collected. GetVisibleWindows
 * returns a new array of the windows that are still alive and visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;

namespace GalvaRia.UI;

public static class GalvaRiaFloatingWindowRegistry
{
    private static readonly object SyncRoot = new();
    private static readonly List<WeakReference<Window>> ExternalFloatingWindows = [];

    public static void Register(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        lock (SyncRoot)
        {
            PruneDeadEntriesLocked();

            if (ExternalFloatingWindows.Any(item => item.TryGetTarget(out var existing) && ReferenceEquals(existing, window)))
            {
                return;
            }

            ExternalFloatingWindows.Add(new WeakReference<Window>(window));
        }
    }

    public static void Unregister(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        lock (SyncRoot)
        {
            // This pass also drops entries whose window has been collected.
            ExternalFloatingWindows.RemoveAll(item => !item.TryGetTarget(out var existing) || ReferenceEquals(existing, window));
        }
    }

    public static IReadOnlyList<Window> GetVisibleWindows()
    {
        lock (SyncRoot)
        {
            PruneDeadEntriesLocked();

            return ExternalFloatingWindows
                .Select(item => item.TryGetTarget(out var window) ? window : null)
                .Cast<Window>()
                .Where(window => window?.IsVisible == true)
                .ToArray();
        }
    }

    private static void PruneDeadEntriesLocked()
    {
        ExternalFloatingWindows.RemoveAll(item => !item.TryGetTarget(out _));
    }
}
