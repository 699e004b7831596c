/*
 * Resolves brush resource keys to brushes and keeps solid-color results current when theme tokens
 * change. A solid brush found in ResourceMap is copied into a private live brush, and callers get
 * that copy. SyncLiveRegistry can then overwrite its Color and Opacity in place when TokenChanged
 * fires or Reset runs. Other brush types are cached as found and dropped on Reset. Empty or
 * unknown keys yield Gray and are not cached.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Media;

namespace GalvaRia.UI;

public class SourceBrush
{
    public static SourceBrush Current { get; set; } = new SourceBrush();

    /// <summary>
    /// Copies handed to callers, keyed by resource key; entries are never removed, only re-colored.
    /// </summary>
    private readonly ConcurrentDictionary<string, SolidColorBrush> _liveRegistry = [];

    private readonly ConcurrentDictionary<string, IBrush> _otherCache = new();

    private SourceBrush() { ThemeManager.Current.TokenChanged += (_, _) => SyncLiveRegistry(); }

    public IBrush this[string brushkey]
    {
        get
        {
            if (string.IsNullOrEmpty(brushkey))
                return Brushes.Gray;

            if (_liveRegistry.TryGetValue(brushkey, out SolidColorBrush liveBrush))
                return liveBrush;

            if (_otherCache.TryGetValue(brushkey, out var cachedBrush))
                return cachedBrush;

            if (ResourceMap.TryFindResource(brushkey, out IBrush resourcebrush) && resourcebrush is not null)
            {
                if (resourcebrush is SolidColorBrush solidbrush)
                {
                    // A new instance rather than the resource object, so the in-place updates
                    // during sync touch only brushes this class created.
                    var live = new SolidColorBrush(solidbrush.Color)
                    {
                        Opacity = solidbrush.Opacity
                    };
                    _liveRegistry[brushkey] = live;
                    return live;
                }

                // For other types, just cache the resource brush directly
                _otherCache[brushkey] = resourcebrush;
                return resourcebrush;
            }

            return Brushes.Gray;
        }
    }

    public void Reset()
    {
        SyncLiveRegistry();
        _otherCache.Clear();
    }

    private void SyncLiveRegistry()
    {
        // Runs before the keys are re-read, so the lookups below see the refreshed derived
        // brushes.
        Themes.SolidColorBrushes.RefreshDerivedBrushes();

        foreach (var (key, live) in _liveRegistry)
        {
            // Keys that no longer resolve keep their last color and opacity.
            if (ResourceMap.TryFindResource(key, out SolidColorBrush? fresh))
            {
                if (live.Color != fresh.Color) live.Color = fresh.Color;
                if (live.Opacity != fresh.Opacity) live.Opacity = fresh.Opacity;
            }
        }
    }

    public bool Contains(string brushKey)
    {
        if (string.IsNullOrEmpty(brushKey))
            return false;

        if (_liveRegistry.ContainsKey(brushKey))
            return true;

        if (_otherCache.ContainsKey(brushKey))
            return true;

        return ResourceMap.TryFindResourceQuiet<IBrush>(brushKey, out _);
    }
}
