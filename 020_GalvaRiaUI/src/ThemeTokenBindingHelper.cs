/*
 * Reapplies per-control theme callbacks when the theme or single tokens change. Register stores
 * each callback in per-element state that the table holds weakly by element. It tracks the
 * element, under a lock, in a list of weak references, then runs the callback at once. Theme and
 * token events funnel into PostApplyAll, which moves the work onto the UI thread. Detach and
 * attach events switch tracking off and on, and a version counter marks older list entries stale
 * so pruning can drop them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Threading;

namespace GalvaRia.UI;

/// <summary>
/// Keeps hard-coded control resources aligned with the active theme palette.
/// </summary>
internal static partial class ThemeTokenBindingHelper
{
    // Weak refs keyed by element so the binding state is collected alongside the Control (no ID collisions).
    private static readonly ConditionalWeakTable<Visual, BindingState> States = new();

    // Weak reference to every element that has a binding.
    private static readonly List<TrackedEntry> Tracked = [];
    private static readonly object TrackedLock = new();

    /// <summary>
    /// Counts additions to Tracked since the last prune; every prune resets it to zero.
    /// </summary>
    private static int _addsSinceCompaction;
    /// <summary>
    /// After 256 additions a prune runs, so stale entries cannot pile up without bound.
    /// </summary>
    private const int CompactionCheckInterval = 256;

    /// <summary>
    /// Subscribes once, on first use of the type, so later theme and token changes reach every
    /// tracked element.
    /// </summary>
    static ThemeTokenBindingHelper()
    {
        ThemeManager.Current.ThemeChanged += OnThemeChanged;
        ThemeManager.Current.TokenChangedDetailed += OnTokenChanged;
    }

    public static void Register(
        Visual element,
        Action applyAction,
        IEnumerable<string>? resourceKeys = null)
    {
        if (element is null) throw new ArgumentNullException(nameof(element));
        if (applyAction is null) throw new ArgumentNullException(nameof(applyAction));

        // All Register calls for the same element share one BindingState. Only the first call sees
        // an empty action list, which gates the subscriptions below so each element's handlers are
        // hooked once.
        var state = States.GetValue(element, static _ => new BindingState());
        bool isFirstRegistration = state.ApplyActions.Count == 0;

        // Extract keys eagerly so the caller may reuse its IEnumerable without risk.
        var extractedKeys = resourceKeys is null ? null :
            resourceKeys.Where(key => !string.IsNullOrWhiteSpace(key))
                        .Select(key => key.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();

        // If filtering leaves no keys, null is stored rather than an empty array.
        state.ApplyActions.Add(new BindingAction(applyAction, extractedKeys is { Length: > 0 } ? extractedKeys : null));

        if (isFirstRegistration)
        {
            element.AttachedToVisualTree += OnTrackedElementAttached;
            element.DetachedFromVisualTree += OnTrackedElementDetached;

            // The increment comes before the add so the new entry carries the current version; a
            // first registration moves the version from 0 to 1 and adds an entry with version 1.
            state.TrackingVersion++;
            lock (TrackedLock)
            {
                TrackLocked(element, state.TrackingVersion);
            }
            state.IsTracked = true;
        }

        // Runs on every call, not only the first, so the element shows the current theme without
        // waiting for a change event.
        applyAction();
    }

    private static void OnThemeChanged(object? sender, EventArgs e)
    {
        PostApplyAll(null);
    }

    private static void OnTokenChanged(object? sender, ThemeTokenChangedEventArgs e)
    {
        var changedKeys = e.ResourceKeys;
        // A full refresh, a missing key list or an empty one collapses to null, the same value a
        // whole-theme change passes. Otherwise the keys go into a case-insensitive set, matching
        // the case-insensitive de-duplication in Register.
        PostApplyAll(e.IsFullRefresh || changedKeys is null || changedKeys.Count == 0
            ? null
            : new HashSet<string>(changedKeys, StringComparer.OrdinalIgnoreCase));
    }

    private static void PostApplyAll(IReadOnlyCollection<string>? changedKeys)
    {
        // On the UI thread the work runs before the event handler returns; from any other thread
        // it is queued and runs later.
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyAllTracked(changedKeys);
            return;
        }

        // ThemeManager events are raised on whatever thread called ThemeManager; we need the UI thread.
        Dispatcher.UIThread.Post(() => ApplyAllTracked(changedKeys));
    }

    /// <summary>
    /// Walks backwards so RemoveAt never shifts entries not yet visited. Live targets are gathered
    /// only when asked, in reverse order of tracking.
    /// </summary>
    private static List<Visual>? PruneStaleLocked(bool collectAlive)
    {
        List<Visual>? alive = collectAlive ? [] : null;
        for (int i = Tracked.Count - 1; i >= 0; i--)
        {
            var entry = Tracked[i];
            if (!entry.Element.TryGetTarget(out var target))
            {
                Tracked.RemoveAt(i);
                continue;
            }

            // Example: registering sets version 1 and adds entry v1, detaching bumps it to 2, and
            // reattaching bumps it to 3 and adds entry v3. Here v1 is removed and v3 is kept.
            if (!States.TryGetValue(target, out var state)
                || !state.IsTracked
                || entry.Version != state.TrackingVersion)
            {
                Tracked.RemoveAt(i);
                continue;
            }

            alive?.Add(target);
        }

        // Because of this reset, a prune for any reason restarts the 256-add countdown.
        _addsSinceCompaction = 0;
        return alive;
    }

    private static void TrackLocked(Visual element, int version)
    {
        Tracked.Add(new TrackedEntry(element, version));
        if (++_addsSinceCompaction >= CompactionCheckInterval)
        {
            PruneStaleLocked(collectAlive: false);
        }
    }

    /// <summary>
    /// Leaves Tracked untouched; the now-stale entry goes at the next prune. Callbacks stay in
    /// ApplyActions so that reattaching can replay them.
    /// </summary>
    private static void OnTrackedElementDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not Visual element)
        {
            return;
        }

        if (States.TryGetValue(element, out var state))
        {
            state.IsTracked = false;

            // Bump the version so existing tracked entries become stale.
            state.TrackingVersion++;
        }
    }

    private static void OnTrackedElementAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Skips elements never registered here and elements already tracked, so a repeated attach
        // adds no duplicate entry.
        if (sender is not Visual element
            || !States.TryGetValue(element, out var state)
            || state.IsTracked)
        {
            return;
        }

        lock (TrackedLock)
        {
            state.TrackingVersion++;
            TrackLocked(element, state.TrackingVersion);
        }

        state.IsTracked = true;

        // Theme changes may have been missed while the element was detached.
        foreach (var binding in state.ApplyActions)
        {
            // Runs every callback whatever its resource keys, since nothing records which tokens
            // changed while the element was detached.
            binding.ApplyAction();
        }
    }

    private sealed class BindingState
    {
        public bool IsTracked { get; set; }

        /// <summary>
        /// Incremented on each track and untrack; only Tracked entries that carry this exact value
        /// count as current.
        /// </summary>
        public int TrackingVersion { get; set; }

        public List<BindingAction> ApplyActions { get; } = [];
    }

    private sealed class TrackedEntry(Visual element, int version)
    {
        /// <summary>
        /// Held weakly so the list never keeps a control alive.
        /// </summary>
        public WeakReference<Visual> Element { get; } = new(element);
        public int Version { get; } = version;
    }

    private sealed class BindingAction(Action applyAction, IReadOnlyCollection<string>? resourceKeys)
    {
        public Action ApplyAction { get; } = applyAction;
        public IReadOnlyCollection<string>? ResourceKeys { get; } = resourceKeys;
    }
}
