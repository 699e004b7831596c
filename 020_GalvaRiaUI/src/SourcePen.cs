/*
 * Builds and caches Pen objects keyed by brush hash, thickness and dash-style hash, so equal
 * requests share one Pen until Reset. The two MakePen overloads resolve the brush differently,
 * then both go through CreateSpecPen.
 */
using Avalonia;
using Avalonia.Media;
using System.Collections.Concurrent;
using System.Reflection.Metadata;

namespace GalvaRia.UI;

public class SourcePen
{
    /// <summary>
    /// 参数：画刷Key\笔的大小\虚线样式
    /// </summary>
    public Pen MakePen(string brushkey, double thickness,IDashStyle? dashStyle=null)
    {
        IBrush brush = Themes.Brushes[brushkey];
        return CreateSpecPen(brush, thickness, dashStyle);
    }

    public Pen MakePen(string brushkey)
    {
        // A missing key falls back to Gray, giving a solid pen of thickness 1.
        IBrush brush = ResourceMap.FindResourceAs<IBrush>(brushkey) ?? Brushes.Gray;
        return CreateSpecPen(brush, 1f);
    }

    public Pen CreateSpecPen(IBrush brush,double thickness, IDashStyle? dashStyle = null)
    {
        var key = (GetBrushKey(brush), thickness, dashStyle?.GetHashCode());
        // The factory runs only on a cache miss, so a hit returns the Pen built with the first
        // brush seen for that key.
        return _penCache.GetOrAdd(key, _ =>
        {
            var pen = new Pen(brush, thickness);
            if (dashStyle != null)
                pen.DashStyle = dashStyle;
            return pen;
        });
    }

    private static string GetBrushKey(IBrush? brush)
    {
        return brush?.GetHashCode().ToString() ?? "null";
    }
    public void Reset()
    {
        _penCache.Clear();
    }

    private readonly ConcurrentDictionary<(string, double, int?), Pen> _penCache = [];

    public static SourcePen Current { get; set; } = new SourcePen();
}
