/*
 * Resolves a DrawingGroup resource by key, caches the group, and wraps it in a DrawingImage on
 * each request. Every call returns a new DrawingImage, but all of them share the one cached
 * DrawingGroup. Empty or unknown keys give null.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

namespace GalvaRia.UI;

public class SourceDrawingImage
{
    public static SourceDrawingImage Current { get; set; } = new SourceDrawingImage();

    private readonly ConcurrentDictionary<string, DrawingGroup?> _cache = new();

    private SourceDrawingImage() { }

    public DrawingImage? this[string DrawingGroupkey]
    {
        get
        {
            if (string.IsNullOrEmpty(DrawingGroupkey))
                return null;

            if (_cache.TryGetValue(DrawingGroupkey, out DrawingGroup? value))
                return new DrawingImage() { Drawing = value };

            if (ResourceMap.TryFindResource(DrawingGroupkey, out DrawingGroup? drawing) && drawing is not null)
            {
                // TryAdd keeps whichever group was stored first if two threads race.
                _cache.TryAdd(DrawingGroupkey, drawing);
                return new DrawingImage() { Drawing = drawing };
            }

            return null;
        }
    }
    public void Reset()
    {
        _cache.Clear();
    }
}
