/*
 * Resolves LinearGradientBrush resources by key and caches the found instance, returning null for
 * empty or unknown keys. The cached brush is the resource object itself and is returned unchanged
 * until Reset clears the cache. Misses are not cached and are retried on every call.
 */
using System.Collections.Concurrent;
using Avalonia.Media;

namespace GalvaRia.UI;

public class SourceLinearGradientBrush
{
    public static SourceLinearGradientBrush Current { get; set; } = new SourceLinearGradientBrush();

    private readonly ConcurrentDictionary<string, LinearGradientBrush> _cache = new();

    private SourceLinearGradientBrush() { }

    public LinearGradientBrush? this[string LinearGradientBrushKey]
    {
        get
        {
            if (string.IsNullOrEmpty(LinearGradientBrushKey))
                return null;

            if (_cache.TryGetValue(LinearGradientBrushKey, out LinearGradientBrush? value))
                return value;

            if (ResourceMap.TryFindResource(LinearGradientBrushKey, out LinearGradientBrush? linearGradientBrush) && linearGradientBrush is not null)
            {
                _cache.TryAdd(LinearGradientBrushKey, linearGradientBrush);
                return linearGradientBrush;
            }

            return null;
        }
    }

    public void Reset()
    {
        _cache.Clear();
    }
}
