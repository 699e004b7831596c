using System.Collections.Concurrent;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// Cached icon geometry. It also accepts DrawingGroup resources by pulling a visible GeometryGroup
/// out of them.
/// </summary>
public class SourceGeometry
{
    public static SourceGeometry Current { get; set; } = new SourceGeometry();

    private readonly ConcurrentDictionary<string, GeometryGroup> _cache = new();

    private SourceGeometry() { }

    public GeometryGroup? this[string GeometryGroupkey]
    {
        get
        {
            if (string.IsNullOrEmpty(GeometryGroupkey))
                return null;

            // Only successful lookups are cached. Null results are looked up again on every call.
            if (_cache.TryGetValue(GeometryGroupkey, out GeometryGroup? cached))
                return cached;

            // A direct GeometryGroup resource takes priority over the DrawingGroup fallback below.
            if (ResourceMap.TryFindResource(GeometryGroupkey, out GeometryGroup? geometry) &&
                geometry is not null)
            {
                _cache.TryAdd(GeometryGroupkey, geometry);
                return geometry;
            }

            // Fallback: extract GeometryGroup from DrawingGroup for stateful icons
            // (e.g. Icon.Themes = GeometryDrawing with DynamicResource Brush)
            if (ResourceMap.TryFindResource(GeometryGroupkey, out DrawingGroup? drawing) &&
                drawing is not null &&
                TryExtractGeometryGroup(drawing, out GeometryGroup? extracted))
            {
                // The group extracted from the drawing is cached under the drawing's key, so later
                // calls skip extraction.
                _cache.TryAdd(GeometryGroupkey, extracted);
                return extracted;
            }

            return null;
        }
    }

    // Extracts the first GeometryGroup with a non-transparent brush from a DrawingGroup.
    // Handles stateful icon drawings where some GeometryDrawings are transparent hit-test
    // frames (Brush.A == 0) and the actual visible geometry uses a different brush.
    private static bool TryExtractGeometryGroup(DrawingGroup drawing, out GeometryGroup? geometry)
    {
        // Children are read in order. Only direct GeometryDrawing children whose geometry is a
        // GeometryGroup count, and nested groups are not searched.
        foreach (var child in drawing.Children)
        {
            if (child is GeometryDrawing gd &&
                gd.Geometry is GeometryGroup gg)
            {
                // Skip pure hit-test frames (brush alpha == 0)
                if (gd.Brush is SolidColorBrush sb && sb.Color.A == 0)
                    continue;

                // A drawing with a non-solid brush or no brush is accepted, since only a solid
                // brush with zero alpha is skipped.
                geometry = gg;
                return true;
            }
        }

        geometry = null;
        return false;
    }

    public void Reset()
    {
        _cache.Clear();
    }
}
